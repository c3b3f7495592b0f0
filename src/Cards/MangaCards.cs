/*
 * Builds ten cards, then registers PathGate conditions for seven of them by title. Most cards pair
 * with an effect component through ComponentCard<T>; Mythical Beast Amber, Ice Formation and
 * Jacob's Ladder use CharacterCard<T> instead. Descriptions and stat lines read Plugin settings,
 * several of them clamped or floored before display. Two cards also write Plugin values into gun
 * stats from Stats.
 */
using JJKCards.Core;
using JJKCards.Kits;
using UnboundLib.Cards;
using UnityEngine;

namespace JJKCards.Cards
{
    internal static class MangaCards
    {
        /// <summary>
        /// Each first argument below equals a GetTitle string from this file, so a renamed title
        /// needs the same change in its gate. Mythical Beast Amber, Ice Formation and Jacob's
        /// Ladder get no gate here.
        /// </summary>
        internal static void BuildAll()
        {
            CustomCard.BuildCard<WorldSlashCard>();
            CustomCard.BuildCard<KamutokeCard>();
            CustomCard.BuildCard<Purple200Card>();
            CustomCard.BuildCard<SoulFistCard>();
            CustomCard.BuildCard<KashimoCard>();
            CustomCard.BuildCard<MakiCard>();
            CustomCard.BuildCard<IceFormationCard>();
            CustomCard.BuildCard<IcefallCard>();
            CustomCard.BuildCard<SupernovaCard>();
            CustomCard.BuildCard<JacobsLadderCard>();

            // Unlike the other gates, this one takes two separate lists: Malevolent Shrine on its
            // own, and Dismantle with Cleave. Malevolent Shrine is the ShrineCard title in
            // TechniqueCards.
            PathGate.Require("World-Cutting Slash", new[] { "Malevolent Shrine" }, new[] { "Dismantle", "Cleave" });
            // Kamutoke passes two names after its title, Malevolent Shrine and Sukuna's Finger,
            // through RequireAny rather than RequireAll.
            PathGate.RequireAny("Kamutoke", "Malevolent Shrine", "Sukuna's Finger");
            // RequireAll is called with a single name here, so the 200% card hangs on Hollow
            // Purple alone.
            PathGate.RequireAll("200% Hollow Purple", "Hollow Purple");
            // Divergent Fist and Heavenly Restriction on the next line are titles of cards in
            // TechniqueCards.
            PathGate.RequireAll("Soul-Piercing Fist", "Divergent Fist");
            PathGate.RequireAll("Awakened Restriction", "Heavenly Restriction");
            // Icefall depends on Ice Formation, which is built earlier in this same method.
            PathGate.RequireAll("Icefall", "Ice Formation");
            PathGate.RequireAny("Blood Supernova", "Big Brother", "Piercing Blood");
        }
    }

