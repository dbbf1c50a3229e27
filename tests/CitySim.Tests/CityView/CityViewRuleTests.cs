/*
 * Checks two rules the city view relies on: finding a building's whole rectangle from any tile it
 * covers, and mesh buffers that pick a 16- or 32-bit index width from the vertex count.
 */
using System.Linq;
using CitySim.CityPlay;
using CitySim.Simulation.Cities;
using CitySim.Tests.Simulation;
using UnityEngine;
using Xunit;

namespace CitySim.Tests.CityView
{
    /// <summary>The rules the view rests on.</summary>
    [Collection("Game")]
    public class CityViewRuleTests
    {
        [Fact]
        public void FootprintIsTheWholeBuildingFromAnyOfItsTiles()
        {
            City c = TestCity.Found();
            Assert.True(c.Apply(new BuildCommand(TileKind.PoliceStation, 20, 20)));
            // Footprint gives the station's side at 20,20, its bottom-left tile; with f = 3, for
            // example, the loops visit x 20 to 22 and y 18 to 20.
            int f = c.Map.Footprint[c.Map.Index(20, 20)];
            Assert.True(f > 1);
            for (int y = 20 - f + 1; y <= 20; y++)
                for (int x = 20; x < 20 + f; x++)
                {
                    CityInfoPreview.Footprint(c.Map, x, y, out int x0, out int y0, out int x1, out int y1);
                    Assert.Equal((20, 21 - f, 19 + f, 20), (x0, y0, x1, y1));
                }
            // An airport part is Footprint wide and Variant deep; a single tile is itself.
            c.Map.PlaceRect(40, 40, 4, 2, TileKind.AirportPart, 1);
            CityInfoPreview.Footprint(c.Map, 43, 39, out int a0, out int b0, out int a1, out int b1);
            Assert.Equal((40, 39, 43, 40), (a0, b0, a1, b1));
            // A tile with no building returns a one-tile rectangle of itself.
            CityInfoPreview.Footprint(c.Map, 5, 6, out a0, out b0, out a1, out b1);
            Assert.Equal((5, 6, 5, 6), (a0, b0, a1, b1));
        }

        [Fact]
        public void AMeshBufferOverSixteenBitIndicesWritesThirtyTwoBitOnes()
        {
            var b = new CityMeshBuf();
            var mesh = new Mesh();
            // 16400 quads make 65600 vertices, more than a 16-bit index can address, so the top
            // index is 65599.
            for (int q = 0; q < 16400; q++)
                b.Quad(new Vector3(q, 0, 0), new Vector3(q + 1, 0, 0), new Vector3(q + 1, 0, -1), new Vector3(q, 0, -1), new Color32(10, 20, 30, 255));
            b.Apply(mesh);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, mesh.indexFormat);
            Assert.Equal(65599, mesh.triangles.Max());
            // After Clear a single quad fits 16-bit again, and each quad is the two triangles
            // 0,1,2 and 0,2,3.
            b.Clear();
            b.Quad(Vector3.zero, Vector3.right, Vector3.one, Vector3.up, Color.white);
            b.Apply(mesh);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt16, mesh.indexFormat);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.triangles);
        }
    }
}
