/*
 * Defines the card classes and the helpers they share. JJKCard.SetupCard copies AllowMultiple onto
 * the card, lets a subclass set gun, block and stat values in Stats, then logs a warning for any
 * card text over the length limits. ComponentCard<T> pairs each card with a component of type T on
 * the player. It counts copies per title through CardRefs, calls Added for the first copy and
 * AddedCopy for later ones, and tears the component down only when the last copy goes.
 * CharacterCard<T> also adds and removes a hair cosmetic when Hair is set.
 */
using System;
using UnboundLib.Cards;
using UnityEngine;
using JJKCards.Core;
using JJKCards.Kits;
using JJKCards.Util;

namespace JJKCards.Cards {
    /// <summary>
    /// Formatting helpers for the stat rows shown on cards, so every card builds its rows and
    /// numbers the same way.
    /// </summary>
    internal static class S {
        /// <summary>
        /// Green row. simepleAmount is set to notAssigned so the row shows the amount text as
        /// given.
        /// </summary>
        internal static CardInfoStat Good(string stat, string amount) =>
            new CardInfoStat { positive = true, stat = stat, amount = amount, simepleAmount = CardInfoStat.SimpleAmount.notAssigned };
        /// <summary>
        /// Same as Good but with positive set to false, so the row is shown as a drawback.
        /// </summary>
        internal static CardInfoStat Bad(string stat, string amount) =>
            new CardInfoStat { positive = false, stat = stat, amount = amount, simepleAmount = CardInfoStat.SimpleAmount.notAssigned };
        /// <summary>
        /// Turns a stat multiplier into a signed percent, rounded to a whole number. For example,
        /// 1.25 gives p = 25 and "+25%", 0.7 gives p = -30 and "-30%", and 1 gives "+0%".
        /// </summary>
        internal static string Pct(float multiplier) {
            float p = (multiplier - 1f) * 100f;
            // The sign is written by hand and Abs removes the number's own minus, so the sign
            // appears only once.
            return (p >= 0f ? "+" : "-") + Mathf.Abs(p).ToString("0") + "%";
        }
        /// <summary>
        /// Seconds with up to two decimals and trailing zeros dropped: 2 gives "2s" and 1.25 gives
        /// "1.25s". InvariantCulture keeps the decimal mark a dot whatever the system locale.
        /// </summary>
        internal static string Sec(float seconds) =>
            seconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "s";
    }

    /// <summary>
    /// Common base for every card here. Subclasses supply the art key, the rarity, whether copies
    /// are allowed and the stat changes, and this class wires them into the card framework.
    /// </summary>
    public abstract class JJKCard : CustomCard {
        /// <summary>
        /// Length limits used only by CheckText to log warnings. Text over a limit is still shown
        /// in full.
        /// </summary>
        internal const int MaxTitle = 20, MaxDescription = 70;
        internal const int MaxStats = 3, MaxStatLabel = 14, MaxStatAmount = 6;

        /// <summary>
        /// Key passed to CardArt.Get to find this card's art.
        /// </summary>
        protected abstract string Art { get; }
        /// <summary>
        /// Passed through Plugin.Rarity before the framework sees it, so the rarity a card declares
        /// here is not necessarily the one it ends up with.
        /// </summary>
        protected virtual CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// Copied onto cardInfo.allowMultiple in SetupCard. Cards that return true can be picked
        /// more than once, and ComponentCard then routes those later picks to AddedCopy.
        /// </summary>
        protected virtual bool AllowMultiple => false;

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats,
            CharacterStatModifiers statModifiers, Block block) {
            // Set before Stats runs, so a subclass's Stats never has to deal with allowMultiple
            // itself.
            cardInfo.allowMultiple = AllowMultiple;
            Stats(gun, statModifiers, block);
            // Runs after Stats and only logs. Since CheckText catches its own exceptions, bad text
            // never stops a card from being set up.
            CheckText();
        }

