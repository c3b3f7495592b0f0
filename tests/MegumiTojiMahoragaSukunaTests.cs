// Megumi, Toji/Maki, Mahoraga and Sukuna (jobs A4) through the example host, then the rules they rest on.
using System.Linq;
using JJKCards;
using JJKCards.Kits;
using UnityEngine;
using Xunit;

public class MegumiTojiMahoragaSukunaTests : MatchTest
{
    /// <summary>
    /// Counts the live objects of type T in the scene.
    /// </summary>
    static int Count<T>() where T : Object => Object.FindObjectsOfType<T>().Length;
    /// <summary>
    /// Looks for the text anywhere in any logged event.
    /// </summary>
    static bool Said(string s) => Host.Events.Any(e => e.Contains(s));
    /// <summary>
    /// Sets both max and current health, so large hits can be measured without the player dying.
    /// </summary>
    static void Tough(float hp, params Player[] ps) { foreach (var p in ps) p.data.maxHealth = p.data.health = hp; }
    // A domain opens on block while fire is held, once the meter (half full at a point's start) has filled.
    static void Cast(Player p) => Do("wait 3", $"cast {p.playerID + 1}");
    /// <summary>
    /// Adds a 1 by 8 box collider under the current map, centred at (x, 3). The world position is
    /// set after parenting, so the map root's placement does not move it.
    /// </summary>
    static void Wall(float x)
    {
        var w = new GameObject("Wall");
        w.transform.SetParent(MapManager.instance.currentMap.Map.transform, false);
        w.transform.position = new Vector3(x, 3f, 0f);
        w.AddComponent<BoxCollider2D>().size = new Vector2(1f, 8f);
    }

    [Fact]
    public void TenShadowsDogsRunToTheFoeAndBite()
    {
        // P1's block calls the dogs: two exist right away and none are left after 1.5 s.
        Do("card 1 Ten Shadows", "point", "block 1", "wait 0.1");
        Assert.Equal(2, Count<DivineDog>());
        Do("wait 1.5");
        // Two bites of 18 each: 100 - 36 = 64. P2 must also end up pushed past x 6.5.
        Assert.Equal(100f - 2 * 18f, HP(P2), 2);
        Assert.True(Pos(P2).x > 6.5f);
        Assert.Equal(0, Count<DivineDog>());
    }

    [Fact]
    public void NueDivesOnBlockAndLocks()
    {
        Do("card 1 Ten Shadows", "card 1 Nue", "point", "block 1", "wait 1.5");
        // Dogs and the Nue dive: 100 - 36 - 22 = 42.
        Assert.Equal(100f - 2 * 18f - 22f, HP(P2), 2);
        Assert.True(Said("P2 is locked"));
    }

    [Fact]
    public void ToadTonguesAndYanksAFoeInReach()
    {
        // P2 stands at x 4. A single block must take 12 (100 to 88) and pull P2 toward P1, which
        // is negative x.
        Do("card 1 Ten Shadows", "card 1 Toad", "point", "at 2 4 0.5", "block 1");
        Assert.Equal(88f, HP(P2), 2);
        Assert.True(Host.Vel(P2).x < -10f);
    }

    [Fact]
    public void MaxElephantDropsOnADoubleTap()
    {
        // Two blocks in a row make a double-tap: one drop exists after 0.3 s, and its 45 is logged
        // 0.3 s later.
        Do("card 1 Ten Shadows", "card 1 Max Elephant", "point", "at 2 4 0.5", "block 1", "block 1", "wait 0.3");
        Assert.Equal(1, Count<MaxElephantDrop>());
        Do("wait 0.3");
        Assert.True(Said("P2 takes 45 from P1"));
    }

    // Walks P for 0.15 s from rest and returns its speed; drops P from rest in the air for 0.1 s and returns its fall speed.
    static float Walk(Player p, float x) { Do($"at {p.playerID + 1} {x} 0.5", $"move {p.playerID + 1} right 0.15"); return Host.Vel(p).x; }
    /// <summary>
    /// Vertical speed is negative while falling, so a lower value means a faster fall.
    /// </summary>
    static float Drop(Player p) { Do($"at {p.playerID + 1} 6 6", "wait 0.1"); return Host.Vel(p).y; }

