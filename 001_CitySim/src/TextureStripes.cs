/*
 * Builds large mip-mapped textures and uploads them over many frames. Allocate creates the
 * destination with a full mip chain. The Mips methods compute every level on the CPU by 2x2
 * averaging for RGBA bytes, single 16-bit values and half-float pairs. Fill runs as a coroutine
 * and copies each level into the destination in horizontal stripes of about StripeBytes through
 * small staging textures, yielding after each stripe. Warm does one stripe-sized copy beforehand.
 * Fill expects level m to be Max(1, w >> m) by Max(1, h >> m), which is the size the Mips methods
 * produce.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CitySim
{
    // Fills large mip-mapped textures a stripe at a time, one stripe per frame, so no single
    // upload stalls the frame.
    public static class TextureStripes
    {
        /// <summary>
        /// Used to size the stripes: rows per stripe = StripeBytes / (level width * bytes per
        /// texel), but at least one row.
        /// </summary>
        public const int StripeBytes = 1 << 20; // ~1 MB per stripe

        public static Texture2D Allocate(string name, int w, int h, TextureFormat fmt, bool linear, bool readable, FilterMode filter)
        {
            var tex = new Texture2D(w, h, fmt, mipChain: true, linear) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = filter;
            // The pixels are not uploaded here; they arrive later level by level through Fill.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: !readable);
            return tex;
        }

        // Number of mip levels down to 1x1.
        public static int LevelCount(int w, int h)
        {
            int n = 1;
            // The longer side is halved until it reaches 1. Example: 1024x512 gives 11 levels, and
            // 5x3 gives 3 (5x3, 2x1, 1x1).
            for (int m = Mathf.Max(w, h); m > 1; m >>= 1) n++;
            return n;
        }

        // Mip chain by 2x2 box filter; odd edges repeat their last row or column.
        public static Color32[][] MipsColor32(Color32[] l0, int w, int h)
        {
            var lv = new Color32[LevelCount(w, h)][];
            lv[0] = l0;
            int pw = w, ph = h;
            for (int m = 1; m < lv.Length; m++)
            {
                // Each side halves and never drops below 1, so level m ends up Max(1, w >> m)
                // wide.
                int cw = Mathf.Max(1, pw >> 1), ch = Mathf.Max(1, ph >> 1);
                var src = lv[m - 1];
                var dst = new Color32[cw * ch];
                for (int y = 0; y < ch; y++)
                {
                    // The clamp matters once a side is 1: for a 4x1 level, y0 and y1 are both 0,
                    // so each output averages its row with itself.
                    int y0 = Mathf.Min(2 * y, ph - 1), y1 = Mathf.Min(2 * y + 1, ph - 1);
                    for (int x = 0; x < cw; x++)
                    {
                        int x0 = Mathf.Min(2 * x, pw - 1), x1 = Mathf.Min(2 * x + 1, pw - 1);
                        var a = src[y0 * pw + x0]; var b = src[y0 * pw + x1];
                        var c = src[y1 * pw + x0]; var d = src[y1 * pw + x1];
                        // Sums of four bytes fit in an int and are divided with truncation.
                        // Example: red values 10, 11, 11, 11 give 43 / 4 = 10.
                        dst[y * cw + x] = new Color32(
                            (byte)((a.r + b.r + c.r + d.r) / 4), (byte)((a.g + b.g + c.g + d.g) / 4), (byte)((a.b + b.b + c.b + d.b) / 4),
                            (byte)((a.a + b.a + c.a + d.a) / 4));
                    }
                }
                lv[m] = dst; pw = cw; ph = ch;
            }
            return lv;
        }

        public static ushort[][] MipsU16(ushort[] l0, int w, int h)
        {
            var lv = new ushort[LevelCount(w, h)][];
            lv[0] = l0;
            int pw = w, ph = h;
            for (int m = 1; m < lv.Length; m++)
            {
                int cw = Mathf.Max(1, pw >> 1), ch = Mathf.Max(1, ph >> 1);
                var src = lv[m - 1];
                var dst = new ushort[cw * ch];
                for (int y = 0; y < ch; y++)
                {
                    int y0 = Mathf.Min(2 * y, ph - 1), y1 = Mathf.Min(2 * y + 1, ph - 1);
                    for (int x = 0; x < cw; x++)
                    {
                        int x0 = Mathf.Min(2 * x, pw - 1), x1 = Mathf.Min(2 * x + 1, pw - 1);
                        // The sum of four ushorts, at most 262140, is taken in int, so it cannot
                        // overflow before the truncating division by 4.
                        dst[y * cw + x] = (ushort)((src[y0 * pw + x0] + src[y0 * pw + x1] + src[y1 * pw + x0] + src[y1 * pw + x1]) / 4);
                    }
                }
                lv[m] = dst; pw = cw; ph = ch;
            }
            return lv;
        }

        // Two half-float channels per texel, averaged as floats.
        public static ushort[][] MipsHalf2(ushort[] l0, int w, int h)
        {
            var lv = new ushort[LevelCount(w, h)][];
            lv[0] = l0;
            int pw = w, ph = h;
            for (int m = 1; m < lv.Length; m++)
            {
                int cw = Mathf.Max(1, pw >> 1), ch = Mathf.Max(1, ph >> 1);
                var src = lv[m - 1];
                // The two channels are interleaved, so each texel takes two ushorts and every
                // index below is doubled.
                var dst = new ushort[cw * ch * 2];
                for (int y = 0; y < ch; y++)
                {
                    int y0 = Mathf.Min(2 * y, ph - 1), y1 = Mathf.Min(2 * y + 1, ph - 1);
                    for (int x = 0; x < cw; x++)
                    {
                        int x0 = Mathf.Min(2 * x, pw - 1), x1 = Mathf.Min(2 * x + 1, pw - 1);
                        int i00 = (y0 * pw + x0) * 2, i01 = (y0 * pw + x1) * 2, i10 = (y1 * pw + x0) * 2, i11 = (y1 * pw + x1) * 2, o = (y * cw + x) * 2;
                        for (int c = 0; c < 2; c++)
                        {
                            // Half-float bit patterns are not linear in value, so each channel is
                            // converted to float, averaged and converted back.
                            dst[o + c] = Mathf.FloatToHalf(0.25f * (Mathf.HalfToFloat(src[i00 + c]) + Mathf.HalfToFloat(src[i01 + c]) + Mathf.HalfToFloat(src[i10 + c]) + Mathf.HalfToFloat(src[i11 + c])));
                        }
                    }
                }
                lv[m] = dst; pw = cw; ph = ch;
            }
            return lv;
        }

        // One stripe-sized copy into the destination ahead of the real fill.
        public static void Warm(Texture2D dest, TextureFormat fmt, bool linear, int bytesPerTexel)
        {
            // Example: a 4096-wide RGBA32 target at 4 bytes per texel gives 1048576 / 16384 = 64
            // rows.
            int rows = Mathf.Max(1, StripeBytes / (dest.width * bytesPerTexel));
            var w = new Texture2D(dest.width, rows, fmt, mipChain: false, linear) { name = "stripe warm" };
            w.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            // The copy goes into mip 0 at the origin, and Fill later writes those same rows of
            // level 0.
            Graphics.CopyTexture(w, 0, 0, 0, 0, dest.width, rows, dest, 0, 0, 0, 0);
            Object.Destroy(w);
        }

        // Uploads every mip level stripe by stripe, yielding after each stripe. Staging textures
        // are kept in a ring of three per stripe size and destroyed at the end.
        public static IEnumerator Fill<T>(Texture2D dest, TextureFormat fmt, bool linear, T[][] levels, int w, int h, int bytesPerTexel, int elemsPerTexel) where T : struct
        {
            // Staging textures are keyed by level width and stripe height. Stripes of the same
            // size rotate through a ring of three textures, and the last, shorter stripe of a
            // level gets its own key.
            var ring = new Dictionary<long, Texture2D[]>();
            var at = new Dictionary<long, int>();
            for (int m = 0; m < levels.Length; m++)
            {
                int lw = Mathf.Max(1, w >> m), lh = Mathf.Max(1, h >> m);
                var data = levels[m];
                // Example: a 2048-wide level at 4 bytes per texel gives 128 rows, so a 300-row
                // level is sent as stripes of 128, 128 and 44 rows.
                int rows = Mathf.Max(1, StripeBytes / (lw * bytesPerTexel));
                for (int y0 = 0; y0 < lh; y0 += rows)
                {
                    int rh = Mathf.Min(rows, lh - y0);
                    // The width goes in the upper 32 bits and the row count in the lower 32 bits,
                    // so no two different stripe sizes share a key.
                    var key = (long)lw << 32 | (uint)rh;
                    if (!ring.TryGetValue(key, out var rot)) { rot = new Texture2D[3]; ring[key] = rot; at[key] = 0; }
                    int i = at[key]; at[key] = (i + 1) % rot.Length;
                    Stall.Begin();
                    if (rot[i] == null) rot[i] = new Texture2D(lw, rh, fmt, mipChain: false, linear) { name = "stripe" };
                    Stall.Mark("stripe: new texture");
                    // The start index is counted in array elements, not texels, so the row offset
                    // is multiplied by elemsPerTexel, for example 2 for the half-float pairs.
                    rot[i].SetPixelData(data, 0, y0 * lw * elemsPerTexel);
                    Stall.Mark("stripe: set data");
                    rot[i].Apply(updateMipmaps: false, makeNoLongerReadable: false);
                    Stall.Mark("stripe: apply");
                    // Writes the stripe into mip level m of the destination at row y0.
                    Graphics.CopyTexture(rot[i], 0, 0, 0, 0, lw, rh, dest, 0, m, 0, y0);
                    Stall.Mark("stripe: copy");
                    // Yields after each stripe, so only one stripe is uploaded per frame.
                    yield return null;
                }
            }
            // The staging textures are destroyed only after every level has been copied.
            foreach (var set in ring.Values)
                foreach (var t in set) if (t != null) Object.Destroy(t);
        }
    }
}
