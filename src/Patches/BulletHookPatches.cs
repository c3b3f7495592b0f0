using HarmonyLib;
using JJKCards.Kits;
using JJKCards.Util;
using Photon.Pun;
using UnityEngine;

namespace JJKCards.Patches;

// Lets every bullet-setup hook on the shooter prepare a new bullet, then runs the shared gun passes on it.
[HarmonyPatch(typeof(Gun), "ApplyProjectileStats")]
internal static class BulletSetupHookPatch
{
    /// <summary>
    /// Unlike the damage-buff patch, this runs for every shooter. The local flag is passed on so
    /// each hook decides what to do.
    /// </summary>
    private static void Postfix(Gun __instance, GameObject obj)
    {
        if (obj == null || __instance == null)
        {
            return;
        }

        try
        {
            Player player = __instance.player;
            if (player == null || player.data == null)
            {
                return;
            }

            bool local = Players.IsLocal(player.data);
            // Every IBulletSetup component on the player runs, and all of them run before
            // GunPasses.Setup.
            foreach (IBulletSetup hook in player.GetComponents<IBulletSetup>())
            {
                hook.OnBulletSetup(obj, local);
            }

            GunPasses.Setup(player, obj, local);
        }
        catch (System.Exception ex)
        {
            if (Once.First("v8bulletwarn"))
            {
                Plugin.Log?.LogWarning("0.8.0 bullet setup failed: " + ex);
            }
        }
    }
}

// Spends a bullet's empower tag on its first hit that lands on nothing or on a living enemy (only an unblocked enemy
// hit triggers the empowered effect), then feeds unblocked enemy hits to the attacker's bullet-hit hooks and gun passes.
[HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
internal static class BulletHitHookPatch
{
    /// <summary>
    /// Blocked hits and hits with no player are not dropped up front, because those can still use
    /// up an empower tag.
    /// </summary>
    private static void Postfix(ProjectileHit __instance, bool ___hasControl, Vector2 hitPoint, Vector2 vel, int viewID, bool wasBlocked)
    {
        if (!___hasControl || __instance == null)
        {
            return;
        }

        Player attacker = __instance.ownPlayer;
        if (attacker == null)
        {
            return;
        }

        try
        {
            Player target = null;
            if (viewID != -1)
            {
                PhotonView view = PhotonView.Find(viewID);
                target = view != null ? view.GetComponent<Player>() : null;
            }

            bool livingEnemy = target != null && target != attacker && target.teamID != attacker.teamID
                && target.data != null && !target.data.dead;
            // Empowering needs both an unblocked RPC flag and a target that is not blocking right
            // now.
            bool empowers = livingEnemy && !wasBlocked && (target.data.block == null || !target.data.block.IsBlocking());
            EmpowerTag tag = __instance.GetComponent<EmpowerTag>();
            // Hits on self, teammates or dead players leave the tag for a later hit. A blocked
            // enemy hit spends it with no effect.
            if (tag != null && !tag.Spent && tag.Effect != null && (viewID == -1 || livingEnemy))
            {
                // The tag is marked spent before the effect runs, so a throw inside OnEmpoweredHit
                // still leaves it spent.
                tag.Spent = true;
                if (viewID == -1)
                {
                    tag.Effect.OnEmpoweredHit(null, hitPoint, vel); // hit with no player -- still consumes the tag
                }
                else if (empowers)
                {
                    tag.Effect.OnEmpoweredHit(target, hitPoint, vel);
                }
            }

            // Hooks see only an unblocked hit on a living enemy.
            if (!empowers)
            {
                return;
            }

            // This uses the same damage formula as the other hit patches: 1 for a non-damaging
            // bullet, times the multiplier.
            float damage = (__instance.bulletCanDealDeamage ? __instance.damage : 1f) * __instance.dealDamageMultiplierr;
            foreach (IBulletHit hook in attacker.GetComponents<IBulletHit>())
            {
                hook.OnBulletHit(target, damage, vel, hitPoint);
            }

            GunPasses.Hit(attacker, target, damage, vel);
        }
        catch (System.Exception ex)
        {
            if (Once.First("v8hitwarn"))
            {
                Plugin.Log?.LogWarning("0.8.0 bullet hit failed: " + ex);
            }
        }
    }

}
