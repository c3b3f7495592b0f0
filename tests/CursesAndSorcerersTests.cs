// A6 (Mahito, Jogo, Dagon, Hakari, Higuruma, Yuta, Kenjaku, Kashimo, Uraume, Hana) and B11 (the empowered shot).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using JJKCards;
using JJKCards.Core;
using JJKCards.Kits;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test gives P1 its cards, starts a point, and reads the damage P2 takes back out of the
/// event log lines.
/// </summary>
public class CursesAndSorcerersTests : MatchTest
{
    // Picks P1's cards, starts the point and gives P2 room for several hits.
    static void Start(params string[] cards)
    {
        // Each card gets its own "card 1" command, so a repeated name gives P1 more than one copy,
        // as the two Idle Transfiguration copies in the soul-stack test show.
        foreach (var c in cards) Do("card 1 " + c);
        Do("point");
        // Tough runs after "point"; the Death Swarm test runs it again after its second "point".
        Tough(P2);
    }

    /// <summary>
    /// The chained assignment sets max health and health both to 1000, so no number of hits in
    /// these tests kills P2.
    /// </summary>
    static void Tough(Player p) => p.data.maxHealth = p.data.health = 1000f;

    // P1 shoots P2 standing at (6, 0.5).
    static void Hit(string wait = "0.5") => Do("at 2 6 0.5", "aim 1 6 0.5", "shoot 1", "wait " + wait);

    // Lets the meter fill, then casts P1's domain (block pressed while fire is held), firing away from P2.
    static void Cast()
    {
        // Tests take their event mark after Cast returns, so any damage from the cast itself is
        // left out of Taken(mark).
        Do("wait 3.5", "aim 1 -20 0.5", "cast 1");
    }

    // Damage the player took from the events since the given mark.
    static List<float> Taken(int since = 0, string who = "P2") => Host.Events.Skip(since)
        .Select(e => Regex.Match(e, @"\] " + who + @" takes ([\d.]+) from")).Where(m => m.Success)
        .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();

    /// <summary>
    /// This is a plain substring check over every event after the mark.
    /// </summary>
    static bool Saw(string text, int since = 0) => Host.Events.Skip(since).Any(e => e.Contains(text));

    /// <summary>
    /// The entry is set and its old value returned, and every caller puts that value back in a
    /// finally block so later tests see the default.
    /// </summary>
    static T Cfg<T>(BepInEx.Configuration.ConfigEntry<T> e, T value) { T old = e.Value; e.Value = value; return old; }

    // ---------- one test per card ----------

    [Fact]
    public void IdleTransfigurationBurstsOnTheThirdHit()
    {
        Start("Idle Transfiguration");
        Hit(); Hit(); Hit("0.3");
        // Three bullets of 55 land, and after the third comes a 25 burst that stuns P2 and throws
        // it to the right.
        Assert.Equal(new[] { 55f, 55f, 55f, 25f }, Taken());
        Assert.True(P2.data.input.stunnedInput);
        Assert.True(Host.Vel(P2).x > 5f);
    }

    [Fact]
    public void SelfEmbodimentTouchesStackIntoATransfiguration()
    {
        Start("Idle Transfiguration", "Self-Embodiment");
        Do("at 2 0 0.5");
        Cast();
        int mark = Host.Events.Count;
        Do("wait 2");
        var hits = Taken(mark);
        // Over 2 s the domain lands at least four touches of 7, plus a 30 transfiguration.
        Assert.True(hits.Count(d => d == 7f) >= 4);
        Assert.Contains(30f, hits);
        Assert.True(Saw("P2 is locked", mark));
    }

    [Fact]
    public void DisasterFlamesBulletsTrailEmbersAndBurn()
    {
        Start("Disaster Flames");
        Do("at 2 6 0.5", "aim 1 6 0.5", "shoot 1");
        // The trail exists as soon as the shot is fired, before the bullet lands.
        Assert.NotEmpty(Object.FindObjectsOfType<EmberTrail>());
        Do("wait 2");
        var hits = Taken();
        Assert.Equal(55f, hits[0]);
        // After the 55 hit come six or seven burn ticks of 3; a further second with no damage
        // shows the burn has ended.
        Assert.InRange(hits.Count(d => d == 3f), 6, 7);
        int mark = Host.Events.Count;
        Do("wait 1");
        Assert.Empty(Taken(mark));
    }

