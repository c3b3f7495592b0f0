/*
 * JackpotEffect is a per-player component started by Begin, which GambleField.Decide calls on a
 * jackpot. While Active, it draws a pulsing aura and sparks on clients where the body is visible.
 * On the controlling client it also heals in 0.25 s steps and keeps the gun full. It ends when its
 * time runs out or when ResetPoint zeroes the end time; the component stays attached but idle.
 * GambleField is a domain field: Configure decodes the variant into the outcome and reel symbols,
 * DrawWorld spins three reels that stop one after another, and Live calls Decide once the spin
 * ends. Live also ticks ball damage on the caster's client, and OnTick draws the per-victim ball
 * effects.
 */
using HarmonyLib;
using JJKCards.Core;
using JJKCards.Util;
using UnityEngine;

namespace JJKCards.Kits
{
    /// <summary>Gamble jackpot buff: healing, free ammo, a golden pulse. Ends when the point resets.</summary>
    public class JackpotEffect : MonoBehaviour, IPointReset
    {
        /// <summary>
        /// Needs both remaining time and a live player, so a dead player's buff reads inactive even
        /// before it expires.
        /// </summary>
        internal bool Active => Time.time < until && player != null && player.data != null && !player.data.dead;
        private Player player;
        private float until;
        private float healTimer;
        private float sparkTimer;
        private SpriteRenderer aura;
        /// <summary>
        /// Reflection accessors for Gun.gunAmmo and GunAmmo.currentAmmo. MakeRef turns a failed
        /// lookup into null, and KeepLoaded then does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Gun, GunAmmo> GunAmmoRef = MakeRef<Gun, GunAmmo>("gunAmmo");
        private static readonly AccessTools.FieldRef<GunAmmo, int> CurrentAmmoRef = MakeRef<GunAmmo, int>("currentAmmo");
        private static AccessTools.FieldRef<TO, TF> MakeRef<TO, TF>(string field) where TO : class
        {
            try { return AccessTools.FieldRefAccess<TO, TF>(field); }
            catch { return null; }
        }

        internal static void Begin(Player p, float seconds)
        {
            if (p == null) return;
            // Reuses an existing component, so a second jackpot restarts the timer instead of
            // stacking it.
            JackpotEffect comp = p.GetComponent<JackpotEffect>() ?? p.gameObject.AddComponent<JackpotEffect>();
            comp.player = p;
            // Lasts at least 0.5 s: a request for 0.2 s runs 0.5 s.
            comp.until = Time.time + Mathf.Max(0.5f, seconds);
            comp.enabled = true;
            PointReset.Add(comp);
            Sfx.Play("jackpot", 1f, 1f);
            FxPopup.Show((Vector2)p.transform.position + Vector2.up * 2.4f, "txt_jackpot", 5f, new Color(1f, 0.95f, 0.4f, 1f), 1.6f, 1.4f, 0f);
            if (Once.First("jackpot")) Plugin.Log?.LogInfo($"Idle Death Gamble: first JACKPOT (player {p.playerID}, {seconds:0.#}s).");
        }

        internal static bool IsActive(Player p)
        {
            JackpotEffect comp = p != null ? p.GetComponent<JackpotEffect>() : null;
            return comp != null && comp.Active;
        }

        /// <summary>
        /// Zeroing the end time makes Active false, so the next Update hides the aura.
        /// </summary>
        public void ResetPoint() { until = 0f; }

        private void Update()
        {
            if (!Active)
            {
                // The aura is hidden but kept for reuse by a later jackpot.
                if (aura != null) aura.enabled = false;
                return;
            }
            float dt = TimeHandler.deltaTime;
            bool visible = BodyVisibility.Visible(player);
            // The aura is created lazily on the first active frame.
            if (aura == null) aura = Fx.MakeSprite("JJK_JackpotAura", Visuals.GlowSprite, DomainEffect.NeonGreen, 11);
            aura.enabled = visible;
            if (visible)
            {
                aura.transform.position = player.transform.position;
                // Scales to five times the player radius, breathing ±12%. A radius of 1 swings
                // between 4.4 and 5.6.
                float pulse = Players.Radius(player) * 5f * (1f + 0.12f * Mathf.Sin(Time.time * 12f));
                aura.transform.localScale = new Vector3(pulse, pulse, 1f);
                aura.color = new Color(0.55f, 1f, 0.5f, 0.35f);
                sparkTimer -= dt;
                if (sparkTimer <= 0f)
                {
                    // Emits one star every 0.07 s, and only while the body is visible.
                    sparkTimer = 0.07f;
                    Fx.Star((Vector2)player.transform.position + UnityEngine.Random.insideUnitCircle * 1.4f, 0.5f,
                        UnityEngine.Random.value < 0.5f ? new Color(1f, 0.9f, 0.3f, 1f) : DomainEffect.NeonGreen, 0.35f);
                }
            }
            // Healing and ammo run only on the client that controls this player; the aura above
            // runs everywhere.
            if (!Players.IsLocal(player.data)) return;
            healTimer -= dt;
            if (healTimer <= 0f)
            {
                // Each 0.25 s tick sends a quarter of the per-second setting. A setting of 20
                // heals 5 per tick, or 20 per second. Ticks at full health send nothing.
                healTimer = 0.25f;
                if (player.data.health < player.data.maxHealth)
                    HealNet.Send(player, Mathf.Max(0f, Plugin.GambleJackpotHeal.Value) * 0.25f);
            }
            KeepLoaded();
        }