        /// <summary>
        /// Stat changes placed on the card's own Gun, Block and modifiers at setup. Subclasses
        /// assign values here rather than adding to them. The default leaves all three untouched.
        /// </summary>
        protected virtual void Stats(Gun gun, CharacterStatModifiers stats, Block block) { }

        protected override GameObject GetCardArt() => CardArt.Get(Art);
        protected override CardInfo.Rarity GetRarity() => Plugin.Rarity(NormalRarity);
        public override string GetModName() => "JJK";

        /// <summary>
        /// Checks the title, description and every stat row against the limits above and logs a
        /// warning for each one that is over. It changes nothing.
        /// </summary>
        private void CheckText() {
            try {
                // A null title or description is treated as empty, so it counts as length 0 rather
                // than throwing.
                string title = GetTitle() ?? "";
                string desc = GetDescription() ?? "";
                CardInfoStat[] stats = GetStats();
                if (title.Length > MaxTitle)
                    Plugin.Log?.LogWarning($"Card text: title '{title}' is {title.Length} chars (max {MaxTitle}).");
                if (desc.Length > MaxDescription)
                    Plugin.Log?.LogWarning($"Card text: '{title}' description is {desc.Length} chars (max {MaxDescription}).");
                // Without stat rows, only the title and description are checked.
                if (stats == null) return;
                if (stats.Length > MaxStats)
                    Plugin.Log?.LogWarning($"Card text: '{title}' has {stats.Length} stat rows (max {MaxStats}).");
                foreach (CardInfoStat s in stats) {
                    // Null entries in the stat array are skipped. A null label or amount counts as
                    // empty.
                    if (s == null) continue;
                    if ((s.stat ?? "").Length > MaxStatLabel)
                        Plugin.Log?.LogWarning($"Card text: '{title}' stat label '{s.stat}' is too long.");
                    if ((s.amount ?? "").Length > MaxStatAmount)
                        Plugin.Log?.LogWarning($"Card text: '{title}' stat amount '{s.amount}' is too long.");
                }
            } catch (Exception e) { Plugin.Log?.LogWarning($"Card text check failed: {e.Message}"); }
        }

        /// <summary>
        /// Estimates how long a domain takes to charge and shows it to the nearest half second. It
        /// takes the unfilled part of the starting point, clamped to 0..1, and divides it by the
        /// passive rate, which has a floor of 0.01 to avoid dividing by zero. Doubling, rounding
        /// and halving then snap the result to halves. For example, a start of 0.25 and a rate of
        /// 0.1 give 0.75 / 0.1 = 7.5, then ×2 = 15, rounded 15, /2 = "7.5s". A start of 0 and a
        /// rate of 0.3 give 3.33, then 6.67, rounded 7, giving "3.5s".
        /// </summary>
        protected static string DomainReady() =>
            S.Sec(Mathf.Round(Mathf.Max(0f, 1f - Mathf.Clamp01(Plugin.DomainPointStart.Value)) / Mathf.Max(0.01f, Plugin.DomainPassive.Value) * 2f) / 2f);

