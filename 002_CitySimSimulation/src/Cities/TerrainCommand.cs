using System;
using CitySim.Simulation;
using CitySim.Simulation.Cities;

namespace CitySim.Simulation.Cities
{
    /// Corner drag over a tile rectangle. Mutates only the corner heights and
    /// then clears tile grades around the changed corners instead of
    /// recomputing the whole corner grid.
    public sealed class TerrainCommand : ICommand
    {
        public TerrainEdit Edit;
        public int X0;
        public int Y0;
        public int X1;
        public int Y1;

        /// Corner margin enforced on all four map edges.
        public const int EdgeMargin = 3;

        public TerrainCommand(TerrainEdit edit, int x0, int y0, int x1, int y1)
        {
            Edit = edit;
            X0 = x0;
            Y0 = y0;
            X1 = x1;
            Y1 = y1;
        }

        /// A corner is free when it lies inside the edge margin and the four
        /// tiles around it are in bounds, land, and of a sculptable kind.
        public static bool Free(CityMap m, int cx, int cy)
        {
            int s = m.Size;
            // Corner coordinates run from 0 to Size, so the margin applies to both low and high
            // edges.
            if (cx < EdgeMargin || cy < EdgeMargin
                || cx > s - EdgeMargin || cy > s - EdgeMargin)
            {
                return false;
            }
            // The four tiles touching corner (cx, cy) are those at cx-1..cx and cy-1..cy.
            for (int dy = -1; dy <= 0; ++dy)
            {
                for (int dx = -1; dx <= 0; ++dx)
                {
                    int x = cx + dx, y = cy + dy;
                    if (!m.InBounds(x, y) || !m.IsLand(x, y))
                    {
                        return false;
                    }
                    int i = m.Index(x, y);
                    TileKind k = m.Kind[i];
                    // Relies on enum order: Radiation and every kind declared after it cannot be
                    // sculpted.
                    if (k > TileKind.Radiation || k == TileKind.Radiation)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// Per-tile terrain cost times the swatch area.
        /// `long` on purpose: with `int` a large enough swatch could overflow
        /// to a negative cost, and Spend on a negative amount would *add* funds.
        public static long CostOf(City c, int x0, int y0, int x1, int y1)
        {
            return (long)(Math.Abs(x1 - x0) + 1) * (Math.Abs(y1 - y0) + 1)
                   * c.Data.Int("tools.terrain_cost");
        }

        public bool Apply(City c)
        {
            CityMap m = c.Map;
            int size = m.Size;
            int cside = size + 1;
            int[] h = m.CornerHeights;
            int minX = Math.Min(X0, X1), maxX = Math.Max(X0, X1);
            int minY = Math.Min(Y0, Y1), maxY = Math.Max(Y0, Y1);
            // Tile rectangle must lie fully on the map before any corner is touched.
            if (minX < 0 || minY < 0 || maxX >= size || maxY >= size)
            {
                return false;
            }
            long cost = CostOf(c, X0, Y0, X1, Y1);
            // Funds are checked up front but only spent after the edit succeeds.
            if (cost > c.Funds)
            {
                return false;
            }
            // Snapshot for rollback when propagation hits a corner that is not free.
            int[] old = (int[])h.Clone();
            int sea = m.SeaLevel;
            // Level flattens to the top-left corner's height, read before any corner changes.
            int pivot = h[minY * cside + minX];
            var queue = new System.Collections.Generic.Queue<int>();
            int seeded = 0;
            // A tile rectangle has one more corner per side, hence maxX + 1 and maxY + 1.
            for (int cy = minY; cy <= maxY + 1; ++cy)
            {
                for (int cx = minX; cx <= maxX + 1; ++cx)
                {
                    if (!Free(m, cx, cy))
                    {
                        continue;
                    }
                    int p = cy * cside + cx;
                    int oldV = h[p];
                    int newV;
                    if (Edit == TerrainEdit.Raise)
                    {
                        newV = oldV + 1;
                    }
                    else if (Edit == TerrainEdit.Lower)
                    {
                        newV = oldV - 1;
                    }
                    else
                    {
                        newV = pivot;
                    }
                    // Capped at 31, then raised to sea level; if sea level were above 31, sea
                    // level would win.
                    if (newV > 31)
                    {
                        newV = 31;
                    }
                    if (newV < sea)
                    {
                        newV = sea;
                    }
                    if (newV != oldV)
                    {
                        h[p] = newV;
                        queue.Enqueue(p);
                        ++seeded;
                    }
                }
            }
            // Nothing changed, so the command fails without charging.
            if (seeded == 0)
            {
                Array.Copy(old, h, h.Length);
                return false;
            }
            // Any neighbour more than one unit away is dragged one step along;
            // a neighbour that is not free aborts the edit and restores heights.
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                int cx0 = cur % cside, cy0 = cur / cside;
                for (int dy = -1; dy <= 1; ++dy)
                {
                    for (int dx = -1; dx <= 1; ++dx)
                    {
                        if (dx == 0 && dy == 0)
                        {
                            continue;
                        }
                        int nx = cx0 + dx, ny = cy0 + dy;
                        if (nx < 0 || ny < 0 || nx >= cside || ny >= cside)
                        {
                            continue;
                        }
                        int ni = ny * cside + nx;
                        int d = h[ni] - h[cur];
                        if (d < -1 || d > 1)
                        {
                            if (!Free(m, nx, ny))
                            {
                                Array.Copy(old, h, h.Length);
                                return false;
                            }
                            // The neighbour is moved to within one unit of the current corner and
                            // queued so its own neighbours are checked.
                            h[ni] = h[cur] + (d > 0 ? 1 : -1);
                            queue.Enqueue(ni);
                        }
                    }
                }
            }

            c.Spend(cost);
            // Comparing against the snapshot clears grades around propagated corners too, not only
            // seeded ones.
            for (int i = 0; i < h.Length; ++i)
            {
                if (h[i] != old[i])
                {
                    m.ClearGradeAroundCorner(i % cside, i / cside);
                }
            }
            return true;
        }

        public string Describe() { return "terrain " + Edit + " " + X0 + "," + Y0 + " " + X1 + "," + Y1; }
    }
}
