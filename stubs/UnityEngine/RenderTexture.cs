// Stand-in for the game engine (UnityEngine): textures with their pixels kept in memory, and render textures.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, RGB24 = 3, RGBA32 = 4, RGB565 = 7, DXT1 = 10,         RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20
    }
    public enum RenderTextureFormat
    {
        RGB565 = 4, Default = 7
    }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        internal int w, h;
        public virtual int width { get { return w; } set { w = value; } }
        public virtual int height { get { return h; } set { h = value; } }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount { get { return 1; } }

        internal static int MipCount(int w, int h)
        {
            int m = 1, s = Math.Max(w, h);
            while (s > 1) { s >>= 1; m++; }
            return m;
        }
    }

    /// <summary>A texture whose pixels are stored (row by row from the bottom) and can be read back.</summary>
    public class Texture2D : Texture
    {
        private Color[] px;
        private readonly bool mips;
        private bool readable = true;

        public TextureFormat format { get; private set; }
        public override int mipmapCount { get { return mips ? MipCount(w, h) : 1; } }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            w = width; h = height; format = textureFormat; mips = mipChain;
            px = new Color[w * h];   // starts clear (0, 0, 0, 0)
            name = "";
        }

        private static Texture2D white;
        public static Texture2D whiteTexture { get { if (white == null) white = Filled("UnityWhite", Color.white); return white; } }
        private static Texture2D Filled(string n, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            for (int i = 0; i < t.px.Length; i++) t.px[i] = c;
            return t;
        }

        // Colour as the texture format would store it (8-bit formats clamp and quantise).
        private Color Store(Color c)
        {
            switch (format)
            {
                case TextureFormat.RGBAHalf: case TextureFormat.RGBAFloat: case TextureFormat.RFloat: case TextureFormat.RHalf:
                case TextureFormat.RGFloat: case TextureFormat.RGHalf:
                    return c;
                case TextureFormat.RGB24: case TextureFormat.RGB565: case TextureFormat.DXT1:
                    c = (Color)(Color32)c; c.a = 1f; return c;
                case TextureFormat.Alpha8:
                    return new Color(1f, 1f, 1f, ((Color)(Color32)c).a);
                default:
                    return (Color)(Color32)c;
            }
        }

        // The same for 8-bit input, without the round trip through Color.
        private Color Store(Color32 c)
        {
            switch (format)
            {
                case TextureFormat.RGB24: case TextureFormat.RGB565: case TextureFormat.DXT1: c.a = 255; return c;
                case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, c.a / 255f);
                default: return c;
            }
        }

        private void CheckReadable() { if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            px[y * w + x] = Store(color);
        }

        public void SetPixels(Color[] colors) { SetPixels(colors, 0); }
        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            // Mip levels other than 0 are never stored, so a call for any other level changes
            // nothing, whereas Unity would fill that level.
            if (miplevel != 0) return;
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("SetPixels: array has the wrong size.");
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
        }

        public void SetPixels32(Color32[] colors) { SetPixels32(colors, 0); }
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0) return;
            if (colors == null || colors.Length < px.Length) throw new ArgumentException("SetPixels32: array has the wrong size.");
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
        }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors) { SetPixels32(x, y, blockWidth, blockHeight, colors, 0); }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0) return;
            Block(x, y, blockWidth, blockHeight, colors == null ? -1 : colors.Length);
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    px[(y + j) * w + x + i] = Store(colors[j * blockWidth + i]);
        }

        private void Block(int x, int y, int bw, int bh, int len)
        {
            if (x < 0 || y < 0 || bw < 0 || bh < 0 || x + bw > w || y + bh > h)
                throw new ArgumentException("Block is outside the texture.");
            if (len < bw * bh) throw new ArgumentException("Block array has the wrong size.");
        }
        public Color32[] GetPixels32() { return GetPixels32(0); }
        /// <summary>
        /// miplevel is ignored: the full-size level 0 pixels come back whatever level is asked for,
        /// unlike in Unity.
        /// </summary>
        public Color32[] GetPixels32(int miplevel)
        {
            CheckReadable();
            var r = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) r[i] = px[i];
            return r;
        }

        /// <summary>Uploads nothing (there is no GPU); counts the call and honours makeNoLongerReadable.</summary>
        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) readable = false;
        }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            // With no active render texture, every pixel read is black here, where Unity reads
            // from the screen. recalculateMipMaps is ignored.
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    px[dy * w + dx] = Store(rt != null ? rt.Pixel(sx + i, sy + j) : Color.black);
                }
        }
    }

    /// <summary>A render target. Nothing renders into it; GL.Clear fills it with the clear colour.</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        internal Color clear = new Color(0f, 0f, 0f, 0f);
        /// <summary>
        /// depth and format are ignored and not kept, though Unity's RenderTexture keeps both as
        /// properties.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height;
            name = "";
        }

        /// <summary>
        /// Create always reports success and Release does nothing, unlike Unity, where they
        /// allocate and free the texture's GPU memory.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { }

        internal Color Pixel(int x, int y) { return clear; }
    }
}