    [Fact]
    public void MeteorFallsWhereTheEmpoweredShotLandsThenRecharges()
    {
        Start("Disaster Flames", "Maximum: Meteor");
        Do("wait 1");
        Hit("0.6");
        // Meteor damage is taken to be any hit above 20 that is not the 55 bullet, and the meteor
        // also throws P2 upward.
        var meteor = Taken().Where(d => d > 20f && d != 55f).ToList();
        Assert.Single(meteor);
        Assert.InRange(meteor[0], 25f, 50f);
        Assert.True(Host.Vel(P2).y > 3f);
        int mark = Host.Events.Count;
        Hit("1");                                     // 5 s recharge: a plain shot
        Assert.Contains(55f, Taken(mark));
        Assert.DoesNotContain(Taken(mark), d => d > 20f && d < 55f);
        // These 4 s plus the previous Hit's 1 s wait cover the 5 s recharge, so the next shot
        // brings a meteor again.
        Do("wait 4");
        mark = Host.Events.Count;
        Hit("1");
        Assert.Contains(Taken(mark), d => d > 20f && d < 55f);
    }

    [Fact]
    public void IronMountainCoffinHeatsGeysersAndEndsWithTheMeteor()
    {
        Start("Disaster Flames", "Maximum: Meteor", "Iron Mountain Coffin");
        Do("at 2 0 0.5");
        Cast();
        int mark = Host.Events.Count;
        Do("wait 3.5");
        var hits = Taken(mark);
        // Within 3.5 s the domain deals at least eight ticks of 4 and two of 12, and 35 is the
        // meteor that ends it.
        Assert.True(hits.Count(d => d == 4f) >= 8);
        Assert.True(hits.Count(d => d == 12f) >= 2);
        Assert.Contains(3f, hits);      // heat ignites with Flames
        Assert.Contains(35f, hits);
    }

    [Fact]
    public void DisasterTidesSoakSlowsTheTarget()
    {
        Start("Disaster Tides");
        // The comparison allows a tolerance of three decimal places.
        Assert.Equal(1.4f, P1.data.weaponHandler.gun.knockback, 3);
        // P2 is placed at x 2 and walks right for 0.5 s, and the distance covered is the measure.
        // Soaked, it must cover 40 to 85% of the dry distance; 1.5 s later it must be back within
        // 5%.
        float Run() { Do("at 2 2 0.5", "move 2 right 0.5"); return Pos(P2).x - 2f; }
        float dry = Run();
        Hit("0.3");
        float soaked = Run();
        Assert.InRange(soaked / dry, 0.4f, 0.85f);
        Do("wait 1.5");
        Assert.InRange(Run() / dry, 0.95f, 1.05f);
    }

    [Fact]
    public void DeathSwarmFishHomeOnTheFoe()
    {
        Start("Disaster Tides");
        Do("aim 1 6 3.5", "shoot 1", "wait 1");
        Assert.Empty(Taken());            // without the swarm the shot flies over
        Do("card 1 Death Swarm", "point", "wait 0.5");
        Tough(P2);
        Do("aim 1 6 3.5", "shoot 1");
        // One shot gives three CurveBullet objects.
        Assert.Equal(3, Object.FindObjectsOfType<CurveBullet>().Length);
        Do("wait 1");
        // 55 × 0.75 is 41.25, so the log evidently records it as 41.3, one decimal place.
        Assert.Contains(41.3f, Taken());   // 55 × 0.75
    }

