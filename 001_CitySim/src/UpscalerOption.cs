using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

// Output-resolution upscaling for the URP asset, cycled with F2 so the three
// contenders can be compared on the same camera move.
//
//   STP is built into the pipeline and is always available. DLSS and FSR 2 are
//   available only when their plugins have registered with the upscaler
//   registry; an unavailable choice falls back to STP.
//
//   Upscaling is refused unless every renderer in the asset has post-processing
//   data; without it upscaling would shake.
public static class UpscalerOption
{
    public enum Mode { Off, DLSS, FSR2, STP }
    const string Key = "citysim.upscaler";
    // Registered plugins are matched by the name they register under.
    const string DlssId = "DLSS (IUpscaler)";
    const string Fsr2Id = "FSR2 (IUpscaler)";

    public static Mode Current { get; private set; }
    public static Mode Requested { get; private set; }
    public static string Status = "";

    /// <summary>
    /// save: false, so restoring the setting does not write it back.
    /// </summary>
    public static void ApplySaved() => Apply((Mode)CitySim.UserSettings.Current.Upscaler, save: false);
    /// <summary>
    /// Steps from Requested, not Current, so a choice that fell back to STP still advances: Off,
    /// DLSS, FSR2, STP, then Off again. The 4 must match the number of modes.
    /// </summary>
    public static void Cycle() => Apply((Mode)(((int)Requested + 1) % 4));

    static bool Registered(string id, out Type optionsType)
    {
        optionsType = null;
        // Item2 is the name a plugin registered under, Item1 its options type; the first match
        // wins.
        foreach (var e in UpscalerRegistry.s_RegisteredUpscalers)
            if (e.Value.Item2 == id) { optionsType = e.Value.Item1; return true; }
        return false;
    }

