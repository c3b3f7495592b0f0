/*
 * Fires a World-Cutting Slash: an unblockable line hit from the owner along the aim, drawn on
 * every client. OnFired builds the line segment, applies MangaHit.Unblockable to each enemy that
 * MangaHit.OnLine reports on it, and then calls RPCA_WorldCut locally and on the other clients.
 * The RPC plays the sound and spawns a WorldCutFx, which grows the cut across the Wipe time and
 * fades it out by Life.
 */
using JJKCards.Core;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>
    /// World-Cutting Slash. When the empowered shot is fired, an unblockable cut runs from the
    /// owner along the aim and hits every enemy on the line. Every client draws the cut.
    /// </summary>
    public class WorldSlashEffect : EmpoweredShot
    {
        internal static readonly Color CutWhite = new Color(0.96f, 0.96f, 1f, 1f);

        protected override float Recharge => Plugin.WorldSlashRecharge.Value;
        protected override Color GlowColor => CutWhite;
        protected override int ShotKind => 4;

        protected override void OnFired(GameObject bullet)
        {
            Vector2 d = AimOwner();
            // The cut starts 0.3 beyond the owner's body edge.
            Vector2 a = (Vector2)transform.position + d * (Util.Players.Radius(player) + 0.3f);
            // The line is at least 2 units long.
            Vector2 b = a + d * Mathf.Max(2f, Plugin.WorldSlashRange.Value);

            float width = Mathf.Clamp(Plugin.WorldSlashWidth.Value, 0.1f, 3f);
            float damage = Mathf.Max(0f, Plugin.WorldSlashDamage.Value);
            float knockback = Mathf.Max(0f, Plugin.WorldSlashKnockback.Value);

            int hits = 0;
            if (PlayerManager.instance != null)
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (!IsEnemy(p) || !p.gameObject.activeInHierarchy) continue;
                    if (!MangaHit.OnLine(p, a, b, width)) continue;
                    // The count is used only by the first-cut log line.
                    MangaHit.Unblockable(this, p, d, damage, knockback);
                    hits++;
                }

            RPCA_WorldCut(player.playerID, a.x, a.y, b.x, b.y, width);
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(WorldSlashEffect), nameof(RPCA_WorldCut), player.playerID, a.x, a.y, b.x, b.y, width);
            if (Util.Once.First("worldslash")) Plugin.Log?.LogInfo($"World-Cutting Slash: first cut ({hits} enemies on the line, {damage:0.#} damage).");
        }

        /// <summary>
        /// Intentionally empty: all damage comes from the line in OnFired, so a bullet hit adds
        /// nothing more.
        /// </summary>
        internal override void OnEmpoweredHit(Player target, Vector2 point, Vector2 vel) { }

        // Rendered on every client.
        [UnboundRPC]
        public static void RPCA_WorldCut(int ownerID, float ax, float ay, float bx, float by, float width)
        {
            Util.Sfx.Play("worldcut");
            WorldCutFx.Spawn(new Vector2(ax, ay), new Vector2(bx, by), width);
        }
    }

    /// <summary>
    /// The drawn cut: a white edge over a thin dark rift, and two faint parallel lines drifting
    /// outward to either side. The cut extends from one end to the other over 60 ms, then fades
    /// out across the rest of its short life.
    /// </summary>
    public class WorldCutFx : MonoBehaviour
    {
        private const float Life = 0.5f;
        private const float Wipe = 0.06f;

        private SpriteRenderer edge, rift, left, right;
        private Vector2 a, b, side;
        private float width, age;

        internal static void Spawn(Vector2 a, Vector2 b, float width)
        {
            GameObject go = new GameObject("JJK_WorldCut");
            WorldCutFx fx = go.AddComponent<WorldCutFx>();
            fx.a = a; fx.b = b; fx.width = width;
            // A zero-length segment falls back to the right, so the perpendicular stays defined.
            Vector2 d = (b - a).sqrMagnitude > 0.0001f ? (b - a).normalized : Vector2.right;
            // A unit perpendicular, used for the drifting side lines and the screen shake
            // direction.
            fx.side = new Vector2(-d.y, d.x);
            fx.edge = Fx.MakeSprite("JJK_WorldCutEdge", Fx.SolidBeamSprite, WorldSlashEffect.CutWhite, 19, go.transform);
            fx.rift = Fx.MakeSprite("JJK_WorldCutRift", Fx.SolidBeamSprite, new Color(0.02f, 0.01f, 0.04f, 1f), 20, go.transform);
            fx.left = Fx.MakeSprite("JJK_WorldCutL", Fx.SolidBeamSprite, new Color(1f, 0.85f, 0.85f, 0.7f), 18, go.transform);
            fx.right = Fx.MakeSprite("JJK_WorldCutR", Fx.SolidBeamSprite, new Color(1f, 0.85f, 0.85f, 0.7f), 18, go.transform);
            Fx.Flash(a, 3.2f, Color.white, 0.18f);
            Fx.Ring(a, 0.3f, 3f, new Color(1f, 0.35f, 0.35f, 0.8f), 0.25f);
            GamefeelManager.GameFeel(fx.side * 2.2f);
            // Applied at once so the first frame already has sizes and colours. At age 0 the cut
            // has zero length.
            fx.Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= Life) { Destroy(gameObject); return; }
            Apply();
        }

        private void Apply()
        {
            // For example, at age 0.03 the tip is halfway from a to b.
            float peel = Mathf.Clamp01(age / Wipe);
            // Opacity holds at 1 while the cut extends, then falls linearly to 0 at Life. For
            // example, at age 0.28 it is 1 - 0.22/0.44 = 0.5.
            float fade = age < Wipe ? 1f : 1f - Mathf.Clamp01((age - Wipe) / (Life - Wipe));
            Vector2 peelTip = Vector2.Lerp(a, b, peel);

            Fx.Stretch(edge, a, peelTip, width);
            edge.color = new Color(1f, 1f, 1f, fade);
            Fx.Stretch(rift, a, peelTip, width * 0.4f);
            rift.color = new Color(0.02f, 0.01f, 0.04f, fade);

            // The side lines drift outward from 0.15 to 1.05 units over the life of the cut.
            float off = 0.15f + 0.9f * Mathf.Clamp01(age / Life);
            Fx.Stretch(left, a + side * off, peelTip + side * off, 0.05f);
            Fx.Stretch(right, a - side * off, peelTip - side * off, 0.05f);
            right.color = left.color = new Color(1f, 0.8f, 0.8f, 0.6f * fade);

            // Sparks appear only in the first 0.11 s, with a 60% chance each frame, at a random
            // point along the drawn part.
            if (age < Wipe + 0.05f && Random.value < 0.6f)
                Fx.Sparks(Vector2.Lerp(a, peelTip, Random.value), side, 50f, 2, 3f, 9f, new Color(1f, 0.9f, 0.9f, 0.9f), 0.2f, 0.1f);
        }
    }
}