    [Fact]
    public void ChimeraGardenSlowsAndSinksFoesAndSendsDogs()
    {
        Do("card 1 Ten Shadows", "card 1 Chimera Garden", "point", "aim 1 -10 -5");
        Tough(1000f, P2);
        // Baselines taken before the domain: P2 walking at x 6, P1 walking at x -6, and P2's fall.
        float walk = Walk(P2, 6f), own = Walk(P1, -6f), fall = Drop(P2);
        Cast(P1);
        Do("wait 0.3");
        // Inside the domain P2 walks at 50 to 60% of its baseline and P1 at 125 to 135% of its
        // own. P2 falls at least 3 u/s faster.
        Assert.InRange(Walk(P2, 6f) / walk, 0.5f, 0.6f);
        Assert.Equal(1000f, HP(P2));   // nothing hit it while it walked
        Assert.InRange(Walk(P1, -6f) / own, 1.25f, 1.35f);
        Assert.True(Drop(P2) < fall - 3f);
        Do("wait 2");
        // Both the 15 and the 7 hits must appear during the 2 s wait.
        Assert.True(Said("P2 takes 15 from P1") && Said("P2 takes 7 from P1"));
    }

    [Fact]
    public void TongueAndThunderReplacesToadAndNue()
    {
        // With all four cards held, the 15 taken (100 to 85) and the upward speed show the tongue
        // took the Toad's place.
        Do("card 1 Ten Shadows", "card 1 Nue", "card 1 Toad", "card 1 Tongue and Thunder", "point", "at 2 4 0.5", "block 1");
        Assert.Equal(85f, HP(P2), 2);                  // the tongue's 15, not the Toad's 12
        Assert.True(Host.Vel(P2).y > 10f);
        Do("wait 0.5");
        Assert.Equal(85f - 32f, HP(P2), 2);            // Nue's 32, not 22
        Assert.True(Said("P2 is locked"));
    }

    [Fact]
    public void TotalitySendsOneWolfInsteadOfDogs()
    {
        // With Totality, a single DivineDog appears and deals 70 over 2 s.
        Do("card 1 Ten Shadows", "card 1 Chimera Garden", "card 1 Divine Dog: Totality", "point");
        Tough(1000f, P2);
        Do("block 1", "wait 0.1");
        Assert.Equal(1, Count<DivineDog>());
        Do("wait 2");
        Assert.Equal(1000f - 70f, HP(P2), 2);
    }

    // A dash pins the velocity to 32 u/s along the aim right after the tap.
    static bool Dashes(Player p) { Do($"block {p.playerID + 1}"); bool d = Host.Vel(p).x > 31f; Do("wait 0.3"); return d; }

    [Fact]
    public void HeavenlyRestrictionDashesOnTheBlockKeyWithTwoCharges()
    {
        // The card raises max health to 140. Two dashes succeed, the third fails, and 2.5 s later
        // a dash works again.
        Do("card 1 Heavenly Restriction", "point", "aim 1 30 0.5");
        Assert.Equal(140f, P1.data.maxHealth, 1);
        Assert.True(Dashes(P1));
        Assert.True(Dashes(P1));
        Assert.False(Dashes(P1));          // no charge left
        Do("wait 2.5");
        Assert.True(Dashes(P1));
    }

    [Fact]
    public void HeavenlyRestrictionResistsTechniquesAndIsImmuneToSureHit()
    {
        // P2 holds the Ten Shadows cards and casts its domain. P1 is later moved to x -12 and
        // walks left for 1.5 s.
        Do("card 1 Heavenly Restriction", "card 2 Ten Shadows", "card 2 Toad", "card 2 Chimera Garden", "point", "aim 2 30 -5");
        Cast(P2);
        Assert.InRange(Host.Vel(P1).x, 15f, 21f);       // the tongue's 28.8 u/s yank, -30%
        Do("wait 0.5", "at 1 -12 0.5", "move 1 left 1.5", "wait 2");
        Assert.True(Said("P1 takes 10.8 from P2") && Said("P1 takes 7.2 from P2"));   // a dog's 18 and the tongue's 12, -40%
        Assert.False(Said("P1 takes 7 from"));         // no shadow grab
        Assert.True(Pos(P1).x < -15f);                 // walked out through the barrier
    }

