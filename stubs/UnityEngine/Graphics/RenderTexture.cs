// A stand-in for the Unity engine's API (not the engine): a render texture keeps its size, format and the active target.
// Nothing is rasterised into it, so reading it back gives its clear colour: the background of the camera drawing into
// it, else what GL.Clear or Graphics.Blit last put there, else black.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        Color _contents = Color.black;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height;
            this.format = format;
        }

        internal RenderTextureFormat format { get; }

        public static RenderTexture active { get; set; }

        public int antiAliasing { get; set; } = 1;

        // There is no device memory to free.
        public void Release() { }

        // The camera that last took this texture as its target.
        internal Camera Drawer { get; set; }

        internal void Fill(Color c) { _contents = c; }

        // What a read of rt gives; null is the screen, drawn by the main camera.
        internal static Color ReadBackColour(RenderTexture rt)
        {
            if (rt == null)
            {
                var cam = Camera.main;
                if (cam == null || cam.targetTexture != null) return Color.black;
                var bg = cam.backgroundColor;
                return new Color(bg.r, bg.g, bg.b, 1f);
            }
            if (rt.Drawer != null && rt.Drawer.targetTexture == rt && rt.Drawer.enabled && rt.Drawer.gameObject.activeInHierarchy) return rt.Drawer.backgroundColor;
            return rt._contents;
        }
    }
}
