/*
 * Builds the island region and moves the camera between the region view and a single city plot. It
 * reads launch flags and settings files, loads island terrain from the cache or generates it, and
 * assembles one "World" object holding terrain chunks, forest, sea and plot overlay. BuildIsland
 * drains BuildWorldSteps within one call, while BuildIslandAsync spreads the same steps over
 * frames, either behind the loading bar or hidden behind the home screen. Once built, plot clicks
 * fly the orbit camera, and EnterCity and LeaveCity swap camera bounds, shader clip globals and
 * sky settings; the faded variants wrap them in coroutines guarded by _entering and _leaving.
 * Rects recorded each frame by AddUi feed PointerOverUi, which blocks edge scrolling, plot hover
 * and clicks.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using CitySim.Hud;
using CitySim.Simulation.Region;
using CitySim.UiMock;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Stopwatch = System.Diagnostics.Stopwatch;
using SimCore = CitySim.Simulation.Core;

namespace CitySim
{
    public sealed partial class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// Creates the camera object with its listener, orbit controller and sun; _cam and _orbit
        /// must exist before OverviewDistance, RegionBounds or any city switch runs.
        /// </summary>
        private void InitCamera()
        {
            // The MainCamera tag lets Unity's Camera.main find this camera.
            var camGo = new GameObject("Region Camera") { tag = "MainCamera" };
            _cam = camGo.AddComponent<Camera>();
            _cam.fieldOfView = 38f;
            _cam.nearClipPlane = 1f;
            _cam.farClipPlane = 9000f;
            camGo.AddComponent<AudioListener>();

            _orbit = camGo.AddComponent<OrbitCamera>();
            _orbit.Cam = _cam;
            // Edge scrolling stops while a modal is open or the pointer is over the UI.
            _orbit.EdgeBlocked = () => HudUi.Modal || PointerOverUi();

            _sun = Atmosphere.Build(_cam);
        }

        /// <summary>
        /// Only "-seed N" is read; the loop stops one short so args[i + 1] always exists, and a
        /// trailing "-seed" with no value is ignored.
        /// </summary>
        private void ParseArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                // TryParse writes zero on failure, so "-seed abc" sets Seed to 0 rather than
                // keeping an earlier value.
                if (args[i] == "-seed") ulong.TryParse(args[i + 1], out Seed);
            }
        }

        /// <summary>The value after a launch flag, "" when the flag has none, null when the flag is absent.</summary>
        private static string Arg(string flag)
        {
            // Forwards unchanged, so Arg and ArgRaw always agree.
            return ArgRaw(flag);
        }

        /// <summary>The same lookup on the raw launch command line.</summary>
        private static string ArgRaw(string flag)
        {
            string[] args = Environment.GetCommandLineArgs();
            // IndexOf matches exactly and case-sensitively, and a repeated flag uses its first
            // occurrence.
            int i = Array.IndexOf(args, flag);
            if (i < 0) return null;
            // A following flag is not a value, so "-nocache -seed 5" gives "" for -nocache.
            return i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[i + 1] : "";
        }

        /// <summary>The trimmed text of a settings file one folder above Application.dataPath, null when there is none.</summary>
        public static string FileSetting(string fileName)
        {
            // Application.dataPath is the Assets folder in the editor and the data folder in a
            // player, so the file sits beside them.
            string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", fileName));
            // Read errors are not caught here and reach the caller.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        // The cache serves the cached seed and the persisted one.
        private bool Cacheable(ulong seed)
        {
            // A zero _persistSeed counts as no persisted seed, so seed 0 is cacheable only when it
            // equals CachedSeed.
            return seed == CachedSeed || (_persistSeed != 0UL && seed == _persistSeed);
        }

        private bool UseCache(ulong seed)
        {
            // "-nocache" with or without a value only skips loading; the save in Generate checks
            // Cacheable alone, so such a run still rewrites the cache.
            return Cacheable(seed) && Arg("-nocache") == null;
        }

        private RegionGenResult Generate(ulong seed)
        {
            // The table is reloaded and _options replaced on every call, before the cache is
            // consulted, so later steps read the current table even when the terrain comes from
            // the cache.
            TextAsset asset = Resources.Load<TextAsset>("data/region/terrain");
            _options = RegionTerrainOptions.FromTable(SimCore.DataTable.Parse(asset.text));
            // The cache key is computed from the same table text passed to both TryLoad and Save.
            string key = RegionTerrainCache.Key(asset.text);
            string note = "";
            if (UseCache(seed))
            {
                RegionTerrain cached = RegionTerrainCache.TryLoad(seed, key, out note);
                if (cached != null)
                {
                    UnityEngine.Debug.Log("Island loaded from the cache");
                    return new RegionGenResult
                    {
                        Success = true,
                        Terrain = cached,
                        Attempts = cached.Attempt + 1
                    };
                }
                // Reached only for a cacheable seed that missed; note carries TryLoad's reason.
                UnityEngine.Debug.Log($"Island cache not used: {note}");
            }

            RegionGenResult result = RegionGenerator.Generate(_options, seed);
            // Only successful results for cacheable seeds are saved; a failed search leaves the
            // cache as it was.
            if (result.Success && Cacheable(seed)) RegionTerrainCache.Save(result.Terrain, key);
            return result;
        }

        /// <summary>
        /// Blocking build: generation and every world step run before this returns, with no frames
        /// yielded. It neither checks nor sets _busy, and it never uses the worker prebake.
        /// </summary>
        public void BuildIsland(ulong seed)
        {
            Seed = seed;
            var watch = Stopwatch.StartNew();
            RegionGenResult result = Generate(seed);
            // On failure BuildWorldSteps never runs, so the previous world is not destroyed and
            // stays in place.
            if (!result.Success) { _status = $"Seed {seed} did not make a usable island."; return; }
            IEnumerator steps = BuildWorldSteps(result.Terrain, watch);
            while (steps.MoveNext()) { }
        }

        /// <summary>
        /// Frame-spread build. A foreground build drives _loading; a background build only raises
        /// _homeProgress and leaves the world inactive until the home screen is active. A call made
        /// while another build holds _busy does nothing.
        /// </summary>
        private IEnumerator BuildIslandAsync(ulong seed, bool towerProof = false, bool background = false)
        {
            if (_busy) yield break;
            _busy = true;
            Seed = seed;
            if (!background)
            {
                _loading.ShowBar = true;
                _loading.Show();
                _loading.Status = "Generating the island";
                _loading.Progress = 0.02f;
            }
            else _homeProgress = 0.02f;

            var sw = Stopwatch.StartNew();
            RegionGenResult result = null;
            Exception error = null;
            TextAsset asset = Resources.Load<TextAsset>("data/region/terrain");
            _options = RegionTerrainOptions.FromTable(SimCore.DataTable.Parse(asset.text));
            // The worker lambda captures this local, so it keeps these options even if _options is
            // replaced during the search.
            RegionTerrainOptions opts = _options;
            // The staging tiles stand at the island's size while it builds.
            if (background) _homeTexTiles = new Vector2Int(_options.Width, _options.Height);
            string key = RegionTerrainCache.Key(asset.text);
            string note = "";

            if (UseCache(seed))
            {
                RegionTerrain cached = RegionTerrainCache.TryLoad(seed, key, out note);
                if (cached != null)
                {
                    UnityEngine.Debug.Log($"Island loaded from the cache in {sw.ElapsedMilliseconds} ms");
                    if (!background)
                    {
                        _loading.Status = "Loading the saved island";
                        _loading.Progress = 0.6f;
                    }
                    else _homeProgress = HomeFlyClimbLookOnward;
                    result = new RegionGenResult
                    {
                        Success = true,
                        Terrain = cached,
                        Attempts = cached.Attempt + 1
                    };
                }
            }

            if (result == null)
            {
                // Repeats the cache test so the miss is logged only for seeds that could have been
                // cached.
                if (UseCache(seed)) UnityEngine.Debug.Log($"Island cache not used: {note}");
                // The search runs on a worker thread so the main thread can keep driving the progress bar.
                var worker = new Thread(() =>
                {
                    // An exception from the search is handed back through error and checked only
                    // after the thread has ended.
                    try { result = RegionGenerator.Generate(opts, seed); }
                    catch (Exception ex) { error = ex; }
                }) { IsBackground = true, Name = "island generator" };
                worker.Start();
                // Polled once per frame with no timeout; the coroutine waits as long as the search
                // runs.
                while (worker.IsAlive)
                {
                    // Creep towards 0.6 but never fake completion.
                    float p = 0.02f + 0.58f * Mathf.Clamp01(
                        (float)sw.Elapsed.TotalSeconds / HomeFlyTableSeconds);
                    if (!background) _loading.Progress = p;
                    else _homeProgress = p * 0.5f; // the first half of the bar
                    yield return null;
                }

                // As in Generate, only a successful search for a cacheable seed is saved.
                if (error == null && result != null && result.Success && Cacheable(seed))
                {
                    RegionTerrainCache.Save(result.Terrain, key);
                }
            }

            // Failure path: the old world stays, _homeBuildFailed is set for foreground builds
            // too, and _busy is released so another build can start.
            if (error != null || result == null || !result.Success)
            {
                _status = $"Seed {seed} did not make a usable island." + (error != null ? $" {error.Message}" : "");
                if (!background)
                {
                    _loading.Status = _status;
                    _loading.Finish();
                }
                _homeBuildFailed = true;
                _busy = false;
                yield break;
            }

            // Every yield inside BuildWorldSteps becomes one frame here, and the same stopwatch
            // keeps counting into the final status.
            IEnumerator steps = BuildWorldSteps(result.Terrain, sw, background);
            while (steps.MoveNext()) yield return null;
            if (!background)
            {
                _loading.Progress = 1f;
                _loading.Status = "Ready";
            }

            // Runs after the world exists but before the loading bar closes.
            if (towerProof) BuildTowerProofOnIsland();

            if (!background) _loading.Finish();
            _busy = false;
            // Foreground builds start the jitter and shots probes here; UiPreview returns early on
            // those prefixes, so each preview value is handled in one place only.
            string preview = FileSetting("uipreview.txt");
            if (!background && preview != null && preview.StartsWith("jitter")) StartCoroutine(JitterProbeRun(preview));
            if (!background && preview != null && preview.StartsWith("shots")) StartCoroutine(ShotsRun(preview));
        }

        // Field -> textures and chunks -> forest -> sea -> plots. `pre` is the worker-thread prebake
        // when it ran; when it failed it is discarded and everything builds inline.
        private IEnumerator BuildWorldSteps(RegionTerrain terrain, Stopwatch sw, bool background = false)
        {
            // Destroy takes effect at the end of the frame, so the old world is gone before the
            // next frame renders.
            if (_world != null) Destroy(_world);
            _terrain = terrain;
            var swPart = Stopwatch.StartNew();
            // Only background builds start the worker prebake; foreground builds always compute
            // the field inline.
            IslandPrebake pre = background ? IslandPrebake.Start(_terrain, Seed) : null;
            if (pre != null)
            {
                // The eight seconds only shape the bar: after four seconds of waiting it shows at
                // least HomeFlyClimbLookOnward + 0.25, and Max keeps it from moving backwards.
                const float expected = 8f;
                var waitSw = Stopwatch.StartNew();
                while (!pre.Done)
                {
                    _homeProgress = Mathf.Max(_homeProgress, HomeFlyClimbLookOnward
                        + 0.5f * Mathf.Clamp01((float)waitSw.Elapsed.TotalSeconds / expected));
                    yield return null;
                }
                // A failed prebake is discarded, so every later stage takes its inline path.
                if (pre.Error != null || pre.Field == null)
                {
                    UnityEngine.Debug.LogError($"Island prebake failed: {pre.Error}");
                    pre = null;
                    _field = new RegionHeightField(_terrain);
                }
                else
                {
                    _field = pre.Field;
                    UnityEngine.Debug.Log(
                        $"BUILDPART: worker threads (field {pre.FieldMs} ms, control {pre.ControlMs},"
                        + $" normals {pre.SmoothMs}, depth {pre.DepthMs}, trees {pre.ForestMs},"
                        + $" mip chains {pre.MipsMs}, terrain chunk meshes {pre.ChunkMs}),"
                        + $" main thread waited {waitSw.ElapsedMilliseconds} ms");
                }
            }
            else
            {
                _field = new RegionHeightField(_terrain);
                UnityEngine.Debug.Log($"BUILDPART: height field {swPart.ElapsedMilliseconds} ms");
            }
            _world = new GameObject("World");
            // A background world stays inactive so nothing shows behind the home screen until it
            // is switched on elsewhere.
            if (background) _world.SetActive(false);

            Step(0.62f, "Shaping the terrain");
            yield return null;
            while (background && !_homeActive) yield return null;

            swPart.Restart();
            Texture2D depthTex = null;
            IEnumerator fill = null;
            ChunkBakeSet chunkBakes = null;
            Texture2D control;
            Texture2D smooth;
            if (pre != null && pre.Error == null)
            {
                // Reuse the staged textures when they match the prebake's size.
                IslandBuilder.BackgroundTextures staged = _homeTex;
                // The staged set is consumed once; the next build allocates or stages its own.
                _homeTex = null;
                // A missing staged set, or one whose size differs from the prebaked control data,
                // is replaced by a freshly allocated set at the terrain's size.
                if (staged == null || staged.W != pre.Control.W || staged.H != pre.Control.H)
                {
                    Stall.Begin();
                    staged = IslandBuilder.AllocateBackground(_terrain.Width, _terrain.Height,
                        SystemInfo.SupportsTextureFormat(TextureFormat.R16));
                    Stall.Mark("allocate the map textures");
                }
                control = staged.Control;
                smooth = staged.Smooth;
                depthTex = staged.Depth;
                fill = IslandBuilder.FillBackground(staged, pre.Control, pre.Smooth, pre.Depth);
                chunkBakes = new ChunkBakeSet { Bakes = pre.Chunks };
            }
            else
            {
                // Inline path: the control map is baked from the field now, and no smoothed
                // texture is supplied.
                Stall.Begin();
                control = IslandBuilder.BakeControlMap(_field);
                Stall.Mark("control map texture");
                yield return null;
                smooth = null;
            }
            GameObject island = null;
            // The callback stores the built island root. The numeric argument is -1 when the
            // texture fill shares this loop, 5 for a background build without it, and 0 otherwise;
            // prebaked chunk meshes are passed only when the prebake succeeded.
            IEnumerator chunkSteps = IslandBuilder.BuildSteps(_field,
                Resources.Load<Material>("Materials/Terrain"), control, smooth,
                r => island = r, fill != null ? -1f : (background ? 5f : 0f),
                chunkBakes != null ? chunkBakes.Bakes : null);
            // With a fill, each frame alternates one texture stripe and one chunk step until both
            // finish or HomeFrameBudgetMs passes, so each frame takes at least one step of each
            // even when over budget.
            if (fill != null)
                while (fill != null || chunkSteps != null)
                {
                    // One clock keeps the texture fill and the chunk builds under the frame budget.
                    var waitSw = Stopwatch.StartNew();
                    Stall.Begin();
                    Stall.Phase = "textures and chunks";
                    while (true)
                    {
                        if (fill != null && !fill.MoveNext()) fill = null;
                        Stall.Mark("texture stripe");
                        if (chunkSteps != null && !chunkSteps.MoveNext()) chunkSteps = null;
                        Stall.Mark("terrain chunk");
                        if (fill == null && chunkSteps == null) break;
                        if (waitSw.Elapsed.TotalMilliseconds >= HomeFrameBudgetMs) break;
                    }
                    Stall.Mark("map textures and terrain chunks (one frame's share)");
                    yield return null;
                }
            else
            {
                while (chunkSteps.MoveNext()) yield return null;
            }
            // Drops the worker's large arrays once they are uploaded so they can be collected.
            if (pre != null)
            {
                // The worker's copies are no longer needed.
                pre.Control = null;
                pre.Smooth = null;
                // Depth is kept when no staged depth texture exists, because the depth map below
                // still builds from pre.Depth.
                if (depthTex != null) pre.Depth = null;
                pre.Chunks = null;
            }

            _islandRoot = island;
            UnityEngine.Debug.Log($"BUILDPART: textures and terrain chunks on the main thread {swPart.ElapsedMilliseconds} ms (frames included)");
            // worldPositionStays is false, so the island keeps its local placement under the world
            // root.
            island.transform.SetParent(_world.transform, false);
            Step(0.78f, "Planting the forests");
            yield return null;

            Stall.Begin();
            Stall.Phase = "forest";
            var forestGo = new GameObject("Forest");
            forestGo.transform.SetParent(_world.transform, false);
            _forest = forestGo.AddComponent<ForestRenderer>();
            // The forest reuses prebaked tree data only when the prebake succeeded; background
            // builds give it HomeFrameBudgetMs per step, foreground builds 0.
            IEnumerator forestSteps = _forest.BuildSteps(_field,
                Resources.Load<Material>("Materials/Foliage"), Seed, pre != null && pre.Error == null
                    ? pre.Forest : null,
                background ? HomeFrameBudgetMs : 0f);
            while (forestSteps.MoveNext())
            {
                Stall.Mark("forest piece");
                yield return null;
                // Restarting after the yield keeps the frame gap out of the next stall
                // measurement.
                Stall.Begin(); // exclude the frame gap
            }

            Stall.Mark("forest build");
            UnityEngine.Debug.Log($"Trees placed: {_forest.TreeCount}");

            Step(0.9f, "Filling the sea");
            yield return null;
            Stall.Begin();
            Stall.Phase = "sea";
            // Unity's plane primitive is 10 units square, so scaling by twice the width gives a
            // sea 20 × Width on each side, centred on the island; both axes use Width. A 512-wide
            // island gets a sea 10240 units across.
            GameObject sea = GameObject.CreatePrimitive(PrimitiveType.Plane);
            sea.name = "Sea";
            // DestroyImmediate removes the collider within this frame rather than at frame end.
            DestroyImmediate(sea.GetComponent<Collider>());
            sea.transform.SetParent(_world.transform, false);
            sea.transform.position = new Vector3(_terrain.Width / 2f, 0f, _terrain.Height / 2f);
            sea.transform.localScale = new Vector3(_terrain.Width * 2f, 1f, _terrain.Width * 2f);
            var rend = sea.GetComponent<MeshRenderer>();
            // A runtime copy of the shared material.
            var water = new Material(Resources.Load<Material>("Materials/Water")) { name = "Water (runtime)" };
            Stall.Mark("sea plane and material");
            // The depth texture comes, in order of preference, from the staged texture, from the
            // prebaked depth data, or from a bake of the field.
            Texture2D depthMap = depthTex != null ? depthTex : pre != null && pre.Error == null
                ? IslandBuilder.MakeDepthMap(pre.Depth)
                : IslandBuilder.BakeDepthMap(_field, HomeFlyBlendSeconds);
            water.SetTexture("_DepthMap", depthMap);
            Stall.Mark("water depth texture");
            water.SetVector("_MapRect", new Vector4(0f, 0f, _terrain.Width, _terrain.Height));
            // The same HomeFlyBlendSeconds value is passed to BakeDepthMap above and set as
            // _MaxDepth here.
            water.SetFloat("_MaxDepth", HomeFlyBlendSeconds);
            water.SetFloat("_FoamWidth", 0.3f);
            // Any "-oldsea" flag, with or without a value, sets _LogoSea to 0.
            if (Arg("-oldsea") != null) water.SetFloat("_LogoSea", 0f);
            water.SetTexture("_Control", control);
            rend.sharedMaterial = water;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;

            Step(0.96f, "Marking the plots");
            yield return null;
            Stall.Begin();
            Stall.Phase = "plots";
            var plotGo = new GameObject("Plots");
            plotGo.transform.SetParent(_world.transform, false);
            _plots = plotGo.AddComponent<PlotOverlay>();
            // Hover also stops while a probe is running, besides the modal and UI checks used for
            // edge scrolling.
            _plots.HoverBlocked = () => HudUi.Modal || PointerOverUi() || _probeRunning;
            _plots.Field = _field;
            _plots.LineMaterial = Resources.Load<Material>("Materials/Ribbon");
            _plots.Cols = _options.Cols;
            _plots.Rows = _options.Rows;
            _plots.PlotSize = _options.PlotSize;
            // Names are read from _region at call time; while _region is null every plot gets
            // null.
            _plots.NameOf = i => _region != null && _region.Plots[i].Claimed ? _region.Plots[i].Name : null;
            Stall.Mark("plots setup");
            _plots.Build();
            Stall.Mark("plots build");
            _plots.PlotClicked = OnPlotClicked;

            // The region state is keyed by seed and sized to Cols × Rows plots, and its claim
            // flags are copied into the overlay.
            _region = RegionState.LoadOrNew(Seed, _options.Cols * _options.Rows);
            for (int i = 0; i < _region.Plots.Length; i++) _plots.SetClaimed(i, _region.Plots[i].Claimed);

            RegionBounds();
            // On the home screen the overlay stays hidden and fully transparent; otherwise the
            // camera snaps to the whole-island overview at once.
            if (_homeActive)
            {
                // The plot overlay stays hidden on the home screen.
                if (!background) HomeAim();
                _plots.Suppressed = true;
                _plots.SetAlpha(0f);
            }
            else _orbit.SnapTo(OverviewTarget, 0f, OverviewPitch, OverviewDistance());
            // Clears selection, returns to region mode and turns off city clipping, so a rebuild
            // never starts inside a city.
            _selected = -1;
            _mode = Mode.Region;
            ResetCityClip();
            if (_forest != null) _forest.ClipRect = null;

            Step(0.99f, "Built");
            _status = $"Island {Seed} ready ({sw.ElapsedMilliseconds} ms, attempt {terrain.Attempt + 1})";
            // The prebake's hash is used when it exists; otherwise the terrain computes its own.
            UnityEngine.Debug.Log($"Terrain hash {pre?.TerrainHash ?? _terrain.Hash()}");
            UnityEngine.Debug.Log(_status);
            // Background builds skip UI previews.
            if (!background) UiPreview();
        }

        /// <summary>
        /// Reads uipreview.txt with its own try/catch, so an unreadable file skips the preview, and
        /// preview errors are logged rather than interrupting the build.
        /// </summary>
        private void UiPreview()
        {
            string what = "";
            try
            {
                string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "uipreview.txt"));
                if (File.Exists(path)) what = File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
            }
            // An empty value, or a jitter or shots run already started by BuildIslandAsync, means
            // nothing to do here.
            if (string.IsNullOrEmpty(what) || what.StartsWith("jitter") || what.StartsWith("shots")) return;
            try
            {
                UiPreviewInner(what);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"uipreview.txt '{what}' failed: {ex}");
            }
        }

        private void UiPreviewInner(string what)
        {
            // "frame…" adds the frame mock; only when the text also contains "city" does it claim
            // plot 4 and enter it, so the grid needs at least five plots.
            if (what.StartsWith("frame"))
            {
                _frameMock = gameObject.AddComponent<UiFrameMock>();
                _frameMock.Options(what);
                if (!what.Contains("city")) return;
                _selected = 4;
                Vector3 centre = _plots.PlotCentre(_selected);
                centre.y = Mathf.Max(0f, _field.HeightAt(centre.x, centre.z, false));
                _region.Plots[_selected].Claimed = true;
                _region.Plots[_selected].Name = "Ashgrove Mills";
                _plots.SetClaimed(_selected, true);
                EnterCity(_selected);
                _orbit.SnapTo(centre, 0f, CityPitch, _orbit.MaxDistance);
                return;
            }
            // "settings" claims every plot, cycling through the six names (plot 7 gets names[1]),
            // turns on the FPS display and opens settings.
            if (what == "settings")
            {
                string[] names = { "Ashgrove Mills", "Brindle Cross", "Calder Vale", "Dunmore", "Eastwick", "Fairhaven" };
                for (int i = 0; i < _region.Plots.Length; i++)
                {
                    _region.Plots[i].Claimed = true;
                    _region.Plots[i].Name = names[i % names.Length];
                    _plots.SetClaimed(i, true);
                }
                UserSettings.Current.ShowFps = true;
                EnsureSettings().Open();
                return;
            }

            // Any other value focuses plot 4 with the same pitch and distance as a plot click;
            // "bar" and "naming" leave it unclaimed, every other value claims it.
            _selected = 4;
            Vector3 target = _plots.PlotCentre(_selected);
            target.y = Mathf.Max(0f, _field.HeightAt(target.x, target.z, false));
            _orbit.SnapTo(target, 0f, 62f, _options.PlotSize * 0.95f);
            bool claimed = what != "bar" && what != "naming";
            _region.Plots[_selected].Claimed = claimed;
            _region.Plots[_selected].Name = claimed ? "Ashgrove Mills" : "";
            _plots.SetClaimed(_selected, claimed);
            if (what == "naming")
            {
                _nameInput = "Ashgrove Mills";
                _mode = Mode.Naming;
            }
            else if (what == "delete")
            {
                _mode = Mode.ConfirmDelete;
            }
            else if (what == "city")
            {
                EnterCity(_selected);
                _orbit.SnapTo(target, 0f, CityPitch, _orbit.MaxDistance);
            }
        }

        /// <summary>
        /// Moves the loading bar if one exists and raises _homeProgress but never lowers it. It
        /// logs how long the main thread spent since the previous call, charged to the previous
        /// step: calls at 10.00 s and 10.25 s log 250 ms for the first step's name.
        /// </summary>
        private void Step(float progress, string status)
        {
            if (_loading != null)
            {
                _loading.Progress = progress;
                _loading.Status = status;
            }
            float now = Time.realtimeSinceStartup;
            _homeProgress = Mathf.Max(_homeProgress, Mathf.Clamp01(progress));
            // Nothing is logged until a previous step has been recorded.
            if (_stepAt >= 0f && _stepWas.Length > 0)
                UnityEngine.Debug.Log($"BUILDSTEP: after '{_stepWas}' the main thread was held "
                    + ((now - _stepAt) * 1000f).ToString("0", CultureInfo.InvariantCulture) + " ms");
            _stepAt = now;
            _stepWas = status;
        }

        private void RegionBounds()
        {
            _orbit.Bounds = new Vector2(_terrain.Width, _terrain.Height);
            _orbit.MinDistance = 60f;
            // Example: a 512-wide island allows zooming out to 716.8 units.
            _orbit.MaxDistance = _terrain.Width * 1.4f;
        }

        private HudSettings EnsureSettings()
        {
            if (_settings == null) _settings = gameObject.AddComponent<HudSettings>();
            return _settings;
        }

        private Rect SettingsButtonRect()
        {
            Rect exit = ExitButtonRect();
            // Same size and row as the exit button, placed one button width plus
            // HomeFlyTableSeconds × Scale to its left.
            return new Rect(exit.x - exit.width - HomeFlyTableSeconds * HudUi.Scale, exit.y, exit.width, exit.height);
        }

        private Rect ExitButtonRect()
        {
            // At scale 1 this is a 47.6-unit square whose left edge is 71.4 units from the right
            // of the screen and whose top is 24 units down.
            float scale = HudUi.Scale;
            return new Rect(Screen.width - 84f * scale * 0.85f, 24f * scale,
                56f * scale * 0.85f, 56f * scale * 0.85f);
        }

        /// <summary>Records a screen rect (IMGUI coordinates) that owns the pointer for this frame and the next.</summary>
        private void AddUi(Rect screenRect)
        {
            // The list is refilled every frame, so a button that is no longer drawn stops claiming
            // the pointer one frame later.
            if (_uiRectsFrame != Time.frameCount) { _uiRects.Clear(); _uiRectsFrame = Time.frameCount; }
            _uiRects.Add(screenRect);
        }

        /// <summary>True when the pointer is over a recorded button, the HUD, the city panels or the frame mock.</summary>
        private bool PointerOverUi()
        {
            // Input.mousePosition counts y from the bottom, while IMGUI rects count it from the
            // top, hence the flip.
            var pos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Rects from this frame or the previous one count, so a check made before this frame's
            // OnGUI still sees last frame's buttons.
            if (_uiRectsFrame >= Time.frameCount - 1)
                foreach (var r in _uiRects) if (r.Contains(pos)) return true;
            if (_hud != null && _hud.Contains(pos)) return true;
            if (_panels != null && _panels.Contains(pos)) return true;
            return _frameMock != null && _frameMock.Contains(pos);
        }

        private void OnPlotClicked(int index)
        {
            // Clicks count only in region mode, with no city entry under way and no loading bar
            // showing.
            if (_mode != Mode.Region || _entering || (_loading != null && _loading.Visible)) return;
            if (PointerOverUi()) return;
            if (index == _selected) return;
            if (_zoomingOut) return;
            _selected = index;
            Vector3 target = _plots.PlotCentre(index);
            target.y = Mathf.Max(0f, _field.HeightAt(target.x, target.z, false));
            // Uses the same pitch 62 and distance of 0.95 plot sizes as the preview and LeaveCity.
            _orbit.FlyTo(target, 0f, 62f, _options.PlotSize * 0.95f, 1.4f);
            RegionState.Plot plot = _region.Plots[index];
            // A claimed plot shows its name and founding time; a free one shows the overlay's own
            // plot name.
            _status = plot.Claimed ? plot.Name + " (founded " + plot.FoundedUtc + ")" : _plots.PlotName(index) + ": free.";
        }

        private void ZoomOut()
        {
            // Only one zoom-out runs at a time, and OnPlotClicked ignores clicks until it ends.
            if (!_zoomingOut) StartCoroutine(ZoomOutRoutine());
        }

        private IEnumerator ZoomOutRoutine()
        {
            _zoomingOut = true;
            _orbit.FlyTo(OverviewTarget, 0f, OverviewPitch, OverviewDistance(), HomeFlyLevelSeconds);
            // Waits until _regionUi falls to HomeFlyStep or about one second of unscaled time
            // passes, whichever comes first, before clearing the selection.
            for (float t = 0f; _regionUi > HomeFlyStep && t < 1f; t += Time.unscaledDeltaTime)
                yield return null;
            _selected = -1;
            _zoomingOut = false;
        }

        private Vector3 OverviewTarget => new Vector3(_terrain.Width / 2f, 0f, _terrain.Height / 2f);

        /// <summary>
        /// The camera distance at which the whole island fits: the width against the horizontal
        /// half-angle with a 0.968 margin, the height against the vertical one with fixed factors,
        /// taking the larger. Example: field of view 38, aspect 16:9 and width 512 give 256 / 0.968
        /// / 0.612 ≈ 432 units by width.
        /// </summary>
        private float OverviewDistance()
        {
            float tanHalf = Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanHalfWide = tanHalf * _cam.aspect;
            float byWidth = _terrain.Width * 0.5f / 0.968f / tanHalfWide;
            float byHeight = _terrain.Height * Mathf.Sin(1.553343f) * 0.5f * 1.056f / tanHalf;
            return Mathf.Max(byWidth, byHeight);
        }

        private bool SideIsSea(Vector4 rect, int side)
        {
            int land = 0;
            const int samples = 24;
            for (int i = 0; i < samples; i++)
            {
                float t = (i + 0.5f) / samples;
                float x, z;
                switch (side)
                {
                    case 0:
                        x = rect.x - 6f;
                        z = Mathf.Lerp(rect.y, rect.w, t);
                        break;
                    case 1:
                        x = rect.z + 6f;
                        z = Mathf.Lerp(rect.y, rect.w, t);
                        break;
                    case 2:
                        x = Mathf.Lerp(rect.x, rect.z, t);
                        z = rect.y - 6f;
                        break;
                    default:
                        x = Mathf.Lerp(rect.x, rect.z, t);
                        z = rect.w + 6f;
                        break;
                }
                if (x >= 0f && z >= 0f && x <= _terrain.Width && z <= _terrain.Height
                    && _field.HeightAt(x, z, false) > EnterFadeStepMax)
                    land++;
            }
            return land < samples * 0.15f;
        }

        private void EnterCityFaded(int index)
        {
            // Ignored while an entry is running or a city is already open.
            if (_entering || _mode == Mode.City) return;
            StartCoroutine(EnterCityRoutine(index));
        }

        /// <summary>
        /// Fades in over about 0.3 s, switches to the city at full fade, waits one frame, then
        /// fades out over about 0.35 s; capping each step at EnterFadeStepMax keeps a long frame
        /// from skipping the fade.
        /// </summary>
        private IEnumerator EnterCityRoutine(int index)
        {
            _entering = true;
            while (_enterFade < 1f)
            {
                _enterFade = Mathf.MoveTowards(_enterFade, 1f,
                    Mathf.Min(Time.unscaledDeltaTime, EnterFadeStepMax) / 0.3f);
                yield return null;
            }
            EnterCity(index);
            yield return null;
            while (_enterFade > 0f)
            {
                _enterFade = Mathf.MoveTowards(_enterFade, 0f,
                    Mathf.Min(Time.unscaledDeltaTime, EnterFadeStepMax) / 0.35f);
                yield return null;
            }
            _entering = false;
        }

        /// <summary>
        /// The HUD is created once, on the first entry after HudSkin is ready. Its exit and
        /// settings callbacks act only in city mode and while not already leaving.
        /// </summary>
        private void EnterCity(int index)
        {
            Vector4 rect = _plots.PlotRect(index);
            _mode = Mode.City;
            _exitAsk = false;
            if (_hud == null && HudSkin.Ready)
            {
                _hud = gameObject.AddComponent<HudScreen>();
                EnsureSettings();
                _hud.OnExit = () =>
                {
                    if (_mode == Mode.City && !_leaving) _exitAsk = true;
                };
                _hud.OnSettings = () =>
                {
                    if (_mode == Mode.City && !_leaving) EnsureSettings().Open();
                };
            }

            // Sides facing the sea get a wider gap and fade than sides facing land.
            Vector4 inner = rect;
            // Inner and outer edges grow outward per side: a land side moves inner 3 units out and
            // outer 10.
            Vector4 outer = rect;
            for (int side = 0; side < 4; side++)
            {
                bool seaSide = SideIsSea(rect, side);
                float gap = seaSide ? SeaGap : 3f;
                float fade = seaSide ? SeaFade : 7f;
                switch (side)
                {
                    case 0:
                        inner.x -= gap;
                        outer.x -= gap + fade;
                        break;
                    case 1:
                        inner.z += gap;
                        outer.z += gap + fade;
                        break;
                    case 2:
                        inner.y -= gap;
                        outer.y -= gap + fade;
                        break;
                    default:
                        inner.w += gap;
                        outer.w += gap + fade;
                        break;
                }
            }
            Shader.SetGlobalVector(InnerId, inner);
            Shader.SetGlobalVector(OuterId, outer);
            Shader.SetGlobalFloat(ClipOnId, 1f);
            Shader.SetGlobalColor(VoidId, CityVoid);
            // The sky settings are saved here so LeaveCity can restore them.
            _skyFlags = _cam.clearFlags;
            _skyColor = _cam.backgroundColor;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = CityVoid;
            if (_forest != null) _forest.ClipRect = outer;
            _plots.SetCity(index);
            _orbit.AllowRotate = false;
            _orbit.EdgeInset = 0f;
            // Bounds takes the plot's max corner and MinBounds its min corner, confining the
            // camera to the plot.
            _orbit.Bounds = new Vector2(rect.z, rect.w);
            _orbit.MinBounds = new Vector2(rect.x, rect.y);
            _orbit.MinDistance = 6f;
            _orbit.MaxDistance = CityMaxDistance();
            Vector3 centre = _plots.PlotCentre(index);
            centre.y = Mathf.Max(0f, _field.HeightAt(centre.x, centre.z, false));
            _status = _region.Plots[index].Name + ": city builder (Esc returns to the region)";
            ShadowFit.Tight = true;
            StartCityPlay(index);
            _orbit.FlyTo(centre, 0f, CityPitch, _orbit.MaxDistance, HomeFlyLevelSeconds);
        }

        private float CityMaxDistance()
        {
            float tanHalfWide = Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * _cam.aspect;
            // The distance at which the visible width, 2 × distance × tanHalfWide, equals PlotSize
            // × √CityMaxVisibleShare; a share of 0.25 would show half a plot's width.
            return _options.PlotSize * Mathf.Sqrt(CityMaxVisibleShare) * 0.5f / tanHalfWide;
        }

        /// <summary>Turns the city plot's clipping of the island off.</summary>
        private void ResetCityClip()
        {
            // Only the switch is reset; the inner and outer rect globals keep their last values.
            Shader.SetGlobalFloat(ClipOnId, 0f);
        }

        private void LeaveCityFaded()
        {
            // Only one leave routine runs at a time.
            if (!_leaving) StartCoroutine(LeaveCityRoutine());
        }

        private IEnumerator LeaveCityRoutine()
        {
            _leaving = true;
            _exitAsk = false;
            // Waits until the HUD fades to HomeFlyStep, about one second passes, or there is no
            // HUD.
            for (float t = 0f; _hud != null && _hud.Alpha > HomeFlyStep && t < 1f; t += Time.unscaledDeltaTime)
                yield return null;
            LeaveCity();
            _leaving = false;
        }

        /// <summary>
        /// Undoes EnterCity in reverse, restoring the saved sky, region bounds and rotation,
        /// re-syncing the overlay with _region's claim flags, and flying back to the selected plot,
        /// which must still be a valid index.
        /// </summary>
        private void LeaveCity()
        {
            StopCityPlay();
            ShadowFit.Tight = false;
            ShadowFit.Restore();
            _mode = Mode.Region;
            Shader.SetGlobalFloat(ClipOnId, 0f);
            _forest.ClipRect = null;
            _plots.SetCity(-1);
            _cam.clearFlags = _skyFlags;
            _cam.backgroundColor = _skyColor;
            _orbit.EdgeInset = 0f;
            for (int i = 0; i < _region.Plots.Length; i++) _plots.SetClaimed(i, _region.Plots[i].Claimed);
            _orbit.AllowRotate = true;
            RegionBounds();
            _orbit.MinBounds = Vector2.zero;
            Vector3 target = _plots.PlotCentre(_selected);
            target.y = Mathf.Max(0f, _field.HeightAt(target.x, target.z, false));
            _orbit.FlyTo(target, 0f, 62f, _options.PlotSize * 0.95f, HomeFlyLevelSeconds);
        }
    }
}