    [Fact]
    public void HorizonOfSkandhaFishesThenEndsWithTheWave()
    {
        Start("Disaster Tides", "Horizon of Skandha");
        Do("at 2 0 0.5");
        Cast();
        int mark = Host.Events.Count;
        Do("wait 3.2");
        var hits = Taken(mark);
        // At least fifteen ticks of 2.5 land, the last hit is the 25 wave, and it throws P2 to the
        // right.
        Assert.True(hits.Count(d => d == 2.5f) >= 15);
        Assert.Equal(25f, hits.Last());
        Assert.True(Host.Vel(P2).x > 5f);
    }

    [Fact]
    public void IdleDeathGambleJackpotHealsBoostsAndKeepsTheGunLoaded()
    {
        // With the chance set to 1, every cast hits the jackpot.
        var chance = Cfg(Plugin.GambleJackpotChance, 1f);
        try
        {
            Start("Idle Death Gamble");
            P1.data.health = 20f;
            Do("at 2 0 0.5");
            Cast();
            int mark = Host.Events.Count;
            Do("wait 1.6");
            // At least three balls of 3 land in the first 1.6 s.
            Assert.True(Taken(mark).Count(d => d == 3f) >= 3);   // balls
            Assert.True(JackpotEffect.IsActive(P1));
            Assert.True(HP(P1) > 20f);
            mark = Host.Events.Count;
            for (int i = 0; i < 4; i++) Do("at 2 0 0.5", "aim 1 0 0.5", "shoot 1", "wait 0.3");
            // 55 × 1.35 is 74.25, which appears as 74.3, one decimal place; all four of the shots,
            // fired 0.3 s apart, must land at that value.
            Assert.Equal(4, Taken(mark).Count(d => d == 74.3f));  // 55 × 1.35, and no reload after the third
        }
        finally { Plugin.GambleJackpotChance.Value = chance; }
    }

    [Fact]
    public void DeadlySentencingConvictsOnTheEvidence()
    {
        // The guilty base is 0, so the conviction has to come from the damage P2 dealt first; the
        // acquittal test uses the same base with no damage dealt.
        var guilty = Cfg(Plugin.TrialGuiltyBase, 0f);
        try
        {
            Start("Deadly Sentencing");
            Tough(P1);
            for (int i = 0; i < 3; i++) Do("at 1 -6 0.5", "aim 2 -6 0.5", "shoot 2", "wait 0.5");  // P2 deals 165
            Do("at 2 0 0.5");
            Cast();
            Do("wait 0.6");
            // P2 is silenced during the trial, and stays silenced after the conviction nullifies
            // it.
            Assert.True(P2.data.isSilenced);          // on trial
            Do("wait 1");
            Assert.True(Nullify.IsNullified(P2));
            Assert.True(P2.data.isSilenced);
        }
        finally { Plugin.TrialGuiltyBase.Value = guilty; }
    }

    [Fact]
    public void ExecutionersSwordCutsAndCutsTheCondemnedHarder()
    {
        // A guilty base of 1 makes the trial convict.
        var guilty = Cfg(Plugin.TrialGuiltyBase, 1f);
        try
        {
            Start("Deadly Sentencing", "Executioner's Sword");
            Do("wait 1");
            Hit("0.3");
            // The empowered hit lands two 55s, the bullet and the cut, and throws P2 to the right
            // at more than 10.
            Assert.Equal(new[] { 55f, 55f }, Taken());
            Assert.True(Host.Vel(P2).x > 10f);
            Do("at 2 2 0.5");
            Cast();
            Do("wait 3.5", "at 2 2 0.5", "aim 1 2 0.5");
            Assert.True(DeathPenalty.Is(P1, P2));
            int mark = Host.Events.Count;
            Do("shoot 1", "wait 0.3");
            // Against the condemned, the same shot lands 55, then a cut of 110 (2 × 55) and one of
            // 82.5 (1.5 × 55).
            Assert.Equal(new[] { 55f, 110f, 82.5f }, Taken(mark));
        }
        finally { Plugin.TrialGuiltyBase.Value = guilty; }
    }

