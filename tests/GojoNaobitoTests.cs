// Gojo and Naobito (jobs A2) and Hollow Purple's terrain carving (B17), through the example host.
using System.Globalization;
using System.Linq;
using JJKCards.Kits;
using JJKCards.Terrain;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test scripts a match through host commands, then checks positions, health, velocities, orb
/// counts or the host's event log. The static helpers build map pieces, probe colliders and read
/// timings from that log.
/// </summary>
public class GojoNaobitoTests : MatchTest
{
    /// <summary>
    /// Pieces built by Piece hang under this transform, and the loaded-map test searches it for
    /// carved pieces.
    /// </summary>
    static Transform MapRoot => MapManager.instance.currentMap.Map.transform;
    /// <summary>
    /// Tests call Single() on this list, so exactly one MoveTransform must be in the scene when
    /// they read a bullet's velocity.
    /// </summary>
    static MoveTransform[] Bullets() => Object.FindObjectsOfType<MoveTransform>();
    static int Orbs<T>() where T : Object => Object.FindObjectsOfType<T>().Length;
    /// <summary>
    /// Formats the amount with at most one decimal in the invariant culture, so Took("P2", 15)
    /// looks for "P2 takes 15 from" and Took("P2", 68.8f) looks for "P2 takes 68.8 from". It
    /// matches any event line, not only the latest.
    /// </summary>
    static bool Took(string who, float amount) => Host.Events.Any(e => e.Contains($"{who} takes {amount.ToString("0.#", CultureInfo.InvariantCulture)} from"));
    /// <summary>
    /// Reads the number between the first character and the first ']' of the first matching line,
    /// so "[1.25] ..." gives 1.25. Later matches are ignored, and First throws if nothing matches.
    /// </summary>
    static float When(string what) { var e = Host.Events.First(l => l.Contains(what)); return float.Parse(e.Substring(1, e.IndexOf(']') - 1), CultureInfo.InvariantCulture); }
    /// <summary>
    /// Time from the first "is locked" line to the first "is free" line for that name. A 1.6 s lock
    /// plus 0.3 s gives 1.9.
    /// </summary>
    static float LockSpan(string who) => When(who + " is free") - When(who + " is locked");

    // A static, non-networked map piece with a sprite, as a map's wall would be.
    static GameObject Piece(float x, float y, float w, float h)
    {
        // Has no PhotonView and no hazard component, so the carve code treats it as an ordinary
        // piece it may cut.
        var go = new GameObject("Wall");
        // Parenting with worldPositionStays false is harmless because the world position is set on
        // the next line, so the piece lands at (x, y) wherever the root is.
        go.transform.SetParent(MapRoot, false);
        go.transform.position = new Vector3(x, y, 0f);
        go.AddComponent<BoxCollider2D>().size = new Vector2(w, h);
        go.AddComponent<SpriteRenderer>().sprite = CarveGfx.Square;
        return go;
    }
    /// <summary>
    /// Searches children as well because carving leaves the original box disabled and adds its
    /// replacement colliders under a child. Disabled colliders never count as solid.
    /// </summary>
    static bool Solid(GameObject piece, float x, float y) =>
        piece.GetComponentsInChildren<Collider2D>().Any(c => c.enabled && c.OverlapPoint(new Vector2(x, y)));
    /// <summary>
    /// Raising both max and current health keeps the 150 and 225 sphere hits from killing P2 before
    /// the asserts run.
    /// </summary>
    static void Tough(Player p) => p.data.maxHealth = p.data.health = 400f;

    [Fact]
    public void InfinitySlowsEnemyBulletsOnceInsideItsRadius()
    {
        Do("card 1 Infinity", "point", "aim 2 -6 0.5", "shoot 2");
        var b = Bullets().Single();
        Assert.Equal(-50f, b.velocity.x, 1);
        Do("wait 0.2");
        // After 0.2 s at full speed the bullet would be well past this band, so its position shows
        // it was slowed on entering the radius.
        Assert.InRange(b.transform.position.x, -6f + 0.5f, -6f + 3.2f);
        Assert.Equal(-10f, b.velocity.x, 1);
        // A second read 0.05 s later still gives -10, not -2, so the slow is applied once rather
        // than compounded each frame.
        Do("wait 0.05");
        Assert.Equal(-10f, b.velocity.x, 1);
    }

    [Fact]
    public void BluePullsTheEnemyInAndImplodes()
    {
        Do("card 1 Infinity", "card 1 Blue", "point", "aim 1 6 0.5", "block 1", "wait 0.9");
        // P2 has been pulled left of x 5 but is still undamaged, because the 15-damage implosion
        // only lands after the further 0.7 s.
        Assert.True(Pos(P2).x < 5f);
        Assert.Equal(100f, HP(P2));
        Do("wait 0.7");
        Assert.True(Took("P2", 15));
        Assert.Equal(0, Orbs<BlueOrb>());
    }

    [Fact]
    public void RedBurstsOnTheEnemyAndThrowsThem()
    {
        Do("card 1 Infinity", "card 1 Red", "point", "aim 1 6 0.5", "hold 1 0.6", "wait 0.6");
        Assert.True(Took("P2", 30));
        Assert.True(Pos(P2).x > 15f);
        Assert.Equal(1.4f, P1.data.weaponHandler.gun.knockback);
    }

    [Fact]
    public void HollowPurpleCarvesThroughAWallAndTheHoleLetsABulletPass()
    {
        // A wall 2 wide and 8 tall standing on x 0 sits between P1 and the aim point at x 6, so
        // the tap's plain bullet hits it.
        var wall = Piece(0f, 4f, 2f, 8f);
        Tough(P2);
        Do("card 1 Hollow Purple", "point", "aim 1 6 0.5", "hold 1 1.5");
        Assert.Equal(400f, HP(P2));   // the tap's bullet hit the wall
        Do("wait 1");
        Assert.True(Took("P2", 150));
        Assert.False(wall.GetComponent<BoxCollider2D>().enabled);
        // The wall's own box is off. It is open low down at y 1, where the sphere passed, but
        // still solid near its top at y 7.5.
        Assert.False(Solid(wall, 0f, 1f));
        Assert.True(Solid(wall, 0f, 7.5f));
        Piece(6f, -0.5f, 4f, 1f);   // the sphere ate the floor along its path: footing for P2, P1 goes where it is whole
        // The second point checks that a plain 55-damage shot now gets through the hole.
        Do("wait 1", "point", "at 1 -12 0.5", "wait 0.5", "aim 1 6 1.2", "shoot 1", "wait 0.5");
        Assert.True(Took("P2", 55));
    }

    [Fact]
    public void UnlimitedVoidFreezesTheEnemyWhoTakesMoreDamage()
    {
        Do("card 1 Infinity", "card 1 Blue", "card 1 Unlimited Void", "point", "at 2 0 0.5", "aim 1 -6 10", "wait 3", "cast 1", "wait 0.4");
        Assert.True(P2.data.input.stunnedInput);
        Do("aim 1 0 0.5", "shoot 1", "wait 0.3");
        Assert.True(Took("P2", 68.8f));   // 55 x 1.25
        Do("wait 2");
        Assert.Equal(1.9f, LockSpan("P2"), 1);   // 1.6 + 0.3 for Blue
    }

    [Fact]
    public void HonoredOneHealsErasesBulletsAndHitsHarder()
    {
        Do("card 1 Infinity", "card 1 The Honored One", "point");
        P1.data.health = 30f;
        Do("wait 0.1", "aim 2 -6 0.5", "shoot 2", "wait 0.5");
        Assert.Equal(60f, HP(P1), 1);
        Assert.Empty(Bullets());
        Do("aim 1 6 0.5", "shoot 1", "wait 0.5");
        Assert.True(Took("P2", 77));   // 55 x 1.4
    }

    [Fact]
    public void PointTwoDomainFlashesTwicePerPoint()
    {
        Do("card 1 Infinity", "card 1 Unlimited Void", "card 1 0.2-Second Domain", "point", "at 2 0 0.5", "aim 1 -6 10", "wait 3", "cast 1", "wait 1.5");
        Assert.Equal(0.9f, LockSpan("P2"), 1);
        var meter = P1.GetComponent<DomainEffect>();
        // The range leaves room for charge gained after the flash, so it checks that about half
        // was spent rather than an exact figure.
        Assert.InRange(meter.Energy, 80f, 130f);   // half the meter spent
        Do("cast 1", "wait 0.4");
        Assert.True(P2.data.input.stunnedInput);
        // A third cast in the same point does nothing: P2 stays free.
        Do("wait 4", "cast 1", "wait 0.4");
        Assert.False(P2.data.input.stunnedInput);
    }

    [Fact]
    public void Purple200IsBiggerHarderFasterAndTwicePerPoint()
    {
        Tough(P2);
        Do("card 1 Hollow Purple", "card 1 200% Hollow Purple", "point", "aim 1 6 0.5", "hold 1 1.1");
        // 2.6 × 1.75 = 4.55.
        Assert.Equal(2.6f * 1.75f, Object.FindObjectsOfType<PurpleOrb>().Single().Radius, 2);
        Do("wait 2.5");
        Assert.True(Took("P2", 225));
        Do("hold 1 1.1");
        // The second cast of the point still makes an orb. The third, after a further 2.5 s, makes
        // none.
        Assert.Equal(1, Orbs<PurpleOrb>());
        Do("wait 2.5", "hold 1 1.1");
        Assert.Equal(0, Orbs<PurpleOrb>());
    }

    [Fact]
    public void ProjectionDashesAlongTheAimAndFramesWhomItPasses()
    {
        Do("card 1 Projection Sorcery", "point", "at 2 0 0.5", "aim 1 6 0.5", "block 1", "wait 0.5");
        Assert.Equal(2.9f, Pos(P1).x, 1);
        Assert.True(P2.data.input.stunnedInput);
        var held = Pos(P2);
        Do("move 2 left 0.5");
        Assert.Equal(held, Pos(P2));
        Do("wait 1");
        Assert.Equal(1.3f, LockSpan("P2"), 1);
    }

    [Fact]
    public void Frames24LengthensDashAndFrameAndSpeedsBullets()
    {
        Do("card 1 Projection Sorcery", "card 1 24 Frames", "point", "at 2 3 0.5", "aim 1 20 0.5", "block 1", "wait 2.5");
        // Expected x is 8.3, and the lock runs 1.9 s.
        Assert.Equal(-6f + 9f * 1.6f - 0.1f, Pos(P1).x, 1);
        Assert.Equal(1.9f, LockSpan("P2"), 1);
        Do("shoot 1");
        // 62.5 is 50 × 1.25.
        Assert.Equal(62.5f, Bullets().Single().velocity.x, 1);
    }

    [Fact]
    public void FrameShatterHurtsAndThrowsWhenTheFrameEnds()
    {
        Do("card 1 Projection Sorcery", "card 1 Frame Shatter", "point", "at 2 0 0.5", "aim 1 6 0.5", "block 1", "wait 1.2");
        Assert.Equal(100f, HP(P2));
        Do("wait 0.4");
        Assert.Equal(65f, HP(P2), 1);
        Do("wait 0.4");
        Assert.True(Pos(P2).x < -3f);
    }

    [Fact]
    public void MoonPalaceTearsMovingEnemiesAndSpeedsTheCaster()
    {
        Do("card 1 Projection Sorcery", "card 1 Moon Palace", "point", "at 2 0 0.5", "aim 1 -20 0.5", "wait 3", "cast 1", "wait 0.5");
        Do("move 1 right 0.4");
        // 7.2 × 1.4 = 10.08, within a tolerance of 0.3.
        Assert.Equal(7.2f * 1.4f, Host.Vel(P1).x, 0.3f);   // walking tops out at 7.2 here
        Do("move 2 right 0.6");
        Assert.InRange(HP(P2), 90f, 98f);
        Assert.Contains(Host.Events, e => e.Contains("P2 takes") && e.Contains("from P1"));
    }

    // ---- the rules the cards rest on ----

    [Fact]
    public void CarveCutsACraterRebuildsTheCollidersAndRetilesTheSprite()
    {
        var rock = Piece(0f, 10f, 4f, 4f);
        var ledge = rock.AddComponent<EdgeCollider2D>();   // a 1-D edge: not in the grid, so it stays
        ledge.points = new[] { new Vector2(-2f, -2f), new Vector2(2f, -2f) };
        // Returns the number of pieces cut, here 1.
        Assert.Equal(1, TerrainCarve.CarveCircle(new Vector2(0f, 10f), 1f));
        var piece = rock.GetComponent<DalvovikCarvedPiece>();
        Assert.False(rock.GetComponent<BoxCollider2D>().enabled);
        Assert.False(Solid(rock, 0f, 10f));
        Assert.False(Solid(rock, 0.9f, 10f));
        Assert.True(Solid(rock, 1.8f, 11.8f));
        Assert.True(Solid(rock, -1.5f, 10f));
        // A 4×4 piece on a 14×14 grid has 196 cells. With 52 cleared, 144 stay solid.
        Assert.Equal(14 * 14 - 52, piece.SolidCells);   // 52 cleared; the ring around the crater is one island and stays
        Assert.True(ledge.enabled);
        Assert.False(rock.GetComponent<SpriteRenderer>().enabled);
        // Each enabled box under the piece has one tile, so TileCount equals the number of enabled
        // boxes.
        Assert.Equal(rock.GetComponentsInChildren<BoxCollider2D>().Count(c => c.enabled), piece.TileCount);
        // The same circle on the crater cuts nothing and returns 0.
        Assert.Equal(0, TerrainCarve.CarveCircle(new Vector2(0f, 10f), 1f));   // nothing left there
    }

    [Fact]
    public void CarveTunnelsThroughAndDropsSmallIslands()
    {
        var pillar = Piece(5f, 10f, 1.2f, 6f);
        TerrainCarve.CarveCapsule(new Vector2(3f, 10f), new Vector2(7f, 10f), 0.6f);
        Assert.False(Solid(pillar, 5f, 10f));
        Assert.True(Solid(pillar, 5f, 12.5f));
        Assert.True(Solid(pillar, 5f, 7.5f));

        // Cells are 0.3 wide, spanning x -1.8 to 1.8.
        var bar = Piece(0f, 10f, 3.6f, 0.3f);   // 12 x 1 cells
        // The circle covers x -1.05 to -0.45, which is cells 2, 3 and 4 counting from 0. Cells 0
        // and 1 are left cut off, and 12 − 3 − 2 = 7 cells remain.
        TerrainCarve.CarveCircle(new Vector2(-0.75f, 10f), 0.3f);   // clears cells 2-4
        Assert.Equal(7, bar.GetComponent<DalvovikCarvedPiece>().SolidCells);
        // -1.65 is the centre of cell 0, the dropped island. 0.45 is inside cell 7, which is kept.
        Assert.False(Solid(bar, -1.65f, 10f));   // the 2-cell island went with them
        Assert.True(Solid(bar, 0.45f, 10f));
    }

    [Fact]
    public void CarveSkipsNetworkedHazardAndForeignPieces()
    {
        var net = Piece(0f, 10f, 2f, 2f);
        net.AddComponent<Photon.Pun.PhotonView>();
        var saw = Piece(4f, 10f, 2f, 2f);
        saw.AddComponent<Saw>();
        var loose = new GameObject("Loose");
        loose.transform.position = new Vector3(8f, 10f, 0f);
        loose.AddComponent<BoxCollider2D>().size = new Vector2(2f, 2f);
        // The three cases are a piece with a PhotonView, a piece with a Saw, and a piece that
        // isn't under the map root. Each returns 0 and keeps its box enabled without gaining a
        // carve component.
        foreach (var go in new[] { net, saw, loose })
        {
            Assert.Equal(0, TerrainCarve.CarveCircle(go.transform.position, 1f));
            Assert.True(go.GetComponent<BoxCollider2D>().enabled);
            Assert.Null(go.GetComponent<DalvovikCarvedPiece>());
        }
    }

    [Fact]
    public void PurpleDisablesWhatItMayNotCarve()
    {
        var net = Piece(-1f, 4f, 1f, 8f);
        net.AddComponent<Photon.Pun.PhotonView>();
        var wall = Piece(3f, 4f, 1f, 8f);
        var carves = JJKCards.Plugin.PurpleCarves;
        carves.Value = false;
        // The finally block puts the setting back to its default even if a command throws, so
        // later tests see the default.
        try { Do("card 1 Hollow Purple", "point", "aim 1 6 0.5", "hold 1 1.5", "wait 1"); }
        finally { carves.Value = (bool)carves.DefaultValue; }
        // With carving off, the networked piece stays active and only loses its collider and
        // sprite. The plain wall is deactivated outright and left uncarved.
        Assert.True(net.activeSelf);
        Assert.False(net.GetComponent<BoxCollider2D>().enabled);
        Assert.False(net.GetComponent<SpriteRenderer>().enabled);
        Assert.False(wall.activeSelf);
        Assert.Null(wall.GetComponent<DalvovikCarvedPiece>());
    }

    [Fact]
    public void PurpleIsOncePerPointThenTheHoldFallsToRed()
    {
        Do("card 1 Infinity", "card 1 Blue", "card 1 Red", "card 1 Hollow Purple", "point", "aim 1 -6 10", "hold 1 1.5");
        Assert.Equal(1, Orbs<PurpleOrb>());
        // The second hold in the same point makes a Red orb instead of a sphere. The next point
        // makes a sphere again.
        Do("wait 2.5", "hold 1 1.5");
        Assert.Equal(0, Orbs<PurpleOrb>());
        Assert.Equal(1, Orbs<RedOrb>());
        Do("wait 1", "point", "aim 1 -6 10", "hold 1 1.5");
        Assert.Equal(1, Orbs<PurpleOrb>());
    }

    [Fact]
    public void RedNeedsItsHoldAndCooldownAndRocketJumpsOffTheFloor()
    {
        Do("card 1 Infinity", "card 1 Red", "point", "aim 1 6 0.5", "hold 1 0.4");
        // A 0.4 s hold is too short to fire. 0.6 s fires, and a second 0.6 s hold 0.5 s later is
        // still inside the cooldown.
        Assert.Equal(0, Orbs<RedOrb>());
        Do("hold 1 0.6");
        Assert.Equal(1, Orbs<RedOrb>());
        Do("wait 0.5", "hold 1 0.6");
        Assert.Equal(0, Orbs<RedOrb>());
        // Aiming down at the floor throws P1 upward faster than 20.
        Do("wait 1.5", "aim 1 -6 -2", "hold 1 0.6", "wait 0.05");
        Assert.True(Host.Vel(P1).y > 20f);
    }

    [Fact]
    public void InfinityCopiesSlowMoreAndAmplifiedBulletsPass()
    {
        Do("card 1 Infinity", "card 1 Infinity", "point", "aim 2 -6 0.5", "shoot 2", "wait 0.2");
        // -50 × 0.2 × 0.75 = -7.5: the second copy slows the bullet further.
        Assert.Equal(-50f * 0.2f * 0.75f, Bullets().Single().velocity.x, 1);
        Do("wait 1", "card 2 Domain Amplification", "point", "aim 2 -6 0.5", "shoot 2", "wait 0.15");
        // Once P2 holds Domain Amplification, its bullet keeps the full -50.
        Assert.Equal(-50f, Bullets().Single().velocity.x, 1);
    }

    [Fact]
    public void BlueCurvesOwnBulletsIntoAnEnemy()
    {
        // Without the cards, a shot at (6, 2) passes over P2.
        Do("point", "aim 1 6 2", "shoot 1", "wait 0.5");
        Assert.Equal(100f, HP(P2));
        Do("card 1 Infinity", "card 1 Blue", "point", "wait 0.3", "aim 1 6 2", "shoot 1", "wait 0.5");
        Assert.True(Took("P2", 55));
    }

    [Fact]
    public void ProjectionStopsAtWallsAndSparesABlocker()
    {
        Piece(0f, 4f, 2f, 8f);
        Do("card 1 Projection Sorcery", "point", "at 2 -3 0.5", "aim 1 6 0.5", "block 2", "block 1", "wait 2");
        // The wall's near face is at x -1, and the dash is expected to stop at -1.5. No lock line
        // appears, because P2 blocked.
        Assert.Equal(-1f - 0.5f, Pos(P1).x, 0.2f);
        Assert.DoesNotContain(Host.Events, e => e.Contains("P2 is locked"));
    }

    [Fact]
    public void UnlimitedVoidOnNobodyClosesAndLeavesHalfTheMeter()
    {
        Do("card 1 Infinity", "card 1 Unlimited Void", "point", "at 2 28 0.5", "aim 1 -6 10", "wait 3", "cast 1", "wait 1");
        // Zero decimals of precision: the meter must read 80 after the closing, with no charge
        // added while the domain is open.
        Assert.Equal(80f, P1.GetComponent<DomainEffect>().Energy, 0);   // no passive charge into a spent domain
        Assert.DoesNotContain(Host.Events, e => e.Contains("P2 is locked"));
    }

    [Fact]
    public void HollowPurpleOnALoadedMapRetilesEachCarvedPieceToItsCells()
    {
        Do("map BepInEx/plugins/dalvovik-JJKCards/scramble_crossing.map", "card 1 Hollow Purple", "point",
            "at 1 14.5 -12", "at 2 24 -3", "aim 1 24 -3", "hold 1 1.5", "wait 2");
        // Only pieces that were actually cut are checked, and at least one of them must have
        // tiles.
        var carved = MapRoot.GetComponentsInChildren<DalvovikCarvedPiece>().Where(c => c.IsCarved).ToList();
        Assert.Contains(carved, c => c.TileCount > 0);
        foreach (var piece in carved)
        {
            Assert.False(piece.GetComponent<SpriteRenderer>().enabled);
            var root = piece.transform.Find("dalvovik-carve");
            // Boxes are read from the carve child itself, while tiles come from it and its
            // children. Boxes and tiles are paired by index, so both lists must come out in the
            // same order.
            var boxes = root.GetComponents<BoxCollider2D>().Where(b => b.enabled).ToArray();
            var tiles = root.GetComponentsInChildren<SpriteRenderer>().ToArray();
            Assert.Equal(boxes.Length, tiles.Length);
            for (int i = 0; i < tiles.Length; i++)
            {
                // Centres must agree to two decimals and sizes to one.
                Assert.Equal(boxes[i].bounds.center.x, tiles[i].bounds.center.x, 2);
                Assert.Equal(boxes[i].bounds.center.y, tiles[i].bounds.center.y, 2);
                Assert.Equal(boxes[i].bounds.size.x, tiles[i].bounds.size.x, 1);
                Assert.Equal(boxes[i].bounds.size.y, tiles[i].bounds.size.y, 1);
            }
        }
    }

    [Fact]
    public void PurpleCratersEveryPieceItStartsInWithoutErasingAny()
    {
        // Find returns null and .gameObject throws if the map has no piece named "Floor".
        var floor = MapRoot.Find("Floor").gameObject;
        var crate = Piece(-4f, 1f, 1f, 2f);   // like the floor, inside the sphere where it forms
        Do("card 1 Hollow Purple", "point", "aim 1 6 0.5", "hold 1 1.5", "wait 0.5");
        // The floor and the crate both start inside the sphere where it forms. Both stay active,
        // the floor is carved, and the floor is still solid far away at (-20, -1).
        Assert.True(floor.activeSelf && crate.activeSelf);
        Assert.NotNull(floor.GetComponent<DalvovikCarvedPiece>());
        Assert.True(Solid(floor, -20f, -1f));
    }
}
