// A stand-in for the Unity engine's API (not the engine): the render pipeline hooks of UnityEngine.Rendering. The
// current pipeline is the one URP asset; camera-rendering events are kept but never raised, since nothing renders;
// GPU read-backs report an error, since there is no GPU.
using System;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public abstract class RenderPipeline
    {
    }

    public struct ScriptableRenderContext
    {
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get { return Universal.UniversalRenderPipeline.asset; } }
    }

    public static class RenderPipelineManager
    {
#pragma warning disable CS0067 // kept, never raised
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
#pragma warning restore CS0067
    }

    public struct AsyncGPUReadbackRequest
    {
        public bool hasError { get { return true; } }

        public void WaitForCompletion() { }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            throw new InvalidOperationException("Cannot access the data as it is not available");
        }
    }

    public static class AsyncGPUReadback
    {
        // The callback runs at once with the failed request.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var request = new AsyncGPUReadbackRequest();
            if (callback != null) callback(request);
            return request;
        }
    }

    // One settings object per type, made on first use.
    public class DebugDisplaySettings<T> where T : class, new()
    {
        static T s_instance;

        public static T Instance { get { return s_instance ?? (s_instance = new T()); } }
    }
}
