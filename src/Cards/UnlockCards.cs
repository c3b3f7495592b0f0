/*
 * Registers a group of unlock cards with UnboundLib's builder, then gates all but one of them
 * behind a single prerequisite card named by its title. Each card class binds its effect component
 * through ComponentCard and reports art, title, description, stat lines and theme. The numbers in
 * the text come from Plugin settings, except for Sukuna's Finger, whose description reads timing
 * constants on SukunaFingerEffect. Fractions are scaled by 100 for percentage text, and most cards
 * allow several copies, listing a per-copy gain in their stats.
 */
using JJKCards.Core;
using JJKCards.Kits;
using UnboundLib.Cards;
using UnityEngine;

namespace JJKCards.Cards
{
    internal static class UnlockCards
    {
        /// <summary>
        /// Overtime is the one card built here without a gate in this method; every other card here
        /// gets exactly one prerequisite.
        /// </summary>
        internal static void BuildAll()
        {
            CustomCard.BuildCard<ToadCard>();
            CustomCard.BuildCard<NailVolleyCard>();
            CustomCard.BuildCard<PlayfulCloudCard>();
            CustomCard.BuildCard<ExterminationSwordCard>();
            CustomCard.BuildCard<FugaCard>();
            CustomCard.BuildCard<CleaveCard>();
            CustomCard.BuildCard<SukunaFingerCard>();
            CustomCard.BuildCard<FrameShatterCard>();
            CustomCard.BuildCard<HonoredOneCard>();
            CustomCard.BuildCard<WhatsYourTypeCard>();
            CustomCard.BuildCard<OvertimeCard>();
            CustomCard.BuildCard<BigBrotherCard>();

            // Toad shares its Ten Shadows prerequisite with Max Elephant in
            // MoreUnlockCards.BuildAll.
            PathGate.RequireAll("Toad", new[] { "Ten Shadows" });
            PathGate.RequireAll("Nail Volley", new[] { "Straw Doll" });
            PathGate.RequireAll("Playful Cloud", new[] { "Heavenly Restriction" });
            PathGate.RequireAll("Extermination Sword", new[] { "Mahoraga" });
            // Fuga and Cleave share the Malevolent Shrine gate, which Dismantle in
            // CounterAndCharacterCards also uses.
            PathGate.RequireAll("Fuga", new[] { "Malevolent Shrine" });
            PathGate.RequireAll("Cleave", new[] { "Malevolent Shrine" });
            // Divergent Fist opens both Sukuna's Finger and Big Brother, and Big Brother in turn
            // opens Piercing Blood.
            PathGate.RequireAll("Sukuna's Finger", new[] { "Divergent Fist" });
            PathGate.RequireAll("Frame Shatter", new[] { "Projection Sorcery" });
            PathGate.RequireAll("The Honored One", new[] { "Infinity" });
            PathGate.RequireAll("What's Your Type?", new[] { "Boogie Woogie" });
            PathGate.RequireAll("Big Brother", new[] { "Divergent Fist" });
        }
    }

    public class ToadCard : ComponentCard<ToadEffect>
    {
        protected override string Art { get { return "toad"; } }
        /// <summary>
        /// Extra copies are allowed, and the "Reach / copy" line advertises the added range for
        /// each copy.
        /// </summary>
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Toad"; }
        protected override string GetDescription() { return "Megumi's path. Blocking also sends Toad to yank an enemy to you."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Tongue damage", Plugin.ToadDamage.Value.ToString("0")),
                S.Good("Reach", Plugin.ToadRange.Value.ToString("0")),
                S.Good("Reach / copy", "+" + Plugin.ToadRangePerCopy.Value.ToString("0"))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.PoisonGreen; }
    }

