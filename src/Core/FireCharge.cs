using System.Collections.Generic;
using UnityEngine;
using UnboundLib.Networking;
using UnboundLib;
using JJKCards.Util;

namespace JJKCards.Core
{
    // Charged fire for the JJK abilities: holding the shoot key past a short threshold keeps the
    // vanilla gun from firing, and on release the highest charge ability whose hold time was
    // reached fires. Gun-replacing abilities suppress the vanilla gun outright.
    public class FireCharge : MonoBehaviour
    {
        /// <summary>
        /// Maps each player's current gun to its FireCharge; an entry is removed only while it
        /// still points at this instance.
        /// </summary>
        internal static readonly Dictionary<Gun, FireCharge> ByGun = new Dictionary<Gun, FireCharge>();
        private const float SuppressAfter = 0.15f;   // shorter holds stay taps
        private const int RingDots = 22;

        private readonly List<IChargeAbility> abilities = new List<IChargeAbility>();
        private readonly List<SpriteRenderer> ring = new List<SpriteRenderer>();

        private Player player;
        private CharacterData data;
        private Gun gun;
        private bool holding;
        private float held;
        private bool remoteCharging;
        private float remoteHeld;
        private bool announced;
        private bool whined;

        // For the ring: the owner's own hold, or the remote copy when another client is charging.
        internal float Held => holding ? held : 0f;
        internal bool Holding => holding;
        /// <summary>
        /// The owner uses its real hold; other clients use the time counted since the "charging"
        /// RPC.
        /// </summary>
        internal float VisibleHeld => Players.IsLocal(data) ? (holding ? held : 0f) : (remoteCharging ? remoteHeld : 0f);

        internal static FireCharge For(Player p) =>
            p.GetComponent<FireCharge>() ?? p.gameObject.AddComponent<FireCharge>();
        /// <summary>
        /// Registering the same ability twice is ignored.
        /// </summary>
        internal void Register(IChargeAbility a) { if (!abilities.Contains(a)) abilities.Add(a); }
        internal void Unregister(IChargeAbility a) => abilities.Remove(a);
        internal bool HasAbilities => abilities.Count > 0;

        void Awake() { player = GetComponent<Player>(); data = GetComponent<CharacterData>(); }

        void OnDestroy()
        {
            if (gun != null && ByGun.TryGetValue(gun, out var self) && self == this) ByGun.Remove(gun);
            foreach (var r in ring) if (r != null) Destroy(r.gameObject);
        }
        void OnDisable()
        {
            // Cancel here also sends the "charge over" RPC if this hold had been announced.
            Cancel();
            remoteCharging = false;
            foreach (var r in ring) if (r) r.enabled = false;
        }

        // A replacing ability suppresses the vanilla gun regardless of cooldown; otherwise only a
        // hold past SuppressAfter with a ready ability does.
        internal bool SuppressVanilla
        {
            get
            {
                bool nulled = Nullify.IsNullified(player);
                // A nullified player's replacing abilities no longer suppress the gun.
                if (!nulled) foreach (var a in abilities) if (a is IGunReplacer r && r.ReplacesGun) return true;
                // Holds shorter than SuppressAfter stay taps and let the vanilla gun fire.
                return holding && held >= SuppressAfter && AnyUsable(nulled, ignoreCooldown: false);
            }
        }

        internal void Cancel()
        {
            // A charge that announced itself tells the other clients that it is over.
            if (holding && announced && Players.Networked && player != null)
                NetworkingManager.RPC_Others(typeof(FireCharge), nameof(RPCA_Charging), player.playerID, false);
            holding = false; held = 0f; announced = false; whined = false;
        }

        void Update()
        {
            if (data == null) return;
            var now = data.weaponHandler ? data.weaponHandler.gun : null;
            // Re-keys ByGun when the weapon handler's gun changes.
            if (now != gun)
            {
                if (gun != null && ByGun.TryGetValue(gun, out var self) && self == this) ByGun.Remove(gun);
                gun = now;
                if (gun != null) ByGun[gun] = this;
            }
            // Only the owner reads input; other clients just advance their copy by frame time.
            if (Players.IsLocal(data)) TickOwner(TimeHandler.deltaTime);
            else if (remoteCharging) remoteHeld += TimeHandler.deltaTime;
            DrawRing();
        }

        // Owner-side state machine. A hold needs input and a playable body; losing either mid-hold
        // (stun, silence, death) cancels instead of firing on release. On release the picked ability
        // fires, if the hold reached any ability's MinHold.
        private void TickOwner(float dt)
        {
            var input = data.input;
            // Cooldowns do not cancel a hold (ignoreCooldown true), but nullification or having no
            // abilities does, every frame.
            if (input == null || !data.isPlaying || data.dead || data.isStunned || data.isSilenced
                || input.stunnedInput || !AnyUsable(Nullify.IsNullified(player), true))
            {
                Cancel();
                return;
            }
            if (input.shootWasPressed)
            {
                // A fresh press restarts the hold even mid-hold.
                holding = true; held = 0f; announced = false; whined = false;
            }
            if (!holding) return;

            if (input.shootIsPressed)
            {
                held += dt;
                // Announced once per hold, at the same moment the vanilla gun starts being
                // suppressed.
                if (!announced && held >= SuppressAfter)
                {
                    announced = true;
                    if (Players.Networked)
                        NetworkingManager.RPC_Others(typeof(FireCharge), nameof(RPCA_Charging), player.playerID, true);
                }
                // Plays once per hold, only when the next tier's MinHold is above 0.3 s. Tiers
                // 0.25 and 1.0: silent at 0.2 s, plays once the hold passes 0.25.
                if (!whined && held >= 0.2f && NextThreshold(held) > 0.3f)
                {
                    whined = true;
                    Sfx.Play("charge", 0.5f, 1f);
                }
                return;
            }
            // Saved and picked before Cancel zeroes held.
            float h = held;
            var pick = Pick(h);
            Cancel();
            // A hold below every ready MinHold releases nothing.
            pick?.ReleaseCharge(h, Aim());
        }

