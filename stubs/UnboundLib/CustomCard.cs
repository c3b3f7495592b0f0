// Stand-in for UnboundLib (cards): CustomCard builds a card object from its overrides and registers it for the game to deal.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        protected abstract string GetTitle();
        protected abstract string GetDescription();
        protected abstract CardInfoStat[] GetStats();
        protected abstract CardInfo.Rarity GetRarity();
        protected abstract CardThemeColor.CardThemeColorType GetTheme();
        protected abstract GameObject GetCardArt();
        public virtual string GetModName() => "Modded";

        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block) { }
        public abstract void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats);
        public virtual void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }

        /// <summary>Builds the card as a kept, inactive template object: CardInfo from the overrides, the Gun/Block/stat
        /// templates a pick applies, then SetupCard; the card joins <see cref="CardRegistry.Cards"/>.</summary>
        public static void BuildCard<T>() where T : CustomCard
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            DontDestroyOnLoad(go);
            var cardInfo = go.AddComponent<CardInfo>();
            var gun = go.AddComponent<Gun>();
            var cardStats = go.AddComponent<ApplyCardStats>();
            var statModifiers = go.AddComponent<CharacterStatModifiers>();
            var block = go.AddComponent<Block>();
            CustomCard card = go.AddComponent<T>();
            go.name = card.GetTitle();
            cardInfo.cardName = card.GetTitle();
            cardInfo.cardDestription = card.GetDescription();
            cardInfo.cardStats = card.GetStats();
            cardInfo.rarity = card.GetRarity();
            cardInfo.colorTheme = card.GetTheme();
            cardInfo.cardArt = card.GetCardArt();
            cardInfo.allowMultiple = true;
            card.SetupCard(cardInfo, gun, cardStats, statModifiers, block);
            CardRegistry.Cards.RemoveAll(c => c == null);   // cards whose objects were destroyed
            CardRegistry.Cards.Add(cardInfo);
        }

        // Runs when a shown copy of the card starts: draws its texts on the game's displayer, if it has one,
        // and puts the mod's name label on it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            var shown = GetComponentsInChildren<CardInfoDisplayer>(true);
            if (shown.Length > 0) shown[0].DrawCard(GetStats(), GetTitle(), GetDescription());
            foreach (var t in GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.name == ModNameLabel) return;
            var label = new GameObject(ModNameLabel, typeof(RectTransform));
            label.transform.SetParent(transform, false);
            var text = label.AddComponent<TextMeshProUGUI>();
            text.text = GetModName();
        }

        internal const string ModNameLabel = "ModNameText";
    }

    /// <summary>Every live card built by <see cref="CustomCard.BuildCard{T}"/>, in build order; the game's card pool
    /// (CardChoice.cards) is filled from it.</summary>
    public static class CardRegistry
    {
        public static readonly List<CardInfo> Cards = new List<CardInfo>();
    }
}
