using JJKCards.Kits;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace JJKCards.Cards
{
    public class DivergentFistCard : CharacterCard<DivergentEffect>
    {
        protected override string Art { get { return "divergent_fist"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Divergent Fist"; }
        protected override string GetDescription() { return "Your hits land a second, delayed impact of cursed energy."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Echo damage", string.Format("{0:0}%", Plugin.DivergentFraction.Value * 100f)), S.Good("Echo / copy", string.Format("+{0:0}%", Plugin.DivergentFractionPerCopy.Value * 100f)), S.Good("Knockback", "Yes") }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    public class BlackFlashCard : ComponentCard<BlackFlashMarker>
    {
        protected override string Art { get { return "black_flash"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Black Flash"; }
        protected override string GetDescription() { return string.Format("Hits can spark a Black Flash. Each one adds +{0:0}% odds.", Plugin.BlackFlashStep.Value * 100f); }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Chance", string.Format("{0:0}%", Plugin.BlackFlashChance.Value * 100f)), S.Good("Flash damage", string.Format("+{0:0}%", Plugin.BlackFlashBonus.Value * 100f)), S.Good("Chance / copy", string.Format("+{0:0}%", Plugin.BlackFlashChancePerCopy.Value * 100f)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class StrawDollCard : CharacterCard<StrawDollEffect>
    {
        protected override string Art { get { return "straw_doll"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Straw Doll"; }
        protected override string GetDescription() { return "Hits drive nails in. Block: every nail you planted explodes."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Nail damage", string.Format("{0:0}", Plugin.HairpinDamage.Value)), S.Good("Max nails", string.Format("{0}", Mathf.Clamp(Plugin.NailMax.Value, 1, 12))), S.Good("Nails / copy", string.Format("+{0}", Plugin.NailMaxPerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }
    }

    public class ResonanceCard : ComponentCard<ResonanceMarker>
    {
        protected override string Art { get { return "resonance"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Resonance"; }
        protected override string GetDescription() { return "Nobara's path. Nail blasts hit harder and ignore block."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Nail damage", string.Format("x{0:0.#}", Plugin.ResonanceMultiplier.Value)), S.Good("Ignores block", "Yes"), S.Good("Per copy", string.Format("+x{0:0.#}", Plugin.ResonancePerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }
    }

    public class TenShadowsCard : CharacterCard<TenShadowsEffect>
    {
        protected override string Art { get { return "ten_shadows"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Ten Shadows"; }
        protected override string GetDescription() { return "Block: two Divine Dogs chase and bite the nearest enemy."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Bite damage", string.Format("{0:0}", Plugin.DogDamage.Value)), S.Good("Dogs", "2"), S.Good("Dogs / copy", string.Format("+{0}", Plugin.DogsPerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class NueCard : ComponentCard<NueMarker>
    {
        protected override string Art { get { return "nue"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Nue"; }
        protected override string GetDescription() { return "Megumi's path. Block sends Nue; your bullets can call lightning."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Nue dive", string.Format("{0:0}", Plugin.NueDamage.Value)), S.Good("Dive stun", S.Sec(Plugin.NueLock.Value)), S.Good("Shock bullets", string.Format("{0:0}%", Plugin.NueShockChance.Value * 100f)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class GardenCard : ComponentCard<DomainEffect>
    {
        protected override string Art { get { return "chimera_shadow_garden"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Rare; } }
        protected override void Added(Player p, DomainEffect c) { c.OnTaken(DomainKind.Garden); }
        protected override string GetTitle() { return "Chimera Garden"; }
        protected override string GetDescription() { return "Fire+block when charged: foes sink in shadow as shikigami rise."; }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Enemy speed", string.Format("-{0:0}%", Plugin.GardenSlow.Value * 100f)), S.Good("Dogs every", S.Sec(Plugin.GardenDogInterval.Value)), S.Good("Shadow grab", string.Format("{0:0}", Plugin.GardenGrabDamage.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }
}
