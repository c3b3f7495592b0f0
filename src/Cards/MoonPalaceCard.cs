/*
 * Defines the Moon Palace card. It shares the DomainEffect component with the other domain cards
 * and tells that component which domain it is through Added.
 */
using JJKCards.Kits;
using UnityEngine;

namespace JJKCards.Cards
{
    public class MoonPalaceCard : ComponentCard<DomainEffect>
    {
        protected override string Art { get { return "moon_palace"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Rare; } }
        protected override void Added(Player p, DomainEffect c) { c.OnTaken(DomainKind.MoonPalace); }
        protected override string GetTitle() { return "Moon Palace"; }
        protected override string GetDescription() { return "Fire+block when charged: moving foes tear apart. Stillness is safe."; }
        /// <summary>
        /// Your speed passes 1 plus the caster speed setting floored at zero, so 0.25 gives 1.25
        /// and -0.5 gives 1.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Duration", S.Sec(Plugin.MoonSeconds.Value)), S.Good("Your speed", S.Pct(1f + Mathf.Max(0f, Plugin.MoonCasterSpeed.Value))), S.Good("Per path card", "+" + S.Sec(Plugin.MoonSecondsPerPath.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DefensiveBlue; }
    }
}
