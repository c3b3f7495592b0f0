using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JJKCards.Maps
{
    // Jump pads on a MapKit map. A pad is only an overlay: the piece stays a real
    // solid block, and a cap shows the .dalvovik's own launch visual, a short strip over
    // the top of the piece.
    //
    // The launch writes the player's velocity directly; every jump and dash after
    // it reads the velocity it left behind.
    //
    // Every client runs its own copy, and each copy launches only its own local players.
    internal sealed class MapKitPads : MonoBehaviour
    {
        const float EdgeSlack = 0.3f;                     // u, and the small leash below
        const float FeetLow = 0.5f;                       // feet may sit up to Radius*FeetLow below the cap
        const float FeetBand = 0.6f;                      // and at most this far above it
        const float RisingSpeed = 2f;                     // past this the player left the pad on his own
        const float Cooldown = 0.35f;                     // per player between launches on his client
        const float RefillAfter = 1.2f;                   // safety for a rising fly that never lands a frame
        const float SquashTime = 0.45f;
        const float SquashDepth = 0.42f;
        const float CapZ = -52f;
        const int CapOrder = 2;

        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Read by reflection. A field that is not found leaves the value null, and Velocity null
        /// turns launching off.
        /// </summary>
        static readonly FieldInfo Velocity = typeof(PlayerVelocity).GetField("velocity", AnyInstance);
        static readonly FieldInfo Simulated = typeof(PlayerVelocity).GetField("simulated", AnyInstance);
        static readonly FieldInfo Kinematic = typeof(PlayerVelocity).GetField("isKinematic", AnyInstance);
        /// <summary>
        /// Static, so these notices appear once per process, not once per map.
        /// </summary>
        static bool loggedActive;
        static bool warnedVelocity;

        sealed class Pad
        {
            public MapKitPad Spec;
            public GameObject Obj;          // map piece GameObject, compared only, never read
            public Transform Cap;           // ours
            public float CapH;              // editor height of the cap, clamped to the piece
            public Vector3 CapScale = Vector3.one;
            /// <summary>
            /// Far in the past, so no squash plays at start.
            /// </summary>
            public float SquashAt = -100f;
            /// <summary>
            /// Remote player ids currently on this pad, so a squash plays only on entry.
            /// </summary>
            public readonly HashSet<int> Inside = new HashSet<int>();
        }

        readonly List<Pad> pads = new List<Pad>();
        readonly List<Sprite> sprites = new List<Sprite>();
        /// <summary>
        /// Keyed by playerID for the cooldown. rising is keyed by the character data whose jumps
        /// are lent.
        /// </summary>
        readonly Dictionary<int, float> launchedAt = new Dictionary<int, float>();   // local players only
        readonly Dictionary<CharacterData, float> rising = new Dictionary<CharacterData, float>();
        /// <summary>
        /// Collects finished entries because rising can't be changed while it is enumerated.
        /// </summary>
        readonly List<CharacterData> landed = new List<CharacterData>();

        MapKitMap spec;
        Map map;
        Transform container;
        string[] ids;
        GameObject[] objs;
        int frames;
        bool built;
        bool failed;
        bool acquired;     // a texture reference is held for us

        // A map whose object count doesn't match the pads' data gets no pads;
        // the map is left exactly as it is.
        internal static void TryAttach(Map map)
        {
            string[] ids;
            MapKitMap spec = MapKit.FindPads(MapKitBridge.CurrentCustomMapId(out ids));

            if (spec == null) return;

            // ObjectCount 0 skips the count check. Missing ids always turn pads off.
            if (ids == null || (spec.ObjectCount > 0 && ids.Length != spec.ObjectCount))
            {
                MapKit.Log?.LogWarning(string.Format("[MAPS] '{0}': map has {1} objects, the jump pads expect {2}; pads off",
                    spec.Name, ids != null ? ids.Length : 0, spec.ObjectCount));
                return;
            }

            GameObject go = new GameObject("dalvovik-mappads-" + spec.Key);

            // A new object lands in the active scene; move it to the map's scene.
            Scene scene = map.gameObject.scene;
            if (scene.IsValid() && scene.isLoaded) SceneManager.MoveGameObjectToScene(go, scene);

            go.AddComponent<MapKitPads>().Init(spec, ids, map);
        }

        internal void Init(MapKitMap s, string[] objectIds, Map owner)
        {
            spec = s; ids = objectIds; objs = new GameObject[objectIds.Length];
            map = owner;
            container = owner != null ? owner.transform : null;
        }

        // The pieces are the map's instances, and the map is gone the frame after
        // everyone has left it: stop using the dead reference at once.
        void Update()
        {
            if (failed || spec == null) return;

            if (map == null) { Destroy(gameObject); return; }

            try
            {
                if (!built)
                {
                    // Wait a few frames so the map's objects are in place.
                    if (++frames >= 3) Build();
                }
                else WatchRemote();
            }
            catch (Exception e) { Fail("update", e); }
        }

        // The moving pieces are placed in their own Update, so the cap follows
        // in LateUpdate.
        void LateUpdate()
        {
            if (!built || failed) return;
            try { foreach (Pad p in pads) Place(p); }
            catch (Exception e) { Fail("draw", e); }
        }

        void FixedUpdate()
        {
            if (!built || failed || map == null) return;
            try
            {
                // Refill runs before the launch, so a player launched in this step isn't refilled
                // in the same step. It also runs outside live play, so lent jumps still come back.
                Refill();
                if (Live()) LaunchLocal();
            }
            catch (Exception e) { Fail("launch", e); }
        }

        // A broken system must leave the map as it would be without it:
        // its players get their jumps back, its caps go.
        void OnDestroy()
        {
            RestoreJumps();
            foreach (Sprite s in sprites) if (s != null) Destroy(s);
            sprites.Clear();
            if (acquired && spec != null) MapKitTextures.Release(spec.Key);
            acquired = false;
        }

        void Fail(string what, Exception e)
        {
            failed = true;
            RestoreJumps();
            MapKit.Log?.LogWarning(string.Format("[MAPS] jump pads on '{0}' stopped ({1}): {2}", spec?.Name, what, e));
            foreach (Pad p in pads) if (p.Cap != null) p.Cap.gameObject.SetActive(false);
        }

        // Live play: this map is the one currently in the game.
        bool Live()
        {
            MapManager m = MapManager.instance;
            return map != null && map.hasEntered && m != null && m.currentMap != null && m.currentMap.Map == map;
        }

        void Build()
        {
            // Set first, so a Build that throws is not retried every frame. The catch in Update
            // calls Fail.
            built = true;

            MapKitTextures.Acquire(spec.Key);
            acquired = true;

            MapKitBridge.FindInstances(container, ids, objs);

            foreach (MapKitPad p in spec.Pads)
            {
                if (p == null || p.Piece < 0 || p.Piece >= objs.Length || p.Piece >= spec.Pieces.Length
                    || objs[p.Piece] == null)
                {
                    MapKit.Log?.LogWarning(string.Format("[MAPS] '{0}': jump pad {1} not found; skipped", spec.Name, p != null ? p.Piece : -1));
                    continue;
                }

                Pad pad = new Pad { Spec = p, Obj = objs[p.Piece] };
                MakeCap(pad);
                pads.Add(pad);
            }

            // Only the first pad's rise and speed are logged.
            if (pads.Count > 0 && !loggedActive)
            {
                loggedActive = true;
                MapKitPad first = pads[0].Spec;
                MapKit.Log?.LogInfo(string.Format("[MAPS] jump pads active on '{0}' ({1} pads, rise {2:0.#}, launch {3:0} u/s, {4})",
                    spec.Name, pads.Count, first.Rise, first.Speed, MapKit.ModName));
            }

            if (Velocity == null && !warnedVelocity)
            {
                warnedVelocity = true;
                MapKit.Log?.LogWarning("[MAPS] jump pads can't launch: PlayerVelocity.velocity not found (pads only shown)");
            }
        }

        // One visual, the .dalvovik's own strip: its editor height sits at the pad's
        // top, its width is the piece's, and its pixels are stretched to fit.
        void MakeCap(Pad pad)
        {
            MapKitPiece piece = spec.Pieces[pad.Spec.Piece];
            float w = Mathf.Max(0.1f, piece.W);

            GameObject g = new GameObject("dalvovik-pad-" + pad.Spec.Piece);
            try { g.tag = "NoMask"; } catch { }

            g.transform.SetParent(transform, false);
            SpriteRenderer sr = g.AddComponent<SpriteRenderer>();

            string f = string.IsNullOrEmpty(pad.Spec.File) ? null : pad.Spec.File;
            Texture2D tex = f != null ? MapKitTextures.Get(spec.Key, f) : null;
            if (tex != null)
            {
                // Pixels per unit from the piece width makes the cap as wide as the piece. For
                // example, a 64 px texture on W 2 gives ppu 32, and a 16 px height gives nat 0.5.
                float ppu = tex.width / w;
                // Bottom-centre pivot: the cap's position is its bottom edge.
                Sprite s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0f), ppu, 0, SpriteMeshType.FullRect);
                s.name = tex.name;
                sprites.Add(s);

                sr.sprite = s;
                sr.color = Color.white;

                float nat = tex.height / ppu;
                // The editor height, clamped to the piece height, replaces the natural height. For
                // example, CapH 0.25 over nat 0.5 gives a y scale of 0.5.
                pad.CapH = pad.Spec.CapH > 0.01f ? Mathf.Min(pad.Spec.CapH, piece.H) : nat;
                pad.CapScale = new Vector3(1f, pad.CapH / Mathf.Max(0.01f, nat), 1f);
            }
            else
            {
                sr.sprite = Strip();
                sr.color = spec.PadColor;
                // Without a texture, the one-unit strip is scaled to w by 0.16 units, or by the
                // piece height when that is lower.
                pad.CapH = Mathf.Min(0.16f, piece.H);
                pad.CapScale = new Vector3(w, pad.CapH, 1f);
            }

            sr.sortingLayerID = SortingLayer.NameToID("MapParticle");
            sr.sortingOrder = CapOrder;
            // Shown regardless of sprite masks.
            sr.maskInteraction = SpriteMaskInteraction.None;

            pad.Cap = g.transform;
            Place(pad);
        }

        // Keeps the cap on top of its piece, squashed for a moment after a launch.
        void Place(Pad pad)
        {
            if (pad.Cap == null) return;

            GameObject o = pad.Obj;
            bool show = o != null && o.activeInHierarchy;
            if (pad.Cap.gameObject.activeSelf != show) pad.Cap.gameObject.SetActive(show);
            if (!show) return;

            Vector3 pos = o.transform.position;
            Vector3 sc = o.transform.lossyScale;
            float lift = Mathf.Abs(sc.y) * 0.5f;            // both collider and renderer centre on the origin
            float top = pos.y + lift;

            // The bottom sits CapH below the piece top, so the cap's top is flush with it.
            pad.Cap.position = new Vector3(pos.x, top - pad.CapH, CapZ);
            pad.Cap.rotation = Quaternion.identity;

            // A damped cosine over 0.45 s: the y scale starts at 0.58 and settles near 1. With the
            // bottom pivot, only the top dips.
            float t = (Time.time - pad.SquashAt) / SquashTime;
            float squash = t >= 0f && t < 1f
                ? 1f - SquashDepth * Mathf.Exp(-5f * t) * Mathf.Cos(Mathf.PI * 3f * t)
                : 1f;
            pad.Cap.localScale = new Vector3(pad.CapScale.x, pad.CapScale.y * squash, 1f);
        }

        static bool IsLocal(CharacterData d)
        {
            // A player with no view counts as local.
            return d != null && (d.view == null || d.view.IsMine);
        }

        static float Radius(CharacterData d)
        {
            // The collider's half height, but never below EdgeSlack. The fallback is a fixed 0.636
            // of the scale.
            if (d.mainCol != null && d.mainCol.enabled)
                return Mathf.Max(EdgeSlack, d.mainCol.bounds.extents.y);
            return 0.636f * Mathf.Abs(d.transform.lossyScale.y);
        }

        static bool OnTop(Pad pad, Vector3 c, float r)
        {
            GameObject o = pad.Obj;
            if (o == null || !o.activeInHierarchy) return false;

            Vector3 pos = o.transform.position;
            Vector3 scale = o.transform.lossyScale;
            if (Mathf.Abs(c.x - pos.x) > Mathf.Abs(scale.x) * 0.5f + EdgeSlack) return false;
            float feet = c.y - (pos.y + Mathf.Abs(scale.y) * 0.5f);     // how far above the cap the centre is
            // With r 1, the centre must be 0.5 to 1.6 above the piece top.
            return feet >= r * FeetLow && feet <= r + FeetBand;
        }

        static bool Movable(PlayerVelocity pv)
        {
            try
            {
                // Fields that are missing or unreadable count as movable.
                if (Simulated != null && !(bool)Simulated.GetValue(pv)) return false;
                if (Kinematic != null && (bool)Kinematic.GetValue(pv)) return false;
            }
            catch (Exception) { }
            return true;
        }

        // Only grounded players whose view is mine launch, and not while they
        // are already rising.
        void LaunchLocal()
        {
            PlayerManager pm = PlayerManager.instance;
            if (pm == null || pm.players == null || Velocity == null) return;    // reflection missing: shown, not launched
            if (pads.Count == 0) return;

            float now = Time.time;

            foreach (Player pl in pm.players)
            {
                if (pl == null) continue;

                CharacterData d = pl.data;
                if (d == null || d.dead || !d.isPlaying || !d.isGrounded || d.playerVel == null) continue;
                if (!IsLocal(d)) continue;

                float shot;
                if (launchedAt.TryGetValue(pl.playerID, out shot) && now - shot < Cooldown) continue;

                Vector3 c = pl.transform.position;
                float r = Radius(d);

                foreach (Pad pad in pads)
                {
                    if (!OnTop(pad, c, r)) continue;

                    // The first pad the player is on decides, so a blocked launch is not retried
                    // on another pad.
                    if (!Movable(d.playerVel)) break;

                    Vector2 v = (Vector2)Velocity.GetValue(d.playerVel);
                    if (v.y > RisingSpeed) break;     // already gaining height: a jump or a hit

                    // Keeps the horizontal velocity and replaces the vertical one with the pad's
                    // speed.
                    Velocity.SetValue(d.playerVel, new Vector2(v.x, pad.Spec.Speed));
                    d.sinceJump = 0f;                 // the jump gate, as a real jump closes it
                    d.sinceGrounded = 0f;
                    d.isGrounded = false;             // left the face, no air jump lost
                    d.isWallGrab = false;
                    d.currentJumps = 0;               // lent, given back on top or landing
                    rising[d] = now;
                    launchedAt[pl.playerID] = now;

                    pad.SquashAt = Time.time;
                    break;
                }
            }
        }

        // The lent jumps come back when a rising player stops rising, dies,
        // or has been in the air too long.
        void Refill()
        {
            if (rising.Count == 0) return;

            float now = Time.time;
            landed.Clear();
            foreach (KeyValuePair<CharacterData, float> kv in rising)
            {
                CharacterData d = kv.Key;
                // Data that is gone is just dropped.
                if (d == null || d.playerVel == null) { landed.Add(d); continue; }

                Vector2 v = Velocity != null ? (Vector2)Velocity.GetValue(d.playerVel) : Vector2.zero;
                if (d.dead || v.y <= 0f || now - kv.Value > RefillAfter)
                {
                    // Max never takes away jumps gained elsewhere.
                    d.currentJumps = Mathf.Max(d.currentJumps, d.jumps);
                    landed.Add(d);
                }
                else
                {
                    // Still rising: the jumps stay lent.
                    d.currentJumps = 0;
                }
            }
            // Removal happens after the enumeration.
            foreach (CharacterData d in landed) rising.Remove(d);
            landed.Clear();
        }

        void RestoreJumps()
        {
            // Gives back every lent jump at once, whatever the player is doing.
            foreach (KeyValuePair<CharacterData, float> kv in rising)
                if (kv.Key != null) kv.Key.currentJumps = Mathf.Max(kv.Key.currentJumps, kv.Key.jumps);
            rising.Clear();
        }

        // A pad a remote player steps onto squashes too, the same way as for
        // a local launch.
        void WatchRemote()
        {
            if (!Live()) return;
            PlayerManager pm = PlayerManager.instance;
            if (pm == null || pm.players == null) return;

            foreach (Pad pad in pads)
            foreach (Player pl in pm.players)
            {
                if (pl == null || pl.data == null) continue;
                if (IsLocal(pl.data)) continue;     // their own launch squashes

                bool inside = !pl.data.dead && OnTop(pad, pl.transform.position, Radius(pl.data));
                // Leaving clears the entry, so stepping on again squashes again.
                if (!inside) { pad.Inside.Remove(pl.playerID); continue; }

                if (pad.Inside.Add(pl.playerID)) pad.SquashAt = Time.time;
            }
        }

        static Sprite strip;

        // One white 4-pixel strip, one unit wide.
        static Sprite Strip()
        {
            if (strip != null) return strip;

            const int n = 4;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            t.name = "dalvovik-pad-strip";
            Color32[] px = new Color32[n * n];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            t.SetPixels32(px);
            t.Apply(false, true);

            // 4 px at 4 px per unit is a one-unit square with a bottom-centre pivot. MakeCap
            // scales it to w × CapH.
            strip = Sprite.Create(t, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0f), n);
            strip.name = t.name;
            return strip;
        }
    }
}
