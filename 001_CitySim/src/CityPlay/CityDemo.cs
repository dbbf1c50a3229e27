using System;
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>A scripted demo town for tests and quick checks.</summary>
    public static class CityDemo
    {
        /// <summary>Builds a town of roads, power lines, zones and a few services in the
        /// densest fitting window of the map, or in the window given by "-demowin x,y".
        /// It then runs the region for the given ticks and logs what grew. An explicit
        /// window reports -2 as its buildable count.</summary>
        public static void Run(CityGame g, int ticks, bool hilly = false)
        {
            City c = g.Sim;
            CityMap m = c.Map;
            int n = m.Size;
            c.Funds = 900000000L;
            // Win is the window side in tiles. Step is both the road spacing and the search
            // stride. Win is a multiple of Step, so the last road lands on the far edge.
            const int Win = 104, Step = 8;
            // Pick the densest run of buildable ground: flat ground, or ground that is
            // not flat when hilly is set.
            int[] pfx = new int[(n + 1) * (n + 1)];
            // pfx is an (n+1)-square prefix sum whose first row and column are zero. Entry (x+1,
            // y+1) counts matching tiles in 0..x by 0..y.
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    pfx[(y + 1) * (n + 1) + x + 1] = pfx[y * (n + 1) + x + 1]
                        + pfx[(y + 1) * (n + 1) + x] - pfx[y * (n + 1) + x]
                        + (m.Buildable(x, y) && (hilly ? !m.IsFlat(x, y) : m.IsFlat(x, y)) ? 1 : 0);
            // Maps of 152 tiles or fewer skip the search and keep the 40,40 window, with best left
            // at -1.
            int wx = 40, wy = 40, best = -1;
            // Each window keeps at least 24 tiles clear on every side, including beyond the road
            // at wx + Win.
            const int Bottom = 24, Right = 24;
            for (int oy = Bottom; oy + Win + Right < n; oy += Step)
                for (int ox = Bottom; ox + Win + Right < n; ox += Step)
                {
                    // Four lookups give the count over the Win by Win tiles from (ox, oy).
                    int cnt = pfx[(oy + Win) * (n + 1) + ox + Win] - pfx[oy * (n + 1) + ox + Win]
                        - pfx[(oy + Win) * (n + 1) + ox] + pfx[oy * (n + 1) + ox];
                    // Strict > keeps the first of equal windows in scan order.
                    if (cnt > best) { best = cnt; wx = ox; wy = oy; }
                }
            string[] cl = Environment.GetCommandLineArgs();
            // The loop stops one short so that cl[i + 1] exists. A later -demowin replaces an
            // earlier one. Anything but two comma-separated integers throws.
            for (int i = 0; i < cl.Length - 1; i++)
                if (cl[i] == "-demowin")
                {
                    string[] wp = cl[i + 1].Split(',');
                    wx = int.Parse(wp[0]);
                    wy = int.Parse(wp[1]);
                    best = -2;                     // an explicit window: not a buildable count
                }
            Debug.Log("CityDemo window " + wx + "," + wy + " buildable " + best + " of " + (Win * Win));
            // Roads and power lines run to all four window edges.
            for (int o = 0; o <= Win; o += Step)
            {
                for (int a = 0; a <= Win; a++)
                {
                    c.Apply(new LineCommand(wx + a, wy + o, wx + a, wy + o, TileKind.MainRoad));
                    c.Apply(new LineCommand(wx + o, wy + a, wx + o, wy + a, TileKind.MainRoad));
                }
                for (int a = 0; a <= Win; a++)
                {
                    c.Apply(new LineCommand(wx + a, wy + o, wx + a, wy + o, TileKind.PowerLine));
                    c.Apply(new LineCommand(wx + o, wy + a, wx + o, wy + a, TileKind.PowerLine));
                }
            }
            // Six plants go down the first block column at rows wy+5, 13, ..., 45, one per block.
            for (int k = 0; k < 6; k++) c.Apply(new PlantCommand(wx + 1, wy + 5 + 8 * k, 0));

            // Zone every block of the network, cycling the zone kinds.
            ZoneCode[] kinds = { ZoneCode.ResLight, ZoneCode.ComLight,
                ZoneCode.ResLight, ZoneCode.IndLight,
                ZoneCode.ComLight, ZoneCode.OpenSpace,
                ZoneCode.ResLight, ZoneCode.IndDense,
                ZoneCode.ComLight, ZoneCode.IndLight,
                ZoneCode.Agriculture, ZoneCode.ResLight };
            // There are 13 blocks a side, and each zone covers the 7 by 7 tiles between roads.
            // With 12 kinds and 13 blocks a row, the pattern shifts one place each row.
            int blocks = Win / Step;
            int zi = 0;
            for (int by = 0; by < blocks; by++)
                for (int bx = 0; bx < blocks; bx++)
                {
                    int bxx = wx + bx * Step + 1, byy = wy + by * Step + 1;
                    c.Apply(new ZoneCommand(bxx, byy, bxx + Step - 2, byy + Step - 2, kinds[zi++ % kinds.Length]));
                }

            // Hand-build a few utility and service buildings inside the blocks.
            TileKind[] picks = { TileKind.PowerPlant,
                TileKind.School, TileKind.FireStation, TileKind.School,
                TileKind.Hospital, TileKind.Hospital };
            for (int i = 0; i < picks.Length; i++)
            {
                // Buildings go in block columns 2, 4, ..., 12 and rows 3, 6, 9 repeating, at
                // offset (3, 4) inside each block.
                int lx = 2 + i * 2, ly = 3 + i % 3 * 3;
                c.Apply(new BuildCommand(picks[i], wx + lx * Step + 3, wy + ly * Step + 4));
            }

            // Runs after all commands and before the first tick.
            c.Initialise();
            for (int t = 0; t < ticks; t++)
                g.Region.Sim.TickOnce();
            int normal = 0, abandoned = 0, construction = 0, unpowered = 0, watered = 0, total = 0;
            // Only anchor tiles are counted, so each building counts once.
            for (int t = 0; t < n * n; t++)
                if (m.Kind[t] == TileKind.Developed && m.IsAnchor(t))
                {
                    total++;
                    if (m.State[t] == BuildingState.Abandoned) abandoned++;
                    else if (m.State[t] == BuildingState.Construction) construction++;
                    else normal++;
                    if (!m.IsPowered(t)) unpowered++;
                    if (m.IsWatered(t)) watered++;
                }
            Debug.Log("CityDemo buildings " + total + " normal " + normal + " abandoned " + abandoned
                + " construction " + construction + " unpowered " + unpowered + " watered " + watered
                + " | power gen " + c.Power.TotalGeneration + " consumers " + c.Power.TotalConsumers + " powered " + c.Power.PoweredConsumers
                + " | demand " + c.Demand.R + "," + c.Demand.C + "," + c.Demand.I);
            Debug.Log("CityDemo ran " + ticks + " ticks: population " + c.Population.Total
                + ", power " + c.Power.TotalGeneration + ", funds " + c.Funds);
            if (g.Changed != null) g.Changed();
        }
    }
}
