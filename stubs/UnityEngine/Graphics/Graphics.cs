// A stand-in for the Unity engine's API (not the engine): nothing is drawn. Texture copies between CPU-held textures are
// real; clears and blits set the colour a render texture reads back as; every drawing call does nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        // Copies a block of raw texels from one Texture2D level to another; the formats must have the same texel size.
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            var s = src as Texture2D;
            var d = dst as Texture2D;
            if (s == null || d == null) return;
            if (s.TexelBytes != d.TexelBytes)
            { Debug.LogError("Graphics.CopyTexture called with mismatching formats (" + s.format + " and " + d.format + ")"); return; }
            if (srcMip < 0 || srcMip >= s.mipmapCount || dstMip < 0 || dstMip >= d.mipmapCount
                || srcX < 0 || srcY < 0 || srcX + srcWidth > s.LevelWidth(srcMip) || srcY + srcHeight > s.LevelHeight(srcMip)
                || dstX < 0 || dstY < 0 || dstX + srcWidth > d.LevelWidth(dstMip) || dstY + srcHeight > d.LevelHeight(dstMip))
            { Debug.LogError("Graphics.CopyTexture called with a region outside the textures"); return; }
            int bpt = s.TexelBytes, sw = s.LevelWidth(srcMip), dw = d.LevelWidth(dstMip);
            byte[] from = s.Level(srcMip), to = d.Level(dstMip);
            for (int y = 0; y < srcHeight; y++)
                Buffer.BlockCopy(from, ((srcY + y) * sw + srcX) * bpt, to, ((dstY + y) * dw + dstX) * bpt, srcWidth * bpt);
        }

        // The destination reads back as the source render texture does.
        public static void Blit(Texture source, RenderTexture dest)
        {
            var rt = source as RenderTexture;
            if (rt != null && dest != null) dest.Fill(RenderTexture.ReadBackColour(rt));
        }

        public static void DrawTexture(Rect screenRect, Texture texture) { }

        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder,
            int topBorder, int bottomBorder, Color color) { }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
            int instanceCount = -1, int startInstance = 0) where T : struct { }
    }

    public sealed class GL
    {
        // Clearing the colour sets what the active render texture reads back as.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
    }

    // What one instanced draw is drawn with; kept as set.
    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            camera = null; receiveShadows = false; shadowCastingMode = ShadowCastingMode.Off; worldBounds = default;
            matProps = null; motionVectorMode = MotionVectorGenerationMode.Camera;
            lightProbeUsage = LightProbeUsage.Off; reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        internal Material material { get; set; }
        public Camera camera { get; set; }
        public bool receiveShadows { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
    }
}
