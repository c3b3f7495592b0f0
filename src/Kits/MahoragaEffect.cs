/*
 * Tracks hits from each enemy and, every few of them, raises that enemy's damage resistance by a
 * step up to a capped fraction, turning the wheel. Adapt then scales an incoming damage vector in
 * place by one minus that fraction. Visually the wheel is either a figure or a fallback sprite; it
 * eases toward a target angle, with a decaying pop that spins, swells and whitens it. On a visible
 * turn a Mahoraga figure appears beside the player. A static list of live instances lets RearmAll
 * reset every wheel at once.
 */
using System.Collections.Generic;
using JJKCards.Core;
using JJKCards.Util;
using JJKCards.Shiki;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Mahoraga: every few hits from the same enemy the wheel turns and adapts — that
    /// enemy's damage is reduced by a growing fraction, up to a cap. Gold wheel spin plus a brief
    /// manifestation of Mahoraga.</summary>
    public class MahoragaEffect : MonoBehaviour
    {
        /// <summary>
        /// Keyed by dealer playerID, this holds the hits counted since that dealer's last turn. It
        /// is reset to 0 on each turn.
        /// </summary>
        private readonly Dictionary<int, int> hits           = new Dictionary<int, int>();
        private readonly Dictionary<int, float> resist       = new Dictionary<int, float>();  // dealerID → adapted damage fraction (0..1)
        private Player player;
        private SpriteRenderer wheel;
        private ShikiFigure wheelFig;
        private ShikiFigure manifest;
        private float angle;
        private float targetAngle;
        private float pop;

        /// <summary>
        /// Instances join in Awake and leave in OnDestroy.
        /// </summary>
        private static readonly List<MahoragaEffect> All = new List<MahoragaEffect>();
        private static readonly Color WheelColor = new Color(0.95f, 0.9f, 0.7f, 1f);

        /// <summary>Clears every wheel's adaptation and hit counts.</summary>
        internal static void RearmAll()
        {
            foreach (MahoragaEffect m in All)
            {
                // Destroyed Unity objects compare equal to null, so stale entries are skipped.
                if (m == null) continue;
                m.hits.Clear();
                m.resist.Clear();
                // Only the target is reset, so the wheel visibly eases back to zero instead of
                // snapping.
                m.targetAngle = 0f;
            }
        }

        private void Awake()
        {
            player = GetComponent<Player>();
            All.Add(this);
        }

        private void Start()
        {
            // The figure is preferred. The sprite is built only if Create returns null, so exactly
            // one of wheelFig and wheel is normally set.
            wheelFig = ShikiFigure.Create("dharma_wheel", null, 26, transform);
            if (wheelFig != null)
            {
                wheelFig.PlaceLocal(new Vector2(0f, 1.6f), 1f, 0.85f, 0f);
                return;
            }
            // If the "wheel" sprite is missing, the star sprite is used instead.
            wheel = Fx.MakeSprite("JJK_MahoragaWheel", Fx.Sprite("wheel", 0.5f, 0.5f) ?? Visuals.StarSprite, WheelColor, 26, transform);
            wheel.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            wheel.transform.localScale = Vector3.one * 0.85f;
        }

        private static bool Valid(Player dealer, Player me)
        {
            // Self-hits and teammates never count, and they never receive resistance.
            return dealer != null && me != null && dealer != me && dealer.teamID != me.teamID;
        }

        /// <summary>Per-dealer damage resistance built by the wheel turns.</summary>
        internal float Resistance(Player dealer)
        {
            if (!Valid(dealer, player)) return 0f;
            return resist.TryGetValue(dealer.playerID, out float f) ? f : 0f;
        }

        internal void Adapt(ref Vector2 damage, Player dealer)
        {
            float f = Resistance(dealer);
            // For example, a resistance of 0.3 scales the damage vector by 0.7. Clamp01 stops the
            // factor from going negative.
            if (f > 0f) damage *= Mathf.Clamp01(1f - f);
        }

        internal void CountHit(Player dealer)
        {
            if (!Valid(dealer, player)) return;
            int dealerId = dealer.playerID;
            int copies = Copies.Extra(player, "Mahoraga");
            // For example, Max 0.3, PerCopy 0.1 and two extra copies give 0.5. The result can
            // never exceed 0.85, so some damage always gets through.
            float cap = Mathf.Clamp(Plugin.MahoragaMax.Value + Mathf.Max(0f, Plugin.MahoragaMaxPerCopy.Value) * copies, 0f, 0.85f);
            float cur = resist.TryGetValue(dealerId, out float r) ? r : 0f;
            if (cur >= cap - 0.0001f) return;                    // fully adapted to this dealer

            // With 3 hits per turn, hits one and two are stored. The third resets the count and
            // adds a step.
            int count = hits.TryGetValue(dealerId, out int h) ? h + 1 : 1;
            if (count < HitsPerTurn) { hits[dealerId] = count; return; }
            hits[dealerId] = 0;
            // For example, at 0.4 with a 0.15 step and a 0.5 cap, the resistance stops at 0.5,
            // after which the early return skips counting.
            resist[dealerId] = Mathf.Min(cap, cur + Mathf.Max(0f, Plugin.MahoragaStep.Value + Mathf.Max(0f, Plugin.MahoragaStepPerCopy.Value) * copies));
            Turn();
        }

        /// <summary>With Extermination Sword the wheel may turn after fewer hits.</summary>
        private int HitsPerTurn
        {
            get
            {
                int hpt = Plugin.MahoragaHitsPerTurn.Value;
                // Extermination Sword can only lower the requirement, and the floor of 1 stops a
                // zero or negative setting from breaking the count.
                if (GetComponent<ExterminationSwordEffect>() != null) hpt = Mathf.Min(hpt, Plugin.SwordHitsPerTurn.Value);
                return Mathf.Max(1, hpt);
            }
        }

        private void Turn()
        {
            targetAngle -= 45f;             // one wheel slot per adaptation
            // Setting pop to 1 starts the pulse that Update decays over about a third of a second.
            pop = 1f;
            Sfx.Play("wheel", 0.9f, 1f);
            // Extermination Sword: every turn heals a little.
            if (GetComponent<ExterminationSwordEffect>() != null && player != null && player.data != null
                && !player.data.dead && player.data.healthHandler != null && Plugin.SwordHealPerTurn.Value > 0f)
            {
                // The heal is added to the configured base once for each extra copy of
                // Extermination Sword.
                player.data.healthHandler.Heal(Plugin.SwordHealPerTurn.Value
                    + Mathf.Max(0f, Plugin.SwordHealPerCopy.Value) * Copies.Extra(player, "Extermination Sword"));
                if (Once.First("swordheal")) Plugin.Log?.LogInfo($"Extermination Sword: first adaptation heal (player {player.playerID}).");
            }
            // This picks whichever wheel form was built in Start.
            Transform wheelRoot = wheelFig != null ? wheelFig.Root.transform : wheel != null ? wheel.transform : null;
            // The sound and heal happen regardless, but the burst effects and figure appear only
            // while the body is visible.
            if (wheelRoot != null && BodyVisibility.Visible(player))
            {
                Vector2 pos = wheelRoot.position;
                Fx.Ring(pos, 0.4f, 2f, new Color(1f, 0.95f, 0.75f, 0.9f), 0.3f);
                Fx.Flash(pos, 1.4f, new Color(1f, 0.97f, 0.85f, 0.8f), 0.15f);
                Manifest();
            }
        }

        /// <summary>Shows Mahoraga beside the player, restarting the adapt animation on each turn.</summary>
        private void Manifest()
        {
            if (manifest == null)
            {
                // The figure is created without the transform the wheel is parented to, and
                // PlaceManifest positions it in world space every frame.
                manifest = ShikiFigure.Create("mahoraga", null, 10, null);
                if (manifest == null) return;
                manifest.Play("adapt", 0f, true);
                if (Once.First("mahoraga_manifest")) Plugin.Log?.LogInfo("Mahoraga: first manifestation (the wheel turned).");
            }
            else if (manifest.ClipTime > 0.30f)
            {
                // A turn that arrives while the clip is still before 0.30 lets it keep playing.
                // Later turns rewind it to that point.
                manifest.Seek(0.30f);   // restart the adapt for the new turn
            }
            // The figure holds the sword only with Extermination Sword.
            manifest.SetPartAlpha("sword", GetComponent<ExterminationSwordEffect>() != null ? 1f : 0f);
            // This places the figure immediately with no time advance, so it doesn't show a frame
            // at a stale spot.
            PlaceManifest(0f, true);
        }

        private void PlaceManifest(float dt, bool visible)
        {
            manifest.SetShown(visible);
            // The figure sits behind the player relative to aim. Its size scales with radius, so a
            // radius of 0.66 gives a scale of 1.
            float facing = player != null && player.data != null && player.data.aimDirection.x < 0f ? -1f : 1f;
            float scale = player != null ? Players.Radius(player) / 0.66f : 1f;
            Vector2 anchor = (Vector2)transform.position + new Vector2(-facing * 0.8f, 0.25f) * scale;
            manifest.Place(anchor, facing, 0.9f * scale, 0f);
            manifest.Tick(dt);
        }

        private void Update()
        {
            if (wheel == null && wheelFig == null) return;
            bool body = BodyVisibility.Visible(player);
            float dt = Time.deltaTime;
            // At 3 per second, a pop of 1 reaches 0 in about 0.33 s.
            pop = Mathf.MoveTowards(pop, 0f, dt * 3f);
            // This is a frame-rate independent ease: at 60 fps each frame covers about 21% of the
            // remaining gap.
            angle = Mathf.Lerp(angle, targetAngle, 1f - Mathf.Exp(-14f * dt));
            // The spin offset falls with the square of pop, from 300 degrees to 0, so the wheel
            // whips and then settles on the new slot.
            float spin = pop * pop * 300f;
            float bob = Mathf.Sin(Time.time * 2.2f) * 0.05f;
            if (manifest != null)
            {
                // A finished or destroyed figure is dropped so the next turn builds a fresh one.
                if (!manifest.Alive || manifest.Done) { manifest.Destroy(); manifest = null; }
                else PlaceManifest(dt, body);
            }
            if (wheelFig != null)
            {
                wheelFig.SetShown(body);
                wheelFig.PlaceLocal(new Vector2(0f, 1.6f + bob), 1f, 0.85f * (1f + 0.3f * pop), angle - spin);
                wheelFig.SetGlow(Color.Lerp(wheelFig.D.GlowColor, Color.white, pop), wheelFig.D.GlowAlpha * (1f + 0.6f * pop));
                // The wheel fades by up to 70% while the manifestation is showing.
                wheelFig.Opacity = 1f - (manifest != null ? 0.7f * manifest.P.RootAlpha : 0f);
                wheelFig.Render();
                return;
            }
            // The sprite fallback mirrors the figure path without a glow or fade.
            wheel.enabled = body;
            wheel.transform.localPosition = new Vector3(0f, 1.6f + bob, 0f);
            wheel.transform.localRotation = Quaternion.Euler(0f, 0f, angle - spin);
            wheel.transform.localScale = Vector3.one * 0.85f * (1f + 0.3f * pop);
            wheel.color = Color.Lerp(WheelColor, Color.white, pop);
        }

        private void OnDestroy()
        {
            // Removing the instance from the list keeps RearmAll from touching destroyed
            // components.
            All.Remove(this);
            if (wheel != null) Destroy(wheel.gameObject);
            wheelFig?.Destroy();
            manifest?.Destroy();
        }
    }
}
