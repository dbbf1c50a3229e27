/*
 * Plants trees over a tile rectangle given by two corners in any order. CostOf counts the
 * in-bounds, buildable, empty tiles and prices them, and Apply charges that total once before
 * converting the same tiles. Both passes use Plantable on a map that is not changed between them,
 * so the charge matches the number planted.
 */
using CitySim.Simulation;
using CitySim.Simulation.Cities;

namespace CitySim.Simulation.Cities
{
    /// Drag corners in tiles; plant clear empty ground when funds allow.
    public sealed class TreeCommand : ICommand
    {
        public int X0;
        public int Y0;
        public int X1;
        public int Y1;
        public TreeCommand(int x0, int y0, int x1, int y1)
        {
            X0 = x0;
            Y0 = y0;
            X1 = x1;
            Y1 = y1;
        }

        public bool Apply(City c)
        {
            // Nothing is planted or charged when no tile qualifies or Spend refuses the total.
            long total = CostOf(c, out int count);
            if (count == 0 || !c.Spend(total))
            {
                return false;
            }
            CityMap m = c.Map;
            int minX = System.Math.Min(X0, X1);
            int maxX = System.Math.Max(X0, X1);
            int minY = System.Math.Min(Y0, Y1);
            int maxY = System.Math.Max(Y0, Y1);
            for (int y = minY; y <= maxY; ++y)
            {
                for (int x = minX; x <= maxX; ++x)
                {
                    if (!Plantable(m, x, y))
                    {
                        continue;
                    }
                    // Plantable is checked again so that only the tiles counted in CostOf change
                    // to trees.
                    m.SetSingle(x, y, TileKind.Trees, 0);
                }
            }
            return true;
        }

        public long CostOf(City c, out int count)
        {
            CityMap m = c.Map;
            int tree = c.Data.Int("tools.tree_cost");
            int minX = System.Math.Min(X0, X1);
            int maxX = System.Math.Max(X0, X1);
            int minY = System.Math.Min(Y0, Y1);
            int maxY = System.Math.Max(Y0, Y1);
            count = 0;
            for (int y = minY; y <= maxY; ++y)
            {
                for (int x = minX; x <= maxX; ++x)
                {
                    if (!Plantable(m, x, y))
                    {
                        continue;
                    }
                    ++count;
                }
            }
            // The product is formed as a long, so a large count times the per-tree cost cannot
            // overflow int.
            return (long)count * tree;
        }

        /// <summary>
        /// A tile qualifies only if it is on the map, buildable and of kind Empty; existing trees
        /// and buildings are skipped.
        /// </summary>
        private static bool Plantable(CityMap m, int x, int y)
        {
            return m.InBounds(x, y)
                   && m.Buildable(x, y)
                   && m.Kind[m.Index(x, y)] == TileKind.Empty;
        }

        public string Describe() { return "trees " + X0 + "," + Y0 + " " + X1 + "," + Y1; }
    }
}
