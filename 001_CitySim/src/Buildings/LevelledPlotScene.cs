/*
 * Builds one plot scene from a terrain height function and a pavement profile, with the plot
 * spanning ±24 m in x and z and the street strip running from z 24 to z 40. Build is the only
 * entry point: it creates the root, lays terrain and street, picks the main plate height, spawns
 * the main building, and then adds either foundation walls or retaining walls with a cover ramp.
 * It can also spawn two neighbours on their own foundations. Each helper fills a LevelledMeshBuf,
 * and Add turns every non-empty buffer into a child object with its own material. The static XRay
 * flag is read by Build and changes only the terrain material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// Builds one plot on smooth terrain in one of two variants. In the current variant the
    /// building stands on its own foundation. In the levelled variant it stands on a platform
    /// with retaining walls and a covered entrance ramp. A street runs along the plot's front,
    /// and neighbouring buildings can be placed on either side.
    /// </summary>
    public static class LevelledPlotScene
    {
        /// <summary>
        /// Current puts the main plate at LevelledPlotMath.CurrentPlateM and walls it down to the
        /// ground; Levelled puts it at the pavement height at x = 0 and cuts the plot out of the
        /// terrain.
        /// </summary>
        public enum Variant { Current, Levelled }

        /// <summary>
        /// When set, Build gives the terrain a translucent material at alpha 0.32 and leaves the
        /// other materials as they are.
        /// </summary>
        public static bool XRay;

        /// <summary>
        /// The pavement starts at this z; the street strip continues to z = 40.
        /// </summary>
        const float H = 24f;             // half width of the plot; its front edge

        /// <summary>
        /// What Build returns: the root object, spawned buildings, plate heights, computed metrics
        /// and per-object mesh counts.
        /// </summary>
        public sealed class Built
        {
            public GameObject Root;
            public LevelledPlotMath.Metrics Main, Neighbour;
            /// <summary>
            /// Plate heights in metres; the west and east values are set only when neighbours are
            /// shown.
            /// </summary>
            public float MainPlateM, WestPlateM, EastPlateM;
            public BuildingInstance MainBuilding, West, East;
            public GameObject Neighbours;
            /// <summary>
            /// Add fills this, keyed by child object name, with the buffer's Count; empty buffers
            /// get no entry.
            /// </summary>
            public Dictionary<string, int> Triangles = new Dictionary<string, int>();
        }

        public sealed class Materials
        {
            public Material Terrain, Pave, Kerb, Road, Earth, Stone, Fill, Cut, Cover, Riser;

            /// <summary>
            /// _Cull = 0 turns face culling off, so single-sided walls and quads show from both
            /// sides.
            /// </summary>
            public static Material Lit(Color c, float smooth = 0.08f, bool twoSided = true)
            {
                var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                m.SetColor("_BaseColor", c);
                m.SetFloat("_Smoothness", smooth);
                m.SetFloat("_Metallic", 0f);
                if (twoSided) m.SetFloat("_Cull", 0f);
                return m;
            }

            /// <summary>
            /// The blend factors 5 and 10 are SrcAlpha and OneMinusSrcAlpha, ZWrite is off, queue
            /// 3000 is the transparent queue, and the shadow caster pass is disabled, so the
            /// surface casts no shadow.
            /// </summary>
            public static Material Translucent(Color c, float alpha)
            {
                var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, alpha));
                m.SetFloat("_Smoothness", 0.05f);
                m.SetFloat("_Surface", 1f);
                m.SetFloat("_Blend", 0f);
                m.SetFloat("_SrcBlend", 5f);
                m.SetFloat("_DstBlend", 10f);
                m.SetFloat("_ZWrite", 0f);
                m.SetFloat("_Cull", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.SetOverrideTag("RenderType", "Transparent");
                m.renderQueue = 3000;
                m.SetShaderPassEnabled("ShadowCaster", false);
                return m;
            }

            /// <summary>
            /// With coded set, Fill, Cut, Cover and Riser get blue, orange, yellow and red so the
            /// levelling parts stand out; otherwise they get muted stone tones, and the other
            /// materials are the same either way.
            /// </summary>
            public static Materials Make(bool coded)
            {
                return new Materials
                {
                    Terrain = Lit(new Color(0.36f, 0.43f, 0.27f), 0.05f),
                    Pave = Lit(new Color(0.6f, 0.6f, 0.58f), 0.08f),
                    Kerb = Lit(new Color(0.72f, 0.72f, 0.7f), 0.08f),
                    Road = Lit(new Color(0.16f, 0.16f, 0.18f), 0.15f),
                    Earth = Lit(new Color(0.4f, 0.31f, 0.22f), 0.08f),
                    Stone = Lit(new Color(0.41f, 0.43f, 0.43f), 0.12f),
                    Fill = Lit(coded ? new Color(0.2f, 0.45f, 0.85f) : new Color(0.41f, 0.43f, 0.43f), 0.12f),
                    Cut = Lit(coded ? new Color(0.95f, 0.55f, 0.1f) : new Color(0.55f, 0.5f, 0.43f), 0.12f),
                    Cover = Lit(coded ? new Color(0.95f, 0.9f, 0.3f) : new Color(0.66f, 0.65f, 0.61f), 0.08f),
                    Riser = Lit(coded ? new Color(0.85f, 0.15f, 0.15f) : new Color(0.5f, 0.5f, 0.48f), 0.12f)
                };
            }
        }

        static void Add(GameObject root, string name, LevelledMeshBuf b, Material mat, Built built)
        {
            // Empty buffers produce neither an object nor a Triangles entry.
            if (b.Count == 0) return;
            var o = new GameObject(name);
            o.transform.SetParent(root.transform, false);
            o.AddComponent<MeshFilter>().sharedMesh = b.ToMesh(name);
            o.AddComponent<MeshRenderer>().sharedMaterial = mat;
            built.Triangles[name] = b.Count;
        }

        /// <summary>
        /// Coordinates are clamped to ±400 before sampling, so beyond that the height repeats the
        /// edge value; for example x = 480 samples x = 400.
        /// </summary>
        static float ClampG(Func<float, float, float> g, float x, float z)
            => g(Mathf.Clamp(x, -400f, 400f), Mathf.Clamp(z, -400f, 400f));

        static float Gz(LevelledSite s, float x, float z) => ClampG(s.Ground, x, z);

        /// <summary>
        /// Smooth terrain quads over a grid, skipping cells whose centre lies inside one of the holes
        /// (x min, z min, x max, z max).
        /// </summary>
        static void TerrainGrid(LevelledMeshBuf b, Func<float, float, float> g,
            float x0, float x1, float z0, float z1, float cell, List<Vector4> holes)
        {
            // A span of 320 m at 4 m cells gives 80 cells per axis; each hole Vector4 holds x min,
            // z min, x max and z max in its x, y, z and w.
            int nx = Mathf.RoundToInt((x1 - x0) / cell), nz = Mathf.RoundToInt((z1 - z0) / cell);
            Func<float, float, Vector3> surface = (x, z) => new Vector3(x, ClampG(g, x, z), z);
            // The normal comes from central differences over ±2 m; the slope (dx, dz) tilts the up
            // vector to (-dx, 1, -dz).
            Func<float, float, Vector3> normal = (x, z) =>
            {
                float dx = (ClampG(g, x + 2f, z) - ClampG(g, x - 2f, z)) / 4f;
                float dz = (ClampG(g, x, z + 2f) - ClampG(g, x, z - 2f)) / 4f;
                return new Vector3(-dx, 1f, -dz).normalized;
            };
            for (int j = 0; j < nz; j++) for (int i = 0; i < nx; i++)
            {
                float x = x0 + i * cell, x2 = x + cell, z = z0 + j * cell, z2 = z + cell;
                float cx = (x + x2) * 0.5f, cz = (z + z2) * 0.5f;
                bool hole = false;
                foreach (var h in holes)
                    if (cx > h.x && cx < h.z && cz > h.y && cz < h.w) { hole = true; break; }
                if (hole) continue;
                Vector3 a = surface(x, z), bb = surface(x2, z), c = surface(x2, z2), d = surface(x, z2);
                int i0 = b.V.Count;
                b.V.Add(a); b.V.Add(bb); b.V.Add(c); b.V.Add(d);
                b.N.Add(normal(x, z)); b.N.Add(normal(x2, z)); b.N.Add(normal(x2, z2)); b.N.Add(normal(x, z2));
                // Each quad is split into two triangles along its a–c diagonal.
                b.I.Add(i0); b.I.Add(i0 + 3); b.I.Add(i0 + 2);
                b.I.Add(i0); b.I.Add(i0 + 2); b.I.Add(i0 + 1);
            }
        }

        static void Terrain(Built built, GameObject root, LevelledSite s, Materials mats, bool holeForPlot)
        {
            // The street strip is left out of the terrain; the levelled variant also leaves out the plot.
            var outer = new List<Vector4> { new Vector4(-1000f, H, 1000f, 40f) };
            var riseHoles = new List<Vector4>(outer);
            if (holeForPlot) riseHoles.Add(new Vector4(-24f, -24f, H, H));

            var near = new LevelledMeshBuf();
            // Near terrain: 320 m square at 4 m cells.
            TerrainGrid(near, s.Ground, -160f, 160f, -160f, 160f, 4f, riseHoles);
            Add(root, "terrain", near, mats.Terrain, built);

            var far = new LevelledMeshBuf();
            // Far terrain uses 8 m cells out to ±480 m and leaves out the near square. ±160 lies
            // on the 8 m grid, so the rings meet without overlap or gap.
            var farHoles = new List<Vector4> { new Vector4(-160f, -160f, 160f, 160f), new Vector4(-1000f, H, 1000f, 40f) };
            TerrainGrid(far, s.Ground, -480f, 480f, -480f, 480f, 8f, farHoles);
            Add(root, "terrain far", far, mats.Terrain, built);
        }

        /// <summary>
        /// The street in front of the plot: a pavement and kerb on each side, the carriageway between
        /// them, and faces where the pavement edges leave the ground. Where the plot's front is handled
        /// by the levelled build, no face is drawn along it.
        /// </summary>
        static void Street(Built built, GameObject root, LevelledSite s, Materials mats, bool plotFrontHandled)
        {
            var pave = new LevelledMeshBuf(); var kerb = new LevelledMeshBuf();
            var road = new LevelledMeshBuf(); var faces = new LevelledMeshBuf();
            // Front pavement runs from z 24 to 28.06, then a 0.25 m kerb, a carriageway from 28.31
            // to 35.69, the second kerb, and the back pavement to 40; the two halves mirror each
            // other.
            float front = H, kerbFront = front + 4.06f, roadFront = kerbFront + 0.25f;
            float back = 40f, kerbBack = back - 4.06f, roadBack = kerbBack - 0.25f;
            Vector3 up = Vector3.up;
            Func<float, float> paveY = u => s.Pave(Mathf.Clamp(u, -400f, 400f));
            // The carriageway surface sits 0.17 m above the bed profile, and the kerb faces drop
            // from pavement height down to it.
            Func<float, float> bedY = u => s.Bed(Mathf.Clamp(u, -400f, 400f)) + 0.17f;
            // 240 strips of 4 m from -480 to 480; the bound stops the loop before 480.
            for (float x = -480f; x < 479.999f; x += 4f)
            {
                float x2 = x + 4f;
                float p0 = paveY(x), p1 = paveY(x2);
                float r0 = bedY(x), r1 = bedY(x2);
                pave.Quad(new Vector3(x, p0, front), new Vector3(x2, p1, front), new Vector3(x2, p1, kerbFront), new Vector3(x, p0, kerbFront), up);
                pave.Quad(new Vector3(x, p0, kerbBack), new Vector3(x2, p1, kerbBack), new Vector3(x2, p1, back), new Vector3(x, p0, back), up);
                kerb.Quad(new Vector3(x, p0, kerbFront), new Vector3(x2, p1, kerbFront), new Vector3(x2, p1, roadFront), new Vector3(x, p0, roadFront), up);
                kerb.Quad(new Vector3(x, p0, roadBack), new Vector3(x2, p1, roadBack), new Vector3(x2, p1, kerbBack), new Vector3(x, p0, kerbBack), up);
                // Vertical kerb faces at each carriageway edge, facing the road.
                kerb.Quad(new Vector3(x, p0, roadFront), new Vector3(x2, p1, roadFront), new Vector3(x2, r1, roadFront), new Vector3(x, r0, roadFront), new Vector3(0f, 0f, 1f));
                kerb.Quad(new Vector3(x, p0, roadBack), new Vector3(x2, p1, roadBack), new Vector3(x2, r1, roadBack), new Vector3(x, r0, roadBack), new Vector3(0f, 0f, -1f));
                road.Quad(new Vector3(x, r0, roadFront), new Vector3(x2, r1, roadFront), new Vector3(x2, r1, roadBack), new Vector3(x, r0, roadBack), up);

                // At the back edge a face is drawn only where pavement and ground differ by more
                // than 5 mm. It spans from the higher to the lower of the two, minus 0.05 m, and
                // faces the lower side, chosen by the strip's first end.
                float gb0 = Gz(s, x, back), gb1 = Gz(s, x2, back);
                if (Mathf.Abs(p0 - gb0) > 0.005f || Mathf.Abs(p1 - gb1) > 0.005f)
                    faces.Quad(new Vector3(x, Mathf.Max(gb0, p0), back), new Vector3(x2, Mathf.Max(gb1, p1), back),
                        new Vector3(x2, Mathf.Min(gb1, p1) - 0.05f, back), new Vector3(x, Mathf.Min(gb0, p0) - 0.05f, back),
                        gb0 > p0 ? new Vector3(0f, 0f, -1f) : new Vector3(0f, 0f, 1f));

                // When the levelled build handles the front, the strip over the plot's x range -24
                // to 24 gets no face; the tolerances keep the neighbouring strips at ±24 to ±28
                // drawn.
                if (!(plotFrontHandled && x2 > -23.999f && x < 23.999f))
                {
                    float gf0 = Gz(s, x, front), gf1 = Gz(s, x2, front);
                    if (Mathf.Abs(p0 - gf0) > 0.005f || Mathf.Abs(p1 - gf1) > 0.005f)
                    {
                        float top0 = Mathf.Max(p0, gf0), top1 = Mathf.Max(p1, gf1);
                        float bottom0 = Mathf.Min(p0, gf0) - 0.05f, bottom1 = Mathf.Min(p1, gf1) - 0.05f;
                        faces.Quad(new Vector3(x, top0, front), new Vector3(x2, top1, front),
                            new Vector3(x2, bottom1, front), new Vector3(x, bottom0, front),
                            gf0 > p0 ? new Vector3(0f, 0f, 1f) : new Vector3(0f, 0f, -1f));
                    }
                }
            }
            Add(root, "street pavement", pave, mats.Pave, built);
            Add(root, "street kerb", kerb, mats.Kerb, built);
            Add(root, "street carriageway", road, mats.Road, built);
            Add(root, "street faces", faces, mats.Earth, built);
        }

        /// <summary>Foundation walls around a building footprint, from its plate down to the ground.</summary>
        static void Foundation(LevelledMeshBuf b, Func<float, float, float> ground, float cx, float cz, float plateM)
        {
            // Half width 24.32 m sets the walls slightly outside the 24 m plot edge; 36 steps give
            // segments of about 1.35 m.
            float half = 24.32f;
            int steps = 36;
            for (int side = 0; side < 4; side++)
            {
                Vector3 prevTop = default(Vector3), prevBottom = default(Vector3);
                // Sides go back, east, front, west, so the four walk the footprint's perimeter in
                // order.
                Vector3 normal = side == 0 ? new Vector3(0f, 0f, -1f)
                    : side == 1 ? new Vector3(1f, 0f, 0f)
                    : side == 2 ? new Vector3(0f, 0f, 1f)
                    : new Vector3(-1f, 0f, 0f);
                for (int k = 0; k <= steps; k++)
                {
                    float t = Mathf.Lerp(-half, half, (float)k / steps);
                    Vector2 p = side == 0 ? new Vector2(cx + t, cz - half)
                        : side == 1 ? new Vector2(cx + half, cz + t)
                        : side == 2 ? new Vector2(cx - t, cz + half)
                        : new Vector2(cx - half, cz - t);
                    // Where the ground rises above the plate, the bottom is held at the plate
                    // minus 0.05 m, so the wall leaves only a thin strip.
                    float bottomY = Mathf.Min(ClampG(ground, p.x, p.y), plateM) - 0.05f;
                    var top = new Vector3(p.x, plateM, p.y);
                    var bottom = new Vector3(p.x, bottomY, p.y);
                    // The first point of each side only seeds the previous vertices.
                    if (k > 0) b.Quad(prevTop, top, bottom, prevBottom, normal);
                    prevTop = top;
                    prevBottom = bottom;
                }
            }
        }

        /// <summary>
        /// Retaining walls around the levelled plot at level L: cut walls where the ground is above the
        /// plot, fill walls where it falls more than a metre below. On the front side the street's
        /// pavement is the ground, capped at L when the cover ramp handles the front.
        /// </summary>
        static void Retaining(LevelledMeshBuf cut, LevelledMeshBuf fill, LevelledSite s, float L, bool coverOnFront)
        {
            // Sides 0 to 3 are the back (z = -24), east (x = 24), front (z = 24) and west (x =
            // -24) edges; each gets 48 one-metre segments.
            for (int side = 0; side < 4; side++)
            {
                bool front = side == 2;
                Func<float, Vector3> pos = t => side == 0 ? new Vector3(t, 0f, -24f)
                    : side == 1 ? new Vector3(H, 0f, t)
                    : side == 2 ? new Vector3(t, 0f, H)
                    : new Vector3(-24f, 0f, t);
                Vector3 inward = side == 0 ? new Vector3(0f, 0f, 1f)
                    : side == 1 ? new Vector3(-1f, 0f, 0f)
                    : side == 2 ? new Vector3(0f, 0f, -1f)
                    : new Vector3(1f, 0f, 0f);
                // d0 and d1 are ground minus L at the segment ends. A cut wall rises from L to the
                // ground and faces into the plot; a fill wall hangs from L - 1 down to the ground
                // and faces out.
                Action<float, float, float, float, bool> wall = (t0, t1, d0, d1, isCut) =>
                {
                    Vector3 a0 = pos(t0), a1 = pos(t1);
                    if (isCut)
                    {
                        cut.Quad(new Vector3(a0.x, L, a0.z), new Vector3(a1.x, L, a1.z),
                            new Vector3(a1.x, L + Mathf.Max(d1, 0f), a1.z), new Vector3(a0.x, L + Mathf.Max(d0, 0f), a0.z), inward);
                        return;
                    }
                    float top = L - 1f;
                    // No fill wall where both ends drop 1 m or less; for example L = 10 with
                    // ground at 8.5 gives a wall from 9 down to 8.45.
                    if (L + d0 >= top && L + d1 >= top) return;
                    fill.Quad(new Vector3(a0.x, top, a0.z), new Vector3(a1.x, top, a1.z),
                        new Vector3(a1.x, Mathf.Min(L + d1, top) - 0.05f, a1.z), new Vector3(a0.x, Mathf.Min(L + d0, top) - 0.05f, a0.z), -inward);
                };
                for (float u0 = -24f; u0 < 23.999f; u0++)
                {
                    float u1 = u0 + 1f;
                    Vector3 p0 = pos(u0), p1 = pos(u1);
                    // On the front the pavement profile along x stands in for the ground, since
                    // the terrain is not built over the street strip.
                    float g0 = front ? s.Pave(u0) : Gz(s, p0.x, p0.z);
                    float g1 = front ? s.Pave(u1) : Gz(s, p1.x, p1.z);
                    if (front && coverOnFront)
                    {
                        // Capping at L means pavement above the plot makes no cut wall on the
                        // front; the cover ramp bridges that step.
                        g0 = Mathf.Min(g0, L);
                        g1 = Mathf.Min(g1, L);
                    }
                    float e0 = g0 - L, e1 = g1 - L;
                    // Ends on the same side of L, or touching it, give one wall typed by the sign
                    // of the sum; a zero sum goes to the fill branch, which then draws nothing.
                    if (e0 * e1 >= 0f)
                    {
                        wall(u0, u1, e0, e1, e0 + e1 > 0f);
                    }
                    else
                    {
                        // Linear zero crossing splits the segment; for example e0 = 2 and e1 = -1
                        // give uc = u0 + 2/3, with a cut part before it and a fill part after.
                        float uc = u0 + 1f * (e0 / (e0 - e1));
                        wall(u0, uc, e0, 0f, e0 > 0f);
                        wall(uc, u1, 0f, e1, e1 > 0f);
                    }
                }
            }
        }

        /// <summary>
        /// A ramp across the plot's front strip of the given depth, falling from the pavement level to
        /// the plot level L, with a riser at its inner edge where it stays above L.
        /// </summary>
        static void Cover(LevelledMeshBuf top, LevelledMeshBuf riser, LevelledSite s, float L, float depth)
        {
            Vector3 up = Vector3.up;
            // The ramp falls 1 m for every 12 m in from the front edge and never goes below L;
            // with the pavement 0.5 m above L it reaches L 6 m in.
            Func<float, float, float> rampY = (u, z) => Mathf.Max(L, s.Pave(u) - 0.083333336f * (H - z));
            for (float x = -24f; x < 23.999f; x += 0.5f)
            {
                // Columns where the pavement is not above L get neither ramp nor riser.
                if (Mathf.Max(s.Pave(x), s.Pave(x + 0.5f)) - L <= 0.001f) continue;
                for (float z = H - depth; z < 23.999f; z += 0.5f)
                {
                    // The last row is clamped so the ramp ends exactly at the front edge.
                    float z2 = Mathf.Min(z + 0.5f, H);
                    // The 0.012 m lift keeps the ramp just above the surfaces under it.
                    top.Quad(new Vector3(x, rampY(x, z) + 0.012f, z), new Vector3(x + 0.5f, rampY(x + 0.5f, z) + 0.012f, z),
                        new Vector3(x + 0.5f, rampY(x + 0.5f, z2) + 0.012f, z2), new Vector3(x, rampY(x, z2) + 0.012f, z2), up);
                }
                float zr = H - depth;
                float y0 = rampY(x, zr), y1 = rampY(x + 0.5f, zr);
                // The riser closes the gap from L up to the ramp at its inner edge, only where the
                // ramp has not yet come down to L; with Build's default depth of 6 m that is where
                // the pavement stands more than 0.5 m above L.
                if (y0 - L > 0.002f || y1 - L > 0.002f)
                    riser.Quad(new Vector3(x, L, zr), new Vector3(x + 0.5f, L, zr),
                        new Vector3(x + 0.5f, y1 + 0.012f, zr), new Vector3(x, y0 + 0.012f, zr), new Vector3(0f, 0f, -1f));
            }
        }

        /// <summary>Build one variant of the plot under the parent.</summary>
        public static Built Build(Transform parent, LevelledSite s, Variant variant, BuildingPackage main,
            BuildingPackage west, BuildingPackage east, bool showNeighbours = true,
            float entranceDoorDepth = 6.5f, bool coded = false)
        {
            Built built = new Built();
            GameObject root = new GameObject("Levelled plot " + s.Name + " " + variant.ToString());
            root.transform.SetParent(parent, false);
            built.Root = root;
            Materials mats = Materials.Make(coded);
            bool levelled = variant == Variant.Levelled;
            // Swapped after Make, so XRay changes only the terrain material.
            if (XRay) mats.Terrain = Materials.Translucent(new Color(0.36f, 0.43f, 0.27f), 0.32f);
            Terrain(built, root, s, mats, levelled);
            Street(built, root, s, mats, levelled);

            // In the levelled variant the plate takes the pavement height at x = 0; otherwise
            // LevelledPlotMath.CurrentPlateM picks it from the raw ground function.
            float plate = levelled ? s.Pave(0f) : LevelledPlotMath.CurrentPlateM(s.Ground);
            Func<float, float, float> gGround = (x, z) => Gz(s, x, z);

            built.MainPlateM = plate;
            // Metrics use the clamped ground, so samples beyond ±400 m repeat the edge height.
            built.Main = LevelledPlotMath.Compute(gGround, s.Pave, plate, entranceDoorDepth, 49);

            LevelledMeshBuf diag = new LevelledMeshBuf();
            // Metre values for the building's position are divided by 16 before they are passed to
            // Spawn, here and for both neighbours.
            BuildingInstance inst = main.Spawn(root.transform,
                new Vector3(0f, (plate - main.GroundClearanceMetres) / 16f, 0f), 0, "Main", null, true);
            inst.GetComponent<LODGroup>().ForceLOD(0);
            built.MainBuilding = inst;
            inst.Set(1f, 0f, 11.3f);
            if (!levelled)
            {
                // Only the current variant gets foundation walls under the main building; the
                // levelled one gets retaining walls instead.
                Foundation(diag, s.Ground, 0f, 0f, plate);
            }
            else
            {
                LevelledMeshBuf cut = new LevelledMeshBuf(), fill = new LevelledMeshBuf();
                LevelledMeshBuf roof = new LevelledMeshBuf(), down = new LevelledMeshBuf();
                Retaining(cut, fill, s, plate, true);
                // The ramp is 0.5 m shorter than the entrance door depth and is clamped at zero;
                // the default 6.5 gives 6 m.
                Cover(roof, down, s, plate, Mathf.Max(0f, entranceDoorDepth - 0.5f));
                Add(root, "retaining cut", cut, mats.Cut, built);
                Add(root, "retaining fill", fill, mats.Fill, built);
                Add(root, "cover ramp", roof, mats.Cover, built);
                Add(root, "cover riser", down, mats.Riser, built);
            }
            if (showNeighbours)
            {
                GameObject nb = new GameObject("Neighbours");
                nb.transform.SetParent(root.transform, false);
                built.Neighbours = nb;
                // The east neighbour's centre at 48 puts its footprint edge on the main plot's
                // east edge at 24; the west centre at -64 leaves a 16 m gap at -40.
                float wx = -64f, ex = 48f;
                // Shifting x lets the plate and metrics code treat each neighbour as centred at
                // the origin.
                Func<float, float, float> wGround = (x, z) => Gz(s, wx + x, z);
                Func<float, float, float> eGround = (x, z) => Gz(s, ex + x, z);
                built.WestPlateM = LevelledPlotMath.CurrentPlateM(wGround);
                built.EastPlateM = LevelledPlotMath.CurrentPlateM(eGround);
                built.West = west.Spawn(nb.transform, new Vector3(wx / 16f, (built.WestPlateM - west.GroundClearanceMetres) / 16f, 0f),
                    0, "West neighbour", null, true);
                built.West.GetComponent<LODGroup>().ForceLOD(0);
                built.West.Set(1f, 0f, 21.7f);
                built.East = east.Spawn(nb.transform, new Vector3(ex / 16f, (built.EastPlateM - east.GroundClearanceMetres) / 16f, 0f),
                    0, "East neighbour", null, true);
                built.East.GetComponent<LODGroup>().ForceLOD(0);
                built.East.Set(1f, 0f, 33.1f);
                Foundation(diag, s.Ground, wx, 0f, built.WestPlateM);
                Foundation(diag, s.Ground, ex, 0f, built.EastPlateM);
                // Metrics are worked out only for the east neighbour, using its shifted pavement
                // and a fixed door depth of 6.5.
                built.Neighbour = LevelledPlotMath.Compute(eGround, u => s.Pave(ex + u),
                    built.EastPlateM, 6.5f, 49);
            }
            // One mesh collects every foundation wall; in the levelled variant without neighbours
            // it is empty, so Add makes no object.
            Add(root, "foundation", diag, mats.Stone, built);
            return built;
        }
    }
}
