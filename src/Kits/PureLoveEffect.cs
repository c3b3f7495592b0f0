/*
 * Damage taken from enemies is banked into a meter, and a full meter unleashes a strike that hurts
 * and launches a nearby enemy. OnDamaged fills the victim's meter, capped at Needed, and records
 * who dealt the damage. On the owning client, Update retries every 0.25 s once the meter is full,
 * preferring the last dealer if still an enemy in range, otherwise the nearest enemy. The strike
 * applies damage and launch only when the target is not blocking, then the RPC empties the meter
 * and plays the visuals on every client. Meter and last dealer are cleared on each point reset,
 * and a heart above the head grows with the meter.
 */
using BepInEx.Configuration;
using HarmonyLib;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;

namespace JJKCards.Kits
{
    /// <summary>Pure Love — damage you take charges a curse that strikes back.</summary>
    public class PureLoveEffect : JJKCards.Core.Technique, JJKCards.Core.IPointReset
    {
        /// <summary>
        /// Love tints the heart, halo, rings and stars; Curse tints the large dark flash on the
        /// target.
        /// </summary>
        internal static readonly UnityEngine.Color Love  = new UnityEngine.Color(1f, 0.42f, 0.70f, 1f);
        internal static readonly UnityEngine.Color Curse = new UnityEngine.Color(0.25f, 0.05f, 0.30f, 1f);

        internal float   Meter;     // damage banked toward the next strike
        /// <summary>
        /// Set by OnDamaged and preferred as the target while still valid.
        /// </summary>
        private Player   lastDealer;
        private float    nextTry;
        private UnityEngine.SpriteRenderer heart, halo;

        /// <summary>
        /// Never below 5.
        /// </summary>
        float Needed => UnityEngine.Mathf.Max(5f, Plugin.LoveNeeded.Value);

        protected override void Awake()
        {
            base.Awake();
            // Registers for point resets; OnDestroy removes it again.
            PointReset.Add(this);
        }
        public void ResetPoint() { Meter = 0f; lastDealer = null; }

        // ---------------------------------------------------- charging
        // Damage from an enemy fills the victim's meter and remembers who dealt it.
        internal static void OnDamaged(Player victim, Player dealer, float dealt)
        {
            if (victim == null || dealt <= 0f) return;
            PureLoveEffect fx = victim.GetComponent<PureLoveEffect>();
            // A missing dealer and self-damage are ignored.
            if (fx == null || dealer == null || dealer == victim) return;
            // Teammates charge nothing.
            if (dealer.teamID == victim.teamID) return;
            // Overflow is lost: with Needed 40, Meter 35 and 20 dealt, the meter stops at 40.
            fx.Meter = UnityEngine.Mathf.Min(fx.Needed, fx.Meter + dealt);
            fx.lastDealer = dealer;
        }

        // ------------------------------------------------- release
        void Update()
        {
            if (data == null) return;
            // Only the owner decides to strike, and without a target it retries every 0.25 s,
            // keeping the charge.
            if (IsLocal && Alive && Meter >= Needed && UnityEngine.Time.time >= nextTry)
            {
                nextTry = UnityEngine.Time.time + 0.25f;
                TryStrike();
            }
            DrawHeart();
        }

