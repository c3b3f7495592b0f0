using System;
using System.Collections.Generic;

namespace JJKCards.Terrain
{
    /// <summary>
    /// Pure math for freehand carve terrain. Headless and unity-free; the MonoBehaviour layer owns
    /// every GameObject. A non-zero cell means there is ground.
    /// </summary>
    internal static class CarveCore
    {
        public const float CellSize = 0.3f;     // world units per cell
        public const int MaxCells = 40000;      // grid cell cap
        public const int MinIsland = 6;         // smallest freestanding island in cells
        public const int MaxBoxes = 400;        // per-piece quad cap

        /// <summary>Grid dims for a bounds box. Scales are the transform scales:
        /// world extent = box size * scale.</summary>
        public static void FitGrid(double w, double h, double sx, double sy, out int nx, out int ny)
        {
            // Mirrored scales count by size, and a zero scale is held at 1e-6 so the division
            // below stays finite.
            sx = Math.Max(Math.Abs(sx), 1e-6);
            sy = Math.Max(Math.Abs(sy), 1e-6);
            // A cell spans CellSize / scale in box units. Example: w 3, sx 2 gives cells of 0.15
            // and nx 20.
            nx = CeilCount(w / (CellSize / sx));
            ny = CeilCount(h / (CellSize / sy));
            // Multiplied as long because each count can reach 1e7 and the int product would
            // overflow.
            if ((long)nx * ny > MaxCells)
            {
                // Shrinks both axes by one factor to keep the aspect. Example: 400 by 400 is
                // 160000 cells, k is 2, giving 200 by 200, exactly MaxCells.
                double k = Math.Sqrt((double)nx * ny / MaxCells);
                nx = Math.Max(1, (int)Math.Floor(nx / k));
                ny = Math.Max(1, (int)Math.Floor(ny / k));
                // Still over only when an axis was held at 1; then the other axis is cut to fit.
                // Example: 10000000 by 1 gives 632455 by 1 after scaling, then 40000 by 1.
                if ((long)nx * ny > MaxCells)
                {
                    if (nx >= ny) nx = Math.Max(1, MaxCells / ny); else ny = Math.Max(1, MaxCells / nx);
                }
            }
        }
        private static int CeilCount(double v)
        {
            // NaN, zero, negative and infinite sizes all give one cell.
            if (!(v > 0) || double.IsInfinity(v)) return 1;
            // clamp so the (int) cast below can't overflow
            const double maxCount = 1e7;
            if (v > maxCount) v = maxCount;
            // The 1e-3 slack keeps rounding noise from adding a cell: 10.0004 gives 10, 10.002
            // gives 11.
            return Math.Max(1, (int)Math.Ceiling(v - 1e-3));
        }

        /// <summary>Shortest distance from (px,py) to segment AB, squared.</summary>
        public static double SegDist2(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy, t = 0;
            // A zero-length segment leaves t at 0, giving the distance to A.
            if (len2 > 1e-12)
            {
                t = ((px - ax) * dx + (py - ay) * dy) / len2;
                if (t < 0) t = 0; else if (t > 1) t = 1;
            }
            double ex = ax + t * dx - px, ey = ay + t * dy - py;
            return ex * ex + ey * ey;
        }

        /// <summary>True when the inner capsule (iax,iay)-(ibx,iby) with radius ir fits inside the
        /// outer capsule (oax,oay)-(obx,oby) with radius or; same radius on both ends so only the
        /// two endpoints need checking.</summary>
        public static bool CapsuleContains(double oax, double oay, double obx, double oby, double or,
            double iax, double iay, double ibx, double iby, double ir)
        {
            // The 1e-4 slack lets a capsule equal to the outer one count as inside despite
            // rounding.
            return Math.Sqrt(SegDist2(iax, iay, oax, oay, obx, oby)) + ir <= or + 1e-4
                && Math.Sqrt(SegDist2(ibx, iby, oax, oay, obx, oby)) + ir <= or + 1e-4;
        }

