/*
 * Tracks each player's Domain meter and opens the Domain once it is ready. Every instance joins a
 * shared static list on Awake, so round rearming and damage crediting reach all meters at once.
 * Update charges the meter passively, watches the local owner's shield-plus-shoot input, and draws
 * the meter ring. Cast works out the kind-specific numbers on the caster's client and sends them
 * through RPCA_OpenDomain, first locally and then to the other clients. There the meter is spent
 * and DomainField.Open runs. OnTaken must set Kind first, because the colour, title, radius and
 * cast numbers all follow from it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>A player's Domain: the meter fills passively and from damage dealt
    /// and taken, and with shield and shoot held together a ready Domain opens.</summary>
    public class DomainEffect : Technique
    {
        internal DomainKind Kind;
        /// <summary>
        /// Meter value in absolute units, where Needed counts as full. Every path that writes it
        /// keeps it between 0 and Cap.
        /// </summary>
        internal float Energy;
        internal bool UsedThisRound;
        /// <summary>
        /// Counts Point Two casts since the last RearmAll; the round is spent only after PTCasts of
        /// them.
        /// </summary>
        internal int CastsThisPoint;

        /// <summary>
        /// Never below 1, so the meter and clash-power divisions by Needed stay finite.
        /// </summary>
        internal float Needed => Mathf.Max(1f, Plugin.DomainMeter.Value);
        /// <summary>
        /// Overflow is clamped to 0..2, so Cap lies between Needed and three times Needed; for
        /// example, Needed 100 with overflow 0.5 gives a Cap of 150.
        /// </summary>
        internal float Cap => Needed * (1f + Mathf.Clamp(Plugin.DomainOverflow.Value, 0f, 2f));
        internal bool PointTwo => Kind == DomainKind.Void && GetComponent<PointTwoDomainEffect>() != null;
        /// <summary>
        /// Point Two costs a fraction of Needed clamped to 0.1..1; for example, PTCost 0.4 with
        /// Needed 100 costs 40.
        /// </summary>
        internal float CastCost => PointTwo ? Needed * Mathf.Clamp(Plugin.PTCost.Value, 0.1f, 1f) : Needed;
        /// <summary>
        /// The 0.01 slack lets a meter that sits a float rounding below the cost still count as
        /// ready.
        /// </summary>
        internal bool Ready => Energy >= CastCost - 0.01f && !UsedThisRound;

        /// <summary>
        /// Shared by all instances: Awake adds and OnDestroy removes. Loops skip entries that Unity
        /// has already destroyed.
        /// </summary>
        static readonly List<DomainEffect> All = new List<DomainEffect>();

        internal static readonly Color Gold       = new Color(1f, 0.82f, 0.35f, 1f);
        internal static readonly Color ShrineRed  = new Color(0.95f, 0.18f, 0.15f, 1f);
        internal static readonly Color VoidBlue   = new Color(0.6f, 0.82f, 1f, 1f);
        internal static readonly Color GardenPurple = new Color(0.6f, 0.4f, 0.95f, 1f);
        internal static readonly Color MoonCream  = new Color(1f, 0.95f, 0.72f, 1f);
        internal static readonly Color SoulTeal   = new Color(0.55f, 0.95f, 0.85f, 1f);
        internal static readonly Color LavaOrange = new Color(1f, 0.45f, 0.12f, 1f);
        internal static readonly Color SeaBlue    = new Color(0.35f, 0.75f, 1f, 1f);
        internal static readonly Color NeonGreen  = new Color(0.45f, 1f, 0.45f, 1f);
        internal static readonly Color CourtAmber = new Color(0.95f, 0.75f, 0.4f, 1f);
        internal static readonly Color LovePink   = new Color(1f, 0.55f, 0.8f, 1f);
        internal static readonly Color WombViolet = new Color(0.72f, 0.4f, 1f, 1f);

        /// <summary>
        /// Any kind without its own case falls back to Gold, the same default as TitleOf.
        /// </summary>
        internal static Color ColorOf(DomainKind k)
        {
            switch (k)
            {
                case DomainKind.Shrine: return ShrineRed;
                case DomainKind.Void: return VoidBlue;
                case DomainKind.Garden: return GardenPurple;
                case DomainKind.MoonPalace: return MoonCream;
                case DomainKind.Perfection: return SoulTeal;
                case DomainKind.Coffin: return LavaOrange;
                case DomainKind.Skandha: return SeaBlue;
                case DomainKind.Gamble: return NeonGreen;
                case DomainKind.Sentencing: return CourtAmber;
                case DomainKind.MutualLove: return LovePink;
                case DomainKind.Womb: return WombViolet;
                default: return Gold;
            }
        }

        /// <summary>
        /// The returned title is also the lookup key into Guarantee.DomainRoutes in ClashPower, so
        /// changing a title changes clash power.
        /// </summary>
        internal static string TitleOf(DomainKind k)
        {
            switch (k)
            {
                case DomainKind.Shrine: return "Malevolent Shrine";
                case DomainKind.Void: return "Unlimited Void";
                case DomainKind.Garden: return "Chimera Garden";
                case DomainKind.MoonPalace: return "Moon Palace";
                case DomainKind.Perfection: return "Self-Embodiment";
                case DomainKind.Coffin: return "Iron Mountain Coffin";
                case DomainKind.Skandha: return "Horizon of Skandha";
                case DomainKind.Gamble: return "Idle Death Gamble";
                case DomainKind.Sentencing: return "Deadly Sentencing";
                case DomainKind.MutualLove: return "Mutual Love";
                case DomainKind.Womb: return "Womb Profusion";
                default: return "100,000 Kiloton Nuke";
            }
        }

        /// <summary>A new round rearms every Domain you hold.</summary>
        internal static void RearmAll()
        {
            foreach (DomainEffect e in All)
            {
                if (e == null) continue;
                e.UsedThisRound = false;
                e.CastsThisPoint = 0;
                // Energy is raised to at least the DomainPointStart fraction of Needed but never
                // lowered, then held to Cap. For example, with Needed 100 and a start of 0.3,
                // energy 10 becomes 30 while energy 120 stays 120.
                e.Energy = Mathf.Clamp(Mathf.Max(e.Energy, e.Needed * Mathf.Clamp01(Plugin.DomainPointStart.Value)), 0f, e.Cap);
            }
        }

        internal void OnTaken(DomainKind kind)
        {
            Kind = kind;
            // Uses the same floor-then-cap rule as RearmAll, but with DomainStartEnergy, so
            // picking the card again never drains an existing meter.
            Energy = Mathf.Clamp(Mathf.Max(Energy, Needed * Mathf.Clamp01(Plugin.DomainStartEnergy.Value)), 0f, Cap);
        }

        protected override void Awake()
        {
            base.Awake();
            // Registration is what lets the static OnDamage and RearmAll reach this meter.
            All.Add(this);
        }

        void OnDisable()
        {
            // The meter dots are separate scene objects, so they must be hidden here or they would
            // stay on screen.
            foreach (var m in meter) if (m != null) m.enabled = false;
        }

        void OnDestroy()
        {
            All.Remove(this);
            // The meter squares are loose scene objects - this object owns them,
            // so they die with it.
            foreach (var m in meter) if (m != null) Destroy(m.gameObject);
            // Closes any Domain still open for this player once its owner is gone.
            DomainField.EndFor(player);
        }

        /// <summary>Damage dealt against a player grows your Domain; taking it helps too.</summary>
        internal static void OnDamage(Player victim, Player dealer, float amount)
        {
            // Zero or negative damage never moves any meter.
            if (amount <= 0f) return;
            foreach (DomainEffect e in All)
            {
                if (e == null || e.player == null) continue;
                // The dealer gains the full amount and the victim gains half, so 20 damage gives
                // the dealer +20 and the victim +10. Self-damage fails the first test and earns
                // only the victim's half.
                if (e.player == dealer && dealer != victim) e.Energy = Mathf.Min(e.Cap, e.Energy + amount);
                else if (e.player == victim) e.Energy = Mathf.Min(e.Cap, e.Energy + amount * 0.5f);
            }
        }

        void Update()
        {
            // Nothing runs until the player data is available, and DrawMeter relies on it too.
            if (data == null) return;
            // Nothing charges into a spent Domain.
            if (Alive && !UsedThisRound && Energy < Needed)
                Energy = Mathf.Min(Needed, Energy + Needed * Mathf.Max(0f, Plugin.DomainPassive.Value) * TimeHandler.deltaTime);

            // Only the owning client casts. The shield has to be freshly pressed while shoot is
            // held, and no field of this player may already be open.
            if (IsLocal && Alive && Ready && !Nullified && data.input != null
                && data.input.shieldWasPressed && data.input.shootIsPressed && !DomainField.IsOpen(player))
                Cast();

            DrawMeter();
        }

        /// <summary>How hard your Domain pushes in a clash: each piece of its route
        /// you hold (extra copies add a little), the meter's overflow past full, and
        /// Domain Amplification.</summary>
        float ClashPower()
        {
            // Starts at 1. Each route piece held adds 1 plus 0.25 per extra copy, with at most two
            // extras counted, so 3 or more copies add 1.5.
            float power = 1f;
            if (Guarantee.DomainRoutes.TryGetValue(TitleOf(Kind), out string[] route))
            {
                foreach (string piece in route)
                {
                    int mine = Copies.Of(player, piece);
                    if (mine > 0) power += 1f + 0.25f * Mathf.Min(mine - 1, 2);
                }
            }
            // The overflow share past full adds between 0 and 1; Needed 100, Cap 150 and Energy
            // 125 add 0.5. The Max keeps the divisor from being zero when overflow is off.
            power += Mathf.Clamp01((Energy - Needed) / Mathf.Max(1f, Cap - Needed));
            if (GetComponent<DomainAmplificationEffect>() != null)
                power += Mathf.Max(0f, Plugin.AmpClashPower.Value);
            return power;
        }

        int MaskInside(Vector2 c, float r)
        {
            int mask = 0;
            // Sets bit playerID for each player SureHit reports inside the circle; for example,
            // players 0 and 2 give mask 5.
            foreach (Player v in SureHit.Inside(player, c, r)) mask |= 1 << v.playerID;
            return mask;
        }

        int Paths(params System.Type[] types)
        {
            int n = 0;
            // Counts how many of the given component types this player holds; Void uses it to
            // count Blue, Red and Purple.
            foreach (System.Type t in types) if (GetComponent(t) != null) n++;
            return n;
        }

        void Cast()
        {
            // Casting cancels any charge that was still winding up.
            FireCharge charge = GetComponent<FireCharge>();
            if (charge != null) charge.Cancel();
            Vector2 c = (Vector2)transform.position;
            // Shrine and Point Two each have their own radius multiplier; every other kind uses 1.
            float r = DomainArena.Radius(Kind == DomainKind.Shrine ? Plugin.ShrineRadiusMult.Value
                                       : PointTwo ? Plugin.PTRadiusMult.Value : 1f);
            int mask = MaskInside(c, r);
            // damage and launch travel as the generic a and b values, and each field's Configure
            // decides what they mean.
            float open, damage = 0f, launch = 0f;
            int flags = 0;
            switch (Kind)
            {
                case DomainKind.Shrine:
                    open = Plugin.ShrineSeconds.Value;
                    bool dismantle = GetComponent<DismantleEffect>() != null;
                    damage = Plugin.ShrineDamage.Value * (dismantle ? 1f + Mathf.Max(0f, Plugin.ShrineDismantleBonus.Value) : 1f);
                    launch = GetComponent<FugaEffect>() != null ? Mathf.Max(0f, Plugin.ShrineFugaFinale.Value) : 0f;
                    flags = dismantle ? 1 : 0;
                    break;
                case DomainKind.Void:
                    int paths = Paths(typeof(BlueEffect), typeof(RedEffect), typeof(PurpleEffect));
                    if (PointTwo)
                    {
                        // The freeze is clamped to 0.1..4 seconds. For example, PTFreeze 1 plus
                        // 0.5 per path with two paths gives 2, so the Domain stays open for 2.35
                        // seconds.
                        float pt = Mathf.Clamp(Plugin.PTFreeze.Value + Mathf.Max(0f, Plugin.PTPerPath.Value) * paths, 0.1f, 4f);
                        open = pt + 0.35f;
                        damage = pt;
                        // Flag bit 1 is how RPCA_OpenDomain recognises a Point Two cast and
                        // charges its cost instead of emptying the meter.
                        flags = 1;
                    }
                    else
                    {
                        // Same shape as Point Two, but capped by VoidMaxFreeze, which itself never
                        // drops below 0.1.
                        float f = Mathf.Clamp(Plugin.VoidFreeze.Value + Mathf.Max(0f, Plugin.VoidPerPath.Value) * paths, 0.1f, Mathf.Max(0.1f, Plugin.VoidMaxFreeze.Value));
                        open = f + 0.45f;
                        damage = f;
                    }
                    break;
                case DomainKind.Garden:
                    open = Plugin.GardenDuration.Value;
                    // Bit 1 means Nue is held and bit 2 means Totality, so holding both gives 3.
                    flags = (GetComponent<NueMarker>() != null ? 1 : 0) | (GetComponent<TotalityEffect>() != null ? 2 : 0);
                    break;
                case DomainKind.MoonPalace:
                    bool frames = GetComponent<Frames24Marker>() != null;
                    bool shatter = GetComponent<FrameShatterEffect>() != null;
                    // pieces is 0, 1 or 2 and scales both the duration and the tear damage.
                    int pieces = (frames ? 1 : 0) + (shatter ? 1 : 0);
                    open = Plugin.MoonSeconds.Value + Mathf.Max(0f, Plugin.MoonSecondsPerPath.Value) * pieces;
                    damage = Mathf.Max(0f, Plugin.MoonTearDamage.Value) * (1f + Mathf.Max(0f, Plugin.MoonTearPerPath.Value) * pieces);
                    // For this kind, launch carries the caster's speed, clamped to 0..2.
                    launch = Mathf.Clamp(Plugin.MoonCasterSpeed.Value + (frames ? Mathf.Max(0f, Plugin.MoonFrames24Speed.Value) : 0f), 0f, 2f);
                    flags = shatter ? 1 : 0;
                    break;
                case DomainKind.Perfection:
                    open = Plugin.SelfSeconds.Value;
                    damage = Plugin.SelfTouchDamage.Value;
                    launch = Plugin.SelfBurstDamage.Value + (GetComponent<IdleTransfigurationEffect>() != null
                        ? Mathf.Max(0f, Plugin.TransfigureDamagePerCopy.Value) * Copies.Extra(player, "Idle Transfiguration") : 0f);
                    break;
                case DomainKind.Coffin:
                    open = Plugin.CoffinSeconds.Value;
                    damage = Plugin.CoffinHeatDamage.Value;
                    launch = GetComponent<MeteorEffect>() != null ? Mathf.Max(0f, Plugin.CoffinMeteorFinale.Value) : 0f;
                    flags = GetComponent<DisasterFlamesEffect>() != null ? 1 : 0;
                    break;
                case DomainKind.Skandha:
                    open = Plugin.SkandhaSeconds.Value;
                    damage = Plugin.SkandhaFishDamage.Value * (GetComponent<DeathSwarmEffect>() != null ? 1f + Mathf.Max(0f, Plugin.SkandhaSwarmBonus.Value) : 1f);
                    launch = Plugin.SkandhaWaveDamage.Value;
                    break;
                case DomainKind.Gamble:
                    // The jackpot bit and the roll are decided once by the caster and
                    // travel with the open call.
                    open = Plugin.GambleSeconds.Value;
                    // Bit 0 is the jackpot and bits 1 and 2 hold a roll of 0..3; a jackpot with
                    // roll 2 gives 1 | 4 = 5.
                    flags = (Random.value < Mathf.Clamp01(Plugin.GambleJackpotChance.Value) ? 1 : 0) | (Random.Range(0, 4) << 1);
                    break;
                case DomainKind.Sentencing:
                    open = Plugin.TrialSeconds.Value;
                    flags = GetComponent<ExecutionerSwordEffect>() != null ? 1 : 0;
                    break;
                case DomainKind.MutualLove:
                    open = Plugin.LoveSeconds.Value;
                    damage = Plugin.LoveStrikeDamage.Value;
                    flags = GetComponent<RikaEffect>() != null ? 1 : 0;
                    break;
                case DomainKind.Womb:
                    open = Plugin.WombSeconds.Value;
                    damage = Plugin.WombCrushDamage.Value;
                    launch = Plugin.WombSlamDamage.Value;
                    flags = GetComponent<UzumakiEffect>() != null ? 1 : 0;
                    break;
                default:
                    open = Plugin.KilotonSeconds.Value;
                    float mark = GetComponent<GraniteMarker>() != null ? 1f + Mathf.Max(0f, Plugin.KilotonGraniteBonus.Value) : 1f;
                    damage = Plugin.KilotonPulseDamage.Value * mark;
                    launch = Plugin.KilotonFinalDamage.Value * mark;
                    break;
            }

            float power = ClashPower();
            int kind = (int)Kind;
            // The caster runs the open directly and RPC_Others sends it to everyone else, so each
            // client opens it once.
            RPCA_OpenDomain(player.playerID, kind, c.x, c.y, r, open, power, mask, damage, launch, flags);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(DomainEffect), nameof(RPCA_OpenDomain), player.playerID, kind, c.x, c.y, r, open, power, mask, damage, launch, flags);
        }

        /// <summary>Every client opens the caster's Domain the same way: the kind,
        /// centre, radius, duration, clash power, sure-hit mask, effect numbers and
        /// flag bits all arrive as the caster decided them. The caster's meter is
        /// spent here.</summary>
        [UnboundLib.Networking.UnboundRPC]
        public static void RPCA_OpenDomain(int casterID, int kind, float x, float y, float radius, float duration, float power, int mask, float a, float b, int flags)
        {
            Player caster = Players.ById(casterID);
            DomainEffect e = caster != null ? caster.GetComponent<DomainEffect>() : null;
            // A missing or dead caster opens nothing and keeps their meter.
            if (e == null || caster.data == null || caster.data.dead) return;

            DomainKind k = (DomainKind)kind;
            if (k == DomainKind.Void && (flags & 1) != 0)
            {
                // The cost is read from this client's settings, and a cast that catches nobody
                // (mask 0) costs half.
                float cost = e.Needed * Mathf.Clamp(Plugin.PTCost.Value, 0.1f, 1f);
                e.Energy = Mathf.Max(0f, e.Energy - (mask == 0 ? cost * 0.5f : cost));
                e.CastsThisPoint++;
                // PTCasts is clamped to 1..4; with 3, the third cast spends the round.
                if (e.CastsThisPoint >= Mathf.Clamp(Plugin.PTCasts.Value, 1, 4)) e.UsedThisRound = true;
            }
            else
            {
                e.UsedThisRound = true;
                // An ordinary cast empties the meter, but a Void that catches nobody keeps half of
                // Needed.
                e.Energy = k == DomainKind.Void && mask == 0 ? e.Needed * 0.5f : 0f;
            }
            DomainField.Open(k, caster, new Vector2(x, y), radius, duration, power, mask, a, b, flags);
        }

        /// <summary>Gives the caster part of their meter back and rearms their Domain for the round.</summary>
        internal static void Refund(Player caster, float fraction)
        {
            DomainEffect e = caster != null ? caster.GetComponent<DomainEffect>() : null;
            // A non-positive fraction leaves the meter alone, and fractions above 1 count as 1.
            if (e == null || fraction <= 0f) return;
            e.Energy = Mathf.Min(e.Cap, e.Energy + e.Needed * Mathf.Clamp01(fraction));
            // Rearms even a Domain already spent this round, on top of the energy refund.
            e.UsedThisRound = false;
        }

        /// <summary>
        /// Created lazily the first time the meter is shown, and destroyed in OnDestroy.
        /// </summary>
        readonly List<SpriteRenderer> meter = new List<SpriteRenderer>();

        void DrawMeter()
        {
            // A dead owner's Domain should not keep circling over their body.
            bool dead = data.dead;
            bool ready = Ready && !dead;
            // Everyone sees the ring once the Domain is ready; before that only the
            // owner sees the filling arc. Nothing shows while the body is hidden.
            bool shown = ((IsLocal && !ready) || ready) && !dead && !UsedThisRound && BodyVisibility.Visible(player);
            // The 14 dots are made only once; after that they are toggled rather than rebuilt.
            if (meter.Count == 0 && shown)
                for (int i = 0; i < 14; i++)
                    meter.Add(Fx.MakeSprite("JJK_DomainMeter", Visuals.DotSprite, Gold, order: 27));
            if (meter.Count == 0) return;

            Color band = ColorOf(Kind);
            float fill = Mathf.Clamp01(Energy / Needed);
            float over = Mathf.Clamp01((Energy - Needed) / Mathf.Max(1f, Cap - Needed));
            // The number of dots lit while filling; for example, Energy 50 of 100 lights 7 of 14.
            int lit = Mathf.RoundToInt(fill * 14f);
            Vector2 center = transform.position;
            // The ring sits further out when ready and widens with overflow; the filling arc stays
            // closer in.
            float baseR = Players.Radius(player) + (ready ? 0.75f + 0.25f * over : 0.3f);
            for (int i = 0; i < meter.Count; i++)
            {
                SpriteRenderer d = meter[i];
                d.enabled = shown;
                if (!shown) continue;
                // When ready, the 14 dots are spaced evenly around a full circle and spin at 1.5
                // plus overflow radians per second. While filling, they span 1.15π to 1.85π.
                float angle = ready ? Time.time * (1.5f + over) + i * Mathf.PI * 2f / 14f
                                    : Mathf.PI * (1.15f + 0.7f * i / 13f); // arc below the player
                d.transform.position = new Vector3(center.x + Mathf.Cos(angle) * baseR, center.y + Mathf.Sin(angle) * baseR, 0f);
                // Ready dots throb and grow with overflow; while filling, lit dots are larger than
                // unlit ones.
                float pulse = ready ? 0.14f * (1f + 0.3f * Mathf.Sin(Time.time * 8f + i)) * (1f + 0.4f * over) : (i < lit ? 0.09f : 0.05f);
                d.transform.localScale = new Vector3(pulse, pulse, 1f);
                // Unlit dots are faint white, lit dots take the kind's colour at 0.8 alpha, and
                // ready dots use it in full.
                d.color = ready ? band : (i < lit ? new Color(band.r, band.g, band.b, 0.8f) : new Color(1f, 1f, 1f, 0.2f));
            }
        }
    }
}
