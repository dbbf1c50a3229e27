using CitySim.Simulation.Core;

namespace CitySim.Simulation.Region
{
    /// <summary>
    /// The island's size in cells and its plot grid (Cols x Rows plots of PlotSize cells, plot 0 at
    /// the north-west corner), from data/region/terrain.json.
    /// </summary>
    public sealed class RegionTerrainOptions
    {
        public int Width, Height;
        public int Cols, Rows;
        public int PlotSize;

        public static RegionTerrainOptions FromTable(DataTable table)
        {
            return new RegionTerrainOptions
            {
                Width = table.Int("width"), Height = table.Int("height"),
                Cols = table.Int("cols"), Rows = table.Int("rows"),
                PlotSize = table.Int("plot_size"),
            };
        }
    }
}