    public class WorldSlashCard : ComponentCard<WorldSlashEffect>
    {
        protected override string Art { get { return "world_cutting_slash"; } }
        protected override string GetTitle() { return "World-Cutting Slash"; }
        protected override string GetDescription() { return "Every " + S.Sec(Plugin.WorldSlashRecharge.Value) + " your next shot cuts space itself along your aim."; }
        /// <summary>
        /// Only the damage line reads a setting; Through walls and Unblockable are fixed text.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Cut dmg", string.Format("{0:0}", Plugin.WorldSlashDamage.Value)), S.Good("Through walls", "Yes"), S.Good("Unblockable", "Yes") }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    public class KamutokeCard : ComponentCard<KamutokeEffect>
    {
        protected override string Art { get { return "kamutoke"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Kamutoke"; }
        protected override string GetDescription() { return "Hurt you and the sky answers: a lightning bolt strikes the attacker."; }
        /// <summary>
        /// Dmg / copy shows the per-copy damage setting with a plus sign, rounded to a whole
        /// number.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Bolt dmg", string.Format("{0:0}", Plugin.KamutokeDamage.Value)), S.Good("Stun", S.Sec(Plugin.KamutokeStun.Value)), S.Good("Dmg / copy", string.Format("+{0:0}", Plugin.KamutokeDamagePerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.FirepowerYellow; }
    }

    public class Purple200Card : ComponentCard<Purple200Marker>
    {
        protected override CardInfo.Rarity NormalRarity { get { return CardInfo.Rarity.Rare; } }
        protected override string Art { get { return "purple_200"; } }
        protected override string GetTitle() { return "200% Hollow Purple"; }
        protected override string GetDescription() { return "Maximum output: a bigger Hollow Purple, faster, twice a point."; }
        /// <summary>
        /// Casts per point is clamped to 1..4 for display, so a setting of 0 shows 1; size and
        /// charge both go through S.Pct.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Purple size", S.Pct(Plugin.Purple200Radius.Value)), S.Good("Charge time", S.Pct(Plugin.Purple200Charge.Value)), S.Good("Casts / point", string.Format("{0}", Mathf.Clamp(Plugin.Purple200Casts.Value, 1, 4))) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.EvilPurple; }
    }

    public class SoulFistCard : ComponentCard<SoulFistEffect>
    {
        protected override string Art { get { return "soul_piercing_fist"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Soul-Piercing Fist"; }
        /// <summary>
        /// The crack count is clamped to 3..10 in the description only, so a setting of 20 reads
        /// "At 10 cracks".
        /// </summary>
        protected override string GetDescription() { return string.Format("Hits crack the soul. At {0} cracks Yuji's Shrine splits it.", Mathf.Clamp(Plugin.SoulMaxCracks.Value, 3, 10)); }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Dmg / crack", string.Format("+{0:0.#}", Plugin.SoulPerCrack.Value)), S.Good("Soul split", string.Format("{0:0}", Plugin.SoulSplitDamage.Value)), S.Good("Crack / copy", string.Format("+{0:0.#}", Plugin.SoulPerCrackPerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    public class KashimoCard : CharacterCard<KashimoEffect>
    {
        protected override string Art { get { return "mythical_beast_amber"; } }
        /// <summary>
        /// Writes the AmberBulletSpeed setting straight into gun.projectileSpeed, the same value
        /// the Bullet speed stat line shows.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) { gun.projectileSpeed = Plugin.AmberBulletSpeed.Value; }
        protected override string GetTitle() { return "Mythical Beast Amber"; }
        protected override string GetDescription() { return "Lightning bullets home on foes they charged. Low HP: become lightning."; }
        /// <summary>
        /// The HP threshold is a fraction clamped to 0.05..0.95 and then scaled, so 0.3 shows
        /// "30%", 0.01 shows "5%" and 1.2 shows "95%".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Bullet speed", S.Pct(Plugin.AmberBulletSpeed.Value)), S.Good("Amber at HP", string.Format("{0:0}%", Mathf.Clamp(Plugin.AmberHealthFraction.Value, 0.05f, 0.95f) * 100f)), S.Good("Amber time", S.Sec(Plugin.AmberSeconds.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.ColdBlue; }
    }

    public class MakiCard : ComponentCard<MakiEffect>
    {
        protected override string Art { get { return "awakened_restriction"; } }
        /// <summary>
        /// Sets gun.damage and gun.projectileSpeed from settings; the Bullet dmg line shows the
        /// same MakiBulletDamage value.
        /// </summary>
        protected override void Stats(Gun gun, CharacterStatModifiers stats, Block block) { gun.damage = Plugin.MakiBulletDamage.Value; gun.projectileSpeed = Plugin.MakiBulletSpeed.Value; }
        protected override string GetTitle() { return "Awakened Restriction"; }
        protected override string GetDescription() { return "Toji's level: one more dash, and shots right after a dash hit hard."; }
        /// <summary>
        /// Extra dashes are floored at zero for display, so a setting of -1 shows "+0".
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Bullet dmg", S.Pct(Plugin.MakiBulletDamage.Value)), S.Good("Dash charges", string.Format("+{0}", Mathf.Max(0, Plugin.MakiExtraDashes.Value))), S.Good("Post-dash shot", S.Pct(Plugin.MakiPostDashDamage.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }

    public class IceFormationCard : CharacterCard<IceFormationEffect>
    {
        protected override string Art { get { return "ice_formation"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Ice Formation"; }
        /// <summary>
        /// Hits to freeze are clamped to 2..6 in the description, so a setting of 1 reads "Every 2
        /// hits".
        /// </summary>
        protected override string GetDescription() { return string.Format("Your bullets frost foes. Every {0} hits freeze them solid.", Mathf.Clamp(Plugin.FrostHitsToFreeze.Value, 2, 6)); }
        /// <summary>
        /// Chill is a fraction shown as a negative percent, so 0.15 reads "-15%". Freeze per copy
        /// gets a "+" in front of the S.Sec text.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Chill / hit", string.Format("-{0:0}%", Plugin.FrostChill.Value * 100f)), S.Good("Freeze", S.Sec(Plugin.FrostFreeze.Value)), S.Good("Freeze / copy", "+" + S.Sec(Plugin.FrostFreezePerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.ColdBlue; }
    }

    public class IcefallCard : ComponentCard<IcefallEffect>
    {
        protected override string Art { get { return "icefall"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Icefall"; }
        protected override string GetDescription() { return "Freezing a foe raises an ice spike under them that throws them up."; }
        /// <summary>
        /// The Launch line is fixed text; both damage lines round to whole numbers.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Spike dmg", string.Format("{0:0}", Plugin.IcefallDamage.Value)), S.Good("Launch", "Up"), S.Good("Dmg / copy", string.Format("+{0:0}", Plugin.IcefallDamagePerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.ColdBlue; }
    }

    public class SupernovaCard : ComponentCard<SupernovaEffect>
    {
        protected override string Art { get { return "blood_supernova"; } }
        protected override bool AllowMultiple { get { return true; } }
        protected override string GetTitle() { return "Blood Supernova"; }
        /// <summary>
        /// The orb count is clamped to 3..10 both here and in the Blood shards stat, so the two
        /// agree: a setting of 2 shows 3 in each.
        /// </summary>
        protected override string GetDescription() { return string.Format("Each shot condenses a blood orb. {0} orbs burst at the nearest foe.", Mathf.Clamp(Plugin.SupernovaOrbs.Value, 3, 10)); }
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Blood shards", string.Format("{0}", Mathf.Clamp(Plugin.SupernovaOrbs.Value, 3, 10))), S.Good("Shard dmg", string.Format("{0:0.#}", Plugin.SupernovaDamage.Value)), S.Good("Dmg / copy", string.Format("+{0:0.#}", Plugin.SupernovaDamagePerCopy.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.DestructiveRed; }
    }

    public class JacobsLadderCard : CharacterCard<JacobsLadderEffect>
    {
        protected override string Art { get { return "jacobs_ladder"; } }
        protected override string GetTitle() { return "Jacob's Ladder"; }
        protected override string GetDescription() { return "Block: light falls on foes near you and erases their techniques."; }
        /// <summary>
        /// Cooldown is the only line in these files built with S.Bad instead of S.Good.
        /// </summary>
        protected override CardInfoStat[] GetStats() { return new[] { S.Good("Nullify", S.Sec(Plugin.LadderNullify.Value)), S.Good("Light dmg", string.Format("{0:0}", Plugin.LadderDamage.Value)), S.Bad("Cooldown", S.Sec(Plugin.LadderCooldown.Value)) }; }
        protected override CardThemeColor.CardThemeColorType GetTheme() { return CardThemeColor.CardThemeColorType.TechWhite; }
    }
}