    [Fact]
    public void InvertedSpearThrustHitsAndNullifiesTechniques()
    {
        // The thrust lands through the block key and takes half of P2's health: 100 to 50.
        // Afterwards P2's block calls no dogs.
        Do("card 1 Inverted Spear", "card 2 Ten Shadows", "point", "at 2 -2 0.5", "aim 1 10 0.5", "block 1");
        Assert.Equal(50f, HP(P2), 2);
        Do("block 2", "wait 0.1");
        Assert.Equal(0, Count<DivineDog>());
    }

    [Fact]
    public void ThousandMileChainExtendsTheSpear()
    {
        // At distance 4 the spear misses. With the chain added and a 4 s wait, the same thrust
        // takes 50.
        Do("card 1 Inverted Spear", "point", "at 2 4 0.5", "aim 1 10 0.5", "block 1");
        Assert.Equal(100f, HP(P2));
        Do("card 1 Thousand-Mile Chain", "wait 4", "at 2 4 0.5", "block 1");
        Assert.Equal(50f, HP(P2), 2);
    }

    [Fact]
    public void PlayfulCloudStrikesAFoeDashedThrough()
    {
        // 30 × 1.25 = 37.5, so P2 ends at 62.5 and is knocked toward positive x.
        Do("card 1 Heavenly Restriction", "card 1 Playful Cloud", "point", "at 2 -3 0.5", "aim 1 10 0.5", "block 1", "wait 0.3");
        Assert.Equal(100f - 30f * 1.25f, HP(P2), 2);
        Assert.True(Host.Vel(P2).x > 10f);
    }

    [Fact]
    public void AwakenedRestrictionAddsADashAndHardensPostDashShots()
    {
        Do("card 1 Heavenly Restriction", "card 1 Awakened Restriction", "point", "aim 1 6 0.5");
        Tough(1000f, P2);
        // A plain shot takes 55 × 1.5 = 82.5. The shot after a dash takes another 82.5 × 1.4 =
        // 115.5. The extra card allows three dashes in all.
        Do("shoot 1", "wait 1");
        Assert.Equal(1000f - 55f * 1.5f, HP(P2), 2);
        Assert.True(Dashes(P1));
        Do("shoot 1", "wait 1");
        Assert.Equal(1000f - 55f * 1.5f * (1f + 1.4f), HP(P2), 2);
        Assert.True(Dashes(P1) && Dashes(P1));
        Assert.False(Dashes(P1));
    }

    [Fact]
    public void MahoragaAdaptsToOneAttacker()
    {
        Do("card 1 Mahoraga", "point");
        // Spawns a third player at (-16, 0.5), addressed as 3 in the script, on the other side of
        // P1.
        PlayerPrefab.Spawn(2, 1, new Vector2(-16f, 0.5f));   // a second attacker, on the other side
        Tough(1000f, P1);
        Do("aim 2 -6 0.5", "aim 3 -6 0.5");
        float hp = HP(P1);
        // Each of P2's hits is 12% of 55 smaller than the last: 55, 48.4, 41.8. P3's shot still
        // takes the full 55, because adaptation is counted per attacker.
        foreach (var hit in new[] { 55f, 55f * 0.88f, 55f * 0.76f })
        {
            Do("at 1 -6 0.5", "shoot 2", "wait 1");
            Assert.Equal(hp - hit, HP(P1), 2);
            hp = HP(P1);
        }
        Do("at 1 -6 0.5", "shoot 3", "wait 1");
        Assert.Equal(hp - 55f, HP(P1), 2);
    }

    [Fact]
    public void ExterminationSwordHealsOnATurnAndCutsByTheAdaptation()
    {
        Do("card 1 Mahoraga", "card 1 Extermination Sword", "point", "aim 2 -6 0.5", "aim 1 6 0.5");
        Tough(1000f, P1, P2);
        P1.data.health = 900f;             // the turn heals before the hit lands: room for it
        Do("shoot 2", "wait 1");
        // The heal of 6 comes before the 55 hit: 900 + 6 - 55 = 851.
        Assert.Equal(900f + 6f - 55f, HP(P1), 2);
        Do("at 1 -6 0.5", "shoot 1", "wait 1");
        // After adapting once, P1's shot is raised by 12%: 55 × 1.12 = 61.6.
        Assert.Equal(1000f - 55f * 1.12f, HP(P2), 2);
    }

