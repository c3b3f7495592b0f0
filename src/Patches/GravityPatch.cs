using HarmonyLib;
using JJKCards.Core;
using JJKCards.Kits;

namespace JJKCards.Patches;

// While a player is pinned or dashing with Heavenly Restriction, Gravity.FixedUpdate is skipped for them.
[HarmonyPatch(typeof(Gravity), "FixedUpdate")]
internal static class GravityPatch
{
    /// <summary>
    /// Returning false skips the original FixedUpdate, so no gravity acts while pinned or dashing.
    /// </summary>
    private static bool Prefix(Gravity __instance)
    {
        return !Pin.IsPinned(__instance) && !HeavenlyRestrictionEffect.IsDashing(__instance);
    }
}
