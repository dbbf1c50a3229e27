/*
 * Founds fresh cities through TestCity and feeds them commands via City.Apply, checking three
 * things: whether each command is accepted, what the map looks like afterwards, and how Funds
 * moved. Expected charges are rebuilt from unit costs read out of c.Data, so the tests follow the
 * shipped data rather than fixed prices. Several tests first found a classic city (a 1900 founding
 * year, or modern: false) to check that a command waits for its invention, then switch to a
 * default city. Refused commands are checked to leave funds and tiles as they were.
 */
using System;
using CitySim.Simulation.Cities;
using Xunit;

namespace CitySim.Tests.Simulation
{
    public class CommandRuleTests
    {
        /// <summary>
        /// Reads the tile kind at x,y through the map's flat index, so assertions can name tiles by
        /// coordinates.
        /// </summary>
        static TileKind Kind(City c, int x, int y) => c.Map.Kind[c.Map.Index(x, y)];

        [Fact]
        public void ALineCrossesWaterOnlyBetweenEndsOnLandAndIsRefusedWholeOtherwise()
        {
            City c = TestCity.Found();
            // The sea fills columns 20 to 24 on rows 0 to 63, a strait five tiles wide for the
            // road lines below to cross.
            TestCity.Sea(c, 20, 0, 24, 63);
            Assert.True(c.Apply(new ZoneCommand(8, 3, 12, 7, ZoneCode.ResLight)));
            long funds = c.Funds;
            // Ending in the water: refused, nothing laid or paid.
            Assert.False(c.Apply(new LineCommand(10, 5, 22, 5, TileKind.Road)));
            // The refused line left Funds untouched, so the next charge is measured from the same
            // baseline.
            Assert.Equal(funds, c.Funds);
            Assert.Equal(TileKind.Empty, Kind(c, 10, 5));
            // Across the strait: a bridge, and the zone under the road is gone.
            Assert.True(c.Apply(new LineCommand(10, 5, 30, 5, TileKind.Road)));
            // The road runs from x 10 to 30, which is 21 tiles: the five over water are charged as
            // causeway and the other 16 as road.
            Assert.Equal(funds - 16 * c.Data.Int("transport.road.cost") - 5 * c.Data.Int("transport.bridge.causeway.cost"), c.Funds);
            Assert.Equal(NetworkVariant.Bridge, c.Map.Variant[c.Map.Index(22, 5)]);
            Assert.Equal(NetworkVariant.Plain, c.Map.Variant[c.Map.Index(19, 5)]);
            Assert.Equal(ZoneCode.None, c.Map.Zone[c.Map.Index(10, 5)]);
            // Only row 5 lost its zoning; row 6 of the same zone stays residential.
            Assert.Equal(ZoneCode.ResLight, c.Map.Zone[c.Map.Index(10, 6)]);
            // A power line along the road wires it; a rail across it makes a crossing.
            Assert.True(c.Apply(new LineCommand(10, 5, 15, 5, TileKind.PowerLine)));
            // The line wires the road tiles, which still read as Road.
            Assert.True(c.Map.Conducts(c.Map.Index(12, 5)) && Kind(c, 12, 5) == TileKind.Road);
            Assert.True(c.Apply(new LineCommand(12, 2, 12, 8, TileKind.Rail)));
            Assert.Equal(TileKind.RoadRailCrossing, Kind(c, 12, 5));
            // Nothing new, or something in the way: refused whole.
            Assert.False(c.Apply(new LineCommand(10, 5, 15, 5, TileKind.Road)));
            Assert.True(c.Apply(new BuildCommand(TileKind.PoliceStation, 40, 12)));
            // The station set at 40,12 covers x 40 to 42 on rows 10 to 12, so this row-11 line
            // runs into it, and even its free western tiles stay empty.
            Assert.False(c.Apply(new LineCommand(35, 11, 45, 11, TileKind.Road)));
            Assert.Equal(TileKind.Empty, Kind(c, 35, 11));
            // Too little money.
            c.Funds = 1;
            // With one unit of money left, the eleven-tile road cannot be paid, and the balance
            // stays at 1.
            Assert.False(c.Apply(new LineCommand(0, 40, 10, 40, TileKind.Road)));
            Assert.Equal(1, c.Funds);
        }

