/*
 * Builds sprite art for a map from a spec's layers and keeps it in step with the live stage
 * objects. Init supplies the spec, the object ids and the owning map. On the third Update, Build
 * acquires textures, finds the objects and creates one Item per sprite: paint slices for content
 * pieces, skin sprites (queued in waiting when the object is absent) and stage-anchored layers.
 * LateUpdate then retries missing objects for a limited time after entry, moves the root to the
 * reference object, computes the stage fade from horizontal distance, and updates each Item by its
 * mode, with Animate applying motions. An exception in either phase hides every renderer and stops
 * the work, and OnDestroy releases the parented objects, sprites and textures.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
namespace JJKCards.Maps;

/// <summary>
/// Map art built from the pack's layers on top of the live stage.
///
/// On the first updates the stage's objects are looked up, and:
///
///   - paint layers -> one sprite per content piece, cut from the paint texture, sorted into
///     the MapParticle layer inside the mask and following the piece's object.
///   - skin layers -> a sprite following a content piece, or a sprite parented under any
///     other object. Objects that are not there yet are retried for a while.
///   - other layers (base, back, front) -> stage-anchored sprites with their animations;
///     the base layer fades out as the stage moves away from the centre.
/// </summary>
internal sealed class MapKitArt : MonoBehaviour
{
    /// <summary>
    /// Fixed world z for paint slices and following skins; skins sit one unit lower in z than
    /// paint.
    /// </summary>
    private const float PaintZ = -50f;
    private const float SkinZ = -51f;
    /// <summary>
    /// Per-kind base sorting orders; each layer's Order is added and Sort clamps the sum, e.g. a
    /// back layer with Order 5 gets -28995 on "Background".
    /// </summary>
    private const int BackBase = -29000;
    private const int BaseBase = -30000;
    private const int FrontBase = 100;
    /// <summary>
    /// World units added on every side of a piece's box before its paint slice is cut, so rotated
    /// or slightly moved edges stay covered.
    /// </summary>
    private const float PaintPad = 0.15f;
    /// <summary>
    /// Once the map is entered, missing objects are searched for during 15 seconds of unscaled
    /// time, at most every half second.
    /// </summary>
    private const float ResolveWindow = 15f;
    private const float ResolveEvery = 0.5f;
    /// <summary>
    /// Converts spec.WidthPx to world units for the stage fade width.
    /// </summary>
    private const float PxPerUnit = 27f;
    /// <summary>
    /// These values must match the numbers stored in the layer and piece data; Mode chooses the
    /// branch in UpdateItem.
    /// </summary>
    private const int ModeStatic = 0, ModeFollow = 1, ModePaint = 2, ModeParented = 3, ModeBase = 4;
    private const int KindBase = 0, KindPaint = 3, KindSkin = 4, KindFront = 5;
    private const int PieceRect = 0, PieceBg = 1;
    private const int MotNone = 0, MotSpin = 1, MotBob = 2, MotRock = 3, MotFlicker = 4, MotSweep = 5, MotBreathe = 6;

    /// <summary>
    /// One created sprite object; Pos, Rot, Scale and Col are its rest pose, which Animate offsets
    /// each frame, and Piece indexes objs and spec.Pieces (-1 when untied).
    /// </summary>
    private sealed class Item
    {
        public Transform T;
        public SpriteRenderer R;
        public MapKitLayer L;
        public Vector3 Pos, Scale;
        public float Rot;
        public Color Col;
        public int Mode;
        public int Piece = -1;
        /// <summary>
        /// Set once a paint slice's object has been found, so a slice is hidden on loss only after
        /// its first sighting.
        /// </summary>
        public bool Seen;
    }

    /// <summary>
    /// Shared by all instances and kept out of sprites, so OnDestroy never destroys it.
    /// </summary>
    private static Sprite white;

    private MapKitMap spec;
    private Map map;
    private Transform container;
    private string[] ids;
    /// <summary>
    /// Parallel to ids: objs[i] is the live object found for ids[i] or null; piece indices and
    /// RefObject index into it.
    /// </summary>
    private GameObject[] objs;
    private List<Item> items = new List<Item>();
    private List<MapKitLayer> waiting = new List<MapKitLayer>();
    private List<Sprite> sprites = new List<Sprite>();
    /// <summary>
    /// Static, so the "dressed" line is logged once per spec key for the whole process.
    /// </summary>
    private static readonly HashSet<string> Logged = new HashSet<string>();
    /// <summary>True when this map's theme particles should be hidden.</summary>
    internal bool WantsParticlesOff(bool previousPainted)
    {
        // Without previousPainted, stage above 0.5 means the root is under 0.5 + half/2 units from
        // x = 0.
        return !failed && spec != null && spec.HideThemeParticles &&
               (previousPainted || (built && stage > 0.5f));
    }

    private int frames;
    private bool built, failed;
    private bool acquired;
    private bool entered;
    private float resolveUntil;
    private float nextResolve;
    private float stage;
    /// <summary>
    /// While true, LateUpdate sorts paint and follow sprites at order 0 instead of 1.
    /// </summary>
    internal bool Hiding;
    /// <summary>
    /// Starts at 0, so sprites made during Build use order 0 until the first LateUpdate.
    /// </summary>
    private int paintOrder;

    /// <summary>
    /// Must run before any Update does work; until then spec is null and Update returns at once.
    /// </summary>
    internal void Init(MapKitMap s, string[] objectIds, Map owner)
    {
        spec = s;
        ids = objectIds;
        objs = new GameObject[objectIds.Length];
        map = owner;
        container = owner != null ? owner.transform : null;
    }

    private void Update()
    {
        if (spec == null) return;
        // Also once built or failed: the map's end releases the textures and sprites.
        if (map == null) { Destroy(gameObject); return; }
        if (built || failed) return;
        // The first two Updates return, so the build happens on the third.
        if (++frames < 3) return; // let Awake/Start settle first
        // A build error sets failed, so Build is not retried every frame.
        try { Build(); }
        catch (Exception e) { Fail("build", e); }
    }

    private void LateUpdate()
    {
        if (!built || failed) return;
        if (map == null) { Destroy(gameObject); return; }
        try
        {
            Resolve();
            FollowRoot();
            // 1 near the centre, falling to 0 half a frame width further out.
            float half = 0.5f * Mathf.Max(1f, spec.WidthPx / PxPerUnit);
            stage = 1f - Mathf.Clamp01((Mathf.Abs(transform.position.x) - 0.5f) / half);
            float t = Time.time;
            SetPaintOrder(Hiding ? 0 : 1);
            foreach (Item it in items) UpdateItem(it, t);
        }
        catch (Exception e) { Fail("update", e); }
    }

    private void Resolve()
    {
        // Unscaled time keeps the search window the same length under any time scale.
        float u = Time.unscaledTime;
        if (!entered)
        {
            // Searching starts once the map has been entered, and only for a limited window.
            if (!map.hasEntered) return;
            entered = true;
            resolveUntil = u + ResolveWindow;
        }
        // Searching also stops early once every object is found and no skin waits.
        if (u >= resolveUntil || u < nextResolve || (waiting.Count == 0 && Missing() == 0)) return;
        nextResolve = u + ResolveEvery;
        MapKitBridge.FindInstances(container, ids, objs);
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = waiting.Count - 1; i >= 0; i--)
            if (TryAddSkin(waiting[i])) waiting.RemoveAt(i);
    }

    private void OnDestroy()
    {
        // Parented sprites live under stage objects, not this one, so they are destroyed
        // explicitly; the rest go with this object's children.
        foreach (Item it in items)
            if (it.Mode == ModeParented && it.T != null) Destroy(it.T.gameObject);
        foreach (Sprite s in sprites) if (s != null) Destroy(s);
        items.Clear();
        sprites.Clear();
        // Balances the Acquire in Build only if it ran.
        if (acquired && spec != null) MapKitTextures.Release(spec.Key);
        acquired = false;
    }

    private void Fail(string what, Exception e)
    {
        failed = true;
        MapKit.Log?.LogWarning($"[MAPS] art for '{spec?.Name}' stopped ({what}): {e}");
        // Renderers are hidden rather than destroyed; LateUpdate stops touching them once failed
        // is set.
        foreach (Item it in items) if (it.R != null) it.R.enabled = false;
    }

    private int Missing()
    {
        int n = 0;
        foreach (GameObject o in objs) if (o == null) n++;
        return n;
    }

    // ------------------------------------------------------------------

    private void Build()
    {
        MapKitTextures.Acquire(spec.Key);
        // Set immediately so a later exception in Build still leads OnDestroy to release the
        // textures.
        acquired = true;
        MapKitBridge.FindInstances(container, ids, objs);
        int paint = 0;
        foreach (MapKitLayer l in spec.Layers)
        {
            if (l.Kind == KindSkin) { if (!TryAddSkin(l)) waiting.Add(l); }
            else if (l.Kind == KindPaint) { paint += AddPaint(l); }
            else
            {
                // A null item means the layer's texture was not found, and that layer is skipped.
                Item it = MakeItem(l, transform);
                if (it == null) continue;
                switch (l.Kind)
                {
                    case KindBase:
                        it.Mode = ModeBase;
                        Sort(it.R, "Background", BaseBase + l.Order);
                        break;
                    case KindFront:
                        Sort(it.R, "Front", FrontBase + l.Order);
                        break;
                    default:
                        Sort(it.R, "Background", BackBase + l.Order);
                        break;
                }
                Place(it);
            }
        }
        built = true;
        // Positions the root now instead of waiting for the next LateUpdate.
        FollowRoot();
        if (Logged.Add(spec.Key))
            MapKit.Log?.LogInfo($"[MAPS] dressed '{spec.Name}' (layers {items.Count + waiting.Count}, paint pieces {paint}, {MapKit.ModName})");
    }

    private int AddPaint(MapKitLayer l)
    {
        Texture2D tex = MapKitTextures.Get(spec.Key, l.File);
        if (tex == null || spec.Pieces == null) return 0;
        // ox, oy is the paint layer's lower-left corner; upx and vpx are texture pixels per world
        // unit, e.g. 1080 px over W 40 gives 27.
        float ox = l.X - l.W * 0.5f, oy = l.Y - l.H * 0.5f;
        float upx = tex.width / Mathf.Max(0.01f, Mathf.Abs(l.W));
        float vpx = tex.height / Mathf.Max(0.01f, Mathf.Abs(l.H));
        int added = 0;
        // Piece i pairs with objs[i]; the loop stops at the shorter array.
        for (int i = 0; i < spec.Pieces.Length && i < objs.Length; i++)
        {
            MapKitPiece p = spec.Pieces[i];
            if (p.Kind != PieceRect && p.Kind != PieceBg) continue;
            // Pieces with several keys are skipped.
            if (p.Keys != null && p.Keys.Length > 1) continue;
            // Axis-aligned half extents of the rotated piece plus padding; a 2 by 1 piece at 90
            // degrees gives hw 0.65 and hh 1.15.
            float ca = Mathf.Abs(Mathf.Cos(p.Rot * Mathf.Deg2Rad)), sa = Mathf.Abs(Mathf.Sin(p.Rot * Mathf.Deg2Rad));
            float hw = 0.5f * (p.W * ca + p.H * sa) + PaintPad;
            float hh = 0.5f * (p.W * sa + p.H * ca) + PaintPad;
            // The rect is clamped to the texture, so pieces wholly outside it give an empty rect
            // and are skipped below.
            int u0 = Mathf.Clamp(Mathf.FloorToInt((p.X - hw - ox) * upx), 0, tex.width);
            int u1 = Mathf.Clamp(Mathf.CeilToInt((p.X + hw - ox) * upx), 0, tex.width);
            int v0 = Mathf.Clamp(Mathf.FloorToInt((p.Y - hh - oy) * vpx), 0, tex.height);
            int v1 = Mathf.Clamp(Mathf.CeilToInt((p.Y + hh - oy) * vpx), 0, tex.height);
            if (u1 - u0 < 1 || v1 - v0 < 1) continue;
            // The pivot is the piece centre inside the cut rect, so the slice lines up when placed
            // at its object's position.
            Vector2 pivot = new Vector2(((p.X - ox) * upx - u0) / (u1 - u0), ((p.Y - oy) * vpx - v0) / (v1 - v0));
            Sprite sp = Sprite.Create(tex, new Rect(u0, v0, u1 - u0, v1 - v0), pivot, upx, 0, SpriteMeshType.FullRect);
            sp.name = tex.name + "-" + i;
            sprites.Add(sp);
            Item it = NewItem(l, sp, transform);
            it.Mode = ModePaint;
            it.Piece = i;
            it.Pos = new Vector3(p.X, p.Y, PaintZ);
            it.Rot = 0f;
            // The slice's pixels per unit is upx; this y scale fixes the height when vpx differs,
            // e.g. upx 27 and vpx 13.5 give 2.
            it.Scale = new Vector3(1f, upx / Mathf.Max(0.01f, vpx), 1f);
            Sort(it.R, "MapParticle", paintOrder);
            it.R.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            Place(it);
            added++;
        }
        return added;
    }

    /// <summary>Dress a live skin object: a following sprite for content pieces, a sprite
    /// parented under the object itself for anything else. False when the object isn't present yet.</summary>
    private bool TryAddSkin(MapKitLayer l)
    {
        // Returns true for an index outside the pieces, dropping the layer instead of waiting on
        // it.
        if (l.Piece < 0 || l.Piece >= objs.Length || spec.Pieces == null || l.Piece >= spec.Pieces.Length) return true;
        GameObject go = objs[l.Piece];
        if (go == null) return false;
        int kind = spec.Pieces[l.Piece].Kind;
        bool content = kind == PieceRect || kind == PieceBg;
        // Content skins hang under this root and are moved in UpdateItem; others are parented
        // under the object itself.
        Item it = MakeItem(l, content ? transform : go.transform);
        if (it == null) return true;
        it.Piece = l.Piece;
        if (content)
        {
            it.Mode = ModeFollow;
            Sort(it.R, "MapParticle", paintOrder);
            it.R.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
        }
        else
        {
            it.Mode = ModeParented;
            Sort(it.R, "Default", 1 + l.Order);
            it.Pos = new Vector3(0f, 0f, -0.01f);
            it.Rot = 0f;
            // Dividing by the object's local scale keeps the object's own scaling from resizing
            // the sprite.
            Vector3 gs = go.transform.localScale;
            it.Scale = new Vector3(it.Scale.x / Mathf.Max(0.0001f, Mathf.Abs(gs.x)),
                                   it.Scale.y / Mathf.Max(0.0001f, Mathf.Abs(gs.y)), 1f);
        }
        Place(it);
        return true;
    }

    private Item MakeItem(MapKitLayer l, Transform parent)
    {
        Sprite sp;
        // Base layers and layers without a file use the white sprite, coloured by the tint.
        if (l.Kind == KindBase || string.IsNullOrEmpty(l.File)) sp = WhiteSprite();
        else
        {
            Texture2D tex = MapKitTextures.Get(spec.Key, l.File);
            if (tex == null) return null;
            // Pixels per unit tex.width/|W| makes the sprite W units wide; e.g. 512 by 256 with W
            // 8, H 3 gives bounds 8 by 4 and scale (1, 0.75).
            sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), tex.width / Mathf.Max(0.01f, Mathf.Abs(l.W)), 0, SpriteMeshType.FullRect);
            sp.name = tex.name;
            sprites.Add(sp);
        }
        Item it = NewItem(l, sp, parent);
        Vector2 s = sp.bounds.size;
        // A negative W or H gives a negative scale, mirroring the sprite.
        it.Scale = new Vector3(l.W / Mathf.Max(0.0001f, s.x), l.H / Mathf.Max(0.0001f, s.y), 1f);
        return it;
    }

    private Item NewItem(MapKitLayer l, Sprite sp, Transform parent)
    {
        GameObject go = new GameObject("dalvovik-art-" + (l.File ?? "base"));
        try { go.tag = "NoMask"; } catch { /* the tag may be unregistered */ }
        // False keeps the item's Pos as a local position under the parent.
        go.transform.SetParent(parent, false);
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sp;
        sr.color = l.Tint;
        Item it = new Item { T = go.transform, R = sr, L = l, Rot = l.Rot, Col = l.Tint,
                             Pos = new Vector3(l.X, l.Y, 0f), Scale = Vector3.one };
        items.Add(it);
        return it;
    }

    private void SetPaintOrder(int order)
    {
        // Renderers are only touched when the order changes.
        if (order == paintOrder) return;
        paintOrder = order;
        foreach (Item it in items)
            if ((it.Mode == ModePaint || it.Mode == ModeFollow) && it.R != null) it.R.sortingOrder = order;
    }

    private static void Sort(SpriteRenderer r, string layer, int order)
    {
        r.sortingLayerID = SortingLayer.NameToID(layer);
        // Keeps the sum within the range a sorting order can hold.
        r.sortingOrder = Mathf.Clamp(order, -32000, 32000);
    }

    private static void Place(Item it)
    {
        it.T.localPosition = it.Pos;
        it.T.localRotation = Quaternion.Euler(0f, 0f, it.Rot);
        it.T.localScale = it.Scale;
    }

    private void FollowRoot()
    {
        int r = spec.RefObject;
        // Without a found reference object the root stays where it is.
        if (r < 0 || r >= objs.Length || objs[r] == null) return;
        Vector3 p = objs[r].transform.position;
        // Places the root so the spec's reference point lands on the object, with no rotation.
        transform.position = new Vector3(p.x - spec.RefX, p.y - spec.RefY, 0f);
        transform.rotation = Quaternion.identity;
    }

    private void UpdateItem(Item it, float t)
    {
        if (it.R == null) return;
        switch (it.Mode)
        {
            case ModeParented:
                return; // the object owns its transform
            case ModeBase:
            {
                Color c = it.Col;
                c.a *= stage;
                it.R.color = c;
                it.R.enabled = stage > 0.001f;
                return;
            }
            case ModePaint:
            {
                GameObject o = objs[it.Piece];
                // Before the object is first seen the slice stays enabled at its placed position.
                if (o == null) { if (it.Seen) it.R.enabled = false; return; }
                it.Seen = true;
                bool on = o.activeInHierarchy;
                it.R.enabled = on;
                if (!on) return;
                Vector3 op = o.transform.position; // world
                // Only the position follows; the slice keeps its own rotation and scale.
                it.T.position = new Vector3(op.x, op.y, PaintZ);
                return;
            }
            case ModeFollow:
            {
                GameObject o = objs[it.Piece];
                bool on = o != null && o.activeInHierarchy;
                it.R.enabled = on;
                if (!on) return;
                Transform ot = o.transform;
                Vector3 op = ot.position, oscale = ot.lossyScale;
                it.T.position = new Vector3(op.x, op.y, SkinZ);
                it.T.rotation = ot.rotation;
                // W and H cancel out, so under an unscaled root the sprite spans the object's
                // lossy scale along each axis.
                it.T.localScale = new Vector3(it.Scale.x * Mathf.Abs(oscale.x) / Mathf.Max(0.0001f, Mathf.Abs(it.L.W)),
                                              it.Scale.y * Mathf.Abs(oscale.y) / Mathf.Max(0.0001f, Mathf.Abs(it.L.H)), 1f);
                return;
            }
        }
        // Only static, back and front items reach Animate.
        Animate(it, t);
    }

    private static void Animate(Item it, float t)
    {
        MapKitLayer l = it.L;
        if (l.Motion == MotNone) return;
        // Angular rate from the period M2; a period of 0.01 or less gives 0, freezing time-based
        // motions at the phase M3.
        float w = l.M2 > 0.01f ? Mathf.PI * 2f / l.M2 : 0f;
        Vector3 p = it.Pos;
        Vector3 s = it.Scale;
        float rot = it.Rot;
        float a = it.Col.a;
        switch (l.Motion)
        {
            // Spin turns M1 degrees per second without bound.
            case MotSpin: rot += l.M1 * t + l.M3; break;
            case MotBob: p.y += l.M1 * Mathf.Sin(w * t + l.M3); break;
            case MotRock: rot += l.M1 * Mathf.Sin(w * t + l.M3); break;
            case MotFlicker:
            {
                // f stays in 0..1; with M1 0.4 the alpha ranges from 0.6 to 1 times the rest
                // alpha.
                float f = 0.5f + 0.5f * Mathf.Sin(w * t + l.M3) * Mathf.Sin(w * 2.37f * t + l.M3 * 1.7f + 1f);
                a *= 1f - Mathf.Clamp01(l.M1) * f;
                break;
            }
            case MotSweep:
                if (l.M2 > 0.01f)
                {
                    // The band travels across the period and fades in and out at its ends.
                    float local = Mathf.Repeat(l.M1 * t + l.M3, l.M2);
                    // The band moves from -M2/2 to +M2/2 at speed M1, then jumps back.
                    p.x += local - l.M2 * 0.5f;
                    // Fades across the first and last 15% of the period; at a quarter of that
                    // span, soft is 0.5.
                    float soft = Mathf.Min(local, l.M2 - local) / (l.M2 * 0.15f);
                    a *= Mathf.Clamp01(soft);
                }
                break;
            case MotBreathe:
            {
                // Scale swings by a fraction M1 around 1; alpha dims by up to M1 where b is -1.
                float b = Mathf.Sin(w * t + l.M3);
                s *= 1f + l.M1 * b;
                a *= 1f - Mathf.Clamp01(l.M1) * 0.5f * (1f - b);
                break;
            }
        }
        // Everything is recomputed from the rest pose each frame, so motion does not accumulate.
        it.T.localPosition = p;
        it.T.localRotation = Quaternion.Euler(0f, 0f, rot);
        it.T.localScale = s;
        Color c = it.Col;
        c.a = a;
        it.R.color = c;
    }

    private static Sprite WhiteSprite()
    {
        if (white != null) return white;
        // A 4 by 4 texture at 4 pixels per unit gives a 1 by 1 unit sprite, so MakeItem's scale
        // equals W and H.
        Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "dalvovik-mapart-white", wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[16];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
        tex.SetPixels32(px);
        tex.Apply(false, true);
        white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
        white.name = "dalvovik-mapart-white";
        return white;
    }
}
