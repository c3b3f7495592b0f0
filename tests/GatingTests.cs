// Card gating, the follow-up guarantee, copies and the per-point reset (B2–B6), through the example host.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using JJKCards.Core;
using JJKCards.Kits;
using UnboundLib.GameModes;
using UnityEngine;
using Xunit;

public class GatingTests : MatchTest
{
    // `roll P`: the hand the host printed, in slot order.
    static string[] Roll(int p)
    {
        // Each roll prints one "P{p} is dealt: " event, and only the latest one is read. The +7
        // skips "dealt: " and the slots are split on " | ".
        Host.Run($"roll {p}");
        var line = Host.Events.Last(e => e.Contains($"P{p} is dealt: "));
        return line.Substring(line.IndexOf("dealt: ") + 7).Split(" | ");
    }

    /// <summary>
    /// Holds every distinct card seen over many hands, so one set test covers them all.
    /// </summary>
    static HashSet<string> Rolls(int p, int hands)
    {
        var seen = new HashSet<string>();
        for (int i = 0; i < hands; i++) seen.UnionWith(Roll(p));
        return seen;
    }

    static readonly string[] Gojo = { "Blue", "Red", "Hollow Purple", "Unlimited Void" };

    [Fact]
    public void GatedCardsAreDealtOnlyOnceTheirPathIsOwned()
    {
        // With no card owned, 20 hands must show neither a Gojo card nor anything the gate holds
        // back.
        var none = Rolls(1, 20);
        Assert.Empty(none.Intersect(Gojo));
        Assert.DoesNotContain(none, PathGate.IsGated);

        Do("card 1 Infinity");
        var infinity = Rolls(1, 20);
        Assert.Contains("Blue", infinity);
        Assert.DoesNotContain("Hollow Purple", infinity);

        Do("card 1 Blue", "card 1 Red");
        // Each call deals a new hand. Hollow Purple has to be in the first three slots of one of
        // the two hands.
        Assert.Contains("Hollow Purple", Roll(1).Take(3).Concat(Roll(1).Take(3)));
    }

    [Fact]
    public void RouteCardIsForcedIntoOneOfTheNextTwoHandsUntilTheGameRestarts()
    {
        int forced = 0, afterRestart = 0;
        for (int seed = 1; seed <= 10; seed++)
        {
            // The same seed is used twice per loop so the only difference is the game-start hook,
            // which drops the pending guarantee.
            Host.NewMatch(seed);
            Do("card 1 Infinity");
            if (Roll(1).Take(3).Concat(Roll(1).Take(3)).Contains("Blue")) forced++;
            Host.NewMatch(seed);
            Do("card 1 Infinity");
            Host.Hook(GameModeHooks.HookGameStart);
            if (Roll(1).Take(3).Concat(Roll(1).Take(3)).Contains("Blue")) afterRestart++;
        }
        // Blue also comes by chance now and then, never every time
        Assert.Equal(10, forced);
        // The loose bound of 5 leaves room for Blue to turn up by chance.
        Assert.True(afterRestart <= 5, $"Blue in {afterRestart} of 10 hand pairs after the game restarted");
    }

    [Fact]
    public void GroupLimitsExclusionsAndSlotRowsHoldCardsBack()
    {
        Do("card 1 Infinity", "card 1 Boogie Woogie", "card 2 Heavenly Restriction", "card 2 Inverted Spear");
        HashSet<string> p1 = new HashSet<string>(), p2 = new HashSet<string>();
        for (int i = 0; i < 25; i++) { p1.UnionWith(Roll(1)); p2.UnionWith(Roll(2)); }
        // two techniques: no third, and no Heavenly Restriction; their own paths stay open
        Assert.Empty(p1.Intersect(Names.Techniques).Except(new[] { "Infinity", "Boogie Woogie" }));
        Assert.DoesNotContain("Heavenly Restriction", p1);
        Assert.Contains("530,000 IQ", p1);
        // Heavenly Restriction: no technique, not offered again; Inverted Spear closes the MELEE row of Playful Cloud
        Assert.Empty(p2.Intersect(Names.Techniques));
        Assert.DoesNotContain("Heavenly Restriction", p2);
        Assert.DoesNotContain("Playful Cloud", p2);
        Assert.Contains("Thousand-Mile Chain", p2);

        // one gun replacer: Black Bird keeps Energy Discharge out while other techniques still come;
        // one domain: the Kiloton Nuke keeps Unlimited Void out while the rest of Gojo's path still comes
        Host.NewMatch();
        Do("card 1 Black Bird", "card 2 Energy Discharge", "card 2 100,000 Kiloton Nuke", "card 2 Infinity", "card 2 Blue");
        p1.Clear(); p2.Clear();
        for (int i = 0; i < 25; i++) { p1.UnionWith(Roll(1)); p2.UnionWith(Roll(2)); }
        Assert.DoesNotContain("Energy Discharge", p1);
        Assert.NotEmpty(p1.Intersect(Names.Techniques).Except(new[] { "Black Bird" }));
        Assert.DoesNotContain("Unlimited Void", p2);
        Assert.Contains("Red", p2);
    }

