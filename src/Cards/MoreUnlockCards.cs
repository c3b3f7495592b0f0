/*
 * Registers a group of unlock cards with UnboundLib's builder and gates some of them behind
 * earlier cards. Each card class binds an effect component through ComponentCard and builds its
 * title, description and stat lines from Plugin settings. Several descriptions embed setting
 * values directly, so the wording changes with the configuration. RatioCard carries a small
 * ordinal helper for its description text.
 */
using JJKCards.Core;
using JJKCards.Kits;
using UnboundLib.Cards;
using UnityEngine;

namespace JJKCards.Cards
{
    internal static class MoreUnlockCards
    {
        /// <summary>
        /// Every card is built before any gate is added. Ratio Technique, Jujutsu Koshien and Pure
        /// Love get no gate in this method.
        /// </summary>
        internal static void BuildAll()
        {
            CustomCard.BuildCard<UnisonCard>();
            CustomCard.BuildCard<MaxElephantCard>();
            CustomCard.BuildCard<PiercingBloodCard>();
            CustomCard.BuildCard<RatioCard>();
            CustomCard.BuildCard<KoshienCard>();
            CustomCard.BuildCard<PureLoveCard>();

            // This is the one gate here with two prerequisites, Boogie Woogie and Divergent Fist.
            PathGate.RequireAll("Unison Black Flash", new[] { "Boogie Woogie", "Divergent Fist" });
            PathGate.RequireAll("Max Elephant", new[] { "Ten Shadows" });
            // Big Brother is gated on Divergent Fist in UnlockCards.BuildAll, so Piercing Blood
            // sits at the end of a two-step chain.
            PathGate.RequireAll("Piercing Blood", new[] { "Big Brother" });
        }
    }

    public class UnisonCard : ComponentCard<UnisonEffect>
    {
        protected override string Art { get { return "unison_black_flash"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        protected override string GetTitle() { return "Unison Black Flash"; }
        protected override string GetDescription() { return "Swap with a foe, then land a hit: a guaranteed Black Flash, bigger."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Flash damage", "+" + (Plugin.UnisonBonus.Value * 100f).ToString("0") + "%"),
                S.Good("Window", S.Sec(Plugin.UnisonWindow.Value)),
                S.Good("Knockback", "Huge")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class MaxElephantCard : ComponentCard<MaxElephantEffect>
    {
        protected override string Art { get { return "max_elephant"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        protected override string GetTitle() { return "Max Elephant"; }
        protected override string GetDescription() { return "Double-tap block: Max Elephant crashes down on the nearest foe."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Crush damage", Plugin.ElephantCrush.Value.ToString("0")),
                S.Good("Water burst", Plugin.ElephantSplashDamage.Value.ToString("0")),
                S.Bad("Cooldown", S.Sec(Plugin.ElephantCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.ColdBlue; }
    }

    public class PiercingBloodCard : ComponentCard<PiercingBloodEffect>
    {
        protected override string Art { get { return "piercing_blood"; } }
        /// <summary>
        /// Extra copies are allowed, and the third stat line advertises the per-copy beam damage
        /// gain.
        /// </summary>
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Piercing Blood"; }
        /// <summary>
        /// BloodRecharge drives both this description and the "Recharge" stat line, so one setting
        /// changes both texts.
        /// </summary>
        protected override string GetDescription() { return "Every " + S.Sec(Plugin.BloodRecharge.Value) + ", your next shot also fires a piercing beam of blood."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Beam damage", Plugin.BloodDamage.Value.ToString("0")),
                S.Bad("Recharge", S.Sec(Plugin.BloodRecharge.Value)),
                S.Good("Damage / copy", "+" + Plugin.BloodDamagePerCopy.Value.ToString("0"))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    public class RatioCard : ComponentCard<RatioEffect>
    {
        protected override string Art { get { return "ratio_technique"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Ratio Technique"; }
        /// <summary>
        /// RatioEvery is clamped to 2..10 before Ordinal runs, so a setting of 1 reads "Every 2nd
        /// hit" and 25 reads "Every 10th hit".
        /// </summary>
        protected override string GetDescription() { return "Every " + Ordinal(Mathf.Clamp(Plugin.RatioEvery.Value, 2, 10)) + " hit on the same foe strikes their 7:3 weak point."; }
        /// <summary>
        /// The teens test runs first, so 11, 12 and 13 take "th" even though they end in 1, 2 or 3.
        /// After that the last digit picks "st", "nd" or "rd", and anything else gets "th". For
        /// example, 2 gives "2nd", 3 gives "3rd", 12 gives "12th" and 21 gives "21st".
        /// </summary>
        private static string Ordinal(int n) { return n + (n % 100 >= 11 && n % 100 <= 13 ? "th" : n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th"); }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("7:3 hit", "+" + (Plugin.RatioBonus.Value * 100f).ToString("0") + "%"),
                S.Good("7:3 / copy", "+" + (Plugin.RatioBonusPerCopy.Value * 100f).ToString("0") + "%")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.NatureBrown; }
    }

    public class KoshienCard : ComponentCard<KoshienEffect>
    {
        protected override string Art { get { return "jujutsu_koshien"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Jujutsu Koshien"; }
        protected override string GetDescription() { return "Batter up! Your hits can knock foes out of the park."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Home run", (Plugin.KoshienChance.Value * 100f).ToString("0") + "%"),
                S.Good("Bonus damage", Plugin.KoshienDamage.Value.ToString("0")),
                S.Good("Chance / copy", "+" + (Plugin.KoshienChancePerCopy.Value * 100f).ToString("0") + "%")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.FirepowerYellow; }
    }

    public class PureLoveCard : ComponentCard<PureLoveEffect>
    {
        protected override string Art { get { return "pure_love"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Pure Love"; }
        protected override string GetDescription() { return "Take enough damage and Rika lashes out at whoever hurt you."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Rika's strike", Plugin.LoveDamage.Value.ToString("0")),
                S.Good("Strike / copy", "+" + Plugin.LoveDamagePerCopy.Value.ToString("0")),
                S.Bad("Love needed", Plugin.LoveNeeded.Value.ToString("0"))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }
    }
}
