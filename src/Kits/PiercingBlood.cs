/*
 * Gives a player a cooldown-gated blood beam fired from the gun's shoot event. On the owning
 * machine, a ready shot builds a terrain-clipped segment along the aim, damages and knocks back
 * each enemy near it, restarts the cooldown, then plays the beam effect locally and sends the same
 * RPC to the other clients. Update keeps the gun subscription current and draws a pulsing orb with
 * a glow in front of the player while the beam is ready. A point reset makes it ready at once.
 */
using System;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;

namespace JJKCards.Kits
{
    // Piercing Blood: on a cooldown, a shot also fires a straight blood beam along the
    // aim. The beam starts just outside the caster, stops at terrain and hits every
    // enemy on the line. An orb beside the player shows when it is ready.
    public class PiercingBloodEffect : Technique, IPointReset
    {
        /// <summary>
        /// Shared beam colour, also used by BloodBeamFx and the ready orb.
        /// </summary>
        internal static readonly Color Blood = new Color(0.86f, 0.04f, 0.12f, 1f);

        /// <summary>
        /// Time.time at which the beam is ready again; zero makes it ready immediately.
        /// </summary>
        private float readyAt;
        private Gun boundGun;

        private SpriteRenderer orb, glow;

        internal bool Ready => Time.time >= readyAt;

        /// <summary>
        /// Each extra copy cuts the base cooldown by the per-copy amount, down to a floor of 1.5 or
        /// the base, whichever is smaller; base 6, per copy 2 and three extras gives max(1.5, 0) =
        /// 1.5.
        /// </summary>
        internal static float Recharge(Player p)
        {
            return Mathf.Max(
                Mathf.Min(1.5f, Plugin.BloodRecharge.Value),
                Plugin.BloodRecharge.Value - Mathf.Max(0f, Plugin.BloodRechargePerCopy.Value) * Copies.Extra(p, "Piercing Blood"));
        }

        protected override void Awake()
        {
            base.Awake();
            PointReset.Add(this);
        }

        public void ResetPoint()
        {
            readyAt = 0f;
        }

        private void Start() { Bind(); }

        /// <summary>
        /// Rebinds only when the Gun reference changes, unsubscribing from the old gun first so
        /// this instance does not attach OnShoot twice.
        /// </summary>
        private void Bind()
        {
            Gun gun = Gun;
            if (gun == boundGun) return;
            Unbind();
            boundGun = gun;
            if (boundGun != null) boundGun.ShootPojectileAction += OnShoot;
        }
        private void Unbind()
        {
            if (boundGun != null) boundGun.ShootPojectileAction -= OnShoot;
            boundGun = null;
        }
        private void OnDestroy()
        {
            Unbind();
            PointReset.Remove(this);
            if (orb != null) Destroy(orb.gameObject);
            if (glow != null) Destroy(glow.gameObject);
        }
        /// <summary>
        /// Disabling only hides the orb sprites; OnDestroy removes them.
        /// </summary>
        private void OnDisable()
        {
            if (orb != null) orb.enabled = false;
            if (glow != null) glow.enabled = false;
        }

        private void OnShoot(GameObject bullet)
        {
            try
            {
                // Only the owning machine fires; other clients play the beam through RPCA_Blood.
                if (!IsLocal || !Alive || Nullified) return;
                if (!Ready) return;
                Fire(AimOwner());
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Piercing Blood: " + e.Message); }
        }

        private void Fire(Vector2 dir)
        {
            // On top of Recharge, the cooldown has a floor of 0.3 seconds.
            readyAt = Time.time + Mathf.Max(0.3f, Recharge(player));
            Vector2 origin = transform.position;
            float muzzle = Util.Players.Radius(player) + 0.2f;
            Vector2 hitPoint;
            // The first cast checks for terrain between the centre and the muzzle; the start is
            // the muzzle distance or 0.05 short of that cast's result, whichever is smaller, and
            // never behind the origin.
            float clear = CastTerrain(origin, dir, muzzle, out hitPoint);
            Vector2 start = origin + dir * Mathf.Max(0f, Mathf.Min(muzzle, clear - 0.05f));
            float range = Mathf.Max(2f, Plugin.BloodRange.Value);
            // A second cast from the start gives the beam length, capped at the configured range,
            // which is at least 2.
            float length = CastTerrain(start, dir, range, out hitPoint);
            Vector2 end = start + dir * length;
            float width = Mathf.Clamp(Plugin.BloodWidth.Value, 0.05f, 2f);
            // Damage is the base plus the per-copy bonus times extra copies, floored at zero, then
            // multiplied by the gun's DamageScale.
            float dmg = Mathf.Max(0f, Plugin.BloodDamage.Value
                                      + Mathf.Max(0f, Plugin.BloodDamagePerCopy.Value) * Copies.Extra(player, "Piercing Blood"))
                        * DamageScale(Gun);
            float kb = Mathf.Max(0f, Plugin.BloodKnockback.Value);

            int hits = 0;
            if (PlayerManager.instance != null)
            {
                foreach (Player q in PlayerManager.instance.players)
                {
                    if (!IsEnemy(q) || !q.gameObject.activeInHierarchy) continue;
                    // An enemy is on the line when its centre lies within half the width plus 35%
                    // of its radius of the segment; width 0.4 and radius 1 allow 0.55.
                    if (Bullets.DistanceToSegment(q.transform.position, start, end) > width * 0.5f + Util.Players.Radius(q) * 0.35f) continue;
                    HitPlayer(q, dir, dmg, kb, 0.2f);
                    hits++;
                }
            }

            if (Util.Once.First("blood"))
                Plugin.Log?.LogInfo($"Piercing Blood: first beam (length {length:0.0}, {hits} enemies on the line).");

            // Calls the RPC body directly for local playback, then sends it to others when
            // networked, so every machine plays the effect and sets the cooldown.
            RPCA_Blood(player.playerID, start.x, start.y, end.x, end.y, width);
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(PiercingBloodEffect), "RPCA_Blood",
                    player.playerID, start.x, start.y, end.x, end.y, width);
        }

