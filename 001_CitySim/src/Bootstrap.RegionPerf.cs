/*
 * Measures rendering cost and frame-to-frame image stability for the city view. RegionPerf reads a
 * token and environment variables and points the camera at an offscreen RenderTexture. For each
 * pose it either hands off to a dedicated coroutine or times a baseline against each chosen
 * feature switch through PerfMeasure, which adds one CSV row per measurement. PerfSwitches builds
 * the on/off closures, and PerfAim places the camera for each pose. Measure captures 24 screen
 * frames while camera-render and trace hooks are attached, then writes a per-pixel deviation
 * heatmap, the first frame and a JSON statistics row. _perfRt, set by RegionPerf, is shared with
 * the msaa1 switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using CitySim.Simulation.Region;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        // Samples 24 frames of the current view, then writes a heatmap of per-pixel deviation,
        // the first frame and a JSON row with the statistics.
        IEnumerator Measure(string view, string mode, string dir, List<string> rows)
        {
            // Resets the render census from any earlier measurement. The handler is removed before
            // it is added, so calling Measure again does not register it twice.
            _camRenders.Clear();
            _censusFirstFrame = -1;
            _census = true;
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            // Arms the trace the same way, with the same remove-then-add pairing for the
            // end-of-camera handler.
            _traceRows.Clear();
            _traceError = null;
            _trace = true;
            RenderPipelineManager.endCameraRendering -= OnEndCamera;
            RenderPipelineManager.endCameraRendering += OnEndCamera;

            // Every mean below divides by Frames. The frame-difference average divides by Frames -
            // 1, the number of consecutive frame pairs.
            const int Frames = 24;
            Texture2D first = null;
            // The arrays are allocated on the first capture and sized to its pixel count. sumC and
            // sqC hold r, g, b interleaved, three floats per pixel. y0 keeps frame 0's luma as the
            // reference for the shift estimate.
            float[] sum = null, sumSq = null, prev = null, sumC = null, sqC = null, y0 = null;
            var shifts = new List<Vector2>();
            double diffSum = 0;
            int w = 0, h = 0;
            for (int f = 0; f < Frames; f++)
            {
                // Waits up to 5 seconds of real time for Time.frameCount to advance. If no frame
                // arrives, a skipped row is recorded and the kept first texture is destroyed
                // before the coroutine ends.
                int frameBefore = Time.frameCount;
                float waitStart = Time.realtimeSinceStartup;
                while (Time.frameCount == frameBefore && Time.realtimeSinceStartup - waitStart < 5f)
                    yield return null;
                if (Time.frameCount == frameBefore)
                {
                    Debug.LogWarning("JitterProbe: no frame drawn for 5 s during " + view + " " + mode + "; measurement skipped");
                    rows.Add("{\"view\":\"" + view + "\",\"mode\":\"" + mode + "\",\"skipped\":\"no frames (stalled)\"}");
                    if (first != null)
                        Destroy(first);
                    yield break;
                }
                // Waiting for the end of the frame lets the capture see the finished image.
                yield return new WaitForEndOfFrame();
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                Color32[] px = shot.GetPixels32();
                if (sum == null)
                {
                    w = shot.width;
                    h = shot.height;
                    sum = new float[px.Length];
                    sumSq = new float[px.Length];
                    prev = new float[px.Length];
                    sumC = new float[px.Length * 3];
                    sqC = new float[px.Length * 3];
                    y0 = new float[px.Length];
                    first = shot;
                }
                for (int p = 0; p < px.Length; p++)
                {
                    // Rec. 709 luma weights applied to 0–255 channels, so luma also falls in
                    // 0–255; pure white (255, 255, 255) gives 255.
                    float luma = 0.2126f * px[p].r + 0.7152f * px[p].g + 0.0722f * px[p].b;
                    float r = px[p].r, g = px[p].g, b = px[p].b;
                    sumC[p * 3] += r;
                    sumC[p * 3 + 1] += g;
                    sumC[p * 3 + 2] += b;
                    sqC[p * 3] += r * r;
                    sqC[p * 3 + 1] += g * g;
                    sqC[p * 3 + 2] += b * b;
                    sum[p] += luma;
                    sumSq[p] += luma * luma;
                    // Adds up absolute luma change between consecutive frames, starting from the
                    // second frame. prev is overwritten after the comparison, so it always holds
                    // the previous frame's luma.
                    if (f > 0)
                        diffSum += Mathf.Abs(luma - prev[p]);
                    prev[p] = luma;
                    if (f == 0)
                        y0[p] = luma;
                }
                // At this point prev holds the current frame's luma, so GlobalShift compares the
                // current frame with frame 0.
                if (f > 0)
                    shifts.Add(GlobalShift(y0, prev, w, h));
                // When _probeFrames is set, each frame is also saved as a crop named with a
                // two-digit index, f00 through f23.
                if (_probeFrames)
                    SaveCrop(px, w, h, Path.Combine(dir, view + "-" + mode + "-f" + f.ToString("00") + ".png"));
                if (shot != first)
                    Destroy(shot);
            }

            // Detaches both hooks once sampling ends, so later frames are neither counted nor
            // traced.
            _census = false;
            RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
            _trace = false;
            RenderPipelineManager.endCameraRendering -= OnEndCamera;
            // Double quotes are turned into single quotes so the summary can sit inside a quoted
            // JSON string in the row below.
            string history = TraceSummary().Replace("\"", "'");
            WriteTrace(Path.Combine(dir, view + "-" + mode + "-history.txt"));
            Debug.Log("JitterProbe history " + view + " " + mode + ": " + history);

            // Clamped to at least 1 so the per-frame division never divides by zero. For example,
            // census frames 100 to 123 give 24, and a camera rendered 48 times reports "2.00 per
            // frame".
            int censusFrames = Mathf.Max(1, _censusLastFrame - _censusFirstFrame + 1);
            var perCamera = new List<string>();
            foreach (KeyValuePair<string, int> kv in _camRenders)
                perCamera.Add(kv.Key + ": " + ((float)kv.Value / censusFrames).ToString("0.00", CultureInfo.InvariantCulture) + " per frame");
            string cameras = string.Join("; ", perCamera).Replace("\"", "'");
            Debug.Log("JitterProbe camera renders over " + censusFrames + " frames: " + cameras);

            int count = sum.Length;
            var std = new float[count];
            var sorted = new float[count];
            double stdSum = 0;
            int over2 = 0, over5 = 0;
            for (int p = 0; p < count; p++)
            {
                // Population standard deviation per pixel via E[x²] − mean², clamped at zero
                // because float rounding can push it slightly negative. Example: luma 100 for 12
                // frames and 110 for 12 gives mean 105, E[x²] 11050, variance 25, sd 5.
                float mean = sum[p] / Frames;
                float sd = Mathf.Sqrt(Mathf.Max(0f, sumSq[p] / Frames - mean * mean));
                float rgbSd = 0f;
                for (int ch = 0; ch < 3; ch++)
                {
                    float m = sumC[p * 3 + ch] / Frames;
                    rgbSd = Mathf.Max(rgbSd, Mathf.Sqrt(Mathf.Max(0f, sqC[p * 3 + ch] / Frames - m * m)));
                }
                // The final metric is the larger of the luma sd and the worst RGB channel sd.
                // Colour flicker that leaves luma unchanged therefore still counts.
                sd = Mathf.Max(sd, rgbSd);
                std[p] = sd;
                sorted[p] = sd;
                stdSum += sd;
                if (sd > 2f)
                    over2++;
                if (sd > 5f)
                    over5++;
            }
            // Percentiles are read by index into the sorted array. At 1920×1080 (2,073,600 pixels)
            // p99 reads index 2,052,864, which stays below count.
            Array.Sort(sorted);
            float p99 = sorted[(int)(count * 0.99f)];
            float p999 = sorted[(int)(count * 0.999f)];

            Color32[] src = first.GetPixels32();
            var heat = new Color32[count];
            for (int p = 0; p < count; p++)
            {
                // Pixels with sd below 1 show the first frame dimmed to 35%. From sd 1 upward, t
                // ramps linearly from yellow to red and reaches full red at sd 10; sd 5.5 gives t
                // = 0.5, halfway between.
                float t = Mathf.Clamp01((std[p] - 1f) / 9f);
                var dim = new Color32((byte)(src[p].r * 0.35f), (byte)(src[p].g * 0.35f), (byte)(src[p].b * 0.35f), 255);
                heat[p] = std[p] < 1f ? dim : Color32.Lerp(new Color32(255, 230, 40, 255), new Color32(255, 30, 20, 255), t);
            }
            // The heatmap matches the capture size. It is saved as PNG and the first frame as JPG
            // at quality 88, and both textures are destroyed after writing.
            var map = new Texture2D(w, h, TextureFormat.RGBA32, false);
            map.SetPixels32(heat);
            map.Apply();
            File.WriteAllBytes(Path.Combine(dir, view + "-" + mode + ".png"), map.EncodeToPNG());
            File.WriteAllBytes(Path.Combine(dir, view + "-" + mode + "-frame.jpg"), first.EncodeToJPG(88));
            Destroy(map);
            Destroy(first);

            // The template's argument indices are not in order: {11} and {12} are the shift
            // statistics, {13} the camera census and {14} the history. pct_over values are
            // percentages of all pixels, and mean_frame_diff divides by pixels × 23 frame pairs.
            rows.Add(string.Format(CultureInfo.InvariantCulture,
                "{{\"view\":\"{0}\",\"mode\":\"{1}\",\"cameras\":\"{13}\",\"history\":\"{14}\",\"metric\":\"max(luma,rgb)\",\"shift_rms_px\":{11:F3},\"shift_max_px\":{12:F3},\"size\":\"{2}x{3}\",\"mean_std\":{4:F3},\"p99_std\":{5:F2},\"p999_std\":{6:F2},\"pct_over2\":{7:F3},\"pct_over5\":{8:F3},\"mean_frame_diff\":{9:F3},\"status\":\"{10}\"}}",
                view, mode, w, h, stdSum / count, p99, p999, 100d * over2 / count, 100d * over5 / count,
                diffSum / (count * (Frames - 1d)), UpscalerOption.Status.Replace("\"", "'"),
                ShiftRms(shifts), ShiftMax(shifts), cameras, history));
            Debug.Log("JitterProbe " + view + " " + mode + ": " + rows[rows.Count - 1]);
        }

        // Every rendering feature the performance run can switch off and back on.
        List<PerfSwitch> PerfSwitches()
        {
            // References are looked up once here and captured by the closures below. Cookie saves
            // the sun cookie present now, so cloud_cookie's On puts back that cookie. Most On
            // actions restore a fixed value (Soft shadows, SMAA, MSAA 4, HDR on) rather than the
            // value seen before Off. The stp and fsr2 switches are inverted: Off enables the
            // upscaler and On sets it back to Off.
            UniversalAdditionalCameraData cam = _cam.GetUniversalAdditionalCameraData();
            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            MeshRenderer[] terrainRenderers = _islandRoot.GetComponentsInChildren<MeshRenderer>(true);
            Transform sea = _world.transform.Find("Sea");
            Cookie = _sun.cookie;
            GameObject volume = GameObject.Find("Post Processing");

            return new List<PerfSwitch>
            {
                new() { Name = "trees", Off = () => ForestRenderer.Hidden = true, On = () => ForestRenderer.Hidden = false },
                new() { Name = "trees_noshadow", Off = () => _forest.CastShadows = false, On = () => _forest.CastShadows = true },
                new() { Name = "terrain", Off = () => _islandRoot.SetActive(false), On = () => _islandRoot.SetActive(true) },
                new()
                {
                    Name = "terrain_noshadow",
                    Off = () =>
                    {
                        // Sets shadow casting on every terrain renderer collected above, including
                        // those under inactive children.
                        foreach (MeshRenderer r in terrainRenderers)
                            r.shadowCastingMode = ShadowCastingMode.Off;
                    },
                    On = () =>
                    {
                        foreach (MeshRenderer r in terrainRenderers)
                            r.shadowCastingMode = ShadowCastingMode.On;
                    }
                },
                new() { Name = "water", Off = () => sea.gameObject.SetActive(false), On = () => sea.gameObject.SetActive(true) },
                new() { Name = "sun_shadows", Off = () => _sun.shadows = LightShadows.None, On = () => _sun.shadows = LightShadows.Soft },
                new() { Name = "cloud_cookie", Off = () => _sun.cookie = null, On = () => _sun.cookie = Cookie },
                new() { Name = "postfx", Off = () => cam.renderPostProcessing = false, On = () => cam.renderPostProcessing = true },
                new() { Name = "volume_effects", Off = () => volume.SetActive(false), On = () => volume.SetActive(true) },
                new()
                {
                    Name = "smaa",
                    Off = () => cam.antialiasing = AntialiasingMode.None,
                    On = () => cam.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing
                },
                new()
                {
                    Name = "msaa1",
                    Off = () =>
                    {
                        // A render texture must be released before its antiAliasing can change.
                        // _perfRt is assigned in RegionPerf, so this switch works only after
                        // RegionPerf has created the target.
                        _perfRt.Release();
                        _perfRt.antiAliasing = 1;
                        // The pipeline asset's MSAA is kept equal to the offscreen target's sample
                        // count.
                        asset.msaaSampleCount = 1;
                    },
                    On = () =>
                    {
                        _perfRt.Release();
                        _perfRt.antiAliasing = 4;
                        asset.msaaSampleCount = 4;
                    }
                },
                new() { Name = "plots", Off = () => _plots.gameObject.SetActive(false), On = () => _plots.gameObject.SetActive(true) },
                new() { Name = "depth_texture", Off = () => asset.supportsCameraDepthTexture = false, On = () => asset.supportsCameraDepthTexture = true },
                new() { Name = "hdr", Off = () => asset.supportsHDR = false, On = () => asset.supportsHDR = true },
                new() { Name = "gui", Off = () => PerfNoGui = true, On = () => PerfNoGui = false },
                new() { Name = "fog", Off = () => RenderSettings.fog = false, On = () => RenderSettings.fog = true },
                new()
                {
                    Name = "stp",
                    Off = () => UpscalerOption.Apply(UpscalerOption.Mode.STP, false),
                    On = () => UpscalerOption.Apply(UpscalerOption.Mode.Off, false)
                },
                new()
                {
                    Name = "fsr2",
                    Off = () => UpscalerOption.Apply(UpscalerOption.Mode.FSR2, false),
                    On = () => UpscalerOption.Apply(UpscalerOption.Mode.Off, false)
                },
                new() { Name = "terrain_lod", Off = () => TerrainLod.Enabled = false, On = () => TerrainLod.Enabled = true },
                new() { Name = "forest_far", Off = () => ForestRenderer.FarCutEnabled = false, On = () => ForestRenderer.FarCutEnabled = true },
                new() { Name = "forest_supers", Off = () => ForestRenderer.SupersEnabled = false, On = () => ForestRenderer.SupersEnabled = true },
                new()
                {
                    Name = "legacy",
                    Off = () =>
                    {
                        // Turns off terrain LOD, the forest far cut and forest supers together.
                        // The "all" selection excludes this switch.
                        TerrainLod.Enabled = false;
                        ForestRenderer.FarCutEnabled = false;
                        ForestRenderer.SupersEnabled = false;
                    },
                    On = () =>
                    {
                        TerrainLod.Enabled = true;
                        ForestRenderer.FarCutEnabled = true;
                        ForestRenderer.SupersEnabled = true;
                    }
                },
                new()
                {
                    Name = "nothing_but_sky",
                    Off = () =>
                    {
                        // Hides trees, terrain, sea and plots in one step. The "all" selection
                        // excludes this switch as well.
                        ForestRenderer.Hidden = true;
                        _islandRoot.SetActive(false);
                        sea.gameObject.SetActive(false);
                        _plots.gameObject.SetActive(false);
                    },
                    On = () =>
                    {
                        ForestRenderer.Hidden = false;
                        _islandRoot.SetActive(true);
                        sea.gameObject.SetActive(true);
                        _plots.gameObject.SetActive(true);
                    }
                },
            };
        }

        // REGIONPERF=run:poses+switches:frames renders into an offscreen target and measures every
        // chosen switch against a baseline, writing regionperf.csv.
        IEnumerator RegionPerf(string token)
        {
            // The token has the form name:what:frames, and parts[0] is not used. For example,
            // "run:plot+water:120" measures pose plot with switch water over 120 frames; without
            // the extra parts the defaults are three poses and 90 frames.
            CultureInfo inv = CultureInfo.InvariantCulture;
            string[] parts = token.Split(':');
            string what = parts.Length > 1 ? parts[1] : "overview+plot+tilted";
            int frames = parts.Length > 2 ? int.Parse(parts[2], inv) : 90;
            // Turning off vsync and the frame cap lets frame times reflect rendering cost rather
            // than display pacing.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            // REGIONPERF_RES takes a "WxH" value such as "2560x1440".
            int W = 1920, H = 1080;
            string res = Environment.GetEnvironmentVariable("REGIONPERF_RES");
            if (!string.IsNullOrEmpty(res))
            {
                string[] wh = res.Split('x');
                W = int.Parse(wh[0]);
                H = int.Parse(wh[1]);
            }
            // Uses a 24-bit depth buffer, and the asset's MSAA count is raised to at least 1.
            var rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                antiAliasing = Mathf.Max(1, UniversalRenderPipeline.asset.msaaSampleCount)
            };
            // Stored in _perfRt so the msaa1 switch can release it and change its samples. The
            // three yielded frames let the camera pick up the new target.
            _cam.targetTexture = rt;
            _perfRt = rt;
            _cam.ResetAspect();
            _fitAspect = -1f;
            for (int i = 0; i < 3; i++)
                yield return null;

            // The default output is a shots folder beside the Assets folder. REGIONPERF_OUT
            // overrides it, and both folders are created if missing.
            string shots = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "shots"));
            Directory.CreateDirectory(shots);
            string outDir = Environment.GetEnvironmentVariable("REGIONPERF_OUT");
            if (string.IsNullOrEmpty(outDir))
                outDir = shots;
            Directory.CreateDirectory(outDir);
            // Header for the rows that PerfMeasure adds, in the same column order.
            var csv = new StringBuilder("pose,switch,state,run,avg_ms,p95_ms,gpu_ms,cpu_main_ms,cpu_render_ms,batches,setpass,draw_calls,triangles_m,shadow_casters,fps\n");

            List<PerfSwitch> all = PerfSwitches();
            var chosen = new List<PerfSwitch>();
            var poses = new List<string>();
            var names = new List<string>();
            // Tokens naming a known pose become poses and everything else is treated as a switch
            // name. Unknown names match no switch and are ignored. If no pose is named, overview
            // is used.
            foreach (string t in what.Split('+'))
            {
                if (t == "overview" || t == "home" || t == "plot" || t == "tilted" || t == "close" || t == "fly" || t == "flowtrip" || t == "shot" || t == "shimmer")
                    poses.Add(t);
                else
                    names.Add(t);
            }
            if (poses.Count == 0)
                poses.Add("overview");
            foreach (PerfSwitch s in all)
            {
                // "all" selects every switch except stp, fsr2, nothing_but_sky and legacy. Naming
                // a switch explicitly selects it regardless.
                if ((names.Contains("all") && s.Name != "stp" && s.Name != "fsr2" && s.Name != "nothing_but_sky" && s.Name != "legacy") || names.Contains(s.Name))
                    chosen.Add(s);
            }

            int runs = 1;
            string runsEnv = Environment.GetEnvironmentVariable("REGIONPERF_RUNS");
            if (!string.IsNullOrEmpty(runsEnv))
                runs = int.Parse(runsEnv);
            // REGIONPERF_PRE lists switches to turn off for the whole run; they are also dropped
            // from the chosen list and not turned back on here. Wrapping both strings in '+'
            // matches whole names only, so "trees" does not match "trees_noshadow".
            string pre = Environment.GetEnvironmentVariable("REGIONPERF_PRE");
            if (!string.IsNullOrEmpty(pre))
            {
                foreach (PerfSwitch s in all)
                {
                    if (("+" + pre + "+").Contains("+" + s.Name + "+"))
                    {
                        s.Off();
                        chosen.Remove(s);
                    }
                }
            }

            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            Debug.Log("REGIONPERF: pre-off " + pre + "; " + W + "x" + H + ", " + SystemInfo.graphicsDeviceName + " " + SystemInfo.graphicsDeviceType
                + ", trees " + (_forest != null ? _forest.TreeCount : 0) + ", msaa " + asset.msaaSampleCount + ", upscaler " + UpscalerOption.Status
                + ", shadow distance " + asset.shadowDistance + ", frames " + frames + ", switches " + chosen.Count);

            var recorders = new Dictionary<string, ProfilerRecorder>();
            // Stats are collected unless REGIONPERF_STATS is exactly "0".
            bool stats = Environment.GetEnvironmentVariable("REGIONPERF_STATS") != "0";
            const ProfilerRecorderOptions options = ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame;
            if (stats)
            {
                foreach (string marker in PerfMarkers)
                {
                    try
                    {
                        // Marker recorders keep 256 samples in a wrap-around buffer. A marker that
                        // cannot be started is skipped and never appears in the dictionary.
                        recorders[marker] = ProfilerRecorder.StartNew(ProfilerCategory.Internal, marker, 256, options);
                    }
                    catch (Exception)
                    {
                    }
                }
                foreach (string counter in new[] { "Draw Calls Count", "Triangles Count", "Vertices Count", "SetPass Calls Count", "Batches Count", "Shadow Casters Count" })
                {
                    try
                    {
                        // Counter recorders need capacity 1 because only LastValue is read. A
                        // counter that fails to start later reads as 0 through Last.
                        recorders[counter] = ProfilerRecorder.StartNew(ProfilerCategory.Render, counter, 1, options);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Every pose is aimed first. fly, flowtrip, shimmer and shot run their own coroutines;
            // any other pose gets 40 frames to settle before timing starts.
            foreach (string pose in poses)
            {
                PerfAim(pose);
                if (pose == "fly")
                    yield return PerfFly(csv, rt);
                else if (pose == "flowtrip")
                    yield return PerfFlowTrip(csv);
                else if (pose == "shimmer")
                    yield return PerfShimmer(csv, rt);
                else if (pose == "shot")
                    yield return PerfShot(rt, outDir, chosen);
                else
                {
                    for (int i = 0; i < 40; i++)
                        yield return null;
                    // Each run records a baseline, then for every switch an off measurement
                    // followed by a fresh baseline. With N switches a run yields 2N + 1 rows, and
                    // every off row sits between two baselines.
                    for (int run = 0; run < runs; run++)
                    {
                        yield return PerfMeasure(csv, pose, "baseline", "on", run, frames, recorders);
                        foreach (PerfSwitch s in chosen)
                        {
                            s.Off();
                            // Eight frames pass after each toggle so the change is in effect
                            // before timing begins.
                            for (int i = 0; i < 8; i++)
                                yield return null;
                            yield return PerfMeasure(csv, pose, s.Name, "off", run, frames, recorders);
                            s.On();
                            for (int i = 0; i < 8; i++)
                                yield return null;
                            yield return PerfMeasure(csv, pose, "baseline", "on", run, frames, recorders);
                        }
                    }
                }
            }

            // After all poses, the recorders are disposed and the camera returns to the screen.
            // The CSV is written only once everything has finished.
            foreach (KeyValuePair<string, ProfilerRecorder> kv in recorders)
                kv.Value.Dispose();
            _cam.targetTexture = null;
            rt.Release();
            File.WriteAllText(Path.Combine(outDir, "regionperf.csv"), csv.ToString());
            Debug.Log("REGIONPERF: done, " + Path.Combine(outDir, "regionperf.csv"));
        }

        /// <summary>
        /// Outside the home view, plots are suppressed and made transparent for the home pose and
        /// fully shown for all others. Poses without a branch here (fly, flowtrip, shimmer, shot)
        /// leave the camera where it is.
        /// </summary>
        void PerfAim(string pose)
        {
            if (!_homeActive)
            {
                _plots.Suppressed = pose == "home";
                _plots.SetAlpha(pose == "home" ? 0f : 1f);
            }
            if (pose == "overview")
            {
                _orbit.SnapTo(OverviewTarget, 0f, OverviewPitch, OverviewDistance());
                return;
            }
            if (pose == "home")
            {
                HomeAim();
                return;
            }
            if (pose == "plot")
            {
                // Looks at the centre of plot 4 with pitch 62 from 0.95 plot sizes away.
                Vector3 centre = _plots.PlotCentre(4);
                _orbit.SnapTo(centre, 0f, 62f, _options.PlotSize * 0.95f);
                return;
            }
            if (pose == "tilted")
            {
                // Looks at the terrain's midpoint at height 0 with pitch 52 from 1320 units away.
                _orbit.SnapTo(new Vector3(_terrain.Width / 2f, 0f, _terrain.Height / 2f), 0f, 52f, 1320f);
                return;
            }
            // Targets ground height at (285, 125) with yaw 30.
            if (pose == "close")
                _orbit.SnapTo(new Vector3(285f, _field.HeightAt(285f, 125f, false), 125f), 30f, SeaGap, HomeFlyForestCut);
        }

        /// <summary>
        /// Times `frames` frames and adds one CSV row; frames must be at least 1, since the average
        /// and the p95 index divide by or index into the timing list.
        /// </summary>
        IEnumerator PerfMeasure(StringBuilder csv, string pose, string name, string state, int run, int frames, Dictionary<string, ProfilerRecorder> rec)
        {
            var times = new List<float>(frames);
            double gpu = 0, cpuMain = 0, cpuRender = 0;
            int timed = 0;
            long drawCalls = 0, tris = 0, batches = 0, setpass = 0, casters = 0;

            // Returns 0 for a missing or invalid recorder, so counter columns read 0 when stats
            // are off.
            long Last(string key) => rec.TryGetValue(key, out ProfilerRecorder r) && r.Valid ? r.LastValue : 0;

            for (int i = 0; i < frames; i++)
            {
                yield return null;
                // Wall-clock time of the previous frame in ms, unaffected by time scale.
                times.Add(Time.unscaledDeltaTime * 1000f);
                drawCalls += Last("Draw Calls Count");
                tris += Last("Triangles Count");
                batches += Last("Batches Count");
                setpass += Last("SetPass Calls Count");
                casters += Last("Shadow Casters Count");
                var timing = new FrameTiming[1];
                FrameTimingManager.CaptureFrameTimings();
                // Frames whose GPU time is reported as 0 are left out of the GPU and CPU averages.
                // If no frame has one, those columns print "-".
                if (FrameTimingManager.GetLatestTimings(1, timing) > 0 && timing[0].gpuFrameTime > 0)
                {
                    gpu += timing[0].gpuFrameTime;
                    cpuMain += timing[0].cpuMainThreadFrameTime;
                    cpuRender += timing[0].cpuRenderThreadFrameTime;
                    timed++;
                }
            }

            // Sorted only for the p95 lookup, which reads index (int)(count × 0.95); with 90
            // frames that is index 85, the 86th smallest time.
            times.Sort();
            double total = 0;
            foreach (float ms in times)
                total += ms;
            double avg = total / times.Count;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // fps is derived from the average, so an average of 16.67 ms gives 60.0. Counters are
            // averaged by integer division over frames, and triangles are shown in millions.
            string line = pose + "," + name + "," + state + "," + run + ","
                + avg.ToString("0.00", inv) + ","
                + times[(int)(times.Count * 0.95)].ToString("0.00", inv) + ","
                + (timed > 0 ? (gpu / timed).ToString("0.00", inv) : "-") + ","
                + (timed > 0 ? (cpuMain / timed).ToString("0.00", inv) : "-") + ","
                + (timed > 0 ? (cpuRender / timed).ToString("0.00", inv) : "-") + ","
                + (batches / frames) + ","
                + (setpass / frames) + ","
                + (drawCalls / frames) + ","
                + ((double)tris / frames / 1e6).ToString("0.00", inv) + ","
                + (casters / frames) + ","
                + (1000d / avg).ToString("0.0", inv);
            csv.AppendLine(line);

            // Skips counter recorders, whose names end in "Count", and averages each timing marker
            // over its whole buffered history. That buffer holds up to 256 frames and can reach
            // back into earlier measurements.
            var markers = new StringBuilder();
            foreach (KeyValuePair<string, ProfilerRecorder> kv in rec)
            {
                if (!kv.Value.Valid || kv.Value.Count == 0 || kv.Key.EndsWith("Count"))
                    continue;
                int n = kv.Value.Count;
                double mean = 0;
                for (int s = 0; s < n; s++)
                    mean += kv.Value.GetSample(s).Value;
                mean /= n;
                // Marker values are in nanoseconds. Only markers averaging above 0.2 ms are
                // logged, converted to ms.
                if (mean > 200000d)
                    markers.Append(" " + kv.Key + "=" + (mean / 1e6).ToString("0.0", inv));
            }
            Debug.Log("REGIONPERF: " + line + "  [avg ms:" + markers + "]");
        }
    }
}