        void TryStrike()
        {
            // Search range is at least 2.
            float range = UnityEngine.Mathf.Max(2f, Plugin.LoveRange.Value);
            UnityEngine.Vector2 from = transform.position;
            Player target = lastDealer;
            // Falls back to the nearest enemy when the last dealer is no longer an enemy, is
            // inactive or is out of range.
            if (!IsEnemy(target) || !target.gameObject.activeInHierarchy ||
                (((UnityEngine.Vector2)target.transform.position) - from).magnitude > range)
                target = TenShadowsEffect.NearestEnemy(player, from, range, false, false, null);
            if (target == null) return;                 // nobody close — keep the charge

            Meter = 0f;                                 // it has fired; the meter empties now
            UnityEngine.Vector2 dir = ((UnityEngine.Vector2)target.transform.position) - from;
            // Tilted upward before normalizing: a target straight right gives (1,0.5), about
            // (0.894,0.447).
            UnityEngine.Vector2 sendDir = (dir.sqrMagnitude > 0.01f ? dir.normalized : UnityEngine.Vector2.right)
                                          + UnityEngine.Vector2.up * 0.5f;
            sendDir.Normalize();
            // A blocking target takes no damage and no launch, but the strike still fires, empties
            // the meter and plays its effects.
            bool blocked = target.data.block != null && target.data.block.IsBlocking();

            if (!blocked)
            {
                // Damage is LoveDamage plus extra copies times LoveDamagePerCopy, never negative.
                HitPlayer(target, sendDir,
                    UnityEngine.Mathf.Max(0f, Plugin.LoveDamage.Value + JJKCards.Core.Copies.Extra(player, "Pure Love") * UnityEngine.Mathf.Max(0f, Plugin.LoveDamagePerCopy.Value)), 0f, 0.6f);
                float throwKb = UnityEngine.Mathf.Max(0f, Plugin.LoveLaunch.Value);
                // Knockback resistance scales the launch: resist 0.25 leaves 75%.
                if (HeavenlyRestrictionEffect.Has(target)) throwKb *= UnityEngine.Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
                // Launches of 0.1 or less are skipped.
                if (throwKb > 0.1f) Launch.Send(target, sendDir * throwKb, 0.6f, false);
            }
            if (Once.First("purelove"))
                Plugin.Log?.LogInfo("Pure Love: first strike (player " + target.playerID + ", blocked " + blocked + ").");

            // The caster runs the RPC body directly, then sends it to the others.
            RPCA_PureLove(player.playerID, target.playerID, sendDir.x, sendDir.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(PureLoveEffect), nameof(RPCA_PureLove),
                    player.playerID, target.playerID, sendDir.x, sendDir.y);
        }

        // ---------------------------------------------------- heart
        void DrawHeart()
        {
            float frac = UnityEngine.Mathf.Clamp01(Meter / Needed);
            // The heart shows once the meter passes 1% of Needed while alive and visible.
            bool show = frac > 0.01f && Alive && BodyVisibility.Visible(player);

            // The sprites are created lazily on first show. A dedicated heart sprite stays white;
            // the dot fallback is tinted Love.
            if (show && heart == null)
            {
                var sprite = Fx.Sprite("love_heart");
                halo  = Fx.MakeSprite("JJK_LoveHalo", Visuals.GlowSprite, Love, 25);
                heart = Fx.MakeSprite("JJK_LoveHeart", sprite ?? Visuals.DotSprite,
                                      sprite != null ? UnityEngine.Color.white : Love, 26);
            }
            if (heart == null) return;
            heart.enabled = halo.enabled = show;
            if (!show) return;

            float r = Players.Radius(player);
            bool ready = frac >= 0.999f;
            // A full meter pulses the size between 1 and 1.18.
            float beat = ready ? 1f + 0.18f * UnityEngine.Mathf.Abs(UnityEngine.Mathf.Sin(UnityEngine.Time.time * 7f)) : 1f;
            // Size grows with the meter: half full gives 0.29 before the pulse.
            float size = UnityEngine.Mathf.Lerp(0.16f, 0.42f, frac) * beat;
            UnityEngine.Vector2 p = (UnityEngine.Vector2)transform.position + UnityEngine.Vector2.up * (r + 0.75f);
            heart.transform.position = new UnityEngine.Vector3(p.x, p.y, 0f);
            heart.transform.localScale = new UnityEngine.Vector3(size, size, 1f);
            // Only alpha changes, from 0.45 to 1, so the sprite's own tint stays.
            heart.color = new UnityEngine.Color(heart.color.r, heart.color.g, heart.color.b, UnityEngine.Mathf.Lerp(0.45f, 1f, frac));
            halo.transform.position = heart.transform.position;
            halo.transform.localScale = new UnityEngine.Vector3(size * 2.8f, size * 2.8f, 1f);
            // The halo glows at 0.55 when ready, otherwise at 0.25 × frac.
            halo.color = new UnityEngine.Color(Love.r, Love.g, Love.b, ready ? 0.55f : 0.25f * frac);
        }

        void OnDisable()
        {
            if (heart != null) heart.enabled = false;
            if (halo  != null) halo.enabled  = false;
        }

