// A stand-in for the Unity engine's API (not the engine): the UnityEngine.Rendering enums the game names, with Unity's numeric values.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum LightProbeUsage { Off = 0 }

    public enum ReflectionProbeUsage { Off = 0 }

    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }

    // TexCoord0..TexCoord7 are consecutive: callers add a channel number to TexCoord0.
    public enum VertexAttribute
    {
        TexCoord0 = 4, TexCoord1 = 5, TexCoord2 = 6, TexCoord3 = 7,
        TexCoord4 = 8, TexCoord5 = 9, TexCoord6 = 10, TexCoord7 = 11,
    }

    public enum AmbientMode { Trilight = 1 }

    // Null is the device a player without a graphics device reports.
    public enum GraphicsDeviceType { Null = 4, Direct3D12 = 18 }

    public enum DebugFullScreenMode { None = 0, MotionVectors = 2, STP = 7 }
}