    [Fact]
    public void CopyTechniqueAlternatesDontMoveAndBlastAway()
    {
        Start("Copy Technique");
        // The first three-hit cycle only stuns and adds no damage beyond the three bullets.
        Hit(); Hit(); Hit("0.3");
        Assert.True(P2.data.input.stunnedInput);
        Assert.Equal(3, Taken().Count);
        Do("wait 2.5");
        Hit(); Hit(); Hit("0.3");
        // The next cycle, 2.5 s later, ends with a 10 blast that throws P2 right and upward.
        Assert.Equal(10f, Taken().Last());
        Assert.True(Host.Vel(P2).x > 15f && Host.Vel(P2).y > 0f);
    }

    [Fact]
    public void RikaStrikesTheNearestFoeInReach()
    {
        Start("Copy Technique", "Rika");
        Do("wait 1.5");
        Assert.Empty(Taken());                    // 12 away: out of reach
        Do("at 2 0 0.5", "wait 0.3");
        // Once P2 is moved beside P1, Rika strikes once for 20 and throws P2 to the right; a
        // second strike comes within the next 2.5 s.
        Assert.Equal(new[] { 20f }, Taken());
        Assert.True(Host.Vel(P2).x > 10f);
        Do("at 2 0 0.5", "wait 2.5");
        Assert.Equal(2, Taken().Count);
    }

    [Fact]
    public void MutualLoveCopiesTechniquesAndRikaStrikes()
    {
        Start("Copy Technique", "Rika", "Mutual Love");
        Do("at 2 0 0.5");
        Cast();
        int mark = Host.Events.Count;
        Do("wait 3");
        var hits = Taken(mark);
        // At least five hits of 9 and two of Rika's 20s land during the domain.
        Assert.True(hits.Count(d => d == 9f) >= 5);
        Assert.True(hits.Count(d => d == 20f) >= 2);
    }

    [Fact]
    public void SpiritManipulationCapturesAndThrowsSpirits()
    {
        Start("Spirit Manipulation");
        var spirits = P1.GetComponent<SpiritManipulationEffect>();
        Hit("0.3"); Hit("0.3");
        // Each landed hit captures a spirit; within 1.5 s one spirit is thrown for 12, and after
        // P2 is put back in line the other is thrown too.
        Assert.Equal(2, spirits.Count);
        Do("wait 1.5");
        Assert.Equal(12f, Taken().Last());
        Assert.Equal(1, spirits.Count);
        Do("at 2 6 0.5", "wait 2.2");
        Assert.Equal(0, spirits.Count);
        Assert.Equal(2, Taken().Count(d => d == 12f));
    }

    [Fact]
    public void UzumakiNeedsASpiritThenSpendsThemAllInOneBeam()
    {
        Start("Spirit Manipulation", "Maximum: Uzumaki");
        Do("wait 1");
        Hit("0.3");                                   // no spirit: a plain shot
        Assert.Equal(new[] { 55f }, Taken());
        // The plain hit still captures a spirit, which the next shot's beam then spends.
        Assert.Equal(1, P1.GetComponent<SpiritManipulationEffect>().Count);
        int mark = Host.Events.Count;
        Do("at 2 6 0.5", "shoot 1");
        Assert.Equal(new[] { 30f }, Taken(mark));     // beam 20 + 10 × 1 before the bullet lands
        Assert.Equal(0, P1.GetComponent<SpiritManipulationEffect>().Count);
    }

    [Fact]
    public void WombProfusionSlamsCrushesAndPullsDown()
    {
        Start("Womb Profusion");
        Do("at 2 0 0.5");
        Cast();
        Do("wait 1", "at 2 0 8", "wait 0.1");
        Assert.True(Host.Vel(P2).y < -9f);            // plain gravity gives -5 here
        var hits = Taken();
        // The slam deals 15 first, followed by at least three crush ticks of 4.
        Assert.Equal(15f, hits[0]);
        Assert.True(hits.Count(d => d == 4f) >= 3);
    }

