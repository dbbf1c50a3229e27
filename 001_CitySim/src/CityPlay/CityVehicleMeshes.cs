using System.Collections.Generic;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Road-vehicle meshes: a hatchback, a saloon, an estate, a van and an SUV, plus a
    /// double-decker bus and a train carriage. Each body is built from stacked frusta and
    /// flat quads given in metres and scaled by <see cref="M"/>.
    ///
    /// The car and van shapes also ship a far version without wheels and lamps.
    ///
    /// Vertex colours carry the base colour; uv.x carries the material slot each quad
    /// belongs to (paint, glass, trim, head lamp, tail lamp, fixed colour).
    /// </summary>
    public static class CityVehicleMeshes
    {
        /// <summary>
        /// Example: a 20 m carriage becomes 1.25 units long.
        /// </summary>
        public const float M = 1f / 16f;   // the 1:16 scale: metres in, units out

        public const int Hatchback = 0, Saloon = 1, Estate = 2, Van = 3, Suv = 4;
        public const int CarShapes = 5;     // Hatchback..Suv
        public const int Bus = 5, TrainCar = 6, ShapeCount = 7;

        // Far LOD: the hatchback, saloon, estate, van and SUV again at LodOffset + shape,
        // built without wheels and lamps.
        public const int LodOffset = 7;
        /// <summary>
        /// Equals LodOffset + CarShapes. LodOffset equals ShapeCount, so the far slots 7..11 follow
        /// the near ones directly. The bus and train have no far slot.
        /// </summary>
        public const int TotalShapes = 12;

        // mesh.uv x = material slot.
        public const int PPaint = 0, PGlass = 1, PTrim = 2, PHead = 3, PTail = 4, PFixed = 5;

        /// <summary>
        /// These are indexed by near shape 0..6; for a far slot, subtract LodOffset. The car
        /// lengths and widths are repeated as literals in Build and the builders, so change both
        /// places together.
        /// </summary>
        public static readonly string[] Names = { "hatchback", "saloon", "estate", "van", "suv", "bus", "train" };
        public static readonly float[] LengthM = { 3.95f, 4.50f, 4.55f, 4.30f, 4.25f, 9.0f, 20.0f };
        public static readonly float[] WidthM  = { 1.72f, 1.76f, 1.76f, 1.85f, 1.80f, 2.4f, 2.9f };

        private static Mesh[] s_mesh;
        private static int[] s_tris;

        /// <summary>
        /// Valid shapes run from 0 to TotalShapes - 1; anything else throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static Mesh Get(int shape) { Build(); return s_mesh[shape]; }
        public static int Triangles(int shape) { Build(); return s_tris[shape]; }

        private static readonly Color32 Trim = new Color32(30, 30, 33, 255);
        private static readonly Color32 Tyre = new Color32(22, 22, 24, 255);
        private static readonly Color32 White = new Color32(255, 255, 255, 255);

        // Low-detail mode for the far shapes: wheels and lamps are skipped.
        private static bool s_lo;

        // ---- build ------------------------------------------------------------

        private static void Build()
        {
            // Built once, on the first Get or Triangles call; every later call returns the same
            // Mesh instances.
            if (s_mesh != null) return;
            s_mesh = new Mesh[TotalShapes];
            s_tris = new int[TotalShapes];
            s_mesh[(int)Hatchback] = Car("Car hatchback", 3.95f, 1.72f, 0.22f, 0.95f, -1.80f, 0.55f, 0.52f, 0.15f, 0.55f);
            s_mesh[(int)Saloon]    = Car("Car saloon",    4.50f, 1.76f, 0.20f, 0.95f, -1.15f, 0.80f, 0.50f, 0.50f, 0.60f);
            s_mesh[(int)Estate]    = Car("Car estate",    4.55f, 1.76f, 0.20f, 0.95f, -2.15f, 0.70f, 0.55f, 0.12f, 0.60f);
            s_mesh[(int)Van]       = Vehicle("Van");
            s_mesh[(int)Suv]       = Car("Car suv",       4.25f, 1.80f, 0.34f, 1.08f, -2.00f, 0.65f, 0.58f, 0.10f, 0.50f);
            s_mesh[(int)Bus]       = BusMesh();
            s_mesh[(int)TrainCar]  = TrainMesh();
            // Wheels and Lights read s_lo, so it is true only around the far calls and must be
            // cleared before Build returns.
            s_lo = true;
            s_mesh[LodOffset + Hatchback] = Car("Car hatchback far", 3.95f, 1.72f, 0.22f, 0.95f, -1.80f, 0.55f, 0.52f, 0.15f, 0.55f);
            s_mesh[LodOffset + Saloon]    = Car("Car saloon far",    4.50f, 1.76f, 0.20f, 0.95f, -1.15f, 0.80f, 0.50f, 0.50f, 0.60f);
            s_mesh[LodOffset + Estate]    = Car("Car estate far",    4.55f, 1.76f, 0.20f, 0.95f, -2.15f, 0.70f, 0.55f, 0.12f, 0.60f);
            s_mesh[LodOffset + Van]       = Vehicle("Van far");
            s_mesh[LodOffset + Suv]       = Car("Car suv far",       4.25f, 1.80f, 0.34f, 1.08f, -2.00f, 0.65f, 0.58f, 0.10f, 0.50f);
            s_lo = false;
            // A slot never assigned would report 0 triangles, and Get would return null for it.
            for (int i = 0; i < TotalShapes; i++)
                s_tris[i] = s_mesh[i] != null ? s_mesh[i].triangles.Length / 3 : 0;
        }

        private sealed class B
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Color32> C = new List<Color32>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<int> T = new List<int>();

            // General quad: corners in metres, normal toward `outward`, one material slot.
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward, int part, Color32 col)
            {
                // The normal comes from the corners themselves. If a, b and c are collinear or
                // coincide, the second triangle is used instead. If both are degenerate, n stays
                // near zero and Normalize leaves a zero normal.
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude < 1e-12f)
                {
                    n = Vector3.Cross(c - a, d - a);
                }
                // Only the sign against `outward` is used, so hints need only point to the correct
                // side. Swapping b and d reverses the winding of both triangles, and the normal is
                // flipped to match.
                if (Vector3.Dot(n, outward) < 0f)
                {
                    Vector3 t = b; b = d; d = t; n = -n;
                }
                n.Normalize();
                int i = V.Count;
                // Positions are scaled to units here and normals are not, so every caller works in
                // metres.
                V.Add(a * M); V.Add(b * M); V.Add(c * M); V.Add(d * M);
                // Each quad gets four vertices of its own, so no vertex is shared: shading is flat
                // per quad and each quad keeps its own slot. uv.y is always 0.
                for (int k = 0; k < 4; k++) { N.Add(n); C.Add(col); UV.Add(new Vector2(part, 0f)); }
                // Both triangles fan from a, so corners must run around a convex outline. A
                // crossed order such as a, c, b, d gives a bow-tie.
                T.Add(i); T.Add(i + 1); T.Add(i + 2);
                T.Add(i); T.Add(i + 2); T.Add(i + 3);
            }

            // A frustum between two heights: a trim-coloured bottom, the top, front, back and
            // both sides, each quad with its own flat normal.
            public void Frustum(float y0, float y1, float zb0, float zf0, float w0,
                                float zb1, float zf1, float w1, int side, int top, int front, int back,
                                Color32 colSide, Color32 colTop, Color32 colFront, Color32 colBack)
            {
                // A/B/Cc/D are back-left, back-right, front-right and front-left at y0; the
                // 2-suffixed corners are the same ring at y1. w0 and w1 are half-widths. Each face
                // has a pair of parallel opposite edges, so it stays planar whatever the tapers.
                var A = new Vector3(-w0, y0, zb0);
                var B = new Vector3(+w0, y0, zb0);
                var Cc = new Vector3(+w0, y0, zf0);
                var D = new Vector3(-w0, y0, zf0);
                var A2 = new Vector3(-w1, y1, zb1);
                var B2 = new Vector3(+w1, y1, zb1);
                var C2 = new Vector3(+w1, y1, zf1);
                var D2 = new Vector3(-w1, y1, zf1);
                // The bottom is always PTrim in the Trim colour, whatever slots are passed.
                Quad(A, B, Cc, D, Vector3.down, PTrim, Trim);
                Quad(A2, B2, C2, D2, Vector3.up, top, colTop);
                // The slight upward tilt only steers winding; the stored normal is still computed
                // from the corners.
                Quad(D, Cc, C2, D2, Vector3.forward + Vector3.up * 0.2f, front, colFront);
                Quad(A, B, B2, A2, Vector3.back + Vector3.up * 0.2f, back, colBack);
                Quad(A, D, D2, A2, Vector3.left, side, colSide);
                Quad(B, Cc, C2, B2, Vector3.right, side, colSide);
            }

            public Mesh ToMesh(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(V);
                m.SetNormals(N);
                m.SetColors(C);
                m.SetUVs(0, UV);
                // The default 16-bit index format caps a mesh at 65535 vertices, which is 16383
                // quads at four vertices each.
                m.SetTriangles(T, 0);
                m.RecalculateBounds();
                return m;
            }
        }

        // An open-bottomed box: top, front, back and both sides.
        private static void Block(B b, float x0, float x1, float y0, float y1, float z0, float z1, int part, Color32 col)
        {
            var c = new[]
            {
                new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y0, z1), new Vector3(x0, y0, z1),
                new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1)
            };
            // Corners 0-3 lie at y0 and 4-7 at y1, in the order (x0,z0), (x1,z0), (x1,z1),
            // (x0,z1). No bottom quad is emitted.
            b.Quad(c[4], c[5], c[6], c[7], Vector3.up, part, col);
            b.Quad(c[3], c[2], c[6], c[7], Vector3.forward, part, col);
            b.Quad(c[0], c[1], c[5], c[4], Vector3.back, part, col);
            b.Quad(c[0], c[3], c[7], c[4], Vector3.left, part, col);
            b.Quad(c[1], c[2], c[6], c[5], Vector3.right, part, col);
        }

        // Four tyre blocks, one per side at each axle. Skipped in the far shapes.
        private static void Wheels(B b, float zFront, float zRear, float track, float radius)
        {
            if (s_lo) return;
            // Each tyre is 0.24 m wide and reaches 0.04 m past `track`. Hatchback example: track
            // 0.81, tyres span x 0.61..0.85 and 0..0.62 m high, with axles at z 1.125 and -1.175.
            foreach (float z in new[] { zFront, zRear })
                foreach (float sgn in new[] { -1f, 1f })
                    Block(b, sgn > 0f ? track - 0.2f : -track - 0.04f, sgn > 0f ? track + 0.04f : -track + 0.2f,
                          0f, radius * 2f, z - radius, z + radius, PTrim, Tyre);
        }

        // ---- the designs --------------------------------------------------------
        // Everything is metres from the vehicle's ground point: +y up, +z toward the nose.

        // A passenger car: a lower body tapering slightly from the sill to the beltline, and
        // a cabin on top with glass sides, front and back and a painted roof. `clear` lifts
        // the sill off the ground.
        static Mesh Car(string name, float L, float W, float clear, float belt, float cabBack, float cabFront, float cabH,
                        float rearSlope, float frontSlope)
        {
            var b = new B();
            float hw = W * 0.5f, zf = L * 0.5f, zb = -L * 0.5f;
            UnityEngine.Color32 white = White;
            // The literal 0 slots are PPaint. The top edge is pulled in 0.06 m, so the hatchback
            // goes from a 0.86 to a 0.80 half-width.
            b.Frustum(clear, belt, zb, zf, hw, zb, zf, hw - 0.06f, 0, 0, 0, 0, white, white, white, white);
            UnityEngine.Color32 glass = new Color32(20, 26, 34, 255);
            // Hatchback example: the base spans z -1.80..0.55 at 0.95 m and the roof spans
            // -1.65..0.00 at 1.47 m. The half-width is 0.76 at the base and 0.62 at the roof.
            b.Frustum(belt, belt + cabH, cabBack, cabFront, hw - 0.10f, cabBack + rearSlope, cabFront - frontSlope, hw - 0.24f,
                      CityVehicleMeshes.PGlass, CityVehicleMeshes.PPaint, CityVehicleMeshes.PGlass, CityVehicleMeshes.PGlass, glass, white, glass, glass);
            Wheels(b, zf - 0.85f, zb + 0.80f, hw - 0.05f, 0.31f);
            // Hatchback lamps run from 0.60 to 0.75 m high.
            Lights(b, zf, zb, hw, clear + 0.38f);
            return b.ToMesh(name);
        }

        // A pair of head lamps on the nose and a pair of tail lamps on the back, just proud of
        // the body. Skipped in the far shapes.
        private static void Lights(B b, float zf, float zb, float hw, float y)
        {
            if (s_lo) return;
            Color32 warm = new Color32(255, 244, 214, 255), red = new Color32(210, 20, 20, 255);
            foreach (float sgn in new[] { -1f, 1f })
            {
                // Each lamp is 0.34 m wide centred at hw - 0.34, so the hatchback lamps span x
                // 0.35..0.69 on each side.
                float cx = sgn * (hw - 0.34f);
                // The lamps stand 0.006 m in front of the body's vertical front and back faces; at
                // 1:16 that is 0.000375 units.
                b.Quad(new Vector3(cx - 0.17f, y, zf + 0.006f), new Vector3(cx + 0.17f, y, zf + 0.006f),
                    new Vector3(cx + 0.17f, y + 0.15f, zf + 0.006f), new Vector3(cx - 0.17f, y + 0.15f, zf + 0.006f), Vector3.forward, CityVehicleMeshes.PHead, warm);
                b.Quad(new Vector3(cx - 0.17f, y, zb - 0.006f), new Vector3(cx + 0.17f, y, zb - 0.006f),
                    new Vector3(cx + 0.17f, y + 0.15f, zb - 0.006f), new Vector3(cx - 0.17f, y + 0.15f, zb - 0.006f), Vector3.back, CityVehicleMeshes.PTail, red);
            }
        }

        // ---- vehicles ---------------------------------------------------------

        // A panel van: 4.3 m long, 1.85 m wide, 2 m tall. A lower body, a tall load box over
        // the rear and middle, and a cab in front of it with glass sides, screen and back.
        static Mesh Vehicle(string name)
        {
            var b = new B();
            float L = 4.30f, W = 1.85f, zf = L * 0.5f, zb = -L * 0.5f;
            float hw = W * 0.5f;
            // The cab base runs to zf - 0.2 = 1.95 m, its roof front is at zf - 0.85 = 1.30 m, and
            // its roof sits 0.25 m below the box top. The cab starts at z 0.45, where the box
            // ends.
            float FY = 0.26f, BY = 1.05f, TY = 2.0f; // floor / belt / box top (m)
            Color32 glass = new Color32(20, 26, 34, 255);
            // Lower body, full length.
            b.Frustum(FY, BY, zb, zf, hw, zb, zf, hw - 0.05f, 0, 0, 0, 0, White, White, White, White);
            // Load box from the tail to 0.45 m ahead of centre.
            b.Frustum(BY, TY, zb, 0.45f, hw - 0.02f, zb + 0.04f, 0.45f, hw - 0.08f,
                      0, 0, 0, 0, White, White, White, White);
            // Cab: raked screen, painted roof.
            b.Frustum(BY, 1.75f, 0.45f, zf - 0.2f, hw - 0.08f, 0.45f, zf - 0.85f, hw - 0.2f,
                      PGlass, PPaint, PGlass, PGlass, glass, White, glass, glass);
            Wheels(b, zf - 0.80f, zb + 0.75f, hw - 0.04f, 0.32f);
            Lights(b, zf, zb, hw, 0.62f);
            return b.ToMesh(name);
        }

        // A double-decker city bus, 9.0 m x 2.4 m, ~3.05 m tall: a red body with a pale roof,
        // a long glass band along each side, a cream stripe below it, glass front and rear
        // panels, and head and tail lamps.
        static Mesh BusMesh()
        {
            var b = new B();
            float L = 9.0f, W = 2.4f, zf = L * 0.5f, zb = -L * 0.5f;
            float hw = W * 0.5f;
            Color32 paint = new Color32(176, 36, 40, 255);
            Color32 cream = new Color32(232, 224, 200, 255);
            Color32 glass = new Color32(20, 26, 34, 255);
            Color32 roof = new Color32(210, 208, 202, 255);
            // The hull, with a slight taper toward the roof.
            b.Frustum(0.42f, 3.05f, zb, zf, hw, zb + 0.15f, zf - 0.15f, hw - 0.08f,
                      CityVehicleMeshes.PFixed, CityVehicleMeshes.PFixed, CityVehicleMeshes.PFixed, CityVehicleMeshes.PFixed, paint, roof, paint, paint);
            foreach (float sgn in new[] { -1f, 1f })
            {
                // The hull side leans in 0.08 m over 2.63 m, so at the glazing top (2.45 m) the
                // side lies about 0.062 m inside hw.
                float sx = sgn * (hw + 0.004f); // just outside the side so it never sits coplanar
                // Side glazing from 1.25 m to 2.45 m.
                b.Quad(new Vector3(sx, 1.25f, zb + 0.5f), new Vector3(sx, 1.25f, zf - 0.4f),
                    new Vector3(sx, 2.45f, zf - 0.4f), new Vector3(sx, 2.45f, zb + 0.5f), new Vector3(sgn, 0, 0), CityVehicleMeshes.PGlass, glass);
                // Cream stripe below the glazing.
                b.Quad(new Vector3(sx, 0.9f, zb + 0.1f), new Vector3(sx, 0.9f, zf - 0.1f),
                    new Vector3(sx, 1.1f, zf - 0.1f), new Vector3(sx, 1.1f, zb + 0.1f), new Vector3(sgn, 0, 0), CityVehicleMeshes.PFixed, cream);
            }
            // Windscreen.
            b.Quad(new Vector3(-1.05f, 1.15f, zf - 0.035f), new Vector3(1.05f, 1.15f, zf - 0.035f),
                    new Vector3(1.05f, 2.65f, zf - 0.121f), new Vector3(-1.05f, 2.65f, zf - 0.121f), Vector3.forward, CityVehicleMeshes.PGlass, glass);
            // Rear window.
            b.Quad(new Vector3(-0.9f, 1.4f, zb + 0.050f), new Vector3(0.9f, 1.4f, zb + 0.050f),
                    new Vector3(0.9f, 2.4f, zb + 0.107f), new Vector3(-0.9f, 2.4f, zb + 0.107f), Vector3.back, CityVehicleMeshes.PGlass, glass);
            // Radius 0.5 m with axles at z 3.05 and -2.95. The tyres reach x 1.22, which is 0.02 m
            // past the hull base.
            Wheels(b, zf - 1.45f, zb + 1.55f, hw - 0.02f, 0.50f);
            // Head and tail lamp pairs.
            Color32 warm = new Color32(255, 244, 214, 255), red = new Color32(210, 20, 20, 255);
            foreach (float t in new[] { -1f, 1f })
            {
                float hx = t * (hw - 0.3f);
                b.Quad(new Vector3(hx - 0.20f, 0.62f, zf - 0.005f), new Vector3(hx + 0.20f, 0.62f, zf - 0.005f),
                    new Vector3(hx + 0.20f, 0.82f, zf - 0.017f), new Vector3(hx - 0.20f, 0.82f, zf - 0.017f), Vector3.forward, CityVehicleMeshes.PHead, warm);
                b.Quad(new Vector3(hx - 0.20f, 0.62f, zb + 0.005f), new Vector3(hx + 0.20f, 0.62f, zb + 0.005f),
                    new Vector3(hx + 0.20f, 0.82f, zb + 0.017f), new Vector3(hx - 0.20f, 0.82f, zb + 0.017f), Vector3.back, CityVehicleMeshes.PTail, red);
            }
            return b.ToMesh("Bus");
        }

        // A train carriage, 20 m x 2.9 m, 3.75 m tall: a pale body with a grey roof over a
        // dark sill band, a window band and a blue stripe along each side, an end window and
        // a lamp pair at each end (head lamps at the front, tail lamps at the back), and two
        // bogies.
        static Mesh TrainMesh()
        {
            var bd = new B();
            float L = 20.0f, W = 2.9f, zf = L * 0.5f, zb = -L * 0.5f;
            float hw = W * 0.5f;
            Color32 body = new Color32(226, 229, 233, 255);
            Color32 roofC = new Color32(120, 124, 130, 255);
            Color32 glass = new Color32(20, 26, 34, 255);
            Color32 stripe = new Color32(36, 86, 150, 255);
            Color32 lamp = new Color32(255, 244, 214, 255);
            // The body, tapering in toward the roof and the ends.
            bd.Frustum(0.55f, 3.75f, zb, zf, hw, zb + 0.9f, zf - 0.9f, hw - 0.18f,
                      CityVehicleMeshes.PFixed, CityVehicleMeshes.PFixed, CityVehicleMeshes.PFixed, CityVehicleMeshes.PFixed, body, roofC, body, body);
            // Sill band under the body.
            bd.Frustum(0.28f, 0.55f, zb + 0.5f, zf - 0.5f, hw - 0.2f, zb + 0.5f, zf - 0.5f, hw - 0.2f,
                      CityVehicleMeshes.PTrim, CityVehicleMeshes.PTrim, CityVehicleMeshes.PTrim, CityVehicleMeshes.PTrim, Trim, Trim, Trim, Trim);
            foreach (float sgn in new[] { -1f, 1f })
            {
                float sx = sgn * (hw + 0.004f);
                // Window band.
                bd.Quad(new Vector3(sx, 1.95f, zb + 1.4f), new Vector3(sx, 1.95f, zf - 1.4f),
                        new Vector3(sx, 3.15f, zf - 1.4f), new Vector3(sx, 3.15f, zb + 1.4f), new Vector3(sgn, 0, 0), CityVehicleMeshes.PGlass, glass);
                // Stripe below it.
                bd.Quad(new Vector3(sx, 1.3f, zb + 0.3f), new Vector3(sx, 1.3f, zf - 0.3f),
                        new Vector3(sx, 1.6f, zf - 0.3f), new Vector3(sx, 1.6f, zb + 0.3f), new Vector3(sgn, 0, 0), CityVehicleMeshes.PFixed, stripe);
            }
            // Front-end values: f ≈ 9.598 m, g ≈ 9.219 m and lz ≈ 9.879 m, each including the
            // 0.006 m offset.
            float ep = 0.28125f;
            foreach (float endZ in new[] { zf, zb })
            {
                // s = +1 is the front end with head lamps; s = -1 is the back end with tail lamps.
                // s also flips the 0.006 m offset and the hint so both point out of that end.
                float s = endZ > 0 ? 1f : -1f;
                float f = s * (L * 0.5f - 1.45f * ep) + s * 0.006f;
                float g = s * (L * 0.5f - 2.8f * ep) + s * 0.006f;
                var n = new Vector3(0, 0.28f, s);
                // End window, following the tapered end.
                bd.Quad(new Vector3(-1.05f, 2.0f, f), new Vector3(1.05f, 2.0f, f),
                        new Vector3(1.05f, 3.35f, g), new Vector3(-1.05f, 3.35f, g), n, CityVehicleMeshes.PGlass, glass);
                // Lamp pair.
                float lz = s * (L * 0.5f - 0.45f * ep) + s * 0.006f;
                foreach (float lx in new[] { -0.85f, 0.85f })
                    bd.Quad(new Vector3(lx - 0.2f, 0.95f, lz), new Vector3(lx + 0.2f, 0.95f, lz),
                        new Vector3(lx + 0.2f, 1.15f, lz), new Vector3(lx - 0.2f, 1.15f, lz), n, s > 0 ? CityVehicleMeshes.PHead : CityVehicleMeshes.PTail, s > 0 ? lamp : new Color32(210, 20, 20, 255));
            }
            // Bogies 6.5 m either side of centre, one block per side.
            foreach (float cz in new[] { -6.5f, 6.5f })
                foreach (float sgn in new[] { -1f, 1f })
                    Block(bd, sgn > 0f ? hw - 0.5f : -hw + 0.1f, sgn > 0f ? hw - 0.1f : -hw + 0.5f,
                          0f, 0.9f, cz - 1.1f, cz + 1.1f, CityVehicleMeshes.PTrim, Tyre);
            return bd.ToMesh("Train carriage");
        }
    }
}
