using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CitySim.Buildings
{
    /// <summary>
    /// The foundation skirt under a building: a ring of side faces from the floor
    /// down to the sampled ground (or the floor, whichever is lower), less an
    /// extra depth, so a plot whose ground falls away does not leave the building
    /// floating.
    /// </summary>
    public static class FoundationMesh
    {
        /// <summary>Mesh of one footprint's skirt: four sides of side faces from
        /// the floor down below the sampled ground, with UVs on every face.
        /// size is the footprint.</summary>
        public static Mesh Build(RegionHeightField hf, float cx, float cz, float size, float floorY,
            float outset = 0.02f, float extraDepth = 0.05f, int samples = 36, bool natural = false)
        {
            // The outset puts the skirt just outside the footprint so its faces do not coincide
            // with the building's walls.
            float half = size / 2 + outset;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int side = 0; side < 4; side++)
            {
                // Each side has its own samples + 1 vertex pairs. The corners are duplicated,
                // which gives every side its own normals and its own UV start.
                int start = verts.Count;
                for (int i = 0; i <= samples; i++)
                {
                    float t = (float)i / samples;
                    float o = Mathf.Lerp(-half, half, t);
                    // The four cases walk the square's perimeter in one turning direction, so
                    // every side keeps the same winding.
                    Vector2 p = side switch
                    {
                        0 => new Vector2(cx + o, cz - half),
                        1 => new Vector2(cx + half, cz + o),
                        2 => new Vector2(cx - o, cz + half),
                        _ => new Vector2(cx - half, cz - o),
                    };
                    // The bottom never rises above the floor and always sits extraDepth lower:
                    // ground at 10.2 with the floor at 10.0 gives 9.95.
                    float bottom = Mathf.Min(hf.HeightAt(p.x, p.y, natural), floorY) - extraDepth;
                    verts.Add(new Vector3(p.x, floorY, p.y));
                    verts.Add(new Vector3(p.x, bottom, p.y));
                    // u = position along the side, v = depth below the floor x 16.
                    float uh = t * size;
                    uvs.Add(new Vector2(uh, 0));
                    uvs.Add(new Vector2(uh, (floorY - bottom) * 16f));
                    if (i > 0)
                    {
                        // Vertices alternate floor and bottom: a and b belong to the previous
                        // sample, c and d to this one.
                        int a = start + (i - 1) * 2, b = a + 1, c = a + 2, d = a + 3;
                        // outward-facing winding: the skirt is only seen from outside
                        tris.Add(a); tris.Add(c); tris.Add(b);
                        tris.Add(b); tris.Add(c); tris.Add(d);
                    }
                }
            }
            var mesh = new Mesh { name = "foundation" };
            // 16-bit indices address at most 65536 vertices. At 8 vertices per sample (2 × 4
            // sides), samples + 1 must stay at or under 8192; the default of 36 gives 296.
            mesh.indexFormat = IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The same skirt appended to a larger mesh's vertex and index lists. Same
        /// winding as <see cref="Build"/>, no UVs. Four vertices and six indices per
        /// segment, samples segments per side.
        /// </summary>
        public static void Append(List<Vector3> verts, List<int> tris, RegionHeightField hf,
            float cx, float cz, float size, float floorY, float outset = 0.02f,
            float extraDepth = 0.05f, int samples = 3, bool natural = false)
        {
            float half = size / 2 + outset;
            for (int side = 0; side < 4; side++)
            {
                // pb and pt carry the previous sample's floor and bottom vertices. They are set at
                // i = 0 and first used at i = 1.
                Vector3 pb = default, pt = default;
                for (int i = 0; i <= samples; i++)
                {
                    float o = Mathf.Lerp(-half, half, (float)i / samples);
                    Vector2 p = side switch
                    {
                        0 => new Vector2(cx + o, cz - half),
                        1 => new Vector2(cx + half, cz + o),
                        2 => new Vector2(cx - o, cz + half),
                        _ => new Vector2(cx - half, cz - o),
                    };
                    float bottom = Mathf.Min(hf.HeightAt(p.x, p.y, natural), floorY) - extraDepth;
                    var vb = new Vector3(p.x, floorY, p.y);
                    var vd = new Vector3(p.x, bottom, p.y);
                    if (i > 0)
                    {
                        // Each segment gets four fresh vertices, none shared, so the default 3
                        // samples give 48 vertices and 72 indices.
                        int a = verts.Count;
                        verts.Add(pb); verts.Add(pt); verts.Add(vb); verts.Add(vd);
                        // This matches Build's a, c, b and b, c, d, with pb, pt, vb and vd
                        // standing for a, b, c and d.
                        tris.Add(a); tris.Add(a + 2); tris.Add(a + 1);
                        tris.Add(a + 1); tris.Add(a + 2); tris.Add(a + 3);
                    }
                    pb = vb; pt = vd;
                }
            }
        }

        /// <summary>
        /// Opaque Lit stone material for the skirt.
        /// </summary>
        public static Material StoneMaterial()
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "foundation stone" };
            m.SetColor("_BaseColor", new Color(0.41f, 0.43f, 0.43f));
            m.SetFloat("_Smoothness", 0.12f);
            m.SetFloat("_Cull", 0f);
            return m;
        }
    }
}