        private void KeepLoaded()
        {
            Gun gun = player.data.weaponHandler != null ? player.data.weaponHandler.gun : null;
            if (gun == null || GunAmmoRef == null || CurrentAmmoRef == null) return;
            GunAmmo ammo = GunAmmoRef(gun);
            if (ammo == null) return;
            // Does nothing when the magazine is full and no reload is running. Otherwise it
            // refills to maxAmmo, cancels the reload and redraws the ammo display.
            if (CurrentAmmoRef(ammo) >= ammo.maxAmmo && !gun.isReloading) return;
            CurrentAmmoRef(ammo) = ammo.maxAmmo;
            gun.isReloading = false;
            ammo.ReDrawTotalBullets();
            if (Once.First("jackpotammo")) Plugin.Log?.LogInfo("Idle Death Gamble: first jackpot reload skipped (infinite ammo).");
        }

        private void OnDestroy()
        {
            // Unregisters from point resets and destroys the aura, which was created as its own
            // object.
            PointReset.Remove(this);
            if (aura != null) Destroy(aura.gameObject);
        }
    }

    /// <summary>Idle Death Gamble field: three reels spin and stop one by one on either a jackpot (the jackpot buff) or a miss (a partial refund). Balls drop on those inside and hurt.</summary>
    public class GambleField : DomainField
    {
        private readonly SpriteRenderer[] reelFrames = new SpriteRenderer[3];
        private readonly SpriteRenderer[] reelBalls = new SpriteRenderer[3];
        /// <summary>
        /// The ReelColors index each reel lands on.
        /// </summary>
        private readonly int[] finalReel = new int[3];
        /// <summary>
        /// Indexes 0 to 2 are miss symbols. Index 3 is the gold jackpot symbol, shown only during
        /// the spin or on a jackpot.
        /// </summary>
        private static readonly Color[] ReelColors = { new Color(1f, 0.25f, 0.3f, 1f), new Color(0.3f, 0.6f, 1f, 1f), new Color(0.45f, 1f, 0.45f, 1f), new Color(1f, 0.85f, 0.25f, 1f) };
        private bool jackpot, decided;
        private int reach;
        private float ballTimer, lastClink;

        protected override Color Tint => DomainEffect.NeonGreen;
        protected override string NameSprite => "dn_gamble";
        protected override string OpenSound => "jackpot";

        protected override void Configure(float open, float linger, int variant)
        {
            // Bit 0 of variant picks the jackpot, and bits 1 and 2 give reach, from 0 to 3.
            jackpot = (variant & 1) != 0;
            reach = (variant >> 1) & 3;
            // A jackpot lands all reels on 3. A miss lands them on reach % 3, (reach + 1) % 3 and
            // (reach + 4) % 3. With reach 0 that gives 0, 1, 1: reels two and three always match
            // and reel one differs, so a miss never shows three alike.
            for (int k = 0; k < 3; k++) finalReel[k] = jackpot ? 3 : (reach + k * (k == 2 ? 2 : 1)) % 3;
        }

        protected override void BuildWorld()
        {
            AddDisc(Visuals.DotSprite, new Color(0.02f, 0.06f, 0.03f, 0.6f), 2, 1f, 0f, 0f);
            AddDisc(Fx.Sprite("dw_gamble", 0.5f, 0.5f), new Color(1f, 1f, 1f, 0.7f), 3, 1f, 0f, 0.015f);
            for (int k = 0; k < 3; k++)
            {
                reelFrames[k] = Own("JJK_GambleReel", Fx.Sprite("dm_reel", 0.5f, 0.5f) ?? Fx.FrameSprite, new Color(1f, 1f, 1f, 0.95f), 9);
                reelBalls[k] = Own("JJK_GambleSymbol", Fx.Sprite("dm_ball", 0.5f, 0.5f) ?? Visuals.DotSprite, Color.white, 10);
            }
        }

        /// <summary>
        /// The sure-hit delay is capped at 0.35 s and the spin lasts at least 0.2 s. A delay of 1
        /// with a spin of 2 gives 2.35.
        /// </summary>
        private float SpinEnd => Mathf.Min(0.35f, Plugin.DomainSureHitDelay.Value) + Mathf.Max(0.2f, Plugin.GambleSpinSeconds.Value);

