/*
 * Defines single technique cards, several of whose titles the gates in ComboCards and MangaCards
 * name. Each card names its effect type through ComponentCard<T> or CharacterCard<T> and supplies
 * art, title, theme and stat lines built from Plugin settings. Many allow multiple copies and show
 * a per-copy figure. Chimera Garden and Malevolent Shrine both use DomainEffect and differ only in
 * the DomainKind they hand over in Added and in their text. Heavenly Restriction is the only card
 * here that overrides Stats.
 */
using JJKCards.Kits;
using UnityEngine;

namespace JJKCards.Cards
{
    public class DivergentFistCard : CharacterCard<DivergentEffect>
    {
        protected override string Art { get { return "divergent_fist"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Divergent Fist"; }
        protected override string GetDescription() { return "Your hits land a second, delayed impact of cursed energy."; }
        /// <summary>
        /// Echo fractions are scaled to whole percents: 0.5 shows "50%" and a per-copy 0.1 shows
        /// "+10%". The knockback line is fixed text.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Echo damage", string.Format("{0:0}%", Plugin.DivergentFraction.Value * 100f)), S.Good("Echo / copy", string.Format("+{0:0}%", Plugin.DivergentFractionPerCopy.Value * 100f)), S.Good("Knockback", "Yes") }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    public class BlackFlashCard : ComponentCard<BlackFlashMarker>
    {
        protected override string Art { get { return "black_flash"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Black Flash"; }
        /// <summary>
        /// The step setting is a fraction written into the description as a percent, so 0.05 reads
        /// "+5% odds".
        /// </summary>
        protected override string GetDescription() { return string.Format("Hits can spark a Black Flash. Each one adds +{0:0}% odds.", Plugin.BlackFlashStep.Value * 100f); }
        /// <summary>
        /// Chance, bonus and per-copy chance are all fractions times 100, rounded to whole
        /// percents.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Chance", string.Format("{0:0}%", Plugin.BlackFlashChance.Value * 100f)), S.Good("Flash damage", string.Format("+{0:0}%", Plugin.BlackFlashBonus.Value * 100f)), S.Good("Chance / copy", string.Format("+{0:0}%", Plugin.BlackFlashChancePerCopy.Value * 100f)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class StrawDollCard : CharacterCard<StrawDollEffect>
    {
        protected override string Art { get { return "straw_doll"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Straw Doll"; }
        protected override string GetDescription() { return "Hits drive nails in. Block: every nail you planted explodes."; }
        /// <summary>
        /// Max nails is clamped to 1..12 for display while the per-copy figure is shown as set, so
        /// NailMax 15 with NailMaxPerCopy 2 reads 12 and +2.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Nail damage", string.Format("{0:0}", Plugin.HairpinDamage.Value)), S.Good("Max nails", string.Format("{0}", Mathf.Clamp(Plugin.NailMax.Value, 1, 12))), S.Good("Nails / copy", string.Format("+{0}", Plugin.NailMaxPerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }
    }

    public class ResonanceCard : ComponentCard<ResonanceMarker>
    {
        protected override string Art { get { return "resonance"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Resonance"; }
        protected override string GetDescription() { return "Nobara's path. Nail blasts hit harder and ignore block."; }
        /// <summary>
        /// Multiplier lines keep at most one decimal: 1.5 shows "x1.5" and 2.0 shows "x2".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Nail damage", string.Format("x{0:0.#}", Plugin.ResonanceMultiplier.Value)), S.Good("Ignores block", "Yes"), S.Good("Per copy", string.Format("+x{0:0.#}", Plugin.ResonancePerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }
    }

    public class TenShadowsCard : CharacterCard<TenShadowsEffect>
    {
        protected override string Art { get { return "ten_shadows"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Ten Shadows"; }
        protected override string GetDescription() { return "Block: two Divine Dogs chase and bite the nearest enemy."; }
        /// <summary>
        /// The Dogs line is the fixed text "2"; only the per-copy count comes from a setting.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Bite damage", string.Format("{0:0}", Plugin.DogDamage.Value)), S.Good("Dogs", "2"), S.Good("Dogs / copy", string.Format("+{0}", Plugin.DogsPerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class NueCard : ComponentCard<NueMarker>
    {
        protected override string Art { get { return "nue"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Nue"; }
        protected override string GetDescription() { return "Megumi's path. Block sends Nue; your bullets can call lightning."; }
        /// <summary>
        /// Nue allows multiple copies but, unlike the other stacking cards in this file, has no
        /// per-copy line. Shock chance is a fraction shown as a percent.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Nue dive", string.Format("{0:0}", Plugin.NueDamage.Value)), S.Good("Dive stun", S.Sec(Plugin.NueLock.Value)), S.Good("Shock bullets", string.Format("{0:0}%", Plugin.NueShockChance.Value * 100f)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class GardenCard : ComponentCard<DomainEffect>
    {
        protected override string Art { get { return "chimera_shadow_garden"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Rare; } }
        /// <summary>
        /// Passes DomainKind.Garden where ShrineCard passes DomainKind.Shrine; the shared component
        /// type alone does not tell the two apart.
        /// </summary>
        protected override void Added(Player p, DomainEffect c) { c.OnTaken(DomainKind.Garden); }
        protected override string GetTitle() { return "Chimera Garden"; }
        protected override string GetDescription() { return "Fire+block when charged: foes sink in shadow as shikigami rise."; }
        /// <summary>
        /// Slow is a fraction shown as a negative percent: 0.4 reads "-40%".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Enemy speed", string.Format("-{0:0}%", Plugin.GardenSlow.Value * 100f)), S.Good("Dogs every", S.Sec(Plugin.GardenDogInterval.Value)), S.Good("Shadow grab", string.Format("{0:0}", Plugin.GardenGrabDamage.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class HeavenlyRestrictionCard : ComponentCard<HeavenlyRestrictionEffect>
    {
        protected override string Art { get { return "heavenly_restriction"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        /// <summary>
        /// Stats writes fixed multipliers, not Plugin settings, and GetStats repeats them as
        /// hand-written text. Health 1.4 is "+40%", speed 1.3 is "+30%" and damage 1.25 is "+25%",
        /// so changing a number here needs the matching text changed too.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) { stats.movementSpeed = 1.3f; stats.health = 1.4f; gun.damage = 1.25f; }
        protected override string GetTitle() { return "Heavenly Restriction"; }
        protected override string GetDescription() { return "Block key dashes. Resists techniques; domains can't trap you."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Health", "+40%"), S.Good("Move speed", "+30%"), S.Good("Damage", "+25%") }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    public class SpearCard : ComponentCard<SpearEffect>
    {
        protected override string Art { get { return "spear"; } }
        protected override string GetTitle() { return "Inverted Spear"; }
        protected override string GetDescription() { return "Block: a spear that ignores block. Bullet hits also nullify."; }
        /// <summary>
        /// Reach keeps at most one decimal; the chained reach is a separate setting shown by
        /// ChainCard.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Damage", string.Format("{0:0}", Plugin.SpearDamage.Value)), S.Good("Reach", string.Format("{0:0.#}", Plugin.SpearReach.Value)), S.Good("Nullify", S.Sec(Plugin.SpearNullify.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    public class ChainCard : ComponentCard<ChainMarker>
    {
        protected override string Art { get { return "chain"; } }
        protected override string GetTitle() { return "Thousand-Mile Chain"; }
        protected override string GetDescription() { return "The spear flies out on its chain, much further."; }
        /// <summary>
        /// Shows SpearChainReach, a setting apart from the SpearReach on the Inverted Spear card.
        /// This is the only card here with a single stat line.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Spear reach", string.Format("{0:0.#}", Plugin.SpearChainReach.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    public class MahoragaCard : ComponentCard<MahoragaEffect>
    {
        protected override string Art { get { return "mahoraga"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Mahoraga"; }
        /// <summary>
        /// The wording depends on the hit count: 3 reads "Every 3 hits from one enemy", while 1, 0
        /// or any negative value falls to the every-hit sentence.
        /// </summary>
        protected override string GetDescription() { return Plugin.MahoragaHitsPerTurn.Value > 1 ? string.Format("Every {0} hits from one enemy, you adapt to them.", Plugin.MahoragaHitsPerTurn.Value) : "Every hit an enemy lands turns the wheel: you adapt to them."; }
        /// <summary>
        /// All three figures are fractions shown as reductions, so a step of 0.1 reads "-10%".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Per turn", string.Format("-{0:0}%", Plugin.MahoragaStep.Value * 100f)), S.Good("Max", string.Format("-{0:0}%", Plugin.MahoragaMax.Value * 100f)), S.Good("Max / copy", string.Format("-{0:0}%", Plugin.MahoragaMaxPerCopy.Value * 100f)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DefensiveBlue; }
    }

    public class ShrineCard : ComponentCard<DomainEffect>
    {
        protected override string Art { get { return "malevolent_shrine"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Rare; } }
        /// <summary>
        /// Hands DomainKind.Shrine to the shared DomainEffect, as GardenCard does with its own
        /// kind.
        /// </summary>
        protected override void Added(Player p, DomainEffect c) { c.OnTaken(DomainKind.Shrine); }
        protected override string GetTitle() { return "Malevolent Shrine"; }
        protected override string GetDescription() { return "Fire+block when charged: an open shrine slashes every foe in reach."; }
        /// <summary>
        /// Slashes per second is the reciprocal of the interval, with the interval floored at 0.05.
        /// An interval of 0.25 shows 4, 0.3 rounds to 3, and 0 or a negative interval shows 20
        /// instead of dividing by zero.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Slash damage", string.Format("{0:0.#}", Plugin.ShrineDamage.Value)), S.Good("Slashes / sec", string.Format("{0:0}", 1f / Mathf.Max(0.05f, Plugin.ShrineInterval.Value))), S.Good("With Fuga", "Finale") }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }
}
