/*
 * Adds a dash to a player: several charges, each with its own ready time in readyAt. The charge
 * count comes from config plus any Maki bonus, held between 1 and 5, and EnsureCharges resizes the
 * array whenever that count changes. On a shield press the local client takes the first ready
 * charge, picks a direction and calls RPCA_Dash both locally and on the other clients. That RPC
 * stamps the charge's recharge and sets dashUntil. FixedUpdate then drives velocity on the local
 * client until dashUntil, and LateUpdate draws one pip per charge below the body.
 */
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Heavenly Restriction: 1–5 banked dashes with individual recharge
    ///      timers; pips below the player show each charge's state. The local
    ///      client dashes at once and mirrors the dash to others by RPC; Maki
    ///      adds extra dashes and technique resistance.</summary>
    public class HeavenlyRestrictionEffect : MonoBehaviour
    {
        private static readonly Color Ghost = new Color(0.85f, 0.9f, 1f, 0.35f);

        private Player player;
        private CharacterData data;
        /// <summary>
        /// Holds one entry per charge: the Time.time at which that charge is usable again. A value
        /// of 0 counts as ready.
        /// </summary>
        private float[] readyAt = new float[2];
        /// <summary>
        /// A dash is active while Time.time is below this value. Update, IsDashing, CanDash and
        /// FixedUpdate all read it.
        /// </summary>
        private float dashUntil;
        private float trailTimer;
        private Vector2 dashDir;
        /// <summary>
        /// True after a FixedUpdate step that drove the dash, so the landing nudge is applied
        /// exactly once.
        /// </summary>
        private bool pushing;

        // ---------------------------------------------------------- external

        internal static bool Has(Player p)
        {
            return p != null && p.GetComponent<HeavenlyRestrictionEffect>() != null;
        }

        /// <summary>
        /// Takes any component on the player's object, and returns false while this effect is
        /// disabled.
        /// </summary>
        internal static bool IsDashing(Component c)
        {
            HeavenlyRestrictionEffect e = c == null ? null : c.GetComponent<HeavenlyRestrictionEffect>();
            return e != null && e.enabled && Time.time < e.dashUntil;
        }

        /// <summary>Multiply incoming technique damage by this on the victim.</summary>
        internal static float TechniqueResistFactor(Player p)
        {
            float resist = Plugin.HRTechniqueResist.Value
                           + (MakiEffect.Has(p) ? Mathf.Max(0f, Plugin.MakiResistBonus.Value) : 0f);
            // Resistance is held between 0 and 0.9, so the factor is never below 0.1. For example,
            // 0.3 plus a Maki bonus of 0.2 gives a factor of 0.5, while a total of 1.2 caps at a
            // factor of 0.1.
            resist = Mathf.Clamp01(1f - Mathf.Clamp(resist, 0f, 0.9f));
            return resist;
        }

        private int Charges
        {
            get
            {
                // Recomputed on every read. For example, 2 base plus 2 from Maki gives 4, a total
                // of 7 gives 5, and 0 gives 1.
                return Mathf.Clamp(Plugin.HRDashCharges.Value
                                   + (MakiEffect.Has(player) ? Mathf.Max(0, Plugin.MakiExtraDashes.Value) : 0), 1, 5);
            }
        }

        internal float DashEnd { get { return dashUntil; } }

        private void Awake()
        {
            player = GetComponent<Player>();
            data = GetComponent<CharacterData>();
        }

        private void EnsureCharges()
        {
            if (readyAt.Length == Charges)
            {
                return;
            }
            // Keeps the timers of slots that survive the resize. New slots start at 0, which means
            // ready, and shrinking drops the highest slots.
            float[] next = new float[Charges];
            for (int i = 0; i < next.Length && i < readyAt.Length; i++)
            {
                next[i] = readyAt[i];
            }
            readyAt = next;
        }

        private bool IsLocal { get { return Players.IsLocal(data); } }

        private void Update()
        {
            if (data == null)
            {
                return;
            }
            EnsureCharges();
            // Only the owning client reads input and starts dashes. Other clients learn of a dash
            // through RPCA_Dash.
            if (IsLocal && CanDash() && data.input.shieldWasPressed)
            {
                TryDash();
            }
            // The trail keeps running 0.03 s past the end of the dash and drops a ghost dot every
            // 0.025 s.
            if (Time.time < dashUntil + 0.03f)
            {
                trailTimer -= Time.deltaTime;
                if (trailTimer <= 0f)
                {
                    trailTimer = 0.025f;
                    if (BodyVisibility.Visible(player))
                    {
                        float r = Players.Radius(player);
                        Fx.Spawn(Visuals.DotSprite, player.transform.position, 0f, r * 2f, r * 1.7f, Ghost, 0.22f, 11);
                    }
                }
            }
        }

        private bool CanDash()
        {
            // The check against dashUntil stops a new dash from starting while one is still
            // running.
            return data.input != null && data.isPlaying && !data.dead && !data.isStunned
                   && !data.input.stunnedInput && !Pin.IsPinned(this) && Time.time >= dashUntil;
        }

        private void TryDash()
        {
            // Takes the lowest-indexed ready charge. If none is ready, the press does nothing.
            int slot = -1;
            for (int i = 0; i < readyAt.Length; i++)
            {
                if (Time.time >= readyAt[i])
                {
                    slot = i;
                    break;
                }
            }
            if (slot < 0)
            {
                return;
            }
            Vector2 d = data.input.direction;
            // Movement input shorter than 0.2 counts as none. The dash then falls back to aim,
            // then last aim, then right.
            if (d.sqrMagnitude < 0.04f)
            {
                d = data.input.aimDirection;
                if (d.sqrMagnitude < 0.01f)
                {
                    d = data.input.lastAimDirection;
                }
                if (d.sqrMagnitude < 0.01f)
                {
                    d = Vector2.right;
                }
            }
            d.Normalize();
            // Every client gets the same slot and normalized direction, so each one stamps the
            // same charge timer.
            RPCA_Dash(player.playerID, slot, d.x, d.y);
            if (Players.Networked)
            {
                NetworkingManager.RPC_Others(typeof(HeavenlyRestrictionEffect), nameof(RPCA_Dash),
                    player.playerID, slot, d.x, d.y);
            }
        }

        [UnboundRPC]
        public static void RPCA_Dash(int playerID, int slot, float dx, float dy)
        {
            Player p = Players.ById(playerID);
            HeavenlyRestrictionEffect e = p == null ? null : p.GetComponent<HeavenlyRestrictionEffect>();
            if (e == null || p.data == null || p.data.dead)
            {
                return;
            }
            // Resizes before checking the slot, so the index is tested against this client's
            // current charge count. An out-of-range slot still dashes but sets no recharge.
            e.EnsureCharges();
            if (slot >= 0 && slot < e.readyAt.Length)
            {
                // Recharge is at least 0.1 s, and dash length is held between 0.02 and 1 s.
                e.readyAt[slot] = Time.time + Mathf.Max(0.1f, Plugin.HRDashRecharge.Value);
            }
            e.dashDir = new Vector2(dx, dy);
            e.dashUntil = Time.time + Mathf.Clamp(Plugin.HRDashSeconds.Value, 0.02f, 1f);
            e.trailTimer = 0f;
            Sfx.Play("dash", 0.8f, UnityEngine.Random.Range(0.95f, 1.1f));
            if (BodyVisibility.Visible(p))
            {
                Fx.Ring(p.transform.position, 0.3f, 1.8f, new Color(0.9f, 0.95f, 1f, 0.6f), 0.18f);
                Fx.Sparks(p.transform.position, -e.dashDir, 60f, 5, 4f, 9f, new Color(0.9f, 0.95f, 1f, 0.8f), 0.2f, 0.1f);
            }
        }

        private void FixedUpdate()
        {
            // Velocity is set only on the owning client. Other clients use dashUntil just for the
            // trail and IsDashing.
            if (data == null || !IsLocal || data.dead)
            {
                return;
            }
            if (Time.time >= dashUntil)
            {
                if (pushing)
                {
                    // One landing nudge.
                    Warp.SetVelocity(player, dashDir * (Plugin.HRDashSpeed.Value * 0.35f));
                }
                pushing = false;
                return;
            }
            pushing = true;
            // Adds a small upward term scaled by time scale. For example, a 0.02 s step at scale 1
            // adds 0.4 upward velocity.
            float dt = Time.fixedDeltaTime * TimeHandler.timeScale;
            Warp.SetVelocity(player, dashDir * Plugin.HRDashSpeed.Value + Vector2.up * 20f * dt);
        }

        private readonly List<SpriteRenderer> pips = new List<SpriteRenderer>();

        private void LateUpdate()
        {
            DrawPips();
        }

        private void DrawPips()
        {
            if (data == null)
            {
                return;
            }
            // The pip list grows to the charge count but never shrinks. Pips past the current
            // count are hidden in the loop below.
            int charges = readyAt.Length;
            while (pips.Count < charges)
            {
                pips.Add(Fx.MakeSprite("JJK_DashPip", Visuals.DotSprite, Color.white, 27));
            }
            bool visible = BodyVisibility.Visible(player);
            float r = Players.Radius(player);
            Vector2 baseP = (Vector2)transform.position + Vector2.down * (r + 0.3f);
            float recharge = Mathf.Max(0.1f, Plugin.HRDashRecharge.Value);
            for (int i = 0; i < pips.Count; i++)
            {
                SpriteRenderer sr = pips[i];
                if (sr == null)
                {
                    continue;
                }
                bool show = visible && i < charges;
                sr.enabled = show;
                if (!show)
                {
                    continue;
                }
                // Centres the row of pips. With 3 charges the offsets are -0.26, 0 and 0.26.
                float x = (i - (charges - 1) * 0.5f) * 0.26f;
                sr.transform.position = new Vector3(baseP.x + x, baseP.y, 0f);
                float wait = readyAt[i] - Time.time;
                bool ready = wait <= 0f;
                // The fill fraction is the recharge already elapsed. For example, a 4 s recharge
                // with 1 s left gives 0.75 and a scale of 0.0875, while ready pips use 0.14.
                float fill = ready ? 1f : 1f - Mathf.Clamp01(wait / recharge);
                float s = ready ? 0.14f : Mathf.Lerp(0.05f, 0.1f, fill);
                sr.transform.localScale = new Vector3(s, s, 1f);
                sr.color = ready ? new Color(0.92f, 0.96f, 1f, 0.95f) : new Color(0.7f, 0.75f, 0.85f, 0.45f);
            }
        }

        /// <summary>
        /// Ends any dash in progress and hides the pips, so a disabled effect neither pushes nor
        /// draws.
        /// </summary>
        private void OnDisable()
        {
            dashUntil = 0f;
            pushing = false;
            for (int i = 0; i < pips.Count; i++)
            {
                if (pips[i] != null)
                {
                    pips[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// The pip sprites are destroyed together with this component.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < pips.Count; i++)
            {
                if (pips[i] != null)
                {
                    UnityEngine.Object.Destroy(pips[i].gameObject);
                }
            }
        }
    }
}
