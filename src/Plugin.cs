/*
 * Registers the JJK Cards BepInEx plugin for ROUNDS. Awake binds hundreds of tuning entries into
 * the plugin's config file through a chain of Bind helpers, migrates an outdated settings file,
 * applies Harmony patches and may write a map file for MapsExtended. Start, which Unity runs after
 * Awake, builds the cards and registers two Unbound game-mode hooks. Every ConfigEntry is a static
 * field that stays null until Awake binds it, so other code can read one only after Awake. The
 * hooks clear per-game state when a game starts and tear down lingering technique objects, locks
 * and effects at each battle start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using JJKCards.Cards;
using JJKCards.Core;
using JJKCards.Kits;
using JJKCards.Maps;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace JJKCards
{
    /// <summary>
    /// HardDependency makes BepInEx skip this plugin when Unbound is not installed. SoftDependency
    /// only orders loading, so MapsExtended, when installed, loads before this plugin and can be
    /// found by the Chainloader check in Awake. These ids are string literals separate from the
    /// MapsExtendedId constant, so editing the constant alone leaves the attribute as it is.
    /// BepInProcess limits loading to the Rounds.exe process.
    /// </summary>
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("io.olavim.rounds.mapsextended", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// ModId is both the BepInEx GUID and the Harmony id used in Awake. BepInEx names a
        /// plugin's config file after its GUID, so changing this string moves every setting bound
        /// below into a new file filled with defaults, and the old file is no longer read.
        /// </summary>
        public const string ModId = "com.dalvovik.rounds.jjkcards";
        public const string ModName = "JJK Cards";
        /// <summary>
        /// Version is only reported to BepInEx through BepInPlugin. The settings file carries its
        /// own ConfigVersion number, handled in ResetConfigIfOutdated, so raising Version neither
        /// resets nor migrates any setting.
        /// </summary>
        public const string Version = "0.10.0";
        public const string ModInitials = "JJK";
        /// <summary>
        /// Awake looks this id up in Chainloader.PluginInfos before writing the map. It must equal
        /// the id MapsExtended registers, the same string the soft dependency attribute spells out.
        /// </summary>
        internal const string MapsExtendedId = "io.olavim.rounds.mapsextended";

        /// <summary>Test builds: every JJK card is Common. Set false for release.</summary>
        public const bool AllCommon = true;

        /// <summary>
        /// The first statement of Awake sets it, and nothing in this class clears it. Before Unity
        /// creates the plugin component it is null, so static code that reaches for the plugin must
        /// run after Awake.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Static alias for the plugin's BepInEx logger, assigned in Awake, so static helpers can
        /// log under this plugin's source without holding a Plugin reference.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Each ConfigEntry field below is null until one Config.Bind call in Awake or a Bind
        /// helper assigns it. Field names and file keys often differ: DischargeMinDamage is saved
        /// as TapDamage and VowDamage as BirdStrikeDamageMultiplier. Find the Bind call to learn
        /// which section and key a field reads. Ranges such as "1 to 4" appear only in
        /// descriptions. No acceptable-value range is attached, so loading accepts any value of the
        /// entry's type.
        /// </summary>
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> GenerateMap;
        internal static ConfigEntry<float> SwapRange;
        internal static ConfigEntry<float> BoogieBlockCooldown;
        internal static ConfigEntry<float> IQRangeMultiplier;
        internal static ConfigEntry<float> IQBlockCooldown;
        internal static ConfigEntry<float> IQDisorient;
        internal static ConfigEntry<float> ClapCooldown;
        internal static ConfigEntry<float> BirdSpeed;
        internal static ConfigEntry<float> BirdTurnRate;
        internal static ConfigEntry<float> BirdCone;
        internal static ConfigEntry<float> BirdRange;
        internal static ConfigEntry<float> BirdDamage;
        internal static ConfigEntry<float> VowDamage;
        internal static ConfigEntry<float> VowFireRate;
        internal static ConfigEntry<int> MiracleStart;
        internal static ConfigEntry<int> MiracleMax;
        internal static ConfigEntry<int> NearMissesPerCharge;
        internal static ConfigEntry<float> MiracleInvulnerable;
        internal static ConfigEntry<float> NearMissRadius;
        internal static ConfigEntry<float> GazeMaxFreeze;
        internal static ConfigEntry<float> GazeImmunity;
        internal static ConfigEntry<float> UnblinkingBonus;
        internal static ConfigEntry<float> UnblinkingWindow;
        internal static ConfigEntry<float> DischargeFullCharge;
        internal static ConfigEntry<float> DischargeMinDamage;
        internal static ConfigEntry<float> DischargeMaxDamage;
        internal static ConfigEntry<float> GraniteDamage;
        internal static ConfigEntry<float> GraniteWidth;
        internal static ConfigEntry<float> GraniteKnockback;
        internal static ConfigEntry<float> DischargeMinWidth;
        internal static ConfigEntry<float> DischargeMaxWidth;
        internal static ConfigEntry<float> DischargeMinKnockback;
        internal static ConfigEntry<float> DischargeMaxKnockback;
        internal static ConfigEntry<float> DischargeMinCooldown;
        internal static ConfigEntry<float> DischargeMaxCooldown;
        internal static ConfigEntry<float> HeatPerTap;
        internal static ConfigEntry<float> HeatPerFullCharge;
        internal static ConfigEntry<float> HeatDecay;
        internal static ConfigEntry<float> HeatDecayDelay;
        internal static ConfigEntry<float> OverchargeHeat;
        internal static ConfigEntry<float> OverchargeSeconds;
        internal static ConfigEntry<float> DivergentDelay;
        internal static ConfigEntry<float> DivergentFraction;
        internal static ConfigEntry<float> DivergentKnockback;
        internal static ConfigEntry<float> BlackFlashChance;
        internal static ConfigEntry<float> BlackFlashStep;
        internal static ConfigEntry<float> BlackFlashMaxChance;
        internal static ConfigEntry<float> BlackFlashBonus;
        internal static ConfigEntry<float> BlackFlashKnockback;
        internal static ConfigEntry<int> NailMax;
        internal static ConfigEntry<float> HairpinDamage;
        internal static ConfigEntry<float> HairpinKnockback;
        internal static ConfigEntry<float> ResonanceMultiplier;
        internal static ConfigEntry<float> DogSpeed;
        internal static ConfigEntry<float> DogDamage;
        internal static ConfigEntry<float> DogLifetime;
        internal static ConfigEntry<float> DogHop;
        internal static ConfigEntry<float> DogKnockback;
        internal static ConfigEntry<float> NueDamage;
        internal static ConfigEntry<float> NueLock;
        internal static ConfigEntry<float> NueSpeed;
        internal static ConfigEntry<float> InfinityRadius;
        internal static ConfigEntry<float> InfinitySlow;
        internal static ConfigEntry<float> BlueRadius;
        internal static ConfigEntry<float> BlueSpeed;
        internal static ConfigEntry<float> BlueRange;
        internal static ConfigEntry<float> BlueDuration;
        internal static ConfigEntry<float> BluePull;
        internal static ConfigEntry<float> BlueLingerPull;
        internal static ConfigEntry<float> RedRadius;
        internal static ConfigEntry<float> RedForce;
        internal static ConfigEntry<float> RedDamage;
        internal static ConfigEntry<float> RedSpeed;
        internal static ConfigEntry<float> RedRange;
        internal static ConfigEntry<float> RedAimAssist;
        internal static ConfigEntry<float> RedLaunchSpeed;
        internal static ConfigEntry<float> RedRocketJump;
        internal static ConfigEntry<bool> PurpleCarves;
        internal static ConfigEntry<float> PurpleCraterScale;
        internal static ConfigEntry<float> PurpleDamage;
        internal static ConfigEntry<float> PurpleSpeed;
        internal static ConfigEntry<float> PurpleRadius;
        internal static ConfigEntry<float> ProjectionDistance;
        internal static ConfigEntry<float> ProjectionFreeze;
        internal static ConfigEntry<float> Frames24Distance;
        internal static ConfigEntry<float> Frames24Freeze;
        internal static ConfigEntry<float> SpearReach;
        internal static ConfigEntry<float> SpearChainReach;
        internal static ConfigEntry<float> SpearDamage;
        internal static ConfigEntry<float> SpearNullify;
        internal static ConfigEntry<float> SpearRadius;
        internal static ConfigEntry<float> HRDashSpeed;
        internal static ConfigEntry<float> HRDashSeconds;
        internal static ConfigEntry<float> HRDashRecharge;
        internal static ConfigEntry<float> HRTechniqueResist;
        internal static ConfigEntry<float> HRKnockbackResist;
        internal static ConfigEntry<int> HRDashCharges;
        internal static ConfigEntry<int> MahoragaHitsPerTurn;
        internal static ConfigEntry<float> MahoragaStep;
        internal static ConfigEntry<float> MahoragaMax;
        internal static ConfigEntry<float> ToadRange;
        internal static ConfigEntry<float> ToadDamage;
        internal static ConfigEntry<float> ToadPullPerUnit;
        internal static ConfigEntry<float> ToadPullMax;
        internal static ConfigEntry<float> VolleyHold;
        internal static ConfigEntry<float> VolleyCooldown;
        internal static ConfigEntry<float> VolleySpread;
        internal static ConfigEntry<float> VolleySpeed;
        internal static ConfigEntry<float> VolleyRange;
        internal static ConfigEntry<float> VolleyDamage;
        internal static ConfigEntry<int> VolleyCount;
        internal static ConfigEntry<int> VolleyNailsPerHit;
        internal static ConfigEntry<float> CloudDamage;
        internal static ConfigEntry<float> CloudLaunch;
        internal static ConfigEntry<float> CloudReach;
        internal static ConfigEntry<int> SwordHitsPerTurn;
        internal static ConfigEntry<float> SwordDamagePerResist;
        internal static ConfigEntry<float> SwordHealPerTurn;
        internal static ConfigEntry<float> FugaHold;
        internal static ConfigEntry<float> FugaCooldown;
        internal static ConfigEntry<float> FugaSpeed;
        internal static ConfigEntry<float> FugaRange;
        internal static ConfigEntry<float> FugaRadius;
        internal static ConfigEntry<float> FugaDamage;
        internal static ConfigEntry<float> FugaSplash;
        internal static ConfigEntry<float> FugaLaunch;
        internal static ConfigEntry<float> FugaBurnSeconds;
        internal static ConfigEntry<float> FugaBurnDamage;
        internal static ConfigEntry<float> FugaBurnInterval;
        internal static ConfigEntry<float> CleavePercent;
        internal static ConfigEntry<float> CleaveMin;
        internal static ConfigEntry<float> CleaveInterval;
        internal static ConfigEntry<float> FingerSeconds;
        internal static ConfigEntry<float> FingerDamage;
        internal static ConfigEntry<float> FingerSpeed;
        internal static ConfigEntry<float> FingerLifesteal;
        internal static ConfigEntry<float> ShatterDamage;
        internal static ConfigEntry<float> ShatterLaunch;
        internal static ConfigEntry<float> HonoredThreshold;
        internal static ConfigEntry<float> HonoredHeal;
        internal static ConfigEntry<float> HonoredSeconds;
        internal static ConfigEntry<float> HonoredRadius;
        internal static ConfigEntry<float> HonoredDamage;
        internal static ConfigEntry<float> TypeRightChance;
        internal static ConfigEntry<float> TypeDaze;
        internal static ConfigEntry<float> TypeVuln;
        internal static ConfigEntry<float> TypeVulnSeconds;
        internal static ConfigEntry<float> TypeBrotherSeconds;
        internal static ConfigEntry<float> TypeBrotherDamage;
        internal static ConfigEntry<float> TypeBrotherSpeed;
        internal static ConfigEntry<float> OvertimeDelay;
        internal static ConfigEntry<float> OvertimeDamage;
        internal static ConfigEntry<float> OvertimeSpeed;
        internal static ConfigEntry<float> BrotherDaze;
        internal static ConfigEntry<float> BrotherSafe;
        internal static ConfigEntry<float> UnisonWindow;
        internal static ConfigEntry<float> UnisonBonus;
        internal static ConfigEntry<float> UnisonKnockback;
        internal static ConfigEntry<float> ElephantDoubleTap;
        internal static ConfigEntry<float> ElephantCooldown;
        internal static ConfigEntry<float> ElephantRange;
        internal static ConfigEntry<float> ElephantFall;
        internal static ConfigEntry<float> ElephantCrush;
        internal static ConfigEntry<float> ElephantSlam;
        internal static ConfigEntry<float> ElephantSplashRadius;
        internal static ConfigEntry<float> ElephantSplashDamage;
        internal static ConfigEntry<float> ElephantSplashLaunch;
        internal static ConfigEntry<float> BloodRecharge;
        internal static ConfigEntry<float> BloodDamage;
        internal static ConfigEntry<float> BloodWidth;
        internal static ConfigEntry<float> BloodRange;
        internal static ConfigEntry<float> BloodKnockback;
        internal static ConfigEntry<int> RatioEvery;
        internal static ConfigEntry<float> RatioWindow;
        internal static ConfigEntry<float> RatioBonus;
        internal static ConfigEntry<float> RatioKnockback;
        internal static ConfigEntry<float> KoshienChance;
        internal static ConfigEntry<float> KoshienCooldown;
        internal static ConfigEntry<float> KoshienDamage;
        internal static ConfigEntry<float> KoshienUp;
        internal static ConfigEntry<float> KoshienSide;
        internal static ConfigEntry<float> LoveNeeded;
        internal static ConfigEntry<float> LoveDamage;
        internal static ConfigEntry<float> LoveLaunch;
        internal static ConfigEntry<float> LoveRange;
        internal static ConfigEntry<int> StackCap;
        internal static ConfigEntry<float> DomainPointStart;
        internal static ConfigEntry<float> DomainPassive;
        internal static ConfigEntry<float> SwapRangePerCopy;
        internal static ConfigEntry<float> IQRangePerCopy;
        internal static ConfigEntry<float> IQDazePerCopy;
        internal static ConfigEntry<float> GazeFreezePerCopy;
        internal static ConfigEntry<float> GazeFreezeCap;
        internal static ConfigEntry<float> InfinityRadiusPerCopy;
        internal static ConfigEntry<float> InfinitySlowPerCopy;
        internal static ConfigEntry<float> BlueRangePerCopy;
        internal static ConfigEntry<float> BluePullPerCopy;
        internal static ConfigEntry<float> ProjectionDistancePerCopy;
        internal static ConfigEntry<float> ProjectionFreezePerCopy;
        internal static ConfigEntry<float> Frames24DistancePerCopy;
        internal static ConfigEntry<float> Frames24FreezePerCopy;
        internal static ConfigEntry<float> DivergentFractionPerCopy;
        internal static ConfigEntry<float> BlackFlashChancePerCopy;
        internal static ConfigEntry<float> BlackFlashMaxPerCopy;
        internal static ConfigEntry<float> HairpinDamagePerCopy;
        internal static ConfigEntry<float> ResonancePerCopy;
        internal static ConfigEntry<float> NueDamagePerCopy;
        internal static ConfigEntry<float> NueLockPerCopy;
        internal static ConfigEntry<float> ToadDamagePerCopy;
        internal static ConfigEntry<float> ToadRangePerCopy;
        internal static ConfigEntry<int> NailMaxPerCopy;
        internal static ConfigEntry<int> DogsPerCopy;
        internal static ConfigEntry<int> VolleyNailsPerCopy;
        internal static ConfigEntry<float> SwordHealPerCopy;
        internal static ConfigEntry<float> SwordDamagePerCopy;
        internal static ConfigEntry<float> FugaCooldownPerCopy;
        internal static ConfigEntry<float> FugaDamagePerCopy;
        internal static ConfigEntry<float> CleavePercentPerCopy;
        internal static ConfigEntry<float> FingerCooldown;
        internal static ConfigEntry<float> FingerDamagePerCopy;
        internal static ConfigEntry<float> FingerLifestealPerCopy;
        internal static ConfigEntry<float> ShatterDamagePerCopy;
        internal static ConfigEntry<float> BloodDamagePerCopy;
        internal static ConfigEntry<float> BloodRechargePerCopy;
        internal static ConfigEntry<float> RatioBonusPerCopy;
        internal static ConfigEntry<float> HonoredCooldown;
        internal static ConfigEntry<float> HonoredHealPerCopy;
        internal static ConfigEntry<float> TypeRightChancePerCopy;
        internal static ConfigEntry<float> OvertimeDamagePerCopy;
        internal static ConfigEntry<float> KoshienChancePerCopy;
        internal static ConfigEntry<float> KoshienDamagePerCopy;
        internal static ConfigEntry<float> LoveDamagePerCopy;
        internal static ConfigEntry<float> MahoragaStepPerCopy;
        internal static ConfigEntry<float> MahoragaMaxPerCopy;

        // Combos
        internal static ConfigEntry<float> TTRange;
        /// <summary>
        /// The Tongue and Thunder fields have their own combo section, so they are tuned apart from
        /// the base Toad and Nue entries. At the defaults TTRange reaches 17 while the plain Toad
        /// tongue reaches 14.
        /// </summary>
        internal static ConfigEntry<float> TTTongueDamage;
        internal static ConfigEntry<float> TTNueDamage;
        internal static ConfigEntry<float> TTLock;
        internal static ConfigEntry<float> TTYank;

        /// <summary>
        /// RFNails is an int whose description allows 0 to 6, a range the Bind does not enforce.
        /// RFChanceBonus is described as a flat addition to the Black Flash chance. Added to the
        /// 0.12 base start, it would make the first hit's chance 0.17.
        /// </summary>
        internal static ConfigEntry<int> RFNails;
        internal static ConfigEntry<float> RFMultiplier;
        internal static ConfigEntry<float> RFChanceBonus;

        /// <summary>
        /// TotalityBites is an int, described as 1 to 4. At the defaults one Totality can land 2 ×
        /// 35 = 70 bite damage, against 18 for a single Divine Dog bite.
        /// </summary>
        internal static ConfigEntry<float> TotalityDamage;
        internal static ConfigEntry<float> TotalitySpeed;
        internal static ConfigEntry<float> TotalityKnockback;
        internal static ConfigEntry<float> TotalityLife;
        internal static ConfigEntry<float> TotalityHop;
        internal static ConfigEntry<float> TotalityGardenInterval;
        internal static ConfigEntry<int> TotalityBites;
        /// <summary>
        /// PTRadiusMult scales DomainBaseRadius from BindDomainRules. At the defaults the flash
        /// reaches 1.1 × 20 = 22 units before any map scaling of the radius.
        /// </summary>
        internal static ConfigEntry<float> PTRadiusMult;
        internal static ConfigEntry<float> PTFreeze;
        internal static ConfigEntry<float> PTPerPath;
        internal static ConfigEntry<float> PTCost;
        internal static ConfigEntry<int> PTCasts;

        /// <summary>
        /// The fields from here down to the Domains group are bound in BindManga, the last Bind
        /// helper Awake calls. All their sections are CfgName.Clean labels such as "Sukuna -
        /// World-Cutting Slash".
        /// </summary>
        internal static ConfigEntry<float> WorldSlashRecharge;
        internal static ConfigEntry<float> WorldSlashDamage;
        internal static ConfigEntry<float> WorldSlashWidth;
        internal static ConfigEntry<float> WorldSlashRange;
        internal static ConfigEntry<float> WorldSlashKnockback;
        internal static ConfigEntry<float> KamutokeCooldown;
        internal static ConfigEntry<float> KamutokeDamage;
        internal static ConfigEntry<float> KamutokeDamagePerCopy;
        internal static ConfigEntry<float> KamutokeStun;
        internal static ConfigEntry<float> KamutokeDelay;
        internal static ConfigEntry<float> KamutokeRange;
        internal static ConfigEntry<float> Purple200Radius;
        internal static ConfigEntry<float> Purple200Damage;
        internal static ConfigEntry<float> Purple200Charge;
        internal static ConfigEntry<int> Purple200Casts;
        internal static ConfigEntry<float> SoulPerCrack;
        internal static ConfigEntry<float> SoulPerCrackPerCopy;
        internal static ConfigEntry<float> SoulWindow;
        internal static ConfigEntry<float> SoulSplitDamage;
        internal static ConfigEntry<float> SoulSplitDaze;
        internal static ConfigEntry<int> SoulMaxCracks;
        internal static ConfigEntry<float> AmberBulletSpeed;
        internal static ConfigEntry<float> AmberChargeSeconds;
        internal static ConfigEntry<float> AmberTurnRate;
        internal static ConfigEntry<float> AmberCone;
        internal static ConfigEntry<float> AmberHomingRange;
        internal static ConfigEntry<float> AmberHealthFraction;
        internal static ConfigEntry<float> AmberSeconds;
        internal static ConfigEntry<float> AmberBulletDamage;
        internal static ConfigEntry<float> AmberMoveSpeed;
        internal static ConfigEntry<float> AmberShock;
        internal static ConfigEntry<float> AmberShockCooldown;
        internal static ConfigEntry<float> AmberAuraRadius;
        internal static ConfigEntry<float> AmberAuraDamage;
        internal static ConfigEntry<float> AmberAuraInterval;
        internal static ConfigEntry<float> MakiBulletDamage;
        internal static ConfigEntry<float> MakiBulletSpeed;
        internal static ConfigEntry<float> MakiResistBonus;
        internal static ConfigEntry<float> MakiPostDashWindow;
        internal static ConfigEntry<float> MakiPostDashDamage;
        internal static ConfigEntry<int> MakiExtraDashes;
        internal static ConfigEntry<float> FrostChill;
        internal static ConfigEntry<float> FrostWindow;
        internal static ConfigEntry<float> FrostFreeze;
        internal static ConfigEntry<float> FrostFreezePerCopy;
        internal static ConfigEntry<float> FrostImmunity;
        internal static ConfigEntry<int> FrostHitsToFreeze;
        internal static ConfigEntry<float> IcefallDamage;
        internal static ConfigEntry<float> IcefallDamagePerCopy;
        internal static ConfigEntry<float> IcefallLaunch;
        internal static ConfigEntry<float> IcefallDelay;
        internal static ConfigEntry<int> SupernovaOrbs;
        internal static ConfigEntry<float> SupernovaDamage;
        internal static ConfigEntry<float> SupernovaDamagePerCopy;
        internal static ConfigEntry<float> SupernovaWidth;
        internal static ConfigEntry<float> SupernovaRange;
        internal static ConfigEntry<float> SupernovaSpread;
        internal static ConfigEntry<float> SupernovaOrbInterval;
        internal static ConfigEntry<float> LadderCooldown;
        internal static ConfigEntry<float> LadderRange;
        internal static ConfigEntry<float> LadderDelay;
        internal static ConfigEntry<float> LadderHalfWidth;
        internal static ConfigEntry<float> LadderDamage;
        internal static ConfigEntry<float> LadderNullify;

        // Domains
        internal static ConfigEntry<float> DomainMeter;
        /// <summary>
        /// BindDomainRules binds the domain-wide rules under the literal section "Domains".
        /// BindStackingAndCombos uses the same literal for DomainPointStart and DomainPassive, so
        /// all the domain-wide settings share one section of the file.
        /// </summary>
        internal static ConfigEntry<float> DomainStartEnergy;
        internal static ConfigEntry<float> DomainOverflow;
        internal static ConfigEntry<float> DomainBaseRadius;
        internal static ConfigEntry<float> DomainMaxMapScale;
        internal static ConfigEntry<float> DomainOpenSeconds;
        internal static ConfigEntry<float> DomainSureHitDelay;
        internal static ConfigEntry<float> DomainClashTie;
        internal static ConfigEntry<float> DomainClashWeaken;
        internal static ConfigEntry<float> DomainClashDuration;
        internal static ConfigEntry<float> DomainWorldOpacity;
        internal static ConfigEntry<bool> DomainTrap;
        internal static ConfigEntry<bool> DomainScaleWithMap;
        internal static ConfigEntry<bool> DomainShowNames;
        /// <summary>
        /// The per-domain groups that follow carry their domain as a prefix (Kiloton, Shrine, Void,
        /// Garden, Moon). BindReworkedDomains binds them under plain "Domain - ..." literals, not
        /// cleaned labels.
        /// </summary>
        internal static ConfigEntry<float> KilotonSeconds;
        internal static ConfigEntry<float> KilotonPulseDamage;
        internal static ConfigEntry<float> KilotonPulseInterval;
        internal static ConfigEntry<float> KilotonFinalDamage;
        internal static ConfigEntry<float> KilotonGraniteBonus;
        internal static ConfigEntry<float> KilotonKnockback;
        internal static ConfigEntry<float> ShrineSeconds;
        internal static ConfigEntry<float> ShrineRadiusMult;
        internal static ConfigEntry<float> ShrineInterval;
        internal static ConfigEntry<float> ShrineDamage;
        internal static ConfigEntry<float> ShrineFugaFinale;
        internal static ConfigEntry<float> ShrineDismantleBonus;
        internal static ConfigEntry<float> VoidFreeze;
        internal static ConfigEntry<float> VoidPerPath;
        internal static ConfigEntry<float> VoidMaxFreeze;
        internal static ConfigEntry<float> VoidDamageTaken;
        internal static ConfigEntry<float> GardenDuration;
        internal static ConfigEntry<float> GardenSlow;
        internal static ConfigEntry<float> GardenCasterSpeed;
        internal static ConfigEntry<float> GardenDogInterval;
        internal static ConfigEntry<float> GardenNueDogInterval;
        internal static ConfigEntry<float> GardenNueInterval;
        internal static ConfigEntry<float> GardenDogDamage;
        internal static ConfigEntry<float> GardenGrabInterval;
        internal static ConfigEntry<float> GardenGrabDamage;
        internal static ConfigEntry<float> GardenSink;
        internal static ConfigEntry<float> MoonSeconds;
        internal static ConfigEntry<float> MoonSecondsPerPath;
        internal static ConfigEntry<float> MoonSafeSpeed;
        internal static ConfigEntry<float> MoonTearDamage;
        internal static ConfigEntry<float> MoonTearPerPath;
        internal static ConfigEntry<float> MoonTearCap;
        internal static ConfigEntry<float> MoonCasterSpeed;
        internal static ConfigEntry<float> MoonFrames24Speed;
        internal static ConfigEntry<float> MoonShatterFrame;

        /// <summary>
        /// BindNewDomains binds these groups. LoveSeconds, the LoveStrike fields and
        /// LoveRikaInterval belong to the Mutual Love domain. LoveNeeded, LoveDamage, LoveLaunch
        /// and LoveRange belong to the Pure Love card. The shared prefix does not join them into
        /// one setting group.
        /// </summary>
        internal static ConfigEntry<float> SelfSeconds;
        internal static ConfigEntry<float> SelfTouchInterval;
        internal static ConfigEntry<float> SelfTouchDamage;
        internal static ConfigEntry<float> SelfBurstDamage;
        internal static ConfigEntry<float> SelfBurstLock;
        internal static ConfigEntry<int> SelfStacksToBurst;
        internal static ConfigEntry<float> CoffinSeconds;
        internal static ConfigEntry<float> CoffinHeatInterval;
        internal static ConfigEntry<float> CoffinHeatDamage;
        internal static ConfigEntry<float> CoffinGeyserInterval;
        internal static ConfigEntry<float> CoffinGeyserDamage;
        internal static ConfigEntry<float> CoffinGeyserLaunch;
        internal static ConfigEntry<float> CoffinMeteorFinale;
        internal static ConfigEntry<float> SkandhaSeconds;
        internal static ConfigEntry<float> SkandhaFishInterval;
        internal static ConfigEntry<float> SkandhaFishDamage;
        internal static ConfigEntry<float> SkandhaSwarmBonus;
        internal static ConfigEntry<float> SkandhaWaveDamage;
        internal static ConfigEntry<float> SkandhaWaveLaunch;
        internal static ConfigEntry<float> GambleSeconds;
        internal static ConfigEntry<float> GambleSpinSeconds;
        internal static ConfigEntry<float> GambleJackpotChance;
        internal static ConfigEntry<float> GambleJackpotSeconds;
        internal static ConfigEntry<float> GambleJackpotHeal;
        internal static ConfigEntry<float> GambleJackpotDamage;
        internal static ConfigEntry<float> GambleBallInterval;
        internal static ConfigEntry<float> GambleBallDamage;
        internal static ConfigEntry<float> GambleMissRefund;
        internal static ConfigEntry<float> TrialSeconds;
        internal static ConfigEntry<float> TrialLength;
        internal static ConfigEntry<float> TrialGuiltyBase;
        internal static ConfigEntry<float> TrialEvidence;
        internal static ConfigEntry<float> TrialConfiscate;
        internal static ConfigEntry<float> TrialSilence;
        internal static ConfigEntry<float> TrialDeathSeconds;
        internal static ConfigEntry<float> TrialDeathBonus;
        internal static ConfigEntry<float> TrialAcquitRefund;
        internal static ConfigEntry<float> LoveSeconds;
        internal static ConfigEntry<float> LoveStrikeInterval;
        internal static ConfigEntry<float> LoveStrikeDamage;
        internal static ConfigEntry<float> LoveRikaInterval;
        internal static ConfigEntry<float> WombSeconds;
        internal static ConfigEntry<float> WombGravity;
        internal static ConfigEntry<float> WombCrushInterval;
        internal static ConfigEntry<float> WombCrushDamage;
        internal static ConfigEntry<float> WombSlamDamage;

        // Counter domains
        internal static ConfigEntry<float> SimpleReduction;
        /// <summary>
        /// BindCounters binds the counter fields under cleaned "Counter - ..." labels. The Simple
        /// and Amp groups each have their own SureHitReduction key, one per section, so the two
        /// values are independent.
        /// </summary>
        internal static ConfigEntry<float> SimpleFreezeFactor;
        internal static ConfigEntry<float> SimpleBlockCooldown;
        internal static ConfigEntry<float> BasketSeconds;
        internal static ConfigEntry<float> BasketCooldown;
        internal static ConfigEntry<float> AmpReduction;
        internal static ConfigEntry<float> AmpNullify;
        internal static ConfigEntry<float> AmpNullifyCooldown;
        internal static ConfigEntry<float> AmpClashPower;
        internal static ConfigEntry<float> BlossomInterval;
        internal static ConfigEntry<float> BlossomDamage;
        internal static ConfigEntry<float> BlossomTechniqueReduction;

        // More characters
        internal static ConfigEntry<int> TransfigureStacks;
        /// <summary>
        /// BindNewCharacters binds these. SwordRecharge and SwordDamage belong to Executioner's
        /// Sword. The Extermination Sword fields, SwordHitsPerTurn, SwordDamagePerResist and
        /// SwordHealPerTurn, sit in a Mahoraga section instead.
        /// </summary>
        internal static ConfigEntry<float> TransfigureWindow;
        internal static ConfigEntry<float> TransfigureDamage;
        internal static ConfigEntry<float> TransfigureDaze;
        internal static ConfigEntry<float> TransfigureDamagePerCopy;
        internal static ConfigEntry<float> FlamesTick;
        internal static ConfigEntry<float> FlamesInterval;
        internal static ConfigEntry<float> FlamesSeconds;
        internal static ConfigEntry<float> FlamesTickPerCopy;
        internal static ConfigEntry<float> MeteorRecharge;
        internal static ConfigEntry<float> MeteorDamage;
        internal static ConfigEntry<float> MeteorRadius;
        internal static ConfigEntry<float> MeteorLaunch;
        internal static ConfigEntry<float> TidesKnockback;
        internal static ConfigEntry<float> TidesSlow;
        internal static ConfigEntry<float> TidesSoakSeconds;
        internal static ConfigEntry<int> SwarmBullets;
        internal static ConfigEntry<float> SwarmDamage;
        internal static ConfigEntry<float> SwarmTurnRate;
        internal static ConfigEntry<float> SwarmCone;
        internal static ConfigEntry<float> SwarmRange;
        internal static ConfigEntry<float> SwordRecharge;
        internal static ConfigEntry<float> SwordDamage;
        internal static ConfigEntry<int> CopyEvery;
        internal static ConfigEntry<float> CopyLock;
        internal static ConfigEntry<float> CopyBlastSpeed;
        internal static ConfigEntry<float> CopyBlastDamage;
        internal static ConfigEntry<float> RikaInterval;
        internal static ConfigEntry<float> RikaDamage;
        internal static ConfigEntry<float> RikaRange;
        internal static ConfigEntry<float> RikaLaunch;
        internal static ConfigEntry<float> RikaDamagePerCopy;
        internal static ConfigEntry<int> SpiritMax;
        internal static ConfigEntry<float> SpiritRelease;
        internal static ConfigEntry<float> SpiritDamage;
        internal static ConfigEntry<float> SpiritRange;
        internal static ConfigEntry<float> UzumakiRecharge;
        internal static ConfigEntry<float> UzumakiBase;
        internal static ConfigEntry<float> UzumakiPerSpirit;
        internal static ConfigEntry<float> UzumakiWidth;
        internal static ConfigEntry<float> UzumakiRange;
        internal static ConfigEntry<float> DismantleDamage;
        internal static ConfigEntry<float> DismantleSpeed;
        /// <summary>
        /// BindGunPasses binds these into sections that already exist. It writes the same raw
        /// literals again ("Gojo - Limitless", "Megumi - Ten Shadows", "Toji Weapons", "Naobito -
        /// Projection", "Haruta - Miracle"), so the entries join those groups in the file.
        /// </summary>
        internal static ConfigEntry<float> BlueCurveTurn;
        internal static ConfigEntry<float> BlueCurveCone;
        internal static ConfigEntry<float> BlueCurveRange;
        internal static ConfigEntry<float> RedBulletKnockback;
        internal static ConfigEntry<float> NueShockChance;
        internal static ConfigEntry<float> NueShockDamage;
        internal static ConfigEntry<float> NueShockLock;
        internal static ConfigEntry<float> SpearBulletNullify;
        internal static ConfigEntry<float> SpearBulletCooldown;
        internal static ConfigEntry<float> Frames24BulletSpeed;
        internal static ConfigEntry<float> LuckyHitChance;
        internal static ConfigEntry<float> LuckyHitBonus;

        /// <summary>
        /// While AllCommon is true this returns Common for any argument, so
        /// Rarity(CardInfo.Rarity.Rare) gives Common. With AllCommon false it returns its argument
        /// unchanged.
        /// </summary>
        internal static CardInfo.Rarity Rarity(CardInfo.Rarity normal)
            => AllCommon ? CardInfo.Rarity.Common : normal;

        /// <summary>
        /// Awake runs once, when BepInEx creates the plugin. The order is: set the statics, bind
        /// every entry, migrate the settings file, initialise MapKit, patch, then optionally write
        /// the map. Binding comes before migration because the migration walks only entries already
        /// bound. It also comes before patching, so patched code that reads these statics finds
        /// them assigned.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            // A saved value is found by its section and key together. Renaming either one leaves
            // the user's old value unread, and the default 1 applies again.
            SoundVolume = Config.Bind("Sound", "Volume", 1f,
                "Volume of this mod's sounds, on top of the game's SFX slider.");
            // A bool entry, so the file holds true or false. Awake reads it once, after binding
            // and migration, as the first of three conditions for writing the map.
            GenerateMap = Config.Bind("Map", "GenerateScrambleCrossing", true,
                "Write the 'Scramble Crossing' map for MapsExtended at startup (needs MapsExtended).");

            // This label is shared by the Boogie Woogie, 530,000 IQ and Midair Clap entries below.
            // BindStackingAndCombos repeats the same literal for the per-copy Boogie Woogie
            // entries, so both groups land in one section. Unlike most later sections, this label
            // is used as written and not passed through CfgName.Clean.
            var todo = "Todo - Boogie Woogie";
            // SwapRange is in world units. The description puts a player at about 1.3 wide, so the
            // default 18 spans about 18 / 1.3 ≈ 14 player widths. SwapRangePerCopy is described as
            // +25% per extra copy, so two copies would give 18 × 1.25 = 22.5.
            SwapRange = Config.Bind(todo, "SwapRange", 18f,
                "How far away a player can be to swap with (player is ~1.3 wide). 0.2: 15.");
            // Block cooldown multipliers below 1 shorten the cooldown, and their descriptions mark
            // them as read when the game starts. IQBlockCooldown's description says copies
            // multiply, so two copies give 0.7 × 0.7 = 0.49 of the cooldown.
            BoogieBlockCooldown = Config.Bind(todo, "BoogieWoogieBlockCooldownMultiplier", 0.85f,
                "Boogie Woogie: block cooldown multiplier built into the card (read when the game starts).");
            IQRangeMultiplier = Config.Bind(todo, "IQRangeMultiplier", 1.6f,
                "530,000 IQ: swap range multiplier. 0.2: 1.5.");
            IQBlockCooldown = Config.Bind(todo, "IQBlockCooldownMultiplier", 0.7f,
                "530,000 IQ: block cooldown multiplier per copy (read when the game starts; copies multiply). 0.5: 0.6.");
            // IQDisorient is in seconds. IQDazePerCopy adds 0.15 per extra copy, so two copies of
            // 530,000 IQ would disorient for 0.45 + 0.15 = 0.6 s.
            IQDisorient = Config.Bind(todo, "IQDisorientSeconds", 0.45f,
                "530,000 IQ: seconds a swapped enemy can't act. 0.2: 0.35.");
            ClapCooldown = Config.Bind(todo, "MidairClapCooldown", 2f,
                "Midair Clap: seconds between air-jump swaps. 0.2: 3.");

            // Black Bird and Bird Strike share this section. The Bird Strike fields are named
            // VowDamage and VowFireRate although their keys begin with BirdStrike, so match code
            // to file by key, not by field name.
            var bird = "Mei Mei - Black Bird";
            BirdSpeed = Config.Bind(bird, "BirdSpeedMultiplier", 0.45f,
                "Bird speed compared with a normal bullet (0.2.2: 0.65).");
            // Homing is tuned by BirdTurnRate, BirdCone and BirdRange together. At 155 degrees per
            // second a bird needs 90 / 155 ≈ 0.58 s to turn through a right angle. Per the
            // descriptions, it only chases enemies inside both the cone and the range.
            BirdTurnRate = Config.Bind(bird, "BirdTurnRate", 155f,
                "Degrees per second a bird turns toward its prey (0.2.2: 220).");
            BirdCone = Config.Bind(bird, "BirdCone", 42f,
                "Birds only chase enemies within this many degrees of their flight (0.2.2: 70).");
            BirdRange = Config.Bind(bird, "BirdRange", 17.5f,
                "Birds only chase enemies this close (0.2.2: 25).");
            // BirdDamage is described as applying to every crow, and VowDamage is the Bird Strike
            // multiplier. If both apply to one bullet, the defaults give 0.8 × 1.6 = 1.28 of
            // normal damage.
            BirdDamage = Config.Bind(bird, "BirdDamageMultiplier", 0.8f,
                "Damage multiplier on every crow (applied as the bullet is set up, on every client).");
            VowDamage = Config.Bind(bird, "BirdStrikeDamageMultiplier", 1.6f,
                "Bird Strike: damage multiplier (0.2.2: 2).");
            // VowFireRate multiplies the time between shots, so values above 1 fire slower. At
            // 1.5, a 0.3 s gap becomes 0.45 s.
            VowFireRate = Config.Bind(bird, "BirdStrikeAttackCooldownMultiplier", 1.5f,
                "Bird Strike: time between shots multiplier (the vow's price).");

            var miracle = "Haruta - Miracle";
            // MiracleStart, MiracleMax and NearMissesPerCharge are int entries, so the file must
            // hold whole numbers. No check is attached between start and max. At the defaults a
            // player starts with 3 of at most 4 miracles.
            MiracleStart = Config.Bind(miracle, "StartingMiracles", 3,
                "Miracles you have when you take the card. 0.2: 2.");
            MiracleMax = Config.Bind(miracle, "MaxMiracles", 4,
                "Most miracles you can hold (Lucky Streak adds one). 0.2: 3.");
            MiracleInvulnerable = Config.Bind(miracle, "InvulnerableSeconds", 0.2f,
                "Invulnerability after a miracle saves you.");
            // At the defaults, five enemy bullets that pass within 2 units without hitting earn
            // back one miracle.
            NearMissRadius = Config.Bind(miracle, "NearMissRadius", 2f,
                "Enemy bullets passing this close without hitting count as near misses.");
            NearMissesPerCharge = Config.Bind(miracle, "NearMissesPerMiracle", 5,
                "Near misses needed to earn a miracle back.");

            var gaze = "Ranta - Gaze";
            // GazeMaxFreeze is the base hold in seconds. GazeFreezePerCopy adds 0.5 per extra copy
            // up to GazeFreezeCap 4, so three copies reach 3 + 2 × 0.5 = 4, and more copies add
            // nothing.
            GazeMaxFreeze = Config.Bind(gaze, "MaxFreezeSeconds", 3f,
                "Longest a gaze can hold someone. 0.5: 3.5.");
            // UnblinkingBonus is a fraction of the hit. At the default 1, a 55-damage breaking
            // shot deals 55 extra, 110 in all, if it lands within UnblinkingWindow seconds.
            UnblinkingBonus = Config.Bind(gaze, "UnblinkingBreakingShotBonus", 1f,
                "Unblinking: extra damage when the shot that breaks your gaze hits that enemy (1 = +100% of the hit).");
            UnblinkingWindow = Config.Bind(gaze, "UnblinkingBreakingShotWindow", 1f,
                "Unblinking: seconds after a shot breaks your gaze in which your next hit on that enemy counts as the breaking shot.");
            GazeImmunity = Config.Bind(gaze, "ImmunitySeconds", 1f,
                "After breaking free, how long before someone can be frozen again.");

            var ryu = "Ryu - Discharge";
            // Every Discharge Min field is saved under a Tap key, and every Max field under a
            // FullCharge key. DischargeFullCharge is the hold time that reaches the FullCharge
            // values.
            DischargeFullCharge = Config.Bind(ryu, "FullChargeSeconds", 0.9f,
                "Hold time for a full-power discharge.");
            // Both damages are multiples of gun damage, described against a vanilla bullet of 55.
            // At the defaults a full charge deals 48 / 12 = 4 times a tap.
            DischargeMinDamage = Config.Bind(ryu, "TapDamage", 12f,
                "Damage of a tapped discharge, times your gun damage (vanilla bullet = 55).");
            DischargeMaxDamage = Config.Bind(ryu, "FullChargeDamage", 48f,
                "Damage of a fully charged discharge, times your gun damage.");
            DischargeMinWidth = Config.Bind(ryu, "TapWidth", 0.16f,
                "Beam width of a tapped discharge (the drawn core is exactly this wide).");
            DischargeMaxWidth = Config.Bind(ryu, "FullChargeWidth", 0.42f,
                "Beam width of a fully charged discharge.");
            // Knockback grows from 500 for a tap to 2000 for a full charge. Cooldown grows from
            // 0.5 s to 1.1 s, and the descriptions say both cooldowns scale with attack speed.
            DischargeMinKnockback = Config.Bind(ryu, "TapKnockback", 500f,
                "Knockback of a tapped discharge.");
            DischargeMaxKnockback = Config.Bind(ryu, "FullChargeKnockback", 2000f,
                "Knockback of a fully charged discharge.");
            DischargeMinCooldown = Config.Bind(ryu, "TapCooldown", 0.5f,
                "Seconds before firing again after a tap (scaled by your attack speed). Charge only builds once this is over.");
            DischargeMaxCooldown = Config.Bind(ryu, "FullChargeCooldown", 1.1f,
                "Seconds before firing again after a full charge (scaled by your attack speed).");
            // With the defaults and no decay between shots, four taps add 4 × 22 = 88 heat, short
            // of OverchargeHeat 100, while two full charges add 110 and overcharge. Once decay
            // starts, 0.4 s after a shot, 100 heat drains at 35 per second in about 2.9 s.
            HeatPerTap = Config.Bind(ryu, "HeatPerTap", 22f, "Heat a tapped discharge adds.");
            HeatPerFullCharge = Config.Bind(ryu, "HeatPerFullCharge", 55f,
                "Heat a fully charged discharge adds.");
            HeatDecay = Config.Bind(ryu, "HeatDecayPerSecond", 35f,
                "Heat lost per second once you stop firing.");
            HeatDecayDelay = Config.Bind(ryu, "HeatDecayDelay", 0.4f,
                "Seconds after a shot before heat starts to drop.");
            OverchargeHeat = Config.Bind(ryu, "OverchargeHeat", 100f,
                "Reaching this much heat overcharges you.");
            OverchargeSeconds = Config.Bind(ryu, "OverchargeSeconds", 2f,
                "Seconds you can't fire after overcharging.");
            // The Granite Blast entries are multipliers on the discharge values. A full charge
            // becomes 48 × 1.3 = 62.4 times gun damage, with width 0.42 × 1.35 ≈ 0.57 and
            // knockback 2000 × 1.5 = 3000.
            GraniteDamage = Config.Bind(ryu, "GraniteBlastDamageMultiplier", 1.3f,
                "Granite Blast: discharge damage multiplier.");
            GraniteWidth = Config.Bind(ryu, "GraniteBlastWidthMultiplier", 1.35f,
                "Granite Blast: beam width multiplier.");
            GraniteKnockback = Config.Bind(ryu, "GraniteBlastKnockbackMultiplier", 1.5f,
                "Granite Blast: knockback multiplier.");

            // The Gojo section is a raw literal here. BindStackingAndCombos and BindGunPasses
            // repeat "Gojo - Limitless" exactly, so the Infinity, Blue, Red, Hollow Purple,
            // per-copy and bullet-curve entries all share one section.
            var gojo = "Gojo - Limitless";
            InfinityRadius = Config.Bind(gojo, "InfinityRadius", 3.2f,
                "Enemy bullets this close are slowed by Infinity. 0.2: 2.6.");
            // InfinitySlow is the fraction of speed a bullet keeps, so at 0.2 a bullet flying 50
            // units per second drops to 10.
            InfinitySlow = Config.Bind(gojo, "InfinitySpeedMultiplier", 0.2f,
                "Speed a bullet keeps after touching Infinity (0.2 = 80% slower).");
            BlueRadius = Config.Bind(gojo, "BlueRadius", 7f,
                "Blue pulls things within this range of the orb.");
            // At the defaults Blue flies 9 / 16 ≈ 0.56 s before it stops, unless a wall stops it
            // sooner. It then lingers 0.8 s before imploding.
            BlueSpeed = Config.Bind(gojo, "BlueSpeed", 16f, "Blue orb flight speed.");
            BlueRange = Config.Bind(gojo, "BlueRange", 9f,
                "How far the Blue orb flies before it stops (walls stop it sooner).");
            BlueDuration = Config.Bind(gojo, "BlueLingerSeconds", 0.8f,
                "How long Blue lingers where it stops before imploding.");
            // BlueLingerPull multiplies BluePull, so a lingering orb pulls with 90 × 2.16 = 194.4
            // at the defaults. BluePullPerCopy adds 20% per extra copy.
            BluePull = Config.Bind(gojo, "BluePull", 90f,
                "Blue pull strength on players while it flies. 0.2: 70.");
            BlueLingerPull = Config.Bind(gojo, "BlueLingerPullMultiplier", 2.16f,
                "Pull strength multiplier while Blue lingers. 0.2: 1.8.");
            // The descriptions give a direct hit ×1.2 damage and ×1.25 launch. At the defaults
            // that is 25 → 30 damage and 42 → 52.5 launch speed, with less launch at the blast
            // edge.
            RedRadius = Config.Bind(gojo, "RedRadius", 4.5f, "Red repulsion radius.");
            RedForce = Config.Bind(gojo, "RedForce", 3000f, "Red repulsion impulse on enemies.");
            RedDamage = Config.Bind(gojo, "RedDamage", 25f,
                "Red damage to enemies in the blast (x1.2 on a direct hit).");
            // At speed 30 and range 18, Red bursts on its own after 18 / 30 = 0.6 s of flight if
            // nothing stops it first.
            RedSpeed = Config.Bind(gojo, "RedSpeed", 30f, "Red orb flight speed.");
            RedLaunchSpeed = Config.Bind(gojo, "RedLaunchSpeed", 42f,
                "Speed Red throws enemies at (x1.25 on a direct hit, less at the blast edge).");
            RedRocketJump = Config.Bind(gojo, "RedRocketJumpSpeed", 30f,
                "Speed you're thrown when Red bursts on a wall right next to you.");
            RedRange = Config.Bind(gojo, "RedRange", 18f,
                "How far Red flies before bursting on its own.");
            // RedAimAssist is in degrees, and 0 turns the aim assist off, as the description
            // states.
            RedAimAssist = Config.Bind(gojo, "RedAimAssistDegrees", 14f,
                "Red bends onto a visible enemy within this many degrees of your aim (0 = off).");
            // Hollow Purple damage, speed and radius are flat values. With 200% Hollow Purple the
            // multipliers bound in BindManga give 150 × 1.5 = 225 damage and a radius of 2.6 ×
            // 1.75 = 4.55.
            PurpleDamage = Config.Bind(gojo, "HollowPurpleDamage", 150f, "Hollow Purple damage.");
            PurpleSpeed = Config.Bind(gojo, "HollowPurpleSpeed", 30f, "Hollow Purple travel speed.");
            PurpleRadius = Config.Bind(gojo, "HollowPurpleRadius", 2.6f,
                "Hollow Purple radius (the tunnel it carves through the map).");
            // PurpleCarves is a bool. PurpleCraterScale multiplies PurpleRadius, so the first
            // crater is 2.6 × 1.8 = 4.68 across its radius at the defaults.
            PurpleCarves = Config.Bind(gojo, "HollowPurpleCarves", true,
                "Hollow Purple eats a crater where it hits and carves a tunnel through the map instead of deleting whole pieces.");
            PurpleCraterScale = Config.Bind(gojo, "HollowPurpleCraterScale", 1.8f,
                "Crater size where Hollow Purple first touches a piece, as a multiple of its radius.");

            // 24 Frames multiplies the dash length. The default dash of 9 becomes 9 × 1.6 = 14.4,
            // and the framed time rises from 1.3 s to 1.9 s.
            var proj = "Naobito - Projection";
            ProjectionDistance = Config.Bind(proj, "DashDistance", 9f,
                "Projection dash length (stops before walls).");
            ProjectionFreeze = Config.Bind(proj, "FramedSeconds", 1.3f,
                "How long an enemy touched by the dash stays frozen in a frame. 0.2: 1.");
            Frames24Distance = Config.Bind(proj, "Frames24DistanceMultiplier", 1.6f,
                "24 Frames: dash length multiplier. 0.2: 1.5.");
            Frames24Freeze = Config.Bind(proj, "Frames24FramedSeconds", 1.9f,
                "24 Frames: framed seconds. 0.2: 1.5.");

            // "Toji Weapons" is a raw literal. BindGunPasses repeats it for the spear's
            // bullet-nullify entries, so they share this section.
            var spear = "Toji Weapons";
            SpearReach = Config.Bind(spear, "SpearReach", 5f, "Inverted Spear thrust reach.");
            SpearChainReach = Config.Bind(spear, "SpearChainReach", 13f,
                "Inverted Spear reach when thrown on the chain. 0.2: 11.");
            // SpearReach and SpearChainReach are separate lengths, 5 and 13. SpearRadius is half
            // the capsule's thickness, so the default hit band is 1.1 units wide.
            SpearDamage = Config.Bind(spear, "SpearDamage", 50f,
                "Inverted Spear damage (unblockable, scales with your damage cards). 0.2: 40.");
            SpearNullify = Config.Bind(spear, "NullifySeconds", 4f,
                "How long the spear shuts off a target's techniques.");
            SpearRadius = Config.Bind(spear, "SpearRadius", 0.55f,
                "Half-thickness of the spear's hit capsule.");

            // At the defaults one dash covers about 32 × 0.14 = 4.48 units.
            var hr = "Toji - Heavenly Restriction";
            HRDashSpeed = Config.Bind(hr, "DashSpeed", 32f, "Dash speed.");
            HRDashSeconds = Config.Bind(hr, "DashSeconds", 0.14f, "Dash duration.");
            // HRDashCharges is an int, and the 1 to 4 in its description is not enforced by the
            // Bind. MakiExtraDashes describes itself as adding to this count, with 5 at most in
            // all.
            HRDashCharges = Config.Bind(hr, "DashCharges", 2, "Dash charges (1 to 4).");
            HRDashRecharge = Config.Bind(hr, "DashRechargeSeconds", 2.5f,
                "Seconds for a used dash charge to come back.");
            // HRTechniqueResist is a reduction fraction, so 0.4 turns a 100-damage technique hit
            // into 60. With MakiResistBonus added it is 0.65, and the same hit deals 35.
            HRTechniqueResist = Config.Bind(hr, "TechniqueDamageResistance", 0.4f,
                "Damage reduction against JJK techniques (0.4 = 40% less).");
            HRKnockbackResist = Config.Bind(hr, "TechniqueKnockbackResistance", 0.3f,
                "Knockback reduction against JJK techniques.");

            // The Mahoraga section is the literal "Mahoraga", written inline with no local.
            // BindStackingAndCombos uses the same literal for the per-copy entries.
            MahoragaHitsPerTurn = Config.Bind("Mahoraga", "HitsPerTurn", 1,
                "Hits from the same enemy before the wheel turns. 0.5: 3.");
            // At the defaults, resistance against one enemy grows by 0.12 per turn and hits the
            // 0.6 ceiling after 5 turns. With HitsPerTurn 1, each hit from that enemy is a turn.
            MahoragaStep = Config.Bind("Mahoraga", "ResistancePerTurn", 0.12f,
                "Damage resistance against that enemy per turn of the wheel. 0.5: 0.15.");
            MahoragaMax = Config.Bind("Mahoraga", "MaxResistance", 0.6f,
                "Most resistance against one enemy. 0.2: 0.48.");

            // The delayed impact is a fraction of the original hit. A 55-damage hit is followed
            // 0.25 s later by 0.4 × 55 = 22 more, with 1100 knockback.
            var fist = "Yuji - Divergent Fist";
            DivergentDelay = Config.Bind(fist, "DelaySeconds", 0.25f,
                "Seconds between a bullet hit and its delayed cursed-energy impact.");
            DivergentFraction = Config.Bind(fist, "ImpactDamageFraction", 0.4f,
                "The delayed impact deals this much of the hit's damage again.");
            DivergentKnockback = Config.Bind(fist, "ImpactKnockback", 1100f,
                "Knockback of the delayed impact.");
            // Black Flash starts each round at 0.12 and gains 0.03 per flash. After four flashes
            // it is 0.24, and after six it reaches the 0.3 ceiling.
            BlackFlashChance = Config.Bind(fist, "BlackFlashChance", 0.12f,
                "Black Flash: chance per bullet hit at the start of a round.");
            BlackFlashStep = Config.Bind(fist, "BlackFlashChancePerFlash", 0.03f,
                "Black Flash: chance added by each Black Flash for the rest of the round.");
            BlackFlashMaxChance = Config.Bind(fist, "BlackFlashMaxChance", 0.3f,
                "Black Flash: highest chance per hit.");
            // BlackFlashBonus is extra damage as a fraction of the hit. At 1.5, a 55-damage hit
            // deals 82.5 extra.
            BlackFlashBonus = Config.Bind(fist, "BlackFlashBonusDamage", 1.5f,
                "Black Flash: extra damage on that hit (1.5 = +150%).");
            BlackFlashKnockback = Config.Bind(fist, "BlackFlashKnockback", 800f,
                "Black Flash: knockback of the flash.");

            // NailMax is an int count per enemy. NailMaxPerCopy adds 2 per extra copy, and its
            // description caps the total at 12: 6, then 8, then 10.
            var doll = "Nobara - Straw Doll";
            NailMax = Config.Bind(doll, "MaxNailsPerEnemy", 6,
                "Most nails you can have in one enemy.");
            // With a full set of 6 nails at the defaults, a Hairpin detonation deals 6 × 14 = 84.
            // A Resonance detonation multiplies that by 1.6, giving 134.4.
            HairpinDamage = Config.Bind(doll, "HairpinDamagePerNail", 14f,
                "Block (Hairpin): damage each planted nail deals when it detonates.");
            HairpinKnockback = Config.Bind(doll, "HairpinKnockbackPerNail", 250f,
                "Block (Hairpin): knockback per nail.");
            ResonanceMultiplier = Config.Bind(doll, "ResonanceDamageMultiplier", 1.6f,
                "Resonance: detonation damage multiplier (and detonations ignore block).");

            var shadows = "Megumi - Ten Shadows";
            // A dog running at 15 for its 4-second life covers at most 60 units. DogHop limits
            // ledges to 2 units tall.
            DogSpeed = Config.Bind(shadows, "DogSpeed", 15f, "Divine Dogs run this fast.");
            DogDamage = Config.Bind(shadows, "DogBiteDamage", 18f,
                "Damage of each Divine Dog bite (each dog bites once).");
            DogLifetime = Config.Bind(shadows, "DogSeconds", 4f, "How long a Divine Dog lasts.");
            DogHop = Config.Bind(shadows, "DogHopHeight", 2f,
                "Highest ledge a Divine Dog can hop up.");
            DogKnockback = Config.Bind(shadows, "DogBiteKnockback", 500f, "Knockback of a bite.");
            // Nue's dive is described as 1.5 times NueSpeed, so 33 at the default 22.
            NueDamage = Config.Bind(shadows, "NueDamage", 22f, "Nue: damage of the electric dive.");
            NueLock = Config.Bind(shadows, "NueShockSeconds", 0.5f,
                "Nue: seconds the shocked enemy can't act.");
            NueSpeed = Config.Bind(shadows, "NueSpeed", 22f,
                "Nue: flight speed (the dive is 1.5x faster).");

            // The Bind helpers each write only into Config, and their order sets only the order
            // entries appear. All of them must run before ResetConfigIfOutdated, which sees just
            // the entries already bound. It also calls MoveDefault on RatioBonus
            // (BindMoreUnlocks), LuckyHitChance (BindGunPasses, through BindCountersAndCharacters)
            // and SwordDamagePerResist (BindUnlocks).
            BindUnlocks();
            BindMemes();
            BindMoreUnlocks();
            BindStackingAndCombos();
            BindCountersAndCharacters();
            BindManga();
            // This must stay after the last Bind. Any entry bound on Config after this call, by
            // this class or by code it calls, is outside the reset and the moved defaults.
            ResetConfigIfOutdated();

            Logger.LogWarning("TEST BUILD: every JJK card is Common.");

            // MapKit.Init receives this plugin, its config file, its logger and a name string. The
            // WriteMap condition below reads MapKit.MapsEnabled, so this call comes first.
            MapKit.Init(this, Config, Logger, "JJKCards");
            // PatchAll applies the Harmony patch classes in this assembly under the ModId id. It
            // runs after binding, so every static entry is already assigned when a patched method
            // first runs.
            new Harmony(ModId).PatchAll();

            // Three conditions gate the map: the user's GenerateMap switch, MapKit's MapsEnabled
            // switch, and MapsExtended being loaded. The last is a lookup by id in
            // Chainloader.PluginInfos, so Awake touches no MapsExtended type when that plugin is
            // absent.
            if (GenerateMap.Value && MapKit.MapsEnabled.Value
                && Chainloader.PluginInfos.ContainsKey(MapsExtendedId))
            {
                WriteMap();
            }
        }

        // Toad, Nail Volley, Playful Cloud, Extermination Sword, Fuga, Cleave, Sukuna's Finger, Frame Shatter.
        void BindUnlocks()
        {
            // From here on, section names pass through CfgName.Clean. A later Bind that must land
            // in the same section passes the same label through the same call, as
            // BindStackingAndCombos does for Toad with toadC.
            var meg = CfgName.Clean("Megumi - Toad");
            ToadRange = Config.Bind(meg, "TongueReach", 14f,
                "Toad: how far the tongue reaches (needs line of sight).");
            ToadDamage = Config.Bind(meg, "TongueDamage", 12f,
                "Toad: damage of the tongue lash.");
            ToadPullPerUnit = Config.Bind(meg, "PullSpeedPerUnit", 2.4f,
                "Toad: yank speed per unit of distance to the enemy.");
            // The pull speed grows with distance and is capped. At the defaults, an enemy 10 units
            // away is yanked at 2.4 × 10 = 24, while one at the full 14-unit reach would get 33.6,
            // cut to 30.
            ToadPullMax = Config.Bind(meg, "PullSpeedMax", 30f, "Toad: fastest yank.");
            var nob = CfgName.Clean("Nobara - Nail Volley");
            // Per the descriptions, fire is held 0.4 s before release, and volleys are 2.2 s
            // apart, scaled by attack speed.
            VolleyHold = Config.Bind(nob, "HoldSeconds", 0.4f,
                "Nail Volley: hold fire this long, then release.");
            VolleyCooldown = Config.Bind(nob, "CooldownSeconds", 2.2f,
                "Nail Volley: seconds between volleys (scaled by attack speed).");
            // VolleyCount is an int, described as 1 to 7. With 14 degrees between neighbours,
            // three nails fly at −14, 0 and +14 degrees, a 28-degree fan. VolleyNailsPerCopy adds
            // 2 per extra copy: 3, then 5, then 7.
            VolleyCount = Config.Bind(nob, "Nails", 3, "Nail Volley: nails per volley (1 to 7).");
            VolleySpread = Config.Bind(nob, "SpreadDegrees", 14f,
                "Nail Volley: degrees between neighbouring nails.");
            VolleySpeed = Config.Bind(nob, "NailSpeed", 38f, "Nail Volley: nail flight speed.");
            VolleyRange = Config.Bind(nob, "NailRange", 20f, "Nail Volley: how far a nail flies.");
            // Each nail deals 10 times gun damage. A volley whose three nails all hit one enemy
            // deals 30 times gun damage at the defaults.
            VolleyDamage = Config.Bind(nob, "NailDamage", 10f,
                "Nail Volley: damage per nail hit (times your gun damage).");
            // An int, described as 0 to 4. With the defaults, three hitting nails plant three
            // Straw Doll nails, subject to MaxNailsPerEnemy.
            VolleyNailsPerHit = Config.Bind(nob, "NailsPlantedPerHit", 1,
                "Nail Volley: Straw Doll nails planted per hit (0 to 4; Max nails per enemy still applies).");
            var toj = CfgName.Clean("Toji - Playful Cloud");
            // Damage is a multiple of gun damage, per its description. CloudReach is the distance
            // from the dash path that still counts as a hit.
            CloudDamage = Config.Bind(toj, "Damage", 30f,
                "Playful Cloud: damage to each enemy you dash through (times your gun damage).");
            CloudLaunch = Config.Bind(toj, "LaunchSpeed", 30f,
                "Playful Cloud: speed the struck enemy is thrown at.");
            CloudReach = Config.Bind(toj, "Reach", 0.9f,
                "Playful Cloud: how far from your dash path the staff reaches.");
            // This section also has a "HitsPerTurn" key, but it is separate from the Mahoraga
            // section's, so the two are independent values in the file.
            var mah = CfgName.Clean("Mahoraga - Extermination Sword");
            SwordHitsPerTurn = Config.Bind(mah, "HitsPerTurn", 1,
                "Extermination Sword: hits from the same enemy before the wheel turns (never more than Mahoraga's own). 0.5: 2.");
            // The bonus is resistance times this factor. With 0.6 resistance against an enemy, the
            // factor 1 adds 60%. SwordDamagePerCopy raises the factor by 0.3 per extra copy, so
            // two copies give 0.6 × 1.3 = 78%.
            SwordDamagePerResist = Config.Bind(mah, "BonusDamagePerResistance", 1f,
                "Extermination Sword: bonus bullet damage vs an enemy = your resistance to them x this (0.6 resistance x 1 = +60%). 0.9: 0.8.");
            SwordHealPerTurn = Config.Bind(mah, "HealPerTurn", 6f,
                "Extermination Sword: health restored each time the wheel turns (it turns every hit now). 0.5: 10.");
            // FugaCooldownPerCopy takes 0.75 s off per extra copy, with a 2.5 s floor. Three
            // copies give 4.5 − 1.5 = 3 s. A fifth copy would reach 1.5 s and be held at 2.5,
            // though StackCap also limits the copies counted.
            var sk = CfgName.Clean("Sukuna - Fuga");
            FugaHold = Config.Bind(sk, "HoldSeconds", 1f,
                "Fuga: hold fire this long, then release.");
            FugaCooldown = Config.Bind(sk, "CooldownSeconds", 4.5f,
                "Fuga: seconds between arrows. 0.5: 7.");
            FugaSpeed = Config.Bind(sk, "ArrowSpeed", 36f, "Fuga: arrow flight speed.");
            FugaRange = Config.Bind(sk, "ArrowRange", 24f,
                "Fuga: how far the arrow flies before it bursts on its own.");
            // Direct hits take FugaDamage. Others in the 4.5-unit blast take the splash, described
            // as halving at the edge: 40 near the centre, 20 at the rim.
            FugaRadius = Config.Bind(sk, "BlastRadius", 4.5f, "Fuga: blast radius.");
            FugaDamage = Config.Bind(sk, "DirectDamage", 70f,
                "Fuga: damage to an enemy the arrow hits directly.");
            FugaSplash = Config.Bind(sk, "SplashDamage", 40f,
                "Fuga: damage to others in the blast (half at the edge).");
            FugaLaunch = Config.Bind(sk, "LaunchSpeed", 26f,
                "Fuga: speed the blast throws enemies at (less at the edge).");
            // At the defaults the fire lasts 2 s with a tick every 0.3 s, about six ticks of 4,
            // around 24 damage to an enemy who stays inside. A BurnSeconds of 0 means no fire.
            FugaBurnSeconds = Config.Bind(sk, "BurnSeconds", 2f,
                "Fuga: how long the ground keeps burning (0 = no fire).");
            FugaBurnDamage = Config.Bind(sk, "BurnDamage", 4f,
                "Fuga: damage per burn tick to enemies in the fire.");
            FugaBurnInterval = Config.Bind(sk, "BurnInterval", 0.3f,
                "Fuga: seconds between burn ticks.");
            var cleave = CfgName.Clean("Sukuna - Cleave");
            // Cleave is a fraction of the target's max health with a floor. A 100-health target
            // takes max(0.05 × 100, 5) = 5, and a 300-health one takes 15. CleavePercentPerCopy
            // adds 0.03 per extra copy.
            CleavePercent = Config.Bind(cleave, "MaxHealthFraction", 0.05f,
                "Cleave: extra damage per bullet hit as a fraction of the target's max health.");
            CleaveMin = Config.Bind(cleave, "MinimumDamage", 5f,
                "Cleave: never less than this.");
            // One cleave per target per 0.3 s means the pellets of a single shotgun blast add only
            // one cleave.
            CleaveInterval = Config.Bind(cleave, "SecondsPerTarget", 0.3f,
                "Cleave: at most one cleave per target this often (so shotguns don't multiply it).");
            var fk = CfgName.Clean("Yuji - Sukuna's Finger");
            // The takeover is in seconds. FingerCooldown in BindStackingAndCombos sets the gap
            // between takeovers.
            FingerSeconds = Config.Bind(fk, "TakeoverSeconds", 3f,
                "Sukuna's Finger: how long Sukuna stays out once a bullet hit wakes him (no more hold-to-charge after 0.9). 0.5: 5 (once per point).");
            FingerDamage = Config.Bind(fk, "BulletDamageMultiplier", 1.6f,
                "Sukuna's Finger: bullet damage multiplier during the takeover.");
            FingerSpeed = Config.Bind(fk, "MoveSpeedMultiplier", 1.3f,
                "Sukuna's Finger: walking speed multiplier during the takeover.");
            // FingerLifesteal is a fraction of bullet damage dealt. At 0.25, a 60-damage hit
            // during the takeover heals 15. Each extra copy adds 0.1.
            FingerLifesteal = Config.Bind(fk, "Lifesteal", 0.25f,
                "Sukuna's Finger: fraction of bullet damage dealt that heals you during the takeover.");
            // Shatter damage and launch are flat values. ShatterDamagePerCopy adds 12 damage per
            // extra copy.
            var nao = CfgName.Clean("Naobito - Frame Shatter");
            ShatterDamage = Config.Bind(nao, "Damage", 35f,
                "Frame Shatter: damage when a frame you set breaks.");
            ShatterLaunch = Config.Bind(nao, "LaunchSpeed", 24f,
                "Frame Shatter: speed the freed enemy is thrown at.");
        }

        // The Honored One, What's Your Type?, Overtime, Big Brother.
        void BindMemes()
        {
            var honored = CfgName.Clean("Meme - The Honored One");
            // HonoredThreshold is a fraction of max health, so a 100-health player awakens at 35
            // or below. The heal is 0.3 of max, and HonoredHealPerCopy adds 0.1 per extra copy, so
            // two copies heal 40.
            HonoredThreshold = Config.Bind(honored, "HealthThreshold", 0.35f,
                "The Honored One: awakens when your health drops to this fraction (then waits CooldownSeconds).");
            HonoredHeal = Config.Bind(honored, "HealFraction", 0.3f,
                "The Honored One: heals this fraction of your max health. 0.5: 0.4.");
            HonoredSeconds = Config.Bind(honored, "AwakenedSeconds", 3f,
                "The Honored One: how long enemy bullets near you are erased. 0.5: 5.");
            // The erase radius is a multiple of InfinityRadius. At the defaults it is 3.2 × 1.5 =
            // 4.8.
            HonoredRadius = Config.Bind(honored, "RadiusMultiplier", 1.5f,
                "The Honored One: erase radius as a multiple of Infinity's radius.");
            HonoredDamage = Config.Bind(honored, "BulletDamageMultiplier", 1.4f,
                "The Honored One: bullet damage multiplier while awakened.");
            var type = CfgName.Clean("Meme - What's Your Type?");
            // TypeRightChance is a probability. TypeRightChancePerCopy adds 0.15 per extra copy,
            // so three copies give 0.25 + 0.3 = 0.55.
            TypeRightChance = Config.Bind(type, "RightAnswerChance", 0.25f,
                "What's Your Type?: chance a swapped enemy gives the right answer (BROTHER!).");
            TypeDaze = Config.Bind(type, "BoringDazeSeconds", 0.6f,
                "What's Your Type?: seconds a boring answer can't act.");
            // TypeVuln is extra damage taken as a fraction. At 0.35, a 40-damage hit on a boring
            // answer deals 54 for the next 3 s.
            TypeVuln = Config.Bind(type, "BoringDamageTaken", 0.35f,
                "What's Your Type?: extra damage a boring answer takes from everything (0.35 = +35%).");
            TypeVulnSeconds = Config.Bind(type, "BoringSeconds", 3f,
                "What's Your Type?: how long the extra damage lasts.");
            TypeBrotherSeconds = Config.Bind(type, "BrotherSeconds", 4f,
                "What's Your Type?: how long BROTHER! lasts.");
            TypeBrotherDamage = Config.Bind(type, "BrotherBulletDamage", 1.5f,
                "What's Your Type?: bullet damage multiplier during BROTHER!.");
            TypeBrotherSpeed = Config.Bind(type, "BrotherMoveSpeed", 1.25f,
                "What's Your Type?: walking speed multiplier during BROTHER!.");
            var overtime = CfgName.Clean("Meme - Overtime");
            // OvertimeDamage applies to the first copy, and OvertimeDamagePerCopy adds 0.2 per
            // extra copy. Two copies give a 1.55 bullet multiplier once 2.5 s of the point have
            // passed.
            OvertimeDelay = Config.Bind(overtime, "ClockInSeconds", 2.5f,
                "Overtime: seconds into each point before overtime starts. 0.5: 10.");
            OvertimeDamage = Config.Bind(overtime, "BulletDamageMultiplier", 1.35f,
                "Overtime: bullet damage multiplier on overtime (first copy). 0.5: 1.5 (after 10s).");
            OvertimeSpeed = Config.Bind(overtime, "MoveSpeedMultiplier", 1.15f,
                "Overtime: walking speed multiplier on overtime.");
            var brother = CfgName.Clean("Meme - Big Brother");
            // Both Big Brother values are durations in seconds: 1.2 s of daze on the would-be
            // killer and 0.5 s without damage afterward.
            BrotherDaze = Config.Bind(brother, "KillerDazeSeconds", 1.2f,
                "Big Brother: seconds your would-be killer can't act.");
            BrotherSafe = Config.Bind(brother, "SafeSeconds", 0.5f,
                "Big Brother: seconds you can't be hurt after it saves you.");
        }

        // Todo Yuji, Megumi's Max Elephant, Choso, Nanami, Kamo, Pure Love.
        void BindMoreUnlocks()
        {
            var todo = CfgName.Clean("Todo Yuji - Unison Black Flash");
            UnisonWindow = Config.Bind(todo, "WindowSeconds", 2.5f,
                "Unison Black Flash: after you swap with an enemy, your next bullet hit within this many seconds is a Unison Black Flash.");
            // UnisonBonus is extra damage as a fraction of the hit. At 2, a 55-damage hit deals
            // 110 extra, 165 in all.
            UnisonBonus = Config.Bind(todo, "BonusDamage", 2f,
                "Unison Black Flash: extra damage on that hit (2 = +200% of the hit).");
            UnisonKnockback = Config.Bind(todo, "Knockback", 1400f,
                "Unison Black Flash: knockback of the flash.");
            var ele = CfgName.Clean("Megumi - Max Elephant");
            // Two block presses within 0.35 s summon the elephant. ElephantCooldown, 5 s, then
            // holds the next summon.
            ElephantDoubleTap = Config.Bind(ele, "DoubleTapSeconds", 0.35f,
                "Max Elephant: two presses of the block key within this many seconds summon it.");
            ElephantCooldown = Config.Bind(ele, "CooldownSeconds", 5f,
                "Max Elephant: seconds between summons. 0.5: 8.");
            ElephantRange = Config.Bind(ele, "Range", 18f,
                "Max Elephant: it drops on the nearest enemy within this range (or in front of you if nobody is).");
            // The 0.55 s fall is the target's only warning, through the shadow, before 45 crush
            // damage and a downward slam at 26.
            ElephantFall = Config.Bind(ele, "FallSeconds", 0.55f,
                "Max Elephant: seconds from appearing overhead to hitting the ground (its shadow warns the target).");
            ElephantCrush = Config.Bind(ele, "CrushDamage", 45f,
                "Max Elephant: damage to an enemy it lands on.");
            ElephantSlam = Config.Bind(ele, "CrushSlamSpeed", 26f,
                "Max Elephant: speed a crushed enemy is slammed downward at.");
            ElephantSplashRadius = Config.Bind(ele, "SplashRadius", 5.5f,
                "Max Elephant: radius of the water burst when it lands.");
            // A crushed enemy takes 45 and is left out of the 15-damage splash. Others within 5.5
            // units take the splash and are washed away at 24.
            ElephantSplashDamage = Config.Bind(ele, "SplashDamage", 15f,
                "Max Elephant: damage of the water burst (enemies it crushed don't take it again).");
            ElephantSplashLaunch = Config.Bind(ele, "SplashLaunchSpeed", 24f,
                "Max Elephant: speed the water burst washes enemies away at.");
            var bl = CfgName.Clean("Choso - Piercing Blood");
            // The recharge drops 0.5 s per extra copy, with a 1.5 s floor, so three copies give 3
            // − 1 = 2 s. Damage is 30 times gun damage plus 10 per extra copy.
            BloodRecharge = Config.Bind(bl, "RechargeSeconds", 3f,
                "Piercing Blood: seconds to compress the next shot of blood (Convergence). 0.5: 3.5.");
            BloodDamage = Config.Bind(bl, "Damage", 30f,
                "Piercing Blood: damage to every enemy on the line, times your gun damage.");
            // BloodWidth is the full drawn width of the beam. BloodRange caps its length at 32
            // unless a wall is closer.
            BloodWidth = Config.Bind(bl, "BeamWidth", 0.3f,
                "Piercing Blood: beam width (the drawn beam is exactly this wide).");
            BloodRange = Config.Bind(bl, "Range", 32f,
                "Piercing Blood: beam length (walls stop it sooner).");
            BloodKnockback = Config.Bind(bl, "Knockback", 400f,
                "Piercing Blood: knockback on each enemy hit.");
            var nana = CfgName.Clean("Nanami - Ratio Technique");
            // RatioEvery is an int, described as 2 to 10. At 3, the 3rd, 6th and 9th hits on one
            // enemy strike the weak point, provided no gap between hits exceeds 4 s.
            RatioEvery = Config.Bind(nana, "HitsPerWeakPoint", 3,
                "Ratio Technique: every this-many-th bullet hit on the same enemy strikes their 7:3 point (2 to 10).");
            RatioWindow = Config.Bind(nana, "WindowSeconds", 4f,
                "Ratio Technique: the hit count on an enemy resets after this long without a hit.");
            RatioBonus = Config.Bind(nana, "WeakPointBonus", 1f,
                "Ratio Technique: extra damage of a 7:3 hit (1 = +100% of the hit). 0.9: 0.7 (with Collapse, removed after 0.9).");
            RatioKnockback = Config.Bind(nana, "WeakPointKnockback", 600f,
                "Ratio Technique: knockback of a 7:3 hit.");
            var kam = CfgName.Clean("Meme - Jujutsu Koshien");
            // KoshienChance is a per-hit probability. KoshienChancePerCopy adds 0.1 per extra
            // copy, so two copies give 0.25, with a 1.2 s lockout per target.
            KoshienChance = Config.Bind(kam, "HomeRunChance", 0.15f,
                "Jujutsu Koshien: chance a bullet hit is a HOME RUN.");
            KoshienCooldown = Config.Bind(kam, "PerTargetCooldown", 1.2f,
                "Jujutsu Koshien: seconds before the same enemy can be hit for a home run again.");
            KoshienDamage = Config.Bind(kam, "BonusDamage", 20f,
                "Jujutsu Koshien: extra damage of a home run.");
            KoshienUp = Config.Bind(kam, "LaunchUpSpeed", 34f,
                "Jujutsu Koshien: upward speed of a home run.");
            KoshienSide = Config.Bind(kam, "LaunchSideSpeed", 12f,
                "Jujutsu Koshien: sideways speed of a home run (away from you).");
            var kir = CfgName.Clean("Meme - Pure Love");
            // LoveNeeded counts damage taken from enemies, reset every point. At 40, two 20-damage
            // hits trigger Rika's 45-damage strike.
            LoveNeeded = Config.Bind(kir, "DamageTakenToStrike", 40f,
                "Pure Love: damage you take from enemies before Rika strikes back (resets every point). 0.5: 60.");
            LoveDamage = Config.Bind(kir, "StrikeDamage", 45f,
                "Pure Love: damage of Rika's strike.");
            LoveLaunch = Config.Bind(kir, "StrikeLaunchSpeed", 30f,
                "Pure Love: speed Rika throws the enemy at.");
            // LoveRange is the distance within which Rika targets the player who hurt you last, or
            // else the nearest enemy in range, per the description.
            LoveRange = Config.Bind(kir, "Range", 25f,
                "Pure Love: Rika strikes whoever hurt you last if they're this close (otherwise the nearest enemy in range).");
        }

        // Stacking increases, domain energy, combos.
        void BindStackingAndCombos()
        {
            // StackCap is an int, described as 1 to 10. At 3, copies beyond the third add no
            // per-copy bonus. Five copies of Boogie Woogie would then count two extra copies, for
            // 18 × 1.5 = 27 range.
            StackCap = Config.Bind("Stacking", "MaxCopiesCounted", 3,
                "Stackable cards: most copies of one card that still add their per-copy bonus (1 to 10).");

            // These two share the literal "Domains" section with BindDomainRules. DomainPointStart
            // is a fraction of the meter, so with DomainMeter 160 every point starts at 80 or
            // more.
            DomainPointStart = Config.Bind("Domains", "PointStartEnergyFraction", 0.5f,
                "Every point starts with at least this much domain energy (0.6.0: domains are ready early in every point).");
            // DomainPassive is a fraction of the meter per second, 0.17 × 160 = 27.2 energy per
            // second at the defaults. From the 0.5 point start, the other half fills in 0.5 / 0.17
            // ≈ 2.9 s without dealing damage.
            DomainPassive = Config.Bind("Domains", "PassiveEnergyPerSecond", 0.17f,
                "Domain energy gained per second while alive and playing, as a fraction of the meter (0.17 = half the meter in ~3s). Damage still adds on top.");

            // The per-copy entries that follow mostly write their sections as the same raw
            // literals Awake used, so they join the base entries in the file.
            SwapRangePerCopy = Config.Bind("Todo - Boogie Woogie", "SwapRangePerExtraCopy", 0.25f,
                "Boogie Woogie: swap range bonus per extra copy (0.25 = +25%).");
            IQRangePerCopy = Config.Bind("Todo - Boogie Woogie", "IQRangePerExtraCopy", 0.2f,
                "530,000 IQ: extra swap range per extra copy (the block cooldown multiplier also applies per copy).");
            IQDazePerCopy = Config.Bind("Todo - Boogie Woogie", "IQDazePerExtraCopy", 0.15f,
                "530,000 IQ: extra daze seconds per extra copy.");
            // GazeFreezeCap limits the held time after copies and Unblinking are counted, per its
            // description.
            GazeFreezePerCopy = Config.Bind("Ranta - Gaze", "MaxFreezePerExtraCopy", 0.5f,
                "Ranta's Gaze: extra max freeze seconds per extra copy.");
            GazeFreezeCap = Config.Bind("Ranta - Gaze", "MaxFreezeCap", 4f,
                "Longest any gaze can hold (copies and Unblinking included).");
            InfinityRadiusPerCopy = Config.Bind("Gojo - Limitless", "InfinityRadiusPerExtraCopy", 0.6f,
                "Infinity: field radius added per extra copy.");
            // Each extra copy multiplies the speed a bullet keeps by 0.75: 0.2, then 0.15, then
            // 0.1125. A bullet at 50 units per second keeps 10, 7.5 or about 5.6.
            InfinitySlowPerCopy = Config.Bind("Gojo - Limitless", "InfinitySpeedKeptPerExtraCopy", 0.75f,
                "Infinity: each extra copy multiplies the speed a bullet keeps by this (0.2 -> 0.15 -> 0.11).");
            BlueRangePerCopy = Config.Bind("Gojo - Limitless", "BlueRangePerExtraCopy", 1.5f,
                "Blue: flight range added per extra copy.");
            BluePullPerCopy = Config.Bind("Gojo - Limitless", "BluePullPerExtraCopy", 0.2f,
                "Blue: pull strength bonus per extra copy (0.2 = +20%).");
            // ProjectionDistancePerCopy is a fractional bonus, so two copies dash 9 × 1.2 = 10.8.
            // ProjectionFreezePerCopy is added seconds, 1.3 + 0.2 = 1.5.
            ProjectionDistancePerCopy = Config.Bind("Naobito - Projection", "DashPerExtraCopy", 0.2f,
                "Projection Sorcery: dash length bonus per extra copy (0.2 = +20%).");
            ProjectionFreezePerCopy = Config.Bind("Naobito - Projection", "FramedPerExtraCopy", 0.2f,
                "Projection Sorcery: framed seconds added per extra copy.");
            Frames24DistancePerCopy = Config.Bind("Naobito - Projection", "Frames24DashPerExtraCopy", 0.2f,
                "24 Frames: dash length bonus per extra copy.");
            Frames24FreezePerCopy = Config.Bind("Naobito - Projection", "Frames24FramedPerExtraCopy", 0.3f,
                "24 Frames: framed seconds added per extra copy (all framing is capped at 3s).");
            // With two copies the delayed impact is 0.4 + 0.2 = 0.6 of the hit. Black Flash starts
            // at 0.12 + 0.06 = 0.18, with its ceiling raised to 0.3 + 0.1 = 0.4.
            DivergentFractionPerCopy = Config.Bind("Yuji - Divergent Fist", "ImpactFractionPerExtraCopy", 0.2f,
                "Divergent Fist: delayed impact damage fraction added per extra copy.");
            BlackFlashChancePerCopy = Config.Bind("Yuji - Divergent Fist", "BlackFlashChancePerExtraCopy", 0.06f,
                "Black Flash: starting chance added per extra copy.");
            BlackFlashMaxPerCopy = Config.Bind("Yuji - Divergent Fist", "BlackFlashMaxChancePerExtraCopy", 0.1f,
                "Black Flash: highest chance raised by this per extra copy.");
            // With two copies each nail detonates for 14 + 4 = 18, and Resonance's multiplier
            // becomes 1.6 + 0.4 = 2.
            HairpinDamagePerCopy = Config.Bind("Nobara - Straw Doll", "HairpinDamagePerExtraCopy", 4f,
                "Straw Doll: nail detonation damage added per extra copy.");
            // An int, so the file must hold a whole number. The 12-nail ceiling appears only in
            // the description.
            NailMaxPerCopy = Config.Bind("Nobara - Straw Doll", "MaxNailsPerExtraCopy", 2,
                "Straw Doll: nails per enemy added per extra copy (12 at most).");
            ResonancePerCopy = Config.Bind("Nobara - Straw Doll", "ResonanceMultiplierPerExtraCopy", 0.4f,
                "Resonance: detonation multiplier added per extra copy.");
            // The section is cleaned through CfgName.Clean with the same label BindUnlocks used,
            // so this entry sits with the other Nail Volley entries.
            VolleyNailsPerCopy = Config.Bind(CfgName.Clean("Nobara - Nail Volley"), "NailsPerExtraCopy", 2,
                "Nail Volley: nails per volley added per extra copy (7 at most).");
            // An int per extra copy. The description caps the dog total at 4.
            DogsPerCopy = Config.Bind("Megumi - Ten Shadows", "DogsPerExtraCopy", 1,
                "Ten Shadows: Divine Dogs added per extra copy (4 at most).");
            NueDamagePerCopy = Config.Bind("Megumi - Ten Shadows", "NueDamagePerExtraCopy", 8f,
                "Nue: shock damage added per extra copy.");
            NueLockPerCopy = Config.Bind("Megumi - Ten Shadows", "NueShockPerExtraCopy", 0.15f,
                "Nue: shock seconds added per extra copy.");
            // toadC cleans the same label as meg in BindUnlocks, so both Toad groups share one
            // section.
            var toadC = CfgName.Clean("Megumi - Toad");
            ToadDamagePerCopy = Config.Bind(toadC, "TongueDamagePerExtraCopy", 6f,
                "Toad: tongue damage added per extra copy.");
            ToadRangePerCopy = Config.Bind(toadC, "TongueReachPerExtraCopy", 3f,
                "Toad: tongue reach added per extra copy.");
            var swordC = CfgName.Clean("Mahoraga - Extermination Sword");
            // SwordHealPerCopy adds 3 to the 6 healed per turn, so two copies heal 9.
            // SwordDamagePerCopy raises the resistance-to-damage factor.
            SwordHealPerCopy = Config.Bind(swordC, "HealPerTurnPerExtraCopy", 3f,
                "Extermination Sword: heal per turn added per extra copy.");
            SwordDamagePerCopy = Config.Bind(swordC, "BonusDamagePerResistancePerExtraCopy", 0.3f,
                "Extermination Sword: bonus damage factor added per extra copy.");
            // Per copy, Mahoraga's step rises by 0.04 and its ceiling by 0.1, the ceiling stated
            // never to pass 0.85. Three copies give a step of 0.2 and a ceiling of 0.8.
            MahoragaStepPerCopy = Config.Bind("Mahoraga", "ResistancePerTurnPerExtraCopy", 0.04f,
                "Mahoraga: resistance per turn added per extra copy.");
            MahoragaMaxPerCopy = Config.Bind("Mahoraga", "MaxResistancePerExtraCopy", 0.1f,
                "Mahoraga: most resistance raised by this per extra copy (never above 0.85).");
            var fugaC = CfgName.Clean("Sukuna - Fuga");
            FugaCooldownPerCopy = Config.Bind(fugaC, "CooldownPerExtraCopy", 0.75f,
                "Fuga: seconds taken off the cooldown per extra copy (2.5s at least).");
            FugaDamagePerCopy = Config.Bind(fugaC, "DirectDamagePerExtraCopy", 15f,
                "Fuga: direct-hit damage added per extra copy.");
            CleavePercentPerCopy = Config.Bind(CfgName.Clean("Sukuna - Cleave"), "MaxHealthFractionPerExtraCopy", 0.03f,
                "Cleave: max-health fraction added per extra copy.");
            var fkC = CfgName.Clean("Yuji - Sukuna's Finger");
            // Unlike FingerSeconds, this is the gap between takeovers, 6 s at the default, so a 3
            // s takeover is followed by 3 s before the next is ready.
            FingerCooldown = Config.Bind(fkC, "CooldownSeconds", 6f,
                "Sukuna's Finger: seconds from one takeover to the next being ready (0.5: once per point).");
            FingerDamagePerCopy = Config.Bind(fkC, "BulletDamagePerExtraCopy", 0.2f,
                "Sukuna's Finger: bullet damage multiplier added per extra copy.");
            FingerLifestealPerCopy = Config.Bind(fkC, "LifestealPerExtraCopy", 0.1f,
                "Sukuna's Finger: lifesteal added per extra copy.");
            ShatterDamagePerCopy = Config.Bind(CfgName.Clean("Naobito - Frame Shatter"), "DamagePerExtraCopy", 12f,
                "Frame Shatter: damage added per extra copy.");
            var bloodC = CfgName.Clean("Choso - Piercing Blood");
            // Per extra copy, Piercing Blood gains 10 times gun damage and loses 0.5 s of
            // recharge, down to a 1.5 s floor.
            BloodDamagePerCopy = Config.Bind(bloodC, "DamagePerExtraCopy", 10f,
                "Piercing Blood: beam damage added per extra copy (times your gun damage).");
            BloodRechargePerCopy = Config.Bind(bloodC, "RechargePerExtraCopy", 0.5f,
                "Piercing Blood: seconds taken off the recharge per extra copy (1.5s at least).");
            RatioBonusPerCopy = Config.Bind(CfgName.Clean("Nanami - Ratio Technique"), "WeakPointBonusPerExtraCopy", 0.3f,
                "Ratio Technique: 7:3 bonus added per extra copy.");
            var honoredC = CfgName.Clean("Meme - The Honored One");
            // HonoredCooldown is counted from an awakening. At the default 7 s, with a 3 s
            // awakening, the next can come 4 s after the first ends.
            HonoredCooldown = Config.Bind(honoredC, "CooldownSeconds", 7f,
                "The Honored One: seconds after an awakening before it can happen again (0.5: once per point).");
            HonoredHealPerCopy = Config.Bind(honoredC, "HealFractionPerExtraCopy", 0.1f,
                "The Honored One: heal fraction added per extra copy.");
            // Each of these per-copy entries cleans its own card label inline, so the section
            // matches the one the base entries used in BindMemes or BindMoreUnlocks.
            TypeRightChancePerCopy = Config.Bind(CfgName.Clean("Meme - What's Your Type?"), "RightAnswerChancePerExtraCopy", 0.15f,
                "What's Your Type?: right-answer chance added per extra copy.");
            OvertimeDamagePerCopy = Config.Bind(CfgName.Clean("Meme - Overtime"), "BulletDamagePerExtraCopy", 0.2f,
                "Overtime: bullet damage multiplier added per extra copy.");
            var koshienC = CfgName.Clean("Meme - Jujutsu Koshien");
            // Per extra copy, the home-run chance rises by 0.1 and the bonus damage by 10, so two
            // copies give 0.25 and 30.
            KoshienChancePerCopy = Config.Bind(koshienC, "HomeRunChancePerExtraCopy", 0.1f,
                "Jujutsu Koshien: home-run chance added per extra copy.");
            KoshienDamagePerCopy = Config.Bind(koshienC, "BonusDamagePerExtraCopy", 10f,
                "Jujutsu Koshien: home-run damage added per extra copy.");
            LoveDamagePerCopy = Config.Bind(CfgName.Clean("Meme - Pure Love"), "StrikeDamagePerExtraCopy", 15f,
                "Pure Love: Rika's strike damage added per extra copy.");

            // Combos
            var tt = CfgName.Clean("Combo - Tongue and Thunder");
            // The combo tongue is tuned separately from Toad's. At the defaults it reaches 17 and
            // deals 15 damage, against Toad's 14 and 12.
            TTRange = Config.Bind(tt, "TongueReach", 17f,
                "Tongue and Thunder: how far the Toad's tongue reaches (needs line of sight).");
            TTTongueDamage = Config.Bind(tt, "TongueDamage", 15f,
                "Tongue and Thunder: tongue damage.");
            // The yank here is a single speed of 24, unlike Toad's distance-based pull.
            TTYank = Config.Bind(tt, "YankSpeed", 24f,
                "Tongue and Thunder: speed the enemy is yanked up toward you.");
            TTNueDamage = Config.Bind(tt, "NueDamage", 32f,
                "Tongue and Thunder: damage of Nue's dive onto the yanked enemy.");
            TTLock = Config.Bind(tt, "NueShockSeconds", 0.8f,
                "Tongue and Thunder: seconds the shocked enemy can't act.");

            var rf = CfgName.Clean("Combo - Resonant Flash");
            // NailsPerFlash is an int, and its stated range is not enforced. RFMultiplier applies
            // on top of Resonance, so at the defaults two resonated nails of 14 deal 2 × 14 × 1.6
            // × 1.5 = 67.2 if all three factors multiply.
            RFNails = Config.Bind(rf, "NailsPerFlash", 2,
                "Resonant Flash: nails a Black Flash drives in before they resonate (0 to 6).");
            RFMultiplier = Config.Bind(rf, "ResonanceMultiplier", 1.5f,
                "Resonant Flash: damage multiplier on the nails a Black Flash resonates (on top of Resonance).");
            RFChanceBonus = Config.Bind(rf, "BlackFlashChanceBonus", 0.05f,
                "Resonant Flash: Black Flash chance added.");

            var totality = CfgName.Clean("Combo - Divine Dog: Totality");
            // TotalityKnockback, 1200, is well above a Divine Dog's 500. TotalityGardenInterval
            // applies only inside Chimera Garden.
            TotalityDamage = Config.Bind(totality, "BiteDamage", 35f,
                "Divine Dog Totality: damage per bite.");
            TotalityBites = Config.Bind(totality, "Bites", 2,
                "Divine Dog Totality: bites before it returns to the shadows (1 to 4).");
            TotalitySpeed = Config.Bind(totality, "Speed", 20f,
                "Divine Dog Totality: run speed.");
            TotalityKnockback = Config.Bind(totality, "BiteKnockback", 1200f,
                "Divine Dog Totality: knockback per bite.");
            TotalityLife = Config.Bind(totality, "Seconds", 3.5f,
                "Divine Dog Totality: how long it hunts.");
            TotalityHop = Config.Bind(totality, "HopHeight", 3.5f,
                "Divine Dog Totality: highest ledge it bounds up.");
            TotalityGardenInterval = Config.Bind(totality, "GardenInterval", 1.4f,
                "Divine Dog Totality: seconds between Totalities in Chimera Garden (instead of the small dogs).");

            var ptCfg = CfgName.Clean("Combo - 0.2-Second Domain");
            // PTFreeze gains PTPerPath for each other Gojo path card. With Blue, Red and Hollow
            // Purple it is 0.9 + 3 × 0.15 = 1.35 s.
            PTRadiusMult = Config.Bind(ptCfg, "RadiusMultiplier", 1.1f,
                "0.2-Second Domain: the flash reaches this times the domain radius. 0.7: a fixed 15.");
            PTFreeze = Config.Bind(ptCfg, "FreezeSeconds", 0.9f,
                "0.2-Second Domain: seconds caught enemies are frozen. 0.7: 1.2 in a smaller area.");
            PTPerPath = Config.Bind(ptCfg, "FreezePerGojoPath", 0.15f,
                "0.2-Second Domain: extra freeze per other Gojo path card (Blue, Red, Hollow Purple).");
            // At PTCost 0.5 each cast takes half a meter, 80 energy of a 160 meter, so two casts,
            // the default PTCasts, empty a full meter. PTCasts is an int, described as 1 to 4.
            PTCost = Config.Bind(ptCfg, "EnergyCostFraction", 0.5f,
                "0.2-Second Domain: fraction of the meter each cast costs.");
            PTCasts = Config.Bind(ptCfg, "CastsPerPoint", 2,
                "0.2-Second Domain: casts per point (1 to 4).");
        }

        // A settings file older than version 12 is reset to the defaults once; before 13,
        // a few entries still at their old default move to the new one.
        void ResetConfigIfOutdated()
        {
            // ConfigVersion defaults to 0, so a first launch with no saved file takes the full
            // reset path too. That changes nothing, since every value is still its default, and
            // the file is then stamped 13.
            var ver = Config.Bind("Meta", "ConfigVersion", 0,
                "Internal. Lets updates reset tuned defaults.");
            // A file already at 13 or later returns here without writing or saving anything.
            if (ver.Value >= 13) return;
            if (ver.Value < 12)
            {
                // The loop walks a copy of the bound keys. Assigning DefaultValue through
                // BoxedValue works the same for float, int and bool entries. The Meta section is
                // skipped, so ConfigVersion keeps the value read above until it is set to 13.
                foreach (var key in new List<ConfigDefinition>(Config.Keys))
                    if (key.Section != "Meta") Config[key].BoxedValue = Config[key].DefaultValue;
            }
            // After the reset above, every moved entry already holds its new default, so these
            // MoveDefault calls change values only for files that were exactly at version 12.
            if (ver.Value < 13)
            {
                // A version-12 file with RatioBonus 0.7 gets the new default 1, and one with
                // LuckyHitChance 0.12 gets 0.2. A value the user changed to anything else, such as
                // 0.9, is left alone.
                MoveDefault(RatioBonus, 0.7f);
                MoveDefault(LuckyHitChance, 0.12f);
                MoveDefault(SwordDamagePerResist, 0.8f);
            }
            // Stamping 13 and saving makes the next launch return at the first check, so the reset
            // and the moves happen once per file.
            ver.Value = 13;
            Config.Save();
        }

        /// <summary>
        /// MoveDefault moves an entry to its new default only while it still sits at the old one,
        /// so a user's own tuning survives.
        /// </summary>
        static void MoveDefault(ConfigEntry<float> entry, float oldDefault)
        {
            // Mathf.Approximately allows for a saved float that reads back a hair off the written
            // value. DefaultValue is held as an object, so it is cast back to float.
            if (entry != null && Mathf.Approximately(entry.Value, oldDefault))
                entry.Value = (float)entry.DefaultValue;
        }

        // [MethodImpl(NoInlining)] + a separate type, so a missing MapsExtended still lets
        // the mod load normally.

        [MethodImpl(MethodImplOptions.NoInlining)]
        void WriteMap()
        {
            // Any failure while locating the folder or writing the file is caught, so a failed map
            // write does not stop Awake.
            try
            {
                // Mod managers install into an "author-Name" folder; without one, fall back
                // to a folder of that form under the plugin path.
                var dir = Path.GetDirectoryName(Info.Location)
                          ?? BepInEx.Paths.PluginPath;
                // A DLL in "plugins/Someone-JJKCards" keeps its own folder, since the name
                // contains '-'. A DLL placed directly in "plugins" fails the check and uses the
                // fixed folder under PluginPath. Any '-' in the folder name passes.
                if (!Path.GetFileName(dir).Contains("-"))
                    dir = Path.Combine(BepInEx.Paths.PluginPath, "dalvovik-JJKCards");
                // CreateDirectory does nothing when the folder exists. It is needed for the
                // fallback folder, which may not exist yet.
                Directory.CreateDirectory(dir);
                // The map goes into the chosen folder under the fixed file name
                // scramble_crossing_v2.map.
                ScrambleMap.Write(Path.Combine(dir, "scramble_crossing_v2.map"));
            }
            catch (Exception e)
            {
                // The whole exception text goes to the log as a warning, and startup continues
                // without the map.
                Logger.LogWarning("Could not write the Scramble Crossing map: " + e);
            }
        }

        /// <summary>
        /// Unity calls Start once, after Awake and before the first frame update. By then the
        /// settings are bound and migrated and the patches are applied, so cards built here see
        /// final config values.
        /// </summary>
        void Start()
        {
            // Builds every card. Card setup that reads config here uses values loaded at this
            // point.
            JJKCardRegistry.BuildAll();
            MapKit.Start();
            // Unbound runs these handlers when a game starts and when a battle starts. Both
            // handlers are IEnumerator functions that finish their work before their only yield
            // break.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, OnGameStart);
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, OnBattleStart);
        }

        /// <summary>
        /// Runs once per game. It resets only Guarantee's state, which therefore lasts across
        /// battles within a game.
        /// </summary>
        static IEnumerator OnGameStart(IGameModeHandler gm)
        {
            Guarantee.ResetAll();
            yield break;
        }

        /// <summary>
        /// Runs at each battle start. ReleaseLocks clears leftovers from the previous battle first,
        /// then each effect type rearms or resets its own state.
        /// </summary>
        static IEnumerator OnBattleStart(IGameModeHandler gm)
        {
            ReleaseLocks();
            PurpleEffect.RearmAll();
            DomainEffect.RearmAll();
            MahoragaEffect.RearmAll();
            DischargeEffect.ResetAll();
            DivergentEffect.ResetAll();
            PointReset.ResetAll();
            TypeMark.ClearAll();
            yield break;
        }

        /// <summary>
        /// Tears down cross-battle leftovers. It releases per-player holds, clears static
        /// registries through their ClearAll or EndAll methods, and destroys lingering visual and
        /// technique objects.
        /// </summary>
        static void ReleaseLocks()
        {
            // PlayerManager.instance can be null, for example before a match exists. The
            // per-player part is then skipped, but the static clears below still run.
            if (PlayerManager.instance != null)
                foreach (var p in PlayerManager.instance.players)
                {
                    // Null entries in the players list are skipped. Each remaining player gets
                    // Pin.Release and InputLock.ClearAll.
                    if (p == null) continue;
                    Pin.Release(p);
                    InputLock.ClearAll(p);
                }
            // Nullify.ClearAll runs once for all players, outside the per-player loop.
            Nullify.ClearAll();
            // The loop iterates a copy of TechniqueObject.All, so the set can change as objects go
            // away. Unity performs the destruction after the current update step.
            foreach (var to in TechniqueObject.All.ToArray())
                if (to != null) UnityEngine.Object.Destroy(to.gameObject);
            // FindObjectsOfType returns only active objects, so an inactive FramedFx or
            // ProjectionDash is not found or destroyed here.
            foreach (var fx in UnityEngine.Object.FindObjectsOfType<FramedFx>())
                UnityEngine.Object.Destroy(fx.gameObject);
            foreach (var b in UnityEngine.Object.FindObjectsOfType<ProjectionDash>())
                UnityEngine.Object.Destroy(b.gameObject);
            // DomainField.EndAll ends open domains before the domain-related stacks, evidence and
            // penalties are cleared on the following lines.
            DomainField.EndAll();
            DomainCounters.ClearAll();
            SoulStacks.ClearAll();
            Evidence.ClearAll();
            DeathPenalty.ClearAll();
            Soak.ClearAll();
            GunPasses.ClearAll();
            MangaKits.ClearAll();
            // BurnFx, SoulWarpFx and SwordOverFx pass the component itself to Destroy, so only the
            // component is removed and its GameObject remains. The other loops pass gameObject and
            // remove the whole object.
            foreach (var b in UnityEngine.Object.FindObjectsOfType<BurnFx>())
                UnityEngine.Object.Destroy(b);
            foreach (var f in UnityEngine.Object.FindObjectsOfType<SoulWarpFx>())
                UnityEngine.Object.Destroy(f);
            foreach (var s in UnityEngine.Object.FindObjectsOfType<SwordOverFx>())
                UnityEngine.Object.Destroy(s);
            // Falling meteors are destroyed as whole GameObjects, so one mid-fall when a battle
            // starts does not land in the new one.
            foreach (var m in UnityEngine.Object.FindObjectsOfType<MeteorFall>())
                UnityEngine.Object.Destroy(m.gameObject);
            foreach (var b in UnityEngine.Object.FindObjectsOfType<UzumakiBeamFx>())
                UnityEngine.Object.Destroy(b.gameObject);
            // NailHost.ClearAllHosts removes the nail records kept on players, so nails planted in
            // one battle do not carry into the next.
            NailHost.ClearAllHosts();
            foreach (var t in UnityEngine.Object.FindObjectsOfType<ToadTongueFx>())
                UnityEngine.Object.Destroy(t.gameObject);
            foreach (var s in UnityEngine.Object.FindObjectsOfType<StaffSwingFx>())
                UnityEngine.Object.Destroy(s.gameObject);
            foreach (var b in UnityEngine.Object.FindObjectsOfType<BloodBeamFx>())
                UnityEngine.Object.Destroy(b.gameObject);
        }

        /// <summary>
        /// BindManga runs last among the Bind helpers, still before ResetConfigIfOutdated, so its
        /// entries are covered by the reset.
        /// </summary>
        void BindManga()
        {
            var wc = CfgName.Clean("Sukuna - World-Cutting Slash");
            // Per the descriptions, the cut recharges 5 s after a shot and ignores block and
            // walls. It spans 34 units along the aim at a width of 0.6.
            WorldSlashRecharge = Config.Bind(wc, "RechargeSeconds", 5f,
                "World-Cutting Slash: seconds until your next shot cuts space again.");
            WorldSlashDamage = Config.Bind(wc, "Damage", 45f,
                "World-Cutting Slash: damage to every enemy on the cut (ignores block and walls).");
            WorldSlashWidth = Config.Bind(wc, "Width", 0.6f,
                "World-Cutting Slash: width of the cut (drawn exactly this wide).");
            WorldSlashRange = Config.Bind(wc, "Range", 34f,
                "World-Cutting Slash: length of the cut along your aim (walls don't stop it).");
            WorldSlashKnockback = Config.Bind(wc, "Knockback", 800f,
                "World-Cutting Slash: knockback along the cut.");
            var ka = CfgName.Clean("Sukuna - Kamutoke");
            // Kamutoke damage grows per copy: three copies deal 26 + 2 × 8 = 42. An attacker
            // within 32 units gets 0.3 s of warning, and bolts come at most every 3 s.
            KamutokeCooldown = Config.Bind(ka, "CooldownSeconds", 3f,
                "Kamutoke: seconds between bolts (an enemy hitting you calls one).");
            KamutokeDamage = Config.Bind(ka, "Damage", 26f,
                "Kamutoke: bolt damage on the enemy who hit you.");
            KamutokeDamagePerCopy = Config.Bind(ka, "DamagePerExtraCopy", 8f,
                "Kamutoke: bolt damage added per extra copy.");
            KamutokeStun = Config.Bind(ka, "StunSeconds", 0.35f,
                "Kamutoke: seconds the bolt stuns (blocking it in time shrugs the bolt off).");
            KamutokeDelay = Config.Bind(ka, "DelaySeconds", 0.3f,
                "Kamutoke: warning time between the storm mark over the attacker and the bolt.");
            KamutokeRange = Config.Bind(ka, "Range", 32f,
                "Kamutoke: the attacker must be this close.");
            var p2 = CfgName.Clean("Gojo - 200% Hollow Purple");
            // The multipliers apply to Awake's Hollow Purple values, giving a 2.6 × 1.75 = 4.55
            // radius and 150 × 1.5 = 225 damage at the defaults.
            Purple200Radius = Config.Bind(p2, "RadiusMultiplier", 1.75f,
                "200% Hollow Purple: Hollow Purple's sphere (and the tunnel it carves) is this much bigger.");
            Purple200Damage = Config.Bind(p2, "DamageMultiplier", 1.5f,
                "200% Hollow Purple: Hollow Purple damage multiplier.");
            // ChargeTimeMultiplier shortens the hold, 1.4 × 0.75 = 1.05 s, as the description
            // gives. Purple200Casts is an int, described as 1 to 4 per point.
            Purple200Charge = Config.Bind(p2, "ChargeTimeMultiplier", 0.75f,
                "200% Hollow Purple: hold time multiplier (1.4s -> 1.05s).");
            Purple200Casts = Config.Bind(p2, "CastsPerPoint", 2,
                "200% Hollow Purple: Hollow Purples you can fire per point (1 to 4).");
            var sp = CfgName.Clean("Yuji - Soul-Piercing Fist");
            // Extra damage grows with the cracks already in place. At the defaults, five hits add
            // 3 × (0 + 1 + 2 + 3 + 4) = 30 before the soul splits for 25 more.
            SoulPerCrack = Config.Bind(sp, "DamagePerCrack", 3f,
                "Soul-Piercing Fist: each bullet hit deals this much extra per crack already in the enemy's soul.");
            SoulPerCrackPerCopy = Config.Bind(sp, "DamagePerCrackPerExtraCopy", 1f,
                "Soul-Piercing Fist: per-crack damage added per extra copy.");
            // SoulMaxCracks is an int, described as 3 to 10, and the cracks fade after SoulWindow
            // seconds without a hit.
            SoulMaxCracks = Config.Bind(sp, "CracksToSplit", 5,
                "Soul-Piercing Fist: cracks that split the soul (3 to 10).");
            SoulWindow = Config.Bind(sp, "CrackWindowSeconds", 3f,
                "Soul-Piercing Fist: the cracks fade after this long without a hit.");
            SoulSplitDamage = Config.Bind(sp, "SoulSplitDamage", 25f,
                "Soul-Piercing Fist: unblockable damage when the soul splits (Yuji's Shrine).");
            SoulSplitDaze = Config.Bind(sp, "SoulSplitDazeSeconds", 0.35f,
                "Soul-Piercing Fist: seconds the split soul can't act.");
            var am = CfgName.Clean("Kashimo - Mythical Beast Amber");
            // BulletSpeedMultiplier is described as read when the game starts. The homing entries
            // below limit turning to 240 degrees per second inside a 75-degree cone and a 16-unit
            // range.
            AmberBulletSpeed = Config.Bind(am, "BulletSpeedMultiplier", 1.25f,
                "Mythical Beast Amber: bullet speed multiplier (read when the game starts).");
            AmberChargeSeconds = Config.Bind(am, "ChargeSeconds", 2f,
                "Mythical Beast Amber: an enemy your bullets hit stays charged this long.");
            AmberTurnRate = Config.Bind(am, "HomingTurnRate", 240f,
                "Mythical Beast Amber: degrees per second your bullets turn toward a charged enemy.");
            AmberCone = Config.Bind(am, "HomingCone", 75f,
                "Mythical Beast Amber: bullets only home on charged enemies within this many degrees of their path.");
            AmberHomingRange = Config.Bind(am, "HomingRange", 16f,
                "Mythical Beast Amber: bullets only home on charged enemies this close.");
            // AmberHealthFraction is a fraction of max health. A 100-health player transforms at
            // 40 or below, once per point, for 3 s.
            AmberHealthFraction = Config.Bind(am, "TransformBelowHealth", 0.4f,
                "Mythical Beast Amber: once per point, dropping to this fraction of your max health transforms you.");
            AmberSeconds = Config.Bind(am, "TransformSeconds", 3f,
                "Mythical Beast Amber: how long the transformation lasts.");
            AmberBulletDamage = Config.Bind(am, "TransformBulletDamage", 1.4f,
                "Mythical Beast Amber: bullet damage multiplier while transformed.");
            AmberMoveSpeed = Config.Bind(am, "TransformMoveSpeed", 1.4f,
                "Mythical Beast Amber: movement multiplier while transformed.");
            AmberShock = Config.Bind(am, "TransformShockSeconds", 0.25f,
                "Mythical Beast Amber: while transformed your bullet hits stun this long.");
            AmberShockCooldown = Config.Bind(am, "TransformShockCooldown", 0.7f,
                "Mythical Beast Amber: seconds before the same enemy can be shocked again.");
            // The aura deals 5 every 0.25 s, 20 per second, to enemies within 4 units while
            // transformed.
            AmberAuraRadius = Config.Bind(am, "AuraRadius", 4f,
                "Mythical Beast Amber: while transformed, enemies this close are shocked by your aura.");
            AmberAuraDamage = Config.Bind(am, "AuraDamage", 5f,
                "Mythical Beast Amber: aura damage per tick.");
            AmberAuraInterval = Config.Bind(am, "AuraInterval", 0.25f,
                "Mythical Beast Amber: seconds between aura ticks.");
            var maki = CfgName.Clean("Maki - Awakened Restriction");
            // Damage and speed multipliers are described as read at game start. MakiExtraDashes is
            // an int added to Heavenly Restriction's charges, so the default 2 becomes 3.
            MakiBulletDamage = Config.Bind(maki, "BulletDamageMultiplier", 1.2f,
                "Awakened Restriction: bullet damage multiplier (read when the game starts).");
            MakiBulletSpeed = Config.Bind(maki, "BulletSpeedMultiplier", 1.25f,
                "Awakened Restriction: bullet speed multiplier (read when the game starts).");
            MakiExtraDashes = Config.Bind(maki, "ExtraDashCharges", 1,
                "Awakened Restriction: Heavenly Restriction dash charges added (5 at most in all).");
            MakiResistBonus = Config.Bind(maki, "TechniqueResistBonus", 0.25f,
                "Awakened Restriction: added to Heavenly Restriction's technique damage resistance (0.4 -> 0.65; 0.9 at most).");
            MakiPostDashWindow = Config.Bind(maki, "PostDashShotSeconds", 0.6f,
                "Awakened Restriction: shots fired this soon after a dash ends hit harder.");
            MakiPostDashDamage = Config.Bind(maki, "PostDashShotDamage", 1.4f,
                "Awakened Restriction: damage multiplier of those shots.");
            var fr = CfgName.Clean("Uraume - Ice Formation");
            // Each frost stack slows by 0.12. At the default 3 hits to freeze, an enemy is 24%
            // slower after two hits, then frozen on the third.
            FrostChill = Config.Bind(fr, "ChillPerHit", 0.12f,
                "Ice Formation: each frost stack slows the enemy this much.");
            FrostHitsToFreeze = Config.Bind(fr, "HitsToFreeze", 3,
                "Ice Formation: bullet hits (within StackWindowSeconds) that freeze the enemy solid (2 to 6).");
            FrostWindow = Config.Bind(fr, "StackWindowSeconds", 2.5f,
                "Ice Formation: frost stacks fade after this long without a hit.");
            FrostFreeze = Config.Bind(fr, "FreezeSeconds", 0.7f,
                "Ice Formation: seconds a frozen enemy can't act (gravity still pulls).");
            // Freeze time grows 0.15 s per extra copy, described as capped at 1.2 s. Three copies
            // give 0.7 + 0.3 = 1.0 s.
            FrostFreezePerCopy = Config.Bind(fr, "FreezeSecondsPerExtraCopy", 0.15f,
                "Ice Formation: freeze time added per extra copy (1.2s at most).");
            FrostImmunity = Config.Bind(fr, "ImmunitySeconds", 1.5f,
                "Ice Formation: after thawing, how long before that enemy can be chilled again.");
            var ic = CfgName.Clean("Uraume - Icefall");
            // The spike follows a freeze after 0.15 s. Its damage grows 10 per extra copy, so two
            // copies deal 40.
            IcefallDamage = Config.Bind(ic, "SpikeDamage", 30f,
                "Icefall: damage of the ice spike that erupts under a foe you freeze.");
            IcefallDamagePerCopy = Config.Bind(ic, "SpikeDamagePerExtraCopy", 10f,
                "Icefall: spike damage added per extra copy.");
            IcefallLaunch = Config.Bind(ic, "LaunchSpeed", 30f,
                "Icefall: speed the spike throws the foe up at.");
            IcefallDelay = Config.Bind(ic, "DelaySeconds", 0.15f,
                "Icefall: seconds between the freeze and the spike.");
            var ch = CfgName.Clean("Choso - Blood Supernova");
            // SupernovaOrbs is an int, described as 3 to 10. At the defaults six shards of 7 deal
            // up to 42 to one enemy, and each extra copy adds 2 per shard.
            SupernovaOrbs = Config.Bind(ch, "OrbsPerBurst", 6,
                "Blood Supernova: blood orbs (one per shot) that burst at once (3 to 10).");
            SupernovaDamage = Config.Bind(ch, "ShardDamage", 7f,
                "Blood Supernova: damage of each blood shard.");
            SupernovaDamagePerCopy = Config.Bind(ch, "ShardDamagePerExtraCopy", 2f,
                "Blood Supernova: shard damage added per extra copy.");
            SupernovaWidth = Config.Bind(ch, "ShardWidth", 0.3f,
                "Blood Supernova: width of each shard (drawn exactly this wide).");
            SupernovaRange = Config.Bind(ch, "Range", 22f,
                "Blood Supernova: the burst waits for an enemy in sight this close; shards fly this far (walls stop them).");
            SupernovaSpread = Config.Bind(ch, "SpreadDegrees", 30f,
                "Blood Supernova: the shards fan out over this many degrees around the enemy.");
            // OrbInterval limits orbs to one per 0.12 s, so the pellets of a single shotgun blast
            // add only one orb.
            SupernovaOrbInterval = Config.Bind(ch, "OrbInterval", 0.12f,
                "Blood Supernova: at most one orb per this many seconds (so a shotgun blast is one orb).");
            var ha = CfgName.Clean("Hana - Jacob's Ladder");
            // Block calls a ladder at most every 6 s. Each column is 2 × 1.8 = 3.6 units wide and
            // lands 0.4 s after it appears.
            LadderCooldown = Config.Bind(ha, "CooldownSeconds", 6f,
                "Jacob's Ladder: seconds between ladders (block calls one).");
            LadderRange = Config.Bind(ha, "Range", 18f,
                "Jacob's Ladder: light falls on every enemy this close.");
            LadderDelay = Config.Bind(ha, "DelaySeconds", 0.4f,
                "Jacob's Ladder: warning time before the light lands (step out of the column to dodge).");
            LadderHalfWidth = Config.Bind(ha, "ColumnHalfWidth", 1.8f,
                "Jacob's Ladder: half the width of each column of light.");
            LadderDamage = Config.Bind(ha, "Damage", 18f,
                "Jacob's Ladder: damage of the light (unblockable).");
            // The default 2.5 s of nullify is over the 1 s the description gives for collapsing an
            // enemy's domain.
            LadderNullify = Config.Bind(ha, "NullifySeconds", 2.5f,
                "Jacob's Ladder: the light switches the enemy's techniques off this long (over 1s also collapses their domain).");
        }

        // Domains, counters, more characters and gun passives.
        void BindCountersAndCharacters()
        {
            // These helpers run in this fixed order, and each binds only its own group. They all
            // finish before Awake calls BindManga and the version reset.
            BindDomainRules();
            BindReworkedDomains();
            BindNewDomains();
            BindCounters();
            BindNewCharacters();
            BindGunPasses();
        }

        void BindDomainRules()
        {
            // Damage dealt counts fully and damage taken counts half. Dealing 100 and taking 60
            // gives 100 + 30 = 130 of the 160 needed. The overflow lets dealt damage push the
            // meter to 160 × 1.5 = 240.
            DomainMeter = Config.Bind("Domains", "EnergyNeeded", 160f,
                "Cursed energy needed to cast a domain (damage dealt counts fully, damage taken counts half).");
            DomainStartEnergy = Config.Bind("Domains", "StartingEnergyFraction", 0.4f,
                "A newly taken domain card starts with this much of its energy.");
            DomainOverflow = Config.Bind("Domains", "OverflowFraction", 0.5f,
                "Damage dealt keeps filling a full meter by up to this fraction more; the overflow makes your domain stronger in a clash.");
            // The radius is given for a 71×40 map. With ScaleWithMap on, a map 80 tall would scale
            // it by 80 / 40 = 2, held to DomainMaxMapScale 1.8, for 36.
            DomainBaseRadius = Config.Bind("Domains", "Radius", 20f,
                "Barrier radius on a normal 71x40 map (20 covers roughly half of it). 0.7: 9-11.");
            DomainScaleWithMap = Config.Bind("Domains", "ScaleWithMap", true,
                "Bigger maps (MapsExtended) scale the radius by map height / 40.");
            DomainMaxMapScale = Config.Bind("Domains", "MaxMapScale", 1.8f,
                "Most the map can scale the radius.");
            DomainOpenSeconds = Config.Bind("Domains", "OpenSeconds", 0.2f,
                "Seconds for the barrier to expand to full size after the cast.");
            // The sure-hit goes live 0.3 s after the cast. The description caps this delay at
            // 0.35.
            DomainSureHitDelay = Config.Bind("Domains", "SureHitDelaySeconds", 0.3f,
                "Seconds from the cast to the sure-hit going live (never more than 0.35).");
            DomainTrap = Config.Bind("Domains", "TrapEnemies", true,
                "Closed barriers keep enemies inside them until they close (Malevolent Shrine is open: no trap).");
            DomainShowNames = Config.Bind("Domains", "ShowDomainNames", true,
                "Show the domain's name over the barrier when it opens.");
            DomainWorldOpacity = Config.Bind("Domains", "InnerWorldOpacity", 0.8f,
                "Opacity of every domain's inner world (0 to 1). Lower it if players are hard to see inside a domain.");
            // If clash powers differ by less than 0.5, say 3.2 against 3.5, both domains weaken to
            // 0.55 strength and 0.6 of their remaining time. At 3.0 against 3.6 the weaker one
            // collapses.
            DomainClashTie = Config.Bind("Domains", "ClashTieMargin", 0.5f,
                "Two overlapping domains whose clash power differs by less than this weaken each other; otherwise the weaker one collapses.");
            DomainClashWeaken = Config.Bind("Domains", "ClashWeakenMultiplier", 0.55f,
                "Sure-hit strength of both domains after a tied clash.");
            DomainClashDuration = Config.Bind("Domains", "ClashDurationMultiplier", 0.6f,
                "Remaining time of both domains after a tied clash.");
        }

        void BindReworkedDomains()
        {
            // At the defaults a 2.4 s barrier pulsing every 0.3 s fits about eight 6-damage
            // pulses, around 48, before the 45-damage detonation. Granite Blast is described as
            // adding 25%.
            KilotonSeconds = Config.Bind("Domain - Kiloton", "Seconds", 2.4f,
                "100,000 Kiloton Nuke: how long the barrier holds; it detonates as it closes.");
            KilotonPulseDamage = Config.Bind("Domain - Kiloton", "BeamPulseDamage", 6f,
                "Damage of each beam pulse on every enemy inside.");
            KilotonPulseInterval = Config.Bind("Domain - Kiloton", "BeamPulseInterval", 0.3f,
                "Seconds between beam pulses.");
            KilotonFinalDamage = Config.Bind("Domain - Kiloton", "DetonationDamage", 45f,
                "Damage of the closing detonation on every enemy still inside.");
            KilotonGraniteBonus = Config.Bind("Domain - Kiloton", "GraniteBlastBonus", 0.25f,
                "Extra damage with Granite Blast (0.25 = +25%).");
            KilotonKnockback = Config.Bind("Domain - Kiloton", "DetonationKnockback", 2500f,
                "Knockback of the closing detonation.");
            // Per the descriptions, the open shrine covers 20 × 1.2 = 24 units and slashes every
            // 0.2 s. That is about 15 slashes of 4.5, around 67.5 damage, over 3 s, and Dismantle
            // adds 25%.
            ShrineSeconds = Config.Bind("Domain - Malevolent Shrine", "Seconds", 3f,
                "Malevolent Shrine: how long it stays open.");
            ShrineRadiusMult = Config.Bind("Domain - Malevolent Shrine", "RadiusMultiplier", 1.2f,
                "An open domain (no barrier, no trap): its radius is the domain radius times this.");
            ShrineInterval = Config.Bind("Domain - Malevolent Shrine", "SlashInterval", 0.2f,
                "Seconds between slashes on every enemy inside.");
            ShrineDamage = Config.Bind("Domain - Malevolent Shrine", "SlashDamage", 4.5f,
                "Damage per slash (Cleave and Dismantle).");
            ShrineFugaFinale = Config.Bind("Domain - Malevolent Shrine", "FugaFinaleDamage", 30f,
                "With Fuga: the shrine closes with a storm of flame arrows on everyone inside.");
            ShrineDismantleBonus = Config.Bind("Domain - Malevolent Shrine", "DismantleBonus", 0.25f,
                "With Dismantle: slash damage bonus (0.25 = +25%).");
            // Freeze grows 0.3 s per other Gojo path card. With all three, it is 1.6 + 0.9 = 2.5
            // s, just under the 2.6 ceiling. Frozen enemies take 25% more damage.
            VoidFreeze = Config.Bind("Domain - Unlimited Void", "FreezeSeconds", 1.6f,
                "Unlimited Void: seconds everyone caught is frozen. 0.7: 2.5 in a far smaller area.");
            VoidPerPath = Config.Bind("Domain - Unlimited Void", "SecondsPerGojoPath", 0.3f,
                "Extra freeze per other Gojo path card (Blue, Red, Hollow Purple).");
            VoidMaxFreeze = Config.Bind("Domain - Unlimited Void", "MaxFreezeSeconds", 2.6f,
                "Longest freeze.");
            VoidDamageTaken = Config.Bind("Domain - Unlimited Void", "DamageTakenBonus", 0.25f,
                "Frozen enemies take this much more damage from everything.");
            // Inside the garden, enemies move 45% slower, the caster 30% faster, and the sink pull
            // of 45 units per second squared adds to gravity.
            GardenDuration = Config.Bind("Domain - Chimera Garden", "Seconds", 3.5f,
                "Chimera Shadow Garden: how long the barrier holds.");
            GardenSlow = Config.Bind("Domain - Chimera Garden", "EnemySlow", 0.45f,
                "Enemies sinking in the shadow move this much slower.");
            GardenSink = Config.Bind("Domain - Chimera Garden", "SinkAcceleration", 45f,
                "The shadow drags enemies down (units/s^2 on top of gravity): jumps barely leave the floor.");
            GardenCasterSpeed = Config.Bind("Domain - Chimera Garden", "CasterSpeedBonus", 0.3f,
                "Your movement speed bonus inside.");
            // When the caster owns Nue, the dog interval shortens from 0.6 s to 0.5 s and Nue
            // dives every 1.2 s.
            GardenDogInterval = Config.Bind("Domain - Chimera Garden", "DogInterval", 0.6f,
                "Seconds between Divine Dogs rising under an enemy.");
            GardenNueDogInterval = Config.Bind("Domain - Chimera Garden", "DogIntervalWithNue", 0.5f,
                "Seconds between Divine Dogs when you own Nue.");
            GardenNueInterval = Config.Bind("Domain - Chimera Garden", "NueInterval", 1.2f,
                "Seconds between Nue dives when you own Nue.");
            GardenDogDamage = Config.Bind("Domain - Chimera Garden", "DogDamage", 15f,
                "Bite damage of the garden's dogs.");
            GardenGrabInterval = Config.Bind("Domain - Chimera Garden", "ShadowGrabInterval", 0.9f,
                "Seconds between shadow hands grabbing every enemy inside.");
            GardenGrabDamage = Config.Bind("Domain - Chimera Garden", "ShadowGrabDamage", 7f,
                "Damage of each shadow grab.");
            // Moon Palace lasts 3 s, plus 0.5 s per Naobito path card, so 4 s with both.
            MoonSeconds = Config.Bind("Domain - Moon Palace", "Seconds", 3f,
                "Moon Palace: how long the palace stays open.");
            MoonSecondsPerPath = Config.Bind("Domain - Moon Palace", "SecondsPerPathCard", 0.5f,
                "Extra seconds per Naobito path card (24 Frames, Frame Shatter).");
            // Speed is measured 24 times a second. An enemy moving at 10 units per second goes 7.5
            // units past the 2.5 allowance each second, and at 2.2 per unit takes 16.5 damage per
            // second. That is well under the 110 cap, and path cards add 25% each.
            MoonSafeSpeed = Config.Bind("Domain - Moon Palace", "SafeSpeed", 2.5f,
                "Enemies inside moving slower than this (units/s, measured 24 times a second) are safe; faster tears them.");
            MoonTearDamage = Config.Bind("Domain - Moon Palace", "TearDamagePerUnit", 2.2f,
                "Damage per unit an enemy moves beyond what SafeSpeed allows. 0.7: 2.5.");
            MoonTearPerPath = Config.Bind("Domain - Moon Palace", "TearDamagePerPathCard", 0.25f,
                "Tear damage bonus per Naobito path card (0.25 = +25%).");
            MoonTearCap = Config.Bind("Domain - Moon Palace", "MaxTearDamagePerSecond", 110f,
                "Most tear damage one enemy takes per second.");
            MoonCasterSpeed = Config.Bind("Domain - Moon Palace", "CasterSpeedBonus", 0.4f,
                "Your walking speed bonus while it's open.");
            MoonFrames24Speed = Config.Bind("Domain - Moon Palace", "CasterSpeedBonusWith24Frames", 0.2f,
                "Extra walking speed with 24 Frames.");
            MoonShatterFrame = Config.Bind("Domain - Moon Palace", "ShatterFrameSeconds", 0.35f,
                "With Frame Shatter: every enemy it tore is framed this long as it closes, then the frame shatters.");
        }

        void BindNewDomains()
        {
            // SelfStacksToBurst is an int. Touches every 0.5 s each add a stack, so at the default
            // 4 a soul transfigures by the fourth touch, about 2 s in, unless bullet hits add
            // stacks sooner.
            SelfSeconds = Config.Bind("Domain - Self-Embodiment", "Seconds", 3f,
                "Self-Embodiment of Perfection: how long the barrier holds.");
            SelfTouchInterval = Config.Bind("Domain - Self-Embodiment", "TouchInterval", 0.5f,
                "Seconds between the hands touching every enemy inside.");
            SelfTouchDamage = Config.Bind("Domain - Self-Embodiment", "TouchDamage", 7f,
                "Damage of each touch (each one also adds a transfiguration stack).");
            SelfStacksToBurst = Config.Bind("Domain - Self-Embodiment", "StacksToTransfigure", 4,
                "Stacks (from touches and Idle Transfiguration hits) that transfigure the soul.");
            SelfBurstDamage = Config.Bind("Domain - Self-Embodiment", "TransfigureDamage", 30f,
                "Damage when a soul is transfigured.");
            SelfBurstLock = Config.Bind("Domain - Self-Embodiment", "TransfigureLockSeconds", 0.5f,
                "Seconds a transfigured enemy can't act.");
            // At the defaults, heat ticks every 0.25 s for 3 s, about 12 ticks of 4, around 48
            // damage. Geysers of 12 come every 0.9 s. Owning Maximum: Meteor adds a 35-damage
            // finale.
            CoffinSeconds = Config.Bind("Domain - Iron Mountain Coffin", "Seconds", 3f,
                "Coffin of the Iron Mountain: how long the barrier holds.");
            CoffinHeatInterval = Config.Bind("Domain - Iron Mountain Coffin", "HeatInterval", 0.25f,
                "Seconds between heat ticks on every enemy inside.");
            CoffinHeatDamage = Config.Bind("Domain - Iron Mountain Coffin", "HeatDamage", 4f,
                "Damage of each heat tick.");
            CoffinGeyserInterval = Config.Bind("Domain - Iron Mountain Coffin", "GeyserInterval", 0.9f,
                "Seconds between lava geysers erupting under every enemy inside.");
            CoffinGeyserDamage = Config.Bind("Domain - Iron Mountain Coffin", "GeyserDamage", 12f,
                "Damage of a lava geyser.");
            CoffinGeyserLaunch = Config.Bind("Domain - Iron Mountain Coffin", "GeyserLaunchSpeed", 22f,
                "Upward speed a geyser throws enemies at.");
            CoffinMeteorFinale = Config.Bind("Domain - Iron Mountain Coffin", "MeteorFinaleDamage", 35f,
                "With Maximum: Meteor: a meteor crashes onto everyone inside as it closes.");
            // Fish every 0.15 s over 3 s come to about 20 fish of 2.5, around 50 damage. Death
            // Swarm adds 30%, and a 25-damage wave closes the domain.
            SkandhaSeconds = Config.Bind("Domain - Horizon of Skandha", "Seconds", 3f,
                "Horizon of the Captivating Skandha: how long the barrier holds.");
            SkandhaFishInterval = Config.Bind("Domain - Horizon of Skandha", "FishInterval", 0.15f,
                "Seconds between shikigami fish darting at every enemy inside.");
            SkandhaFishDamage = Config.Bind("Domain - Horizon of Skandha", "FishDamage", 2.5f,
                "Damage per fish.");
            SkandhaSwarmBonus = Config.Bind("Domain - Horizon of Skandha", "DeathSwarmBonus", 0.3f,
                "With Death Swarm: fish damage bonus (0.3 = +30%).");
            SkandhaWaveDamage = Config.Bind("Domain - Horizon of Skandha", "TidalWaveDamage", 25f,
                "As it closes a tidal wave crashes over everyone inside.");
            SkandhaWaveLaunch = Config.Bind("Domain - Horizon of Skandha", "TidalWaveLaunchSpeed", 26f,
                "Speed the wave throws enemies at.");
            // The reels spin 1.1 s of the 2.6 s barrier. A jackpot, at chance 0.35, heals 45 per
            // second for 4 s, 180 in all. A miss refunds half the meter.
            GambleSeconds = Config.Bind("Domain - Idle Death Gamble", "Seconds", 2.6f,
                "Idle Death Gamble: how long the barrier holds.");
            GambleSpinSeconds = Config.Bind("Domain - Idle Death Gamble", "SpinSeconds", 1.1f,
                "Seconds the reels spin before the result.");
            GambleJackpotChance = Config.Bind("Domain - Idle Death Gamble", "JackpotChance", 0.35f,
                "Chance the spin hits the jackpot (decided by the caster's game, shown to everyone).");
            GambleJackpotSeconds = Config.Bind("Domain - Idle Death Gamble", "JackpotSeconds", 4f,
                "How long the jackpot lasts (it outlives the barrier).");
            GambleJackpotHeal = Config.Bind("Domain - Idle Death Gamble", "JackpotHealPerSecond", 45f,
                "Health regenerated per second during the jackpot.");
            GambleJackpotDamage = Config.Bind("Domain - Idle Death Gamble", "JackpotBulletDamage", 1.35f,
                "Bullet damage multiplier during the jackpot (and your gun never needs to reload).");
            GambleBallInterval = Config.Bind("Domain - Idle Death Gamble", "BallInterval", 0.3f,
                "Seconds between pachinko balls pelting every enemy inside.");
            GambleBallDamage = Config.Bind("Domain - Idle Death Gamble", "BallDamage", 3f,
                "Damage per pachinko ball.");
            GambleMissRefund = Config.Bind("Domain - Idle Death Gamble", "MissRefund", 0.5f,
                "A missed spin refunds this fraction of the meter.");
            // TrialLength is the trial itself, inside the 2.4 s barrier. Confiscation then lasts 4
            // s for techniques and 1.6 s for the gun.
            TrialSeconds = Config.Bind("Domain - Deadly Sentencing", "Seconds", 2.4f,
                "Deadly Sentencing: how long the barrier holds.");
            TrialLength = Config.Bind("Domain - Deadly Sentencing", "TrialSeconds", 0.9f,
                "Seconds of the trial (no violence: the accused can't shoot or block) before the verdict.");
            TrialGuiltyBase = Config.Bind("Domain - Deadly Sentencing", "GuiltyChance", 0.55f,
                "Base chance of a guilty verdict.");
            // The guilty chance grows with damage the accused dealt you this point. At 50 damage
            // it is 0.55 + 0.3 = 0.85, while 70 damage gives 0.97, held at the 95% cap.
            TrialEvidence = Config.Bind("Domain - Deadly Sentencing", "GuiltyPerDamage", 0.006f,
                "Guilty chance added per point of damage the accused dealt you this point (capped at 95%).");
            TrialConfiscate = Config.Bind("Domain - Deadly Sentencing", "ConfiscationSeconds", 4f,
                "Guilty: the accused's techniques are confiscated (nullified) this long.");
            TrialSilence = Config.Bind("Domain - Deadly Sentencing", "GunConfiscationSeconds", 1.6f,
                "Guilty: their gun is confiscated (can't shoot or block) this long.");
            TrialDeathSeconds = Config.Bind("Domain - Deadly Sentencing", "DeathPenaltySeconds", 4f,
                "With Executioner's Sword: how long the death penalty lasts (round format: effects last 1-4s).");
            TrialDeathBonus = Config.Bind("Domain - Deadly Sentencing", "DeathPenaltyBonus", 1.5f,
                "Death penalty: your bullet hits on the convicted deal this much extra (1.5 = +150%).");
            TrialAcquitRefund = Config.Bind("Domain - Deadly Sentencing", "NotGuiltyRefund", 0.5f,
                "Not guilty: this fraction of the meter comes back.");
            // Copied techniques strike every 0.45 s for 9 each, about six strikes in 3 s. Rika
            // strikes every 1.2 s with her own damage.
            LoveSeconds = Config.Bind("Domain - Mutual Love", "Seconds", 3f,
                "Authentic Mutual Love: how long the barrier holds.");
            LoveStrikeInterval = Config.Bind("Domain - Mutual Love", "StrikeInterval", 0.45f,
                "Seconds between copied techniques striking every enemy inside.");
            LoveStrikeDamage = Config.Bind("Domain - Mutual Love", "StrikeDamage", 9f,
                "Damage of each copied technique.");
            LoveRikaInterval = Config.Bind("Domain - Mutual Love", "RikaInterval", 1.2f,
                "Seconds between Rika's strikes inside (Rika's own damage).");
            // Womb gravity of 70 units per second squared is well above Chimera Garden's 45 sink.
            // Crush ticks of 4 come every 0.3 s after a 15-damage slam.
            WombSeconds = Config.Bind("Domain - Womb Profusion", "Seconds", 2.6f,
                "Womb Profusion: how long the barrier holds.");
            WombGravity = Config.Bind("Domain - Womb Profusion", "GravityAcceleration", 70f,
                "Extra downward pull on every enemy inside (units/s^2): they're pinned to the floor.");
            WombCrushInterval = Config.Bind("Domain - Womb Profusion", "CrushInterval", 0.3f,
                "Seconds between gravity crush ticks.");
            WombCrushDamage = Config.Bind("Domain - Womb Profusion", "CrushDamage", 4f,
                "Damage of each crush tick.");
            WombSlamDamage = Config.Bind("Domain - Womb Profusion", "SlamDamage", 15f,
                "Damage of the first slam when the sure-hit lands.");
        }

        void BindCounters()
        {
            // This da local holds the Domain Amplification label. BindNewCharacters has its own da
            // local for Disaster Tides, a separate variable and section.
            var sc = CfgName.Clean("Counter - Simple Domain");
            // SimpleReduction cuts sure-hit damage by half at 0.5, so a 10-damage sure-hit deals
            // 5. HoldFactor halves freezes and similar holds: a 1.6 s Unlimited Void freeze lasts
            // 0.8 s.
            SimpleReduction = Config.Bind(sc, "SureHitReduction", 0.5f,
                "Simple Domain: sure-hit damage you take is cut by this much.");
            SimpleFreezeFactor = Config.Bind(sc, "HoldFactor", 0.5f,
                "Simple Domain: domain freezes, verdicts and gravity hold you this much as long.");
            SimpleBlockCooldown = Config.Bind(sc, "BlockCooldownMultiplier", 0.85f,
                "Simple Domain: block cooldown multiplier (read when the game starts).");
            var wb = CfgName.Clean("Counter - Hollow Wicker Basket");
            // Block weaves the basket for 2.5 s, and weaves are at least 6 s apart per the
            // descriptions.
            BasketSeconds = Config.Bind(wb, "Seconds", 2.5f,
                "Hollow Wicker Basket: block to weave it; for this long sure-hits and JJK technique hits can't touch you.");
            BasketCooldown = Config.Bind(wb, "CooldownSeconds", 6f,
                "Hollow Wicker Basket: seconds between weaves.");
            var da = CfgName.Clean("Counter - Domain Amplification");
            AmpReduction = Config.Bind(da, "SureHitReduction", 0.3f,
                "Domain Amplification: sure-hit damage you take is cut by this much.");
            // Amplification cuts sure-hit damage by 30% and nullifies on bullet hits for 0.6 s. It
            // nullifies the same target at most every 2.5 s and adds 1 to the owner's clash power.
            AmpNullify = Config.Bind(da, "BulletNullifySeconds", 0.6f,
                "Domain Amplification: a bullet hit switches the target's techniques off this long.");
            AmpNullifyCooldown = Config.Bind(da, "BulletNullifyCooldown", 2.5f,
                "Domain Amplification: seconds before the same target can be nullified by a bullet again.");
            AmpClashPower = Config.Bind(da, "ClashPower", 1f,
                "Domain Amplification: clash power added to your own domain.");
            var fb = CfgName.Clean("Counter - Falling Blossom");
            // One sure-hit every 0.75 s is countered. Each counter deals 12 to the caster, and JJK
            // technique hits taken are cut by 15%.
            BlossomInterval = Config.Bind(fb, "CounterInterval", 0.75f,
                "Falling Blossom: one sure-hit every this many seconds is countered (negated).");
            BlossomDamage = Config.Bind(fb, "CounterDamage", 12f,
                "Falling Blossom: each counter strikes the caster for this much.");
            BlossomTechniqueReduction = Config.Bind(fb, "TechniqueReduction", 0.15f,
                "Falling Blossom: JJK technique hits you take are cut by this much.");
        }

        void BindNewCharacters()
        {
            var ma = CfgName.Clean("Mahito - Idle Transfiguration");
            // TransfigureStacks is an int, described as 2 to 8. At 3, the third hit on one enemy
            // within 4-second gaps reshapes them for 25 damage plus 8 per extra copy.
            TransfigureStacks = Config.Bind(ma, "HitsToTransfigure", 3,
                "Idle Transfiguration: bullet hits on one enemy (within WindowSeconds) that transfigure their soul (2 to 8).");
            TransfigureWindow = Config.Bind(ma, "WindowSeconds", 4f,
                "Idle Transfiguration: the stacks fade after this long without a hit.");
            TransfigureDamage = Config.Bind(ma, "TransfigureDamage", 25f,
                "Idle Transfiguration: damage when the soul is reshaped.");
            TransfigureDaze = Config.Bind(ma, "TransfigureDazeSeconds", 0.4f,
                "Idle Transfiguration: seconds the reshaped enemy can't act.");
            TransfigureDamagePerCopy = Config.Bind(ma, "TransfigureDamagePerExtraCopy", 8f,
                "Idle Transfiguration: damage added per extra copy.");
            var jo = CfgName.Clean("Jogo - Disaster Flames");
            // A hit keeps the burn going 1.5 s with a tick every 0.25 s, about six ticks of 3,
            // around 18 damage. Each extra copy adds 1 per tick.
            FlamesTick = Config.Bind(jo, "BurnTickDamage", 3f,
                "Disaster Flames: burn damage per tick on an enemy your bullets hit.");
            FlamesInterval = Config.Bind(jo, "BurnInterval", 0.25f,
                "Disaster Flames: seconds between burn ticks.");
            FlamesSeconds = Config.Bind(jo, "BurnSeconds", 1.5f,
                "Disaster Flames: how long a hit keeps them burning (a new hit refreshes it).");
            FlamesTickPerCopy = Config.Bind(jo, "BurnTickPerExtraCopy", 1f,
                "Disaster Flames: burn damage per tick added per extra copy.");
            var me = CfgName.Clean("Jogo - Maximum: Meteor");
            // Meteor recharges 5 s after a shot, per the description, then deals up to 50 within
            // 4.5 units, less toward the edge.
            MeteorRecharge = Config.Bind(me, "RechargeSeconds", 5f,
                "Maximum: Meteor: seconds until your next shot calls a meteor again.");
            MeteorDamage = Config.Bind(me, "Damage", 50f,
                "Maximum: Meteor: damage where it lands (less at the edge).");
            MeteorRadius = Config.Bind(me, "Radius", 4.5f,
                "Maximum: Meteor: blast radius.");
            MeteorLaunch = Config.Bind(me, "LaunchSpeed", 26f,
                "Maximum: Meteor: speed the blast throws enemies at.");
            // This da local is the Disaster Tides label, unrelated to BindCounters' da.
            var da = CfgName.Clean("Dagon - Disaster Tides");
            TidesKnockback = Config.Bind(da, "KnockbackMultiplier", 1.4f,
                "Disaster Tides: bullet knockback multiplier (read when the game starts).");
            TidesSlow = Config.Bind(da, "SoakSlow", 0.25f,
                "Disaster Tides: an enemy your bullets hit is soaked and moves this much slower.");
            TidesSoakSeconds = Config.Bind(da, "SoakSeconds", 1.5f,
                "Disaster Tides: how long the soak lasts.");
            var ds = CfgName.Clean("Dagon - Death Swarm");
            // SwarmBullets is an int of extra bullets per shot. It and SwarmDamage are described
            // as read at game start, while the fish homing values follow it.
            SwarmBullets = Config.Bind(ds, "ExtraBullets", 2,
                "Death Swarm: extra bullets (fish) per shot (read when the game starts).");
            SwarmDamage = Config.Bind(ds, "DamageMultiplier", 0.75f,
                "Death Swarm: bullet damage multiplier (read when the game starts).");
            SwarmTurnRate = Config.Bind(ds, "FishTurnRate", 110f,
                "Death Swarm: degrees per second a fish turns toward its prey.");
            SwarmCone = Config.Bind(ds, "FishCone", 50f,
                "Death Swarm: fish only chase enemies within this many degrees of their path.");
            SwarmRange = Config.Bind(ds, "FishRange", 14f,
                "Death Swarm: fish only chase enemies this close.");
            // SwordDamage belongs to Executioner's Sword, not the Extermination Sword fields
            // above. The description doubles its 55 on a target under the death penalty, giving
            // 110.
            var hi = CfgName.Clean("Higuruma - Executioner's Sword");
            SwordRecharge = Config.Bind(hi, "RechargeSeconds", 6f,
                "Executioner's Sword: seconds until your next shot carries the sword again.");
            SwordDamage = Config.Bind(hi, "Damage", 55f,
                "Executioner's Sword: extra damage when that shot hits (doubled on someone under the death penalty).");
            var yu = CfgName.Clean("Yuta - Copy Technique");
            // CopyEvery is an int, described as 2 to 8, so at 3 every third hit on an enemy
            // carries a Cursed Speech.
            CopyEvery = Config.Bind(yu, "HitsPerSpeech", 3,
                "Copy Technique: every this-many-th bullet hit on an enemy carries a copied Cursed Speech (2 to 8).");
            CopyLock = Config.Bind(yu, "DontMoveSeconds", 0.5f,
                "Copy Technique: 'Don't move!' holds the enemy this long.");
            CopyBlastSpeed = Config.Bind(yu, "BlastAwaySpeed", 28f,
                "Copy Technique: 'Blast away!' throws the enemy at this speed.");
            CopyBlastDamage = Config.Bind(yu, "BlastAwayDamage", 10f,
                "Copy Technique: 'Blast away!' damage.");
            var rk = CfgName.Clean("Yuta - Rika");
            // Rika strikes the nearest enemy within 10 units every 2.5 s, with 20 damage plus 8
            // per extra copy.
            RikaInterval = Config.Bind(rk, "StrikeInterval", 2.5f,
                "Rika: seconds between her strikes on the nearest enemy.");
            RikaDamage = Config.Bind(rk, "StrikeDamage", 20f,
                "Rika: damage of each strike.");
            RikaRange = Config.Bind(rk, "Reach", 10f,
                "Rika: she strikes enemies this close to you.");
            RikaLaunch = Config.Bind(rk, "LaunchSpeed", 22f,
                "Rika: speed her strike throws the enemy at.");
            RikaDamagePerCopy = Config.Bind(rk, "StrikeDamagePerExtraCopy", 8f,
                "Rika: strike damage added per extra copy.");
            var ker = CfgName.Clean("Kenjaku - Spirit Manipulation");
            // SpiritMax is an int, described as 1 to 10. A full six spirits fed into Uzumaki give
            // 20 + 6 × 10 = 80 beam damage at the defaults.
            SpiritMax = Config.Bind(ker, "MaxSpirits", 6,
                "Spirit Manipulation: most cursed spirits you can hold (1 to 10). Each bullet hit captures one.");
            SpiritRelease = Config.Bind(ker, "ReleaseInterval", 2.2f,
                "Spirit Manipulation: seconds between spirits flying out at the nearest enemy.");
            SpiritDamage = Config.Bind(ker, "SpiritDamage", 12f,
                "Spirit Manipulation: damage of a spirit.");
            SpiritRange = Config.Bind(ker, "SpiritRange", 16f,
                "Spirit Manipulation: spirits only go for enemies this close.");
            var uz = CfgName.Clean("Kenjaku - Maximum: Uzumaki");
            // Uzumaki needs at least one spirit. With a single spirit the beam deals 20 + 10 = 30.
            UzumakiRecharge = Config.Bind(uz, "RechargeSeconds", 6f,
                "Maximum: Uzumaki: seconds until your next shot can fire it again (needs at least one spirit).");
            UzumakiBase = Config.Bind(uz, "BaseDamage", 20f,
                "Maximum: Uzumaki: beam damage.");
            UzumakiPerSpirit = Config.Bind(uz, "DamagePerSpirit", 10f,
                "Maximum: Uzumaki: damage added per spirit it consumes.");
            UzumakiWidth = Config.Bind(uz, "Width", 0.8f,
                "Maximum: Uzumaki: beam width (drawn exactly this wide).");
            UzumakiRange = Config.Bind(uz, "Range", 30f,
                "Maximum: Uzumaki: beam length (walls stop it).");
            var dis = CfgName.Clean("Sukuna - Dismantle");
            // Both Dismantle values are multipliers described as read at game start.
            DismantleDamage = Config.Bind(dis, "DamageMultiplier", 0.85f,
                "Dismantle: bullet damage multiplier for bullets that cut through walls (read when the game starts).");
            DismantleSpeed = Config.Bind(dis, "BulletSpeedMultiplier", 1.15f,
                "Dismantle: bullet speed multiplier (read when the game starts).");
        }

        void BindGunPasses()
        {
            // BlueCurveTurn is in degrees per second, and 0 turns curving off. At 70, a bullet
            // needs about 0.5 s to bend 35 degrees, the full cone.
            BlueCurveTurn = Config.Bind("Gojo - Limitless", "BlueBulletTurnRate", 70f,
                "Blue: your bullets curve toward the nearest enemy ahead at this many degrees per second (0 = off).");
            BlueCurveCone = Config.Bind("Gojo - Limitless", "BlueBulletCone", 35f,
                "Blue: bullets only curve toward enemies within this many degrees of their path.");
            BlueCurveRange = Config.Bind("Gojo - Limitless", "BlueBulletRange", 12f,
                "Blue: bullets only curve toward enemies this close.");
            RedBulletKnockback = Config.Bind("Gojo - Limitless", "RedBulletKnockbackMultiplier", 1.4f,
                "Red: bullet knockback multiplier (read when the game starts).");
            // A bullet hit has a 0.15 chance to call a bolt of 8 damage that stuns 0.25 s. These
            // Nue bullet entries share the raw "Megumi - Ten Shadows" section.
            NueShockChance = Config.Bind("Megumi - Ten Shadows", "NueBulletShockChance", 0.15f,
                "Nue: chance a bullet hit calls down a lightning bolt.");
            NueShockDamage = Config.Bind("Megumi - Ten Shadows", "NueBulletShockDamage", 8f,
                "Nue: lightning bolt damage.");
            NueShockLock = Config.Bind("Megumi - Ten Shadows", "NueBulletShockSeconds", 0.25f,
                "Nue: seconds the bolt stuns.");
            // Bullet hits nullify for 0.75 s, at most once per target every 3 s, in the same raw
            // "Toji Weapons" section as the spear.
            SpearBulletNullify = Config.Bind("Toji Weapons", "SpearBulletNullifySeconds", 0.75f,
                "Inverted Spear: your bullet hits switch the target's techniques off this long.");
            SpearBulletCooldown = Config.Bind("Toji Weapons", "SpearBulletNullifyCooldown", 3f,
                "Inverted Spear: seconds before the same target can be nullified by a bullet again.");
            Frames24BulletSpeed = Config.Bind("Naobito - Projection", "Frames24BulletSpeedMultiplier", 1.25f,
                "24 Frames: bullet speed multiplier (read when the game starts).");
            // LuckyHitChance defaults to 0.2. ResetConfigIfOutdated moves a version-12 file's
            // saved 0.12 up to this default, and LuckyHitBonus 1 doubles a lucky hit.
            LuckyHitChance = Config.Bind("Haruta - Miracle", "LuckyHitChance", 0.2f,
                "Lucky Streak: chance a bullet hit is a lucky hit. 0.9: 0.12 (Lucky Streak also grew the near-miss bubble then).");
            LuckyHitBonus = Config.Bind("Haruta - Miracle", "LuckyHitBonus", 1f,
                "Lucky Streak: extra damage of a lucky hit (1 = +100% of the hit).");
        }
    }
}
