/*
 * Multiplies the local player's movement direction by the product of the Chimera Garden, Moon
 * Palace and Disaster Tides factors, before Move uses it. The first time each factor differs from
 * 1, a log line is written.
 */
using HarmonyLib;
using JJKCards.Kits;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Patches;

// Scales the local player's movement while a domain field is active or anyone is soaked: Chimera Garden, Moon Palace
// and Disaster Tides each contribute a factor.
[HarmonyPatch(typeof(PlayerMovement), "Move")]
internal static class PlayerMovementMovePatch
{
    private static void Prefix(ref Vector2 direction, CharacterData ___data)
    {
        // Exits early when no domain field is active and nobody is soaked, before any factor is
        // computed.
        if ((DomainField.Active.Count == 0 && Soak.Count == 0) || ___data == null || !Players.IsLocal(___data))
        {
            return;
        }

        float garden = GardenField.MoveFactor(___data.player);
        float moon = MoonPalaceField.MoveFactor(___data.player);
        float soak = Soak.MoveFactor(___data.player);
        // Example: 0.8 × 1.25 × 1 = 1.0. Approximately 1 means no change and no log lines, even
        // though two of the factors differ from 1.
        float factor = garden * moon * soak;
        if (Mathf.Approximately(factor, 1f))
        {
            return;
        }

        direction *= factor;
        if (!Mathf.Approximately(garden, 1f) && Once.First("gardenmove"))
        {
            Plugin.Log?.LogInfo($"Chimera Garden: first movement change (player {___data.player.playerID}, x{garden:0.##}).");
        }

        if (!Mathf.Approximately(moon, 1f) && Once.First("moonmove"))
        {
            Plugin.Log?.LogInfo($"Moon Palace: first caster speed-up (player {___data.player.playerID}, x{moon:0.##}).");
        }

        if (!Mathf.Approximately(soak, 1f) && Once.First("soakmove"))
        {
            Plugin.Log?.LogInfo($"Disaster Tides: first soaked movement (player {___data.player.playerID}, x{soak:0.##}).");
        }
    }
}
