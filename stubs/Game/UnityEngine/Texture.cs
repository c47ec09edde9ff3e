// Stand-in for UnityEngine textures: Texture, Texture2D and RenderTexture hold plain RGBA pixels; Graphics.Blit copies them.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>
    /// TextureFormat and RenderTextureFormat only label textures in this stub, which stores every
    /// texture as RGBA32 pixels in memory whatever format is given.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, BGRA32 = 14 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        internal int w, h;
        public virtual int width { get => w; set => Resize(value, h); }
        public virtual int height { get => h; set => Resize(w, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
        internal void Resize(int width, int height)
        {
            w = Math.Max(0, width); h = Math.Max(0, height);
            Array.Resize(ref pixels, w * h);
        }
        internal Color32 Sample(float u, float v)
        {
            if (w == 0 || h == 0) return new Color32(0, 0, 0, 0);
            int x = Mathf.Clamp(Mathf.FloorToInt(u * w), 0, w - 1), y = Mathf.Clamp(Mathf.FloorToInt(v * h), 0, h - 1);
            return pixels[y * w + x];
        }
        internal override Object CloneObject() { var t = (Texture)base.CloneObject(); t.pixels = (Color32[])pixels.Clone(); return t; }
    }

    public class Texture2D : Texture
    {
        static Texture2D white, black;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.format = format; Resize(width, height); }
        public static Texture2D whiteTexture => white != null ? white : (white = Filled(Color.white));
        public static Texture2D blackTexture => black != null ? black : (black = Filled(Color.black));
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c; return t; }

        /// <summary>
        /// GetPixel always clamps out-of-range coordinates here and ignores wrapMode, unlike Unity,
        /// which clamps or repeats according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        /// <summary>
        /// In this stub GetPixelBilinear returns the single nearest pixel through Sample with no
        /// filtering, while Unity blends the four neighbouring pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => Sample(u, v);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color[] GetPixels() { var r = new Color[pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = pixels[i]; return r; }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors) { Check(colors.Length); for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Check(colors.Length); Array.Copy(colors, pixels, colors.Length); }
        void Check(int n) { if (n != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available"); }
        /// <summary>
        /// In Unity, Apply uploads pixel changes to the GPU; here every Apply overload does
        /// nothing, because readers use the pixel array directly.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// This Resize ignores format and hasMipMap and always returns true, while Unity also
        /// switches the texture to the given format.
        /// </summary>
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { Resize(width, height); return true; }

        /// <summary>Copies from RenderTexture.active (or the blank screen) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    pixels[dy * w + dx] = src != null && sx >= 0 && sy >= 0 && sx < src.w && sy < src.h ? src.pixels[sy * src.w + sx] : new Color32(0, 0, 0, 255);
                }
        }

        /// <summary>A real PNG of the pixels (RGBA, rows stored bottom-up as in the engine).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = pixels[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new byte[13];
            Big(ihdr, 0, (uint)w); Big(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void Big(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8]; Big(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            var tail = new byte[4]; Big(tail, 0, ~crc); s.Write(tail, 0, 4);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.depth = depth; this.format = format; Resize(width, height); }
        /// <summary>
        /// In Unity, GetTemporary reuses pooled render textures; here each call makes a new one,
        /// and ReleaseTemporary destroys it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) Destroy(temp); }
        /// <summary>
        /// Create and Release do nothing in this stub, and the pixels stay allocated after Release,
        /// whereas Unity frees the GPU memory.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>
        /// In this stub the material is ignored and the source is copied as if no shader ran, while
        /// Unity renders the source through the material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>Each destination pixel samples the source at offset + uv * scale.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture target = dest ?? RenderTexture.active;
            if (target == null || source == null) return;
            for (int y = 0; y < target.h; y++)
                for (int x = 0; x < target.w; x++)
                    target.pixels[y * target.w + x] = source.Sample(offset.x + (x + 0.5f) / target.w * scale.x, offset.y + (y + 0.5f) / target.h * scale.y);
        }
    }
}
