/*
 * Turns Heavenly Restriction dashes into a melee sweep. Update watches for dash start and end: a
 * start clears the set of struck players and spawns the staff swing, and an end opens a 0.06
 * second grace window. While dashing or in grace, the local living owner tests the path moved this
 * frame against each enemy and strikes any in reach, at most once per dash. A strike applies
 * damage and launch unless the target blocks, then plays hit effects on every machine through an
 * RPC.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using JJKCards.Core;

namespace JJKCards.Kits
{
    // Playful Cloud: while Heavenly Restriction dashes, a staff swing plays and every
    // enemy along the dash path (plus a short grace after it) is struck once per dash.
    public class PlayfulCloudEffect : Technique
    {
        private bool wasDashing;
        private float graceUntil;
        private Vector2 lastPos;
        private Vector2 dashDir;
        /// <summary>
        /// Player IDs already struck this dash; cleared at each dash start and on disable.
        /// </summary>
        private readonly HashSet<int> hitThisDash = new HashSet<int>();

        private void Update()
        {
            if (data == null) return;
            bool dashing = HeavenlyRestrictionEffect.IsDashing(this);
            Vector2 pos = transform.position;

            if (dashing && !wasDashing)
            {
                hitThisDash.Clear();
                // Resetting lastPos on the first dash frame makes the first sweep start from the
                // current position.
                lastPos = pos;
                dashDir = Vector2.zero;
                if (!data.dead)
                    StaffSwingFx.Spawn(player, Mathf.Clamp(Plugin.HRDashSeconds.Value, 0.02f, 1f) + 0.14f);
            }
            if (!dashing && wasDashing)
                graceUntil = Time.time + 0.06f;

            if ((dashing || Time.time < graceUntil) && IsLocal && Alive)
            {
                Vector2 step = pos - lastPos;
                // dashDir only changes on steps longer than 0.02 units, so tiny moves keep the
                // previous heading.
                if (step.sqrMagnitude > 0.0004f) dashDir = step.normalized;
                Sweep(lastPos, pos);
            }
            wasDashing = dashing;
            // lastPos updates every frame, even when not sweeping, so each sweep covers only one
            // frame's movement.
            lastPos = pos;
        }

        private void OnDisable()
        {
            wasDashing = false;
            hitThisDash.Clear();
        }

        private void Sweep(Vector2 from, Vector2 to)
        {
            if (PlayerManager.instance == null) return;
            float reach = Mathf.Max(0.1f, Plugin.CloudReach.Value);
            foreach (Player q in PlayerManager.instance.players)
            {
                if (!IsEnemy(q) || !q.gameObject.activeInHierarchy || hitThisDash.Contains(q.playerID)) continue;
                // An enemy is in reach when its centre is within CloudReach (at least 0.1) plus
                // its radius of this frame's path.
                if (Bullets.DistanceToSegment(q.transform.position, from, to) > reach + Util.Players.Radius(q)) continue;
                hitThisDash.Add(q.playerID);
                Strike(q);
            }
        }

        private void Strike(Player p)
        {
            // The heading falls back from the dash direction to the line from caster to target,
            // then to the aim when the two positions coincide.
            Vector2 dir = dashDir.sqrMagnitude > 0.01f
                ? dashDir
                : ((Vector2)p.transform.position - (Vector2)transform.position).normalized;
            if (dir.sqrMagnitude < 0.01f) dir = AimOwner();
            // Tilts the hit upward; heading right (1, 0) becomes (1, 0.35) normalized, about
            // (0.94, 0.33).
            Vector2 launch = (dir + Vector2.up * 0.35f).normalized;
            // A blocking target takes no damage or launch but still counts as struck this dash and
            // still gets the hit RPC.
            bool blocked = p.data.block != null && p.data.block.IsBlocking();
            if (!blocked)
            {
                HealthHandler health = p.data.healthHandler;
                float dmg = Mathf.Max(0f, Plugin.CloudDamage.Value) * DamageScale(Gun);
                if (health != null && dmg > 0f)
                    health.CallTakeDamage(launch * dmg, p.transform.position, null, player, true);
                Launch.Send(p, launch * Mathf.Max(0f, Plugin.CloudLaunch.Value), 0.6f, false);
            }

            if (Util.Once.First("cloud"))
                Plugin.Log?.LogInfo($"Playful Cloud: first dash strike (player {p.playerID}, blocked {blocked}).");

            RPCA_CloudHit(player.playerID, p.playerID, launch.x, launch.y, blocked);
            if (Util.Players.Networked)
                NetworkingManager.RPC_Others(typeof(PlayfulCloudEffect), "RPCA_CloudHit",
                    player.playerID, p.playerID, launch.x, launch.y, blocked);
        }

        [UnboundRPC]
        public static void RPCA_CloudHit(int casterID, int targetID, float dx, float dy, bool blocked)
        {
            Player target = Util.Players.ById(targetID);
            Util.Sfx.Play("impact", blocked ? 0.6f : 1f, blocked ? 1.4f : 0.85f);
            Util.Sfx.Play("swing", 0.7f, Random.Range(0.9f, 1.05f));
            // Both sounds play even when the target is missing or hidden; only the visuals are
            // skipped.
            if (target == null || !BodyVisibility.Visible(target)) return;

            Vector2 at = target.transform.position;
            Vector2 dir = new Vector2(dx, dy);
            float r = Util.Players.Radius(target);
            // A blocked hit shows only a small pale ring.
            if (blocked)
            {
                Fx.Ring(at, r, r * 2.4f, new Color(0.9f, 0.9f, 1f, 0.7f), 0.2f);
                return;
            }
            Fx.Flash(at, r * 4f, new Color(1f, 0.85f, 0.7f, 0.9f), 0.16f);
            Fx.Ring(at, r * 0.8f, r * 5f, new Color(0.85f, 0.3f, 0.2f, 0.9f), 0.3f);
            Fx.Slash(at, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 70f, r * 4.2f,
                new Color(1f, 0.95f, 0.9f, 0.95f), 0.18f, 28);
            Fx.Sparks(at, dir, 90f, 10, 6f, 15f, new Color(1f, 0.8f, 0.4f, 1f), 0.3f, 0.12f);
            GamefeelManager.GameFeel(dir * 1.6f);
        }
    }
}
