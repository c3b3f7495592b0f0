/*
 * Enforces binding groups of mutually exclusive card rows and refuses repeat copies of cards that
 * do not allow multiples. PathGate.Allowed calls Allowed before its own rules, so a card refused
 * here is rerolled like any gated card. Table is indexed by group, then row, then title, and
 * matching is by exact cardName. A card found in no group passes the group check, and a missing
 * card, player or card list passes everything.
 */
using System;
using UnityEngine;

namespace JJKCards.Core
{
    // Binding groups: within one group, cards in different rows are mutually
    // exclusive, cards in the same row may be held together. A player who
    // owns a card of one row is never offered a card of another row of the
    // same group.
    internal static class Slots
    {
        /// <summary>
        /// Six labels; Table also holds six groups, so label i and Table[i] share an index.
        /// </summary>
        internal static readonly string[] Names =
            { "MELEE", "FLIGHT", "AIRJUMP", "DOUBLETAP", "CHEATDEATH", "EVADE" };

        /// <summary>
        /// Titles are literal strings; several equal constants in Names, such as Razor, Midair
        /// Clap, Max Elephant and Big Brother, and must be kept in step with them by hand.
        /// </summary>
        internal static readonly string[][][] Table =
        {
            new[]
            {
                new[] { "Razor" },
                new[] { "Scissor Blade" },
                new[] { "Mantis Blades", "Gorilla Arms", "Monowire" },
                new[] { "Lightsaber" },
                new[] { "Kung Fu Download" },
                new[] { "Water Breathing", "Flame Breathing", "Thunder Breathing",
                    "Beast Breathing", "Nichirin Blade" },
                new[] { "Chainsaw Heart" },
                new[] { "Katana Arm" },
                new[] { "Inverted Spear" },
                new[] { "Adamantium Claws" },
                new[] { "Mom's Knife" },
                new[] { "Sister Blades" },
                new[] { "Moonstone Axe" },
                new[] { "Playful Cloud" },
                new[] { "Mea Culpa", "Mea Culpa Lunge", "Mea Culpa Throw", "Apodictic Heart" },
                new[] { "Ruego al Alba" },
                new[] { "Veredicto" },
                new[] { "Sarmiento & Centella" },
                new[] { "Exalted Blade", "Chromatic Blade" },
                new[] { "Charge N Slam", "Winch Claw" },
                new[] { "Knuckleblaster" },
                new[] { "Crucible" },
                new[] { "Crazy Diamond" },
                new[] { "Muda Muda Muda" },
                new[] { "Ari Ari Ari" },
                new[] { "Star Platinum" },
            },
            new[]
            {
                new[] { "Gravity Boots" },
                new[] { "Azazel's Soul" },
                new[] { "Kamui Shippu" },
                new[] { "Jetpack" },
                new[] { "Rooftop Leap", "The One" },
                new[] { "Archwing" },
                new[] { "The Fool" },
            },
            new[]
            {
                new[] { "Mana Burst" },
                new[] { "Special Beam Cannon" },
                new[] { "Web Shooters", "Monowire Web" },
                new[] { "Bomb Devil" },
                new[] { "Replication" },
                new[] { "Midair Clap" },
                new[] { "Bladestorm" },
                new[] { "Jump Pad" },
                new[] { "Power Within" },
                new[] { "Lion's Claw" },
                new[] { "Whiplash" },
                new[] { "Gravboot Dive" },
                new[] { "Moon Dragon Ringtail" },
                new[] { "Silver Chariot", "Road Roller", "Kyber Rapier" },
                new[] { "Sunlight Overdrive" },
                new[] { "Fixed Footing", "Fixed Bullet Hail" },
            },
            new[]
            {
                new[] { "Instant Transmission" },
                new[] { "Space Stone" },
                new[] { "Max Elephant" },
                new[] { "Moon Water", "Total Eclipse", "Wolf Howl" },
                new[] { "Switch Teleport", "Fatal Teleport" },
                new[] { "Infinity Castle" },
                new[] { "Dorarara" },
                new[] { "Mandom" },
                new[] { "Divine Sandstorm" },
            },
            new[]
            {
                new[] { "Miracle", "Lucky Streak" },
                new[] { "Aureate Armor" },
                new[] { "Second Heart" },
                new[] { "Starter Cord" },
                new[] { "Causal Loop" },
                new[] { "Big Brother" },
                new[] { "Death" },
                new[] { "Hellpod Reinforce" },
                new[] { "Defibrillator" },
                new[] { "Bites the Dust" },
            },
            new[]
            {
                new[] { "Future Devil" },
                new[] { "Mist Breathing", "Transparent World" },
                new[] { "Ultra Instinct", "Mastered Instinct" },
                new[] { "Deja Vu" },
                new[] { "Bullet Dodge", "Bullet Time", "Stop Bullets" },
                new[] { "Spider-Sense" },
                new[] { "Transference" },
                new[] { "Bloodhound Step" },
                new[] { "Stamina Dash" },
                new[] { "Slayer Dash" },
                new[] { "King Crimson" },
                new[] { "Gold Experience Requiem" },
                new[] { "D4C Love Train" },
                new[] { "String Barrier" },
                new[] { "Gently Weeps", "Absolute Zero" },
                new[] { "Iron Camouflage", "Razor Ambush" },
            },
        };

        internal static bool Allowed(CardInfo card, Player p)
        {
            if (card == null || p == null || p.data == null || p.data.currentCards == null)
                return true;
            // The multiples check runs before any group check, so an owned single-copy card is
            // refused even if no group lists it.
            string name = card.cardName;
            // a card that does not allow multiples is not offered again once owned
            if (!card.allowMultiple)
                foreach (var owned in p.data.currentCards)
                    if (owned != null && owned.cardName == name) return false;
            // Every group holding the title is checked, so a title listed in two groups must pass
            // both.
            for (int ti = 0; ti < Table.Length; ti++)
            {
                // Row of the offered card in this group, -1 while not found.
                int mine = -1;
                var rows = Table[ti];
                // Only the first row holding the title counts as its own.
                for (int r = 0; r < rows.Length && mine < 0; r++)
                    if (Array.IndexOf(rows[r], name) >= 0) mine = r;
                // A group that does not list the card places no limit on it.
                if (mine < 0) continue;
                // Example: in the group where Miracle and Lucky Streak share a row, owning Miracle
                // still allows Lucky Streak but refuses Big Brother, which sits in another row.
                foreach (var owned in p.data.currentCards)
                {
                    if (owned == null) continue;
                    for (int r = 0; r < rows.Length; r++)
                        if (r != mine && Array.IndexOf(rows[r], owned.cardName) >= 0)
                            return false;
                }
            }
            // Reached when every group holding the card finds owned cards only in the card's own
            // row, or no group holds it.
            return true;
        }
    }
}