    public class NailVolleyCard : ComponentCard<NailVolleyEffect>
    {
        protected override string Art { get { return "nail_volley"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Nail Volley"; }
        /// <summary>
        /// The damage value is written into the description itself and rounded with "0", so 12.5 is
        /// shown as "12" or "13" depending on how the formatter rounds it.
        /// </summary>
        protected override string GetDescription() { return "Hold fire, release: hammer a fan of nails (" + Plugin.VolleyDamage.Value.ToString("0") + " dmg) that stick in foes."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Nails", Mathf.Clamp(Plugin.VolleyCount.Value, 1, 7).ToString()),
                S.Good("Nails / copy", "+" + Plugin.VolleyNailsPerCopy.Value),
                S.Bad("Cooldown", S.Sec(Plugin.VolleyCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }
    }

    /// <summary>
    /// Unlike most cards in this file, it does not override AllowMultiple. Two of its three stat
    /// lines are fixed text that does not follow any setting.
    /// </summary>
    public class PlayfulCloudCard : ComponentCard<PlayfulCloudEffect>
    {
        protected override string Art { get { return "playful_cloud"; } }
        protected override string GetTitle() { return "Playful Cloud"; }
        protected override string GetDescription() { return "Your dashes swing the staff: anyone you dash through goes flying."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Damage", Plugin.CloudDamage.Value.ToString("0")),
                S.Good("Knockback", "Huge"),
                S.Good("Cursed tool", "Yes")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    public class ExterminationSwordCard : ComponentCard<ExterminationSwordEffect>
    {
        protected override string Art { get { return "extermination_sword"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Extermination Sword"; }
        protected override string GetDescription() { return "Adapting heals you, and your hits cut a foe you adapted to deeper."; }
        protected override CardInfoStat[] GetStats()
        {
            // Cut per turn is the adaptation step times the damage per resist, times 100. A step
            // of 0.2 with 0.5 per resist gives 10, shown as "+10%".
            float step = Plugin.MahoragaStep.Value * Plugin.SwordDamagePerResist.Value * 100f;
            // The maximum uses the same factor on MahoragaMax: 0.8 with 0.5 per resist gives
            // "+40%". Changing SwordDamagePerResist therefore moves both lines together.
            float max = Plugin.MahoragaMax.Value * Plugin.SwordDamagePerResist.Value * 100f;
            return new[]
            {
                S.Good("Heal / turn", Plugin.SwordHealPerTurn.Value.ToString("0")),
                S.Good("Cut / turn", "+" + step.ToString("0") + "%"),
                S.Good("Max cut", "+" + max.ToString("0") + "%")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DefensiveBlue; }
    }

    public class FugaCard : ComponentCard<FugaEffect>
    {
        protected override string Art { get { return "fuga"; } }
        /// <summary>
        /// Fuga is Uncommon and stackable, and its third stat line advertises a cooldown cut for
        /// each extra copy.
        /// </summary>
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Fuga"; }
        protected override string GetDescription() { return "Hold fire long, release: a flame arrow that explodes and burns."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Damage", Plugin.FugaDamage.Value.ToString("0")),
                S.Bad("Cooldown", S.Sec(Plugin.FugaCooldown.Value)),
                S.Good("Cooldown/copy", "-" + S.Sec(Plugin.FugaCooldownPerCopy.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.FirepowerYellow; }
    }

    public class CleaveCard : ComponentCard<CleaveEffect>
    {
        protected override string Art { get { return "cleave"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Cleave"; }
        protected override string GetDescription() { return "Bullet hits also cleave off a slice of the target's max health."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Max HP damage", (Plugin.CleavePercent.Value * 100f).ToString("0.#") + "%"),
                S.Good("At least", Plugin.CleaveMin.Value.ToString("0")),
                S.Good("Max HP / copy", "+" + (Plugin.CleavePercentPerCopy.Value * 100f).ToString("0.#") + "%")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    public class FrameShatterCard : ComponentCard<FrameShatterEffect>
    {
        protected override string Art { get { return "frame_shatter"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Frame Shatter"; }
        protected override string GetDescription() { return "Naobito's path. Your frames shatter as they end: damage and a launch."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Shatter damage", Plugin.ShatterDamage.Value.ToString("0")),
                S.Good("Launch", "Yes"),
                S.Good("Damage / copy", "+" + Plugin.ShatterDamagePerCopy.Value.ToString("0"))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DefensiveBlue; }
    }

    public class SukunaFingerCard : ComponentCard<SukunaFingerEffect>
    {
        protected override string Art { get { return "sukuna_finger"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Sukuna's Finger"; }
        /// <summary>
        /// The description uses the constants SukunaFingerEffect.CooldownSeconds and
        /// TakeoverSeconds instead of Plugin settings, so these timings change in the effect class,
        /// not in the configuration.
        /// </summary>
        protected override string GetDescription() { return "Every " + S.Sec(SukunaFingerEffect.CooldownSeconds) + ", your next hit lets Sukuna take over for " + S.Sec(SukunaFingerEffect.TakeoverSeconds) + "."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Damage", S.Pct(Plugin.FingerDamage.Value)),
                S.Good("Lifesteal", (Plugin.FingerLifesteal.Value * 100f).ToString("0") + "%"),
                S.Good("Damage / copy", "+" + (Plugin.FingerDamagePerCopy.Value * 100f).ToString("0") + "%")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    public class HonoredOneCard : ComponentCard<HonoredOneEffect>
    {
        protected override string Art { get { return "honored_one"; } }
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Uncommon; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "The Honored One"; }
        /// <summary>
        /// HonoredThreshold is a health fraction: 0.3 reads "Drop to 30% HP". The duration comes
        /// from HonoredSeconds.
        /// </summary>
        protected override string GetDescription() { return "Drop to " + (Plugin.HonoredThreshold.Value * 100f).ToString("0") + "% HP and you awaken for " + S.Sec(Plugin.HonoredSeconds.Value) + ": heal, erase bullets near you."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Heal", (Plugin.HonoredHeal.Value * 100f).ToString("0") + "%"),
                S.Good("Damage", S.Pct(Plugin.HonoredDamage.Value)),
                S.Bad("Cooldown", S.Sec(Plugin.HonoredCooldown.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.ColdBlue; }
    }

    public class WhatsYourTypeCard : ComponentCard<WhatsYourTypeEffect>
    {
        protected override string Art { get { return "whats_your_type"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "What's Your Type?"; }
        protected override string GetDescription() { return "Swaps ask foes their type. Boring? Dazed. The right answer: BROTHER!"; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Boring: dmg", "+" + (Plugin.TypeVuln.Value * 100f).ToString("0") + "%"),
                S.Good("Right answer", (Plugin.TypeRightChance.Value * 100f).ToString("0") + "%"),
                S.Good("Right / copy", "+" + (Plugin.TypeRightChancePerCopy.Value * 100f).ToString("0") + "%")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    public class OvertimeCard : ComponentCard<OvertimeEffect>
    {
        protected override string Art { get { return "overtime"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Overtime"; }
        /// <summary>
        /// The description opens with the OvertimeDelay value, so the sentence reads naturally only
        /// with the number first.
        /// </summary>
        protected override string GetDescription() { return S.Sec(Plugin.OvertimeDelay.Value) + " into a point, you're on overtime. You hate overtime."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Damage", S.Pct(Plugin.OvertimeDamage.Value)),
                S.Good("Move speed", S.Pct(Plugin.OvertimeSpeed.Value)),
                S.Good("Damage / copy", "+" + (Plugin.OvertimeDamagePerCopy.Value * 100f).ToString("0") + "%")
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.NatureBrown; }
    }

    /// <summary>
    /// There are no AllowMultiple or rarity overrides here. Of the stat lines, only the daze
    /// duration follows a setting; "Denied" is fixed text.
    /// </summary>
    public class BigBrotherCard : ComponentCard<BigBrotherEffect>
    {
        protected override string Art { get { return "big_brother"; } }
        protected override string GetTitle() { return "Big Brother"; }
        protected override string GetDescription() { return "Once per point, your killer suddenly remembers you're family."; }
        protected override CardInfoStat[] GetStats()
        {
            return new[]
            {
                S.Good("Killing blow", "Denied"),
                S.Good("Killer dazed", S.Sec(Plugin.BrotherDaze.Value))
            };
        }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.MagicPink; }
    }
}
