using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace JJKCards.Terrain
{
    /// <summary>
    /// Runtime terrain carving for the current map.
    ///
    /// Pieces are found with overlap circles along a sweep, filtered so that only static,
    /// non-networked, non-hazard children of the current map are carved, and each carvable
    /// piece receives a DalvovikCarvedPiece component plus a "DalvovikCarve" message describing the cut.
    ///
    /// On first use a Harmony prefix is installed on ProjectileHit.RPCA_DoHit that drops a hit
    /// arriving without a PhotonView (view id -1) whose collider index is not a valid index into
    /// the current map's colliders.
    /// </summary>
    public static class TerrainCarve
    {
        /// <summary>Name of the marker child that belongs to a carved piece.</summary>
        public const string MarkerName = "dalvovik-carve";

        /// <summary>
        /// Must match the method name DalvovikCarvedPiece.DalvovikCarve, which SendMessage calls by
        /// name.
        /// </summary>
        internal const string MessageName = "DalvovikCarve";

        /// <summary>Extra distance added to the carve radius when searching for pieces.</summary>
        private const float FindMargin = 0.5f;

        /// <summary>
        /// Set on the first call even when patching fails, so the patch is attempted only once per
        /// process.
        /// </summary>
        private static bool hitGuardTried;
        private static bool diagLogged;
        private static bool noMapLogged;

        /// <summary>Harmony owner id of the hit guard patch.</summary>
        private const string HitGuardId = "dalvovik.terraincarve.hitguard";

        /// <summary>
        /// Deforms the current map's terrain within <paramref name="radius"/> of
        /// <paramref name="center"/>. With <see cref="CarveFilter.ThinOnly"/> only pieces
        /// no thicker than <paramref name="maxThickness"/> are carved.
        /// Returns the number of pieces that reported a carve.
        /// </summary>
        public static int CarveCircle(Vector2 center, float radius, CarveFilter filter = CarveFilter.All, float maxThickness = 1.3f)
        {
            EnsureHitGuard();
            // Kind 0 is a circle, so a is passed as both ends.
            return Carve(0, center, center, radius, filter, maxThickness);
        }

        /// <summary>
        /// Deforms the current map's terrain along the swept capsule from
        /// <paramref name="a"/> to <paramref name="b"/> with half-width
        /// <paramref name="radius"/>.
        /// </summary>
        public static int CarveCapsule(Vector2 a, Vector2 b, float radius, CarveFilter filter = CarveFilter.All, float maxThickness = 1.3f)
        {
            EnsureHitGuard();
            return Carve(1, a, b, radius, filter, maxThickness);
        }

        /// <summary>
        /// Whether the collider belongs to a carvable piece of the current map whose smaller
        /// dimension is at most <paramref name="maxThickness"/>. A piece whose shape cannot be
        /// measured is not thin.
        /// </summary>
        public static bool IsThinPiece(Collider2D c, float maxThickness = 1.3f)
        {
            EnsureHitGuard();
            try
            {
                // ResolvePiece returns null for a trigger, a collider outside the current map, or
                // a rejected piece.
                var piece = ResolvePiece(c, MapRoot());
                return piece != null && IsThin(piece, maxThickness);
            }
            catch (Exception ex)
            {
                Warn("IsThinPiece", ex);
                return false;
            }
        }

        /// <summary>
        /// Raycast against the terrain mask that only accepts non-trigger colliders whose
        /// piece is carvable terrain of the current map. Returns the nearest accepted hit.
        /// </summary>
        public static bool Raycast(Vector2 origin, Vector2 dir, float maxDist, out RaycastHit2D hit)
        {
            hit = default(RaycastHit2D);
            EnsureHitGuard();
            try
            {
                if (!Finite(origin) || !Finite(dir) || dir.sqrMagnitude < 1e-10f || !(maxDist > 0f))
                {
                    return false;
                }
                var map = MapRoot();
                if (map == null)
                {
                    return false;
                }
                var hits = Physics2D.RaycastAll(origin, dir.normalized, Mathf.Min(maxDist, 10000f), TerrainMask);
                // Each piece's verdict is cached, so RejectReason's hierarchy walks run once per
                // piece.
                var seen = new Dictionary<int, bool>(hits.Length);
                var found = false;
                var nearest = float.MaxValue;
                for (var i = 0; i < hits.Length; i++)
                {
                    var c = hits[i].collider;
                    // Keeps the nearest accepted hit without relying on the order of the array.
                    if (c == null || c.isTrigger || hits[i].distance >= nearest)
                    {
                        continue;
                    }
                    // A hit on a carved piece's replacement box resolves to the piece itself.
                    var piece = PieceOf(c);
                    bool accepted;
                    if (!seen.TryGetValue(piece.GetInstanceID(), out accepted))
                    {
                        accepted = RejectReason(piece, c, map) == null;
                        seen[piece.GetInstanceID()] = accepted;
                    }
                    if (accepted)
                    {
                        nearest = hits[i].distance;
                        hit = hits[i];
                        found = true;
                    }
                }
                return found;
            }
            catch (Exception ex)
            {
                Warn("Raycast", ex);
                return false;
            }
        }

        private static int Carve(int kind, Vector2 a, Vector2 b, float radius, CarveFilter filter, float maxThickness)
        {
            // Radius must lie in (0, 1000]; NaN fails the comparison.
            if (!Finite(a) || !Finite(b) || !(radius > 0f) || radius > 1000f)
            {
                return 0;
            }
            var map = MapRoot();
            if (map == null)
            {
                if (!noMapLogged)
                {
                    noMapLogged = true;
                    // Logged once per process.
                    Debug.Log("[" + MarkerName + "] carve skipped: MapManager.instance.currentMap.Map is null");
                }
                return 0;
            }
            List<GameObject> pieces;
            var rejected = new List<string>();
            try
            {
                // The search radius is widened by FindMargin, so a cut of radius 1 searches 1.5.
                pieces = FindPieces(a, b, radius + FindMargin, map, rejected);
            }
            catch (Exception ex)
            {
                Warn("FindPieces", ex);
                return 0;
            }
            if (pieces.Count == 0)
            {
                try
                {
                    // Diagnose runs only when no piece was accepted, not when pieces were found
                    // but none carved.
                    Diagnose(a, b, radius + FindMargin, map, rejected);
                }
                catch (Exception ex)
                {
                    Warn("diagnose", ex);
                }
                return 0;
            }
            var carved = 0;
            for (var i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                try
                {
                    if (piece == null)
                    {
                        continue;
                    }
                    if (filter == CarveFilter.ThinOnly && !IsThin(piece, maxThickness))
                    {
                        continue;
                    }
                    // A marker child means the piece already has an owner, so no second component
                    // is added.
                    if (piece.transform.Find(MarkerName) == null)
                    {
                        piece.AddComponent<DalvovikCarvedPiece>();
                    }
                    // The seventh slot starts at 0 and only a receiving piece sets it, so a piece
                    // with no receiver is never counted.
                    var data = new[] { (float)kind, a.x, a.y, b.x, b.y, radius, 0f };
                    piece.SendMessage(MessageName, data, SendMessageOptions.DontRequireReceiver);
                    if (data[6] > 0.5f)
                    {
                        carved++;
                    }
                }
                catch (Exception ex)
                {
                    Warn("Carve", ex);
                }
            }
            return carved;
        }

        /// <summary>
        /// Logs once why a carve found nothing: either the rejected candidates, or the
        /// non-trigger colliders present there that are not on the terrain mask.
        /// </summary>
        private static void Diagnose(Vector2 a, Vector2 b, float r, Transform map, List<string> rejected)
        {
            if (diagLogged)
            {
                return;
            }
            // At most 24 reasons are listed.
            if (rejected.Count > 0)
            {
                diagLogged = true;
                var sb = new StringBuilder("[" + MarkerName + "] carve near (" + a.x.ToString("F1") + ", " + a.y.ToString("F1") +
                    ") found no carvable piece under map '" + map.name + "'. Rejected: ");
                for (var i = 0; i < rejected.Count && i < 24; i++)
                {
                    sb.Append(i == 0 ? "" : "; ").Append(rejected[i]);
                }
                Debug.Log(sb.ToString());
                return;
            }
            // No mask is used here, so colliders outside the terrain mask get listed. The circle
            // at a is grown by the sweep length to reach b.
            var hits = Physics2D.OverlapCircleAll(a, r + Vector2.Distance(a, b));
            var others = new StringBuilder();
            var n = 0;
            for (var i = 0; i < hits.Length && n < 16; i++)
            {
                if (hits[i] == null || hits[i].isTrigger)
                {
                    continue;
                }
                others.Append(n == 0 ? "" : "; ").Append("'" + hits[i].name + "' layer " + hits[i].gameObject.layer);
                n++;
            }
            // Nothing is logged and the flag stays clear, so a later miss can still report.
            if (n == 0)
            {
                return;
            }
            diagLogged = true;
            Debug.Log("[" + MarkerName + "] carve found no collider on TerrainMask 0x" + TerrainMask.ToString("X") + "; other colliders there: " + others);
        }

        /// <summary>
        /// Every distinct piece whose collider comes within <paramref name="r"/> of the
        /// sweep from <paramref name="a"/> to <paramref name="b"/>, found with a chain of
        /// overlap circles (at most 512). Rejected candidates are recorded with their reason.
        /// </summary>
        private static List<GameObject> FindPieces(Vector2 a, Vector2 b, float r, Transform map, List<string> rejected)
        {
            var pieces = new List<GameObject>();
            var seen = new HashSet<int>();
            var mask = TerrainMask;
            var sweep = Vector2.Distance(a, b);
            var step = Mathf.Max(0.1f, r * 0.35f);
            // With a sweep of 10 and r of 1.5, step is 0.525 and 21 circles are cast. Past 512
            // circles, the spacing grows wider than step.
            var steps = sweep < 0.0001f ? 1 : Mathf.Min(512, Mathf.CeilToInt(sweep / step) + 1);
            for (var i = 0; i < steps; i++)
            {
                // A single circle at a handles a near-zero sweep and avoids dividing by zero.
                var pos = steps == 1 ? a : Vector2.Lerp(a, b, (float)i / (steps - 1));
                var hits = Physics2D.OverlapCircleAll(pos, r, mask);
                for (var k = 0; k < hits.Length; k++)
                {
                    var c = hits[k];
                    if (c == null || c.isTrigger)
                    {
                        continue;
                    }
                    var piece = PieceOf(c);
                    // Rejected pieces are marked seen too, so each reason is recorded once.
                    if (!seen.Add(piece.GetInstanceID()))
                    {
                        continue;
                    }
                    var reason = RejectReason(piece, c, map);
                    if (reason == null)
                    {
                        pieces.Add(piece);
                    }
                    else if (rejected != null)
                    {
                        rejected.Add("'" + piece.name + "': " + reason);
                    }
                }
            }
            return pieces;
        }

        /// <summary>The transform of the currently loaded map, or null when there is none.</summary>
        internal static Transform MapRoot()
        {
            var mm = MapManager.instance;
            if (mm == null || mm.currentMap == null)
            {
                return null;
            }
            var m = mm.currentMap.Map;
            return m != null ? m.transform : null;
        }

        /// <summary>The PlayerCollision mask, cached once found. While no PlayerCollision
        /// exists -5 is returned and nothing is cached.</summary>
        internal static int TerrainMask
        {
            get
            {
                // -2 marks the mask as not yet read.
                if (terrainMask == -2)
                {
                    var pc = UnityEngine.Object.FindObjectOfType<PlayerCollision>();
                    if (pc == null)
                    {
                        return -5; // not cached, so the next call looks again
                    }
                    terrainMask = pc.mask;
                }
                return terrainMask;
            }
        }

        /// <summary>The piece a collider belongs to: a marker child's collider answers for
        /// its parent.</summary>
        internal static GameObject PieceOf(Collider2D c)
        {
            var t = c.transform;
            // Only a marker child with a parent is mapped; any other collider is its own piece.
            if (t.name == MarkerName && t.parent != null)
            {
                return t.parent.gameObject;
            }
            return c.gameObject;
        }

        /// <summary>The owning piece if this collider is carvable terrain right now,
        /// else null.</summary>
        internal static GameObject ResolvePiece(Collider2D c, Transform map)
        {
            if (c == null || map == null)
            {
                return null;
            }
            if (c.isTrigger)
            {
                return null;
            }
            var piece = PieceOf(c);
            if (RejectReason(piece, c, map) != null)
            {
                return null;
            }
            return piece;
        }

        internal static bool IsCarvablePiece(GameObject piece, Collider2D c, Transform map)
        {
            return RejectReason(piece, c, map) == null;
        }

        /// <summary>Why a piece cannot be carved, or null if it can.</summary>
        internal static string RejectReason(GameObject piece, Collider2D c, Transform map)
        {
            if (piece == null)
            {
                return "destroyed";
            }
            if (map == null)
            {
                return "no current map";
            }
            var t = piece.transform;
            if (t == map)
            {
                return "is the Map root";
            }
            if (!t.IsChildOf(map))
            {
                return "not a child of the current Map ('" + t.root.name + "')";
            }
            // Objects moved with DontDestroyOnLoad report this scene name.
            if (piece.scene.name == "DontDestroyOnLoad")
            {
                return "DontDestroyOnLoad";
            }
            var rb = c != null ? c.attachedRigidbody : null;
            // Only a dynamic body is rejected; pieces with static or kinematic bodies stay
            // carvable.
            if (rb != null && rb.bodyType == RigidbodyType2D.Dynamic)
            {
                return "dynamic Rigidbody2D on '" + rb.name + "'";
            }
            // Checks run in this order, and the first match is the reason reported.
            if (InChain<CodeAnimation>(t, map) || InChain<MoveSequence>(t, map)
                || InChain<Rotate>(t, map) || InChainNamed(t, map, "MapObjectAnimation"))
            {
                return "moving piece (animated)";
            }
            if (InChain<PhotonView>(t, map))
            {
                return "PhotonView (networked)";
            }
            if (InChain<Player>(t, map))
            {
                return "Player";
            }
            if (InChain<ProjectileHit>(t, map))
            {
                return "ProjectileHit";
            }
            if (InChain<Damagable>(t, map))
            {
                return "Damagable";
            }
            if (InChain<Saw>(t, map))
            {
                return "Saw";
            }
            if (InChain<DamageBox>(t, map))
            {
                return "DamageBox";
            }
            if (InChain<MapObjet_Rope>(t, map))
            {
                return "Rope";
            }
            return null;
        }

        /// <summary>True if this piece itself, or any ancestor of it up to but not including
        /// the map root, carries T.</summary>
        private static bool InChain<T>(Transform t, Transform map) where T : Component
        {
            // The walk stops at the map root, so components on the root itself never reject a
            // piece.
            for (var p = t; p != null && p != map; p = p.parent)
            {
                if (p.GetComponent<T>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Like InChain, but matches components by type name so the type need not
        /// be referenced.</summary>
        private static bool InChainNamed(Transform t, Transform map, string typeName)
        {
            for (var p = t; p != null && p != map; p = p.parent)
            {
                // The type-name comparison ignores the namespace.
                var cs = p.GetComponents<Component>();
                for (var i = 0; i < cs.Length; i++)
                {
                    if (cs[i] != null && cs[i].GetType().Name == typeName)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Whether the smaller scaled extent of the colliders on the piece itself is
        /// at most <paramref name="maxThickness"/>. Extents are read from each collider's
        /// local shape, not from world bounds. A piece with no measurable collider is not thin.</summary>
        internal static bool IsThin(GameObject piece, float maxThickness)
        {
            var ls = piece.transform.lossyScale;
            var absX = Mathf.Abs(ls.x);
            var absY = Mathf.Abs(ls.y);
            var any = false;
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            foreach (var c in piece.GetComponents<Collider2D>())
            {
                // Composite-merged colliders are ignored here, just as when the grid is built.
                if (c == null || c.isTrigger || c.usedByComposite)
                {
                    continue;
                }
                if (!ColliderLocalBounds(c, absX, absY, out var lo, out var hi))
                {
                    continue;
                }
                any = true;
                minX = Mathf.Min(minX, lo.x);
                minY = Mathf.Min(minY, lo.y);
                maxX = Mathf.Max(maxX, hi.x);
                maxY = Mathf.Max(maxY, hi.y);
            }
            if (!any)
            {
                return false;
            }
            // A 4 x 0.5 box at scale 2 measures 8 x 1, and since 1 <= 1.3 the piece is thin.
            return Mathf.Min((maxX - minX) * absX, (maxY - minY) * absY) <= maxThickness;
        }

        /// <summary>One collider's local bounds along the piece's own axes. Box, circle,
        /// capsule, polygon and edge colliders are measured from their shape; any other
        /// enabled, active collider from its world bounds mapped back into local space.</summary>
        internal static bool ColliderLocalBounds(Collider2D c, float sx, float sy, out Vector2 min, out Vector2 max)
        {
            min = max = Vector2.zero;
            var o = c.offset;
            if (c is BoxCollider2D box)
            {
                // The edge radius grows a box on every side, in local units.
                var h = new Vector2(Mathf.Abs(box.size.x) * 0.5f + box.edgeRadius, Mathf.Abs(box.size.y) * 0.5f + box.edgeRadius);
                min = o - h;
                max = o + h;
                return true;
            }
            if (c is CircleCollider2D circle)
            {
                // A circle scales by the larger axis scale. Radius 0.5 at scale 2 x 1 is 1 in
                // world space, so its local half-extents are 0.5 by 1.
                var w = Mathf.Abs(circle.radius) * Mathf.Max(sx, sy);
                var half = new Vector2(w / Mathf.Max(sx, 1e-6f), w / Mathf.Max(sy, 1e-6f));
                min = o - half;
                max = o + half;
                return true;
            }
            if (c is CapsuleCollider2D cap)
            {
                var h = new Vector2(Mathf.Abs(cap.size.x) * 0.5f, Mathf.Abs(cap.size.y) * 0.5f);
                min = o - h;
                max = o + h;
                return true;
            }
            if (c is PolygonCollider2D poly)
            {
                var any = false;
                min = new Vector2(float.MaxValue, float.MaxValue);
                max = new Vector2(float.MinValue, float.MinValue);
                for (var p = 0; p < poly.pathCount; p++)
                {
                    var path = poly.GetPath(p);
                    if (path == null)
                    {
                        continue;
                    }
                    for (var i = 0; i < path.Length; i++)
                    {
                        min = Vector2.Min(min, path[i] + o);
                        max = Vector2.Max(max, path[i] + o);
                        any = true;
                    }
                }
                // Returns false when every path is empty.
                return any;
            }
            if (c is EdgeCollider2D edge)
            {
                var pts = edge.points;
                if (pts == null || pts.Length == 0)
                {
                    return false;
                }
                min = new Vector2(float.MaxValue, float.MaxValue);
                max = new Vector2(float.MinValue, float.MinValue);
                for (var i = 0; i < pts.Length; i++)
                {
                    min = Vector2.Min(min, pts[i] + o);
                    max = Vector2.Max(max, pts[i] + o);
                }
                var er = new Vector2(edge.edgeRadius, edge.edgeRadius);
                min -= er; max += er;
                return true;
            }
            // Other collider types are measured only while enabled and active, because their world
            // bounds are read.
            if (!c.enabled || !c.gameObject.activeInHierarchy)
            {
                return false;
            }
            // World bounds are axis-aligned, so for a rotated collider the mapped corners enclose
            // more than the shape.
            var b = c.bounds;
            var t = c.transform;
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            for (var i = 0; i < 4; i++)
            {
                // Corners take the transform's z, so the inverse mapping stays on the piece's
                // plane.
                var world = new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    t.position.z);
                var p = (Vector2)t.InverseTransformPoint(world);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            return true;
        }

        private static void EnsureHitGuard()
        {
            if (hitGuardTried)
            {
                return;
            }
            hitGuardTried = true;
            try
            {
                var target = AccessTools.Method(typeof(ProjectileHit), "RPCA_DoHit");
                if (target == null)
                {
                    return;
                }
                var info = Harmony.GetPatchInfo(target);
                // If a copy has already patched under the same owner id, it is left alone, so the
                // prefix runs only once per call.
                if (info != null && info.Owners.Contains(HitGuardId))
                {
                    return;
                }
                // Harmony binds the prefix's viewID and colliderID to the target's parameters by
                // name, and ref lets the prefix rewrite colliderID before the original runs.
                var prefix = new HarmonyMethod(typeof(TerrainCarve).GetMethod(nameof(HitGuardPrefix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)) { priority = Priority.First };
                new Harmony(HitGuardId).Patch(target, prefix: prefix);
            }
            catch (Exception ex)
            {
                Warn("hit guard", ex);
            }
        }

        /// <summary>
        /// For an RPCA_DoHit delivery with view id -1 and a non-negative collider index,
        /// sets the collider index to -1 when there is no current map or the index is not
        /// below the number of the map's colliders.
        /// </summary>
        private static void HitGuardPrefix(int viewID, ref int colliderID)
        {
            // Any exception is swallowed, so the original method always runs.
            try
            {
                if (viewID != -1 || colliderID < 0)
                {
                    return;
                }
                var map = MapRoot();
                // Counts only active colliders under the map, including the boxes that carving
                // adds under marker children.
                if (map != null && colliderID < map.GetComponentsInChildren<Collider2D>().Length)
                {
                    return;
                }
                // The hit is still delivered, with the collider index set to -1.
                colliderID = -1;
            }
            catch
            {
            }
        }

        internal static bool Finite(Vector2 v)
        {
            // Rejects NaN and both infinities on either axis.
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y);
        }

        internal static void Warn(string where, Exception e)
        {
            Debug.LogWarning("[" + MarkerName + "] " + where + ": " + e);
        }


        /// <summary>-2 = not yet cached.</summary>
        private static int terrainMask = -2;
    }
}
