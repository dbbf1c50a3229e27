using System;
using System.Collections.Generic;
using System.Reflection;
using CitySim.Hud;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using CitySim.Simulation.Region;
using CitySim.UiMock;
using CitySim.CityPlay;
using CitySim.Buildings;
using Unity.Profiling;
using UnityEngine;

namespace CitySim
{
    /// <summary>
    /// Scene assembler: terrain at Region seed, the "SimCity world" page, and the demo's camera over it.
    /// </summary>
    public sealed partial class Bootstrap : MonoBehaviour
    {
        // City play layers (live only while in Mode.City)
        private CityDayNight _dayNight;
        private CityMinimap _minimap;
        private CityGame _game;
        private CityRenderer _cityRenderer;
        private CityTools _cityTools;
        private CityPanels _panels;
        private CityTransit _cityTransit;
        private bool _cityPreviewOnly;
        private bool _shotsDayNight;
        private RegionPlay _regionPlay;

        private static KeyCode[] _allKeyCodes;
        private int _fundsStep;
        private float _fundsUntil;

        private bool _homeEnabled;
        private bool _homeActive;
        private bool _homeBusy;
        private bool _homeFlying;
        private float _homeUi;
        private float _homeBarShown;
        private float _homeProgress;
        private bool _homeBuildFailed;
        private bool _homeReady;
        private bool _homePress;
        private bool _homeWaiting;
        private bool _homeBuildStarted;
        private static ulong _persistSeed;
        private HomeLogo3D _homeLogo;
        private const float HomeBaseY = 2f;
        private const float HomeCamPitch = 14f;
        private const float HomeFlyKeyStep = 0.5f;
        private const float HomeFlyTableSeconds = 12f;
        private const float HomeSwingSeconds = 3.6f;
        private const float HomeGridFadeSeconds = 0.7f;
        private const float HomeFlyDrawnStartZ = -40.4f;
        private const float HomeFlyBlendFrom = 6f;
        private const float HomeFlyBlendSeconds = 1.5f;
        private const float HomeFlyEaseIn = 0.6f;
        private const float HomeFlyLookAhead = 0.6f;
        private const float HomeFlyBankPerTurnRate = 0.7f;
        private const float HomeFlyBankMax = 22f;
        private const float HomeFlyBankLag = 0.35f;
        private const float HomeFlyLookLag = 0.2f;
        private const float HomeFlyRateSpan = 0.25f;
        private const float HomeFlyClimbLook = 0.45f;
        private const float HomeFlyClimbLookOnward = 0.1f;
        private const float HomeFlyLevelFrom = 6f;
        private const float HomeFlyLevelSeconds = 1.2f;
        private const float HomeSwingShort = 15f;
        private const float HomeCoastX = 768f;
        private const float HomeFlyForestCut = 150f;
        private const float HomeSwingTangent = 600f;
        private const float HomeSwingLook = 400f;
        private const float HomeHazeDensity = 0.03f;
        private const float HomeRevealSeconds = 2.4f;
        private const float HomeRevealQuickSeconds = 0.5f;
        private const float HomeIdleDensity = 0.0045f;
        private const float HomeRevealFogFrom = 0.5f;
        private const float HomeRevealFogSeconds = 2.6f;
        private bool _homeRevealed;
        private float _homeReveal;
        private Color _homeFogColor0;
        private float _homeFogDensity0;
        private float _homeFarCut0;
        private const float HomeHazeFrom = 0.3f;
        private const float HomeHazeSeconds = 1.3f;
        private const float HomeHazeColourFrom = 2f;
        private const float HomeHazeColourSeconds = 6f;
        private static bool _homeTest;
        private static UnityEngine.Object[] _homeKept;
        private static Vector2Int _homeTexTiles;
        private static IslandBuilder.BackgroundTextures _homeTex;
        public static float HomeFixedDt;
        private const float HomeFlyStep = 0.01f;

