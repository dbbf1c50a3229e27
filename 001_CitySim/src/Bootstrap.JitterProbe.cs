/*
 * Runs a runtime shimmer probe on the Bootstrap partial class. JitterProbeRun parses a command
 * line into views, variants and upscaler modes. For each combination it positions the camera with
 * SetProbeView, applies the variant's toggles through ApplyProbeVariant, waits, measures, and
 * appends a JSON row, then writes summary.json and quits. ApplyProbeVariant rebuilds most factors
 * from the variant string on every call, so applying "base" undoes the previous variant; it relies
 * on originals (sun shadows, time scale, HDR, clip planes) being captured before the first change.
 * The remaining helpers swap the camera or ground materials reversibly, reach URP internals by
 * reflection, and compute frame-shift statistics.
 */
using System.Collections.Generic;
using System.IO;
using CitySim.Simulation.Region;
using CitySim.Buildings;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using CameraExt = UnityEngine.Rendering.Universal.CameraExtensions;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// Swaps the main camera for a plain one that carries only default URP camera data, for the
        /// camera-attachment bisection. Probe-only, reversible.
        /// </summary>
        void CleanCamera(bool on)
        {
            // Acts only on a state change: a second call with on=true while a clean camera exists
            // does nothing, and on=false without one does nothing.
            if (on && _cleanCam == null)
            {
                var go = new GameObject("Probe Clean Camera");
                _cleanCam = go.AddComponent<Camera>();
                // Pose, projection, clear and culling settings are copied so the frames differ
                // only in the components attached to the camera.
                go.transform.SetPositionAndRotation(_cam.transform.position, _cam.transform.rotation);
                _cleanCam.fieldOfView = _cam.fieldOfView;
                _cleanCam.nearClipPlane = _cam.nearClipPlane;
                _cleanCam.farClipPlane = _cam.farClipPlane;
                _cleanCam.clearFlags = _cam.clearFlags;
                _cleanCam.backgroundColor = _cam.backgroundColor;
                _cleanCam.cullingMask = _cam.cullingMask;
                // Post-processing stays on so the volume still applies to the clean camera.
                CameraExt.GetUniversalAdditionalCameraData(_cleanCam).renderPostProcessing = true;
                // Disabling and untagging the original camera leaves the new one as the only
                // MainCamera, so Camera.main resolves to it.
                _cam.enabled = false;
                _cam.gameObject.tag = "Untagged";
                go.tag = "MainCamera";
            }
            else if (!on && _cleanCam != null)
            {
                // Destroy is deferred to the end of the frame, but the field is cleared at once so
                // a later on=true call builds a fresh camera.
                Destroy(_cleanCam.gameObject);
                _cleanCam = null;
                _cam.enabled = true;
                _cam.gameObject.tag = "MainCamera";
            }
        }

        /// Property-matrix probe: for each view, variant and upscaler mode, knocks out one factor of
        /// the shimmer — SSAO, plot lines, trees, motion vectors, the volume — by runtime toggles,
        /// measures it, writes a summary and quits.
        System.Collections.IEnumerator JitterProbeRun(string line)
        {
            // The sun's shadow mode is saved before any variant touches it, so ApplyProbeVariant
            // can restore it after "noshadows".
            _probeRunning = true;
            if (_sun != null) _probeSunShadows = _sun.shadows;
            // The first token is dropped as the command word. Example: "jitter city v:nossao
            // m:dlss frames" leaves views [city], variants [nossao], onlyModes [DLSS] and
            // _probeFrames true.
            var views = new List<string>(line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
            views.RemoveAt(0);
            var variants = new List<string>();
            // The loop runs over a copy, because removing from a List while enumerating it throws.
            foreach (var v in views.ToArray())
                if (v.StartsWith("v:")) { variants.Add(v.Substring(2)); views.Remove(v); }
            // List.Remove returns whether the token was present, so this both consumes "frames"
            // and records it.
            _probeFrames = views.Remove("frames");
            var onlyModes = new List<string>();
            foreach (var m in views.ToArray())
                if (m.StartsWith("m:")) { onlyModes.Add(m.Substring(2).ToUpperInvariant()); views.Remove(m); }
            if (variants.Count == 0) variants.Add("base");
            if (views.Count == 0) views.AddRange(new[] { "region", "city", "towers" });
            // The output folder sits beside the project's Assets folder.
            var dir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "jitter"));
            Directory.CreateDirectory(dir);
            // Cloud shadows are switched off for the run so that moving shadows do not count as
            // shimmer; they are re-enabled at the end.
            var clouds = FindAnyObjectByType<CloudShadows>();
            if (clouds != null) clouds.enabled = false;
            var oldScale = Time.timeScale;
            _probeOldScale = oldScale;
            // Freezing time stops the simulation between frames; the old scale is kept so the
            // "live" variant can run at the real speed.
            Time.timeScale = 0f;
            var rows = new List<string>();
            Debug.Log("JitterProbe v2: views " + string.Join(",", views) + ", variants " + string.Join(",", variants) + ", output " + dir);
            foreach (var view in views)
            {
                bool ok = false;
                // An exception while setting the view is logged and treated the same as an
                // unavailable view.
                try { ok = SetProbeView(view); }
                catch (System.Exception ex) { Debug.LogWarning("JitterProbe: view " + view + " failed: " + ex); }
                if (!ok)
                {
                    Debug.LogWarning("JitterProbe: unknown or unavailable view " + view);
                    // Skipped views still get a row, so the summary lists every requested view.
                    rows.Add("{\"view\":\"" + view + "\",\"skipped\":\"view not available\"}");
                    continue;
                }
                foreach (var variant in variants)
                {
                    ApplyProbeVariant(variant);
                    foreach (var mode in new[] { UpscalerOption.Mode.Off, UpscalerOption.Mode.STP,
                                                 UpscalerOption.Mode.DLSS, UpscalerOption.Mode.FSR2 })
                    {
                        // Double quotes in the reason are replaced so they cannot end the JSON
                        // string early.
                        if (!UpscalerOption.Available(mode, out var why))
                        {
                            rows.Add("{\"view\":\"" + view + "\",\"variant\":\"" + variant + "\",\"mode\":\""
                                     + mode + "\",\"skipped\":\"" + why.Replace("\"", "'") + "\"}");
                            continue;
                        }
                        // native TAA variants run without an upscaler, in the same probe harness
                        bool taa = variant == "taa" || variant.StartsWith("taa");
                        // Filtering rules: TAA variants run only with the upscaler off; the Off
                        // mode runs only for "base" or TAA variants; m: filters restrict the other
                        // modes only. Example: variant "nossao" with m:DLSS runs DLSS alone.
                        if (taa && mode != UpscalerOption.Mode.Off) continue;
                        if (mode == UpscalerOption.Mode.Off && variant != "base" && !taa) continue;
                        if (mode != UpscalerOption.Mode.Off && onlyModes.Count > 0 && !onlyModes.Contains(mode.ToString().ToUpperInvariant())) continue;
                        UpscalerOption.Apply(mode, false);
                        if (taa) EnableNativeTaa(variant);
                        // A real-time wait is needed because timeScale is 0, so a scaled wait
                        // would never finish; the three seconds let temporal history settle before
                        // measuring.
                        yield return new WaitForSecondsRealtime(3f);
                        // The label is the view plus "-variant" unless the variant is base, e.g.
                        // "city-nossao", and TAA variants are labelled "TAA" rather than "Off".
                        yield return Measure(view + (variant == "base" ? "" : "-" + variant),
                                             taa ? "TAA" : mode.ToString(), dir, rows);
                        if (taa) ApplyProbeVariant("base"); // restore the volume for the next rung
                    }
                    // Resets all variant toggles before the next variant, so each variant starts
                    // from the base state.
                    ApplyProbeVariant("base");
                }
            }
            // Rows are joined into one JSON array.
            File.WriteAllText(Path.Combine(dir, "summary.json"), "[\n" + string.Join(",\n", rows) + "\n]\n");
            Debug.Log("JitterProbe done: " + Path.Combine(dir, "summary.json"));
            // The user's saved upscaler choice replaces the last probed mode.
            UpscalerOption.ApplySaved();
            Time.timeScale = oldScale;
            if (clouds != null) clouds.enabled = true;
            _probeRunning = false;
            // In the editor, Application.Quit is ignored, so the editor stays open.
            Application.Quit();
        }

        /// <summary>
        /// Each factor is recomputed from v on every call, so effects never stack. Names must match
        /// exactly, except the near, far and dbgstp prefixes; any other string yields the base
        /// setup.
        /// </summary>
        void ApplyProbeVariant(string v)
        {
            BareScene(v == "bare");
            CleanCamera(v == "cleancam" || v == "bare");
            // "live" runs at the saved original time scale; every other variant keeps time frozen.
            Time.timeScale = v == "live" ? _probeOldScale : 0f;

            var post = GameObject.Find("Post Processing");
            var volume = post != null ? post.GetComponent<Volume>() : null;
            // The volume is looked up by its GameObject name; "nopost" disables it.
            if (volume != null) volume.enabled = v != "nopost";

            var pipe = UniversalRenderPipeline.asset;
            if (pipe != null)
            {
                // While _probeHdr is negative, the pipeline's original HDR setting is captured
                // once, as 1 or 0.
                if (_probeHdr < 0) _probeHdr = pipe.supportsHDR ? 1 : 0;
                // "hdroff" forces HDR off; otherwise the original setting is restored.
                pipe.supportsHDR = v != "hdroff" && _probeHdr == 1;
            }
            var camData = CameraExt.GetUniversalAdditionalCameraData(_cam);
            // SMAA is the default and also overwrites any TAA set by EnableNativeTaa, which is why
            // applying "base" after a taa variant clears it.
            camData.antialiasing = v == "nosmaa" ? AntialiasingMode.None : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            camData.taaSettings.quality = TemporalAAQuality.High;
            camData.taaSettings.baseBlendFactor = 0.9f;
            camData.taaSettings.jitterScale = 1f;
            ForestRenderer.MotionVectors = v == "mvobject" ? MotionVectorGenerationMode.Object
                : v == "mvnone" ? MotionVectorGenerationMode.ForceNoMotion : MotionVectorGenerationMode.Camera;
            // Plain-ground variants also hide trees and plot lines, leaving only the terrain
            // surface.
            bool plain = v == "plainground" || v == "plaintex" || v == "taaplain";
            ForestRenderer.Hidden = v == "notrees" || plain || v == "bare"; // plain ground is a pure surface probe: no geometry at all on it
            if (_plots != null) _plots.gameObject.SetActive(v != "nolines" && !plain);

            PlainGround(plain, textured: v == "plaintex");

            // SSAO is only touched when a variant asks for it or an earlier call changed it.
            // Example: "nossao" calls SetSsao(false, 0) and sets _ssaoTouched; the next "base"
            // calls SetSsao(true, 0) and clears it; later base calls skip the work.
            if (v == "nossao" || v == "ssaoign" || _ssaoTouched) { SetSsao(v != "nossao", v == "ssaoign" ? 1 : 0); _ssaoTouched = v == "nossao" || v == "ssaoign"; }
            Shader.SetGlobalFloat("_CitySimFoliageFlat", v == "flattrees" ? 1f : 0f);
            // "stp100" renders STP at full resolution; otherwise STP uses 0.75.
            UpscalerOption.StpRenderScale = v == "stp100" ? 1f : 0.75f;
            SetDebugView(v);
            // Projection-matrix bisection: near<x> and far<x> set the camera's clip planes.
            if (_probeNear < 0f) { _probeNear = _cam.nearClipPlane; _probeFar = _cam.farClipPlane; }
            // "near0.05" sets the near plane to 0.05, parsed with the invariant culture; any other
            // variant, or an unparseable suffix, restores the original. "far<x>" works the same
            // for the far plane.
            _cam.nearClipPlane = v.StartsWith("near") && float.TryParse(v.Substring(4), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float np) ? np : _probeNear;
            _cam.farClipPlane = v.StartsWith("far") && float.TryParse(v.Substring(3), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float fp) ? fp : _probeFar;
            // Texture-biasing bisection: tbias1/tbias2 hand a texture bias to the probe shaders.
            Shader.SetGlobalFloat("_CitySimProbeTexBias",
                v == "tbias1" ? 1f : v == "tbias2" ? 2f : 0f);
            // Texture knockout: tnotex drops the textures themselves.
            Shader.SetGlobalFloat("_CitySimProbeNoTex", v == "tnotex" ? 1f : 0f);
            // tflatn mutes the normal maps.
            Shader.SetGlobalFloat("_CitySimProbeFlatN", v == "tflatn" ? 1f : 0f);
            if (_sun != null) _sun.shadows = (v == "noshadows") ? LightShadows.None : _probeSunShadows;
        }

        /// <summary>Swaps the terrain materials for one plain Lit material (optionally carrying the
        /// baked island texture) and hides the sea while on; restores both when off.</summary>
        void PlainGround(bool on, bool textured)
        {
            // Without a world there is nothing to swap or restore.
            if (_world == null) return;
            if (!on)
            {
                // Original materials are put back, skipping renderers that have been destroyed
                // since the swap.
                foreach (var pair in _plainSwapped) if (pair.Key != null) pair.Key.sharedMaterial = pair.Value;
                _plainSwapped.Clear();
                var restored = _world.transform.Find("Sea");
                if (restored != null) restored.gameObject.SetActive(true);
                return;
            }
            // a plain Lit material (muted olive tone, fixed low smoothness, no texture)
            if (_plainMat == null)
            {
                // The material is created once and reused across calls.
                _plainMat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Probe plain ground" };
            }
            // Colour, smoothness and texture are reset on every call, so an earlier textured run
            // does not leave its texture on an untextured one.
            _plainMat.SetColor("_BaseColor", new Color(0.42f, 0.52f, 0.25f));
            _plainMat.SetFloat("_Smoothness", 0.1f);
            _plainMat.SetTexture("_BaseMap", null);
            // textured variant reuses the baked island texture, tiled 1x
            Texture islandTex = null;
            foreach (var mr in _world.GetComponentsInChildren<MeshRenderer>())
            {
                var m = mr.sharedMaterial;
                // Only materials whose shader name contains "Terrain" are swapped.
                if (m == null || m.shader == null || !m.shader.name.Contains("Terrain")) continue;
                if (islandTex == null)
                    foreach (var tp in m.GetTexturePropertyNames())
                        { var t2 = m.GetTexture(tp); if (t2 != null && t2.name == "IslandGround") islandTex = t2; }
                // The original is recorded only once, so repeated calls never store the plain
                // material as the "original".
                if (!_plainSwapped.ContainsKey(mr)) _plainSwapped[mr] = m;
                mr.sharedMaterial = _plainMat;
            }
            if (textured && islandTex != null)
            {
                _plainMat.SetTexture("_BaseMap", islandTex);
                // White base colour leaves the island texture untinted.
                _plainMat.SetColor("_BaseColor", Color.white);
                _plainMat.SetTextureScale("_BaseMap", Vector2.one);
            }
            // The sea is hidden so only the ground surface is measured; it is shown again when the
            // mode is switched off.
            var sea = _world.transform.Find("Sea");
            if (sea != null) sea.gameObject.SetActive(false);
        }

        /// Native TAA comparison: sets the camera's own URP TAA settings for the taa* variants.
        void EnableNativeTaa(string v)
        {
            var pipe = UniversalRenderPipeline.asset;
            // MSAA is forced to one sample before TAA is enabled.
            if (pipe != null) pipe.msaaSampleCount = 1; // TAA + MSAA is not a supported pair
            var camData = CameraExt.GetUniversalAdditionalCameraData(_cam);
            camData.antialiasing = AntialiasingMode.TemporalAntiAliasing;
            camData.antialiasingQuality = AntialiasingQuality.High;
            // "taavh" raises the quality, "taahist" sets the blend factor to 1, and "taanj" sets
            // jitter to 0; other taa variants keep High, 0.9 and 1.
            camData.taaSettings.quality = v == "taavh" ? TemporalAAQuality.VeryHigh : TemporalAAQuality.High;
            camData.taaSettings.baseBlendFactor = v == "taahist" ? 1f : 0.9f;
            camData.taaSettings.jitterScale = v == "taanj" ? 0f : 1f;
        }

        /// Source-debug views through URP's DebugDisplaySettings: dbgmv shows motion vectors,
        /// dbgstp<n> selects an STP debug view.
        static void SetDebugView(string v)
        {
            try
            {
                // Works on URP's shared debug display settings instance.
                var r = DebugDisplaySettings<UniversalRenderPipelineDebugDisplaySettings>.Instance.renderingSettings;
                DebugFullScreenMode mode = DebugFullScreenMode.None;
                int stpIndex = 0;
                if (v == "dbgmv") mode = DebugFullScreenMode.MotionVectors;
                else if (v.StartsWith("dbgstp") && int.TryParse(v.Substring(6), out stpIndex)) mode = DebugFullScreenMode.STP;
                r.fullScreenDebugMode = mode;
                r.fullScreenDebugModeOutputSizeScreenPercent = 100;
                // The index is set by reflection, public or not; a missing property matters only
                // when an STP view was requested.
                var stp = r.GetType().GetProperty("stpDebugViewIndex",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (stp != null) stp.SetValue(r, stpIndex);
                else if (mode == DebugFullScreenMode.STP) Debug.LogWarning("JitterProbe: STP debug view index not found");
            }
            catch (System.Exception ex) { Debug.LogWarning("JitterProbe: debug view switch failed: " + ex.Message); }
        }

        /// Toggles the pipeline asset's SSAO renderer feature, found by type name, and sets its AO method.
        static void SetSsao(bool on, int method)
        {
            try
            {
                var pipe = UniversalRenderPipeline.asset;
                if (pipe == null) return;
                // the asset's renderer data list
                var list = typeof(UniversalRenderPipelineAsset).GetField("m_RendererDataList",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var rds = list != null ? list.GetValue(pipe) as ScriptableRendererData[] : null;
                if (rds == null) return;
                foreach (var rd in rds)
                {
                    if (rd == null) continue;
                    foreach (var feature in rd.rendererFeatures)
                    {
                        // The SSAO feature is matched by type name, so every renderer containing
                        // one is switched.
                        if (feature == null || !feature.GetType().Name.Contains("ScreenSpaceAmbientOcclusion")) continue;
                        feature.SetActive(on);
                        // AOMethod also needs a renderer rebuild; flip the raw field regardless
                        var st = feature.GetType().GetField("m_Settings",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        object settings = st != null ? st.GetValue(feature) : null;
                        var amf = settings != null ? settings.GetType().GetField("AOMethod",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) : null;
                        // The integer is converted to the field's enum type.
                        if (amf != null) amf.SetValue(settings, System.Enum.ToObject(amf.FieldType, method));
                        // Marks the renderer data as changed so URP rebuilds the renderer.
                        rd.SetDirty(); // ask URP to rebuild the renderer from the asset
                    }
                }
            }
            catch (System.Exception ex) { Debug.LogWarning("JitterProbe: SSAO switch failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns false when plots or the height field are missing, when the tower proof cannot be
        /// built, or when the view name is unknown; the caller then records the view as skipped.
        /// </summary>
        bool SetProbeView(string view)
        {
            if (_plots == null || _field == null) return false;
            // A fixed plot index keeps every view and variant aimed at the same place.
            int plotIndex = 4;
            var c = _plots.PlotCentre(plotIndex);
            // The target height comes from the natural terrain and is clamped to be non-negative.
            c.y = Mathf.Max(0f, _field.HeightAt(c.x, c.z, natural: true));
            switch (view)
            {
                case "region":
                    if (_mode == Mode.City) LeaveCity();
                    _selected = -1;
                    _orbit.SnapTo(OverviewTarget, 0f, OverviewPitch, OverviewDistance());
                    return true;
                case "plot":
                    _selected = plotIndex;
                    _orbit.SnapTo(c, 0f, 62f, _options.PlotSize * 0.95f);
                    return true;
                case "city":
                    // "city" claims the plot, names it "Probe" if it has no name, and enters city
                    // mode only if the game is not already in it.
                    _region.Plots[plotIndex].Claimed = true;
                    if (string.IsNullOrEmpty(_region.Plots[plotIndex].Name)) _region.Plots[plotIndex].Name = "Probe";
                    _plots.SetClaimed(plotIndex, true);
                    _selected = plotIndex;
                    if (_mode != Mode.City) EnterCity(plotIndex);
                    _orbit.SnapTo(c, 0f, CityPitch, _orbit.MaxDistance * 0.5f);
                    return true;
                case "cityclose":
                    _region.Plots[plotIndex].Claimed = true;
                    if (string.IsNullOrEmpty(_region.Plots[plotIndex].Name)) _region.Plots[plotIndex].Name = "Probe";
                    _plots.SetClaimed(plotIndex, true);
                    _selected = plotIndex;
                    if (_mode != Mode.City) EnterCity(plotIndex);
                    // The close view uses 12% of the maximum orbit distance, but never less than
                    // the minimum.
                    _orbit.SnapTo(c, 0f, CityPitch, Mathf.Max(_orbit.MinDistance, _orbit.MaxDistance * 0.12f));
                    return true;
                case "towers":
                    if (_mode == Mode.City) LeaveCity();
                    // The tower proof is built lazily; if it still does not exist afterwards, the
                    // view is unavailable.
                    if (_towerProof == null) BuildTowerProofOnIsland();
                    if (_towerProof == null) return false;
                    var t = new Vector3(_towerSite.x, _field.HeightAt(_towerSite.x, _towerSite.z, false), _towerSite.z);
                    _orbit.SnapTo(t, 35f, 28f, 45f);
                    return true;
            }
            return false;
        }

        // --- aligned-frame shift statistics for the shimmer classification ---

        /// Global subpixel shift between two luma frames from a linearised least-squares step; a
        /// camera/view-locked change is explained almost fully by it, detail that moves
        /// independently of the view is not.
        static UnityEngine.Vector2 GlobalShift(float[] a, float[] b, int w, int h)
        {
            // subpixel shift from the linearized least-squares step on the frame difference:
            // d ~ -(Iu du + Iv dv); accumulate the 2x2 normal equations over textured pixels
            double suu = 0, svv = 0, suv = 0, sud = 0, svd = 0;
            // Every second pixel is sampled, and the 2-pixel border keeps the i±1 and i±w
            // neighbours inside the frame.
            for (int y = 2; y < h - 2; y += 2)
            {
                for (int x = 2; x < w - 2; x += 2)
                {
                    int i = y * w + x;
                    // u and v are the central-difference gradients of the first frame; d is the
                    // temporal difference.
                    float u = (a[i + 1] - a[i - 1]) * 0.5f, v = (a[i + w] - a[i - w]) * 0.5f;
                    float d = b[i] - a[i];
                    // Pixels with squared gradient below 1 carry no shift information and are
                    // skipped.
                    if (u * u + v * v < 1f) continue;
                    suu += u * u; svv += v * v; suv += u * v; sud += u * d; svd += v * d;
                }
            }
            // Solves the normal equations [suu suv; suv svv][du dv] = -[sud svd] by Cramer's rule.
            double det = suu * svv - suv * suv;
            // A near-zero determinant, from too few textured pixels or gradients all pointing one
            // way, yields zero shift.
            if (System.Math.Abs(det) < 1e-6) return Vector2.zero;
            double du = (-svv * sud + suv * svd) / det, dvv = (suv * sud - suu * svd) / det;
            return new Vector2((float)du, (float)dvv);
        }

        /// Saves a centred crop of up to 480x270 pixels as a PNG.
        static void SaveCrop(Color32[] px, int w, int h, string path)
        {
            // Example: a 1920x1080 frame gives a 480x270 crop starting at x0=720, y0=405; frames
            // smaller than the crop are used whole.
            int cw = Mathf.Min(480, w), ch = Mathf.Min(270, h);
            int x0 = (w - cw) / 2, y0 = (h - ch) / 2;
            var crop = new Color32[cw * ch];
            // Copies one crop row per iteration from the full-width pixel array.
            for (int y = 0; y < ch; y++) System.Array.Copy(px, (y0 + y) * w + x0, crop, y * cw, cw);
            var t = new Texture2D(cw, ch, TextureFormat.RGBA32, false);
            t.SetPixels32(crop); t.Apply();
            File.WriteAllBytes(path, t.EncodeToPNG());
            // The temporary texture is destroyed right after encoding so it does not stay in
            // memory.
            Object.Destroy(t);
        }

        /// <summary>
        /// Root mean square of the shift magnitudes; an empty list gives 0.
        /// </summary>
        static float ShiftRms(List<Vector2> s)
        {
            if (s.Count == 0) return 0f;
            double sum = 0; foreach (var v in s) sum += v.sqrMagnitude;
            return (float)System.Math.Sqrt(sum / s.Count);
        }
        /// <summary>
        /// Largest shift magnitude, 0 for an empty list.
        /// </summary>
        static float ShiftMax(List<Vector2> s) { float m = 0; foreach (var v in s) m = Mathf.Max(m, v.magnitude); return m; }
    }
}
