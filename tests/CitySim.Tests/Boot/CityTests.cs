using System;
using System.IO;
using System.Threading;
using CitySim.CityPlay;
using CitySim.Hud;
using Xunit;

namespace CitySim.Tests.Boot
{
    [Collection("Game")]
    public sealed class CityTests : IDisposable
    {
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "citysim-city-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { Directory.Delete(m_Dir, true); }

        static CityGame Game { get { return UnityEngine.Object.FindAnyObjectByType<Bootstrap>().Game; } }

        [Fact]
        public void ACityClaimedAndPlayedIsSavedOnLeavingAndOnQuittingFoundOnTheNextStartAndDeleted()
        {
            string save = Path.Combine(m_Dir, "play-" + GameRun.Seed + "-0.bin"), regionFile = Path.Combine(m_Dir, "region-" + GameRun.Seed + ".json");
            using (var run = new GameRun(m_Dir, false,
                "600 click 480 540", "800 click 960 980",       // plot 1, the left half of the island, and Claim City
                "850 click 831 707",                            // Create, with no name yet
                "900 click 960 485", "905 text Ashgrove", "910 click 960 588", "915 text Robin", "920 click 831 707",
                "1200 key Space", "1300 key Alpha3", "1400 key Space", "1500 key Space", "1600 key Alpha2",
                "1700 key Escape", "1750 click 832 593"))       // leave, and Yes
            {
                run.Until("Island " + GameRun.Seed + " ready");
                run.To(900);
                Assert.False(File.Exists(regionFile));           // the dialog refuses a city without a name
                run.To(1100);
                var region = UnityEngine.JsonUtility.FromJson<RegionState>(File.ReadAllText(regionFile));
                Assert.True(region.Plots[0].Claimed);
                Assert.Equal("Ashgrove", region.Plots[0].Name);
                Assert.Equal("Robin", region.Mayor);
                Assert.Contains("Welcome to Ashgrove.", run.Log);
                Assert.True(UnityEngine.Object.FindAnyObjectByType<Bootstrap>().CityHudShown);
                Assert.Equal("Ashgrove", UnityEngine.Object.FindAnyObjectByType<HudScreen>().CityName);
                Assert.Equal(1, Game.SpeedIndex);
                int days = Game.Sim.Days;
                run.To(1199);
                Assert.True(Game.Sim.Days > days);               // days pass at 1x
                run.To(1210);
                days = Game.Sim.Days;
                run.To(1299);
                Assert.Equal(0, Game.SpeedIndex);
                Assert.Equal(days, Game.Sim.Days);               // and stand while paused
                run.To(1399);
                Assert.Equal(3, Game.SpeedIndex);
                Assert.True(Game.Sim.Days > days);
                run.To(1499);
                Assert.Equal(0, Game.SpeedIndex);
                run.To(1599);
                Assert.Equal(3, Game.SpeedIndex);                // Space resumes the speed it paused
                run.To(1699);
                Assert.Equal(2, Game.SpeedIndex);
                Assert.False(File.Exists(save));
                run.To(1900);
                Assert.Null(Game);
                Assert.True(SpinWait.SpinUntil(() => File.Exists(save), 10000));
            }
            using (var run = new GameRun(m_Dir, false, "600 click 480 540", "800 click 751 980"))    // Enter City
            {
                run.Until("Island " + GameRun.Seed + " ready");
                run.To(1000);
                Assert.Contains("Back in Ashgrove.", run.Log);
                File.Delete(save);
            }
            Assert.True(File.Exists(save));                       // quitting in the city saved it
            using (var run = new GameRun(m_Dir, false, "600 click 480 540", "800 click 1169 980", "900 click 832 618"))
            {                                                     // Delete City, and Yes
                run.Until("Island " + GameRun.Seed + " ready");
                run.To(950);
                Assert.False(File.Exists(save));
            }
        }
    }
}
