/*
 * Drives the home screen through its stages and records each one: the splash, the island building
 * behind the load bar, the reveal, the hover and the fly-in started by HomeStart, and finally the
 * still overview. The camera renders into an offscreen texture, and SaveComposite turns that into
 * JPEG pictures with the overlays drawn on top, reusing the same rt, rt2 and tex buffers for every
 * picture. Frame times are gathered per stage and summarised by LogoFrameStats, and the fly-in
 * camera pose goes to a CSV file. Words in the token switch picture capture, debug overrides and
 * the optional TextureCheck comparison, and the run ends with Stop.
 */
using System.Collections;
using System.Collections.Generic;
using CitySim;
using CitySim.Hud;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        // Captures the home screen while it plays: the composite pictures, the
        // per-frame times of each stage and the camera's pose during the fly-in,
        // all written to the "shots" folder beside the data path.
        IEnumerator LogoFlyIn(string token)
        {
            // All numbers in the logs and the CSV use the invariant culture, so decimals are
            // written with a dot whatever the machine's locale is.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // GetFullPath resolves the "..", so the folder sits beside the data folder rather than
            // inside it.
            string dir = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "shots"));
            System.IO.Directory.CreateDirectory(dir);
            int W = 1920, H = 1080;
            // The size comes from the token's second colon-separated part, for example
            // "x:1280x720" gives W=1280 and H=720; without that part the pictures stay 1920x1080.
            var tokenParts = token.Split(':');
            if (tokenParts.Length > 1)
            {
                var wh = tokenParts[1].Split('x');
                if (wh.Length == 2) { int.TryParse(wh[0], out W); int.TryParse(wh[1], out H); }
            }
            string tag = W + "x" + H;
            // "nocap" anywhere in the token turns off every picture and keeps only the timing logs
            // and the telemetry file.
            bool cap = !token.Contains("nocap");
            // The logo is given up to 60 frames to appear before the run gives up.
            for (int i = 0; i < 60 && _homeLogo == null; i++) yield return null;
            if (_homeLogo == null) { Debug.LogError("LOGOFLY: no 3D logo"); Stop(); yield break; }
            if (token.Contains("nobackdrop"))
            {
                HomeLogo3D.DebugNoBackdrop = true;
            }
            // "fixeddt" also lengthens the loading timeout below from 120 s to 1500 s of real
            // time.
            if (token.Contains("fixeddt"))
            {
                HomeFixedDt = HomeFlyLookLag;
                HomeFrameBudgetMs = HomeSwingTangent;
            }
            if (token.Contains("oldbackdrop"))
            {
                HomeLogo3D.DebugBackdropFar = 400f;
            }

            var urp = UniversalRenderPipeline.asset;
            // The scene target has depth and uses the pipeline's MSAA sample count, kept at least
            // 1.
            var rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = Mathf.Max(1, urp.msaaSampleCount) };
            var rt2 = new RenderTexture(W, H, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB); // no depth: the composite target
            // The CPU-side copy that each composite is read back into before it is encoded.
            var tex = new Texture2D(W, H, TextureFormat.RGB24, false);
            _cam.targetTexture = rt;
            // Resetting the aspect makes the camera follow the texture's W:H rather than the
            // window's.
            _cam.ResetAspect();

            // An uncapped frame rate with no vsync makes the recorded frame times show the work
            // done, not the display's refresh.
            Application.targetFrameRate = -1;
            QualitySettings.vSyncCount = 0;
            // The splash picture has no scene: black, the splash card, and no bar.
            if (cap) SaveComposite(rt2, tex, null, W, H, dir, "splash-" + tag + ".jpg", true, 0f, false);

            // Frame times while the island builds behind the home screen.
            var ft = new System.Collections.Generic.List<float>();
            float t0 = Time.realtimeSinceStartup;
            bool shotLoading = false;
            int nextLoad = 0;
            // The fill levels must rise in order, because nextLoad only moves forward one level
            // per frame; if the bar jumps past several levels, their pictures are taken on the
            // frames that follow.
            float[] LoadShots = { 0.66f, 0.7f, 0.74f, 0.78f, 0.82f, 0.9f };
            // The first frames and the frames spent rendering a shot are not counted.
            int skip = 3;
            float skipUntil = 0f;
            // The loop ends on the first of three events: the world is ready, the build fails, or
            // the timeout is reached.
            while (!HomeWorldReady && !_homeBuildFailed && Time.realtimeSinceStartup - t0 < (HomeFixedDt > 0f ? 1500f : 120f))
            {
                yield return null;
                // The first 3 frames count down skip, and frames inside a skipUntil window are
                // dropped without touching that counter.
                if (skip > 0 || Time.realtimeSinceStartup < skipUntil) { if (skip > 0) skip--; continue; }
                ft.Add(Time.unscaledDeltaTime * 1000f);
                if (Time.unscaledDeltaTime > 0.025f)
                {
                    // Any frame over 25 ms logs the bar level, the phase, the GC collection counts
                    // for generations 0/1/2 and the heap in MB (bytes shifted right by 20).
                    Debug.Log("LOGOFLY slow frame while loading: " + (Time.unscaledDeltaTime * 1000f).ToString("0", inv)
                        + " ms, " + (Time.realtimeSinceStartup - t0).ToString("0.0", inv) + " s into the home screen, bar " + _homeBarShown.ToString("0.00", inv)
                        + ", phase " + Stall.Phase
                        + ", GC collections so far " + System.GC.CollectionCount(0) + "/" + System.GC.CollectionCount(1) + "/" + System.GC.CollectionCount(2)
                        + ", heap " + (System.GC.GetTotalMemory(false) >> 20) + " MB");
                }
                // A single picture, taken on the first frame where the bar passes
                // HomeFlyClimbLook.
                if (cap && !shotLoading && _homeBarShown > HomeFlyClimbLook)
                {
                    shotLoading = true;
                    SaveComposite(rt2, tex, rt, W, H, dir, "loading-" + tag + ".jpg", false, _homeBarShown, true);
                    skipUntil = Time.realtimeSinceStartup + 0.5f;     // the render pass is not a frame
                }
                // The load bar's own pictures, one at each listed fill level.
                if (cap && nextLoad < LoadShots.Length && _homeBarShown >= LoadShots[nextLoad])
                {
                    // The level is written as a percentage in the name, for example 0.66 gives
                    // "loading-bar66-1920x1080.jpg".
                    SaveComposite(rt2, tex, rt, W, H, dir, "loading-bar" + Mathf.RoundToInt(LoadShots[nextLoad] * 100) + "-" + tag + ".jpg", false, _homeBarShown, true);
                    Debug.Log("LOGOFLY loading picture at bar " + _homeBarShown.ToString("0.00", inv) + ", world active " + (_world != null && _world.activeSelf) + ", sea active " + (_world != null && _world.transform.Find("Sea") != null && _world.transform.Find("Sea").gameObject.activeSelf));
                    nextLoad++;
                    skipUntil = Time.realtimeSinceStartup + 0.3f;     // the render pass is not a frame
                }
            }
            // The total is the real time since t0, which includes the frames that were dropped, so
            // it can exceed the sum of the recorded frame times.
            LogoFrameStats("island build behind the home screen", ft, (Time.realtimeSinceStartup - t0) * 1000f);
            if (_homeBuildFailed) { Debug.LogError("LOGOFLY: the island did not build"); Stop(); yield break; }
            // Yielding the nested enumerator makes Unity run TextureCheck to its end before this
            // coroutine carries on.
            if (token.Contains("texcheck")) yield return TextureCheck();
            for (int i = 0; i < 400 && !_homeLogo.IsReady; i++) yield return null;
            // If the reveal never starts within 3000 frames, _homeRevealed stays false and the
            // reveal loop below takes no pictures.
            for (int i = 0; i < 3000 && !_homeRevealed; i++) yield return null;

            // The reveal, a picture every 0.4 s of its clock.
            float nextRev = 0f;
            int rv = 0;
            // The thresholds are 0, 0.4, …, 4.0, which gives at most 11 pictures before the clock
            // reaches 4.4; a frame that passes several thresholds takes only one picture and moves
            // nextRev on by a single step.
            while (_homeRevealed && _homeReveal < 4.4f && rv < 14)
            {
                yield return null;
                if (_homeReveal < nextRev) continue;
                if (cap) SaveComposite(rt2, tex, rt, W, H, dir, "reveal-" + tag + "-" + rv.ToString("00") + ".jpg", false, 1f, false);
                // MeanRgb reads tex as the last SaveComposite left it.
                Debug.Log("REVEAL " + rv + " clock " + _homeReveal.ToString("0.00", inv) + " fog " + RenderSettings.fogDensity.ToString("0.0000", inv) + " mean rgb " + MeanRgb(tex) + " world " + (_world != null && _world.activeSelf));
                rv++;
                nextRev += 0.4f;
            }

            for (int i = 0; i < 20; i++) yield return null;
            if (cap) SaveComposite(rt2, tex, rt, W, H, dir, "ready-" + tag + ".jpg", false, 1f, false);
            // The hover shot: the logo with the pointer over it.
            _homeLogo.SetPointer(true);
            for (int i = 0; i < 40; i++) yield return null;
            if (cap) SaveComposite(rt2, tex, rt, W, H, dir, "hover-" + tag + ".jpg", false, 1f, false);
            _homeLogo.SetPointer(false);

            Debug.Log("PRECLICK mean rgb " + MeanRgb(tex) + " fog " + RenderSettings.fogDensity.ToString("0.0000", inv));
            bool every = token.Contains("every");
            int ev = 0;
            ft.Clear();
            // The fly-in pictures fall at clock 0, 0.55, 1.10 and so on, and k numbers them.
            float nextAt = 0f;
            int k = 0;
            float tf0 = Time.realtimeSinceStartup;
            int skipF = 0;
            float skipUntilF = 0f;
            HomeStart();
            // Frame times per second of the fly-in, and the camera's pose at every frame of it.
            var bucket = new System.Collections.Generic.List<System.Collections.Generic.List<float>>();
            bool sawFly = false;
            // One CSV row per flying frame: the fly clock, then the camera's position, forward
            // vector and right vector.
            var tel = new System.Text.StringBuilder("clock,px,py,pz,fx,fy,fz,rx,ry,rz\n");
            // The loop waits until the flight has been seen and the home screen has gone inactive;
            // the SeaGap real-time limit at the end of the loop also stops it if the flight never
            // starts.
            while (_homeActive || !sawFly)
            {
                yield return null;
                if (_homeFlying)
                {
                    sawFly = true;
                    var ct = _cam.transform;
                    tel.Append(HomeFlyClock.ToString("0.0000", inv)).Append(',')
                       .Append(ct.position.x.ToString("0.000", inv)).Append(',')
                       .Append(ct.position.y.ToString("0.000", inv)).Append(',')
                       .Append(ct.position.z.ToString("0.000", inv)).Append(',')
                       .Append(ct.forward.x.ToString("0.0000", inv)).Append(',')
                       .Append(ct.forward.y.ToString("0.0000", inv)).Append(',')
                       .Append(ct.forward.z.ToString("0.0000", inv)).Append(',')
                       .Append(ct.right.x.ToString("0.0000", inv)).Append(',')
                       .Append(ct.right.y.ToString("0.0000", inv)).Append(',')
                       .Append(ct.right.z.ToString("0.0000", inv)).Append('\n');
                }
                // After a picture, one frame is dropped through skipF, and so are the frames
                // inside the skipUntilF window.
                if (skipF > 0 || Time.realtimeSinceStartup < skipUntilF) { if (skipF > 0) skipF--; }
                else ft.Add(Time.unscaledDeltaTime * 1000f);
                if (_homeFlying && skipF <= 0 && Time.realtimeSinceStartup >= skipUntilF)
                {
                    // Frames are grouped by whole seconds of the fly clock, for example clock 2.7
                    // goes to bucket 2; empty lists fill any skipped seconds, and the per-second
                    // log passes over them.
                    int bi = Mathf.FloorToInt(HomeFlyClock);
                    while (bucket.Count <= bi) bucket.Add(new System.Collections.Generic.List<float>());
                    bucket[bi].Add(Time.unscaledDeltaTime * 1000f);
                }
                // The fly-in uses a 40 ms threshold for slow frames, where loading used 25 ms.
                if (Time.unscaledDeltaTime > 0.04f)
                {
                    Debug.Log("LOGOFLY slow frame in the fly-in: " + (Time.unscaledDeltaTime * 1000f).ToString("0", inv)
                        + " ms at clock " + HomeFlyClock.ToString("0.00", inv) + " s");
                }
                // Every frame of the opening seconds of the flight.
                if (cap && every && _homeFlying && HomeFlyClock < 3.2f)
                {
                    SaveComposite(rt2, tex, rt, W, H, dir, "every-" + tag + "-" + ev.ToString("000") + ".jpg", false, 1f, false);
                    var colg = tex.GetPixels32();
                    long rg = 0, gg = 0, bg = 0; int n = 0;
                    for (int i = 0; i < colg.Length; i += 7) { rg += colg[i].r; gg += colg[i].g; bg += colg[i].b; n++; }
                    Debug.Log("EVERY " + ev + " clock " + HomeFlyClock.ToString("0.000", inv) + " mean rgb " + (rg / n) + " " + (gg / n) + " " + (bg / n) + " world " + (_world != null && _world.activeSelf));
                    ev++;
                }
                if (cap && _homeFlying && HomeFlyClock >= nextAt)
                {
                    SaveComposite(rt2, tex, rt, W, H, dir, "flyin-" + tag + "-" + k.ToString("00") + ".jpg", false, 1f, false);
                    Debug.Log("LOGOFLY frame " + k + " at " + HomeFlyClock.ToString("0.00", inv) + " s, camera " + _cam.transform.position.ToString("0.0")
                        + ", looking " + _cam.transform.forward.ToString("0.00"));
                    k++; nextAt += 0.55f;
                    // The frame after a shot is not counted.
                    skipF = 1;
                    // The dropped window after a picture lasts HomeFlyClimbLookOnward seconds of
                    // real time.
                    skipUntilF = Time.realtimeSinceStartup + HomeFlyClimbLookOnward;
                }
                if (Time.realtimeSinceStartup - tf0 > SeaGap) break;
            }
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "telemetry-" + tag + ".csv"), tel.ToString());

            // The overview, standing still.
            for (int i = 0; i < 30; i++) yield return null;
            var ov = new System.Collections.Generic.List<float>();
            for (int i = 0; i < 120; i++) { yield return null; ov.Add(Time.unscaledDeltaTime * 1000f); }
            LogoFrameStats("the overview, standing still", ov, 0f);
            // The fly-in second by second.
            for (int t = 0; t < bucket.Count; t++)
            {
                if (bucket[t].Count == 0) continue;
                // Each bucket is sorted as a copy, and the median is the upper middle for an even
                // count, for example index 2 of 4.
                var sb = new System.Collections.Generic.List<float>(bucket[t]);
                sb.Sort();
                Debug.Log("LOGOFLY second " + t + ": " + sb.Count + " frames, median " + sb[sb.Count / 2].ToString("0.0", inv) + " ms, worst " + sb[sb.Count - 1].ToString("0", inv) + " ms");
            }
            // This total is measured from tf0 up to now, so it also covers the overview frames
            // above.
            LogoFrameStats("the fly-in", ft, (Time.realtimeSinceStartup - tf0) * 1000f);
            for (int i = 0; i < 30; i++) yield return null;
            if (cap) SaveComposite(rt2, tex, rt, W, H, dir, "flyin-" + tag + "-end.jpg", false, 1f, false);
            // The camera is detached before its textures are released.
            _cam.targetTexture = null; rt.Release(); rt2.Release();
            UnityEngine.Object.Destroy(tex);
            Debug.Log("LOGOFLY: done, " + dir);
            Stop();
        }

        /// <summary>
        /// Compares the background textures that IslandBuilder kept from the last build with the
        /// same maps computed again now from _field: the control map, the smooth normals (RGHalf)
        /// and the water depth (R16, only when V16 is present). For mip levels 0, 1, 3, 6 and 9,
        /// both textures are read back from the GPU, and the count and largest size of the value
        /// differences are logged. Without stored background textures it logs and returns at once.
        /// </summary>
        IEnumerator TextureCheck()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var bg = IslandBuilder.LastBackground;
            if (bg == null) { Debug.Log("TEXCHECK: no background textures"); yield break; }
            var live = IslandBuilder.BakeControlMap(_field);
            var ssd = IslandBuilder.ComputeSmoothNormals(_field);
            var ssTex = new Texture2D(ssd.W, ssd.H, TextureFormat.RGHalf, true, true);
            ssTex.SetPixelData(ssd.Px, 0);
            // Mipmaps are generated on upload and the data stays readable, so the levels compared
            // below exist on both sides.
            ssTex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            var dd = IslandBuilder.ComputeDepthMap(_field, HomeFlyBlendSeconds);
            Texture2D dpTexk = null;
            if (dd.V16 != null)
            {
                dpTexk = new Texture2D(dd.W, dd.H, TextureFormat.R16, true, true);
                dpTexk.SetPixelData(dd.V16, 0);
                dpTexk.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            }
            foreach (var pair in new[] { new System.Collections.Generic.KeyValuePair<string, Texture2D[]>("control", new[] { bg.Control, live }), new System.Collections.Generic.KeyValuePair<string, Texture2D[]>("smooth normals", new[] { bg.Smooth, ssTex }), new System.Collections.Generic.KeyValuePair<string, Texture2D[]>("water depth", new[] { bg.Depth, dpTexk }) })
            {
                var pts = pair.Value;
                // A pair with a missing texture is skipped, for example the depth pair when V16
                // was null.
                if (pts[0] == null || pts[1] == null) continue;
                foreach (int level in new[] { 0, 1, 3, 6, 9 })
                {
                    byte[] ga = null, cb = null;
                    // A failed request leaves its array null, and the check below logs this and
                    // moves to the next level.
                    var r1 = UnityEngine.Rendering.AsyncGPUReadback.Request(pts[0], level, req => { if (!req.hasError) ga = req.GetData<byte>().ToArray(); });
                    var r2 = UnityEngine.Rendering.AsyncGPUReadback.Request(pts[1], level, req => { if (!req.hasError) cb = req.GetData<byte>().ToArray(); });
                    // Waiting on both requests here makes the readback synchronous, so the arrays
                    // are filled before they are compared.
                    r1.WaitForCompletion(); r2.WaitForCompletion();
                    if (ga == null || cb == null || ga.Length != cb.Length) { Debug.Log("TEXCHECK: " + pair.Key + " level " + level + ": readback failed or sizes differ"); continue; }
                    long nz = 0; int maxd = 0;
                    bool smooth = pair.Key != "control";  // .. the control map is byte data, the other two are 16-bit channels
                    if (!smooth)
                        for (int i = 0; i < ga.Length; i++) { int d = Mathf.Abs(ga[i] - cb[i]); if (d > 0) nz++; if (d > maxd) maxd = d; }
                    else
                        for (int i = 0; i + 1 < ga.Length; i += 2) { int d = Mathf.Abs((ga[i] | ga[i + 1] << 8) - (cb[i] | cb[i + 1] << 8)); if (d > 0) nz++; if (d > maxd) maxd = d; }
                    Debug.Log("TEXCHECK: " + pair.Key + " level " + level + ": " + nz + " of " + (smooth ? ga.Length / 2 : ga.Length) + " values differ, largest difference " + maxd + (smooth ? " (16-bit)" : " (8-bit)"));
                }
            }
            // Only the textures made here are destroyed; the stored background ones stay in place.
            UnityEngine.Object.Destroy(live); UnityEngine.Object.Destroy(ssTex);
            if (dpTexk != null) UnityEngine.Object.Destroy(dpTexk);
        }

        /// <summary>Ends a probe run: the player quits (Application.Quit has no effect inside the editor).</summary>
        private void Stop()
        {
            Application.Quit();
        }

        static string MeanRgb(Texture2D tex)
        {
            // Every 7th pixel is sampled, for example 296,229 of a 1920x1080 image, giving integer
            // per-channel means from 0 to 255, or "-" if there are no pixels.
            var c = tex.GetPixels32(); long r = 0, g = 0, b = 0; int n = 0;
            for (int i = 0; i < c.Length; i += 7) { r += c[i].r; g += c[i].g; b += c[i].b; n++; }
            return n <= 0 ? "-" : (r / n) + " " + (g / n) + " " + (b / n);
        }

        static void LogoFrameStats(string what, System.Collections.Generic.List<float> ft, float totalMs)
        {
            // An empty list logs nothing, which also keeps the index lookups below from running on
            // zero frames.
            if (ft.Count == 0) return;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var s = new System.Collections.Generic.List<float>(ft); s.Sort();
            double m = 0; foreach (float v in s) m += v;
            int o33 = 0, o50 = 0;
            foreach (float v in s) { if (v > 33.4f) o33++; if (v > 50f) o50++; }
            // Percentiles are the sorted value at index floor(count × p), for example with 200
            // frames the median is index 100, p95 is 190 and p99 is 198.
            Debug.Log("LOGOFLY frame times, " + what + ": " + ft.Count + " frames in " + (totalMs / 1000f).ToString("0.0", inv) + " s, avg " + (m / s.Count).ToString("0.0", inv) + " ms, median " + s[s.Count / 2].ToString("0.0", inv) + ", p95 " + s[(int)(s.Count * 0.95)].ToString("0.0", inv) + ", p99 " + s[(int)(s.Count * 0.99)].ToString("0.0", inv) + ", worst " + s[s.Count - 1].ToString("0.0", inv) + " ms; frames over 33 ms: " + o33 + ", over 50 ms: " + o50);
        }

        /// <summary>
        /// Builds one picture on rt2: the scene (or black), then the splash card or the in-game
        /// corner buttons, plus an optional load bar. It then reads the result into tex and writes
        /// it as a JPEG at quality 92, putting back the render target that was active before.
        /// </summary>
        void SaveComposite(RenderTexture rt2, Texture2D tex, RenderTexture scene, int W, int H, string dir, string name, bool card, float bar, bool showBar)
        {
            var prev = RenderTexture.active;
            // The blit copies the camera's multisampled output into the single-sample rt2; the
            // next line makes rt2 active again because all drawing must land there.
            if (scene != null) Graphics.Blit(scene, rt2); else { RenderTexture.active = rt2; GL.Clear(false, true, Color.black); }
            RenderTexture.active = rt2;
            // A pixel matrix with the top at 0 lets the rectangles below use screen-style
            // coordinates, with y growing downward.
            GL.PushMatrix(); GL.LoadPixelMatrix(0, W, H, 0);
            if (card)
            {
                var sp = Resources.Load<Texture2D>("UI/splash");
                if (sp != null)
                {
                    // The splash is scaled to fit and centred, for example a 1024x512 image at
                    // 1920x1080 scales by 1.875 to 1920x960, starting at y=60.
                    float s = Mathf.Min(W / (float)sp.width, H / (float)sp.height), w = sp.width * s, h = sp.height * s;
                    Graphics.DrawTexture(new Rect((W - w) / 2, (H - h) / 2, w, h), sp);
                }
            }
            if (showBar)
            {
                // At 1920x1080 the bar is 520 wide at x=700, y=1008, with a dark 2-pixel frame
                // drawn behind the clamped fill.
                float bw = Mathf.Min(520f, W * 0.5f), bh = 8f, bx = (W - bw) / 2, by = H - 72f;
                Graphics.DrawTexture(new Rect(bx - 2, by - 2, bw + 4, bh + 4), Texture2D.whiteTexture, new Rect(0, 0, 1, 1), 0,0,0,0, new Color(0.11f, 0.15f, 0.22f, 0.85f));
                Graphics.DrawTexture(new Rect(bx, by, bw * Mathf.Clamp01(bar), bh), Texture2D.whiteTexture, new Rect(0, 0, 1, 1), 0,0,0,0, new Color(0.51f, 0.73f, 1f, 1f));
            }
            if (!card)
            {
                // The top corners: exit at the edge, the settings button beside it.
                float s = H / 900f;
                float d = 56f * s * 0.85f;
                var knobIcon = Resources.Load<Texture2D>("UI/Hud/knob");
                var r1 = new Rect(W - 84f * s * 0.85f, 24f * s, d, d);
                var r2 = new Rect(r1.x - r1.width - 12f * s, r1.y, d, d);
                foreach (var knob in new[] { new KeyValuePair<Rect, string>(r1, "UI/Icons/rail/exit"), new KeyValuePair<Rect, string>(r2, "UI/Icons/rail/settings") })
                {
                    var r = knob.Key;
                    // The circle behind each icon is 44/30 of the button width, so it is larger
                    // than the button, and the icon fills 66% of the width, both centred.
                    float art = r.width / 30f, artD = 44f * art;
                    var c = r.center;
                    // The circle behind the icon.
                    if (knobIcon != null) Graphics.DrawTexture(new Rect(c.x - artD / 2, c.y - artD / 2, artD, artD), knobIcon);
                    var art2 = Resources.Load<Texture2D>(knob.Value);
                    float iw = r.width * 0.66f;
                    if (art2 != null) Graphics.DrawTexture(new Rect(c.x - iw / 2, c.y - iw / 2, iw, iw), art2);
                }
            }
            GL.PopMatrix();
            // ReadPixels copies from the active target, so it has to run before the previous
            // target is restored.
            tex.ReadPixels(new Rect(0, 0, W, H), 0, 0); tex.Apply();
            RenderTexture.active = prev;
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, name), tex.EncodeToJPG(92));
        }
    }
}
