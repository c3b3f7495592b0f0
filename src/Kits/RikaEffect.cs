/*
 * Rika floats beside her owner and periodically strikes the nearest enemy in range. On the owning
 * client, Update counts down a timer, finds a target and deals damage with an upward launch. It
 * then calls RPCA_Rika locally and on the other clients for the sound, the lunge and the slashes.
 * Draw runs on every client: it tries once to build a ShikiFigure and otherwise falls back to a
 * glow shade with a ring. Awake joins the point-reset registry and OnDestroy leaves it, so every
 * point restarts the timer at one second.
 */
using UnityEngine;
using BepInEx.Configuration;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.GameModes;
using System;

namespace JJKCards.Kits
{
    public class RikaEffect : Core.Technique, JJKCards.Core.IPointReset
    {
        private float timer = 1f;           // 1s so she doesn't strike the instant you arrive
        private UnityEngine.SpriteRenderer shade, ring;
        private JJKCards.Shiki.ShikiFigure fig;
        /// <summary>
        /// Creation is tried only on the first visible frame; a null result keeps the shade
        /// fallback for the life of the component.
        /// </summary>
        private bool figTried;
        /// <summary>
        /// Seconds left in the lunge, starting at 0.25; it drives the sine-shaped dash toward the
        /// target.
        /// </summary>
        private float lunge;
        private UnityEngine.Vector2 lungeDir;
        protected override void Awake() { base.Awake(); JJKCards.Core.PointReset.Add(this); }
        public void ResetPoint() { timer = 1f; }
        private void OnDestroy() { JJKCards.Core.PointReset.Remove(this); if (shade != null) UnityEngine.Object.Destroy(shade.gameObject); if (ring != null) UnityEngine.Object.Destroy(ring.gameObject); fig?.Destroy(); }

        /// <summary>
        /// Damage is RikaDamage plus per-copy damage × extra Rika copies, with each setting floored
        /// at zero.
        /// </summary>
        internal float Damage => Mathf.Max(0f, Plugin.RikaDamage.Value) + Mathf.Max(0f, Plugin.RikaDamagePerCopy.Value) * Core.Copies.Extra(player, "Rika");

        private void Update()
        {
            // Drawing comes before the ownership checks so that remote copies still show her.
            Draw();
            if (!IsLocal || !Alive || Nullified) return;
            // Rika strikes whenever she's on the field — the wielder doesn't have to be hitting anything
            timer -= TimeHandler.deltaTime;
            if (timer > 0f) return;
            Player t = TenShadowsEffect.NearestEnemy(player, transform.position, Mathf.Max(1f, Plugin.RikaRange.Value));
            if (t == null) { timer = 0.2f; return; }                 // no one in reach — check again shortly
            // The interval between strikes never goes below 0.5 s.
            timer = Mathf.Max(0.5f, Plugin.RikaInterval.Value);
            Strike(t);
        }

        /// <summary>
        /// Can be called directly; it skips the range and timer checks and leaves the timer
        /// unchanged.
        /// </summary>
        internal void Strike(Player t)
        {
            if (t == null) return;
            Vector2 d = (Vector2)(t.transform.position - transform.position);
            // Overlapping players default to striking to the right.
            d = d.sqrMagnitude > 0.01f ? d.normalized : Vector2.right;
            HitPlayer(t, d, Damage, 0f, 0.25f);
            Core.Launch.Send(t, (d + Vector2.up * 0.35f).normalized * Plugin.RikaLaunch.Value, inputLock: 0.5f);
            RPCA_Rika(player.playerID, t.playerID);
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(RikaEffect), nameof(RPCA_Rika), player.playerID, t.playerID);
            if (JJKCards.Util.Once.First("rika"))
                Plugin.Log?.LogInfo($"Rika: first strike (player {t.playerID}, {Damage:0.#} damage).");
        }

        [UnboundRPC]
        public static void RPCA_Rika(int ownerID, int targetID)
        {
            var o = Util.Players.ById(ownerID); var t = Util.Players.ById(targetID);
            if (o == null || t == null) return;
            Util.Sfx.Play("rika", 0.75f, UnityEngine.Random.Range(0.9f, 1.05f));
            var fx = o.GetComponent<RikaEffect>();
            Vector2 opos = o.transform.position, tpos = t.transform.position;
            // Every client sets the lunge on its own copy so Rika dashes toward the target even
            // when the victim is hidden.
            if (fx != null) { fx.lunge = 0.25f; fx.lungeDir = (tpos - opos).normalized; fx.fig?.Play("strike", 0.04f, true); }
            if (!Core.BodyVisibility.Visible(t)) return;
            var cl = new Color(0.12f, 0.02f, 0.16f, 0.95f);
            for (int i = 0; i < 3; i++)
            {
                // Three parallel slashes sit at −0.5, 0 and +0.5 along the perpendicular of the
                // owner-to-target line, each angled 70° past that line.
                Vector2 off = Vector2.Perpendicular((tpos - opos).normalized) * (i - 1) * 0.5f;
                Core.Fx.Slash(tpos + off, Mathf.Atan2(tpos.y - opos.y, tpos.x - opos.x) * Mathf.Rad2Deg + 70f, 3.4f, new Color(0.95f, 0.75f, 1f, 0.95f), 0.2f, 28);
            }
            Core.Fx.Spawn(Util.Visuals.GlowSprite, tpos, 0f, 1.5f, 4f, cl, 0.3f, 27);
            Core.Fx.Sparks(tpos, (tpos - opos).normalized, 120f, 8, 4f, 10f, new Color(0.9f, 0.6f, 1f, 0.9f), 0.35f, 0.12f);
        }

