/*
 * Defines the four combo cards and registers them: BuildAll builds each card type, then makes one
 * PathGate.RequireAll call per card, passing its title followed by two other card titles. Every
 * combo card derives from ComboCard<T>, which sets the default rarity to Uncommon, and names its
 * own effect component as T. Their descriptions and stat lines read Plugin settings instead of
 * fixed numbers.
 */
using JJKCards.Core;
using JJKCards.Kits;
using UnboundLib.Cards;
using UnityEngine;

namespace JJKCards.Cards
{
    /// <summary>The four combo cards: each carries a gate so it only turns up once a player
    /// holds both halves of its pair.</summary>
    internal static class ComboCards
    {
        /// <summary>
        /// The first argument of each gate below equals the GetTitle text of one card built here.
        /// Straw Doll, Black Flash, Ten Shadows and Chimera Garden match card titles in
        /// TechniqueCards. A renamed title therefore needs the same change in these strings.
        /// </summary>
        internal static void BuildAll()
        {
            CustomCard.BuildCard<TongueThunderCard>();
            CustomCard.BuildCard<ResonantFlashCard>();
            CustomCard.BuildCard<TotalityCard>();
            CustomCard.BuildCard<PointTwoCard>();

            // toad + nue -> tongue & thunder; straw doll + black flash -> resonant flash;
            // ten shadows + garden -> totality; infinity + unlimited void -> 0.2-second domain
            PathGate.RequireAll("Tongue and Thunder", "Toad", "Nue");
            PathGate.RequireAll("Resonant Flash", "Straw Doll", "Black Flash");
            PathGate.RequireAll("Divine Dog: Totality", "Ten Shadows", "Chimera Garden");
            PathGate.RequireAll("0.2-Second Domain", "Infinity", "Unlimited Void");
        }
    }

    public abstract class ComboCard<T> : ComponentCard<T> where T : Component
    {
        /// <summary>
        /// PointTwoCard overrides this again, so three of the four combos stay Uncommon and that
        /// one is Rare.
        /// </summary>
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
    }

    public class TongueThunderCard : ComboCard<TongueThunderEffect>
    {
        protected override string Art { get { return "tongue_and_thunder"; } }
        protected override string GetTitle() { return "Tongue and Thunder"; }
        protected override string GetDescription() { return "Combo. Block: Toad yanks a foe up into Nue's waiting dive."; }
        /// <summary>
        /// The "{0:0}" format rounds to whole numbers, so a tongue damage of 12.6 shows as 13.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Tongue", string.Format("{0:0}", Plugin.TTTongueDamage.Value)), S.Good("Nue dive", string.Format("{0:0}", Plugin.TTNueDamage.Value)), S.Good("Shock", S.Sec(Plugin.TTLock.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }

    public class ResonantFlashCard : ComboCard<ResonantFlashEffect>
    {
        protected override string Art { get { return "resonant_flash"; } }
        protected override string GetTitle() { return "Resonant Flash"; }
        protected override string GetDescription() { return "Combo. A Black Flash drives nails in and resonates them all at once."; }
        /// <summary>
        /// Nails are clamped to 0..6 for display, so a setting of 9 reads "+6". The multiplier
        /// keeps at most one decimal. The chance bonus is a fraction times 100, so 0.1 reads
        /// "+10%".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Nails / flash", string.Format("+{0}", Mathf.Clamp(Plugin.RFNails.Value, 0, 6))), S.Good("Nail blast", string.Format("x{0:0.#}", Plugin.RFMultiplier.Value)), S.Good("Flash chance", string.Format("+{0:0}%", Plugin.RFChanceBonus.Value * 100f)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }
    }

    public class TotalityCard : ComboCard<TotalityEffect>
    {
        protected override string Art { get { return "divine_dog_totality"; } }
        protected override string GetTitle() { return "Divine Dog: Totality"; }
        protected override string GetDescription() { return "Combo. Block raises one great wolf instead of two dogs. Big bites."; }
        /// <summary>
        /// Bites are clamped to 1..4, so a setting of 0 shows 1 and a setting of 6 shows 4.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Bite damage", string.Format("{0:0}", Plugin.TotalityDamage.Value)), S.Good("Bites", string.Format("{0}", Mathf.Clamp(Plugin.TotalityBites.Value, 1, 4))), S.Good("In the Garden", "Wolves") }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class PointTwoCard : ComboCard<PointTwoDomainEffect>
    {
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Rare; } }
        protected override string Art { get { return "point_two_domain"; } }
        protected override string GetTitle() { return "0.2-Second Domain"; }
        /// <summary>
        /// PTCasts gets the same 1..4 clamp here and in GetStats, so the description and the stat
        /// line agree; a setting of 0 reads "1x per point".
        /// </summary>
        protected override string GetDescription() { return string.Format("Combo. Void for an instant: a wide flash freeze, {0}x per point.", Mathf.Clamp(Plugin.PTCasts.Value, 1, 4)); }
        /// <summary>
        /// Meter cost is a fraction scaled to a percent: 0.35 shows "35%".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Freeze", S.Sec(Plugin.PTFreeze.Value)), S.Good("Casts / point", string.Format("{0}", Mathf.Clamp(Plugin.PTCasts.Value, 1, 4))), S.Good("Meter cost", string.Format("{0:0}%", Plugin.PTCost.Value * 100f)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.ColdBlue; }
    }
}