    public static bool Available(Mode m, out string why)
    {
        why = "";
        switch (m)
        {
            case Mode.Off:
            case Mode.STP: return true; // built into the pipeline, no module needed
            case Mode.DLSS:
                if (!Registered(DlssId, out _)) { why = "DLSS plugin not registered (NVIDIA module missing or unsupported platform)"; return false; }
                // Vendor gate first, then ask the plugin directly whether DLSS is available.
                if (!SystemInfo.graphicsDeviceVendor.ToLowerInvariant().Contains("nvidia"))
                { why = "not an NVIDIA card"; return false; }
                if (!NvidiaDlssSupported(out why)) return false;
                return true;
            case Mode.FSR2:
                if (!Registered(Fsr2Id, out _)) { why = "FSR 2 plugin not registered (AMD module missing or unsupported platform)"; return false; }
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D12) { why = "FSR 2 needs DirectX 12"; return false; }
                return true;
            default: return false;
        }
    }

    // The NVIDIA module is optional, so its types are reachable only by name.
    static bool NvidiaDlssSupported(out string why)
    {
        why = "";
        try
        {
            // With an assembly-qualified name, Type.GetType returns null when the module is
            // absent, hence the null check below.
            var plugin = Type.GetType("UnityEngine.NVIDIA.NVUnityPlugin, UnityEngine.NVIDIAModule");
            var device = Type.GetType("UnityEngine.NVIDIA.GraphicsDevice, UnityEngine.NVIDIAModule");
            var feature = Type.GetType("UnityEngine.NVIDIA.GraphicsDeviceFeature, UnityEngine.NVIDIAModule");
            if (plugin == null || device == null || feature == null) { why = "NVIDIA module not present in this build"; return false; }
            if (!(bool)plugin.GetMethod("IsLoaded", BindingFlags.Static | BindingFlags.Public).Invoke(null, null))
            { why = "NVIDIA plugin not loaded (driver too old?)"; return false; }
            var created = device.GetMethod("CreateGraphicsDevice", BindingFlags.Static | BindingFlags.Public,
                null, Type.EmptyTypes, null).Invoke(null, null);
            if (created == null) { why = "NVIDIA plugin could not create a device"; return false; }
            // Parsing the member by name throws if it is missing; the catch reports only the
            // exception type.
            var dlss = Enum.Parse(feature, "DLSS");
            if (!(bool)device.GetMethod("IsFeatureAvailable").Invoke(created, new[] { dlss }))
            { why = "DLSS not supported by this card or driver"; return false; }
        }
        catch (Exception e) { why = "DLSS check failed: " + e.GetType().Name; return false; }
        return true;
    }

    // Every renderer needs post-processing data; without it upscaling would shake.
    public static bool PostProcessingReady(out string why)
    {
        why = "";
        var asset = UniversalRenderPipeline.asset;
        if (asset == null) { why = "no URP asset"; return false; }
        foreach (var rd in asset.rendererDataList)
        {
            // Only UniversalRendererData entries are checked; null and other renderer types pass.
            if (rd is UniversalRendererData u && u.postProcessData == null)
            { why = "renderer " + u.name + " has no post-processing data"; return false; }
        }
        return true;
    }

    /// <summary>
    /// Read on each Apply, e.g. 0.75 at 2560x1440 renders 1920x1080 before STP upscales.
    /// </summary>
    public static float StpRenderScale = 0.75f;

    public static void Apply(Mode m, bool save = true)
    {
        var asset = UniversalRenderPipeline.asset;
        if (asset == null) { Status = "no URP asset"; return; }
        // Requested and the saved value keep the user's choice; Current keeps the mode actually
        // applied. With no URP asset neither changes.
        Requested = m;
        if (save) { CitySim.UserSettings.Current.Upscaler = (int)m; CitySim.UserSettings.Current.Save(); }
        string why;
        // The post-processing check comes first, so it forces Off even for STP, while a merely
        // unavailable mode falls back to STP.
        if (m != Mode.Off && !PostProcessingReady(out why))
        { Debug.LogError("Upscaler: " + why + "; upscaling would shake, so it stays off"); Status = m + " refused: " + why; m = Mode.Off; }
        else if (!Available(m, out why)) { Status = m + " unavailable: " + why + "; using STP"; m = Mode.STP; }
        else Status = m.ToString();

        switch (m)
        {
            case Mode.Off:
                asset.upscalingFilter = UpscalingFilterSelection.Auto;
                asset.renderScale = 1f;
                asset.msaaSampleCount = 4;
                break;
            case Mode.STP: // render small, MSAA off, STP upscales
                asset.upscalingFilter = UpscalingFilterSelection.STP;
                asset.renderScale = StpRenderScale;
                // Every upscaling mode turns MSAA off; only Off uses 4x.
                asset.msaaSampleCount = 1;
                break;
            case Mode.DLSS:
            case Mode.FSR2:
                SelectPlugin(asset, m == Mode.DLSS ? DlssId : Fsr2Id);
                asset.renderScale = 1f;
                asset.msaaSampleCount = 1;
                break;
        }
        CitySim.UserSettings.ApplyRenderExtras(asset, m == Mode.Off);
        // Set last, so an early return leaves the previous mode in place.
        Current = m;
    }

    // The asset's m_IUpscalerName must name the plugin and its options asset must
    // be in iUpscalerOptions. When the options asset is newly added, the pipeline
    // is recreated so the change takes effect.
    static void SelectPlugin(UniversalRenderPipelineAsset asset, string id)
    {
        // optionsType stays null for an unregistered id, and then no options asset is created
        // below.
        Registered(id, out var optionsType);
        var nameField = typeof(UniversalRenderPipelineAsset).GetField("m_IUpscalerName", BindingFlags.Instance | BindingFlags.NonPublic);
        // The field is private; if it does not exist the write is skipped without error.
        nameField?.SetValue(asset, id);

        bool present = false;
        foreach (var o in asset.iUpscalerOptions)
            if (o != null && o.UpscalerName == id) present = true;
        asset.upscalingFilter = UpscalingFilterSelection.UpscalerName;
        // Options are added once per id, so later selections of the same plugin skip recreating
        // the pipeline.
        if (!present && optionsType != null)
        {
            var inst = (UpscalerOptions)ScriptableObject.CreateInstance(optionsType);
            inst.UpscalerName = id;
            asset.iUpscalerOptions.Add(inst);
            RecreatePipeline(asset);
        }
    }

    static void RecreatePipeline(UniversalRenderPipelineAsset asset)
    {
        try
        {
            var rpm = typeof(RenderPipelineManager);
            // Prefer recreating the current pipeline; fall back to cleaning it up.
            var hot = rpm.GetMethod("RecreateCurrentPipeline", BindingFlags.Static | BindingFlags.NonPublic);
            if (hot != null)
            {
                var ps = hot.GetParameters();
                // A one-parameter overload is given the asset; otherwise it is called with no
                // arguments.
                hot.Invoke(null, ps.Length == 1 ? new object[] { asset } : null);
                return;
            }
            var clean = rpm.GetMethod("CleanupRenderPipeline", BindingFlags.Static | BindingFlags.NonPublic);
            if (clean != null) { clean.Invoke(null, null); return; }
        }
        catch (Exception e) { Debug.LogWarning("Upscaler: pipeline recreate failed: " + e.Message); }
        // Reached when neither method exists or the call threw.
        Status += " (pipeline not recreated; restart to apply)";
    }
}
