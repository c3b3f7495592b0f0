/*
 * Replaces a terrain object's solid 2D colliders with a byte grid of cells sampled from their
 * shapes, then lets carve requests cut capsules out of that grid. Init runs once: it creates a
 * child transform with an identity local transform to hold generated BoxCollider2Ds and sprite
 * tiles, and builds the grid; a carve that arrives before Awake calls Init itself. Each successful
 * carve clears cells, drops small islands, merges the remaining cells into rects through
 * CarveCore.MergeCapped, and points pooled boxes and tiles at those rects while disabling the
 * surplus. The original colliders are switched off on the first rebuild, and the original sprites
 * are hidden the first time tiles are built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JJKCards.Terrain
{
    /// <summary>
    /// One terrain object: a grid of solid cells over its collider footprint, plus one
    /// BoxCollider2D per merged solid rect. Carved cells are removed from the grid and the
    /// rects rebuilt.
    ///
    /// Carving touches only cells inside the shot's bounds.
    ///
    /// The piece's sprite is replaced by a set of tiles, one per solid rect, so the visual
    /// follows the remaining collision shape.
    /// </summary>
    [DisallowMultipleComponent]
    public partial class DalvovikCarvedPiece : MonoBehaviour
    {
        // ---- collision state ----
        private Collider2D[] originals = new Collider2D[0];
        /// <summary>
        /// shapes[i] describes originals[i]; BuildGrid fills both arrays together.
        /// </summary>
        private ShapeTest[] shapes = new ShapeTest[0];
        /// <summary>
        /// Grid size in cells; both are 0 when the piece has no usable collider.
        /// </summary>
        private int nx, ny;
        /// <summary>
        /// Grid origin and cell size in the piece's local space, which is also the space of the
        /// root child.
        /// </summary>
        private float x0, y0, cw, ch;
        /// <summary>
        /// One byte per cell at index gy * nx + gx, 1 for solid and 0 for empty.
        /// </summary>
        private byte[] cells;
        /// <summary>
        /// solid counts the remaining solid cells; originalSolid is the count right after BuildGrid
        /// and caps the island size threshold.
        /// </summary>
        private int solid, originalSolid;
        private PhysicsMaterial2D material;
        /// <summary>
        /// Pooled generated colliders; this list only grows, and entries beyond the current rect
        /// count are disabled.
        /// </summary>
        private readonly List<BoxCollider2D> boxes = new List<BoxCollider2D>();
        /// <summary>
        /// Scratch lists reused by every carve: indices of cells cleared by the capsule and of
        /// cells removed as islands.
        /// </summary>
        private readonly List<int> cleared = new List<int>();
        private readonly List<int> removed = new List<int>();
        /// <summary>
        /// dead marks a piece that yielded to another owner or failed to initialize, and DoCarve
        /// then refuses every request.
        /// </summary>
        private bool inited, dead;
        public int SolidCells { get { return solid; } }
        public bool IsCarved { get { return originalsOff; } }

        // ---- visual state ----
        private Transform root;
        /// <summary>
        /// Set before the visuals are built, so a piece with no usable template is not searched
        /// again.
        /// </summary>
        private bool visualsReady;
        private SpriteRenderer template;
        private Component templateMask;
        private Sprite tileSprite, tileMaskSprite;
        private int tileLayer;
        private string tileTag;
        private float tileZ;
        private bool originalsOff;
        private int activeTiles;
        public int TileCount { get { return activeTiles; } }
        /// <summary>
        /// Pooled sprite tiles under root; tile i draws rects[i] from the latest rebuild.
        /// </summary>
        private readonly List<Tile> tiles = new List<Tile>();

        private void Awake() { Init(); }

        private void Init()
        {
            if (inited) return;
            inited = true;
            // A DalvovikCarvedPiece already on this object (another copy of the mod): one owner.
            if (transform.Find("dalvovik-carve") != null || HasOtherOwner())
            {
                dead = true;
                Destroy(this);
                return;
            }
            try
            {
                var go = new GameObject("dalvovik-carve");
                go.layer = gameObject.layer;
                // Copying the tag is attempted; if the assignment throws, the child keeps the
                // default tag.
                try { go.tag = gameObject.tag; }
                catch { }
                root = go.transform;
                root.SetParent(transform, false);
                // An identity local transform means offsets and positions computed in the piece's
                // local space apply unchanged to boxes and tiles on this child.
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                root.localScale = Vector3.one;
                BuildGrid();
            }
            catch (Exception e)
            {
                // Any failure while building leaves the piece dead, so no later carve works on a
                // half-built grid.
                dead = true;
                TerrainCarve.Warn("init " + name, e);
            }
        }

        private bool HasOtherOwner()
        {
            // Matches by type name rather than by type, so a copy of this class loaded from
            // another assembly also counts as an owner.
            var all = GetComponents<MonoBehaviour>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i] != this && all[i].GetType().Name == "DalvovikCarvedPiece")
                    return true;
            return false;
        }

        // ---------------------------------------------------------------
        // Collision: grid
        // ---------------------------------------------------------------

        private void BuildGrid()
        {
            // Absolute scale lets the shape tests and bounds work at world size without mirroring.
            var ls = transform.lossyScale;
            float sx = Mathf.Abs(ls.x), sy = Mathf.Abs(ls.y);

            var cols = new List<Collider2D>();
            var shps = new List<ShapeTest>();
            bool any = false;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var c in GetComponents<Collider2D>())
            {
                // Disabled and trigger colliders are ignored; they stay as they are and are never
                // disabled by the rebuild.
                if (c == null || !c.enabled || c.isTrigger) continue;
                // Colliders merged into a composite are skipped.
                if (c.usedByComposite) continue;
                // The first accepted collider with a shared material supplies it to every
                // generated box.
                if (material == null && c.sharedMaterial != null) material = c.sharedMaterial;
                var sh = ShapeTest.From(c, sx, sy);
                if (sh == null) continue;
                Vector2 lo, hi;
                if (!TerrainCarve.ColliderLocalBounds(c, sx, sy, out lo, out hi)) continue;
                // Only colliders in the grid are replaced by it.
                cols.Add(c);
                shps.Add(sh);
                any = true;
                // The grid rectangle is the union of the local bounds of every accepted collider.
                if (lo.x < minX) minX = lo.x;
                if (lo.y < minY) minY = lo.y;
                if (hi.x > maxX) maxX = hi.x;
                if (hi.y > maxY) maxY = hi.y;
            }
            originals = cols.ToArray();
            shapes = shps.ToArray();

            float w = maxX - minX, h = maxY - minY;
            // A grid is built only with at least one collider, non-zero width, height and scale;
            // the negated comparisons also reject NaN widths.
            if (!any || !(w > 1e-6f) || !(h > 1e-6f) || sx < 1e-6f || sy < 1e-6f)
            {
                nx = ny = 0;
                cells = new byte[0];
                return;
            }

            // FitGrid picks the column and row counts, and the footprint is split evenly, so w 4,
            // h 2, nx 8, ny 4 give cw = ch = 0.5.
            CarveCore.FitGrid(w, h, sx, sy, out nx, out ny);
            x0 = minX;
            y0 = minY;
            cw = w / nx;
            ch = h / ny;
            cells = new byte[nx * ny];

            var me = transform;
            int count = 0;
            for (int gy = 0; gy < ny; gy++)
            {
                // Each cell is sampled at its centre: with y0 -1 and ch 0.5 the first row tests y
                // -0.75. A cell is solid if any shape contains that point, and the break stops at
                // the first hit.
                float ly = y0 + (gy + 0.5f) * ch;
                for (int gx = 0; gx < nx; gx++)
                {
                    float lx = x0 + (gx + 0.5f) * cw;
                    for (int s = 0; s < shapes.Length; s++)
                    {
                        if (shapes[s].ContainsAtInit(lx, ly, me))
                        {
                            cells[gy * nx + gx] = 1;
                            count++;
                            break;
                        }
                    }
                }
            }
            solid = originalSolid = count;
        }

        // ---------------------------------------------------------------
        // Carving
        // ---------------------------------------------------------------

        /// <summary>
        /// args: kind, ax, ay, bx, by, radius; a seventh slot, when present, receives 1 on
        /// success and 0 otherwise.
        /// </summary>
        public void DalvovikCarve(float[] args)
        {
            bool ok = false;
            // Exceptions are logged and turned into a false result, so callers see only the flag
            // written to args[6].
            try { ok = DoCarve(args); }
            catch (Exception e) { TerrainCarve.Warn("carve " + name, e); }
            if (args != null && args.Length >= 7) args[6] = ok ? 1f : 0f;
        }

        private bool DoCarve(float[] a)
        {
            if (a == null || a.Length < 6) return false;
            // Carving may arrive before the owner wakes.
            if (!inited) Init();
            // Nothing is carved when the piece is dead, has no grid or has no solid cells left.
            if (dead || cells == null || nx <= 0 || ny <= 0 || solid <= 0) return false;

            // Kind 1 carves the segment from A to B; any other kind carves a disc at A, because B
            // then equals A.
            int kind = Mathf.RoundToInt(a[0]);
            Vector2 A = new Vector2(a[1], a[2]);
            Vector2 B = kind == 1 ? new Vector2(a[3], a[4]) : A;
            float radius = a[5];
            // The radius must be positive and at most 1000; NaN fails the positive test.
            if (!TerrainCarve.Finite(A) || !TerrainCarve.Finite(B) || !(radius > 0f) || radius > 1000f) return false;

            var local = transform.localToWorldMatrix;
            double m00 = local.m00, m10 = local.m10, m01 = local.m01, m11 = local.m11;
            // Each column of the matrix's 2D part gives the world length of one local unit along
            // one axis, so multiplying by cw and ch gives a cell's world size; scale 2 and cw 0.5
            // give 1, so radius 1.5 widens to 2.
            double maxCell = Math.Max(Math.Sqrt(m00 * m00 + m10 * m10) * cw, Math.Sqrt(m01 * m01 + m11 * m11) * ch);
            // Widen by half the larger world-space cell size.
            double widenedR = radius + 0.5 * maxCell;

            cleared.Clear();
            // CarveCapsule receives the grid, the piece's local-to-world translation and linear
            // parts, and the widened radius; its result counts the cleared cells, whose indices
            // are appended to cleared.
            int changed = CarveCore.CarveCapsule(cells, nx, ny, x0, y0, cw, ch,
                local.m03, local.m13, m00, m10, m01, m11,
                A.x, A.y, B.x, B.y, widenedR, cleared);
            if (changed == 0) return false;

            // Small islands cut off by the carve are removed as well.
            removed.Clear();
            // The island size threshold never exceeds the piece's original cell count.
            int islands = CarveCore.RemoveSmallIslands(cells, nx, ny, cleared,
                Math.Min(CarveCore.MinIsland, originalSolid), removed);

            solid -= (changed + islands);
            // The clamp keeps later checks and tile counts from ever seeing a negative total.
            if (solid < 0) solid = 0;

            // Colliders are rebuilt first; a failure in the visuals is logged without undoing the
            // collision change, and the carve still reports success.
            var rects = RebuildColliders();
            try { UpdateTiles(rects); }
            catch (Exception e) { TerrainCarve.Warn("visuals " + name, e); }
            if (!loggedCarve)
            {
                loggedCarve = true;
                Debug.Log("[dalvovik-carve] carved '" + name + "' -> " + activeTiles + " tiles");
            }
            return true;
        }

        private static readonly List<CarveRect> NoRects = new List<CarveRect>();

        private List<CarveRect> RebuildColliders()
        {
            // With no solid cells left, the shared empty list makes the loop below disable every
            // box.
            var rects = solid > 0 ? CarveCore.MergeCapped(cells, nx, ny, CarveCore.MaxBoxes) : NoRects;
            while (boxes.Count < rects.Count) boxes.Add(NewBox());
            for (int i = 0; i < rects.Count; i++)
            {
                var r = rects[i];
                var box = boxes[i];
                // Converts a rect in cells to local units: X 2, W 3, cw 0.5 and x0 -1 give centre
                // x -1 + 3.5 * 0.5 = 0.75 and width 1.5.
                var off = new Vector2(x0 + (r.X + r.W * 0.5f) * cw, y0 + (r.Y + r.H * 0.5f) * ch);
                var size = new Vector2(r.W * cw, r.H * ch);
                // Offset and size are assigned only when their values differ.
                if (box.offset.x != off.x || box.offset.y != off.y) box.offset = off;
                if (box.size.x != size.x || box.size.y != size.y) box.size = size;
                if (!box.enabled) box.enabled = true;
            }
            for (int i = rects.Count; i < boxes.Count; i++)
                if (boxes[i].enabled) boxes[i].enabled = false;
            // The original colliders are disabled on the first rebuild only, and nothing here
            // enables them again.
            if (!originalsOff)
            {
                originalsOff = true;
                for (int i = 0; i < originals.Length; i++)
                    if (originals[i] != null) originals[i].enabled = false;
            }
            return rects;
        }

        private BoxCollider2D NewBox()
        {
            // Boxes go on the root child, whose identity local transform lets grid-space offsets
            // apply unchanged.
            var box = root.gameObject.AddComponent<BoxCollider2D>();
            box.isTrigger = false;
            box.usedByEffector = false;
            box.edgeRadius = 0f;
            if (material != null) box.sharedMaterial = material;
            return box;
        }

        // ---------------------------------------------------------------
        // Visuals: the tile-grid illusion
        // ---------------------------------------------------------------

        private void InitVisuals()
        {
            // Set before the search, so a piece that finds no template keeps template null and
            // draws no tiles on later carves.
            visualsReady = true;
            var own = new List<SpriteRenderer>();
            var each = GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < each.Length; i++)
            {
                var r = each[i];
                // Renderers under root are the generated tiles and are never treated as originals.
                if (r == null || r.transform.IsChildOf(root)) continue;
                // Renderers on the piece itself or on children without a solid collider of
                // their own belong to this piece; children with one are separate pieces.
                if (r.gameObject == gameObject || !OwnsSolidCollider(r.gameObject)) own.Add(r);
            }
            var mapRoot = TerrainCarve.MapRoot();
            // The parent's sprite is used only when the parent is not the map root.
            if (own.Count == 0 && transform.parent != null && transform.parent != mapRoot)
            {
                // No renderer of its own: fall back to the parent's sprite.
                var p = transform.parent.GetComponent<SpriteRenderer>();
                if (p != null) own.Add(p);
            }
            template = null;
            float bestArea = float.MinValue;
            for (int i = 0; i < own.Count; i++)
            {
                var r = own[i];
                if (r.sprite == null) continue;
                // Prefer the piece's own renderer, then opaque ones, then the largest.
                float a = r.bounds.size.x * r.bounds.size.y
                    + (r.color.a >= 0.5f ? 1e6f : 0f)
                    + (r.gameObject == gameObject ? 1e7f : 0f);
                if (a > bestArea) { bestArea = a; template = r; }
            }
            // Without a template the original sprites stay visible and UpdateTiles draws nothing.
            if (template == null) return;
            templateMask = CarveGfx.GetMask(template.gameObject);

            // A simple sprite that fills the grid is reused for the tiles; anything else
            // falls back to a plain square.
            bool spriteTiles = template.drawMode == SpriteDrawMode.Simple && SpriteFillsGrid(template);
            tileSprite = spriteTiles ? template.sprite : CarveGfx.Square;
            var tileMask = templateMask != null ? CarveGfx.MaskSprite(templateMask) : null;
            // The template's mask sprite is used only when tiles reuse the template sprite;
            // otherwise the tile sprite also serves as the mask sprite.
            tileMaskSprite = spriteTiles && tileMask != null ? tileMask : tileSprite;
            tileLayer = template.gameObject.layer;
            tileTag = template.gameObject.tag;
            // Tiles sit at the visual's depth.
            tileZ = template.transform.position.z;

            // Every renderer gathered for this piece is hidden, not only the template.
            for (int i = 0; i < own.Count; i++) own[i].enabled = false;
            DisableMasks(gameObject);
            // A template outside this object, as with the parent fallback, has its masks hidden as
            // well.
            if (!template.transform.IsChildOf(transform)) DisableMasks(template.gameObject);
            // SFPolygon visuals are hidden along with the original sprites.
            var polys = GetComponentsInChildren<SFPolygon>(true);
            for (int i = 0; i < polys.Length; i++)
                if (polys[i] != null) polys[i].enabled = false;
        }

        // True when the object has a non-trigger 2D collider.
        private bool OwnsSolidCollider(GameObject go)
        {
            var cs = go.GetComponents<Collider2D>();
            for (int i = 0; i < cs.Length; i++)
                if (cs[i] != null && !cs[i].isTrigger) return true;
            return false;
        }

        private void DisableMasks(GameObject go)
        {
            foreach (var m in CarveGfx.GetMasksInChildren(go))
            {
                var r = m as Renderer;
                if (r == null || r.transform.IsChildOf(root)) continue;
                // Masks on other solid objects stay; those on the piece, the template or
                // colliderless decor are hidden.
                if (r.gameObject != gameObject && r.gameObject != template.gameObject && OwnsSolidCollider(r.gameObject)) continue;
                r.enabled = false;
            }
        }

        /// <summary>True when the template's visible sprite spans the collider footprint.</summary>
        private bool SpriteFillsGrid(SpriteRenderer sr)
        {
            // Only a single box collider can match a rectangular sprite.
            if (shapes.Length != 1 || shapes[0].kind != ShapeTest.Box) return false;
            var s = sr.sprite;
            if (s == null) return false;
            var sb = s.bounds;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            var tr = sr.transform;
            // The four sprite bounds corners are carried from the sprite's space through world
            // into the piece's local space to measure the sprite's extent there.
            for (int i = 0; i < 4; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? sb.min.x : sb.max.x,
                    (i & 2) == 0 ? sb.min.y : sb.max.y, 0f);
                var p = transform.InverseTransformPoint(tr.TransformPoint(corner));
                if (p.x < minX) minX = p.x;
                if (p.x > maxX) maxX = p.x;
                if (p.y < minY) minY = p.y;
                if (p.y > maxY) maxY = p.y;
            }
            // A rotated sprite falls back to squares.
            var right = transform.InverseTransformDirection(tr.right);
            // Any rotation of the sprite relative to the piece beyond a tiny slope rejects it.
            if (Mathf.Abs(right.y) > 1e-4f * Mathf.Abs(right.x)) return false;
            float gridW = nx * cw, gridH = ny * ch;
            // The tolerance is 5% of each grid side plus 0.001, so a grid 4 units wide accepts
            // edges within 0.201.
            float ex = 0.05f * gridW + 1e-3f, ey = 0.05f * gridH + 1e-3f;
            return Mathf.Abs(minX - x0) <= ex && Mathf.Abs(maxX - (x0 + gridW)) <= ex
                && Mathf.Abs(minY - y0) <= ey && Mathf.Abs(maxY - (y0 + gridH)) <= ey;
        }

        /// <summary>
        /// A pooled tile object with its transform cached.
        /// </summary>
        private sealed class Tile
        {
            public GameObject go;
            public Transform t;
        }

        private void UpdateTiles(List<CarveRect> rects)
        {
            // Visual setup is deferred until the first carve reaches this point.
            if (!visualsReady) InitVisuals();
            if (template == null) { activeTiles = 0; return; }

            int rc = solid > 0 ? rects.Count : 0;
            // Tile scale and offset come from the tile sprite's bounds. Opaque tiles overlap
            // by 0.002 world units per side, so no seam shows between them.
            var sb = tileSprite.bounds;
            // The pivot is the sprite bounds centre, mirrored when the template is flipped;
            // subtracting it times the tile scale centres the drawn sprite on the rect.
            float pivotX = template.flipX ? -sb.center.x : sb.center.x;
            float pivotY = template.flipY ? -sb.center.y : sb.center.y;
            float ssx = Mathf.Max(sb.size.x, 1e-6f), ssy = Mathf.Max(sb.size.y, 1e-6f);
            var ls = transform.lossyScale;
            bool opaque = template.color.a >= 0.99f;
            // The overlap is fixed in world units and converted to local, so lossy scale 2 gives
            // 0.001 per side; W 3, cw 0.5 and a sprite width of 1 then give pw 1.502 and an x
            // scale of 1.502.
            float ovLocalX = opaque ? 0.002f / Mathf.Max(Mathf.Abs(ls.x), 1e-6f) : 0f;
            float ovLocalY = opaque ? 0.002f / Mathf.Max(Mathf.Abs(ls.y), 1e-6f) : 0f;

            for (int i = 0; i < rc; i++)
            {
                Tile tile = i < tiles.Count ? tiles[i] : null;
                if (tile == null)
                {
                    tile = NewTile();
                    tiles.Add(tile);
                }
                var r = rects[i];
                float pw = r.W * cw + 2f * ovLocalX, ph = r.H * ch + 2f * ovLocalY;
                float cx = x0 + (r.X + r.W * 0.5f) * cw;
                float cy = y0 + (r.Y + r.H * 0.5f) * ch;
                float tsx = pw / ssx, tsy = ph / ssy;
                tile.t.localScale = new Vector3(tsx, tsy, 1f);
                tile.t.localPosition = new Vector3(cx - pivotX * tsx, cy - pivotY * tsy, 0f);
                var wp = tile.t.position;
                // Depth is set in world space after positioning, so tiles sit at the template's
                // world z whatever the piece's own z is.
                if (wp.z != tileZ) tile.t.position = new Vector3(wp.x, wp.y, tileZ);
                if (!tile.go.activeSelf) tile.go.SetActive(true);
            }
            // Surplus tiles are deactivated, not destroyed, and later carves reuse them.
            for (int i = rc; i < tiles.Count; i++)
                if (tiles[i].go.activeSelf) tiles[i].go.SetActive(false);
            activeTiles = rc;
        }

        private Tile NewTile()
        {
            var go = new GameObject("tile");
            go.layer = tileLayer;
            try { go.tag = tileTag; }
            catch { }
            var t = go.transform;
            t.SetParent(root, false);
            t.localRotation = Quaternion.identity;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = tileSprite;
            sr.drawMode = SpriteDrawMode.Simple;
            // Renderer settings are copied from the template so tiles sort, tint and mask like the
            // original sprite.
            sr.color = template.color;
            if (template.sharedMaterial != null) sr.sharedMaterial = template.sharedMaterial;
            sr.sortingLayerID = template.sortingLayerID;
            sr.sortingOrder = template.sortingOrder;
            sr.maskInteraction = template.maskInteraction;
            sr.flipX = template.flipX;
            sr.flipY = template.flipY;
            // Copying spriteSortPoint is attempted; if it throws, the tile keeps the default.
            try { sr.spriteSortPoint = template.spriteSortPoint; }
            catch { }
            // A mask is cloned onto a tile only when the template had one; the last argument is
            // false when the tile tag is NoMask.
            if (templateMask != null) CarveGfx.CloneMask(templateMask, go, tileMaskSprite, tileTag != "NoMask");
            return new Tile { go = go, t = t };
        }

        /// <summary>
        /// Static, so only the first carve of any piece is logged and later carves stay silent.
        /// </summary>
        private static bool loggedCarve;
    }
}
