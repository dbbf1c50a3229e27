using System;
using System.Diagnostics;
using System.Text;
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>Builds the power line test yard with the game's own commands.</summary>
    public static class CityPowerTest
    {
        /// <summary>
        /// Width and height of the yard in tiles. Lay clamps the corner so the yard keeps at least
        /// a 4-tile margin from the map edge.
        /// </summary>
        public const int W = 46, H = 24;

        // Relative to the corner, on flat dry land: two lines side by side, corners, a T crossing
        // from a building, one feeding a power plant across a road, and a post coiner.
        static readonly int[][] Lines = {
            new[]{1,2, 12,2}, new[]{1,5, 1,10}, new[]{1,10, 8,10}, new[]{8,10, 8,5},
            new[]{11,6, 19,6}, new[]{15,6, 15,19},
            new[]{22,3, 38,3},
            new[]{26,0, 26,7}, new[]{34,6, 34,12}, new[]{34,12, 42,12}, new[]{40,6, 40,12},
            new[]{7,19, 15,19}, new[]{15,19, 18,19}, new[]{15,16, 31,16},
        };
        static readonly int[][] Roads = { new[]{34,0, 34,12}, new[]{34,12, 44,12}, new[]{40,6, 40,12} };
        static readonly int[] Platform = { 21, 14, 27, 19 }; // corner-coordinate rectangle, raised

        public static string Lay(CityGame g, CityPowerLines pl, int cx, int cy)
        {
            var map = g.Sim.Map;
            int size = map.Size;
            // Centres the yard on the view (23 and 12 are half of W and H). On a 128-tile map, x0
            // can range from 4 to 128 - 4 - 46 = 78.
            int x0 = Mathf.Clamp(cx - 23, 4, size - 4 - W);
            int y0 = Mathf.Clamp(cy - 12, 4, size - 4 - H);
            // The whole rectangle is checked before anything is placed, so a refusal leaves the
            // map untouched.
            var bad = Blocked(map, x0, y0, W, H);
            if (bad != null)
            {
                // Nothing is placed in this case, so the result has to say so rather than leave
                // the screenshot looking like a lay-out that half happened.
                string msg = "Power line test not laid: the area " + x0 + "," + y0 + " ("
                    + W + " x " + H + " tiles) needs open dry land, but it has " + bad
                    + ". Move the view over open ground and press the button again.";
                g.Say(msg, 12f);
                return msg;
            }
            // City funds must not fail a construction screenshot.
            long funds = g.Sim.Funds;
            // Raised to at least 20,000,000 only for the lay-out. The earlier balance is put back
            // below.
            g.Sim.Funds = Math.Max(funds, 20000000);

            bool plat = g.Sim.Apply(new TerrainCommand(TerrainEdit.Raise,
                x0 + Platform[0], y0 + Platform[1], x0 + Platform[2], y0 + Platform[3]));
            // Only a platform that was actually raised is reported to the terrain listeners.
            if (plat && g.TerrainChanged != null) g.TerrainChanged();

            int refused = 0;
            // Roads, the plant and the police station go down before the lines, so the lines that
            // run along roads or end at buildings find them already there.
            foreach (int[] r in Roads) refused += Run(g, x0 + r[0], y0 + r[1], x0 + r[2], y0 + r[3], TileKind.Road);
            bool plant = g.Sim.Apply(new PlantCommand(x0 + 3, y0 + 21, 0));
            bool civic = g.Sim.Apply(new BuildCommand(TileKind.PoliceStation, x0 + 17, y0 + 22));
            foreach (int[] l in Lines) refused += Run(g, x0 + l[0], y0 + l[1], x0 + l[2], y0 + l[3], TileKind.PowerLine);

            pl.SetOn(true);
            g.Step();
            if (g.Changed != null) g.Changed();

            string msg2 = "Power line test laid at " + x0 + "," + y0
                + ": platform " + (plat ? "yes" : "NO")
                + ", coal plant " + (plant ? "yes" : "NO")
                + ", police station " + (civic ? "yes" : "NO")
                + (refused > 0 ? ", " + refused + " tiles refused (blocked)" : "") + ".";
            // x0 + H is x0 + 24, which lies inside the platform's x range of 21..27, while x0 + 10
            // lies outside it. The two readings compare raised and unraised ground on row y0 + 16.
            msg2 += " Ground height on the platform " + g.CornerY(x0 + H, y0 + 16).ToString("0.00")
                + ", beside it " + g.CornerY(x0 + 10, y0 + 16).ToString("0.00")
                + ", level " + map.Corner(x0 + H, y0 + 16) + " against " + map.Corner(x0 + 10, y0 + 16) + ".";

            // Restores the balance from before the lay-out, so the test leaves the city's funds as
            // they were.
            g.Sim.Funds = funds;
            g.Say(msg2, 14f);
            return msg2;
        }

        /// <summary>One run, a tile at a time when it refuses as a whole; returns how many tiles
        /// were refused.</summary>
        static int Run(CityGame g, int ax, int ay, int bx, int by, TileKind kind)
        {
            // The whole run is tried first. Only a refused run falls back to single tiles, so one
            // blocked tile costs only itself.
            if (g.Sim.Apply(new LineCommand(ax, ay, bx, by, kind))) return 0;
            int n = 0;
            // For a straight run the min..max box is the run itself. For example, (1,5)-(1,10)
            // gives six single-tile tries.
            for (int y = Mathf.Min(ay, by); y <= Mathf.Max(ay, by); y++)
                for (int x = Mathf.Min(ax, bx); x <= Mathf.Max(ax, bx); x++)
                    if (!g.Sim.Apply(new LineCommand(x, y, x, y, kind))) n++;
            return n;
        }

        /// <summary>Null when there is open dry land for the yard; otherwise what is in the way.</summary>
        static string Blocked(CityMap m, int x0, int y0, int w, int h)
        {
            int water = 0, built = 0, zoned = 0;
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                {
                    int i = m.Index(x, y);
                    if (!m.IsLand(x, y)) water++;
                    var kind = m.Kind[i];
                    // Kinds at or above Civic, plus bulldozed and rubble tiles, count as built.
                    // Zoning is counted only on tiles not already counted as built.
                    if (kind >= TileKind.Civic || kind == TileKind.Bulldoze || kind == TileKind.Rubble) built++;
                    else if (m.Zone[i] != ZoneCode.None) zoned++;
                }
            if (water + built + zoned == 0) return null;
            // For example, 3 water and 5 built tiles give "3 water tiles and 5 zoned or built
            // tiles".
            return (water > 0 ? water + " water tiles" : "")
                + (water > 0 && built + zoned > 0 ? " and " : "")
                + (built + zoned > 0 ? (built + zoned) + " zoned or built tiles" : "");
        }

        /// <summary>Cost of keeping a full set of lines current in a game run. This spreads a fresh
        /// line every few tiles across the whole plot and measures rebuilding every chunk.</summary>
        public static string Bench(CityGame g, CityRenderer r)
        {
            var pl = r.Power;
            var map = g.Sim.Map;
            int size = map.Size;
            // Keeps the same 4-tile margin as Lay on both ends.
            int lo = 4, hi = size - 5;

            // Funds must not stop the lay-out.
            g.Sim.Funds = 1000000000000L;
            var sb = new StringBuilder();

            // Open ground: the worst case, every tile a line tile where the wires can stand alone.
            for (int y = lo; y <= hi; y += 8) Lay(g, lo, y, hi, y);
            for (int x = lo; x <= hi; x += 8) Lay(g, x, lo, x, hi);
            // Counted before the road pass, so this percentage covers open ground only.
            int openTiles = CountLines(map, size);
            sb.Append("POWERBENCH: plot ").Append(size).Append(" x ").Append(size)
              .Append(", line tiles ").Append(openTiles).Append(" (")
              .Append((100.0 * openTiles / (size * size)).ToString("0.0")).Append(" % of all tiles), on open ground\n");
            Measure(sb, r, pl, "open ground", openTiles);

            // Along a street grid: most line tiles then arrive through a road.
            for (int y = lo; y <= hi; y += 8) LayRoad(g, lo, y, hi, y);
            for (int x = lo; x <= hi; x += 8) LayRoad(g, x, lo, x, hi);
            Measure(sb, r, pl, "along roads", CountLines(map, size));
            return sb.ToString();
        }

        static void Measure(StringBuilder sb, CityRenderer r, CityPowerLines pl, string what, int lines)
        {
            pl.SetOn(true);
            // Only BuildAllNow is timed; the counts are read after the stopwatch stops.
            var sw = Stopwatch.StartNew();
            r.BuildAllNow();
            sw.Stop();
            var s = pl.Count();
            sb.Append("POWERBENCH: ").Append(what).Append(": poles ").Append(s.Poles)
              .Append(" (pylons ").Append(s.Pylons).Append("), spans ").Append(s.Spans)
              .Append(", pole tris ").Append(s.TrisNear).Append(", simple pole tris ").Append(s.TrisSimple)
              .Append(", wire tris ").Append(s.TrisWires).Append(", far wire tris ").Append(s.TrisFar)
              .Append(", chunks ").Append(s.Chunks).Append(", per line tile: near ")
              .Append(((float)(s.TrisNear + s.TrisWires) / Mathf.Max(1, lines)).ToString("0.0"))
              .Append(" tris, far ").Append(((float)(s.TrisSimple + s.TrisFar) / Mathf.Max(1, lines)).ToString("0.0"))
              .Append(" tris, build all chunks ").Append(sw.ElapsedMilliseconds).Append(" ms\n");
        }

        /// <summary>Tiles that carry a line, whether a plain line tile or a network tile with a wire
        /// on it, one full-grid pass.</summary>
        static int CountLines(CityMap m, int n)
        {
            int c = 0;
            for (int i = 0; i < n * n; i++)
                if (m.Kind[i] == TileKind.PowerLine || (m.IsNetwork(i) && ((byte)m.Flags[i] & 2) != 0)) c++;
            return c;
        }

        /// <summary>Strokes (x0,y0)-(x1,y1), a tile at a time where the whole run is refused.</summary>
        static void Lay(CityGame g, int ax, int ay, int bx, int by)
        {
            // Claiming blocked tiles is not the benchmark's point; a refusal still costs nothing.
            Run(g, ax, ay, bx, by, TileKind.PowerLine);
        }

        /// <summary>Roads under lines.</summary>
        static void LayRoad(CityGame g, int ax, int ay, int bx, int by)
        {
            // The road goes first so the wire is laid over it.
            Run(g, ax, ay, bx, by, TileKind.Road);
            Run(g, ax, ay, bx, by, TileKind.PowerLine);
        }

        /// <summary>Counts from the power lines, plus what was drawn last frame.</summary>
        public static string StatsText(CityPowerLines pl)
        {
            var s = pl.Count();
            return new StringBuilder()
                .Append("POWERLINES: ").Append(pl.On ? "on" : "off")
                .Append(", chunks ").Append(s.Chunks)
                .Append(", poles ").Append(s.Poles).Append(" (pylons ").Append(s.Pylons).Append("), spans ").Append(s.Spans)
                .Append(", building ends ").Append(s.Terminals)
                .Append(", pole tris ").Append(s.TrisNear).Append(", simple pole tris ").Append(s.TrisSimple)
                .Append(", wire tris ").Append(s.TrisWires).Append(", far wire tris ").Append(s.TrisFar)
                .Append(" | drawn last frame: ").Append(pl.DrawnTris).Append(" tris in ")
                .Append(pl.DrawnCalls).Append(" draw calls").ToString();
        }
    }
}
