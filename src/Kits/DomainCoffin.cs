using System.Collections.Generic;
using UnityEngine;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    // COFFIN OF THE IRON MOUNTAIN: a domain of mountain iron that cooks everyone inside.
    // Every body inside takes heat through the sure-hit rail; with the flames flag, the
    // caster's Disaster Flames ignite them (so the burn keeps going after they leave); a
    // geyser of fire periodically launches the bodies inside; and when the domain closes
    // naturally, a meteor falls on everyone still inside.
    public class CoffinField : DomainField
    {
        private float heat;
        private float finale;
        private float heatTimer;
        private float emberTimer;
        private bool withFlames;

        protected override Color Tint => DomainEffect.LavaOrange;
        protected override string NameSprite => "dn_coffin";
        protected override string OpenSound => "meteor";

        protected override void Configure(float a, float b, int c)
        {
            // Negative settings are clamped to 0. When the caster had no Meteor, the finale
            // arrives as 0 and no strike happens.
            heat = Mathf.Max(0f, a);
            finale = Mathf.Max(0f, b);
            // Only bit 0 is read. The caster sets it when they hold Disaster Flames.
            withFlames = (c & 1) != 0;
        }

        protected override void BuildWorld()
        {
            AddDisc(Visuals.DotSprite, new Color(0.12f, 0.02f, 0.01f, 0.62f), 2, 1f);
            AddDisc(Fx.Sprite("dw_coffin", 0.5f, 0.5f), new Color(1f, 0.9f, 0.85f, 0.7f), 3, 1f, 0f, 0.01f);
            AddDisc(Visuals.GlowSprite, new Color(1f, 0.35f, 0.05f, 0.22f), 3, 0.8f, 0f, 0.06f);
        }

        protected override void DrawWorld(float k, float dt)
        {
            // Embers start once the opening has reached 0.2 and stop while the domain closes.
            if (closing || k < 0.2f)
                return; // the embers come up once the domain stands
            emberTimer -= dt;
            if (emberTimer > 0f)
                return;
            // This makes at most one spark per frame, which is roughly 33 a second when frames are
            // shorter than 0.03s.
            emberTimer = 0.03f;
            Fx.Spark(RandomInside(0.95f), new Vector2(Random.Range(-1f, 1f), Random.Range(3f, 8f)), 0.13f,
                     new Color(1f, Random.Range(0.35f, 0.75f), 0.1f, 0.9f), 0.8f);
        }

        // --- The work, while it stands: heat through the sure-hit rail… ---
        private float geyserTimer = 0.4f;

        protected override void Live(float dt)
        {
            // Damage, ignition and launches run only on the caster's client, so each one happens
            // once. Other clients only draw the ticks.
            if (!CasterClient)
                return;
            heatTimer -= dt;
            if (heatTimer <= 0f)
            {
                // Adding the interval instead of resetting the timer keeps the cadence steady
                // across uneven frames. The 0.05s floor caps it at 20 ticks a second.
                heatTimer += Mathf.Max(0.05f, Plugin.CoffinHeatInterval.Value);
                List<Player> heated = Victims();
                SureHit.Tick(caster, heated, heat, 0f, 0);
                // With the flames flag, the caster's Disaster Flames ignite everyone inside.
                DisasterFlamesEffect flames =
                    withFlames ? caster.GetComponent<DisasterFlamesEffect>() : null;
                if (flames != null)
                    foreach (Player p in Victims())
                        flames.Ignite(p, Plugin.FlamesSeconds.Value);
            }
            // --- …and the geyser, on its own clock. ---
            geyserTimer -= dt;
            if (geyserTimer > 0f)
                return;
            // The first geyser comes 0.4s in. After that the floor keeps geysers at least 0.2s
            // apart.
            geyserTimer += Mathf.Max(0.2f, Plugin.CoffinGeyserInterval.Value);
            List<Player> under = Victims();
            // Variant 1 makes every client draw the fire column under each body hit.
            SureHit.Tick(caster, under, Plugin.CoffinGeyserDamage.Value, 0f, 1);
            foreach (Player p in under)
                if (!DomainCounters.Basket(p)) // bodies countering with the Basket are not launched
                    Launch.Send(p, Vector2.up * Plugin.CoffinGeyserLaunch.Value * Strength, 0.5f);
        }

        /// <summary>
        /// Variant 0 is the heat tick, 1 is the geyser and 2 is the finale. Hidden bodies get no
        /// effect, so the visuals do not give their position away.
        /// </summary>
        internal override void OnTick(Player p, int variant, bool countered)
        {
            if (!BodyVisibility.Visible(p))
                return;
            Vector2 at = (Vector2)p.transform.position;
            float r = Players.Radius(p);
            if (variant == 1) // the geyser: fire up and out from under them
            {
                Sfx.Play("burn", 0.8f, 0.7f);
                // The fire starts 1.2 body radii below the centre, at the feet.
                Vector2 fire = at + Vector2.down * r * 1.2f;
                Fx.Spawn(Fx.Sprite("dm_flame", 0.5f, 0.1f) ?? Visuals.GlowSprite, fire, 0f,
                         r * 1.5f, r * 5f, new Color(1f, 0.55f, 0.1f, 0.95f), 0.45f, 27);
                Fx.Sparks(fire, Vector2.up, 50f, 12, 8f, 18f,
                          new Color(1f, 0.6f, 0.15f, 0.9f), 0.5f, 0.15f);
            }
            else if (variant == 2) // the finale: a meteor falls on the body (visual only, no impact)
                MeteorFall.Spawn(caster, at, 0.22f, 1.4f, false);
            else // the body's own heat
                Fx.Spawn(Visuals.GlowSprite, at, 0f, r * 2f, r * 3.5f,
                         new Color(1f, 0.35f, 0.05f, 0.35f), 0.2f, 26);
        }

        // --- The finish: a meteor from the sky. ---
        protected override void OnClose(bool natural)
        {
            // A natural close with a finale above zero is needed, and only the caster's client
            // runs it.
            if (!natural || finale <= 0f || !CasterClient)
                return; // eviction closes without the strike
            // Everyone inside takes the finale, and a rock falls on each.
            SureHit.Tick(caster, Victims(), finale, 1500f, 2);
            if (Once.First("coffinmeteor"))
                Plugin.Log?.LogInfo($"Coffin of the Iron Mountain: first meteor finale ({finale:0.#} damage).");
        }
    }
}