        private void Update()
        {
            // Every 30 frames the gun is rechecked so a replaced Gun gets rebound.
            if (Time.frameCount % 30 == 0) Bind();
            bool display = Ready && Alive && !Nullified && BodyVisibility.Visible(player);
            // The orb and glow are created unparented the first time they should show and are
            // reused afterwards.
            if (display && orb == null)
            {
                glow = Fx.MakeSprite("JJK_BloodOrbGlow", Util.Visuals.GlowSprite,
                    new Color(Blood.r, Blood.g, Blood.b, 0.5f), 26, null);
                orb = Fx.MakeSprite("JJK_BloodOrb", Util.Visuals.DotSprite, Blood, 27, null);
            }
            if (orb == null) return;
            orb.enabled = glow.enabled = display;
            if (!display) return;

            // The orb floats just in front of the player along the aim and pulses.
            float radius = Util.Players.Radius(player);
            // Faces right when the aim vector is nearly zero.
            Vector2 aim = data.aimDirection.sqrMagnitude > 0.01f ? (Vector2)data.aimDirection.normalized : Vector2.right;
            Vector2 p = (Vector2)transform.position + aim * (radius + 0.35f)
                        + Vector2.up * 0.05f * Mathf.Sin(Time.time * 6f);
            // The orb bobs 0.05 up and down and its size pulses between 0.204 and 0.276; the glow
            // is 3.2 times the orb's size.
            float s = 0.24f * (1f + 0.15f * Mathf.Sin(Time.time * 9f));
            orb.transform.position = new Vector3(p.x, p.y, 0f);
            orb.transform.localScale = new Vector3(s, s, 1f);
            glow.transform.position = orb.transform.position;
            glow.transform.localScale = new Vector3(s * 3.2f, s * 3.2f, 1f);
        }

        // ---- network + effect (static so every machine can call it) ----

        [UnboundRPC]
        public static void RPCA_Blood(int casterID, float ox, float oy, float ex, float ey, float width)
        {
            Player caster = Util.Players.ById(casterID);
            PiercingBloodEffect fx = caster != null ? caster.GetComponent<PiercingBloodEffect>() : null;
            // Remote copies mirror the caster's cooldown so the orb hides on every machine.
            if (fx != null)
                fx.readyAt = Time.time + Mathf.Max(0.3f, Recharge(caster));
            Util.Sfx.Play("piercing", 0.9f, UnityEngine.Random.Range(0.96f, 1.06f));
            Vector2 start = new Vector2(ox, oy), end = new Vector2(ex, ey);
            BloodBeamFx.Spawn(start, end, width);
            // Sparks at the end point fly back toward the caster; a zero-length beam defaults to
            // facing right.
            Vector2 dir = (end - start).sqrMagnitude > 0.0001f ? (end - start).normalized : Vector2.right;
            Fx.Flash(start, 1.4f, new Color(1f, 0.25f, 0.3f, 0.85f), 0.12f);
            Fx.Sparks(end, -dir, 120f, 10, 4f, 11f, Blood, 0.35f, 0.14f);
            Fx.Flash(end, 1.1f, new Color(0.9f, 0.1f, 0.15f, 0.8f), 0.14f);
        }
    }
}
