using System.Linq;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using UnityEngine;
using Xunit;

namespace CitySim.Tests.Streets
{
    /// <summary>The street layer through the street harnesses, and the rules its dressing rests on.</summary>
    [Collection("Game")]
    public class StreetLayerTests
    {
        static int Chunks(StreetCity c)
        {
            int n = c.Map.Size;
            return Enumerable.Range(0, n * n).Where(i => c.Map.Kind[i] == TileKind.Road || c.Map.Kind[i] == TileKind.MainRoad)
                .Select(i => i / n / 32 * 8 + i % n / 32).Distinct().Count();
        }

        [Fact]
        public void StreetTestStripsAreDrawnTileForTileWithTheirBandsFurnitureAndLight()
        {
            var c = new StreetCity(128);
            string msg = CityStreetTest.Lay(c.G, c.Streets, 64, 64);
            c.R.BuildAllNow();
            CityStreets.Stats s = c.Streets.Count();
            int roads = c.CountKind(TileKind.Road, TileKind.MainRoad);
            Assert.Contains(": " + roads + " road tiles", msg);
            Assert.Equal(roads, s.RoadTiles);
            Assert.Equal(Chunks(c), s.Chunks);
            // Every strip is powered, so every lamp throws a 24-triangle pool.
            Assert.True(s.Lamps > roads / 2 && s.Trees > 0);
            Assert.Equal(24 * s.Lamps, s.TrisPools);
            Assert.Contains("road tiles " + roads + ",", CityStreetTest.StatsText(c.Streets));
            Assert.Contains("low " + roads / 3 + ", middle " + roads / 3 + ", high " + roads / 3, c.Streets.LandValueSpread());

            // Low-value streets get every other lamp and no trees; high ones every lamp and tree.
            c.Streets.ClearForced(); c.Streets.ForceBand(0, 0, 127, 127, 0);
            c.R.BuildAllNow();
            CityStreets.Stats low = c.Streets.Count();
            c.Streets.ForceBand(0, 0, 127, 127, 2);
            c.R.BuildAllNow();
            CityStreets.Stats high = c.Streets.Count();
            Assert.Equal(0, low.Trees);
            Assert.True(high.Trees > s.Trees && high.Lamps > s.Lamps && s.Lamps > low.Lamps);
            // Unforced and unpowered (nothing in the city is), no lamp is lit.
            Assert.Equal(0, low.TrisPools);

            // Off, the layer leaves every tile to the grid and draws nothing.
            c.Streets.SetOn(false);
            c.R.BuildAllNow();
            Assert.False(c.Streets.Handles(c.Map.Kind.ToList().IndexOf(TileKind.Road)));
            Assert.Equal(0, c.Streets.Count().RoadTiles);
        }

        [Fact]
        public void MainTestRoadsAreDrawnWithTheirMarkingsAndPavementOffTheCarriageway()
        {
            var c = new StreetCity(128);
            string msg = CityStreetTest.LayMain(c.G, c.Streets, 64, 64);
            c.R.BuildAllNow();
            CityStreets.Stats s = c.Streets.Count();
            Assert.Contains("coal plant", msg);
            Assert.Equal(c.CountKind(TileKind.Road, TileKind.MainRoad), s.RoadTiles);
            Assert.Equal(Chunks(c), s.Chunks);
            Assert.True(c.CountKind(TileKind.MainRoad) > 0 && s.TrisDetail > 0 && s.Lamps > 0);

            // An east-west main road: its carriageway is no pavement; its edge is, one kerb step up.
            int n = c.Map.Size;
            int i = Enumerable.Range(0, n * n).First(k => c.Map.Kind[k] == TileKind.MainRoad && c.Map.Kind[k - 1] == TileKind.MainRoad
                && c.Map.Kind[k + 1] == TileKind.MainRoad && !c.Map.IsRoadLike(k - n) && !c.Map.IsRoadLike(k + n));
            float wx = c.G.X0 + i % n + 0.5f, wz = c.G.Z1 - i / n;
            Assert.False(c.Streets.PavementTop(wx, wz - 0.5f, out _));
            Assert.True(c.Streets.PavementTop(wx, wz - 0.03f, out float top));
            Assert.Equal(c.Streets.GroundAt(wx, wz - 0.03f) + CityStreets.PaveLift, top, 5);
        }

        [Fact]
        public void PlaneFollowsTheTileTriangleHoldingThePointOnASlopedTile()
        {
            // Not a plane: the two triangles either side of the x = y diagonal differ.
            var co = new CityStreets.Corners { Nw = 0f, Ne = 1f, Sw = 2f, Se = 1f };
            Assert.Equal(0.75f, CityStreets.Plane(co, 0, 0.75f, 0.25f), 5);
            Assert.Equal(1.25f, CityStreets.Plane(co, 1, 0.25f, 0.75f), 5);
            Assert.Equal(0.75f, CityStreets.PlaneAuto(co, 0.75f, 0.25f), 5);
            Assert.Equal(1.25f, CityStreets.PlaneAuto(co, 0.25f, 0.75f), 5);
            // They meet on the diagonal, and each triangle passes through its three corners.
            Assert.Equal(CityStreets.Plane(co, 0, 0.4f, 0.4f), CityStreets.Plane(co, 1, 0.4f, 0.4f), 5);
            Assert.Equal(1f, CityStreets.Plane(co, 0, 1f, 0f), 5);
            Assert.Equal(2f, CityStreets.Plane(co, 1, 0f, 1f), 5);
        }

        [Fact]
        public void AKeepClearSectorTakesTheLampAndTreeStandingInItOffTheKerb()
        {
            var c = new StreetCity(64);
            Assert.True(c.G.Sim.Apply(new LineCommand(10, 10, 30, 10, TileKind.Road)));
            c.Streets.ForceBand(0, 0, 63, 63, 2);
            c.R.BuildAllNow();
            CityStreets.Stats before = c.Streets.Count();
            // The north pavement of tile 20,10, from its centre line out over half a tile either way.
            var sector = new CityStreets.KeepClear
            {
                O = new Vector2(c.G.X0 + 20.5f, c.G.Z1 - 10.5f), F = new Vector2(0f, 1f), L = new Vector2(1f, 0f),
                U0 = -0.3f, U1 = 0.3f, S0 = 0f, S1 = 0.5f
            };
            ulong here = c.Streets.Salt(0, 0), beside = c.Streets.Salt(32, 0);
            Assert.True(c.Streets.SetKeepClear(7, sector));
            // Only the chunk under the sector is built again.
            Assert.NotEqual(here, c.Streets.Salt(0, 0));
            Assert.Equal(beside, c.Streets.Salt(32, 0));
            c.R.BuildAllNow();
            CityStreets.Stats kept = c.Streets.Count();
            Assert.Equal(before.Lamps - 1, kept.Lamps);
            Assert.Equal(before.Trees - 1, kept.Trees);
            // The same sector again changes nothing; dropping it brings the furniture back.
            here = c.Streets.Salt(0, 0);
            Assert.False(c.Streets.SetKeepClear(7, sector));
            Assert.Equal(here, c.Streets.Salt(0, 0));
            Assert.True(c.Streets.SetKeepClear(7, null));
            c.R.BuildAllNow();
            Assert.Equal(before.Lamps, c.Streets.Count().Lamps);
        }
    }
}
