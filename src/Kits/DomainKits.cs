/*
 * Domain fields and techniques for the card mod, built on the shared DomainField and Technique
 * bases and kept in sync across clients with UnboundRPC broadcasts. VoidField holds foes still:
 * the caster's client works out a bitmask of affected players and broadcasts it, and every client
 * then pins each one, locks their input and tracks when each hold ends until it is released.
 * GardenField slows held foes, speeds up its caster and pulls held players down, while the
 * caster's client sends shadow creatures and grab damage on timers. ExterminationSwordEffect adds
 * damage to bullet hits, scaled by Mahoraga's adaptation to the target. FrameShatterEffect queues
 * framed targets and shatters each one when its time comes, with the effects shown on every client
 * through an RPC.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>
    /// Unlimited Void: the caster's field holds every affected foe inside it perfectly still for a
    /// short time. The flash variant is the shorter, point-blank form of the same domain.
    /// </summary>

    public class VoidField : DomainField
    {
        protected override Color Tint => DomainEffect.VoidBlue;

        protected override string NameSprite => flash ? "dn_pointtwo" : "dn_void";

        protected override string OpenSound => "void";

        /// <summary>
        /// Sizes the three parallel star arrays below: index i of stars, starPos and starPhase all
        /// describe the same star.
        /// </summary>
        private const int StarCount = 64;

        // Foes held in stillness and when that stillness ends, keyed by player id.
        private readonly Dictionary<int, float> frozenUntil = new Dictionary<int, float>();
        /// <summary>
        /// Holds the same players as the keys of frozenUntil, as references that Live can walk to
        /// find expired holds; a player is appended each time a hold is received.
        /// </summary>
        private readonly List<Player> frozen = new List<Player>();

        private readonly SpriteRenderer[] stars = new SpriteRenderer[StarCount];
        /// <summary>
        /// Each offset lies within 0.96 of the unit disc, and DrawWorld scales it by the field
        /// radius.
        /// </summary>
        private readonly Vector2[] starPos = new Vector2[StarCount];
        /// <summary>
        /// Each phase is in [0, 10) and sets both the star's twinkle timing and its base size.
        /// </summary>
        private readonly float[] starPhase = new float[StarCount];
        private SpriteRenderer horizon;
        /// <summary>
        /// Hold length in seconds, clamped to 0.1–6 by Configure.
        /// </summary>
        private float freeze;
        /// <summary>
        /// The age at which the next batch of light streams is drawn; it starts at 0, so the first
        /// batch fires at once.
        /// </summary>
        private float nextStream;
        private bool flash;
        /// <summary>
        /// Set once by ReleaseAll so that holds are undone only once, even though both OnClose and
        /// OnFieldDestroy call it; IsFrozen also ignores a field once it is released.
        /// </summary>
        private bool released;

        /// <summary>Is <paramref name="p"/> currently being held still by an Unlimited Void?</summary>
        internal static bool IsFrozen(Player p)
        {
            if (p == null) return false;
            // Scans every open domain, so a player counts as frozen if any unreleased VoidField
            // has an end time later than now; an entry that has expired but not yet been removed
            // by Live already answers false.
            foreach (DomainField open in Active)
                if (open is VoidField v && !v.released && v.frozenUntil.TryGetValue(p.playerID, out float until)
                    && Time.time < until) return true;
            return false;
        }

        protected override void Configure(float strengthA, float strengthB, int variant)
        {
            // For example, a strengthA of 10 gives a 6 s hold, and 0 gives 0.1 s.
            freeze = Mathf.Clamp(strengthA, 0.1f, 6f);
            // Only bit 0 of the variant is read here, and it selects the flash form.
            flash = (variant & 1) != 0;
        }

        protected override void BuildWorld()
        {
            // A dark backing disc under everything, lighter for the flash variant.
            AddDisc(Visuals.DotSprite, new Color(0.005f, 0.008f, 0.03f, flash ? 0.55f : 0.72f),
                2, 1f, 0f, 0f);
            AddDisc(Fx.Sprite("dw_void", 0.5f, 0.5f), new Color(1f, 1f, 1f, 0.85f), 3, 1f, 3f, 0f);
            AddDisc(Fx.Sprite("dw_void", 0.5f, 0.5f), new Color(0.7f, 0.85f, 1f, 0.35f), 3, 0.55f, -7f, 0f);

            // Falls back to the built-in star sprite when the named sprite does not resolve.
            Sprite star = Fx.Sprite("void_star", 0.5f, 0.5f) ?? Visuals.StarSprite;
            for (int i = 0; i < StarCount; i++)
            {
                stars[i] = Own("JJK_VoidStar", star, Color.white, 5);
                starPos[i] = UnityEngine.Random.insideUnitCircle * 0.96f;
                starPhase[i] = UnityEngine.Random.value * 10f;
            }

            horizon = Own("JJK_VoidHorizon", Fx.Sprite("ring", 0.5f, 0.5f) ?? Visuals.GlowSprite,
                new Color(0.85f, 0.95f, 1f, 0.7f), 4);

            // The flash form also plays the Point Two effect at the domain's centre.
            if (flash) Kits.PointTwoDomainEffect.Show(caster, center, radius);
        }

        protected override void OnLive()
        {
            // An empty cast mask means nobody was caught, so the domain closes at once.
            if (castMask == 0) { Close(false); return; }

            // Only the caster's client decides who is held, then tells everyone.
            if (!CasterClient) return;

            // Gets one bit per player id: if players 0 and 2 qualify, the mask is 0b101 = 5. Since
            // it is an int, only ids 0–31 fit.
            int mask = 0;
            foreach (Player p in PlayerManager.instance.players)
                if (InMask(p, castMask) && SureHit.Affectable(caster, p) && !DomainCounters.Basket(p))
                    mask |= 1 << p.playerID;
            // The caster applies the hold by calling the RPC method directly, then sends it to the
            // other clients, so each client runs it once.
            RPCA_VoidHold(casterID, mask, freeze);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(VoidField), nameof(RPCA_VoidHold), casterID, mask, freeze);
        }

        /// <summary>
        /// Every client receives this broadcast and holds each living player in the mask: pinned in
        /// place and with input locked for the hold's duration.
        /// </summary>
        [UnboundRPC]
        public static void RPCA_VoidHold(int casterID, int mask, float seconds)
        {
            // The caster id locates the field on this client, and the broadcast is dropped if that
            // field is missing or already closing.
            VoidField field = Find<VoidField>(casterID);
            if (field == null || field.closing || PlayerManager.instance == null) return;

            foreach (Player p in PlayerManager.instance.players)
            {
                // Dead players are skipped even when their bit is set.
                if (!field.InMask(p, mask) || p.data == null || p.data.dead) continue;

                // Counters shorten the hold; a hold that is too short is skipped.
                float span = seconds * DomainCounters.HoldFactor(p);
                // Example: 3 s with a HoldFactor of 0.5 gives 1.5 s, but a factor of 0.01 gives
                // 0.03 s, which falls below 0.05, so that player is not held at all.
                if (span < 0.05f) continue;

                JJKCards.Core.Pin.Hold(p, p.transform.position, span);
                // The lock is keyed "void", the same key ReleaseOne clears.
                JJKCards.Core.InputLock.Set(p, "void", span);

                // This overwrites any earlier end time, so a repeated hold restarts from now.
                field.frozenUntil[p.playerID] = Time.time + span;
                field.frozen.Add(p);
                if (BodyVisibility.Visible(p))
                    Fx.Ring(p.transform.position, 0.3f, Players.Radius(p) * 5f,
                        new Color(0.9f, 0.96f, 1f, 0.95f), 0.3f);
            }

            if (field.frozen.Count > 0) GamefeelManager.GameFeel(Vector2.up * 1.5f);
            // Logs only the first freeze, through Once.First.
            if (Once.First("void")) Plugin.Log?.LogInfo(
                $"Unlimited Void: first freeze (caster {casterID}, mask {mask}, {seconds:0.##}s, flash {field.flash}).");
        }

        protected override void Live(float dt)
        {
            // Walks back to front so that RemoveAt does not skip the next entry.
            for (int i = frozen.Count - 1; i >= 0; i--)
            {
                Player p = frozen[i];
                // A hold ends when the player is gone, dead or inactive, has no end time, or the
                // time has run out.
                if (p == null || p.data == null || p.data.dead || !p.gameObject.activeInHierarchy
                    || !frozenUntil.TryGetValue(p.playerID, out float until) || !(Time.time < until))
                {
                    // A null entry is simply dropped, since there is nothing to unpin.
                    if (p != null) ReleaseOne(p);
                    frozen.RemoveAt(i);
                }
            }
        }

        private void ReleaseOne(Player p)
        {
            // Undoes the Pin.Hold and the "void" input lock from RPCA_VoidHold; removing the end
            // time makes IsFrozen false at once.
            JJKCards.Core.Pin.Release(p);
            JJKCards.Core.InputLock.Clear(p, "void");
            frozenUntil.Remove(p.playerID);
            if (BodyVisibility.Visible(p))
                Fx.Sparks(p.transform.position, Vector2.up, 360f, 8, 3f, 7f, DomainEffect.VoidBlue, 0.3f, 0.1f);
        }

        private void ReleaseAll()
        {
            if (released) return;
            released = true;
            // The unfreeze sound plays once for the whole group, not once per player.
            if (frozen.Count > 0) Sfx.Play("unfreeze", 0.7f, 0.85f);
            foreach (Player p in frozen) if (p != null) ReleaseOne(p);
            frozen.Clear();
        }

        protected override void OnClose(bool natural) => ReleaseAll();

        protected override void DrawWorld(float k, float dt)
        {
            // Fade scales the alpha of every drawn piece.
            float e = Fade;

            // The infinity of stars drifts slowly about the still centre.
            float spin = age * 0.12f;
            // Every star offset is turned by the same angle, which grows at 0.12 radians per
            // second of age.
            float cos = Mathf.Cos(spin), sin = Mathf.Sin(spin);
            for (int i = 0; i < StarCount; i++)
            {
                SpriteRenderer s = stars[i];
                if (s == null) continue;
                Vector2 o = starPos[i];
                // Moves each star outward at 0.08 per second and wraps it back at 0.96. For
                // example, magnitude 0.5 at age 10 gives Repeat(1.3, 0.96) = 0.34, so r = 0.68.
                // The Max guards a star that sits exactly at the centre.
                float r = Mathf.Repeat(o.magnitude + age * 0.08f, 0.96f) / Mathf.Max(0.001f, o.magnitude);
                Vector2 d = new Vector2(o.x * cos - o.y * sin, o.x * sin + o.y * cos) * r * radius * k;
                s.transform.position = new Vector3(center.x + d.x, center.y + d.y, 0f);

                // Twinkle swings between 0.1 and 1.
                float twinkle = 0.55f + 0.45f * Mathf.Sin(age * 5f + starPhase[i]);
                // The base size runs from 0.12 to 0.42 depending on phase, then twinkle scales it
                // by a factor between 0.73 and 1.
                float size = (0.12f + 0.3f * (starPhase[i] / 10f)) * k * (0.7f + 0.3f * twinkle);
                s.transform.localScale = new Vector3(size, size, 1f);
                s.color = new Color(0.85f, 0.92f, 1f, twinkle * e);
            }

            if (horizon != null)
            {
                horizon.transform.position = new Vector3(center.x, center.y, 0f);
                // The horizon ring pulses by ±6% around 0.32 of the radius.
                float hs = radius * 0.32f * k * (1f + 0.06f * Mathf.Sin(age * 3f));
                horizon.transform.localScale = new Vector3(hs, hs, 1f);
                horizon.color = new Color(0.85f, 0.95f, 1f, 0.75f * e);
            }

            // Streams of light pour in on each held player from every side.
            if (released || closing || frozen.Count == 0) return;
            if (age >= nextStream)
            {
                // Limits the streams to one batch per 0.05 s of age, whatever the frame rate.
                nextStream = age + 0.05f;
                foreach (Player p in frozen)
                {
                    if (p == null || !BodyVisibility.Visible(p)) continue;
                    Vector2 to = p.transform.position;
                    // Each beam starts 3–7 units away in a random direction and ends on the held
                    // player.
                    Fx.Beam(to + UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 7f),
                        to, UnityEngine.Random.Range(0.04f, 0.1f), new Color(0.85f, 0.95f, 1f, 0.8f), 0.18f, 26);
                    // Each held player has a 30% chance per batch of getting an extra star.
                    if (UnityEngine.Random.value < 0.3f)
                        Fx.Star(to + UnityEngine.Random.insideUnitCircle * 1.2f, 0.5f, Color.white, 0.2f);
                }
            }
        }

        // The domain is gone, whatever ended it: every hold is released.
        protected override void OnFieldDestroy() => ReleaseAll();
    }

    /// <summary>
    /// A domain that, while live, slows the foes it holds, speeds up its caster and pulls held
    /// local players down; on the caster's client it also sends dogs, Nue or the Totality form at
    /// the nearest foe on timers and deals periodic grab damage, and each tick hit slams the local
    /// player down.
    /// </summary>
    public class GardenField : DomainField
    {
        protected override Color Tint => DomainEffect.GardenPurple;

        protected override string NameSprite => "dn_garden";

        private const int WispCount = 22;

        private readonly SpriteRenderer[] wisps = new SpriteRenderer[WispCount];
        private readonly Vector2[] wispOff = new Vector2[WispCount];
        private readonly float[] wispPhase = new float[WispCount];
        /// <summary>
        /// withNue comes from variant bit 0 and totality from bit 1.
        /// </summary>
        private bool withNue, totality;
        /// <summary>
        /// These count down in seconds; the starting values stagger the first dog, Nue and grab.
        /// rippleTimer starts at 0, so ripples appear on the first live frame.
        /// </summary>
        private float dogTimer = 0.1f, nueTimer = 0.4f, grabTimer = 0.2f, rippleTimer;

        /// <summary>
        /// Movement multiplier from open Gardens: the caster of a live Garden moves faster, and every
        /// other player it holds is slowed, less so when countered.
        /// </summary>
        internal static float MoveFactor(Player p)
        {
            if (p == null) return 1f;
            // Multiplies across every live Garden. For example, GardenSlow 0.4 with a HoldFactor
            // of 0.5 gives 0.8, and with a factor of 1 it gives 0.6; Clamp01 keeps the result from
            // going negative.
            float factor = 1f;
            foreach (DomainField open in Active)
            {
                if (!(open is GardenField g) || g.closing || !g.live || g.caster == null) continue;
                // The caster check comes first, so a caster is never slowed by their own Garden.
                if (p == g.caster) factor *= 1f + Mathf.Max(0f, Plugin.GardenCasterSpeed.Value);
                else if (g.Holds(p)) factor *= Mathf.Clamp01(1f - Plugin.GardenSlow.Value * DomainCounters.HoldFactor(p));
            }
            return factor;
        }

        /// <summary>Is this player caught in the field right now: affectable and within its range?</summary>
        internal bool Holds(Player p) => SureHit.Affectable(caster, p) && Contains(p);

        protected override void Configure(float strengthA, float strengthB, int variant)
        {
            withNue = (variant & 1) != 0;
            totality = (variant & 2) != 0;
        }

        protected override void BuildWorld()
        {
            AddDisc(Visuals.DotSprite, new Color(0.03f, 0.01f, 0.06f, 0.62f), 2, 1f, 0f, 0f);
            AddDisc(Fx.Sprite("dw_garden", 0.5f, 0.5f), new Color(0.62f, 0.45f, 1f, 0.6f), 3, 1f, -4f, 0.02f);
            AddDisc(Fx.Sprite("dw_garden", 0.5f, 0.5f), new Color(0.3f, 0.2f, 0.55f, 0.45f), 3, 0.6f, 9f, 0.04f);

            // permanent decoration, cheap and akin to the void-field's stars.
            for (int i = 0; i < WispCount; i++)
            {
                wisps[i] = Own("JJK_GardenWisp", Visuals.GlowSprite, new Color(0.12f, 0.06f, 0.22f, 0.8f), 5);
                // Each wisp gets a unit-disc offset and a phase in [0, 1) to stagger its rise.
                wispOff[i] = UnityEngine.Random.insideUnitCircle;
                wispPhase[i] = UnityEngine.Random.value;
            }
        }

        protected override void DrawWorld(float k, float dt)
        {
            float e = Fade;

            // Shadow wisps drift upward, and ripples of shadow spread beneath each held player.
            for (int i = 0; i < WispCount; i++)
            {
                SpriteRenderer s = wisps[i];
                if (s == null) continue;
                // t runs from 0 to 1 about every 1.67 s: the wisp rises 1.8 units, shrinks from 1
                // to 0.25 and fades out, then jumps back.
                float t = Mathf.Repeat(age * 0.6f + wispPhase[i], 1f);
                Vector2 p = center + wispOff[i] * radius * k * 0.92f + Vector2.up * t * 1.8f;
                s.transform.position = new Vector3(p.x, p.y, 0f);
                float size = Mathf.Lerp(1f, 0.25f, t) * k;
                s.transform.localScale = new Vector3(size, size * 1.5f, 1f);
                s.color = new Color(0.12f, 0.06f, 0.22f, 0.8f * (1f - t) * e);
            }

            // Ripples are spawned only while the field is live and not closing.
            if (!live || closing) return;
            rippleTimer -= dt;
            if (rippleTimer > 0f) return;
            // A batch of ripples goes out every 0.2 s, one per victim.
            rippleTimer = 0.2f;
            foreach (Player p in Victims())
            {
                if (!BodyVisibility.Visible(p)) continue;
                // Places the ripple just below the player's body, at 0.9 of their radius.
                Vector2 at = (Vector2)p.transform.position + Vector2.down * Players.Radius(p) * 0.9f;
                Fx.Spawn(Fx.Sprite("ring", 0.5f, 0.5f) ?? Visuals.GlowSprite, at, 0f, 0.4f, 2.6f,
                    new Color(0.45f, 0.3f, 0.85f, 0.6f), 0.45f, 26);
                Fx.Spawn(Visuals.GlowSprite, at, 0f, 0.6f, 1.2f, new Color(0.06f, 0.02f, 0.12f, 0.85f), 0.35f, 26);
            }
        }

        protected override void Live(float dt)
        {
            // The downward crush: everyone held in the field is pressed toward the ground.
            Sink(dt);

            // Everything below runs only on the caster's client.
            if (!CasterClient) return;

            // Dogs (or the Totality form) are sent at the nearest foe on a timer.
            dogTimer -= dt;
            if (dogTimer <= 0f)
            {
                // Adding to the timer keeps a steady cadence instead of drifting. Intervals are
                // floored at 0.3 s for Totality and 0.1 s otherwise, and the Nue-dog interval is
                // used when Nue is on. For example, a 1.5 s interval with the timer at -0.02 gives
                // 1.48.
                dogTimer += totality ? Mathf.Max(0.3f, Plugin.TotalityGardenInterval.Value)
                    : Mathf.Max(0.1f, withNue ? Plugin.GardenNueDogInterval.Value : Plugin.GardenDogInterval.Value);
                Player p = TenShadowsEffect.NearestEnemy(caster, center, float.MaxValue, false, true, this);
                if (p != null)
                {
                    Vector2 at = p.transform.position;
                    // Tries a random side 2.2 units away, then the opposite side if that path is
                    // blocked, and finally the target's own spot.
                    float side = UnityEngine.Random.value < 0.5f ? -2.2f : 2.2f;
                    Vector2 dest = at + new Vector2(side, 0f);
                    if (Technique.Blocked(at, dest, p.transform.root)) dest = at - new Vector2(side, 0f);
                    if (Technique.Blocked(at, dest, p.transform.root)) dest = at;
                    // The Totality form replaces the dogs rather than adding to them.
                    if (totality) TotalityEffect.Send(caster, p, dest, 1);
                    else TenShadowsEffect.SendDogs(caster, 1, p, dest, Plugin.GardenDogDamage.Value);
                }
            }

            if (withNue)
            {
                nueTimer -= dt;
                if (nueTimer <= 0f)
                {
                    // The Nue interval is floored at 0.2 s.
                    nueTimer += Mathf.Max(0.2f, Plugin.GardenNueInterval.Value);
                    Player p = TenShadowsEffect.NearestEnemy(caster, center, float.MaxValue, false, true, this);
                    if (p != null)
                        TenShadowsEffect.SendNue(caster, p, (Vector2)p.transform.position + Vector2.up * 6f);
                }
            }

            grabTimer -= dt;
            if (grabTimer > 0f) return;
            // Grab damage hits every victim at the grab interval, which is floored at 0.2 s.
            grabTimer += Mathf.Max(0.2f, Plugin.GardenGrabInterval.Value);
            SureHit.Tick(caster, Victims(), Plugin.GardenGrabDamage.Value, 0f, 0);
        }

        /// <summary>
        /// Pulls every held local player downward each tick (a velocity nudge, not a one-shot launch),
        /// scaled by how much the player's counters let through.
        /// </summary>
        private void Sink(float dt)
        {
            float pull = Mathf.Max(0f, Plugin.GardenSink.Value);
            // A sink value of zero or less turns the pull off entirely.
            if (pull <= 0f || PlayerManager.instance == null) return;
            foreach (Player p in PlayerManager.instance.players)
            {
                // Only local players who are held, and whose velocity can be reached, are pulled.
                if (!Players.IsLocal(p.data) || !Holds(p) || p.data.playerVel == null || Limitless.VelocityField == null) continue;
                float resist = DomainCounters.HoldFactor(p);
                // Counters that bring the HoldFactor to zero exempt the player completely.
                if (resist <= 0f) continue;
                // For example, pull 20, resist 1 and dt 0.02 add 0.4 downward each frame, and this
                // builds up while the player stays held.
                Limitless.AddPlayerVelocity(p, Vector2.down * pull * resist * dt);
            }
        }

        internal override void OnTick(Player p, int variant, bool countered)
        {
            // The velocity change applies only to an uncountered local player; the sound and
            // visuals below play on every client.
            if (Players.IsLocal(p.data) && !countered && DomainCounters.HoldFactor(p) > 0f)
            {
                // Halve sideways speed and slam the player downward.
                Vector2 v = p.data.playerVel != null && Limitless.VelocityField != null
                    ? (Vector2)Limitless.VelocityField.GetValue(p.data.playerVel) : Vector2.zero;
                // Example: v = (8, 5) becomes (4, -10), while v = (8, -15) keeps its faster fall
                // and becomes (4, -15).
                Warp.SetVelocity(p, new Vector2(v.x * 0.5f, Mathf.Min(v.y, -10f)));
            }
            // The sound plays even when the player is countered or hidden.
            Sfx.Play("dogs", 0.35f, UnityEngine.Random.Range(0.6f, 0.75f));
            if (!BodyVisibility.Visible(p)) return;
            Vector2 at = p.transform.position;
            float r = Players.Radius(p);
            Fx.Spawn(Fx.Sprite("dm_hand", 0.5f, 0.1f) ?? Visuals.GlowSprite, at + Vector2.down * r * 1.4f,
                UnityEngine.Random.Range(-15f, 15f), r * 1.4f, r * 3.4f, new Color(0.12f, 0.05f, 0.25f, 0.95f), 0.35f, 27);
            Fx.Spawn(Visuals.GlowSprite, at + Vector2.down * r, 0f, 1f, 3f,
                new Color(0.35f, 0.2f, 0.75f, 0.5f), 0.3f, 26);
        }
    }

    /// <summary>
    /// Extermination Sword: every hit on an enemy deals extra damage in proportion to how far the
    /// owner's Mahoraga has adapted to that enemy.
    /// </summary>
    public class ExterminationSwordEffect : Technique
    {
        /// <summary>
        /// The slash tint, with its alpha replaced at the point of use.
        /// </summary>
        internal static readonly Color Positive = new Color(1f, 0.95f, 0.75f, 1f);

        /// <summary>
        /// The time of the last slash effect, used to throttle visuals to one every 0.12 s.
        /// </summary>
        private float lastFx;

        internal void OnBulletHit(Player target, float dealt, Vector2 vel)
        {
            // Runs only on the owner's local client, while the owner is alive and not nullified,
            // for an enemy target and positive damage.
            if (!IsLocal || !Alive || Nullified || !IsEnemy(target) || dealt <= 0f) return;
            MahoragaEffect mahoraga = GetComponent<MahoragaEffect>();
            // Needs a MahoragaEffect on the same object, since adaptation is read from it.
            if (mahoraga == null) return;

            // No adaptation to this foe, no extra cut.
            float resist = mahoraga.Resistance(target);
            if (resist <= 0f) return;
            // Example: dealt 50, resist 0.4, per-resist 0.5, per-copy 0.25 and two extra copies
            // give 50 × 0.4 × 1.0 = 20 extra.
            float extra = dealt * resist * Mathf.Max(0f, Plugin.SwordDamagePerResist.Value +
                                                     Mathf.Max(0f, Plugin.SwordDamagePerCopy.Value) * Copies.Extra(player, "Extermination Sword"));
            if (extra <= 0.01f) return;

            // Uses the bullet's direction, or the direction from the owner to the target when the
            // bullet is nearly still.
            Vector2 dir = vel.sqrMagnitude > 0.01f ? vel.normalized
                : ((Vector2)target.transform.position - (Vector2)transform.position).normalized;
            HitPlayer(target, dir, extra);
            if (Once.First("sword")) Plugin.Log?.LogInfo($"Extermination Sword: first adapted cut (+{extra:0.#} on player {target.playerID}, resistance {resist:0.##}).");

            // The extra damage always lands, but visuals are shown at most once every 0.12 s.
            if (Time.time - lastFx < 0.12f) return;
            lastFx = Time.time;
            // Turns the hit direction into degrees and offsets it by 55°, so a hit straight to the
            // right draws a slash at -55°.
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 55f;
            RPCA_Sword(target.playerID, angle);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(ExterminationSwordEffect), nameof(RPCA_Sword), target.playerID, angle);
        }

        [UnboundRPC]
        public static void RPCA_Sword(int targetID, float angle)
        {
            Player t = Players.ById(targetID);
            // The sound plays even when the target is missing or hidden.
            Sfx.Play("slash", 0.45f, 0.8f);
            if (t == null || !BodyVisibility.Visible(t)) return;
            Vector2 at = t.transform.position;
            float r = Players.Radius(t);
            Fx.Slash(at, angle, r * 4f, new Color(Positive.r, Positive.g, Positive.b, 0.95f), 0.2f, 29);
            Fx.Flash(at, r * 2.6f, new Color(1f, 0.97f, 0.8f, 0.7f), 0.14f);
        }
    }

    /// <summary>
    /// Frame Shatter: a player framed by the owner's dash shatters once the frame's time is up,
    /// taking damage and being launched away.
    /// </summary>
    public class FrameShatterEffect : Technique, IPointReset
    {
        /// <summary>
        /// A queued shatter: the framed target and the time at which it breaks.
        /// </summary>
        private struct Pending { public Player Target; public float At; }
        private readonly List<Pending> pending = new List<Pending>();

        protected override void Awake()
        {
            base.Awake();
            // Registers for point resets; OnDestroy unregisters.
            PointReset.Add(this);
        }

        private void OnDestroy() => PointReset.Remove(this);

        /// <summary>
        /// Both disabling and a point reset drop every queued shatter.
        /// </summary>
        private void OnDisable() => pending.Clear();

        public void ResetPoint() => pending.Clear();

        internal static void OnFramed(Player dasher, Player target, float seconds)
        {
            FrameShatterEffect fs = dasher != null ? dasher.GetComponent<FrameShatterEffect>() : null;
            // Queues only on the dasher's local client, which owns the damage.
            if (fs == null || target == null || !fs.IsLocal) return;
            // Framing the same target again replaces the earlier entry and restarts its timer; a
            // negative time counts as 0, so it shatters on the next Update.
            fs.pending.RemoveAll(q => q.Target == target);
            fs.pending.Add(new Pending { Target = target, At = Time.time + Mathf.Max(0f, seconds) });
        }

        private void Update()
        {
            if (pending.Count == 0) return;
            float now = Time.time;
            // Back to front, so removing does not skip anyone.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (now < pending[i].At) continue;
                Player t = pending[i].Target;
                // The entry is removed before Shatter runs, so each one shatters at most once,
                // even if Shatter then returns early.
                pending.RemoveAt(i);
                Shatter(t);
            }
        }

        private void Shatter(Player t)
        {
            // If any check fails, the queued shatter is simply lost.
            if (!IsLocal || !Alive || Nullified || !IsEnemy(t) || !t.gameObject.activeInHierarchy) return;
            Vector2 offset = (Vector2)t.transform.position - (Vector2)transform.position;
            // When the two players overlap, the push falls back to straight up.
            Vector2 from = offset.sqrMagnitude > 0.01f ? offset.normalized : Vector2.up;
            // Tilts the push upward: from (1, 0) it becomes (1, 0.6), which normalizes to about
            // (0.857, 0.514).
            Vector2 dir = (from + Vector2.up * 0.6f).normalized;
            // The damage is the base value plus the per-copy value (floored at 0) times the
            // owner's extra copies.
            HitPlayer(t, dir, Mathf.Max(0f, Plugin.ShatterDamage.Value + Mathf.Max(0f, Plugin.ShatterDamagePerCopy.Value) * Copies.Extra(player, "Frame Shatter")), 0f, 0.4f);
            // Launched away from the dasher; Heavenly Restriction resists part of it.
            float knock = Mathf.Max(0f, Plugin.ShatterLaunch.Value);
            // For example, a resist of 0.3 leaves 70% of the launch.
            if (HeavenlyRestrictionEffect.Has(t)) knock *= Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
            // Launches of 0.1 or less are skipped.
            if (knock > 0.1f) Launch.Send(t, dir * knock, 0.45f);
            if (Once.First("shatter")) Plugin.Log?.LogInfo($"Frame Shatter: first shatter (player {t.playerID}).");

            // Runs the effects locally, then on the other clients.
            RPCA_Shatter(t.playerID, dir.x, dir.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(FrameShatterEffect), nameof(RPCA_Shatter), t.playerID, dir.x, dir.y);
        }

        [UnboundRPC]
        public static void RPCA_Shatter(int targetID, float dx, float dy)
        {
            Player t = Players.ById(targetID);
            if (t == null) return;
            // Every client releases any pin on the target before showing the effects.
            Pin.Release(t);
            Sfx.Play("shatter", 0.9f, UnityEngine.Random.Range(0.95f, 1.08f));
            if (!BodyVisibility.Visible(t)) return;
            Vector2 at = t.transform.position;
            float r = Players.Radius(t);
            Color blue = ProjectionDash.FilmColor;
            Fx.Flash(at, r * 4f, new Color(0.9f, 0.97f, 1f, 0.95f), 0.16f);
            Fx.Ring(at, r, r * 5f, new Color(blue.r, blue.g, blue.b, 0.9f), 0.3f);
            for (int i = 0; i < 6; i++)
            {
                // Six shards spaced 60° apart, each jittered by up to ±20°.
                float a = i * 60f + UnityEngine.Random.Range(-20f, 20f);
                Vector2 o = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad));
                Fx.Spawn(Fx.FrameSprite, at + o * r * 1.4f, a + UnityEngine.Random.Range(0f, 90f),
                    r * 0.9f, r * 0.2f, new Color(blue.r, blue.g, blue.b, 0.9f), 0.35f, 27);
            }
            Fx.Sparks(at, new Vector2(dx, dy), 360f, 12, 5f, 13f, blue, 0.35f, 0.11f);
            // The shake follows the launch direction.
            GamefeelManager.GameFeel(new Vector2(dx, dy) * 1.2f);
        }
    }
}
