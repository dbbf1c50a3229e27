/*
 * Builds a police station in a fresh test city and checks the problem bits that CityProblems.Mask
 * reports for its anchor tile as the building's state changes. It also checks the severity and
 * label tied to those bits.
 */
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using CitySim.Tests.Simulation;
using Xunit;

namespace CitySim.Tests.Game
{
    [Collection("Game")]
    public class CityProblemsTests
    {
        /// <summary>
        /// Scans in map order and returns the index of the first anchor tile of the given kind, or
        /// -1 when there is none.
        /// </summary>
        static int Anchor(City c, TileKind kind)
        {
            for (int i = 0; i < c.Map.Kind.Length; i++)
                if (c.Map.Kind[i] == kind && c.Map.IsAnchor(i)) return i;
            return -1;
        }

        [Fact]
        public void AnUnpoweredBuildingIsMarkedWithTheSeverityAndLabelOfTheProblemsFile()
        {
            var c = TestCity.Found();
            Assert.True(c.Apply(new BuildCommand(TileKind.PoliceStation, 40, 40)));
            int ai = Anchor(c, TileKind.PoliceStation);
            int mask = CityProblems.Mask(c, ai);
            Assert.NotEqual(0, mask & CityProblems.Bit(CityProblems.P.NoPower));
            // Severity is derived from the whole mask, not from a single bit.
            Assert.Equal(2, CityProblems.Severity(mask));
            Assert.Equal("No power", CityProblems.DefOf(CityProblems.P.NoPower).label);
            // An untouched tile reports no problems, so the mask is not set everywhere.
            Assert.Equal(0, CityProblems.Mask(c, c.Map.Index(2, 2)));
        }

        [Fact]
        public void ABuildingUnderConstructionIsSparedThePowerCheckButNotAbandonment()
        {
            var c = TestCity.Found();
            Assert.True(c.Apply(new BuildCommand(TileKind.PoliceStation, 40, 40)));
            int ai = Anchor(c, TileKind.PoliceStation);
            // The state is written straight into the map, so each case is reached without ticking.
            c.Map.State[ai] = BuildingState.Construction;
            Assert.Equal(0, CityProblems.Mask(c, ai) & CityProblems.Bit(CityProblems.P.NoPower));
            c.Map.State[ai] = BuildingState.Abandoned;
            Assert.NotEqual(0, CityProblems.Mask(c, ai) & CityProblems.Bit(CityProblems.P.Abandoned));
        }
    }
}
