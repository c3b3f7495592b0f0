using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Totality: a huge Divine Dog summoned beside the caster that goes after the chosen
    /// target (or off in a random direction when there is none) and bites up to four
    /// times. Summon and bite effects run on every client.
    /// </summary>
    public class TotalityEffect : Core.Technique
    {
        internal static void Send(Player caster, Player target, Vector2 at, int bites)
        {
            if (caster == null) return;
            // The id and damage are settled here and sent, so every client spawns the same dog
            // with the same numbers.
            int id = TenShadowsEffect.NewSummonIds(1);
            // -1 means no target. The receiving side maps it back to null.
            int targetID = target != null ? target.playerID : -1;
            float damage = Mathf.Max(0f, Plugin.TotalityDamage.Value);
            // Always 1 to 4 bites. 0 or less becomes 1.
            bites = Mathf.Clamp(bites, 1, 4);
            RPCA_Totality(caster.playerID, id, targetID, at.x, at.y, damage, bites);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(TotalityEffect), nameof(RPCA_Totality),
                    caster.playerID, id, targetID, at.x, at.y, damage, bites);
        }

        // ---------- the summon (every client) ----------

        [UnboundRPC]
        public static void RPCA_Totality(int casterID, int id, int targetID,
            float x, float y, float damage, int bites)
        {
            Player caster = Players.ById(casterID);
            if (caster == null || caster.data == null || caster.data.dead || !caster.gameObject.activeInHierarchy) return;
            Player target = targetID >= 0 ? Players.ById(targetID) : null;

            // Origin belly-high, just below the caster's center; it faces the target.
            float bellyY = y - Players.Radius(caster) * 0.9f;
            // Ties face right. With no target, each client rolls its own random facing.
            int facing = target != null ? (target.transform.position.x >= x ? 1 : -1)
                : (UnityEngine.Random.value < 0.5f ? -1 : 1);

            DivineDog.Spawn(caster, id, target, new Vector2(x, bellyY), damage, facing, true, bites);
            Sfx.Play("dogs", volume: 1f, pitch: 0.7f);   // a deep, heavy howl
            Sfx.Play("impact", volume: 0.5f, pitch: 0.6f); // a heavy opening thud

            if (Util.Once.First("totality"))
                Plugin.Log?.LogInfo($"Divine Dog Totality: first summon (player {casterID}, target {targetID}, {bites} bite(s)).");
        }

        // ---------- the bite (every client) ----------

        /// <summary>One bite of the dog: animation, sound and shake on every client, and
        /// the slash effects where the victim is visible.</summary>
        [UnboundRPC]
        public static void RPCA_TotalityBite(int casterID, int dogId, int victimID, float x, float y, bool last)
        {
            DivineDog dog = DivineDog.Find(casterID, dogId);
            Player victim = Players.ById(victimID);
            // If the victim is gone, the effects use the coordinates that were sent.
            Vector2 p = victim != null ? (Vector2)victim.transform.position : new Vector2(x, y);
            // The last bite removes the dog instead of playing another bite.
            if (last && dog != null) dog.Vanish(false);
            else if (dog != null) dog.PlayBite();
            Sfx.Play("impact", volume: 0.9f, pitch: 0.9f);
            GamefeelManager.GameFeel(Vector2.down * 1.2f); // a weighty shake, no giant launch
            // A hidden victim gets only the sound and shake. A missing victim still gets the
            // slashes at the sent point.
            if (victim != null && !Core.BodyVisibility.Visible(victim)) return;
            // 0.6 stands in for the body radius when there is no victim.
            float r = victim != null ? Players.Radius(victim) : 0.6f;

            // an X slash at the victim (two crossing rips, no center dot)
            Core.Fx.Slash(p + new Vector2(-0.2f, 0.25f), -35f, r * 4.2f, new Color(0.95f, 0.95f, 1f, 0.95f), 0.2f, 28);
            Core.Fx.Slash(p + new Vector2(0.2f, -0.25f), 145f, r * 4.2f, new Color(0.95f, 0.95f, 1f, 0.95f), 0.2f, 28);
            Core.Fx.Slash(p, -60f, r * 3.6f, new Color(0.3f, 0.18f, 0.5f, 0.95f), 0.25f, 27);
            Core.Fx.Flash(p, r * 4f, new Color(0.25f, 0.15f, 0.4f, 0.75f), 0.18f);
            Core.Fx.Ring(p, r, r * 4.5f, new Color(0.85f, 0.85f, 1f, 0.8f), 0.3f);
        }
    }
}
