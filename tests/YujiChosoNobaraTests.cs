// A3 (Yuji / Choso / Nobara): Divergent Fist, Black Flash, Sukuna's Finger, Big Brother, Soul-Piercing Fist,
// Piercing Blood, Blood Supernova, Straw Doll, Resonance, Nail Volley, Resonant Flash.
using System;
using BepInEx.Configuration;
using JJKCards;
using JJKCards.Kits;
using UnityEngine;
using Xunit;

public class YujiChosoNobaraTests : MatchTest
{
    /// <summary>
    /// Passed as the assertion message so a failure prints what the host recorded.
    /// </summary>
    static string Log => string.Join("\n", Host.Events);

    // More health, so several hits land without a death (the player's own state, as a health card would set it).
    static void Tough(Player p, float hp = 1000f) { p.data.maxHealth = hp; p.data.health = hp; }
    // P2 stands at x on the floor, P1 aims at it and fires one bullet.
    static void Shot(float x = 6f) => Do($"at 2 {x} 0.5", $"aim 1 {x} 0.5", "shoot 1");
    // Frames until P2's health drops (the bullet lands).
    static void UntilHit() { float hp = HP(P2); for (int i = 0; i < 120 && HP(P2) >= hp; i++) Do("wait 0.016"); }
    /// <summary>
    /// Counts only the nails P1 planted on t.
    /// </summary>
    static int Nails(Player t) => NailHost.Count(t, P1.playerID);

    static void With<T>(ConfigEntry<T> e, T v, Action body)
    {
        T was = e.Value;
        e.Value = v;
        // The finally restores the setting even when the body fails, so a changed value never
        // carries into later tests.
        try { body(); } finally { e.Value = was; }
    }
    /// <summary>
    /// Both values go to 1 because the max caps the chance; raising only the base would leave every
    /// flash above 30% out of reach.
    /// </summary>
    static void AlwaysFlash(Action body) => With(Plugin.BlackFlashChance, 1f, () => With(Plugin.BlackFlashMaxChance, 1f, body));

    // ---- one test per card ----

    [Fact]
    public void DivergentFistEchoesEachHitAQuarterSecondLater()
    {
        Do("card 1 Divergent Fist", "point");
        Tough(P2);
        Shot(); UntilHit();
        Assert.Equal(945f, HP(P2), 1);
        float x = Pos(P2).x;
        Do("wait 0.2");
        Assert.Equal(945f, HP(P2), 1);
        Do("wait 0.1");
        // 945 - 22 = 923.
        Assert.Equal(923f, HP(P2), 1);                 // 40% of 55, 0.25 s later
        Assert.True(Pos(P2).x > x + 1f, Log);           // knocked away
    }

    [Fact]
    public void BlackFlashLandsOneAndAHalfHitsMoreAndRaisesItsChance()
    {
        Do("card 1 Divergent Fist", "card 1 Black Flash", "point");
        Tough(P2);
        var fist = P1.GetComponent<DivergentEffect>();
        Assert.Equal(0.12f, fist.FlashChance, 3);
        AlwaysFlash(() => { Shot(); UntilHit(); });
        // 150% of 55 is 82.5, so 862.5 remains.
        Assert.Equal(1000f - 55f - 82.5f, HP(P2), 1);   // hit + 150% of it at once
        Assert.Equal(0.15f, fist.FlashChance, 3);      // +3% per flash this point
    }

    [Fact]
    public void SukunasFingerTakesOverBoostsAndStealsLife()
    {
        Do("card 1 Sukuna's Finger", "point");
        Tough(P2);
        P1.data.health = 40f;
        Shot(); UntilHit(); Do("wait 0.3");
        Assert.Equal(945f, HP(P2), 1);                 // the waking hit is plain
        Assert.Equal(40f + 13.75f, HP(P1), 1);         // 25% lifesteal
        // While awake from the first hit, this walk is the boosted one.
        Do("at 1 -6 0.5", "move 1 left 0.5");
        float walked = -6f - Pos(P1).x;
        Do("at 1 -6 0.5", "wait 0.2");
        Shot(); UntilHit(); Do("wait 0.3");
        Assert.Equal(945f - 88f, HP(P2), 1);           // bullets x1.6 while awake
        // 25% of 88 is 22.
        Assert.Equal(53.75f + 22f, HP(P1), 1);
        // Over 3 s after waking it is asleep again, so this walk is the baseline.
        Do("wait 2", "at 1 -6 0.5", "move 1 left 0.5");
        Assert.Equal(1.3f, walked / (-6f - Pos(P1).x), 1);  // moved x1.3 while awake
    }

