using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.CityPlay
{
    /// <summary>
    /// A growable vertex-colour mesh: positions, colours, uv and triangle indices kept side by side
    /// and written into a Mesh in one go. Every vertex needs its colour and uv, so the lists stay the
    /// same length.
    /// </summary>
    public sealed class CityMeshBuf
    {
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Color32> C = new List<Color32>();
        public readonly List<Vector2> UV = new List<Vector2>();
        public readonly List<int> T = new List<int>();

        public void Clear() { V.Clear(); C.Clear(); UV.Clear(); T.Clear(); }

        /// <summary>Replaces the mesh's contents with the buffer; an empty buffer leaves it empty.</summary>
        public void Apply(Mesh m)
        {
            m.Clear();
            if (V.Count == 0) return;
            // 16-bit indices reach vertex 65535 at most; a larger buffer needs 32-bit ones. The format
            // is set before the vertices, as the engine wants.
            m.indexFormat = V.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            m.SetVertices(V);
            m.SetColors(C);
            m.SetUVs(0, UV);
            m.SetTriangles(T, 0, false);
            m.RecalculateBounds();
        }

        /// <summary>One flat-coloured quad a, b, c, d (in winding order) as two triangles, uv zero.</summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color32 col)
        {
            int v = V.Count;
            V.Add(a); V.Add(b); V.Add(c); V.Add(d);
            for (int k = 0; k < 4; k++) { C.Add(col); UV.Add(Vector2.zero); }
            T.Add(v); T.Add(v + 1); T.Add(v + 2);
            T.Add(v); T.Add(v + 2); T.Add(v + 3);
        }
    }
}
