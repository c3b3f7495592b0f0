using System;
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Util;

namespace JJKCards.Core
{
    // A summoned ability object. Registered so it can be ended when its owner is nullified.
    public abstract class TechniqueObject : MonoBehaviour
    {
        /// <summary>
        /// Holds every enabled technique object. Subclasses overriding OnEnable or OnDisable must
        /// call base, or Nullify cannot find and cancel them.
        /// </summary>
        internal static readonly List<TechniqueObject> All = new List<TechniqueObject>();
        internal Player Owner;
        internal abstract void Cancel();
        internal abstract float Radius { get; }

        protected virtual void OnEnable() => All.Add(this);
        protected virtual void OnDisable() => All.Remove(this);
    }

    // Shared plumbing for the abilities: who owns this, and their live input/data.
    public abstract class Technique : MonoBehaviour
    {
        protected Player player;
        protected CharacterData data;

        internal Player Owner => player;

        /// <summary>
        /// Overrides must call base, or player and data stay null.
        /// </summary>
        protected virtual void Awake()
        {
            player = GetComponent<Player>();
            data = GetComponent<CharacterData>();
        }

        protected bool IsLocal => Players.IsLocal(data);
        protected bool Nullified => Core.Nullify.IsNullified(player);
        protected bool Alive => data != null && !data.dead && data.isPlaying;

        // Where the owner is pointing: the live aim first, then the last aim, then the character's aim, else right.
        protected Vector2 AimOwner()
        {
            // A squared length under 0.01 (length under 0.1) counts as no aim.
            Vector2 d = data.input != null ? (Vector2)data.input.aimDirection : Vector2.zero;
            if (d.sqrMagnitude < 0.01f && data.input != null) d = (Vector2)data.input.lastAimDirection;
            if (d.sqrMagnitude < 0.01f) d = (Vector2)data.aimDirection;
            if (d.sqrMagnitude < 0.01f) d = Vector2.right;
            return d.normalized;
        }

        // True when a straight segment is blocked by solid terrain. Triggers, players, projectiles and the two
        // ignored roots do not count as terrain.
        internal static bool Blocked(Vector2 a, Vector2 b, Transform ignoreRootA = null, Transform ignoreRootB = null)
        {
            // RayBuffer holds 24 hits, and any beyond that are dropped. It is shared by all three
            // casts, so results must be read before the next cast.
            int count = Physics2D.LinecastNonAlloc(a, b, RayBuffer, TerrainMask);
            for (int i = 0; i < count; i++)
            {
                Collider2D c = RayBuffer[i].collider;
                if (c == null || c.isTrigger) continue;
                // Compared by root, so every collider under an ignored root is skipped. A null
                // argument ignores nothing.
                Transform root = c.transform.root;
                if (root == ignoreRootA || root == ignoreRootB) continue;
                if (c.GetComponentInParent<Player>() != null) continue;
                if (c.GetComponentInParent<ProjectileHit>() != null) continue;
                return true;
            }
            return false;
        }

        // Shortest distance along a ray to real terrain, for sizing an effect's visual so it stops at a wall.
        // Returns min(maxDist, nearest solid hit).
        internal static float CastTerrain(Vector2 origin, Vector2 dir, float maxDist, out Vector2 normal)
        {
            normal = Vector2.zero;
            int count = Physics2D.RaycastNonAlloc(origin, dir, RayBuffer, maxDist, TerrainMask);
            float best = maxDist;
            for (int i = 0; i < count; i++)
            {
                RaycastHit2D h = RayBuffer[i];
                Collider2D c = h.collider;
                // Zero-distance hits, where the ray starts inside a collider, are skipped so that
                // overlap does not return 0.
                if (c == null || c.isTrigger || h.distance <= 0f) continue;
                if (c.GetComponentInParent<Player>() != null || c.GetComponentInParent<ProjectileHit>() != null) continue;
                if (h.distance < best)
                {
                    best = h.distance;
                    normal = h.normal;
                }
            }
            // normal stays zero when nothing was hit.
            return best;
        }

