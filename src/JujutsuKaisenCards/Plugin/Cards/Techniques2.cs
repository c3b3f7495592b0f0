using JJKCards.Kits;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace JJKCards.Cards
{
    public class HeavenlyRestrictionCard : ComponentCard<HeavenlyRestrictionEffect>
    {
        protected override string Art { get { return "heavenly_restriction"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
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
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Damage", string.Format("{0:0}", Plugin.SpearDamage.Value)), S.Good("Reach", string.Format("{0:0.#}", Plugin.SpearReach.Value)), S.Good("Nullify", S.Sec(Plugin.SpearNullify.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    public class ChainCard : ComponentCard<ChainMarker>
    {
        protected override string Art { get { return "chain"; } }
        protected override string GetTitle() { return "Thousand-Mile Chain"; }
        protected override string GetDescription() { return "The spear flies out on its chain, much further."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Spear reach", string.Format("{0:0.#}", Plugin.SpearChainReach.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    public class MahoragaCard : ComponentCard<MahoragaEffect>
    {
        protected override string Art { get { return "mahoraga"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Mahoraga"; }
        protected override string GetDescription() { return Plugin.MahoragaHitsPerTurn.Value > 1 ? string.Format("Every {0} hits from one enemy, you adapt to them.", Plugin.MahoragaHitsPerTurn.Value) : "Every hit an enemy lands turns the wheel: you adapt to them."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Per turn", string.Format("-{0:0}%", Plugin.MahoragaStep.Value * 100f)), S.Good("Max", string.Format("-{0:0}%", Plugin.MahoragaMax.Value * 100f)), S.Good("Max / copy", string.Format("-{0:0}%", Plugin.MahoragaMaxPerCopy.Value * 100f)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DefensiveBlue; }
    }

    public class ShrineCard : ComponentCard<DomainEffect>
    {
        protected override string Art { get { return "malevolent_shrine"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Rare; } }
        protected override void Added(Player p, DomainEffect c) { c.OnTaken(DomainKind.Shrine); }
        protected override string GetTitle() { return "Malevolent Shrine"; }
        protected override string GetDescription() { return "Fire+block when charged: an open shrine slashes every foe in reach."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Slash damage", string.Format("{0:0.#}", Plugin.ShrineDamage.Value)), S.Good("Slashes / sec", string.Format("{0:0}", 1f / Mathf.Max(0.05f, Plugin.ShrineInterval.Value))), S.Good("With Fuga", "Finale") }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }
}