        [Fact]
        public void MotorwaysWaitForTheirInventionAndSlipRoadsAndLinksNeedOne()
        {
            City classic = TestCity.Found(modern: false, foundingYear: 1900);
            Assert.False(classic.Apply(new HighwayCommand(10, 10, 20, 10)));
            City c = TestCity.Found();
            long funds = c.Funds;
            Assert.True(c.Apply(new HighwayCommand(0, 10, 13, 10)));
            // The motorway covers columns 0 to 13 and rows 10 and 11, and is charged per
            // two-by-two block: 14 columns make 7 blocks.
            Assert.Equal(funds - 7 * c.Data.Int("transport.highway.cost"), c.Funds);
            Assert.Equal(TileKind.Highway, Kind(c, 13, 11));
            // A block half over the motorway would split it.
            Assert.False(c.Apply(new HighwayCommand(1, 11, 5, 11)));
            Assert.False(c.Apply(new OnRampCommand(20, 20)));
            Assert.True(c.Apply(new OnRampCommand(14, 10)));
            // A connection is accepted at the motorway's end on the map edge, x 0, and refused
            // mid-run at x 5; the repeat at x 0 is refused because one is already there.
            Assert.False(c.Apply(new ConnectionCommand(5, 10)));
            Assert.True(c.Apply(new ConnectionCommand(0, 10)));
            Assert.True(c.Map.IsConnection(c.Map.Index(0, 10)));
            Assert.False(c.Apply(new ConnectionCommand(0, 10)));
        }

        [Fact]
        public void PipesAndSubwaysShareTilesAndAPathLeavesGapsWhereItCannotGo()
        {
            City c = TestCity.Found();
            long funds = c.Funds;
            Assert.True(c.Apply(new PipeCommand(5, 5, 14, 5)));
            // x 5 to 14 is ten pipe tiles.
            Assert.Equal(funds - 10 * c.Data.Int("water.pipe.cost"), c.Funds);
            Assert.True(c.Apply(new SubwayCommand(10, 0, 10, 9)));
            // The subway at x 10 meets the pipe at row 5, and that one tile holds both as a
            // crossing.
            Assert.Equal(Underground.PipeSubwayCrossing, c.Map.Under[c.Map.Index(10, 5)]);
            Assert.Equal(Underground.Subway, c.Map.Under[c.Map.Index(10, 0)]);
            Assert.False(c.Apply(new PipeCommand(5, 5, 14, 5)));
            Assert.False(c.Apply(new PipeCommand(60, 6, 70, 6)));

            Assert.True(c.Apply(new BuildCommand(TileKind.PoliceStation, 30, 32)));
            // Runs east along row 31 from x 25 to 40, then south to row 40.
            var path = new PathCommand(PathKind.Road, 25, 31, 40, 31, 40, 40);
            Assert.True(c.Apply(path));
            Assert.Equal(TileKind.Road, Kind(c, 25, 31));
            Assert.Equal(TileKind.PoliceStation, Kind(c, 31, 31));
            Assert.Equal(TileKind.Road, Kind(c, 40, 40));
            // Cells 4 to 8 are x 29 to 33 on row 31: the three tiles under the station, x 30 to
            // 32, are skipped as gaps, and the path resumes past it.
            Assert.Equal(new[] { PathCell.Laid, PathCell.Gap, PathCell.Gap, PathCell.Gap, PathCell.Laid }, path.Cells.GetRange(4, 5));
            Assert.Equal(PathCell.Kept, path.Cells[16]);
        }

        [Fact]
        public void ABuildingIsGradedPaidAndBulldozedWholeFromAnyOfItsTiles()
        {
            City c = TestCity.Found();
            // Every building the command places has its price and size in the shipped data.
            foreach (TileKind k in Enum.GetValues(typeof(TileKind)))
                if (BuildCommand.DataPrefix(k) is string p)
                    Assert.True(c.Data.Has(p + ".cost") && c.Data.Has(p + ".footprint"), p);
            // Raising one corner slopes the site, so the station below must be graded flat as well
            // as paid for.
            c.Map.SetCorner(41, 10, 7);
            long funds = c.Funds;
            Assert.True(c.Apply(new BuildCommand(TileKind.PoliceStation, 40, 12)));
            // The charge is more than the station's listed cost because grading is added.
            Assert.True(funds - c.Funds > c.Data.Int("services.police.cost"));
            Assert.True(c.Map.IsFlat(41, 10));
            Assert.Equal(TileKind.PoliceStation, Kind(c, 42, 10));
            Assert.False(c.Apply(new BuildCommand(TileKind.FireStation, 41, 13)));
            Assert.False(c.Apply(new BuildCommand(TileKind.Church, 5, 5)));

            funds = c.Funds;
            // 42,10 is the north-east corner of the footprint; clearing from it removes all nine
            // tiles for one bulldoze charge.
            Assert.True(BulldozeCommand.Clears(c, 42, 10));
            Assert.True(c.Apply(new BulldozeCommand(42, 10)));
            Assert.Equal(funds - c.Data.Int("tools.bulldoze_cost"), c.Funds);
            for (int y = 10; y <= 12; y++)
                for (int x = 40; x <= 42; x++) Assert.Equal(TileKind.Empty, Kind(c, x, y));
            Assert.False(BulldozeCommand.Clears(c, 41, 11));
            Assert.False(c.Apply(new BulldozeCommand(41, 11)));

            // A reward stands only once granted, and only once.
            Assert.False(c.Apply(new BuildCommand(TileKind.MayorHouse, 20, 20)));
            // Passing int.MaxValue meets every milestone, which grants the reward.
            c.Rewards.CheckMilestones(int.MaxValue);
            Assert.True(c.Apply(new BuildCommand(TileKind.MayorHouse, 20, 20)));
            Assert.False(c.Apply(new BuildCommand(TileKind.MayorHouse, 30, 20)));
        }