    [Fact]
    public void MalevolentShrineSlashesWithoutABarrier()
    {
        // The domain's slashes of 4.5 land inside. P2 then walks right past x 24 and takes nothing
        // more, showing there is no wall around the domain.
        Do("card 1 Malevolent Shrine", "point", "aim 1 -30 -5");
        Tough(1000f, P2);
        Cast(P1);
        Do("wait 1");
        Assert.True(Said("P2 takes 4.5 from P1"));
        Do("at 2 16 0.5", "move 2 right 1.5");
        float hp = HP(P2);
        Do("wait 1");
        Assert.True(Pos(P2).x > 24f);
        Assert.Equal(hp, HP(P2));
    }

    [Fact]
    public void FugaLoosesAnArrowThatBlastsAndBurns()
    {
        Do("card 1 Malevolent Shrine", "card 1 Fuga", "point", "aim 1 6 0.5");
        Tough(1000f, P2);
        // Holding fire for 1.1 s looses the arrow: 70 damage and an upward push. Moving P2 back to
        // x 6 then brings the 4 from the burning ground.
        Do("hold 1 1.1", "wait 0.4");
        Assert.True(Said("P2 takes 70 from P1"));
        Assert.True(Host.Vel(P2).y > 5f);
        Do("at 2 6 0.5", "wait 0.7");
        Assert.True(Said("P2 takes 4 from P1"));      // the burning ground
    }

    [Fact]
    public void CleaveCutsAShareOfMaxHealth()
    {
        Do("card 1 Malevolent Shrine", "card 1 Cleave", "point", "aim 1 6 0.5");
        Tough(1000f, P2);
        Do("shoot 1", "wait 1");
        // The cut is 5% of P2's 1000 max health: 1000 - 55 - 50 = 895.
        Assert.Equal(1000f - 55f - 50f, HP(P2), 2);
    }

    [Fact]
    public void DismantleBulletsCutThroughWalls()
    {
        // The wall at x 0 stands between the players and stops the plain bullet. With Dismantle
        // the bullet passes and takes 55 × 0.85 = 46.75.
        Wall(0f);
        Do("aim 1 6 0.5", "shoot 1", "wait 1");
        Assert.Equal(100f, HP(P2));
        Do("card 1 Malevolent Shrine", "card 1 Dismantle", "shoot 1", "wait 1");
        Assert.Equal(100f - 55f * 0.85f, HP(P2), 2);
    }

    [Fact]
    public void WorldCuttingSlashCutsThroughAWallAndABlock()
    {
        Wall(0f);
        Do("card 1 Malevolent Shrine", "card 1 Dismantle", "card 1 World-Cutting Slash", "point", "wait 0.6", "aim 1 6 0.5");
        Tough(1000f, P2);
        // P2's block input is held directly for the shot. The 45 still lands through both the wall
        // and the block, and P2 is pushed right.
        P2.data.input.blockHeld = true;
        Do("shoot 1", "wait 0.1");
        P2.data.input.blockHeld = false;
        Assert.Equal(1000f - 45f, HP(P2), 2);
        Assert.True(Host.Vel(P2).x > 3f);
    }

    [Fact]
    public void KamutokeBoltsTheAttacker()
    {
        // P1 shoots P2, who holds Kamutoke. There is no damage after 0.25 s, but by 0.55 s the
        // bolt has taken 26 and locked P1.
        Do("card 2 Malevolent Shrine", "card 2 Kamutoke", "point", "aim 1 6 0.5", "shoot 1", "wait 0.25");
        Assert.Equal(100f, HP(P1));
        Do("wait 0.3");
        Assert.Equal(100f - 26f, HP(P1), 2);
        Assert.True(Said("P1 is locked"));
    }

    // ---- the rules the cards rest on ----

