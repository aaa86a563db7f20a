// Plain stand-in of the Unity engine: Shader, Material, MaterialPropertyBlock, textures, Graphics.Blit, PNG conversion and Sprite.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly ConcurrentDictionary<string, Shader> shaders = new ConcurrentDictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> names = new List<string>();

        private Shader(string name) { this.name = name; }

        /// <summary>
        /// Any name yields a Shader here, created on first request and reused after, so this never
        /// returns null, unlike Unity, which returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => shaders.GetOrAdd(name ?? "", n => new Shader(n));

        public static int PropertyToID(string name)
        {
            name ??= "";
            lock (ids)
            {
                if (ids.TryGetValue(name, out int id)) return id;
                id = names.Count + 1;
                names.Add(name);
                ids.Add(name, id);
                return id;
            }
        }

        internal static string IdToName(int id) { lock (ids) return id >= 1 && id <= names.Count ? names[id - 1] : null; }
    }

    public class Material : Object
    {
        private Dictionary<int, float> floats = new Dictionary<int, float>();
        private Dictionary<int, int> ints = new Dictionary<int, int>();
        private Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private List<string> keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public void CopyPropertiesFromMaterial(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            floats = new Dictionary<int, float>(source.floats); ints = new Dictionary<int, int>(source.ints);
            colors = new Dictionary<int, Color>(source.colors); textures = new Dictionary<int, Texture>(source.textures);
            vectors = new Dictionary<int, Vector4>(source.vectors); keywords = new List<string>(source.keywords);
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.CopyPropertiesFromMaterial(this);
            return copy;
        }

        private static int Id(string name) => Shader.PropertyToID(name);
        internal static Color ToColor(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        public bool HasProperty(string name) => HasProperty(Id(name));
        /// <summary>
        /// True only if a value was set on this material under the ID, unlike Unity, which asks
        /// whether the material's shader declares the property, so a freshly made material reports
        /// false here for every name.
        /// </summary>
        public bool HasProperty(int nameID) => floats.ContainsKey(nameID) || ints.ContainsKey(nameID) || colors.ContainsKey(nameID) || textures.ContainsKey(nameID) || vectors.ContainsKey(nameID);

        public void SetFloat(string name, float value) => SetFloat(Id(name), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;

        public void SetInteger(string name, int value) => SetInteger(Id(name), value);
        public void SetInteger(int nameID, int value) => ints[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Id(name), value);
        public void SetColor(int nameID, Color value) { colors[nameID] = value; vectors.Remove(nameID); }
        public Color GetColor(string name) => GetColor(Id(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : vectors.TryGetValue(nameID, out Vector4 v) ? ToColor(v) : default;

        public Texture GetTexture(string name) => GetTexture(Id(name));
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture t) ? t : null;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public void EnableKeyword(string keyword) { if (!string.IsNullOrEmpty(keyword) && !keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetColor(int nameID, Color value) { colors[nameID] = value; vectors.Remove(nameID); }

        public bool isEmpty => floats.Count == 0 && colors.Count == 0 && vectors.Count == 0 && textures.Count == 0;
        public void Clear() { floats.Clear(); colors.Clear(); vectors.Clear(); textures.Clear(); }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            if (ReferenceEquals(other, this)) return;
            Clear();
            if (other == null) return;
            foreach (var p in other.floats) floats[p.Key] = p.Value;
            foreach (var p in other.colors) colors[p.Key] = p.Value;
            foreach (var p in other.vectors) vectors[p.Key] = p.Value;
            foreach (var p in other.textures) textures[p.Key] = p.Value;
        }

        public IEnumerable<KeyValuePair<string, Color>> Colors
        {
            get { foreach (var p in colors) yield return new KeyValuePair<string, Color>(Shader.IdToName(p.Key) ?? "#" + p.Key, p.Value); }
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default }

    // Pixels are RGBA bytes, row 0 at the bottom (Unity's texture convention).
    public class Texture : Object
    {
        internal int w, h;
        internal byte[] rgba = Array.Empty<byte>();

        protected Texture() { }
        public virtual int width => w;
        public virtual int height => h;

        internal void Allocate(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions can't be negative.");
            w = width; h = height; rgba = new byte[width * height * 4];
        }

        internal static byte ToByte(float v) => (byte)(Math.Clamp(float.IsNaN(v) ? 0f : v, 0f, 1f) * 255f + 0.5f);
        internal Color Read(int x, int y)
        {
            int i = (y * w + x) * 4;
            return new Color(rgba[i] / 255f, rgba[i + 1] / 255f, rgba[i + 2] / 255f, rgba[i + 3] / 255f);
        }
        internal virtual void Write(int x, int y, Color c)
        {
            int i = (y * w + x) * 4;
            rgba[i] = ToByte(c.r); rgba[i + 1] = ToByte(c.g); rgba[i + 2] = ToByte(c.b); rgba[i + 3] = ToByte(c.a);
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture)base.CloneAsset();
            copy.rgba = (byte[])rgba.Clone();
            return copy;
        }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// mipChain is ignored and a single level is allocated, unlike Unity, which allocates a
        /// full mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Allocate(width, height); this.format = format; }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        internal override void Write(int x, int y, Color c)
        {
            if (format == TextureFormat.RGB24) c = new Color(c.r, c.g, c.b, 1f);
            else if (format == TextureFormat.Alpha8) c = new Color(1f, 1f, 1f, c.a);
            base.Write(x, y, c);
        }

        /// <summary>
        /// Empty body, since pixels only live in the rgba array here, unlike Unity, which uploads
        /// the CPU copy to the GPU.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Only makeNoLongerReadable has an effect: the pixel array is kept and Write or ReadPixels
        /// still work afterwards, unlike Unity, which frees the CPU copy; updateMipmaps is ignored.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        internal void SetFormat(TextureFormat value) => format = value;

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src is null) { Debug.LogError("ReadPixels was called without an active RenderTexture."); return; }
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= src.w || fy >= src.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    Write(tx, ty, src.Read(fx, fy));
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Allocate(width, height); this.depth = depth; this.format = format; }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public bool released { get; private set; }
        /// <summary>
        /// Only sets the flag and keeps the pixel array and size, unlike Unity, which frees the GPU
        /// memory.
        /// </summary>
        public void Release() => released = true;

        /// <summary>
        /// Always allocates a fresh texture and ignores readWrite, unlike Unity, which hands back
        /// pooled textures of matching size and format.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        /// <summary>
        /// Marks the texture released instead of returning it to a pool as Unity does, so nothing
        /// is ever reused.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (!(temp is null)) temp.Release(); }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the nearest source pixel into each destination pixel with no shader or filtering,
        /// unlike Unity, which draws on the GPU; a null destination returns here, while Unity blits
        /// to the screen.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            if (dest is null) return;
            if (source.w == 0 || source.h == 0) { Array.Clear(dest.rgba, 0, dest.rgba.Length); return; }
            byte[] from = (byte[])source.rgba.Clone();
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                {
                    int sx = (int)((long)x * source.w / dest.w), sy = (int)((long)y * source.h / dest.h);
                    Buffer.BlockCopy(from, (sy * source.w + sx) * 4, dest.rgba, (y * dest.w + x) * 4, 4);
                }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only PNG data is decoded, through BigGustave, unlike Unity, which also reads JPG; any
        /// decoding failure returns false and leaves tex unchanged.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            try
            {
                BigGustave.Png png = BigGustave.Png.Open(data);
                int width = png.Width, height = png.Height;
                var pixels = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        BigGustave.Pixel p = png.GetPixel(x, y);
                        int i = ((height - 1 - y) * width + x) * 4;
                        pixels[i] = p.R; pixels[i + 1] = p.G; pixels[i + 2] = p.B; pixels[i + 3] = p.A;
                    }
                tex.w = width; tex.h = height; tex.rgba = pixels;
                tex.SetFormat(TextureFormat.ARGB32);
                if (markNonReadable) tex.Apply(false, true);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            BigGustave.PngBuilder builder = BigGustave.PngBuilder.Create(tex.w, tex.h, true);
            for (int y = 0; y < tex.h; y++)
                for (int x = 0; x < tex.w; x++)
                {
                    int i = (y * tex.w + x) * 4;
                    builder.SetPixel(new BigGustave.Pixel(tex.rgba[i], tex.rgba[i + 1], tex.rgba[i + 2], tex.rgba[i + 3], false), x, tex.h - 1 - y);
                }
            using var stream = new MemoryStream();
            builder.Save(stream);
            return stream.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // pivot is given normalized (0..1 of rect) like Unity; the pivot property reports it in pixels relative to rect.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }
}
