/*
 * Decides which rolled cards a player may be offered and forces promised follow-up cards into a
 * later hand. PathGatePatch runs after each CardChoice roll, finds the picking player, tells
 * Guarantee a roll happened, rerolls up to 60 times until PathGate.Allowed accepts the card, then
 * lets Guarantee.MaybeForce swap in a pending follow-up. Allowed checks slot bindings, requirement
 * rules, group limits and exclusions, and these only apply to rolls made after they are
 * registered. Guarantee state is created by OnGained, keyed by playerID and aged per hand by
 * NoteCall, and CrossModForce marks a forced card so another mod's guarantee leaves that roll
 * alone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Core
{
    // Path gates: RequireAll / RequireAny keep a card out of every draw until
    // the player owns what it needs; LimitGroup caps how many cards of a
    // group a player may hold; Exclude makes a card and a group mutually
    // exclusive.
    internal static class PathGate
    {
        /// <summary>
        /// One rule per card title; a later RequireAll, RequireAny or Require for the same title
        /// replaces the earlier rule instead of merging with it.
        /// </summary>
        private static readonly Dictionary<string, Rule> Rules = new Dictionary<string, Rule>();
        /// <summary>
        /// Limits and Exclusions only grow; registering the same group twice adds a second,
        /// identical check.
        /// </summary>
        private static readonly List<Limit> Limits = new List<Limit>();
        private static readonly List<Exclusion> Exclusions = new List<Exclusion>();

        private sealed class Rule
        {
            /// <summary>
            /// Every title here must be owned; null or empty means no such requirement.
            /// </summary>
            public string[] AllOf;
            /// <summary>
            /// At least one title here must be owned, checked only when the array is non-empty.
            /// </summary>
            public string[] AnyOf;
        }

        private sealed class Limit
        {
            public string[] Group;
            /// <summary>
            /// How many distinct other titles of Group the player may already own when offered one
            /// of them.
            /// </summary>
            public int Max;
        }

        private sealed class Exclusion
        {
            public string Card;
            public string[] Group;
        }

        internal static void RequireAll(string card, params string[] names)
        {
            Rules[card] = new Rule { AllOf = names };
        }

        internal static void RequireAny(string card, params string[] names)
        {
            Rules[card] = new Rule { AnyOf = names };
        }

        internal static void Require(string card, string[] allOf, string[] anyOf)
        {
            Rules[card] = new Rule { AllOf = allOf, AnyOf = anyOf };
        }

        internal static void LimitGroup(int max, params string[] group)
        {
            Limits.Add(new Limit { Group = group, Max = max });
        }

        internal static void Exclude(string card, params string[] group)
        {
            Exclusions.Add(new Exclusion { Card = card, Group = group });
        }

        internal static bool IsGated(string card)
        {
            return Rules.ContainsKey(card);
        }

        // Short human line of what a card still needs, for the choice panel.
        internal static string Describe(string card)
        {
            // Example: AllOf {A, B} with AnyOf {C, D} gives "A + B + (C or D)"; a card with no
            // rule, or with both arrays empty, gives null.
            if (!Rules.TryGetValue(card, out var r)) return null;
            var all = r.AllOf != null && r.AllOf.Length > 0 ? string.Join(" + ", r.AllOf) : null;
            var any = r.AnyOf != null && r.AnyOf.Length > 0 ? string.Join(" or ", r.AnyOf) : null;
            if (all != null && any != null) return all + " + (" + any + ")";
            return all ?? any;
        }

        /// <summary>
        /// Presence only, by exact title; copies are not counted.
        /// </summary>
        internal static bool Has(Player p, string cardName)
        {
            if (p == null || p.data == null || p.data.currentCards == null) return false;
            foreach (var c in p.data.currentCards)
                if (c != null && c.cardName == cardName) return true;
            return false;
        }

        /// <summary>
        /// Counts distinct group titles owned, skipping except so a card never counts against
        /// itself; several copies of one title add one.
        /// </summary>
        private static int CountOwned(Player p, string[] group, string except)
        {
            int n = 0;
            foreach (var g in group)
                if (g != except && Has(p, g)) n++;
            return n;
        }

        /// <summary>
        /// Checks run as slot bindings, requirement rule, limits, exclusions, and the first failure
        /// rejects; a null card or player passes everything.
        /// </summary>
        internal static bool Allowed(CardInfo card, Player p)
        {
            if (card == null || p == null) return true;
            // Binding slots first (Slots.cs)
            if (!Slots.Allowed(card, p)) return false;
            var name = card.cardName;
            if (Rules.TryGetValue(name, out var r))
            {
                if (r.AllOf != null)
                    foreach (var need in r.AllOf)
                        if (!Has(p, need)) return false;
                if (r.AnyOf != null && r.AnyOf.Length > 0)
                {
                    bool any = false;
                    foreach (var need in r.AnyOf)
                        if (Has(p, need)) { any = true; break; }
                    if (!any) return false;
                }
            }
            foreach (var lim in Limits)
            {
                if (Array.IndexOf(lim.Group, name) < 0) continue;
                // Example: group {A, B, C} with Max 1 and the player owning B: offering A counts
                // 1, which reaches Max, so A is refused; offering B counts 0 because B itself is
                // skipped.
                if (CountOwned(p, lim.Group, name) >= lim.Max) return false;
            }
            foreach (var ex in Exclusions)
            {
                // The excluded card is refused as soon as any title of its group is owned.
                if (name == ex.Card && CountOwned(p, ex.Group, name) > 0) return false;
                // the reverse direction
                if (Array.IndexOf(ex.Group, name) >= 0 && Has(p, ex.Card)) return false;
            }
            return true;
        }
    }

    // Follow-up guarantee: when a player gains a card with routes, one of its
    // related cards is forced into a random slot 0..2 of the first or second
    // following hand (50% odds each).
    internal static class Guarantee
    {
        /// <summary>
        /// Keys are titles that start a guarantee and values are follow-ups in the order MaybeForce
        /// tries them. A title may sit in several lists, as Unison Black Flash does under Boogie
        /// Woogie and Divergent Fist. A repeated key would make this initializer throw when the
        /// class is first used.
        /// </summary>
        private static readonly Dictionary<string, string[]> Routes =
            new Dictionary<string, string[]>
        {
            { Names.Todo, new[] {
                Names.IQ, Names.Clap, Names.Unison } },
            { Names.MeiMei, new[] { Names.BirdStrike } },
            { Names.Haruta, new[] { Names.LuckyStreak } },
            { Names.Ranta, new[] { Names.Unblinking } },
            { Names.Ryu, new[] { Names.Granite, Names.Domain } },
            { Names.Gojo, new[] {
                Names.Blue, Names.Red, Names.Purple, Names.Void,
                Names.PointTwo, Names.Purple200 } },
            { Names.Naobito, new[] {
                Names.Frames24, Names.Shatter, Names.MoonPalace } },
            { Names.Yuji, new[] {
                Names.BlackFlash, Names.Finger, Names.Unison, Names.ResonantFlash,
                Names.SoulFist, Names.Kamutoke } },
            { Names.Nobara, new[] {
                Names.Resonance, Names.NailVolley, Names.ResonantFlash } },
            { Names.Megumi, new[] {
                Names.Nue, Names.Garden, Names.Toad, Names.Elephant, Names.TongueThunder,
                Names.Totality } },
            { Names.Spear, new[] { Names.Chain } },
            { Names.Heavenly, new[] {
                Names.Spear, Names.PlayfulCloud, Names.Maki } },
            { Names.Mahoraga, new[] { Names.Sword } },
            { Names.Shrine, new[] {
                Names.Fuga, Names.Cleave, Names.Dismantle, Names.WorldSlash, Names.Kamutoke } },
            { Names.Brother, new[] {
                Names.PiercingBlood, Names.Supernova } },
            { Names.Mahito, new[] { Names.MahitoDomain } },
            { Names.Jogo, new[] {
                Names.Meteor, Names.JogoDomain } },
            { Names.Dagon, new[] {
                Names.DeathSwarm, Names.DagonDomain } },
            { Names.Higuruma, new[] { Names.Executioner } },
            { Names.Yuta, new[] {
                Names.Rika, Names.YutaDomain } },
            { Names.Kenjaku, new[] {
                Names.Uzumaki, Names.KenjakuDomain } },
            { Names.SimpleDomain, new[] { Names.Basket } },
            { Names.Uraume, new[] { Names.Icefall } },
        };

        // Each domain and the cards that belong to it.
        internal static readonly Dictionary<string, string[]> DomainRoutes =
            new Dictionary<string, string[]>
        {
            { Names.Domain, new[] {
                Names.Ryu, Names.Granite } },
            { Names.Shrine, new[] {
                Names.Fuga, Names.Cleave, Names.Dismantle, Names.WorldSlash, Names.Kamutoke } },
            { Names.Void, new[] {
                Names.Gojo, Names.Blue, Names.Red, Names.Purple, Names.PointTwo, Names.Purple200 } },
            { Names.Garden, new[] {
                Names.Megumi, Names.Nue, Names.Toad, Names.Elephant, Names.Totality } },
            { Names.MoonPalace, new[] {
                Names.Naobito, Names.Frames24, Names.Shatter } },
            { Names.MahitoDomain, new[] {
                Names.Mahito } },
            { Names.JogoDomain, new[] {
                Names.Jogo, Names.Meteor } },
            { Names.DagonDomain, new[] {
                Names.Dagon, Names.DeathSwarm } },
            { Names.Hakari, new string[0] },
            { Names.Higuruma, new[] {
                Names.Executioner } },
            { Names.YutaDomain, new[] {
                Names.Yuta, Names.Rika } },
            { Names.KenjakuDomain, new[] {
                Names.Kenjaku, Names.Uzumaki } },
        };

        /// <summary>
        /// One pending follow-up for one player.
        /// </summary>
        private sealed class Pending
        {
            /// <summary>
            /// Follow-up titles in try order, as built by OnGained.
            /// </summary>
            public List<string> Candidates;
            /// <summary>
            /// Hand starts still to pass; the hand in which this reaches 0 is the forced hand.
            /// </summary>
            public int HandsLeft;
            /// <summary>
            /// True during the forced hand; the next hand start then drops the entry.
            /// </summary>
            public bool ThisHand;
            /// <summary>
            /// Zero-based slot, 0 to 2, from which the follow-up may replace a roll.
            /// </summary>
            public int Slot;
            /// <summary>
            /// Zero-based index of the current call within the hand, used when the spawn list
            /// cannot be read.
            /// </summary>
            public int Calls;
        }

        /// <summary>
        /// Keyed by playerID; at most one pending guarantee per player.
        /// </summary>
        private static readonly Dictionary<int, Pending> ByPlayer = new Dictionary<int, Pending>();
        // the private spawn list CardChoice fills while a hand is dealt: lets
        // MaybeForce read how many slots are already displayed instead of its
        // own call counter. Null when the field cannot be found.
        private static readonly AccessTools.FieldRef<CardChoice, List<GameObject>> SpawnedRef =
            MakeSpawnedRef();

        /// <summary>
        /// FieldRefAccess throws when the field is absent, so the catch leaves SpawnedRef null and
        /// MaybeForce falls back to Calls.
        /// </summary>
        private static AccessTools.FieldRef<CardChoice, List<GameObject>> MakeSpawnedRef()
        {
            try { return AccessTools.FieldRefAccess<CardChoice, List<GameObject>>("spawnedCards"); }
            catch { return null; }
        }

        /// <summary>
        /// Drops every pending guarantee; lastPicker and lastCall keep their values.
        /// </summary>
        internal static void ResetAll()
        {
            ByPlayer.Clear();
        }

        // Candidates are the card's own routes plus every route list the card
        // itself appears in.
        internal static void OnGained(Player p, string card)
        {
            if (p == null || string.IsNullOrEmpty(card)) return;
            var candidates = new List<string>();
            if (Routes.TryGetValue(card, out var list))
                candidates.AddRange(list);
            // Adds every Routes list containing the card, skipping titles already present.
            // Example: gaining Unison Black Flash, which is no key, collects the Boogie Woogie and
            // Divergent Fist lists, Unison itself included; MaybeForce later skips titles the
            // player owns.
            foreach (var kv in Routes)
            {
                if (Array.IndexOf(kv.Value, card) < 0) continue;
                foreach (var a in kv.Value)
                    if (!candidates.Contains(a)) candidates.Add(a);
            }
            // With no related cards nothing is stored, and an existing entry for this player is
            // kept.
            if (candidates.Count == 0) return;
            // Replaces any earlier pending entry for this player; HandsLeft is 1 or 2 with equal
            // odds.
            ByPlayer[p.playerID] = new Pending
            {
                Candidates = candidates,
                HandsLeft = UnityEngine.Random.value < 0.5f ? 1 : 2
            };
        }

        /// <summary>
        /// Called once per outer roll; the reroll guard in PathGatePatch keeps nested rolls from
        /// reaching it.
        /// </summary>
        internal static void NoteCall(int playerID)
        {
            // A call for a different picker, or one a second or more after
            // the last, starts a new hand; calls within a hand are counted.
            float now = Time.realtimeSinceStartup;
            // lastPicker and lastCall are shared by all players and updated even when this player
            // has nothing pending.
            bool freshBurst = playerID != lastPicker || now - lastCall >= 1f;
            lastPicker = playerID;
            lastCall = now;
            if (!ByPlayer.TryGetValue(playerID, out var g)) return;
            if (freshBurst)
            {
                // A new hand after the forced hand means the forced hand ended without a swap, so
                // the guarantee expires.
                if (g.ThisHand) { ByPlayer.Remove(playerID); return; }
                // Trace with HandsLeft 2: the first new hand leaves 1, the second reaches 0 and
                // becomes the forced hand with Slot 0, 1 or 2.
                g.HandsLeft--;
                // Calls is 0 on a hand's first call and each later call in the burst adds 1, so it
                // tracks the zero-based slot being rolled.
                g.Calls = 0;
                if (g.HandsLeft <= 0)
                {
                    g.ThisHand = true;
                    g.Slot = UnityEngine.Random.Range(0, 3);
                }
            }
            else g.Calls++;
        }

        /// <summary>
        /// These start values make the very first call a new hand.
        /// </summary>
        private static int lastPicker = int.MinValue;
        private static float lastCall = -100f;

        internal static void MaybeForce(CardChoice cc, Player picker, ref GameObject result)
        {
            // Only acts in the forced hand of a player with a pending entry; the swap is written
            // back through result.
            if (picker == null || !ByPlayer.TryGetValue(picker.playerID, out var g) || !g.ThisHand)
                return;
            List<GameObject> spawned;
            // A failing field read counts as no spawn list.
            try { spawned = SpawnedRef?.Invoke(cc); }
            catch { spawned = null; }
            // The rolled card's CardInfo, compared below so a roll that already is the follow-up
            // ends the guarantee.
            var owned = result != null ? result.GetComponent<CardInfo>() : null;
            CardInfo add = null;
            // Takes the first candidate the player lacks, that this CardChoice can deal, that
            // PathGate allows and that no owned card blacklists by category.
            foreach (var cand in g.Candidates)
            {
                if (PathGate.Has(picker, cand)) continue;
                var info = Find(cc, cand);
                if (info == null) continue;
                if (!PathGate.Allowed(info, picker)) continue;
                if (Blacklisted(info, picker)) continue;
                add = info;
                break;
            }
            // No usable candidate ends the guarantee instead of retrying in a later hand.
            if (add == null) { ByPlayer.Remove(picker.playerID); return; }
            // Already in this hand or already the rolled card: nothing to force.
            if (InHand(spawned, add.cardName)
                || (owned != null && owned.cardName == add.cardName))
            {
                ByPlayer.Remove(picker.playerID);
                return;
            }
            // The current slot: the number of cards already displayed, or the
            // call counter when the spawn list could not be read.
            int slot = spawned != null ? spawned.Count : g.Calls;
            // Earlier slots keep their roll and any slot at or past Slot may force. Example: Slot
            // 2 lets the rolls for slots 0 and 1 through and forces the third.
            if (slot < g.Slot) return;
            // Leave a roll that another mod has already forced alone.
            if (CrossModForce.TakenByOther(result))
                return;
            // Cleared before the swap so the guarantee fires once; a roll taken by another mod
            // returned above with the entry kept, so a later slot of this hand can try again.
            ByPlayer.Remove(picker.playerID);
            result = add.gameObject;
            // Marks the swapped card so another mod reading the shared marker in this frame leaves
            // it.
            CrossModForce.Mark(result);
        }

        private static CardInfo Find(CardChoice cc, string name)
        {
            // First exact title match among the cards this CardChoice can deal.
            if (cc == null || cc.cards == null) return null;
            foreach (var c in cc.cards)
                if (c != null && c.cardName == name) return c;
            return null;
        }

        private static bool InHand(List<GameObject> spawned, string name)
        {
            // An unreadable spawn list counts as not holding the card.
            if (spawned == null) return false;
            foreach (var go in spawned)
            {
                var c = go != null ? go.GetComponent<CardInfo>() : null;
                if (c != null && c.cardName == name) return true;
            }
            return false;
        }

        private static bool Blacklisted(CardInfo card, Player p)
        {
            // True when any owned card blacklists any category of the candidate; a candidate
            // without categories is never blacklisted.
            if (card.categories == null) return false;
            if (p.data == null || p.data.currentCards == null) return false;
            foreach (var owned in p.data.currentCards)
            {
                if (owned == null || owned.blacklistedCategories == null) continue;
                foreach (var cat in card.categories)
                    if (cat != null && Array.IndexOf(owned.blacklistedCategories, cat) >= 0)
                        return true;
            }
            return false;
        }
    }

    // Pick-time reroll: the postfix on GetRanomCard redraws until a path rule
    // allows the card and then feeds the follow-up guarantee. Its own calls
    // re-enter the postfix, the guard keeps them from rerolling again.
    [HarmonyPatch(typeof(CardChoice), "GetRanomCard")]
    internal static class PathGatePatch
    {
        /// <summary>
        /// Handle for rolling again from inside Postfix; when it is null Postfix does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Original =
            AccessTools.Method(typeof(CardChoice), "GetRanomCard");
        /// <summary>
        /// Read by reflection; when missing, every pick is handled as an individual pick.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PickerTypeField =
            AccessTools.Field(typeof(CardChoice), "pickerType");
        /// <summary>
        /// Set for the whole Postfix body, so nested rolls return at once without noting calls or
        /// forcing.
        /// </summary>
        private static bool rerolling;

        private static Player Picker(CardChoice cc)
        {
            var pm = PlayerManager.instance;
            if (cc == null || pm == null || pm.players == null) return null;
            int who = cc.pickrID;
            // A negative pickrID means no picker, so nothing is gated.
            if (who < 0) return null;
            var pt = PickerTypeField != null ? PickerTypeField.GetValue(cc) : null;
            // Enum value 0 is handled as a team pick, and the team's first member decides all
            // gating.
            if (pt != null && Convert.ToInt32(pt) == 0) // Team: first member
            {
                var members = pm.GetPlayersInTeam(who);
                if (members == null || members.Length == 0) return null;
                return members[0];
            }
            // Otherwise pickrID is tried as an index into the player list, then passed to
            // Players.ById.
            if (who < pm.players.Count && pm.players[who] != null)
                return pm.players[who];
            return Players.ById(who);
        }

        private static void Postfix(CardChoice __instance, ref GameObject __result)
        {
            if (rerolling || Original == null || __instance == null) return;
            var picker = Picker(__instance);
            if (picker == null) return;
            rerolling = true;
            try
            {
                // Noted before rerolling so the hand count follows this slot, not the rerolls.
                Guarantee.NoteCall(picker.playerID);
                // At most 60 rerolls; if none is allowed the last rolled card is kept, and a null
                // roll stops the loop with the current card.
                for (int i = 0; i < 60 && __result != null; i++)
                {
                    var c = __result.GetComponent<CardInfo>();
                    if (PathGate.Allowed(c, picker)) break;
                    var next = Original.Invoke(__instance, null) as GameObject;
                    if (next == null) break;
                    __result = next;
                }
                Guarantee.MaybeForce(__instance, picker, ref __result);
            }
            catch (Exception e)
            {
                // Reflection wraps errors in TargetInvocationException, so the inner message is
                // logged; the card rolled so far stays.
                Plugin.Log?.LogWarning("Path gate reroll failed: " + (e.InnerException ?? e).Message);
            }
            finally { rerolling = false; }
        }
    }

    // Shared marker, kept in the AppDomain, of the card a guarantee forced,
    // so two mods do not both rewrite one roll.
    internal static class CrossModForce
    {
        /// <summary>
        /// Process-wide key in AppDomain data, readable by any assembly that uses the same string.
        /// </summary>
        private const string Key = "dalvovik.rounds.guaranteeForced";

        // Frame number + instance id of the card.
        private static string Tag(GameObject card)
        {
            // Example: card instance 1234 in frame 50 gives "50:1234"; a mark left in an earlier
            // frame no longer matches.
            return Time.frameCount + ":" + card.GetInstanceID();
        }

        internal static bool TakenByOther(GameObject result)
        {
            // An error reading the data counts as not taken.
            if (result == null) return false;
            try
            {
                return AppDomain.CurrentDomain.GetData(Key) as string == Tag(result);
            }
            catch { return false; }
        }

        internal static void Mark(GameObject result)
        {
            if (result == null) return;
            // Overwrites any earlier mark; failures are ignored.
            try { AppDomain.CurrentDomain.SetData(Key, Tag(result)); }
            catch { }
        }
    }
}
