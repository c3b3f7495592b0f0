/*
 * Registers a group of card classes with UnboundLib's card builder, then ties several of them to
 * prerequisite cards through PathGate. Each card class names its effect component through its
 * generic base and supplies an art key, title, description, stat lines and a theme colour. Most
 * stat and description text is built from the Plugin settings, so the card text follows the
 * configuration. DomainKindCard lets more than one card share the DomainEffect component, handing
 * it a DomainKind when the card is added.
 */
using JJKCards.Core;
using JJKCards.Kits;
using UnboundLib.Cards;
using UnityEngine;

namespace JJKCards.Cards
{
    internal static class CounterAndCharacterCards
    {
        /// <summary>
        /// Cards are built first and gated afterwards. The PathGate strings are the exact text the
        /// cards return from GetTitle, so renaming a title means renaming the matching string here
        /// too.
        /// </summary>
        internal static void BuildAll()
        {
            CustomCard.BuildCard<SimpleDomainCard>();
            CustomCard.BuildCard<BasketCard>();
            CustomCard.BuildCard<AmplificationCard>();
            CustomCard.BuildCard<BlossomCard>();
            CustomCard.BuildCard<IdleTransfigurationCard>();
            CustomCard.BuildCard<SelfEmbodimentCard>();
            CustomCard.BuildCard<DisasterFlamesCard>();
            CustomCard.BuildCard<MeteorCard>();
            CustomCard.BuildCard<CoffinCard>();
            CustomCard.BuildCard<DisasterTidesCard>();
            CustomCard.BuildCard<DeathSwarmCard>();
            CustomCard.BuildCard<SkandhaCard>();
            CustomCard.BuildCard<IdleDeathGambleCard>();
            CustomCard.BuildCard<DeadlySentencingCard>();
            CustomCard.BuildCard<ExecutionerSwordCard>();
            CustomCard.BuildCard<CopyTechniqueCard>();
            CustomCard.BuildCard<RikaCard>();
            CustomCard.BuildCard<MutualLoveCard>();
            CustomCard.BuildCard<SpiritManipulationCard>();
            CustomCard.BuildCard<UzumakiCard>();
            CustomCard.BuildCard<WombProfusionCard>();
            CustomCard.BuildCard<DismantleCard>();

            // A single prerequisite is still passed as a one-item array to RequireAll; the same
            // pattern is used for every fixed gate below.
            PathGate.RequireAll("Hollow Wicker Basket", new[] { "Simple Domain" });
            // This is the only gate in this method that uses RequireAny, and it takes the whole
            // Names.Techniques list instead of a fixed array of titles.
            PathGate.RequireAny("Domain Amplification", Names.Techniques);
            PathGate.RequireAll("Self-Embodiment", new[] { "Idle Transfiguration" });
            PathGate.RequireAll("Maximum: Meteor", new[] { "Disaster Flames" });
            PathGate.RequireAll("Iron Mountain Coffin", new[] { "Disaster Flames" });
            PathGate.RequireAll("Death Swarm", new[] { "Disaster Tides" });
            PathGate.RequireAll("Horizon of Skandha", new[] { "Disaster Tides" });
            PathGate.RequireAll("Executioner's Sword", new[] { "Deadly Sentencing" });
            PathGate.RequireAll("Rika", new[] { "Copy Technique" });
            // Rika is itself gated on Copy Technique a few lines up, so the first entry in this
            // list repeats a requirement the second already carries.
            PathGate.RequireAll("Mutual Love", new[] { "Copy Technique", "Rika" });
            PathGate.RequireAll("Maximum: Uzumaki", new[] { "Spirit Manipulation" });
            PathGate.RequireAll("Womb Profusion", new[] { "Spirit Manipulation" });
            PathGate.RequireAll("Dismantle", new[] { "Malevolent Shrine" });
        }
    }

