// A stand-in for the Unity engine's API (not the engine): real PNG and JPEG files written through StbImageWriteSharp and
// read through StbImageSharp. Screenshots are real PNG files of the screen's size, filled with the screen's clear colour,
// since nothing is rasterised.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var ms = new MemoryStream();
            Rows(tex, out var data, out var comp);
            new ImageWriter().WritePng(data, tex.width, tex.height, comp, ms);
            return ms.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            var ms = new MemoryStream();
            Rows(tex, out var data, out var comp);
            new ImageWriter().WriteJpg(data, tex.width, tex.height, comp, ms, System.Math.Clamp(quality, 1, 100));
            return ms.ToArray();
        }

        // Replaces the texture's size and pixels with the decoded PNG or JPEG, as RGBA32; false when data is no image.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            int row = img.Width * 4;
            var px = new byte[img.Data.Length];
            // Image files run top to bottom, textures bottom to top.
            for (int y = 0; y < img.Height; y++)
                System.Buffer.BlockCopy(img.Data, (img.Height - 1 - y) * row, px, y * row, row);
            tex.Reset(img.Width, img.Height, TextureFormat.RGBA32, px);
            return true;
        }

        // The texture's level 0 as top-to-bottom rows: RGB24 as RGB, R8 and R16 as grey, the rest as RGBA.
        static void Rows(Texture2D tex, out byte[] data, out StbImageWriteSharp.ColorComponents comp)
        {
            int w = tex.width, h = tex.height, n;
            var c = tex.GetPixels32();
            if (tex.format == TextureFormat.RGB24) { n = 3; comp = StbImageWriteSharp.ColorComponents.RedGreenBlue; }
            else if (tex.format == TextureFormat.R8 || tex.format == TextureFormat.R16) { n = 1; comp = StbImageWriteSharp.ColorComponents.Grey; }
            else { n = 4; comp = StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha; }
            data = new byte[w * h * n];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    var p = c[(h - 1 - y) * w + x];
                    int o = (y * w + x) * n;
                    data[o] = p.r;
                    if (n == 1) continue;
                    data[o + 1] = p.g; data[o + 2] = p.b;
                    if (n == 4) data[o + 3] = p.a;
                }
            }
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 1); }

        // A relative path is taken from the current directory.
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int k = System.Math.Max(1, superSize);
            var tex = Blank(Screen.width * k, Screen.height * k);
            File.WriteAllBytes(filename, tex.EncodeToPNG());
            Object.DestroyImmediate(tex);
        }

        public static Texture2D CaptureScreenshotAsTexture()
        {
            return Blank(Screen.width, Screen.height);
        }

        static Texture2D Blank(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color32 c = RenderTexture.ReadBackColour(null);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = c;
            tex.SetPixels32(px);
            return tex;
        }
    }
}
