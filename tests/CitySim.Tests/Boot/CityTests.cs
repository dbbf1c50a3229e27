/*
 * Drives whole game runs through GameRun's frame-numbered input scripts and checks the city they
 * reach: claiming and naming a plot, the speed keys, saving on leaving and on quitting,
 * re-entering and deleting the city, the road and query tools, and the test verbs that lay
 * networks. Each test keeps its persistent data in its own folder and reaches the live CityGame
 * through the Bootstrap found in the scene. Runs step with To to just before or just after a
 * scripted line, so each assertion sees the state on one side of a single input.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CitySim.CityPlay;
using CitySim.Hud;
using CitySim.Simulation.Cities;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Boot
{
    [Collection("Game")]
    public sealed class CityTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder and never
        /// sees another test's saves or region files.
        /// </summary>
        readonly string m_Dir = Path.Combine(GameEnv.Root, "citysim-city-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { Directory.Delete(m_Dir, true); }

        /// <summary>
        /// Looked up again on every use, so after the player leaves the city this reports the
        /// Bootstrap's Game as null, as the first test checks.
        /// </summary>
        static CityGame Game { get { return UnityEngine.Object.FindAnyObjectByType<Bootstrap>().Game; } }

        /// <summary>Plot 1 claimed as Ashgrove and entered: the city is up by frame 1100, under a camera that looks north
        /// over the plot (tile 60,40 at pixel 892,300, tile 70,40 at 1089,265, the north shore's sea beyond row 11).</summary>
        static readonly string[] Claim =
        {
            "600 click 480 540", "800 click 960 980", "900 click 960 485", "905 text Ashgrove", "910 click 960 588", "915 text Robin",
            "920 click 831 707"
        };

        /// <summary>
        /// Counts every tile of one kind on the map; a drag from 60,40 to 70,40 adds 11 to the Road
        /// count.
        /// </summary>
        static int Count(CityMap m, TileKind kind) { return m.Kind.Count(k => k == kind); }

        [Fact]
        public void ACityClaimedAndPlayedIsSavedOnLeavingAndOnQuittingFoundOnTheNextStartAndDeleted()
        {
            // Both file names carry the run's seed; the save belongs to plot 0, and the region
            // file holds the claim, the city's name and the mayor.
            string save = Path.Combine(m_Dir, "play-" + GameRun.Seed + "-0.bin"), regionFile = Path.Combine(m_Dir, "region-" + GameRun.Seed + ".json");
            // The Create at 850 comes before any name is typed and must be refused; the names and
            // a second Create follow, then the speed keys, then leaving with Escape and Yes.
            using (var run = new GameRun(m_Dir, false,
                "600 click 480 540", "800 click 960 980",       // plot 1, the left half of the island, and Claim City
                "850 click 831 707",                            // Create, with no name yet
                "900 click 960 485", "905 text Ashgrove", "910 click 960 588", "915 text Robin", "920 click 831 707",
                "1200 key Space", "1300 key Alpha3", "1400 key Space", "1500 key Space", "1600 key Alpha2",
                "1700 key Escape", "1750 click 832 593"))       // leave, and Yes
            {
                run.Until("Island " + GameRun.Seed + " ready");
                // At 900 the nameless Create of 850 has run, yet no region file exists.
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
                UnityEngine.Object.FindAnyObjectByType<Bootstrap>().ShotHour(12f);
                Assert.StartsWith("12:0", Game.TimeText);        // the hour a shot asks for is the hour the clock shows
                int days = Game.Sim.Days;
                // Frame 1199 stops just short of the Space at 1200, so the days counted here
                // passed at 1x.
                run.To(1199);
                Assert.True(Game.Sim.Days > days);               // days pass at 1x
                run.To(1210);
                days = Game.Sim.Days;
                run.To(1299);
                Assert.Equal(0, Game.SpeedIndex);
                Assert.Equal(days, Game.Sim.Days);               // and stand while paused
                run.To(1399);
                // Alpha3 sets speed index 3 directly, and days pass again.
                Assert.Equal(3, Game.SpeedIndex);
                Assert.True(Game.Sim.Days > days);
                run.To(1499);
                Assert.Equal(0, Game.SpeedIndex);
                run.To(1599);
                Assert.Equal(3, Game.SpeedIndex);                // Space resumes the speed it paused
                run.To(1699);
                Assert.Equal(2, Game.SpeedIndex);
                Assert.False(File.Exists(save));
                // By 1900 the Escape and Yes have left the city, but the save may appear later, so
                // the test waits up to ten seconds of real time for the file.
                run.To(1900);
                Assert.Null(Game);
                Assert.True(SpinWait.SpinUntil(() => File.Exists(save), 10000));
            }
            using (var run = new GameRun(m_Dir, false, "600 click 480 540", "800 click 751 980"))    // Enter City
            {
                run.Until("Island " + GameRun.Seed + " ready");
                run.To(1000);
                Assert.Contains("Back in Ashgrove.", run.Log);
                // Deleting the save during the run means the file found after Dispose can only
                // have been written by quitting.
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

        [Fact]
        public void TheRailsStreetToolLaysADragForThePriceShownRefusesOneIntoTheSeaAndTheQueryToolOpensTheTilesInformation()
        {
            // Space at 1150 pauses the clock, as in the first test, before the tools are used.
            using (var run = new GameRun(m_Dir, false, Claim.Concat(new[]
            {
                "1150 key Space",
                "1200 move 55 170", "1230 click 326 209",                               // the rail's roads, and Street in its menu
                "1260 mousedown 892 300", "1270 move 1089 265", "1290 mouseup 1089 265", // tiles 60,40 to 70,40
                "1320 mousedown 1235 192", "1330 move 1199 173", "1350 mouseup 1199 173", // tile 80,24 out over the sea
                "1380 move 55 574", "1410 click 326 612", "1440 click 989 284"          // Query, and tile 65,40
            }).ToArray()))
            {
                run.Until("Island " + GameRun.Seed + " ready");
                // Frame 1289 falls between the move at 1270 and the mouseup at 1290: the drag is
                // live, so the tool shows its note and price but has laid nothing yet.
                run.To(1289);
                var hud = UnityEngine.Object.FindAnyObjectByType<HudScreen>();
                CityMap m = Game.Sim.Map;
                long funds = Game.Sim.Funds;
                Assert.Equal("road", hud.ActiveTool);
                Assert.StartsWith("Street 11x1", hud.Live.Note);
                // A shown price such as "$1,250" parses as 1250 once the dollar sign and commas
                // are removed.
                long price = long.Parse(hud.Live.Price.TrimStart('$').Replace(",", ""));
                Assert.Equal(0, Count(m, TileKind.Road));
                // After the mouseup, tiles 60 to 70 of row 40 are roads, and exactly the shown
                // price has left the funds.
                run.To(1292);
                for (int x = 60; x <= 70; x++) Assert.Equal(TileKind.Road, m.Kind[m.Index(x, 40)]);
                Assert.Equal(11, Count(m, TileKind.Road));
                Assert.Equal(funds - price, Game.Sim.Funds);

                // The second drag ends over the sea; it is refused with the water message on both
                // the tool and the HUD, and roads and funds stay unchanged.
                run.To(1353);
                Assert.Equal(Grading.MsgWater, Game.GetComponent<CityTools>().Refusal);
                Assert.Equal(Grading.MsgWater, hud.Live.Message);
                Assert.Equal(11, Count(m, TileKind.Road));
                Assert.Equal(funds - price, Game.Sim.Funds);

                run.To(1445);
                Assert.True(Game.GetComponent<CityPanels>().AnyOpen);
                // The queried tile wears the selection band.
                UnityEngine.Bounds band = UnityEngine.GameObject.Find("Selection band").GetComponent<UnityEngine.MeshFilter>().sharedMesh.bounds;
                // The band is centred on tile 65,40: x grows with the column from X0 and z falls
                // with the row from Z1, which gives X0 + 65.5 and Z1 - 40.5.
                Assert.Equal(Game.X0 + 65.5f, band.center.x, 2);
                Assert.Equal(Game.Z1 - 40.5f, band.center.z, 2);
            }
        }

        [Fact]
        public void TheStreetMainRoadAndMotorwayTestVerbsLayTheirNetworksInTheCityAndReportWhatTheyLaid()
        {
            using (var run = new GameRun(m_Dir, false, Claim))
            {
                run.Until("Island " + GameRun.Seed + " ready");
                run.To(1100);
                var boot = UnityEngine.Object.FindAnyObjectByType<Bootstrap>();
                CityMap m = Game.Sim.Map;
                CityRenderer r = Game.GetComponent<CityRenderer>();
                // The verb reports where it laid the streets and how many road tiles the map then
                // holds; the renderer's street layer must count the same number.
                string street = boot.CityScript("streettest,85,28");
                Assert.StartsWith("Street test laid at 60,19: " + Count(m, TileKind.Road) + " road tiles", street);
                Assert.Equal(Count(m, TileKind.Road), r.Streets.Count().RoadTiles);
                int streets = Count(m, TileKind.Road);
                // The main-road test adds MainRoad tiles and more streets, and the street layer
                // counts both kinds as road tiles.
                Assert.StartsWith("Main road test laid at 46,42: two blocks", boot.CityScript("maintest,83,50"));
                Assert.True(Count(m, TileKind.MainRoad) > 0 && Count(m, TileKind.Road) > streets);
                Assert.Equal(Count(m, TileKind.Road) + Count(m, TileKind.MainRoad), r.Streets.Count().RoadTiles);
                // The motorway report's tile, bridge, slip-road and refusal figures are checked
                // against the map, and the same text must also reach the log.
                string mw = boot.CityScript("motorwaytest");
                Assert.Contains("; motorway tiles " + Count(m, TileKind.Highway) + " (bridge 0), slip roads " + Count(m, TileKind.OnRamp) + ", refused 0;", mw);
                Assert.Equal(Count(m, TileKind.Highway), r.Motorways.Count().HighwayTiles);
                Assert.Contains(mw, run.Log);
            }
        }
    }
}
