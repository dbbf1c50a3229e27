// A stand-in for the Unity engine's API (not the engine): the Universal Render Pipeline's asset, camera and light data,
// post-processing components and debug settings, as plain objects that keep what is set. There is one pipeline asset,
// with one renderer that has post-processing data; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    public enum AntialiasingQuality { High = 2 }

    public enum TemporalAAQuality { High = 3, VeryHigh = 4 }

    public enum TonemappingMode { ACES = 2 }

    public enum UpscalingFilterSelection { Auto = 0, STP = 4, UpscalerName = 5 }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        static UniversalRenderPipelineAsset s_asset;

        /// <summary>
        /// Unity returns the active pipeline asset, which is null when none is assigned; this stub
        /// never returns null, creating one asset on first read and returning it for every later
        /// read.
        /// </summary>
        public static UniversalRenderPipelineAsset asset
        {
            get
            {
                if (s_asset == null) s_asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
                return s_asset;
            }
        }
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        // Named as in the pipeline, where callers reach it by reflection.
        ScriptableRendererData[] m_RendererDataList;

        public UniversalRenderPipelineAsset()
        {
            var data = ScriptableObject.CreateInstance<UniversalRendererData>();
            data.name = "UniversalRendererData";
            data.postProcessData = ScriptableObject.CreateInstance<PostProcessData>();
            m_RendererDataList = new ScriptableRendererData[] { data };
            name = "UniversalRenderPipelineAsset";
        }

        public int msaaSampleCount { get; set; } = 4;
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
        public bool supportsHDR { get; set; } = true;
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public List<UpscalerOptions> iUpscalerOptions { get; set; } = new List<UpscalerOptions>();
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public bool supportsCameraDepthTexture { get; set; }
        public bool supportsCameraOpaqueTexture { get; set; }
        public int shadowCascadeCount { get; set; } = 4;

        public ScriptableRendererData[] rendererDataList { get { return m_RendererDataList; } }
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();

        // The renderer is rebuilt from this data on the next frame; there is nothing to rebuild here.
        public void SetDirty() { }
    }

    public class UniversalRendererData : ScriptableRendererData
    {
        public PostProcessData postProcessData;
    }

    public class PostProcessData : ScriptableObject
    {
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        internal bool isActive = true;

        public void SetActive(bool active) { isActive = active; }
    }

    public static class TemporalAA
    {
        public struct Settings
        {
            public TemporalAAQuality quality;
            public float jitterScale;
            public float baseBlendFactor { get; set; }
        }
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        TemporalAA.Settings _taa = new TemporalAA.Settings { quality = TemporalAAQuality.High, jitterScale = 1f, baseBlendFactor = 0.875f };

        public ref TemporalAA.Settings taaSettings { get { return ref _taa; } }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderPostProcessing { get; set; }
        public bool requiresColorTexture { get; set; }
        public bool stopNaN { get; set; }
    }

    public static class CameraExtensions
    {
        // The camera's URP data, added on first use.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class UniversalAdditionalLightData : MonoBehaviour
    {
        public Vector2 lightCookieSize { get; set; } = Vector2.one;
        public Vector2 lightCookieOffset { get; set; }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(default(TonemappingMode));
    }

    public sealed class DebugDisplaySettingsRendering
    {
        public DebugFullScreenMode fullScreenDebugMode { get; set; }
        public int fullScreenDebugModeOutputSizeScreenPercent { get; set; } = 50;
    }

    public class UniversalRenderPipelineDebugDisplaySettings
    {
        public DebugDisplaySettingsRendering renderingSettings { get; } = new DebugDisplaySettingsRendering();
    }
}