        void OnDestroy()
        {
            PointReset.Remove(this);
            if (heart != null) UnityEngine.Object.Destroy(heart.gameObject);
            if (halo  != null) UnityEngine.Object.Destroy(halo.gameObject);
        }

        // ---------------------------------------------------------- RPCs
        [UnboundRPC]
        public static void RPCA_PureLove(int casterID, int targetID, float dx, float dy)
        {
            Player caster = JJKCards.Util.Players.ById(casterID);

            // Empty the caster's meter on every client so no copy fires a second time.
            PureLoveEffect fx = caster != null ? caster.GetComponent<PureLoveEffect>() : null;
            // Zeroed on every client, so no copy of the meter can fire again.
            if (fx != null) fx.Meter = 0f;

            // Rika manifests on every client.
            JJKCards.Util.Sfx.Play("rika", 1f, UnityEngine.Random.Range(0.96f, 1.04f));
            if (caster != null && BodyVisibility.Visible(caster))
            {
                UnityEngine.Vector2 cp = caster.transform.position;
                // Her actual strike animation when she is available. The FX-only fallback keeps
                // the effect readable if the character visual has already been destroyed.
                var rika = caster.GetComponent<RikaEffect>();
                UnityEngine.Vector2 strikeDir = new UnityEngine.Vector2(dx, dy);
                float faceX = dx < 0f ? -1f : 1f;
                // The effect-only manifestation is used when there is no RikaEffect or
                // PlayStrikeVisual returns false, placed behind the caster according to the sign
                // of dx.
                if (rika == null || !rika.PlayStrikeVisual(strikeDir))
                    Shiki.ShikiFx.Manifest("rika", "manifest", 1.1f, cp + new UnityEngine.Vector2(-faceX, 0.95f), faceX, 0.9f, 10);
                Fx.Ring(cp, 0.3f, 3.2f, Love, 0.35f);
                for (int i = 0; i < 5; i++) Fx.Star(cp + UnityEngine.Random.insideUnitCircle * 1.4f,
                                                    UnityEngine.Random.Range(0.35f, 0.7f), Love, 0.45f);
                FxPopup.Show(cp + UnityEngine.Vector2.up * 1.6f, "txt_purelove", 4f,
                             new UnityEngine.Color(1f, 0.7f, 0.85f, 1f), 1.3f, 1f);
            }

            // The flash, slashes and burst play on the target for every client.
            Player target = JJKCards.Util.Players.ById(targetID);
            // Target effects only show when the target exists and is visible.
            if (target == null || !BodyVisibility.Visible(target)) return;
            UnityEngine.Vector2 tp = target.transform.position;
            float r = JJKCards.Util.Players.Radius(target);
            Fx.Flash(tp, r * 7f, new UnityEngine.Color(Curse.r, Curse.g, Curse.b, 0.85f), 0.30f);
            Fx.Flash(tp, r * 4f, new UnityEngine.Color(1f, 0.55f, 0.8f, 0.6f), 0.18f);
            // Three of her slashes — the deep black one first, the pink line over the top.
            for (int i = 0; i < 3; i++)
            {
                // Slashes are offset for i-1 = -1, 0, 1, spread diagonally across the target.
                UnityEngine.Vector2 ox = new UnityEngine.Vector2((i - 1) * r * 0.9f, (i - 1) * r * 0.25f);
                Fx.Slash(tp + ox, -60f + (i - 1) * 6f, r * 7.5f, new UnityEngine.Color(0.08f, 0.02f, 0.10f, 0.95f), 0.45f, 21);
                Fx.Slash(tp + ox, -60f + (i - 1) * 6f, r * 6f, new UnityEngine.Color(1f, 0.6f, 0.85f, 0.9f), 0.35f, 22);
            }
            Fx.Ring(tp, 0.4f, r * 6f, Love, 0.35f);
            Fx.Sparks(tp, new UnityEngine.Vector2(dx, dy), 100f, 14, 6f, 16f,
                      new UnityEngine.Color(0.9f, 0.3f, 0.65f, 1f), 0.4f, 0.15f);
            // Game-feel kick along the strike direction, scaled by 2.5.
            GamefeelManager.GameFeel(new UnityEngine.Vector2(dx, dy) * 2.5f);
        }
    }
}
