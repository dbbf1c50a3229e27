/*
 * Measurement runs for the region view. They time camera flights, a full trip into a city and
 * back, upscaler shimmer, and screenshots, and they log region-simulation state and load. The
 * coroutines are driven frame by frame through `yield return null`, and they move the shared
 * camera (`_orbit`), plot and selection state as they go. Results go two places: comma-separated
 * rows appended to the caller's `csv` builder, and `Debug.Log` lines tagged REGIONPERF or Shots.
 * `PerfFlowTrip` runs each stage through `PerfRecord`, which reads the `_flowMarkers` recorders
 * that `PerfFlowTrip` fills first, so those markers must be started before any stage is recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using CitySim.Simulation.Region;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace CitySim
{
    /// <summary>Opens in the region view, returns there from a city, the camera flies between the
    /// two.</summary>
    public sealed partial class Bootstrap : MonoBehaviour
    {
        /// <summary>Flies to a plot and back to the overview without opening the city, and logs
        /// the frame times of the flight.</summary>
        private IEnumerator PerfFly(StringBuilder csv, RenderTexture rt)
        {
            // Forty frames let the overview pose settle before timing starts, so the first
            // recorded frame belongs to the flight itself.
            PerfAim("overview");
            for (int i = 0; i < 40; i++) yield return null;
            Vector3 target = _plots.PlotCentre(4);
            List<float> times = new List<float>();
            _orbit.FlyTo(target, 0, 62f, _options.PlotSize * 0.95f, HomeFlyLevelSeconds);
            // Each entry is the duration of one frame rendered during the flight, in milliseconds;
            // the loop ends on the first frame after `Flying` clears.
            while (_orbit.Flying) { yield return null; times.Add(Time.unscaledDeltaTime * 1000f); }
            // Twenty frames after arrival are kept too, so `times` is never empty and the averages
            // below never divide by zero.
            for (int i = 0; i < 20; i++) { yield return null; times.Add(Time.unscaledDeltaTime * 1000f); }
            _orbit.FlyTo(OverviewTarget, 0, OverviewPitch, OverviewDistance(), HomeFlyLevelSeconds);
            while (_orbit.Flying) { yield return null; times.Add(Time.unscaledDeltaTime * 1000f); }
            List<float> sorted = new List<float>(times);
            sorted.Sort();
            double total = 0;
            foreach (float t in times) total += t;
            // The p95 value is the sorted entry at index `(int)(Count*0.95)`, so 100 frames give
            // index 95; the last sorted entry is the worst frame, and the final column is frames
            // per second from the average (16.67 ms gives 60.0); the `-` fields fill the columns
            // this run has no value for.
            string row = "fly,flight,on,0," + (total / times.Count).ToString("0.00", CultureInfo.InvariantCulture) + "," + sorted[(int)(sorted.Count * 0.95)].ToString("0.00", CultureInfo.InvariantCulture) + ",-,-,-,-,-,-,-," + sorted[sorted.Count - 1].ToString("0.0", CultureInfo.InvariantCulture) + " worst," + (1000d / (total / times.Count)).ToString("0.0", CultureInfo.InvariantCulture);
            csv.AppendLine(row);
            Debug.Log("REGIONPERF: " + row + " (frames " + times.Count + ")");
        }

        /// <summary>The whole seam in one run: plot overview, flight in, open the city, run it,
        /// leave, flight back, then a check of the save done in the background, all timed.</summary>
        private IEnumerator PerfFlowTrip(StringBuilder csv)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // Saves go to a fresh temporary folder, emptied first; a failed delete is ignored and
            // `CreateDirectory` still runs. The override is cleared again at the end of the run.
            string saves = Path.Combine(Path.GetTempPath(), "citysim-flowtrip-saves");
            try { if (Directory.Exists(saves)) Directory.Delete(saves, true); } catch (Exception) { }
            Directory.CreateDirectory(saves);
            CityGame.SaveDirectoryOverride = saves;
            _cityPreviewOnly = false;
            _regionPlay = null;
            PerfAim("overview");
            for (int i = 0; i < 60; i++) yield return null;
            // Plot 4 is marked selected, claimed and named in both the region data and the plot
            // visuals before the camera heads there.
            _selected = 4;
            _region.Plots[4].Claimed = true;
            _region.Plots[4].Name = "Flowtrip";
            _plots.SetClaimed(4, true);
            Vector3 target = _plots.PlotCentre(4);
            // The target sits on the ground height at the plot centre, clamped so it never goes
            // below zero.
            target.y = Mathf.Max(0, _field.HeightAt(target.x, target.z, false));
            // GC.Alloc per frame, and where the time goes inside the frame.
            ProfilerRecorder gc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
            // `PerfRecord` reads this field to add per-phase timings to each frame's notes.
            _flowMarkers = new Dictionary<string, ProfilerRecorder>();
            foreach (string phase in new[] {
                "Update.ScriptRunBehaviourUpdate", "PreLateUpdate.ScriptRunBehaviourLateUpdate",
                "PostLateUpdate.UpdateAllRenderers", "Culling", "Shadows.CullShadowCasters", "OnGUI",
                "Gfx.WaitForPresentOnGfxThread", "Gfx.WaitForGfxCommandsFromMainThread", "RenderLoop.Draw",
                "Inl_RenderCameraStack", "GC.Collect", "Camera.Render", "Semaphore.WaitForSignal",
                "Gfx.ProcessCommands", "Gfx.PresentFrame", "Gfx.WaitForPresent", "ScriptableRenderContext.Submit",
                "RenderLoop.DrawSRPBatcher", "Render.OpaqueGeometry", "Gfx.WaitForRenderThread", "Render.Mesh",
                "Gfx.CreateGpuProgram", "Shader.CreateGPUProgram", "Mesh.UploadMeshData", "Gfx.UploadMesh",
                "Texture.Upload", "Gfx.CreateTexture", "Gfx.WaitForGpu", "GUI.Repaint", "Gfx.BeginFrame",
                "PostLateUpdate.PlayerSendFrameComplete", "Physics.Processing"
            })
            {
                // A recorder that cannot start for a name is skipped, so the dictionary holds only
                // the recorders that started.
                try { _flowMarkers[phase] = ProfilerRecorder.StartNew(ProfilerCategory.Internal, phase); }
                catch (Exception) { /* not a sample there */ }
            }
            // Collects the frames of every stage in order, for the CSV rows written at the end.
            List<PerfFrame> rows = new List<PerfFrame>();
            FlowCount("before the city");
            _orbit.FlyTo(target, 0, 62f, _options.PlotSize * 0.95f, 1.4f);
            // Yielding the enumerator runs `PerfRecord` as a nested coroutine; this coroutine
            // resumes only after that stage has logged and appended its frames.
            yield return PerfRecord("1 plot fly-in", rows, gc, () => !_orbit.Flying, 20);
            for (int i = 0; i < 30; i++) yield return null;
            // With FLOWTRIP_BASE=1 the run adds a flight home and a second fly-in before the city
            // opens, recorded as stages 1b and 1c for comparison.
            if (Environment.GetEnvironmentVariable("FLOWTRIP_BASE") == "1")
            {
                // the old way: fly home and come back out before opening the city
                _orbit.FlyTo(OverviewTarget, 0, OverviewPitch, OverviewDistance(), HomeFlyLevelSeconds);
                yield return PerfRecord("1b plot to region, no city yet", rows, gc, () => !_orbit.Flying, 20);
                _orbit.FlyTo(target, 0, 62f, _options.PlotSize * 0.95f, 1.4f);
                yield return PerfRecord("1c plot fly-in again, no city yet", rows, gc, () => !_orbit.Flying, 30);
            }
            // The stopwatch covers only the synchronous part of `EnterCityFaded`; the fade and
            // flight that follow are timed by stage 2.
            Stopwatch sw = Stopwatch.StartNew();
            EnterCityFaded(4);
            double enter = sw.Elapsed.TotalMilliseconds;
            Debug.Log("REGIONPERF flowtrip: Enter city click " + enter.ToString("0.0", inv) + " ms (StartCityPlay " + LastStartCityMs.ToString("0.0", inv) + ")");
            // With FLOWTRIP_NODAY=1, `SetDayNight(false)` is called before the city stage is
            // recorded.
            if (Environment.GetEnvironmentVariable("FLOWTRIP_NODAY") == "1") SetDayNight(false);
            // The stage ends only when entering has finished and the camera has stopped, then
            // records 60 more frames.
            yield return PerfRecord("2 enter city + fly", rows, gc, () => !_entering && !_orbit.Flying, 60);
            RunCityDemo(1500, false);
            for (int i = 0; i < 90; i++) yield return null;
            Debug.Log("REGIONPERF flowtrip: city of " + _game.Sim.Population.Total + " people, trees " + _forest.TreeCount);
            sw.Restart();
            // As with entering, only the synchronous cost of `LeaveCity` is timed here;
            // `LastStopCityMs` is logged next to it.
            LeaveCity();
            double leave = sw.Elapsed.TotalMilliseconds;
            Debug.Log("REGIONPERF flowtrip: LeaveCity call " + leave.ToString("0.0", inv) + " ms (stop " + LastStopCityMs.ToString("0.0", inv) + ")");
            yield return PerfRecord("3 exit city + fly", rows, gc, () => !_orbit.Flying, 60);
            for (int i = 0; i < 5; i++) yield return null;
            FlowCount("after leaving the city");
            _orbit.FlyTo(OverviewTarget, 0, OverviewPitch, OverviewDistance(), HomeFlyLevelSeconds);
            // Clearing the selection before the flight home leaves no plot selected in the
            // overview.
            _selected = -1;
            yield return PerfRecord("4 plot to region", rows, gc, () => !_orbit.Flying, 40);
            // This recorder is only needed by the `PerfRecord` stages, and all of them are done by
            // this point.
            gc.Dispose();
            // the save done in the background
            Stopwatch swWait = Stopwatch.StartNew();
            // Read before `WaitForSave` so the log can tell whether a background save was still
            // running at this point.
            bool wasBackground = _regionPlay.Saving;
            _regionPlay.WaitForSave();
            // The region is reopened from `Seed` and `_region`, and the city at plot 4 is saved
            // both from the reopened copy and from the live simulation. Note that `live` holds the
            // reopened city's bytes and `fresh` holds the live city's bytes.
            RegionPlay reopened = RegionPlay.Open(Seed, _region);
            CitySim.Simulation.Cities.City liveCity = _regionPlay.Sim.ZoneAt(4).City;
            CitySim.Simulation.Cities.City backCity = reopened.Sim.ZoneAt(4) != null ? reopened.Sim.ZoneAt(4).City : null;
            byte[] live = backCity != null ? CitySim.Simulation.Cities.SaveSystem.Save(backCity) : null;
            byte[] fresh = CitySim.Simulation.Cities.SaveSystem.Save(liveCity);
            // The result is false when the reopened region has no zone at plot 4 or the lengths
            // differ; otherwise it is compared byte by byte up to the first mismatch.
            bool same = live != null && live.Length == fresh.Length;
            if (same) for (int b = 0; b < fresh.Length; b++) if (fresh[b] != live[b]) { same = false; break; }
            Debug.Log("REGIONPERF flowtrip: background save " + (wasBackground ? "was still running, waited " + swWait.Elapsed.TotalMilliseconds.ToString("0") + " ms" : "had finished")
                      + "; saved city population " + (backCity != null ? backCity.Population.Total : -1) + " against live " + liveCity.Population.Total
                      + "; re-saved bytes identical: " + same + " (" + fresh.Length + " bytes)");
            // One CSV row per recorded frame, in stage order, with frame ms, GPU and main-thread
            // CPU times and the notes string.
            foreach (PerfFrame row in rows)
                csv.AppendLine("flowtrip," + row.Stage + ",on," + row.Index + "," + row.Ms.ToString("0.00", inv) + ",-," + row.Gpu.ToString("0.00", inv) + "," + row.CpuMain.ToString("0.00", inv) + ",-,-,-,-,-,-," + row.Notes);
            CityGame.SaveDirectoryOverride = null;
            // The folder is removed only after the override is cleared, and delete failures are
            // ignored.
            try { Directory.Delete(saves, true); } catch (Exception) { }
        }
        /// <summary>How many render objects there are and how many triangles the meshes hold,
        /// to say where the frame times of PerfFlowTrip live.</summary>
        private void FlowCount(string when)
        {
            // `renderers` counts every renderer, including inactive ones; `enabled` and the
            // triangle sum count only those that are enabled and active in the hierarchy.
            int renderers = 0, enabled = 0;
            long triangles = 0;
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                renderers++;
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                enabled++;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // The triangle count is the index count divided by three, and only meshes on a
                // `MeshFilter` are counted, so skinned and other renderers add nothing.
                if (mf != null && mf.sharedMesh != null) triangles += mf.sharedMesh.triangles.Length / 3;
            }
            int chunks = 0;
            int full = 0;
            // Includes inactive chunks; a chunk counts as full mesh when its mesh has more than
            // 4500 vertices.
            foreach (MeshFilter mf in _islandRoot.GetComponentsInChildren<MeshFilter>(true))
            {
                chunks++;
                if (mf.sharedMesh != null && mf.sharedMesh.vertexCount > 4500) full++;
            }
            // `Resources.FindObjectsOfTypeAll` also counts assets and hidden objects, so the mesh
            // and object counts exceed what the scene shows.
            Debug.Log("REGIONPERF flowtrip: " + when + ": renderers " + renderers + " (active " + enabled + ", " + (triangles / 1000000.0).ToString("0.00") + " M triangles in mesh filters), island chunks " + chunks + " of which full mesh " + full + ", meshes loaded " + Resources.FindObjectsOfTypeAll<Mesh>().Length + ", objects " + Resources.FindObjectsOfTypeAll<GameObject>().Length);
        }

        /// <summary>Recorded per frame, sorted at the end: the moments that matter are the hitches.</summary>
        private IEnumerator PerfRecord(string stage, List<PerfFrame> rows, ProfilerRecorder gc, System.Func<bool> done, int tail)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<PerfFrame> mine = new List<PerfFrame>();
            // A value of -1 means `done` has not returned true yet; once it does, this counts down
            // the tail frames that are still to be recorded.
            int tailLeft = -1;
            float clock = 0;
            do
            {
                // The static build counters are zeroed before each yield, so the values read after
                // it cover only the frame just rendered.
                ForestRenderer.NearBuildMs = ForestRenderer.SuperBuildMs = 0; ForestRenderer.NearBuilds = 0; TerrainLod.BuildMs = 0; TerrainLod.Builds = 0;
                yield return null;
                float frame = Time.unscaledDeltaTime * 1000f;
                clock += frame;
                float gpu = 0, cpuMain = 0;
                FrameTiming[] ft = new FrameTiming[1];
                // Both timings stay 0 when `FrameTimingManager` returns no timing for the frame.
                FrameTimingManager.CaptureFrameTimings();
                if (FrameTimingManager.GetLatestTimings(1, ft) > 0)
                {
                    gpu = (float)ft[0].gpuFrameTime;
                    cpuMain = (float)ft[0].cpuMainThreadFrameTime;
                }
                // The GC value comes from the "GC Allocated In Frame" recorder and is shown in KB;
                // it reads -1 when that recorder is not valid.
                string notes = "t=" + clock.ToString("0", inv) + "ms flying=" + _orbit.Flying + " fade=" + _enterFade.ToString("0.00", inv) + " gcKB=" + (gc.Valid ? gc.LastValue / 1024 : -1) + " nearBuilds=" + ForestRenderer.NearBuilds + "/" + ForestRenderer.NearBuildMs.ToString("0.0", inv) + "ms superBuild=" + ForestRenderer.SuperBuildMs.ToString("0.0", inv) + "ms lodBuilds=" + TerrainLod.Builds + "/" + TerrainLod.BuildMs.ToString("0.0", inv) + "ms";
                if (_flowMarkers != null) foreach (KeyValuePair<string, ProfilerRecorder> kv in _flowMarkers)
                    if (kv.Value.Valid && kv.Value.LastValue > 1000000) notes += " [" + kv.Key + " " + (kv.Value.LastValue / 1000000.0).ToString("0.0", inv) + "]";
                mine.Add(new PerfFrame { Stage = stage, Index = mine.Count, Ms = frame, Gpu = gpu, CpuMain = cpuMain, Notes = notes });
                // `done` is checked only until it first returns true. Take tail 20 with `done`
                // first true on frame k: frames k+1 through k+20 are recorded, and the loop breaks
                // on k+20.
                if (tailLeft < 0 && done()) tailLeft = tail;
                if (tailLeft == 0) break;
                if (tailLeft > 0) tailLeft--;
            }
            while (mine.Count <= 900);
            // sorted by Ms descending on a copy, so the original frame order stays intact for later print
            List<PerfFrame> longest = new List<PerfFrame>(mine);
            // The list is sorted longest first, and the log below prints at most eight of those
            // frames with their indices and notes.
            longest.Sort((a, b) => b.Ms.CompareTo(a.Ms));
            double total = 0;
            foreach (PerfFrame r in mine) total += r.Ms;
            StringBuilder worst = new StringBuilder("REGIONPERF flowtrip: [" + stage + "] " + mine.Count + " frames, " + clock.ToString("0", inv) + " ms, avg " + (total / mine.Count).ToString("0.0", inv) + " ms; longest:");
            for (int i = 0; i < Mathf.Min(8, longest.Count); i++)
                worst.Append("\n    frame " + longest[i].Index + ": " + longest[i].Ms.ToString("0.0", inv) + " ms  (gpu " + longest[i].Gpu.ToString("0.0", inv) + ", cpu main " + longest[i].CpuMain.ToString("0.0", inv) + ")  " + longest[i].Notes);
            Debug.Log(worst.ToString());
            // Appended in recorded order, not in the sorted order used for the log.
            rows.AddRange(mine);
        }

        /// <summary>Shimmer per upscaler mode and pose: with time frozen, sixteen frames of the
        /// centre crop, and the spread of each pixel's luminance between them.</summary>
        private IEnumerator PerfShimmer(StringBuilder csv, RenderTexture rt)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // With game time frozen, scene motion driven by scaled time stops, so frame-to-frame
            // differences come from rendering.
            Time.timeScale = 0f;
            int w = 800, h = 500;
            // Takes a centred 800 by 500 crop; the render texture must be at least that size, or
            // the offsets go negative.
            int x0 = (rt.width - w) / 2, y0 = (rt.height - h) / 2;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            foreach (UpscalerOption.Mode mode in new[] { UpscalerOption.Mode.Off, UpscalerOption.Mode.STP, UpscalerOption.Mode.FSR2 })
            {
                foreach (string pose in new[] { "overview", "plot" })
                {
                    // Each mode and pose pair gets 90 frames to settle before its sixteen samples
                    // are taken.
                    UpscalerOption.Apply(mode, false);
                    PerfAim(pose);
                    for (int i = 0; i < 90; i++) yield return null;
                    float[] sum = new float[w * h], sq = new float[w * h];
                    for (int i = 0; i < 16; i++)
                    {
                        yield return null;
                        RenderTexture.active = rt;
                        tex.ReadPixels(new Rect(x0, y0, w, h), 0, 0);
                        RenderTexture.active = null;
                        Unity.Collections.NativeArray<byte> raw = tex.GetRawTextureData<byte>();
                        for (int p = 0; p < w * h; p++)
                        {
                            // RGB24 raw data holds three bytes per pixel; luminance uses the
                            // 0.2126/0.7152/0.0722 weights on a 0–255 scale.
                            float l = 0.2126f * raw[p * 3] + 0.7152f * raw[p * 3 + 1] + 0.0722f * raw[p * 3 + 2];
                            sum[p] += l; sq[p] += l * l;
                        }
                    }
                    float[] mean = new float[w * h];
                    double top = 0;
                    int busy = 0;
                    for (int p = 0; p < w * h; p++)
                    {
                        // This gives the standard deviation over 16 samples; the clamp to zero
                        // absorbs negative float rounding. For example, a pixel alternating 100
                        // and 104 gives mean 102, mean square 10408, variance 4 and deviation 2.
                        float m = sum[p] / 16f;
                        float var = Mathf.Max(0, sq[p] / 16f - m * m);
                        // Despite its name, `mean` holds each pixel's standard deviation.
                        mean[p] = Mathf.Sqrt(var);
                        top += mean[p];
                        // Counts pixels whose luminance spread exceeds 2 levels.
                        if (mean[p] > 2f) busy++;
                    }
                    System.Array.Sort(mean);
                    // After sorting, index `(int)(Count*0.99)` is the 99th percentile; for 400,000
                    // pixels that is index 396,000. The columns are the average spread, the p99
                    // spread and the percentage of pixels above 2 levels.
                    string row = "shimmer," + mode + "-" + pose + ",on,0," + (top / mean.Length).ToString("0.000", inv) + "," + mean[(int)(mean.Length * 0.99)].ToString("0.00", inv) + "," + (100.0 * busy / mean.Length).ToString("0.00", inv) + "% above 2 levels,-,-,-,-,-,-,-";
                    csv.AppendLine(row);
                    Debug.Log("REGIONPERF: " + row + " (running " + UpscalerOption.Current + ")");
                }
            }
            Time.timeScale = 1f;
            // Time scale is restored to 1, and the upscaler is set to Off whatever mode was active
            // before the run.
            UpscalerOption.Apply(UpscalerOption.Mode.Off, false);
            UnityEngine.Object.Destroy(tex);
        }

        /// <summary>Frame shots, each pose aimed then given sixty frames to settle.</summary>
        private IEnumerator PerfShot(RenderTexture rt, string outDir, List<PerfSwitch> chosen)
        {
            // REGIONPERF_TAG sets the file name prefix and defaults to "shot"; REGIONPERF_VIEWS
            // replaces the pose list with its comma-separated names, which are not trimmed.
            string tag = Environment.GetEnvironmentVariable("REGIONPERF_TAG");
            if (string.IsNullOrEmpty(tag)) tag = "shot";
            string[] views = new[] { "overview", "home", "plot", "tilted", "close" };
            string viewEnv = Environment.GetEnvironmentVariable("REGIONPERF_VIEWS");
            if (!string.IsNullOrEmpty(viewEnv)) views = viewEnv.Split(',');
            Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            foreach (string view in views)
            {
                PerfAim(view);
                for (int i = 0; i < 60; i++) yield return null;
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                RenderTexture.active = null;
                // Each pose is written as `<tag>-<view>.jpg` at JPEG quality 88 into `outDir`,
                // overwriting any file of the same name.
                File.WriteAllBytes(Path.Combine(outDir, tag + "-" + view + ".jpg"), tex.EncodeToJPG(88));
            }
            UnityEngine.Object.Destroy(tex);
        }

        /// <summary>Founds up to count empty zones on free plots, then logs the extra managed
        /// memory and the time per region tick.</summary>
        private void ShotsExtraZones(int count)
        {
            // Does nothing when no game or region is loaded.
            if (_game == null || _game.Region == null) return;
            RegionPlay region = _game.Region;
            // Passing true forces a collection before each reading, so the difference reflects
            // memory still referenced after founding.
            long memBefore = System.GC.GetTotalMemory(true);
            int founded = 0;
            // Walks plot indices 0 to Cols*Rows-1, skipping plots that already have a zone, until
            // `count` zones are founded or the plots run out.
            for (int i = 0; i < _options.Cols * _options.Rows && founded < count; i++)
            {
                if (region.Sim.ZoneAt(i) != null) continue;
                bool created;
                region.Zone(_field, i, _options.Cols, _options.PlotSize, out created);
                // Every `Zone` call is counted, whatever `created` reports.
                founded++;
            }
            long memAfter = System.GC.GetTotalMemory(true);
            Stopwatch sw = Stopwatch.StartNew();
            int ticks = 20;
            // Twenty ticks are timed together and the log shows their average; 1048576 bytes make
            // one MiB.
            for (int i = 0; i < ticks; i++) region.Sim.TickOnce();
            sw.Stop();
            Debug.Log("Shots: extrazones " + founded + " founded, zones now " + region.Sim.Zones.Count + ", managed memory " + ((memAfter - memBefore) / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MiB more, " + (sw.Elapsed.TotalMilliseconds / ticks).ToString("0.00", CultureInfo.InvariantCulture) + " ms per region tick over " + ticks + " ticks (empty zones: the cost of the machinery, not of full cities)");
        }

        /// <summary>
        /// Logs the region tick, date, fund totals, the plot on screen, the first twelve characters
        /// of the simulation hash, and one line per zone with its city's budget fund figures.
        /// </summary>
        private void ShotsRegionLog()
        {
            if (_game == null || _game.Region == null) return;
            RegionSimulation sim = _game.Region.Sim;
            GameDateTime regionNow = sim.Now(0);
            Debug.Log("Shots: region tick " + sim.Tick + " (" + regionNow + "), fund " + sim.Fund.Balance + " (in " + sim.Fund.TotalPaidIn + ", claimed " + sim.Fund.TotalClaimed + ", " + sim.Fund.Ledger.Count + " ledger lines), on screen plot " + sim.OnScreenPlot + ", hash " + sim.Hash().Substring(0, 12));
            foreach (RegionZone z in sim.Zones)
                Debug.Log("Shots:   zone plot " + z.Plot + " founded at tick " + z.FoundedTick + ", days " + z.City.Days + ", funds " + z.City.Funds + ", fund tax " + z.City.Budget.FundTaxPercent + "%, last paid " + z.City.Budget.FundPaidLast + ", total paid " + z.City.Budget.FundPaidTotal + ", claimed " + z.City.Budget.FundClaimedTotal);
        }

        /// <summary>Claims this much from the region fund for the current plot and logs the
        /// result.</summary>
        private void ShotsClaim(long amount)
        {
            if (_game == null || _game.Region == null) return;
            // Logs the value `Claim` returns for the current plot index and amount.
            Debug.Log("Shots: claim " + amount + " by plot " + _game.PlotIndex + " -> " + _game.Region.Sim.Claim(_game.PlotIndex, amount));
        }
    }
}