    [Fact]
    public void NueBulletHitsMayCallALockingBolt()
    {
        var chance = Plugin.NueShockChance.Value;
        try
        {
            // A chance of 1 makes the bolt certain. The finally restores the old value even if the
            // script fails.
            Plugin.NueShockChance.Value = 1f;
            Do("card 1 Ten Shadows", "card 1 Nue", "point", "aim 1 6 0.5", "shoot 1", "wait 0.5");
        }
        finally { Plugin.NueShockChance.Value = chance; }
        // The bullet's 55 plus the bolt's 8: 100 - 63 = 37.
        Assert.Equal(100f - 55f - 8f, HP(P2), 2);
        Assert.True(Said("P2 is locked"));
    }

    [Fact]
    public void ToadKeepsToItsReachAndElephantToItsDoubleTap()
    {
        Do("card 1 Ten Shadows", "card 1 Toad", "card 1 Max Elephant", "point", "at 2 10 0.5", "block 1");
        Assert.Equal(100f, HP(P2));                    // 16 away: past the tongue's 14
        // Only one press per 0.5 s gap, so no double-tap forms.
        Do("wait 0.5", "block 1", "wait 1");
        Assert.Equal(0, Count<MaxElephantDrop>());    // two presses 0.5 s apart are no double-tap
    }

    [Fact]
    public void MaxElephantSplashesAFoeThatLeftItsColumn()
    {
        // P2 moves to x 7 between the double-tap and the landing, so it takes only the 15 splash,
        // not the 45.
        Do("card 1 Ten Shadows", "card 1 Max Elephant", "point", "at 2 4 0.5", "block 1", "block 1", "at 2 7 0.5", "wait 0.6");
        Assert.True(Said("P2 takes 15 from P1"));
        Assert.False(Said("P2 takes 45"));
    }

    [Fact]
    public void SpearIgnoresBlockErasesBulletsInItsLaneAndItsBulletsNullify()
    {
        // P2 blocks before P1's thrust lands.
        Do("card 1 Inverted Spear", "point", "at 2 -2 0.5", "aim 1 10 0.5", "block 2", "block 1");
        Assert.Equal(50f, HP(P2), 2);                          // through P2's block
        // After a 4 s wait, P2 at x 6 shoots left and P1 thrusts 0.1 s later, before the bullet
        // can reach it.
        Do("wait 4", "at 2 6 0.5", "aim 2 -6 0.5", "shoot 2", "wait 0.1", "block 1", "wait 0.5");
        Assert.Equal(100f, HP(P1));                            // its bullet died in the lane
        Tough(1000f, P2);
        // P2 gains Ten Shadows. P1's bullet hits it, and P2's block 0.3 s later calls no dogs.
        // After another 4 s the block calls two dogs again.
        Do("card 2 Ten Shadows", "aim 1 6 0.5", "shoot 1", "wait 0.3", "block 2", "wait 0.1");
        Assert.Equal(0, Count<DivineDog>());                   // the bullet hit switched P2's techniques off
        Do("wait 4", "block 2", "wait 0.1");
        Assert.Equal(2, Count<DivineDog>());
    }

    [Fact]
    public void MahoragaAdaptationCapsAndClearsEachPoint()
    {
        Do("card 1 Mahoraga", "point", "at 2 -4 0.5", "aim 2 -6 0.5");
        Tough(1000f, P1);
        // Seven bullets from one shot. Each hit is 12% of 55 smaller than the one before, stopping
        // at 0.4: the factors sum to 4.6, so 55 × 4.6 = 253 is taken.
        P2.data.weaponHandler.gun.numberOfProjectiles = 7;
        Do("shoot 2", "wait 0.5");
        Assert.Equal(1000f - 55f * (1f + 0.88f + 0.76f + 0.64f + 0.52f + 0.4f + 0.4f), HP(P1), 1);
        P2.data.weaponHandler.gun.numberOfProjectiles = 1;
        // On the next point a single shot takes the full 55 again, so the adaptation was cleared.
        Do("point", "aim 2 -6 0.5", "shoot 2", "wait 0.5");
        Assert.True(Host.Events.Last(e => e.Contains("P1 takes")).Contains("takes 55 from P2"));
    }