        /// <summary>
        /// Returns the player's existing T or adds a new one. Calling it for a second copy of a
        /// card therefore hands back the same component instead of stacking another.
        /// </summary>
        protected static T Ensure<T>(Player p) where T : Component {
            T c = p.gameObject.GetComponent<T>();
            return c ?? p.gameObject.AddComponent<T>();
        }
        protected static void Drop<T>(Player p) where T : Component {
            T c = p.gameObject.GetComponent<T>();
            // DestroyImmediate removes the component at once rather than at the end of the frame.
            // A GetComponent call later in the same frame, such as the freshOnPlayer check when a
            // card is added again, then sees it as gone.
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
        }
    }

    /// <summary>
    /// Base for cards backed by one component of type T on the player object. CardRefs holds a
    /// per-title copy count. Add raises it and Remove lowers it, and only the moves from zero to
    /// one and back to zero build or tear down the component.
    /// </summary>
    public abstract class ComponentCard<T> : JJKCard where T : Component {
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) {
            // Read before CardRefs.Add and Ensure, so it shows whether T existed before this card
            // was added.
            bool freshOnPlayer = player.gameObject.GetComponent<T>() == null;
            // The returned value is used as the number of copies of this title the player now
            // holds, this one included.
            int copies = CardRefs.Add(player, GetTitle());
            // Trust the component over the queue count so the card
            // passive is never built twice.
            if (freshOnPlayer && copies > 1) {
                // For example, if Add returns 3 but the player had no T, the stored count is reset
                // to 1 and this copy is set up through Added as if it were the first.
                CardRefs.Set(player, GetTitle(), 1);
                copies = 1;
            }
            // For a first copy this creates T. For later copies it returns the component that is
            // already there.
            T c = Ensure<T>(player);
            // The first copy gets the full setup in Added. Each further copy only gets AddedCopy,
            // which is where per-copy stacking belongs.
            if (copies <= 1) Added(player, c); else AddedCopy(player, c);
            // Called on every copy, after the component is set up.
            Guarantee.OnGained(player, GetTitle());
        }
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) {
            // Remove returns the copies left. For example, with two copies held, removing one
            // leaves 1 and returns here, keeping the component and skipping Removed.
            if (CardRefs.Remove(player, GetTitle()) > 0) return;
            // Runs before the component is handed off or destroyed, so subclasses can still reach
            // it here.
            Removed(player);
            // A card still held that shares the component (the domains) keeps it, set up as its own.
            foreach (CardInfo held in player.data.currentCards) {
                // Matches only cards whose component type is exactly T. In this file that means
                // DomainCard and VoidCard, which both use DomainEffect.
                ComponentCard<T> other = held != null ? held.GetComponent<ComponentCard<T>>() : null;
                // Calls Added, not AddedCopy, on the existing component so it is set up again for
                // the other card. The first match wins, and returning skips the Drop below.
                if (other != null) { other.Added(player, player.gameObject.GetComponent<T>()); return; }
            }
            // Reached only when no held card uses the same component type.
            Drop<T>(player);
        }
        /// <summary>
        /// Setup for the first copy, and for a held card taking over a shared component. It does
        /// nothing by default.
        /// </summary>
        protected virtual void Added(Player p, T c) { }
        /// <summary>
        /// Extra setup for each further copy. It does nothing by default.
        /// </summary>
        protected virtual void AddedCopy(Player p, T c) { }
        /// <summary>
        /// Cleanup once the last copy of this title is gone. It does nothing by default.
        /// </summary>
        protected virtual void Removed(Player p) { }
    }

    /// <summary>
    /// A component card that can also put a hair cosmetic on the player while it is held.
    /// </summary>
    public abstract class CharacterCard<T> : ComponentCard<T> where T : Component {
        /// <summary>
        /// Hair key for CharacterHair. Null means no hair change. In this file only InfinityCard
        /// sets it.
        /// </summary>
        protected virtual string Hair => null;
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// Hair is added here and not in AddedCopy, so extra copies do not add it again.
        /// </summary>
        protected override void Added(Player p, T c) {
            if (Hair != null) CharacterHair.Add(p, Hair);
        }
        /// <summary>
        /// Runs only after the last copy is removed, which matches the single add in Added.
        /// </summary>
        protected override void Removed(Player p) {
            if (Hair != null) CharacterHair.Remove(p, Hair);
        }
    }

    public class BoogieWoogieCard : CharacterCard<BoogieWoogieEffect> {
        protected override string Art => "boogie_woogie";
        protected override bool AllowMultiple => true;
        /// <summary>
        /// Sets the card's block cooldown multiplier to the configured value rather than scaling
        /// it.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) =>
            block.cdMultiplier = Plugin.BoogieBlockCooldown.Value;
        protected override string GetTitle() => "Boogie Woogie";
        protected override string GetDescription() => "Block: swap places with who you aim at.";
        /// <summary>
        /// The per-copy value is a fraction shown as a percent: 0.25 gives "+25%".
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Swap range", Plugin.SwapRange.Value.ToString("0")),
            S.Good("Block cooldown", S.Pct(Plugin.BoogieBlockCooldown.Value)),
            S.Good("Range / copy", $"+{Plugin.SwapRangePerCopy.Value * 100f:0}%"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
    }

    public class IQCard : ComponentCard<IQMarker> {
        protected override string Art => "iq";
        protected override bool AllowMultiple => true;
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) =>
            block.cdMultiplier = Plugin.IQBlockCooldown.Value;
        /// <summary>
        /// Registry gates refer to the card by this exact title, comma included.
        /// </summary>
        protected override string GetTitle() => "530,000 IQ";
        /// <summary>
        /// Read each time the text is built, so it reflects the current config value.
        /// </summary>
        protected override string GetDescription() => $"Faster, longer claps. Swapped enemies are dazed {S.Sec(Plugin.IQDisorient.Value)}.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Block cooldown", S.Pct(Plugin.IQBlockCooldown.Value)),
            S.Good("Swap range", S.Pct(Plugin.IQRangeMultiplier.Value)),
            S.Good("Daze / copy", "+" + S.Sec(Plugin.IQDazePerCopy.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
    }

    public class ClapCard : ComponentCard<MidairClapMarker> {
        protected override string Art => "midair_clap";
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) =>
            stats.numberOfJumps = 1;
        protected override string GetTitle() => "Midair Clap";
        protected override string GetDescription() => "+1 jump. Jumping in the air swaps you too.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Jumps", "+1"),
            S.Good("Air swap every", S.Sec(Plugin.ClapCooldown.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
    }

    /// <summary>
    /// Has no Stats override, so the card changes no gun values itself. The rows only describe what
    /// BlackBirdEffect uses.
    /// </summary>
    public class BlackBirdCard : CharacterCard<BlackBirdEffect> {
        protected override string Art => "black_bird";
        protected override string GetTitle() => "Black Bird";
        protected override string GetDescription() => "No gun: every shot is a crow that hunts enemies ahead.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Gravity", "None"),
            S.Bad("Crow speed", S.Pct(Plugin.BirdSpeed.Value)),
            S.Bad("Crow damage", S.Pct(Plugin.BirdDamage.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    public class BirdStrikeCard : ComponentCard<BirdStrikeMarker> {
        protected override string Art => "bird_strike";
        protected override bool AllowMultiple => true;
        /// <summary>
        /// Sets the card's gun damage and attack speed to the configured vow values. Copies are
        /// allowed, and each copy sets the same two values again.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) {
            gun.damage = Plugin.VowDamage.Value;
            gun.attackSpeed = Plugin.VowFireRate.Value;
        }
        protected override string GetTitle() => "Bird Strike";
        protected override string GetDescription() => "Binding vow: bigger, harder-hitting crows that turn sharper.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Crow damage", S.Pct(Plugin.VowDamage.Value)),
            S.Good("Crow turning", "+50%"),
            S.Bad("Fire rate", $"-{(1f - 1f / Mathf.Max(0.01f, Plugin.VowFireRate.Value)) * 100f:0}%"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    public class MiracleCard : CharacterCard<MiracleEffect> {
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Rare;
        protected override string Art => "miracle";
        /// <summary>
        /// base.Added runs first so any hair from CharacterCard is applied. Init then runs on the
        /// first copy, or when Added is called during a handoff.
        /// </summary>
        protected override void Added(Player p, MiracleEffect c) { base.Added(p, c); c.Init(); }
        protected override string GetTitle() => "Miracle";
        protected override string GetDescription() => "Survive a killing blow at 1 HP. Near misses refill miracles.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Miracles", $"{Plugin.MiracleStart.Value}"),
            S.Good("Max miracles", $"{Plugin.MiracleMax.Value}"),
            S.Good("Invulnerable", S.Sec(Plugin.MiracleInvulnerable.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;
    }

    public class LuckyStreakCard : ComponentCard<LuckyStreakMarker> {
        protected override string Art => "lucky_streak";
        protected override void Added(Player p, LuckyStreakMarker c) {
            // Reads MiracleEffect straight from the player, so it needs Miracle's component to
            // exist already. Without it, no charge is added.
            MiracleEffect m = p.GetComponent<MiracleEffect>();
            // Adds one charge, capped at Max. For example, 2 of 3 becomes 3, and 3 of 3 stays 3.
            if (m != null) m.Charges = Mathf.Min(m.Max, m.Charges + 1);
        }
        protected override string GetTitle() => "Lucky Streak";
        /// <summary>
        /// A chance of 0.2 is shown as "20%".
        /// </summary>
        protected override string GetDescription() => $"{Plugin.LuckyHitChance.Value * 100f:0}% of your hits are lucky hits, and you get one more miracle.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Lucky hits", $"{Plugin.LuckyHitChance.Value * 100f:0}%"),
            S.Good("Lucky damage", $"+{Plugin.LuckyHitBonus.Value * 100f:0}%"),
            S.Good("Miracles", "+1"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;
    }

    public class GazeCard : CharacterCard<GazeEffect> {
        protected override string Art => "gaze";
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Ranta's Gaze";
        protected override string GetDescription() => "Enemies you hit freeze while you can see each other.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Max freeze", S.Sec(Plugin.GazeMaxFreeze.Value)),
            S.Good("Freeze / copy", "+" + S.Sec(Plugin.GazeFreezePerCopy.Value)),
            S.Bad("Firing again", "Frees"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    public class UnblinkingCard : ComponentCard<UnblinkingMarker> {
        protected override string Art => "unblinking";
        protected override string GetTitle() => "Unblinking";
        protected override string GetDescription() => $"Ranta's path. The shot that breaks your gaze hits for +{Plugin.UnblinkingBonus.Value * 100f:0}%.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Breaking shot", $"+{Plugin.UnblinkingBonus.Value * 100f:0}%"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    // ---------------- Ryu ----------------

    public class DischargeCard : CharacterCard<DischargeEffect> {
        protected override string Art => "discharge";
        protected override string GetTitle() => "Energy Discharge";
        protected override string GetDescription() => "Hold to charge a piercing beam. Too much heat overcharges.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Beam damage", $"{Plugin.DischargeMinDamage.Value:0}-{Plugin.DischargeMaxDamage.Value:0}"),
            S.Good("Beam", "Pierce"),
            S.Bad("Overcharge", S.Sec(Plugin.OverchargeSeconds.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    }

    public class GraniteCard : ComponentCard<GraniteMarker> {
        protected override string Art => "granite_blast";
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Granite Blast";
        protected override string GetDescription() => "Ryu's path. A wider, heavier beam; your Kiloton Nuke hits harder.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Beam damage", S.Pct(Plugin.GraniteDamage.Value)),
            S.Good("Beam width", S.Pct(Plugin.GraniteWidth.Value)),
            S.Good("Knockback", S.Pct(Plugin.GraniteKnockback.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    }

    public class DomainCard : ComponentCard<DomainEffect> {
        protected override string Art => "domain";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Rare;
        /// <summary>
        /// Marks the shared DomainEffect as Kiloton. Because VoidCard uses the same component, a
        /// handoff on removal calls the remaining card's Added, which sets the kind back to that
        /// card's own.
        /// </summary>
        protected override void Added(Player p, DomainEffect c) => c.OnTaken(DomainKind.Kiloton);
        protected override string GetTitle() => "100,000 Kiloton Nuke";
        protected override string GetDescription() => "Fire+block when charged: a reactor barrier beams foes, then blows.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Beam pulse", $"{Plugin.KilotonPulseDamage.Value:0}"),
            S.Good("Detonation", $"{Plugin.KilotonFinalDamage.Value:0}"),
            S.Good("Granite Blast", $"+{Plugin.KilotonGraniteBonus.Value * 100f:0}%"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    }

    // ---------------- Gojo ----------------

    public class InfinityCard : CharacterCard<InfinityEffect> {
        protected override string Art => "infinity";
        /// <summary>
        /// The only card in this file with a hair key, so the only one whose Added and Removed
        /// change hair.
        /// </summary>
        protected override string Hair => "gojo";
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Infinity";
        protected override string GetDescription() => "Enemy bullets slow to a crawl as they reach you.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Bullet speed", S.Pct(Plugin.InfinitySlow.Value)),
            S.Good("Field radius", Plugin.InfinityRadius.Value.ToString("0.#")),
            S.Good("Radius / copy", $"+{Plugin.InfinityRadiusPerCopy.Value:0.#}"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
    }

    public class BlueCard : ComponentCard<BlueEffect> {
        protected override string Art => "blue";
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Blue";
        protected override string GetDescription() => "Block: a pulling point that implodes. Your bullets curve in.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Range", Plugin.BlueRange.Value.ToString("0")),
            S.Good("Pull / copy", $"+{Plugin.BluePullPerCopy.Value * 100f:0}%"),
            S.Good("Bullets", "Curve"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
    }

    public class RedCard : ComponentCard<RedEffect> {
        protected override string Art => "red";
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) =>
            gun.knockback = Plugin.RedBulletKnockback.Value;
        protected override string GetTitle() => "Red";
        protected override string GetDescription() => "Hold fire, release: a blast that launches foes. Bullets push too.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Damage", $"{Plugin.RedDamage.Value:0}"),
            S.Good("Bullet push", S.Pct(Plugin.RedBulletKnockback.Value)),
            S.Bad("Hold fire", "0.55s"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
    }

    public class PurpleCard : ComponentCard<PurpleEffect> {
        protected override string Art => "hollow_purple";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Rare;
        protected override string GetTitle() => "Hollow Purple";
        protected override string GetDescription() => "Hold fire long: an erasing sphere rolls out through walls.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Damage", $"{Plugin.PurpleDamage.Value:0}"),
            S.Good("Erases", "Walls"),
            S.Bad("Uses per point", "1"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    public class VoidCard : ComponentCard<DomainEffect> {
        protected override string Art => "unlimited_void";
        protected override CardInfo.Rarity NormalRarity => CardInfo.Rarity.Rare;
        /// <summary>
        /// Same component as DomainCard, so the two cards compete for one DomainEffect, and
        /// whichever was set up last decides its kind.
        /// </summary>
        protected override void Added(Player p, DomainEffect c) => c.OnTaken(DomainKind.Void);
        protected override string GetTitle() => "Unlimited Void";
        protected override string GetDescription() => "Fire+block when charged: foes inside freeze in an endless void.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Freeze", S.Sec(Plugin.VoidFreeze.Value)),
            S.Good("Per Gojo path", "+" + S.Sec(Plugin.VoidPerPath.Value)),
            S.Good("Dmg to frozen", $"+{Plugin.VoidDamageTaken.Value * 100f:0}%"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
    }

    // ---------------- Naobito ----------------

    public class ProjectionCard : CharacterCard<ProjectionEffect> {
        protected override string Art => "projection";
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Projection Sorcery";
        protected override string GetDescription() => "Block: dash along your aim. Enemies you pass get framed.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Dash", Plugin.ProjectionDistance.Value.ToString("0.#")),
            S.Good("Framed", S.Sec(Plugin.ProjectionFreeze.Value)),
            S.Good("Dash / copy", $"+{Plugin.ProjectionDistancePerCopy.Value * 100f:0}%"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    public class Frames24Card : ComponentCard<Frames24Marker> {
        protected override string Art => "frames24";
        protected override bool AllowMultiple => true;
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) =>
            gun.projectileSpeed = Plugin.Frames24BulletSpeed.Value;
        protected override string GetTitle() => "24 Frames";
        protected override string GetDescription() => "Naobito's path. Longer dashes, longer frames, faster bullets.";
        protected override CardInfoStat[] GetStats() => new[] {
            S.Good("Dash distance", S.Pct(Plugin.Frames24Distance.Value)),
            S.Good("Framed", S.Sec(Plugin.Frames24Freeze.Value)),
            S.Good("Bullet speed", S.Pct(Plugin.Frames24BulletSpeed.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    }
}