        private bool Usable(IChargeAbility a, bool nullified, bool ignoreCooldown = false) =>
            (ignoreCooldown || a.ChargeReady) && !nullified;

        private bool AnyUsable(bool nullified, bool ignoreCooldown = false)
        {
            foreach (var a in abilities) if (Usable(a, nullified, ignoreCooldown)) return true;
            return false;
        }

        // Highest usable threshold the hold has crossed, or null when none is reached yet.
        private IChargeAbility Pick(float h)
        {
            bool nullified = Nullify.IsNullified(player);
            IChargeAbility best = null;
            foreach (var a in abilities)
                if (Usable(a, nullified) && a.MinHold <= h && (best == null || a.MinHold > best.MinHold)) best = a;
            return best;
        }

        // The next usable threshold above the hold, or 0 when no higher tier exists.
        private float NextThreshold(float h)
        {
            bool nullified = Nullify.IsNullified(player);
            float next = 0f;
            foreach (var a in abilities)
                if (Usable(a, nullified) && a.MinHold > h && (next == 0f || a.MinHold < next)) next = a.MinHold;
            return next;
        }

        // Aim direction for the release: current aim, else the last aim, else the character's aim,
        // else straight right.
        internal Vector2 Aim()
        {
            // sqrMagnitude 0.01 means a length under 0.1 counts as no aim.
            Vector2 d = data.input != null ? data.input.aimDirection : Vector2.zero;
            if (d.sqrMagnitude < 0.01f && data.input != null) d = data.input.lastAimDirection;
            if (d.sqrMagnitude < 0.01f) d = data.aimDirection;
            if (d.sqrMagnitude < 0.01f) d = Vector2.right;
            return d.normalized;
        }

        // ---- broadcast ----
        [UnboundLib.Networking.UnboundRPC]
        public static void RPCA_Charging(int playerID, bool on)
        {
            var p = Players.ById(playerID);
            var fc = p != null ? p.GetComponent<FireCharge>() : null;
            if (fc == null) return;
            fc.remoteCharging = on;
            // The owner sends "on" when its hold reaches SuppressAfter, so the remote count starts
            // there and the ring appears at once.
            fc.remoteHeld = on ? SuppressAfter : 0f;
        }

        // ---- charge ring ----
        private void DrawRing()
        {
            float h = VisibleHeld;
            // The ring appears only past SuppressAfter and while the body renders.
            bool shown = h >= SuppressAfter && data != null && !data.dead && BodyVisibility.Visible(player);
            var pick = shown ? Pick(h) : null;
            float next = shown ? NextThreshold(h) : 0f;
            float from = pick != null ? pick.MinHold : 0f;
            // from 0.3, next 1.0, h 0.65 gives 0.5, i.e. 11 of 22 dots. No higher tier gives a
            // full ring.
            float progress = next > 0f ? Mathf.Clamp01((h - from) / Mathf.Max(0.01f, next - from)) : 1f;
            Color col = pick != null ? pick.ChargeColor : new Color(1f, 1f, 1f, 0.5f);

            // Dots are created on first show, then reused and only hidden; OnDestroy removes them.
            if (ring.Count == 0 && shown)
                for (int i = 0; i < RingDots; i++)
                    ring.Add(Visuals.MakeWorldSprite("JJK_ChargeDot", null, Visuals.DotSprite, Color.white,
                        gameObject.layer, 28));
            if (ring.Count == 0) return;
            float radius = Players.Radius(player) + 0.45f;
            Vector2 c = transform.position;
            int filled = Mathf.RoundToInt(progress * RingDots);
            // Pulses once the top reachable tier is picked.
            bool pulse = next == 0f && pick != null;
            for (int i = 0; i < ring.Count; i++)
            {
                var r = ring[i];
                if (r == null) continue;
                r.enabled = shown;
                if (!shown) continue;
                // Dot 0 sits at the top; later dots go clockwise.
                float ang = Mathf.PI / 2f - i * Mathf.PI * 2f / RingDots;
                r.transform.position = new Vector3(c.x + Mathf.Cos(ang) * radius, c.y + Mathf.Sin(ang) * radius, 0f);
                float size = i < filled ? 0.16f : 0.09f;
                if (pulse) size *= 1f + 0.25f * Mathf.Sin(Time.time * 20f + i);
                r.transform.localScale = new Vector3(size, size, 1f);
                r.color = i < filled ? col : new Color(1f, 1f, 1f, 0.25f);
            }
        }
    }
}