        protected override void DrawWorld(float k, float dt)
        {
            float fade = Fade;
            float size = Mathf.Max(1.6f, radius * 0.11f);
            for (int a = 0; a < 3; a++)
            {
                SpriteRenderer frame = reelFrames[a];
                SpriteRenderer ball = reelBalls[a];
                if (frame == null || ball == null) continue;
                // The reels are spaced 1.15 reel sizes apart, raised 0.55 radius above the centre,
                // and scaled by the open progress k.
                Vector2 pos = center + new Vector2((a - 1) * size * 1.15f, radius * 0.55f) * k;
                frame.transform.position = ball.transform.position = pos;
                frame.transform.localScale = new Vector3(size * k, size * k, 1f);
                frame.color = new Color(1f, 1f, 1f, 0.95f * fade);
                // Reels stop 0.18 s apart from left to right, with the right reel stopping at
                // SpinEnd. With SpinEnd 2.35, they stop at 1.99, 2.17 and 2.35.
                float stop = SpinEnd - (2 - a) * 0.18f;
                // While spinning, each reel cycles through all four colours about 22 times a
                // second, offset per reel so they do not flash in step.
                int symbol = age < stop ? Mathf.FloorToInt(age * 22f + a * 1.7f) % 4 : finalReel[a];
                // A stopped reel pulses only after a jackpot has been decided.
                float scale = size * 0.55f * k * (age >= stop && decided && jackpot ? 1f + 0.15f * Mathf.Sin(age * 20f) : 1f);
                ball.transform.localScale = new Vector3(scale, scale, 1f);
                Color tint = ReelColors[symbol];
                ball.color = new Color(tint.r, tint.g, tint.b, fade);
            }
        }

        protected override void Live(float dt)
        {
            // Runs before the CasterClient check, so Decide happens on every client running Live.
            // The decided flag keeps it to once.
            if (!decided && age >= SpinEnd) Decide();
            if (!CasterClient) return;
            ballTimer -= dt;
            if (ballTimer > 0f) return;
            // Adds the interval instead of resetting the timer, which keeps the cadence steady
            // despite frame overshoot. The interval is at least 0.05 s.
            ballTimer += Mathf.Max(0.05f, Plugin.GambleBallInterval.Value);
            SureHit.Tick(caster, Victims(), Plugin.GambleBallDamage.Value, 0f, 0);
        }

        private void Decide()
        {
            decided = true;
            if (jackpot)
            {
                JackpotEffect.Begin(caster, Plugin.GambleJackpotSeconds.Value);
                Fx.Flash(center, radius * 1.6f, new Color(1f, 0.95f, 0.5f, 0.6f), 0.4f);
                for (int a = 0; a < 24; a++) Fx.Star(RandomInside(0.9f), 1.2f, a % 2 == 0 ? new Color(1f, 0.9f, 0.3f, 1f) : DomainEffect.NeonGreen, 0.6f);
            }
            else
            {
                Sfx.Play("buzzer", 0.6f, 1.1f);
                FxPopup.Show(center + Vector2.up * radius * 0.35f, "txt_miss", 3.5f, new Color(0.85f, 0.85f, 0.85f, 1f), 1.2f, 0.8f, 0f);
                // A miss returns part of the cost through DomainEffect.Refund.
                DomainEffect.Refund(caster, Plugin.GambleMissRefund.Value);
                if (Once.First("gamblemiss")) Plugin.Log?.LogInfo($"Idle Death Gamble: first miss (player {casterID}, reach {reach}).");
            }
        }

        internal override void OnTick(Player p, int variant, bool countered)
        {
            // lastClink belongs to the field, so many victims ticking together produce at most one
            // clink every 0.1 s.
            if (Time.time - lastClink > 0.1f)
            {
                lastClink = Time.time;
                Sfx.Play("clink", 0.4f, UnityEngine.Random.Range(0.9f, 1.3f));
            }
            if (!BodyVisibility.Visible(p)) return;
            Vector2 at = p.transform.position;
            // Each ball falls from 5 to 8 units above the victim and up to 3 units to either side.
            Vector2 top = at + new Vector2(UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(5f, 8f));
            Sprite ball = Fx.Sprite("dm_ball", 0.5f, 0.5f) ?? Visuals.DotSprite;
            Fx.Beam(top, at, 0.12f, new Color(0.85f, 0.9f, 0.95f, 0.6f), 0.12f, 26);
            Fx.Spawn(ball, at + UnityEngine.Random.insideUnitCircle * 0.4f, 0f, 0.5f, 0.35f, new Color(0.9f, 0.92f, 0.98f, 1f), 0.2f, 28);
            Fx.Sparks(at, Vector2.up, 120f, 3, 3f, 7f, new Color(0.9f, 1f, 0.9f, 0.9f), 0.2f, 0.08f);
        }
    }
}
