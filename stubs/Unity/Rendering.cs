// Stand-in for UnityEngine's rendering objects (UnityEngine.CoreModule): shaders, materials,
// textures, sprites, meshes and renderers. They store what callers give them; nothing is drawn.
// Textures keep their pixels, so SetPixels/GetPixels, Graphics.Blit, ReadPixels and EncodeToPNG
// work on real data; a mesh keeps its vertices and triangles and CombineMeshes joins them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new(To8(c.r), To8(c.g), To8(c.b), To8(c.a));
        private static byte To8(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}"; }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new();
        private readonly List<(string name, ShaderPropertyType type)> _properties = new();

        public Shader() { }
        public Shader(IntPtr pointer) : base(pointer) { }

        /// <summary>A live shader of that name, or null (the host makes the shaders a scene has).</summary>
        public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => !s.Destroyed && s.name == name);

        /// <summary>One id per property name, the same for every call.</summary>
        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }
        internal static string NameOf(int id) { lock (_ids) return _ids.FirstOrDefault(kv => kv.Value == id).Key; }

        public int renderQueue { get; set; } = 2000;

        /// <summary>Declares a property of the shader (the host's side: what the shader source would list).</summary>
        public void AddProperty(string name, ShaderPropertyType type) => _properties.Add((name, type));
        public int GetPropertyCount() => _properties.Count;
        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].type;
        public int FindPropertyIndex(string propertyName) => _properties.FindIndex(p => p.name == propertyName);
    }

    // The property values of a material or a property block, by name.
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<string, object> Values = new();
        internal void Set(string name, object v) => Values[name] = v;
        internal T Get<T>(string name, T fallback = default) => Values.TryGetValue(name, out var v) && v is T t ? t : fallback;
        internal bool Has(string name) => Values.ContainsKey(name);
        internal PropertyValues Copy() { var p = new PropertyValues(); foreach (var kv in Values) p.Values[kv.Key] = kv.Value; return p; }
    }

    public class Material : Object
    {
        internal PropertyValues Props = new();
        private readonly HashSet<string> _keywords = new();
        private int? _renderQueue;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            Props = source.Props.Copy();
            foreach (var k in source._keywords) _keywords.Add(k);
            _renderQueue = source._renderQueue;
            name = source.name;
        }
        public Material(IntPtr pointer) : base(pointer) { }

        public Shader shader { get; set; }
        /// <summary>The material's own queue if set, else its shader's.</summary>
        public int renderQueue { get => _renderQueue ?? shader?.renderQueue ?? 2000; set => _renderQueue = value; }


        /// <summary>True when the shader declares it or a value was set.</summary>
        public bool HasProperty(string name) => Props.Has(name) || (shader != null && shader.FindPropertyIndex(name) >= 0);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID) ?? "");

        public void SetColor(string name, Color value) => Props.Set(name, value);
        public Color GetColor(string name) => Props.Get(name, Color.clear);
        public void SetFloat(string name, float value) => Props.Set(name, value);
        public float GetFloat(string name) => Props.Get(name, 0f);
        public void SetInt(string name, int value) => Props.Set(name, (float)value);
        public void SetTexture(string name, Texture value) => Props.Set(name, value);
        public Texture GetTexture(string name) => Props.Get<Texture>(name);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTextureScale(string name, Vector2 value) => Props.Set(name + "_ST.scale", value);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock : Il2CppSystem.Object
    {
        internal PropertyValues Props = new();
        public MaterialPropertyBlock() { }
        public void SetColor(int nameID, Color value) => Props.Set(Shader.NameOf(nameID), value);
        public void SetFloat(int nameID, float value) => Props.Set(Shader.NameOf(nameID), value);
        public void SetTexture(int nameID, Texture value) => Props.Set(Shader.NameOf(nameID), value);
        public Texture GetTexture(int nameID) => Props.Get<Texture>(Shader.NameOf(nameID));
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        // Row by row from the bottom, as Unity orders pixels.
        internal Color[] Pixels = Array.Empty<Color>();
        internal int W, H;

        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }

        public virtual int width { get => W; set => Resize(value, H); }
        public virtual int height { get => H; set => Resize(W, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            var old = Pixels; int ow = W, oh = H;
            W = Math.Max(0, w); H = Math.Max(0, h);
            Pixels = new Color[W * H];
            for (int y = 0; y < Math.Min(oh, H); y++)
                for (int x = 0; x < Math.Min(ow, W); x++) Pixels[y * W + x] = old[y * ow + x];
        }

        /// <summary>The pixel nearest to (u, v) in 0..1, for copies between sizes.</summary>
        internal Color Sample(float u, float v)
        {
            if (W == 0 || H == 0) return Color.clear;
            int x = Math.Clamp((int)(u * W), 0, W - 1), y = Math.Clamp((int)(v * H), 0, H - 1);
            return Pixels[y * W + x];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            W = Math.Max(0, width); H = Math.Max(0, height);
            Pixels = new Color[W * H];
        }
        public Texture2D(IntPtr pointer) : base(pointer) { }

        public bool isReadable { get; set; } = true;

        /// <summary>
        /// Out-of-range coordinates are always clamped here. Unity clamps or repeats them by the
        /// texture's wrapMode, which this stub ignores.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Math.Clamp(y, 0, H - 1) * W + Math.Clamp(x, 0, W - 1)];
        internal void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < W && y < H) Pixels[y * W + x] = color; }
        public Il2CppStructArray<Color> GetPixels() => new((Color[])Pixels.Clone());
        public Il2CppStructArray<Color> GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = GetPixel(x + i, y + j);
            return new(r);
        }
        public Il2CppStructArray<Color32> GetPixels32() => new(Pixels.Select(c => (Color32)c).ToArray());
        public void SetPixels(Il2CppStructArray<Color> colors)
        {
            Color[] c = colors;
            if (c.Length != Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(c, Pixels, c.Length);
        }
        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            Color32[] c = colors;
            if (c.Length != Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < c.Length; i++) Pixels[i] = c[i];
        }

        /// <summary>Copies from the active render texture (RenderTexture.active) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active render texture, Unity reads from the screen; this stub leaves the
            // texture unchanged instead.
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx < 0 || sy < 0 || sx >= rt.W || sy >= rt.H) continue;
                    SetPixel(destX + i, destY + j, rt.Pixels[sy * rt.W + sx]);
                }
        }

        /// <summary>Uploads to the GPU in Unity; here the pixels are already what is read.</summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> _pool = new();

        public RenderTexture(int width, int height, int depth) { W = width; H = height; Pixels = new Color[W * H]; }
        public RenderTexture(IntPtr pointer) : base(pointer) { }

        /// <summary>The render texture ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The pool matches only width and height, not depth, format or read/write mode as
            // Unity does. A reused texture keeps the pixels it last held.
            var rt = _pool.FirstOrDefault(r => r.W == width && r.H == height && !r.Destroyed);
            if (rt != null) { _pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer);
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !_pool.Contains(temp)) _pool.Add(temp); }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the destination (scaled to its size by nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            // Unity's Blit leaves dest as the active render target. This copy never touches
            // RenderTexture.active and ignores filterMode, so a caller must set active itself
            // before ReadPixels.
            for (int y = 0; y < dest.H; y++)
                for (int x = 0; x < dest.W; x++)
                    dest.Pixels[y * dest.W + x] = source.Sample((x + 0.5f) / dest.W, (y + 0.5f) / dest.H);
        }
    }

    public static class ImageConversion
    {
        /// <summary>The texture as a PNG file (8-bit RGBA, rows top first).</summary>
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            // Unity refuses a texture that is not readable, but this never checks isReadable.
            int w = tex.width, h = tex.height;
            var raw = new byte[h * (1 + w * 4)];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.GetPixel(x, y);
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)w); BigEndian(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            var z = new MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) zs.Write(raw);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return new(png.ToArray());
        }

        // The CRC-32 a PNG chunk ends with (polynomial 0xEDB88320).
        private static readonly uint[] _crcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        private static uint Crc32(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in data) c = _crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[4];
            BigEndian(head, 0, (uint)data.Length);
            s.Write(head);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body);
            BigEndian(head, 0, Crc32(body));
            s.Write(head);
        }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        public Sprite() { }
        public Sprite(IntPtr pointer) : base(pointer) { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Where the sprite sits in its texture; a sprite made by Create is not packed, so its rect.</summary>
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        /// <summary>The pivot in pixels from the rect's lower-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// extrude and meshType are passed on to the full overload but dropped there. In Unity they
        /// shape the sprite's generated mesh, which this stub never builds.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        /// <summary>pivot is given in 0..1 of the rect, as Unity takes it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum CompareFunction { LessEqual = 4 }
    public enum ShaderPropertyType { Color = 0, Float = 2, Range = 3, Texture = 4 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum RenderQueue { Transparent = 3000 }
}
