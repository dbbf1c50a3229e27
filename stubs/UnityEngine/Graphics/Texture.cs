// A stand-in for the Unity engine's API (not the engine): the texture base class and texture arrays. Sampling state is
// kept as set; there is no GPU, so the texture-memory statistics report nothing uploaded.
namespace UnityEngine
{
    public class Texture : Object
    {
        internal Texture() { }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; internal set; } = 1;

        // Nothing is ever uploaded to a graphics device.
        public static ulong currentTextureMemory { get { return 0; } }
        public static ulong desiredTextureMemory { get { return 0; } }
        public static ulong totalTextureMemory { get { return 0; } }
        public static ulong nonStreamingTextureCount { get { return 0; } }
        public static ulong streamingTextureCount { get { return 0; } }
    }

    // Loaded from Resources only (terrain albedo and normal layers); it holds no pixels.
    public sealed class Texture2DArray : Texture
    {
        internal Texture2DArray(int width, int height)
        {
            this.width = width; this.height = height;
        }
    }
}
