/*
 * Replaces a player's gun with a charge-and-release beam. A per-player FireCharge reports how long
 * fire has been held, and Update draws an orb at the hand that grows and crackles with that
 * charge. ReleaseCharge turns the clamped hold into a fraction t, which sets the beam's width,
 * damage, knockback, cooldown and heat; it applies hits where it runs, then plays the beam through
 * RPCA_Beam here and on the other clients. When heat reaches MaxHeat the shooter overcharges and
 * broadcasts RPCA_Overcharge, which blocks firing while TickHeat drains the heat. DischargeBeam is
 * the short-lived visual for one shot.
 */
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;
using UE = UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Discharge — hold to charge, release to fire a beam from the hand that stops at terrain. Every shot heats
    /// the gun; at full heat it overcharges and cannot fire for a few seconds, smoking and flickering while it cools.
    /// </summary>
    public class DischargeEffect : Technique, IChargeAbility, IGunReplacer
    {
        /// <summary>
        /// Size of the arc sprite pool. DrawArcs shows at most 2 + round(w * 2) of them, which is
        /// all four at full charge.
        /// </summary>
        private const int Arcs = 4;

        internal static readonly Color BeamColor = new Color(1f, 0.93f, 0.55f, 1f);
        internal static readonly Color Gold = new Color(1f, 0.78f, 0.28f, 1f);

        /// <summary>
        /// Bind records only renderers that were enabled when it hid them, so Unbind turns back on
        /// exactly the ones it turned off.
        /// </summary>
        private readonly List<UE.Renderer> hidden = new List<UE.Renderer>();      // vanilla gun meshes we hid while bound
        /// <summary>
        /// Shadow casters hidden by Bind. They are stored as Behaviour so they can be re-enabled
        /// without knowing their concrete type.
        /// </summary>
        private readonly List<UE.Behaviour> hiddenShadows = new List<UE.Behaviour>();
        private readonly List<SpriteRenderer> arcs = new List<SpriteRenderer>();  // the orb's crackling tendrils
        private FireCharge charge;
        /// <summary>
        /// Starting far in the past makes Time.time - lastShot exceed HeatDecayDelay from the first
        /// frame, so heat can decay before any shot.
        /// </summary>
        private float lastShot = -99f;
        /// <summary>
        /// Time the cooldown ends. At 0 the technique is ready at once.
        /// </summary>
        private float readyAt;
        private float heat;               // 0 .. OverchargeHeat
        private float overchargedUntil;   // > now while overcharged
        private float smokeTimer;
        private Gun boundGun;
        private SpriteRenderer orb;       // charge motes gathering at the barrel
        private SpriteRenderer orbHalo;
        private float arcTimer;
        /// <summary>
        /// Latch so the full-charge flash plays once per top-out. It only clears when t drops below
        /// 0.9, so jitter around the cap cannot retrigger it.
        /// </summary>
        private bool pulsedFull;

        internal bool HasGranite => GetComponent<GraniteMarker>() != null;

        public float MinHold => 0f;       // no minimum: a tap fires small, holding ramps to the maximum
        /// <summary>
        /// Both the shot cooldown and any overcharge must have ended before a release is accepted.
        /// </summary>
        public bool ChargeReady => Time.time >= readyAt && !Overcharged;
        private bool Overcharged => Time.time < overchargedUntil;
        /// <summary>
        /// Start of chargeable time, the later of the two blocks. With readyAt 10 and
        /// overchargedUntil 12, charge only counts from 12.
        /// </summary>
        private float ReadySince => Mathf.Max(readyAt, overchargedUntil);
        /// <summary>
        /// Floors the configured value at 1, so heat / MaxHeat never divides by zero.
        /// </summary>
        private static float MaxHeat => Mathf.Max(1f, Plugin.OverchargeHeat.Value);

        public Color ChargeColor => BeamColor;
        public bool ReplacesGun => true;

        private void Start()
        {
            // Hooks this ability into the player's shared FireCharge. OnDestroy undoes the
            // registration.
            charge = FireCharge.For(player);
            charge.Register(this);
        }

        private void OnDisable()
        {
            // A disabled kit drops its orb and all heat and overcharge. readyAt is kept, so a
            // pending cooldown still applies when the kit is re-enabled.
            ShowOrb(false);
            heat = 0f;
            overchargedUntil = 0f;
        }

        /// <summary>
        /// Clears heat, overcharge and cooldown on every instance in the scene. Unlike OnDisable,
        /// this also clears readyAt.
        /// </summary>
        internal static void ResetAll()
        {
            foreach (var d in FindObjectsOfType<DischargeEffect>())
            {
                d.heat = 0f;
                d.overchargedUntil = 0f;
                d.readyAt = 0f;
            }
        }

        private void OnDestroy()
        {
            // Unregisters first, then Unbind restores the hidden gun parts and destroys the orb
            // sprites.
            if (charge != null) charge.Unregister(this);
            Unbind();
        }

        private void ShowOrb(bool on)
        {
            if (orb != null) orb.enabled = on;
            if (orbHalo != null) orbHalo.enabled = on;
            if (!on)
                foreach (var a in arcs)
                    if (a != null) a.enabled = false;
        }

        /// <summary>0..1 of a full charge, counting only time held since the gun was ready.</summary>
        private float ChargeFraction()
        {
            // The usable hold is the smaller of the time held and the time since ready. With full
            // charge at 2 s, 3 s held and ready only 1 s ago, this gives min(3, 1) / 2 = 0.5.
            float held = charge != null ? charge.VisibleHeld : 0f;
            float since = Mathf.Max(0f, Time.time - ReadySince);   // nothing stockpiles while overcharged
            return Mathf.Clamp01(Mathf.Min(held, since) / Mathf.Max(0.1f, Plugin.DischargeFullCharge.Value));
        }

        /// <summary>Halfway between the gun's root and its muzzle.</summary>
        private static Vector2 HandPoint(Gun g)
        {
            // Without a shootPosition the tip falls back to the root, so the lerp returns the
            // gun's root.
            Vector3 tip = g.shootPosition != null ? g.shootPosition.position : g.transform.position;
            return Vector3.Lerp(g.transform.position, tip, 0.5f);
        }

        /// <summary>Where the beam starts: the hand, clipped short of terrain so it never fires through a wall.</summary>
        private Vector2 BeamOrigin(Gun g)
        {
            // Casts from the player's position toward the hand point. If terrain is met first, the
            // origin stops 0.05 short of it: with a reach of 1 and a hit at 0.3, the origin is
            // 0.25 along.
            Vector2 hand = transform.position;
            if (g == null) return hand;
            Vector2 v = HandPoint(g) - hand;
            float reach = v.magnitude;
            // Below this distance the direction is undefined, so the player's own position is
            // used.
            if (reach < 0.01f) return hand;
            Vector2 d = v / reach;
            float t = CastTerrain(hand, d, reach, out _);
            return hand + d * (t < reach ? Mathf.Max(0f, t - 0.05f) : reach);
        }

        /// <summary>Heat bleeds off once the user stops firing; an overcharge drains it over the overcharge's duration.</summary>
        private void TickHeat(float dt)
        {
            if (Overcharged)
            {
                // While overcharged, heat is proportional to the time left. With OverchargeSeconds
                // 3 and 1.5 s remaining, heat is half of MaxHeat, and it reaches about 0 as the
                // overcharge ends.
                heat = MaxHeat * Mathf.Clamp01((overchargedUntil - Time.time) / Mathf.Max(0.1f, Plugin.OverchargeSeconds.Value));
                return;
            }
            // Normal cooling waits HeatDecayDelay after the last shot, then falls linearly at
            // HeatDecay per second, never below 0.
            if (Time.time - lastShot >= Plugin.HeatDecayDelay.Value)
                heat = Mathf.Max(0f, heat - Plugin.HeatDecay.Value * dt);
        }

        /// <summary>Sets the cooldown and adds heat for one shot; both grow with the charge fraction <paramref name="t"/>.</summary>
        private void NoteShot(float t)
        {
            // Cooldown lerps with t and is scaled by the gun's attack speed factor. With a min of
            // 0.2, a max of 1.0 and t 0.5, it is 0.6 s times that factor.
            readyAt = Time.time + Mathf.Lerp(Plugin.DischargeMinCooldown.Value, Plugin.DischargeMaxCooldown.Value, t) * AttackSpeedFactor(Gun);
            lastShot = Time.time;
            // Heat is not capped here; ReleaseCharge compares it with MaxHeat after the shot.
            heat += Mathf.Lerp(Plugin.HeatPerTap.Value, Plugin.HeatPerFullCharge.Value, t);
        }

        private void StartOvercharge()
        {
            // Uses the same 0.1 s floor as the divisor in TickHeat, so the drain there spans
            // exactly this duration.
            overchargedUntil = Time.time + Mathf.Max(0.1f, Plugin.OverchargeSeconds.Value);
            heat = MaxHeat;
            // Effects appear at the orb if one exists, otherwise at the computed beam origin.
            var at = orb != null ? (Vector2)orb.transform.position : BeamOrigin(Gun);
            Fx.Flash(at, 1.5f, new Color(1f, 0.42f, 0.18f, 0.9f), 0.2f);
            Fx.Sparks(at, Vector2.up, 320f, 14, 4f, 11f, new Color(1f, 0.55f, 0.2f, 1f), 0.4f, 0.1f);
            Sfx.Play("slash", volume: 0.6f, pitch: 0.55f);
        }

        [UnboundRPC]
        public static void RPCA_Overcharge(int playerID)
        {
            var p = Players.ById(playerID);
            // An unknown player, or a player without this kit, makes the RPC do nothing.
            var d = p != null ? p.GetComponent<DischargeEffect>() : null;
            if (d != null) d.StartOvercharge();
        }

        private void Update()
        {
            // Runs before any early return, so heat keeps cooling while the orb is hidden or no
            // gun is bound.
            TickHeat(Time.deltaTime);
            Gun g = Gun;
            // Rebinds whenever the player's gun reference changes, including to null, which just
            // unbinds.
            if (g != boundGun) Bind(g);
            if (orb == null || boundGun == null || data == null) return;   // kit not ready on this client yet
            // The orb shows only for a living, visible, non-nullified player whose gun object is
            // active.
            bool show = !data.dead && boundGun.gameObject.activeInHierarchy && BodyVisibility.Visible(player)
                        && !Nullified;
            ShowOrb(show);
            if (!show) return;

            float t = ChargeFraction();
            bool full = t >= 0.999f;
            float smooth = t * t * (3f - 2f * t);                 // eases in and out of the cap, never just stops
            // Orb scale runs from 0.35 empty to 1.25 full, 20% larger with Granite.
            float pulse = Mathf.Lerp(0.35f, 1.25f, smooth) * (HasGranite ? 1.2f : 1f);
            if (full) pulse *= 1f + 0.10f * Mathf.Sin(Time.time * 38f); // throbs once it can't grow
            bool overcharged = Overcharged;
            if (overcharged) pulse *= UE.Random.Range(0.6f, 0.85f);  // flickers when it gives out
            Vector2 p = BeamOrigin(boundGun);
            Vector3 at = new Vector3(p.x, p.y, 0f);
            float overheat = Mathf.Clamp01(heat / MaxHeat);             // red creeps into the gold as it nears the tipping point
            var hot = new Color(1f, 0.3f, 0.1f, 1f);
            orb.transform.position = at;
            orb.transform.localScale = new Vector3(pulse, pulse, 1f);
            // Core colour goes from gold to white with charge, then blends toward hot by up to 70%
            // of the overheat fraction.
            var core = Color.Lerp(Color.Lerp(new Color(1f, 0.8f, 0.3f, 0.85f), Color.white, t),
                hot, overheat * 0.7f);
            if (overcharged && UE.Random.value < 0.4f) core.a *= 0.2f;   // guttering out
            orb.color = core;

            orbHalo.transform.position = at;
            // Halo is about 1.9 times the orb and wobbles faster once the charge is full.
            float haloPulse = pulse * (1.9f + 0.25f * Mathf.Sin(Time.time * (full ? 30f : 12f)));
            orbHalo.transform.localScale = new Vector3(haloPulse, haloPulse, 1f);
            var haloColor = Color.Lerp(Gold, hot, overheat * 0.8f);
            // Alpha rises with charge and heat: at full charge and full heat it is 0.55 + 0.12 =
            // 0.67.
            haloColor.a = Mathf.Lerp(0.12f, full ? 0.55f : 0.35f, t) + 0.12f * overheat;
            orbHalo.color = haloColor;

            if (overcharged) Smoke(at);

            if (full && !pulsedFull)                              // flash once when it tops out
            {
                pulsedFull = true;
                Fx.Flash(at, 1.8f * pulse, UE.Color.white, 0.18f);
                Fx.Ring(at, 0.3f * pulse, 2.2f * pulse, new Color(1f, 0.95f, 0.7f, 1f), 0.25f);
                if (IsLocal) Sfx.Play("charge", volume: 0.4f, pitch: 1.8f);
            }
            else if (!full && t < 0.9f) pulsedFull = false;

            // Arcs are updated every frame; DrawArcs decides which to show and when to reshape
            // them.
            DrawArcs(at, pulse, t);
        }

        private void Smoke(Vector2 at)
        {
            // Throttles puffs to one every 0.05 to 0.10 s, whatever the frame rate.
            smokeTimer -= Time.deltaTime;
            if (smokeTimer > 0f) return;
            smokeTimer = UE.Random.Range(0.05f, 0.10f);
            // grey smoke puffs rising from the orb, with the odd orange spark
            Vector2 puff = at + new Vector2(UE.Random.Range(-0.2f, 0.2f), UE.Random.Range(0.1f, 0.55f));
            Fx.Spawn(Visuals.GlowSprite, puff, 0f, 0.20f, 0.75f, new Color(0.30f, 0.28f, 0.27f, 0.5f), 0.5f, 11);
            // About 60% of puffs also throw an orange spark upward.
            if (UE.Random.value < 0.6f)
                Fx.Spark(at, new Vector2(UE.Random.Range(-4f, 4f), UE.Random.Range(2f, 6f)), 0.07f, new Color(1f, 0.6f, 0.25f, 1f), 0.25f);
        }

        private void DrawArcs(Vector3 at, float s, float t)
        {
            // Arc sprites are created lazily. Unbind destroys them and clears the list, so they
            // are rebuilt after a rebind.
            while (arcs.Count < Arcs)
                arcs.Add(Fx.MakeSprite("JJK_DischargeArc", Fx.SolidBeamSprite, Color.white, 14));
            // No arcs show below half charge.
            bool smallArcs = t >= 0.5f;
            arcTimer -= Time.deltaTime;
            bool reseed = arcTimer <= 0f;                          // crackle: fresh shapes a handful of times a second
            if (reseed) arcTimer = UE.Random.Range(0.035f, 0.07f);

            float w = Mathf.InverseLerp(0.5f, 1f, t);               // more and thicker arcs past half charge
            for (int i = 0; i < arcs.Count; i++)
            {
                var a = arcs[i];
                if (a == null) continue;
                // Visible count is 2 + round(w * 2). At t = 0.75, w is 0.5 and the count is 3, so
                // index 3 is hidden.
                if (!smallArcs || i >= 2 + Mathf.RoundToInt(w * 2f))
                {
                    a.enabled = false;
                    continue;
                }
                // Between reseeds, visible arcs keep their shape. An arc left off by the 15% roll
                // below is rolled again on the next frame.
                if (!reseed && a.enabled) continue;
                // a short tendril from near the orb's centre outwards in a random direction
                a.enabled = UE.Random.value < 0.85f;
                float angle = UE.Random.Range(0f, Mathf.PI * 2f);
                // Arc start and length scale with the orb's pulse, so arcs grow with it.
                float inset = s * 0.2f;
                float reach = s * UE.Random.Range(0.45f, 0.8f);
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 side = new Vector2(-dir.y, dir.x) * UE.Random.Range(-0.15f, 0.15f) * s;
                Vector2 p = (Vector2)at + dir * inset;
                Vector2 q = (Vector2)at + dir * reach + side;
                Fx.Stretch(a, p, q, Mathf.Lerp(0.05f, 0.09f, w));
                a.color = Color.Lerp(new Color(1f, 0.85f, 0.4f, 0.9f), UE.Color.white, UE.Random.value);
            }
        }

        // ------------------------------------------------------------------ release
        public void ReleaseCharge(float held, Vector2 aim)
        {
            // Releases during cooldown, overcharge, death or nullification are dropped without
            // effect.
            if (!Alive || Nullified || !ChargeReady) return;
            // Example: held 3 s, but ready only 0.5 s ago, gives an effective hold of 0.5 s.
            held = Mathf.Min(held, Mathf.Max(0f, Time.time - ReadySince)); // nothing stockpiles while cooling or overcharged
            float t = Mathf.Clamp01(held / Mathf.Max(0.1f, Plugin.DischargeFullCharge.Value));
            var g = Gun;
            // With Granite, the copy count is clamped to between 1 and Copies.Cap. Without it, 0
            // leaves the Granite multipliers at 1.
            int granite = HasGranite ? Mathf.Clamp(Copies.Of(player, "Granite Blast"), 1, Copies.Cap) : 0;

            NoteShot(t);

            // Each Granite copy adds (GraniteWidth - 1). With GraniteWidth 1.3 and 2 copies, the
            // width is 1.6 times the base.
            float width = Mathf.Lerp(Plugin.DischargeMinWidth.Value, Plugin.DischargeMaxWidth.Value, t) * (1f + (Plugin.GraniteWidth.Value - 1f) * granite);
            float dmg = Mathf.Lerp(Plugin.DischargeMinDamage.Value, Plugin.DischargeMaxDamage.Value, t) * DamageScale(g) * (1f + (Plugin.GraniteDamage.Value - 1f) * granite);
            float kb = Mathf.Lerp(Plugin.DischargeMinKnockback.Value, Plugin.DischargeMaxKnockback.Value, t) * (1f + (Plugin.GraniteKnockback.Value - 1f) * granite);

            Vector2 from = BeamOrigin(g);
            // The beam is capped at 40 units and ends at the first terrain on the aim line.
            float range = CastTerrain(from, aim, 40f, out _);      // the beam stops where it first meets terrain
            Vector2 to = from + aim * range;
            if (PlayerManager.instance != null)
                foreach (Player target in PlayerManager.instance.players)
                {
                    if (!IsEnemy(target)) continue;
                    // A target is hit if its centre lies within half the beam width plus 35% of
                    // its radius from the segment.
                    float hitR = width * 0.5f + Players.Radius(target) * 0.35f;
                    if (Bullets.DistanceToSegment(target.transform.position, from, to) > hitR) continue;
                    HitPlayer(target, aim, dmg, kb, 0.25f);
                }

            // Plays the beam here and then on the other clients. The !IsLocal check in RPCA_Beam
            // keeps this client from counting the shot's heat twice.
            RPCA_Beam(player.playerID, from.x, from.y, to.x, to.y, width, t);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(DischargeEffect), nameof(RPCA_Beam), player.playerID, from.x, from.y, to.x, to.y, width, t);

            // Checked after firing, so the shot that crosses the threshold still goes out before
            // the overcharge starts.
            if (heat >= MaxHeat)
            {
                StartOvercharge();
                if (Players.Networked)
                    NetworkingManager.RPC_Others(typeof(DischargeEffect), nameof(RPCA_Overcharge), player.playerID);
            }
        }

        [UnboundRPC]
        public static void RPCA_Beam(int playerID, float ox, float oy, float ex, float ey, float width, float power)
        {
            var from = new Vector2(ox, oy);
            var to = new Vector2(ex, ey);
            var shooter = Players.ById(playerID);
            bool granite = shooter != null && shooter.GetComponent<GraniteMarker>() != null;
            var discharge = shooter != null ? shooter.GetComponent<DischargeEffect>() : null;
            if (discharge != null && !discharge.IsLocal)
            {
                // Copies of a shooter on other clients mirror cooldown and heat. Capping heat just
                // below MaxHeat keeps them from overcharging on their own; that only comes through
                // RPCA_Overcharge.
                discharge.NoteShot(power);                 // mirror the shooter's heat; never overcharge here
                discharge.heat = Mathf.Min(discharge.heat, MaxHeat * 0.99f);
            }
            DischargeBeam.Spawn(from, to, width, power, granite);
            // Bullets are erased in a capsule 0.2 wider than the beam's half width.
            Bullets.EraseInCapsule(from, to, width * 0.5f + 0.2f, shooter);
            Sfx.Play("beam", volume: Mathf.Lerp(0.45f, 1f, power), pitch: Mathf.Lerp(1.25f, 0.9f, power));
            // A zero-length beam falls back to pushing right, so normalising never divides by
            // zero.
            var dir = (to - from).sqrMagnitude > 0.0001f ? (to - from).normalized : Vector2.right;
            GamefeelManager.GameFeel(dir * Mathf.Lerp(0.25f, 1.5f, power) * (granite ? 1.2f : 1f));
        }

        // ------------------------------------------------------------------ the gun it turns into
        private void Bind(Gun g)
        {
            // Always unbinds first, so the previous gun's parts are restored and its sprites
            // destroyed before a new bind.
            Unbind();
            boundGun = g;
            if (g == null) return;
            // Without a Spring child nothing is hidden, but the orb sprites are still created
            // below.
            Transform spring = g.transform.Find("Spring");
            if (spring != null)
            {
                // Hide the vanilla model but keep its root so the gun's aim and recoil still work.
                foreach (string part in new[] { "Handle", "Barrel" })
                {
                    Transform t = spring.Find(part);
                    if (t == null) continue;
                    foreach (var r in t.GetComponentsInChildren<UE.Renderer>(true))
                    {
                        // Already-disabled renderers are skipped, so Unbind will not enable parts
                        // that were off before the bind.
                        if (!r.enabled) continue;
                        r.enabled = false;
                        hidden.Add(r);
                    }
                    foreach (SFPolygon poly in t.GetComponentsInChildren<SFPolygon>(true))   // shadow casters
                    {
                        if (!poly.enabled) continue;
                        poly.enabled = false;
                        hiddenShadows.Add(poly);
                    }
                }
            }
            // Halo is drawn at order 11, behind the orb at 12.
            orbHalo = Fx.MakeSprite("JJK_DischargeHalo", Visuals.GlowSprite, Gold, 11);
            orb = Fx.MakeSprite("JJK_DischargeOrb", Visuals.GlowSprite, BeamColor, 12);
        }

        private void Unbind()
        {
            // Also works with nothing bound: the lists are empty and the sprite fields are null.
            foreach (var r in hidden) if (r != null) r.enabled = true;
            foreach (var poly in hiddenShadows) if (poly != null) poly.enabled = true;
            hidden.Clear();
            hiddenShadows.Clear();
            if (orb != null) Destroy(orb.gameObject);
            if (orbHalo != null) Destroy(orbHalo.gameObject);
            foreach (var a in arcs) if (a != null) Destroy(a.gameObject);
            arcs.Clear();
            orb = null;
            orbHalo = null;
            boundGun = null;
        }
    }

    /// <summary>One shot's worth of the discharge wave: a hold, then it thins and fades. Self-destructs.</summary>
    public class DischargeBeam : UE.MonoBehaviour
    {
        /// <summary>
        /// A beam lives for Hold + Fade, 0.37 s in total.
        /// </summary>
        private const float Hold = 0.12f;
        private const float Fade = 0.25f;

        private SpriteRenderer outer;
        private SpriteRenderer mid;
        private SpriteRenderer core;
        private Vector2 a, b;
        private float width;
        private float power;
        private float age;
        private float phase;

        internal static void Spawn(Vector2 from, Vector2 to, float width, float power, bool granite)
        {
            // A near-zero beam is stretched to 0.02 units so the sprites still have a direction to
            // stretch along.
            if ((to - from).sqrMagnitude < 0.0004f) to = from + Vector2.right * 0.02f;

            var go = new GameObject("JJK_DischargeBeam");
            var beam = go.AddComponent<DischargeBeam>();
            beam.a = from;
            beam.b = to;
            beam.width = Mathf.Max(0.05f, width);
            beam.power = power;
            // A random phase keeps beams that fire together from shimmering in step.
            beam.phase = UE.Random.value * 10f;

            Color gold = DischargeEffect.Gold;
            beam.outer = Fx.MakeSprite("JJK_BeamOuter", Fx.BeamSprite, new Color(gold.r, gold.g, gold.b, 0.22f), 15);
            beam.mid = Fx.MakeSprite("JJK_BeamMid", Fx.SolidBeamSprite, new Color(1f, 0.9f, 0.55f, 0.95f), 16);
            beam.core = Fx.MakeSprite("JJK_BeamCore", Fx.SolidBeamSprite, UE.Color.white, 17);
            // Applied at once so the beam shows at full width on its first frame.
            beam.Apply();

            Vector2 d = to - from;
            float len = d.magnitude;
            Vector2 dir = len > 0.001f ? d / len : Vector2.right;
            Vector2 perp = new Vector2(-dir.y, dir.x);

            // The muzzle bursts: bright core and a gold ring, so even a point-blank shot reads as something.
            Fx.Flash(from, 0.7f + width * 3f, new UE.Color(1f, 0.95f, 0.75f, 0.95f), 0.14f);
            Fx.Ring(from, 0.15f, 0.7f + width * 3.5f, new Color(1f, 0.85f, 0.4f, 0.9f), 0.22f);

            // The impact flashes larger and throws sparks back along the beam.
            float impactSize = 0.9f + width * 3.5f + power;
            Fx.Flash(to, impactSize, new UE.Color(1f, 0.9f, 0.6f, 0.95f), 0.22f);
            Fx.Ring(to, 0.3f, impactSize * 1.3f, granite ? new Color(0.85f, 0.75f, 0.6f, 0.9f) : new Color(1f, 0.85f, 0.45f, 0.9f), 0.30f);
            Fx.Star(to, 0.5f + width * 2f, UE.Color.white, 0.18f);
            Fx.Sparks(to, -dir, 150f, 8 + Mathf.RoundToInt(10f * power), 6f, 16f + 10f * power,
                new Color(1f, 0.85f, 0.4f, 1f), 0.35f, 0.14f);
            if (granite)
                Fx.Sparks(to, -dir, 120f, 6, 3f, 8f, new Color(0.75f, 0.68f, 0.58f, 1f), 0.5f, 0.20f);

            // The wave crossing: a scatter of sparks along and across it.
            int n = Mathf.Clamp(Mathf.RoundToInt(len / 1.6f), 2, 24);
            // Spark count is len / 1.6 rounded and clamped to 2..24, so an 8-unit beam gets 5.
            for (int i = 0; i < n; i++)
            {
                // Each spark starts at a random point along the beam, offset across it by up to
                // half the width.
                Vector2 s = from + d * UE.Random.value + perp * UE.Random.Range(-0.5f, 0.5f) * width;
                Vector2 v = perp * UE.Random.Range(-5f, 5f) + dir * UE.Random.Range(1f, 6f);
                Fx.Spark(s, v, UE.Random.Range(0.07f, 0.12f), new Color(1f, 0.9f, 0.55f, 0.9f), UE.Random.Range(0.18f, 0.32f));
            }
        }

        private void Update()
        {
            age += UE.Time.deltaTime;
            // After 0.37 s the beam destroys itself, and OnDestroy removes its three sprites.
            if (age >= Hold + Fade)
            {
                Destroy(gameObject);
                return;
            }
            Apply();
        }

        private void Apply()
        {
            // p stays at 1 during the hold, then falls linearly to 0 over Fade. At age 0.245 it is
            // 0.5.
            float p = age < Hold ? 1f : 1f - (age - Hold) / Fade;
            p = Mathf.Clamp01(p);
            float eased = p * p * (3f - 2f * p);
            float shimmer = 1f + 0.07f * Mathf.Sin((age + phase) * 95f) + 0.04f * Mathf.Sin((age + phase) * 211f);

            Color c = DischargeEffect.Gold;
            // Mid and core keep full width during the hold, then shrink with the eased value. The
            // outer glow only shrinks to 60%.
            float w = age < Hold ? width : width * eased;

            Place(outer, width * 2.4f * Mathf.Lerp(0.6f, 1f, eased) * shimmer, new Color(c.r, c.g, c.b, 0.22f * p));
            Place(mid, w, new Color(1f, 0.9f, 0.55f, 0.95f * p));
            // The core narrows as the shimmer widens the outer glow, so the two pulse against each
            // other.
            Place(core, w * 0.45f * (2f - shimmer), new Color(1f, 1f, 1f, p));
        }

        private void Place(SpriteRenderer sr, float w, UE.Color c)
        {
            if (sr == null) return;
            // A width floor of 0.001 stops Stretch from getting zero at the end of the fade.
            Fx.Stretch(sr, a, b, Mathf.Max(0.001f, w));
            sr.color = c;
        }

        private void OnDestroy()
        {
            // The sprites are separate objects, so they are destroyed along with the beam.
            if (outer != null) Destroy(outer.gameObject);
            if (mid != null) Destroy(mid.gameObject);
            if (core != null) Destroy(core.gameObject);
        }
    }
}
