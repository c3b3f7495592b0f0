// Stand-in for UnityEngine (Unity): 2D colliders, Rigidbody2D and Physics2D queries. Queries hit triggers too (Unity's default queriesHitTriggers = true).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }
    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum CapsuleDirection2D { Vertical, Horizontal }

    public class PhysicsMaterial2D : Object
    {
        public PhysicsMaterial2D() { }
        public PhysicsMaterial2D(string name) { this.name = name; }
    }

    public struct LayerMask
    {
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask mask) => mask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };
    }

    public struct RaycastHit2D
    {
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public Vector2 centroid { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Collider2D collider { get; internal set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            float m = mass > 0f ? mass : 1f;
            // Unlike Unity, which gathers forces and applies them in the next physics step, this
            // stub changes velocity at once. A Force-mode call is scaled by one fixed time step,
            // and a mass of zero or less counts as 1.
            velocity += mode == ForceMode2D.Impulse ? force / m : force / m * Time.fixedDeltaTime;
        }
    }

    /// <summary>A collider's outline in world space: solid polygons plus rounded segments (a circle is a segment of zero length).</summary>
    internal sealed class Shape2D
    {
        public readonly List<Vector2[]> solids = new List<Vector2[]>();
        public readonly List<(Vector2 a, Vector2 b, float r)> caps = new List<(Vector2, Vector2, float)>();
        public void AddLoop(Vector2[] pts, float r, bool solid)
        {
            if (pts.Length == 0) return;
            if (solid && pts.Length > 2) solids.Add(pts);
            int n = solid ? pts.Length : pts.Length - 1;
            if (pts.Length == 1) caps.Add((pts[0], pts[0], r));
            for (int i = 0; i < n; i++) caps.Add((pts[i], pts[(i + 1) % pts.Length], r));
        }
        public bool Contains(Vector2 p, float radius)
        {
            foreach (var poly in solids) if (Inside(poly, p)) return true;
            foreach (var c in caps) if (SegDist(p, c.a, c.b) <= c.r + radius) return true;
            return false;
        }
        static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].y > p.y) != (poly[j].y > p.y) && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x) inside = !inside;
            return inside;
        }
        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var e = b - a; float l = e.sqrMagnitude;
            float s = l > 0f ? Mathf.Clamp01(Vector2.Dot(p - a, e) / l) : 0f;
            return (p - (a + e * s)).magnitude;
        }
        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        // Nearest entry of the ray o + d*t (d unit) into the shape grown by radius; t = 0 when o starts inside.
        public bool Cast(Vector2 o, Vector2 d, float radius, float maxT, out float t, out Vector2 n)
        {
            t = float.PositiveInfinity; n = Vector2.zero;
            if (Contains(o, radius)) { t = 0f; n = -d; return true; }
            foreach (var c in caps)
            {
                float r = c.r + radius;
                if (r > 0f)
                {
                    Circle(o, d, c.a, r, ref t, ref n);
                    if (c.a == c.b) continue;
                    var side = Vector2.Perpendicular(c.b - c.a).normalized * r;
                    Segment(o, d, c.a + side, c.b + side, ref t, ref n);
                    Segment(o, d, c.a - side, c.b - side, ref t, ref n);
                    Circle(o, d, c.b, r, ref t, ref n);
                }
                else Segment(o, d, c.a, c.b, ref t, ref n);
            }
            return t <= maxT;
        }
        static void Circle(Vector2 o, Vector2 d, Vector2 c, float r, ref float t, ref Vector2 n)
        {
            var f = o - c; float b = Vector2.Dot(f, d), disc = b * b - (f.sqrMagnitude - r * r);
            if (disc < 0f) return;
            float h = -b - (float)Math.Sqrt(disc);
            if (h >= 0f && h < t) { t = h; n = (o + d * h - c) / r; }
        }
        static void Segment(Vector2 o, Vector2 d, Vector2 a, Vector2 b, ref float t, ref Vector2 n)
        {
            var e = b - a; float den = Cross(d, e);
            if (Math.Abs(den) < 1e-9f) return;
            float h = Cross(a - o, e) / den, s = Cross(a - o, d) / den;
            if (h < 0f || s < 0f || s > 1f || h >= t) return;
            var nn = Vector2.Perpendicular(e).normalized;
            t = h; n = Vector2.Dot(nn, d) > 0f ? -nn : nn;
        }
        public Bounds Bounds(float z)
        {
            float x0 = float.PositiveInfinity, y0 = x0, x1 = float.NegativeInfinity, y1 = x1;
            void Add(Vector2 p, float r) { x0 = Math.Min(x0, p.x - r); y0 = Math.Min(y0, p.y - r); x1 = Math.Max(x1, p.x + r); y1 = Math.Max(y1, p.y + r); }
            foreach (var poly in solids) foreach (var p in poly) Add(p, 0f);
            foreach (var c in caps) { Add(c.a, c.r); Add(c.b, c.r); }
            if (x0 > x1) return new Bounds(new Vector3(0, 0, z), Vector3.zero);
            var b = new Bounds(); b.SetMinMax(new Vector3(x0, y0, z), new Vector3(x1, y1, z)); return b;
        }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public bool usedByComposite { get; set; }
        public bool usedByEffector { get; set; }
        public Vector2 offset { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public Rigidbody2D attachedRigidbody => go.GetComponentInParent<Rigidbody2D>(true);
        public Bounds bounds => Shape().Bounds(transform.position.z);
        public bool OverlapPoint(Vector2 point) => Shape().Contains(point, 0f);
        internal Shape2D Shape() { var s = new Shape2D(); Build(s); return s; }
        internal virtual void Build(Shape2D s) { }
        internal Vector2 W(Vector2 local) => transform.TransformPoint(local + offset);
        internal float Scale { get { var l = transform.lossyScale; return Math.Max(Math.Abs(l.x), Math.Abs(l.y)); } }
        internal bool Live => !wasDestroyed && enabled && go != null && go.activeInHierarchy;
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public float edgeRadius { get; set; }
        internal override void Build(Shape2D s)
        {
            float hx = size.x / 2f, hy = size.y / 2f;
            s.AddLoop(new[] { W(new Vector2(-hx, -hy)), W(new Vector2(hx, -hy)), W(new Vector2(hx, hy)), W(new Vector2(-hx, hy)) }, edgeRadius * Scale, true);
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal override void Build(Shape2D s) => s.AddLoop(new[] { W(Vector2.zero) }, radius * Scale, true);
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }
        internal override void Build(Shape2D s)
        {
            bool v = direction == CapsuleDirection2D.Vertical;
            float r = (v ? size.x : size.y) / 2f, half = Math.Max(0f, (v ? size.y : size.x) / 2f - r);
            var l = transform.lossyScale;
            var axis = v ? new Vector2(0, half) : new Vector2(half, 0);
            s.caps.Add((W(-axis), W(axis), r * Math.Abs(v ? l.x : l.y)));
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        readonly List<Vector2[]> paths = new List<Vector2[]>();
        public int pathCount
        {
            get => paths.Count;
            set { while (paths.Count > value) paths.RemoveAt(paths.Count - 1); while (paths.Count < value) paths.Add(new Vector2[0]); }
        }
        public Vector2[] points { get => paths.Count > 0 ? (Vector2[])paths[0].Clone() : new Vector2[0]; set { if (paths.Count == 0) paths.Add(null); paths[0] = (Vector2[])value.Clone(); } }
        public Vector2[] GetPath(int index) => (Vector2[])paths[index].Clone();
        public void SetPath(int index, Vector2[] points) { if (index >= paths.Count) pathCount = index + 1; paths[index] = (Vector2[])points.Clone(); }
        internal override void Build(Shape2D s) { foreach (var p in paths) s.AddLoop(Array.ConvertAll(p, W), 0f, true); }
    }

    public class EdgeCollider2D : Collider2D
    {
        Vector2[] pts = { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f) };
        public Vector2[] points { get => (Vector2[])pts.Clone(); set => pts = (Vector2[])value.Clone(); }
        public float edgeRadius { get; set; }
        internal override void Build(Shape2D s) => s.AddLoop(Array.ConvertAll(pts, W), edgeRadius * Scale, false);
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        /// <summary>
        /// Gravity here is a fixed, read-only value, unlike Unity's settable Physics2D.gravity.
        /// </summary>
        static readonly Vector2 gravity = new Vector2(0f, -9.81f);

        static IEnumerable<Collider2D> Live(int layerMask)
        {
            foreach (var c in StandInLoop.colliders.ToArray())
                if (c.Live && (layerMask & (1 << c.go.layer)) != 0) yield return c;
        }
        static List<RaycastHit2D> Cast(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
        {
            var hits = new List<RaycastHit2D>();
            var d = direction.normalized;
            if (float.IsNaN(distance) || distance < 0f) distance = 0f;
            foreach (var c in Live(layerMask))
            {
                if (!c.Shape().Cast(origin, d, radius, distance, out float t, out var n)) continue;
                var at = origin + d * t;
                hits.Add(new RaycastHit2D
                {
                    collider = c, centroid = at, point = t == 0f ? at : at - n * radius, normal = n, distance = t,
                    fraction = float.IsInfinity(distance) || distance == 0f ? 0f : t / distance,
                });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static int Fill(List<RaycastHit2D> hits, RaycastHit2D[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance, int layerMask) => Cast(origin, 0f, direction, distance, layerMask).ToArray();
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask) => Fill(Cast(origin, 0f, direction, distance, layerMask), results);
        public static int LinecastNonAlloc(Vector2 start, Vector2 end, RaycastHit2D[] results, int layerMask) => Fill(Cast(start, 0f, end - start, (end - start).magnitude, layerMask), results);
        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance) => Cast(origin, radius, direction, distance, DefaultRaycastLayers).ToArray();
        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask) => Fill(Cast(origin, radius, direction, distance, layerMask), results);
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) => OverlapCircleAll(point, radius, DefaultRaycastLayers);
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask)
        {
            var l = new List<Collider2D>();
            foreach (var c in Live(layerMask)) if (c.Shape().Contains(point, radius)) l.Add(c);
            return l.ToArray();
        }

        internal static void Simulate(float dt)
        {
            foreach (var b in StandInLoop.bodies.ToArray())
            {
                if (b.wasDestroyed || !b.simulated || b.bodyType == RigidbodyType2D.Static || !b.go.activeInHierarchy) continue;
                // Bodies are only moved by their velocity here, with no gravity scale, drag or
                // contact resolution, so they pass through colliders, unlike in Unity's solver.
                if (b.bodyType == RigidbodyType2D.Dynamic) b.velocity += gravity * dt;
                b.position += b.velocity * dt;
            }
        }
    }
}
