/*
 * Lays small test road layouts on the live map near a given centre tile, and measures the street
 * meshes the renderer builds from them. Lay and LayMain each clamp a footprint into the map and
 * refuse, with a spoken message, if Blocked finds water, built or zoned tiles there. Otherwise
 * they raise terrain platforms and lay road runs through the simulation's Apply, falling back to
 * single tiles when a whole run is refused. They then force land value bands or power on the
 * CityStreets overlay and fire the game's change callbacks. Bench covers the whole map in a road
 * grid and times a full chunk rebuild per band, while StatsText only reports the current counts.
 */
using System.Diagnostics;
using System.Text;
using UnityEngine;
using CitySim.Simulation.Cities;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Developer helpers for the street renderer. They lay test street layouts
    /// near the view and benchmark the street meshes.
    /// </summary>
    public static class CityStreetTest
    {
        /// <summary>
        /// Strip size in tiles; Lay places three strips side by side, Gap tiles apart, so its area
        /// is 3*15+2*3 = 51 by 18 tiles. The Block values size the two main-road blocks of LayMain.
        /// </summary>
        public const int StripW = 15, StripH = 18;
        public const int Gap = 3;
        public const int BlockW = 31, BlockH = 16;
        public const int BlockGap = 6;

        // Relative to the strip origin.
        private static readonly int[][] Runs = {
            new[]{1,1, 13,1}, new[]{1,9, 13,9}, new[]{1,1, 1,9}, new[]{13,1, 13,9},
            new[]{7,1, 7,9}, new[]{1,5, 13,5}, new[]{4,0, 4,1}, new[]{0,3, 1,3},
            new[]{13,7, 14,7}, new[]{4,9, 4,12}, new[]{10,9, 10,17}, new[]{6,14, 14,14},
        };
        /// <summary>
        /// Rectangle (x0, y0, x1, y1) relative to each strip origin that is raised before roads go
        /// down; the runs along x 10 and y 14 pass over it, so they cross raised ground.
        /// </summary>
        private static readonly int[] Platform = { 9, 12, 11, 15 };

        /// <summary>
        /// Returns the same text it says on screen, both when it refuses and when it lays the
        /// strips.
        /// </summary>
        public static string Lay(CityGame g, CityStreets st, int cx, int cy)
        {
            CityMap mp = g.Sim.Map;
            int n = mp.Size;
            int w1 = 3 * StripW + 2 * Gap;        // three strips and the gaps between them
            // Centres the 51-tile width on cx and keeps a 4-tile margin on each side; for example
            // with a 128-tile map and cx 10, cx-25 = -15 is clamped up to 4.
            int x0 = Mathf.Clamp(cx - w1 / 2, 4, n - 4 - w1);
            // Puts the centre row nine tiles below the strip top with the same 4-tile margin; the
            // strip is 18 rows, so the largest start row is n-22.
            int y0 = Mathf.Clamp(cy - 9, 4, n - 4 - StripH);
            // The whole footprint, gaps included, is checked before anything is spent, so a
            // refusal leaves the map and the funds untouched.
            string why = Blocked(mp, x0, y0, w1, StripH);
            if (why != null)
            {
                string s = "Street test not laid: the area " + x0 + "," + y0 + " (" + w1 + " x " + StripH +
                    " tiles) needs open dry land, but it has " + why + ". Move the view over open ground and press the button again.";
                g.Say(s, 12f);
                return s;
            }
            // Funds and the road count are taken before building so the message can report the
            // cost and the new road tiles as differences.
            long funds = g.Sim.Funds;
            int before = CountRoads(mp, x0, y0, w1, StripH);
            int pads = 0;
            for (int i = 0; i < 3; i++)
            {
                int bx = x0 + i * (StripW + Gap);
                // Each platform is raised before any road is laid, so runs over it go onto the
                // raised ground; a failed raise only lowers the pads count in the message.
                if (g.Sim.Apply(new TerrainCommand(TerrainEdit.Raise, bx + Platform[0], y0 + Platform[1],
                    bx + Platform[2], y0 + Platform[3]))) pads++;
            }
            // Terrain listeners are told once, and only if at least one platform was raised.
            if (pads > 0 && g.TerrainChanged != null) g.TerrainChanged();
            int refused = 0, blocks = 0;
            for (int i = 0; i < 3; i++)
            {
                int bx = x0 + i * (StripW + Gap);
                foreach (int[] rn in Runs)
                {
                    int X0 = bx + rn[0], Y0 = y0 + rn[1], X1 = bx + rn[2], Y1 = y0 + rn[3];
                    // When a whole run is refused, each tile of its bounding box is tried alone;
                    // every run is a straight horizontal or vertical line, so that box is the run
                    // itself, and Min/Max also handle runs given end to start.
                    if (!g.Sim.Apply(new LineCommand(X0, Y0, X1, Y1, TileKind.Road)))
                        for (int y = Mathf.Min(Y0, Y1); y <= Mathf.Max(Y0, Y1); y++)
                            for (int x = Mathf.Min(X0, X1); x <= Mathf.Max(X0, X1); x++)
                                if (!g.Sim.Apply(new LineCommand(x, y, x, y, TileKind.Road))) refused++;
                }
                // Force one land value band per strip and power every strip.
                st.ForceBand(bx, y0, bx + StripW - 1, y0 + StripH - 1, i == 1 ? 1 : (i == 0 ? 2 : 0));
                // The band forced on the line above is 2 for the west strip, 1 for the middle one
                // and 0 for the east one; the power override covers the same 15 x 18 rectangle.
                st.ForcePower(bx, y0, bx + StripW - 1, y0 + StripH - 1, true);
                blocks++;
            }
            // The overlay is switched on so the forced bands and power show at once; Changed lets
            // listeners pick up the new roads.
            st.SetOn(true);
            if (g.Changed != null) g.Changed();
            int after = CountRoads(mp, x0, y0, w1, StripH);
            string msg = "Street test laid at " + x0 + "," + y0 + ": " + (after - before) + " road tiles, $" +
                (funds - g.Sim.Funds).ToString("N0") + ", platforms " + pads + "/3" +
                (refused > 0 ? ", " + refused + " tiles refused (blocked or too dear)" : "") + ".";
            g.Say(msg, 14f);
            return msg;
        }

        // The main-road test block (31 x 16): street and main-road runs relative
        // to the block origin. A coal plant goes west of the first block.
        private static readonly int[][] StreetRuns =
        {
            new[]{0,12, 30,12}, new[]{6,0, 6,15}, new[]{26,6, 26,1}, new[]{12,12, 12,15}
        };
        private static readonly int[][] MainRuns =
        {
            new[]{0,6, 30,6}, new[]{18,0, 18,15}, new[]{10,12, 24,12}, new[]{24,12, 24,15}
        };
        private static readonly int[] MainPlatform = { 21, 4, 24, 8 };

        /// <summary>
        /// Lays two 31 x 16 blocks 6 tiles apart with streets and main roads, plus a coal plant
        /// west of the first block, and returns the spoken message.
        /// </summary>
        public static string LayMain(CityGame g, CityStreets st, int cx, int cy)
        {
            CityMap mp = g.Sim.Map;
            int n = mp.Size;
            // Width of the laid area; the two blocks span 31+6+31 = 68 tiles of it.
            const int w = 74;
            // The 8-tile western margin leaves room for the plant at x0-4 and for the 5 extra
            // columns that are checked.
            int x0 = Mathf.Clamp(cx - w / 2, 8, n - 8 - w);
            int y0 = Mathf.Clamp(cy - 8, 4, n - 4 - BlockH);
            // The check starts 5 columns west of x0 so the plant site must be clear as well.
            string why = Blocked(mp, x0 - 5, y0, w + 5, BlockH);
            if (why != null)
            {
                string s = "Main road test not laid: the area needs open dry land, but it has " + why +
                    ". Move the view over open ground and press the button again.";
                g.Say(s, 12f);
                return s;
            }
            // Funds are topped up to 100000 when lower; the reported cost is measured from the
            // topped-up value.
            if (g.Sim.Funds < 100000) g.Sim.Funds = 100000;
            long funds = g.Sim.Funds;
            int refused = 0;
            for (int i = 0; i < 2; i++)
            {
                int bx = x0 + i * (BlockW + BlockGap);
                // Platform raises are not checked here, and TerrainChanged fires whether or not
                // they succeeded.
                g.Sim.Apply(new TerrainCommand(TerrainEdit.Raise, bx + MainPlatform[0], y0 + MainPlatform[1],
                    bx + MainPlatform[2], y0 + MainPlatform[3]));
            }
            if (g.TerrainChanged != null) g.TerrainChanged();
            for (int i = 0; i < 2; i++)
            {
                int bx = x0 + i * (BlockW + BlockGap);
                // Streets go down before main roads in each block, so the main run along row 12 is
                // laid over the street already on that row.
                foreach (int[] rn in StreetRuns)
                    refused += LayRun(g, new LineCommand(bx + rn[0], y0 + rn[1], bx + rn[2], y0 + rn[3], TileKind.Road));
                foreach (int[] rn in MainRuns)
                    refused += LayRun(g, new MainRoadCommand(bx + rn[0], y0 + rn[1], bx + rn[2], y0 + rn[3]));
            }
            // The plant is placed after the roads, and its result only changes the wording of the
            // message.
            bool plant = g.Sim.Apply(new PlantCommand(x0 - 4, y0 + 8, 0));
            st.SetOn(true);
            // Both blocks are forced to band 1; unlike Lay, no power override is set.
            for (int i = 0; i < 2; i++)
                st.ForceBand(x0 + i * (BlockW + BlockGap), y0, x0 + i * (BlockW + BlockGap) + BlockW - 1, y0 + BlockH - 1, 1);
            if (g.Changed != null) g.Changed();
            string msg = "Main road test laid at " + x0 + "," + y0 + ": two blocks of streets and main roads (crossings, upgrades, a slope, a bend and a dead end), the west one on a " +
                (plant ? "coal plant" : "(plant refused)") + " and the east one unpowered" +
                (refused > 0 ? ", " + refused + " tiles refused" : "") + ". Cost $" + (funds - g.Sim.Funds).ToString("N0") + ".";
            g.Say(msg, 14f);
            return msg;
        }

        // One segment command, falling back to its single tiles like the rest of
        // the test builders; returns the refused tile count.
        private static int LayRun(CityGame g, ICommand whole)
        {
            if (g.Sim.Apply(whole)) return 0;
            int refused = 0, X0, Y0, X1, Y1;
            LineCommand lc = whole as LineCommand;
            // The run must be a LineCommand or a MainRoadCommand; its end points are read from
            // whichever of the two it is.
            MainRoadCommand mc = whole as MainRoadCommand;
            if (lc != null) { X0 = lc.X0; Y0 = lc.Y0; X1 = lc.X1; Y1 = lc.Y1; }
            else { X0 = mc.X0; Y0 = mc.Y0; X1 = mc.X1; Y1 = mc.Y1; }
            for (int y = Mathf.Min(Y0, Y1); y <= Mathf.Max(Y0, Y1); y++)
                for (int x = Mathf.Min(X0, X1); x <= Mathf.Max(X0, X1); x++)
                {
                    // Each single tile is retried with the same kind of command as the run: a
                    // one-tile road line or a one-tile main road.
                    ICommand one = lc != null ? (ICommand)new LineCommand(x, y, x, y, TileKind.Road) : new MainRoadCommand(x, y, x, y);
                    if (!g.Sim.Apply(one)) refused++;
                }
            return refused;
        }

        // Describes what keeps the area from being open dry land (water, built
        // or zoned tiles); null when the area is clear.
        private static string Blocked(CityMap m, int x0, int y0, int w, int h)
        {
            int water = 0, built = 0, zoned = 0;
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                {
                    int i = m.Index(x, y);
                    // Water is counted from IsLand alone, separately from the tile kind, so one
                    // tile can add to both the water and the built count.
                    if (!m.IsLand(x, y)) water++;
                    TileKind k = m.Kind[i];
                    // This relies on TileKind ordering: every kind at or after Developed counts as
                    // built, plus small parks and parking; a tile counts as zoned only when it is
                    // not built.
                    if (k >= TileKind.Developed || k == TileKind.SmallPark || k == TileKind.Parking) built++;
                    else if (m.Zone[i] != ZoneCode.None) zoned++;
                }
            if (water + built + zoned == 0) return null;
            // For example 3 water and 2 built tiles give "3 water tiles and 2 zoned or built
            // tiles"; with no water only the second part appears.
            return (water > 0 ? water + " water tiles" : "") +
                (water > 0 && built + zoned > 0 ? " and " : "") +
                (built + zoned > 0 ? (built + zoned) + " zoned or built tiles" : "");
        }

        /// <summary>
        /// Counts Road tiles in the w by h rectangle; Lay calls it before and after building to get
        /// the number of new road tiles.
        /// </summary>
        private static int CountRoads(CityMap m, int x0, int y0, int w, int h)
        {
            int count = 0;
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                    if (m.Kind[m.Index(x, y)] == TileKind.Road || m.Kind[m.Index(x, y)] == TileKind.Road) count++;
            return count;
        }

        /// <summary>
        /// Lay a grid of roads every 8 tiles over the whole map, rebuild every
        /// chunk once per land value band and count what got built. Works on the
        /// live city; restore a save after if the map matters.
        /// </summary>
        public static string Bench(CityGame g, CityRenderer r)
        {
            CityStreets st = r.Streets;
            CityMap mp = g.Sim.Map;
            int n = mp.Size;
            // The grid spans 4 to n-5 on each axis; with n = 128 that gives rows 4, 12, ..., 116,
            // fifteen in all, and as many columns.
            int x0 = 4, y0 = 4, x1 = n - 5, y1 = n - 5;
            g.Sim.Funds = 1000000000000L;    // benching buys everything; do not read money into it
            // Horizontal roads first, then vertical ones across them: crossings.
            for (int y = y0; y <= y1; y += 8) Lay(g, x0, y, x1, y);
            for (int x = x0; x <= x1; x += 8) Lay(g, x, y0, x, y1);
            // Counted over the whole map, so roads that were there before the bench are included.
            int road = CountRoads(mp, 0, 0, n, n);
            StringBuilder msg = new StringBuilder();
            msg.Append("STREETBENCH: plot ").Append(n).Append(" x ").Append(n)
                .Append(", road tiles ").Append(road).Append(" (").Append((100.0 * road / (n * n)).ToString("0.0"))
                .Append(" % of all tiles)\n");
            st.SetOn(true);
            // For each of the three bands the earlier override is cleared, the whole map is forced
            // to that band, and only BuildAllNow runs inside the stopwatch.
            for (int b = 0; b < 3; b++)
            {
                st.ClearForced();
                st.ForceBand(0, 0, n - 1, n - 1, b);
                Stopwatch sw = Stopwatch.StartNew();
                r.BuildAllNow();
                sw.Stop();
                // The per-road-tile figures divide by at least 1, so a map with no roads prints
                // plain totals instead of failing.
                CityStreets.Stats s = st.Count();
                msg.Append("STREETBENCH: ").Append(CityStreets.BandNames[b]).Append(" land value: surface tris ")
                   .Append(s.TrisSurface).Append(", detail tris ").Append(s.TrisDetail).Append(", lamp tris ").Append(s.TrisLamps)
                   .Append(" (").Append(s.Lamps).Append(" lamps)")
                   .Append(", light pool tris ").Append(s.TrisPools)
                   .Append(", trees ").Append(s.Trees)
                   .Append(", chunks drawn ").Append(s.Chunks).Append(", per road tile: surface+detail ")
                   .Append(((float)(s.TrisSurface + s.TrisDetail) / Mathf.Max(1, s.RoadTiles)).ToString("0.0"))
                   .Append(" tris, lamps+pools ").Append(((float)(s.TrisLamps + s.TrisPools) / Mathf.Max(1, s.RoadTiles)).ToString("0.0"))
                   .Append(" tris, build all chunks ").Append(sw.ElapsedMilliseconds).Append(" ms\n");
            }
            // The forced band is cleared when the bench ends; the laid roads and the raised funds
            // stay.
            st.ClearForced();
            return msg.ToString();
        }

        /// <summary>
        /// Lays one bench run with the same single-tile fallback; refused tiles are ignored because
        /// only the final road count is reported.
        /// </summary>
        private static void Lay(CityGame g, int ax, int ay, int bx, int by)
        {
            if (g.Sim.Apply(new LineCommand(ax, ay, bx, by, TileKind.Road))) return;
            for (int y = Mathf.Min(ay, by); y <= Mathf.Max(ay, by); y++)
                for (int x = Mathf.Min(ax, bx); x <= Mathf.Max(ax, bx); x++)
                    g.Sim.Apply(new LineCommand(x, y, x, y, TileKind.Road));
        }

        /// <summary>
        /// Formats the current street mesh counts, with the land value spread on a second line,
        /// without changing anything.
        /// </summary>
        public static string StatsText(CityStreets st)
        {
            CityStreets.Stats s = st.Count();
            StringBuilder sb = new StringBuilder();
            sb.Append("STREETS: chunks ").Append(s.Chunks).Append(", road tiles ").Append(s.RoadTiles)
                .Append(", surface tris ").Append(s.TrisSurface).Append(" + detail tris ").Append(s.TrisDetail)
                .Append(", lamps ").Append(s.Lamps).Append(" (tris ").Append(s.TrisLamps).Append("), light pool tris ").Append(s.TrisPools)
                .Append(", trees ").Append(s.Trees)
                .Append(", draw calls: surface ").Append(s.DrawCallsSurface)
                .Append(", lamps ").Append(s.DrawCallsLamps);
            sb.Append("\nSTREETS: ").Append(st.LandValueSpread());
            return sb.ToString();
        }
    }
}
