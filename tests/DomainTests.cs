// The domain system (B7), its counters (B8) and the ungated cards (A5); 100,000 Kiloton Nuke is the domain:
// 2.4 s, a 6-damage pulse every 0.3 s once live (8 pulses), a 45-damage detonation when it closes.
using System.Linq;
using JJKCards.Core;
using JJKCards.Kits;
using Xunit;

public class DomainTests : MatchTest
{
    /// <summary>
    /// What P2 keeps after a full domain: 100 − 8 × 6 − 45 = 7.
    /// </summary>
    const float Full = 100f - 8 * 6f - 45f;
    static DomainEffect Meter(Player p) => p.GetComponent<DomainEffect>();
    static DomainField Field(Player p) => DomainField.Find(p.playerID);
    /// <summary>
    /// Discharge adds clash power: without it a Kiloton domain has power 1, with it 2.
    /// </summary>
    static void Kiloton(int n) => Do($"card {n} Energy Discharge", $"card {n} 100,000 Kiloton Nuke");
    // P1 with a full meter (3 s after the point) opens the domain, aiming its Discharge away from P2.
    static void Open(params string[] p2Cards)
    {
        Kiloton(1);
        foreach (var c in p2Cards) Do("card 2 " + c);
        // 3 s is enough for the meter to fill: 50% at the point plus 3 × 17% = 101%.
        Do("point", "aim 1 -20 1", "wait 3", "cast 1");
    }

    [Fact]
    public void KilotonOpensOnlyWhenFullThenPulsesTrapsAndDetonates()
    {
        Kiloton(1);
        // Cast right after the point fails: the meter is only half full.
        Do("point", "aim 1 -20 1", "cast 1");
        Assert.Null(Field(P1));
        Do("wait 3", "cast 1", "wait 0.25", "block 2", "move 2 right 1.5"); // blocking doesn't stop a sure-hit
        Assert.NotNull(Field(P1));
        Assert.InRange(Pos(P2).x, 6f, 14.5f); // free, 1.5 s of walking would take P2 to x≈17
        Do("wait 1");
        Assert.Null(Field(P1));
        Assert.Equal(Full, HP(P2), 1);
    }

    [Fact]
    public void DroppingOneOfTwoDomainsKeepsTheOtherOnItsSharedMeter()
    {
        Do("card 1 100,000 Kiloton Nuke", "card 1 Moon Palace");
        // With Moon Palace removed, the meter's kind falls back to the domain that is left.
        Host.Card("Moon Palace").GetComponent<ApplyCardStats>().Remove(P1);
        Assert.Equal(DomainKind.Kiloton, Meter(P1).Kind);
        Do("point", "aim 1 -20 1", "wait 3", "cast 1");
        Assert.NotNull(Field(P1));
    }

    [Fact]
    public void MeterFillsFromTimeDamageDealtAndHalfTakenAndOverflowsIntoClashPower()
    {
        Do("card 1 100,000 Kiloton Nuke", "card 2 100,000 Kiloton Nuke");
        // The Kiloton meter holds 160: 0.4 × 160 = 64 on taking the card.
        Assert.Equal(0.4f * 160f, Meter(P1).Energy, 1.5f);         // 40% when taken
        Do("point");
        Assert.Equal(0.5f * 160f, Meter(P1).Energy, 1.5f);         // at least half each point
        Do("aim 1 6 1", "shoot 1", "wait 0.5");
        // P1 gains 55 for dealing and P2 27.5 for taking, a gap of 27.5.
        Assert.Equal(55f - 55f / 2, Meter(P1).Energy - Meter(P2).Energy, 0.1f); // dealt in full, taken by half
        float before = Meter(P2).Energy;
        Do("wait 1");
        // 0.17 × 160 = 27.2 in one second.
        Assert.Equal(0.17f * 160f, Meter(P2).Energy - before, 0.5f); // passive 17%/s
        Do("wait 3");
        Assert.Equal(160f, Meter(P1).Energy, 1);                // time stops at full
        // P2's domain hurts P1 for 93: half of it overflows P1's full meter, and stays over the point.
        Do("cast 2", "wait 3", "point");
        // 160 + 93 / 2 = 206.5, over the 160 needed.
        Assert.Equal(160f + 93f / 2, Meter(P1).Energy, 0.1f);
        // Both Kiloton alone: the overflow (0.58) beats the tie margin, so P2's domain shatters.
        Do("aim 1 -20 1", "wait 3", "cast 1", "cast 2", "wait 3");
        Assert.Equal(100f, HP(P1));
        Assert.Equal(Full, HP(P2), 1);
    }