        [Fact]
        public void APlantWaitsForItsInventionPowersWhatItsLinesReachAndAgesUntilRepaired()
        {
            City classic = TestCity.Found(modern: false, foundingYear: 1900);
            Assert.False(classic.Apply(new PlantCommand(10, 13, 4)));
            // An index equal to the plant type count is past the end of the table.
            Assert.False(classic.Apply(new PlantCommand(10, 13, PowerSystem.PlantTypes.Length)));
            Assert.True(classic.Apply(new PlantCommand(10, 13, 0)));
            Assert.True(classic.Apply(new BuildCommand(TileKind.PoliceStation, 30, 12)));
            Assert.False(classic.Map.IsPowered(classic.Map.Index(30, 12)));
            // The line runs from the plant's side to x 29, next to the station's west edge, and
            // that alone brings power.
            Assert.True(classic.Apply(new LineCommand(14, 11, 29, 11, TileKind.PowerLine)));
            Assert.True(classic.Map.IsPowered(classic.Map.Index(30, 12)));
            Assert.False(classic.Apply(new RepairCommand(10, 13)));

            City c = TestCity.Found();
            Assert.True(c.Apply(new PlantCommand(10, 13, 0)));
            Assert.False(c.Apply(new RepairCommand(30, 30)));
            TestCity.Years(c, 2);
            // Queried at 11,12, another tile of the plant set at 10,13; two years of ageing give
            // it a repair cost.
            long cost = c.RepairCost(11, 12), funds = c.Funds;
            Assert.True(cost > 0);
            Assert.True(c.Apply(new RepairCommand(11, 12)));
            Assert.Equal(funds - cost, c.Funds);
            // The age is read back at the plant's anchor tile and has been reset by the repair.
            Assert.Equal(0, c.BuildingAge(10, 13));
        }

        [Fact]
        public void TransitAndOfferCommandsNeedTheirSubject()
        {
            City classic = TestCity.Found(modern: false);
            Assert.True(classic.Apply(new LineCommand(5, 10, 20, 10, TileKind.Road)));
            var refused = new BusStopCommand(10, 10, 0);
            Assert.False(classic.Apply(refused));
            // A refused command carries its reason in Why.
            Assert.NotNull(refused.Why);

            City c = TestCity.Found();
            Assert.True(c.Apply(new LineCommand(5, 10, 20, 10, TileKind.Road)));
            long funds = c.Funds;
            Assert.True(c.Apply(new BusStopCommand(10, 10, c.Transit.KerbFromPoint(10, 10, 0.5f, 0.1f))));
            Assert.Equal(funds - c.Data.Int("transit.bus_stop.cost"), c.Funds);
            Assert.True(c.Apply(new RenameTransitCommand(0, c.Transit.Stops[0].Id, "Market")));
            Assert.Equal("Market", c.Transit.Stops[0].Name);
            // No stop or line with id 999 exists, so both commands have no subject.
            Assert.False(c.Apply(new RenameTransitCommand(1, 999, "Line 9")));
            Assert.False(c.Apply(new FareCommand(999, 2, 1)));

            // No offer is pending yet, so there is nothing to answer.
            Assert.False(c.Apply(new MilitaryOfferCommand(true)));
            c.Rewards.MilitaryOfferPending = true;
            Assert.True(c.Apply(new MilitaryOfferCommand(false)));
            Assert.Equal(MilitaryType.Declined, c.Rewards.Military);
        }
    }
}