        private RegionHeightField _field;
        private RegionTerrain _terrain;
        private RegionTerrainOptions _options;
        private GameObject _world;
        private OrbitCamera _orbit;
        private PlotOverlay _plots;
        private ForestRenderer _forest;
        private GameObject _islandRoot;
        private LoadingScreen _loading;
        private RegionState _region;
        private Camera _cam;
        private bool _busy;
        private bool _proofCamera;
        private UiFrameMock _frameMock;
        private HudScreen _hud;
        private HudSettings _settings;
        private float _regionUi;
        private bool _zoomingOut;
        private bool _leaving;
        private bool _exitAsk;
        private bool _mayorLocked;
        private bool _exitGameAsk;
        private float _enterFade;
        private bool _entering;
        private const float EnterFadeOut = 0.3f;
        private const float EnterFadeIn = 0.35f;
        private const float EnterFadeStepMax = 0.05f;
        private float _uiBlockUntil;
        private Light _sun;
        private Mode _mode;
        private const int StripTiles = 24;
        public static List<PackageProofScene.Entry> PackageProofEntries;
        public PackageProofScene PackageProof;
        private const ulong CachedSeed = 20261011UL;
        private const float OverviewPitch = 89f;
        private float _fitAspect;
        private float _grid;
        private bool _shotsGrid;
        private CameraClearFlags _skyFlags;
        private Color _skyColor;
        private const float CityPanInset = 0f;
        private const float CityYaw = 0f;
        private const float CityPitch = 36f;
        private const float CityMaxVisibleShare = 0.33333334f;
        private const float LandGap = 3f;
        private const float LandFade = 7f;
        private const float SeaGap = 40f;
        private const float SeaFade = 55f;
        private bool _probeRunning;
        private bool _ssaoTouched;
        private bool _probeFrames;
        private Material _plainMat;
        private Vector3 _towerSite;
        private TowerProofScene _towerProof;
        private const int ProbeFrames = 24;
        private bool _census;
        private Camera _cleanCam;
        private bool _trace;
        private string _traceError;
        private const BindingFlags AnyField = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static bool s_traceInit;
        private static FieldInfo s_taaSettingsF;
        private static FieldInfo s_resetF;
        private static FieldInfo s_jitOffF;
        private static FieldInfo s_stpCtxF;
        private static FieldInfo s_stpHashF;
        private static FieldInfo s_stpTexF;
        private static MethodInfo s_stpRead;
        private GameObject _bareSet;
        public static bool PerfNoGui;
        private Texture Cookie;
        private RenderTexture _perfRt;
        private Dictionary<string, ProfilerRecorder> _flowMarkers;

        /// <summary>The region the city plays in: a throwaway preview, or the saved region of this seed,
        /// opened once and kept while the seed stays the same.</summary>
        private RegionPlay RegionForPlay()
        {
            // A preview region is built fresh on every call and never kept, so preview play cannot
            // touch this seed's saved region.
            if (_cityPreviewOnly) return RegionPlay.Preview(Seed);
            // When the seed has changed, the old region is saved and dropped before the new one
            // opens, so at most one saved region is held open.
            if (_regionPlay != null && _regionPlay.Seed != Seed) { _regionPlay.SaveAll(); _regionPlay = null; }
            if (_regionPlay == null) _regionPlay = RegionPlay.Open(Seed, _region);
            // This waits on the region's save before handing the region out, so a city created
            // from it never reads a save that is still being written.
            _regionPlay.WaitForSave();
            return _regionPlay;
        }

        /// <summary>Wipe a plot's city: through the open region when it is this seed's, else its save on disk.</summary>
        private void ClearPlotZone(int plot)
        {
            // If this seed's region is open, the plot is cleared through it so its in-memory state
            // and the disk agree. Otherwise only the file on disk is deleted.
            if (_regionPlay != null && _regionPlay.Seed == Seed) { _regionPlay.ClearPlot(plot); return; }
            CityGame.DeleteSave(Seed, plot);
        }

        /// <summary>Switch the day-night light on or off, for the city now and those started after.</summary>
        public void SetDayNight(bool on) { _shotsDayNight = on; if (_dayNight != null) _dayNight.Enabled = on; }

