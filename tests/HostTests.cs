// The start (B1, B5): the plug-in loads as BepInEx loads it, builds its cards and keeps its settings.
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnboundLib.Cards;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HostTests : MatchTest
{
    [Fact]
    public void PluginBuildsEightySixCardsWithDistinctTitles()
    {
        // Takes every registered card's cardName. A count of 86 with 86 distinct values means no
        // two cards share a title.
        var titles = CardRegistry.Cards.Select(c => c.cardName).ToList();
        Assert.Equal(86, titles.Count);
        Assert.Equal(86, titles.Distinct().Count());
    }

    [Fact]
    public void ANewPointRefillsTheGunAndReadiesTheBlock()
    {
        // The first point uses up shots and a block. The next "point" starts a second one in which
        // P2 blocks again and P1 shoots again, so both events can happen there only if the new
        // point restored them.
        Do("point", "aim 1 6 0.5", "shoot 1", "wait 0.5", "shoot 1", "wait 0.5", "shoot 1", "block 2", "wait 0.3",
            "point", "block 2", "wait 0.4", "aim 1 6 0.5", "shoot 1", "wait 0.3");
        // Keeps only the events from the last "new point" onward, so the asserts see the second
        // point alone.
        var thisPoint = Host.Events.Skip(Host.Events.FindLastIndex(e => e.EndsWith("new point"))).ToList();
        Assert.Contains(thisPoint, e => e.EndsWith("P2 blocks"));
        Assert.Contains(thisPoint, e => e.Contains("P2 takes 55 from P1"));
    }

    /// <summary>
    /// Calls the private method by its name through reflection, on the loaded plug-in instance.
    /// </summary>
    static void ResetIfOutdated() => AccessTools.Method(typeof(JJKCards.Plugin), "ResetConfigIfOutdated").Invoke(Host.Plugin, null);

    [Fact]
    public void OutdatedConfigIsResetOrMoved()
    {
        var cfg = Host.Plugin.Config;
        var version = (ConfigEntry<int>)cfg[new ConfigDefinition("Meta", "ConfigVersion")];
        // Picks the first float entry outside the Meta section as a tuned value to watch.
        var tuned = cfg.Keys.First(k => k.Section != "Meta" && cfg[k].BoxedValue is float);
        var ratio = JJKCards.Plugin.RatioBonus;

        try
        {
            // At version 11 the tuned value, set 5 above its default, must return to its default,
            // and the version is raised to 13.
            version.Value = 11;
            cfg[tuned].BoxedValue = (float)cfg[tuned].DefaultValue + 5f;
            ResetIfOutdated();
            Assert.Equal(cfg[tuned].DefaultValue, cfg[tuned].BoxedValue);
            Assert.Equal(13, version.Value);

            // At version 12 the tuned value keeps its change, while RatioBonus, set to 0.7, goes
            // back to its default.
            version.Value = 12;
            cfg[tuned].BoxedValue = (float)cfg[tuned].DefaultValue + 5f;
            ratio.Value = 0.7f;
            ResetIfOutdated();
            Assert.Equal((float)ratio.DefaultValue, ratio.Value);
            Assert.NotEqual(cfg[tuned].DefaultValue, cfg[tuned].BoxedValue);
        }
        finally { cfg[tuned].BoxedValue = cfg[tuned].DefaultValue; ratio.Value = (float)ratio.DefaultValue; version.Value = 13; }
    }
}
