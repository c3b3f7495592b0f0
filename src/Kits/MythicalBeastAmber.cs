/*
 * Gives the carrier on-hit effects and a transformation triggered by low health, with every
 * visible result mirrored on all clients through RPCs keyed by player id. Each fired round gets an
 * AmberBullet that records whether the beast was out at fire time. Each hit charges the target
 * through Charged's RPC and, while active, also shocks it, subject to a per-target cooldown.
 * Update runs the triggers only on the local client: the transformation fires once per point, then
 * an aura pulse damages nearby enemies on a timer. RPCA_Amber sets activeUntil and usedThisPoint
 * on every client so Active agrees everywhere, and ResetPoint clears that state between points.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    // MYTHICAL BEAST AMBER.
    //   Every round the carrier lands charges the body it hits.
    //   The transformation, once per point, below a fraction of max health: for a few
    //   seconds the carrier is active — a flash, rings and lightning around the body and the
    //   "Mythical Beast Amber" popup. While active, each hit also shocks the target (with a
    //   per-target cooldown) and an aura pulse damages enemies close by.
    public class KashimoEffect : Technique, IBulletSetup, IBulletHit, IPointReset
    {
        /// <summary>
        /// False once activeUntil passes, and also at once whenever the technique is nullified or
        /// the carrier is not alive, without touching activeUntil.
        /// </summary>
        internal bool Active => Time.time < activeUntil && !Nullified && Alive;

        private float activeUntil;
        private float auraTimer;
        private float fxTimer;
        /// <summary>
        /// Keys are player ids; each value is the Time.time at which that target can next be
        /// shocked.
        /// </summary>
        private readonly Dictionary<int, float> shockReady = new Dictionary<int, float>(); // per-target: their next shock
        private bool usedThisPoint;
        private SpriteRenderer aura;

        internal static readonly Color Arc = new Color(0.55f, 0.85f, 1f, 1f);
        internal static readonly Color AmberGold = new Color(1f, 0.72f, 0.25f, 1f);

        /// <summary>
        /// A null player or a body without this component counts as inactive.
        /// </summary>
        internal static bool IsActive(Player p)
        {
            KashimoEffect k = p != null ? p.GetComponent<KashimoEffect>() : null;
            return k != null && k.Active;
        }

        protected override void Awake()
        {
            base.Awake();
            PointReset.Add(this);
        }

        private void OnDestroy()
        {
            PointReset.Remove(this);
            if (aura != null)
                UnityEngine.Object.Destroy(aura.gameObject);
        }

        /// <summary>
        /// Ends a running transformation and hides the aura, but leaves usedThisPoint set, so
        /// re-enabling within the same point cannot trigger it again.
        /// </summary>
        private void OnDisable()
        {
            activeUntil = 0f;
            if (aura != null)
                aura.enabled = false;
        }

        public void ResetPoint()
        {
            usedThisPoint = false;
            activeUntil = 0f;
            shockReady.Clear();
        }

        // --- Every round off the barrel carries the carrier's trace (AmberBullet). ---
        public void OnBulletSetup(GameObject bullet, bool ownerCopy)
        {
            if (Nullified)
                return;
            // Reuses an existing AmberBullet instead of stacking a second one on the round.
            AmberBullet trace = bullet.GetComponent<AmberBullet>() ?? bullet.AddComponent<AmberBullet>();
            trace.Setup(player, Active);
        }

        // --- The touch: every body a round hits takes the charge; while the beast is out,
        // it is also shocked (cooldown-limited per target). ---
        public void OnBulletHit(Player target, float dealt, Vector2 vel, Vector2 point)
        {
            if (Nullified)
                return;
            float seconds = Mathf.Max(0f, Plugin.AmberChargeSeconds.Value);
            // Applied locally first, then sent to the others, so every client charges the same
            // body by id.
            Charged.RPCA_Charge(target.playerID, seconds);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(Charged), nameof(Charged.RPCA_Charge), target.playerID, seconds);
            if (Once.First("amberchargehit"))
                Plugin.Log?.LogInfo($"Mythical Beast Amber: first charged enemy (player {target.playerID}).");

            if (!Active) // the shock only strikes while the beast is out
                return;
            float ready;
            // A target with no entry passes. With a 0.5 s cooldown and a shock at t=10, ready
            // becomes 10.5: a hit at 10.3 is skipped, and one at 10.6 shocks again.
            if (shockReady.TryGetValue(target.playerID, out ready) && Time.time < ready)
                return;
            shockReady[target.playerID] = Time.time + Mathf.Max(0.1f, Plugin.AmberShockCooldown.Value);
            MangaHit.Lock(target, "amber", Mathf.Max(0f, Plugin.AmberShock.Value));
            RPCA_AmberShock(player.playerID, target.playerID);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(KashimoEffect), nameof(RPCA_AmberShock), player.playerID, target.playerID);
        }

        // --- The two triggers: the transformation (once per point, below the health fraction)
        // and, while the beast is out, the aura pulse. ---
        private void Update()
        {
            DrawAura();
            if (!IsLocal || !Alive)
                return;
            // Both health values must be positive, and the fraction is clamped to 0.05–0.95. With
            // 100 max HP and a setting of 0.3, it fires at 30 HP or below; a setting of 0.99 still
            // waits for 95 HP.
            if (!usedThisPoint && !Nullified && data.maxHealth > 0f && data.health > 0f
                && data.health <= data.maxHealth * Mathf.Clamp(Plugin.AmberHealthFraction.Value, 0.05f, 0.95f))
            {
                // Set locally before the RPC so later frames cannot fire it again; RPCA_Amber sets
                // it again on every client.
                usedThisPoint = true;
                float seconds = Mathf.Clamp(Plugin.AmberSeconds.Value, 0.5f, 6f);
                RPCA_Amber(player.playerID, seconds);
                if (Players.Networked)
                    NetworkingManager.RPC_Others(typeof(KashimoEffect), nameof(RPCA_Amber), player.playerID, seconds);
                if (Once.First("amber"))
                    Plugin.Log?.LogInfo($"Mythical Beast Amber: first transformation (player {player.playerID}, {data.health:0}/{data.maxHealth:0} HP).");
            }

            if (!Active)
                return;
            auraTimer -= TimeHandler.deltaTime;
            if (auraTimer > 0f)
                return;
            // Reset to the interval rather than added to it, so a long frame delays the next pulse
            // instead of catching up.
            auraTimer = Mathf.Max(0.05f, Plugin.AmberAuraInterval.Value);
            float radius = Mathf.Max(0.5f, Plugin.AmberAuraRadius.Value);
            float damage = Mathf.Max(0f, Plugin.AmberAuraDamage.Value);
            // With zero damage the scan is skipped, but the timer has already been reset.
            if (damage <= 0f || PlayerManager.instance == null)
                return;
            foreach (Player p in PlayerManager.instance.players)
            {
                if (!IsEnemy(p) || !p.gameObject.activeInHierarchy)
                    continue;
                Vector2 delta = (Vector2)p.transform.position - (Vector2)transform.position;
                // Measured from centre to centre plus the target's radius, so a body that only
                // touches the edge is hit; the direction passed is the raw delta, not normalized.
                if (delta.magnitude <= radius + Players.Radius(p))
                    HitPlayer(p, delta, damage, 120f, 0.1f);
            }
        }

        /// <summary>
        /// Runs on every client, ahead of the local check in Update, because Active is mirrored by
        /// the RPC. The sprite is made the first time it is shown, then kept and toggled; OnDestroy
        /// removes it.
        /// </summary>
        private void DrawAura()
        {
            bool show = Active && BodyVisibility.Visible(player);
            if (aura == null)
            {
                if (!show)
                    return;
                aura = Fx.MakeSprite("JJK_AmberAura", Visuals.GlowSprite, new Color(Arc.r, Arc.g, Arc.b, 0.55f), 12);
            }
            aura.enabled = show;
            if (!show)
                return;
            float r = Players.Radius(player);
            aura.transform.position = transform.position;
            // The size swings 12% either way around five body radii.
            float s = r * 5f * (1f + 0.12f * Mathf.Sin(Time.time * 37f)); // a fast pulse
            aura.transform.localScale = new Vector3(s, s, 1f);
            // The phase flips every 1/18 s, switching the color between the blue arc and the gold.
            aura.color = Mathf.Repeat(Time.time * 9f, 1f) < 0.5f
                ? new Color(Arc.r, Arc.g, Arc.b, 0.55f)
                : new Color(AmberGold.r, AmberGold.g, AmberGold.b, 0.45f); // flickering between blue and gold

            fxTimer -= Time.deltaTime;
            if (fxTimer > 0f)
                return;
            fxTimer = 0.07f;
            Vector2 c = transform.position;
            Fx.Lightning(c + UnityEngine.Random.insideUnitCircle * r,
                         c + UnityEngine.Random.insideUnitCircle.normalized * r * 2.2f,
                         4, 0.35f, 0.06f, Arc, Color.white, 0.08f);
            // On about half of the 0.07 s steps, no arcs are drawn toward enemies.
            if (PlayerManager.instance == null || UnityEngine.Random.value > 0.5f)
                return;
            float reach = Mathf.Max(0.5f, Plugin.AmberAuraRadius.Value);
            foreach (Player p in PlayerManager.instance.players)
            {
                if (!IsEnemy(p) || !BodyVisibility.Visible(p))
                    continue;
                if (((Vector2)p.transform.position - c).magnitude <= reach + Players.Radius(p))
                    Fx.Lightning(c, p.transform.position, 6, 0.5f, 0.07f, Arc, Color.white, 0.09f);
            }
        }

        // --- RPCs (every client sees the transformation and the shocks). ---
        [UnboundRPC]
        public static void RPCA_Amber(int ownerID, float seconds)
        {
            Player p = Players.ById(ownerID);
            KashimoEffect k = p != null ? p.GetComponent<KashimoEffect>() : null;
            if (k == null)
                return;
            // Setting these here is what makes the once-per-point lock and Active hold on clients
            // that did not trigger the transformation.
            k.usedThisPoint = true;
            k.activeUntil = Time.time + seconds;
            Sfx.Play("amber", 1f, 1f); // everyone hears it, wherever they are
            // A hidden body still gets the state change and the sound, but no flash, rings or
            // popup.
            if (!BodyVisibility.Visible(p))
                return;
            Vector2 at = p.transform.position;
            Fx.Flash(at, 7f, new Color(0.8f, 0.95f, 1f, 0.95f), 0.25f);
            Fx.Ring(at, 0.5f, 8f, Arc, 0.4f);
            Fx.Ring(at, 0.3f, 5f, AmberGold, 0.3f);
            for (int i = 0; i < 6; i++)
            {
                // Six bolts spaced 60 degrees apart cover the full circle.
                float a = i * 60f * Mathf.Deg2Rad;
                Fx.Lightning(at, at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 5f, 6, 0.8f, 0.1f, Arc, Color.white, 0.25f);
            }
            FxPopup.Show(at + Vector2.up * 2.2f, "txt_amber", 6f, AmberGold, 1.3f, 1f, 0f);
            GamefeelManager.GameFeel(Vector2.up * 2f);
        }

        [UnboundRPC]
        public static void RPCA_AmberShock(int ownerID, int targetID)
        {
            Player owner = Players.ById(ownerID);
            Player target = Players.ById(targetID);
            // Visuals only: the shock itself was applied by MangaHit.Lock on the client whose
            // round hit.
            if (owner == null || target == null || !BodyVisibility.Visible(target))
                return;
            Sfx.Play("nue", 0.45f, 1.5f);
            Vector2 to = target.transform.position;
            Fx.Lightning(to + new Vector2(UnityEngine.Random.Range(-1f, 1f), 5f), to, 7, 0.6f, 0.08f, Arc, Color.white, 0.18f);
            Fx.Flash(to, 2.2f, new Color(0.8f, 0.95f, 1f, 0.9f), 0.12f);
        }
    }
}