        /// <summary>
        /// NaN and negative values map to 0, values at or above max to max.
        /// </summary>
        private static int ClampIdx(double v, int max) => !(v > 0) ? 0 : (v >= max ? max : (int)v);

        /// <summary>Clears every solid cell whose center is within <paramref name="radius"/> of
        /// segment A-B. Cells are in local space (world = o + x*ex + y*ey, ex = (exx,exy),
        /// ey = (eyx,eyy)); the scanned cell range is the inverse-affine envelope of the segment's
        /// AABB grown by the radius, and degenerate axes fall back to every cell. Returns the number
        /// of cells cleared.</summary>
        public static int CarveCapsule(byte[] cells, int nx, int ny,
            double x0, double y0, double cw, double ch,
            double ox, double oy, double exx, double exy, double eyx, double eyy,
            double ax, double ay, double bx, double by,
            double radius, List<int> cleared)
        {
            if (cells == null || nx <= 0 || ny <= 0 || !(radius > 0) || !(cw > 0) || !(ch > 0)) return 0;
            int i0 = 0, i1 = nx - 1, j0 = 0, j1 = ny - 1;
            double det = exx * eyy - eyx * exy;
            // A near-singular axis pair can't be inverted, so the full grid is scanned.
            if (Math.Abs(det) > 1e-12)
            {
                double wx0 = Math.Min(ax, bx) - radius, wx1 = Math.Max(ax, bx) + radius;
                double wy0 = Math.Min(ay, by) - radius, wy1 = Math.Max(ay, by) + radius;
                double cxMin = double.MaxValue, cxMax = double.MinValue, cyMin = double.MaxValue, cyMax = double.MinValue;
                for (int c = 0; c < 4; c++)
                {
                    double dx = ((c & 1) == 0 ? wx0 : wx1) - ox, dy = ((c & 2) == 0 ? wy0 : wy1) - oy;
                    // Inverse of the 2x2 axis matrix; since the map is affine, the four
                    // transformed corners bound the whole box in local space.
                    double lx = (eyy * dx - eyx * dy) / det, ly = (-exy * dx + exx * dy) / det;
                    if (lx < cxMin) cxMin = lx;
                    if (lx > cxMax) cxMax = lx;
                    if (ly < cyMin) cyMin = ly;
                    if (ly > cyMax) cyMax = ly;
                }
                // Nothing to carve when the envelope misses the grid entirely.
                if (cxMax < x0 || cyMax < y0 || cxMin > x0 + nx * cw || cyMin > y0 + ny * ch) return 0;
                // One extra cell on each side absorbs rounding at the envelope's edges.
                i0 = ClampIdx(Math.Floor((cxMin - x0) / cw) - 1, nx - 1);
                i1 = ClampIdx(Math.Floor((cxMax - x0) / cw) + 1, nx - 1);
                j0 = ClampIdx(Math.Floor((cyMin - y0) / ch) - 1, ny - 1);
                j1 = ClampIdx(Math.Floor((cyMax - y0) / ch) + 1, ny - 1);
            }
            double r2 = radius * radius;
            int n = 0;
            for (int j = j0; j <= j1; j++)
            {
                double y = y0 + (j + 0.5) * ch;
                int row = j * nx;
                for (int i = i0; i <= i1; i++)
                {
                    int k = row + i;
                    if (cells[k] == 0) continue;
                    double x = x0 + (i + 0.5) * cw;
                    // Distances are tested in world space, so radius is in world units whatever
                    // the axes' scale.
                    double wx = ox + exx * x + eyx * y, wy = oy + exy * x + eyy * y;
                    if (SegDist2(wx, wy, ax, ay, bx, by) > r2) continue;
                    cells[k] = 0;
                    // Indices are row-major (j * nx + i), the form RemoveSmallIslands reads from
                    // changed.
                    if (cleared != null) cleared.Add(k);
                    n++;
                }
            }
            return n;
        }

