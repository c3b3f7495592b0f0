/*
 * Runs the gravity domain. While live it pulls each locally owned target inside it downward every
 * frame. On the caster's client it deals an opening slam, then crush damage on a fixed interval
 * through SureHit. OnTick draws per-target feedback and, for the slam case, throws the target
 * downward. When the domain closes naturally with the Uzumaki variant bit set, the caster's held
 * spirits are spent as beams from the center to each trapped target, followed by one damage pass.
 */
using UnityEngine;
using UnboundLib;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    /// <summary>Nanami - Womb: crushing gravity, an opening slam and periodic crush damage.</summary>
    public class WombField : DomainField
    {
        private float crush, slam, timer;
        private bool uzumaki;
        protected override Color Tint => DomainEffect.WombViolet;
        protected override string NameSprite => "dn_womb";
        protected override string OpenSound => "gravity";
        protected override void Configure(float crushDamage, float slamDamage, int variant)
        {
            crush = Mathf.Max(0f, crushDamage); slam = Mathf.Max(0f, slamDamage);
            // Bit 0 of variant enables the spirit finale on close.
            uzumaki = (variant & 1) != 0;
        }
        protected override void BuildWorld()
        {
            AddDisc(Visuals.DotSprite, new Color(0.05f, 0.01f, 0.08f, 0.66f), 2, 1f, 0f, 0f);
            AddDisc(Fx.Sprite("dw_womb"), new Color(0.85f, 0.65f, 1f, 0.65f), 3, 1f, -20f, 0f);
            AddDisc(Fx.Sprite("dw_womb"), new Color(0.5f, 0.3f, 0.8f, 0.4f), 3, 0.55f, 34f, 0f);
        }
        protected override void OnLive()
        {
            if (!CasterClient) return;
            // Passes 1 here against 0 for the periodic crush; OnTick treats 1 as the slam case.
            SureHit.Tick(caster, Victims(), slam, 0f, 1);
            if (Once.First("womb")) Plugin.Log?.LogInfo($"Womb Profusion: first gravity slam ({slam:0.#} damage).");
        }

        protected override void Live(float dt)
        {
            // Gravity runs on every client for the players it owns; the damage below runs only on
            // the caster's client.
            Press(dt);
            if (!CasterClient) return;
            timer -= dt;
            if (timer > 0f) return;
            // Adding the interval instead of assigning it keeps the cadence steady after a long
            // frame; timer starts at 0, so the first crush lands on the first live frame. The
            // interval is floored at 0.05.
            timer += Mathf.Max(0.05f, Plugin.WombCrushInterval.Value);
            SureHit.Tick(caster, Victims(), crush, 0f, 0);
        }

        /// <summary>Crushing gravity on every affectable target inside, every frame.</summary>
        private void Press(float dt)
        {
            if (PlayerManager.instance == null) return;
            float g = Mathf.Max(0f, Plugin.WombGravity.Value);
            foreach (Player p in PlayerManager.instance.players)
            {
                // Each client pushes only the players it owns locally.
                if (!Players.IsLocal(p.data) || !SureHit.Affectable(caster, p) || !Contains(p)) continue;
                float h = DomainCounters.HoldFactor(p);
                if (h <= 0f) continue;
                // For example, gravity 40 with HoldFactor 1 at dt 0.02 adds 0.8 of downward
                // velocity this frame.
                Limitless.AddPlayerVelocity(p, Vector2.down * g * h * dt);
            }
        }
        internal override void OnTick(Player p, int variant, bool countered)
        {
            bool end = variant == 1;
            // The slam keeps 30 percent of horizontal speed and sets a downward speed of 30,
            // unless countered or HoldFactor is zero.
            if (end && !countered && Players.IsLocal(p.data) && DomainCounters.HoldFactor(p) > 0f)
            {
                // Reads the current velocity through the reflected field and falls back to zero if
                // either is missing.
                Vector2 v = p.data.playerVel != null && Limitless.VelocityField != null
                    ? (Vector2)Limitless.VelocityField.GetValue(p.data.playerVel) : Vector2.zero;
                Warp.SetVelocity(p, new Vector2(v.x * 0.3f, -30f));
            }
            if (end) JJKCards.Util.Sfx.Play("gravity", 0.6f, 1.2f);
            if (!BodyVisibility.Visible(p)) return;
            Vector2 pos = p.transform.position;
            float r = Players.Radius(p);
            if (end)
            {
                Fx.Spawn(Fx.Sprite("ring") ?? Visuals.GlowSprite, pos, 0, r * 6f, r * 1.5f,
                    new Color(0.8f, 0.6f, 1f, 0.95f), 0.3f, 27);
                Fx.Beam(pos + Vector2.up * 6f, pos, 0.5f, new Color(0.6f, 0.35f, 1f, 0.7f), 0.2f, 26);
            }
            else
                Fx.Spawn(Fx.Sprite("ring") ?? Visuals.GlowSprite, pos + Vector2.down * r * 0.8f, 0,
                    r * 3.5f, r * 1.2f, new Color(0.7f, 0.45f, 1f, 0.7f), 0.25f, 26);
        }

        /// <summary>Maximum bridge: Womb that closes in full releases all spirits
        /// as beams on every trapped target.</summary>
        protected override void OnClose(bool natural)
        {
            // Only a natural close of the Uzumaki variant, on the caster's client, spends the
            // spirits.
            if (!natural || !uzumaki || !CasterClient) return;
            var s = caster.GetComponent<SpiritManipulationEffect>();
            if (s == null || s.Count <= 0) return;
            int n = s.Count;
            // Spirits are zeroed before the beams; n keeps the spent count.
            s.SetCount(0);
            float dmg = Mathf.Max(0f, Plugin.UzumakiBase.Value) + Mathf.Max(0f, Plugin.UzumakiPerSpirit.Value) * n;
            foreach (Player p in Victims())
            {
                Vector2 a = center;
                Vector2 b = p.transform.position;
                // One beam per victim, from the domain center to that victim, drawn locally and
                // sent to the other clients.
                UzumakiEffect.RPCA_Uzumaki(casterID, a.x, a.y, b.x, b.y,
                    Mathf.Max(0.1f, Plugin.UzumakiWidth.Value), n);
                if (Players.Networked)
                    NetworkingManager.RPC_Others(typeof(UzumakiEffect), nameof(UzumakiEffect.RPCA_Uzumaki),
                        casterID, a.x, a.y, b.x, b.y, Mathf.Max(0.1f, Plugin.UzumakiWidth.Value), n);
            }
            // Damage is applied once to all victims, apart from the beam visuals: base 20 plus 5
            // per spirit with 4 spirits gives 40.
            SureHit.Tick(caster, Victims(), dmg, 900f, 0);
            if (Once.First("wombuzumaki"))
                Plugin.Log?.LogInfo($"Womb Profusion: first Uzumaki finale ({n} spirits, {dmg:0.#} damage).");
        }
    }
}
