// A1 cards (Todo, Mei Mei, Haruta, Ranta, Ryu) through the example host, then the plumbing they rest on.
using System;
using JJKCards;
using JJKCards.Core;
using JJKCards.Kits;
using UnityEngine;
using Xunit;

public class TodoMeiMeiHarutaRantaRyuTests : MatchTest
{
    /// <summary>
    /// Reads the stunned-input flag, which is the one visible sign the tests use for Gaze freezes,
    /// IQ dazes, the Boring lock, Big Brother-style locks and InputLock keys.
    /// </summary>
    static bool Locked(Player p) => p.data.input.stunnedInput;
    /// <summary>
    /// The chained assignment sets health and maxHealth to the same value; with the default 500,
    /// several 55-damage bullets land without killing P2.
    /// </summary>
    static void Tough(Player p, float hp = 500f) => p.data.maxHealth = p.data.health = hp;
    /// <summary>
    /// Overrides a config entry only for the body and restores it in finally, so a failed assertion
    /// inside cannot leak a forced chance into later tests.
    /// </summary>
    static void With<T>(BepInEx.Configuration.ConfigEntry<T> e, T v, Action a)
    {
        T old = e.Value; e.Value = v;
        try { a(); } finally { e.Value = old; }
    }
    // One shot from P1 at P2 standing at (6, 0.5): returns the HP P2 lost.
    static float ShotAtP2(string aimY = "0.5")
    {
        // P2 is placed before its health is read, so the result counts only this shot.
        Do("at 2 6 0.5");
        float hp = HP(P2);
        // An aim height of "5" goes over P2's head, so a plain bullet misses; the Black Bird tests
        // rely on this.
        Do($"aim 1 6 {aimY}", "shoot 1", "wait 0.6");
        return hp - HP(P2);
    }

    // ---------------- Todo ----------------

    [Fact]
    public void BoogieWoogieBlockSwapsWithTheAimedEnemy()
    {
        // P1 starts at -6 and P2 at 6, so a swap simply trades the two signs; one Boogie Woogie
        // copy sets the block cooldown multiplier to 0.85.
        Do("card 1 Boogie Woogie", "point", "aim 1 6 0.5", "block 1");
        Assert.Equal(6f, Pos(P1).x, 1);
        Assert.Equal(-6f, Pos(P2).x, 1);
        Assert.Equal(0.85f, P1.data.block.cdMultiplier, 3);
    }

    [Fact]
    public void BoogieWoogieRefusesOnCooldownAndOutOfRangeClaps()
    {
        // The block cooldown is 4 x 0.85 = 3.4 s, so the second block at 3 s is refused and P1
        // stays at 6.
        Do("card 1 Boogie Woogie", "point", "aim 1 6 0.5", "block 1", "wait 3", "aim 1 -6 0.5", "block 1");
        Assert.Equal(6f, Pos(P1).x, 1);                   // 3 s < 4 s x 0.85: the block is still cooling down
        // By now 3.5 s have passed, so the block is ready; P1 at 6 and P2 at -13 are 19 apart,
        // beyond the single-copy range of 18.
        Do("wait 0.5", "at 2 -13 0.5", "aim 1 -13 0.5", "block 1");
        Assert.Equal(6f, Pos(P1).x, 1);                   // 19 away > 18: no swap, a clap burst instead
        Assert.Equal(-13f, Pos(P2).x, 1);
        // The second copy raises the range to 22.5 (18 x 1.25), so the same 19-unit gap now swaps.
        Do("card 1 Boogie Woogie", "wait 4", "block 1");  // second copy: range 22.5
        Assert.Equal(-13f, Pos(P1).x, 1);
    }

    [Fact]
    public void BoogieWoogiePrefersEnemiesButSwapsATeammateWhenAlone()
    {
        // The teammate stands at -3, on the aim line between P1 at -6 and the enemy at 6.
        var mate = PlayerPrefab.Spawn(2, 0, new Vector2(-3f, 0.5f));
        Do("card 1 Boogie Woogie", "point", "at 3 -3 0.5", "aim 1 6 0.5", "block 1");
        Assert.Equal(6f, Pos(P1).x, 1);                   // the enemy further along the aim wins
        // P1 is at 6 after the first swap. P2 at 28 is 22 away, outside the range of 18, so the
        // teammate at 3 is the only target and trades places with P1.
        Do("wait 4", "at 2 28 0.5", "at 3 3 0.5", "block 1");
        Assert.Equal(3f, Pos(P1).x, 1);
        Assert.Equal(6f, Pos(mate).x, 1);
    }

