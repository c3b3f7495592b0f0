// Stand-in for UnityEngine (Unity): renderers, sprites, textures (with PNG decoding), materials, cameras, sorting layers, scenes. Data holders; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteSortPoint { Center, Pivot }

    public class Material : Object
    {
        internal Material() { }
        /// <summary>
        /// Only the name and color are copied here, whereas Unity's copy constructor copies the
        /// shader and all material properties.
        /// </summary>
        public Material(Material source) { name = source.name; color = source.color; }
        public Color color { get; set; } = Color.white;
        internal static readonly Material SpritesDefault = new Material { name = "Sprites-Default" };
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public float mipMapBias { get; set; }
    }

    public class Texture2D : Texture
    {
        int w, h;
        Color32[] px;
        bool readable = true;
        /// <summary>
        /// The mipChain argument is ignored and the format is only stored; no mipmaps or
        /// format-specific storage are made as in Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Reinitialize(width, height); }
        public TextureFormat format { get; }
        public override int width { get => w; set { } }
        public override int height { get => h; set { } }
        internal void Reinitialize(int width, int height) { w = Math.Max(1, width); h = Math.Max(1, height); px = new Color32[w * h]; }
        void Readable() { if (!readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts."); }
        public void SetPixel(int x, int y, Color color) { Readable(); if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color; }
        public Color GetPixel(int x, int y) { Readable(); return px[Wrap(y, h) * w + Wrap(x, w)]; }
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);
        public Color GetPixelBilinear(float u, float v)
        {
            Readable();
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            var bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            var top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }
        public Color32[] GetPixels32() { Readable(); return (Color32[])px.Clone(); }
        public void SetPixels(Color[] colors) { Readable(); Check(colors.Length); for (int i = 0; i < px.Length; i++) px[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Readable(); Check(colors.Length); Array.Copy(colors, px, px.Length); }
        void Check(int n) { if (n < px.Length) throw new ArgumentException("Texture2D.SetPixels: array size " + n + " is smaller than " + px.Length); }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Nothing is uploaded here, since nothing is drawn. The only effect is that
        /// makeNoLongerReadable marks the texture unreadable, after which pixel reads and writes
        /// throw, as they fail in Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
        internal void Load(int width, int height, Color32[] pixels, bool makeNoLongerReadable)
        {
            Reinitialize(width, height);
            if (pixels != null) px = pixels;
            readable = !makeNoLongerReadable;
        }
    }

    public static class ImageConversion
    {
        /// Reads a PNG: size from IHDR; pixels decoded for non-interlaced 1-16 bit images (left blank otherwise). Returns false for anything not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only PNG data is accepted here, whereas Unity's LoadImage also decodes JPG; any other
        /// data returns false and leaves the texture as it was.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = BE(data, 16), h = BE(data, 20);
            if (w <= 0 || h <= 0) return false;
            Color32[] px = null;
            try { px = Decode(data, w, h); } catch (Exception) { px = null; }
            tex.Load(w, h, px, markNonReadable);
            return true;
        }
        static int BE(byte[] d, int o) => (d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3];
        static Color32[] Decode(byte[] d, int w, int h)
        {
            int depth = d[24], type = d[25], interlace = d[28];
            if (interlace != 0) return null;
            byte[] pal = null, trns = null;
            var idat = new MemoryStream();
            for (int o = 8; o + 8 <= d.Length;)
            {
                int len = BE(d, o); string kind = System.Text.Encoding.ASCII.GetString(d, o + 4, 4);
                if (kind == "PLTE") pal = d[(o + 8)..(o + 8 + len)];
                else if (kind == "tRNS") trns = d[(o + 8)..(o + 8 + len)];
                else if (kind == "IDAT") idat.Write(d, o + 8, len);
                else if (kind == "IEND") break;
                o += 12 + len;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return null;
            int bpp = Math.Max(1, channels * depth / 8), stride = (w * channels * depth + 7) / 8;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress)) z.CopyTo(raw);
            var buf = raw.ToArray();
            var rows = new byte[h][];
            var prev = new byte[stride];
            for (int y = 0, o = 0; y < h; y++)
            {
                int filter = buf[o++];
                var row = new byte[stride];
                Array.Copy(buf, o, row, 0, stride); o += stride;
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = filter switch
                    {
                        1 => a, 2 => b, 3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => 0,
                    };
                    row[i] = (byte)(row[i] + add);
                }
                rows[y] = prev = row;
            }
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                var row = rows[h - 1 - y]; // PNG rows run top-down, Unity's bottom-up
                for (int x = 0; x < w; x++)
                {
                    int S(int ch) // sample ch of pixel x, scaled to 8 bits
                    {
                        if (depth == 8) return row[x * channels + ch];
                        if (depth == 16) return row[(x * channels + ch) * 2];
                        int bit = (x * channels + ch) * depth, v = (row[bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                        return type == 3 ? v : v * 255 / ((1 << depth) - 1);
                    }
                    Color32 c;
                    switch (type)
                    {
                        case 0: { byte g = (byte)S(0); c = new Color32(g, g, g, 255); break; }
                        case 2: c = new Color32((byte)S(0), (byte)S(1), (byte)S(2), 255); break;
                        case 3: { int i = S(0); c = new Color32(pal[i * 3], pal[i * 3 + 1], pal[i * 3 + 2], trns != null && i < trns.Length ? trns[i] : (byte)255); break; }
                        case 4: { byte g = (byte)S(0); c = new Color32(g, g, g, (byte)S(1)); break; }
                        default: c = new Color32((byte)S(0), (byte)S(1), (byte)S(2), (byte)S(3)); break;
                    }
                    px[y * w + x] = c;
                }
            }
            return px;
        }
        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (pixelsPerUnit <= 0f) pixelsPerUnit = 100f;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public static class SortingLayer
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int> { ["Default"] = 0 };
        public static int NameToID(string name)
        {
            name ??= "";
            // An unknown name is registered here under the next free id, whereas Unity only knows
            // sorting layers defined in the project settings and creates none at runtime.
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count;
            return id;
        }
        internal static string IDToName(int id) { foreach (var kv in ids) if (kv.Value == id) return kv.Key; return ""; }
    }

    public class Renderer : Component
    {
        Material mat = Material.SpritesDefault;
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get => mat; set => mat = value; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal Bounds WorldBounds(Bounds local)
        {
            var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
            Vector3 lo = local.min, hi = local.max;
            foreach (var x in new[] { lo.x, hi.x }) foreach (var y in new[] { lo.y, hi.y }) b.Encapsulate(transform.TransformPoint(new Vector3(x, y, lo.z)));
            return b;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }
        public override Bounds bounds
        {
            get
            {
                // Bounds always come from the sprite's own size here, even in Sliced or Tiled draw
                // mode, where Unity sizes the renderer by its size property.
                return sprite == null ? base.bounds : WorldBounds(sprite.bounds);
            }
        }
    }

    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
        public float alphaCutoff { get; set; } = 0.2f;
        public bool isCustomRangeActive { get; set; }
        public int frontSortingLayerID { get; set; }
        public int frontSortingOrder { get; set; }
        public int backSortingLayerID { get; set; }
        public int backSortingOrder { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }
        public override Bounds bounds => sprite == null ? base.bounds : WorldBounds(sprite.bounds);
    }

    public class ParticleSystem : Component { }
    public class ParticleSystemRenderer : Renderer { public SpriteMaskInteraction maskInteraction { get; set; } }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
    }
}

namespace UnityEngine.Rendering
{
    public class SortingGroup : Behaviour
    {
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal const int MainHandle = 1, DontDestroyHandle = 2;
        readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => handle == MainHandle ? "Main" : handle == DontDestroyHandle ? "DontDestroyOnLoad" : null;
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
        internal int Handle => handle;
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (var go in StandInLoop.objects) if (!go.wasDestroyed && go.transform.parentTr == null && go.sceneHandle == handle) l.Add(go);
            return l.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        // Loading the (one) scene again destroys every root object but those kept by DontDestroyOnLoad.
        public static void LoadScene(string sceneName)
        {
            // The sceneName argument is ignored and the roots are destroyed at once, whereas Unity
            // loads the named scene and completes the load in the next frame.
            foreach (var go in StandInLoop.objects.ToArray())
                if (!go.wasDestroyed && go.transform.parentTr == null && go.sceneHandle != Scene.DontDestroyHandle) StandInLoop.Kill(go);
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) throw new ArgumentException("MoveGameObjectToScene needs a live root GameObject and a valid scene");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.sceneHandle = scene.Handle;
        }
    }
}