    [Fact]
    public void ShrineSharpensWithDismantleAndEndsInFuga()
    {
        Do("card 1 Malevolent Shrine", "card 1 Dismantle", "card 1 Fuga", "point", "aim 1 -30 -5");
        Tough(1000f, P2);
        Cast(P1);
        Do("wait 3.5");
        // With Dismantle, the slashes hit for 5.6 instead of 4.5. Within the 3.5 s wait, a hit of
        // 30 also appears.
        Assert.True(Said("P2 takes 5.6 from P1") && !Said("P2 takes 4.5"));
        Assert.True(Said("P2 takes 30 from P1"));
    }

    [Fact]
    public void FugaSplashesNearMissesAndWaitsItsCooldown()
    {
        // P2 stands at x 4 while P1 aims at (2, 0), so the arrow bursts near P2 without hitting it
        // directly.
        Do("card 1 Malevolent Shrine", "card 1 Fuga", "point", "at 2 4 0.5", "aim 1 2 0");
        Tough(1000f, P2);
        Do("hold 1 1.1", "wait 0.5", "hold 1 1.1", "wait 0.5");
        // Two full holds 1 s apart log only one arrow.
        Assert.Equal(1, Host.Events.Count(e => e.Contains("FugaArrow")));
        Assert.True(Said("P2 takes 29.3 from P1"));   // the splash: 40 at the burst, less with the distance
    }

    [Fact]
    public void CleaveCutsOncePerTargetInItsInterval()
    {
        Do("card 1 Malevolent Shrine", "card 1 Cleave", "point", "at 2 -3 0.5", "aim 1 -3 0.5");
        Tough(1000f, P2);
        // Two bullets land and log two 55s, but the cut of 50 appears only once.
        P1.data.weaponHandler.gun.numberOfProjectiles = 2;
        Do("shoot 1", "wait 0.5");
        Assert.Equal(2, Host.Events.Count(e => e.Contains("P2 takes 55")));
        Assert.Equal(1, Host.Events.Count(e => e.Contains("P2 takes 50")));
    }

    [Fact]
    public void WorldCuttingSlashEmpowersOneShotInFiveSeconds()
    {
        Do("card 1 Malevolent Shrine", "card 1 Cleave", "card 1 World-Cutting Slash", "point", "wait 0.6", "aim 1 6 0.5");
        Tough(1000f, P2);
        // The second shot comes within 5 s of the first, so only one 45 is logged. Three more
        // seconds later, a shot logs a second 45.
        Do("shoot 1", "wait 1", "at 1 -6 0.5", "shoot 1", "wait 1");
        Assert.Equal(1, Host.Events.Count(e => e.Contains("P2 takes 45")));
        Do("wait 3", "at 1 -6 0.5", "shoot 1", "wait 1");
        Assert.Equal(2, Host.Events.Count(e => e.Contains("P2 takes 45")));
    }

    [Fact]
    public void KamutokeSparesABlockerAndWaitsItsCooldown()
    {
        Do("card 2 Malevolent Shrine", "card 2 Kamutoke", "point");
        Tough(1000f, P2);
        // P1 blocks 0.35 s after its shot, before the bolt comes down.
        Do("aim 1 6 0.5", "shoot 1", "wait 0.35", "block 1", "wait 0.5");
        Assert.Equal(100f, HP(P1));                            // blocking when the bolt fell
        Assert.False(Said("P1 is locked"));                    // and no stun either
        Do("at 2 6 0.5", "shoot 1", "wait 1");
        Assert.Equal(100f, HP(P1));                            // 3 s cooldown from the mark
        Do("wait 1.5", "at 2 6 0.5", "shoot 1", "wait 1");
        // Once the cooldown has run out, the bolt lands again: 100 - 26 = 74.
        Assert.Equal(74f, HP(P1), 2);
    }

    [Fact]
    public void DogsHopALedgeOnTheirWay()
    {
        // A box 1 wide and 1.2 tall stands at x 0, between the players. The dogs still reach P2
        // for 2 × 18.
        var ledge = new GameObject("Ledge");
        ledge.transform.SetParent(MapManager.instance.currentMap.Map.transform, false);
        ledge.transform.position = new Vector3(0f, 0.6f, 0f);
        ledge.AddComponent<BoxCollider2D>().size = new Vector2(1f, 1.2f);
        Do("card 1 Ten Shadows", "point", "block 1", "wait 1.5");
        Assert.Equal(100f - 2 * 18f, HP(P2), 2);
    }
}