    [Fact]
    public void IQWidensTheSwapAndDazesTheEnemy()
    {
        // P2 at 20 is 26 from P1, beyond the plain range of 18, so the swap only works because IQ
        // widens it.
        Do("card 1 Boogie Woogie", "card 1 530,000 IQ", "point", "at 2 20 0.5", "aim 1 20 0.5", "block 1");
        Assert.Equal(20f, Pos(P1).x, 1);
        Assert.True(Locked(P2));
        Do("wait 0.5");
        Assert.False(Locked(P2));
        // The two cards stack multiplicatively: 0.85 x 0.7 = 0.595.
        Assert.Equal(0.85f * 0.7f, P1.data.block.cdMultiplier, 3);
    }

    [Fact]
    public void MidairClapSwapsOnAnAirJumpEveryTwoSeconds()
    {
        Do("card 1 Boogie Woogie", "card 1 Midair Clap", "point", "aim 1 6 0.5", "jump 1");
        Assert.Equal(-6f, Pos(P1).x, 1);                  // a ground jump does not swap
        // The second jump comes 0.2 s later while P1 is airborne, so it is an air jump and swaps.
        Do("wait 0.2", "jump 1");
        Assert.Equal(6f, Pos(P1).x, 1);
        // This air jump comes about 1.4 s after the last swap, still inside the 2 s cooldown.
        Do("wait 1.2", "aim 1 -6 0.5", "jump 1", "wait 0.2", "jump 1");
        Assert.Equal(6f, Pos(P1).x, 1);                   // within the 2 s cooldown
        // A further 1.5 s puts the next air jump about 2.9 s after the swap, so P1 at 6 trades
        // back with P2 at -6.
        Do("wait 1.3", "jump 1", "wait 0.2", "jump 1");
        Assert.Equal(-6f, Pos(P1).x, 1);
    }

    [Fact]
    public void WhatsYourTypeBoringLocksAndExposesBrotherBoosts()
    {
        // A right-type chance of 0 forces the Boring outcome; the second block forces the Brother
        // outcome with 1.
        With(Plugin.TypeRightChance, 0f, () =>
        {
            Do("card 1 Boogie Woogie", "card 1 What's Your Type?", "point", "aim 1 6 0.5", "block 1");
            Assert.True(Locked(P2));
            Do("wait 0.65");
            Assert.False(Locked(P2));
            Do("at 1 -6 0.5");
            // While exposed, P2 takes 55 x 1.35 = 74.25.
            Assert.Equal(55f * 1.35f, ShotAtP2(), 1);
        });
        With(Plugin.TypeRightChance, 1f, () =>
        {
            // The 4 s wait covers the 3.4 s block cooldown before the second swap.
            Do("point", "wait 4", "aim 1 6 0.5", "block 1");
            Assert.False(Locked(P2));
            float x1 = Pos(P1).x, x2 = Pos(P2).x;
            // Each player walks right for the same 0.4 s, so the ratio of the two distances
            // isolates the speed bonus.
            Do("move 1 right 0.4");
            x1 = Pos(P1).x - x1;
            Do("move 2 right 0.4");
            Assert.Equal(1.25f, x1 / (Pos(P2).x - x2), 2);     // brother: x1.25 speed
            Do("at 1 -6 0.5");
            // Brother raises the hit to 55 x 1.5 = 82.5.
            Assert.Equal(55f * 1.5f, ShotAtP2(), 1);
        });
    }

    [Fact]
    public void UnisonBlackFlashNextHitAfterASwapTriplesIt()
    {
        Do("card 1 Boogie Woogie", "card 1 Divergent Fist", "card 1 Unison Black Flash", "point");
        Tough(P2);
        Do("aim 1 6 0.5", "block 1", "at 1 -6 0.5");
        // The total is 55 + 110 + 22 = 187.
        Assert.Equal(55f + 110f + 0.4f * 55f, ShotAtP2(), 1);  // hit + 200% + Divergent echo
        Do("wait 3");
        // The shot 3 s later gets only the bullet and the 40% echo, 55 + 22 = 77.
        Assert.Equal(55f + 0.4f * 55f, ShotAtP2(), 1);          // one combo per swap
    }

    // ---------------- Mei Mei ----------------

    [Fact]
    public void BlackBirdCrowsHomeOntoAnEnemyAboveTheAim()
    {
        Assert.Equal(0f, ShotAtP2("5"));                   // a plain bullet passes overhead
        Do("card 1 Black Bird", "point");
        // The crow homes onto P2 but deals 80% of the bullet, 44.
        Assert.Equal(55f * 0.8f, ShotAtP2("5"), 1);
    }

