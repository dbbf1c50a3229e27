using System;
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Region
{
    /// <summary>
    /// Makes the island: fractal noise under an elliptic fall-off for the land, hydraulic erosion,
    /// a few carved lakes, then integer corner heights no more than one level apart (the slope a city
    /// can build on), water classed as sea (reached from the map edge) or fresh, and woods from a
    /// second noise. Each attempt draws from its own stream of the seed, so a seed always gives the
    /// same island; an attempt that breaks a rule is thrown away and the next one tried.
    /// </summary>
    public static class RegionGenerator
    {
        /// <summary>Raise whenever the same seed and options would give another island.</summary>
        public const int Version = 2;

        const int MaxAttempts = 8;
        const int SeaLevel = 4;
        /// <summary>The highest corner a city's terrain edits allow.</summary>
        const int MaxLevel = 31;
        const double MinLandShare = 0.25, MinPlotLandShare = 0.1;

        public static RegionGenResult Generate(RegionTerrainOptions options, ulong seed)
        {
            var result = new RegionGenResult();
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                result.Attempts = attempt + 1;
                RegionTerrain t = Build(options, seed, attempt);
                List<string> failures = Check(t, options);
                if (failures.Count == 0) { result.Success = true; result.Terrain = t; return result; }
                result.LastFailures = failures;
            }
            return result;
        }

        static RegionTerrain Build(RegionTerrainOptions o, ulong seed, int attempt)
        {
            int w = o.Width, h = o.Height, cw = w + 1, ch = h + 1;
            DeterministicRng rng = DeterministicRng.Stream(seed, (ulong)attempt);
            var t = new RegionTerrain(w, h) { Seed = seed, Attempt = attempt, SeaLevel = SeaLevel };
            int period = Math.Max(8, Math.Max(w, h) / 5);
            double[] land = Noise(rng, cw, ch, period, 5);
            var hd = new double[cw * ch];
            for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                {
                    // 0 at the centre, 1 on the ellipse touching the map's edges.
                    double dx = (x - w * 0.5) / (w * 0.5), dy = (y - h * 0.5) / (h * 0.5);
                    double e = (land[y * cw + x] - 0.5) * 2.2 + 0.75 - (dx * dx + dy * dy) * 1.4;
                    hd[y * cw + x] = SeaLevel + e * 24;
                }
            Erosion.Hydraulic(hd, cw, ch, rng, cw * ch / 40, SeaLevel);
            CarveLakes(hd, cw, ch, rng, Math.Max(2, o.Cols * o.Rows), Math.Max(3, Math.Min(w, h) / 40));
            for (int i = 0; i < hd.Length; i++)
                t.Heights[i] = Math.Max(0, Math.Min(MaxLevel, (int)Math.Round(hd[i])));
            LimitSlopes(t.Heights, cw, ch);
            ClassWater(t);
            double[] woods = Noise(rng, cw, ch, Math.Max(4, period / 3), 3);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    // Woods thin out on the high ground.
                    t.Trees[i] = t.Water[i] == 0 && woods[y * cw + x] > 0.52 + t.Heights[y * cw + x] * 0.008;
                }
            return t;
        }

        /// <summary>Fractal value noise in [0, 1) over cw x ch corners: octaves of random lattice
        /// values, each half the period and half the weight of the last, smoothly interpolated.</summary>
        static double[] Noise(DeterministicRng rng, int cw, int ch, int period, int octaves)
        {
            var sum = new double[cw * ch];
            double amp = 1, total = 0;
            for (int k = 0; k < octaves && period >= 2; k++, period /= 2, amp *= 0.5)
            {
                int gx = (cw - 1) / period + 2, gy = (ch - 1) / period + 2;
                var lattice = new double[gx * gy];
                for (int i = 0; i < lattice.Length; i++) lattice[i] = rng.NextDouble();
                for (int y = 0; y < ch; y++)
                {
                    int iy = y / period;
                    double v = Smooth((y - iy * period) / (double)period);
                    for (int x = 0; x < cw; x++)
                    {
                        int ix = x / period;
                        double u = Smooth((x - ix * period) / (double)period);
                        int g = iy * gx + ix;
                        double top = lattice[g] + (lattice[g + 1] - lattice[g]) * u;
                        double bottom = lattice[g + gx] + (lattice[g + gx + 1] - lattice[g + gx]) * u;
                        sum[y * cw + x] += amp * (top + (bottom - top) * v);
                    }
                }
                total += amp;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] /= total;
            return sum;
        }

        static double Smooth(double f) => f * f * (3 - 2 * f);

        /// <summary>Bowls sunk below sea level at random points of dry land, which become lakes
        /// unless they open onto the sea.</summary>
        static void CarveLakes(double[] hd, int cw, int ch, DeterministicRng rng, int count, int radius)
        {
            for (int n = 0; n < count; n++)
            {
                int cx = radius + (int)(rng.NextDouble() * (cw - 2 * radius));
                int cy = radius + (int)(rng.NextDouble() * (ch - 2 * radius));
                // A point at sea or close to it is passed over, not moved.
                if (hd[cy * cw + cx] < SeaLevel + 2) continue;
                for (int y = cy - radius; y <= cy + radius; y++)
                    for (int x = cx - radius; x <= cx + radius; x++)
                    {
                        double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / radius;
                        if (d >= 1) continue;
                        int i = y * cw + x;
                        hd[i] = Math.Min(hd[i], SeaLevel - 2.5 * (1 - d));
                    }
            }
        }

        /// <summary>Lowers corners until no two neighbours (diagonals included) differ by more than
        /// one level: the highest such surface under the heights, in one pass each way.</summary>
        static void LimitSlopes(int[] hs, int cw, int ch)
        {
            for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                {
                    int i = y * cw + x, v = hs[i];
                    if (x > 0) v = Math.Min(v, hs[i - 1] + 1);
                    if (y > 0)
                    {
                        v = Math.Min(v, hs[i - cw] + 1);
                        if (x > 0) v = Math.Min(v, hs[i - cw - 1] + 1);
                        if (x < cw - 1) v = Math.Min(v, hs[i - cw + 1] + 1);
                    }
                    hs[i] = v;
                }
            for (int y = ch - 1; y >= 0; y--)
                for (int x = cw - 1; x >= 0; x--)
                {
                    int i = y * cw + x, v = hs[i];
                    if (x < cw - 1) v = Math.Min(v, hs[i + 1] + 1);
                    if (y < ch - 1)
                    {
                        v = Math.Min(v, hs[i + cw] + 1);
                        if (x < cw - 1) v = Math.Min(v, hs[i + cw + 1] + 1);
                        if (x > 0) v = Math.Min(v, hs[i + cw - 1] + 1);
                    }
                    hs[i] = v;
                }
        }

        /// <summary>A cell whose four corners all lie below sea level is water: sea (1) when it
        /// joins the map's edge through other water cells, else fresh (2).</summary>
        static void ClassWater(RegionTerrain t)
        {
            int w = t.Width, h = t.Height, cw = w + 1;
            var wet = new bool[w * h];
            var queue = new Queue<int>();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int c = y * cw + x;
                    int top = Math.Max(Math.Max(t.Heights[c], t.Heights[c + 1]), Math.Max(t.Heights[c + cw], t.Heights[c + cw + 1]));
                    int i = y * w + x;
                    wet[i] = top < t.SeaLevel;
                    if (wet[i] && (x == 0 || y == 0 || x == w - 1 || y == h - 1)) { t.Water[i] = 1; queue.Enqueue(i); }
                }
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), x = i % w, y = i / w;
                foreach (int n in new[] { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 })
                    if (n >= 0 && wet[n] && t.Water[n] == 0) { t.Water[n] = 1; queue.Enqueue(n); }
            }
            for (int i = 0; i < wet.Length; i++)
                if (wet[i] && t.Water[i] == 0) t.Water[i] = 2;
        }

        /// <summary>The rules a usable island keeps; each one broken is named.</summary>
        static List<string> Check(RegionTerrain t, RegionTerrainOptions o)
        {
            var failures = new List<string>();
            int w = t.Width, h = t.Height, land = 0, fresh = 0;
            bool edge = false;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    byte water = t.Water[y * w + x];
                    if (water == 0) land++;
                    if (water == 2) fresh++;
                    if (water != 1 && (x == 0 || y == 0 || x == w - 1 || y == h - 1)) edge = true;
                }
            if (edge) failures.Add("land or lake at the map's edge");
            if (land < MinLandShare * w * h) failures.Add("too little land (" + (100L * land / (w * h)) + "%)");
            if (fresh == 0) failures.Add("no fresh water");
            for (int p = 0; p < o.Cols * o.Rows; p++)
            {
                int px = p % o.Cols * o.PlotSize, py = p / o.Cols * o.PlotSize, plotLand = 0;
                for (int y = py; y < py + o.PlotSize; y++)
                    for (int x = px; x < px + o.PlotSize; x++)
                        if (t.Water[y * w + x] == 0) plotLand++;
                if (plotLand < MinPlotLandShare * o.PlotSize * o.PlotSize) failures.Add("plot " + p + " is nearly all water");
            }
            return failures;
        }

        /// <summary>Steps (4-neighbour) from each cell to the nearest sea cell, at most cap.</summary>
        public static int[] SaltDistance(RegionTerrain t, int cap) => Distance(t, 1, cap);

        /// <summary>Steps (4-neighbour) from each cell to the nearest fresh-water cell, at most cap.</summary>
        public static int[] FreshDistance(RegionTerrain t, int cap) => Distance(t, 2, cap);

        static int[] Distance(RegionTerrain t, byte water, int cap)
        {
            int w = t.Width, h = t.Height;
            var d = new int[w * h];
            var queue = new Queue<int>();
            for (int i = 0; i < d.Length; i++)
            {
                if (t.Water[i] == water) queue.Enqueue(i);
                else d[i] = cap;
            }
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), x = i % w, y = i / w, next = d[i] + 1;
                if (next >= cap) continue;
                if (x > 0 && d[i - 1] > next) { d[i - 1] = next; queue.Enqueue(i - 1); }
                if (x < w - 1 && d[i + 1] > next) { d[i + 1] = next; queue.Enqueue(i + 1); }
                if (y > 0 && d[i - w] > next) { d[i - w] = next; queue.Enqueue(i - w); }
                if (y < h - 1 && d[i + w] > next) { d[i + w] = next; queue.Enqueue(i + w); }
            }
            return d;
        }
    }
}
