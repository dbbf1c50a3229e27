using System.Collections.Generic;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// The slip road's geometry on one tile, the counterpart of <see cref="CityStreetShape.Get"/>
    /// for a ramp tile. It is built from the tile's arm mask (N=1 E=2 S=4 W=8: every road-like
    /// neighbour) and its highway mask (the arms that meet a motorway). Street arms keep the
    /// street's half width and kerb, so they meet the neighbour's street shape edge to edge;
    /// motorway arms flare out over MotorwayDims.MouthDepth to the slip mouth's half width
    /// MotorwayDims.MouthHalf, where the block's connector patch takes over.
    /// The tile is cut into four wedges, one per side, each built in the north wedge's frame
    /// (centred on the tile, y south) and turned onto its side. What is not carriageway, flare or
    /// kerb is verge (Fill). Layers are in tile space (0..1) and split on the x = y diagonal like
    /// the street shapes, so they follow the tile's two ground triangles.
    /// </summary>
    public static class RampShape
    {
        public sealed class Layers
        {
            public CityStreetShape.Layer Fill, Kerb, Road, Flare, Mark;
        }

        // Built layers by arm mask * 16 + highway mask; cleared when the motorway dimensions load.
        private static readonly Dictionary<int, Layers> s_cache = new Dictionary<int, Layers>();

        public static void ClearCache() { s_cache.Clear(); }

        public static Layers Get(int armMask, int highwayMask)
        {
            // Like the street shapes, an empty mask is drawn as a plain east-west straight, and
            // highway flags on arms the tile lacks are dropped so they never split the key.
            armMask &= 15;
            if (armMask == 0) armMask = CityStreetShape.E | CityStreetShape.W;
            highwayMask &= armMask;
            int key = armMask * 16 + highwayMask;
            if (!s_cache.TryGetValue(key, out var l)) s_cache[key] = l = Build(armMask, highwayMask);
            return l;
        }

        private static Layers Build(int mask, int hw)
        {
            float a = CityStreetShape.A, k = CityStreetShape.Kw;
            // The mouth stays inside the tile edge, and the flare starts beyond the centre square's
            // kerb, so every piece below stays convex.
            float mh = Mathf.Clamp(MotorwayDims.MouthHalf, a, 0.5f - k);
            float md = Mathf.Clamp(MotorwayDims.MouthDepth, 0.01f, 0.5f - a - k - 0.002f);
            var fill = new List<CityStreetShape.Tri>();
            var kerb = new List<CityStreetShape.Tri>();
            var road = new List<CityStreetShape.Tri>();
            var flare = new List<CityStreetShape.Tri>();
            var mark = new List<CityStreetShape.Tri>();
            for (int d = 0; d < 4; d++)
            {
                bool arm = (mask & (1 << d)) != 0, hwy = (hw & (1 << d)) != 0;
                // The centre triangle is always carriageway, so the arms meet in a square.
                Poly(road, d, 1, V(0f, 0f), V(-a, -a), V(a, -a));
                if (!arm)
                {
                    // A side without an arm is closed by a kerb along the centre square.
                    Poly(kerb, d, 1, V(-a, -a), V(a, -a), V(a + k, -a - k), V(-a - k, -a - k));
                    Poly(fill, d, 1, V(-a - k, -a - k), V(a + k, -a - k), V(0.5f, -0.5f), V(-0.5f, -0.5f));
                    continue;
                }
                Poly(road, d, 1, V(-a, -0.5f), V(a, -0.5f), V(a, -a), V(-a, -a));
                // The strip's two sides; s mirrors the east side onto the west.
                for (int s = -1; s <= 1; s += 2)
                {
                    if (!hwy)
                    {
                        Poly(kerb, d, s, V(a, -a), V(a + k, -a - k), V(a + k, -0.5f), V(a, -0.5f));
                        Poly(fill, d, s, V(a + k, -a - k), V(0.5f, -0.5f), V(a + k, -0.5f));
                        continue;
                    }
                    float y0 = -0.5f + md;
                    Poly(flare, d, s, V(a, y0), V(mh, -0.5f), V(a, -0.5f));
                    Poly(kerb, d, s, V(a, -a), V(a + k, -a - k), V(a + k, y0), V(a, y0));
                    Poly(kerb, d, s, V(a, y0), V(a + k, y0), V(mh + k, -0.5f), V(mh, -0.5f));
                    Poly(fill, d, s, V(a + k, -a - k), V(0.5f, -0.5f), V(mh + k, -0.5f), V(a + k, y0));
                }
                if (!hwy) continue;
                // A row of give-way dashes across the mouth, just inside the motorway's edge.
                const float setback = 0.04f, dash = 0.05f, gap = 0.035f, th = 0.006f;
                for (float x = -mh + 0.03f; x + dash <= mh - 0.03f + 1e-4f; x += dash + gap)
                    Poly(mark, d, 1, V(x, -0.5f + setback - th), V(x + dash, -0.5f + setback - th),
                        V(x + dash, -0.5f + setback + th), V(x, -0.5f + setback + th));
            }
            return new Layers
            {
                Fill = Local(fill), Kerb = Local(kerb), Road = Local(road), Flare = Local(flare), Mark = Local(mark)
            };
        }

        private static Vector2 V(float x, float y) { return new Vector2(x, y); }

        /// <summary>
        /// A convex polygon in the north wedge's frame, mirrored in x when s is -1, turned a
        /// quarter per side (N to E to S to W, as CityStreetShape turns its masks) and fanned into
        /// triangles of positive area.
        /// </summary>
        private static void Poly(List<CityStreetShape.Tri> to, int side, int s, params Vector2[] p)
        {
            var q = new Vector2[p.Length];
            float area = 0f;
            for (int i = 0; i < p.Length; i++)
            {
                var v = new Vector2(p[i].x * s, p[i].y);
                for (int r = 0; r < side; r++) v = new Vector2(-v.y, v.x);
                q[i] = v;
            }
            for (int i = 0; i < q.Length; i++)
            {
                var b = q[(i + 1) % q.Length];
                area += q[i].x * b.y - b.x * q[i].y;
            }
            if (area < 0f) System.Array.Reverse(q);
            for (int i = 1; i + 1 < q.Length; i++) to.Add(new CityStreetShape.Tri { A = q[0], B = q[i], C = q[i + 1] });
        }

        // Shifts to tile space, splits on the diagonal (setting Side), then welds, as the street
        // shapes do.
        private static CityStreetShape.Layer Local(List<CityStreetShape.Tri> tris)
        {
            var o = new Vector2(0.5f, 0.5f);
            var split = new List<CityStreetShape.Tri>();
            foreach (var t in tris) CityStreetShape.ClipDiagonal(t.A + o, t.B + o, t.C + o, split);
            return CityStreetShape.Layer.Weld(split);
        }
    }
}
