/*
 * Builds the densest city the rules allow in the running preview, ticks it the requested number of
 * times while timing each tick, and reports the timings, the peak and per-part costs through one
 * shared log. Run enforces the preview-only rule and owns the log. RunInner does the build, the
 * timed ticks and the peak search, rebuilds the peak state in a second city when the peak was not
 * the last tick, and times the parts. ShowPeak then loads the saved peak bytes into the game.
 * Every log line goes both to the Unity console and to a buffer that SaveReport writes once at the
 * end, whether the run succeeded, failed or was refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CitySim.CityPlay
{
    // Worst-case simulation bench (`city:<N>bench`): an N-tick run on the densest layout the
    // rules allow, the timings of the simulation parts at the peak and at the end, and the
    // peak city on screen. Bench-only: does nothing without the command. Runs only in a
    // preview (city:N), which is never saved. Prints SIMBENCH: lines and writes them to
    // <repo>/shots/simbench.txt.
    public static class CityBench
    {
        /// <summary>
        /// The block loops in BuildWorstCase use this on both axes, so they cover 64 x 8 = 512
        /// tiles per side whatever the map size.
        /// </summary>
        private const int BlocksPerSide = 64;       // 8-tile blocks per map side
        /// <summary>
        /// Clamped to the ticks actually done, so a 100-tick run uses all 100 ticks as its window.
        /// </summary>
        private const int WindowTicks = 300;        // the ticks around the peak
        private const int Repeats = 10;             // timed runs per part
        private const long BenchFunds = 1000000000000L;   // enough for every command of the probe
        private const double SecondsPerTickAtX1 = 4.8;    // seconds between ticks at the old x1 speed
        /// <summary>
        /// Must stay in the same order as the actions built in TimeParts, which label each result
        /// by its index in this array.
        /// </summary>
        private static readonly string[] PartNames = { "Power.Scan", "Water.Scan(false)", "Maps.Scan(false)", "Growth.Pass(1,2,4)", "Info.UpdateStatus(false)" };
        /// <summary>
        /// Parallel to SpeedPanelName: entry s of each describes the same speed.
        /// </summary>
        private static readonly double[] SpeedMultiple = { 16, 32, 48 };
        private static readonly string[] SpeedPanelName = { "1x (>)", "2x (>>)", "3x (>>>)" };

        /// <summary>
        /// Runs the bench. <paramref name="show"/> puts the peak city on screen at the end
        /// (may be null). Returns true when the peak city was put on screen.
        /// </summary>
        public static bool Run(CityGame g, int ticks, Action<City> show)
        {
            // One log for the whole run, so a refusal or an exception still ends up in the written
            // report.
            var log = new BenchLog();
            // The bench replaces the city's layout and funds and later swaps in the peak city, so
            // it refuses any game that can be saved.
            if (!g.NoSave)
            {
                log.Line("refused: the bench runs only in a preview city (city:N), which is never saved");
                SaveReport(log.ToString());
                return false;
            }
            g.SetSpeed(0);                        // paused: the bench ticks the city itself
            bool shown = false;
            PeakCopy copy = null;
            // Failures inside the run are logged, not thrown; copy stays null unless RunInner got
            // as far as saving the peak.
            try
            {
                RunInner(g, ticks, log, out copy);
            }
            catch (Exception ex)
            {
                log.Line("ERROR " + ex);
            }

            // The screen step is skipped when there is no peak copy or no callback, and its own
            // failure does not stop the report from being written.
            if (copy != null && show != null)
            {
                try { shown = ShowPeak(g, copy, log, show); }
                catch (Exception ex) { log.Line("ERROR putting the peak city on screen: " + ex); }
            }
            // Written after the screen step, so ShowPeak's match line is part of the file.
            SaveReport(log.ToString());
            return shown;
        }

        private static void RunInner(CityGame g, int ticks, BenchLog log, out PeakCopy copy)
        {
            copy = null;
            if (ticks < 1) { log.Line("ticks must be at least 1, got " + ticks); return; }
            var city = g.Sim;
            var map = city.Map;
            var data = g.Data;
            // The rebuild of the peak ticks a fresh city this many times before building, as the
            // running city had been ticked before the bench.
            int startTicks = g.TicksRun;
            log.Line("CPU " + SystemInfo.processorType + ", " + SystemInfo.processorCount + " logical processors, Unity " + Application.unityVersion
                     + ", map " + map.Size + " x " + map.Size + " tiles, " + ticks + " ticks requested");
            log.Line("city begins at engine day " + city.Days + " after " + startTicks + " ticks (population " + city.Population.Total + "), funds set to " + BenchFunds);

            // Forces a full collection, so this value is comparable with the forced collection
            // after the run.
            long memBefore = GC.GetTotalMemory(true);
            var total = Stopwatch.StartNew();
            // The total stopwatch covers the build and Initialise, which are reported together as
            // setup time.
            var attempted = BuildWorstCase(city, data);
            foreach (string line in attempted)
                log.Line(line);
            // Initialise runs after the build here and in the peak rebuild alike, so both cities
            // start ticking after the same sequence of steps.
            city.Initialise();
            log.Line("setup done in " + total.Elapsed.TotalSeconds.ToString("0.0") + " s");
            var ms = new double[ticks];           // whole tick
            var dev = new int[ticks];             // developed zone tiles after each tick: the peak marker
            var pop = new long[ticks];
            int done = 0;
            try
            {
                for (int i = 0; i < ticks; i++)
                {
                    var sw = Stopwatch.StartNew();
                    city.Tick();
                    // Read before the zone count and population, so only City.Tick is timed and
                    // not the full-map scan of DevelopedZoneTiles.
                    ms[i] = sw.Elapsed.TotalMilliseconds;
                    dev[i] = DevelopedZoneTiles(map);
                    pop[i] = city.Population.Total;
                    // done counts finished ticks, so after an exception the arrays hold valid data
                    // only below index done.
                    done = i + 1;
                    if (done % 50 == 0)
                        log.Line("tick " + done + ": population " + pop[i] + ", developed zone tiles " + dev[i] + ", tick took " + ms[i].ToString("0.0") + " ms");
                }
            }
            catch (Exception ex)
            {
                // done + 1 is the tick that threw; the ticks finished before it are still analysed
                // below.
                log.Line("ERROR at tick " + (done + 1) + ": " + ex);
            }
            if (done == 0) return;

            // The strict comparison keeps the earliest tick when several ticks share the highest
            // count.
            int peak = 0;                         // the tick where the city peaked
            for (int i = 1; i < done; i++)
                if (dev[i] > dev[peak]) peak = i;

            int win = Math.Min(WindowTicks, done);
            // With the peak at index 900 of 1000 ticks, 900 - 150 = 750 is clamped to 700, so the
            // window ends at the last tick; with the peak at 100 the start clamps to 0.
            int from = Math.Max(0, Math.Min(peak - win / 2, done - win));
            var around = Stats(ms, from, win);
            var all = Stats(ms, 0, done);

            log.Line("developed zone tiles (any zone building tile) peaked at tick " + (peak + 1) + ": " + dev[peak] + " tiles, population " + pop[peak]);
            log.Line("tick time over ticks " + (from + 1) + " to " + (from + win) + " (" + win + " around the peak): average " + around.Avg.ToString("0.00")
                     + " ms, p95 " + around.P95.ToString("0.00") + " ms, max " + around.Max.ToString("0.00") + " ms");
            log.Line("tick time over all " + done + " ticks: average " + all.Avg.ToString("0.00") + " ms, p95 " + all.P95.ToString("0.00") + " ms, max "
                     + all.Max.ToString("0.00") + " ms, min " + all.Min.ToString("0.00") + " ms");
            log.Line("end of the timed run: tick " + done + ", population " + pop[done - 1] + ", developed zone tiles " + dev[done - 1]);

            City peakCity = city;
            if (peak != done - 1)
            {
                // The city ends the run at the last tick, so the peak state is rebuilt in a
                // throwaway city, built the same way and ticked the same number of times, and
                // compared with the timed run.
                peakCity = NewCity(g);
                // Ticks the fresh city as often as the running city before the bench, then builds
                // and initialises in the same order as the timed run.
                for (int i = 0; i < startTicks; i++) peakCity.Tick();
                var clone = BuildWorstCase(peakCity, data);
                peakCity.Initialise();
                // i <= peak gives peak + 1 ticks, the number the timed run had finished when it
                // recorded index peak.
                for (int i = 0; i <= peak; i++) peakCity.Tick();
                // A match needs equal population, equal developed zone count and identical build
                // log lines, including each section's ok and refused counts.
                bool same = pop[peak] == peakCity.Population.Total && dev[peak] == DevelopedZoneTiles(peakCity.Map) && string.Join("|", clone) == string.Join("|", attempted);
                log.Line("peak state rebuilt in a throwaway city and ticked to tick " + (peak + 1) + ": population " + peakCity.Population.Total + ", developed zone tiles "
                         + DevelopedZoneTiles(peakCity.Map) + (same ? " (matches the timed run)"
                                                                    : " (DIFFERS from the timed run: population " + pop[peak] + ", zone tiles " + dev[peak] + ")"));
            }
            else
                log.Line("the peak is the last tick, so the parts at the peak and at the end use the same city state");

            // Saved before TimeParts runs the parts again on peakCity, so the screen copy holds
            // the state at the peak tick.
            copy = new PeakCopy { Save = SaveSystem.Save(peakCity), Tick = peak + 1, Population = peakCity.Population.Total, Zones = DevelopedZoneTiles(peakCity.Map) };

            // When the peak is the last tick, peakCity is city, so both lines time the same
            // object.
            TimeParts(peakCity, "peak (tick " + (peak + 1) + ")", log);
            TimeParts(city, "end (tick " + done + ")", log);
            long memAfter = GC.GetTotalMemory(true);
            log.Line("GC.GetTotalMemory(true) before the layout: " + Mib(memBefore) + " MiB; after the timed run at tick " + done + ": " + memAfter +
                     " bytes (" + Mib(memAfter) + " MiB); difference " + Mib(memAfter - memBefore) + " MiB, which includes the peak copy for the screen (" + Mib(copy.Save.Length) + " MiB)");
            // Drops the reference to the rebuilt city; only the saved bytes in copy are kept for
            // the screen.
            peakCity = null;

            // Tick interval of each speed: the old x1 interval divided by the speed's multiple.
            log.Line("share of one CPU core for one zone (six zones in brackets), peak window average / worst tick:");
            for (int s = 0; s < SpeedMultiple.Length; s++)
            {
                // At 16 times: 4.8 / 16 = 0.3 s, which is 300 ms, so an average tick of 3 ms takes
                // 1 % of a core.
                double interval = SecondsPerTickAtX1 / SpeedMultiple[s] * 1000.0;   // seconds -> ms
                double avgPct = around.Avg / interval * 100.0;
                double maxPct = around.Max / interval * 100.0;
                log.Line("  " + SpeedPanelName[s] + ", " + SpeedMultiple[s] + " times the old x1 rate (a tick every " + (SecondsPerTickAtX1 / SpeedMultiple[s]).ToString("0.0") + " s): one zone " + avgPct.ToString("0.00") + " % / "
                         + maxPct.ToString("0.00") + " % (six zones " + (6 * avgPct).ToString("0.00") + " % / " + (6 * maxPct).ToString("0.00") + " %)");
            }
            // Six zones are counted as six times one zone's tick, all falling in the same frame.
            log.Line("frame time if all six zones tick in one frame: average " + (6 * around.Avg).ToString("0.0") + " ms, p95 " + (6 * around.P95).ToString("0.0") + " ms, max "
                     + (6 * around.Max).ToString("0.0") + " ms (a 60 fps frame is 16.7 ms)");
        }

        // city:<N>bench builds: fills as much of the map with roads, power lines, pipes, zoning
        // and the biggest power plants and water pumps as the rules allow (every change through
        // City.Apply: exactly what a player can build). Returns the log lines of the build.
        private static List<string> BuildWorstCase(City c, GameData d)
        {
            // Blocks whose x and y indexes are both multiples of 4 are kept for pumps: 16 x 16 =
            // 256 of the 4096 blocks.
            bool PumpBlock(int bx, int by) => bx % 4 == 0 && by % 4 == 0;

            int n = c.Map.Size;
            var log = new List<string>();
            c.Funds = BenchFunds;
            int ok = 0, refused = 0;
            // Counts each command's result as ok or refused; each section below resets both
            // counters before its own commands.
            bool Try(ICommand cmd)
            {
                if (c.Apply(cmd)) { ok++; return true; }
                refused++;
                return false;
            }

            // 1. Roads, power lines and pipes as grids at 8-tile spacing.
            for (int i = 0; i < n; i += 8)
            {
                // Lines run at every multiple of 8, so each 8 x 8 cell has a 7 x 7 interior
                // starting at offset 1.
                Try(new LineCommand(0, i, n - 1, i, TileKind.Road));
                Try(new LineCommand(i, 0, i, n - 1, TileKind.Road));
            }
            for (int i = 0; i < n; i += 8)
            {
                Try(new LineCommand(0, i, n - 1, i, TileKind.PowerLine));
                Try(new LineCommand(i, 0, i, n - 1, TileKind.PowerLine));
            }
            for (int i = 0; i < n; i += 8)
            {
                Try(new PipeCommand(0, i, n - 1, i));
                Try(new PipeCommand(i, 0, i, n - 1));
            }
            log.Add("roads, power lines and pipes: ok " + ok + ", refused " + refused);

            // 2. Zoning: every free 7x7 block, cycling residential, residential, industrial
            // and commercial. The reserved pump blocks (every 4th in x and y) are left as they were.
            ok = 0; refused = 0;
            // Two residential entries make half the zoned blocks residential; zi only advances on
            // zoned blocks, so the skipped pump blocks do not shift the cycle.
            var zones = new[] { ZoneCode.ResLight, ZoneCode.ResLight, ZoneCode.IndLight, ZoneCode.ComLight };
            int zi = 0;
            for (int by = 0; by < BlocksPerSide; by++)
                for (int bx = 0; bx < BlocksPerSide; bx++)
                {
                    if (PumpBlock(bx, by)) continue;
                    int x0 = bx * 8 + 1, y0 = by * 8 + 1;
                    Try(new ZoneCommand(x0, y0, x0 + 6, y0 + 6, zones[zi++ % zones.Length]));
                }
            log.Add("zoning: ok " + ok + ", refused " + refused);

            // 3. Power: enough of the largest plant for a safe top bound of consumers,
            // 200704 tiles (64 x 64 blocks x 7 x 7), with 20 % spare.
            ok = 0; refused = 0;
            string nukeIid = "power.nuclear";
            // Both values come from game data, so the plant count follows any change to the
            // plant's data.
            int capacity = d.Int(nukeIid + ".capacity_per_tile"), footprint = d.Int(nukeIid + ".footprint");
            long consumerBound = 200704L;
            // For example, with capacity 10 and footprint 4 one plant covers 160 tiles, and 1.2 x
            // 200704 / 160 = 1505.28 rounds up to 1506 plants.
            int rule = (int)Math.Ceiling(1.2 * consumerBound / (capacity * footprint * footprint));   // 20 % spare kept
            int placed = 0, refusedAttempts = 0;
            var usedBlocks = new HashSet<int>();
            for (int attempt = 0; attempt < rule; attempt++)
            {
                // With rule 8, attempt 0 gives 0.5 x 4096 / 8 = 256, which is block (0, 4), a pump
                // block, so the walk moves on to 257.
                int start = (int)((attempt + 0.5) * 64.0 * 64.0 / rule);   // spread the plants across the map
                // Each plant gets at most 64 blocks to try; if all of them fail, the plant is not
                // placed and the rating below shows the shortfall.
                for (int tries = 0; tries < BlocksPerSide; tries++)
                {
                    // start is a row-major block index with 64 blocks per row.
                    int bx = start % BlocksPerSide, by = start / BlocksPerSide;   // walk on from the spread point
                    if (PumpBlock(bx, by) || usedBlocks.Contains(start))
                    {
                        // Wraps at 4096, so a walk from the last block continues at the first.
                        start = (start + 1) % (BlocksPerSide * BlocksPerSide);
                        continue;
                    }
                    if (Try(new PlantCommand(bx * 8 + 1, by * 8 + 4, 4)))
                    {
                        // Only a placed plant marks its block as used, so a block that refused may
                        // be tried again by a later attempt.
                        usedBlocks.Add(start);
                        placed++;
                        break;
                    }
                    refusedAttempts++;
                    start = (start + 1) % (BlocksPerSide * BlocksPerSide);
                }
            }
            // Checks the plants actually placed, not the target, against the same 120 % bound.
            string rating = (long)placed * capacity * footprint * footprint >= 1.2 * consumerBound ? "20 % spare kept" : "SHORT of 20 % spare";
            log.Add("nuclear plants: placed " + placed + " of " + rule + " needed (capacity_per_tile " + capacity + ", footprint " + footprint + ", consumers max " + consumerBound +
                    "), refused attempts " + refusedAttempts + ", " + rating);

            // 4. Water pumps: every reserved block filled with pump tiles.
            ok = 0; refused = 0;
            // Each reserved block gets one BuildCommand per tile of its 7 x 7 interior: 256 x 49 =
            // 12544 commands.
            for (int by = 0; by < BlocksPerSide; by++)
                for (int bx = 0; bx < BlocksPerSide; bx++)
                    if (PumpBlock(bx, by))
                        for (int yy = by * 8 + 1; yy <= by * 8 + 7; yy++)
                            for (int xx = bx * 8 + 1; xx <= bx * 8 + 7; xx++)
                                Try(new BuildCommand(TileKind.WaterPump, xx, yy));
            log.Add("water pumps: ok " + ok + ", refused " + refused);
            log.Add("commands logged: " + c.CommandLog.Count);
            return log;
        }

        // A preview city of the bench's own: the map and the seed of the running city.
        private static City NewCity(CityGame g)
        {
            var data = g.Data;
            // The seed combines the game seed with PlotIndex + 1, and the starting funds come from
            // budget.start_funds.1.
            var city = new City(new CityMap(g.Field.Terrain, g.Col, g.Row, g.PlotSize, data), data, g.Seed ^ ((ulong)(g.PlotIndex + 1) * 0x9E3779B97F4A7C15ul),
                                2026, data.Long("budget.start_funds.1"));
            // Initialised here and again by RunInner after BuildWorstCase has changed the map.
            city.Initialise();
            return city;
        }

        /// <summary>
        /// Counts ZoneBuilding tiles over the whole Kind array, one full pass per call; this count
        /// is the peak marker.
        /// </summary>
        private static int DevelopedZoneTiles(CityMap m)
        {
            var kinds = m.Kind;
            int count = 0;
            for (int i = 0; i < kinds.Length; i++)
                if (kinds[i] == TileKind.ZoneBuilding) count++;
            return count;
        }

        private static void TimeParts(City c, string label, BenchLog log)
        {
            // The order must match PartNames, which labels each result by the same index.
            var parts = new Action[]
            {
                () => c.Power.Scan(c.Map),
                () => c.Water.Scan(false),
                () => c.Maps.Scan(false),
                () => c.Growth.Pass(1, 2, 4),
                () => c.Info.UpdateStatus(false),
            };
            for (int p = 0; p < parts.Length; p++)
            {
                // Each part is called Repeats times in a row on the same city, so later runs start
                // from whatever state the earlier ones left.
                var runs = new double[Repeats];
                for (int r = 0; r < Repeats; r++)
                {
                    var sw = Stopwatch.StartNew();
                    parts[p]();
                    runs[r] = sw.Elapsed.TotalMilliseconds;
                }
                // Sorting gives min, max and median by index; with 10 runs the median is runs[5],
                // the upper value of the middle pair.
                Array.Sort(runs);
                double sum = 0;
                foreach (double x in runs) sum += x;
                log.Line(label + " " + PartNames[p] + " over " + Repeats + " runs: average " + (sum / Repeats).ToString("0.000") +
                         " ms, median " + runs[Repeats / 2].ToString("0.000") + " ms, min " + runs[0].ToString("0.000") +
                         " ms, max " + runs[Repeats - 1].ToString("0.000") + " ms");
            }
        }

        private static string Mib(long bytes) => (bytes / 1048576.0).ToString("0.0");

        /// <summary>
        /// count must be at least 1: both callers pass a window clamped to done, and RunInner
        /// returns before this when done is 0.
        /// </summary>
        private static Stat Stats(double[] v, int from, int count)
        {
            var s = new double[count];
            Array.Copy(v, from, s, 0, count);
            Array.Sort(s);
            double sum = 0;
            foreach (double x in s) sum += x;
            // P95 is the sorted value at index ceil(0.95 x count) - 1: index 284 for 300 ticks,
            // and index 9, the maximum, for 10 ticks.
            return new Stat { Avg = sum / count, P95 = s[(int)Math.Ceiling(0.95 * count) - 1], Max = s[count - 1], Min = s[0] };
        }

        // Always overwrites simbench.txt.
        private static void SaveReport(string text)
        {
            // A write failure only logs a warning, so Run still returns its result.
            try
            {
                // A shots folder beside the Unity data folder, created if it is missing.
                string dir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "shots"));
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "simbench.txt");
                File.WriteAllText(path, text);
                Debug.Log("SIMBENCH: written " + path);
            }
            catch (Exception ex) { Debug.LogWarning("SIMBENCH: could not write simbench.txt: " + ex.Message); }
        }

        private static bool ShowPeak(CityGame g, PeakCopy copy, BenchLog log, Action<City> show)
        {
            // The shown city is a new object loaded from the peak bytes, not the rebuilt city or
            // the timed one.
            var peakCity = SaveSystem.Load(copy.Save, g.Data);
            CityGame.ApplyModernMode(g.Data);
            g.Sim = peakCity;
            // The region's zone for this plot is removed before the loaded city is added under the
            // same plot index and made the plot on screen.
            g.Region.Sim.RemoveZone(g.PlotIndex);
            int zone;
            g.Region.Sim.AddExisting(g.PlotIndex, 0, peakCity, out zone);
            g.Region.Sim.OnScreenPlot = g.PlotIndex;

            g.NoSave = true;                      // the preview stays a preview: never saved
            g.SetSpeed(0);
            show(peakCity);
            int dev = DevelopedZoneTiles(peakCity.Map);
            // Checks that loading the save reproduced the population and developed zone count
            // recorded at the peak.
            bool same = peakCity.Population.Total == copy.Population && dev == copy.Zones;
            log.Line("peak city on screen, paused (speed 0), a preview that is never saved: tick " + copy.Tick +
                     ", population " + peakCity.Population.Total + ", developed zone tiles " + dev +
                     (same ? " (matches the peak)"
                           : " (DIFFERS from the peak: population " + copy.Population + ", zone tiles " + copy.Zones + ")"));
            return true;
        }

        /// <summary>
        /// Tick-time summary from Stats, in milliseconds.
        /// </summary>
        private sealed class Stat
        {
            public double Avg, P95, Max, Min;
        }

        /// <summary>
        /// The peak state kept for the screen: the save bytes, plus the 1-based tick, population
        /// and zone count that the loaded city is checked against.
        /// </summary>
        private sealed class PeakCopy
        {
            public byte[] Save;
            public int Tick;
            public long Population;
            public int Zones;
        }

        private sealed class BenchLog
        {
            private readonly StringBuilder _sb = new StringBuilder();
            /// <summary>
            /// Adds the SIMBENCH: prefix to both the console line and the buffered report line.
            /// </summary>
            public void Line(string s)
            {
                Debug.Log("SIMBENCH: " + s);
                _sb.AppendLine("SIMBENCH: " + s);
            }
            public override string ToString() => _sb.ToString();
        }
    }
}