    [Fact]
    public void BigBrotherCancelsOneKillingBlowAPoint()
    {
        Do("card 1 Divergent Fist", "card 2 Big Brother", "point");
        Shot(); UntilHit(); Do("wait 0.5");
        // Default 100 health less 55 and the 22 echo leaves 23.
        Assert.Equal(23f, HP(P2), 1);
        Shot(); Do("wait 0.3");
        Assert.Equal(23f, HP(P2), 1);                  // killing blow cancelled
        Assert.True(P1.data.input.stunnedInput, Log);  // the killer is locked...
        Do("wait 0.4");
        Assert.Equal(23f, HP(P2), 1);                  // ...and the echo lands in the 0.5 s safety
        Do("wait 0.8");
        Assert.False(P1.data.input.stunnedInput, Log);
        Shot(); Do("wait 0.5");
        Assert.True(P2.data.dead, Log);                // no second save in the same point
        Do("point");
        Shot(); Do("wait 1"); Shot(); Do("wait 0.5");
        Assert.False(P2.data.dead, Log);               // a new point rearms it
    }

    [Fact]
    public void SoulPiercingFistCracksAddUpToASplit()
    {
        Do("card 1 Soul-Piercing Fist", "point");
        Tough(P2);
        // Every third shot waits 2.1 s, long enough for the reload after three shots.
        for (int i = 0; i < 4; i++) { Shot(); Do(i == 2 ? "wait 2.1" : "wait 1"); }
        // The nth hit adds a crack of 3 x (n - 1): 3, 6 and 9 over four hits.
        Assert.Equal(1000f - 4 * 55f - (3 + 6 + 9), HP(P2), 1);
        Shot(); UntilHit();
        // 1000 - 275 - 30 - 25 = 670.
        Assert.Equal(1000f - 5 * 55f - (3 + 6 + 9 + 12) - 25f, HP(P2), 1);  // 5th crack splits: 25
        Assert.True(P2.data.input.stunnedInput, Log);
        Do("wait 0.4");
        Assert.False(P2.data.input.stunnedInput, Log);
    }

    [Fact]
    public void PiercingBloodFiresABeamWithTheShot()
    {
        Do("card 1 Piercing Blood", "point");
        Tough(P2);
        Shot(20f); Do("wait 0.1");
        // 30 from the beam; P2 at 20 is 26 from P1 at -6.
        Assert.Equal(970f, HP(P2), 1);                 // the beam reaches 26 away at once; the bullet falls short
        Assert.True(Host.Vel(P2).x > 0f, Log);
        Shot(20f); Do("wait 0.5");
        Assert.Equal(970f, HP(P2), 1);                 // recharging (3 s): a plain shot
    }

    [Fact]
    public void BloodSupernovaFillsItsOrbsThenBursts()
    {
        Do("card 1 Blood Supernova", "point", "at 2 25 0.5", "aim 1 -20 0.5");
        var nova = P1.GetComponent<SupernovaEffect>();
        for (int i = 0; i < 7; i++) Do("shoot 1", i == 2 || i == 5 ? "wait 2.1" : "wait 1");
        Assert.Equal(6, nova.Orbs);                    // full, and the foe 31 away is out of reach
        Assert.Equal(100f, HP(P2));
        Do("at 2 -1 0.5", "wait 0.3");
        Assert.Equal(0, nova.Orbs);
        // 100 - 2 x 7 = 86.
        Assert.Equal(86f, HP(P2), 1);                  // the two shards of the fan on the body, 7 each
    }

