/*
 * A Harmony postfix on Gun.BulletInit hands each new bullet to Add, which stores the bullet with
 * its MoveTransform, ProjectileHit and firing player in one static list. Callers read a copied
 * snapshot through All, choose bullets with IsEnemyOf and destroy them with Erase. EraseInCapsule
 * and EraseInCircle combine these steps with the point-to-segment test in DistanceToSegment.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JJKCards.Core
{
    // Live-bullet registry + projectile-line queries. BulletInit registers every projectile;
    // destroyed or inactive entries are pruned at most once per frame.
    internal static class Bullets
    {
        internal sealed class Entry
        {
            public GameObject Go;
            public MoveTransform Move;
            public ProjectileHit Hit;
            public Player Owner;         // null → treated as enemy
            public int Id;               // InstanceID
        }

        private static readonly List<Entry> Live = new List<Entry>();
        private static int lastPruneFrame = -1;

        private static void Prune()
        {
            if (lastPruneFrame == Time.frameCount) return;
            lastPruneFrame = Time.frameCount;
            // Removes entries whose GameObject was destroyed (Unity reports it as null) or is
            // inactive. An inactive bullet is dropped for good, even if it is later reactivated.
            Live.RemoveAll(e => e.Go == null || !e.Go.activeInHierarchy);
        }

        internal static void Add(GameObject bullet, Player owner)
        {
            if (bullet == null) return;
            // Pruning is only tried once 256 entries are stored, and at most once per frame, so
            // the list can still grow past 256 within a single frame.
            if (Live.Count >= 256) Prune();
            Live.Add(new Entry
            {
                Go = bullet,
                Move = bullet.GetComponent<MoveTransform>(),
                Hit = bullet.GetComponent<ProjectileHit>(),
                Owner = owner,
                Id = bullet.GetInstanceID(),
            });
        }

        internal static List<Entry> All()
        {
            Prune();
            // Returns a copy, so callers can loop over it while Add or Prune change Live.
            return new List<Entry>(Live);
        }

        /// <summary>
        /// An ownerless bullet is an enemy to everyone. A null player has no enemies. A bullet from
        /// a teammate is never an enemy.
        /// </summary>
        internal static bool IsEnemyOf(Entry e, Player p) =>
            p != null && (e.Owner == null || (e.Owner != p && e.Owner.teamID != p.teamID));

        // Destroys the bullet, with a small flash unless poof is off.
        internal static void Erase(Entry e, bool poof = true)
        {
            if (e == null || e.Go == null) return;
            if (poof) Fx.Flash(e.Go.transform.position, 0.7f, new Color(1f, 1f, 1f, 0.8f), 0.12f);
            UnityEngine.Object.Destroy(e.Go);
        }

        internal static int EraseInCapsule(Vector2 a, Vector2 b, float radius, Player protect)
        {
            int count = 0;
            foreach (var e in All())
            {
                // With protect null every bullet in range is erased, including the caller's own.
                if (protect != null && !IsEnemyOf(e, protect)) continue;
                if (DistanceToSegment(e.Go.transform.position, a, b) <= radius) { Erase(e); count++; }
            }
            return count;
        }

        internal static int EraseInCircle(Vector2 c, float radius, Player protect) => EraseInCapsule(c, c, radius, protect);

        internal static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float abLen2 = ab.sqrMagnitude;
            // A segment of almost zero length (as in EraseInCircle, where a == b) is treated as a
            // single point.
            if (abLen2 < 1e-6f) return Vector2.Distance(p, a);
            // t is the clamped projection onto ab. For a=(0,0), b=(4,0), p=(2,3): t=0.5, closest
            // point (2,0), distance 3. For p=(6,1): t clamps to 1, closest point (4,0), distance
            // √5.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / abLen2);
            return Vector2.Distance(p, a + ab * t);
        }
    }

    [HarmonyPatch(typeof(Gun), "BulletInit")]
    internal static class BulletInitPatch
    {
        private static void Postfix(Gun __instance, GameObject bullet)
        {
            try
            {
                // Exceptions are logged as warnings and not rethrown.
                Bullets.Add(bullet, __instance != null ? __instance.player : null);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Bullet registry: " + e.Message); }
        }
    }
}