    [Fact]
    public void MythicalBeastAmberHomesOnChargedFoesAndTransforms()
    {
        Start("Mythical Beast Amber");
        // The shot is aimed above P2 and misses while P2 is not charged. A landed Hit charges P2,
        // after which the same high shot homes in and lands.
        Do("at 2 6 0.5", "aim 1 6 4", "shoot 1", "wait 0.6");
        Assert.Empty(Taken());                        // not charged: no homing
        Hit();
        Do("at 2 6 0.5", "aim 1 6 4", "shoot 1", "wait 0.6");
        Assert.Equal(2, Taken().Count);
        Do("wait 2");                                 // reload
        // Health is set to 39 directly, without any damage, and the transformation starts within
        // 0.1 s.
        P1.data.health = 39f;
        Do("wait 0.1");
        Assert.True(KashimoEffect.IsActive(P1));
        int mark = Host.Events.Count;
        Do("at 2 -2 0.5", "aim 1 -2 0.5", "shoot 1", "wait 0.1");
        Assert.Equal(77f, Taken(mark)[0]);            // 55 × 1.4
        Assert.True(P2.data.input.stunnedInput);
        Do("at 2 -3 0.5", "wait 0.5");
        // The aura deals 5 to P2 standing one unit away.
        Assert.Contains(5f, Taken(mark));             // aura
        Do("wait 3");
        Assert.False(KashimoEffect.IsActive(P1));
        P1.data.health = 20f;
        Do("wait 0.1");
        Assert.False(KashimoEffect.IsActive(P1));     // once per point
    }

    [Fact]
    public void IceFormationChillsThenFreezes()
    {
        Start("Ice Formation");
        // A 0.3 s walk, measured the same way as in the Tides test.
        float Run() { Do("at 2 2 0.5", "move 2 right 0.3"); return Pos(P2).x - 2f; }
        float dry = Run();
        Hit("0.3");
        // The first hit chills P2 and cuts its walk by more than 5%.
        Assert.True(Run() < dry * 0.95f);
        Hit("0.3");
        Assert.False(P2.data.input.stunnedInput);
        Hit("0.3");
        // The third hit freezes P2, and the freeze lifts within 0.8 s.
        Assert.True(P2.data.input.stunnedInput);
        Do("wait 0.8");
        Assert.False(P2.data.input.stunnedInput);
        Do("wait 0.95");                              // the gun has reloaded, the foe is still immune
        Hit("0.3");
        // The fourth bullet lands while P2 is immune, so it adds no frost stack.
        Assert.Equal(4, Taken().Count);
        Assert.Equal(0, Frost.Stacks(P2));            // immune for 1.5 s after the freeze
        Hit("0.3");
        Assert.Equal(1, Frost.Stacks(P2));
    }

    [Fact]
    public void IcefallRaisesASpikeUnderTheFrozen()
    {
        Start("Ice Formation", "Icefall");
        Hit(); Hit(); Hit("0.45");
        // The spike deals 30 and throws P2 upward at more than 10.
        Assert.Equal(30f, Taken().Last());
        Assert.True(Host.Vel(P2).y > 10f);
    }

    [Fact]
    public void JacobsLadderLightIsUnblockableAndNullifies()
    {
        Start("Jacob's Ladder");
        // P2 starts blocking 0.2 s after P1's light, and the 18 still lands, so the light is
        // unblockable.
        Do("block 1", "wait 0.2", "block 2", "wait 0.3");
        Assert.True(Saw("P2 blocks"));
        Assert.Equal(new[] { 18f }, Taken());
        Assert.True(Nullify.IsNullified(P2));
        Do("wait 2.5");
        Assert.False(Nullify.IsNullified(P2));
    }

    // ---------- the rules they rest on ----------

