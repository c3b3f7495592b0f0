// Stand-in for ROUNDS (Assembly-CSharp): cards — card data, the draft (CardChoice), the pick (ApplyCardStats), the card display.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class CardCategory : ScriptableObject { }

public class CardThemeColor
{
    public enum CardThemeColorType { DestructiveRed, FirepowerYellow, DefensiveBlue, TechWhite, EvilPurple, PoisonGreen, NatureBrown, ColdBlue, MagicPink }
    public CardThemeColorType themeType;
}

public class CardInfoStat
{
    public enum SimpleAmount { notAssigned }
    public bool positive;
    public string stat;
    public string amount;
    public SimpleAmount simepleAmount;
}

public class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }
    public string cardName;
    public string cardDestription;
    public CardInfoStat[] cardStats = new CardInfoStat[0];
    public Rarity rarity;
    public CardThemeColor.CardThemeColorType colorTheme;
    public GameObject cardArt;
    public bool allowMultiple = true;
    public CardCategory[] categories = new CardCategory[0];
    public CardCategory[] blacklistedCategories = new CardCategory[0];
    public CardInfo sourceCard;
}

// On a card object: picking the card applies its Gun / Block / CharacterStatModifiers template to the
// player (multipliers multiply, additions add), adds the card to data.currentCards and calls the card's OnAddCard.
public class ApplyCardStats : MonoBehaviour
{
    public void Pick(Player player)
    {
        if (player == null || player.data == null) return;
        CharacterData data = player.data;
        Gun gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
        GunAmmo ammo = gun != null ? gun.gunAmmo : null;
        Gun g = GetComponent<Gun>();
        if (gun != null && g != null)
        {
            gun.damage *= g.damage;
            gun.bulletDamageMultiplier *= g.bulletDamageMultiplier;
            gun.projectileSpeed *= g.projectileSpeed;
            gun.knockback *= g.knockback;
            gun.gravity *= g.gravity;
            gun.attackSpeed *= g.attackSpeed;
            gun.attackSpeedMultiplier *= g.attackSpeedMultiplier;
            gun.reloadTime *= g.reloadTime;
            gun.spread += g.spread;
            gun.numberOfProjectiles += g.numberOfProjectiles;
            gun.ignoreWalls |= g.ignoreWalls;
        }
        Block b = GetComponent<Block>();
        if (data.block != null && b != null) data.block.cdMultiplier *= b.cdMultiplier;
        CharacterStatModifiers s = GetComponent<CharacterStatModifiers>();
        if (data.stats != null && s != null)
        {
            data.stats.movementSpeed *= s.movementSpeed;
            data.stats.health *= s.health;
            data.maxHealth *= s.health;
            data.health *= s.health;
            data.stats.numberOfJumps += s.numberOfJumps;
            data.jumps += s.numberOfJumps;
            data.currentJumps += s.numberOfJumps;
            data.stats.respawns += s.respawns;
            if (data.healthHandler != null) data.healthHandler.remainingRespawns += s.respawns;
        }
        CardInfo info = GetComponent<CardInfo>();
        if (info != null) data.currentCards.Add(info);
        var card = GetComponent<UnboundLib.Cards.CustomCard>();
        if (card != null)
            card.OnAddCard(player, gun, ammo, data, data.healthHandler, player.GetComponent<Gravity>(), data.block, data.stats);
    }
}

// The draft: deals a hand of random cards from `cards` for a picker (a team or a player).
public class CardChoice : MonoBehaviour
{
    public enum PickerType { Team, Player }

    public static CardChoice instance;
    public CardInfo[] cards = new CardInfo[0];
    public int pickrID = -1;
    internal PickerType pickerType;
    internal List<GameObject> spawnedCards = new List<GameObject>();

    private void Awake() => instance = this;

    // Deals `count` cards for the picker; the hand is what GetRanomCard returned, in order.
    public List<GameObject> DealHand(int pickerID, PickerType type = PickerType.Player, int count = 5)
    {
        pickrID = pickerID;
        pickerType = type;
        spawnedCards.Clear();
        for (int i = 0; i < count; i++)
        {
            GameObject card = GetRanomCard();
            if (card != null) spawnedCards.Add(card);
        }
        return new List<GameObject>(spawnedCards);
    }

    // A random card, weighted by rarity (Common 1, Uncommon 0.4, Rare 0.1).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject GetRanomCard()
    {
        float total = 0f;
        foreach (CardInfo c in cards) if (c != null) total += Weight(c.rarity);
        if (total <= 0f) return null;
        float r = Random.Range(0f, total);
        CardInfo last = null;
        foreach (CardInfo c in cards)
        {
            if (c == null) continue;
            last = c;
            r -= Weight(c.rarity);
            if (r <= 0f) return c.gameObject;
        }
        return last != null ? last.gameObject : null;
    }

    private static float Weight(CardInfo.Rarity r) => r == CardInfo.Rarity.Rare ? 0.1f : r == CardInfo.Rarity.Uncommon ? 0.4f : 1f;
}

// Shows a card: its name, its description and one row (label, amount) per stat under grid.
public class CardInfoDisplayer : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI effectText;
    public GameObject grid;
    public GameObject statObject;
    public GameObject chargeObj;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawCard(CardInfoStat[] stats, string cardName, string description = "")
    {
        if (nameText != null) nameText.text = cardName;
        if (effectText != null) effectText.text = description;
        if (grid == null) return;
        Transform g = grid.transform;
        for (int i = g.childCount - 1; i >= 0; i--)
        {
            GameObject child = g.GetChild(i).gameObject;
            if (child != statObject) DestroyImmediate(child);
        }
        if (stats == null) return;
        foreach (CardInfoStat s in stats)
        {
            if (s == null) continue;
            var row = new GameObject("Stat");
            row.transform.SetParent(g, false);
            Text(row.transform, "Stat", s.stat);
            Text(row.transform, "Amount", s.amount);
        }
    }

    private static void Text(Transform parent, string name, string value)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<TextMeshProUGUI>().text = value;
    }
}