    /// <summary>
    /// Block cooldown is set in Stats, while the sure-hit reduction advertised in the stat lines
    /// belongs to SimpleDomainEffect.
    /// </summary>
    public class SimpleDomainCard : ComponentCard<SimpleDomainEffect>
    {
        protected override string Art { get { return "simple_domain"; } }
        /// <summary>
        /// This assigns cdMultiplier instead of multiplying it, so any earlier value on the block
        /// is replaced by the configured one. The "Block cooldown" stat line reads the same
        /// setting, which keeps the text in step.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) { block.cdMultiplier = Plugin.SimpleBlockCooldown.Value; }
        protected override string GetTitle() { return "Simple Domain"; }
        protected override string GetDescription() { return "A tiny domain of your own: sure-hits barely touch you."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Sure-hit dmg", "-" + (Plugin.SimpleReduction.Value * 100f).ToString("0") + "%"),
                S.Good("Barrier trap", "None"),
                S.Good("Block cooldown", S.Pct(Plugin.SimpleBlockCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    /// <summary>
    /// This is the base for cards that all add the same DomainEffect component. Subclasses supply
    /// only Kind, and every one of them gets Rare as its normal rarity.
    /// </summary>
    public abstract class DomainKindCard : ComponentCard<DomainEffect>
    {
        protected abstract DomainKind Kind { get; }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Rare; } }
        /// <summary>
        /// OnTaken receives this card's Kind, so one DomainEffect component serves whichever domain
        /// card was picked.
        /// </summary>
        protected override void Added(Player p, DomainEffect c) { c.OnTaken(Kind); }
    }

    public class BasketCard : ComponentCard<HollowWickerBasketEffect>
    {
        protected override string Art { get { return "hollow_wicker_basket"; } }
        protected override string GetTitle() { return "Hollow Wicker Basket"; }
        protected override string GetDescription() { return "Block: weave a basket. Sure-hits and techniques can't touch you."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Immune", S.Sec(Plugin.BasketSeconds.Value)),
                S.Bad("Cooldown", S.Sec(Plugin.BasketCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.NatureBrown; }
    }

    public class AmplificationCard : ComponentCard<DomainAmplificationEffect>
    {
        protected override string Art { get { return "domain_amplification"; } }
        protected override string GetTitle() { return "Domain Amplification"; }
        protected override string GetDescription() { return "Your bullets carry your domain: they nullify and pass Infinity."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Hit nullify", S.Sec(Plugin.AmpNullify.Value)),
                S.Good("Sure-hit dmg", "-" + (Plugin.AmpReduction.Value * 100f).ToString("0") + "%"),
                S.Good("Clash power", "+" + Plugin.AmpClashPower.Value.ToString("0.#"))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.ColdBlue; }
    }

    public class BlossomCard : ComponentCard<FallingBlossomEffect>
    {
        protected override string Art { get { return "falling_blossom"; } }
        protected override string GetTitle() { return "Falling Blossom"; }
        protected override string GetDescription() { return "Auto-counter: sure-hits are parried and struck back."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Counter every", S.Sec(Plugin.BlossomInterval.Value)),
                S.Good("Counter dmg", Plugin.BlossomDamage.Value.ToString("0")),
                S.Good("Technique dmg", "-" + (Plugin.BlossomTechniqueReduction.Value * 100f).ToString("0") + "%")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }
    }

    public class IdleTransfigurationCard : CharacterCard<IdleTransfigurationEffect>
    {
        protected override string Art { get { return "idle_transfiguration"; } }
        /// <summary>
        /// Extra copies are allowed, and the "Dmg / copy" line advertises what each further copy
        /// adds.
        /// </summary>
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Idle Transfiguration"; }
        /// <summary>
        /// The stack setting is clamped to 2..8 for the text only, so a setting of 1 reads "Every 2
        /// hits" and 12 reads "Every 8 hits".
        /// </summary>
        protected override string GetDescription() { return "Hits touch the soul. Every " + Mathf.Clamp(Plugin.TransfigureStacks.Value, 2, 8) + " hits reshape the body."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Reshape dmg", Plugin.TransfigureDamage.Value.ToString("0")),
                S.Good("Daze", S.Sec(Plugin.TransfigureDaze.Value)),
                S.Good("Dmg / copy", "+" + Plugin.TransfigureDamagePerCopy.Value.ToString("0"))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }

    public class SelfEmbodimentCard : DomainKindCard
    {
        /// <summary>
        /// Perfection is the kind that DomainKindCard.Added passes to DomainEffect.OnTaken when
        /// this card is taken.
        /// </summary>
        protected override DomainKind Kind { get { return DomainKind.Perfection; } }
        protected override string Art { get { return "self_embodiment"; } }
        protected override string GetTitle() { return "Self-Embodiment"; }
        protected override string GetDescription() { return "Fire+block when charged: hands touch every soul inside till it breaks."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Touch dmg", Plugin.SelfTouchDamage.Value.ToString("0")),
                S.Good("Transfigure", Plugin.SelfBurstDamage.Value.ToString("0")),
                S.Good("Touch every", S.Sec(Plugin.SelfTouchInterval.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }
}
