using System.Collections.Generic;
using UnityEngine;

namespace CitySim.CityPlay
{
    // One ground cut along a facade run: a frame (Origin, Along, In), depths D sampled at run
    // positions U, the far floor height at each sample and the near floor heights at both ends.
    public sealed class GroundCut
    {
        public int Owner;
        public Vector2 Origin, Along, In;
        public float[] U, D, FarFloorY;
        public float NearFloorY0, NearFloorY1;

        /// <summary>
        /// Gives the world point u along the run and s into it.
        /// </summary>
        public Vector2 WorldAt(float u, float s) => Origin + Along * u + In * s;

        // Piecewise-linear depth over the samples; a u off the sampled run gives 0.
        public float DepthAt(float u)
        {
            // Both ends are widened by 1e-6, so a u that rounds just past an end still reads a
            // depth. For example, with U = {0, 2, 4} and D = {0, 1, 3}, u = 3 gives 2.
            if (U == null || U.Length == 0 || u < U[0] - 1e-6f || u > U[U.Length - 1] + 1e-6f) return 0f;
            for (int k = 0; k + 1 < U.Length; k++)
                if (u <= U[k + 1] + 1e-6f)
                {
                    float span = U[k + 1] - U[k];
                    // A zero-length span is a vertical step, so the deeper side is taken.
                    return span < 1e-9f
                        ? Mathf.Max(D[k], D[k + 1])
                        : Mathf.Lerp(D[k], D[k + 1], Mathf.Clamp01((u - U[k]) / span));
                }
            // Reached only with a single sample, whose depth then applies.
            return D[D.Length - 1];
        }

        public bool SameAs(GroundCut o)
        {
            // U is read on both sides with no null check, so both cuts need their samples set. D
            // and FarFloorY are walked at U's length.
            if (o == null || Owner != o.Owner || U.Length != o.U.Length) return false;
            if (!Near(Origin.x, o.Origin.x) || !Near(Origin.y, o.Origin.y)
                || !Near(Along.x, o.Along.x) || !Near(Along.y, o.Along.y)
                || !Near(In.x, o.In.x) || !Near(In.y, o.In.y)) return false;
            if (!Near(NearFloorY0, o.NearFloorY0) || !Near(NearFloorY1, o.NearFloorY1)) return false;
            for (int k = 0; k < U.Length; k++)
                if (!Near(U[k], o.U[k]) || !Near(D[k], o.D[k]) || !Near(FarFloorY[k], o.FarFloorY[k])) return false;
            return true;
        }

        /// <summary>
        /// The tolerance is absolute (1e-6), not relative.
        /// </summary>
        private static bool Near(float a, float b) => System.Math.Abs(a - b) < 1e-6f;
    }

    // Growable mesh buffers that can be cut back to an earlier vertex and index count and written
    // into a Mesh.
    public sealed class FrontageBuf
    {
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<Vector4> T = new List<Vector4>();
        public readonly List<Vector4> L = new List<Vector4>();
        public readonly List<Vector2> UV = new List<Vector2>();
        public readonly List<Vector2> UV2 = new List<Vector2>();
        public readonly List<int> I = new List<int>();
        public int Count => V.Count;

        /// <summary>
        /// All six vertex lists must hold the same count. Counts above the current size leave the
        /// buffers unchanged.
        /// </summary>
        public void Truncate(int vertexCount, int indexCount)
        {
            int dv = V.Count - vertexCount;
            if (dv > 0) { V.RemoveRange(vertexCount, dv); N.RemoveRange(vertexCount, dv); T.RemoveRange(vertexCount, dv); L.RemoveRange(vertexCount, dv); UV.RemoveRange(vertexCount, dv); UV2.RemoveRange(vertexCount, dv); }
            int di = I.Count - indexCount;
            if (di > 0) I.RemoveRange(indexCount, di);
        }

        public void Clear() { V.Clear(); N.Clear(); T.Clear(); L.Clear(); UV.Clear(); UV2.Clear(); I.Clear(); }

        public void Apply(Mesh m)
        {
            // The mesh is cleared first, so an empty buffer leaves an empty mesh.
            m.Clear();
            if (V.Count == 0) return;
            // The index format is set before the vertices. Above 65000 vertices, 16-bit indices
            // could not address them all.
            m.indexFormat = V.Count > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            m.SetVertices(V); m.SetNormals(N); m.SetTangents(T);
            // L goes to UV channel 1 and UV2 to channel 2.
            m.SetUVs(0, UV); m.SetUVs(1, L); m.SetUVs(2, UV2);
            m.SetTriangles(I, 0);
            m.RecalculateBounds();
        }
    }
}
