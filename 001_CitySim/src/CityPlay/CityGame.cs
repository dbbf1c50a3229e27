using System;
using System.Collections.Generic;
using System.IO;
using CitySim;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using CitySim.Simulation.Region;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>Game state for the city on screen in a region: the loaded data, the simulated
    /// city, speed, messages, saving and picking.</summary>
    public sealed class CityGame : MonoBehaviour
    {
        public City Sim;
        public RegionPlay Region;

        /// <summary>The city's name, shown in messages.</summary>
        public string CityName = "";
        public GameData Data;
        public RegionHeightField Field;
        /// <summary>
        /// Ticks per second are Speeds / SecondsPerTick: 1x is 16 / 4.8 = 3.33, and 3x is 10.
        /// </summary>
        public const float SecondsPerTick = 4.8f;
        public int Col, Row, Rows, PlotSize, PlotIndex;
        public ulong Seed;
        public CityHouses Houses;
        public CityApartments Apartments;
        public CityIndustrialTrial Workshops;
        public CityShopTrial Shops;
        public CityCivic Civic;
        /// <summary>
        /// X0 is the plot's west edge. Rows count from the north, so Row 0 has Z1 = Rows *
        /// PlotSize, and tile y grows towards -z.
        /// </summary>
        public float X0 { get { return Col * PlotSize; } }
        public float Z1 { get { return (Rows - Row) * PlotSize; } }
        public int SpeedIndex = 1;
        public bool Paused { get { return SpeedIndex == 0; } }
        public bool Running = true;
        public int AutosaveEveryTicks = 300;
        public int TicksRun;
        public string Message = "";
        public float HourOverride = -1f;
        public Action Changed;
        public Action<string> OnMessage;
        public Action TerrainChanged;

        /// <summary>Corner heights of graded tiles, keyed by tile index * 4 + corner.</summary>
        public readonly Dictionary<int, float> GradedY = new Dictionary<int, float>();
        private float _messageUntil;

        /// <summary>
        /// Index 0 must stay 0, because Paused reads SpeedIndex == 0.
        /// </summary>
        public static readonly float[] Speeds = { 0f, 16f, 32f, 48f };
        public static readonly string[] SpeedNames = { "Paused", "1x", "2x", "3x" };

        public string Hover;
        public int SayCount;

        private float _acc;
        private int _sinceSave;

        /// <summary>A test hook: LoadData hands the loaded data to this before returning it.</summary>
        public static Action<GameData> DataOverride;

        public static GameData LoadData()
        {
            // Everything under Resources/data/sim, in name order so a later file
            // can only add or override what the earlier ones set.
            TextAsset[] files = Resources.LoadAll<TextAsset>("data/sim");
            if (files == null || files.Length == 0)
                throw new InvalidOperationException("No simulation data under Resources/data/sim (run scripts/build-sim-dll.sh)");
            // The compare is ordinal, so the order does not depend on the culture.
            Array.Sort(files, (a, b) => string.CompareOrdinal(a.name, b.name));
            GameData d = new GameData();
            foreach (TextAsset f in files) d.Load(f.text);
            ApplyModernMode(d);
            // This runs last, so a test can also undo the modern mode.
            if (DataOverride != null) DataOverride(d);
            return d;
        }

        /// <summary>Switches the data to the modern pace model.</summary>
        public static void ApplyModernMode(GameData d)
        {
            d.Set("pace.modern", 1d);
        }

        /// <summary>The save file of one plot's city for a region seed.</summary>
        public static string SavePath(ulong seed, int plot)
        {
            // Seed 42 and plot 3 give "play-42-3.bin".
            return Path.Combine(SaveDirectory, "play-" + seed + "-" + plot + ".bin");
        }

        /// <summary>Overrides the save directory, for tests.</summary>
        public static string SaveDirectoryOverride;

        public static string SaveDirectory
        {
            get { return SaveDirectoryOverride ?? Application.persistentDataPath; }
        }

        /// <summary>Adds a game for one plot of the region to the host object and opens or
        /// resumes that plot's city. Does not save.</summary>
        public static CityGame Create(GameObject host, RegionPlay region, RegionHeightField field,
            int plotIndex, int cols, int rows, int plotSize, string name, ulong seed)
        {
            CityGame g = host.AddComponent<CityGame>();
            g.Region = region;
            g.Field = field;
            g.PlotIndex = plotIndex;
            g.Rows = rows;
            g.PlotSize = plotSize;
            // Plots are row-major: with 4 columns, plot 9 is column 1, row 2.
            g.Col = plotIndex % cols;
            g.Row = plotIndex / cols;
            g.CityName = name;
            g.Seed = seed;
            g.Data = region.Data;
            g.NoSave = region.NoSave;
            bool fresh;
            RegionZone rz = region.Zone(field, plotIndex, cols, plotSize, out fresh);
            g.Sim = rz.City;
            // Marks this plot as the one on screen.
            region.Sim.OnScreenPlot = plotIndex;
            if (fresh)
                g.Say("Welcome to " + name + ". Zone land, lay roads and connect power.");
            else if (!string.IsNullOrEmpty(region.OpenNotice))
            {
                g.Say(region.OpenNotice);
                // Cleared so the notice is shown only once.
                region.OpenNotice = "";
            }
            else
                g.Say("Back in " + name + ".");
            return g;
        }

        /// <summary>Ticks before day 1, from the region's settings.</summary>
        public int StartOffsetTicks { get { return Region.Sim.Settings.StartOffsetTicks; } }
        /// <summary>
        /// Passes the share of the next tick already accumulated, so the clock moves between ticks.
        /// </summary>
        private GameDateTime Now { get { return Region.Sim.Now(Mathf.Clamp01(_acc)); } }
        public string DateText { get { GameDateTime n = Now; return n.Day + " " + n.MonthName.Substring(0, 3) + " " + n.Year; } }
        /// <summary>
        /// An HourOverride of 0 or more pins the hour. -1 follows the clock.
        /// </summary>
        public float Hour { get { return HourOverride >= 0f ? HourOverride : (float)(Now.DayFraction * 24.0); } }
        public string TimeText
        {
            get
            {
                if (HourOverride >= 0f)
                {
                    int h = (int)HourOverride;
                    // 7.5 shows as 07:30.
                    return h.ToString("00") + ":" + ((int)((HourOverride - h) * 60f)).ToString("00");
                }
                GameDateTime n = Now; return n.Hour.ToString("00") + ":" + n.Minute.ToString("00");
            }
        }
        public string SpeedText { get { return SpeedNames[SpeedIndex]; } }

        /// <summary>
        /// After a failed tick, every request gives 0.
        /// </summary>
        public void SetSpeed(int index) { SpeedIndex = _failed ? 0 : Mathf.Clamp(index, 0, Speeds.Length - 1); }

        /// <summary>Set when a tick has thrown. The speed stays paused from then on.</summary>
        private bool _failed;

        private void Update()
        {
            if (Sim == null) return;
            if (Sim.StatusDirty) { Sim.RefreshStatus(); if (Changed != null) Changed(); }
            if (!string.IsNullOrEmpty(Message) && Time.unscaledTime > _messageUntil) Message = "";
            // While paused, _acc keeps its fraction.
            if (!Running || Paused) return;
            // A disaster runs at 8 ticks a second, whatever the speed.
            float rate = Sim.InDisaster ? 8f : Speeds[SpeedIndex] / SecondsPerTick;
            _acc += Time.unscaledDeltaTime * rate;
            // At most four ticks run per frame.
            for (int i = 0; _acc >= 1f && i < 4; i++)
            {
                Step();
                _acc -= 1f;
            }
            // A 1 second hitch at 3x adds 10. Four ticks run and the remaining 6 is dropped.
            if (_acc > 4f) { _acc = 0f; }   // a hitch drops its backlog rather than running it at once
        }

        public void Step()
        {
            if (_failed) return;
            try { Region.Sim.TickOnce(); }
            catch (Exception e)
            {
                // Set before SetSpeed so the pause sticks, and every later Step returns at once.
                _failed = true;
                SetSpeed(0);
                Debug.LogError("Region simulation error on region tick " + Region.Sim.Tick + " (this city's engine day " + Sim.Days + "): " + e);
                Say("The simulation hit an internal error and was paused. Save and report it (the log has the details).", 600f);
                return;
            }
            // The counters move only after a tick succeeds.
            TicksRun++; _sinceSave++;
            AgeingMessages();
            DisasterMessages();
            // Counts ticks since the last Save or SaveInBackground.
            if (_sinceSave >= AutosaveEveryTicks) { Save(); }
            if (Changed != null) { Changed(); }
        }

        private int _disSeen;
        private bool _wasDisaster;
        private int _ageSeen;

        private void DisasterMessages()
        {
            // Compared with the state at the last tick, so each start and end is announced once.
            if (Sim.InDisaster && !_wasDisaster)
                Say("Disaster! Use the Emergency tools to send units. The calendar is stopped until it is over.", 15f);
            if (!Sim.InDisaster && _wasDisaster)
                Say("The disaster is over. Clear the rubble and rebuild.", 10f);
            _wasDisaster = Sim.InDisaster;
        }

        private void AgeingMessages()
        {
            List<string> ev = Sim.Ageing.Events;
            // A shorter list means it was cleared, so reading starts again from 0. Each event is
            // read once.
            if (ev.Count < _ageSeen) _ageSeen = 0;
            while (_ageSeen < ev.Count)
            {
                string e = ev[_ageSeen];
                if (e.StartsWith("plant warning")) Say("A power plant is nearly worn out. Select it with the Query tool to repair it.", 12f);
                else if (e.StartsWith("plant shutdown")) Say("A power plant has worn out and shut down. Repair it with the Query tool.", 12f);
                else if (e.StartsWith("plant repaired")) Say("The power plant is repaired and running again.");
                _ageSeen++;
            }
        }

        /// <summary>Applies a player command. If the city refuses it, the player is told why.</summary>
        public bool Do(ICommand c, string refused = null)
        {
            // Changed fires whether or not the command was taken.
            bool done = Sim.Apply(c);
            if (!done) Say(refused ?? "Cannot do that here.");
            if (Changed != null) Changed();
            return done;
        }

        /// <summary>A line of feedback for the player. It is shown for a time that grows
        /// with its length. The same line again within two seconds is not shown anew.</summary>
        public void Say(string text, float seconds = 6f)
        {
            // Counts every call, repeats included.
            SayCount++;
            // A repeat leaves the earlier message and its end time as they are.
            if (text == _lastSay && Time.unscaledTime - _lastSayAt < 2f) return;
            _lastSay = text; _lastSayAt = Time.unscaledTime;
            Message = text;
            // The third term always beats the second, so a line shows for at least 12 seconds. 50
            // characters show for 21.5 seconds, and seconds matters only above that, as with 600.
            _messageUntil = Time.unscaledTime + Mathf.Max(seconds, 3f + text.Length * 0.09f, 12f + text.Length * 0.19f);
            if (OnMessage != null) OnMessage(text);
        }

        private string _lastSay = "";
        /// <summary>
        /// Starts at -10 so the first line is never taken as a repeat.
        /// </summary>
        private float _lastSayAt = -10f;

        /// <summary>Set for tests: nothing is written to disk.</summary>
        public bool NoSave;

        /// <summary>Saves through the region, unless saving is off.</summary>
        public void Save()
        {
            // Reset even with NoSave, so autosave does not fire on every tick.
            _sinceSave = 0;
            if (NoSave) return;
            Region.SaveAll();
        }

        /// <summary>Like <see cref="Save"/>, but queued on the region's background writer.</summary>
        public void SaveInBackground()
        {
            _sinceSave = 0;
            if (NoSave) return;
            Region.QueueSave();
        }

        /// <summary>Turns saving off for this game and its region.</summary>
        public void DiscardWithoutSaving()
        {
            NoSave = true;
            // Save goes through the region, so the region needs the flag too.
            Region.NoSave = true;
        }

        /// <summary>Deletes one plot's save file, if there is one.</summary>
        public static void DeleteSave(ulong seed, int plot)
        {
            try
            {
                string p = SavePath(seed, plot);
                // Any failure here is ignored.
                if (File.Exists(p)) File.Delete(p);
            }
            catch (Exception) { }
        }

        /// <summary>The world-space centre of a city tile.</summary>
        public Vector3 TileCentre(int x, int y)
        {
            // x grows east and y south. Tile (0, 0) centres at (X0 + 0.5, 0, Z1 - 0.5).
            return new Vector3(X0 + x + 0.5f, 0f, Z1 - y - 0.5f);
        }

        /// <summary>Height of ground corner (cx, cy) on the region's height field, never
        /// below 0.05.</summary>
        public float CornerY(int cx, int cy)
        {
            // Corners run 0..PlotSize, and both axes are clamped to the field.
            int gx = Mathf.Clamp((int)X0 + cx, 0, Field.NX - 1);
            int gz = Mathf.Clamp((int)Z1 - cy, 0, Field.NZ - 1);
            return Mathf.Max(Field.Y[gz * Field.NX + gx], 0.05f);
        }

        /// <summary>The height of a terrace level above sea level.</summary>
        public float LevelY(int level)
        {
            // Half a unit per level, with sea level at 0.25. SeaLevel + 2 gives 1.25.
            return (level - Sim.Map.SeaLevel + 0.5f) * 0.5f;
        }

        /// <summary>Height of a tile corner (k = y&lt;&lt;1|x). Graded tiles read
        /// <see cref="GradedY"/> and fall back to their level. Other tiles read the height
        /// field.</summary>
        public float TileCornerY(int x, int y, int k)
        {
            CityMap m = Sim.Map;
            // Forced tiles take the graded path even when no tile is graded.
            if ((m.GradedTiles > 0 && m.IsGraded(x, y)) || CityGrading.IsForced(y * m.Size + x))
            {
                float g;
                // k is 0 NW, 1 NE, 2 SW, 3 SE. Without a stored height, the corner sits on its
                // terrace level.
                if (!GradedY.TryGetValue((y * m.Size + x) * 4 + k, out g)) { g = LevelY(m.CornerAt(x, y, k)); }
                return g;
            }
            return CornerY(x + (k & 1), y + (k >> 1));
        }

        /// <summary>Converts a ground point to a tile. Returns false outside the plot.</summary>
        public bool WorldToTile(Vector3 p, out int x, out int y)
        {
            x = Mathf.FloorToInt(p.x - X0);
            y = Mathf.FloorToInt(Z1 - p.z);
            // Tiles 0..PlotSize-1 on both axes.
            return x >= 0 && y >= 0 && x < PlotSize && y < PlotSize;
        }

        public bool Pick(Ray ray, out int x, out int y)
        {
            x = y = -1;
            if (Sim == null || Field == null) return false;

            float groundT;
            int gx, gy;
            bool hitGround = PickGround(ray, out gx, out gy, out groundT);
            int hx = -1, hy = -1, aHx = -1, aHy = -1;
            float hitT = float.MaxValue, aHitT = float.MaxValue;
            bool hitHouse = false, hitApt = false;
            if (Apartments != null)
                hitApt = Apartments.PickTile(ray, out aHx, out aHy, out aHitT);
            if (Houses != null)
                hitHouse = Houses.PickTile(ray, out hx, out hy, out hitT);
            // A building takes the ray only while it stands in front of the ground;
            // an apartment also only while it stands in front of a hit house.
            if (hitApt && (!hitHouse || aHitT <= hitT) && (!hitGround || aHitT <= groundT + 0.25f))
                { x = aHx; y = aHy; return true; }
            if (hitHouse && (!hitGround || hitT <= groundT + 0.25f))
                { x = hx; y = hy; return true; }
            int wx, wy;
            float workT;
            if (Workshops != null && Workshops.PickTile(ray, out wx, out wy, out workT)
                && (!hitGround || workT <= groundT + 0.25f))
                { x = wx; y = wy; return true; }
            int sx0, sy0;
            float shopT;
            if (Shops != null && Shops.PickTile(ray, out sx0, out sy0, out shopT)
                && (!hitGround || shopT <= groundT + 0.25f))
                { x = sx0; y = sy0; return true; }
            int cHx, cHy;
            float cHitT;
            if (Civic != null && Civic.PickTile(ray, out cHx, out cHy, out cHitT)
                && (!hitGround || cHitT <= groundT + 0.25f))
                { x = cHx; y = cHy; return true; }
            // The ground result is returned as given, even when it is false.
            x = gx;
            y = gy;
            return hitGround;

        }

        /// <summary>Picks the ground tile under a ray. It also gives where inside the tile
        /// the ray landed, as 0..1 from the tile's west and north edges.</summary>
        public bool PickWithinTile(Ray ray, out int x, out int y, out float fx, out float fy)
        {
            fx = fy = 0.5f;
            float t;
            if (!PickGround(ray, out x, out y, out t)) return false;
            Vector3 p = ray.origin + ray.direction * t;
            fx = Mathf.Clamp01(p.x - X0 - x);
            fy = Mathf.Clamp01(Z1 - p.z - y);
            return true;
        }

        private bool PickGround(Ray ray, out int x, out int y, out float distance)
        {
            x = y = -1;
            distance = float.MaxValue;
            // A near-level ray never meets a height.
            if (Mathf.Abs(ray.direction.y) < 0.0001f) return false;
            // Settles on the ground height under the ray in a few rounds.
            float level = 0f;
            Vector3 p = ray.origin;
            for (int round = 0; round < 8; round++)
            {
                // A negative t means the level plane is behind the ray.
                float t = (level - ray.origin.y) / ray.direction.y;
                if (t < 0f) return false;
                p = ray.origin + ray.direction * t;
                distance = t;
                float sampled = Field.HeightAt(Mathf.Clamp(p.x, 0f, Field.RegionWidth), Mathf.Clamp(p.z, 0f, Field.RegionDepth), false);
                // Stops within 0.01 units. Otherwise the eighth point is used.
                if (Mathf.Abs(sampled - level) < 0.01f) break;
                level = sampled;
            }
            return WorldToTile(p, out x, out y);
        }
    }
}
