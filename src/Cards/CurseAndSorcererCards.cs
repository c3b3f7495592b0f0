/*
 * Defines the display side of the curse and sorcerer kit cards, each pairing its text and stats
 * with a generic base class. Every card here overrides Art, GetTitle, GetDescription, GetStats and
 * GetTheme. Three cards (DisasterTides, DeathSwarm and Dismantle) also override Stats to write gun
 * fields directly. Foundation cards derive from CharacterCard and the other effect cards from
 * ComponentCard, each typed by the effect it names. Domain cards derive from DomainKindCard and
 * pick a DomainKind. Every number shown is read from a Plugin config entry when the getter runs
 * rather than stored, so the text follows the current settings.
 */
using UnityEngine;
using JJKCards.Kits;

namespace JJKCards.Cards
{
    /// <summary>Disaster Flames foundation: bullets trail embers and set foes on fire.</summary>
    public class DisasterFlamesCard : CharacterCard<DisasterFlamesEffect>
    {
        protected override string Art => "disaster_flames";
        /// <summary>
        /// AllowMultiple is set only here and on RikaCard in this file, the two cards whose stat
        /// lists include a per-copy line.
        /// </summary>
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Disaster Flames";
        protected override string GetDescription() => "Your bullets trail embers and set foes on fire.";
        /// <summary>
        /// Burn per tick uses the 0.# format, so 2 shows as "2" and 2.46 as "2.5"; the per-copy
        /// line puts a plus sign before its increase.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Burn / tick", $"{Plugin.FlamesTick.Value:0.#}"),
            S.Good("Burn time", S.Sec(Plugin.FlamesSeconds.Value)),
            S.Good("Burn / copy", $"+{Plugin.FlamesTickPerCopy.Value:0.#}"),
        };
        /// <summary>
        /// Theme colors group the cards by kit: the fire cards use FirepowerYellow, the water cards
        /// ColdBlue, the two Sentencing cards NatureBrown, and most spirit and copy cards
        /// EvilPurple.
        /// </summary>
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    }

    /// <summary>Maximum: Meteor — every N seconds the next shot calls a meteor.</summary>
    public class MeteorCard : ComponentCard<MeteorEffect>
    {
        protected override string Art => "maximum_meteor";
        protected override string GetTitle() => "Maximum: Meteor";
        /// <summary>
        /// The recharge time is built into the description sentence, so the text changes with the
        /// MeteorRecharge setting.
        /// </summary>
        protected override string GetDescription() => "Every " + S.Sec(Plugin.MeteorRecharge.Value) + " your next shot calls a meteor where it lands.";
        /// <summary>
        /// Meteor damage is rounded to a whole number by the 0 format, while the radius keeps one
        /// decimal.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Meteor dmg", $"{Plugin.MeteorDamage.Value:0}"),
            S.Good("Radius", $"{Plugin.MeteorRadius.Value:0.#}"),
            S.Good("Sets on fire", "Flames"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    }

    /// <summary>Iron Mountain Coffin domain: foes inside roast as lava erupts.</summary>
    public class CoffinCard : DomainKindCard
    {
        /// <summary>
        /// Each domain card here differs from the others only by this DomainKind value and its
        /// display text.
        /// </summary>
        protected override DomainKind Kind => DomainKind.Coffin;
        protected override string Art => "iron_mountain_coffin";
        protected override string GetTitle() => "Iron Mountain Coffin";
        /// <summary>
        /// The activation input is stated in text only; nothing in this class reads fire or block.
        /// </summary>
        protected override string GetDescription() => "Fire+block when charged: foes inside roast as lava erupts.";
        /// <summary>
        /// The With Meteor line is a fixed label rather than a config value.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Heat / tick", $"{Plugin.CoffinHeatDamage.Value:0.#}"),
            S.Good("Lava geyser", $"{Plugin.CoffinGeyserDamage.Value:0}"),
            S.Good("With Meteor", "Finale"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    }

    /// <summary>Disaster Tides foundation: harder knockback and soaking shots.</summary>
    public class DisasterTidesCard : CharacterCard<DisasterTidesEffect>
    {
        protected override string Art => "disaster_tides";
        /// <summary>
        /// TidesKnockback is assigned to gun.knockback outright instead of scaling it, and the stat
        /// list shows that same config value, so the display matches what is applied.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
        {
            gun.knockback = Plugin.TidesKnockback.Value;
        }
        protected override string GetTitle() => "Disaster Tides";
        protected override string GetDescription() => "Your bullets are water: they shove harder and soak foes.";
        /// <summary>
        /// Soak slow multiplies TidesSlow by 100 and puts a minus sign in front, so 0.25 displays
        /// as -25%.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Knockback", S.Pct(Plugin.TidesKnockback.Value)),
            S.Good("Soak slow", $"-{Plugin.TidesSlow.Value * 100f:0}%"),
            S.Good("Soak", S.Sec(Plugin.TidesSoakSeconds.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
    }

    /// <summary>Death Swarm: extra homing bullets per shot.</summary>
    public class DeathSwarmCard : ComponentCard<DeathSwarmEffect>
    {
        protected override string Art => "death_swarm";
        /// <summary>
        /// The bullet count is clamped to 0..8 before it is assigned, so a config of 12 applies 8
        /// and a negative one applies 0. GetStats repeats the same clamp so the card shows the
        /// count that is actually used.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
        {
            gun.numberOfProjectiles = Mathf.Clamp(Plugin.SwarmBullets.Value, 0, 8);
            gun.damage = Plugin.SwarmDamage.Value;
            // Spread is a fixed 0.06 rather than a config entry.
            gun.spread = 0.06f;
        }
        protected override string GetTitle() => "Death Swarm";
        protected override string GetDescription() => "Extra bullets swim like fish and hunt foes down.";
        /// <summary>
        /// Damage is the one stat on this card built with Bad rather than Good, as Dismantle does
        /// for its damage.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Bullets", $"+{Mathf.Clamp(Plugin.SwarmBullets.Value, 0, 8)}"),
            S.Good("Fish", "Homing"),
            S.Bad("Damage", S.Pct(Plugin.SwarmDamage.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
    }

    /// <summary>Skandha Horizon domain: an endless fish swarm inside.</summary>
    public class SkandhaCard : DomainKindCard
    {
        protected override DomainKind Kind => DomainKind.Skandha;
        protected override string Art => "horizon_of_skandha";
        protected override string GetTitle() => "Horizon of Skandha";
        protected override string GetDescription() => "Fire+block when charged: an endless fish swarm hits foes inside.";
        /// <summary>
        /// Fish per second inverts the interval, with a floor of 0.05, so a zero or negative
        /// setting cannot divide by zero or go negative. For example, 0.2 gives 5, 0.3 gives 3.33
        /// shown as 3, and 0 gives 20.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Fish dmg", $"{Plugin.SkandhaFishDamage.Value:0.#}"),
            S.Good("Fish / sec", $"{1f / Mathf.Max(0.05f, Plugin.SkandhaFishInterval.Value):0}"),
            S.Good("Tidal wave", $"{Plugin.SkandhaWaveDamage.Value:0}"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
    }

    /// <summary>Idle Death Gambling domain: jackpot makes you near-immortal.</summary>
    public class IdleDeathGambleCard : DomainKindCard
    {
        protected override DomainKind Kind => DomainKind.Gamble;
        protected override string Art => "idle_death_gamble";
        protected override string GetTitle() => "Idle Death Gamble";
        protected override string GetDescription() => "Fire+block when charged: spin the reels. Jackpot: near-immortal.";
        /// <summary>
        /// Jackpot chance is stored as a fraction and shown as a percent, so 0.05 displays as 5%.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Jackpot", $"{Plugin.GambleJackpotChance.Value * 100f:0}%"),
            S.Good("Jackpot time", S.Sec(Plugin.GambleJackpotSeconds.Value)),
            S.Good("Heal / sec", $"{Plugin.GambleJackpotHeal.Value:0}"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
    }

    /// <summary>Deadly Sentencing domain: Judgeman trial inside.</summary>
    public class DeadlySentencingCard : DomainKindCard
    {
        protected override DomainKind Kind => DomainKind.Sentencing;
        protected override string Art => "deadly_sentencing";
        protected override string GetTitle() => "Deadly Sentencing";
        protected override string GetDescription() => "Fire+block when charged: Judgeman puts every foe inside on trial.";
        /// <summary>
        /// The Guilty line shows TrialGuiltyBase as a percent with a trailing plus sign, so 0.4
        /// becomes 40%+.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Confiscation", S.Sec(Plugin.TrialConfiscate.Value)),
            S.Good("Gun seized", S.Sec(Plugin.TrialSilence.Value)),
            S.Good("Guilty", $"{Plugin.TrialGuiltyBase.Value * 100f:0}%+"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;
    }

    /// <summary>Executioner's Sword: next shot deals bonus damage.</summary>
    public class ExecutionerSwordCard : ComponentCard<ExecutionerSwordEffect>
    {
        protected override string Art => "executioners_sword";
        protected override string GetTitle() => "Executioner's Sword";
        protected override string GetDescription() => "Every " + S.Sec(Plugin.SwordRecharge.Value) + " your next shot carries the sword. Guilty: death.";
        /// <summary>
        /// Death penalty and penalty time read the Trial settings, the same family
        /// DeadlySentencingCard uses for its stats.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Sword hit", $"+{Plugin.SwordDamage.Value:0}"),
            S.Good("Death penalty", $"+{Plugin.TrialDeathBonus.Value * 100f:0}%"),
            S.Good("Penalty time", S.Sec(Plugin.TrialDeathSeconds.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;
    }

    /// <summary>Copy Technique foundation: every few hits carry a copied Cursed Speech.</summary>
    public class CopyTechniqueCard : CharacterCard<CopyTechniqueEffect>
    {
        protected override string Art => "copy_technique";
        protected override string GetTitle() => "Copy Technique";
        /// <summary>
        /// The description clamps the hit count to 2..8, so a setting of 1 reads "Every 2 hits" and
        /// 20 reads "Every 8 hits".
        /// </summary>
        protected override string GetDescription() => $"Every {Mathf.Clamp(Plugin.CopyEvery.Value, 2, 8)} hits on a foe carry a copied Cursed Speech.";
        /// <summary>
        /// Blast away shows a fixed word; only the blast damage and lock time come from config.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Don't move", S.Sec(Plugin.CopyLock.Value)),
            S.Good("Blast away", "Throw"),
            S.Good("Blast dmg", $"{Plugin.CopyBlastDamage.Value:0}"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>Rika: a summoned companion that strikes the nearest foe.</summary>
    public class RikaCard : ComponentCard<RikaEffect>
    {
        protected override string Art => "rika";
        protected override bool AllowMultiple => true;
        protected override string GetTitle() => "Rika";
        protected override string GetDescription() => "Rika follows you and lashes out at the nearest foe.";
        /// <summary>
        /// Strike and per-copy damage round to whole numbers, and the per-copy line carries a plus
        /// sign.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Rika strike", $"{Plugin.RikaDamage.Value:0}"),
            S.Good("Every", S.Sec(Plugin.RikaInterval.Value)),
            S.Good("Dmg / copy", $"+{Plugin.RikaDamagePerCopy.Value:0}"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>Mutual Love domain: copied techniques rain inside.</summary>
    public class MutualLoveCard : DomainKindCard
    {
        protected override DomainKind Kind => DomainKind.MutualLove;
        protected override string Art => "mutual_love";
        protected override string GetTitle() => "Mutual Love";
        protected override string GetDescription() => "Fire+block when charged: copied techniques rain on foes inside.";
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Strike dmg", $"{Plugin.LoveStrikeDamage.Value:0}"),
            S.Good("Every", S.Sec(Plugin.LoveStrikeInterval.Value)),
            S.Good("Rika", "Joins"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;
    }

    /// <summary>Spirit Manipulation foundation: bullet hits capture cursed spirits.</summary>
    public class SpiritManipulationCard : CharacterCard<SpiritManipulationEffect>
    {
        protected override string Art => "spirit_manipulation";
        protected override string GetTitle() => "Spirit Manipulation";
        protected override string GetDescription() => "Bullet hits capture cursed spirits that fly out at foes.";
        /// <summary>
        /// Max spirits clamps SpiritMax to 1..10 for display, so 0 shows 1 and 15 shows 10.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Spirit dmg", $"{Plugin.SpiritDamage.Value:0}"),
            S.Good("Max spirits", $"{Mathf.Clamp(Plugin.SpiritMax.Value, 1, 10)}"),
            S.Good("Release", S.Sec(Plugin.SpiritRelease.Value)),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>Maximum: Uzumaki — collected spirits release as a spiral beam.</summary>
    public class UzumakiCard : ComponentCard<UzumakiEffect>
    {
        protected override string Art => "maximum_uzumaki";
        protected override string GetTitle() => "Maximum: Uzumaki";
        /// <summary>
        /// As with MeteorCard, the recharge time is built into the description text.
        /// </summary>
        protected override string GetDescription() => "Every " + S.Sec(Plugin.UzumakiRecharge.Value) + " your shot fires all spirits as a spiral beam.";
        /// <summary>
        /// Beam damage is listed as a base plus a per-spirit amount; no total is computed here.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Beam dmg", $"{Plugin.UzumakiBase.Value:0}"),
            S.Good("Per spirit", $"+{Plugin.UzumakiPerSpirit.Value:0}"),
            S.Good("Pierces", "Yes"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>Womb Profusion domain: crushing gravity inside.</summary>
    public class WombProfusionCard : DomainKindCard
    {
        protected override DomainKind Kind => DomainKind.Womb;
        protected override string Art => "womb_profusion";
        protected override string GetTitle() => "Womb Profusion";
        protected override string GetDescription() => "Fire+block when charged: crushing gravity pins foes inside.";
        /// <summary>
        /// Slam rounds to a whole number while crush per tick keeps one decimal.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Slam", $"{Plugin.WombSlamDamage.Value:0}"),
            S.Good("Crush / tick", $"{Plugin.WombCrushDamage.Value:0.#}"),
            S.Good("Gravity", "Heavy"),
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    /// <summary>Dismantle: bullets cut clean through walls.</summary>
    public class DismantleCard : ComponentCard<DismantleEffect>
    {
        protected override string Art => "dismantle";
        /// <summary>
        /// ignoreWalls is turned on and DismantleDamage and DismantleSpeed are assigned directly to
        /// the gun, replacing its values rather than scaling them.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block)
        {
            gun.ignoreWalls = true;
            gun.damage = Plugin.DismantleDamage.Value;
            gun.projectileSpeed = Plugin.DismantleSpeed.Value;
        }
        protected override string GetTitle() => "Dismantle";
        protected override string GetDescription() => "The Shrine's other slash: your bullets cut straight through walls.";
        /// <summary>
        /// The In the Shrine bonus is shown but not applied in Stats, while the damage line shows
        /// the same DismantleDamage value that Stats assigns.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            S.Good("Through walls", "Yes"),
            S.Good("In the Shrine", $"+{Plugin.ShrineDismantleBonus.Value * 100f:0}%"),
            S.Bad("Damage", S.Pct(Plugin.DismantleDamage.Value))
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
    }
}
