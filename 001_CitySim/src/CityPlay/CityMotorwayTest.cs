using System.Text;
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Lays one small motorway network into the city already loaded, through the same commands the
    /// editor's tools use, and reports what it built: motorways, streets with slip roads, two lines,
    /// a motorway at the map's west edge with its connection, and a motorway bridge over water.
    /// </summary>
    public static class CityMotorwayTest
    {
        /// <summary>
        /// The network's footprint, in 2-tile blocks.
        /// </summary>
        public const int BlocksW = 24;
        public const int BlocksH = 18;

        /// <summary>Where the network starts, in tiles. Set by Lay.</summary>
        public static int AnchorX;
        public static int AnchorY;

        public static string Lay(CityGame g, int cx, int cy)
        {
            CityMap map = g.Sim.Map;
            s_g = g;
            s_fail = 0;
            s_log.Length = 0;
            g.Sim.Funds = 1_000_000_000_000L; // every piece below is an exercise, not a budget test
            FindAnchor(map, cx, cy, out int ax, out int ay);
            s_ax = ax;
            s_ay = ay;
            // -mwanchor <ax>,<ay> puts the same layout elsewhere.
            var args = System.Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] exists. A later -mwanchor overrides an
            // earlier one. A malformed value throws from int.Parse or the index.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-mwanchor")
                {
                    string[] p = args[i + 1].Split(',');
                    // & ~1 rounds down to an even tile so the layout stays on the 2-tile block
                    // grid: 37 becomes 36, -3 becomes -4.
                    s_ax = ax = int.Parse(p[0]) & ~1;
                    s_ay = ay = int.Parse(p[1]) & ~1;
                }
            AnchorX = ax; AnchorY = ay;
            // Raise the ground under part of the layout, twice, through the command.
            for (int rt = 0; rt < 2; rt++)
                g.Sim.Apply(new TerrainCommand(TerrainEdit.Raise, ax + 36, ay + 14, ax + 43, ay + 23));
            g.TerrainChanged?.Invoke();
            // Motorways, in 2-tile blocks from the anchor.
            Hwy(1, 9, 22, 9);
            Hwy(11, 1, 11, 16);
            Hwy(12, 1, BlocksH, 1);
            Hwy(BlocksH, 2, BlocksH, 8);
            Hwy(5, 6, 5, 8);
            Hwy(14, 12, 21, 12);
            Hwy(14, 16, 21, 16);
            Hwy(14, 13, 14, 15);
            Hwy(21, 13, 21, 15);
            // Streets and slip roads, in tiles from the anchor.
            Street(7, 13, 7, 16);
            Ramp(7, 17);
            Street(16, 17, 20, 17);
            Ramp(15, 17);
            Street(BlocksW, 17, 26, 17);
            Street(28, 17, 31, 17);
            Ramp(27, 17);
            Street(9, 21, 9, 25);
            Ramp(9, 20);
            Street(4, 25, 14, 25);
            Street(30, 20, 34, 20);
            Ramp(35, 20);
            Street(35, 21, 35, 22);
            Ramp(35, 23);
            Street(25, 8, 27, 8);
            Ramp(BlocksW, 8);
            Street(10, 6, 10, 10);
            Ramp(10, 11);
            Street(30, 10, 34, 10);
            Ramp(35, 10);
            // Two lines across the layout.
            s_g.Sim.Apply(new LineCommand(s_ax + 2, s_ay + BlocksH, s_ax + 19, s_ay + BlocksH, TileKind.PowerLine));
            s_g.Sim.Apply(new LineCommand(s_ax + 22, s_ay + 2, s_ax + 22, s_ay + 30, TileKind.PowerLine));
            // A motorway from the map's west edge, connected at the first row that takes one.
            string panning = "no edge piece";
            // Tries rows 100 through Size - 101, every 4th. On a map of 200 tiles or fewer nothing
            // is tried. The connection is placed only on the row whose motorway was accepted.
            for (int j = 100; j < map.Size - 100; j += 4)
                if (s_g.Sim.Apply(new HighwayCommand(0, j, 13, j)))
                {
                    s_g.Sim.Apply(new ConnectionCommand(0, j));
                    // World z runs opposite to tile rows: z = Z1 - row.
                    panning = $"edge piece at tile 0,{j} (world x {g.X0 + 6f:0}, z {g.Z1 - j:0})";
                    break;
                }
            // A motorway bridge over water near the anchor.
            string bridging = Bridge(map, ax, ay);
            map = g.Sim.Map; // the stats read the live map
            g.Changed?.Invoke();
            int hwy = 0, ram = 0, bridge = 0;
            for (int i = 0; i < map.Size * map.Size; i++)
            {
                if (map.Kind[i] == TileKind.Highway) hwy++;
                else if (map.Kind[i] == TileKind.OnRamp) ram++;
                // Bridge tiles are motorway tiles with Variant 1, so hwy also counts them.
                if (map.Kind[i] == TileKind.Highway && map.Variant[i] == 1) bridge++;
            }
            float wax = g.X0 + ax, waz = g.Z1 - ay;
            string msg = "MOTORWAYTEST: anchor tile " + ax + "," + ay + " (world x " + wax.ToString("0") + ", z " + waz.ToString("0") +
                         "); motorway tiles " + hwy + " (bridge " + bridge + "), slip roads " + ram + ", refused " + s_fail + s_log + "; " + bridging + "; " + panning;
            g.Say("Motorway test laid.", 8f);
            Debug.Log(msg);
            return msg;
        }

        private static string Bridge(CityMap map, int ax, int ay)
        {
            // Find a row where land blocks are followed by a run of water blocks, away from the
            // network, nearest the anchor.
            int size = map.Size, bestGap = 0, bestX = -1, bestY = -1, bestWest = 0;
            int bestScore = int.MaxValue;
            // BlocksW doubles here as a 24-tile margin from the map edges, so changing it also
            // moves the search area.
            for (int y = BlocksW; y + 2 < size - BlocksW; y += 2)
            for (int x = BlocksW; x + 40 < size - BlocksW; x += 2)
            {
                int west = 0;
                while (west < 12 && LandBlock(map, x + west * 2, y) && !InWindow(x + west * 2, y, ax, ay)) west++;
                if (west < 2) continue;
                int gap = 0;
                while (west + gap < 40 && WaterBlock(map, x + (west + gap) * 2, y) && !InWindow(x + (west + gap) * 2, y, ax, ay)) gap++;
                int score = Mathf.Abs(x + west * 2 - ax) + Mathf.Abs(y - ay);
                // Only gaps of 3 to 14 water blocks qualify, so any best has bestGap of at least
                // 3. A bestGap still 0 below means nothing qualified. The score is the Manhattan
                // distance from the shore tile to the anchor.
                if (gap >= 3 && gap <= 14 && score < bestScore) { bestScore = score; bestGap = gap; bestX = x; bestY = y; bestWest = west; }
            }
            if (bestGap < 2) return "no water crossing found";
            int east = 0;
            while (east < 2 && LandBlock(map, bestX + (bestWest + bestGap + east) * 2, bestY)) east++;
            int fromX = bestX + (bestWest - 3 < 0 ? 0 : bestWest - 3) * 2;
            // Example: bestX 100, bestWest 5, bestGap 6 and east 2 give fromX 104 and toX 124,
            // which is the first tile of the last land block. With east 0 the road stops on the
            // last water block.
            int toX = bestX + (bestWest + bestGap + east) * 2 - 2; // terminate so the last block is the abutment's
            if (!s_g.Sim.Apply(new HighwayCommand(fromX, bestY, toX, bestY))) { s_fail++; s_log.Append(" [bridge refused " + fromX + "," + bestY + "-" + toX + "]"); }
            // Ending at toX + 1 covers both tiles of the final block. A refused line is not
            // counted.
            s_g.Sim.Apply(new LineCommand(fromX, bestY, toX + 1, bestY, TileKind.PowerLine)); // a line along the same row
            float bx = s_g.X0 + bestX + bestWest * 2, bz = s_g.Z1 - bestY;
            return "bridge at tile " + (bestX + bestWest * 2) + "," + bestY + " (world x " + bx.ToString("0") + ", z " + bz.ToString("0") + "), land blocks " + bestWest + ", water blocks " + bestGap;
        }

        /// <summary>
        /// True within 6 tiles of the footprint, which spans 48 by 36 tiles from the anchor.
        /// </summary>
        private static bool InWindow(int x, int y, int ax, int ay) => x >= ax - 6 && x < ax + BlocksW * 2 + 6 && y >= ay - 6 && y < ay + BlocksH * 2 + 6;

        private static bool LandBlock(CityMap m, int x, int y)
        {
            for (int v = 0; v < 2; v++)
            for (int u = 0; u < 2; u++)
            {
                int tx = x + u, ty = y + v;
                // A block is free only if all four tiles are in bounds, land and buildable, with a
                // kind at or before PowerLine in TileKind order. Reordering that enum changes what
                // counts as free.
                if (!m.InBounds(tx, ty) || !m.IsLand(tx, ty) || m.Kind[m.Index(tx, ty)] > TileKind.PowerLine || !m.Buildable(tx, ty)) return false;
            }
            return true;
        }

        private static bool WaterBlock(CityMap m, int x, int y)
        {
            for (int v = 0; v < 2; v++)
            for (int u = 0; u < 2; u++)
            {
                int tx = x + u, ty = y + v;
                // All four tiles must be in bounds, not land and exactly open water (Empty).
                if (!m.InBounds(tx, ty) || m.IsLand(tx, ty) || m.Kind[m.Index(tx, ty)] != TileKind.Empty) return false;
            }
            return true;
        }

        /// <summary>
        /// The freest anchor: on a 4-tile grid at least 8 tiles inside the map, scored by occupied
        /// blocks of the footprint first and distance from (cx, cy) second.
        /// </summary>
        private static void FindAnchor(CityMap map, int cx, int cy, out int ax, out int ay)
        {
            int size = map.Size, w = BlocksW * 2, h = BlocksH * 2;
            int best = int.MinValue;
            // This centred fallback survives only when no candidate is scanned: a map narrower
            // than 65 or shorter than 53 tiles. Any scanned candidate beats int.MinValue.
            ax = (cx - w / 2) & ~1;
            ay = (cy - h / 2) & ~1;
            for (int y = 8; y + h + 8 < size; y += 4)
            for (int x = 8; x + w + 8 < size; x += 4)
            {
                int taken = 0;
                for (int j = 0; j < h; j += 2)
                for (int i = 0; i < w; i += 2)
                {
                    int k = (y + j) * size + (x + i);
                    // Samples only the top-left tile of each 2x2 block. Index k assumes row-major
                    // layout, y * Size + x.
                    if (!map.IsLand(x + i, y + j) || !map.Buildable(x + i, y + j) || map.Kind[k] > TileKind.PowerLine) taken++;
                }
                // Each occupied block costs 1000, so occupancy outweighs distance whenever the
                // centre is under 1000 tiles away. Example: 2 taken and 30 away scores -2030,
                // which beats 3 taken and 0 away at -3000.
                int score = -taken * 1000 - (Mathf.Abs(x + w / 2 - cx) + Mathf.Abs(y + h / 2 - cy));
                if (score > best) { best = score; ax = x; ay = y; }
            }
            // Scanned candidates are already multiples of 4, so this only evens the fallback.
            ax &= ~1; ay &= ~1;
        }

        private static CityGame s_g;
        private static int s_ax, s_ay, s_fail;
        private static readonly StringBuilder s_log = new StringBuilder();

        private static void Hwy(int bx0, int by0, int bx1, int by1)
        {
            int x0 = s_ax + bx0 * 2, y0 = s_ay + by0 * 2, x1 = s_ax + bx1 * 2, y1 = s_ay + by1 * 2;
            if (!s_g.Sim.Apply(new HighwayCommand(x0, y0, x1, y1))) { s_fail++; s_log.Append(" [motorway refused " + x0 + "," + y0 + "-" + x1 + "," + y1 + "]"); }
        }

        private static void Street(int tx0, int ty0, int tx1, int ty1)
        {
            int x0 = s_ax + tx0, y0 = s_ay + ty0, x1 = s_ax + tx1, y1 = s_ay + ty1;
            // On refusal the whole bounding box is retried one tile at a time. Each refused tile
            // adds to s_fail; the refused whole line does not.
            if (s_g.Sim.Apply(new LineCommand(x0, y0, x1, y1, TileKind.Road))) return;
            for (int y = Mathf.Min(y0, y1); y <= Mathf.Max(y0, y1); y++)
            for (int x = Mathf.Min(x0, x1); x <= Mathf.Max(x0, x1); x++)
                if (!s_g.Sim.Apply(new LineCommand(x, y, x, y, TileKind.Road))) { s_fail++; s_log.Append(" [street refused " + x + "," + y + "]"); }
        }

        private static void Ramp(int tx, int ty)
        {
            if (!s_g.Sim.Apply(new OnRampCommand(s_ax + tx, s_ay + ty))) { s_fail++; s_log.Append(" [slip road refused " + (s_ax + tx) + "," + (s_ay + ty) + "]"); }
        }

        public static string StatsText(CityMotorways mw)
        {
            CityMotorways.Stats s = mw.Count();
            // Logs the audit on every call.
            Debug.Log(MotorwayNet.Audit());
            return "MOTORWAYS: chunks " + s.Chunks + ", motorway tiles " + s.HighwayTiles + ", slip road tiles " + s.RampTiles +
                   ", surface tris " + s.TrisSurf + " + marking tris " + s.TrisDetail + " + barrier tris " + s.TrisFurn + " + pool tris " + s.TrisPool + " + lettering tris " + s.TrisText + ", draw calls " + s.DrawCalls + " by day, " + s.DrawCallsNight + " at night, per tile " +
                   ((float)(s.TrisSurf + s.TrisDetail + s.TrisFurn + s.TrisText) / Mathf.Max(1, s.HighwayTiles + s.RampTiles)).ToString("0.0") + " tris by day (" +
                   ((float)(s.TrisSurf + s.TrisDetail + s.TrisFurn + s.TrisText + s.TrisPool) / Mathf.Max(1, s.HighwayTiles + s.RampTiles)).ToString("0.0") + " with the night light pools)";
        }
    }
}
