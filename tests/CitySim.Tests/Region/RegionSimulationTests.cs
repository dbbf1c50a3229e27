using System;
using System.Collections.Generic;
using System.IO;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using CitySim.Simulation.Region;
using Xunit;

namespace CitySim.Tests.Region
{
    public class RegionSimulationTests
    {
        /// <summary>A small island's two plots founded as the game founds them, with a fund tax set.</summary>
        static RegionSimulation TwoZones()
        {
            GameData data = TestData.LoadSimData();
            RegionTerrainOptions o = RegionGeneratorTests.Small;
            RegionTerrain t = RegionGenerator.Generate(o, 5).Terrain;
            var sim = new RegionSimulation(data, RegionSettings.FromData(data));
            for (int plot = 0; plot < 2; plot++)
            {
                RegionZone z = sim.FoundZone(plot, new CityMap(t, plot % o.Cols, plot / o.Cols, o.PlotSize, data), 42UL + (ulong)plot);
                Assert.True(z.City.Budget.SetFundTaxPercent(data.Int("region.fund.tax_percent_max")));
            }
            return sim;
        }

        /// <summary>Today's profit for each city, as fares bring it in.</summary>
        static void Earn(RegionSimulation sim, long fares)
        {
            foreach (RegionZone z in sim.Zones) z.City.Budget.AddFares(fares);
        }

        [Fact]
        public void TickingTheRegionMovesEveryCityAndFillsTheFund()
        {
            RegionSimulation sim = TwoZones();
            for (int i = 0; i < 40; i++) { Earn(sim, 1000); sim.TickOnce(); }
            Assert.Equal(40, sim.Tick);
            Assert.True(sim.Fund.Balance > 0);
            foreach (RegionZone z in sim.Zones)
            {
                Assert.Equal(40, z.City.Days);
                // the fund holds exactly what each city paid
                sim.Fund.TotalsFor(z.Plot, out long paidIn, out _);
                Assert.True(paidIn > 0);
                Assert.Equal(z.City.Budget.FundPaidTotal, paidIn);
            }
            Assert.Equal(sim.Fund.TotalPaidIn, sim.Fund.Balance);
        }

        [Fact]
        public void AClaimPaysTheCityAndOneBeyondTheBalanceIsRefused()
        {
            RegionSimulation sim = TwoZones();
            Earn(sim, 10000);
            sim.TickOnce();
            long balance = sim.Fund.Balance, funds = sim.ZoneAt(1).City.Funds;
            Assert.False(sim.Claim(1, balance + 1));
            Assert.False(sim.Claim(7, 1));
            Assert.Equal(balance, sim.Fund.Balance);
            Assert.Equal(funds, sim.ZoneAt(1).City.Funds);
            Assert.True(sim.Claim(1, balance));
            Assert.Equal(0, sim.Fund.Balance);
            Assert.Equal(funds + balance, sim.ZoneAt(1).City.Funds);
            Assert.Equal(balance, sim.ZoneAt(1).City.Budget.FundClaimedTotal);
        }

        [Fact]
        public void ARegionSavedAndLoadedHasTheSameHash()
        {
            RegionSimulation sim = TwoZones();
            for (int i = 0; i < 10; i++) { Earn(sim, 500); sim.TickOnce(); }
            Assert.True(sim.Claim(0, 1));
            var cities = new Dictionary<int, byte[]>();
            foreach (RegionZone z in sim.Zones) cities[z.Plot] = SaveSystem.Save(z.City);
            int advanced = 0;
            RegionSimulation back = RegionSave.Load(RegionSave.Save(sim), sim.Data, p => SaveSystem.Load(cities[p], sim.Data), ref advanced);
            Assert.Equal(0, advanced);
            Assert.Equal(sim.Hash(), back.Hash());
        }

        [Fact]
        public void ADamagedRegionFileIsRefused()
        {
            RegionSimulation sim = TwoZones();
            sim.TickOnce();
            byte[] file = RegionSave.Save(sim);
            file[file.Length / 2] ^= 1;
            int advanced = 0;
            Assert.Throws<InvalidDataException>(() => RegionSave.Load(file, sim.Data, p => null, ref advanced));
            Assert.Throws<InvalidDataException>(() => RegionSave.Load(new byte[8], sim.Data, p => null, ref advanced));
        }

        [Fact]
        public void ACityFromAnOlderSaveIsBroughtUpToTheRegionsDate()
        {
            RegionSimulation sim = TwoZones();
            for (int i = 0; i < 5; i++) sim.TickOnce();
            byte[] old = SaveSystem.Save(sim.ZoneAt(1).City);
            for (int i = 0; i < 7; i++) sim.TickOnce();
            sim.RemoveZone(1);
            Assert.Null(sim.ZoneAt(1));
            City city = SaveSystem.Load(old, sim.Data);
            sim.AddExisting(1, 0, city, out int advanced);
            Assert.Equal(7, advanced);
            Assert.Equal(sim.Tick, city.Days);
            Assert.Same(city, sim.ZoneAt(1).City);
        }
    }
}
