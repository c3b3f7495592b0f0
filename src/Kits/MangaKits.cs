/*
 * Charged keeps an expiry time per playerID. Its RPC sets the expiry and makes sure the target has
 * a ChargedFx, which draws small lightning arcs around the player until the charge lapses and then
 * removes itself. MangaKits.ClearAll wipes the Charged and Frost state and destroys every
 * lingering effect of these kits.
 */
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;
using UnboundLib.Networking;

namespace JJKCards.Kits
{
    /// <summary>Charged status: a synchronised timer per player, shown with crackling arcs while
    /// it lasts.</summary>
    internal static class Charged
    {
        private static readonly Dictionary<int, float> Until = new Dictionary<int, float>();

        internal static bool Is(Player p)
        {
            // Each client stores expiry against its own Time.time when the RPC arrives.
            return p != null && Until.TryGetValue(p.playerID, out float t) && Time.time < t;
        }

        internal static void ClearAll() { Until.Clear(); }

        [UnboundRPC]
        public static void RPCA_Charge(int targetID, float seconds)
        {
            Player target = Players.ById(targetID);
            if (target == null || target.data == null || target.data.dead) return;
            // Freshness is read before the overwrite, so the sound plays only when an uncharged
            // player becomes charged.
            bool fresh = !Is(target);
            // The expiry is replaced, not extended: a 1 s charge arriving with 3 s left leaves 1
            // s.
            Until[targetID] = Time.time + Mathf.Max(0f, seconds);
            // This reuses an existing component, and re-enabling it below revives one that was
            // disabled.
            ChargedFx fx = target.GetComponent<ChargedFx>() ?? target.gameObject.AddComponent<ChargedFx>();
            fx.enabled = true;
            if (fresh) Sfx.Play("nue", 0.25f, 1.6f);
        }
    }

    public class ChargedFx : MonoBehaviour
    {
        private Player p;
        private float timer;

        private void Awake() { p = GetComponent<Player>(); }

        private void Update()
        {
            // Removal happens once the charge lapses, including right after ClearAll empties the
            // table.
            if (p == null || !Charged.Is(p))
            {
                Destroy(this);
                return;
            }
            timer -= Time.deltaTime;
            // The timer keeps running while hidden, but arcs are drawn only while the body is
            // visible.
            if (timer > 0f || !BodyVisibility.Visible(p)) return;
            timer = 0.09f;

            float r = Players.Radius(p);
            Vector2 c = p.transform.position;
            // The normalised random vector puts each endpoint on a circle of 1.1 radii, so the arc
            // crosses the body.
            Vector2 a = c + UnityEngine.Random.insideUnitCircle.normalized * r * 1.1f;
            Vector2 b = c + UnityEngine.Random.insideUnitCircle.normalized * r * 1.1f;
            Fx.Lightning(a, b, 3, 0.25f, 0.05f, KashimoEffect.Arc, Color.white, 0.09f);
        }
    }

    internal static class MangaKits
    {
        internal static void ClearAll()
        {
            Charged.ClearAll();
            Frost.ClearAll();
            // The player-attached effects are removed as components, while the standalone effects
            // below lose their whole game object.
            foreach (ChargedFx fx in Object.FindObjectsOfType<ChargedFx>()) Object.Destroy(fx);
            foreach (SoulCrackFx fx in Object.FindObjectsOfType<SoulCrackFx>()) Object.Destroy(fx);
            foreach (FrostFx fx in Object.FindObjectsOfType<FrostFx>()) Object.Destroy(fx);
            foreach (WorldCutFx fx in Object.FindObjectsOfType<WorldCutFx>()) Object.Destroy(fx.gameObject);
            foreach (KamutokeMarkFx fx in Object.FindObjectsOfType<KamutokeMarkFx>()) Object.Destroy(fx.gameObject);
            foreach (LadderFx fx in Object.FindObjectsOfType<LadderFx>()) Object.Destroy(fx.gameObject);
            foreach (IceSpikeFx fx in Object.FindObjectsOfType<IceSpikeFx>()) Object.Destroy(fx.gameObject);
            foreach (ShardBeamFx fx in Object.FindObjectsOfType<ShardBeamFx>()) Object.Destroy(fx.gameObject);
        }
    }
}