        // Circle cast: inflates the sweep by the effects own radius, so an effect is stopped before its edge enters a wall.
        internal static float CastTerrainCircle(Vector2 origin, float radius, Vector2 dir, float maxDist)
        {
            int count = Physics2D.CircleCastNonAlloc(origin, radius, dir, RayBuffer, maxDist, TerrainMask);
            float best = maxDist;
            for (int i = 0; i < count; i++)
            {
                RaycastHit2D h = RayBuffer[i];
                Collider2D c = h.collider;
                if (c == null || c.isTrigger) continue;
                if (c.GetComponentInParent<Player>() != null || c.GetComponentInParent<ProjectileHit>() != null) continue;
                // A sweep that starts inside a collider reports distance 0; that only counts when moving into it.
                if (h.distance <= 0f && Vector2.Dot(h.normal, dir) > -0.2f) continue;
                if (h.distance < best) best = h.distance;
            }
            return Mathf.Max(0f, best);
        }

        internal static int TerrainMask
        {
            get
            {
                // -2 means not looked up yet. With no PlayerCollision present, the default layers
                // are returned uncached and the lookup retries on the next call. Once cached, the
                // mask is never refreshed.
                if (terrainMask == -2)
                {
                    PlayerCollision any = UnityEngine.Object.FindObjectOfType<PlayerCollision>();
                    if (any == null) return Physics2D.DefaultRaycastLayers;
                    terrainMask = (int)any.mask;
                }
                return terrainMask;
            }
        }

        // setFlying: how long the victim counts as flying after the knockback.
        internal void HitPlayer(Player target, Vector2 dir, float damage, float knockback = 0f, float setFlying = 0.25f)
        {
            if (target == null || target.data == null || target.data.dead) return;
            HealthHandler hh = target.data.healthHandler;
            if (hh == null) return;
            // A zero direction becomes up, so the damage and force vectors are not zero.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector2.up;
            // Heavenly Restriction resists cursed techniques: damage and knockback are both reduced.
            if (Kits.HeavenlyRestrictionEffect.Has(target))
            {
                damage *= Kits.HeavenlyRestrictionEffect.TechniqueResistFactor(target);
                // Clamp01 keeps knockback from flipping. A resist of 1.2 gives 0 knockback, not a
                // pull.
                knockback *= UnityEngine.Mathf.Clamp01(1f - Plugin.HRKnockbackResist.Value);
            }
            // Domain counters scale the hit, or cancel it entirely at 0.
            float scale = Kits.DomainCounters.TechniqueScale(target);
            // A scale at or below zero cancels knockback as well as damage.
            if (scale <= 0f) return;
            // For example, 20 damage with a 0.5 resist factor and a 1.5 scale gives 15.
            damage *= scale;
            if (damage > 0f) hh.CallTakeDamage(dir.normalized * damage, target.transform.position, null, player, true);
            // Knockback is independent of damage and still lands when damage is 0.
            if (knockback > 0f) hh.CallTakeForce(dir.normalized * knockback, ForceMode2D.Impulse, false, false, setFlying);
        }

        internal bool IsEnemy(Player other) =>
            other != null && other != player && other.data != null && !other.data.dead && other.teamID != player.teamID;

        // The gun's damage scale, base damage times its multiplier; 1 without a gun.
        internal float DamageScale(Gun g)
        {
            // Floored at 0. For example, damage 1 with multiplier 1.5 gives 1.5.
            return g != null ? UnityEngine.Mathf.Max(0f, g.damage * g.bulletDamageMultiplier) : 1f;
        }

        internal Gun Gun => data != null && data.weaponHandler != null ? data.weaponHandler.gun : null;

        // How quickly this kit repeats a move, from attack speed and its multiplier. 1 at a base tick (0.3 s), clamped
        // between 0.4 and 2.5 before dividing by the multiplier.
        internal static float AttackSpeedFactor(Gun g)
        {
            // For example, attackSpeed 0.6 with multiplier 1 gives 2. attackSpeed 0.1 clamps to
            // 0.4. The multiplier floor of 0.25 caps the result at 2.5 / 0.25 = 10.
            return g != null ? UnityEngine.Mathf.Clamp(g.attackSpeed / 0.3f, 0.4f, 2.5f) / UnityEngine.Mathf.Max(0.25f, g.attackSpeedMultiplier) : 1f;
        }

        private static readonly RaycastHit2D[] RayBuffer = new RaycastHit2D[24];
        private static int terrainMask = -2;
    }

    // Movement imparted through the victims own velocity, not a transform write, applied on the client that owns the
    // victim and sent to the others.
    internal static class Launch
    {
        private static readonly System.Reflection.FieldInfo VelocityField = HarmonyLib.AccessTools.Field(typeof(PlayerVelocity), "velocity");

