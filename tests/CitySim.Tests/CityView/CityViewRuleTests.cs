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
        public void AMeshBufferOverSixteenBitIndicesWritesThirtyTwoBitOnes()
        {
            var b = new CityMeshBuf();
            var mesh = new Mesh();
            for (int q = 0; q < 16400; q++)
                b.Quad(new Vector3(q, 0, 0), new Vector3(q + 1, 0, 0), new Vector3(q + 1, 0, -1), new Vector3(q, 0, -1), new Color32(10, 20, 30, 255));
            b.Apply(mesh);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, mesh.indexFormat);
            Assert.Equal(65600, mesh.vertexCount);
            Assert.Equal(65599, mesh.triangles.Max());
            Assert.Equal(new Color32(10, 20, 30, 255), mesh.colors32[65599]);
            Assert.Equal(16400f, mesh.bounds.size.x);
            b.Clear();
            b.Quad(Vector3.zero, Vector3.right, Vector3.one, Vector3.up, Color.white);
            b.Apply(mesh);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt16, mesh.indexFormat);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.triangles);
        }
    }
}
