// Stand-in for the Unity engine: textures, render textures, sprites and fonts hold their values; PNGs are written for real.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, R8 = 63, RGBAFloat = 20, RGBAHalf = 17 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] _pixels;
        static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = Math.Max(1, width); base.height = Math.Max(1, height); format = textureFormat;
            _pixels = new Color[base.width * base.height];
        }

        public TextureFormat format { get; private set; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null) { s_White = new Texture2D(4, 4) { name = "UnityWhite" }; var c = new Color[16]; for (int i = 0; i < 16; i++) c[i] = Color.white; s_White.SetPixels(c); }
                return s_White;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            // A coordinate outside the texture is ignored here, whereas Unity clamps or repeats it
            // according to wrapMode.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            _pixels[y * width + x] = color;
        }
        /// <summary>
        /// A null array is ignored, and an array of the wrong length is copied only as far as both
        /// arrays reach, whereas Unity rejects an array whose length does not match the texture.
        /// </summary>
        public void SetPixels(Color[] colors) { if (colors != null) Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length)); }
        /// <summary>
        /// The mip level is ignored, so the colours always go to the full-size pixels, while Unity
        /// writes the named mip level.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public Color32[] GetPixels32()
        {
            var r = new Color32[_pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = _pixels[i];
            return r;
        }
        /// Raw data in the texture's own format (R8: one byte a pixel; RGB24: three; else four).
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            byte[] b = data as byte[];
            if (b == null) return;
            int bpp = format == TextureFormat.R8 || format == TextureFormat.Alpha8 ? 1 : format == TextureFormat.RGB24 ? 3 : 4;
            // Only byte arrays are read, and any other element type leaves the pixels unchanged,
            // though Unity accepts any struct type. Data too short for the texture fills only the
            // pixels it covers, where Unity throws.
            for (int i = 0; i < _pixels.Length && sourceDataStartIndex + i * bpp + bpp - 1 < b.Length; i++)
            {
                int o = sourceDataStartIndex + i * bpp;
                _pixels[i] = bpp == 1 ? (format == TextureFormat.Alpha8 ? new Color(1f, 1f, 1f, b[o] / 255f) : new Color(b[o] / 255f, 0f, 0f, 1f))
                    : bpp == 3 ? new Color32(b[o], b[o + 1], b[o + 2], 255) : (Color)new Color32(b[o], b[o + 1], b[o + 2], b[o + 3]);
            }
        }
        /// <summary>
        /// Apply does nothing here, so the pixels stay readable even when makeNoLongerReadable is
        /// true; in Unity it uploads them to the GPU and can drop the CPU copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// Nothing is drawn in the stand-in: a read gives the active render texture's clear colour (the screen reads blank).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, false);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var fill = RenderTexture.active != null ? RenderTexture.active.m_Fill : default;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, fill);
        }
        public bool Resize(int width, int height)
        {
            base.width = Math.Max(1, width); base.height = Math.Max(1, height);
            _pixels = new Color[base.width * base.height];
            return true;
        }

        public byte[] EncodeToPNG() => Png.Encode(width, height, GetPixels32());
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            base.width = width; base.height = height; this.depth = depth; this.format = format;
        }
        public static RenderTexture active { get; set; }
        /// The colour a command buffer last cleared it to; ReadPixels gives this back.
        internal Color m_Fill;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Create and Release only flip a flag, and no GPU memory is made or freed as it is in
        /// Unity.
        /// </summary>
        public bool Create() { _created = true; return true; }
        public void Release() { _created = false; }
        bool _created;

        public RenderTexture(RenderTextureDescriptor desc) : this(desc.width, desc.height, desc.depthBufferBits, desc.colorFormat) { }
        /// <summary>
        /// Each call builds a new texture, and ReleaseTemporary does nothing, whereas Unity reuses
        /// temporary textures from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new RenderTexture(desc);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public bool sRGB { get; set; }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits; sRGB = true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// The bounds are centred on the origin whatever the pivot, unlike Unity, where a pivot off
        /// the centre shifts them; a 200 by 100 rect at 100 pixels per unit gives a size of 2 by 1.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        /// The pivot is given normalised, as Unity takes it, and kept in pixels, as Unity reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name,
            };
        }
    }

    public sealed class Font : Object
    {
        Material _material;
        public Material material { get => _material ??= new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }; set => _material = value; }
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; }
    }

    /// Writes an 8-bit RGBA PNG.
    internal static class Png
    {
        static uint[] s_Crc;

        public static byte[] Encode(int width, int height, Color32[] pixels)
        {
            var raw = new byte[(width * 4 + 1) * height];
            int o = 0;
            for (int y = height - 1; y >= 0; y--) // PNG rows run top to bottom; Unity's run bottom to top
            {
                raw[o++] = 0;
                for (int x = 0; x < width; x++)
                {
                    var c = pixels != null && y * width + x < pixels.Length ? pixels[y * width + x] : default;
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            using var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)width); BE(ihdr, 4, (uint)height);
            ihdr[8] = 8; ihdr[9] = 6; // 8 bits, RGBA
            Chunk(ms, "IHDR", ihdr);
            using (var z = new MemoryStream())
            {
                using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw, 0, raw.Length);
                Chunk(ms, "IDAT", z.ToArray());
            }
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        /// A blank (transparent black) image of the given size.
        public static byte[] Blank(int width, int height) => Encode(Math.Max(1, width), Math.Max(1, height), null);

        static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4]; BE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte[] b, int from, int count)
        {
            if (s_Crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                s_Crc = t;
            }
            for (int i = from; i < from + count; i++) crc = s_Crc[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
