/*
 * Applies the Buffs system's multipliers for the local player only. The postfix multiplies the
 * damage on a freshly set-up bullet's ProjectileHit, and the prefix scales the movement direction
 * before Move uses it. A factor approximately equal to 1 leaves both untouched.
 */
using HarmonyLib;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Patches;

// Scales the local player's own bullets by the damage buff the Buffs system gives them.
[HarmonyPatch(typeof(Gun), "ApplyProjectileStats")]
internal static class BulletDamageBuffPatch
{
    private static void Postfix(Gun __instance, GameObject obj)
    {
        if (obj == null || __instance == null)
        {
            return;
        }

        // Any exception is logged once, and the bullet keeps whatever damage it had when the
        // failure happened.
        try
        {
            Player player = __instance.player;
            if (player == null || player.data == null || !Players.IsLocal(player.data))
            {
                return;
            }

            float factor = Core.Buffs.BulletDamage(player);
            if (Mathf.Approximately(factor, 1f))
            {
                return;
            }

            ProjectileHit hit = obj.GetComponent<ProjectileHit>();
            if (hit == null)
            {
                return;
            }

            // Example: damage 55 with factor 1.2 becomes 66.
            hit.damage *= factor;
            if (Once.First("bulletbuff"))
            {
                Plugin.Log?.LogInfo($"0.4.0 buffs: first boosted bullet (player {player.playerID}, x{factor:0.##}).");
            }
        }
        catch (System.Exception ex)
        {
            if (Once.First("bulletbuffwarn"))
            {
                Plugin.Log?.LogWarning("0.4.0 bullet buff failed: " + ex);
            }
        }
    }
}

// Scales the local player's own movement by the speed buff the Buffs system gives them.
[HarmonyPatch(typeof(PlayerMovement), "Move")]
internal static class MoveSpeedBuffPatch
{
    /// <summary>
    /// direction is passed by ref, so the scaled vector is the one Move goes on with. ___data is
    /// the instance's private data field.
    /// </summary>
    private static void Prefix(ref Vector2 direction, CharacterData ___data)
    {
        if (___data == null || ___data.player == null || !Players.IsLocal(___data))
        {
            return;
        }

        float factor = Core.Buffs.MoveSpeed(___data.player);
        if (!Mathf.Approximately(factor, 1f))
        {
            // Example: a factor of 0.8 turns direction (1, 0) into (0.8, 0).
            direction *= factor;
        }
    }
}