        // Plays the 'strike' one-shot and lunge on the shown figure; returns false when there is none.
        internal bool PlayStrikeVisual(UnityEngine.Vector2 dir)
        {
            if (fig == null || !fig.Shown) return false;
            // Animation only: unlike RPCA_Rika, this deals no damage and sends nothing.
            lunge = 0.25f; lungeDir = dir.sqrMagnitude > 1e-4f ? dir.normalized : UnityEngine.Vector2.right;
            fig.Play("strike", 0.04f, true);  // a second strike restarts the one-shot anim
            return true;
        }

        private void Draw()
        {
            bool vis = data != null && !data.dead && Core.BodyVisibility.Visible(player);
            if (!figTried && vis) { figTried = true; fig = JJKCards.Shiki.ShikiFigure.Create("rika"); fig?.Play("appear", 0f, restart: true); }
            if (fig != null) { DrawFigure(vis); return; }
            if (shade == null)
            {
                if (!vis) return;
                shade = Core.Fx.MakeSprite("JJK_RikaShade", Util.Visuals.GlowSprite, new Color(0.1f, 0.02f, 0.14f, 0.75f), 10);
                ring = Core.Fx.MakeSprite("JJK_RikaRing", Core.Fx.Sprite("ring", 0.5f, 0.5f) ?? Util.Visuals.GlowSprite, new Color(0.95f, 0.85f, 0.5f, 0.85f), 11);
            }
            // Both fallback sprites hide when the owner is dead or unseen, and the lunge countdown
            // below pauses while hidden.
            shade.enabled = ring.enabled = vis;
            if (!vis) return;
            if (lunge > 0f) lunge -= Time.deltaTime;

            // She sits opposite the aim: aiming left (x < 0) places her 1.1 units to the right.
            float aim = data.aimDirection.x < 0 ? 1f : -1f;
            Vector2 pos = (Vector2)transform.position + new Vector2(aim * 1.1f, 1.3f + 0.15f * Mathf.Sin(Time.time * 2f));
            // The dash offset peaks at 2.5 units halfway through the 0.25 s lunge and is zero at
            // both ends.
            if (lunge > 0f) pos += lungeDir * 2.5f * Mathf.Sin(lunge / 0.25f * Mathf.PI);

            float s = 2.6f * (1f + 0.06f * Mathf.Sin(Time.time * 5f));
            shade.transform.position = new Vector3(pos.x, pos.y, 0f);
            shade.transform.localScale = new Vector3(s, s * 1.25f, 1f);
            ring.transform.position = new Vector3(pos.x, pos.y + s * 0.45f, 0f);
            ring.transform.localScale = new Vector3(0.6f, 0.25f, 1f);
        }

        private void DrawFigure(bool vis)
        {
            // Replays the appear animation each time she becomes visible again; unlike the
            // fallback path, the lunge keeps counting down while hidden.
            if (vis && !fig.Shown) fig.Play("appear", 0f, restart: true);
            fig.SetShown(vis);
            float dt = Time.deltaTime;
            if (lunge > 0f) lunge -= dt;
            if (!vis) return;
            float aim = data.aimDirection.x < 0 ? 1f : -1f;
            Vector2 pos = (Vector2)transform.position + new Vector2(aim * 1.1f, 1.3f + 0.15f * Mathf.Sin(Time.time * 2f));
            if (lunge > 0f) pos += lungeDir * 2.5f * Mathf.Sin(lunge / 0.25f * Mathf.PI);
            // She faces the lunge while it has a clear horizontal part, and otherwise faces away
            // from her side of the player.
            float dir = lunge > 0f && Mathf.Abs(lungeDir.x) > 0.05f ? Mathf.Sign(lungeDir.x) : -aim;
            var pl = fig.Playing;
            // Falls back to idle when neither one-shot is playing or the current one has finished,
            // without restarting an idle that is already running.
            if (pl != "appear" && pl != "strike" || fig.Done) fig.Play("idle", restart: false);
            fig.Place(pos + new Vector2(0f, -0.35f), dir, 0.9f);
            fig.Tick(dt);
        }
    }
}
