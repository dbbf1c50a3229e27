// A stand-in for the Unity engine's API (not the engine): quality and render settings keep what is set; SystemInfo
// describes this machine, whose graphics device is the engine's null device; frame timings are never captured.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int vSyncCount { get; set; } = 1;

        // One quality level, the first.
        public static int GetQualityLevel() { return 0; }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.Exponential;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static string graphicsDeviceVendor { get { return ""; } }
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
        public static int graphicsMemorySize { get { return 0; } }
        public static int processorCount { get { return System.Environment.ProcessorCount; } }
        public static int systemMemorySize { get { return (int)(System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }

        // The CPU's model name where the system gives it, else its architecture.
        public static string processorType
        {
            get
            {
                try
                {
                    foreach (var line in System.IO.File.ReadLines("/proc/cpuinfo"))
                        if (line.StartsWith("model name")) return line.Substring(line.IndexOf(':') + 1).Trim();
                }
                catch (System.Exception) { }
                return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
            }
        }

        // Every format the texture stand-in stores is supported.
        public static bool SupportsTextureFormat(TextureFormat format) { return System.Enum.IsDefined(typeof(TextureFormat), format); }
    }

    public struct FrameTiming
    {
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
    }

    // No frame is ever timed by a graphics device, so no timings are available.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) { return 0; }
    }
}