        /// <summary>Settle the clock <paramref name="hour"/> of the day, so a shot can be had of it at
        /// that time: a run of ticks, then the clock ripened and the sky followed. No saving, and nothing
        /// drawn.</summary>
        public void ShotHour(float hour)
        {
            if (_game == null || _dayNight == null) return;
            // This goes through SetDayNight, so the sky also stays on for cities started later.
            SetDayNight(true);
            // The sky is the ripened clock on a 300-tick day: the target tick is taken within the day,
            // so the run settles on it exactly.
            int target = (((int)(hour / 24f * 300f) - _game.StartOffsetTicks) % 300 + 300) % 300;
            while (_game.Sim.Days % 300 != target) _game.Step();
            // SendMessage runs LateUpdate at once rather than waiting for the next frame. It
            // reaches every component on the city object that has that method, not only the
            // day-night one.
            _dayNight.SendMessage("LateUpdate");         // the ripen: sun, sky and the lamps at that hour
        }

        /// <summary>True while a city is being played and its chrome is up: registration and the start
        /// animation can still be running underneath it, but the chrome is the city's.</summary>
        public bool CityHudShown
        {
            // The chrome counts as shown only once it is past half faded in, and never while
            // leaving.
            get { return _mode == Mode.City && _hud != null && _hud.Alpha > 0.5f && !_leaving; }
        }

        /// <summary>Build the simulation over the plot just chosen on the map, bury its land, and put the
        /// city HUD up. The 3D terrain stays: the colour-coded grid draws over it.</summary>
        private void StartCityPlay(int index)
        {
            var wall = System.Diagnostics.Stopwatch.StartNew();
            // Any city already running is torn down first, starting its background save.
            // RegionForPlay below then waits on the region's save before the new city is created.
            StopCityPlay();
            var plot = _region.Plots[index];
            var go = new GameObject("City game");
            _game = CityGame.Create(go, RegionForPlay(), _field, index, _options.Cols, _options.Rows, _options.PlotSize, plot.Name, Seed);
            Debug.Log(_game.Message);                    // the greeting said as it opened; later lines as they are said
            _game.OnMessage = Debug.Log;
            _readouts.Reset();                           // the graphs query what most recently happened
            // A preview is marked as discarded right after creation, before any layer is attached
            // or any tick runs.
            if (_cityPreviewOnly) _game.DiscardWithoutSaving();
            _cityRenderer = go.AddComponent<CityRenderer>();
            // The forest is set before Init so the renderer has it from the first build.
            _cityRenderer.Forest = _forest;              // the island's wood: felling what is there rebuilds it
            _cityRenderer.Init(_game);
            // The ground beneath wears the water in each cell as the renderer's own map just decided (at
            // render scale there is no cell to remember it on) and follows the grid as it builds.
            _cityRenderer.Grading = go.AddComponent<CityGrading>();
            // Grading is initialised after the renderer's Init, because it takes the renderer and
            // reads its water map.
            _cityRenderer.Grading.Init(_game, _islandRoot, _cityRenderer);
            // Tools and the panels beside them. The map below remains readable over the play surface.
            _cityTools = go.AddComponent<CityTools>();
            _cityTools.Init(_game);
            _panels = go.AddComponent<CityPanels>();
            _panels.Init(_game, _cityRenderer, this);
            _cityTransit = go.AddComponent<CityTransit>();
            _cityTransit.Init(_game);
            _cityRenderer.TransitView = _cityTransit;
            // Card 19.26 again: an existing transit access keeps its click over the network.
            _cityTransit.StopToolPicked = () => _hud != null && _hud.ActiveTool == "bus-stop";
            _cityTransit.QueriedDepot = () => _panels != null ? _panels.QueriedDepotAnchor : -1;   // card 19.27
            _minimap = go.AddComponent<CityMinimap>();
            _minimap.Init(_game);
            // The question panel reads the clock for the hour hand: the sky and its query agree (card 19.24).
            _dayNight = go.AddComponent<CityDayNight>();
            _dayNight.Init(_game);
            // A preview keeps the sky off unless shots asked for it; a saved city always has it
            // on.
            _dayNight.Enabled = !_cityPreviewOnly || _shotsDayNight;      // a preview keeps the sky off unless shots asked for it
            _panels.DayNight = _dayNight;
            _game.TerrainChanged = () => CityTerrainSync.Sync(_game, _islandRoot, _cityRenderer);   // the bench's question-menu edits shape the ground
            // The callback above covers later edits only; this call syncs the ground once for the
            // city as it loads.
            CityTerrainSync.Sync(_game, _islandRoot, _cityRenderer);              // once now, so the first city stands on the cached ground
            _cityTools.ActiveTool = () => _hud != null ? _hud.ActiveTool : null;
            _cityTools.ClearTool = () => { if (_hud != null) _hud.ClearTool(); };
            _cityTools.PointerOverUi = PointerOverUi;
            _cityTools.LastUiClick = () => _panels != null ? _panels.LastUiClick : -10f;  // the panel's change pick (18.2 item 2)
            _cityTools.OnQuery = (x, y) => _panels.Query(x, y);
            // Without a HUD the city still runs, but has no minimap, speed, budget or tool-lock
            // wiring.
            if (_hud != null)
            {
                _hud.Live = new HudScreen.LiveData();
                _hud.MinimapTex = _minimap.Tex;
                _hud.MinimapView = MinimapViewRect;
                _hud.OnMinimapClick = (uv) =>
                {
                    // u runs east from X0 and v runs south from Z1, since v = 0 is the top edge.
                    // With PlotSize 64, uv (0.25, 0) targets X0 + 16 on the Z1 edge.
                    var p = new Vector3(_game.X0 + uv.x * _game.PlotSize, 0f, _game.Z1 - uv.y * _game.PlotSize);
                    _orbit.Target = p;
                };
                _hud.OnSpeed = (i) => _game.SetSpeed(i);
                _hud.OnBudget = () => _panels.Toggle("budget");
                _hud.OnWindows = () => _panels.Toggle("windows");     // the readout window stack (card 19.23)
                _hud.IsToolLocked = ToolLocked;
                _hud.ToolCost = ToolCostText;
                // An empty or null note falls back to the generic message, shown for 6 seconds.
                _hud.OnLockedPick = (id, note) => _game.Say(string.IsNullOrEmpty(note) ? "Not available yet." : note, 6f);
            }
            LastStartCityMs = wall.Elapsed.TotalMilliseconds;
        }
        /// <summary>Milliseconds the last city start and last return spent on the CLI main thread (the build,
        /// minus the islands' -stream-mesh chunks, which arrive on a coroutine).</summary>
        public static double LastStartCityMs, LastStopCityMs;

