// Skeleton: members only; issue 7 writes the body.
using System.Collections.Generic;
using UnityEngine;

namespace CitySim.CityPlay
{
    public sealed class CityMeshBuf
    {
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Color32> C = new List<Color32>();
        public readonly List<Vector2> UV = new List<Vector2>();
        public readonly List<int> T = new List<int>();

        public void Clear() { throw new System.NotImplementedException(); }
        public void Apply(Mesh m) { throw new System.NotImplementedException(); }
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 col) { throw new System.NotImplementedException(); }
    }
}
