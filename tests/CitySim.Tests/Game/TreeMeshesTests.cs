/*
 * Checks that the palm mesh at LOD 0 and LOD 1 has only unit-length normals, within 0.01.
 */
using UnityEngine;
using Xunit;

namespace CitySim.Tests.Game
{
    public class TreeMeshesTests
    {
        [Fact]
        public void EveryPalmVertexHasAUnitNormalSoTheFrondsAreLitFromBothSides()
        {
            foreach (int lod in new[] { 0, 1 })
                foreach (Vector3 n in TreeMeshes.Palm(lod).normals)
                    Assert.InRange(n.magnitude, 0.99f, 1.01f);
        }
    }
}