    [Fact]
    public void StrawDollHitsPlantNailsAndABlockBlowsThem()
    {
        Do("card 1 Straw Doll", "point");
        Tough(P2);
        Shot(); Do("wait 1"); Shot(); Do("wait 1");
        Assert.Equal(2, Nails(P2));
        Do("at 2 6 0.5", "block 1");
        // Two hits of 55 plus two nails of 14: 862.
        Assert.Equal(1000f - 110f - 28f, HP(P2), 1);   // 14 a nail
        Assert.Equal(0, Nails(P2));
        Assert.True(Host.Vel(P2).x > 0f && Host.Vel(P2).y > 0f, Log);
    }

    [Fact]
    public void ResonanceBlowsNailsHarderThroughABlock()
    {
        Do("card 1 Straw Doll", "card 1 Resonance", "point");
        Tough(P2);
        Shot(); Do("wait 1"); Shot(); Do("wait 1");
        // P2 blocks first, so the burst has to go through a block.
        Do("at 2 6 0.5", "block 2", "block 1");
        Assert.True(P2.data.block.IsBlocking());
        // 2 x 14 x 1.6 = 44.8, leaving 845.2.
        Assert.Equal(1000f - 110f - 2 * 14f * 1.6f, HP(P2), 1);
    }

    [Fact]
    public void NailVolleyFansNailsThatPlantStrawDollNails()
    {
        Do("card 1 Straw Doll", "card 1 Nail Volley", "point");
        Tough(P2);
        Volley(-3f);
        Assert.Equal(945f, HP(P2), 1);                 // the press still fired the gun
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<VolleyNail>().Length);
        Do("wait 0.2");
        Assert.Equal(945f - 30f, HP(P2), 1);           // up close the whole fan of 3 lands, 10 each
        Assert.Equal(4, Nails(P2));                    // bullet + 3 nails
        Do("wait 2.2"); Volley(6f); Do("wait 0.5");
        // 915 - 55 - 10 = 850.
        Assert.Equal(915f - 55f - 10f, HP(P2), 1);     // 12 away the fan (14 deg apart) lands one nail
        Volley(6f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<VolleyNail>());  // 2.2 s cooldown
    }

    // Holds fire 0.5 s aiming at P2 (the press fires the gun), puts P2 back at x, then lets go.
    static void Volley(float x)
    {
        Do($"at 2 {x} 0.5", $"aim 1 {x} 0.5");
        P1.data.input.fireHeld = true;
        Do("wait 0.5", $"at 2 {x} 0.5");
        P1.data.input.fireHeld = false;
        Do("wait 0.02");
    }

    [Fact]
    public void ResonantFlashDrivesTwoNailsAndResonatesThem()
    {
        Do("card 1 Divergent Fist", "card 1 Black Flash", "card 1 Straw Doll", "card 1 Resonant Flash", "point");
        Tough(P2);
        // 0.05 above the 0.12 that Fist and Black Flash give alone.
        Assert.Equal(0.17f, P1.GetComponent<DivergentEffect>().FlashChance, 3);
        AlwaysFlash(() => { Shot(); UntilHit(); });
        // Two driven nails at 14 x 1.5 each add 42, leaving 820.5.
        Assert.Equal(1000f - 55f - 82.5f - 2 * 14f * 1.5f, HP(P2), 1);
        Assert.Equal(1, Nails(P2));                    // the driven nails blew; the bullet left its own
    }

    // ---- the rules they rest on ----

    [Fact]
    public void EchoSkipsATargetBlockingWhenItLands()
    {
        Do("card 1 Divergent Fist", "point");
        Tough(P2);
        Shot(); UntilHit();
        Do("block 2", "wait 0.4");
        Assert.Equal(945f, HP(P2), 1);
    }

    [Fact]
    public void FlashChanceCapsAtItsMaxAndResetsEachPoint()
    {
        Do("card 1 Divergent Fist", "card 1 Black Flash", "point");
        Tough(P2, 5000f);
        var fist = P1.GetComponent<DivergentEffect>();
        AlwaysFlash(() => { for (int i = 0; i < 7; i++) { Shot(); Do(i % 3 == 2 ? "wait 2.1" : "wait 1"); } });
        // 0.12 + 0.21 = 0.33, held at 0.30.
        Assert.Equal(0.3f, fist.FlashChance, 3);       // 12% + 7 x 3%, capped at 30%
        Do("point");
        Assert.Equal(0.12f, fist.FlashChance, 3);
    }

    [Fact]
    public void SukunaWaitsOutItsCooldown()
    {
        Do("card 1 Sukuna's Finger", "point");
        Tough(P2);
        P1.data.health = 20f;
        Shot(); Do("wait 3.5");                        // wakes; 3 s later asleep, cooldown 6 s
        Shot(); UntilHit(); Do("wait 0.3");
        Assert.Equal(1000f - 110f, HP(P2), 1);         // plain bullet, no new takeover
        // 20 + 13.75 from the first hit only.
        Assert.Equal(33.75f, HP(P1), 1);               // and no lifesteal
        // About 6.3 s since waking, past the 6 s cooldown.
        Do("wait 2.5");
        Shot(); UntilHit(); Do("wait 0.3");
        // 33.75 + 13.75 = 47.5.
        Assert.Equal(47.5f, HP(P1), 1);                // ready again: wakes and steals
    }

    [Fact]
    public void SoulCracksFadeAfterTheirWindow()
    {
        Do("card 1 Soul-Piercing Fist", "point");
        Tough(P2);
        Shot(); Do("wait 1"); Shot(); Do("wait 3.5");
        Shot(); Do("wait 0.5");
        // Only the second hit's crack of 3 counts; the first crack is gone by the third hit.
        Assert.Equal(1000f - 165f - 3f, HP(P2), 1);    // the third hit after 3 s adds nothing
    }

    [Fact]
    public void WallsStopTheBloodBeamAndHideFoesFromTheSupernova()
    {
        Do("card 1 Piercing Blood", "card 1 Blood Supernova", "point");
        var nova = P1.GetComponent<SupernovaEffect>();
        var wall = new GameObject("Wall");
        wall.transform.SetParent(MapManager.instance.currentMap.Map.transform, false);
        // A 1 x 4 box at x = 0 spans y 0 to 4, between the shooter and P2.
        wall.transform.position = new Vector3(0f, 2f, 0f);
        wall.AddComponent<BoxCollider2D>().size = new Vector2(1f, 4f);
        Do("aim 1 6 0.5", "hold 1 3.5", "wait 0.5");   // six shots (3, reload, 3)
        Assert.Equal(100f, HP(P2));                    // beams and bullets stop at the wall
        Assert.Equal(6, nova.Orbs);                    // full, but the foe 12 away is out of sight
        UnityEngine.Object.Destroy(wall);
        Do("wait 0.5");
        Assert.Equal(0, nova.Orbs);
    }

    [Fact]
    public void StrawDollRefusesWithoutNailsAndCapsThem()
    {
        Do("card 1 Straw Doll", "point");
        Tough(P2);
        Do("block 1", "wait 0.1");
        Assert.Equal(1000f, HP(P2));                   // no nails: the block does nothing to P2
        // Three shots with a cap of 2 still leave 2 nails.
        With(Plugin.NailMax, 2, () => { for (int i = 0; i < 3; i++) { Shot(); Do(i == 2 ? "wait 0.5" : "wait 1"); } });
        Assert.Equal(2, Nails(P2));
        Do("wait 4", "at 2 6 0.5", "block 2", "block 1");
        Assert.Equal(1000f - 165f, HP(P2), 1);         // a plain Hairpin is blocked
    }

    [Fact]
    public void ExtraCopiesGrowTheEchoTheNailsAndTheFlashChance()
    {
        Do("card 1 Divergent Fist", "card 1 Divergent Fist", "card 1 Straw Doll", "card 1 Straw Doll", "point");
        Tough(P2);
        Shot(); UntilHit(); Do("wait 0.3");
        // 60% of 55 is 33.
        Assert.Equal(1000f - 55f - 33f, HP(P2), 1);   // echo 40% + 20%
        Do("at 2 6 0.5", "block 1");
        // One nail at 18 from 912 gives 894.
        Assert.Equal(912f - 18f, HP(P2), 1);          // 14 + 4 a nail
        Do("card 1 Black Flash", "card 1 Black Flash");
        // A second Black Flash adds 0.06 to the base 0.12.
        Assert.Equal(0.18f, P1.GetComponent<DivergentEffect>().FlashChance, 3);
    }
}
