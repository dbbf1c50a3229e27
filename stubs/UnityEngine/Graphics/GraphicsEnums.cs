// A stand-in for the Unity engine's API (not the engine): the graphics enums the game names, with Unity's numeric values.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        R16 = 9,
        RGHalf = 16,
        RGBAHalf = 17,
        R8 = 63,
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum RenderTextureReadWrite { sRGB = 2 }

    public enum LightShadows { None = 0, Soft = 2 }

    public enum LightType { Directional = 1 }

    public enum FogMode { Exponential = 2 }

    public enum LineAlignment { View = 0 }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public enum PrimitiveType { Capsule = 1, Cube = 3, Plane = 4, Quad = 5 }
}
