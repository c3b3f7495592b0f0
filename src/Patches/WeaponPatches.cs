/*
 * Two Harmony patches hook firing. A prefix on WeaponHandler.Attack skips the game's attack while
 * the gun's FireCharge, looked up by gun, is active and sets SuppressVanilla. A postfix on
 * Gun.ApplyProjectileStats passes each projectile to the gun's BlackBirdEffect unless the player
 * is nullified.
 */
using System;
using HarmonyLib;
using JJKCards.Core;
using JJKCards.Kits;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Patches
{
    /// <summary>Blocks vanilla firing while a gun's active charge component suppresses it.</summary>
    [HarmonyPatch(typeof(WeaponHandler), "Attack")]
    internal static class WeaponHandlerAttackPatch
    {
        private static bool Prefix(WeaponHandler __instance)
        {
            Gun gun = __instance.gun;
            if (gun == null) return true;
            // Returning false skips the original Attack, and only when the component is active and
            // enabled.
            if (FireCharge.ByGun.TryGetValue(gun, out FireCharge c) && c != null
                && c.isActiveAndEnabled && c.SuppressVanilla) return false;
            return true;
        }
    }

    /// <summary>Turns every bullet of a tagged gun into a Black Bird homing missile.</summary>
    [HarmonyPatch(typeof(Gun), "ApplyProjectileStats")]
    internal static class ApplyProjectileStatsPatch
    {
        private static void Postfix(Gun __instance, GameObject obj)
        {
            if (obj == null) return;
            try
            {
                if (BlackBirdEffect.ByGun.TryGetValue(__instance, out BlackBirdEffect fx)
                    && fx != null && !Nullify.IsNullified(__instance.player))
                    fx.MakeBird(obj);
            }
            catch (Exception e)
            {
                // The exception is caught here so that a failed bird setup does not escape from
                // the projectile stats step.
                if (Once.First("birdwarn"))
                    Plugin.Log?.LogWarning("Black Bird bullet setup failed: " + e);
            }
        }
    }
}
