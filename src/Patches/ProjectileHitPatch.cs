/*
 * Postfix on ProjectileHit.RPCA_DoHit for the client that controls the bullet. It tells Gaze about
 * any hit on a player, including self and teammates, and tells Divergent Fist and Straw Doll only
 * about hits on an enemy that is not blocking. It never checks whether the target is dead. Effects
 * are looked up before the Photon search, so players without them leave early.
 */
using HarmonyLib;
using JJKCards.Kits;
using JJKCards.Util;
using Photon.Pun;
using UnityEngine;

namespace JJKCards.Patches;

[HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
internal static class ProjectileHitPatch
{
    private static void Postfix(ProjectileHit __instance, bool ___hasControl, Vector2 hitPoint, Vector2 vel, int viewID, bool wasBlocked)
    {
        // A hit reported blocked, or one with no player, ends here, before Gaze as well.
        if (!___hasControl || wasBlocked || viewID == -1 || __instance == null)
        {
            return;
        }

        Player attacker = __instance.ownPlayer;
        if (attacker == null)
        {
            return;
        }

        GazeEffect gaze = attacker.GetComponent<GazeEffect>();
        DivergentEffect divergent = attacker.GetComponent<DivergentEffect>();
        StrawDollEffect strawDoll = attacker.GetComponent<StrawDollEffect>();
        if (gaze == null && divergent == null && strawDoll == null)
        {
            return;
        }

        try
        {
            PhotonView view = PhotonView.Find(viewID);
            Player target = view != null ? view.GetComponent<Player>() : null;
            if (target == null)
            {
                return;
            }

            // Example: damage 40 with multiplier 2 gives 80. A bullet that cannot deal damage
            // gives 2.
            float damage = (__instance.bulletCanDealDeamage ? __instance.damage : 1f) * __instance.dealDamageMultiplierr;

            // Gaze sees every player hit, self and same-team hits included.
            gaze?.OnBulletHit(target, damage, vel);

            // Checked after Gaze, so Gaze also sees hits on targets without data.
            if (target == attacker || target.teamID == attacker.teamID || target.data == null)
            {
                return;
            }

            bool blocked = target.data.block != null && target.data.block.IsBlocking();
            if (blocked)
            {
                return; // both effects only act on an unblocked enemy hit
            }

            divergent?.OnBulletHit(target, damage, vel);
            // Straw Doll receives the hit point instead of the damage.
            strawDoll?.OnBulletHit(target, hitPoint, vel);
        }
        catch (System.Exception ex)
        {
            if (Once.First("hitwarn"))
            {
                Plugin.Log?.LogWarning("Bullet hit (Gaze / Divergent Fist / Straw Doll) failed: " + ex);
            }
        }
    }
}
