// Card art and the card UI patches (B13, B14): art templates, the holo, the text fit and the corner tag on dealt cards.
using System.Linq;
using HarmonyLib;
using JJKCards.Util;
using TMPro;
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test chooses the draft pool through Roll, so only the cards it passes in can be dealt and
/// shown.
/// </summary>
public class CardArtTests : MatchTest
{
    // `roll 1` with only these cards in the draft; the shown cards' displayers.
    static CardInfoDisplayer[] Roll(params CardInfo[] pool)
    {
        // The pool is replaced outright rather than added to, so a one-card pool makes the first
        // displayer found that card's.
        CardChoice.instance.cards = pool;
        Host.Run("roll 1");
        // FindObjectsOfType returns active objects in no fixed order, so a test that rolls more
        // than one card picks each displayer by its name text.
        return Object.FindObjectsOfType<CardInfoDisplayer>();
    }
    static CardInfoDisplayer Shown(string title) => Roll(Host.Card(title))[0];
    /// <summary>
    /// Takes the grid's direct children that are active and have exactly two children (the stat
    /// rows), and reads the font size of child i in each: index 0 is the label column and index 1
    /// the amount column.
    /// </summary>
    static float[] Column(CardInfoDisplayer d, int i) =>
        d.grid.transform.Cast<Transform>().Where(r => r.gameObject.activeSelf && r.childCount == 2).Select(r => r.GetChild(i).GetComponent<TMP_Text>().fontSize).ToArray();

    [Fact]
    public void EveryCardHasItsArtTemplateAndFeaturedTitlesWearTheHolo()
    {
        foreach (var c in CardRegistry.Cards)
        {
            Assert.Equal(8, c.cardArt.transform.Find("base").GetComponent<Image>().sprite.texture.width);   // the placeholder PNG, read
            Assert.NotNull(c.cardArt.GetComponent<CardArtAnimator>());
        }
        // Assert.All fails if any lookup throws, so each title listed in CardHolo.Titles has to
        // name a card that exists.
        Assert.All(CardHolo.Titles, t => Host.Card(t));

        // The art is looked up on the displayer's parent, which is the shown card; the "(Clone)"
        // suffix Unity gives instantiated objects shows it is a copy of the template.
        var art = Shown("Miracle").transform.parent.GetComponentInChildren<CardArtAnimator>();
        Assert.Equal("JJK_Art_miracle(Clone)", art.name);
        Assert.NotNull(art.GetComponent<CardArtHolo>());
        Assert.NotNull(art.transform.Find("JJK_HoloFoil"));
        Assert.NotNull(art.transform.Find("JJK_HoloBand"));
        Assert.Null(Shown("Straw Doll").transform.parent.GetComponentInChildren<CardArtHolo>());
    }

    [Fact]
    public void DealtCardsFitTheirTextsAndWearTheCornerTag()
    {
        // One card with a short title and one with a long title are rolled together, so each fit
        // can be compared against the other.
        var shown = Roll(Host.Card("Miracle"), Host.Card("Mythical Beast Amber"));
        var shortCard = shown.First(d => d.nameText.text == "Miracle");
        var longCard = shown.First(d => d.nameText.text == "Mythical Beast Amber");
        // The short title keeps the base size of 40 and its effect text keeps 26, while the long
        // title shrinks but stays within 22 to 35.
        Assert.Equal(40f, shortCard.nameText.fontSize);
        Assert.InRange(longCard.nameText.fontSize, 22f, 35f);
        Assert.Equal(26f, shortCard.effectText.fontSize);
        Assert.True(longCard.effectText.fontSize < 26f);
        Assert.Equal(3, Column(shortCard, 0).Length);

        foreach (var d in shown)
        {
            // Single also fails on two matches, so the card must carry exactly one ModNameText.
            // Ours is disabled, and the JJK corner tag sits beneath it.
            var label = d.transform.parent.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "ModNameText");
            Assert.False(label.enabled);
            Assert.Equal("JJK", label.transform.Find("DalvovikCornerTag/Tag").GetComponent<TextMeshProUGUI>().text);
        }
    }

    [Fact]
    public void FitFloorsAtMinScaleSharesOneSizePerColumnAndStartsFromTheBaseOnEachDraw()
    {
        var d = Shown("Miracle");
        var stats = new[]
        {
            new CardInfoStat { stat = "Cursed energy output", amount = "+1" },
            new CardInfoStat { stat = "Range", amount = "+0.05 / sec" },
        };
        // The title is far too long for the name field, so its size stops at the floor instead of
        // shrinking further.
        d.DrawCard(stats, "The Strongest Sorcerer Of Today, Satoru Gojo", "Short.");
        Assert.Equal(22f, d.nameText.fontSize, 1);   // 0.55 of 40
        // The short description still fits at 26 while the title is floored, so each text is
        // fitted on its own.
        Assert.Equal(26f, d.effectText.fontSize);
        var labels = Column(d, 0);
        Assert.True(labels[0] < 26f);
        Assert.Equal(labels[0], labels[1]);   // the short label takes the long one's size
        Assert.True(Column(d, 1)[0] < 26f);

        // Redrawing with a short title brings the size back to 40, so each draw starts its fit
        // from the base and not from the last fitted size.
        d.DrawCard(stats.Take(1).ToArray(), "Miracle", "Short.");
        Assert.Equal(40f, d.nameText.fontSize);
    }

    /// <summary>
    /// This card comes from another mod: it has a long title, no art and its own mod name, so it
    /// shows whether the layout patches leave foreign cards alone.
    /// </summary>
    class OtherModCard : CustomCard
    {
        protected override string GetTitle() => "A Card From Another Mod Entirely";
        protected override string GetDescription() => "Not ours.";
        protected override CardInfoStat[] GetStats() => new CardInfoStat[0];
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
        protected override GameObject GetCardArt() => null;
        public override string GetModName() => "Other Mod";
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
    }

    [Fact]
    public void OtherModsCardsAreLeftAsTheyAreAndATagIsAddedOnce()
    {
        // The object is inactive, so OtherModCard's Start does not run on this template. It never
        // goes through BuildCard, so it is not in CardRegistry.Cards.
        var card = new GameObject("Other");
        card.SetActive(false);
        var info = card.AddComponent<CardInfo>();
        info.cardName = "A Card From Another Mod Entirely";
        card.AddComponent<OtherModCard>();
        var other = Roll(info)[0];
        // Its long title stays at 40 because no fit is applied, and its own label stays enabled
        // and shows the name from GetModName.
        Assert.Equal(40f, other.nameText.fontSize);
        var label = other.transform.parent.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "ModNameText");
        Assert.True(label.enabled);
        Assert.Equal("Other Mod", label.text);
        Object.Destroy(card);

        var ours = Shown("Miracle").GetComponentInParent<CustomCard>();
        // Start is private, so it is reached through Harmony's AccessTools. Only one
        // DalvovikCornerTag image may exist afterwards, so a repeated start must not add a second
        // tag.
        AccessTools.Method(typeof(CustomCard), "Start").Invoke(ours, null);   // a second start
        Assert.Single(ours.GetComponentsInChildren<Image>(true), i => i.name == "DalvovikCornerTag");
    }
}
