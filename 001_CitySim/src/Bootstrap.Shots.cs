/*
 * Drives scripted screenshot and test runs from a single space-separated line. ShotsRun first
 * scans the line for stay and simbench, then waits and handles each token in turn: some set flags,
 * some run checks or benches as nested coroutines, and any other name:x,z,dist,pitch token snaps
 * the orbit camera and saves a PNG into a shots folder. ShotsProbe switches render probes on
 * before such a capture and off after it. ShotsRegionIo saves a two-zone region into a temporary
 * folder, reopens it and logs whether the state matches. ShowBenchPeak rebinds the views after a
 * bench. Unless stay or simbench kept the run in play, it ends with Application.Quit.
 */
using System;
using System.Collections.Generic;
using CitySim.CityPlay;
using CitySim.Hud;
using CitySim.Simulation.Cities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// Reports only through the log; any exception is logged as an error, and the finally block
        /// always clears the save override and deletes the folder so later saves go back to their
        /// usual place.
        /// </summary>
        private void ShotsRegionIo()
        {
            // A region round trip: writes into a throwaway folder, reads the written zones back into a
            // second RegionPlay beside the first, and compares tick, fund and zones field by field.
            var dir = System.IO.Path.Combine(Application.temporaryCachePath,
                "regionio-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The folder name takes the first 8 of the GUID's 32 hex digits ("N" format has no
            // hyphens), so repeated runs get separate folders.
            System.IO.Directory.CreateDirectory(dir);
            // Set before any RegionPlay is opened, so the first session's writes and the later
            // reopens both go through the throwaway folder.
            CityGame.SaveDirectoryOverride = dir;
            try
            {
                // One plot per region cell, Cols * Rows in all (for example 4 by 3 gives 12); seed
                // 777 must match the Open calls and SavePath(777, 1) below.
                var header = new RegionState
                {
                    Seed = 777,
                    Plots = new RegionState.Plot[_options.Cols * _options.Rows],
                };
                // Every slot gets its own fresh Plot before the header is used.
                for (var i = 0; i < header.Plots.Length; i++) header.Plots[i] = new RegionState.Plot();
                var play = RegionPlay.Open(777, header);
                // Plots 1 and 3 get zones, so the reopened session must hold exactly two zones.
                var zoneA = play.Zone(_field, 1, _options.Cols, _options.PlotSize, out var fresh);
                var zoneB = play.Zone(_field, 3, _options.Cols, _options.PlotSize, out _);
                // A finished arcology per zone and disasters off, so the round trip has something
                // to prove against.
                foreach (var z in new[] { zoneA, zoneB })
                {
                    // The same population is written to the arcology record, the budget and the
                    // rewards, so the three agree.
                    z.City.Rewards.Arcologies.Add(new ArcologyRecord
                    {
                        Anchor = 0, Type = 0, Population = 60000, Condition = 12,
                    });
                    z.City.Budget.ArcologyPopulation = 60000;
                    z.City.Rewards.ArcologyPopulation = 60000;
                    z.City.Budget.DisastersEnabled = false;
                }
                // Disasters are also switched off at region level, not only per city, so no random
                // event moves the state between save and reopen.
                play.Sim.Settings.DisastersEnabled = false;
                play.Sim.OnScreenPlot = 1;
                // Only zone B changes its fund tax, so the per-zone FundTaxPercent check would
                // catch zones swapped on reload.
                zoneB.City.Budget.SetFundTaxPercent(35);
                // 700 ticks give the fund and the cities a history to compare before saving.
                for (var t = 0; t < 700; t++) play.Sim.TickOnce();
                // Claims for plot 3 at most 25 or the whole balance, whichever is smaller: a
                // balance of 10 claims 10, and an empty fund claims 0.
                var claimed = play.Sim.Claim(3, Math.Min(25L, play.Sim.Fund.Balance));
                // Everything is written before files are counted and the second session is opened
                // from disk.
                play.SaveAll();
                var files = System.IO.Directory.GetFiles(dir);
                var reopen = RegionPlay.Open(777, header);
                // Region-level checks: clock, fund totals and ledger length, plus the two-zone
                // count.
                var same = play.Sim.Tick == reopen.Sim.Tick
                    && play.Sim.Fund.Balance == reopen.Sim.Fund.Balance
                    && play.Sim.Fund.TotalPaidIn == reopen.Sim.Fund.TotalPaidIn
                    && play.Sim.Fund.TotalClaimed == reopen.Sim.Fund.TotalClaimed
                    && play.Sim.Fund.Ledger.Count == reopen.Sim.Fund.Ledger.Count
                    && reopen.Sim.Zones.Count == 2;
                // Zones are paired by plot number, so order doesn't matter; a missing zone makes r
                // null and the result false.
                foreach (var z in play.Sim.Zones)
                {
                    var r = reopen.Sim.ZoneAt(z.Plot);
                    // The &= carries a failure forward, so one mismatching zone marks the whole
                    // reopen as differing.
                    same &= r is not null && r.City.Days == z.City.Days
                        && r.City.Funds == z.City.Funds
                        && r.City.Budget.FundTaxPercent == z.City.Budget.FundTaxPercent
                        && r.City.Budget.FundPaidTotal == z.City.Budget.FundPaidTotal
                        && r.FoundedTick == z.FoundedTick;
                }
                Debug.Log("RegionIO: " + files.Length + " files written, claim " + claimed
                          + ", tick " + play.Sim.Tick + " -> " + reopen.Sim.Tick
                          + ", fund " + play.Sim.Fund.Balance + " -> " + reopen.Sim.Fund.Balance
                          + ", ledger " + play.Sim.Fund.Ledger.Count + " -> " + reopen.Sim.Fund.Ledger.Count
                          + ", zones " + reopen.Sim.Zones.Count + ", reopened state "
                          + (same ? "MATCHES" : "DIFFERS"));
                // The cleared plot's file lost and its plot reverts, the fund and the clock kept.
                reopen.ClearPlot(1);
                // Opened a third time to show what clearing plot 1 left on disk.
                var after = RegionPlay.Open(777, header);
                Debug.Log("RegionIO: plot 1 cleared, reopened: zones " + after.Sim.Zones.Count
                          + ", plot 1 file " + System.IO.File.Exists(
                              CityGame.SavePath(777, 1))
                          + ", fund kept " + after.Sim.Fund.Balance + ", tick " + after.Sim.Tick);
            }
            catch (Exception ex)
            {
                // A failure anywhere above ends the check here with one error line and no rethrow.
                Debug.LogError("RegionIO: " + ex);
            }
            finally
            {
                CityGame.SaveDirectoryOverride = null;
                // Deletion failures are swallowed so the cleanup can never throw out of the
                // finally block.
                try { System.IO.Directory.Delete(dir, true); }
                catch (Exception) { }
            }
        }
        // Probe options a shot may carry: noshadow, nossao, noy, notex, flatn. Turned on before the
        // capture and off after it.
        private static void ShotsProbe(string opts, bool on)
        {
            // Wrapping the list in '+' matches whole option names only: "noshadow+flatn" becomes
            // "+noshadow+flatn+", which contains "+noshadow+" and "+flatn+" but not a shorter
            // fragment of either.
            var set = "+" + opts + "+";
            // Affects every directional light: on removes its shadows, off sets them to Soft.
            if (set.Contains("+noshadow+"))
                foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional)
                        l.shadows = on ? LightShadows.None : LightShadows.Soft;
            if (set.Contains("+nossao+"))
            {
                // The renderer list sits in a non-public field of the pipeline asset, so
                // reflection reads it; with no pipeline or no such field the list is null and this
                // option does nothing.
                var p = GraphicsSettings.currentRenderPipeline;
                var list = (p == null ? null : p.GetType().GetField("m_RendererDataList",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.GetValue(p)) as ScriptableRendererData[];
                // Every renderer feature whose type name contains "AmbientOcclusion" is
                // deactivated while the probe is on and reactivated after.
                if (list != null)
                    foreach (var rd in list)
                        if (rd != null)
                            foreach (var f in rd.rendererFeatures)
                                if (f != null && f.GetType().Name.Contains("AmbientOcclusion"))
                                    f.SetActive(!on);
            }
            // Shaders that read these globals see 1 while the probe is on and 0 after.
            if (set.Contains("+noy+")) Shader.SetGlobalFloat("_CitySimProbeNoY", on ? 1f : 0f);
            if (set.Contains("+notex+")) Shader.SetGlobalFloat("_CitySimProbeNoTex", on ? 1f : 0f);
            if (set.Contains("+flatn+")) Shader.SetGlobalFloat("_CitySimProbeFlatN", on ? 1f : 0f);
        }

        // After a bench run: the renderer, tools, transit, terrain and minimap follow the peak city.
        private void ShowBenchPeak(City peak)
        {
            // Bindings made before the bench now follow the peak city.
            if (_cityRenderer != null) _cityRenderer.Rebind();
            // Tools and transit are rebound like the renderer so they work on the peak city.
            if (_cityTools != null) _cityTools.Rebind();
            if (_cityTransit != null) _cityTransit.Rebind();
            // Runs after the renderer is rebound, because it is handed that renderer.
            CityTerrainSync.Sync(_game, _islandRoot, _cityRenderer);
            // Every chunk is built now, not only the ones near the camera.
            if (_cityRenderer != null) _cityRenderer.BuildAllNow();
            // The minimap follows the new city too.
            if (_minimap != null) _minimap.Rebuild();
            // Raised last, once every view is rebuilt, so listeners see the finished state.
            if (_game.Changed != null) _game.Changed();
            Debug.Log("Shots: renderer rebuilt for the peak city (" + (_cityRenderer != null
                ? "full rebuild of every chunk" : "no renderer") + "), minimap rebuilt");
        }

        /// <summary>
        /// Coroutine that handles tokens strictly in order; a token that starts a bench or check is
        /// awaited before the next runs. Parse errors in numeric tokens are not caught here.
        /// </summary>
        private System.Collections.IEnumerator ShotsRun(string line)
        {
            // The shots folder sits one level above Application.dataPath and is created if needed;
            // each capture is written there as name.png.
            var dir = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(Application.dataPath, "..", "shots"));
            System.IO.Directory.CreateDirectory(dir);
            // Invariant culture makes "1.5" parse the same on any system locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var grid = false;
            CityCivic.MarkShotRun();
            // Empty entries are dropped, so repeated spaces never yield empty tokens.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // [stay] leaves the run in play when it is done; a simbench token implies it.
            var stayInPlay = false;
            var bench = false;
            // This pre-scan settles stay and simbench before any token runs, wherever they appear
            // in the line.
            foreach (var w in words)
            {
                if (w == "stay") stayInPlay = true;
                else if (w.StartsWith("simbench:")) { bench = true; stayInPlay = true; }
            }
            // Real-time seconds, so the wait ignores Time.timeScale and game speed.
            yield return new WaitForSecondsRealtime(6f);
            foreach (var token in words)
            {
                // The flag stays set for every shot token after it, not for those before.
                if (token == "grid") { grid = true; continue; }
                // Yielding the nested coroutine makes the run wait until that check has finished.
                if (token.StartsWith("regionperf")) { yield return RegionPerf(token); continue; }
                if (token == "homeflow") { yield return HomeFlowCheck(); continue; }
                if (token == "stay") continue;
                if (token.StartsWith("city:"))
                {
                    // Previews the numbered city, then waits 4 seconds for it to appear before the
                    // next token.
                    PreviewCity(int.Parse(token.Substring("city:".Length), inv),
                        0f, SeaFade);
                    yield return new WaitForSecondsRealtime(4f);
                    continue;
                }
                if (token.StartsWith("demo:"))
                {
                    // Starts the demo with no wait; a following wait: token gives it time.
                    RunCityDemo(int.Parse(token.Substring("demo:".Length), inv), false);
                    continue;
                }
                if (token.StartsWith("simbench:"))
                {
                    // One frame passes after the bench starts before the next token.
                    RunCityBench(int.Parse(token.Substring("simbench:".Length), inv));
                    yield return null;
                    continue;
                }
                if (token.StartsWith("layer:")) { SetCityLayer(token.Substring("layer:".Length)); continue; }
                // upscaler:mode switches the upscaler before a shot or perf pass and logs what the
                // switch came to.
                if (token.StartsWith("upscaler:"))
                {
                    // Case-insensitive; an unknown mode name is skipped without logging but still
                    // costs the 1-second wait.
                    if (Enum.TryParse<UpscalerOption.Mode>(token.Substring("upscaler:".Length), true, out var ut))
                    {
                        UpscalerOption.Apply(ut, false);
                        Debug.Log("Shots: upscaler " + ut + " requested, running "
                            + UpscalerOption.Current + ", " + UpscalerOption.Status);
                    }
                    yield return new WaitForSecondsRealtime(1f);
                    continue;
                }
                // panel:name / panel:name,tab photograph a menu open.
                if (token.StartsWith("panel:"))
                {
                    if (_panels != null) _panels.Script(token.Substring("panel:".Length));
                    yield return new WaitForSecondsRealtime(0.6f);
                    continue;
                }
                // view:x,z,dist,pitch[,yaw] snaps the camera, its pivot on the terrain height there.
                if (token.StartsWith("view:"))
                {
                    // At least four comma values are required. Snap order is pivot, yaw, pitch,
                    // dist: view:100,200,50,35 pivots at (100, terrain height, 200) with yaw 0,
                    // pitch 35 and distance 50.
                    var v = token.Substring("view:".Length).Split(',');
                    // Without a game the pivot height is 0.
                    var terrainY = _game != null ? _game.Field.HeightAt(
                        float.Parse(v[0], inv), float.Parse(v[1], inv), false) : 0f;
                    if (_orbit != null) _orbit.SnapTo(
                        new Vector3(float.Parse(v[0], inv), terrainY, float.Parse(v[1], inv)),
                        v.Length > 4 ? float.Parse(v[4], inv) : 0f,
                        float.Parse(v[3], inv), float.Parse(v[2], inv));
                    yield return new WaitForSecondsRealtime(2f);
                    continue;
                }
                // speed:n sets the game speed.
                if (token.StartsWith("speed:"))
                {
                    if (_game != null) _game.SetSpeed(int.Parse(token.Substring("speed:".Length), inv));
                    continue;
                }
                // do:phrase runs a CityTools.Script phrase and logs its answer.
                if (token.StartsWith("do:"))
                {
                    if (_cityTools != null)
                        Debug.Log("Shots: do " + token.Substring("do:".Length) + " -> "
                            + _cityTools.Script(token.Substring("do:".Length)));
                    yield return new WaitForSecondsRealtime(0.3f);
                    continue;
                }
                // disaster:name applies a disaster now and logs the result.
                if (token.StartsWith("disaster:"))
                {
                    if (_game != null)
                    {
                        // Enum.Parse is case-sensitive here, so the name must match a Disaster
                        // member exactly; an unknown name throws.
                        var d = (CitySim.Simulation.Cities.Disaster)Enum.Parse(
                            typeof(CitySim.Simulation.Cities.Disaster), token.Substring("disaster:".Length));
                        Debug.Log("Shots: disaster -> " + _game.Do(new DisasterCommand(d),
                            null).ToString());
                    }
                    continue;
                }
                if (token.StartsWith("extrazones:"))
                {
                    ShotsExtraZones(int.Parse(token.Substring("extrazones:".Length), inv));
                    continue;
                }
                // regionio: write two zones' state, read it back into a second session's
                // objects, compare tick, fund and city day counts field by field.
                if (token == "regionio") { ShotsRegionIo(); continue; }
                if (token == "regionlog") { ShotsRegionLog(); continue; }
                if (token.StartsWith("claim:"))
                {
                    ShotsClaim(long.Parse(token.Substring("claim:".Length), inv));
                    continue;
                }
                // funds:n adds n to the city's funds.
                if (token.StartsWith("funds:"))
                {
                    // Added, not set; long.Parse takes a leading minus, so funds:-500 takes 500
                    // away.
                    if (_game != null) _game.Sim.Funds += long.Parse(token.Substring("funds:".Length), inv);
                    continue;
                }
                // ticks:n advances n sim ticks and logs day, population, funds and message.
                if (token.StartsWith("ticks:"))
                {
                    if (_game != null)
                    {
                        // All n steps run in this one frame, with no yield between them.
                        var n = int.Parse(token.Substring("ticks:".Length), inv);
                        for (var i = 0; i < n; i++) _game.Step();
                        Debug.Log("Shots: ticks " + n + " -> engine day " + _game.Sim.Days
                            + ", population " + _game.Sim.Population.Total + ", funds " + _game.Sim.Funds
                            + ", message: " + _game.Message);
                    }
                    continue;
                }
                if (token == "daynight") { SetDayNight(true); continue; }
                // civic:spec enables the civic options; a bare civic uses f3,p2.
                if (token.StartsWith("civic:")) { CityCivic.Enable(token.Substring("civic:".Length)); continue; }
                if (token == "civic") { CityCivic.Enable("f3,p2"); continue; }
                if (token.StartsWith("civicpower:"))
                    { CityCivic.ForcePower = int.Parse(token.Substring("civicpower:".Length), inv); continue; }
                if (token.StartsWith("civicsel:"))
                    { CityCivic.Selection = int.Parse(token.Substring("civicsel:".Length), inv); continue; }
                // civicbench:[cat:]args runs the civic bench, category f3 unless the first two
                // letters name another.
                if (token.StartsWith("civicbench:"))
                {
                    // Each civic bench gets its own object, destroyed once its run completes.
                    var civicBench = new GameObject("Civic bench").AddComponent<CivicBench>();
                    var arg = token.Substring("civicbench:".Length);
                    var cat = "f3";
                    // "p2:abc" has length over 3 and ':' at index 2; if "p2" is a known key, the
                    // category becomes p2 and the argument becomes "abc". Anything else keeps f3
                    // and the whole argument.
                    if (arg.Length > 3 && arg[2] == ':'
                        && Buildings.CivicSpec.ByKey(arg.Substring(0, 2)) != null)
                    { cat = arg.Substring(0, 2); arg = arg.Substring(3); }
                    yield return civicBench.Run(this, arg, cat);
                    Destroy(civicBench.gameObject);
                    continue;
                }
                // houses:0 and apartments:0 turn those buildings off; aptspot:name,dist,pitch[,yaw]
                // photographs the apartments' dense spot; aptlook only records the look in the log.
                if (token == "houses:0") { CityHouses.Disabled = true; continue; }
                // Arguments are name, dist, pitch and optional yaw; the pivot is the apartments'
                // densest spot at height 0.
                if (token.StartsWith("aptspot:"))
                {
                    var spotArgs = token.Substring("aptspot:".Length).Split(',');
                    var apts = _cityRenderer != null ? _cityRenderer.Apartments : null;
                    // With no renderer, or no active or standing blocks, the token only logs a
                    // warning and takes no photo.
                    if (apts == null || !apts.Active || apts.Count == 0)
                    {
                        Debug.LogWarning("Shots: aptspot, no apartment blocks standing");
                        continue;
                    }
                    var spot = apts.DenseSpot();
                    spot.y = 0f;
                    if (_orbit != null) _orbit.SnapTo(spot,
                        spotArgs.Length > 3 ? float.Parse(spotArgs[3], inv) : 0f,
                        float.Parse(spotArgs[2], inv), float.Parse(spotArgs[1], inv));
                    // The camera is snapped again after the wait, in case loading moved it.
                    yield return new WaitForSecondsRealtime(4f);
                    if (_orbit != null) _orbit.SnapTo(spot,
                        spotArgs.Length > 3 ? float.Parse(spotArgs[3], inv) : 0f,
                        float.Parse(spotArgs[2], inv), float.Parse(spotArgs[1], inv));
                    yield return new WaitForSecondsRealtime(1f);
                    // The capture is requested at end of frame, and two more frames pass before
                    // logging and the next token.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, spotArgs[0] + ".png"));
                    yield return null;
                    yield return null;
                    Debug.Log("Shots: saved " + spotArgs[0] + " at the apartments' dense spot " + spot
                        + "; " + _cityRenderer.Apartments.Summary()
                        + "; census not drawn/LOD0/LOD1/LOD2 " + string.Join("/", apts.Census)
                        + ", draw calls " + apts.DrawCalls);
                    continue;
                }
                if (token == "aptplot:entrance" || token == "aptplot:mean_ground")
                {
                    // entrance gives 1, mean_ground gives 0.
                    CityApartments.PlotOverride = token == "aptplot:entrance" ? 1 : 0;
                    continue;
                }
                if (token == "apartments:0") { CityApartments.Disabled = true; continue; }
                if (token.StartsWith("aptlook:"))
                {
                    Debug.Log("Shots: aptlook " + token.Substring("aptlook:".Length)
                        + " (set with the command line -aptlook before the run; here for the record)");
                    continue;
                }
                // mix is handled before the general form, which would try to parse "mix" as a
                // number.
                if (token == "housestate:mix") { CityHouseState(-1f, 1f); continue; }
                if (token.StartsWith("housestate:"))
                {
                    var hs = token.Substring("housestate:".Length).Split(',');
                    // housestate:a[,b] with b defaulting to 1.
                    CityHouseState(float.Parse(hs[0], inv), hs.Length > 1 ? float.Parse(hs[1], inv) : 1f);
                    continue;
                }
                if (token.StartsWith("housebench:"))
                {
                    var houseBench = new GameObject("House bench").AddComponent<CityHouseBench>();
                    // The label is placeholders when houses are disabled, houses when the
                    // renderer's houses are active, otherwise nohouses. A non-empty state tag is
                    // appended, as in "houses-" plus the tag.
                    var look = CityHouses.Disabled ? "placeholders"
                        : _cityRenderer != null && _cityRenderer.Houses != null && _cityRenderer.Houses.Active
                            ? "houses" : "nohouses";
                    yield return houseBench.Run(this, token.Substring("housebench:".Length),
                        look + (_houseStateTag != "" ? "-" + _houseStateTag : ""));
                    Destroy(houseBench.gameObject);
                    continue;
                }
                // streettest[:n] runs the street test through CityScript and logs its result.
                if (token == "streettest" || token.StartsWith("streettest:"))
                {
                    // A bare streettest passes no argument; streettest:n passes "streettest,n".
                    Debug.Log("Shots: " + CityScript(token == "streettest"
                        ? "streettest" : "streettest," + token.Substring("streettest:".Length)));
                    yield return new WaitForSecondsRealtime(0.5f);
                    continue;
                }
                // Only the exact value off turns the new streets off; any other value turns them
                // on.
                if (token.StartsWith("streets:")) { SetNewStreets(token.Substring("streets:".Length) != "off"); continue; }
                // powertest[:n] runs the power test through CityScript and logs its result.
                if (token == "powertest" || token.StartsWith("powertest:"))
                {
                    Debug.Log("Shots: " + CityScript(token == "powertest"
                        ? "powertest" : "powertest," + token.Substring("powertest:".Length)));
                    yield return new WaitForSecondsRealtime(0.5f);
                    continue;
                }
                // Same rule as streets: only off disables.
                if (token.StartsWith("power:")) { SetNewPower(token.Substring("power:".Length) != "off"); continue; }
                if (token == "powerbench") { CityScript("powerbench"); yield return null; continue; }
                if (token == "streetbench") { CityScript("streetbench"); yield return null; continue; }
                // hour:h steps the sim until the day clock reaches hour h (24-hour clock).
                if (token.StartsWith("hour:"))
                {
                    if (_game != null)
                    {
                        // A day here is 300 ticks: hour:18 wants tick 18 / 24 * 300 = 225 of the
                        // day.
                        const int dayTicks = 300;
                        var wantEnd = (int)(float.Parse(token.Substring("hour:".Length), inv) / 24f * dayTicks);
                        // The hour is the world's clock, so the start offset is taken out.
                        var wantTodTick = ((wantEnd - _game.StartOffsetTicks) % dayTicks + dayTicks) % dayTicks;
                        while (_game.Sim.Days % dayTicks != wantTodTick) _game.Step();
                    }
                    continue;
                }
                if (token.StartsWith("wait:"))
                {
                    yield return new WaitForSecondsRealtime(float.Parse(token.Substring("wait:".Length), inv));
                    continue;
                }
                if (token.StartsWith("perf:"))
                {
                    // Measures average fps over the window and the worst frame, which is what a hitch
                    // looks like. Logged like every other shot result.
                    var secs = float.Parse(token.Substring("perf:".Length), inv);
                    // Frame count and real time are sampled at the start; the loop ends on the
                    // first frame at or past the window.
                    var f0 = Time.frameCount;
                    var t0 = Time.realtimeSinceStartup;
                    var worst = 0f;
                    var last = t0;
                    while (Time.realtimeSinceStartup - t0 < secs)
                    {
                        yield return null;
                        var now = Time.realtimeSinceStartup;
                        // Worst is the largest gap between two frames inside the window, so one
                        // hitch shows even when the average looks fine.
                        worst = Mathf.Max(worst, now - last);
                        last = now;
                    }
                    // Average fps is frames over elapsed seconds: 120 frames in 2.0 s logs 60.0.
                    var frames = Time.frameCount - f0;
                    var elapsed = Time.realtimeSinceStartup - t0;
                    Debug.Log("Shots: perf " + (frames / elapsed).ToString("0.0") + " fps average, worst frame "
                        + (worst * 1000f).ToString("0") + " ms"
                        + (_game != null ? ", engine day " + _game.Sim.Days
                            + ", population " + _game.Sim.Population.Total : ""));
                    continue;
                }
                // Any other token is a shot, name:x,z,dist,pitch[,yaw[,options]]; a token with no
                // colon, or one that starts with a colon, is skipped silently.
                var colon = token.IndexOf(':');
                if (colon <= 0) continue;
                var name = token.Substring(0, colon);
                var parts = token.Substring(colon + 1).Split(',');
                // Fewer than four values after the colon only logs a warning and skips the token.
                if (parts.Length < 4)
                {
                    Debug.LogWarning("Shots: need name:x,z,dist,pitch[,yaw] in " + token);
                    continue;
                }
                var x = float.Parse(parts[0], inv);
                var z = float.Parse(parts[1], inv);
                var dist = float.Parse(parts[2], inv);
                var pitch = float.Parse(parts[3], inv);
                var yaw = parts.Length > 4 ? float.Parse(parts[4], inv) : 0f;
                // [noshadow] [nossao] [noy] [notex] [flatn]: probe options that apply to this
                // camera only; turned off after the capture.
                var opts = parts.Length > 5 ? parts[5] : "";
                // Probes go on before the camera moves and stay on through the capture.
                ShotsProbe(opts, true);
                // Snapped again after the wait, once loading has settled.
                if (_orbit != null) _orbit.SnapTo(new Vector3(x, 0f, z), yaw, pitch, dist);
                // The grid choice from earlier tokens is applied to this shot before the wait.
                _shotsGrid = grid;
                yield return new WaitForSecondsRealtime(3f);
                // Unlike view:, this pivot stays at height 0 and is not lifted to the terrain.
                if (_orbit != null) _orbit.SnapTo(new Vector3(x, 0f, z), yaw, pitch, dist);
                yield return new WaitForSecondsRealtime(1f);
                yield return new WaitForEndOfFrame();
                // A repeated name overwrites the earlier PNG.
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(dir, name + ".png"));
                yield return null;
                yield return null;
                // Runs after the two extra frames, so the probes are still on when the capture is
                // taken.
                ShotsProbe(opts, false);
                // Each shot log records the active state, per-LOD census and draw calls of houses
                // and apartments when the renderer has them.
                var houses = _cityRenderer != null ? _cityRenderer.Houses : null;
                Debug.Log("Shots: saved " + name + (opts != "" ? " [" + opts + "]" : "")
                    + (houses != null ? "; L1 houses " + (houses.Active ? "active"
                        : "NOT active") + ", census not drawn/LOD0/LOD1/LOD2 "
                        + string.Join("/", houses.Census) + ", draw calls " + houses.DrawCalls : "")
                    + (_cityRenderer != null && _cityRenderer.Apartments != null
                        ? "; R2/R3 apartments " + (_cityRenderer.Apartments.Active ? "active"
                            : "NOT active") + ", census "
                        + string.Join("/", _cityRenderer.Apartments.Census)
                        + ", draw calls " + _cityRenderer.Apartments.DrawCalls : ""));
            }
            // One second passes after the last token before the run ends.
            yield return new WaitForSecondsRealtime(1f);
            Debug.Log("Shots done: " + dir);
            // Stay, or any simbench token, ends the coroutine here and leaves Play running.
            if (stayInPlay)
            {
                Debug.Log("Shots: Play left running (" + (bench
                    ? "simbench: the peak city is on screen, paused"
                    : "stay token") + ")");
                yield break;
            }
            // Application.Quit does nothing in the Unity Editor, only in a built player.
            Application.Quit();
        }

        private int _savedSpeed = 1;
        private string _underPrevLayer = "form";
        private string _houseStateTag = "";
        private string _hint = "";
        private readonly ReadoutHistory _readouts = new ReadoutHistory();
        private float _homeBarUi = 1f;
        private float _homeShownAt = -1f;
        private float _homeReadyAt = -1f;
        private float _homeRevealSeconds = 2.4f;
        private float _homeHazeStart = 0.03f;
        private bool _homePrewarmDone = true;
        /// <summary>
        /// Public, so Unity serializes it and a value set in the Inspector replaces this initial
        /// one.
        /// </summary>
        public ulong Seed = 20261011;
        private string _status = "";
        private int _selected = -1;
        private readonly List<Rect> _uiRects = new List<Rect>();
        private int _uiRectsFrame = -1;
        private string _mayorInput = "";
        private string _nameInput = "";

        private float _probeNear = -1f;
        private float _probeFar = -1f;
        private readonly Dictionary<Renderer, Material> _plainSwapped = new Dictionary<Renderer, Material>();
        private LightShadows _probeSunShadows = LightShadows.Soft;
        private readonly Dictionary<string, int> _camRenders = new Dictionary<string, int>();
        private int _censusFirstFrame = -1;
        private int _censusLastFrame = -1;
        private float _probeOldScale = 1f;
        private int _probeHdr = -1;

        private readonly List<TraceRow> _traceRows = new List<TraceRow>();

        private readonly List<Renderer> _bareHidden = new List<Renderer>();
    }
}
