/*
 * Drives the city's tools in two ways: scripted mouse input that the player loop replays from an
 * input file, and the text commands of Script, whose answers begin "ok", "refused" or "unknown
 * tool". Start builds the plot and wires the tool's callbacks to this class's fields. A test
 * therefore changes what the tool sees by assigning _tool or _overUi before stepping frames, and
 * reads _tool and _queried afterwards. Assertions check map tiles, funds and the tool's PriceText,
 * Note and Refusal against quotes computed beforehand from the same command classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Region;
using UnityEngine;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Tools
{
    /// <summary>The city's tools as a player uses them: the rail's pick, the mouse through the engine stand-in's
    /// input script and a camera over the plot, and the text form the shots and -demoprep send.</summary>
    [Collection("Game")]
    public class CityToolsTests
    {
        /// <summary>
        /// Returned by ActiveTool and set to null by ClearTool, so a test reads it to learn whether
        /// the tool was put away.
        /// </summary>
        string _tool;
        /// <summary>
        /// Returned by PointerOverUi; while true, clicks are treated as landing on the interface.
        /// </summary>
        bool _overUi;
        /// <summary>
        /// Each tile the tool reports through OnQuery, as "x,y", in order.
        /// </summary>
        readonly List<string> _queried = new List<string>();
        CityGame _g;
        CityTools _tools;

        /// <summary>One 64-tile plot of flat land with a sea channel over x 48..51, opened as Bootstrap.StartCityPlay
        /// opens a city, under a camera looking straight down. In <paramref name="input"/> "@x,y" stands for the
        /// screen point of tile x,y.</summary>
        void Start(string input = null)
        {
            // Every height is 6, above sea level 4, so the only non-land tiles are the water
            // columns set below.
            var terrain = new RegionTerrain(64, 64) { SeaLevel = 4 };
            for (int i = 0; i < terrain.Heights.Length; i++) terrain.Heights[i] = 6;
            // Water is indexed y * 64 + x, so columns 48..51 are water on every row, giving a
            // channel four tiles wide.
            for (int y = 0; y < 64; y++) for (int x = 48; x < 52; x++) terrain.Water[y * 64 + x] = 1;
            var field = new RegionHeightField(terrain);
            // A fresh directory per call keeps each test's persistent data apart.
            string dir = Path.Combine(GameEnv.Root, "citysim-tools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var args = new List<string> { "-datapath", Path.Combine(TestData.Root, "001_CitySim"), "-persistentdatapath", dir };
            // The loop is configured before the camera is made, because the replacement below
            // projects through that camera and reads Screen.height.
            PlayerLoopRunner.Configure(args.ToArray());
            if (input != null)
            {
                Camera eye = Eye();
                input = Regex.Replace(input, @"@(\d+),(\d+)", mt =>
                {
                    // Tile x,y maps to its centre in world space, with z running opposite to tile
                    // rows: @10,20 gives wx 10.5 and wz 63.5 - 20 = 43.5.
                    float wx = int.Parse(mt.Groups[1].Value) + 0.5f, wz = 63.5f - int.Parse(mt.Groups[2].Value);
                    // The point's height comes from the field, so the projected point lies on the
                    // ground the tool will pick.
                    Vector3 s = eye.WorldToScreenPoint(new Vector3(wx, field.HeightAt(wx, wz), wz));
                    // Screen y is subtracted from Screen.height to count from the top, and the
                    // invariant format keeps a dot as the decimal separator.
                    return FormattableString.Invariant($"{s.x:0.##} {Screen.height - s.y:0.##}");
                });
                string file = Path.Combine(dir, "input.txt");
                File.WriteAllText(file, input);
                args.Add("-input");
                args.Add(file);
                // Configured again with -input appended, so the loop replays the script with its
                // frame numbers.
                PlayerLoopRunner.Configure(args.ToArray());
            }
            Eye();
            // RightClickBulldoze is static, so it is reset here in case an earlier test left it
            // on.
            RightClickBulldozeOff();
            var go = new GameObject("City game");
            _g = CityGame.Create(go, RegionPlay.Preview(7), field, 0, 1, 1, 64, "Testville", 7);
            // With speed 0, funds and tiles change only through the tools, which keeps the price
            // assertions exact.
            _g.SetSpeed(0);
            _tools = go.AddComponent<CityTools>();
            _tools.Init(_g);
            // ToolOptions is static; fixing it means road drags are straight lines and zoning lays
            // no streets unless a test raises BlockPreset.
            ToolOptions.Persist = false;
            ToolOptions.Mode = RoadMode.Line;
            ToolOptions.BlockPreset = 0;
            _tools.ActiveTool = () => _tool;
            _tools.ClearTool = () => _tool = null;
            _tools.PointerOverUi = () => _overUi;
            // Returns a time well before any frame, so no frame counts as just after an interface
            // click.
            _tools.LastUiClick = () => -10f;
            _tools.OnQuery = (x, y) => _queried.Add(x + "," + y);
        }

        static void RightClickBulldozeOff() { CityTools.RightClickBulldoze = false; }

        /// <summary>
        /// Placed 90 units above the plot's middle, pitched 90 degrees to look straight down, and
        /// tagged MainCamera so the tool can find it.
        /// </summary>
        static Camera Eye()
        {
            var go = new GameObject("Camera") { tag = "MainCamera" };
            go.transform.position = new Vector3(32f, 90f, 32f);
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            return go.AddComponent<Camera>();
        }

        /// <summary>
        /// Each Step runs one frame; the numbers in input scripts are the frames their events fall
        /// on.
        /// </summary>
        static void Frames(int n) { for (int i = 0; i < n; i++) PlayerLoopRunner.Step(); }

        TileKind Kind(int x, int y) => _g.Sim.Map.Kind[_g.Sim.Map.Index(x, y)];
        ZoneCode ZoneAt(int x, int y) => _g.Sim.Map.Zone[_g.Sim.Map.Index(x, y)];

        [Fact]
        public void DraggingTheRoadToolLaysTheRoadAndFundsDropByThePriceShown()
        {
            // Press on frame 2, move on 4, release on 8. After seven frames the drag is still open
            // and only quoted; the eighth frame lays the road.
            Start("2 mousedown @10,20\n4 move @20,20\n8 mouseup @20,20\n");
            _tool = "road";
            long funds = _g.Sim.Funds;
            // The price is quoted before the drag, from the same line command the tool builds.
            long price = new LineCommand(10, 20, 20, 20, TileKind.Road).CostOn(_g.Sim.Map, _g.Data, out _, out _);
            Frames(7);
            Assert.Equal("$" + price.ToString("N0"), _tools.PriceText);
            Assert.False(_tools.PriceRed);
            // 11x1 is tiles 10 through 20 inclusive.
            Assert.StartsWith("Street 11x1", _tools.Note);
            Assert.Equal(TileKind.Empty, Kind(15, 20));
            Frames(1);
            for (int x = 10; x <= 20; x++) Assert.Equal(TileKind.Road, Kind(x, 20));
            Assert.Equal(funds - price, _g.Sim.Funds);
            Assert.Null(_tools.Refusal);
            // A successful build keeps the tool selected.
            Assert.Equal("road", _tool);
        }

        [Fact]
        public void ZoningARectangleZonesItAndWithStreetsOnLaysTheGridToo()
        {
            Start();
            long funds = _g.Sim.Funds;
            // The cost is taken before the script runs, while the rectangle is still unzoned.
            long cost = new ZoneCommand(2, 2, 8, 6, ZoneCode.ResLight).CostOf(_g.Sim);
            Assert.StartsWith("ok zone ResLight", _tools.Script("zone-res-light,2,2,8,6"));
            for (int y = 2; y <= 6; y++) for (int x = 2; x <= 8; x++) Assert.Equal(ZoneCode.ResLight, ZoneAt(x, y));
            Assert.Equal(funds - cost, _g.Sim.Funds);

            // The pane's street grid: streets across the rectangle and its blocks zoned, quoted as one.
            ToolOptions.BlockPreset = 3;
            // The quote is built from the same preset and options the tool reads, so its Total
            // must match the charge exactly.
            var quote = ZoneStreetsCommand.FromData(_g.Data, 20, 2, 35, 17, ZoneCode.IndLight, 3, ToolOptions.CloseEdge, ToolOptions.Pipes).Plan(_g.Sim);
            funds = _g.Sim.Funds;
            Assert.StartsWith("ok zonestreets IndLight", _tools.Script("zone-ind-light,20,2,35,17"));
            Assert.Equal(funds - quote.Total, _g.Sim.Funds);
            Assert.Equal(TileKind.Road, Kind(quote.X0 + 3, quote.Y0 + 1));
            Assert.Equal(ZoneCode.IndLight, ZoneAt(quote.X0, quote.Y0));
        }

        [Fact]
        public void APowerPlantAndALinePowerTheZone()
        {
            Start();
            // The plant sits at 5,30, the line runs to 20,30, and the zone begins at 21, beside
            // the line's end.
            Assert.StartsWith("ok plant coal", _tools.Script("coal,5,30"));
            Assert.StartsWith("ok line PowerLine", _tools.Script("line,8,30,20,30"));
            Assert.StartsWith("ok zone", _tools.Script("zone-res-light,21,28,26,32"));
            Frames(1);
            // As the advisor reads it: a zoned tile is powered when it or a tile beside it is.
            Assert.True(_g.Sim.Map.IsPowered(_g.Sim.Map.Index(20, 30)));
            Assert.Equal(ZoneCode.ResLight, ZoneAt(21, 30));
            Assert.True(_g.Sim.Power.TotalGeneration > 0);
        }

        [Fact]
        public void BulldozingClearsAndTheRightButtonBulldozesOnlyWhenSoSet()
        {
            // Right clicks (button 1) on frames 3 and 6: the first four frames cover the first
            // click, the next three cover the second.
            Start("3 click @12,40 1\n6 click @14,40 1\n");
            _tools.Script("road,10,40,20,40");
            _tools.Script("police,30,40");
            long funds = _g.Sim.Funds;
            // The rectangle 28..31 by 39..41 covers the police station placed at 30,40.
            Assert.StartsWith("ok bulldoze", _tools.Script("bulldoze,28,39,31,41"));
            // A building goes whole, paid once.
            Assert.Equal(funds - _g.Data.Int("tools.bulldoze_cost"), _g.Sim.Funds);
            Assert.Equal(TileKind.Empty, Kind(31, 41));

            _tool = "road";
            Frames(4);
            // Without the option a right click puts the tool away and clears nothing.
            Assert.Null(_tool);
            Assert.Equal(TileKind.Road, Kind(12, 40));
            CityTools.RightClickBulldoze = true;
            try { Frames(3); } finally { RightClickBulldozeOff(); }
            Assert.Equal(TileKind.Empty, Kind(14, 40));
            // The neighbouring road tile is untouched, so the right click cleared only the tile it
            // hit.
            Assert.Equal(TileKind.Road, Kind(13, 40));
        }

        [Fact]
        public void TheQueryToolHandsTheClickedTileOnButNotThroughTheUi()
        {
            // Clicks on frames 2 and 5; the first arrives while _overUi is true and must be
            // dropped.
            Start("2 click @33,44\n5 click @7,9\n");
            _tool = "query";
            _overUi = true;
            Frames(4);
            Assert.Empty(_queried);
            _overUi = false;
            Frames(3);
            Assert.Equal(new[] { "7,9" }, _queried);
            Assert.Equal("query 3,4", _tools.Script("query,3,4"));
        }

        [Fact]
        public void ADragOverWaterIsRefusedWithTheReasonInRefusal()
        {
            // The drag runs along row 10 from 44 to 50, ending inside the channel over columns
            // 48..51.
            Start("2 mousedown @44,10\n4 mouseup @50,10\n");
            _tool = "road";
            long funds = _g.Sim.Funds;
            Frames(5);
            Assert.Equal(Grading.MsgWater, _tools.Refusal);
            Assert.Equal(Grading.MsgWater, _g.Message);
            Assert.Equal(TileKind.Empty, Kind(44, 10));
            Assert.Equal(funds, _g.Sim.Funds);
            // The whole rectangle lies in the channel.
            Assert.Equal("refused zone-res-light: " + ZoneCommand.MsgWater, _tools.Script("zone-res-light,48,2,51,6"));
            Assert.Equal(ZoneCommand.MsgWater, _tools.Refusal);
            // A road with both ends on land crosses as a bridge.
            Assert.StartsWith("ok line Road", _tools.Script("bridge,46,12,53,12"));
            Assert.Null(_tools.Refusal);
        }

        [Fact]
        public void EveryKnownToolReachesItsCommandOnOpenLand()
        {
            Start();
            // Ample funds keep any tool from being refused on price.
            _g.Sim.Funds = 10_000_000;
            int slot = 0;
            foreach (var group in CitySim.UiMock.UiFrameData.Groups)
                foreach (var t in group.Tools)
                {
                    // Skipped are the tools whose needs this open plot lacks (a grant, a coast,
                    // rail over subway and the like) and query, whose answer has another form.
                    if (!CityTools.IsKnown(t.Id) || t.Id.StartsWith("reward-") || t.Id.StartsWith("unit-") || t.Id.StartsWith("arco-") || t.Id == "junction"
                        || t.Id == "query" || t.Id == "bus-stop" || t.Id == "onramp" || t.Id == "connection" || t.Id == "zone-sea") continue;
                    // Tools get slots 7 tiles apart, six per row: slot 7 is at 11,11, and each
                    // line spans x to x + 2.
                    int x = 4 + slot % 6 * 7, y = 4 + slot / 6 * 7;
                    slot++;
                    // Something to clear, and ground to level.
                    if (t.Id == "bulldoze") _tools.Script("trees," + x + "," + y);
                    if (t.Id == "level") _tools.Script("raise," + x + "," + y);
                    string answer = _tools.Script(t.Id + "," + x + "," + y + "," + (x + 2) + "," + y);
                    Assert.True(answer.StartsWith("ok "), t.Id + ": " + answer);
                }
        }

        [Fact]
        public void LockedUnknownAndUnaffordableToolsAreRefused()
        {
            // A single move on frame 2 lets the tool price the hovered tile once coal is picked.
            Start("2 move @10,10\n");
            Assert.True(CityTools.IsKnown("road"));
            Assert.True(CityTools.IsKnown("zone-sea"));
            Assert.False(CityTools.IsKnown("tunnel"));      // marked locked in the rail
            Assert.False(CityTools.IsKnown("nope"));
            Assert.Equal("refused tunnel: Not built yet", _tools.Script("tunnel,10,10,20,10"));
            Assert.Equal("unknown tool nope", _tools.Script("nope,1,1"));
            Assert.Equal("refused reward-mayor: Granted at a population milestone", _tools.Script("reward-mayor,10,10"));
            Assert.Equal("refused zone-sea: " + CityTools.MsgCoastal, _tools.Script("zone-sea,5,5,8,8"));
            // Inventions wait for their year where the pace has them.
            _g.Sim.Inventions.AllAvailable = false;
            Assert.StartsWith("refused fusion: Not invented yet", _tools.Script("fusion,10,10"));

            // With 100 in funds, the coal price shows red after the hover and the build is refused
            // without charge.
            _g.Sim.Funds = 100;
            _tool = "coal";
            Frames(3);
            Assert.True(_tools.PriceRed);
            Assert.StartsWith("refused coal: " + CityTools.MsgFunds, _tools.Script("coal,10,10"));
            Assert.Equal(100, _g.Sim.Funds);

            // A granted reward is placed once and its tool put away.
            _g.Sim.Funds = 1_000_000;
            // Setting bit 0 grants the mayor's house, as the next answer shows.
            _g.Sim.Rewards.Granted |= 1;
            _tool = "reward-mayor";
            Assert.StartsWith("ok build MayorHouse", _tools.Script("reward-mayor,20,20"));
            Assert.Null(_tool);
        }

        [Fact]
        public void AGrantedArcologyIsPlacedForItsCostAndBulldozingItForgetsItsRecord()
        {
            Start();
            _g.Sim.Funds = 10_000_000;
            // Bit 4 of Granted is the one these tests set to allow arcologies.
            _g.Sim.Rewards.Granted |= 1 << 4;
            long funds = _g.Sim.Funds;
            // The 4x4 footprint is centred on the tile: its anchor is 19,22 and it grows east and north.
            Assert.StartsWith("ok arcology 0 19,22", _tools.Script("arco-0,20,20"));
            Assert.Equal(funds - _g.Sim.Rewards.ArcologyCost(0), _g.Sim.Funds);
            Assert.Equal(TileKind.Arcology, Kind(22, 19));
            ArcologyRecord record = Assert.Single(_g.Sim.Rewards.Arcologies);
            Assert.Equal(_g.Sim.Map.Index(19, 22), record.Anchor);
            Assert.Equal(0, record.Type);

            // Bulldozing one footprint tile clears the whole arcology and removes its record.
            Assert.StartsWith("ok bulldoze", _tools.Script("bulldoze,21,20"));
            Assert.Empty(_g.Sim.Rewards.Arcologies);
            Assert.Equal(TileKind.Empty, Kind(19, 22));
        }

        [Fact]
        public void AJunctionWhereARailLineRunsOverASubwayIsPlacedAndCountsAsRail()
        {
            Start();
            // The rail runs along row 30 and the subway down column 15, so they cross at 15,30.
            _tools.Script("rail,10,30,20,30");
            _tools.Script("subway,15,25,15,35");
            long funds = _g.Sim.Funds;
            Assert.Equal("ok junction 15,30, $" + _g.Data.Int("transport.subway_rail_junction.cost"), _tools.Script("junction,15,30"));
            Assert.Equal(funds - _g.Data.Int("transport.subway_rail_junction.cost"), _g.Sim.Funds);
            Assert.Equal(TileKind.SubwayRailJunction, Kind(15, 30));
            Assert.True(_g.Sim.Map.IsRailLike(_g.Sim.Map.Index(15, 30)));
        }

        [Fact]
        public void ArcologiesAndJunctionsAreRefusedWithTheReasonOnTheHudLine()
        {
            Start();
            _g.Sim.Funds = 10_000_000;
            _tools.Script("rail,10,30,20,30");
            _tools.Script("subway,30,25,30,35");
            long funds = _g.Sim.Funds;
            // Not granted yet: the rail's note.
            Assert.Equal("refused arco-0: Above 120,000 people", _tools.Script("arco-0,20,20"));
            Assert.Equal("Arcology A (industrial): Above 120,000 people", _tools.Note);
            // Granted, but each type waits for its invention.
            _g.Sim.Rewards.Granted |= 1 << 4;
            _g.Sim.Inventions.AllAvailable = false;
            Assert.StartsWith("refused arco-3: Not invented yet", _tools.Script("arco-3,20,20"));
            // Rail with no subway under it, and a subway under no rail.
            Assert.Equal("refused junction: " + CityTools.MsgJunction, _tools.Script("junction,12,30"));
            Assert.Equal("Subway to rail junction: " + CityTools.MsgJunction, _tools.Note);
            Assert.Equal("refused junction: " + CityTools.MsgJunction, _tools.Script("junction,30,30"));
            // Neither refusal charged anything nor created an arcology.
            Assert.Equal(funds, _g.Sim.Funds);
            Assert.Empty(_g.Sim.Rewards.Arcologies);
        }
    }
}