    [Fact]
    public void SoulStacksLapseAfterTheWindowAndCopiesAddDamage()
    {
        Start("Idle Transfiguration", "Idle Transfiguration");
        // The 4.5 s wait lets the first stack lapse, so the next two hits only rebuild two stacks
        // and cause no burst.
        Hit(); Do("wait 4.5");
        Hit(); Hit();
        Assert.Equal(3, Taken().Count);               // the first stack lapsed
        Do("wait 2");
        // This hit is the third stack inside the window, so the burst comes with the second copy's
        // bonus.
        Hit();
        Assert.Equal(33f, Taken().Last());           // 25 + 8 for the second copy
    }

    [Fact]
    public void EmpoweredShotIsSpentOnTheFirstLanding()
    {
        Start("Disaster Flames", "Maximum: Meteor");
        Hit("0.6");                                   // right after the point: not ready yet
        Assert.Empty(Object.FindObjectsOfType<MeteorFall>());
        // The ready charge is spent on the floor, so the Hit 1 s later lands no meteor damage.
        Do("aim 1 -3 -1", "shoot 1", "wait 0.1");     // into the floor: the meteor falls there
        Assert.Single(Object.FindObjectsOfType<MeteorFall>());
        Hit("1");
        Assert.DoesNotContain(Taken(), d => d > 20f && d < 55f);
    }

    [Fact]
    public void EmpoweredHitOnABlockerIsSpentWithoutEffect()
    {
        Start("Deadly Sentencing", "Executioner's Sword");
        // P2 blocks 0.1 s after the empowered shot is fired, so the shot meets the block and deals
        // nothing.
        Do("wait 1", "at 2 6 0.5", "aim 1 6 0.5", "shoot 1", "wait 0.1", "block 2", "wait 0.4");
        Assert.Empty(Taken());
        Hit("0.3");
        Assert.Equal(new[] { 55f }, Taken());         // the sword waits out its recharge
    }

    [Fact]
    public void IdleDeathGambleMissRefundsHalfTheMeter()
    {
        var chance = Cfg(Plugin.GambleJackpotChance, 0f);
        try
        {
            Start("Idle Death Gamble");
            // The chance is 0 here, so the gamble misses; the domain is marked as used at once and
            // cleared again after 1.6 s, with 50 to 80% of the meter back.
            Cast();
            var domain = P1.GetComponent<DomainEffect>();
            Assert.True(domain.UsedThisRound);
            Do("wait 1.6");
            Assert.False(JackpotEffect.IsActive(P1));
            Assert.False(domain.UsedThisRound);
            Assert.InRange(domain.Energy / domain.Needed, 0.5f, 0.8f);
        }
        finally { Plugin.GambleJackpotChance.Value = chance; }
    }

    [Fact]
    public void AnAcquittalRefundsTheJudge()
    {
        var guilty = Cfg(Plugin.TrialGuiltyBase, 0f);
        try
        {
            Start("Deadly Sentencing");
            Do("at 2 0 0.5");
            Cast();
            Do("wait 1.6");
            Assert.False(Nullify.IsNullified(P2));
            // An acquittal clears the used flag as well.
            Assert.False(P1.GetComponent<DomainEffect>().UsedThisRound);
        }
        finally { Plugin.TrialGuiltyBase.Value = guilty; }
    }

    [Fact]
    public void JacobsLadderCooldownAndReachAndDomainCollapse()
    {
        // P2 has Idle Death Gamble so that it can open a domain for P1's light to collapse.
        Do("card 1 Jacob's Ladder", "card 2 Idle Death Gamble", "point");
        Tough(P2);
        Do("at 2 14 0.5", "block 1", "wait 0.5");
        Assert.Empty(Taken());                        // 20 away: nobody marked, no cooldown
        Do("wait 3.5", "at 2 6 0.5");
        Do("aim 2 20 0.5", "cast 2");
        Assert.True(DomainField.IsOpen(P2));
        // With P2 6 away, the light lands 18 and closes P2's open domain within 1.7 s.
        Do("block 1", "wait 1.7");
        Assert.Equal(new[] { 18f }, Taken());
        Assert.False(DomainField.IsOpen(P2));
        Do("wait 2.5", "block 1", "wait 0.5");
        Assert.Single(Taken());                       // 6 s cooldown
    }
}