    [Fact]
    public void CastNeedsBlockWhileFireHeldAFullMeterNoNullifyAndOnlyOncePerPoint()
    {
        Kiloton(1);
        // Block first and then fire held is the wrong order, so no domain opens.
        Do("card 2 Domain Amplification", "point", "aim 1 6 1", "wait 3", "block 1", "hold 1 0.3");
        Assert.Null(Field(P1));
        Do("aim 2 -6 1", "shoot 2", "wait 0.2", "cast 1");       // Amplification's hit nullifies P1 for 0.6 s
        Assert.True(Nullify.IsNullified(P1));
        Assert.Null(Field(P1));
        Do("wait 0.6", "at 2 6 0.5");
        float hp = HP(P2);
        Do("cast 1", "wait 0.2");
        Assert.NotNull(Field(P1));
        Assert.Equal(hp, HP(P2));                               // the cast cancels the Discharge it held
        Do("wait 3");
        Meter(P1).Energy = 160f;                                // refilled by hand: nothing refills it within a point
        Do("cast 1");
        Assert.Null(Field(P1));
        Do("point", "wait 3", "cast 1");
        Assert.NotNull(Field(P1));
    }

    [Fact]
    public void BarrierScalesWithTheCameraAndTrapsAllButSimpleDomainAndHeavenlyRestriction()
    {
        MainCam.instance.cam.orthographicSize = 30f;
        Open();
        // A camera size of 30 gives a radius of 30, but 100 gives only 36 (20 × 1.8).
        Assert.Equal(30f, Field(P1).Radius, 1);
        Host.NewMatch();
        MainCam.instance.cam.orthographicSize = 100f;
        Open();
        Assert.Equal(20f * 1.8f, Field(P1).Radius, 1);
        foreach (var card in new[] { "Simple Domain", "Heavenly Restriction" })
        {
            Host.NewMatch();
            Open(card);
            Do("wait 0.4", "move 2 right 1.5");
            // Untrapped, 1.5 s of walking carries P2 past 15; a trapped foe stays within 14.5.
            Assert.True(Pos(P2).x > 15f, card);
        }
        // Heavenly Restriction raises P2 to 140 health, and none of it is lost.
        Assert.Equal(100f * 1.4f, HP(P2));                     // Heavenly Restriction: no sure-hit touches it
    }

    [Fact]
    public void DomainEndsWithoutDetonationWhenTheCasterDiesOrIsNullified()
    {
        Open();
        Do("wait 0.3", "aim 2 -6 1", "shoot 2", "wait 1", "shoot 2", "wait 0.5"); // after the cast's own block
        Assert.True(P1.data.dead);
        Assert.False(DomainField.IsOpen(P1));
        // More than 55 left means the 45 detonation never came.
        Assert.True(HP(P2) > 100f - 45f);
        Host.NewMatch();
        Open("Jacob's Ladder");
        Do("block 2", "wait 0.6");
        // Jacob's Ladder nullifies P1 for more than 1.6 s, long enough to end the domain.
        Assert.True(Nullify.Remaining(P1) > 1f);
        Assert.False(DomainField.IsOpen(P1));
        Assert.True(HP(P2) > 100f - 45f);
    }

    [Fact]
    public void OverlappingDomainsOfEqualPowerBothWeakenOtherwiseTheWeakerShatters()
    {
        Kiloton(1);
        Kiloton(2);
        Do("point", "aim 1 -20 1", "aim 2 20 1", "wait 3", "cast 1", "cast 2");
        Assert.Equal(0.55f, Field(P1).Strength, 2);
        Assert.Equal(0.55f, Field(P2).Strength, 2);
        Do("wait 0.4");
        // One pulse at strength 0.55: 100 − 3.3 = 96.7.
        Assert.Equal(100f - 6f * 0.55f, HP(P2), 1);
        Do("wait 1.3");                                         // ×0.6 of the 2.35 s left: 4 pulses, then the blast
        // 100 − 0.55 × (24 + 45) = 62.05.
        Assert.Equal(100f - 0.55f * (4 * 6f + 45f), HP(P2), 1);
        Host.NewMatch();
        Open("100,000 Kiloton Nuke");                          // P2 without Energy Discharge: power 1 against 2
        Do("cast 2", "wait 3");
        Assert.Equal(100f, HP(P1));
        Assert.Equal(Full, HP(P2), 1);
    }

    [Fact]
    public void SimpleDomainHalvesSureHitsAndShortensTheBlockCooldown()
    {
        Open("Simple Domain");
        Do("wait 3");
        // 100 − 93 / 2 = 53.5.
        Assert.Equal(100f - (8 * 6f + 45f) / 2, HP(P2), 1);
        Assert.Equal(0.85f, P2.data.block.cdMultiplier, 2);
    }

    [Fact]
    public void HollowWickerBasketVoidsSureHitsForTwoAndAHalfSecondsOnASixSecondCooldown()
    {
        Kiloton(1);
        // P2 blocks before the cast, so the basket is up when the pulses start.
        Do("card 2 Simple Domain", "card 2 Hollow Wicker Basket", "point", "aim 1 -20 1", "wait 3", "block 2", "cast 1", "wait 3");
        Assert.Equal(100f, HP(P2));
        Assert.False(DomainCounters.Basket(P2));
        Do("wait 1", "block 2");
        Assert.False(DomainCounters.Basket(P2));
        Do("wait 3.5", "block 2");                             // past Simple Domain's block cooldown (3.4 s)
        Assert.True(DomainCounters.Basket(P2));
        Do("card 1 Pure Love", "wait 0.4", "aim 2 -6 1", "shoot 2", "wait 0.5"); // Rika's strike is a technique
        // P1 takes P2's 55 shot, and P2 loses nothing to Rika.
        Assert.Equal(100f - 55f, HP(P1), 1);
        Assert.Equal(100f, HP(P2));
    }

