using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.Buildings
{
    /// <summary>Growable mesh buffer for building levelled house terrain meshes.</summary>
    public sealed class LevelledMeshBuf
    {
        public readonly List<Vector3> V = new();
        public readonly List<Vector3> N = new();
        public readonly List<int> I = new();

        /// <summary>Adds one triangle, wound so that its face normal points along n.</summary>
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector3 n)
        {
            // Flip the winding when the face normal opposes n.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) < 0f)
            {
                (b, c) = (c, b);
            }

            // Every triangle takes three fresh vertices with the same normal n, so no vertices are
            // shared and shading is flat.
            int bIdx = V.Count;
            V.Add(a); V.Add(b); V.Add(c);
            N.Add(n); N.Add(n); N.Add(n);
            I.Add(bIdx); I.Add(bIdx + 1); I.Add(bIdx + 2);
        }

        /// <summary>Adds two triangles covering a quad (a → b → c → d → a winding).</summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n)
        {
            // Both halves go through Tri, so each half's winding is corrected independently.
            Tri(a, b, c, n);
            Tri(a, c, d, n);
        }

        /// <summary>Finalises the buffer into a Unity Mesh (units ÷ T gives metres).</summary>
        public Mesh ToMesh(string name)
        {
            var verts = new Vector3[V.Count];
            // Positions are stored in units and divided by T (16) here to give metres.
            for (int i = 0; i < verts.Length; i++)
                verts[i] = V[i] / LevelledPlotMath.T;

            var mesh = new Mesh
            {
                name        = name,
                indexFormat = IndexFormat.UInt32,
            };
            mesh.SetVertices(verts);
            mesh.SetNormals(N);
            mesh.SetTriangles(I, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// This counts triangles, not vertices.
        /// </summary>
        public int Count => I.Count / 3;
    }
}
