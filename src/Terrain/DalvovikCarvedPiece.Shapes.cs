/*
 * Turns each supported 2D collider on a piece into a ShapeTest that answers whether a point in the
 * piece's local space lies inside that collider. From reads the collider once and copies its
 * offset, sizes, radius or polygon paths, along with the piece's absolute lossy scale. Contains
 * then tests points with plain arithmetic and no physics calls. Unsupported colliders get the
 * Fallback kind, which only ContainsAtInit can answer, through a physics point query while the
 * grid is being built.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JJKCards.Terrain
{
    public partial class DalvovikCarvedPiece
    {
        /// <summary>
        /// A piece's own collider shape, evaluated in local coordinates against the same
        /// offsets the carve tests use.
        /// </summary>
        private sealed class ShapeTest
        {
            public const int Box = 0, Circle = 1, Poly = 2, Capsule = 3, Fallback = 4;
            public int kind;
            public Collider2D col;
            /// <summary>
            /// cx, cy hold the collider offset; sx, sy hold the piece's absolute lossy scale, which
            /// only the Circle and Capsule tests apply.
            /// </summary>
            public float cx, cy;
            public float sx, sy;
            /// <summary>
            /// hx, hy are unscaled half sizes for Box and Capsule, er is the Box edge radius, and
            /// rw2 is the squared circle radius after scaling.
            /// </summary>
            public float hx, hy, er;
            public float rw2;
            public bool vertical;
            /// <summary>
            /// Polygon paths with the collider offset already added, so the Poly test uses the raw
            /// point rather than rx, ry.
            /// </summary>
            public Vector2[][] paths;

            public static ShapeTest From(Collider2D c, float sx, float sy)
            {
                var st = new ShapeTest { col = c, cx = c.offset.x, cy = c.offset.y, sx = sx, sy = sy };
                var box = c as BoxCollider2D;
                if (box != null)
                {
                    st.kind = Box;
                    st.hx = Mathf.Abs(box.size.x) * 0.5f;
                    st.hy = Mathf.Abs(box.size.y) * 0.5f;
                    st.er = Mathf.Max(0f, box.edgeRadius); // Unity rounds the corners by this radius
                    return st;
                }
                var circ = c as CircleCollider2D;
                if (circ != null)
                {
                    // The radius is scaled by the larger axis scale, so under uneven scale the
                    // circle stays round; radius 0.5 with sx 2 and sy 1 gives rr 1 and rw2 1.
                    float rr = Mathf.Abs(circ.radius) * Mathf.Max(sx, sy);
                    st.kind = Circle;
                    st.rw2 = rr * rr;
                    return st;
                }
                var cap = c as CapsuleCollider2D;
                if (cap != null)
                {
                    st.kind = Capsule;
                    st.hx = Mathf.Abs(cap.size.x) * 0.5f;
                    st.hy = Mathf.Abs(cap.size.y) * 0.5f;
                    st.vertical = cap.direction == CapsuleDirection2D.Vertical;
                    return st;
                }
                var poly = c as PolygonCollider2D;
                if (poly != null)
                {
                    st.kind = Poly;
                    var paths = new List<Vector2[]>();
                    for (int i = 0; i < poly.pathCount; i++)
                    {
                        var p = poly.GetPath(i);
                        // Paths with fewer than three points enclose no area and are dropped; if
                        // none remain, From returns null and the collider is skipped.
                        if (p == null || p.Length < 3) continue;
                        var shifted = new Vector2[p.Length];
                        for (int k = 0; k < p.Length; k++) shifted[k] = p[k] + c.offset;
                        paths.Add(shifted);
                    }
                    if (paths.Count == 0) return null;
                    st.paths = paths.ToArray();
                    return st;
                }
                // Edge chains and anything else: ask the collider itself at each cell.
                if (c is EdgeCollider2D) return null; // a 1-D thing carries no width to carve
                st.kind = Fallback;
                return st;
            }

            /// <summary>Footprint fill at piece construction: OverlapPoint costs a physics query.</summary>
            public bool ContainsAtInit(float lx, float ly, Transform t)
            {
                // Fallback shapes map the local point to world through the piece transform and
                // query the collider itself; every other kind uses the arithmetic test.
                return kind == Fallback
                    ? col != null && col.OverlapPoint(t.TransformPoint(new Vector3(lx, ly, 0f)))
                    : Contains(lx, ly);
            }

            /// <summary>
            /// Fallback falls through to default and reports false, so after construction such
            /// colliders never match here.
            /// </summary>
            public bool Contains(float lx, float ly)
            {
                float rx = lx - cx, ry = ly - cy;
                switch (kind)
                {
                    case Box:
                    {
                        // The box test runs in unscaled local units, with ex, ey as the distance
                        // outside each half extent; hx = hy = 1, er 0.2 and point (1.1, 1.1) give
                        // ex = ey = 0.1, and 0.02 <= 0.04 is inside.
                        float ex = Mathf.Abs(rx) - hx, ey = Mathf.Abs(ry) - hy;
                        if (ex <= 0f && ey <= 0f) return true; // inside or on the side edges
                        if (er <= 0f) return false;
                        ex = Mathf.Max(ex, 0f); ey = Mathf.Max(ey, 0f);
                        return ex * ex + ey * ey <= er * er;
                    }
                    case Circle:
                    {
                        // The offset is scaled to world size before being compared with rw2; with
                        // rw2 1 and sx 2, rx 0.4 becomes 0.8 and 0.64 <= 1 is inside.
                        float ax = rx * sx, ay = ry * sy;
                        return ax * ax + ay * ay <= rw2;
                    }
                    case Capsule:
                    {
                        float ax = rx * sx, ay = ry * sy;
                        // The capsule is treated as a segment along its long axis, with the scaled
                        // short half size as radius; the point is clamped onto the segment and its
                        // distance to that point is compared with the radius.
                        float chx = hx * sx, chy = hy * sy;
                        float r, seg, t;
                        if (vertical)
                        {
                            r = chx;
                            // A vertical capsule of size (1, 3) at unit scale gives r 0.5 and seg
                            // 1, so point (0, 1.4) clamps to t 1 and 0.16 <= 0.25 is inside; when
                            // the capsule is no longer than it is wide, seg is 0 and the test
                            // becomes a circle.
                            seg = Mathf.Max(0f, chy - r);
                            t = Mathf.Clamp(ay, -seg, seg);
                            return ax * ax + (ay - t) * (ay - t) <= r * r;
                        }
                        r = chy;
                        seg = Mathf.Max(0f, chx - r);
                        t = Mathf.Clamp(ax, -seg, seg);
                        return (ax - t) * (ax - t) + ay * ay <= r * r;
                    }
                    case Poly:
                    {
                        // An even-odd ray cast over all paths together: each edge that a rightward
                        // ray from the point crosses flips inside, so a path lying inside another
                        // acts as a hole.
                        bool inside = false;
                        for (int p = 0; p < paths.Length; p++)
                        {
                            var v = paths[p];
                            int i = 0, j = v.Length - 1;
                            while (i < v.Length)
                            {
                                // The straddle check also means v[j].y never equals v[i].y when
                                // the division runs.
                                if ((v[i].y > ly) != (v[j].y > ly) &&
                                    lx < (v[j].x - v[i].x) * (ly - v[i].y) / (v[j].y - v[i].y) + v[i].x)
                                    inside = !inside;
                                j = i++;
                            }
                        }
                        return inside;
                    }
                    default:
                        return false;
                }
            }

        }
    }
}
