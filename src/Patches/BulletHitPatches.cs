/*
 * Two postfixes on ProjectileHit.RPCA_DoHit, each running only on the client that controls the
 * bullet. Each one passes an unblocked hit on a living enemy to three card effects of the
 * attacker. A hit qualifies when it was not reported blocked, the view id is not -1, the target is
 * a Player on another team and not dead, and the target is not blocking at that moment. Damage is
 * the bullet's damage, or 1 when it cannot deal damage, times its multiplier. Each patch logs only
 * its first exception.
 */
using HarmonyLib;
using JJKCards.Kits;
using JJKCards.Util;
using Photon.Pun;
using UnityEngine;

namespace JJKCards.Patches;

// Passes an unblocked bullet hit on a living enemy to the attacker's Sukuna Finger, Extermination Sword and Cleave effects.
[HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
internal static class UnlockHitPatch
{
    private static void Postfix(ProjectileHit __instance, bool ___hasControl, Vector2 vel, int viewID, bool wasBlocked)
    {
        if (!___hasControl || wasBlocked || viewID == -1 || __instance == null)
        {
            return;
        }

        Player attacker = __instance.ownPlayer;
        if (attacker == null)
        {
            return;
        }

        // Looked up before the Photon lookup, so attackers without these cards leave early.
        CleaveEffect cleave = attacker.GetComponent<CleaveEffect>();
        ExterminationSwordEffect extermination = attacker.GetComponent<ExterminationSwordEffect>();
        SukunaFingerEffect sukuna = attacker.GetComponent<SukunaFingerEffect>();
        if (cleave == null && extermination == null && sukuna == null)
        {
            return;
        }

        try
        {
            PhotonView view = PhotonView.Find(viewID);
            Player target = view != null ? view.GetComponent<Player>() : null;
            if (target == null || target == attacker || target.teamID == attacker.teamID || target.data == null || target.data.dead)
            {
                return;
            }

            // wasBlocked comes from the RPC. This also rejects a target that is blocking at the
            // moment the postfix runs.
            if (target.data.block != null && target.data.block.IsBlocking())
            {
                return;
            }

            // Example: damage 50 with multiplier 1.5 gives 75. A bullet that cannot deal damage
            // gives 1 × 1.5 = 1.5.
            float damage = (__instance.bulletCanDealDeamage ? __instance.damage : 1f) * __instance.dealDamageMultiplierr;

            // Sukuna Finger first, then Extermination Sword, then Cleave.
            if (sukuna != null)
            {
                sukuna.OnBulletHit(target, damage);
            }

            if (extermination != null)
            {
                extermination.OnBulletHit(target, damage, vel);
            }

            if (cleave != null)
            {
                // Cleave receives only the target and the velocity, not the damage.
                cleave.OnBulletHit(target, vel);
            }
        }
        catch (System.Exception ex)
        {
            if (Once.First("unlockhitwarn"))
            {
                Plugin.Log?.LogWarning("0.4.0 bullet hit failed: " + ex);
            }
        }
    }
}

// Passes an unblocked bullet hit on a living enemy to the attacker's Unison, Ratio and Koshien effects.
// Nothing fires on a blocked hit, a hit with no player, or a hit without control.
[HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
internal static class MoreUnlocksHitPatch
{
    /// <summary>
    /// Uses the same filters as UnlockHitPatch but feeds a different set of effects, with its own
    /// warning key.
    /// </summary>
    private static void Postfix(ProjectileHit __instance, bool ___hasControl, Vector2 vel, int viewID, bool wasBlocked)
    {
        if (!___hasControl || wasBlocked || viewID == -1 || __instance == null)
        {
            return;
        }

        Player attacker = __instance.ownPlayer;
        if (attacker == null)
        {
            return;
        }

        UnisonEffect unison = attacker.GetComponent<UnisonEffect>();
        RatioEffect ratio = attacker.GetComponent<RatioEffect>();
        KoshienEffect koshien = attacker.GetComponent<KoshienEffect>();
        if (unison == null && ratio == null && koshien == null)
        {
            return;
        }

        try
        {
            PhotonView view = PhotonView.Find(viewID);
            Player target = view != null ? view.GetComponent<Player>() : null;
            if (target == null || target == attacker || target.teamID == attacker.teamID || target.data == null || target.data.dead)
            {
                return;
            }

            if (target.data.block != null && target.data.block.IsBlocking())
            {
                return;
            }

            float damage = (__instance.bulletCanDealDeamage ? __instance.damage : 1f) * __instance.dealDamageMultiplierr;
            // Each effect is called only if the attacker has it. Koshien receives no damage value.
            unison?.OnBulletHit(target, damage, vel);
            ratio?.OnBulletHit(target, damage, vel);
            koshien?.OnBulletHit(target, vel);
        }
        catch (System.Exception ex)
        {
            if (Once.First("wave2hitwarn"))
            {
                Plugin.Log?.LogWarning("0.5.0 bullet hit: " + ex);
            }
        }
    }
}
