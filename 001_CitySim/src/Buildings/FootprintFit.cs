using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// What a building's plot actually matches, measured on the terrain instead of
    /// assumed from it.
    ///
    /// The geometry facts live here so the score, the catalogue and the placer all
    /// read the same ones.
    /// </summary>
    public static class FootprintFit
    {
        /// <summary>
        /// Metres per terrain height unit. The fit reports metres, so the conversion
        /// is made once, here.
        /// </summary>
        public const float TileMetres = 16f;

        /// <summary>
        /// The default lift of a building above its datum, in metres.
        /// </summary>
        public const float LiftM = 0.30f;

        public struct Fit
        {
            public float Mean; // of the grid of samples
            public float Min;
            public float Max;
            public float Centre;   // the plot's middle
            public float Entrance; // just off the front edge
            public float Edge;     // the lowest sample on the perimeter
            public int Samples;

            /// <summary>
            /// Heights are in terrain units, so a spread of 0.05 units is 0.8 m.
            /// </summary>
            public float RangeM => (Max - Min) * TileMetres;
        }

        /// <summary>
        /// Sample a square plot's ground on an n x n grid spanning the footprint.
        /// </summary>
        public static Fit Measure(RegionHeightField hf, float cx, float cz, float size, Vector2 front, int n = 13, float entranceTiles = 1.25f, bool natural = false)
        {
            // These are start values that any first sample replaces.
            var f = new Fit { Min = float.MaxValue, Max = float.MinValue, Edge = float.MaxValue };
            double sum = 0;
            for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                // n must be at least 2 since n - 1 divides the spacing. The samples include the
                // corners, and with n = 13 they sit size / 12 apart.
                float x = cx - size / 2 + size * i / (n - 1);
                float z = cz - size / 2 + size * j / (n - 1);
                float h = hf.HeightAt(x, z, natural);
                sum += h; f.Samples++;
                if (h < f.Min) f.Min = h;
                if (h > f.Max) f.Max = h;
                // Edge takes only perimeter samples.
                if (i == 0 || j == 0 || i == n - 1 || j == n - 1) if (h < f.Edge) f.Edge = h;
            }
            f.Mean = (float)(sum / f.Samples);
            // Centre and Entrance always read with natural set to false, whatever natural was
            // passed.
            f.Centre = hf.HeightAt(cx, cz, false);
            // front is scaled by entranceTiles directly, so a unit front puts the entrance 1.25
            // tiles out.
            f.Entrance = hf.HeightAt(cx + front.x * entranceTiles, cz + front.y * entranceTiles, false);
            return f;
        }

        /// <summary>
        /// How far the footprint drops below the datum, measured from its lowest
        /// sample, plus the lift.
        /// </summary>
        public static float DownhillM(Fit f, float datum, float liftM = FootprintFit.LiftM)
            => (datum - f.Min) * TileMetres + liftM;

        /// <summary>
        /// How far the footprint rises above the datum, less the lift; never negative.
        /// </summary>
        public static float UphillM(Fit f, float datum, float liftM = FootprintFit.LiftM)
            => Mathf.Max(0f, (f.Max - datum) * TileMetres - liftM);

        /// <summary>
        /// What the skirt has left over once it has reached the lowest sample;
        /// negative where it falls short.
        /// </summary>
        public static float CoverageM(Fit f, float datum, float skirtM = 1f, float liftM = FootprintFit.LiftM)
            => skirtM - DownhillM(f, datum, liftM);
    }
}
