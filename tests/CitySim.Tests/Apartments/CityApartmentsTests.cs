using System.IO;
using CitySim.Buildings;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Region;
using UnityEngine;
using CitySim.Tests.Game;
using Xunit;

namespace CitySim.Tests.Apartments
{
    /// <summary>The dwelling-tower layer over a city founded as the game founds it, its towers placed as the
    /// simulation's growth completes them, and its chunks driven as the renderer drives them.</summary>
    [Collection("Game")]
    public class CityApartmentsTests
    {
        const float Clearance = 0.3f / 16f;

        /// <summary>A fresh world and a 64-tile city on flat ground (or ground rising along z by
        /// <paramref name="slope"/> levels a row), with the layer started.</summary>
        static CityGame City(out CityApartments apts, int slope = 0)
        {
            string persistent = Path.Combine(GameEnv.Root, "apartments");
            Directory.CreateDirectory(persistent);
            PlayerLoopRunner.Configure(new[] { "-datapath", Path.Combine(TestData.Root, "001_CitySim"), "-persistentdatapath", persistent });
            var t = new RegionTerrain(64, 64);
            for (int i = 0; i < t.Heights.Length; i++) t.Heights[i] = 10 + slope * (i / 65);
            var go = new GameObject("City game");
            CityGame g = CityGame.Create(go, RegionPlay.Preview(5), new RegionHeightField(t), 0, 1, 1, 64, "Test", 5);
            apts = go.AddComponent<CityApartments>();
            apts.Init(g);
            return g;
        }

        /// <summary>A finished dense residential tower of the level anchored on (ax, ay), as growth's Complete places it.</summary>
        static void Tower(CityMap m, int ax, int ay, int level, int variant, bool powered = true)
        {
            for (int dy = 0; dy < 2; dy++)
                for (int dx = 0; dx < 2; dx++) m.Zone[m.Index(ax + dx, ay - dy)] = ZoneCode.ResDense;
            m.PlaceBuilding(ax, ay, 2, TileKind.Developed, (byte)level, BuildingState.Normal, (byte)variant, setFlagMask: true);
            if (powered) m.Flags[m.Index(ax, ay)] |= TileFlags.Powered;
        }

        /// <summary>Every 32-tile chunk, as the renderer builds it: each tower anchor handed to Add.</summary>
        static void Build(CityGame g, CityApartments a, bool visible = true)
        {
            CityMap m = g.Sim.Map;
            int n = m.Size / 32;
            for (int cy = 0; cy < n; cy++)
                for (int cx = 0; cx < n; cx++)
                {
                    int chunk = cy * n + cx;
                    a.Begin(chunk);
                    for (int y = cy * 32; y < cy * 32 + 32; y++)
                        for (int x = cx * 32; x < cx * 32 + 32; x++)
                            if (ApartmentModels.IsApartment(m, m.Index(x, y))) a.Add(chunk, x, y);
                    a.End(chunk, visible);
                }
        }

        /// <summary>Four lowrise towers (tiers low to high), two highrise ones in a cluster, and a lowrise one far off.</summary>
        static CityGame Grown(out CityApartments apts, int slope = 0)
        {
            CityGame g = City(out apts, slope);
            CityMap m = g.Sim.Map;
            Tower(m, 10, 11, 2, 0); Tower(m, 12, 11, 2, 5); Tower(m, 14, 11, 2, 9, powered: false);
            Tower(m, 10, 14, 3, 1); Tower(m, 12, 14, 3, 10);
            Tower(m, 50, 50, 2, 1);
            // A level-1 house and an abandoned tower are not the layer's.
            m.PlaceBuilding(20, 20, 1, TileKind.Developed, 1, BuildingState.Normal, 0, setFlagMask: true);
            Tower(m, 30, 30, 3, 0);
            m.State[m.Index(30, 30)] = BuildingState.Abandoned;
            Build(g, apts);
            return g;
        }

        /// <summary>A camera looking straight down from height above the ground at (x, z).</summary>
        static Camera Above(CityGame g, float x, float z, float height)
        {
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.transform.SetPositionAndRotation(new Vector3(x, g.Field.HeightAt(x, z) + height, z), Quaternion.Euler(90f, 0f, 0f));
            return cam;
        }

