using System.Text.RegularExpressions;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using UnityEngine;
using Xunit;

namespace CitySim.Tests.Streets
{
    /// <summary>The motorway harness over the lane model and the slip-road shapes, and the lane rules.</summary>
    [Collection("Game")]
    public class MotorwayNetTests
    {
        static int Moves(string counters, string what) => int.Parse(Regex.Match(counters, @"(\d+) " + what).Groups[1].Value);

        [Fact]
        public void MotorwayTestLaysBlocksSlipRoadsEdgeAndBridgeThatCarsDriveWithACleanAudit()
        {
            // A 20-tile lake east of the network for the bridge; 256 tiles for the west-edge rows.
            var c = new StreetCity(256, new[] { 150, 180, 169, 190 });
            // As the "motorwaytest" verb: lay, power the streets over the plot, build every chunk.
            string msg = CityMotorwayTest.Lay(c.G, 80, 80);
            c.Streets.ForcePower(0, 0, 255, 255, true);
            c.R.BuildAllNow();
            CityMotorways.Stats s = c.Motorways.Count();
            Assert.Equal(c.CountKind(TileKind.Highway), s.HighwayTiles);
            Assert.Equal(9, c.CountKind(TileKind.OnRamp));
            Assert.Equal(9, s.RampTiles);
            Assert.Contains("refused 0", msg);
            Assert.Contains("; bridge at tile 150,180", msg);
            Assert.Contains("; edge piece at tile 0,", msg);

            MotorwayNet.ClearCache();
            int n = c.Map.Size;
            for (int i = 0; i < n * n; i++) if (c.Map.Kind[i] == TileKind.Highway) c.Motorways.NetOf(i, out _);
            string audit = MotorwayNet.Audit();
            Assert.Matches(@"MWNET: [1-9]\d* block shapes, .* [1-9]\d* joins from slip roads, [1-9]\d* leaves to slip roads; faults 0$", audit);

            // Cars keep to the lanes: along straights and bends, turning in junctions, on and off the slip roads.
            CityVehicles.TestRate = 400f;
            try
            {
                CityVehicles veh = c.R.Vehicles;
                veh.SetOn(true, false);
                var cam = new GameObject("Camera").AddComponent<Camera>();
                cam.transform.position = new Vector3(c.G.X0 + 80f, 120f, c.G.Z1 - 80f);
                cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                c.G.HourOverride = 12f;
                veh.Warm(cam, 20f);
                string moves = veh.MotorwayCounters();
                foreach (string m in new[] { "straight", "along bend arcs", "turns in junction pieces", "joins from a slip road", "leaves to a slip road" })
                    Assert.True(Moves(moves, m) > 0, m + ": " + moves);
                Assert.Equal(0, Moves(moves, "changes of column"));
            }
            finally { CityVehicles.TestRate = 0f; }
        }

        [Fact]
        public void AtAJunctionOnlyTheOuterLaneTurnsLeftAndOnlyTheInnerLaneRight()
        {
            new StreetCity(64);   // loads the motorway dimensions
            MotorwayNet x = MotorwayNet.Get(15, 0);
            Assert.True(x.Junction);
            // Northbound enters the south-west cell: left (west) from lane 0 only, on north from every lane.
            Assert.True(x.Allowed(2, 0, 3, 0, false, false));
            Assert.False(x.Allowed(2, 0, 3, 2, false, false));
            for (int l = 0; l < 3; l++) Assert.True(x.Allowed(2, 0, 0, l, false, false));
            // ...and right (east) in the north-west cell from lane 2 only.
            Assert.True(x.Allowed(0, 0, 1, 2, false, false));
            Assert.False(x.Allowed(0, 0, 1, 0, false, false));
            // The left turn runs from the south edge to the west edge, keeping to the left.
            Vector2[] left = x.PathFor(2, 0, 3, 0, false, false);
            Assert.Equal(1f, left[0].y, 5);
            Assert.True(left[0].x < 0f);
            Assert.Equal(-1f, left[left.Length - 1].x, 5);
            // With no way straight on, the middle lane turns left too.
            MotorwayNet t = MotorwayNet.Get(7, 0);
            Assert.True(t.Allowed(3, 3, 2, 1, false, false));
            Assert.False(t.Allowed(3, 3, 2, 2, false, false));
        }

        [Fact]
        public void ASlipRoadJoinsAndLeavesTheOuterLaneOfItsCarriagewayAndItsFlowFollows()
        {
            new StreetCity(64);
            // A north-south straight with a slip road east of its north-east cell (contact side 1, idx 0).
            MotorwayNet net = MotorwayNet.Get(5, 1 << 2);
            Assert.True(net.CanEnterFromRamp(1, 3));
            Assert.False(net.CanEnterFromRamp(0, 1));
            Assert.Equal(1, net.LanesAt(1, 3, true));
            Assert.True(net.Allowed(1, 2, 1, 0, false, true));
            Assert.False(net.Allowed(1, 2, 1, 1, false, true));
            // 300 a hour come from the north, 100 from the slip road: the slip road's flow joins the
            // southbound carriageway, and a quarter of the northern flow (one of four routes) leaves.
            var in12 = new float[12]; var out16 = new float[16];
            in12[0] = 300f; in12[4 + 2] = 100f;
            net.CellRates(in12, out16);
            Assert.Equal(300f, out16[1 * 4 + 2], 3);
            Assert.Equal(100f, out16[1 * 4 + 3], 3);
            Assert.Equal(225f + 100f, out16[3 * 4 + 2], 3);
            Assert.Equal(0f, out16[2 * 4 + 0], 3);
        }

        [Fact]
        public void ASlipRoadTileIsCoveredOnceAndOpensToTheMotorwayMouthAndTheStreetsWidth()
        {
            new StreetCity(64);
            RampShape.Layers l = RampShape.Get(CityStreetShape.E | CityStreetShape.W, CityStreetShape.E);
            float area = 0f;
            foreach (var layer in new[] { l.Fill, l.Kerb, l.Road, l.Flare })
                for (int i = 0; i < layer.Idx.Length; i += 3)
                {
                    Vector2 a = layer.Pts[layer.Idx[i]], b = layer.Pts[layer.Idx[i + 1]], d = layer.Pts[layer.Idx[i + 2]];
                    area += ((b.x - a.x) * (d.y - a.y) - (d.x - a.x) * (b.y - a.y)) * 0.5f;
                }
            Assert.Equal(1f, area, 4);
            // Carriageway and flare reach the motorway edge over the mouth, the street edge over its width.
            float Reach(float edgeX)
            {
                float r = 0f;
                foreach (var layer in new[] { l.Road, l.Flare })
                    foreach (Vector2 p in layer.Pts) if (Mathf.Abs(p.x - edgeX) < 1e-5f) r = Mathf.Max(r, Mathf.Abs(p.y - 0.5f));
                return r;
            }
            Assert.Equal(MotorwayDims.MouthHalf, Reach(1f), 4);
            Assert.Equal(CityStreetShape.A, Reach(0f), 4);
            Assert.True(l.Mark.Idx.Length > 0);
        }
    }
}