    [Fact]
    public void BirdStrikeCrowsHitHarderAreBiggerAndFireSlower()
    {
        Do("card 1 Black Bird", "card 1 Bird Strike", "point");
        Tough(P2);
        // Bird Strike and the crow factor multiply: 55 x 1.6 x 0.8 = 70.4.
        Assert.Equal(55f * 1.6f * 0.8f, ShotAtP2("5"), 1);
        Assert.Equal(0.3f * 1.5f, P1.data.weaponHandler.gun.attackSpeed, 3);
        Do("shoot 1");
        // The shot just fired is expected to leave a BirdBullet in the scene for FindObjectOfType
        // to return.
        Assert.Equal(0.12f, UnityEngine.Object.FindObjectOfType<BirdBullet>().GetComponent<RayCastTrail>().extraSize, 3);
    }

    // ---------------- Haruta ----------------

    [Fact]
    public void MiracleSavesALethalHitAtOneHpForACharge()
    {
        // P2 keeps the default 100 health. The first shot leaves 45, and the next 55 would be
        // lethal.
        Do("card 2 Miracle", "point");
        var m = P2.GetComponent<MiracleEffect>();
        Assert.Equal(3, m.Charges);
        ShotAtP2();
        // Miracle stops the lethal hit at 1 HP, so only 44 is lost and one charge is spent.
        Assert.Equal(44f, ShotAtP2(), 1);
        Assert.Equal(1f, HP(P2), 3);
        Assert.Equal(2, m.Charges);
    }

    [Fact]
    public void LuckyStreakAddsAMiracleAndLuckyHitsDoubleDamage()
    {
        Do("card 1 Miracle", "card 1 Lucky Streak", "point");
        var m = P1.GetComponent<MiracleEffect>();
        Assert.Equal(4, m.Charges);
        Assert.Equal(5, m.Max);
        Tough(P2);
        // Forcing the lucky-hit chance to 1 doubles the bullet to 110; forcing it to 0 leaves 55.
        With(Plugin.LuckyHitChance, 1f, () => Assert.Equal(110f, ShotAtP2(), 1));
        With(Plugin.LuckyHitChance, 0f, () => Assert.Equal(55f, ShotAtP2(), 1));
    }

    // ---------------- Ranta ----------------

    [Fact]
    public void RantasGazeFreezesAHitEnemyUntilTheNextShot()
    {
        Do("card 1 Ranta's Gaze", "point");
        Tough(P2);
        ShotAtP2();
        // With the 0.6 s inside ShotAtP2, the freeze is checked about 2.1 s after the hit.
        Do("wait 1.5");
        Assert.True(Locked(P2));
        // An aim height of 8 misses P2, yet firing still releases the freeze.
        Do("aim 1 6 8", "shoot 1");                       // the next shot, even a miss, frees
        Assert.False(Locked(P2));
        Do("wait 0.5");
        ShotAtP2();                                       // 1 s immunity: no new freeze
        Assert.False(Locked(P2));
    }

    [Fact]
    public void UnblinkingBreakingShotDoublesTheHitOnAFreedTarget()
    {
        Do("card 1 Ranta's Gaze", "card 1 Unblinking", "point");
        Tough(P2);
        ShotAtP2();
        // The first shot freezes P2, and the second both frees it and lands twice the bullet.
        Assert.Equal(110f, ShotAtP2(), 1);
    }

    // ---------------- Ryu ----------------

    [Fact]
    public void EnergyDischargeBeamGrowsWithHoldAndReplacesTheGun()
    {
        Do("card 1 Energy Discharge", "point", "aim 1 6 0.5", "shoot 1");
        // No ProjectileHit exists after the shot, so the press produced no bullet, only the beam
        // tap.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ProjectileHit>());
        float tap = 100f - HP(P2);
        Assert.InRange(tap, 12f, 13f);
        // Holding fire for 1 s deals 48, measured after subtracting the earlier tap from the 100
        // start.
        Do("wait 0.6", "at 2 6 0.5", "hold 1 1");
        Assert.Equal(48f, 100f - tap - HP(P2), 1);
    }

    [Fact]
    public void GraniteBlastMakesTheFullBeamHitHarder()
    {
        Do("card 1 Energy Discharge", "card 1 Granite Blast", "point", "aim 1 6 0.5", "hold 1 1");
        // The full beam is 48 x 1.3 = 62.4.
        Assert.Equal(48f * 1.3f, 100f - HP(P2), 1);
    }

    // ---------------- the rules these cards rest on ----------------