        /// <summary>The world point over the middle of tile (x, y).</summary>
        static Vector3 Over(CityGame g, int x, int y) { return new Vector3(g.X0 + x + 0.5f, 0f, g.Z1 - y - 0.5f); }

        [Fact]
        public void GrownTowersAreCountedDrawnAndDescribed()
        {
            CityGame g = Grown(out CityApartments apts);
            Assert.True(apts.Active);
            Assert.Same(apts, g.Apartments);
            Assert.Equal(6, apts.Count);

            // Seen from close above the cluster, its five towers draw at LOD0 and the far one is off screen.
            apts.Draw(Above(g, g.X0 + 13f, g.Z1 - 12.5f, 9f), null);
            Assert.Equal(new[] { 1, 5, 0, 0 }, apts.Census);
            Assert.Equal(5, apts.DrawCalls);   // one per design: the three lowrise tiers, the highrise low and high

            string s = apts.Summary();
            Assert.StartsWith("6 apartment towers standing (lowrise L2 4, highrise L3 2; low 3, medium 1, high 2), 0 abandoned, 1 unpowered; plot entrance", s);
            Assert.Contains("natural level 6", s);
            Assert.Contains("\"verdict\": \"" + ApartmentPadState.NaturalLevel + "\"", s);
            // The densest spot is a tower of the cluster: the first one, centred on its block's shared corner.
            Vector3 spot = apts.DenseSpot();
            Assert.Equal((g.X0 + 11f, g.Z1 - 11f), (spot.x, spot.z));
        }

        [Fact]
        public void TheQueryToolsPickFindsTheTowersAnchorTile()
        {
            CityGame g = Grown(out _);
            // Straight down onto the highrise block's north-east tile: the tower, reported by its anchor.
            Vector3 top = Over(g, 13, 13) + Vector3.up * 50f;
            Assert.True(g.Pick(new Ray(top, Vector3.down), out int x, out int y));
            Assert.Equal((12, 14), (x, y));
            // Beside it, bare ground is its own tile.
            Assert.True(g.Pick(new Ray(Over(g, 16, 14) + Vector3.up * 50f, Vector3.down), out x, out y));
            Assert.Equal((16, 14), (x, y));
        }

        [Fact]
        public void TheRendererPlacesTheGrownTowersAndTheQueryToolsPickFindsThem()
        {
            // The city as StartCityPlay opens it: the renderer starts the layer and builds every chunk.
            var c = new CitySim.Tests.Streets.StreetCity(64);
            Tower(c.Map, 10, 11, 2, 0);
            Tower(c.Map, 40, 41, 3, 1);
            c.R.BuildAllNow();
            CityApartments apts = c.R.Apartments;
            Assert.Same(apts, c.G.Apartments);
            Assert.Equal(2, apts.Count);
            Assert.StartsWith("2 apartment towers standing (lowrise L2 1, highrise L3 1;", apts.Summary());
            Assert.True(c.G.Pick(new Ray(Over(c.G, 41, 40) + Vector3.up * 50f, Vector3.down), out int x, out int y));
            Assert.Equal((40, 41), (x, y));
        }

        [Fact]
        public void SetAllStatesChangesWhatTheLayerReports()
        {
            CityGame g = Grown(out CityApartments apts);
            apts.SetAllStates(1f, 0f);
            Assert.Contains("), 6 abandoned, 6 unpowered;", apts.Summary());
            apts.SetAllStates(0f, 1f);
            Assert.Contains("), 0 abandoned, 0 unpowered;", apts.Summary());
            apts.SetMixedStates();
            Assert.DoesNotContain("), 0 abandoned, 0 unpowered;", apts.Summary());
            // Every tower is still drawn, whatever its state.
            apts.Draw(Above(g, g.X0 + 32f, g.Z1 - 32f, 60f), null);
            Assert.Equal(6, apts.Census[1] + apts.Census[2] + apts.Census[3]);
        }

        [Fact]
        public void WithDisabledSetNothingIsPlaced()
        {
            CityApartments.Disabled = true;
            try
            {
                CityGame g = Grown(out CityApartments apts);
                Assert.False(apts.Active);
                Assert.Null(g.Apartments);
                Assert.Equal(0, apts.Count);
                Assert.True(g.Pick(new Ray(Over(g, 13, 13) + Vector3.up * 50f, Vector3.down), out int x, out int y));
                Assert.Equal((13, 13), (x, y));
            }
            finally { CityApartments.Disabled = false; }
        }

