/*
 * Freezes the simulation, points the region camera at an offscreen render target, and runs the
 * benchmark passes named in a '+'-separated list, in the order given. Cost times frames at fixed
 * views. Shimmer measures how much each pixel flickers over time. Zoom measures how much the image
 * changes from frame to frame during a continuous zoom. Pop compares frames on either side of
 * forced LOD switches. The passes share the render target, the CPU readback texture, the orbit
 * point and one report builder, all of which Run sets first. Each pass appends a JSON array with a
 * trailing comma, and Run closes the object and writes it to a housebench folder beside the
 * project's data folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>Render-only A/B instrumentation. Pauses the sim and writes to housebench/.</summary>
    public sealed class CityHouseBench : MonoBehaviour
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, so the numbers stay valid JSON on
        /// any system locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        private static string N(double v, string f = "0.00") => v.ToString(f, Inv);
        private Bootstrap _b;
        private Camera _cam;
        private RenderTexture _rt;
        private Texture2D _read;
        /// <summary>
        /// Size of the render target; every pixel array and readback in the passes assumes exactly
        /// _w*_h pixels.
        /// </summary>
        private int _w = 1920, _h = 1080;
        private string _dir;
        /// <summary>
        /// World point the camera orbits for every view; Aim replaces its height with the ground
        /// height.
        /// </summary>
        private Vector3 _spot;
        private readonly StringBuilder _report = new StringBuilder();
        /// <summary>
        /// Each entry is yaw, pitch and distance, passed in that order to Aim. Cost walks every
        /// entry, while Shimmer looks up three of them by key.
        /// </summary>
        private readonly Dictionary<string, float[]> _views = new Dictionary<string, float[]>
        {
            { "street8", new[] { 20f, 28f, 8f } }, { "close14", new[] { 20f, 32f, 14f } },
            { "mid35", new[] { 20f, 36f, 35f } }, { "far120", new[] { 20f, 42f, 120f } }, { "over300", new[] { 20f, 50f, 300f } },
                { "plot700", new[] { 0f, 55f, 700f } },
        };

        /// <summary>
        /// Must be driven as a coroutine, because every pass yields frames and reads the target
        /// between them; the report is only complete once the last step has run.
        /// </summary>
        public IEnumerator Run(Bootstrap b, string what, string tag)
        {
            _b = b;
            _cam = b.RegionCamera;
            // Null when there is no city renderer; the stats and census code below falls back when
            // houses are missing or inactive.
            CityHouses houses = b.CityRendererRef != null ? b.CityRendererRef.Houses : null;
            var game = b.Game;
            _dir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "housebench"));
            Directory.CreateDirectory(_dir);
            // Turning vsync off and uncapping the frame rate makes frame times show rendering cost
            // rather than waiting for the display.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            game.SetSpeed(0);  // pause the simulation
            // The camera renders into this texture from now on, so each ReadPixels with it active
            // captures exactly the camera image; the texture has a 24-bit depth buffer and no MSAA
            // of its own.
            _rt = new RenderTexture(_w, _h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 1 };
            _cam.targetTexture = _rt;
            _read = new Texture2D(_w, _h, TextureFormat.RGB24, false);
            // With active houses the camera orbits the spot that DenseSpot returns; otherwise it
            // uses a fixed fallback point.
            _spot = houses != null && houses.Active ? houses.DenseSpot() : new Vector3(620f, 0f, 204f);
                        // Opens the JSON object; the trailing comma is there because the house
                        // stats and the test arrays follow.
                        _report.AppendLine("{ \"date\": \"" + System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'") +
                "\", \"gpu\": \"" + SystemInfo.graphicsDeviceName + "\", \"api\": \"" + SystemInfo.graphicsDeviceType +
                "\", \"unity\": \"" + Application.unityVersion + "\", \"cpu\": \"" + SystemInfo.processorType.Trim() +
                "\", \"resolution\": \"" + _w + "x" + _h + "\", \"houses_active\": " + (houses != null && houses.Active ? "true" : "false") + ", \"play_mode\": true," );
            // Double quotes are turned into single quotes so the stats text cannot end the JSON
            // string early.
            _report.AppendLine("  \"houses\": \"" + b.CityHouseStats().Replace("\"", "'") + "\",");
            // Two empty frames let the camera's change of target take effect before any pass aims
            // or reads.
            yield return null;
            yield return null;
            // For example, "cost+zoom" runs Cost and then Zoom; a name that matches no pass is
            // skipped without any entry.
            foreach (string wanted in what.Split('+'))
            {
                if (wanted == "cost") yield return Cost();
                else if (wanted == "shimmer") yield return Shimmer();
                else if (wanted == "zoom") yield return Zoom();
                else if (wanted == "pop") yield return Pop();
            }
            // Gives the camera back its normal output before the report is written.
            _cam.targetTexture = null;
            // This closing key follows the last pass's "]," so the trailing commas still form
            // valid JSON.
            _report.AppendLine("  \"end\": true }");
            // For example, tag "a" with "cost+zoom" gives housebench-a-cost-zoom.json.
            string file = "housebench-" + tag + "-" + what.Replace('+', '-') + ".json";
            File.WriteAllText(Path.Combine(_dir, file), _report.ToString());
            Debug.Log("HOUSEBENCH written: " + Path.Combine(_dir, file));
            _rt.Release();
        }

        /// <summary>
        /// Orbits at the given yaw, pitch and distance around _spot, dropped to the ground height
        /// at its x and z.
        /// </summary>
        private void Aim(float yaw, float pitch, float dist) =>
            _b.SetView(yaw, pitch, dist, new Vector3(_spot.x, _b.GroundHeightAt(_spot.x, _spot.z), _spot.z));

        /// <summary>
        /// Reads the whole target back and samples every step-th pixel on both axes, weighting
        /// 0–255 RGB with Rec. 709 luma weights. With step 4 that gives a 480×270 grid of 129,600
        /// values, in row order.
        /// </summary>
        private float[] Luma(int step)
        {
            RenderTexture.active = _rt;
            _read.ReadPixels(new Rect(0, 0, _w, _h), 0, 0);
            RenderTexture.active = null;
            Color32[] px = _read.GetPixels32();
            var result = new float[(_w / step) * (_h / step)];
            for (int y = 0; y < _h / step; y++) for (int x = 0; x < _w / step; x++)
            {
                var c = px[y * step * _w + x * step];
                result[y * (_w / step) + x] = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            }
            return result;
        }

        /// <summary>
        /// For each view, aims and waits 90 frames, then records 200 unscaled frame times, so the
        /// paused simulation does not affect the timing.
        /// </summary>
        private IEnumerator Cost()
        {
            CityHouses houses = _b.CityRendererRef.Houses;
            const int frames = 200;
            _report.AppendLine("  \"cost\": [");
            var rows = new List<string>();
            foreach (var kv in _views)
            {
                Aim(kv.Value[0], kv.Value[1], kv.Value[2]);
                for (int i = 0; i < 90; i++) yield return null;  // settle the ring at this view first
                var ms = new List<float>(frames);
                for (int i = 0; i < frames; i++) { yield return null; ms.Add(Time.unscaledDeltaTime * 1000f); }
                // After sorting, the percentiles are plain indexes: p95 is entry 190, p99 is entry
                // 198 and worst is entry 199 of the 200.
                ms.Sort();
                double mean = 0; foreach (float m in ms) mean += m;
                // The census holds four counts (not drawn, LOD0, LOD1, LOD2); all are zero when
                // houses are inactive.
                int[] census = houses != null && houses.Active ? houses.LodCensus() : new int[4];
                rows.Add("    { \"view\": \"" + kv.Key + "\", \"frames\": " + frames +
                    ", \"avg_ms\": " + N(mean / ms.Count) + ", \"p95_ms\": " + N(ms[(int)(ms.Count * 0.95)]) +
                    ", \"p99_ms\": " + N(ms[(int)(ms.Count * 0.99)]) + ", \"worst_ms\": " + N(ms[ms.Count - 1]) +
                    ", \"houses_not_drawn\": " + census[0] + ", \"lod0\": " + census[1] + ", \"lod1\": " + census[2] +
                    ", \"lod2\": " + census[3] + ", \"house_draw_calls\": " + (houses != null ? houses.DrawCalls : 0) + " }");
                Debug.Log("HOUSEBENCH cost " + kv.Key + ": " + rows[rows.Count - 1]);
            }
            // Rows are joined without a trailing comma inside the array, and the array itself ends
            // with "]," for Run's closing key.
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        /// <summary>
        /// Off and STP always run; FSR2 and DLSS run only when Available reports them usable, and
        /// otherwise the reason is logged.
        /// </summary>
        private IEnumerator Shimmer()
        {
            var modes = new List<UpscalerOption.Mode> { UpscalerOption.Mode.Off, UpscalerOption.Mode.STP };
            if (UpscalerOption.Available(UpscalerOption.Mode.FSR2, out string why)) modes.Add(UpscalerOption.Mode.FSR2);
            else Debug.Log("HOUSEBENCH shimmer: FSR2 unavailable: " + why);
            if (UpscalerOption.Available(UpscalerOption.Mode.DLSS, out why)) modes.Add(UpscalerOption.Mode.DLSS);
            else Debug.Log("HOUSEBENCH shimmer: DLSS unavailable: " + why);
            _report.AppendLine("  \"shimmer\": [");
            var rows = new List<string>();
            foreach (string vn in new[] { "close14", "mid35", "far120" })
            foreach (var mode in modes)
            {
                float[] v = _views[vn];
                // The STP render scale is set before every Apply, so each mode starts from the
                // same scale.
                UpscalerOption.StpRenderScale = 0.75f;
                UpscalerOption.Apply(mode, false);
                Aim(v[0], v[1], v[2]);
                // 180 frames let temporal upscalers settle their history before any sampling.
                for (int i = 0; i < 180; i++) yield return null;  // settle at this view first
                int n = _w * _h;
                // Running sums and sums of squares per pixel, for luma and for each of the three
                // channels, over the 24 captured frames.
                var sum = new float[n]; var sumSq = new float[n]; var sumC = new float[n * 3]; var sqC = new float[n * 3];
                Color32[] first = null;
                double diffSum = 0;
                float[] prev = null;
                for (int f = 0; f < 24; f++)
                {
                    yield return null;
                    RenderTexture.active = _rt;
                    _read.ReadPixels(new Rect(0, 0, _w, _h), 0, 0);
                    RenderTexture.active = null;
                    Color32[] px = _read.GetPixels32();
                    // The first frame is copied, because it becomes the background of the heat map
                    // and the saved reference image.
                    if (first == null) first = (Color32[])px.Clone();
                    var luma = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float l = 0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b;
                        luma[i] = l;
                        sum[i] += l; sumSq[i] += l * l;
                        sumC[i * 3] += px[i].r; sumC[i * 3 + 1] += px[i].g; sumC[i * 3 + 2] += px[i].b;
                        sqC[i * 3] += px[i].r * px[i].r; sqC[i * 3 + 1] += px[i].g * px[i].g; sqC[i * 3 + 2] += px[i].b * px[i].b;
                    }
                    // Frame-to-frame luma change uses every fourth pixel index, which gives 23
                    // pairs over 24 frames.
                    if (prev != null)
                        for (int i = 0; i < n; i += 4) diffSum += Mathf.Abs(luma[i] - prev[i]);
                    prev = luma;
                }
                var std = new float[n]; var sorted = new float[n];
                double meanStd = 0; int over2 = 0, over5 = 0;
                for (int i = 0; i < n; i++)
                {
                    float m = sum[i] / 24f;
                    // Variance is computed as E[x²] minus m², clamped at zero because float
                    // rounding can make it slightly negative. The pixel's score is the largest
                    // standard deviation among luma and the three channels.
                    float s = Mathf.Sqrt(Mathf.Max(0, sumSq[i] / 24f - m * m));
                    for (int ch = 0; ch < 3; ch++)
                    {
                        float mc = sumC[i * 3 + ch] / 24f;
                        s = Mathf.Max(s, Mathf.Sqrt(Mathf.Max(0, sqC[i * 3 + ch] / 24f - mc * mc)));
                    }
                    std[i] = s; sorted[i] = s;
                    meanStd += s;
                    // The thresholds are in 0–255 units: a standard deviation over 2 or over 5
                    // counts as visible flicker.
                    if (s > 2f) over2++;
                    if (s > 5f) over5++;
                }
                System.Array.Sort(sorted);
                var heat = new Color32[n];
                for (int i = 0; i < n; i++)
                {
                    // Pixels with a standard deviation under 1 show the first frame dimmed to 35%.
                    // Others go from yellow at 1 to red at 10 or more; for example, 5.5 gives t =
                    // 0.5, halfway between the two.
                    float t = Mathf.Clamp01((std[i] - 1f) / 9f);
                    Color32 dim = new Color32((byte)(first[i].r * 0.35f), (byte)(first[i].g * 0.35f), (byte)(first[i].b * 0.35f), 255);
                    heat[i] = std[i] < 1f ? dim : Color32.Lerp(new Color32(255, 230, 40, 255), new Color32(255, 30, 20, 255), t);
                }
                string tag = vn + "-" + mode.ToString().ToLowerInvariant();
                var img = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
                img.SetPixels32(heat);
                img.Apply();
                File.WriteAllBytes(Path.Combine(_dir, "shimmer-" + tag + "-heat.png"), img.EncodeToPNG());
                Destroy(img);
                var frame = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
                frame.SetPixels32(first);
                frame.Apply();
                File.WriteAllBytes(Path.Combine(_dir, "shimmer-" + tag + "-frame.jpg"), frame.EncodeToJPG(88));
                Destroy(frame);
                var asset = UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset;
                // Records both the requested mode and UpscalerOption.Current, so a row shows when
                // the running upscaler differs from the one asked for.
                rows.Add("    { \"view\": \"" + vn + "\", \"mode\": \"" + mode + "\", \"running\": \"" + UpscalerOption.Current +
                    "\", \"status\": \"" + UpscalerOption.Status.Replace("\"", "'") +
                    "\", \"render_scale\": " + N(asset.renderScale) +
                    ", \"msaa\": " + asset.msaaSampleCount + ", \"frames\": " + 24 + ", \"mean_std\": " + N(meanStd / n, "0.000") +
                    ", \"p99_std\": " + N(sorted[(int)(n * 0.99f)]) + ", \"p999_std\": " + N(sorted[(int)(n * 0.999f)]) +
                    ", \"pct_over2\": " + N(100.0 * over2 / n, "0.000") + ", \"pct_over5\": " + N(100.0 * over5 / n, "0.000") +
                    ", \"mean_frame_diff\": " + N(diffSum / ((n / 4.0) * 23), "0.000") + " }");
                Debug.Log("HOUSEBENCH shimmer " + vn + " " + mode + ": " + rows[rows.Count - 1]);
                // Clears the per-run references so the next view and mode start with a fresh first
                // frame and no previous luma.
                first = null; prev = null;
            }
            // Brings back the saved upscaler setting after the mode sweep.
            UpscalerOption.ApplySaved();
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        /// <summary>
        /// Fills the caller's array in place, since an iterator cannot return a value; the caller
        /// must pass _w*_h entries and yield on this coroutine before reading them.
        /// </summary>
        private IEnumerator MeanFrame(int frames, Color32[] mean)
        {
            int n = _w * _h;
            var sumR = new float[n]; var sumG = new float[n]; var sumB = new float[n];
            for (int f = 0; f < frames; f++)
            {
                yield return null;
                RenderTexture.active = _rt;
                _read.ReadPixels(new Rect(0, 0, _w, _h), 0, 0);
                RenderTexture.active = null;
                Color32[] px = _read.GetPixels32();
                for (int i = 0; i < n; i++) { sumR[i] += px[i].r; sumG[i] += px[i].g; sumB[i] += px[i].b; }
            }
            // Average the reads of the render target, one a frame, into one frame.
            for (int i = 0; i < n; i++)
            {
                // Adding 0.5 before the byte cast rounds to the nearest value instead of
                // truncating.
                mean[i] = new Color32((byte)(sumR[i] / frames + 0.5f), (byte)(sumG[i] / frames + 0.5f), (byte)(sumB[i] / frames + 0.5f), 255);
            }
        }

        private IEnumerator Pop()
        {
            // At each LOD boundary, force the LOD on either side and compare the averaged frames.
            // Save the per-mode before/after boundary frames and a dolly through the crossing as a sheet.
            CityHouses houses = _b.CityRendererRef.Houses;
            if (houses == null || !houses.Active) yield break;
            // Returns the three switch distances for the current field of view, which serve as
            // camera distances for the three boundaries.
            Vector3 th = houses.TransitionDistances(_cam.fieldOfView);
            float[] dist = { th.x, th.y, th.z };
            string[] names = { "LOD0 to LOD1", "LOD1 to LOD2", "LOD2 to culled" };
            var modes = new List<UpscalerOption.Mode> { UpscalerOption.Mode.Off, UpscalerOption.Mode.STP };
            if (UpscalerOption.Available(UpscalerOption.Mode.FSR2, out string why)) modes.Add(UpscalerOption.Mode.FSR2);
            _report.AppendLine("  \"pop\": [");
            var rows = new List<string>();
            for (int k = 0; k < 3; k++)
            {
                foreach (var mode in modes)
                {
                    UpscalerOption.StpRenderScale = 0.75f;
                    UpscalerOption.Apply(mode, false);
                    Aim(20f, 38f, dist[k]);
                    // The census is taken while LOD k is forced, so the count of houses in view
                    // refers to the before frame.
                    houses.ForceLod = k;
                    for (int i = 0; i < 150; i++) yield return null;
                    Color32[] a = new Color32[_w * _h];
                    yield return MeanFrame(12, a);
                    int[] census = houses.LodCensus();
                    houses.ForceLod = k + 1;
                    for (int i = 0; i < 150; i++) yield return null;
                    Color32[] b = new Color32[_w * _h];
                    yield return MeanFrame(12, b);
                    // -1 gives LOD choice back to the normal path before the dolly below.
                    houses.ForceLod = -1;
                    int n = _w * _h;
                    int over8 = 0, over16 = 0;
                    double total = 0;
                    var diff = new Color32[n];
                    for (int i = 0; i < n; i++)
                    {
                        // A pixel's change is its largest absolute channel difference. The image
                        // scales it by 6, so a change of 10 shows as 60, and anything from 43 up
                        // saturates at white.
                        float m = Mathf.Max(Mathf.Abs(a[i].r - b[i].r), Mathf.Max(Mathf.Abs(a[i].g - b[i].g), Mathf.Abs(a[i].b - b[i].b)));
                        total += m;
                        if (m > 8f) over8++;
                        if (m > 16f) over16++;
                        byte v = (byte)Mathf.Min(255, m * 6f);
                        diff[i] = new Color32(v, v, v, 255);
                    }
                    string tag = "pop" + (k + 1) + "-" + mode.ToString().ToLowerInvariant();
                    // One texture is reused for the diff, before and after images, with Apply
                    // before each encode.
                    var img = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
                    img.SetPixels32(diff);
                    img.Apply();
                    File.WriteAllBytes(Path.Combine(_dir, tag + "-diff.png"), img.EncodeToPNG());
                    img.SetPixels32(a);
                    img.Apply();
                    File.WriteAllBytes(Path.Combine(_dir, tag + "-before.jpg"), img.EncodeToJPG(88));
                    img.SetPixels32(b);
                    img.Apply();
                    File.WriteAllBytes(Path.Combine(_dir, tag + "-after.jpg"), img.EncodeToJPG(88));
                    Destroy(img);
                    // Houses in view add up the three LOD counts and leave out the not-drawn
                    // count.
                    rows.Add("    { \"transition\": \"" + names[k] + "\", \"distance_tiles\": " + N(dist[k], "0.0") +
                        ", \"mode\": \"" + mode + "\", \"houses_in_view_before\": " + (census[1] + census[2] + census[3]) +
                        ", \"mean_abs_change\": " + N(total / n, "0.000") +
                        ", \"pct_pixels_changed_over_8\": " + N(100.0 * over8 / n, "0.000") +
                        ", \"pct_pixels_changed_over_16\": " + N(100.0 * over16 / n, "0.000") + " }");
                    Debug.Log("HOUSEBENCH pop " + names[k] + " " + mode + ": " + rows[rows.Count - 1]);
                    // Dolly through the crossing in 16 steps, centre crops laid out as a 4x4 sheet.
                    Aim(20f, 38f, dist[k] * 1.12f);  // just the old-LOD side, so the sequence really crosses
                    for (int i = 0; i < 100; i++) yield return null;
                    var sheet = new Texture2D(_w, _h, TextureFormat.RGB24, false);
                    int cw = _w / 4, ch = _h / 4;
                    for (int i = 0; i < 16; i++)
                    {
                        // i/15 runs from 0 to 1, so the first and last steps land exactly on 1.12
                        // and 0.88 of the distance. At a distance of 100, the camera moves from
                        // 112 to 88 in steps of 1.6.
                        Aim(20f, 38f, Mathf.Lerp(dist[k] * 1.12f, dist[k] * 0.88f, i / 15f));
                        yield return null;
                        RenderTexture.active = _rt;
                        _read.ReadPixels(new Rect(0, 0, _w, _h), 0, 0);
                        RenderTexture.active = null;
                        // Each step copies a centred 480×270 crop. The row index is flipped
                        // because texture rows start at the bottom, which puts steps 0–3 in the
                        // top row of the sheet.
                        sheet.SetPixels((i % 4) * cw, (3 - i / 4) * ch, cw, ch, _read.GetPixels((_w - cw) / 2, (_h - ch) / 2, cw, ch));
                    }
                    sheet.Apply();
                    File.WriteAllBytes(Path.Combine(_dir, tag + "-dolly.jpg"), sheet.EncodeToJPG(90));
                    Destroy(sheet);
                }
            }
            UpscalerOption.ApplySaved();
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        private IEnumerator Zoom()
        {
            // Logarithmic march between 6 and 480 tiles in both directions, 300 frames per direction,
            // sampling luma at every 4th pixel. Measures per-frame change and reports spikes
            // with their distance.
            CityHouses houses = _b.CityRendererRef.Houses;
            // DLSS is not part of this sweep; FSR2 is added only when Available reports it usable.
            var modes = new List<UpscalerOption.Mode> { UpscalerOption.Mode.Off, UpscalerOption.Mode.STP };
            if (UpscalerOption.Available(UpscalerOption.Mode.FSR2, out string why)) modes.Add(UpscalerOption.Mode.FSR2);
            _report.AppendLine("  \"zoom\": [");
            var rows = new List<string>();
            foreach (var mode in modes)
            foreach (int dir in new[] { +1, -1 })
            {
                UpscalerOption.StpRenderScale = 0.75f;
                UpscalerOption.Apply(mode, false);
                // Each direction starts at its own end of the range and waits 150 frames there
                // before sampling.
                Aim(20f, 38f, dir > 0 ? 6f : 480f);
                for (int i = 0; i < 150; i++) yield return null;  // settle the outer start state
                var dist = new float[300];
                var diff = new float[300];
                var census = new int[300][];
                float[] prev = null;
                var csv = new StringBuilder("step,distance,mean_abs_diff,not_drawn,lod0,lod1,lod2\n");
                for (int i = 0; i < 300; i++)
                {
                    // t runs 0→1 when zooming out and 1→0 when zooming in. Distance 6·80^t spans 6
                    // to 480 on a log scale; for example, step 149 zooming out gives t ≈ 0.498,
                    // about 53 tiles.
                    float t = (dir > 0 ? i : 299 - i) / 299f;
                    dist[i] = 6f * Mathf.Pow(80f, t);
                    Aim(20f, 38f, dist[i]);
                    yield return null;
                    float[] luma = Luma(4);
                    // diff[0] stays 0, because the first step has no previous frame to compare
                    // with.
                    if (prev != null)
                    {
                        double total = 0;
                        for (int p = 0; p < luma.Length; p++) total += Mathf.Abs(luma[p] - prev[p]);
                        diff[i] = (float)(total / luma.Length);
                    }
                    prev = luma;
                    census[i] = houses != null && houses.Active ? houses.LodCensus() : new int[] { 0, 0, 0, 0 };
                    csv.AppendLine(i + "," + N(dist[i], "0.0") + "," + N(diff[i], "0.000") + "," + census[i][0] + "," + census[i][1] + "," + census[i][2] + "," + census[i][3]);
                }
                // For example, STP zooming out writes zoom-stp-in-to-out.csv.
                File.WriteAllText(Path.Combine(_dir, "zoom-" + mode.ToString().ToLowerInvariant() + (dir > 0 ? "-in-to-out" : "-out-to-in") + ".csv"), csv.ToString());
                // Spike ratio vs the median of the diffs in a ±6-step window excluding the frame
                // itself; top 6 spikes plus the largest change (at least 20) of each LOD's house count.
                var ratio = new float[300];
                var before = new List<float>();
                // Starting at 7 and stopping before 293 keeps the ±6 window within steps 1–298, so
                // the always-zero diff[0] never enters a median.
                for (int i = 7; i < 293; i++)
                {
                    before.Clear();
                    for (int o = -6; o <= 6; o++) if (o != 0) before.Add(diff[i + o]);
                    before.Sort();
                    // The window holds 12 values, so index 6 is the upper of the two middle
                    // values. The 0.001 floor avoids dividing by zero in still stretches.
                    ratio[i] = diff[i] / Mathf.Max(0.001f, before[before.Count / 2]);
                }
                var order = new List<int>();
                for (int i = 7; i < 293; i++) order.Add(i);
                // Sorts in descending order of ratio, so the first six indexes are the strongest
                // spikes.
                order.Sort((a, b) => ratio[b].CompareTo(ratio[a]));
                var spikes = new List<string>();
                for (int i = 0; i < 6 && i < order.Count; i++)
                    spikes.Add("{ \"distance\": " + N(dist[order[i]], "0.0") + ", \"ratio\": " + N(ratio[order[i]], "0.00") + ", \"diff\": " + N(diff[order[i]], "0.000") + " }");
                var counts = new List<string>();
                // Census slots 1–3 hold LOD0–LOD2, so the reported lod is slot minus one; the
                // not-drawn slot is not scanned.
                for (int lod = 1; lod <= 3; lod++)
                {
                    int biggest = 0, at = -1;
                    for (int i = 1; i < 300; i++)
                    {
                        int delta = Mathf.Abs(census[i][lod] - census[i - 1][lod]);
                        if (delta > biggest) { biggest = delta; at = i; }
                    }
                    // Only the largest step-to-step change is kept, and only if it reaches at
                    // least 20 houses.
                    if (at > 0 && biggest >= 20) counts.Add("{ \"lod\": " + (lod - 1) + ", \"largest_count_change\": " + biggest +
                        ", \"at_distance\": " + N(dist[at], "0.0") + " }");
                }
                double mean = 0;
                // The mean leaves out step 0, which has no diff, and so divides by the 299 real
                // differences.
                for (int i = 1; i < 300; i++) mean += diff[i];
                mean /= 299;
                rows.Add("    { \"mode\": \"" + mode + "\", \"direction\": \"" + (dir > 0 ? "in to out" : "out to in") +
                    "\", \"steps\": " + 300 + ", \"mean_abs_diff\": " + N(mean, "0.000") + ", \"worst_spikes\": [" + string.Join(", ", spikes) + "], \"lod_count_changes\": [" + string.Join(", ", counts) + "] }");
                Debug.Log("HOUSEBENCH zoom " + mode + " " + (dir > 0 ? "in to out" : "out to in") + ": " + rows[rows.Count - 1]);
                prev = null;
            }
            // Brings back the saved upscaler setting after all modes and directions have run.
            UpscalerOption.ApplySaved();
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }
    }
}
