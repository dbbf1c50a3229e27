using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using CitySim.CityPlay;
using CitySim.Hud;
using CitySim.Simulation;
using CitySim.Simulation.Cities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CitySim
{
    /// <summary>
    /// Builds and owns the City Play session: simulation, terrain, camera, panels and game logic.
    /// </summary>
    public sealed partial class Bootstrap : MonoBehaviour
    {
        /// <summary>One line on the moving vehicles and the traffic flows the simulation recorded.</summary>
        public string VehicleStats()
        {
            CityVehicles vehicles = VehiclesRef;
            if (vehicles == null) return "no vehicles";
            CityVehicles.Stats stats = vehicles.Count();
            TrafficSystem traffic = _game != null ? _game.Sim.Traffic : null;
            string flows = "";
            if (traffic != null)
            {
                CityMap map = _game.Sim.Map;
                // Five sample hours. Each one walks every tile in four directions, two Flow calls
                // each, so this readout is costly on a large map.
                foreach (int hour in new int[] { 3, 8, 12, 17, 22 })
                {
                    long yesterday = 0, today = 0;
                    int cells = 0;
                    for (int tile = 0; tile < map.Size * map.Size; tile++)
                        for (int dir = 0; dir < 4; dir++)
                        {
                            int before = traffic.Flow(tile, dir, hour, true);
                            int now = traffic.Flow(tile, dir, hour, false);
                            yesterday += before;
                            today += now;
                            // cells counts tile and direction pairs with flow on either day, not
                            // tiles.
                            if (before > 0 || now > 0) cells++;
                        }
                    flows = flows + " h" + hour + ":yest " + yesterday + " today " + today + " cells " + cells;
                }
                int[] bands = { 5, 20, 50, 100, 300 };
                int[] over = new int[bands.Length];
                int max = 0;
                for (int tile = 0; tile < map.Size * map.Size; tile++)
                    for (int dir = 0; dir < 4; dir++)
                    {
                        // Takes the larger of yesterday's and today's 08:00 flow, so a tile busy
                        // on either day counts.
                        int flow = Math.Max(traffic.Flow(tile, dir, 8, true), traffic.Flow(tile, dir, 8, false));
                        if (flow > max) max = flow;
                        // The bands are cumulative: a flow of 60 counts toward 5, 20 and 50, so
                        // the counts never go up from left to right.
                        for (int b = 0; b < bands.Length; b++)
                            if (flow >= bands[b]) over[b]++;
                    }
                flows = flows + " | h8 cells with flow >=5/20/50/100/300: " + over[0] + "/" + over[1] + "/" + over[2] + "/" + over[3] + "/" + over[4] + " max " + max;
                flows = flows + " simHour " + traffic.CurrentHour + " tiles recorded " + traffic.RecordedTiles;
            }
            return "VEHICLES: on " + vehicles.On + ", cars " + stats.Cars + " (target " + stats.Target + ", scale " + stats.Scale.ToString("0.00")
                   + "), live chunks " + stats.LiveChunks + ", buses " + stats.Buses + ", train carriages " + stats.TrainCars
                   + ", draws " + stats.DrawCalls + ", instances " + stats.Instances + ", spawned " + stats.Spawned + ", faded " + stats.Faded
                   + ", advance " + stats.AdvanceMs.ToString("0.00") + " ms, draw " + stats.DrawMs.ToString("0.00") + " ms; flows" + flows
                   + "; traffic active " + (traffic != null && traffic.Active) + ", hour " + (_game != null ? _game.Hour.ToString("0.0") : "-");
        }

        public CityProblemMarkers MarkersRef
        {
            get { return _cityRenderer != null ? _cityRenderer.Markers : null; }
        }

        public CityVehicles VehiclesRef
        {
            get { return _cityRenderer != null ? _cityRenderer.Vehicles : null; }
        }

        public void WarmVehicles(Camera cam, float seconds)
        {
            if (VehiclesRef != null) VehiclesRef.Warm(cam, seconds);
        }

        public bool NewPowerOn
        {
            get { return _cityRenderer != null && _cityRenderer.Power != null && _cityRenderer.Power.On; }
        }

        public void SetNewPower(bool on)
        {
            if (_cityRenderer != null && _cityRenderer.Power != null) _cityRenderer.Power.SetOn(on);
        }

        /// <summary>Lays a test power network at a tile; a negative x means the tile under the camera, or the plot's middle.</summary>
        public string LayPowerTest(int x = -1, int y = -1)
        {
            if (_game == null || _cityRenderer == null) return "no city";
            // WorldToTile is tried only when x is negative, and it then overwrites both x and y.
            // If the camera is off the plot, the plot's middle is used instead.
            if (x < 0 && !_game.WorldToTile(_orbit.Target, out x, out y))
            {
                x = _game.PlotSize / 2;
                y = _game.PlotSize / 2;
            }
            return CityPowerTest.Lay(_game, _cityRenderer.Power, x, y);
        }

        public string CityPowerStats()
        {
            if (_cityRenderer == null || _cityRenderer.Power == null) return "no city";
            return CityPowerTest.StatsText(_cityRenderer.Power);
        }

        /// <summary>Holds the city clock at an hour; a negative hour lets it run again.</summary>
        public void SetCityHour(float hour)
        {
            if (_game == null) return;
            // The override is stored even when negative. A negative value does not touch the day
            // and night setting.
            _game.HourOverride = hour;
            if (hour >= 0f)
            {
                // Holding an hour also turns day and night on, so the held light shows at once.
                SetDayNight(true);
                if (_dayNight != null) _dayNight.Apply();
            }
        }

        public string CityMotorwayStats()
        {
            if (_cityRenderer == null || _cityRenderer.Motorways == null) return "no city";
            return CityMotorwayTest.StatsText(_cityRenderer.Motorways)
                   + (_cityRenderer.Vehicles != null ? "\n" + _cityRenderer.Vehicles.MotorwayCounters() : "");
        }

        public string CityStreetStats()
        {
            if (_cityRenderer == null || _cityRenderer.Streets == null) return "no city";
            return CityStreetTest.StatsText(_cityRenderer.Streets);
        }

        public void RunCityTicks(int ticks)
        {
            if (_game != null)
            {
                // No ticks, or a negative count, steps nothing but still rebuilds. The rebuild
                // happens once after all ticks, not once per tick.
                for (int t = 0; t < ticks; t++) _game.Step();
            }
            if (_cityRenderer != null) _cityRenderer.BuildAllNow();
        }

        public void RunCityBench(int ticks)
        {
            bool done = _game != null && CityBench.Run(_game, ticks, ShowBenchPeak);
            // The city is rebuilt only when the bench did not run or returned false.
            if (!done && _cityRenderer != null) _cityRenderer.BuildAllNow();
        }

        public float GroundHeightAt(float x, float z)
        {
            if (_field == null) return 0f;
            return _field.HeightAt(x, z, false);
        }

        /// <summary>Points the region camera at a target from a yaw, pitch and distance, at once.</summary>
        public void SetView(float yaw, float pitch, float dist, Vector3 target)
        {
            _orbit.SnapTo(target, yaw, pitch, dist);
        }

        public Camera RegionCamera
        {
            get { return _cam; }
        }

        public CityGame Game
        {
            get { return _game; }
        }

        public CityRenderer CityRendererRef
        {
            get { return _cityRenderer; }
        }

        public string CityHouseStats()
        {
            if (_cityRenderer == null || _cityRenderer.Houses == null) return "no houses";
            return _cityRenderer.Houses.Summary();
        }

        public Vector3 CityApartmentSpot()
        {
            CityApartments apartments = _cityRenderer != null ? _cityRenderer.Apartments : null;
            if (apartments == null || !apartments.Active || apartments.Count <= 0) return Vector3.zero;
            return apartments.DenseSpot();
        }

        public string CityApartmentStats()
        {
            if (_cityRenderer == null || _cityRenderer.Apartments == null) return "no apartments";
            if (!_cityRenderer.Apartments.Active) return "apartment models not active";
            return _cityRenderer.Apartments.Summary();
        }

        /// <summary>Sets every house and apartment to one state; a negative abandoned share mixes the states.</summary>
        public void CityHouseState(float abandoned, float powered)
        {
            // The tag is recorded before the null check, so it is set even when there is no city
            // to change. Exactly 0.5 counts as normal.
            _houseStateTag = abandoned < 0f ? "mixed" : abandoned > 0.5f ? "abandoned" : "normal";
            if (_cityRenderer == null || _cityRenderer.Houses == null) return;
            if (abandoned < 0f) _cityRenderer.Houses.SetMixedStates();
            else _cityRenderer.Houses.SetAllStates(abandoned, powered);
            if (_cityRenderer.Apartments != null)
            {
                if (abandoned < 0f)
                {
                    _cityRenderer.Apartments.SetMixedStates();
                    return;
                }
                _cityRenderer.Apartments.SetAllStates(abandoned, powered);
            }
        }

        public void RebuildCity()
        {
            if (_cityRenderer != null) _cityRenderer.BuildAllNow();
        }

        public void SetCityLayer(string layer)
        {
            if (_cityRenderer != null)
            {
                _cityRenderer.Layer = layer;
                // The rebuild is needed because changing the layer alone does not redraw the city.
                _cityRenderer.BuildAllNow();
            }
        }

        private string AdvisorLine()
        {
            // The hint is recomputed at most every 1.5 s of real time, since ComputeHint scans the
            // whole map. Unscaled time keeps this rate the same at any game speed and while
            // paused.
            if (Time.unscaledTime < _hintNext) return _hint;
            _hintNext = Time.unscaledTime + 1.5f;
            _hint = ComputeHint();
            return _hint;
        }

        /// <summary>The advisor's sentence: the single most important thing the player should hear about next.</summary>
        private string ComputeHint()
        {
            City city = _game.Sim;
            CityMap map = city.Map;
            int n = map.Size;
            if (city.Budget.Bankrupt) return "The city is bankrupt!";
            if (city.InDisaster) return "Disaster! Use the Emergency tools to send units.";

            // one pass over the map: how developed the city is and whether anything is missing
            int zoned = 0, powered = 0, nearRoad = 0, residential = 0, unzoned = 0;
            int plants = 0, stations = 0, powerless = 0;
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    TileKind k = map.Kind[i];
                    if (k == TileKind.PowerPlant && map.IsAnchor(i)) plants++;
                    if (k == TileKind.FireStation && map.IsAnchor(i)) stations++;
                    ZoneCode z = map.Zone[i];
                    // This relies on the ZoneCode order: any code from None up to Port counts as
                    // zoned land.
                    if (z != ZoneCode.None && (byte)z <= (byte)ZoneCode.Seaport)
                    {
                        zoned++;
                        // unzoned counts zoned tiles whose class is not residential.
                        if (Zones.ClassOf(z) == ZoneClass.Residential) residential++; else unzoned++;
                        // This relies on the TileKind order: kinds from FireStation onward are
                        // taken as buildings that need power.
                        if (k >= TileKind.FireStation && !map.IsPowered(i)) powerless++;
                        // surroundings only for a sample, four lookups a tile
                        if (x > 0 && map.IsPowered(i - 1) || x < n - 1 && map.IsPowered(i + 1)
                            || y > 0 && map.IsPowered(i - n) || y < n - 1 && map.IsPowered(i + n) || map.IsPowered(i))
                            powered++;
                        // Only every seventh zoned tile is checked for a road in the 7 by 7 square
                        // around it, which keeps the scan affordable on a full map.
                        if (zoned % 7 == 0)
                        {
                            bool found = false;
                            for (int dy = -3; dy <= 3 && !found; dy++)
                            for (int dx = -3; dx <= 3; dx++)
                            {
                                int xx = x + dx, yy = y + dy;
                                if (xx < 0 || yy < 0 || xx >= n || yy >= n) continue;
                                if (map.IsRoadLike(yy * n + xx)) { found = true; break; }
                            }
                            if (found) nearRoad++;
                        }
                    }
                }

            // The order of these checks sets the priority: the first match is the one the player
            // hears.
            if (city.Funds < 50 && stations == 0)
                return "You are nearly out of money. Zoning costs about $5 a tile and a small town earns very little at first: zone small areas and let them fill before zoning more.";
            if (plants == 0 && city.Power.TotalGeneration == 0) return "Build a power plant (Power menu) and run power lines to your zones.";
            if (zoned == 0) return "Zone residential, commercial and industrial land beside roads (Zones menu).";
            if (powered == 0)
            {
                if (!city.Pace.RoadsConduct)
                    return "Power does not reach your zones yet: run power lines from the plant to them. A line laid along a road next to the zone works. (Query a zone tile to check it.)";
                return "Power does not reach your zones yet: roads carry power, so join a road to the plant (or run a power line) and keep the zones beside it. (Query a zone tile to check it.)";
            }
            // nearRoad counts only every seventh zoned tile, so times 7 estimates the zoned tiles
            // with a road nearby; the hint shows when that is under a quarter of all zoned tiles.
            // With 28 zoned there are 4 samples and a threshold of 7: no sample near a road gives
            // the hint, one sample (7) does not.
            if (zoned >= 14 && nearRoad * 7 < zoned / 4) return "Your zones are not near a road. Zoned land needs a road within three tiles.";
            if (stations == 0 && residential > 0 && city.Demand.R <= 0 && unzoned == 0) return "Residents only move in when there are jobs: zone some industrial and commercial land as well.";
            if (stations == 0 && city.Demand.R <= 0 && city.Demand.I > 0) return "Industry is in demand and residents are not yet: zone industrial land first, homes will follow.";
            if (city.Power.TotalConsumers > city.Power.PoweredConsumers && city.Power.TotalConsumers > 0)
            {
                // The count of zoned tiles without power comes first; the consumer shortfall is
                // used only when no zoned tile lacks power.
                int need = powerless > 0 ? powerless : city.Power.TotalConsumers - city.Power.PoweredConsumers;
                string what = powerless > 0 ? "zoned tile" : "building tile";
                // Picks the singular or plural ending: 1 gives "1 zoned tile is", 3 give "3 zoned
                // tiles are".
                return need.ToString("N0") + " " + what + (need == 1 ? " is" : "s are") + " currently without power. Build another power plant or connect these zones!";
            }
            // Only the first status demand is used. When there are none, the power and population
            // line follows.
            foreach (string st in city.Info.StatusDemands) return StatusText(st);
            return "Power use " + city.Power.UsagePercent() + "%.   Population " + city.Population.Total.ToString("N0") + ".";
        }

        /// <summary>The advisor's wording for one status report key.</summary>
        private static string StatusText(string key)
        {
            switch (key)
            {
                case "power": return "Your citizens want more power: the grid is nearly at capacity.";
                case "water": return "Your citizens want more water: supply is nearly used up.";
                case "hospital": return "Your citizens want a hospital.";
                case "school": return "Your citizens want a school.";
                case "recreation": return "Your citizens want parks and recreation.";
                case "airport": return "Commerce wants an airport.";
                case "seaport": return "Industry wants a seaport.";
                case "commercial_connection": return "Commerce wants better connections to the neighbours.";
                case "industrial_connection": return "Industry wants better connections to the neighbours.";
                default: return key.Replace('_', ' ');
            }
        }

        private void UpdateCityPlay()
        {
            if (_game == null || _hud == null) return;
            HudScreen.LiveData ld = _hud.Live;
            if (ld == null) return;
            City city = _game.Sim;
            // time pauses behind a dialog or the pause screen or while leaving
            _game.Running = !HudUi.Modal && !_leaving;
            ld.Date = _game.DateText;
            ld.Time = _game.TimeText;
            ld.Speed = _game.SpeedIndex;
            ld.SpeedText = _game.SpeedText;
            ld.Population = city.Population.Total.ToString("N0");
            ld.Funds = Money(city.Funds);
            ld.FundsLow = city.Funds < 0;
            {
                int tick = _game.Region.Sim.Tick;
                long pop = city.Population.Total;
                long fnds = city.Funds;
                // The current sample is recorded before the rate is asked for, so the rate
                // includes this frame.
                _readouts.Record(tick, pop, fnds);
                ld.RateKnown = _readouts.PerHour(tick, pop, fnds, out ld.PopPerHour, out ld.FundsPerHour);
            }
            // a rule turned a build away: the panel's line replaces the advice, so the player does not
            // have to hover over the exact tile to learn "Coastal sites only."
            _game.Hover = _cityTools != null ? _cityTools.Refusal : null;
            // The game's own message comes first, then a refused build, and the advisor last.
            // AdvisorLine runs only when both are empty, so its 1.5 s timer does not run while
            // they show.
            ld.Message = !string.IsNullOrEmpty(_game.Message) ? _game.Message : (!string.IsNullOrEmpty(_game.Hover) ? _game.Hover : AdvisorLine());
            ld.R = city.Demand.R;
            ld.C = city.Demand.C;
            ld.I = city.Demand.I;
            ld.Note = _cityTools != null ? _cityTools.Note : null;
            ld.Price = _cityTools != null ? _cityTools.PriceText : null;
            ld.PriceRed = _cityTools != null && _cityTools.PriceRed;
            string tool = _hud.ActiveTool;
            // the underground shows while a pipe or subway tool is chosen
            UpdateUnderground(tool == "pipe" || tool == "subway" || tool == "subway-station");
            if (!HudUi.Modal && (_panels == null || !_panels.TextFocused))
            {
                // city shortcuts (kept off while a panel's text field is open)
                if (Input.GetKeyDown(KeyCode.Home))
                {
                    // The plot runs from Z1 down to Z1 minus PlotSize, so this is its centre, seen
                    // from the farthest orbit distance.
                    _orbit.Target = new Vector3(_game.X0 + _game.PlotSize * 0.5f, 0f, _game.Z1 - _game.PlotSize * 0.5f);
                    _orbit.Distance = _orbit.MaxDistance;
                }
                if (Input.GetKeyDown(KeyCode.Space))
                {
                    // Space pauses and remembers the speed, and pressing it again restores that
                    // speed.
                    if (_game.Paused) _game.SetSpeed(_savedSpeed); else { _savedSpeed = _game.SpeedIndex; _game.SetSpeed(0); }
                }
                for (int k = 1; k <= 3; k++)
                {
                    // Alpha0 + k gives the keys 1 to 3, because the Alpha key codes are
                    // consecutive. The chosen speed is also what the next Space resumes.
                    if (Input.GetKeyDown(KeyCode.Alpha0 + k)) { _game.SetSpeed(k); _savedSpeed = k; }
                }
                UpdateFundsCheat();
            }
        }

        /// <summary>A hidden money shortcut: the funds word typed while shift is held adds $10,000.</summary>
        private void UpdateFundsCheat()
        {
            if (!Input.anyKeyDown) return;
            // The key list is built once and kept, so frames with a key down do not allocate a new
            // array.
            if (_allKeyCodes == null) _allKeyCodes = (KeyCode[])Enum.GetValues(typeof(KeyCode));
            bool mod = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            int hit = -1;         // the letter of the word that went down, if it was the next one wanted
            bool wrong = false;   // a different key went down this frame
            foreach (KeyCode k in _allKeyCodes)
            {
                if (k == KeyCode.None || !Input.GetKeyDown(k)) continue;
                if (k == KeyCode.LeftShift || k == KeyCode.RightShift) continue;   // pressing them is neither
                int i = Array.IndexOf(FundsWord, k);
                // Only the first word letter in a frame counts; a second one pressed in the same
                // frame counts as a wrong key.
                if (i >= 0 && hit < 0) hit = i; else wrong = true;
            }
            // letters may arrive a few seconds apart, but only while the modifier stays down: lifting it clears
            if (wrong) { _fundsStep = 0; return; }
            if (hit < 0) return;
            // More than 3 seconds since the last accepted letter starts the word over.
            if (_fundsStep > 0 && Time.unscaledTime > _fundsUntil) _fundsStep = 0;
            // A word letter pressed without shift clears the progress.
            if (!mod) { _fundsStep = 0; return; }
            // A wrong letter cancels the progress, unless it is the word's first letter, which
            // starts a new attempt at step 1.
            if (hit == _fundsStep) _fundsStep++; else _fundsStep = hit == 0 ? 1 : 0;
            _fundsUntil = Time.unscaledTime + 3f;
            // The reward is given only when every letter has been accepted in order; the step then
            // goes back to 0 for the next attempt.
            if (_fundsStep < FundsWord.Length) return;
            _fundsStep = 0;
            _game.Sim.Funds += 10000;
            _game.Say("+$10,000", 6f);
        }

        public float HomeFlyClock { get; private set; }

        /// <summary>True when the home screen is to be shown.</summary>
        private static bool HomeAllowed()
        {
            // -home is the only thing the automated tests set on the command line; both load a saved city (or make a
            // new island and quit) without ever pressing the button, so a farm watcher's -towerproof run and a state
            // picker cannot peel the logo off their own captures
            if (ArgRaw("-home") != null) return true;
            // Batch runs never show the home screen unless -home, checked above, asks for it.
            if (Application.isBatchMode) return false;
            if (ArgRaw("-nohome") != null || FileSetting("nohome.txt") != null || UserSettings.Current.SkipHome) return false;
            // the original fast-start markers keep skipping the title and ride straight into the city
            if (FileSetting("uipreview.txt") != null) return false;
            if (Arg("-towerproof") != null || CivicProofWanted() || ResidentialProofWanted()) return false;
            return true;
        }

        /// <summary>The island's remembered seed; shared by every copy of the game, not the settings file.</summary>
        private static string IslandFile
        {
            get { return Path.Combine(Application.persistentDataPath, "island.json"); }
        }

        /// <summary>Reads the island picked last time, so the New Island button continues instead of resetting.</summary>
        private void HomeLoadSeed()
        {
            try
            {
                if (!File.Exists(IslandFile)) return;
                IslandPick pick = JsonUtility.FromJson<IslandPick>(File.ReadAllText(IslandFile));
                // A stored seed of 0 is ignored, so Seed keeps its current value. A file that
                // cannot be read or parsed only logs a warning.
                if (pick != null && pick.Seed != 0UL) { Seed = pick.Seed; _persistSeed = pick.Seed; }
            }
            catch (Exception e)
            {
                Debug.LogWarning("island.json unreadable, using the default island: " + e.Message);
            }
        }

        /// <summary>Remembers an island good enough to ship.</summary>
        private static void HomeSaveSeed(ulong seed)
        {
            // A home test never overwrites the remembered island. A failed write only logs a
            // warning.
            if (_homeTest) return;
            try { File.WriteAllText(IslandFile, JsonUtility.ToJson(new IslandPick { Seed = seed })); }
            catch (Exception e) { Debug.LogWarning("island.json not saved: " + e.Message); }
        }

        /// <summary>Points the camera at the home spot.</summary>
        private void HomeAim()
        {
            // driven close enough to the ground for the erosion and snow to show, and high enough for the logo above
            Vector3 target = new Vector3(HomeSpot.x, HomeFlyBankMax, HomeSpot.y);
            // The camera is aimed first, because the logo's base height is read from this aim.
            _orbit.SnapTo(target, 0f, HomeCamPitch, 100f);
            // the logo's base decides how far the aim is lifted
            if (_homeLogo != null)
            {
                float lift = 2f - _homeLogo.BaseWorldY;
                // The aim is lifted so the logo base sits at height 2, but only when it is off by
                // more than one fly step. That keeps tiny corrections from causing a second snap.
                // A base at 0.5 lifts the aim by 1.5.
                if (Mathf.Abs(lift) > HomeFlyStep)
                {
                    target.y += lift;
                    _orbit.SnapTo(target, 0f, HomeCamPitch, 100f);
                }
            }
        }

        /// <summary>Marks the boot moment, the baseline of the home screen timings.</summary>
        private static void HomeMarkBoot()
        {
            _bootAt = Time.realtimeSinceStartup;
        }

        /// <summary>Milliseconds from the very beginning of Start to now; negative until Start has run.</summary>
        private static float HomeMsSinceBoot()
        {
            // Returns -1 while _bootAt is negative.
            return _bootAt < 0f ? -1f : (Time.realtimeSinceStartup - _bootAt) * 1000f;
        }

        /// <summary>Puts the home screen up with its logo; no island is built yet.</summary>
        private void HomeShow()
        {
            _homeActive = true;
            _homeBusy = false;
            _homeFlying = false;
            _homeUi = 0f;
            _homeBarUi = 1f;
            _homeWaiting = false;
            _homePress = false;
            _homeRevealed = false;
            _homeReveal = 0f;
            // This is the start point for the island ready time logged by HomeBuildQuietly.
            _homeShownAt = Time.realtimeSinceStartup;
            // the island initiates the flight, not the player: orbiting waits until the build is fly-ready
            _orbit.InputEnabled = false;
            string mid = FileSetting("uipreview.txt");
            HomeLogo3D.DebugForceBoundsFit = mid != null && mid.StartsWith("logoshots") && mid.Contains("unreadable");
            Stall.Begin();
            Stall.Phase = "logo";
            // A logo already made by HomePrewarm is reused.
            if (_homeLogo == null) _homeLogo = HomeLogo3D.Create(_cam);
            Stall.Mark("create the 3D logo");
            HomeAim();
            Debug.Log("HOMETIME: home screen up " + HomeMsSinceBoot().ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                      + " ms after Start, no island built yet" + (_homeLogo != null ? ", 3D logo" : ", PNG logo"));
            // a capture of the real home screen: rides the 3D city up in steps to the wanted frame
            if (mid != null && mid.StartsWith("logo")) StartCoroutine(LogoProbe(mid));
        }

        /// <summary>Builds the island behind the home screen, pre-draws it part by part and then marks it ready.</summary>
        private IEnumerator HomeBuildQuietly()
        {
            _homeBuildStarted = true;
            // The prewarm runs alongside the build in its own coroutine.
            StartCoroutine(HomePrewarm());
            // One frame passes before the build, so the home screen and the prewarm get a frame
            // first.
            yield return null;
            yield return BuildIslandAsync(Seed, false, true);
            if (_terrain != null && _plots != null)
            {
                // A failed build leaves _homeReady false and the logo not marked ready.
                if (_homeBuildFailed) yield break;
                Transform sea = _world.transform.Find("Sea");
                // The sea is switched off here and not switched back on in this method.
                if (sea != null) sea.gameObject.SetActive(false);
                // each part of the world is switched on alone, so its first draws fall in frames of their own
                float w0 = Time.realtimeSinceStartup;
                Stall.Phase = "world pre-draw";
                System.Collections.Generic.List<Transform> parts = new System.Collections.Generic.List<Transform>();
                foreach (Transform part in _world.transform)
                {
                    // Only parts that were active are collected, so parts already off stay off.
                    if (part.gameObject.activeSelf) { parts.Add(part); part.gameObject.SetActive(false); }
                }
                // The world goes on with every part off, so each part's first draw happens when
                // that part is switched on.
                _world.SetActive(true);
                foreach (Transform part in parts)
                {
                    // a part with many chunks goes on six at a time, so no single frame carries all their first draws
                    if (part.childCount > 8)
                    {
                        System.Collections.Generic.List<GameObject> kids = new System.Collections.Generic.List<GameObject>();
                        foreach (Transform child in part)
                        {
                            kids.Add(child.gameObject);
                            child.gameObject.SetActive(false);
                        }
                        part.gameObject.SetActive(true);
                        float worst = 0f;
                        for (int i = 0; i < kids.Count; i += 6)
                        {
                            Stall.Begin();
                            for (int q = i; q < Mathf.Min(kids.Count, i + 6); q++) kids[q].SetActive(true);
                            Stall.Mark("pre-draw: activate chunks (cpu)");
                            yield return null;
                            // After the yield, unscaledDeltaTime is the frame that drew these
                            // chunks.
                            worst = Mathf.Max(worst, Time.unscaledDeltaTime * 1000f);
                            // Only frames longer than 8 ms are logged, and only while Stall is
                            // enabled.
                            if (Stall.Enabled && Time.unscaledDeltaTime > 0.008f)
                                Debug.Log("HOMETIME: pre-draw piece " + i + " took a frame of " + (Time.unscaledDeltaTime * 1000f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms");
                        }
                        Debug.Log("HOMETIME: pre-draw of " + part.name + " in pieces: worst frame " + worst.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms");
                    }
                    else
                    {
                        part.gameObject.SetActive(true);
                        yield return null;
                        Debug.Log("HOMETIME: pre-draw of " + part.name + ": frame " + (Time.unscaledDeltaTime * 1000f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms");
                        // The extra frame keeps the next part's first draw out of this one's
                        // frame.
                        yield return null;
                    }
                }
                // The world is hidden again with its parts left on, so the next time it is shown
                // everything appears in one go.
                _world.SetActive(false);
                Stall.Begin();
                Stall.Phase = "ready";
                Debug.Log("HOMETIME: world pre-draw " + ((Time.realtimeSinceStartup - w0) * 1000f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " ms in all");
                // Ready is set only after every part has been pre-drawn.
                _homeProgress = 1f;
                _homeReady = true;
                _homeReadyAt = Time.realtimeSinceStartup;
                if (_homeLogo != null) _homeLogo.SetReady(true, false);
                Debug.Log("HOMETIME: island ready " + ((_homeReadyAt - _homeShownAt) * 1000f).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                          + " ms after the home screen appeared");
            }
        }

        /// <summary>Loads and warms what the island will need while the loading screen is up, so its first use costs less.</summary>
        private IEnumerator HomePrewarm()
        {
            _homePrewarmDone = false;
            while (_loading != null && !_loading.Opaque && !_homeActive) yield return null;
            // Once the home screen is up, the warm-up is skipped but still marked done.
            if (_homeActive) { _homePrewarmDone = true; yield break; }
            yield return null;
            // the home screen logo goes up first: the island build is already running from its own coroutine
            Stall.Begin();
            string pre = FileSetting("uipreview.txt");
            // No logo is made here for logoshots previews.
            if (_homeLogo == null && (pre == null || !pre.StartsWith("logoshots")))
                _homeLogo = HomeLogo3D.Create(_cam);
            Stall.Mark("prewarm: create the 3D logo");
            yield return null;
            yield return null;
            // the terrain texture arrays load one at a time, each followed by two frames
            UnityEngine.Object[] kept = new UnityEngine.Object[2];
            if (!_homeActive) { Stall.Begin();
            kept[0] = Resources.Load<Texture2DArray>("Terrain/TerrainAlbedo");
            Stall.Mark("prewarm: terrain albedo array");
            yield return null;
            yield return null;
            }
            if (!_homeActive) { Stall.Begin();
            kept[1] = Resources.Load<Texture2DArray>("Terrain/TerrainNormal");
            Stall.Mark("prewarm: terrain normal array");
            yield return null;
            yield return null;
            }
            // the island hands over its texture size when it has computed it; until then none of this can be used
            while (_homeTexTiles.x == 0 && !_homeActive && _loading != null && _loading.ShownSeconds < 3f) yield return null;
            if (_homeTexTiles.x > 0 && !_homeActive)
            {
                Stall.Begin();
                _homeTex = IslandBuilder.AllocateBackground(_homeTexTiles.x, _homeTexTiles.y,
                                                            SystemInfo.SupportsTextureFormat(TextureFormat.R16));
                Stall.Mark("prewarm: allocate the map textures");
                yield return null;
                yield return null;
                // warm the textures' write path and a first mesh upload
                Stall.Begin();
                TextureStripes.Warm(_homeTex.Control, TextureFormat.RGBA32, true, 4);
                TextureStripes.Warm(_homeTex.Smooth, TextureFormat.RGHalf, true, 4);
                if (_homeTex.Depth != null) TextureStripes.Warm(_homeTex.Depth, TextureFormat.R16, true, 2);
                // A 129 by 129 vertex grid with six indices for each of the 128 by 128 quads.
                IslandBuilder.MeshBake wb = new IslandBuilder.MeshBake
                {
                    Name = "warm chunk", V = new Vector3[129 * 129],
                    N = new Vector3[129 * 129], UV = new Vector2[129 * 129],
                    T = new int[6 * 128 * 128]
                };
                // Each index wraps at the vertex count, so every index is in range; the mesh
                // exists only to be uploaded.
                for (int q = 0; q < wb.T.Length; q++) wb.T[q] = q % (129 * 129);
                Mesh wmesh = IslandBuilder.MakeMesh(wb);
                wmesh.UploadMeshData(false);
                Stall.Mark("prewarm: first stripe copies and a mesh upload");
                yield return null;
                yield return null;
                // The warm mesh is destroyed two frames after its upload.
                UnityEngine.Object.Destroy(wmesh);
            }
            // first draws, while the home screen is not up yet
            if (!_homeActive) yield return HomeWarmDraws(kept);
            _homeKept = kept;
            _homePrewarmDone = true;
        }
    }
}