        [Fact]
        public void TheLevelPicksTheDesignAndTheMapsChangesReachTheLayerOnlyInVisibleChunks()
        {
            CityGame g = Grown(out CityApartments apts);
            CityMap m = g.Sim.Map;
            // The far lowrise tower grows to a highrise one; the cluster's first tower is cleared.
            m.PlaceBuilding(50, 50, 2, TileKind.Developed, 3, BuildingState.Normal, 1, setFlagMask: true);
            m.ClearBuilding(10, 11);
            // A level 1.5 tiles over the far block's ground: above the lowrise roof, below the highrise one.
            var past = new Ray(new Vector3(g.X0 + 51f, g.Field.HeightAt(g.X0 + 51f, g.Z1 - 50f) + 1.5f, g.Z1 - 56f), Vector3.forward);
            Assert.False(apts.PickTile(past, out int x, out int y, out _));
            Build(g, apts, visible: false);
            Assert.Equal(6, apts.Count);
            Build(g, apts);
            Assert.StartsWith("5 apartment towers standing (lowrise L2 2, highrise L3 3;", apts.Summary());
            PlayerLoopRunner.Step();   // the frame's end, where the dropped collider goes
            // The cleared block's north-east tile picks as ground; the grown tower takes the ray.
            Assert.True(g.Pick(new Ray(Over(g, 11, 10) + Vector3.up * 50f, Vector3.down), out x, out y));
            Assert.Equal((11, 10), (x, y));
            Assert.True(apts.PickTile(past, out x, out y, out _));
            Assert.Equal((50, 50), (x, y));
        }

        [Fact]
        public void TheLodFollowsTheScreenHeightAndTheFrustumCulls()
        {
            CityGame g = Grown(out CityApartments apts);
            float fx = g.X0 + 51f, fz = g.Z1 - 50f;
            // Over the far lowrise tower: 1.875 units at a 60 degree view are 0.15 of the screen at 10.8
            // units, 0.06 at 27 and 0.008 at 203. From 120 up the whole city is in view.
            apts.Draw(Above(g, fx, fz, 8f), null);
            Assert.Equal(new[] { 5, 1, 0, 0 }, apts.Census);
            apts.Draw(Above(g, fx, fz, 20f), null);
            Assert.Equal(new[] { 5, 0, 1, 0 }, apts.Census);
            apts.Draw(Above(g, fx, fz, 120f), null);
            Assert.Equal(new[] { 0, 0, 0, 6 }, apts.Census);
            apts.Draw(Above(g, fx, fz, 400f), null);
            Assert.Equal(new[] { 6, 0, 0, 0 }, apts.Census);
            // Looking up, nothing is in view and nothing is submitted.
            var up = Above(g, fx, fz, 5f);
            up.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            apts.Draw(up, null);
            Assert.Equal(new[] { 6, 0, 0, 0 }, apts.Census);
            Assert.Equal(0, apts.DrawCalls);
        }

        [Fact]
        public void ThePlotMatchSetsTheFloorOnTheMeanGroundOrAtTheEntranceAfterATerrainChange()
        {
            CityGame g = City(out CityApartments apts, slope: 1);
            Tower(g.Sim.Map, 20, 21, 2, 0);
            // No road: the tower faces south (world -z), its entrance 1.25 tiles out from the block's centre.
            float cx = g.X0 + 21f, cz = g.Z1 - 21f;
            CityApartments.PlotOverride = 0;
            try
            {
                apts.Begin(0);
                float mean = apts.Add(0, 20, 21);
                CityApartments.PlotOverride = 1;
                Assert.Equal(mean, apts.Add(0, 20, 21));   // the fit holds until the terrain changes
                apts.TerrainChanged();
                float entrance = apts.Add(0, 20, 21);
                Assert.Equal(g.Field.HeightAt(cx, cz - 1.25f) + Clearance, entrance, 4);
                Assert.NotEqual(mean, entrance, 2);
                Assert.Contains("plot entrance", apts.Summary());
            }
            finally { CityApartments.PlotOverride = -1; }
        }
    }
}
