using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;
using JJKCards.Util;

namespace JJKCards.Kits
{
    // MAXIMUM: METEOR. Where the empowered shot lands, a meteor is called down from above:
    // damage by distance, a launch sent at whoever stands close, and the carrier's own
    // Disaster Flames caught in the burst.
    public class MeteorEffect : EmpoweredShot
    {
        protected override float Recharge => Plugin.MeteorRecharge.Value;
        protected override Color GlowColor => DisasterFlamesEffect.Flame;
        protected override int ShotKind => 1;

        // The owner's round landed: call the rock down where it struck.
        internal override void OnEmpoweredHit(Player target, Vector2 point, Vector2 vel)
        {
            // A struck body centres the strike on that body, not on the contact point.
            Vector2 at = target != null ? (Vector2)target.transform.position : point;
            Call(at);
        }

        // Authoritative body: broadcast the strike itself, then let everyone watch it land.
        internal void Call(Vector2 at)
        {
            // Every client, this one included, spawns its own falling rock. Only the owner's copy
            // applies damage when it lands.
            RPCA_Meteor(player.playerID, at.x, at.y);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(MeteorEffect), nameof(RPCA_Meteor), player.playerID, at.x, at.y);
        }

        [UnboundRPC]
        public static void RPCA_Meteor(int ownerID, float x, float y)
        {
            Player owner = Players.ById(ownerID);
            if (owner == null)
                return;
            MeteorFall.Spawn(owner, new Vector2(x, y), 0.3f);
        }

        // The payoff: a fire burst at the strike point, weaker by distance, on every enemy
        // in the zone.
        internal void Impact(Vector2 at)
        {
            if (PlayerManager.instance == null)
                return;
            // The 0.5 floor keeps the falloff division below from dividing by zero or a negative
            // radius.
            float radius = Mathf.Max(0.5f, Plugin.MeteorRadius.Value);
            float baseDamage = Mathf.Max(0f, Plugin.MeteorDamage.Value);
            foreach (Player p in PlayerManager.instance.players)
            {
                if (!IsEnemy(p) || !p.gameObject.activeInHierarchy)
                    continue;
                Vector2 delta = (Vector2)p.transform.position - at;
                float d = delta.magnitude;
                // Reach includes the target's body radius, so a body grazing the edge still
                // counts.
                if (d > radius + Players.Radius(p))
                    continue;
                // Full damage at the centre, half at the radius edge, and clamped at half beyond
                // it. Radius 4 and d 2 give 0.75.
                float falloff = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(d / radius));
                // A body at the strike point has no usable direction, so it is sent straight up.
                Vector2 dir = d > 0.05f ? delta / d : Vector2.up;
                HitPlayer(p, dir, baseDamage * falloff, 0f, 0.25f);
                // The upward bias is normalised away, so the launch strength is just MeteorLaunch
                // times falloff.
                Launch.Send(p, (dir + Vector2.up * 0.6f).normalized * Plugin.MeteorLaunch.Value * falloff, 0.5f);
                // Ignites only if the carrier also holds Disaster Flames.
                DisasterFlamesEffect flames = GetComponent<DisasterFlamesEffect>();
                if (flames != null)
                    flames.Ignite(p, Plugin.FlamesSeconds.Value);
            }
            if (Once.First("meteor"))
                Plugin.Log?.LogInfo($"Maximum: Meteor: first impact at {at} ({baseDamage:0.#} damage, radius {radius:0.#}).");
        }
    }

    // The rock itself: a cinder sprite that comes down on a fixed line, with trailing embers
    // and a rumble; on landing it detonates — ground flash, fire ring, sparks, a hard camera
    // kick — and, on the owner's client, calls the carrier's Impact. Every client spawns it
    // from the RPC.
    public class MeteorFall : MonoBehaviour
    {
        private Player owner;
        private Vector2 from;
        private Vector2 to;
        private float age;
        private float fall;
        private bool impact;
        private SpriteRenderer rock;
        private SpriteRenderer glow;

        internal static void Spawn(Player owner, Vector2 at, float fallSeconds, float scale = 1f, bool impact = true)
        {
            GameObject go = new GameObject("JJK_Meteor");
            MeteorFall m = go.AddComponent<MeteorFall>();
            m.owner = owner;
            m.impact = impact;
            m.to = at;
            m.from = at + new Vector2(-5f, 14f); // high and behind, so it comes in down-and-along
            // The floor keeps Place from dividing by zero.
            m.fall = Mathf.Max(0.05f, fallSeconds);
            m.glow = Fx.MakeSprite("JJK_MeteorGlow", Visuals.GlowSprite, new Color(1f, 0.5f, 0.1f, 0.8f), 16, go.transform);
            m.rock = Fx.MakeSprite("JJK_MeteorRock", Fx.Sprite("dm_meteor", 0.5f, 0.5f) ?? Visuals.DotSprite,
                                   Color.white, 17, go.transform);
            float s = 3.2f * scale;
            m.rock.transform.localScale = new Vector3(s, s, 1f);
            m.glow.transform.localScale = new Vector3(s * 1.8f, s * 1.8f, 1f);
            Sfx.Play("meteor", 0.9f, 1f);
            // The shadow lasts the unclamped fall time, so it fades about when the rock lands.
            Fx.Spawn(Visuals.GlowSprite, at, 0f, 1f, 4.5f * scale, new Color(0.3f, 0.05f, 0f, 0.6f), fallSeconds, 12); // its shadow on the ground
            // Placed at once, so the first rendered frame shows the rock at its start and not at
            // the world origin.
            m.Place();
        }

        private void Update()
        {
            age += TimeHandler.deltaTime;
            if (age >= fall)
            {
                // Return after landing so Place never runs on a destroyed object.
                Land();
                return;
            }
            Place();
            if (Random.value < 0.8f)
                Fx.Spawn(Visuals.GlowSprite, transform.position, 0f, 1.6f, 0.3f,
                         new Color(1f, Random.Range(0.35f, 0.7f), 0.1f, 0.8f), 0.3f, 15);
        }

        private void Place()
        {
            float t = Mathf.Clamp01(age / fall);
            transform.position = Vector2.Lerp(from, to, t * t); // accelerating fall
            Vector2 dir = to - from;
            // Points along the fall line, plus a spin of 200 degrees per second of age.
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + age * 200f);
        }

        private void Land()
        {
            Sfx.Play("domain_fire", 0.8f, 1.3f);
            GamefeelManager.GameFeel(Vector2.up * 2.5f); // the ground takes the hit too
            float r = Mathf.Max(0.5f, Plugin.MeteorRadius.Value);
            Fx.Flash(to, r * 2.4f, new Color(1f, 0.6f, 0.2f, 0.95f), 0.35f);
            Fx.Ring(to, 0.5f, r * 2.2f, new Color(1f, 0.85f, 0.5f, 0.9f), 0.35f);
            Fx.Sparks(to, Vector2.up, 200f, 18, 6f, 16f, DisasterFlamesEffect.Flame, 0.6f, 0.16f);
            // Only the owner's client deals the impact. With impact false, the fall is pure show.
            if (impact && owner != null && owner.data != null && Players.IsLocal(owner.data))
            {
                MeteorEffect me = owner.GetComponent<MeteorEffect>();
                if (me != null)
                    me.Impact(to);
            }
            // Destroying the GameObject also takes the child rock and glow sprites with it.
            Destroy(gameObject);
        }
    }
}