        /// <summary>Carving can split terrain into islands. Drop any island smaller than
        /// <paramref name="minSize"/>. Only touches components next to the cells just cleared
        /// (<paramref name="changed"/>); returns removed cell count, ids pushed onto
        /// <paramref name="removed"/>.</summary>
        public static int RemoveSmallIslands(byte[] cells, int nx, int ny, List<int> changed, int minSize, List<int> removed)
        {
            // A minSize of 1 or less keeps every island.
            if (cells == null || minSize <= 1 || changed == null || changed.Count == 0) return 0;
            // Seeds are the solid 4-neighbours of cleared cells; islands connect only through
            // edges, not corners.
            var seeds = new List<int>(changed.Count * 2);
            for (int s = 0; s < changed.Count; s++)
            {
                int idx = changed[s], x = idx % nx, y = idx / nx;
                if (x > 0 && cells[idx - 1] != 0) seeds.Add(idx - 1);
                if (x < nx - 1 && cells[idx + 1] != 0) seeds.Add(idx + 1);
                if (y > 0 && cells[idx - nx] != 0) seeds.Add(idx - nx);
                if (y < ny - 1 && cells[idx + nx] != 0) seeds.Add(idx + nx);
            }
            if (seeds.Count == 0) return 0;
            // Sorting fixes the flood order, so removed lists the same cells in the same order
            // however changed is ordered.
            seeds.Sort();
            var visited = new HashSet<int>();
            var stack = new List<int>();
            var comp = new List<int>(minSize);
            int n = 0;
            for (int s = 0; s < seeds.Count; s++)
            {
                int start = seeds[s];
                if (cells[start] == 0 || !visited.Add(start)) continue;
                comp.Clear();
                stack.Clear();
                stack.Add(start);
                bool big = false;
                while (stack.Count > 0)
                {
                    int idx = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                    comp.Add(idx);
                    // Flood the whole island: a later seed of it must not stop at these cells.
                    if (comp.Count >= minSize) big = true;
                    int x = idx % nx, y = idx / nx;
                    if (x > 0 && cells[idx - 1] != 0 && visited.Add(idx - 1)) stack.Add(idx - 1);
                    if (x < nx - 1 && cells[idx + 1] != 0 && visited.Add(idx + 1)) stack.Add(idx + 1);
                    if (y > 0 && cells[idx - nx] != 0 && visited.Add(idx - nx)) stack.Add(idx - nx);
                    if (y < ny - 1 && cells[idx + nx] != 0 && visited.Add(idx + nx)) stack.Add(idx + nx);
                }
                // Islands of minSize or more stay. Example: with minSize 6, a 5-cell island is
                // cleared and a 6-cell one kept.
                if (big) continue;
                for (int c = 0; c < comp.Count; c++) { cells[comp[c]] = 0; if (removed != null) removed.Add(comp[c]); }
                n += comp.Count;
            }
            return n;
        }

        /// <summary>One rect-merge pass orientation: greedily extend each unvisited solid cell along
        /// the first axis, then grow the full block along the second axis. Returns rects in cell
        /// units.</summary>
        public static List<CarveRect> MergeGreedy(byte[] cells, int nx, int ny, bool rowsFirst)
        {
            var outp = new List<CarveRect>();
            if (cells == null || nx <= 0 || ny <= 0) return outp;
            var visited = new bool[nx * ny];
            if (rowsFirst)
            {
                for (int y = 0; y < ny; y++)
                for (int x = 0; x < nx; x++)
                {
                    int i = y * nx + x;
                    if (cells[i] == 0 || visited[i]) continue;
                    int w = 1; while (x + w < nx && cells[i + w] != 0 && !visited[i + w]) w++;
                    int h = 1;
                    // The block grows while the whole next row span is solid and unclaimed, so
                    // rects never overlap and together cover every solid cell once.
                    while (y + h < ny)
                    {
                        int ro = (y + h) * nx + x;
                        bool ok = true;
                        for (int k = 0; k < w; k++) if (cells[ro + k] == 0 || visited[ro + k]) { ok = false; break; }
                        if (!ok) break;
                        h++;
                    }
                    for (int yy = 0; yy < h; yy++) { int ro = (y + yy) * nx + x; for (int k = 0; k < w; k++) visited[ro + k] = true; }
                    outp.Add(new CarveRect(x, y, w, h));
                }
            }
            else
            {
                for (int x = 0; x < nx; x++)
                for (int y = 0; y < ny; y++)
                {
                    int i = y * nx + x;
                    if (cells[i] == 0 || visited[i]) continue;
                    int h = 1; while (y + h < ny && cells[i + h * nx] != 0 && !visited[i + h * nx]) h++;
                    int w = 1;
                    while (x + w < nx)
                    {
                        bool ok = true;
                        for (int k = 0; k < h; k++) { int ri = (y + k) * nx + x + w; if (cells[ri] == 0 || visited[ri]) { ok = false; break; } }
                        if (!ok) break;
                        w++;
                    }
                    for (int xx = 0; xx < w; xx++) for (int k = 0; k < h; k++) visited[(y + k) * nx + x + xx] = true;
                    outp.Add(new CarveRect(x, y, w, h));
                }
            }
            return outp;
        }