    [Fact]
    public void SameCardTwiceGivesOneEffectUntilTheLastCopyGoes()
    {
        // Remove is called on the card's stats component directly. Each "wait 0.1" lets the
        // removal settle before the check.
        var infinity = Host.Card("Infinity").GetComponent<ApplyCardStats>();
        Do("card 1 Infinity", "card 1 Infinity");
        Assert.Single(P1.GetComponents<InfinityEffect>());
        Assert.Equal(2, P1.data.currentCards.Count(c => c.cardName == "Infinity"));

        infinity.Remove(P1);
        Do("wait 0.1");
        // One copy is still held, so the shared effect stays.
        Assert.NotNull(P1.GetComponent<InfinityEffect>());
        infinity.Remove(P1);
        Do("wait 0.1");
        Assert.Null(P1.GetComponent<InfinityEffect>());
        Assert.Empty(P1.data.currentCards);

        Do("card 1 Infinity");
        Assert.NotNull(P1.GetComponent<InfinityEffect>());
    }

    [Fact]
    public void ExtraCopiesStopCountingAtTheStackCap()
    {
        // swap range 18, +25% per extra copy: four copies count as three (27), so 29 away is out of reach
        Do("card 1 Boogie Woogie", "card 1 Boogie Woogie", "card 1 Boogie Woogie", "card 1 Boogie Woogie",
           "at 1 -14 0.5", "at 2 15 0.5", "aim 1 15 0.5", "block 1", "wait 0.2");
        // P1 did not move from -14, so no swap took place.
        Assert.True(Pos(P1).x < -13f, "swapped past the stack cap");
        var cap = JJKCards.Plugin.StackCap;
        try
        {
            // Under a cap of 4 every copy counts: 18 × (1 + 0.25 × 3) = 31.5, which is past 29.
            cap.Value = 4;
            Do("wait 4", "aim 1 15 0.5", "block 1", "wait 0.2");
            Assert.True(Pos(P1).x > 13f, "a fourth copy under a cap of 4 should reach 29");
        }
        finally { cap.Value = (int)cap.DefaultValue; }
    }

    // Another dalvovik mod whose postfix runs first and forces every roll, marking it as the guarantee does.
    static GameObject otherForce;
    /// <summary>
    /// A Harmony postfix. It sets the same frame:instance-id mark the guarantee leaves, so the
    /// guarantee reads this roll as already forced.
    /// </summary>
    static void OtherModForces(ref GameObject __result)
    {
        __result = otherForce;
        AppDomain.CurrentDomain.SetData("dalvovik.rounds.guaranteeForced", Time.frameCount + ":" + otherForce.GetInstanceID());
    }

    [Fact]
    public void GuaranteeLeavesARollAnotherModForced()
    {
        var harmony = new Harmony("tests.othermod");
        var deal = AccessTools.Method(typeof(CardChoice), "GetRanomCard");
        otherForce = Host.Card("Overtime").gameObject;
        // Priority.First puts this postfix ahead of the plugin's own.
        harmony.Patch(deal, postfix: new HarmonyMethod(typeof(GatingTests), nameof(OtherModForces)) { priority = Priority.First });
        try
        {
            Do("card 1 Infinity");
            // Owning Infinity would force Blue, yet every slot stays the other mod's card.
            Assert.All(Roll(1).Concat(Roll(1)), c => Assert.Equal("Overtime", c));
        }
        finally { harmony.UnpatchAll("tests.othermod"); }
    }

    [Fact]
    public void NewPointReleasesLocksResetsKitsAndEndsTechniques()
    {
        // a framed enemy is pinned and locked; the new point frees them at once
        Do("card 1 Projection Sorcery", "at 1 0 0.5", "aim 1 6 0.5", "block 1", "wait 0.2");
        Assert.True(P2.data.input.stunnedInput);
        Assert.True(Pin.IsPinned(P2));
        Do("point");
        Assert.False(P2.data.input.stunnedInput);
        Assert.False(Pin.IsPinned(P2));

        // the kits reset: an empowered shot spent in one point is ready again early in the next
        Do("card 1 World-Cutting Slash", "aim 1 6 0.5", "shoot 1", "point", "wait 0.6", "shoot 1", "wait 0.3");
        // 45 must land twice: once in the first point, and once 0.6 s into the next with the reset
        // shot.
        Assert.Equal(2, Host.Events.Count(e => e.Contains("takes 45 from P1")));

        // the new point removes the sphere still in flight and ends an open domain (Purple's rearm: GojoNaobitoTests)
        Do("card 1 Infinity", "card 1 Blue", "card 1 Red", "card 1 Hollow Purple", "card 1 Unlimited Void", "aim 1 -6 30", "wait 3", "hold 1 1.6");
        // Fire is held across the block and then let go; the checks below rely on both the domain
        // and the sphere being live at that moment.
        P1.data.input.fireHeld = true;
        Do("block 1");
        P1.data.input.fireHeld = false;
        Assert.True(DomainField.IsOpen(P1));
        Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<PurpleOrb>());
        Do("point");
        Assert.False(DomainField.IsOpen(P1));
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PurpleOrb>());
    }
}
