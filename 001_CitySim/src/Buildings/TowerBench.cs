/*
 * Measures how the city's towers render under different upscaler settings and writes the results
 * as JSON, CSV and PNG files into an output folder. Start waits for the scene and reads settings
 * through Arg, which checks launch arguments first and towerbench.txt second. It then either hands
 * over to one special sweep (Pop, Detail, Shimmer or Transition) or runs the default frame-time
 * bench over every mode, day/night setting and camera view. Each run switches the upscaler with
 * UpscalerOption.Apply, may pin tower LODs with LODGroup.ForceLOD and captures the screen. When it
 * finishes, it releases the forced LODs, restores the saved upscaler with ApplySaved and, unless
 * told otherwise, quits. Rows gather in _rows and are joined into one report at the end, so a
 * session produces a single result set.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>Performance and image measurements for the tower upscaling work. -towerbench.</summary>
    public sealed class TowerBench : MonoBehaviour
    {
        /// <summary>
        /// The scene whose towers, views, orbit camera, night blend and building packages every
        /// routine reads; it has to be assigned before Start runs.
        /// </summary>
        public TowerProofScene Scene;
        /// <summary>
        /// One JSON object per measured case, added by Detail, Shimmer or the default bench and
        /// joined into the "rows" array of the final report. Nothing clears it, which is why each
        /// session ends after one report.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _rows = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Frames sampled per view in the default bench. Start overwrites it from -benchframes and
        /// clamps it to 30..2000 before any sweep starts, and Shimmer derives its own frame count
        /// from it.
        /// </summary>
        private int _frames = 240;
        /// <summary>
        /// Output folder. Each routine replaces it with its own default under builds/ unless
        /// -benchout is given, in which case every routine writes to that folder.
        /// </summary>
        private string _dir;
        /// <summary>
        /// Whether to quit after writing results; it is set from -benchquit, whose default "1"
        /// makes quitting the normal ending.
        /// </summary>
        private bool _quit;

        /// <summary>
        /// Counts triangles for each of the three LODs of a package as the index count of submesh 0
        /// divided by three, plus the same for that LOD's glass mesh when the package has glass.
        /// For example, 36000 indices on LOD0 and 600 on glass LOD0 give 12000 + 200 = 12200. Only
        /// submesh 0 is counted, and the package needs at least three LOD meshes, and three glass
        /// meshes when GlassLods is set.
        /// </summary>
        private static int[] TrianglesPerLod(BuildingPackage p)
        {
            int[] t = new int[3];
            // The casts are needed because GetIndexCount returns an unsigned integer.
            for (int i = 0; i < 3; i++)
                t[i] = (int)(p.Lods[i].GetIndexCount(0) / 3) + (p.GlassLods != null ? (int)(p.GlassLods[i].GetIndexCount(0) / 3) : 0);
            return t;
        }

        /// <summary>
        /// Gives the counts for the scene's main package, used by the single-package branch of
        /// PackageNote.
        /// </summary>
        private int[] TrianglesPerLod() { return TrianglesPerLod(Scene.Package); }

        /// <summary>
        /// Builds the one-line package description placed in every report. When the scene holds
        /// more than one mixed package, it lists each package's per-LOD counts, but the LOD
        /// transition thresholds are still taken from Scene.Package.
        /// </summary>
        private string PackageNote()
        {
            // A Mixed array that is null or has one entry falls through to the single-package
            // description.
            if (Scene.Mixed != null && Scene.Mixed.Length > 1)
            {
                var sb = new System.Collections.Generic.List<string>();
                foreach (var p in Scene.Mixed)
                {
                    int[] pt = TrianglesPerLod(p);
                    sb.Add(p.MeshName + " " + pt[0] + " / " + pt[1] + " / " + pt[2]);
                }
                // Thresholds print with up to three decimals and always a dot separator, so 0.25
                // gives "0.25" and 0.1 gives "0.1" on any machine culture.
                return "mixed block of " + string.Join("; ", sb) + " triangles per LOD as imported, no glass, LOD transitions "
                     + string.Join(" / ", System.Array.ConvertAll(Scene.Package.LodTransitions,
                           x => x.ToString("0.###", CultureInfo.InvariantCulture)));
            }
            var pk = Scene.Package;
            int[] t = TrianglesPerLod();
            // The glass remark only describes what TrianglesPerLod already did: when GlassLods is
            // set, the glass triangles are already inside these three counts.
            return pk.MeshName + ", triangles per LOD as imported " + t[0] + " / " + t[1] + " / " + t[2]
                 + (pk.GlassLods != null ? " including the optional glass (drawn, provisional transparent material)" : ", no glass")
                 + ", LOD transitions "
                 + string.Join(" / ", System.Array.ConvertAll(pk.LodTransitions,
                       x => x.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Decides whether the bench runs at all. It returns true when the exact argument
        /// -towerbench is on the command line or when a towerbench.txt setting comes back non-null,
        /// so the settings file alone is enough to start a run.
        /// </summary>
        public static bool Wanted()
        {
            return System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-towerbench") >= 0
                || Bootstrap.FileSetting("towerbench.txt") != null;
        }

        /// <summary>
        /// Turns a list such as "off, STP,fsr" into modes, ignoring case and spaces. Unknown names
        /// are dropped silently, "fsr" is an alias of "fsr2", and a repeated name gives a repeated
        /// entry. Null or empty text uses the fallback list, so an empty -benchmodes in Shimmer
        /// means off, STP and FSR2.
        /// </summary>
        private static System.Collections.Generic.List<UpscalerOption.Mode> ParseModes(string text, string fallback)
        {
            var modes = new System.Collections.Generic.List<UpscalerOption.Mode>();
            foreach (var m in (string.IsNullOrEmpty(text) ? fallback : text).Split(new[]{','}, System.StringSplitOptions.RemoveEmptyEntries))
                switch (m.Trim().ToLowerInvariant())
                {
                    case "off": modes.Add(UpscalerOption.Mode.Off); break;
                    case "stp": modes.Add(UpscalerOption.Mode.STP); break;
                    case "dlss": modes.Add(UpscalerOption.Mode.DLSS); break;
                    case "fsr2": case "fsr": modes.Add(UpscalerOption.Mode.FSR2); break;
                }
            return modes;
        }

        /// <summary>Detail comparison: the same towers drawn at each forced LOD, natively and through STP.
        /// Runs through -benchdetail.</summary>
        private IEnumerator Detail()
        {
            // Files go to -benchout or to builds/tower-detail two levels above
            // Application.dataPath.
            _dir = Arg("-benchout", Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "builds", "tower-detail")));
            Directory.CreateDirectory(_dir);
            var inv = CultureInfo.InvariantCulture;

            // Views and LODs arrive as comma lists. Entries that are not integers are skipped, so
            // "2,x,3" gives views 2 and 3.
            var views = new System.Collections.Generic.List<int>();
            foreach (var v in Arg("-benchviews", "2,3").Split(','))
                if (int.TryParse(v.Trim(), out int vv)) views.Add(vv);

            var lods = new System.Collections.Generic.List<int>();
            foreach (var v in Arg("-benchlods", "0,1,2").Split(','))
                if (int.TryParse(v.Trim(), out int ll)) lods.Add(ll);

            // Three fixed runs: native rendering, STP at full scale, and STP at 75 percent of the
            // output resolution.
            var runs = new[]{
                new { Mode = UpscalerOption.Mode.Off, Scale = 1.00f },
                new { Mode = UpscalerOption.Mode.STP, Scale = 1.00f },
                new { Mode = UpscalerOption.Mode.STP, Scale = 0.75f }
            };

            // Towers without an LODGroup cannot be forced and are left out. This is why
            // towers_forced reports groups.Count rather than the tower count.
            var groups = new System.Collections.Generic.List<LODGroup>();
            foreach (var t in Scene.Towers)
            {
                var g = t.GetComponent<LODGroup>();
                if (g != null) groups.Add(g);
            }

            foreach (var run in runs)
            {
                UpscalerOption.StpRenderScale = run.Scale;
                UpscalerOption.Apply(run.Mode, false);
                // Three frames pass after the mode switch before the pipeline asset is read for
                // the row.
                yield return null; yield return null; yield return null;
                var asset = UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset;
                // Gives the tag used in file names: "off", "stp100" or "stp075". Comparing against
                // 0.999 instead of 1 keeps float rounding from picking the wrong tag.
                string tag = run.Mode == UpscalerOption.Mode.Off ? "off" : "stp" + (run.Scale >= 0.999f ? "100" : "075");

                foreach (int view in views)
                {
                    foreach (int lod in lods)
                    {
                        // Each case starts from full day, then sets the view and the forced LOD,
                        // and waits 90 frames for the image to settle before the still capture.
                        Scene.SetNight(0f);
                        Scene.View(view);
                        foreach (var g in groups) g.ForceLOD(lod);
                        for (int i = 0; i < 90; i++) yield return null;
                        string shot = "detail-" + tag + "-view" + view + "-lod" + lod;
                        var shots = new System.Collections.Generic.List<string>();
                        shots.Add(shot + "-still.png");
                        // CaptureScreenshot saves the image at the end of the frame, so a frame is
                        // yielded before the camera starts moving.
                        ScreenCapture.CaptureScreenshot(Path.Combine(_dir, shot + "-still.png"));
                        yield return null;
                        var cam = Scene.Orbit;
                        // Saves the camera pose so the sweep can be measured from it and undone
                        // afterwards.
                        float yaw = cam.Yaw, pitch = cam.Pitch, dist = cam.Distance;
                        var target = cam.Target;
                        // A slow yaw sweep of a quarter degree per frame, with a capture every 16 frames.
                        for (int step = 1; step <= 48; step++)
                        {
                            // Yaw is set from the saved pose on every step rather than added up,
                            // so it ends exactly 12 degrees off after step 48. Captures fall at 4,
                            // 8 and 12 degrees, in files named ...-move16.png, ...-move32.png and
                            // ...-move48.png.
                            cam.SnapTo(target, yaw + 0.25f * step, pitch, dist);
                            yield return null;
                            if (step % 16 == 0)
                            {
                                string m = shot + "-move" + step + ".png";
                                shots.Add(m);
                                ScreenCapture.CaptureScreenshot(Path.Combine(_dir, m));
                                yield return null;
                            }
                        }
                        // Puts the camera back to the pose it had before the sweep.
                        cam.SnapTo(target, yaw, pitch, dist);

                        // The internal size is the output size times the requested scale, so
                        // 3840x2160 at 0.75 gives 2880x1620. "running" shows
                        // UpscalerOption.Current, which can differ from the requested mode. The
                        // asset fields print null when there is no URP asset.
                        _rows.Add("    { \"upscaler\": \"" + run.Mode + "\", \"requested_scale\": "
                                  + run.Scale.ToString("0.00", inv)
                                  + ", \"running\": \"" + UpscalerOption.Current + "\", \"asset_render_scale\": "
                                  + (asset != null ? asset.renderScale.ToString("0.00", inv) : "null")
                                  + ", \"asset_msaa\": " + (asset != null ? asset.msaaSampleCount.ToString() : "null")
                                  + ", \"output\": \"" + Screen.width + "x" + Screen.height + "\""
                                  + ", \"internal\": \"" + Mathf.RoundToInt(Screen.width * run.Scale) + "x" + Mathf.RoundToInt(Screen.height * run.Scale) + "\""
                                  + ", \"fov_vertical\": " + cam.Cam.fieldOfView.ToString("0.0", inv)
                                  + ", \"lod_bias\": " + QualitySettings.lodBias.ToString("0.00", inv)
                                  + ", \"view\": " + view + ", \"forced_lod\": " + lod + ", \"towers_forced\": " + groups.Count
                                  + ", \"yaw\": " + yaw.ToString("0.0", inv) + ", \"pitch\": " + pitch.ToString("0.0", inv)
                                  + ", \"distance\": " + dist.ToString("0.0", inv)
                                  + ", \"move\": \"" + 0.25f.ToString("0.00", inv) + " deg yaw per frame for " + 48 + " frames\""
                                  + ", \"captures\": [\"" + string.Join("\", \"", shots) + "\"] }");
                    }
                }
            }
            // ForceLOD(-1) returns every group to automatic LOD selection, and ApplySaved restores
            // the stored upscaler choice.
            foreach (var g in groups) g.ForceLOD(-1);
            UpscalerOption.ApplySaved();

            var wsb = new System.Text.StringBuilder();
            // The UTC timestamp and invariant number formats keep the report identical in layout
            // across machine locales.
            wsb.Append("{\n  \"date\": \"" + System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'") + "\",\n"
                     + "  \"gpu\": \"" + SystemInfo.graphicsDeviceName + "\", \"api\": \"" + SystemInfo.graphicsDeviceType
                     + "\", \"unity\": \"" + Application.unityVersion + "\", \"editor\": " + (Application.isEditor ? "true" : "false") + ",\n"
                     + "  \"note\": \"forced LOD through LODGroup.ForceLOD on every tower, so the LOD drawn is known by construction; "
                     + "Off = native with MSAA 4; internal size is output times the requested scale\",\n"
                     + "  \"rows\": [\n" + string.Join(",\n", _rows) + "\n  ]\n}\n");
            File.WriteAllText(Path.Combine(_dir, "tower-detail.json"), wsb.ToString());
            Debug.Log("Tower detail comparison written to " + _dir);
            if (_quit) Application.Quit();
        }

        /// <summary>Black/white shimmer measurement over the guideline views: the display's own luminance map
        /// and how much it moves. Unlike a PNG difference map this is done at
        /// output resolution, because at 96 pixels per tower and under a pixel of detail the interesting
        /// signal sits entirely above the internal Nyquist limit. Runs only through -benchshimmer.</summary>
        private IEnumerator Shimmer()
        {
            // Defaults are builds/tower-shimmer and views 2, 3 and 4.
            _dir = Arg("-benchout", Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "builds", "tower-shimmer")));
            Directory.CreateDirectory(_dir);
            var inv = CultureInfo.InvariantCulture;
            var views = new System.Collections.Generic.List<int>();
            foreach (var v in Arg("-benchviews", "2,3,4").Split(','))
                if (int.TryParse(v.Trim(), out int vv)) views.Add(vv);
            var lods = new System.Collections.Generic.List<int>();
            foreach (var v in Arg("-benchlods", "0,1,2").Split(','))
                if (int.TryParse(v.Trim(), out int ll)) lods.Add(ll);
            // Gives the number of frames per case. Start has already clamped _frames to 30..2000,
            // so N ends up between 30 and 60; the default 240 gives 60.
            int N = Mathf.Clamp(_frames, 6, 60);
            var modes = ParseModes(Arg("-benchmodes", ""), "off,stp,fsr2");
            var groups = new System.Collections.Generic.List<LODGroup>();
            foreach (var t in Scene.Towers) { var g = t.GetComponent<LODGroup>(); if (g != null) groups.Add(g); }
            // STP is measured at scales 1 and 0.75, and every other mode only once, with
            // StpRenderScale reset to 1.
            foreach (var mode in modes)
                foreach (var scale in (mode == UpscalerOption.Mode.STP ? new[] { 1f, 0.75f } : new[] { 1f }))
                {
                    UpscalerOption.StpRenderScale = scale;
                    UpscalerOption.Apply(mode, false);
                    yield return null; yield return null; yield return null;
                    var asset = UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset;
                    // Tags come out as, for example, "off", "fsr2", "stp100" or "stp075".
                    string tag = mode.ToString().ToLowerInvariant() + (mode == UpscalerOption.Mode.STP ? (scale >= 0.999f ? "100" : "075") : "");
                    foreach (int view in views)
                        foreach (int lod in lods)
                        {
                            Scene.SetNight(0f);
                            Scene.View(view);
                            foreach (var g in groups) g.ForceLOD(lod);
                            for (int i = 0; i < 90; i++) yield return null;
                            // Per-pixel running sums of luminance and of its square, allocated on
                            // the first captured frame to that frame's pixel count.
                            double[] sum = null, sum2 = null;
                            int W = 0, H = 0;
                            for (int i = 0; i < N; i++)
                            {
                                // Waiting for the end of the frame makes the capture hold the
                                // finished image. The texture is destroyed right after its pixels
                                // are read, so N captures do not pile up textures.
                                yield return new WaitForEndOfFrame();
                                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                                var px = tex.GetPixels32();
                                W = tex.width; H = tex.height;
                                Object.Destroy(tex);
                                if (sum == null) { sum = new double[px.Length]; sum2 = new double[px.Length]; }
                                for (int k = 0; k < px.Length; k++)
                                {
                                    // Uses Rec. 709 luma weights on the 0..255 channel bytes as
                                    // stored. Pure green at 255, for example, gives about 182.4.
                                    double l = 0.2126 * px[k].r + 0.7152 * px[k].g + 0.0722 * px[k].b;
                                    sum[k] += l; sum2[k] += l * l;
                                }
                            }
                            int over2 = 0, over8 = 0; double total = 0;
                            // The standard-deviation map image is written only for the first view
                            // in the list, once per mode, scale and LOD.
                            Color32[] sdmap = (view == views[0]) ? new Color32[sum.Length] : null;
                            for (int k = 0; k < sum.Length; k++)
                            {
                                double mean = sum[k] / N;
                                // Variance is the mean of squares minus the square of the mean;
                                // Max(0, ...) stops small negative rounding results from reaching
                                // Sqrt. For two frames with values 100 and 104, the mean is 102,
                                // the mean of squares is 10408, the variance is 4 and sd is 2,
                                // which the strict "> 2" does not count.
                                double sd = System.Math.Sqrt(System.Math.Max(0, sum2[k] / N - mean * mean));
                                total += sd;
                                if (sd > 2) over2++;
                                if (sd > 8) over8++;
                                if (sdmap != null)
                                {
                                    // Map brightness is sd times 16, clamped: sd 2 gives 32, sd 8
                                    // gives 128, and sd 16 or more saturates at 255.
                                    byte v = (byte)Mathf.Clamp((int)(sd * 16), 0, 255);
                                    sdmap[k] = new Color32(v, v, v, 255);
                                }
                            }
                            string name = "shimmer-" + tag + "-view" + view + "-lod" + lod;
                            string mapFile = "";
                            if (sdmap != null)
                            {
                                // The map has the capture's size, and SetPixels32 takes pixels in
                                // the same order GetPixels32 gave them, so the map lines up with
                                // the screen.
                                var img = new Texture2D(W, H, TextureFormat.RGBA32, false);
                                img.SetPixels32(sdmap);
                                img.Apply();
                                File.WriteAllBytes(Path.Combine(_dir, name + "-stdmap.png"), img.EncodeToPNG());
                                Object.Destroy(img);
                                mapFile = name + "-stdmap.png";
                            }
                            _rows.Add("    { \"upscaler\": \"" + mode + "\", \"requested_scale\": " + scale.ToString("0.00", inv)
                                     + ", \"running\": \"" + UpscalerOption.Current + "\", \"asset_render_scale\": "
                                     + (asset != null ? asset.renderScale.ToString("0.00", inv) : "null")
                                     + ", \"asset_msaa\": " + (asset != null ? asset.msaaSampleCount.ToString() : "null")
                                     + ", \"output\": \"" + W + "x" + H + "\"" + ", \"view\": " + view + ", \"forced_lod\": " + lod
                                     + ", \"frames\": " + N + ", \"camera_distance\": " + Scene.Orbit.Distance.ToString("0.0", inv)
                                     + ", \"mean_temporal_sd_all_pixels\": " + (total/sum.Length).ToString("0.0000", inv)
                                     + ", \"pixels_sd_over_2\": " + over2 + ", \"pixels_sd_over_8\": " + over8
                                     + ", \"sd_map\": \"" + mapFile + "\" }");
                            // Dropping the arrays makes the next case allocate fresh ones sized to
                            // its own capture.
                            sum = null; sum2 = null;
                        }
                }
            foreach (var g in groups) g.ForceLOD(-1);
            UpscalerOption.ApplySaved();
            var sb = new System.Text.StringBuilder();
            // Unlike Detail, this report also carries the package note and the frame count used.
            sb.Append("{\n  \"date\": \"" + System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'") + "\",\n"
                     + "  \"gpu\": \"" + SystemInfo.graphicsDeviceName + "\", \"api\": \"" + SystemInfo.graphicsDeviceType
                     + "\", \"unity\": \"" + Application.unityVersion + "\", \"editor\": " + (Application.isEditor ? "true" : "false") + ",\n"
                     + "  \"package\": \"" + PackageNote() + "\",\n"
                     + "  \"note\": \"static camera, " + N + " consecutive frames per row, luminance 0..255; "
                     + "sd = temporal standard deviation of a pixel; Off = native with MSAA 4\",\n"
                     + "  \"rows\": [\n" + string.Join(",\n", _rows) + "\n  ]\n}\n");
            File.WriteAllText(Path.Combine(_dir, "tower-shimmer.json"), sb.ToString());
            Debug.Log("Tower shimmer measurement written to " + _dir);
            if (_quit) Application.Quit();
        }

        /// <summary>Pairs of discrete LODs alternately drawn over each other with the camera creeping toward
        /// the towers, to see at which distance the transition replaces itself. Runs only through
        /// -benchpop, never in a normal bench session.</summary>
        private IEnumerator Pop()
        {
            // Defaults are builds/tower-pop and a sweep from 25 to 150 tiles in 96 steps.
            _dir = Arg("-benchout", Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "builds", "tower-pop")));
            Directory.CreateDirectory(_dir);
            var inv = CultureInfo.InvariantCulture;
            float from = 25f, to = 150f;
            int steps = 96;
            // When an argument is absent, Arg returns the default text, so the parses yield 25,
            // 150 and 96.
            float.TryParse(Arg("-benchfrom", "25"), NumberStyles.Float, inv, out from);
            float.TryParse(Arg("-benchto", "150"), NumberStyles.Float, inv, out to);
            int.TryParse(Arg("-benchsteps", "96"), out steps);
            // Only native rendering is measured here, so the upscaler takes no part in the
            // comparison.
            UpscalerOption.Apply(UpscalerOption.Mode.Off, false);
            yield return null; yield return null; yield return null;
            // Only the first tower is forced and aimed at, with the target 0.4 units above its
            // position. Scene.Towers must hold at least one tower, and that tower needs an
            // LODGroup.
            var t0 = Scene.Towers[0];
            var lg = t0.GetComponent<LODGroup>();
            var target = t0.transform.position + new Vector3(0f, 0.4f, 0f);
            Scene.SetNight(0f);
            // Runs two pairs, LOD0 against LOD1 and LOD1 against LOD2, and writes one CSV for
            // each.
            foreach (var pair in new[]{ new[]{0,1}, new[]{1,2} })
            {
                var csv = new System.Text.StringBuilder("distance_tiles,mean_abs_luminance_diff_centre,pixels_over_8,pixels_over_32,pixels_over_1\n");
                // i runs from 0 to steps inclusive, giving steps + 1 rows. The default gives
                // distances 25, about 26.302, and so on up to 150, in steps of 125/96.
                for (int i = 0; i <= steps; i++)
                {
                    float d = Mathf.Lerp(from, to, i / (float)steps);
                    var frames = new float[2][];
                    int w = 0, h = 0;
                    // Both LODs are drawn at the same distance. The plain yield renders a frame
                    // with the newly forced LOD, and the end-of-frame wait makes the capture hold
                    // that finished frame.
                    for (int k = 0; k < 2; k++)
                    {
                        lg.ForceLOD(pair[k]);
                        // Yaw 212 and pitch 22 stay fixed, so distance is the only thing that
                        // changes along the sweep.
                        Scene.Orbit.SnapTo(target, 212f, 22f, d);
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        var tex = ScreenCapture.CaptureScreenshotAsTexture();
                        var px = tex.GetPixels32();
                        w = tex.width; h = tex.height;
                        Object.Destroy(tex);
                        // Takes a 640x360 crop around the screen centre, so the output must be at
                        // least that large. At 1920x1080, x runs over 640..1279 and y over
                        // 360..719.
                        int cx0 = w / 2 - 320, cx1 = w / 2 + 320, cy0 = h / 2 - 180, cy1 = h / 2 + 180;
                        var l = new float[(cx1 - cx0) * (cy1 - cy0)];
                        int n = 0;
                        for (int y = cy0; y < cy1; y++)
                            for (int x = cx0; x < cx1; x++)
                            {
                                // Indexes the pixels row-major as y * w + x. Both frames of a pair
                                // use the same indexing, so the row order of GetPixels32 does not
                                // affect the difference.
                                var p = px[y * w + x];
                                l[n++] = 0.2126f * p.r + 0.7152f * p.g + 0.0722f * p.b;
                            }
                        frames[k] = l;
                    }
                    // For each step, measures the mean absolute luminance difference and counts
                    // pixels above 1, 8 and 32. The CSV writes them in the order over 8, over 32,
                    // over 1, matching its header.
                    double sum = 0; int o8 = 0, o32 = 0, o1 = 0;
                    for (int k = 0; k < frames[0].Length; k++)
                    {
                        float diff = Mathf.Abs(frames[0][k] - frames[1][k]);
                        sum += diff;
                        if (diff > 1f) o1++;
                        if (diff > 8f) o8++;
                        if (diff > 32f) o32++;
                    }
                    csv.Append(d.ToString("0.000", inv) + "," + (sum / frames[0].Length).ToString("0.0000", inv)
                               + "," + o8 + "," + o32 + "," + o1 + "\n");
                }
                // Writes pop-lod0-lod1.csv and pop-lod1-lod2.csv.
                File.WriteAllText(Path.Combine(_dir, "pop-lod" + pair[0] + "-lod" + pair[1] + ".csv"), csv.ToString());
            }
            lg.ForceLOD(-1);
            UpscalerOption.ApplySaved();
            // The info file records the range and step count as actually parsed, next to the
            // package note.
            File.WriteAllText(Path.Combine(_dir, "pop-info.txt"),
                "gpu " + SystemInfo.graphicsDeviceName + ", output " + Screen.width + "x" + Screen.height + ", "
                + PackageNote() + ", from " + from + " to " + to + " tiles in " + steps + " steps, centre crop 640 x 360, native MSAA 4\n");
            Debug.Log("Tower pop sweep written to " + _dir);
            if (_quit) Application.Quit();
        }

        /// <summary>Approach sweep at each forced LOD and upscaling setting, native MSAA, with the frame time of
        /// every rendered frame so a 150% run anywhere has a ready comparison. Runs through -benchtransition.</summary>
        private IEnumerator Transition()
        {
            // Defaults are builds/tower-transition and 500 frames from 25 to 150 tiles.
            _dir = Arg("-benchout", Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "builds", "tower-transition")));
            Directory.CreateDirectory(_dir);
            var inv = CultureInfo.InvariantCulture;
            float from = 25f, to = 150f;
            int steps = 500;
            float.TryParse(Arg("-benchfrom", "25"), NumberStyles.Float, inv, out from);
            float.TryParse(Arg("-benchto", "150"), NumberStyles.Float, inv, out to);
            int.TryParse(Arg("-benchsteps", "500"), out steps);
            // LOD configurations to run. -1 means automatic selection through ForceLOD(-1) and
            // appears as "auto" in the file name.
            var cfgs = new System.Collections.Generic.List<int>();
            foreach (var c in Arg("-benchlods", "-1,1,2").Split(','))
                if (int.TryParse(c.Trim(), out int x)) cfgs.Add(x);
            // Modes default to off and STP, and STP always runs at full scale here.
            var modes = ParseModes(Arg("-benchmodes", ""), "off,stp");
            var t0 = Scene.Towers[0];
            var lg = t0.GetComponent<LODGroup>();
            var target = t0.transform.position + new Vector3(0f, 0.4f, 0f);
            foreach (var mode in modes)
            {
                UpscalerOption.StpRenderScale = 1f;
                UpscalerOption.Apply(mode, false);
                yield return null; yield return null; yield return null;
                foreach (int cfg in cfgs)
                {
                    lg.ForceLOD(cfg);
                    Scene.SetNight(0f);
                    var csv = new System.Text.StringBuilder("frame,distance_tiles,visible_lod,frame_ms,mean_abs_luminance_change_centre\n");
                    float[] prev = null;
                    int f = 0, fh = 0;
                    // The first 60 iterations hold the camera at the start distance, because
                    // Max(0, i) keeps t at 0. They are not written to the CSV but still fill prev.
                    // Dividing by steps - 1 makes the last frame, i = steps - 1, land exactly on
                    // the end distance; the default steps are 125/499, about 0.2505 tiles each.
                    for (int i = -60; i < steps; i++)
                    {
                        float d = Mathf.Lerp(from, to, Mathf.Max(0, i) / (float)(steps - 1));
                        Scene.Orbit.SnapTo(target, 212f, 22f, d);
                        // The camera moves one step per rendered frame, so the approach speed
                        // follows the frame rate rather than time.
                        yield return new WaitForEndOfFrame();
                        float ms = Time.unscaledDeltaTime * 1000f;
                        var tex = ScreenCapture.CaptureScreenshotAsTexture();
                        var px = tex.GetPixels32();
                        // fh holds the capture width and f the height; the crop and indexing below
                        // use them that way.
                        fh = tex.width; f = tex.height;
                        Object.Destroy(tex);
                        int cx0 = fh / 2 - 320, cx1 = fh / 2 + 320, cy0 = f / 2 - 180, cy1 = f / 2 + 180;
                        var l = new float[(cx1 - cx0) * (cy1 - cy0)];
                        int n = 0;
                        for (int y = cy0; y < cy1; y++)
                            for (int x = cx0; x < cx1; x++)
                            {
                                var p = px[y * fh + x];
                                l[n++] = 0.2126f * p.r + 0.7152f * p.g + 0.0722f * p.b;
                            }
                        double d2 = 0;
                        // Measures the change against the previous frame's crop. The very first
                        // frame has no predecessor and reports 0, but that frame falls in the
                        // unwritten warm-up.
                        if (prev != null)
                        {
                            for (int k = 0; k < l.Length; k++) d2 += Mathf.Abs(l[k] - prev[k]);
                            d2 /= l.Length;
                        }
                        prev = l;
                        // Rows are numbered 0..steps-1, and visible_lod is whatever the first
                        // tower reports for that frame.
                        if (i >= 0)
                            csv.Append(i + "," + d.ToString("0.000", inv) + "," + t0.VisibleLod() + "," + ms.ToString("0.00", inv)
                                       + "," + d2.ToString("0.0000", inv) + "\n");
                    }
                    // Writes names such as transition-stp-lodauto.csv or transition-off-lod1.csv.
                    File.WriteAllText(Path.Combine(_dir, "transition-" + mode.ToString().ToLowerInvariant() + "-lod" + (cfg < 0 ? "auto" : cfg.ToString()) + ".csv"), csv.ToString());
                    prev = null;
                }
            }
            lg.ForceLOD(-1);
            UpscalerOption.ApplySaved();
            File.WriteAllText(Path.Combine(_dir, "transition-info.txt"),
                "gpu " + SystemInfo.graphicsDeviceName + ", output " + Screen.width + "x" + Screen.height + ", "
                + PackageNote() + ", from "
                + from + " to " + to + " tiles in " + steps + " frames, centre crop 640 x 360, lod bias "
                + QualitySettings.lodBias.ToString("0.00", inv) + "\n");
            Debug.Log("Tower transition sweep written to " + _dir);
            if (_quit) Application.Quit();
        }

        /// <summary>-benchres WIDTHxHEIGHT forces the resolution before anything is measured, so a sweep can
        /// be run at native 4 K instead of at whatever the desktop last used.</summary>
        private IEnumerator Start()
        {
            yield return new WaitForSeconds(1.5f);   // the scene and its views need to be built first
            // Accepts a value such as "3840x2160" in either letter case. Anything that does not
            // split into two integers leaves the resolution untouched.
            var res = Arg("-benchres", "");
            if (res.Length > 0)
            {
                var parts = res.ToLowerInvariant().Split('x');
                if (parts.Length == 2 && int.TryParse(parts[0], out int rw) && int.TryParse(parts[1], out int rh))
                {
                    Screen.SetResolution(rw, rh, FullScreenMode.FullScreenWindow);
                    // Waits 30 frames so the new resolution is in effect before anything is
                    // measured.
                    for (int i = 0; i < 30; i++) yield return null;
                }
            }
            // Sets the default folder for the plain bench. Each special sweep replaces it with its
            // own default.
            _dir = Arg("-benchout", Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "builds", "tower-bench")));
            // A non-numeric value makes TryParse write 0, which the clamp then raises to 30.
            int.TryParse(Arg("-benchframes", "240"), out _frames);
            _frames = Mathf.Clamp(_frames, 30, 2000);
            // Quitting stays on only for the exact text "1"; any other value keeps the application
            // running.
            _quit = Arg("-benchquit", "1") == "1";
            // Hiding the towers gives a baseline without them, for the special sweeps as well as
            // the plain bench.
            if (Arg("-benchhide", "0") == "1")
                foreach (var t in Scene.Towers) t.gameObject.SetActive(false);
            // The special sweeps are checked in the order pop, detail, shimmer, transition, and
            // only the first one set runs. yield return on the nested routine runs it to
            // completion inside this coroutine, and yield break then skips the default bench.
            if (Arg("-benchpop", "0") == "1")
            {
                yield return Pop();
                yield break;
            }
            if (Arg("-benchdetail", "0") == "1")
            {
                yield return Detail();
                yield break;
            }
            if (Arg("-benchshimmer", "0") == "1")
            {
                yield return Shimmer();
                yield break;
            }
            if (Arg("-benchtransition", "0") == "1")
            {
                yield return Transition();
                yield break;
            }
            // -benchscale is applied only when it parses, clamped to 0.5..1, so 0.4 becomes 0.5.
            if (float.TryParse(Arg("-benchscale", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float bs))
                UpscalerOption.StpRenderScale = Mathf.Clamp(bs, 0.5f, 1f);
            Directory.CreateDirectory(_dir);

            // Parses the same way as ParseModes, except that an empty list falls back to
            // UpscalerOption.Requested rather than a fixed list.
            var modes = new System.Collections.Generic.List<UpscalerOption.Mode>();
            foreach (var m in Arg("-benchmodes", "").Split(','))
                switch (m.Trim().ToLowerInvariant())
                {
                    case "off": modes.Add(UpscalerOption.Mode.Off); break;
                    case "stp": modes.Add(UpscalerOption.Mode.STP); break;
                    case "dlss": modes.Add(UpscalerOption.Mode.DLSS); break;
                    case "fsr2": case "fsr": modes.Add(UpscalerOption.Mode.FSR2); break;
                }
            if (modes.Count == 0) modes.Add(UpscalerOption.Requested);

            int forceLod = -1;
            // A negative or unparsable value leaves LOD selection automatic; otherwise every tower
            // with an LODGroup is pinned for the whole bench.
            int.TryParse(Arg("-benchforcelod", "-1"), out forceLod);
            if (forceLod >= 0)
                foreach (var t in Scene.Towers)
                {
                    var lg = t.GetComponent<LODGroup>();
                    if (lg != null) lg.ForceLOD(forceLod);
                }

            var benchViews = new System.Collections.Generic.List<int>();
            foreach (var v in Arg("-benchviews", "1,2,3,4,6").Split(','))
                if (int.TryParse(v.Trim(), out int vv)) benchViews.Add(vv);
            var benchNights = new System.Collections.Generic.List<float>();
            // Any positive integer means full night and zero or a negative means day; non-integers
            // such as 0.5 are skipped.
            foreach (var v in Arg("-benchnights", "0,1").Split(','))
                if (int.TryParse(v.Trim(), out int vv)) benchNights.Add(vv > 0 ? 1f : 0f);
            if (Arg("-benchhide", "0") == "1")
                foreach (var t in Scene.Towers) t.gameObject.SetActive(false);
            string sceneName = "";
            foreach (var mode in modes)
            {
                UpscalerOption.Apply(mode, false);
                yield return null; yield return null; yield return null;
                // Gives labels such as "STP scale 0.75", with "(fell back to Off)" added when the
                // running mode differs from the one requested.
                string modeName = mode + (mode == UpscalerOption.Mode.STP ? " scale " + UpscalerOption.StpRenderScale.ToString("0.00") : "")
                                + (UpscalerOption.Current != mode ? " (fell back to " + UpscalerOption.Current + ")" : "");
                foreach (float night in benchNights)
                {
                    Scene.SetNight(night);
                    foreach (int i in benchViews)
                    {
                        Scene.View(i);
                        for (int w = 0; w < 90; w++) yield return null;   // let the view settle and streaming catch up
                        var times = new System.Collections.Generic.List<float>(_frames);
                        // Each yield is one rendered frame, and the unscaled delta of that frame
                        // is recorded in milliseconds.
                        for (int f = 0; f < _frames; f++)
                        {
                            yield return null;
                            times.Add(Time.unscaledDeltaTime * 1000f);
                        }
                        // Sorting lets percentiles be read by index. With 240 frames, p95 is index
                        // 228, p99 is index 237 and worst is index 239. Min keeps the index in
                        // range, so with 30 frames p99 is index 29.
                        times.Sort();
                        float sum = 0; foreach (var t in times) sum += t;
                        float avg = sum / times.Count;
                        float p95 = times[Mathf.Min(times.Count - 1, (int)(times.Count * 0.95f))];
                        float p99 = times[Mathf.Min(times.Count - 1, (int)(times.Count * 0.99f))];
                        float worst = times[times.Count - 1];

                        // Which LOD each tower settled on this frame, and the triangle load it implies.
                        var lods = new int[4];
                        // lods is indexed by VisibleLod + 1: -1 lands in slot 0 (reported as
                        // culled) and LOD0..2 in slots 1..3, so VisibleLod has to stay within
                        // -1..2.
                        long tris = 0;
                        for (int w = 0; w < Scene.Towers.Count; w++)
                        {
                            int l = Scene.Towers[w].VisibleLod();
                            lods[l + 1]++;
                            // Each tower's triangles come from its own package when TowerPackages
                            // has an entry at that index, and from the main package otherwise; a
                            // tower at -1 adds nothing.
                            if (l >= 0) tris += TrianglesPerLod(w < Scene.TowerPackages.Count ? Scene.TowerPackages[w] : Scene.Package)[l];
                        }

                        // Gives names such as bench-stp-night-view3.png.
                        string shot = "bench-" + mode.ToString().ToLowerInvariant() + "-" + (night > 0.5f ? "night" : "day") + "-view" + i + ".png";
                        ScreenCapture.CaptureScreenshot(Path.Combine(_dir, shot));
                        yield return null;

                        var inv = CultureInfo.InvariantCulture;
                        _rows.Add("    { \"upscaler\": \"" + modeName + "\", \"time\": \"" + (night > 0.5f ? "night" : "day") + "\""
                                 + ", \"view\": " + i + ", \"frames\": " + _frames
                                 + ", \"avg_ms\": " + avg.ToString("0.00", inv) + ", \"avg_fps\": " + (1000f / avg).ToString("0.0", inv)
                                 + ", \"p95_ms\": " + p95.ToString("0.00", inv) + ", \"p99_ms\": " + p99.ToString("0.00", inv)
                                 + ", \"worst_ms\": " + worst.ToString("0.00", inv)
                                 + ", \"forced_lod\": " + forceLod
                                 + ", \"towers_culled\": " + lods[0] + ", \"lod0\": " + lods[1] + ", \"lod1\": " + lods[2] + ", \"lod2\": " + lods[3]
                                 + ", \"triangles_drawn_estimate\": " + tris
                                 + ", \"camera_distance\": " + Scene.Orbit.Distance.ToString("0.0", inv)
                                 + ", \"screenshot\": \"" + shot + "\" }");
                        // After the loops this holds the tower count, which Write puts in the
                        // report's scene field.
                        sceneName = Scene.Towers.Count + " towers";
                    }
                }
            }

            // Restores the stored upscaler before writing, then writes the single report.
            UpscalerOption.ApplySaved();
            Write(sceneName);
            Debug.Log("Tower bench written to " + _dir);
            if (_quit) Application.Quit();
        }

        /// <summary>
        /// Reads a setting from the launch arguments first, taking the argument that follows the
        /// name. A name given as the very last argument has no value after it and is treated as
        /// absent.
        /// </summary>
        private static string Arg(string name, string fallback)
        {
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            // Sweep settings may also be given once in towerbench.txt as key=value lines, for runs that
            // cannot easily add a launch argument and for keeping the settings that produced a result.
            string key = name.StartsWith("-bench") ? name.Substring(6) : name.TrimStart('-');
            switch (key) { case "modes": key = "modes"; break; case "frames": key = "frames"; break;
                           case "out": key = "out"; break; case "quit": key = "quit"; break;
                           case "scale": key = "scale"; break; }
            var text = Bootstrap.FileSetting("towerbench.txt");
            if (text != null)
                foreach (var line in text.Split('\n'))
                {
                    // Each line is trimmed, which also removes a trailing carriage return, and
                    // split only at its first '=', so a value may contain '='. Keys match
                    // case-insensitively, and the first match wins.
                    var kv = line.Trim().Split(new[]{'='}, 2);
                    if (kv.Length == 2 && kv[0].Trim().ToLowerInvariant() == key) return kv[1].Trim();
                }
            return fallback;
        }

        /// <summary>
        /// Writes tower-bench.json with machine, display, build and package details above the
        /// collected rows; it is used only by the default bench path.
        /// </summary>
        private void Write(string sceneName)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{\n  \"date\": \"" + System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'") + "\",\n");
            sb.Append("  \"gpu\": \"" + SystemInfo.graphicsDeviceName + "\", \"api\": \"" + SystemInfo.graphicsDeviceType
                     + "\", \"vram_mb\": " + SystemInfo.graphicsMemorySize + ",\n");
            sb.Append("  \"resolution\": \"" + Screen.width + "x" + Screen.height + "\", \"fullscreen_mode\": \"" + Screen.fullScreenMode
                     + "\", \"vsync_count\": " + QualitySettings.vSyncCount + ", \"target_fps\": " + Application.targetFrameRate + ",\n");
            sb.Append("  \"cpu\": \"" + SystemInfo.processorType + "\", \"cores\": " + SystemInfo.processorCount
                     + ", \"ram_mb\": " + SystemInfo.systemMemorySize + ",\n");
            sb.Append("  \"unity\": \"" + Application.unityVersion + "\", \"editor\": " + (Application.isEditor ? "true" : "false")
                     + ", \"scene\": \"" + sceneName + "\",\n");
            sb.Append("  \"package\": \"" + PackageNote() + "\",\n");
            // States that samples are real frame deltas, so readers know vsync-capped numbers do
            // not show GPU cost.
            sb.Append("  \"note\": \"frame times are real Time.unscaledDeltaTime samples; with vsync on they are capped at the refresh rate, "
                     + "so for GPU cost use a build with F3 uncapped or vsync off\",\n");
            sb.Append("  \"rows\": [\n" + string.Join(",\n", _rows) + "\n  ]\n}\n");
            File.WriteAllText(Path.Combine(_dir, "tower-bench.json"), sb.ToString());
        }
    }
}