        /// <summary>The better of row-major and column-major merge passes.</summary>
        public static List<CarveRect> MergeBest(byte[] cells, int nx, int ny)
        {
            var a = MergeGreedy(cells, nx, ny, true);
            var b = MergeGreedy(cells, nx, ny, false);
            // Ties go to the row-first pass.
            return b.Count < a.Count ? b : a;
        }

        /// <summary>Hard cap on terrain rendering/collision quads. If a shape needs too many quads,
        /// coarsen the source cells until the merged result fits.</summary>
        public static List<CarveRect> MergeCapped(byte[] cells, int nx, int ny, int cap)
        {
            var rects = MergeBest(cells, nx, ny);
            // A cap of zero or less means no cap.
            if (rects.Count <= cap || cap <= 0) return rects;
            int scale = 2;
            while (true)
            {
                int cnx = (nx + scale - 1) / scale, cny = (ny + scale - 1) / scale;
                var coarse = new byte[cnx * cny];
                for (int cy = 0; cy < cny; cy++)
                for (int cx = 0; cx < cnx; cx++)
                {
                    int solid = 0, total = 0;
                    int maxY = Math.Min(ny, (cy + 1) * scale), maxX = Math.Min(nx, (cx + 1) * scale);
                    for (int y = cy * scale; y < maxY; y++)
                    for (int x = cx * scale; x < maxX; x++)
                    {
                        total++;
                        if (cells[y * nx + x] != 0) solid++;
                    }
                    // A coarse cell is solid when at least half its fine cells are, so coarsening
                    // can both add and drop ground. Example at scale 2: 2 of 4 solid gives 1, 1 of
                    // 4 gives 0; an edge block of 2 cells with 1 solid gives 1.
                    coarse[cy * cnx + cx] = solid > 0 && solid * 2 >= total ? (byte)1 : (byte)0;
                }
                var merged = MergeBest(coarse, cnx, cny);
                // A 1x1 coarse grid yields at most one rect, which ends the loop.
                if (merged.Count <= cap || (cnx <= 1 && cny <= 1))
                {
                    var outp = new List<CarveRect>(merged.Count);
                    for (int i = 0; i < merged.Count; i++)
                    {
                        int x = merged[i].X * scale, y = merged[i].Y * scale;
                        // Edge blocks can overhang the fine grid, so sizes are clipped. Example:
                        // nx 5, scale 2, a rect at coarse X 2 maps to x 4 with width 1, not 2.
                        int w = Math.Min(merged[i].W * scale, nx - x), h = Math.Min(merged[i].H * scale, ny - y);
                        if (w > 0 && h > 0) outp.Add(new CarveRect(x, y, w, h));
                    }
                    return outp;
                }
                scale *= 2;
            }
        }

        public static int CountSolid(byte[] cells)
        {
            int n = 0;
            if (cells != null) for (int i = 0; i < cells.Length; i++) if (cells[i] != 0) n++;
            return n;
        }
    }
}