        /// <summary>Tear the simulation and the city layers down, keeping the region and its terrain. The
        /// graded piece is destroyed too: next session builds a clean piece under a renderer that had
        /// never heard of it, and a second hole opened through the islands (19.2 item 6). The save is
        /// left on disk, so the city comes back exactly as it was left.</summary>
        private void StopCityPlay()
        {
            var wall = System.Diagnostics.Stopwatch.StartNew();
            // The underground state is reset directly rather than through UpdateUnderground,
            // because the renderer whose layer it would restore is about to be destroyed.
            _underActive = false;                        // the trees are back on the ground when a city ends
            ForestRenderer.Hidden = false;               // and the map goes back to the island's place
            // The HUD drops its live data, minimap texture and tool before the game object goes,
            // so it never draws from a destroyed city.
            if (_hud != null) { _hud.Live = null; _hud.MinimapTex = null; _hud.ClearTool(); }
            if (_game != null)
            {
                // The save is started before Destroy. Destroy takes effect at the end of the
                // frame, so the game is still whole while the save begins.
                _game.SaveInBackground();                // the disk leaves the frame it is saved on 19.2 item 11
                if (_game.Region != null) _game.Region.Sim.OnScreenPlot = -1;   // nothing on the map now
                Destroy(_game.gameObject);
            }
            // Every city field is nulled so the null checks throughout this class read "no city".
            _game = null; _cityRenderer = null; _cityTools = null; _panels = null; _cityTransit = null; _minimap = null; _dayNight = null;
            LastStopCityMs = wall.Elapsed.TotalMilliseconds;
        }

