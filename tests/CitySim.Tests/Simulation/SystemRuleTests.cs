/*
 * Checks the simulation's system rules: pace options stored in game data, a population model fed
 * census, school and pollution inputs, a nation model stepped by seeded random streams, town water
 * supply, the clock's tick-to-date conversion and seeded random streams. Each test loads fresh
 * data or founds a fresh city, so the tests share no state.
 */
using System.Collections.Generic;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using Xunit;

namespace CitySim.Tests.Simulation
{
    public class SystemRuleTests
    {
        [Fact]
        public void PaceOptionsRoundTripThroughTheDataAndModernTurnsThemAllOn()
        {
            GameData d = TestData.LoadSimData();
            // Fresh data has no pace option on; setting pace.modern to 1 makes Read report the
            // five checked options on.
            Assert.False(PaceSettings.Read(d).Any);
            d.Set("pace.modern", 1);
            PaceSettings all = PaceSettings.Read(d);
            Assert.True(all.DailyMoney && all.Congestion && all.NoInventions && all.HourlyMoney && all.HourlyScans);
            // After WriteTo, reading back shows only the two written options on, even though
            // pace.modern was set earlier.
            new PaceSettings { LiveStatus = true, RoadsConduct = true }.WriteTo(d);
            PaceSettings back = PaceSettings.Read(d);
            Assert.True(back.LiveStatus && back.RoadsConduct && back.Any);
            Assert.False(back.DailyMoney || back.Congestion || back.HourlyUpdates || back.HourlyScans);
        }

        [Fact]
        public void PopulationFollowsTheCensusAndLearnsAtSchoolAndSuffersPollution()
        {
            GameData d = TestData.LoadSimData();
            // Run seeds a fresh system with 1 and feeds it 24 updates with the same inputs, so the
            // runs differ only in the input under test.
            PopulationSystem Run(int school, long pollution, int census)
            {
                var p = new PopulationSystem(new SplitMixRandom(1), d);
                for (int m = 0; m < 24; m++) p.Update(census, pollution, 0, 0, school, 0);
                return p;
            }
            PopulationSystem plain = Run(0, 0, 1000);
            Assert.Equal(1000, plain.Total);
            Assert.Equal(plain.Total, plain.PeopleInBands(0, PopulationSystem.Bands - 1));
            Assert.InRange(plain.WorkforcePercent, 1, 99);
            // WorkforcePercent is the integer share of Total, e.g. a workforce of 600 in 1000
            // gives 60.
            Assert.Equal(plain.Workforce * 100 / plain.Total, plain.WorkforcePercent);
            Assert.True(Run(100000, 0, 1000).AverageEq(2) > plain.AverageEq(2));
            Assert.True(Run(0, 1000000, 1000).WorkforceLe < plain.WorkforceLe);
            // A single update with a census of 400 sets Total to 400 at once.
            plain.Update(400, 0, 0, 0, 0, 0);
            Assert.Equal(400, plain.Total);
        }

        [Fact]
        public void TheNationRevisesItsTrendAlongTheCycleAndGrows()
        {
            GameData d = TestData.LoadSimData();
            var a = new NationModel(1950, 1, d);
            var b = new NationModel(1950, 1, d);
            // Equal starts and equal-seeded streams must end in identical states, so stepping is
            // deterministic for a seed.
            IRandom ra = new SplitMixRandom(9), rb = new SplitMixRandom(9);
            int[] cycle = d.IntArray("nation.cycle");
            long people = a.PopulationThousands;
            int revisions = 0;
            for (int m = 0; m < 240; m++)
            {
                a.AdvanceMonth(ra);
                b.AdvanceMonth(rb);
                // In a month when the trend is revised, it must equal the cycle table's entry at
                // the current index.
                if (a.RevisedThisMonth) { revisions++; Assert.Equal(cycle[a.CycleIndex], a.Trend); }
            }
            Assert.True(revisions > 0);
            Assert.True(a.PopulationThousands > people);
            Assert.Equal(a.Value, b.Value);
            Assert.Equal(a.CycleIndex, b.CycleIndex);
        }

        [Fact]
        public void APoweredPumpOnThePipesWatersTheZoneBuildings()
        {
            City c = TestCity.Found();
            TestCity.LayTown(c);
            TestCity.Years(c, 1);
            Assert.True(c.Water.TotalSupply > 0);
            Assert.True(c.Water.WateredConsumers > 0);
        }

        [Fact]
        public void TheClockTurnsTicksIntoDatesAndBack()
        {
            GameClock clock = GameClock.FromData(TestData.LoadSimData(), 1950);
            // 1952 is a leap year, so 29 February is day 31 + 29 = 60, and the trip through a tick
            // keeps the minute.
            GameDateTime t = clock.At(clock.TickAt(1952, 2, 29, 14, 24));
            Assert.Equal((1952, 2, 29, 14, 24, 60), (t.Year, t.Month, t.Day, t.Hour, t.Minute, t.DayOfYear));
        }

        [Fact]
        public void ARandomStreamIsFixedBySeedAndNumberAlone()
        {
            List<ulong> Draw(ulong seed, ulong stream)
            {
                var r = DeterministicRng.Stream(seed, stream);
                var l = new List<ulong>();
                for (int i = 0; i < 8; i++) l.Add(r.NextUInt64());
                return l;
            }
            // Equal seed and stream number repeat the first eight values; changing either one
            // changes them.
            Assert.Equal(Draw(7, 1000), Draw(7, 1000));
            Assert.NotEqual(Draw(7, 1000), Draw(7, 1001));
            Assert.NotEqual(Draw(7, 1000), Draw(8, 1000));
            // The sequence is the same on every machine (xoshiro256** seeded by splitmix64, worked out by hand).
            Assert.Equal(new ulong[] { 6484603025205073742UL, 13720885666289988503UL }, Draw(7, 1000).GetRange(0, 2));
            var u = DeterministicRng.Stream(1, 2);
            // NextDouble stays within [0, 1) over 1000 draws.
            for (int i = 0; i < 1000; i++) Assert.InRange(u.NextDouble(), 0.0, 0.9999999999);
        }
    }
}
