using System.IO;
using CitySim.Simulation.Core;
using CitySim.Simulation.Region;
using Xunit;

namespace CitySim.Tests.Region
{
    public class RegionGeneratorTests
    {
        static RegionTerrainOptions Options(string json) => RegionTerrainOptions.FromTable(DataTable.Parse(json));

        internal static RegionTerrainOptions Small =>
            Options("{\"width\":128,\"height\":64,\"cols\":2,\"rows\":1,\"plot_size\":64}");

        [Fact]
        public void AnIslandIsTheSameForItsSeedAndEveryPlotHasLand()
        {
            RegionTerrainOptions o = Small;
            RegionGenResult a = RegionGenerator.Generate(o, 1), again = RegionGenerator.Generate(o, 1), b = RegionGenerator.Generate(o, 2);
            Assert.True(a.Success && b.Success);
            Assert.Equal(a.Terrain.Hash(), again.Terrain.Hash());
            Assert.NotEqual(a.Terrain.Hash(), b.Terrain.Hash());
            foreach (RegionTerrain t in new[] { a.Terrain, b.Terrain })
                for (int p = 0; p < o.Cols * o.Rows; p++)
                {
                    int land = 0;
                    for (int y = 0; y < o.PlotSize; y++)
                        for (int x = 0; x < o.PlotSize; x++)
                            if (t.Water[y * t.Width + p % o.Cols * o.PlotSize + x] == 0) land++;
                    Assert.True(land > 0, "plot " + p + " has no land");
                }
        }

        [Fact]
        public void TheShippedOptionsMakeAnIslandUnderTheirPlotGrid()
        {
            // as the game reads Resources/data/region/terrain.json
            string text = File.ReadAllText(Path.Combine(TestData.Root, "001_CitySim", "Resources", "data", "region", "terrain.json"));
            RegionTerrainOptions o = Options(text);
            RegionGenResult r = RegionGenerator.Generate(o, 42);
            Assert.True(r.Success, string.Join("; ", r.LastFailures));
            Assert.Equal(o.Cols * o.PlotSize, r.Terrain.Width);
            Assert.Equal(o.Rows * o.PlotSize, r.Terrain.Height);
        }

        [Fact]
        public void TheIslandIsRingedBySeaWithBuildableSlopesAndLakesApart()
        {
            RegionTerrain t = RegionGenerator.Generate(Small, 3).Terrain;
            int w = t.Width, cw = w + 1;
            int[] salt = RegionGenerator.SaltDistance(t, 1000);
            bool fresh = false;
            for (int y = 0; y < t.Height; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (x == 0 || y == 0 || x == w - 1 || y == t.Height - 1) Assert.Equal(1, t.Water[i]);
                    // a lake never touches the sea, and trees stand only on land
                    if (t.Water[i] == 2) { fresh = true; Assert.True(salt[i] > 1); }
                    if (t.Trees[i]) Assert.Equal(0, t.Water[i]);
                    int c = y * cw + x;
                    Assert.True(System.Math.Abs(t.Heights[c] - t.Heights[c + 1]) <= 1 && System.Math.Abs(t.Heights[c] - t.Heights[c + cw]) <= 1
                        && System.Math.Abs(t.Heights[c] - t.Heights[c + cw + 1]) <= 1, "corner step over one level at " + x + "," + y);
                }
            Assert.True(fresh);
        }

        [Fact]
        public void AnIslandThatCannotKeepTheRulesFailsWithItsReasons()
        {
            // 4x4 plots over the whole map: the corner plots lie in open sea on every attempt.
            RegionGenResult r = RegionGenerator.Generate(Options("{\"width\":64,\"height\":64,\"cols\":4,\"rows\":4,\"plot_size\":16}"), 1);
            Assert.False(r.Success);
            Assert.Null(r.Terrain);
            Assert.Equal(8, r.Attempts);
            Assert.Contains("plot 0 is nearly all water", r.LastFailures);
        }

        [Fact]
        public void WaterDistancesCountStepsToTheirOwnWaterUpToTheCap()
        {
            var t = new RegionTerrain(6, 1);
            new byte[] { 1, 0, 0, 0, 0, 2 }.CopyTo(t.Water, 0);
            Assert.Equal(new[] { 0, 1, 2, 3, 3, 3 }, RegionGenerator.SaltDistance(t, 3));
            Assert.Equal(new[] { 5, 4, 3, 2, 1, 0 }, RegionGenerator.FreshDistance(t, 9));
        }
    }
}