        private bool ToolLocked(string id)
        {
            if (_game == null) return false;
            var c = _game.Sim;
            switch (id)
            {
                // Emergency units can only be picked during a disaster.
                case "unit-fire": case "unit-police": return !c.InDisaster;
                // The military unit also needs a base that was granted and not declined.
                case "unit-military": return !c.InDisaster || c.Rewards.Military == MilitaryType.None || c.Rewards.Military == MilitaryType.Declined;
                // Each reward is locked until it is granted and locked again once it has been
                // placed, so it can be placed only once.
                case "reward-mayor": return !c.Rewards.RewardGranted(TileKind.MayorHouse) || c.Rewards.RewardPlaced(TileKind.MayorHouse);
                case "reward-hall": return !c.Rewards.RewardGranted(TileKind.CityHall) || c.Rewards.RewardPlaced(TileKind.CityHall);
                case "reward-statue": return !c.Rewards.RewardGranted(TileKind.Statue) || c.Rewards.RewardPlaced(TileKind.Statue);
                case "reward-dome": return !c.Rewards.RewardGranted(TileKind.Dome) || c.Rewards.RewardPlaced(TileKind.Dome);
                // Arcology availability depends on the city's current year.
                case "arco-0": return !c.Rewards.ArcologyAvailable(0, c.Year);
                case "arco-1": return !c.Rewards.ArcologyAvailable(1, c.Year);
                case "arco-2": return !c.Rewards.ArcologyAvailable(2, c.Year);
                case "arco-3": return !c.Rewards.ArcologyAvailable(3, c.Year);
                // Unknown tool ids are locked. A null id is never locked, and known ids not listed
                // above are always open.
                default: return !CityTools.IsKnown(id) && id != null;
            }
        }

        /// <summary>What the resident has to pay for a tool, the real price the engine charges in this
        /// city: tuning-data constants for the flat-priced work, the fitted build cost for utilities.</summary>
        private string ToolCostText(string id)
        {
            // Null means no price is shown for the tool.
            if (_game == null) return null;
            var d = _game.Data;
            switch (id)
            {
                case "bulldoze": return "$" + d.Int("tools.bulldoze_cost");
                case "trees": return "$" + d.Int("tools.tree_cost") + "/tile";
                case "raise": case "lower": case "level": return "$" + d.Int("tools.terrain_cost") + "/tile";
                case "zone-res-light": case "zone-com-light": case "zone-ind-light": return "$" + d.Int("zoning.cost.light_per_tile") + "/tile";
                case "zone-res-dense": case "zone-com-dense": case "zone-ind-dense": return "$" + d.Int("zoning.cost.dense_per_tile") + "/tile";
                case "zone-none": return "$" + d.Int("zoning.cost.dezone_per_tile") + "/tile";
                case "zone-sea": return "$" + d.Int("transport.seaport.zone_cost") + "/tile";
                case "zone-air": return "$" + d.Int("transport.airport.zone_cost") + "/tile";
                case "bus-stop": return "$" + d.Int("transit.bus_stop.cost");
                case "road": return "$" + d.Int("transport.road.cost") + "/tile";
                case "bridge": return "$" + d.Int("transport.bridge.causeway.cost") + "/tile";
                case "highway": return "$" + d.Int("transport.highway.cost");
                case "onramp": return "$" + d.Int("transport.onramp.cost");
                case "rail": return "$" + d.Int("transport.rail.cost") + "/tile";
                case "subway": return "$" + d.Int("transport.subway.cost") + "/tile";
                case "line": return "$" + d.Int("power.line.cost") + "/tile";
                case "pipe": return "$" + d.Int("water.pipe.cost") + "/tile";
                case "coal": case "hydro": case "oil": case "gas": case "nuclear":
                case "wind": case "solar": case "microwave": case "fusion":
                    // The city's own graded price for this plant (the real table).
                    return "$" + d.Int("power." + id + ".cost").ToString("N0");
                case "reward-mayor": case "reward-hall": case "reward-statue": case "reward-dome":
                    return ToolLocked(id) ? "granted" : "free";
                // Tools with no listed price show nothing.
                default: return null;
            }
        }

        /// <summary>The mini-map's window onto the map: the city's ground viewed down-along this camera
        /// from 45deg up, foreshortened by the depth, laid flat and read in tile coordinates (construction
        /// card 19.18 item 3, the item-2 change). Centred on where the camera points, which is where its
        /// view goes; the rim seam at the camera's back is where the camera is.</summary>
        private UnityEngine.Rect MinimapViewRect()
        {
            // With no city or camera the view is an empty rect at the origin.
            if (_game == null || _cam == null) return new Rect(0, 0, 0, 0);
            // This is the half height of the view at the orbit distance. For example, distance 100
            // with a 60 degree field of view gives 100 × tan 30° ≈ 57.7, and at 16:9 the half
            // width is ≈ 102.6.
            float halfH = _orbit.Distance * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfW = halfH * _cam.aspect;
            var t = _orbit.Target;
            float cx = (t.x - _game.X0) / _game.PlotSize;                 // tile x of the look point
            // z is flipped because tile y grows southward from the Z1 edge.
            float cy = (_game.Z1 - t.z) / _game.PlotSize;                 // tile y of the look point (y is down)
            float w = halfW / _game.PlotSize;                             // the footprint in tiles, across and
            float h = halfH / _game.PlotSize;                             // along the screen's flats
            return new Rect(cx - w, cy - h, w * 2f, h * 2f);
        }


