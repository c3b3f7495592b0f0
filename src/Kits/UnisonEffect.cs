using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    // ---------- Unison Black Flash ----------

    /// <summary>Swapping with an enemy sets up a combo: the next bullet that hits an enemy deals a large bonus and they take a Black Flash.</summary>
    public class UnisonEffect : Technique, IPointReset
    {
        /// <summary>Unison's signature amber gold.</summary>
        internal static readonly Color Gold = new Color(1f, 0.80f, 0.32f, 1f);
        private float armedUntil;
        private float nextSpark;

        /// <summary>
        /// Dead or nullified players are never armed, even inside the window.
        /// </summary>
        internal bool Armed => Time.time < armedUntil && Alive && !Nullified;

        protected override void Awake()
        {
            base.Awake();
            PointReset.Add(this);
        }

        private void OnDestroy() { PointReset.Remove(this); }

        /// <summary>
        /// Clearing the window here and on disable keeps a setup from carrying over to the next
        /// point.
        /// </summary>
        public void ResetPoint() { armedUntil = 0f; }
        private void OnDisable() { armedUntil = 0f; }

        /// <summary>After a swap: arm Unison when the swapped player is an enemy.</summary>
        internal static void OnSwap(Player owner, Player target)
        {
            UnisonEffect unison = owner != null ? owner.GetComponent<UnisonEffect>() : null;
            // Only the owner's client decides to arm. The result reaches every client through the
            // message below.
            if (unison == null || target == null || !unison.IsLocal || !unison.Alive || unison.Nullified) return;
            if (!unison.IsEnemy(target)) return;

            // The window is sent as a length, and each client adds it to its own clock.
            float window = Mathf.Clamp(Plugin.UnisonWindow.Value, 0.3f, 10f);
            RPCA_UnisonArm(owner.playerID, window);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(UnisonEffect), nameof(RPCA_UnisonArm), owner.playerID, window);
        }

        /// <summary>Called on the CASTER for every bullet hit: if armed and the target is an enemy, fire the combo hit.</summary>
        internal void OnBulletHit(Player target, float dealt, Vector2 vel)
        {
            if (!IsLocal || !Armed || !IsEnemy(target) || dealt <= 0f) return;
            // Cleared before the hit so the combo fires at most once per swap.
            armedUntil = 0f; // the setup is spent — one combo per swap

            // E.g. 20 damage dealt and a bonus of 1.5 adds 30 damage.
            float bonus = dealt * Mathf.Max(0f, Plugin.UnisonBonus.Value);
            // If the bullet has barely any velocity, the direction runs from the caster to the
            // target, and from there falls back to straight up.
            Vector2 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : ((Vector2)target.transform.position - (Vector2)transform.position);
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector2.up;
            HitPlayer(target, (dir + Vector2.up * 0.2f).normalized, bonus,
                Mathf.Max(0f, Plugin.UnisonKnockback.Value), 0.45f);

            // Every Unison combo hit counts toward Divergent Fist (when that card is held).
            DivergentEffect divergent = GetComponent<DivergentEffect>();
            if (divergent != null) divergent.AddFlashStreak();
            if (Once.First("unison"))
                Plugin.Log?.LogInfo($"Unison Black Flash: first flash (+{bonus:0.#} damage on player {target.playerID}).");

            Vector2 hitPos = target.transform.position;
            RPCA_Unison(player.playerID, target.playerID, hitPos.x, hitPos.y, dir.x, dir.y);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(UnisonEffect), nameof(RPCA_Unison), player.playerID, target.playerID, hitPos.x, hitPos.y, dir.x, dir.y);
        }

        private void Update()
        {
            if (!Armed || Time.time < nextSpark) return;
            if (!BodyVisibility.Visible(player)) return; // follows the body's visibility
            // At most one spark every 0.06 seconds.
            nextSpark = Time.time + 0.06f;

            float radius = Players.Radius(player);
            Vector2 center = transform.position;
            // The normalized random vector puts sparks on a ring 0.9 to 1.3 body radii out.
            Vector2 at = center + UnityEngine.Random.insideUnitCircle.normalized * radius * UnityEngine.Random.Range(0.9f, 1.3f);
            bool black = UnityEngine.Random.value < 0.5f;
            // Black or red sparks crackle round the player, with an occasional gold ring.
            Fx.Spark(at, (at - center).normalized * UnityEngine.Random.Range(1.5f, 3.5f), 0.14f,
                black ? new Color(0.05f, 0f, 0.02f, 0.95f) : new Color(DivergentEffect.FlashRed.r, DivergentEffect.FlashRed.g, DivergentEffect.FlashRed.b, 0.9f), 0.3f);
            if (UnityEngine.Random.value < 0.25f)
                Fx.Ring(center, radius * 1.1f, radius * 2f, new Color(Gold.r, Gold.g, Gold.b, 0.35f), 0.25f);
        }

        /// <summary>Everywhere: the combo arms (swapper side).</summary>
        [UnboundRPC]
        public static void RPCA_UnisonArm(int playerID, float seconds)
        {
            Player caster = Players.ById(playerID);
            UnisonEffect unison = caster != null ? caster.GetComponent<UnisonEffect>() : null;
            // A dead caster is never armed.
            if (unison == null || caster.data == null || caster.data.dead) return;
            unison.armedUntil = Time.time + seconds;
            if (Once.First("unisonarm"))
                Plugin.Log?.LogInfo($"Unison Black Flash: first combo set up (player {playerID}, {seconds:0.#}s).");

            Sfx.Play("charge", 0.5f, 1.5f);
            if (!BodyVisibility.Visible(caster)) return; // hidden body: sound only
            Vector2 at = caster.transform.position;
            Fx.Ring(at, 0.3f, 3f, Gold, 0.3f);
            Fx.Ring(at, 3.2f, 0.6f, new Color(DivergentEffect.FlashRed.r, DivergentEffect.FlashRed.g, DivergentEffect.FlashRed.b, 0.8f), 0.3f);
        }

        /// <summary>Everywhere: the combo lands — an amber flashbang followed by the shared Black Flash.</summary>
        [UnboundRPC]
        public static void RPCA_Unison(int casterID, int targetID, float x, float y, float dx, float dy)
        {
            Player caster = Players.ById(casterID);
            UnisonEffect unison = caster != null ? caster.GetComponent<UnisonEffect>() : null;
            // Disarms on every client, which stops the armed sparks everywhere.
            if (unison != null) unison.armedUntil = 0f;

            // The Black Flash runs before the visibility check, so a hidden target still gets it.
            DivergentEffect.RPCA_BlackFlash(targetID, x, y, dx, dy); // the shared Black Flash

            Sfx.Play("unison", 1f, UnityEngine.Random.Range(0.97f, 1.03f));

            Player target = Players.ById(targetID);
            if (target != null && !BodyVisibility.Visible(target)) return; // hidden target: sound only

            Vector2 t = target != null ? (Vector2)target.transform.position : new Vector2(x, y);
            Vector2 d = new Vector2(dx, dy);
            Fx.Flash(t, 8f, new Color(1f, 0.85f, 0.4f, 0.55f), 0.25f);   // amber wash, slower fade
            Fx.Ring(t, 0.6f, 9f, Gold, 0.4f);
            Fx.Ring(t, 0.4f, 6.5f, new Color(0.05f, 0f, 0.02f, 0.9f), 0.35f);

            // Jagged amber/black bolts crackle off the hit, away from its travel direction.
            Color gold = new Color(Gold.r, Gold.g, Gold.b, 0.9f);
            Color dark = new Color(0.02f, 0f, 0.01f, 1f);
            float heading = Mathf.Atan2(d.y, d.x);
            for (int i = 0; i < 4; i++)
            {
                // The four bolts fan out behind the hit at -0.9, -0.3, 0.3 and 0.9 radians, each
                // with ±0.2 of jitter.
                float angle = heading + Mathf.PI + (i - 1.5f) * 0.6f + UnityEngine.Random.Range(-0.2f, 0.2f);
                Vector2 tip = t + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * UnityEngine.Random.Range(2.5f, 4.5f);
                Fx.Lightning(t, tip, 6, 0.5f, 0.12f, gold, dark, 0.3f);
            }
            FxPopup.Show(t + Vector2.up * 1.6f, "txt_unison", 4.4f, new Color(1f, 0.9f, 0.6f, 1f), 1.1f, 0.9f, 0f);
        }
    }
}
