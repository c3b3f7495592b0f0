// Stand-in for ROUNDS (Assembly-CSharp): cards — card data, the draft (CardChoice), the pick (ApplyCardStats), the card display.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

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

    // Takes one copy of the card off the player (its stat template stays applied) and calls the card's OnRemoveCard.
    public void Remove(Player player)
    {
        if (player == null || player.data == null) return;
        CharacterData data = player.data;
        int i = data.currentCards.LastIndexOf(GetComponent<CardInfo>());
        if (i < 0) return;
        data.currentCards.RemoveAt(i);
        Gun gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
        GetComponent<UnboundLib.Cards.CustomCard>()?.OnRemoveCard(player, gun, gun != null ? gun.gunAmmo : null, data, data.healthHandler, player.GetComponent<Gravity>(), data.block, data.stats);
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

    // Deals `count` cards for the picker and shows each (Spawn); the hand is the shown cards, in the order
    // GetRanomCard returned them. The last hand's shown cards go.
    public List<GameObject> DealHand(int pickerID, PickerType type = PickerType.Player, int count = 5)
    {
        pickrID = pickerID;
        pickerType = type;
        foreach (GameObject old in spawnedCards) if (old != null) Destroy(old);
        spawnedCards.Clear();
        for (int i = 0; i < count; i++)
        {
            GameObject card = GetRanomCard();
            if (card != null) spawnedCards.Add(Spawn(card));
        }
        return new List<GameObject>(spawnedCards);
    }

    // A shown card: an active copy of the card object (sourceCard: the dealt card) wearing the card face, with a
    // copy of the card's art in the face's art holder; its scripts start on the next frame.
    private static GameObject Spawn(GameObject card)
    {
        GameObject shown = ObjectCopy.Copy(card, null);
        CardInfo info = shown.GetComponent<CardInfo>();
        if (info != null) info.sourceCard = card.GetComponent<CardInfo>();
        Transform art = CardInfoDisplayer.Face(shown.transform);
        if (info != null && info.cardArt != null) ObjectCopy.Copy(info.cardArt, art);
        shown.SetActive(true);
        return shown;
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

// Shows a card: its name, its description and one row (label, amount) per stat under grid, each a copy of statObject.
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
            if (child != statObject && child != chargeObj && (effectText == null || child != effectText.gameObject)) DestroyImmediate(child);
        }
        if (stats == null) return;
        foreach (CardInfoStat s in stats)
        {
            if (s == null) continue;
            GameObject row = statObject != null ? ObjectCopy.Copy(statObject, g) : new GameObject("Stat", typeof(RectTransform));
            row.transform.SetParent(g, false);
            row.SetActive(true);
            Text(row.transform, 0, s.stat);
            Text(row.transform, 1, s.amount);
        }
    }

    private static void Text(Transform row, int index, string value)
    {
        var t = index < row.childCount ? row.GetChild(index).GetComponent<TextMeshProUGUI>() : null;
        if (t == null)
        {
            var go = new GameObject(index == 0 ? "Stat" : "Amount");
            go.transform.SetParent(row, false);
            t = go.AddComponent<TextMeshProUGUI>();
        }
        t.text = value;
    }

    // The game's card face (its sizes in canvas units): the title over the art holder, then a column (grid) with the
    // description, the stat row template (statObject: label and amount side by side) and the charge bar. Returns the
    // art holder.
    internal static Transform Face(Transform card)
    {
        var d = Box("Canvas", card, 400f, 560f).gameObject.AddComponent<CardInfoDisplayer>();
        d.nameText = Label("Title", d.transform, 310f, 60f, 40f);
        Transform art = Box("Art", d.transform, 360f, 240f);
        d.grid = Box("Grid", d.transform, 360f, 220f).gameObject;
        var column = d.grid.AddComponent<VerticalLayoutGroup>();
        column.padding.left = column.padding.right = 10;
        d.effectText = Label("Description", d.grid.transform, 340f, 90f, 26f);
        d.statObject = Box("StatRow", d.grid.transform, 340f, 30f).gameObject;
        d.statObject.AddComponent<HorizontalLayoutGroup>().spacing = 10f;
        Label("Stat", d.statObject.transform, 200f, 30f, 26f);
        Label("Amount", d.statObject.transform, 130f, 30f, 26f);
        d.statObject.SetActive(false);
        d.chargeObj = Box("Charge", d.grid.transform, 340f, 20f).gameObject;
        d.chargeObj.SetActive(false);
        return art;
    }

    private static RectTransform Box(string name, Transform parent, float w, float h)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    private static TextMeshProUGUI Label(string name, Transform parent, float w, float h, float size)
    {
        var t = Box(name, parent, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        t.fontSize = size;
        return t;
    }
}

// Copies an object tree as Unity's Instantiate does: the same components with their settings (public fields of
// scripts, the built-in components' properties), references into the tree pointing at the copy's own parts; the
// copy's root is named "(Clone)" and keeps the original's active state.
internal static class ObjectCopy
{
    internal static GameObject Copy(GameObject original, Transform parent)
    {
        var map = new Dictionary<Object, Object>();
        GameObject root = Tree(original, parent, map);
        root.name = original.name + "(Clone)";
        foreach (var kv in map)
            if (kv.Value is Component c && !(c is Transform)) Settings((Component)kv.Key, c, map);
        root.SetActive(original.activeSelf);
        return root;
    }

    private static GameObject Tree(GameObject src, Transform parent, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src.name);
        go.SetActive(false);
        go.layer = src.layer;
        go.tag = src.tag;
        if (src.transform is RectTransform r)
        {
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = r.anchorMin; rt.anchorMax = r.anchorMax; rt.pivot = r.pivot; rt.sizeDelta = r.sizeDelta;
        }
        go.transform.SetParent(parent, false);
        go.transform.localPosition = src.transform.localPosition;
        go.transform.localRotation = src.transform.localRotation;
        go.transform.localScale = src.transform.localScale;
        map[src] = go;
        map[src.transform] = go.transform;
        foreach (Component c in src.GetComponents<Component>())
            if (!(c is Transform)) map[c] = go.AddComponent(c.GetType());
        foreach (Transform kid in src.transform)
            if (kid != null) Tree(kid.gameObject, go.transform, map).SetActive(kid.gameObject.activeSelf);
        return go;
    }

    private static void Settings(Component from, Component to, Dictionary<Object, Object> map)
    {
        bool builtIn = from.GetType().Namespace?.StartsWith("UnityEngine") == true || from.GetType().Namespace == "TMPro";
        for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
        {
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(to, Mapped(f.GetValue(from), map));
            if (builtIn)
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0) p.SetValue(to, Mapped(p.GetValue(from), map));
        }
    }

    private static object Mapped(object value, Dictionary<Object, Object> map) =>
        value is Object o && map.TryGetValue(o, out Object copy) ? copy : value;
}