        internal static void Send(Player target, Vector2 velocity, float flying = 0.5f, bool unpin = false, float inputLock = 0f)
        {
            if (target == null) return;
            // Applied locally first, then each other client runs the same RPC against its own
            // copy.
            RPCA_JJKLaunch(target.playerID, velocity.x, velocity.y, flying, unpin, inputLock);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(Launch), nameof(RPCA_JJKLaunch), target.playerID, velocity.x, velocity.y, flying, unpin, inputLock);
        }

        [UnboundRPC]
        public static void RPCA_JJKLaunch(int playerID, float vx, float vy, float flying, bool unpin, float inputLock)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead) return;
            // Unpin and input lock run on every client, even when the owner is blocking.
            if (unpin) Pin.Release(p);
            if (inputLock > 0f) InputLock.Set(p, "launch", inputLock);
            // Only the owning client writes velocity and flying time.
            if (!Players.IsLocal(p.data)) return;
            // A blocking player is neither moved nor marked flying.
            if (p.data.block != null && p.data.block.IsBlocking()) return;
            try
            {
                if (VelocityField != null && p.data.playerVel != null)
                {
                    Vector2 cur = (Vector2)VelocityField.GetValue(p.data.playerVel);
                    // Additive and capped: momentum already moving along the push is kept, up to 10.
                    Vector2 force = new Vector2(vx, vy);
                    // A near-zero push returns before flying time is set.
                    if (force.sqrMagnitude < 0.0001f) return;
                    // Only current speed along the push carries over, negatives dropped, capped at
                    // 10. Sideways velocity is discarded. For example, a push of (20,0) with
                    // current (15,5) gives (30,0).
                    float along = Mathf.Max(0f, Vector2.Dot(cur, force.normalized));
                    VelocityField.SetValue(p.data.playerVel, force + force.normalized * Mathf.Min(along, 10f));
                }
                // Only extends flying time, never shortens it.
                if (p.data.healthHandler != null) p.data.healthHandler.flyingFor = Mathf.Max(p.data.healthHandler.flyingFor, flying);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Launch failed: " + e.Message);
            }
        }
    }

    // Replicates healing to every client, so the other players see the owner get better.
    internal static class HealNet
    {
        internal static void Send(Player p, float amount)
        {
            // Zero or negative amounts are never sent.
            if (p == null || amount <= 0f) return;
            RPCA_JJKHeal(p.playerID, amount);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(HealNet), nameof(RPCA_JJKHeal), p.playerID, amount);
        }

        // Unguarded by IsLocal: every client applies the heal to its own copy of the player.
        [UnboundRPC]
        public static void RPCA_JJKHeal(int playerID, float amount)
        {
            Player p = Players.ById(playerID);
            if (p == null || p.data == null || p.data.dead || p.data.healthHandler == null || amount <= 0f) return;
            try { p.data.healthHandler.Heal(amount); }
            catch (Exception e) { Plugin.Log?.LogWarning("Heal failed: " + e.Message); }
        }
    }

    // Outgoing-damage and move-speed factors: every active kit effect that changes them folds in here.
    internal static class Buffs
    {
        internal static float BulletDamage(Player p)
        {
            if (p == null) return 1f;
            // Factors multiply. For example, 1.5 and 2 active together give 3. Config factors are
            // floored at 0.
            float f = 1f;
            var s = p.GetComponent<Kits.SukunaFingerEffect>();
            if (s != null && s.Active) f *= s.DamageMult;
            var h = p.GetComponent<Kits.HonoredOneEffect>();
            if (h != null && h.Awakened) f *= Mathf.Max(0f, Plugin.HonoredDamage.Value);
            var t = p.GetComponent<Kits.WhatsYourTypeEffect>();
            if (t != null && t.Brother) f *= Mathf.Max(0f, Plugin.TypeBrotherDamage.Value);
            var o = p.GetComponent<Kits.OvertimeEffect>();
            if (o != null && o.OnOvertime) f *= o.DamageMult;
            if (Kits.JackpotEffect.IsActive(p)) f *= Mathf.Max(0f, Plugin.GambleJackpotDamage.Value);
            if (Kits.KashimoEffect.IsActive(p)) f *= Mathf.Max(0f, Plugin.AmberBulletDamage.Value);
            if (Kits.MakiEffect.PostDash(p)) f *= Mathf.Max(0f, Plugin.MakiPostDashDamage.Value);
            return f;
        }

        internal static float MoveSpeed(Player p)
        {
            if (p == null) return 1f;
            float f = 1f;
            var s = p.GetComponent<Kits.SukunaFingerEffect>();
            // Each config factor is clamped to 0.2–3, so four stacked at 3 reach 81 before Frost.
            if (s != null && s.Active) f *= Mathf.Clamp(Plugin.FingerSpeed.Value, 0.2f, 3f);
            var t = p.GetComponent<Kits.WhatsYourTypeEffect>();
            if (t != null && t.Brother) f *= Mathf.Clamp(Plugin.TypeBrotherSpeed.Value, 0.2f, 3f);
            var o = p.GetComponent<Kits.OvertimeEffect>();
            if (o != null && o.OnOvertime) f *= Mathf.Clamp(Plugin.OvertimeSpeed.Value, 0.2f, 3f);
            if (Kits.KashimoEffect.IsActive(p)) f *= Mathf.Clamp(Plugin.AmberMoveSpeed.Value, 0.2f, 3f);
            f *= Kits.Frost.MoveFactor(p);
            return f;
        }
    }

    // Point reset registry for kit state: each kit registers its own reset once and never thinks about points again.
    internal static class PointReset
    {
        private static readonly List<IPointReset> All = new List<IPointReset>();

        /// <summary>
        /// A duplicate add is ignored, so each reset runs once per ResetAll.
        /// </summary>
        internal static void Add(IPointReset r) { if (r != null && !All.Contains(r)) All.Add(r); }
        internal static void Remove(IPointReset r) { All.Remove(r); }

        internal static void ResetAll()
        {
            // The snapshot lets a reset add or remove entries. One failing reset is logged and the
            // rest still run.
            foreach (IPointReset r in All.ToArray())
            {
                try { if (r != null) r.ResetPoint(); }
                catch (Exception e) { Plugin.Log?.LogWarning("Point reset failed: " + e.Message); }
            }
        }
    }

    // A card graphic that pops up, holds, rises and fades: the card reveal. It pops in slightly oversized and settles,
    // after an optional delay.
    public class FxPopup : MonoBehaviour
    {
        private SpriteRenderer sr;
        private Vector2 start;
        private float width, life, rise;
        private float age;
        private float delay;
        private Color color;

        internal static void Show(Vector2 at, string spriteName, float width, Color color, float life = 1.2f, float rise = 1.1f, float delay = 0f)
        {
            Sprite s = Fx.Sprite(spriteName, 0.5f, 0.5f);
            // Without the sprite no object is created at all.
            if (s == null) return;
            var go = new GameObject("JJK_Popup");
            var p = go.AddComponent<FxPopup>();
            p.sr = Fx.MakeSprite("JJK_PopupSprite", s, color, 31, go.transform);
            p.start = at; p.width = width; p.color = color;
            // life is floored at 0.2 so t never divides by zero, and delay is floored at 0.
            p.life = Mathf.Max(0.2f, life); p.rise = rise; p.delay = Mathf.Max(0f, delay);
            // Positioned, or hidden while delayed, before the first Update renders it.
            p.Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Total lifetime is delay plus life.
            if (age >= delay + life) { Destroy(gameObject); return; }
            Apply();
        }

        private void Apply()
        {
            float a = age - delay;
            if (a < 0f) { sr.enabled = false; return; }
            sr.enabled = true;
            float t = a / life;
            // Length of the pop-in, in seconds.
            const float pop = 0.12f;
            float popIn = Mathf.Clamp01(a / pop);
            // Shrinks from 1.35× to 1× width over the pop. At 0.06 s, popIn² is 0.25, giving about
            // 1.26×.
            float size = width * Mathf.Lerp(1.35f, 1f, popIn * popIn);
            // Ease-out rise. Halfway through life it has covered three quarters of rise.
            float risen = 1f - (1f - t) * (1f - t);
            transform.position = new Vector3(start.x, start.y + rise * risen, 0f);
            sr.transform.localScale = new Vector3(size, size, 1f);
            Color c = color;
            // Full alpha until 65% of life, then a linear fade to 0. With life 1.2 the fade starts
            // at 0.78 s.
            c.a = color.a * (t < 0.65f ? 1f : 1f - (t - 0.65f) / 0.35f);
            sr.color = c;
        }
    }
}