        // The underground view: bury the city's land as it was before any plot opened into a city, so a
        // plot that moves underground shows its own grounded piece (the one the city evened over) instead
        // of a granite-colour hole through the island, with the streets over it largely the pipe and
        // subway networks. The ground beside a plot that moves is left alone.
        private bool _underActive; private float _underPrevPitch, _underPrevYaw; private float _hintNext;

        private void UpdateUnderground(bool want)
        {
            // Repeated calls with the same wish do nothing, and there is no effect without a city.
            if (_cityRenderer == null || want == _underActive) return;
            _underActive = want;
            if (want)
            {
                // If the layer is already "under", "form" is remembered instead, so leaving the
                // view never restores the underground layer.
                _underPrevLayer = _cityRenderer.Layer == "under" ? "form" : _cityRenderer.Layer;
                _underPrevPitch = _orbit.Pitch; _underPrevYaw = _orbit.Yaw;
                _cityRenderer.Layer = "under";
                ForestRenderer.Hidden = true;
                // This keeps the target, yaw and distance, tilts to 89 degrees and takes 0.7 s.
                _orbit.FlyTo(_orbit.Target, _orbit.Yaw, OverviewPitch, _orbit.Distance, 0.7f);   // level
                _game.Say("Underground view: water pipes are blue, subway lines orange.", 9f);
            }
            else
            {
                _cityRenderer.Layer = _underPrevLayer;
                ForestRenderer.Hidden = false;
                // The pitch and yaw saved on entering are flown back to, with the target and
                // distance as they are now.
                _orbit.FlyTo(_orbit.Target, _underPrevYaw, _underPrevPitch, _orbit.Distance, 0.7f);
            }
        }

        /// <summary>Whole-dollar strings for the budget panel, the simulator's own format: thousands get a
        /// comma and a leading minus is the words' own sign, never brackets.</summary>
        private static string Money(long v) => (v < 0 ? "-$" : "$") + Math.Abs(v).ToString("N0");

        /// <summary>City ticks the simulation must run before a demo can grow anything (board 19). The
        /// -demoprep switch's script steps, split on ';', run first.</summary>
        public void RunCityDemo(int ticks, bool hilly = false)
        {
            if (_game != null)
            {
                // Every -demoprep that has a following argument is applied in order. A trailing
                // -demoprep with no value is ignored.
                var args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length - 1; i++)
                {
                    if (args[i] != "-demoprep") continue;
                    foreach (var step in args[i + 1].Split(';'))
                        Debug.Log("demoprep " + step + " -> " + CityScript(step));
                }
                // Prep steps run before the demo ticks, so the demo grows on the prepared city.
                CityDemo.Run(_game, ticks, hilly);
            }
            // The renderer rebuilds even when there is no game; it does nothing then, since it is
            // null too.
            if (_cityRenderer != null) _cityRenderer.BuildAllNow();
        }

