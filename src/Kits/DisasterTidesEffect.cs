using System.Collections.Generic;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// Disaster Tides: a bullet hit soaks the victim in water for a few seconds; while
    /// soaked they move at a fraction of their speed.
    /// </summary>
    public class DisasterTidesEffect : Core.Technique, IBulletHit
    {
        public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
        {
            if (Nullified) return;
            // Negative settings clamp to zero. A zero soak stores an expiry equal to now, which
            // MoveFactor already treats as dry.
            float seconds = Mathf.Max(0f, Plugin.TidesSoakSeconds.Value);
            // Applied on this client first, then sent to the others, so every client records the
            // same duration.
            Soak.RPCA_Soak(target.playerID, seconds);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(Soak), nameof(Soak.RPCA_Soak), target.playerID, seconds);
            if (Util.Once.First("tides"))
                Plugin.Log?.LogInfo($"Disaster Tides: first soak (player {target.playerID}, {seconds:0.##}s).");
        }
    }

    /// <summary>
    /// Client state: which players are soaked and until when.
    /// </summary>
    internal static class Soak
    {
        private static readonly Dictionary<int, float> Until = new Dictionary<int, float>();

        /// <summary>Effective move speed fraction for a player right now (1 when dry).</summary>
        internal static float MoveFactor(Player p)
        {
            // Skips the lookup in the common case where nobody is soaked.
            if (p == null || Until.Count == 0) return 1f;
            if (!Until.TryGetValue(p.playerID, out float until)) return 1f;
            // Expired entries are only removed here, when that player's factor is read.
            if (Time.time >= until) { Until.Remove(p.playerID); return 1f; }
            // TidesSlow 0.6 gives 0.4 speed. Values above 1 clamp to 0 and negative values clamp
            // to 1.
            return Mathf.Clamp01(1f - Plugin.TidesSlow.Value);
        }

        internal static int Count => Until.Count;
        internal static void ClearAll() { Until.Clear(); }

        // ---------- visuals (every client) ----------

        [UnboundRPC]
        public static void RPCA_Soak(int targetID, float seconds)
        {
            Player p = Players.ById(targetID);
            if (p == null || p.data == null || p.data.dead) return;
            // A repeat soak overwrites the expiry instead of adding to it, so each hit restarts
            // the timer at the latest duration.
            Until[targetID] = Time.time + Mathf.Max(0f, seconds);
            Sfx.Play("splash", volume: 0.4f, pitch: UnityEngine.Random.Range(1.1f, 1.3f));
            // The splash sound plays even for hidden players. Only the ring and sparks are
            // skipped.
            if (!Core.BodyVisibility.Visible(p)) return;
            Vector2 at = p.transform.position;
            Core.Fx.Ring(at, 0.3f, Players.Radius(p) * 4f, new Color(0.5f, 0.85f, 1f, 0.85f), 0.25f);
            Core.Fx.Sparks(at, Vector2.up, 160f, 8, 3f, 9f, new Color(0.55f, 0.85f, 1f, 0.9f), 0.45f, 0.13f);
        }
    }
}
