using HarmonyLib;
using JJKCards.Kits;
using JJKCards.Util;
using Photon.Pun;
using UnityEngine;

namespace JJKCards.Patches;

// Scales the local player's own bullets by the damage buff the Buffs system gives them.
[HarmonyPatch(typeof(Gun), "ApplyProjectileStats")]
internal static class UnlockBulletDamagePatch
{
    private static void Postfix(Gun __instance, GameObject obj)
    {
        if (obj == null || __instance == null)
        {
            return;
        }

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
internal static class UnlockMovePatch
{
    private static void Prefix(ref Vector2 direction, CharacterData ___data)
    {
        if (___data == null || ___data.player == null || !Players.IsLocal(___data))
        {
            return;
        }

        float factor = Core.Buffs.MoveSpeed(___data.player);
        if (!Mathf.Approximately(factor, 1f))
        {
            direction *= factor;
        }
    }
}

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

            if (target.data.block != null && target.data.block.IsBlocking())
            {
                return;
            }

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