    static GameObject Wall(float x)
    {
        // The wall is parented to the current map, then placed in world space at x, spanning y 0
        // to 8 between the two players.
        var w = new GameObject("Wall");
        w.transform.SetParent(MapManager.instance.currentMap.Map.transform, false);
        w.transform.position = new Vector3(x, 4f, 0f);
        w.AddComponent<BoxCollider2D>().size = new Vector2(1f, 8f);
        return w;
    }

    [Fact]
    public void GazeEndsAtItsCapOrWhenAWallCutsTheLine()
    {
        // The freeze is still on at about 2.6 s after the hit and off by 3.2 s.
        Do("card 1 Ranta's Gaze", "point");
        Tough(P2);
        ShotAtP2();
        Do("wait 2");
        Assert.True(Locked(P2));
        Do("wait 0.6");
        Assert.False(Locked(P2));                          // 3 s cap without another shot
        // P2 blocks right after the shot; health stays at 445 from the first hit, so the blocked
        // bullet did no damage either.
        Do("wait 1", "at 2 6 0.5", "aim 1 6 0.5", "shoot 1", "block 2", "wait 0.3");
        Assert.False(Locked(P2));                          // a blocked hit freezes nothing
        Assert.Equal(445f, HP(P2), 1);
        Do("wait 1");
        ShotAtP2();
        Assert.True(Locked(P2));
        // A wall at x 0 cuts the line between P1 at -6 and P2 at 6 while P2 is frozen.
        Wall(0f);
        Do("wait 0.2");
        Assert.False(Locked(P2));                          // line of sight lost
    }

    [Fact]
    public void MiracleEarnsChargesFromNearMissesBanksOnDeathAndStaysInvulnerable()
    {
        Do("card 2 Miracle", "point");
        var m = P2.GetComponent<MiracleEffect>();
        // An aim height of 2.4 passes just over P2. The 2 s pause after the third miss keeps the
        // five apart in time.
        for (int i = 0; i < 5; i++) { Assert.Equal(0f, ShotAtP2("2.4")); if (i == 2) Do("wait 2"); }
        Assert.Equal(4, m.Charges);                        // 5 near misses earn one, up to Max
        var hh = P2.data.healthHandler;
        // 150 is lethal against 100 HP, so the first hit is saved at 1 HP.
        hh.TakeDamage(Vector2.down * 150f, Pos(P2), null, P1);
        hh.TakeDamage(Vector2.down * 150f, Pos(P2), null, P1);
        Assert.Equal(1f, HP(P2), 3);
        Assert.Equal(3, m.Charges);                        // the second hit fell in the 0.2 s invulnerability
        // With no charges left, the 5-damage hit at 1 HP kills.
        m.Charges = 0;
        Do("wait 0.3");
        hh.TakeDamage(Vector2.down * 5f, Pos(P2), null, P1);
        Assert.True(P2.data.dead);
        Assert.Equal(1, m.Charges);                        // death banks one back
    }

    [Fact]
    public void DischargeOverchargesErasesBulletsStopsAtWallsAndIsBlockable()
    {
        Do("card 1 Energy Discharge", "point");
        Tough(P2);
        Do("aim 1 6 0.5");
        // Each tap is re-fired after 0.48 s with P2 reset, building heat with every shot.
        for (int i = 0; i < 6; i++) Do("at 2 6 0.5", "shoot 1", "wait 0.48");
        Assert.InRange(500f - HP(P2), 6 * 12f, 6 * 13f);   // six taps land and heat it to 100
        // With ShotAtP2's 0.6 s and the 1.5 s wait, about 2.1 s pass before the next shot, past
        // the 2 s lockout.
        Assert.Equal(0f, ShotAtP2());                      // overcharged: no fire for 2 s
        Do("wait 1.5");
        Assert.True(ShotAtP2() > 0f);
        // P2 fires at P1 first; P1's beam, fired right after, removes the bullet before it lands.
        Do("wait 2", "aim 2 -6 0.5", "shoot 2", "shoot 1", "wait 0.5");
        Assert.Equal(100f, HP(P1));                        // the beam erased P2's bullet
        Do("wait 1", "block 2");
        Assert.Equal(0f, ShotAtP2());                      // technique hits respect block
        Wall(0f);
        Do("wait 4");
        Assert.Equal(0f, ShotAtP2());                      // the beam stops at terrain
    }

