/*
 * Runs a scripted play-mode benchmark against one civic station and writes a JSON report. Run
 * takes over the region camera and redirects it into an off-screen render texture, pauses the
 * simulation, picks the station or a map spot, then runs the requested passes in the order given.
 * Each pass aims the camera through Aim and waits fixed frame counts for the image to settle. It
 * reads pixels back through Grab or ReadPixels, appends a JSON fragment to the shared _report
 * builder, and writes images or CSVs into _dir. The report is closed and saved only after every
 * pass has run, so each fragment must end with a comma. Shimmer, Pop and Zoom force upscaler modes
 * and restore the saved setting at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using CitySim.Buildings;
using CitySim.Simulation.Cities;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering.Universal;

namespace CitySim.CityPlay
{
    // Play-mode benchmark for a civic station: frame cost, memory, shimmer, LOD pop and zoom sweeps, written as a JSON
    // report in civicbench/ alongside PNG/JPG/CSV evidence.
    public sealed class CivicBench : MonoBehaviour
    {
        /// <summary>
        /// Invariant culture keeps '.' as the decimal point in the JSON and CSV output whatever the
        /// machine locale is.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Formats under invariant culture with a two-decimal default, e.g. 3.14159 becomes "3.14";
        /// callers pass "0.000" or "0.0" for other precisions.
        /// </summary>
        private static string N(double v, string f = "0.00") { return v.ToString(f, Inv); }

        private Bootstrap _b;
        private Camera _cam;
        private RenderTexture _rt;
        private Texture2D _read;
        /// <summary>
        /// Capture size shared by the render texture, the readback texture, ROI clamping and all
        /// pixel indexing, where pixel i is at x = i % _w, y = i / _w.
        /// </summary>
        private readonly int _w = 1920, _h = 1080;
        private string _dir;
        private string _tag;
        /// <summary>
        /// World point the camera orbits, set once in Run from the station transform or from
        /// FindStationSpot.
        /// </summary>
        private Vector3 _spot;
        /// <summary>
        /// Stays null when no active station exists; Pop and Zoom then do nothing, and output names
        /// use "block" instead of the spec key.
        /// </summary>
        private BuildingInstance _station;
        private CivicSpec _spec = CivicSpec.F3;
        private readonly StringBuilder _report = new StringBuilder();
        /// <summary>
        /// Each entry is yaw, pitch and distance in the order Aim takes them. Shimmer looks four of
        /// them up by key, so a renamed key makes Find return a pair with a null array there.
        /// </summary>
        private readonly List<KeyValuePair<string, float[]>> _views = new List<KeyValuePair<string, float[]>>
        {
            new KeyValuePair<string, float[]>("street10", new[] { 180f, 14f, 10f }),
            new KeyValuePair<string, float[]>("close22", new[] { 200f, 30f, 22f }),
            new KeyValuePair<string, float[]>("mid60", new[] { 200f, 36f, 60f }),
            new KeyValuePair<string, float[]>("far150", new[] { 200f, 42f, 150f }),
            new KeyValuePair<string, float[]>("over300", new[] { 200f, 50f, 300f }),
            new KeyValuePair<string, float[]>("plot700", new[] { 0f, 55f, 700f }),
        };

        /// <summary>
        /// `what` lists passes joined by '+', e.g. "cost+pop"; unknown names are skipped without
        /// output. `tag` both selects the civic spec, falling back to F3 when ByKey yields null,
        /// and prefixes the report file name.
        /// </summary>
        public IEnumerator Run(Bootstrap b, string what, string tag)
        {
            _b = b;
            _cam = b.RegionCamera;
           _tag = tag;
            _spec = CivicSpec.ByKey(tag) ?? CivicSpec.F3;
            var civic = b.CityRendererRef != null ? b.CityRendererRef.Civic : null;
            var g = b.Game;
            // The output folder sits one level above Application.dataPath and is created if
            // missing; existing files with the same names are overwritten.
            _dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "civicbench"));
            System.IO.Directory.CreateDirectory(_dir);
            // With vsync off and no frame cap, the frame times in Cost follow render cost rather
            // than the display refresh.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // Speed 0 stops the simulation so consecutive captured frames differ only through
            // rendering.
            g.SetSpeed(0);
            // The camera renders into this 24-bit-depth sRGB target without MSAA, so Grab reads
            // exactly what the camera drew; _read matches its size for ReadPixels.
            _rt = new RenderTexture(_w, _h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = 1 };
            _cam.targetTexture = _rt;
            _read = new Texture2D(_w, _h, TextureFormat.RGB24, false);
            // Stations are taken only from an active civic renderer; otherwise the empty list
            // sends the code to the map search below.
            var stations = civic != null && civic.Active ? civic.Stations(_spec) : new List<KeyValuePair<Vector2Int, BuildingInstance>>();
            if (stations.Count > 0)
            {
                _station = stations[0].Value;
                _spot = _station.transform.position;
            }
            else
            {
                // Without a placed station the camera is still aimed at where one would stand, but
                // _station stays null.
                _spot = FindStationSpot(g);
            }
            // Opens the JSON object. The header ends with a comma because each pass appends its
            // own keys and the closing "end" entry comes last.
            _report.AppendLine("{ \"date\": \"" + System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'") + "\","
                + " \"gpu\": \"" + SystemInfo.graphicsDeviceName + "\", \"api\": \"" + SystemInfo.graphicsDeviceType + "\","
                + " \"unity\": \"" + Application.unityVersion + "\", \"cpu\": \"" + SystemInfo.processorType.Trim() + "\","
                + " \"resolution\": \"" + _w + "x" + _h + "\", \"civic\": \"" + _spec.Key + "\", \"civic_active\": " + (_station != null ? "true" : "false") + ","
                + " \"stations\": " + stations.Count + ", \"play_mode\": true,");
            // Two frames pass so the new render target and paused state are in effect before any
            // pass starts.
            yield return null;
            yield return null;
            // Passes run in the listed order; naming a pass twice runs it twice and appends a
            // duplicate key.
            foreach (var what2 in what.Split('+'))
            {
                // Yielding the nested enumerator makes the Unity coroutine run that pass to
                // completion before the next name is checked.
                if (what2 == "cost") yield return Cost();
                else if (what2 == "mem") yield return Mem();
                else if (what2 == "shimmer") yield return Shimmer();
                else if (what2 == "pop") yield return Pop();
                else if (what2 == "zoom") yield return Zoom();
            }
            // The camera is returned to screen output before the report is written.
            _cam.targetTexture = null;
            _report.AppendLine("  \"end\": true }");
            // For example, tag "f3" with what "cost+mem" and a station gives "civicbench-f3-" plus
            // the spec key plus "-cost-mem.json".
            var name = "civicbench-" + tag + "-" + (_station != null ? _spec.Key : "block") + "-" + what.Replace('+', '-') + ".json";
            System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, name), _report.ToString());
            Debug.Log("CIVICBENCH written: " + System.IO.Path.Combine(_dir, name));
            _rt.Release();
        }

        /// <summary>
        /// Scans cells in index order and returns the first anchor cell of the spec's kind in world
        /// space; the fixed point is used only when none matches.
        /// </summary>
        private Vector3 FindStationSpot(CityGame g)
        {
            var map = g.Sim.Map;
            for (int i = 0; i < map.Kind.Length; i++)
            {
                if (map.Kind[i] != _spec.Kind || !map.IsAnchor(i)) continue;
                // The cell index splits into column lx and row lz with map.Size cells per row, and
                // the row then has 2 subtracted.
                int lx = i % map.Size, lz = i / map.Size - 2;
                // World x grows from g.X0 with the column while world z falls from g.Z1 with the
                // row, each offset 1.5 tiles into the cell.
                float wx = g.X0 + lx + 1.5f, wz = g.Z1 - lz - 1.5f;
                // Height comes from the terrain field so the point sits on the ground.
                return new Vector3(wx, g.Field.HeightAt(wx, wz, false), wz);
            }
            // Fallback point when the map holds no matching anchor; its height is 0.
            return new Vector3(620f, 0f, 204f);
        }

        private void Aim(float yaw, float pitch, float dist)
        {
            // The orbit target uses the current ground height at the spot plus 0.1 rather than
            // _spot.y.
            _b.SetView(yaw, pitch, dist, new Vector3(_spot.x, _b.GroundHeightAt(_spot.x, _spot.z) + 0.1f, _spot.z));
        }

        // The station's projected screen rectangle over the eight corners of its footprint box and height, not a named station view.
        // A corner behind the camera falls back to the full frame.
        private RectInt Roi()
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 picks x at ±1.7 and bit 2 picks z at ±1.7. Bit 1 picks the bottom at -0.1
                // or the top at HeightM / 16 + 0.05. For example, i = 5 (binary 101) is the +x,
                // bottom, +z corner.
                var p = _spot + new Vector3((i & 1) == 0 ? -1.7f : 1.7f, (i & 2) == 0 ? -0.1f : _spec.HeightM / 16f + 0.05f, (i & 4) == 0 ? -1.7f : 1.7f);
                Vector3 s = _cam.WorldToScreenPoint(p);
                if (s.z <= 0f) return new RectInt(0, 0, _w, _h);
                minX = Mathf.Min(minX, s.x); maxX = Mathf.Max(maxX, s.x);
                minY = Mathf.Min(minY, s.y); maxY = Mathf.Max(maxY, s.y);
            }
            // Clamping keeps the rect inside the frame and at least one pixel wide and tall. For
            // example, minX -40 and maxX -10 give x0 0 and x1 1.
            int x0 = Mathf.Clamp((int)minX, 0, _w - 1), x1 = Mathf.Clamp((int)maxX, x0 + 1, _w);
            int y0 = Mathf.Clamp((int)minY, 0, _h - 1), y1 = Mathf.Clamp((int)maxY, y0 + 1, _h);
            return new RectInt(x0, y0, x1 - x0, y1 - y0);
        }

        // Rendered pixels, not staged RTHandle state, through the same camera/target/pipeline path as the captures.
        private Color32[] Grab()
        {
            // ReadPixels copies from the active render texture, so _rt is made active only for the
            // copy.
            RenderTexture.active = _rt;
            _read.ReadPixels(new Rect(0, 0, _w, _h), 0, 0);
            RenderTexture.active = null;
            // Rows come bottom first, _w pixels each, which matches the bottom-up screen y used by
            // Roi.
            return _read.GetPixels32();
        }

        private string Stats()
        {
            return "\"batches\": -1";
        }

        // A fixed warmed render window after each deterministic camera change, then a fixed frame-batch timer.
        private IEnumerator Cost()
        {
            // Each view gets 90 untimed frames after the camera move, then 200 timed ones.
            int frames = 200;
            _report.AppendLine("  \"cost\": [");
            var rows = new List<string>();
            foreach (var kv in _views)
            {
                Aim(kv.Value[0], kv.Value[1], kv.Value[2]);
                for (int i = 0; i < 90; i++) yield return null;
                var t = new List<float>(frames);
                for (int i = 0; i < frames; i++)
                {
                    yield return null;
                    // Unscaled delta time in milliseconds, so Time.timeScale has no effect on the
                    // measurement.
                    t.Add(Time.unscaledDeltaTime * 1000f);
                }
                // Ascending order turns percentiles into direct indices: with 200 frames p95 is
                // t[190], p99 is t[198] and worst is t[199].
                t.Sort();
                double sum = 0;
                foreach (var v in t) sum += v;
                // -2 in the row means there was no station to query.
                int stLod = _station != null ? _station.VisibleLod() : -2;
                rows.Add("    { \"view\": \"" + kv.Key + "\", \"frames\": " + frames + ", \"avg_ms\": " + N(sum / t.Count) + ", \"p95_ms\": " + N(t[(int)(t.Count * 0.95)]) + ", \"p99_ms\": " + N(t[(int)(t.Count * 0.99)]) + ", \"worst_ms\": " + N(t[t.Count - 1]) + ", \"station_lod_drawn\": " + stLod + ", " + Stats() + " }");
                Debug.Log("CIVICBENCH cost " + kv.Key + ": " + rows[rows.Count - 1]);
            }
            // Rows are joined with ",\n" and the array closes with a trailing comma for the next
            // section.
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        // Texture memory as Unity reports it, plus the runtime size of the civic package's maps and LOD meshes.
        private IEnumerator Mem()
        {
            // Without a civic package only the global texture figures are written.
            var pkg = (_b.CityRendererRef != null && _b.CityRendererRef.Civic != null) ? _b.CityRendererRef.Civic.PackageFor(_spec) : null;
            yield return null;
            var s = new StringBuilder("  \"memory\": { ");
            // Bytes are divided by 1048576 (1024 × 1024) to give MiB.
            s.Append("\"texture_current_mib\": " + N(Texture.currentTextureMemory / 1048576.0) + ", ");
            s.Append("\"texture_desired_mib\": " + N(Texture.desiredTextureMemory / 1048576.0) + ", ");
            s.Append("\"texture_total_mib\": " + N(Texture.totalTextureMemory / 1048576.0) + ", ");
            s.Append("\"streaming_textures\": " + Texture.streamingTextureCount + ", ");
            s.Append("\"graphics_memory_mb\": " + SystemInfo.graphicsMemorySize);
            if (pkg != null)
            {
                long maps = 0;
                var rows = new List<string>();
                // Each of the four material slots is read; a slot without a Texture2D adds no row
                // and nothing to the total.
                foreach (var prop in new[] { "_BaseMap", "_MaskMap", "_EmissionMap", "_NormalMap" })
                {
                    var t = pkg.Material.GetTexture(prop) as Texture2D;
                    if (t == null) continue;
                    long bytes = Profiler.GetRuntimeMemorySizeLong(t);
                    maps += bytes;
                    rows.Add("{ \"map\": \"" + prop + "\", \"size\": \"" + t.width + "x" + t.height + "\", \"format\": \"" + t.format + "\", \"mips\": " + t.mipmapCount + ", \"mib\": " + N(bytes / 1048576.0, "0.000") + " }");
                }
                long mesh = 0;
                // Sums the runtime size of the first three entries of pkg.Lods.
                for (int l = 0; l < 3; l++) mesh += Profiler.GetRuntimeMemorySizeLong(pkg.Lods[l]);
                s.Append(", \"civic_maps\": [" + string.Join(", ", rows) + "], \"civic_maps_total_mib\": " + N(maps / 1048576.0, "0.000"));
                s.Append(", \"civic_meshes_mib_readable_all_lods\": " + N(mesh / 1048576.0, "0.000") + ", \"civic_materials\": 1, \"f3_shader\": \"" + pkg.Material.shader.name + "\"");
            }
            s.Append(" },");
            _report.AppendLine(s.ToString());
        }

        // 24 stationary frames per view and mode. Each pixel's largest luminance or per-channel deviation is reported over
        // the station ROI and the whole frame, with a heat sheet and the first frame as images.
        private IEnumerator Shimmer()
        {
            // Off is the unupscaled control and STP renders at 0.75; FSR2 and DLSS are added only where available,
            // otherwise the reason is logged.
            var modes = new List<UpscalerOption.Mode> { UpscalerOption.Mode.Off, UpscalerOption.Mode.STP };
            string why;
            if (UpscalerOption.Available(UpscalerOption.Mode.FSR2, out why)) modes.Add(UpscalerOption.Mode.FSR2); else Debug.Log("CIVICBENCH shimmer: FSR2 unavailable: " + why);
            if (UpscalerOption.Available(UpscalerOption.Mode.DLSS, out why)) modes.Add(UpscalerOption.Mode.DLSS); else Debug.Log("CIVICBENCH shimmer: DLSS unavailable: " + why);
            _report.AppendLine("  \"shimmer\": [");
            var rows = new List<string>();
            foreach (var vn in new[] { "street10", "close22", "mid60", "far150" })
            foreach (var mode in modes)
            {
                // The view's yaw, pitch and distance come from the shared _views list by key.
                var view = _views.Find(x => x.Key == vn).Value;
                // The scale is set before every Apply so STP runs at 0.75 whatever an earlier pass
                // left.
                UpscalerOption.StpRenderScale = 0.75f;
                UpscalerOption.Apply(mode, false);
                Aim(view[0], view[1], view[2]);
                // 180 frames pass after the mode and camera change before any pixel is measured.
                for (int i = 0; i < 180; i++) yield return null;
                // The ROI is computed once per view and mode because the camera stays still while
                // frames are sampled.
                var roi = Roi();
                int n = _w * _h;
                // These are per-pixel running sums and sums of squares for luminance and each
                // channel. At 1920×1080 they take about 66 MB of floats per view and mode.
                var sum = new float[n]; var sumSq = new float[n]; var sumC = new float[n * 3]; var sqC = new float[n * 3];
                Color32[] first = null;
                for (int f = 0; f < 24; f++)
                {
                    yield return null;
                    var px = Grab();
                    // The heat sheet below treats `first` as a display image, so it must be byte-copied before this frame is reused.
                    if (first == null) first = (Color32[])px.Clone();
                    for (int i = 0; i < n; i++)
                    {
                        // Rec. 709 luma weights applied to 0–255 channels, so lum also spans
                        // 0–255.
                        float lum = 0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b;
                        sum[i] += lum; sumSq[i] += lum * lum;
                        sumC[i * 3] += px[i].r; sumC[i * 3 + 1] += px[i].g; sumC[i * 3 + 2] += px[i].b;
                        sqC[i * 3] += px[i].r * px[i].r; sqC[i * 3 + 1] += px[i].g * px[i].g; sqC[i * 3 + 2] += px[i].b * px[i].b;
                    }
                }
                double roiSum = 0, frameSum = 0;
                int roiN = 0, roiOver2 = 0, roiOver5 = 0, frameOver5 = 0;
                var heat = new Color32[n];
                for (int i = 0; i < n; i++)
                {
                    // Standard deviation is sqrt(E[x²] − mean²), floored at 0 against float
                    // rounding, then raised to the largest channel deviation. For example, a grey
                    // pixel at 100 for 12 frames and 110 for 12 frames gives sd 5, which is not
                    // counted as over 5 because the test is strict.
                    float lm = sum[i] / 24f, sd = Mathf.Sqrt(Mathf.Max(0f, sumSq[i] / 24f - lm * lm));
                    for (int c = 0; c < 3; c++)
                    {
                        float cm = sumC[i * 3 + c] / 24f;
                        sd = Mathf.Max(sd, Mathf.Sqrt(Mathf.Max(0f, sqC[i * 3 + c] / 24f - cm * cm)));
                    }
                    frameSum += sd;
                    if (sd > 5f) frameOver5++;
                    int x = i % _w, y = i / _w;
                    if (x >= roi.x && x < roi.xMax && y >= roi.y && y < roi.yMax)
                    {
                        roiN++; roiSum += sd;
                        if (sd > 2f) roiOver2++;
                        if (sd > 5f) roiOver5++;
                    }
                    // Pixels with sd below 1 show the first frame dimmed to 35%. From sd 1 upward
                    // the colour runs from yellow to red, reaching full red at sd 10; sd 5.5 gives
                    // t = 0.5.
                    float t = Mathf.Clamp01((sd - 1f) / 9f);
                    heat[i] = sd < 1f
                        ? new Color32((byte)(first[i].r * 0.35f), (byte)(first[i].g * 0.35f), (byte)(first[i].b * 0.35f), 255)
                        : Color32.Lerp(new Color32(255, 230, 40, 255), new Color32(255, 30, 20, 255), t);
                }
                // For example, "street10-stp-" followed by the spec key, or "-block" without a
                // station.
                var tag = vn + "-" + mode.ToString().ToLowerInvariant() + "-" + (_station != null ? _spec.Key : "block");
                var heatTex = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
                heatTex.SetPixels32(heat); heatTex.Apply();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(_dir, "shimmer-" + tag + "-heat.png"), heatTex.EncodeToPNG());
                // Each temporary texture is destroyed right after encoding.
                Object.Destroy(heatTex);
                var baseTex = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
                baseTex.SetPixels32(first); baseTex.Apply();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(_dir, "shimmer-" + tag + "-frame.jpg"), baseTex.EncodeToJPG(88));
                Object.Destroy(baseTex);
                // Render scale and MSAA are read from the active URP asset after Apply, so the row
                // records what the mode actually set.
                var r = UniversalRenderPipeline.asset;
                rows.Add("    { \"view\": \"" + vn + "\", \"mode\": \"" + mode + "\", \"running\": \"" + UpscalerOption.Current + "\", \"render_scale\": " + N(r.renderScale) + ", \"msaa\": " + r.msaaSampleCount + ", \"frames\": " + 24 + ", \"roi_pixels\": " + roiN + ", \"roi_mean_std\": " + N(roiSum / System.Math.Max(1, roiN), "0.000") + ", \"roi_pct_over2\": " + N(100.0 * roiOver2 / System.Math.Max(1, roiN), "0.000") + ", \"roi_pct_over5\": " + N(100.0 * roiOver5 / System.Math.Max(1, roiN), "0.000") + ", \"frame_mean_std\": " + N(frameSum / n, "0.000") + ", \"frame_pct_over5\": " + N(100.0 * frameOver5 / n, "0.000") + " }");
                Debug.Log("CIVICBENCH shimmer " + vn + " " + mode + ": " + rows[rows.Count - 1]);
            }
            // Restores the saved upscaler setting after the forced modes.
            UpscalerOption.ApplySaved();
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        /// <summary>
        /// Averages the next `frames` grabs per channel into the caller's array, which must hold _w
        /// * _h entries. Adding 0.5 before the byte cast rounds: a sum of 1205 over 12 frames gives
        /// 100.42 + 0.5, stored as 100.
        /// </summary>
        private IEnumerator MeanFrame(int frames, Color32[] mean)
        {
            int n = _w * _h;
            var sum = new float[n * 3];
            for (int f = 0; f < frames; f++)
            {
                yield return null;
                var px = Grab();
                for (int i = 0; i < n; i++) { sum[i * 3] += px[i].r; sum[i * 3 + 1] += px[i].g; sum[i * 3 + 2] += px[i].b; }
            }
            for (int i = 0; i < n; i++)
                mean[i] = new Color32((byte)(sum[i * 3] / frames + 0.5f), (byte)(sum[i * 3 + 1] / frames + 0.5f), (byte)(sum[i * 3 + 2] / frames + 0.5f), 255);
        }

        // Screen-height transition fraction -> camera distance for the current field of view and LOD bias.
        private float[] SwitchDistances()
        {
            // Needs a non-null _station carrying a LODGroup with at least three LODs.
            var grp = _station.GetComponent<LODGroup>();
            var lods = grp.GetLODs();
            float bounds = grp.size;
            var d = new float[3];
            for (int i = 0; i < 3; i++)
                d[i] = bounds * 0.5f / (lods[i].screenRelativeTransitionHeight * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad)) * QualitySettings.lodBias;
            return d;
        }

        // At each switch distance the LOD is forced on either side of the transition and the averaged frames are compared.
        // The diff counts changed pixels above 8/255 over the projected building ROI, with a whole-frame figure alongside;
        // before/after/diff images and a dolly sheet are written for inspection.
        private IEnumerator Pop()
        {
            // Without a station the pass writes nothing, not even the switch-distance keys.
            if (_station == null) yield break;
            var grp = _station.GetComponent<LODGroup>();
            var at = SwitchDistances();
            var names = new[] { "LOD0 to LOD1", "LOD1 to LOD2", "LOD2 to culled" };
            var modes = new List<UpscalerOption.Mode> { UpscalerOption.Mode.Off, UpscalerOption.Mode.STP };
            if (UpscalerOption.Available(UpscalerOption.Mode.FSR2, out var why)) modes.Add(UpscalerOption.Mode.FSR2);
            // Switch distances, group size, field of view and LOD bias go out as separate keys
            // ahead of the pop array.
            _report.AppendLine("  \"switch_distances_tiles\": [" + N(at[0], "0.0") + ", " + N(at[1], "0.0") + ", " + N(at[2], "0.0") + "],"
                + " \"lodgroup_size_tiles\": " + N(grp.size, "0.000") + ", \"fov\": " + N(_cam.fieldOfView, "0.0") + ", \"lod_bias\": " + N(QualitySettings.lodBias) + ",");
            _report.AppendLine("  \"pop\": [");
            var rows = new List<string>();
            // Each of the three transitions is measured under every available mode.
            for (int k = 0; k < 3; k++)
                foreach (var mode in modes)
                {
                    UpscalerOption.StpRenderScale = 0.75f;
                    UpscalerOption.Apply(mode, false);
                    Aim(200f, 36f, at[k]);
                    // LOD k and then k + 1 are forced with the camera unchanged, so the difference
                    // comes from the LOD swap alone.
                    grp.ForceLOD(k);
                    for (int i = 0; i < 150; i++) yield return null;
                    var roi = Roi();
                    var cruiseBefore = new Color32[_w * _h];
                    // Each side is an average of 12 frames, which damps temporal noise from the
                    // upscaler in the comparison.
                    yield return MeanFrame(12, cruiseBefore);
                    grp.ForceLOD(k + 1);
                    for (int i = 0; i < 150; i++) yield return null;
                    var cruiseAfter = new Color32[_w * _h];
                    yield return MeanFrame(12, cruiseAfter);
                    // -1 hands LOD selection back to the group before the dolly below.
                    grp.ForceLOD(-1);
                    int n = _w * _h;
                    int roiN = 0, over8 = 0, over16 = 0, frameOver8 = 0;
                    double mean = 0;
                    var diff = new Color32[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Change is the largest absolute channel difference, from 0 to 255.
                        float m = Mathf.Max(Mathf.Abs(cruiseBefore[i].r - cruiseAfter[i].r),
                               Mathf.Max(Mathf.Abs(cruiseBefore[i].g - cruiseAfter[i].g), Mathf.Abs(cruiseBefore[i].b - cruiseAfter[i].b)));
                        if (m > 8f) frameOver8++;
                        int x = i % _w, y = i / _w;
                        if (x >= roi.x && x < roi.xMax && y >= roi.y && y < roi.yMax)
                        {
                            roiN++; mean += m;
                            if (m > 8f) over8++;
                            if (m > 16f) over16++;
                        }
                        // The diff image is amplified six times and saturates from about m 42.5
                        // upward; m 10 shows as grey 60.
                        byte v = (byte)Mathf.Min(255f, m * 6f);
                        diff[i] = new Color32(v, v, v, 255);
                    }
                    var tag = "pop" + (k + 1) + "-" + mode.ToString().ToLowerInvariant();
                    // One texture is reused to encode the diff, before and after images in turn.
                    var tex = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
                    tex.SetPixels32(diff); tex.Apply();
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(_dir, tag + "-diff.png"), tex.EncodeToPNG());
                    tex.SetPixels32(cruiseBefore); tex.Apply();
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(_dir, tag + "-before.jpg"), tex.EncodeToJPG(88));
                    tex.SetPixels32(cruiseAfter); tex.Apply();
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(_dir, tag + "-after.jpg"), tex.EncodeToJPG(88));
                    Object.Destroy(tex);
                    rows.Add("    { \"transition\": \"" + names[k] + "\", \"distance_tiles\": " + N(at[k], "0.0") + ", \"mode\": \"" + mode + "\", \"roi\": \"" + roi.width + "x" + roi.height + "\", \"roi_mean_abs_change\": " + N(mean / System.Math.Max(1, roiN), "0.000") + ", \"roi_pct_changed_over_8\": " + N(100.0 * over8 / System.Math.Max(1, roiN), "0.000") + ", \"roi_pct_changed_over_16\": " + N(100.0 * over16 / System.Math.Max(1, roiN), "0.000") + ", \"frame_pct_changed_over_8\": " + N(100.0 * frameOver8 / n, "0.0000") + " }");
                    Debug.Log("CIVICBENCH pop " + names[k] + " " + mode + ": " + rows[rows.Count - 1]);
                    // Start 12 percent beyond the switch distance, then dolly to 12 percent inside it over 16 frames; a crop
                    // around the ROI centre of each frame goes into a 4x4 sheet.
                    Aim(200f, 36f, at[k] * 1.12f);
                    for (int i = 0; i < 100; i++) yield return null;
                    // Sixteen 480×270 crops in a 4×4 grid fill 1920×1080 exactly.
                    var sheet = new Texture2D(1920, 1080, TextureFormat.RGB24, false);
                    for (int i = 0; i < 16; i++)
                    {
                        // Distance steps linearly from 1.12 to 0.88 times the switch distance,
                        // with i / 15 reaching 1 on the last frame.
                        Aim(200f, 36f, Mathf.Lerp(at[k] * 1.12f, at[k] * 0.88f, i / 15f));
                        yield return null;
                        var r = Roi();
                        // The crop is centred on the ROI centre and clamped so the 480×270 window
                        // stays inside the frame.
                        int cx = Mathf.Clamp(r.x + r.width / 2 - 240, 0, _w - 480), cy = Mathf.Clamp(r.y + r.height / 2 - 135, 0, _h - 270);
                        RenderTexture.active = _rt;
                        _read.ReadPixels(new Rect(0, 0, _w, _h), 0, 0);
                        RenderTexture.active = null;
                        // Texture rows count from the bottom, so (3 - i / 4) puts frame 0 at the
                        // top-left and frame 15 at the bottom-right.
                        sheet.SetPixels((i % 4) * 480, (3 - i / 4) * 270, 480, 270, _read.GetPixels(cx, cy, 480, 270));
                    }
                    sheet.Apply();
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(_dir, tag + "-dolly.jpg"), sheet.EncodeToJPG(90));
                    Object.Destroy(sheet);
                }
            UpscalerOption.ApplySaved();
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }

        // 300 steps of a geometric ramp between 8 and 1300 tiles, in both directions for each mode. Each step's ROI
        // inter-frame difference is ranked against the median of its twelve neighbours; LOD changes are listed separately.
        private IEnumerator Zoom()
        {
            if (_station == null) yield break;
            var modes = new List<UpscalerOption.Mode> { UpscalerOption.Mode.Off, UpscalerOption.Mode.STP };
            if (UpscalerOption.Available(UpscalerOption.Mode.FSR2, out var why)) modes.Add(UpscalerOption.Mode.FSR2);
            _report.AppendLine("  \"zoom\": [");
            var rows = new List<string>();
            foreach (var mode in modes)
                foreach (var dir in new[] { 1, -1 })
                {
                    UpscalerOption.StpRenderScale = 0.75f;
                    UpscalerOption.Apply(mode, false);
                    // Each direction starts at its own end of the ramp and gets 150 settling
                    // frames before the sweep.
                    Aim(200f, 36f, dir > 0 ? 8f : 1300f);
                    for (int i = 0; i < 150; i++) yield return null;
                    const int steps = 300;
                    var dist = new float[steps]; var diff = new float[steps]; var lodAt = new int[steps];
                    Color32[] prev = null;
                    var csv = new StringBuilder("step,distance,roi_mean_abs_diff,lod\n");
                    for (int i = 0; i < steps; i++)
                    {
                        // dir 1 walks t up (near to far), dir -1 walks it down; dist[i] always
                        // holds the distance actually used at step i.
                        float t = dir > 0 ? i : (steps - 1 - i);
                        // Geometric ramp from 8 at t 0 to 1300 at t 299; each step multiplies
                        // distance by about 1.017.
                        dist[i] = 8f * Mathf.Pow(1300f / 8f, t / (steps - 1));
                        Aim(200f, 36f, dist[i]);
                        yield return null;
                        var r = Roi();
                        var px = Grab();
                        lodAt[i] = _station.VisibleLod();
                        // Step 0 has no previous frame, so diff[0] stays 0.
                        if (prev != null)
                        {
                            double sum = 0; int nn = 0;
                            // Every second pixel in both axes is sampled; the total is divided by
                            // the sample count and by 3 for a per-channel mean.
                            for (int y = r.y; y < r.yMax; y += 2)
                                for (int x = r.x; x < r.xMax; x += 2)
                                {
                                    int idx = y * _w + x;
                                    sum += Mathf.Abs(px[idx].r - prev[idx].r) + Mathf.Abs(px[idx].g - prev[idx].g) + Mathf.Abs(px[idx].b - prev[idx].b);
                                    nn++;
                                }
                            diff[i] = (float)(sum / System.Math.Max(1, nn) / 3.0);
                        }
                        prev = px;
                        csv.AppendLine(i + "," + N(dist[i], "0.0") + "," + N(diff[i], "0.000") + "," + lodAt[i]);
                    }
                    System.IO.File.WriteAllText(System.IO.Path.Combine(_dir, "zoom-" + mode.ToString().ToLowerInvariant() + (dir > 0 ? "-in-to-out" : "-out-to-in") + ".csv"), csv.ToString());
                    var ratio = new float[steps];
                    var local = new List<float>();
                    // Steps 7 to 292 are ranked so all twelve neighbours exist. The median is
                    // local[6], the upper of the two middle values.
                    for (int i = 7; i < steps - 7; i++)
                    {
                        local.Clear();
                        for (int k = -6; k <= 6; k++)
                            if (k != 0) local.Add(diff[i + k]);
                        local.Sort();
                        // The 0.001 floor avoids division by zero on flat stretches; diff 3
                        // against a median of 0.5 gives ratio 6.
                        ratio[i] = diff[i] / Mathf.Max(0.001f, local[local.Count / 2]);
                    }
                    var order = new List<int>();
                    for (int i = 7; i < steps - 7; i++) order.Add(i);
                    // Sorted by ratio descending; the six highest are reported.
                    order.Sort((a, b) => ratio[b].CompareTo(ratio[a]));
                    var worst = new List<string>();
                    for (int k = 0; k < 6 && k < order.Count; k++)
                        worst.Add("{ \"distance\": " + N(dist[order[k]], "0.0") + ", \"ratio\": " + N(ratio[order[k]], "0.00") + ", \"diff\": " + N(diff[order[k]], "0.000") + ", \"lod\": " + lodAt[order[k]] + " }");
                    var crossings = new List<string>();
                    // A crossing is recorded at each step whose visible LOD differs from the step
                    // before.
                    for (int i = 1; i < steps; i++)
                        if (lodAt[i] != lodAt[i - 1])
                            crossings.Add("{ \"at_distance\": " + N(dist[i], "0.0") + ", \"from\": " + lodAt[i - 1] + ", \"to\": " + lodAt[i] + " }");
                    double roiSum = 0;
                    // The mean covers steps 1 to 299 and leaves out step 0's zero.
                    for (int i = 1; i < steps; i++) roiSum += diff[i];
                    roiSum /= steps - 1;
                    rows.Add("    { \"mode\": \"" + mode + "\", \"direction\": \"" + (dir > 0 ? "in to out" : "out to in") + "\", \"steps\": " + steps + ", \"mean_abs_diff_in_rect\": " + N(roiSum, "0.000") + ", \"worst_spikes\": [" + string.Join(", ", worst) + "], \"lod_changes\": [" + string.Join(", ", crossings) + "] }");
                    Debug.Log("CIVICBENCH zoom " + mode + " " + (dir > 0 ? "in to out" : "out to in") + ": " + rows[rows.Count - 1]);
                    // Cleared so the next direction does not compare against the last frame of
                    // this one.
                    prev = null;
                }
            UpscalerOption.ApplySaved();
            _report.AppendLine(string.Join(",\n", rows) + "\n  ],");
        }
    }
}
