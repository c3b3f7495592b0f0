/*
 * Wraps HealthHandler.DoDamage. The prefix records health, then scales the damage vector for
 * frozen and marked players, lets Mahoraga adapt it, and lets Big Brother and then Miracle
 * intercept, where either can cancel the call. The postfix reports the health actually lost to
 * four effects. Two more patch pairs watch RPCA_Die and RPCA_Die_Phoenix and tell Miracle when a
 * call turns a player from alive to dead or down.
 */
using HarmonyLib;
using JJKCards.Kits;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Patches;

[HarmonyPatch(typeof(HealthHandler), "DoDamage")]
internal static class DoDamagePatch
{
    // Prefix: adjusts damage about to be applied. Players frozen by Unlimited Void or marked by What's Your Type? take amplified damage.
    [HarmonyPriority(Priority.Low)]
    private static bool Prefix(HealthHandler __instance, ref Vector2 damage, bool lethal, bool ignoreBlock, Player damagingPlayer,
        CharacterData ___data, out float __state, bool __runOriginal)
    {
        // Assigned before any early return, since an out state must be set and the postfix
        // subtracts from it. With no data it is 0.
        __state = ___data != null ? ___data.health : 0f;
        // Low priority makes this run after higher-priority prefixes, so __runOriginal reflects
        // whether one of them already skipped the call. Respawning players are left alone.
        if (!__runOriginal || ___data == null || __instance.isRespawning)
        {
            return true;
        }

        try
        {
            if (damage != Vector2.zero && VoidField.IsFrozen(___data.player))
            {
                // Example: VoidDamageTaken 0.5 multiplies damage by 1.5. A negative setting is
                // clamped to 0, giving ×1.
                damage *= 1f + Mathf.Max(0f, Plugin.VoidDamageTaken.Value);
                if (Once.First("voiddamage"))
                {
                    Plugin.Log?.LogInfo("Unlimited Void: first amplified hit on a frozen player.");
                }
            }

            if (damage != Vector2.zero && TypeMark.IsMarked(___data.player))
            {
                // Stacks with the Void factor. Example: ×1.5 and then a type factor of 2 gives ×3
                // overall.
                damage *= TypeMark.DamageTakenFactor(___data.player);
                if (Once.First("typedamage"))
                {
                    Plugin.Log?.LogInfo("What's Your Type?: first amplified hit on a boring answer.");
                }
            }

            // Mahoraga adapts to a hit that is not blocked (or ignores block) on a living, playing player.
            MahoragaEffect mahoraga = damage != Vector2.zero && ___data.isPlaying && !___data.dead && (___data.block == null || !___data.block.IsBlocking() || ignoreBlock)
                ? ___data.GetComponent<MahoragaEffect>() : null;
            if (mahoraga != null)
            {
                // Adapt sees damage after both amplifications and may change it through the ref.
                mahoraga.Adapt(ref damage, damagingPlayer);
            }

            BigBrotherEffect bigBrother = ___data.GetComponent<BigBrotherEffect>();
            // Returning false skips the original DoDamage. The postfix still runs, but with health
            // unchanged it reports nothing.
            if (bigBrother != null && !bigBrother.Intercept(ref damage, lethal, ignoreBlock, damagingPlayer))
            {
                return false;
            }

            // Consulted only when Big Brother let the hit through.
            MiracleEffect miracle = ___data.GetComponent<MiracleEffect>();
            if (miracle != null && !miracle.Intercept(ref damage, lethal, ignoreBlock))
            {
                return false;
            }

            if (mahoraga != null)
            {
                // The hit is counted only after neither interceptor cancelled it.
                mahoraga.CountHit(damagingPlayer);
            }
        }
        catch (System.Exception ex)
        {
            if (Once.First("dodamagewarn"))
            {
                // Because damage is by ref, any changes made before the exception stay in effect
                // for the original call.
                Plugin.Log?.LogWarning("DoDamage patch failed (vanilla damage kept): " + ex);
            }
        }

        return true;
    }

    // Postfix: the health actually lost is passed on to the domain, love, evidence and Kamutoke effects.
    private static void Postfix(CharacterData ___data, Player damagingPlayer, float __state)
    {
        if (___data == null)
        {
            return;
        }

        try
        {
            // Example: health 100 recorded and 70 after gives dealt 30. A cancelled hit or a heal
            // gives 0 or less, which reports nothing.
            float dealt = __state - ___data.health;
            if (dealt > 0f)
            {
                DomainEffect.OnDamage(___data.player, damagingPlayer, dealt);
            }

            if (dealt > 0f)
            {
                PureLoveEffect.OnDamaged(___data.player, damagingPlayer, dealt);
            }

            if (dealt > 0f)
            {
                Evidence.Add(___data.player, damagingPlayer, dealt);
            }

            if (dealt > 0f)
            {
                KamutokeEffect.OnDamaged(___data.player, damagingPlayer, dealt);
            }
        }
        catch (System.Exception ex)
        {
            if (Once.First("dodamagepostwarn"))
            {
                Plugin.Log?.LogWarning("DoDamage postfix failed: " + ex);
            }
        }
    }
}

// Notifies the player's Miracle effect once, when the death call actually turns a living player dead.
[HarmonyPatch(typeof(HealthHandler), "RPCA_Die")]
internal static class DiePatch
{
    private static void Prefix(CharacterData ___data, out bool __state)
    {
        // true when the player was already dead before the call.
        __state = ___data != null && ___data.dead;
    }
    private static void Postfix(CharacterData ___data, bool __state)
    {
        // Fires only on a change from alive to dead within this call, so repeated death calls
        // notify at most once.
        if (__state || ___data == null || !___data.dead)
        {
            return;
        }

        MiracleEffect miracle = ___data.GetComponent<MiracleEffect>();
        if (miracle != null)
        {
            miracle.OnDied();
        }
    }
}

/// <summary>
/// Same pattern for the phoenix path, where being respawning also counts as down. Miracle is
/// notified only when the call moves the player from neither state into one of them.
/// </summary>
[HarmonyPatch(typeof(HealthHandler), "RPCA_Die_Phoenix")]
internal static class DiePhoenixPatch
{
    private static void Prefix(HealthHandler __instance, CharacterData ___data, out bool __state)
    {
        __state = ___data != null && (___data.dead || __instance.isRespawning);
    }
    private static void Postfix(HealthHandler __instance, CharacterData ___data, bool __state)
    {
        if (__state || ___data == null || (!___data.dead && !__instance.isRespawning))
        {
            return;
        }

        MiracleEffect miracle = ___data.GetComponent<MiracleEffect>();
        if (miracle != null)
        {
            miracle.OnDied();
        }
    }
}
