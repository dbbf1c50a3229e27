/*
 * Builds low-poly, vertex-coloured tree meshes for broadleaf, palm and conifer trees at LOD 0, LOD
 * 1 or a coarsest level for any other value. Each public builder creates a fresh MeshBuilder,
 * appends primitives (trunk rings, tubes, fronds, cones, noisy icosphere blobs) into its vertex,
 * colour and index lists, then calls ToMesh once to produce the Unity Mesh. Vertex alpha carries a
 * baked darkness term. Blob vertices also record a shade factor that ToMesh writes into UV0.x,
 * with 1 for every other vertex. Blob displacement comes from Noise3, a smoothed value noise over
 * the integer hash H, so a given seed always gives the same crown shape.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CitySim
{
    /// <summary>Hand-modelled meshes for biome trees. Low-poly, vertex-coloured,
    /// AO baked into vertex alpha at build time. Each builder returns up to
    /// three LODs.</summary>
    public static class TreeMeshes
    {
        static readonly Color Bark = new Color(0.25f, 0.17f, 0.11f);
        static readonly Color Leaf = new Color(0.10f, 0.22f, 0.06f);
        /// <summary>
        /// Needle colours conifer variant 0; other conifer variants use an inline colour chosen in
        /// Conifer.
        /// </summary>
        static readonly Color Needle = new Color(0.035f, 0.115f, 0.05f);
        static readonly Color LeafOak = new Color(0.10f, 0.22f, 0.06f);
        static readonly Color LeafBeech = new Color(0.14f, 0.26f, 0.07f);
        static readonly Color LeafBirch = new Color(0.18f, 0.30f, 0.10f);

        public static Mesh Broadleaf(int lod, int variant = 0)
        {
            var b = new MeshBuilder();
            // Variant 1 picks beech values, 0 picks oak, and any other value falls to the third
            // choice in this and the following selections, e.g. variant 2 gives trunk 1.3, blob
            // radius 0.52, crown height 2.0 and widen 1.25.
            Color leaf = variant == 1 ? LeafBeech : variant == 0 ? LeafOak : LeafBirch;
            // Size scale is in the builder (then baked into the mesh) rather than
            // in Scatter transforms.
            float trunkH = variant == 1 ? 1.2f : variant == 0 ? 0.8f : 1.3f;
            float blobR = variant == 1 ? 0.78f : variant == 0 ? 0.95f : 0.52f;
            float crown = variant == 1 ? 2.05f : variant == 0 ? 1.55f : 2.0f;
            // widen is passed as Blob's squash, which scales only the vertical axis, so 1.25 makes
            // the crown taller without widening it.
            float widen = variant == 2 ? 1.25f : 1.0f;
            // Only LOD 0 and 1 get a trunk (6 or 4 sides); coarser LODs are crown only.
            if (lod <= 1)
                b.Trunk(trunkH, 0.07f, 0.045f, lod == 0 ? 6 : 4, Bark);

            if (lod == 0)
            {
                // Four overlapping lobes shaping one crown.
                b.Blob(new Vector3(0f, crown, 0f), blobR * 0.82f, 1, 11 + variant * 7, leaf, 1.0f, widen);
                // The side lobes sit lower than the main lobe and are offset around it, and each
                // uses its own seed so their noise bumps differ.
                b.Blob(new Vector3(blobR * 0.45f, crown - 0.30f, blobR * 0.15f), blobR * 0.55f, 1, 23 + variant, leaf, 0.95f, widen);
                b.Blob(new Vector3(-blobR * 0.42f, crown - 0.25f, -blobR * 0.20f), blobR * 0.57f, 1, 37 + variant, leaf, 0.95f, widen);
                b.Blob(new Vector3(0.05f, crown - 0.45f, -blobR * 0.48f), blobR * 0.50f, 1, 51 + variant, leaf, 0.90f, widen);
            }
            else if (lod == 1)
            {
                // One unsubdivided blob in place of the lobes.
                b.Blob(new Vector3(0f, crown - 0.1f, 0f), blobR * 1.05f, 0, 11 + variant * 7, leaf, 1.0f, widen);
            }
            else
            {
                // Same single blob as LOD 1; the difference is that no trunk was added above.
                b.Blob(new Vector3(0f, crown - 0.1f, 0f), blobR * 1.05f, 0, 11 + variant * 7, leaf, 1.0f, widen, tiny: true);
            }
            return b.ToMesh("Broadleaf" + variant + " LOD" + lod);
        }

        // -- Palm: curved trunk + radial frond blades -----------------------
        static readonly Color Frond = new Color(0.16f, 0.40f, 0.12f);
        static readonly Color PalmBark = new Color(0.42f, 0.33f, 0.22f);

        public static Mesh Palm(int lod)
        {
            var b = new MeshBuilder();
            // LOD 0 uses 7 trunk segments with 6 sides, and every other LOD uses 4 and 4.
            int segs = lod == 0 ? 7 : 4;
            int sides = lod == 0 ? 6 : 4;
            // Curving trunk: each segment leans further, scrunched at the base.
            for (int i = 0; i < segs; i++)
            {
                float t0 = i / (float)segs, t1 = (i + 1) / (float)segs;
                // x grows with t squared, so the lean steepens toward the top; at t = 1 the point
                // is (0.35, 2.2, 0), the same point as the crown below.
                Vector3 a = new Vector3(t0 * t0 * 0.35f, t0 * 2.2f, 0f);
                Vector3 c = new Vector3(t1 * t1 * 0.35f, t1 * 2.2f, 0f);
                // The radius tapers linearly from 0.075 at the base to 0.075 × 0.55 ≈ 0.041 at the
                // top.
                float r0 = 0.075f * (1f - t0 * 0.45f), r1 = 0.075f * (1f - t1 * 0.45f);
                // The AO alpha rises with height, e.g. 0.6 for the first segment and 0.6 + 0.4 ×
                // 6/7 ≈ 0.94 for the last at LOD 0.
                b.Tube(a, c, r0, r1, sides, PalmBark, 0.6f + 0.4f * t0);
            }
            // The fronds start from the top of the curved trunk so they attach to its tip.
            Vector3 crown = new Vector3(0.35f, 2.2f, 0f);
            int n = lod == 0 ? 9 : 5;
            for (int i = 0; i < n; i++)
            {
                // Fronds are evenly spaced around the crown, rotated by 0.3 rad.
                float ang = i / (float)n * Mathf.PI * 2f + 0.3f;
                // Brightness cycles 0.9, 1.0, 1.1 as i % 3 goes 0, 1, 2, so neighbouring fronds
                // differ in tone.
                b.Frond(crown, ang, lod == 0 ? 1.25f : 1.1f, lod == 0 ? 6 : 3, Frond, 0.9f + 0.2f * (i % 3) / 2f);
            }
            return b.ToMesh("Palm LOD" + lod);
        }

        // -- Conifer: stacked flattened cones -------------------------------

        public static Mesh Conifer(int lod, int variant = 0)
        {
            var b = new MeshBuilder();
            // Non-zero variants are shorter (0.8 × heights) but wider (1.3 × radii).
            float scale = variant == 0 ? 1f : 0.8f;
            float cap = variant == 0 ? 1f : 1.3f;
            Color c = variant == 0 ? Needle : new Color(0.06f, 0.20f, 0.09f);
            if (lod <= 1)
                b.Trunk(0.5f * scale, 0.06f, 0.04f, lod == 0 ? 6 : 4, Bark);
            if (lod == 0)
            {
                // The five tiers are each 0.75 × scale tall but start only about 0.5 apart, so
                // they overlap; radii shrink toward the top.
                float[] ys = { 0.45f, 0.95f, 1.45f, 1.9f, 2.3f };
                float[] rs = { 0.75f, 0.62f, 0.50f, 0.36f, 0.22f };
                for (int i = 0; i < ys.Length; i++)
                    b.Cone(new Vector3(0f, ys[i] * scale, 0f), rs[i] * cap, 0.75f * scale, 8, c);
            }
            else if (lod == 1)
            {
                // Two tiers in place of five.
                b.Cone(new Vector3(0f, 0.5f * scale, 0f), 0.72f * cap, 1.30f * scale, 6, c);
                b.Cone(new Vector3(0f, 1.5f * scale, 0f), 0.45f * cap, 1.20f * scale, 6, c);
            }
            else
                b.Cone(new Vector3(0f, 0.3f * scale, 0f), 0.7f * cap, 2.4f * scale, 4, c);
            return b.ToMesh("Conifer" + variant + " LOD" + lod);
        }

        // -- low-poly mesh builder ------------------------------------------

        sealed class MeshBuilder
        {
            /// <summary>
            /// _v and _c are parallel lists: every primitive adds exactly one colour per vertex, so
            /// index i in both refers to the same vertex.
            /// </summary>
            readonly List<Vector3> _v = new List<Vector3>();
            readonly List<Color> _c = new List<Color>();
            /// <summary>
            /// Triangle indices are absolute into _v, which is why each primitive records the
            /// current vertex count before adding vertices.
            /// </summary>
            readonly List<int> _t = new List<int>();
            // Per-vertex shade, captured in Blob and carried through to UV0.x by
            // ToMesh.
            readonly Dictionary<int, float> _shade = new Dictionary<int, float>();

            /// <summary>Open tapered trunk with the given number of sides,
            /// darker at the base.</summary>
            public void Trunk(float height, float r0, float r1, int sides, Color color)
            {
                int baseIdx = _v.Count;
                for (int ring = 0; ring < 2; ring++)
                for (int s = 0; s < sides; s++)
                {
                    float a = s / (float)sides * Mathf.PI * 2f;
                    float r = ring == 0 ? r0 : r1;
                    // Ring 0 lies at y = 0 with radius r0 and ring 1 at the given height with
                    // radius r1; each ring holds exactly `sides` vertices.
                    _v.Add(new Vector3(Mathf.Cos(a) * r, ring * height, Mathf.Sin(a) * r));
                    // Base vertices get alpha 0.55 and top vertices 0.85.
                    _c.Add(new Color(color.r, color.g, color.b, ring == 0 ? 0.55f : 0.85f));
                }
                for (int s = 0; s < sides; s++)
                {
                    // Because the rings are stored consecutively, the vertex above i0 is i0 +
                    // sides; the modulo closes the loop, e.g. sides 4, baseIdx 0, s 3 gives i0 3,
                    // i1 0, i2 7, i3 4.
                    int i0 = baseIdx + s, i1 = baseIdx + (s + 1) % sides, i2 = i0 + sides, i3 = i1 + sides;
                    // Two triangles per side quad; no caps are added, so the tube stays open.
                    _t.Add(i0); _t.Add(i2); _t.Add(i1);
                    _t.Add(i1); _t.Add(i2); _t.Add(i3);
                }
            }

            /// <summary>
            /// Same ring layout as Trunk, but the rings are centred on a and c and stay horizontal
            /// even when the segment leans, and both rings share one AO alpha.
            /// </summary>
            public void Tube(Vector3 a, Vector3 c, float r0, float r1, int sides, Color color, float ao)
            {
                int baseIdx = _v.Count;
                for (int ring = 0; ring < 2; ring++)
                for (int s = 0; s < sides; s++)
                {
                    float ang = s / (float)sides * Mathf.PI * 2f;
                    float r = ring == 0 ? r0 : r1;
                    Vector3 o = ring == 0 ? a : c;
                    _v.Add(o + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r));
                    _c.Add(new Color(color.r, color.g, color.b, ao));
                }
                for (int s = 0; s < sides; s++)
                {
                    int i0 = baseIdx + s, i1 = baseIdx + (s + 1) % sides, i2 = i0 + sides, i3 = i1 + sides;
                    _t.Add(i0); _t.Add(i2); _t.Add(i1);
                    _t.Add(i1); _t.Add(i2); _t.Add(i3);
                }
            }

            /// <summary>One palm frond: a triangular-profile blade along an arc
            /// that droops toward the tip, double-sided.</summary>
            public void Frond(Vector3 origin, float angle, float length, int steps, Color color, float bright)
            {
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // side is dir rotated 90 degrees in the horizontal plane, giving the blade's width
                // direction.
                Vector3 side = new Vector3(-dir.z, 0f, dir.x);
                int baseIdx = _v.Count;
                for (int i = 0; i <= steps; i++)
                {
                    float t = i / (float)steps;
                    // Droop: arc rises briefly, then the tip falls.
                    float y = Mathf.Sin(t * Mathf.PI * 0.9f) * 0.35f - t * t * 0.55f;
                    // The width is 0.02 at both ends and peaks at 0.18 at mid-length.
                    float width = Mathf.Sin(t * Mathf.PI) * 0.16f + 0.02f;
                    Vector3 spine = origin + dir * (t * length) + Vector3.up * y;
                    float shade = bright * (0.75f + 0.35f * t);
                    // Each step adds three vertices: two edges set 0.03 below the spine, giving a
                    // shallow V cross-section, and the spine between them, which is 10% brighter
                    // with full alpha.
                    _v.Add(spine - side * width - Vector3.up * 0.03f);
                    _c.Add(new Color(color.r * shade, color.g * shade, color.b * shade, 0.85f));
                    _v.Add(spine);
                    _c.Add(new Color(color.r * shade * 1.1f, color.g * shade * 1.1f, color.b * shade * 1.1f, 1f));
                    _v.Add(spine + side * width - Vector3.up * 0.03f);
                    _c.Add(new Color(color.r * shade, color.g * shade, color.b * shade, 0.85f));
                }
                // dup is 3 × (steps + 1), the number of vertices in one side of the blade.
                int dup = _v.Count - baseIdx;
                for (int k = 0; k < dup; k++)
                {
                    // Each vertex is copied so the back faces have their own vertices;
                    // RecalculateNormals then gives each side its own normals.
                    _v.Add(_v[baseIdx + k]);
                    _c.Add(_c[baseIdx + k]);
                }
                for (int i = 0; i < steps; i++)
                {
                    int s0 = baseIdx + i * 3;
                    int r0 = s0 + dup;
                    // Four triangles join row i (s0..s0+2) to row i+1 (s0+3..s0+5) on the front
                    // copy.
                    _t.AddRange(new int[] { s0, s0 + 3, s0 + 1, s0 + 1, s0 + 3, s0 + 4, s0 + 1, s0 + 4, s0 + 2, s0 + 2, s0 + 4, s0 + 5 });
                    // The same quads on the duplicate copy with reversed winding form the back
                    // face.
                    _t.AddRange(new int[] { r0, r0 + 1, r0 + 3, r0 + 1, r0 + 4, r0 + 3, r0 + 1, r0 + 2, r0 + 4, r0 + 2, r0 + 5, r0 + 4 });
                }
            }

            /// <summary>Pointed cone: base ring + apex, base cap for ground
            /// contact.</summary>
            public void Cone(Vector3 baseCentre, float radius, float height, int sides, Color color)
            {
                int rim = _v.Count;
                for (int s = 0; s < sides; s++)
                {
                    float a = s / (float)sides * Mathf.PI * 2f;
                    _v.Add(baseCentre + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
                    _c.Add(new Color(color.r, color.g, color.b, 0.55f));
                }
                int apex = _v.Count;
                _v.Add(baseCentre + new Vector3(0f, height, 0f));
                // The apex is 15% brighter with full alpha; the rim has alpha 0.55.
                _c.Add(new Color(color.r * 1.15f, color.g * 1.15f, color.b * 1.15f, 1f));
                int centre = _v.Count;
                // The base centre, with alpha 0.3, closes the underside with a fan of cap
                // triangles.
                _v.Add(baseCentre);
                _c.Add(new Color(color.r, color.g, color.b, 0.3f));
                for (int s = 0; s < sides; s++)
                {
                    int i0 = rim + s, i1 = rim + (s + 1) % sides;
                    _t.Add(i0); _t.Add(apex); _t.Add(i1);
                    _t.Add(i0); _t.Add(i1); _t.Add(centre);
                }
            }

            /// <summary>Icosphere (1 subdivision = 80 tris), vertices jittered by
            /// value noise and shaded by height so the crown reads as bulky
            /// without any texture.</summary>
            public void Blob(Vector3 centre, float radius, int subdiv, int seed, Color leaf, float brightness, float squash = 1f, bool tiny = false)
            {
                var verts = new List<Vector3>();
                var tris = new List<int>();
                // t is the golden ratio; the twelve points below are the vertices of an
                // icosahedron, with 20 faces listed in `faces`.
                float t = (1f + Mathf.Sqrt(5f)) / 2f;
                Vector3[] basis = {
                    new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0), new Vector3(1, -t, 0),
                    new Vector3(0, -1, t), new Vector3(0, 1, t), new Vector3(0, -1, -t), new Vector3(0, 1, -t),
                    new Vector3(t, 0, -1), new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1),
                };
                // The points are normalized onto the unit sphere.
                foreach (var bb in basis) verts.Add(bb.normalized);
                int[] faces = { 0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
                tris.AddRange(faces);
                // Each pass splits every triangle into four: subdiv 0 keeps 20 triangles and 12
                // vertices, and subdiv 1 gives 80 triangles and 42 vertices.
                for (int s = 0; s < subdiv; s++)
                {
                    var cache = new Dictionary<long, int>();
                    var next = new List<int>();
                    System.Func<int, int, int> mid = (a, bb) =>
                    {
                        // The key puts the smaller index first, so an edge seen as (a, b) from one
                        // triangle and (b, a) from its neighbour maps to one shared midpoint.
                        long key = a < bb ? ((long)a) << 32 | (uint)bb : ((long)bb) << 32 | (uint)a;
                        if (cache.TryGetValue(key, out int id)) return id;
                        // The midpoint is pushed back onto the unit sphere before use.
                        verts.Add(((verts[a] + verts[bb]) * 0.5f).normalized);
                        id = verts.Count - 1; cache[key] = id; return id;
                    };
                    for (int i = 0; i < tris.Count; i += 3)
                    {
                        int a = tris[i], bIdx = tris[i + 1], c = tris[i + 2];
                        int ab = mid(a, bIdx), bc = mid(bIdx, c), ca = mid(c, a);
                        // The four children are the three corner triangles and the centre
                        // triangle.
                        next.AddRange(new[] { a, ab, ca, bIdx, bc, ab, c, ca, bc, ab, bc, ca });
                    }
                    tris = next;
                }
                int b0 = _v.Count;
                foreach (var vtx in verts)
                {
                    // The seed offsets the sample point, so different seeds read different regions
                    // of the noise field.
                    float n = Noise3(vtx * 2.4f + new Vector3(seed, seed * 0.7f, seed * 1.3f));
                    float n2 = Noise3(vtx * 5.1f + new Vector3(seed * 1.9f, 3f, 7f));
                    // Noise3 returns values in [0, 1], so r ranges from 0.6 to 1.4 times the
                    // radius.
                    float r = radius * (1f + 0.3f * (n - 0.5f) * 2f + 0.10f * (n2 - 0.5f) * 2f);
                    // The blob is stretched by 1.08 horizontally and flattened to 0.86 × squash
                    // vertically.
                    _v.Add(centre + new Vector3(vtx.x * r * 1.08f, vtx.y * r * 0.86f * squash, vtx.z * r * 1.08f));
                    // up runs from 0 at the underside to 1 at the top of the sphere.
                    float up = Mathf.Clamp01(vtx.y * 0.5f + 0.5f);
                    float shade = Mathf.Lerp(0.55f, 1.15f, up) * brightness * (0.85f + 0.30f * n2);
                    // Brightness is divided back out, since it is already baked into the vertex
                    // colour; Max avoids division by zero when brightness is 0.
                    _shade[_v.Count - 1] = shade / Mathf.Max(0.0001f, brightness);
                    // AO in alpha: darker toward the underside of the crown.
                    _c.Add(new Color(leaf.r * brightness, leaf.g * brightness, leaf.b * brightness, Mathf.Lerp(0.35f, 1f, up)));
                }
                // Local blob indices are offset by b0 so they point at the vertices just appended.
                foreach (int id in tris) _t.Add(b0 + id);
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                // Vertices with no entry in _shade, such as trunk, cone and frond vertices, get a
                // shade of 1.
                var uv = new List<Vector2>(_v.Count);
                for (int i = 0; i < _v.Count; i++)
                    uv.Add(new Vector2(_shade.TryGetValue(i, out float s) ? s : 1f, 0f));
                m.SetVertices(_v);
                m.SetColors(_c);
                m.SetUVs(0, uv);
                // All primitives go into submesh 0.
                m.SetTriangles(_t, 0);
                // Normals come from the triangles, so blob vertices shared between faces are
                // smoothed, while the frond copies keep front and back apart.
                m.RecalculateNormals();
                m.RecalculateBounds();
                return m;
            }
        }

        static float H(int x, int y, int z)
        {
            // The integer products wrap on overflow in C#'s default unchecked context, mixing the
            // three coordinates.
            int n = x * 374761393 + y * 668265263 + z * 1274126177;
            n = (n ^ (n >> 13)) * 1103515245;
            // The low 16 bits divided by 65535 give a value in [0, 1].
            return ((n ^ (n >> 16)) & 0xffff) / 65535f;
        }

        static float Noise3(Vector3 p)
        {
            // The cell's lower corner comes from flooring each coordinate.
            int xi = Mathf.FloorToInt(p.x), yi = Mathf.FloorToInt(p.y), zi = Mathf.FloorToInt(p.z);
            float xf = p.x - xi, yf = p.y - yi, zf = p.z - zi;
            // The fractional offsets are eased with 3x² − 2x³ so the noise has no visible creases
            // at cell borders.
            xf = xf * xf * (3f - 2f * xf);
            yf = yf * yf * (3f - 2f * yf);
            zf = zf * zf * (3f - 2f * zf);
            // Trilinear blend of the eight corner hashes: first along x, then y (giving a and b),
            // and finally z.
            float a = Mathf.Lerp(Mathf.Lerp(H(xi, yi, zi), H(xi + 1, yi, zi), xf),
                Mathf.Lerp(H(xi, yi + 1, zi), H(xi + 1, yi + 1, zi), xf), yf);
            float b = Mathf.Lerp(Mathf.Lerp(H(xi, yi, zi + 1), H(xi + 1, yi, zi + 1), xf),
                Mathf.Lerp(H(xi, yi + 1, zi + 1), H(xi + 1, yi + 1, zi + 1), xf), yf);
            return Mathf.Lerp(a, b, zf);
        }
    }
}
