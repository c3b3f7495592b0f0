using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using JJKCards.Core;
using JJKCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace JJKCards.Kits
{
    // ---------- Thrusting Spear (Toji) ----------

    /// <summary>Blocking thrusts a spear along the aim: it strikes every enemy along its full length and nullifies them, and every peer erases bullets and cancels enemy techniques in the lane. Carrying the chain extends the reach.</summary>
    public class SpearEffect : Technique
    {
        private Block block;

        internal bool HasChain => GetComponent<ChainMarker>() != null;
        internal float Reach => HasChain ? Plugin.SpearChainReach.Value : Plugin.SpearReach.Value;

        protected override void Awake()
        {
            base.Awake();
            // The block is cached here, subscribed in Start and unsubscribed in OnDestroy with the
            // same reference.
            block = data != null ? data.block : null;
        }

        private void Start()
        {
            if (block != null) block.BlockAction += OnBlock;
        }

        private void OnDestroy()
        {
            if (block != null) block.BlockAction -= OnBlock;
        }

        private void OnBlock(BlockTrigger.BlockTriggerType trigger)
        {
            // Only the owner resolves hits; peers act on the RPCs.
            if (!IsLocal || !Alive) return;

            Vector2 aim = AimOwner();
            Vector2 from = transform.position;
            // The lane stops at terrain: the shorter of Reach and the distance to the terrain hit.
            Vector2 to = from + aim * Mathf.Min(Reach, CastTerrain(from, aim, Reach, out _));
            float radius = Mathf.Max(0.05f, Plugin.SpearRadius.Value);

            bool hitAny = false;
            if (PlayerManager.instance != null)
                foreach (Player enemy in PlayerManager.instance.players)
                {
                    if (!IsEnemy(enemy)) continue;
                    // A capsule test, so an enemy counts if its body edge is within the spear
                    // radius of the segment.
                    if (Bullets.DistanceToSegment(enemy.transform.position, from, to) > radius + Players.Radius(enemy)) continue;

                    float dmg = Plugin.SpearDamage.Value * DamageScale(Gun);
                    // The impulse length is the damage: 30 damage gives aim × 30.
                    Vector2 impulse = aim * dmg;
                    // Knockback is a fixed 900 along the aim, independent of damage.
                    Vector2 force = aim * 900f;
                    RPCA_SpearHit(enemy.playerID, player.playerID, impulse.x, impulse.y, force.x, force.y);
                    if (Players.Networked)
                        NetworkingManager.RPC_Others(typeof(SpearEffect), nameof(RPCA_SpearHit), enemy.playerID, player.playerID, impulse.x, impulse.y, force.x, force.y);
                    Nullify.ApplyNetworked(enemy, Plugin.SpearNullify.Value);
                    hitAny = true;
                }

            // One visual RPC after all hits; hitAny only adds the impact flash and sound.
            RPCA_Spear(player.playerID, from.x, from.y, to.x, to.y, hitAny);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(SpearEffect), nameof(RPCA_Spear), player.playerID, from.x, from.y, to.x, to.y, hitAny);
        }

        /// <summary>Everywhere: race-safe hit on one target — impulse damage then knockback along the travel direction.</summary>
        [UnboundRPC]
        public static void RPCA_SpearHit(int targetID, int dealerID, float dx, float dy, float fx, float fy)
        {
            Player target = Players.ById(targetID);
            // Skips a missing or dead target and a missing health handler.
            if (target == null || target.data == null || target.data.dead) return;
            HealthHandler health = target.data.healthHandler;
            if (health == null) return;
            Player dealer = Players.ById(dealerID);
            try
            {
                Vector2 impulse = new Vector2(dx, dy);
                if (impulse.sqrMagnitude > 0f)
                    health.TakeDamage(impulse, target.transform.position, null, dealer, true, true);
                Vector2 force = new Vector2(fx, fy);
                if (force.sqrMagnitude > 0f && !target.data.dead) health.TakeForce(force, ForceMode2D.Impulse, false, true, 0.25f);
            }
            catch (Exception e) { Plugin.Log?.LogWarning($"Spear hit failed: {e.Message}"); }
        }

        /// <summary>Everywhere: the thrust's visuals and sounds. Every peer erases bullets and cancels enemy cast techniques in the lane.</summary>
        [UnboundRPC]
        public static void RPCA_Spear(int playerID, float ax, float ay, float bx, float by, bool hit)
        {
            Player caster = Players.ById(playerID);
            Vector2 from = new Vector2(ax, ay);
            Vector2 to = new Vector2(bx, by);
            // Chain status comes from each peer's own view of the caster's marker.
            bool chained = caster != null && caster.GetComponent<ChainMarker>() != null;
            float radius = Mathf.Max(0.05f, Plugin.SpearRadius.Value);

            WeaponSwingFx.Thrust(from, to, chained);
            // Bullet erasure and technique cancelling run on every peer, not only the owner.
            Bullets.EraseInCapsule(from, to, radius, caster);
            TojiShared.CancelTechniques(from, to, radius, caster);
            Sfx.Play("stab", 0.9f, UnityEngine.Random.Range(0.95f, 1.1f));
            if (chained) Sfx.Play("chain", 0.7f, 1f);
            if (hit)
            {
                Fx.Flash(to, 1.4f, new Color(0.85f, 0.85f, 1f, 0.9f), 0.15f);
                Sfx.Play("impact", 0.7f, 1.2f);
            }
        }
    }

    /// <summary>Marks a player carrying the chain.</summary>
    public class ChainMarker : MonoBehaviour { }

    /// <summary>Shared Toji combat helpers.</summary>
    internal static class TojiShared
    {
        /// <summary>Cancels every enemy technique cast whose body comes within reach of the lane (RPC receivers).</summary>
        internal static void CancelTechniques(Vector2 a, Vector2 b, float radius, Player attacker)
        {
            // Iterates a snapshot of All, so the collection can change during Cancel without
            // breaking the loop.
            foreach (TechniqueObject cast in TechniqueObject.All.ToArray())
            {
                if (cast == null) continue;
                Player owner = cast.Owner;
                // A null attacker skips only ownerless casts and cancels every owned one;
                // teammates are spared only when both sides are known.
                if (owner == attacker) continue;
                if (attacker != null && owner != null && owner.teamID == attacker.teamID) continue;
                if (Bullets.DistanceToSegment(cast.transform.position, a, b) > radius + cast.Radius) continue;
                cast.Cancel();
            }
        }
    }

    /// <summary>Everywhere: the spear lunges from the player to the travel end (fast out-and-back with a forward thrust), with the chain (if carried) stretching behind it.</summary>
    public class WeaponSwingFx : MonoBehaviour
    {
        private const float ThrustTime = 0.28f;

        private SpriteRenderer weapon;
        private Vector2 a, b;
        private float age, life;
        private bool chain;
        private readonly List<SpriteRenderer> links = new List<SpriteRenderer>();

        internal static void Thrust(Vector2 from, Vector2 to, bool chained)
        {
            WeaponSwingFx fx = new GameObject("JJK_SpearThrust").AddComponent<WeaponSwingFx>();
            fx.a = from;
            fx.b = to;
            fx.chain = chained;
            // A chained thrust lasts 1.6× as long, 0.448s.
            fx.life = chained ? ThrustTime * 1.6f : ThrustTime;

            Sprite sprite = Fx.Sprite("spear", 0f, 0.5f) ?? Fx.BeamSprite;
            fx.weapon = Fx.MakeSprite("JJK_Spear", sprite, Color.white, 15, null);
            fx.Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life)
            {
                Destroy(gameObject);
                return;
            }
            Apply();
        }

        /// <summary>The thrust: out 0→1 over the first 35% of the life, back 1→0 over the rest (fast).</summary>
        private void Apply()
        {
            float u = Mathf.Clamp01(age / life);
            // Out and back are symmetric in shape: u 0.175 and u 0.675 both give 0.5.
            float progress = u < 0.35f ? u / 0.35f : 1f - (u - 0.35f) / 0.65f;
            progress = Mathf.Clamp01(progress);

            Vector2 d = b - a;
            float full = d.magnitude;
            Vector2 dir = full > 0.01f ? d / full : Vector2.right;
            // The drawn length stays within 1.2..2.4 whatever the lane length.
            float length = Mathf.Min(2.4f, Mathf.Max(1.2f, full));
            // tip is the spear's back end; its front sits at a + dir × full × progress.
            Vector2 tip = a + dir * (full * progress) - dir * length;

            // The sprite's pivot is its left edge, so the spear ends at the thrust point.
            Place(weapon, tip, dir, length, 0.32f);

            // Chain trails from the player to the spear's left end.
            DrawChain(a, tip, chain && progress > 0.05f);
        }

        private static void Place(SpriteRenderer sr, Vector2 from, Vector2 dir, float length, float thickness)
        {
            sr.transform.position = new Vector3(from.x, from.y, 0f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            // Vertical flip when pointed left keeps the artwork upright.
            float flip = dir.x < 0f ? -1f : 1f;
            // The beam fallback takes the fixed thickness; artwork keeps its own aspect ratio.
            Sprite spr = sr.sprite;
            // A null sprite uses aspect 0.1, and the width is floored at 1 to avoid dividing by
            // zero.
            float artAspect = spr != null ? spr.rect.height / Mathf.Max(1f, spr.rect.width) : 0.1f;
            float localY = spr == Fx.BeamSprite ? thickness : length * artAspect;
            sr.transform.localScale = new Vector3(length, localY * flip, 1f);
        }

        private void DrawChain(Vector2 from, Vector2 to, bool on)
        {
            float span = Vector2.Distance(from, to);
            // One link per 0.22 units, capped at 60: a 2.2 span gives 10 links.
            int count = on ? Mathf.Min(60, Mathf.FloorToInt(span / 0.22f)) : 0;
            // Links are created lazily and kept; surplus ones are only disabled.
            while (links.Count < count)
                links.Add(Fx.MakeSprite("JJK_ChainLink", Fx.Sprite("chain_link", 0.5f, 0.5f) ?? JJKCards.Util.Visuals.DotSprite, Color.white, 14, null));

            Vector2 offset = to - from;
            float angle = Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
            for (int i = 0; i < links.Count; i++)
            {
                SpriteRenderer link = links[i];
                bool show = i < count;
                link.enabled = show;
                if (!show) continue;
                // Links are centred in equal slices of the span, so none sits on either end.
                Vector2 pos = from + offset * ((i + 0.5f) / count);
                link.transform.position = new Vector3(pos.x, pos.y, 0f);
                link.transform.rotation = Quaternion.Euler(0f, 0f, angle + (i % 2 == 0 ? 0f : 90f)); // faces alternate so the links read as a chain
                link.transform.localScale = new Vector3(0.26f, 0.26f, 1f);
            }
        }

        private void OnDestroy()
        {
            if (weapon != null) Destroy(weapon.gameObject);
            // Links and the weapon are unparented, so each is destroyed explicitly.
            foreach (SpriteRenderer l in links) if (l != null) Destroy(l.gameObject);
        }
    }
}