    [Fact]
    public void NullifiedTechniquesStandDownAndTheGunComesBack()
    {
        Do("card 1 Boogie Woogie", "card 1 Energy Discharge", "point");
        // Nullified for 3 s, so the block neither swaps nor cools, and the shot is a plain 55
        // bullet.
        Nullify.ApplyNetworked(P1, 3f);
        Do("aim 1 6 0.5", "block 1");
        Assert.Equal(-6f, Pos(P1).x, 1);
        Assert.Equal(55f, ShotAtP2(), 1);                  // vanilla bullet, no beam
    }

    [Fact]
    public void TypeMarkAndUnisonWindowRunOut()
    {
        With(Plugin.TypeRightChance, 0f, () =>
        {
            Do("card 1 Boogie Woogie", "card 1 What's Your Type?", "card 1 Divergent Fist", "card 1 Unison Black Flash", "point");
            Tough(P2);
            // After 3.1 s the mark and the Unison window have both lapsed, leaving 55 + 22 = 77,
            // which is 55 x 1.4.
            Do("aim 1 6 0.5", "block 1", "wait 3.1", "at 1 -6 0.5");
            Assert.Equal(55f * 1.4f, ShotAtP2(), 1);       // +35% and Unison both over: hit + echo only
        });
    }

    [Fact]
    public void LaunchInputLockAndPinMoveAndHoldPlayers()
    {
        Do("point");
        Launch.Send(P2, new Vector2(0f, 20f), inputLock: 0.3f);
        Assert.Equal(20f, Host.Vel(P2).y, 1);
        Assert.True(Locked(P2));
        // Pushing 20 onto 20 gives 30, since the kept momentum is capped at 10.
        Launch.Send(P2, new Vector2(0f, 20f));
        Assert.Equal(30f, Host.Vel(P2).y, 1);              // momentum along the push kept, capped at 10
        Do("wait 1", "block 2");
        Launch.Send(P2, new Vector2(20f, 0f));
        Assert.Equal(0f, Host.Vel(P2).x, 1);               // a blocking player is not launched

        // Key "a" expires after 0.2 s, while key "b" has zero length and stays until cleared; the
        // player stays locked while either key holds.
        InputLock.Set(P1, "a", 0.2f);
        InputLock.Set(P1, "b", 0f);
        Do("wait 0.5");
        Assert.True(Locked(P1));                           // a zero length holds until cleared
        InputLock.Clear(P1, "b");
        Do("wait 0.05");
        Assert.False(Locked(P1));

        // The pin holds P1 at y 5 for 1 s. It is checked at 0.8 s, then released early, so P1
        // falls.
        Pin.Hold(P1, new Vector2(-6f, 5f), 1f);
        Do("wait 0.8");
        Assert.Equal(5f, Pos(P1).y, 0);
        Pin.Release(P1);
        Do("wait 0.8");
        Assert.True(Pos(P1).y < 1f);
    }

    /// <summary>
    /// A stub charge ability that records how long fire was held. Its MinHold of 0.5 s separates
    /// charges from taps.
    /// </summary>
    sealed class Charged : MonoBehaviour, IChargeAbility
    {
        public float Released = -1f;
        public float MinHold => 0.5f;
        public bool ChargeReady => true;
        public Color ChargeColor => Color.white;
        public void ReleaseCharge(float held, Vector2 aim) => Released = held;
    }

    [Fact]
    public void FireChargeHoldSuppressesTheGunAndALockCancelsTheHold()
    {
        Do("point");
        Tough(P2);
        var a = P1.gameObject.AddComponent<Charged>();
        FireCharge.For(P1).Register(a);
        // The 0.9 s hold fires one bullet at the press, then releases the charge with about 0.9 s
        // held.
        Do("aim 1 6 0.5", "hold 1 0.9", "wait 0.5");
        Assert.Equal(55f, 500f - HP(P2), 1);               // one bullet at the press, none while charging
        Assert.InRange(a.Released, 0.85f, 0.95f);
        a.Released = -1f;
        // The quick shot is shorter than MinHold, so it fires a second 55 bullet and no charge.
        Do("wait 0.5", "at 2 6 0.5", "shoot 1", "wait 0.5");
        Assert.Equal(110f, 500f - HP(P2), 1);              // a tap is a plain shot
        Assert.Equal(-1f, a.Released);
        // fireHeld is set directly and the lock arrives 0.6 s into the hold, past MinHold. The
        // release that follows produces no ReleaseCharge.
        P1.data.input.fireHeld = true;
        Host.Wait(0.6f);
        InputLock.Set(P1, "test", 0.05f);
        Host.Wait(0.1f);
        P1.data.input.fireHeld = false;
        Host.Wait(0.05f);
        Assert.Equal(-1f, a.Released);                     // the lock cancelled the 0.6 s hold
    }
}
