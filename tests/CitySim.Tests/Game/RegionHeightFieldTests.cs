using CitySim.Simulation.Region;
using Xunit;

namespace CitySim.Tests.Game
{
    public class RegionHeightFieldTests
    {
        [Fact]
        public void GradedGroundIsWhatIsReadUnlessTheNaturalGroundIsAskedForAndWasKept()
        {
            var t = new RegionTerrain(8, 8);
            for (int i = 0; i < t.Heights.Length; i++) t.Heights[i] = 20 + i % 7;
            var hf = new RegionHeightField(t);
            float plain = hf.HeightAt(2.5f, 3.5f);

            hf.SetGradedTile(2, 3, 1f, 1f, 3f, 3f);
            Assert.Equal(2f, hf.HeightAt(2.5f, 3.5f), 4);
            // With no copy kept, even a natural read sees the grade.
            Assert.Equal(2f, hf.HeightAt(2.5f, 3.5f, natural: true), 4);
            hf.SetPlotAlt(2, 3, new[] { 5f, 5f, 5f, 5f });
            Assert.Equal(5f, hf.HeightAt(2.5f, 3.5f, natural: true), 4);
            Assert.Equal(2f, hf.HeightAt(2.5f, 3.5f), 4);
            // A kept null copy means the plot stood on untouched ground: the field itself.
            hf.SetPlotAlt(2, 3, null);
            Assert.Equal(plain, hf.HeightAt(2.5f, 3.5f, natural: true), 4);
            // Clearing the grade drops the copy too.
            hf.ClearGradedTile(2, 3);
            Assert.Equal(plain, hf.HeightAt(2.5f, 3.5f), 4);
        }
    }
}
