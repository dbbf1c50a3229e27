/*
 * Drives a one-shot benchmark run: Start waits, points the orbit camera at a fixed-size offscreen
 * render target, gathers the towers' LOD groups and their centre, and writes a JSON header into
 * the shared report builder. It then runs each requested mode in the order given, and each mode
 * appends one comma-terminated JSON member to that builder. Every measuring step follows the same
 * pattern: set the upscaler, aim the camera, force or release LODs, tick the scene for warm-up
 * frames, then sample frames by reading the render target back into one reused texture. Start must
 * finish setting up the camera, render target and readback texture before any mode runs. After the
 * last mode the report is closed, written to disk and the application quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering.Universal;

namespace CitySim.Buildings
{
    // Rendering benchmark for the tower scene. It runs when the command line carries
    // -commercialbench or when the commercialbench.txt setting exists. That file's key=value
    // lines choose the modes ("what", joined by '+') and the report tag ("tag").
    // "empty=1" hides the towers.
    //
    //   cost    Frame time (average, p95, p99, worst, GPU) per upscaler, day and night, per view,
    //           with the LOD census and a daytime capture per view without upscaling.
    //   shimmer Per-pixel standard deviation over 24 frames, native and with forced LODs,
    //           with heat and frame images.
    //   pop     Mean frames before and after each forced LOD transition at its distance,
    //           difference statistics and images, plus a dolly contact sheet.
    //   zoom    A continuous walk between 6 m and 1400 m in both directions. It writes the frame
    //           difference and LOD census per step as CSV, with the largest LOD count changes.
    //   mem     Texture and mesh runtime memory of the packages plus the engine's texture memory figures.
    //
    // Everything lands in <project>/commercialbench/: one JSON report
    // (commercialbench-<tag>[-empty]-<modes>.json) plus the JPG and CSV files. The application then quits.
    public sealed class CommercialBench : MonoBehaviour
    {
        /// <summary>
        /// Every number in the report is formatted with the invariant culture, so decimals always
        /// use '.' and the JSON stays parseable whatever the machine's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public TowerProofScene Scene;

        private Camera _cam;
        /// <summary>
        /// The offscreen colour target that the camera renders into for the whole run. Every
        /// readback reads from it.
        /// </summary>
        private RenderTexture _rt;
        /// <summary>
        /// A single readback texture of the same size, reused for every frame read so that sampling
        /// does not allocate a new texture each time.
        /// </summary>
        private Texture2D _read;
        /// <summary>
        /// The capture resolution. Every pixel count, percentile index and crop offset below is
        /// derived from these two values.
        /// </summary>
        private const int W = 1920, H = 1080;
        private string _dir;
        /// <summary>
        /// The JSON report, built as text. The header ends with a comma and each mode ends its
        /// member with a comma, so the closing "end": true entry keeps the object valid whichever
        /// modes ran.
        /// </summary>
        private readonly StringBuilder _report = new StringBuilder();
        /// <summary>
        /// The aim point for every view: the mean tower position raised by 3.5 units.
        /// </summary>
        private Vector3 _centre;
        /// <summary>
        /// Holds only the towers that carry an LODGroup. ForceLod and TransitionDistances work on
        /// this list, not on Scene.Towers.
        /// </summary>
        private readonly List<LODGroup> _groups = new List<LODGroup>();

        // Named camera views around the towers' centre: yaw, pitch, distance.
        private readonly List<KeyValuePair<string, float[]>> _views = new List<KeyValuePair<string, float[]>>
        {
            new KeyValuePair<string, float[]>("street12", new[] { 215f, 22f, 12f }),
            new KeyValuePair<string, float[]>("close24", new[] { 215f, 25f, 24f }),
            new KeyValuePair<string, float[]>("mid70", new[] { 215f, 28f, 70f }),
            new KeyValuePair<string, float[]>("far220", new[] { 40f, 35f, 220f }),
            new KeyValuePair<string, float[]>("over700", new[] { 215f - 215f, 60f, 700f }),
        };

        /// <summary>
        /// Either trigger is enough: the -commercialbench flag anywhere in the command line, or a
        /// non-null result from Bootstrap.FileSetting for the settings file.
        /// </summary>
        public static bool Wanted()
        {
            return Array.IndexOf(Environment.GetCommandLineArgs(), "-commercialbench") >= 0 ||
                Bootstrap.FileSetting("commercialbench.txt") != null;
        }

        /// <summary>
        /// Reads the settings text again on every call and returns the value of the first line
        /// whose key matches. If the file is absent or no line matches, it returns the fallback.
        /// </summary>
        private static string Setting(string key, string fallback)
        {
            string text = Bootstrap.FileSetting("commercialbench.txt");
            if (text != null)
                foreach (string line in text.Split('\n'))
                {
                    // The split stops at the first '=', so a value may itself contain '='. For
                    // example, "tag=a=b" yields key "tag" and value "a=b".
                    string[] parts = line.Trim().Split(new[] { '=' }, 2);
                    // The file's key is trimmed and lower-cased before comparison, but the key
                    // argument is not. Callers therefore pass lower-case keys.
                    if (parts.Length == 2 && parts[0].Trim().ToLowerInvariant() == key)
                        return parts[1].Trim();
                }
            return fallback;
        }

        /// <summary>
        /// Shorthand for invariant-culture formatting. The default format gives two decimals, so
        /// 3.14159 becomes "3.14".
        /// </summary>
        private static string N(double v, string f = "0.00") { return v.ToString(f, Inv); }

        /// <summary>
        /// All camera placement goes through this method, so every view orbits the same centre.
        /// Only yaw, pitch and distance vary.
        /// </summary>
        private void Aim(float yaw, float pitch, float dist)
        {
            Scene.Orbit.SnapTo(_centre, yaw, pitch, dist);
        }

        private IEnumerator Start()
        {
            // Waits 1.5 seconds of scaled time before reading Scene.Orbit.Cam or the tower list.
            yield return new WaitForSeconds(1.5f);
            _cam = Scene.Orbit.Cam;
            // The output folder sits next to the Assets folder, because dataPath's parent is the
            // project root when running in the editor.
            _dir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "commercialbench"));
            Directory.CreateDirectory(_dir);
            string what = Setting("what", "cost");
            string tag = Setting("tag", "mixed");
            bool empty = Setting("empty", "0") == "1";
            // Turning off vSync and removing the frame-rate target keeps the measured frame times
            // from being capped at the display's refresh interval.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // A 24-bit depth buffer with antiAliasing 1 gives the target itself no MSAA. The sRGB
            // read-write setting matches the 8-bit RGB24 readback that the captured images are
            // encoded from.
            _rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            { antiAliasing = 1 };
            _cam.targetTexture = _rt;
            _read = new Texture2D(W, H, TextureFormat.RGB24, false);
            // LOD groups are collected before towers can be hidden. This keeps the list the same
            // in empty runs, where they are forced but do not draw.
            foreach (BuildingInstance t in Scene.Towers)
            {
                LODGroup g = t.GetComponent<LODGroup>();
                if (g != null) _groups.Add(g);
            }
            _centre = Vector3.zero;
            foreach (BuildingInstance t in Scene.Towers) _centre += t.transform.position;
            // Mathf.Max(1, ...) avoids dividing by zero. With no towers the centre is simply (0,
            // 3.5, 0).
            _centre = _centre / Mathf.Max(1, Scene.Towers.Count) + new Vector3(0f, 3.5f, 0f);
            // The centre is computed first, so an empty run still aims at the same point as a full
            // run, only without the towers.
            if (empty)
                foreach (BuildingInstance t in Scene.Towers) t.gameObject.SetActive(false);
            // Every mode starts from daytime. Cost switches night on per row and resets it to day
            // at the end.
            Scene.SetNight(0f);
            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            // Only string values built from plain system fields go into the header, and none of
            // them is escaped. The line ends with a comma because mode sections follow.
            _report.AppendLine("{ \"date\": \"" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'") +
                "\", \"gpu\": \"" + SystemInfo.graphicsDeviceName + "\", \"api\": \"" +
                SystemInfo.graphicsDeviceType + "\", \"unity\": \"" + Application.unityVersion +
                "\", \"cpu\": \"" + SystemInfo.processorType.Trim() + "\", \"vram_mb\": " +
                SystemInfo.graphicsMemorySize + ", \"resolution\": \"" + W + "x" + H +
                "\", \"play_mode_editor\": " + (Application.isEditor ? "true" : "false") +
                ", \"towers\": " + Scene.Towers.Count + ", \"towers_active\": " +
                (empty ? 0 : Scene.Towers.Count) +
                ", \"package\": \"" + PackageNote() +
                "\", \"msaa_asset\": " + (asset != null ? asset.msaaSampleCount.ToString() : "null") +
                ", \"lod_bias\": " + N(QualitySettings.lodBias, "0.00") +
                ", \"fov\": " + N(_cam.fieldOfView, "0.0") +
                ", \"saved_upscaler\": \"" + (UpscalerOption.Mode)UserSettings.Current.Upscaler + "\",");
            // Two rendered frames pass before the first mode starts measuring.
            yield return null; yield return null;
            // Modes run in the order listed, so "pop+cost" runs Pop first. Unknown names are
            // skipped silently. Mem is synchronous and is called directly rather than yielded.
            foreach (string w in what.Split('+'))
            {
                if (w == "cost") yield return Cost();
                else if (w == "shimmer") yield return Shimmer();
                else if (w == "pop") yield return Pop();
                else if (w == "zoom") yield return Zoom();
                else if (w == "mem") Mem();
            }
            // The target is detached before it is released, so the camera no longer renders into
            // it.
            _cam.targetTexture = null;
            // The final member needs no comma. It closes the object opened in the header.
            _report.AppendLine("  \"end\": true }");
            // For example, what "cost+pop", tag "mixed" and empty produce
            // commercialbench-mixed-empty-cost-pop.json.
            string file = "commercialbench-" + tag + (empty ? "-empty" : "") + "-" +
                what.Replace('+', '-') + ".json";
            File.WriteAllText(Path.Combine(_dir, file), _report.ToString());
            Debug.Log("COMMERCIALBENCH written: " + Path.Combine(_dir, file));
            _rt.Release();
            Application.Quit();
        }

        /// <summary>
        /// Lists every package with its triangle counts at LOD 0, 1 and 2, joined by "; ". The
        /// transition list is always taken from Scene.Package, even when several mixed packages are
        /// listed.
        /// </summary>
        private string PackageNote()
        {
            // The mixed set is used only when it holds more than one package. Otherwise the single
            // Scene.Package stands alone. Mem makes the same choice.
            BuildingPackage[] shells = Scene.Mixed != null && Scene.Mixed.Length > 1
                ? Scene.Mixed : new[] { Scene.Package };
            List<string> names = new List<string>();
            foreach (BuildingPackage s in shells)
                names.Add(s.MeshName + " " + s.TrianglesOfLod(0) + "/" + s.TrianglesOfLod(1) +
                    "/" + s.TrianglesOfLod(2) + " triangles LOD0/1/2");
            return string.Join("; ", names) + "; LOD transitions " +
                string.Join("/", Array.ConvertAll(Scene.Package.LodTransitions, x => x.ToString("0.###", Inv)));
        }

        /// <summary>
        /// Counts the active towers by visible LOD. A VisibleLod of -1 lands in slot 0, which the
        /// reports label culled, and LODs 0 to 2 land in slots 1 to 3. Towers hidden in empty runs
        /// are not counted, so every slot is then zero.
        /// </summary>
        private int[] Census()
        {
            int[] counts = new int[4];
            foreach (BuildingInstance t in Scene.Towers)
                if (t.gameObject.activeInHierarchy) counts[t.VisibleLod() + 1]++;
            return counts;
        }

        /// <summary>
        /// Applies the same forced level to every collected group. Passing -1 returns the groups to
        /// normal distance-based LOD selection.
        /// </summary>
        private void ForceLod(int lod)
        {
            foreach (LODGroup g in _groups) g.ForceLOD(lod);
        }

        /// <summary>
        /// Off and STP are always included. FSR2 is added only when Available reports it usable,
        /// and DLSS only when requested and usable; otherwise the reason is logged. Only Shimmer
        /// passes true, so DLSS appears in no other mode.
        /// </summary>
        private static List<UpscalerOption.Mode> Modes(bool dlss)
        {
            List<UpscalerOption.Mode> modes = new List<UpscalerOption.Mode>
            { UpscalerOption.Mode.Off, UpscalerOption.Mode.STP };
            string reason;
            if (UpscalerOption.Available(UpscalerOption.Mode.FSR2, out reason))
                modes.Add(UpscalerOption.Mode.FSR2);
            else Debug.Log("COMMERCIALBENCH: FSR2 unavailable: " + reason);
            if (dlss)
            {
                if (UpscalerOption.Available(UpscalerOption.Mode.DLSS, out reason))
                    modes.Add(UpscalerOption.Mode.DLSS);
                else Debug.Log("COMMERCIALBENCH: DLSS unavailable: " + reason);
            }
            return modes;
        }

        // Luma of every step-th pixel in both directions.
        private float[] Luma(int step)
        {
            // ReadPixels copies from whichever render texture is active, so the target is made
            // active for the read and then cleared.
            RenderTexture.active = _rt;
            _read.ReadPixels(new Rect(0, 0, W, H), 0, 0);
            RenderTexture.active = null;
            Color32[] px = _read.GetPixels32();
            // Integer division drops leftover pixels. With step 4 the grid is 480 by 270, which
            // gives 129600 samples per frame.
            int cols = W / step, rows = H / step;
            float[] lum = new float[cols * rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    Color32 p = px[(r * step) * W + c * step];
                    // Rec. 709 luma weights on 0 to 255 channel values, so the result also lies
                    // between 0 and 255. Shimmer uses the same weights per pixel.
                    lum[r * cols + c] = 0.2126f * p.r + 0.7152f * p.g + 0.0722f * p.b;
                }
            return lum;
        }

        // ---------------------------------------------------------------- cost
        private IEnumerator Cost()
        {
            // Opens the "cost" array. The rows are joined with commas and the array is closed once
            // all combinations have run.
            _report.AppendLine("  \"cost\": [");
            List<string> rows = new List<string>();
            // Each row covers one upscaler, day or night, and one view, in that nesting order.
            // With the three default modes that is 3 × 2 × 5 = 30 rows.
            List<UpscalerOption.Mode> modes = Modes(false);
            foreach (UpscalerOption.Mode mode in modes)
                foreach (float night in new float[] { 0f, 1f })
                    foreach (KeyValuePair<string, float[]> view in _views)
                    {
                        // The STP render scale is reset to 0.75 before every Apply, so every mode
                        // in every row starts from the same scale.
                        UpscalerOption.StpRenderScale = 0.75f;
                        UpscalerOption.Apply(mode, false);
                        Scene.SetNight(night);
                        Aim(view.Value[0], view.Value[1], view.Value[2]);
                        // The 90 warm-up frames are ticked but not measured, so the change of
                        // view, light and upscaler does not show in the timings.
                        for (int i = 0; i < 90; i++) { Scene.Tick(); yield return null; }
                        List<float> ft = new List<float>(200), gpu = new List<float>(200);
                        // Each of the 200 measured frames records its wall-clock delta. It also
                        // records a GPU time when the frame-timing API returns a positive one;
                        // otherwise gpu_samples stays below 200.
                        for (int i = 0; i < 200; i++)
                        {
                            Scene.Tick(); yield return null;
                            // The unscaled delta is converted to milliseconds, so the result is
                            // not affected by time scale.
                            ft.Add(Time.unscaledDeltaTime * 1000f);
                            FrameTiming[] timings = new FrameTiming[1];
                            FrameTimingManager.CaptureFrameTimings();
                            // The timings are captured every frame and only the latest sample is
                            // taken. A zero GPU time means no timing was reported, so it is left
                            // out of the average.
                            if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].gpuFrameTime > 0)
                                gpu.Add((float)timings[0].gpuFrameTime);
                        }
                        // Sorting makes the percentile and worst values simple index lookups.
                        ft.Sort();
                        double sum = 0; foreach (float v in ft) sum += v;
                        double gsum = 0; foreach (float v in gpu) gsum += v;
                        int[] census = Census();
                        UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
                        string saved = "";
                        // With 200 sorted samples, p95 is index 190, p99 is index 198 and worst is
                        // index 199. GPU average is null when no sample arrived. The running mode
                        // and status come from UpscalerOption after Apply, and quotes in the
                        // status become apostrophes to keep the JSON valid.
                        rows.Add("    { \"upscaler\": \"" + mode + "\", \"running\": \"" +
                            UpscalerOption.Current + "\", \"status\": \"" +
                            UpscalerOption.Status.Replace("\"", "'") + "\", \"render_scale\": " +
                            N(asset.renderScale, "0.00") + ", \"time\": \"" + (night > .5f ? "night" : "day") +
                            "\", \"view\": \"" + view.Key + "\", \"frames\": " + 200 +
                            ", \"avg_ms\": " + N(sum / ft.Count, "0.00") +
                            ", \"p95_ms\": " + N(ft[(int)(ft.Count * 0.95)], "0.00") +
                            ", \"p99_ms\": " + N(ft[(int)(ft.Count * 0.99)], "0.00") +
                            ", \"worst_ms\": " + N(ft[ft.Count - 1], "0.00") +
                            ", \"gpu_ms_avg\": " + (gpu.Count > 0 ? N(gsum / gpu.Count, "0.00") : "null") +
                            ", \"gpu_samples\": " + gpu.Count + ", \"culled\": " + census[0] +
                            ", \"lod0\": " + census[1] + ", \"lod1\": " + census[2] +
                            ", \"lod2\": " + census[3] + saved + " }");
                        Debug.Log("COMMERCIALBENCH cost " + mode + " " + (night > .5f ? "night" : "day") +
                            " " + view.Key + ": " + rows[rows.Count - 1]);
                        // A reference image is saved only for daytime rows without upscaling, one
                        // per view. The name says block or empty according to whether the first
                        // tower is active.
                        if (mode == UpscalerOption.Mode.Off && night < .5f)
                        {
                            Texture2D t = new Texture2D(W, H, TextureFormat.RGB24, false);
                            RenderTexture.active = _rt;
                            t.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                            RenderTexture.active = null;
                            // A fresh texture is created and then destroyed for each capture, so
                            // the shared _read texture is left untouched.
                            File.WriteAllBytes(Path.Combine(_dir, "cost-" + (Scene.Towers[0].gameObject.activeInHierarchy ? "block" : "empty") + "-" + view.Key + ".jpg"),
                                t.EncodeToJPG(85));
                            Destroy(t);
                        }
                    }
            // Restores the user's saved upscaler and daytime before the next mode runs.
            UpscalerOption.ApplySaved();
            Scene.SetNight(0f);
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        // ------------------------------------------------------------ shimmer
        private IEnumerator Shimmer()
        {
            // This is the only mode that includes DLSS. Every case below runs once per available
            // mode.
            List<UpscalerOption.Mode> modes = Modes(true);
            _report.AppendLine("  \"shimmer\": [");
            List<string> rows = new List<string>();
            // rows: the native LODs at four views, then forced LOD 0 to 2 at mid70 and close24
            List<string[]> cases = new List<string[]>
            {
                new[] { "street12", "-1" }, new[] { "close24", "-1" }, new[] { "mid70", "-1" },
                new[] { "far220", "-1" }, new[] { "mid70", "0" }, new[] { "mid70", "1" }, new[] { "mid70", "2" },
                new[] { "close24", "0" }, new[] { "close24", "1" }, new[] { "close24", "2" },
            };
            // The view is looked up by name in _views. The second field gives the forced LOD,
            // where -1 leaves normal selection.
            foreach (string[] c in cases)
                foreach (UpscalerOption.Mode mode in modes)
                {
                    float[] view = null;
                    foreach (KeyValuePair<string, float[]> v in _views) if (v.Key == c[0]) view = v.Value;
                    // The forced LOD is kept until the next case sets another, and is cleared only
                    // after the loop.
                    int forced = int.Parse(c[1]);
                    UpscalerOption.StpRenderScale = 0.75f;
                    UpscalerOption.Apply(mode, false);
                    Aim(view[0], view[1], view[2]);
                    ForceLod(forced);
                    // The 180 settling frames let upscaler history and LOD state settle before the
                    // 24 frames are sampled.
                    for (int i = 0; i < 180; i++) { Scene.Tick(); yield return null; }
                    // Per-pixel luma and per-channel sums and squares over the full frame,
                    // with the first frame kept for the composite.
                    const int N1 = W * H;
                    // These four full-frame float arrays are allocated anew for every case and
                    // mode: running sums and sums of squares for luma and for each RGB channel.
                    float[] sum = new float[N1], sumSq = new float[N1];
                    float[] sumC = new float[N1 * 3], sqC = new float[N1 * 3];
                    Color32[] first = null;
                    double diffSum = 0; float[] prev = null;
                    for (int fn = 0; fn < 24; fn++)
                    {
                        Scene.Tick(); yield return null;
                        RenderTexture.active = _rt;
                        _read.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                        RenderTexture.active = null;
                        Color32[] px = _read.GetPixels32();
                        // The first sampled frame is cloned because _read's pixel array is fetched
                        // anew for every frame. The clone becomes the base of the heat image and
                        // of the saved frame.
                        if (first == null) first = (Color32[])px.Clone();
                        float[] l = new float[N1];
                        for (int p = 0; p < N1; p++)
                        {
                            float lv = 0.2126f * px[p].r + 0.7152f * px[p].g + 0.0722f * px[p].b;
                            l[p] = lv;
                            sum[p] += lv; sumSq[p] += lv * lv;
                            sumC[p * 3] += px[p].r; sumC[p * 3 + 1] += px[p].g; sumC[p * 3 + 2] += px[p].b;
                            sqC[p * 3] += px[p].r * px[p].r; sqC[p * 3 + 1] += px[p].g * px[p].g; sqC[p * 3 + 2] += px[p].b * px[p].b;
                        }
                        // Frame-to-frame luma change is taken on every fourth pixel index. Over 24
                        // frames that gives 23 pairs, which is the divisor in mean_frame_diff.
                        if (prev != null)
                            for (int p = 0; p < N1; p += 4)
                                diffSum += Mathf.Abs(l[p] - prev[p]);
                        // Only the previous frame's luma is kept, so memory for the difference
                        // does not grow with the number of frames.
                        prev = l;
                    }
                    float[] std = new float[N1];
                    double meanStd = 0; int over2 = 0, over5 = 0;
                    for (int p = 0; p < N1; p++)
                    {
                        // Variance is the mean of squares minus the square of the mean, over the
                        // 24 frames. For values 10 and 12 that is 122 - 121 = 1.
                        float mLuma = sum[p] / 24f, vLuma = sumSq[p] / 24f - mLuma * mLuma;
                        // Rounding can make that variance slightly negative, so it is clamped to
                        // zero before the square root.
                        float s = Mathf.Sqrt(Mathf.Max(0, vLuma));
                        for (int ch = 0; ch < 3; ch++)
                        {
                            float mc = sumC[p * 3 + ch] / 24f;
                            // A pixel's score is the largest of its luma deviation and its three
                            // channel deviations. A colour flicker that leaves luma unchanged
                            // still counts.
                            s = Mathf.Max(s, Mathf.Sqrt(Mathf.Max(0, sqC[p * 3 + ch] / 24f - mc * mc)));
                        }
                        std[p] = s; meanStd += s;
                        if (s > 2f) over2++;
                        if (s > 5f) over5++;
                    }
                    // The scores are sorted into a separate copy, so the unsorted array still maps
                    // to pixel positions for the heat image.
                    float[] sorted = (float[])std.Clone();
                    Array.Sort(sorted);
                    string tag = c[0] + (forced >= 0 ? "-lod" + forced : "") + "-" +
                        mode.ToString().ToLowerInvariant();
                    // composite: the darkened first frame where a pixel is steady, a yellow-to-red
                    // ramp by standard deviation where it shimmers.
                    if (forced < 0 || c[0] == "mid70")
                    {
                        // Images are written for native-LOD cases and for the mid70 forced cases,
                        // but not for close24 with forced LODs.
                        Color32[] comp = new Color32[N1];
                        for (int p = 0; p < N1; p++)
                        {
                            // The ramp runs from score 1, which is yellow, to score 10 and above,
                            // which is red. A score of 5.5 sits halfway.
                            float v = Mathf.Clamp01((std[p] - 1f) / 9f);
                            Color32 stats = new Color32(
                                (byte)(first[p].r * 0.35f), (byte)(first[p].g * 0.35f), (byte)(first[p].b * 0.35f), 255);
                            // Pixels with a score below 1 show the first frame at 35% brightness,
                            // so steady areas stay recognisable behind the highlights.
                            comp[p] = std[p] < 1f ? stats :
                                Color32.Lerp(new Color32(255, 230, 40, 255), new Color32(255, 30, 20, 255), v);
                        }
                        Texture2D ct = new Texture2D(W, H, TextureFormat.RGBA32, false);
                        ct.SetPixels32(comp); ct.Apply();
                        // The empty flag is read again from the settings file here, to choose the
                        // block or empty prefix of the file name.
                        File.WriteAllBytes(Path.Combine(_dir, "shimmer-" + (Setting("empty", "0") == "1" ? "empty-" : "block-") + tag + "-heat.jpg"), ct.EncodeToJPG(85));
                        Destroy(ct);
                        // the first frame itself
                        Texture2D gt = new Texture2D(W, H, TextureFormat.RGBA32, false);
                        gt.SetPixels32(first); gt.Apply();
                        File.WriteAllBytes(Path.Combine(_dir, "shimmer-" + (Setting("empty", "0") == "1" ? "empty-" : "block-") + tag + "-frame.jpg"), gt.EncodeToJPG(88));
                        Destroy(gt);
                    }
                    UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
                    int[] census = Census();
                    // Percentiles index the sorted scores directly. For 2073600 pixels, p99 is
                    // index 2052864. The mean frame difference divides by 518400 samples × 23
                    // pairs.
                    rows.Add("    { \"view\": \"" + c[0] + "\", \"forced_lod\": " + forced +
                        ", \"mode\": \"" + mode + "\", \"running\": \"" + UpscalerOption.Current +
                        "\", \"status\": \"" + UpscalerOption.Status.Replace("\"", "'") +
                        "\", \"render_scale\": " + N(asset.renderScale, "0.00") +
                        ", \"msaa\": " + asset.msaaSampleCount + ", \"frames\": " + 24 +
                        ", \"mean_std\": " + N(meanStd / N1, "0.000") +
                        ", \"p99_std\": " + N(sorted[(int)(N1 * 0.99f)], "0.00") +
                        ", \"p999_std\": " + N(sorted[(int)(N1 * 0.999f)], "0.00") +
                        ", \"pct_over2\": " + N(100.0 * over2 / N1, "0.000") +
                        ", \"pct_over5\": " + N(100.0 * over5 / N1, "0.000") +
                        ", \"mean_frame_diff\": " + N(diffSum / (N1 / 4 * 23), "0.000") +
                        ", \"lod0\": " + census[1] + ", \"lod1\": " + census[2] +
                        ", \"lod2\": " + census[3] + " }");
                    Debug.Log("COMMERCIALBENCH shimmer " + tag + ": " + rows[rows.Count - 1]);
                    // Clears the per-case references before the next case allocates its own.
                    first = null; prev = null;
                }
            // Returns every group to normal LOD selection and restores the saved upscaler once all
            // cases are done.
            ForceLod(-1);
            UpscalerOption.ApplySaved();
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        // ---------------------------------------------------------------- pop
        private IEnumerator MeanFrame(int frames, Color32[] outp)
        {
            // Averages the RGB of a number of consecutive frames into outp, which the caller
            // allocates at full frame size. Averaging smooths out frame-to-frame noise, so the
            // before and after images differ mostly by the LOD change.
            const int N1 = W * H;
            float[] sr = new float[N1], sg = new float[N1], sb = new float[N1];
            for (int f = 0; f < frames; f++)
            {
                Scene.Tick(); yield return null;
                RenderTexture.active = _rt;
                _read.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                RenderTexture.active = null;
                Color32[] px = _read.GetPixels32();
                for (int p = 0; p < N1; p++) { sr[p] += px[p].r; sg[p] += px[p].g; sb[p] += px[p].b; }
            }
            // Adding 0.5 before the byte cast rounds half up. Sums of 10 and 11 over two frames
            // give 10.5 + 0.5, which becomes 11.
            for (int p = 0; p < N1; p++)
                outp[p] = new Color32((byte)(sr[p] / frames + 0.5f), (byte)(sg[p] / frames + 0.5f), (byte)(sb[p] / frames + 0.5f), 255);
        }

        // Camera distances at which the middle tower's LODGroup crosses each LOD transition.
        private Vector3 TransitionDistances()
        {
            // Takes the middle entry of the LOD group list, clamped to the last index. With 5
            // groups it uses index 2, and with 1 group index 0.
            LODGroup group = _groups[Mathf.Min(_groups.Count - 1, _groups.Count / 2)];
            float size = group.size;
            // Twice the tangent of half the vertical field of view, divided by the LOD bias,
            // clamped so the divisor is never zero.
            float pixelsPerUnit = 2f * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) /
                Mathf.Max(0.0001f, QualitySettings.lodBias);
            float[] transitions = Scene.Package.LodTransitions;
            // Each distance is size / (that factor × transition height). For example, size 20, a
            // 60° field of view, bias 1 and transition 0.25 give 20 / (1.1547 × 0.25) ≈ 69.3.
            return new Vector3(
                size / (pixelsPerUnit * transitions[0]),
                size / (pixelsPerUnit * transitions[1]),
                size / (pixelsPerUnit * transitions[2]));
        }

        /// <summary>
        /// For each of the three transitions and each mode, this compares averaged frames at the
        /// transition distance with LOD k forced and then LOD k + 1 forced. It saves difference,
        /// before and after images, and then a dolly sheet across the same distance.
        /// </summary>
        private IEnumerator Pop()
        {
            Vector3 distances = TransitionDistances();
            // The three distances are fixed once, before any LOD is forced, and are used for every
            // mode.
            float[] at = { distances.x, distances.y, distances.z };
            string[] names = { "LOD0 to LOD1", "LOD1 to LOD2", "LOD2 to culled" };
            List<UpscalerOption.Mode> modes = Modes(false);
            _report.AppendLine("  \"pop\": [");
            List<string> rows = new List<string>();
            // Transition k forces LOD k first and then LOD k + 1, so the third pass forces LOD 2
            // and then 3, the pass that names labels "LOD2 to culled".
            for (int k = 0; k < 3; k++)
            {
                foreach (UpscalerOption.Mode mode in modes)
                {
                    UpscalerOption.StpRenderScale = 0.75f;
                    UpscalerOption.Apply(mode, false);
                    Aim(20f, 30f, at[k]);
                    // The tower count comes from the census while LOD k is forced, before
                    // switching, and is reported as towers_in_view_before.
                    ForceLod(k);
                    // 150 settling frames follow each forced switch, so upscaler history from the
                    // previous state has cleared before averaging.
                    for (int i = 0; i < 150; i++) { Scene.Tick(); yield return null; }
                    Color32[] A = new Color32[W * H];
                    yield return MeanFrame(12, A);
                    int[] census = Census();
                    ForceLod(k + 1);
                    for (int i = 0; i < 150; i++) { Scene.Tick(); yield return null; }
                    Color32[] B = new Color32[W * H];
                    yield return MeanFrame(12, B);
                    // LODs are released before the dolly, so it shows the natural switch rather
                    // than a forced one.
                    ForceLod(-1);
                    const int N1 = W * H;
                    int over8 = 0, over16 = 0;
                    double total = 0;
                    Color32[] diff = new Color32[N1];
                    for (int p = 0; p < N1; p++)
                    {
                        // A pixel's change is its largest absolute channel difference, from 0 to
                        // 255. Over8 and over16 count pixels above those thresholds.
                        int d = Mathf.Max(Mathf.Abs(A[p].r - B[p].r), Mathf.Max(Mathf.Abs(A[p].g - B[p].g),
                            Mathf.Abs(A[p].b - B[p].b)));
                        total += d;
                        if (d > 8) over8++;
                        if (d > 16) over16++;
                        // The change is scaled six times for visibility, so differences of 43 or
                        // more show as white (43 × 6 = 258, clamped to 255).
                        byte v = (byte)Mathf.Min(255, d * 6);
                        diff[p] = new Color32(v, v, v, 255);
                    }
                    // The tag names the transition from 1 to 3 and the mode in lower case, for
                    // example pop2-stp, and prefixes all four images.
                    string tag = "pop" + (k + 1) + "-" + mode.ToString().ToLowerInvariant();
                    Texture2D dt = new Texture2D(W, H, TextureFormat.RGBA32, false);
                    dt.SetPixels32(diff); dt.Apply();
                    File.WriteAllBytes(Path.Combine(_dir, tag + "-diff.jpg"), dt.EncodeToJPG(85));
                    dt.SetPixels32(A); dt.Apply();
                    File.WriteAllBytes(Path.Combine(_dir, tag + "-before.jpg"), dt.EncodeToJPG(88));
                    dt.SetPixels32(B); dt.Apply();
                    File.WriteAllBytes(Path.Combine(_dir, tag + "-after.jpg"), dt.EncodeToJPG(88));
                    Destroy(dt);
                    // The transition distance is reported with one decimal. The in-view count adds
                    // the three non-culled census slots.
                    rows.Add("    { \"transition\": \"" + names[k] + "\", \"distance_tiles\": " +
                        N(at[k], "0.0") + ", \"mode\": \"" + mode +
                        "\", \"towers_in_view_before\": " + (census[1] + census[2] + census[3]) +
                        ", \"mean_abs_change\": " + N(total / N1, "0.000") +
                        ", \"pct_pixels_changed_over_8\": " + N(100.0 * over8 / N1, "0.000") +
                        ", \"pct_pixels_changed_over_16\": " + N(100.0 * over16 / N1, "0.000") + " }");
                    Debug.Log("COMMERCIALBENCH pop " + names[k] + " " + mode + ": " + rows[rows.Count - 1]);
                    // dolly across the transition, from 1.12 to 0.88 times its distance, in 16 steps
                    Aim(20f, 30f, at[k] * 1.12f);
                    for (int i = 0; i < 100; i++) { Scene.Tick(); yield return null; }
                    Texture2D sheet = new Texture2D(W, H, TextureFormat.RGB24, false);
                    // Step c is placed at Lerp(1.12, 0.88, c / 15) times the distance, so step 0
                    // is the farthest and step 15 the nearest. Each step gets only one tick.
                    for (int c = 0; c < 16; c++)
                    {
                        // Each step is rendered for a single frame after the move, so temporal
                        // upscalers carry history from the previous step.
                        Aim(20f, 30f, Mathf.Lerp(at[k] * 1.12f, at[k] * 0.88f, c / 15f));
                        Scene.Tick(); yield return null;
                        RenderTexture.active = _rt;
                        _read.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                        RenderTexture.active = null;
                        // the 480x270 centre crop of each step in a 4x4 sheet, first step top left
                        sheet.SetPixels((c % 4) * 480, (3 - c / 4) * 270, 480, 270, _read.GetPixels(720, 405, 480, 270));
                    }
                    // The sixteen 480×270 crops fill the 1920×1080 sheet exactly. Texture rows
                    // count from the bottom, so step 0 goes at y = 810, the top row.
                    sheet.Apply();
                    File.WriteAllBytes(Path.Combine(_dir, tag + "-dolly.jpg"), sheet.EncodeToJPG(90));
                    Destroy(sheet);
                }
            }
            UpscalerOption.ApplySaved();
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        // ------------------------------------------------------------- zoom
        private IEnumerator Zoom()
        {
            // For each mode, this walks the camera outward and then inward along the same
            // geometric distance ladder, rendering one frame per step.
            List<UpscalerOption.Mode> modes = Modes(false);
            _report.AppendLine("  \"zoom\": [");
            List<string> rows = new List<string>();
            foreach (UpscalerOption.Mode mode in modes)
                foreach (int dir in new[] { 1, -1 })
                {
                    UpscalerOption.StpRenderScale = 0.75f;
                    UpscalerOption.Apply(mode, false);
                    // The camera starts at 6 m when moving outward and at 1400 m when moving
                    // inward, and 150 settling frames follow before the walk.
                    Aim(20f, 30f, dir > 0 ? 6f : 1400f);
                    for (int i = 0; i < 150; i++) { Scene.Tick(); yield return null; }
                    const int STEPS = 300;
                    float[] dist = new float[STEPS], diff = new float[STEPS];
                    int[][] census = new int[STEPS][];
                    float[] prev = null;
                    StringBuilder csv = new StringBuilder("step,distance,mean_abs_diff,culled,lod0,lod1,lod2\n");
                    for (int i = 0; i < STEPS; i++)
                    {
                        // t runs from 0 to 1 outward and from 1 to 0 inward, so step i of both
                        // runs always walks the same distance ladder.
                        float t = (dir > 0 ? i : STEPS - 1 - i) / (float)(STEPS - 1);
                        // Distances are geometric: 6 × (7000/30)^t reaches 1400 at t = 1. Each
                        // step is about 1.84% farther than the last, and t = 0.5 gives about 91.7
                        // m.
                        dist[i] = 6f * Mathf.Pow(7000f / 30f, t);
                        Aim(20f, 30f, dist[i]);
                        Scene.Tick(); yield return null;
                        // Sampling every fourth pixel keeps the per-step cost small. The
                        // difference is the mean absolute luma change against the previous step,
                        // and step 0 stays at zero.
                        float[] lum = Luma(4);
                        if (prev != null)
                        {
                            double d = 0;
                            for (int p = 0; p < lum.Length; p++) d += Mathf.Abs(lum[p] - prev[p]);
                            diff[i] = (float)(d / lum.Length);
                        }
                        prev = lum;
                        // The census is stored per step so that changes in LOD counts between
                        // neighbouring steps can be found after the walk.
                        census[i] = Census();
                        csv.AppendLine(i + "," + N(dist[i], "0.0") + "," + N(diff[i], "0.000") + "," +
                            census[i][0] + "," + census[i][1] + "," + census[i][2] + "," + census[i][3]);
                    }
                    File.WriteAllText(Path.Combine(_dir, "zoom-" + mode.ToString().ToLowerInvariant() +
                        (dir > 0 ? "-in-to-out" : "-out-to-in") + ".csv"), csv.ToString());
                    // the step with the largest change in each LOD's tower count
                    List<string> pops = new List<string>();
                    // Census slots 1 to 3 hold LOD0 to LOD2, so the printed level is the slot
                    // minus one. The culled slot is not examined.
                    for (int lod = 1; lod <= 3; lod++)
                    {
                        int best = 0, at = -1;
                        for (int i = 1; i < STEPS; i++)
                        {
                            int v = Mathf.Abs(census[i][lod] - census[i - 1][lod]);
                            if (v > best) { best = v; at = i; }
                        }
                        // The first step with the largest change wins ties. A change is reported
                        // only when at least 5 towers move between steps.
                        if (at > 0 && best >= 5)
                            pops.Add("{ \"lod\": " + (lod - 1) + ", \"largest_count_change\": " + best +
                                ", \"at_distance\": " + N(dist[at], "0.0") + " }");
                    }
                    // The mean skips step 0, which has no predecessor, and so divides by 299 step
                    // pairs.
                    double meanDiff = 0;
                    for (int i = 1; i < STEPS; i++) meanDiff += diff[i];
                    meanDiff /= STEPS - 1;
                    rows.Add("    { \"mode\": \"" + mode + "\", \"direction\": \"" +
                        (dir > 0 ? "in to out" : "out to in") + "\", \"steps\": " + STEPS +
                        ", \"mean_abs_diff\": " + N(meanDiff, "0.000") +
                        ", \"lod_count_changes\": [" + string.Join(", ", pops) + "] }");
                    Debug.Log("COMMERCIALBENCH zoom " + mode + " " + (dir > 0 ? "in to out" : "out to in") +
                        ": " + rows[rows.Count - 1]);
                    // Clears the previous-frame buffer so that the next run's first step has no
                    // difference.
                    prev = null;
                }
            // Restores the saved upscaler once every mode and direction has run.
            UpscalerOption.ApplySaved();
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        // ------------------------------------------------------------ mem
        private void Mem()
        {
            // The set ensures a texture shared by several packages is counted only once, under the
            // first package that references it.
            HashSet<Texture> seen = new HashSet<Texture>();
            long texBytes = 0;
            // Uses the same package choice as PackageNote: the mixed set when it has more than one
            // entry, otherwise Scene.Package.
            BuildingPackage[] shellsM = Scene.Mixed != null && Scene.Mixed.Length > 1
                ? Scene.Mixed : new[] { Scene.Package };
            List<string> shellTex = new List<string>();
            foreach (BuildingPackage shell in shellsM)
            {
                long perShell = 0;
                foreach (string prop in new[] { "_BaseMap", "_MaskMap", "_EmissionMap", "_NormalMap" })
                {
                    Texture t = shell.Material.GetTexture(prop);
                    // Only these four material slots are summed. Empty slots are skipped, and
                    // textures already counted add nothing.
                    if (t != null && seen.Add(t)) perShell += Profiler.GetRuntimeMemorySizeLong(t);
                }
                texBytes += perShell;
                shellTex.Add("{ \"package\": \"" + shell.MeshName + "\", \"texture_runtime_mib\": " +
                    N(perShell / 1048576.0, "0.00") + " }");
            }
            // Mesh memory sums LODs 0 to 2 of every package without removing duplicates.
            long meshBytes = 0;
            foreach (BuildingPackage shell in shellsM)
                for (int i = 0; i < 3; i++)
                    meshBytes += Profiler.GetRuntimeMemorySizeLong(shell.Lods[i]);
            // Byte counts are divided by 1048576 (2 to the 20th) to give MiB. The engine's current
            // and desired texture memory and the total allocated memory are read at this moment,
            // whichever modes ran before.
            _report.AppendLine("  \"memory\": { \"packages\": [" + string.Join(", ", shellTex) +
                "], \"texture_runtime_mib_total\": " + N(texBytes / 1048576.0, "0.00") +
                ", \"mesh_runtime_mib_all_lods\": " + N(meshBytes / 1048576.0, "0.00") +
                ", \"current_texture_memory_mib\": " + N(Texture.currentTextureMemory / 1048576.0, "0.00") +
                ", \"desired_texture_memory_mib\": " + N(Texture.desiredTextureMemory / 1048576.0, "0.00") +
                ", \"non_streaming_texture_count\": " + Texture.nonStreamingTextureCount +
                ", \"graphics_memory_mb\": " + SystemInfo.graphicsMemorySize +
                ", \"allocated_memory_mib\": " + N(Profiler.GetTotalAllocatedMemoryLong() / 1048576.0, "0.00") + " },");
        }
    }
}
