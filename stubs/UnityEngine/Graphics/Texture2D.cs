// A stand-in for the Unity engine's API (not the engine): a Texture2D keeps its pixels on the CPU in its own format,
// one byte array per mip level, row 0 at the bottom as in the engine. Apply builds mip levels when asked; nothing is
// uploaded, so a texture made no longer readable still keeps its pixels.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        byte[][] _levels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive: " + width + "x" + height);
            // The call is made only for its check: any format outside the six handled in
            // BytesPerTexel throws ArgumentException here. Unity creates textures in many more
            // formats, compressed ones among them.
            BytesPerTexel(textureFormat);
            this.width = width; this.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? LevelCount(width, height) : 1;
            _levels = new byte[mipmapCount][];
        }

        public TextureFormat format { get; private set; }

        static Texture2D s_white;

        // A 4x4 opaque white texture, made once.
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var px = new Color32[16];
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                    s_white.SetPixels32(px);
                }
                return s_white;
            }
        }

        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }

        // updateMipmaps rebuilds every level below 0 with a 2x2 box filter; makeNoLongerReadable has nothing to free here.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!updateMipmaps) return;
            for (int m = 1; m < mipmapCount; m++)
            {
                int pw = LevelWidth(m - 1), ph = LevelHeight(m - 1), cw = LevelWidth(m), ch = LevelHeight(m);
                Color[] src = ReadBlock(m - 1, 0, 0, pw, ph), dst = new Color[cw * ch];
                for (int y = 0; y < ch; y++)
                {
                    int y0 = Math.Min(2 * y, ph - 1), y1 = Math.Min(2 * y + 1, ph - 1);
                    for (int x = 0; x < cw; x++)
                    {
                        int x0 = Math.Min(2 * x, pw - 1), x1 = Math.Min(2 * x + 1, pw - 1);
                        dst[y * cw + x] = (src[y0 * pw + x0] + src[y0 * pw + x1] + src[y1 * pw + x0] + src[y1 * pw + x1]) * 0.25f;
                    }
                }
                WriteBlock(m, 0, 0, cw, ch, dst);
            }
        }

        // A coordinate outside the texture is clamped or wrapped, as the wrap mode says.
        public void SetPixel(int x, int y, Color color)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Math.Clamp(x, 0, width - 1); y = Math.Clamp(y, 0, height - 1); }
            WriteBlock(0, x, y, 1, 1, new[] { color });
        }

        public void SetPixels(Color[] colors) { SetPixels(0, 0, width, height, colors); }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight, colors == null ? 0 : colors.Length);
            WriteBlock(0, x, y, blockWidth, blockHeight, colors);
        }

        public Color[] GetPixels() { return GetPixels(0, 0, width, height); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight, blockWidth * blockHeight);
            return ReadBlock(0, x, y, blockWidth, blockHeight);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException("SetPixels32 needs " + width * height + " colours, got " + (colors == null ? 0 : colors.Length));
            if (format == TextureFormat.RGBA32)
            {
                var b = Level(0);
                for (int i = 0; i < colors.Length; i++)
                { b[4 * i] = colors[i].r; b[4 * i + 1] = colors[i].g; b[4 * i + 2] = colors[i].b; b[4 * i + 3] = colors[i].a; }
                return;
            }
            var c = new Color[colors.Length];
            for (int i = 0; i < c.Length; i++) c[i] = colors[i];
            WriteBlock(0, 0, 0, width, height, c);
        }

        public Color32[] GetPixels32()
        {
            var o = new Color32[width * height];
            if (format == TextureFormat.RGBA32)
            {
                var b = Level(0);
                for (int i = 0; i < o.Length; i++) o[i] = new Color32(b[4 * i], b[4 * i + 1], b[4 * i + 2], b[4 * i + 3]);
                return o;
            }
            var c = ReadBlock(0, 0, 0, width, height);
            for (int i = 0; i < o.Length; i++) o[i] = c[i];
            return o;
        }

        // Copies one mip level's worth of raw texels from data, starting at element sourceDataStartIndex.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel < 0 || mipLevel >= mipmapCount) throw new ArgumentException("mip level " + mipLevel + " is out of range");
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            var dst = Level(mipLevel);
            if (bytes.Length < dst.Length)
                throw new ArgumentException("SetPixelData: " + bytes.Length + " bytes given, level " + mipLevel + " needs " + dst.Length);
            bytes.Slice(0, dst.Length).CopyTo(dst);
        }

        // Every level's raw texels, level 0 first (a copy: writes to it do not reach the texture).
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            int total = 0;
            for (int m = 0; m < mipmapCount; m++) total += Level(m).Length;
            var all = new byte[total];
            int at = 0;
            for (int m = 0; m < mipmapCount; m++) { Buffer.BlockCopy(_levels[m], 0, all, at, _levels[m].Length); at += _levels[m].Length; }
            // The bytes are gathered into a fresh array on every call. Unity's
            // GetRawTextureData<T> instead returns a NativeArray over the texture's own memory, so
            // in Unity edits to it reach the texture and take effect on Apply.
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(all).ToArray(), Allocator.Persistent);
        }

        // Nothing is rasterised: the pixels read from the active render target (or the screen) are its clear colour.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Color fill = RenderTexture.ReadBackColour(RenderTexture.active);
            int w = (int)source.width, h = (int)source.height;
            int x0 = Math.Max(0, destX), y0 = Math.Max(0, destY);
            int x1 = Math.Min(width, destX + w), y1 = Math.Min(height, destY + h);
            if (x1 <= x0 || y1 <= y0) return;
            var c = new Color[(x1 - x0) * (y1 - y0)];
            for (int i = 0; i < c.Length; i++) c[i] = fill;
            WriteBlock(0, x0, y0, x1 - x0, y1 - y0, c);
        }

        internal static int LevelCount(int w, int h)
        {
            int n = 1;
            for (int m = Math.Max(w, h); m > 1; m >>= 1) n++;
            return n;
        }

        internal int LevelWidth(int m) { return Math.Max(1, width >> m); }
        internal int LevelHeight(int m) { return Math.Max(1, height >> m); }

        internal int TexelBytes { get { return BytesPerTexel(format); } }

        // A level's bytes, allocated (zeroed) on first use.
        internal byte[] Level(int m)
        {
            return _levels[m] ?? (_levels[m] = new byte[LevelWidth(m) * LevelHeight(m) * TexelBytes]);
        }

        // Replaces size, format and pixels (image decoding); the mip chain is kept if there was one.
        internal void Reset(int w, int h, TextureFormat fmt, byte[] level0)
        {
            bool mips = mipmapCount > 1;
            width = w; height = h; format = fmt;
            mipmapCount = mips ? LevelCount(w, h) : 1;
            _levels = new byte[mipmapCount][];
            _levels[0] = level0;
            Apply(true, false);
        }

        internal static int BytesPerTexel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.R8: return 1;
                case TextureFormat.R16: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RGBA32: return 4;
                case TextureFormat.RGHalf: return 4;
                case TextureFormat.RGBAHalf: return 8;
                default: throw new ArgumentException("Unsupported texture format " + f);
            }
        }

        void CheckBlock(int x, int y, int w, int h, int count)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > width || y + h > height)
                throw new ArgumentException("Block " + x + "," + y + " " + w + "x" + h + " is outside the " + width + "x" + height + " texture");
            if (count < w * h) throw new ArgumentException("Block needs " + w * h + " colours, got " + count);
        }

        Color[] ReadBlock(int m, int x, int y, int w, int h)
        {
            var b = Level(m);
            int lw = LevelWidth(m), bpt = TexelBytes;
            var o = new Color[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    o[j * w + i] = Decode(b, ((y + j) * lw + x + i) * bpt);
            return o;
        }

        void WriteBlock(int m, int x, int y, int w, int h, Color[] c)
        {
            var b = Level(m);
            int lw = LevelWidth(m), bpt = TexelBytes;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    Encode(b, ((y + j) * lw + x + i) * bpt, c[j * w + i]);
        }

        // One texel to a colour; channels a format lacks read as 0, alpha as 1.
        Color Decode(byte[] b, int o)
        {
            switch (format)
            {
                case TextureFormat.RGBA32: return new Color32(b[o], b[o + 1], b[o + 2], b[o + 3]);
                case TextureFormat.RGB24: return new Color32(b[o], b[o + 1], b[o + 2], 255);
                case TextureFormat.R8: return new Color(b[o] / 255f, 0f, 0f, 1f);
                case TextureFormat.R16: return new Color(BitConverter.ToUInt16(b, o) / 65535f, 0f, 0f, 1f);
                case TextureFormat.RGHalf: return new Color(H(b, o), H(b, o + 2), 0f, 1f);
                default: return new Color(H(b, o), H(b, o + 2), H(b, o + 4), H(b, o + 6));
            }
        }

        void Encode(byte[] b, int o, Color c)
        {
            Color32 q = c;
            switch (format)
            {
                case TextureFormat.RGBA32: b[o] = q.r; b[o + 1] = q.g; b[o + 2] = q.b; b[o + 3] = q.a; break;
                case TextureFormat.RGB24: b[o] = q.r; b[o + 1] = q.g; b[o + 2] = q.b; break;
                case TextureFormat.R8: b[o] = q.r; break;
                case TextureFormat.R16:
                    ushort v = (ushort)Math.Round(Math.Clamp(c.r, 0f, 1f) * 65535f, MidpointRounding.ToEven);
                    b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); break;
                case TextureFormat.RGHalf: PutH(b, o, c.r); PutH(b, o + 2, c.g); break;
                default: PutH(b, o, c.r); PutH(b, o + 2, c.g); PutH(b, o + 4, c.b); PutH(b, o + 6, c.a); break;
            }
        }

        static float H(byte[] b, int o) { return (float)BitConverter.UInt16BitsToHalf(BitConverter.ToUInt16(b, o)); }

        static void PutH(byte[] b, int o, float v)
        {
            ushort h = BitConverter.HalfToUInt16Bits((Half)v);
            b[o] = (byte)h; b[o + 1] = (byte)(h >> 8);
        }
    }
}