    [Fact]
    public void DomainAmplificationCutsSureHitsAndAddsClashPower()
    {
        Open("Domain Amplification");
        Do("wait 3");
        // 100 − 0.7 × 93 = 34.9.
        Assert.Equal(100f - 0.7f * (8 * 6f + 45f), HP(P2), 1);
        Host.NewMatch();
        Open("Domain Amplification", "100,000 Kiloton Nuke");   // power 1 + 1 against 2: a tie, not a shatter
        Do("cast 2");
        Assert.Equal(0.55f, Field(P2).Strength, 2);
    }

    [Fact]
    public void FallingBlossomNegatesOneSureHitEveryThreeQuartersOfASecondAndStrikesBack()
    {
        Open("Falling Blossom");
        Do("wait 3");
        Assert.Equal(100f - 5 * 6f - 45f, HP(P2), 1);           // pulses at 0.3, 1.2 and 2.1 s countered
        var back = Host.Events.Where(e => e.Contains("P1 takes")).ToList();
        Assert.InRange(back.Count, 2, 3);                      // 12 back per counter; the first may meet the caster's own cast block
        Assert.All(back, e => Assert.Contains("takes 12 from P2", e));
        Host.NewMatch();
        Do("card 1 Pure Love", "card 2 Falling Blossom", "point", "aim 2 -6 1", "shoot 2", "wait 0.5");
        // Pure Love's 45 strike is a technique hit: 45 × 0.85 = 38.25.
        Assert.Equal(100f - 45f * 0.85f, HP(P2), 1);            // technique hits -15%
    }

    [Fact]
    public void OvertimeClocksInAfterTwoAndAHalfSeconds()
    {
        Do("card 1 Overtime", "point", "move 1 right 0.3");
        float walk = Host.Vel(P1).x;
        Do("wait 2.5", "move 1 right 0.3");
        // After 2.5 s P1 walks at 1.15 times its earlier speed.
        Assert.Equal(1.15f * walk, Host.Vel(P1).x, 1);
        Do("aim 1 6 1", "shoot 1", "wait 0.5");
        // Damage rises too: 55 × 1.35 = 74.25.
        Assert.Equal(100f - 55f * 1.35f, HP(P2), 1);
    }

    [Fact]
    public void RatioTechniqueStrikesEveryThirdHitForDoubleDamage()
    {
        Do("card 1 Ratio Technique", "point");
        P2.data.maxHealth = P2.data.health = 400f;
        void Hit(string wait) => Do("at 2 0 0.5", "aim 1 0 1", "shoot 1", "wait " + wait);
        Hit("1"); Hit("1");
        // 400 − 110 = 290 after two plain hits.
        Assert.Equal(400f - 2 * 55f, HP(P2), 1);
        Hit("2.5");                                             // the third hit, then the gun reloads
        // The third hit counts double: 400 − (55 + 55 + 110) = 180.
        Assert.Equal(400f - 4 * 55f, HP(P2), 1);
        Hit("4.5"); Hit("1"); Hit("1");
        // 180 − 165 = 15: no doubled hit this time.
        Assert.Equal(180f - 3 * 55f, HP(P2), 1);                // a gap past the 4 s window starts the count again
    }

    [Fact]
    public void JujutsuKoshienHomeRunLaunchesWithBonusDamage()
    {
        var chance = JJKCards.Plugin.KoshienChance;
        // Set straight on the entry and reset to its default, not to the value it had before.
        chance.Value = 1f;
        try
        {
            Do("card 1 Jujutsu Koshien", "point");
            P2.data.maxHealth = P2.data.health = 400f;
            Do("at 2 0 0.5", "aim 1 0 1", "shoot 1", "wait 0.1");
            // 55 for the shot plus 20 for the home run.
            Assert.Equal(400f - 55f - 20f, HP(P2), 1);
            Assert.True(Host.Vel(P2).y > 20f);
            Do("wait 0.9", "at 2 0 0.5", "aim 1 0 1", "shoot 1", "wait 0.2");  // within 1.2 s: a plain hit
            Assert.Equal(400f - 2 * 55f - 20f, HP(P2), 1);
        }
        finally { chance.Value = (float)chance.DefaultValue; }
    }

    [Fact]
    public void PureLoveStrikesBackAfterFortyDamageTaken()
    {
        Do("card 2 Pure Love", "point", "aim 1 6 1");
        P1.data.weaponHandler.gun.damage = 0.6f;                // 33 a hit
        Do("shoot 1", "wait 0.5");
        Assert.Equal(100f, HP(P1));                             // 33 taken: not yet
        Do("at 2 6 0.5", "shoot 1", "wait 0.5");
        // Two 33 hits make 66 taken, past 40, so P2 strikes back for 45.
        Assert.Equal(100f - 45f, HP(P1), 1);
        Assert.True(Pos(P1).x < -8f);
    }
}