        /// <summary>The test console's verbs (power, panel queries and halos, tool picks, vehicles, and
        /// the power, motorway, main-road and street test lays and benches). Anything else goes to the
        /// city tools' own script.</summary>
        public string CityScript(string spec)
        {
            if (spec.StartsWith("power,") && !spec.StartsWith("powertest"))
            {
                // Any value other than "off" turns the new lines on.
                SetNewPower(spec.Substring(6) != "off");
                return "new power lines " + (NewPowerOn ? "on" : "off");
            }
            if (spec.StartsWith("panelquery,"))
            {
                // Expects two values after the verb; fewer commas throw IndexOutOfRangeException.
                var parts = spec.Split(',');
                if (_panels != null) _panels.Script("query," + parts[1] + "," + parts[2]);
                return "query panel at " + parts[1] + "," + parts[2];
            }
            if (spec.StartsWith("panelhalo,"))
            {
                var parts = spec.Split(',');
                if (_panels != null) _panels.Script("halo," + parts[1] + "," + parts[2]);
                return "halo at " + parts[1] + "," + parts[2];
            }
            if (spec.StartsWith("problemrows,"))
            {
                var parts = spec.Split(',');
                // The whole spec is passed through, so any extra fields reach the panels.
                if (_panels != null) _panels.Script(spec);
                return "problem rows at " + parts[1] + "," + parts[2];
            }
            if (spec.StartsWith("picktool,"))
            {
                // Nine is the length of "picktool,". An empty name clears the tool.
                var tool = spec.Substring(9);
                if (_hud != null)
                {
                    if (tool.Length == 0) _hud.ClearTool();
                    else _hud.PickTool(tool);
                }
                return "tool " + (tool.Length == 0 ? "none" : tool) + " picked";
            }
            if (spec.StartsWith("vehicles,"))
            {
                // Nine is the length of "vehicles,". Any value but "off" turns them on, and the
                // choice is remembered.
                SetVehicles(spec.Substring(9) != "off", true);
                return "vehicles " + (VehiclesOn ? "on" : "off");
            }
            if (spec == "powerbench")
            {
                var report = _cityRenderer != null && _cityRenderer.Power != null ? CityPowerTest.Bench(_game, _cityRenderer) : "no city";
                Debug.Log(report);
                return report;
            }
            // "powertest" never matches the "power," check above, so it lands here. "powerbench"
            // is caught earlier by exact match.
            if (spec.StartsWith("powertest"))
            {
                var parts = spec.Split(',');
                int x = -1, y = -1;
                // Coordinates stay -1, meaning the camera target, only when fewer than two are
                // given. A value that fails to parse becomes 0, since TryParse sets 0 on failure.
                if (parts.Length >= 3) { int.TryParse(parts[1], out x); int.TryParse(parts[2], out y); }
                var result = LayPowerTest(x, y);
                // Three ticks are run so the new lines' power state settles before the rebuild.
                if (_game != null) for (int i = 0; i < 3; i++) _game.Step();
                if (_cityRenderer != null) _cityRenderer.BuildAllNow();
                return result;
            }
            if (spec == "streetbench")
            {
                var report = _cityRenderer != null && _cityRenderer.Streets != null ? CityStreetTest.Bench(_game, _cityRenderer) : "no city";
                Debug.Log(report);
                return report;
            }
            if (spec.StartsWith("motorwaytest"))
            {
                var parts = spec.Split(',');
                int x = -1, y = -1;
                if (parts.Length >= 3) { int.TryParse(parts[1], out x); int.TryParse(parts[2], out y); }
                if (_game == null || _cityRenderer == null) return "no city";
                // With no coordinates the camera target's tile is used. If the target is off the
                // plot, the plot centre is used instead.
                if (x < 0 && !_game.WorldToTile(_orbit.Target, out x, out y)) { x = _game.PlotSize / 2; y = _game.PlotSize / 2; }
                var result = CityMotorwayTest.Lay(_game, x, y);
                bool powered = true;                     // -mwpower 0 lays the motorway test unpowered
                var args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i] == "-mwpower") powered = args[i + 1] != "0";
                // The power flag is forced over the whole plot, from tile 0,0 to PlotSize-1 on
                // both axes.
                if (_cityRenderer.Streets != null) _cityRenderer.Streets.ForcePower(0, 0, _game.PlotSize - 1, _game.PlotSize - 1, powered);
                _cityRenderer.BuildAllNow();
                var motorways = _cityRenderer.Motorways;
                var row = "MWROW:";
                // The logged row holds 24 masks, sampled every second tile from AnchorX along row
                // AnchorY + 18.
                for (int i = 0; i < 24; i++)
                    row = row + " " + motorways.MaskAt(CityMotorwayTest.AnchorX + i * 2, CityMotorwayTest.AnchorY + 18);
                Debug.Log(row);
                return result;
            }
            if (spec.StartsWith("maintest"))
            {
                var parts = spec.Split(',');
                int x = -1, y = -1;
                if (parts.Length >= 3) { int.TryParse(parts[1], out x); int.TryParse(parts[2], out y); }
                if (_game == null || _cityRenderer == null) return "no city";
                if (x < 0 && !_game.WorldToTile(_orbit.Target, out x, out y)) { x = _game.PlotSize / 2; y = _game.PlotSize / 2; }
                var result = CityStreetTest.LayMain(_game, _cityRenderer.Streets, x, y);
                _cityRenderer.BuildAllNow();
                return result;
            }
            if (spec.StartsWith("streettest") || spec.StartsWith("streets,"))
            {
                var parts = spec.Split(',');
                // "streets" with no value, or any value but "off", turns the new street look on.
                if (parts[0] == "streets")
                {
                    SetNewStreets(parts.Length < 2 || parts[1] != "off");
                    return "new street look " + (NewStreetsOn ? "on" : "off");
                }
                int x = -1, y = -1;
                if (parts.Length >= 3) { int.TryParse(parts[1], out x); int.TryParse(parts[2], out y); }
                var result = LayStreetTest(x, y);
                if (_cityRenderer != null) _cityRenderer.BuildAllNow();
                return result;
            }
            // Verbs are matched in the order above, so a spec matching an earlier prefix never
            // reaches the tools' script.
            return _cityTools != null ? _cityTools.Script(spec) : "no city";
        }

        /// <summary>Card 19.30: the street-set toggle and its proof-only paging (old probe's -newstreetsoff/
        /// -newstreets, -streets, -streettest). streettest rebuilds the whole tile map, so no scene may use it.</summary>
        public bool NewStreetsOn => _cityRenderer != null && _cityRenderer.Streets != null && _cityRenderer.Streets.On;
        public void SetNewStreets(bool on) { if (_cityRenderer != null && _cityRenderer.Streets != null) _cityRenderer.Streets.SetOn(on); }
        // ---- City running (board 18, "the horse") --------------------------------------------
        // The clean shipped road set may be drawn or hidden; lay and tweak do neither, only change
        // the network (the game logic stays shippable with the toggle off).
        /// <summary>Hook to lay the small cross road test at the tile x,y (the camera target when unset).</summary>
        public string LayStreetTest(int x = -1, int y = -1)
        {
            if (_game == null || _cityRenderer == null) return "no city";
            if (x < 0 && !_game.WorldToTile(_orbit.Target, out x, out y)) { x = _game.PlotSize / 2; y = _game.PlotSize / 2; }
            return CityStreetTest.Lay(_game, _cityRenderer.Streets, x, y);
        }
        /// <summary>Card 19.32 item 1: every set the game presents, frame order and mode: harness cameras reach
        /// the roads too, or a frame stream never looks like the map screen it cribs from.</summary>
        public void DrawCityStreets(Camera cam)
        {
            // Each layer is drawn in this order: streets, motorways, power, houses, apartments,
            // vehicles, then markers on top.
            if (_cityRenderer != null && _cityRenderer.Streets != null) _cityRenderer.Streets.Draw(cam, cam);
            // Card 19.39: the rail and subway network is a product layer like the roads', not a part of them.
            if (_cityRenderer != null && _cityRenderer.Motorways != null) _cityRenderer.Motorways.Draw(cam, cam);
            if (_cityRenderer != null && _cityRenderer.Power != null) _cityRenderer.Power.Draw(cam, cam);
            if (_cityRenderer != null && _cityRenderer.Houses != null) _cityRenderer.Houses.Draw(cam, cam);
            if (_cityRenderer != null && _cityRenderer.Apartments != null) _cityRenderer.Apartments.Draw(cam, cam);
            if (_cityRenderer != null && _cityRenderer.Vehicles != null) _cityRenderer.Vehicles.Draw(cam, cam);
            if (_cityRenderer != null && _cityRenderer.Markers != null) _cityRenderer.Markers.Frame(cam, cam);   // halos and numbers, over the grouping (card 19.31)
        }
        public bool VehiclesOn => _cityRenderer != null && _cityRenderer.Vehicles != null && _cityRenderer.Vehicles.On;
        public void SetVehicles(bool on, bool remember = true) { if (_cityRenderer != null && _cityRenderer.Vehicles != null) _cityRenderer.Vehicles.SetOn(on, remember); }
    }
}
