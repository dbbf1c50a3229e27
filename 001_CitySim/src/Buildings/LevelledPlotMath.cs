using System;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// Pure static helpers for the levelled house plot: metric computation
    /// and cut/fill volumes. All constants centralised here.
    ///
    /// All distances in world-metres unless noted otherwise.
    /// T = 16 units per metre (tile size = 16 m).
    /// </summary>
    public static class LevelledPlotMath
    {
        // ─── Constants ──────────────────────────────────────────────────────

        /// <summary>Units per metre (16 u = 1 m, tile size).</summary>
        public const float T = 16f;

        /// <summary>Centre-to-edge half-width of the house plot (48 m × 48 m footprint).</summary>
        public const float HalfM = 24f;

        /// <summary>Wearing-surface thickness above the pavement bed.</summary>
        public const float PaveM = 0.32f;

        public const float CarriageM = 0.17f;

        public const float KerbM = 0.25f;

        public const float PavementDepthM = 4.06f;

        /// <summary>Skirt depth below the plateau that hides fill faces.</summary>
        public const float SkirtM = 1.0f;

        /// <summary>Maximum kerb drop (m) the step-detection threshold tolerates when scanning outward.</summary>
        public const float KerbOkM = 0.15f;

        /// <summary>Ramp gradient fraction for the pavement ramp up to the plateau.</summary>
        public const float RampSlope = 1f / 12f;

        /// <summary>
        /// Computes all plot metrics for the given ground/pavement profiles.
        /// Sample count: n×n grid samples (n = 49 by default) + 193 rim samples.
        /// </summary>
        public static Metrics Compute(
            Func<float, float, float> ground,
            Func<float, float>        pave,
            float L,
            float doorDepth,
            int n = 49)
        {
            var met = new Metrics
            {
                L          = L,
                DoorDepth  = doorDepth,
                CoverDepth = Mathf.Max(0f, doorDepth - 0.5f),
            };

            // ── Grid sweep (n×n samples over the full footprint) ─────────────
            float step = (2f * HalfM) / (n - 1);
            var samples = new float[n * n];
            for (int gz = 0; gz < n; gz++)
                for (int gx = 0; gx < n; gx++)
                    samples[gz * n + gx] = ground(-HalfM + gx * step, -HalfM + gz * step);

            // ── Cut/fill and mass metrics ─────────────────────────────────────
            double cutVol = 0, fillVol = 0, pokeArea = 0;
            float cellArea = step * step;
            int cells = n - 1;

            for (int gz = 0; gz < cells; gz++)
                for (int gx = 0; gx < cells; gx++)
                {
                    float h00 = samples[gz * n + gx]       - L;
                    float h10 = samples[gz * n + gx + 1]   - L;
                    float h01 = samples[(gz + 1) * n + gx]     - L;
                    float h11 = samples[(gz + 1) * n + gx + 1] - L;

                    // KerbM is 0.25, so this product is the mean of the four corner heights. The
                    // same holds for negAvg and avgH.
                    float posAvg = (Mathf.Max(h00,0) + Mathf.Max(h10,0) +
                                   Mathf.Max(h01,0) + Mathf.Max(h11,0)) * KerbM;
                    float negAvg = (Mathf.Max(-h00,0) + Mathf.Max(-h10,0) +
                                   Mathf.Max(-h01,0) + Mathf.Max(-h11,0)) * KerbM;

                    cutVol  += posAvg * cellArea;
                    fillVol += negAvg * cellArea;

                    // Poke: ground lies above the plateau on average over the cell
                    float avgH = (h00 + h10 + h01 + h11) * KerbM;
                    if (avgH > 0)
                        pokeArea += cellArea;
                }

            met.CutVol   = (float)cutVol;
            met.FillVol  = (float)fillVol;
            met.PokeArea = (float)pokeArea;

            // ── Per-cell and peripheral ground-rise maxima ────────────────────
            for (int i = 0; i < samples.Length; i++)
            {
                // The maxima start at 0, so none of them goes negative. If the ground lies wholly
                // above L, FillMax stays 0.
                met.CutMax  = Mathf.Max(met.CutMax,  samples[i] - L);
                met.FillMax = Mathf.Max(met.FillMax, L - samples[i]);
            }

            // West / East edge columns (gx 0 and n-1)
            for (int gz = 0; gz < n; gz++)
            {
                float w = samples[gz * n]           - L;
                float e = samples[gz * n + n - 1]   - L;
                met.WestCut  = Mathf.Max(met.WestCut,  w);
                met.WestFill = Mathf.Max(met.WestFill, -w);
                met.EastCut  = Mathf.Max(met.EastCut,  e);
                met.EastFill = Mathf.Max(met.EastFill, -e);
            }
            // Rear edge row (gz = 0)
            for (int gx = 0; gx < n; gx++)
            {
                float r = samples[gx] - L;
                met.RearCut  = Mathf.Max(met.RearCut,  r);
                met.RearFill = Mathf.Max(met.RearFill, -r);
            }

            // ── Rim profile scan (0.25 m pitch, −24 … +24 m, 193 samples) ──

            const int rim = 193;
            // 48 m over 192 intervals gives a 0.25 m pitch. Both ends are sampled, so a rim that
            // qualifies everywhere totals 48.25 m.
            float rimStep = (2f * HalfM) / (rim - 1);
            // These start at the extremes so that the first sample replaces both.
            met.PMin = float.MaxValue;
            met.PMax = float.MinValue;
            met.Entrance = pave(0f);

            double stepFree = 0, lip = 0, riser = 0;
            // For example, doorDepth 1.7 gives CoverDepth 1.2 and lipReq 0.1 m. The step-free band
            // is then −0.03 … 0.1 m.
            float lipReq = RampSlope * met.CoverDepth;

            for (int i = 0; i < rim; i++)
            {
                float u  = -HalfM + i * rimStep;
                float pv = pave(u);
                float rv = pv - L;

                met.PMin = Mathf.Min(met.PMin, pv);
                met.PMax = Mathf.Max(met.PMax, pv);
                met.LipMax  = Mathf.Max(met.LipMax, -rv);
                met.RiseMax = Mathf.Max(met.RiseMax, rv);
                met.GapMaxAbs = Mathf.Max(met.GapMaxAbs, Mathf.Abs(rv));

                if (rv >= -0.03f && rv <= lipReq) stepFree += rimStep;
                if (rv < -0.15f)                  lip      += rimStep;
                if (rv > lipReq)
                {
                    riser += rimStep;
                    met.RiserMax = Mathf.Max(met.RiserMax, rv - lipReq);
                }
                if (rv > 0)
                    met.CoverMax = Mathf.Max(met.CoverMax, Mathf.Min(rv, lipReq));
            }

            met.GapW = pave(-HalfM) - L;
            met.GapE = pave( HalfM) - L;

            met.StepFreeLength = (float)stepFree;
            met.LipLength      = (float)lip;
            met.RiserLength    = (float)riser;

            // ── Flat apron at the entrance ─────────────────────────────────

            float apron = 0;
            // The apron is measured only when the entrance itself is within KerbOkM. Each side
            // then grows in 0.25 m steps until the pavement departs by more than 0.15 m or the
            // side reaches 24 m.
            if (Mathf.Abs(pave(0f) - L) <= KerbOkM)
            {
                float scanR = 0;
                while (scanR < HalfM && Mathf.Abs(pave(-scanR - KerbM) - L) <= KerbOkM)
                    scanR += KerbM;
                float scanL = 0;
                while (scanL < HalfM && Mathf.Abs(pave(scanL + KerbM) - L) <= KerbOkM)
                    scanL += KerbM;
                apron = scanR + scanL;
            }
            met.ApronWidth = apron;

            // ── Edge-wall metrics ─────────────────────────────────────────

            float worstSide = Mathf.Max(
                Mathf.Max(met.WestCut, met.WestFill),
                Mathf.Max(met.EastCut, met.EastFill));
            float worstRear = Mathf.Max(met.RearCut, met.RearFill);
            met.WallMax = Mathf.Max(Mathf.Max(worstSide, worstRear), met.GapMaxAbs);

            // Worst cut, or the part of the worst fill that the skirt does not hide
            float cutOnly   = Mathf.Max(
                Mathf.Max(met.WestCut, met.EastCut),
                Mathf.Max(met.RearCut, met.RiseMax));
            float fillOnly  = Mathf.Max(
                Mathf.Max(met.WestFill, met.EastFill),
                Mathf.Max(met.RearFill, met.LipMax));
            // The skirt hides the first SkirtM of fill, so a 1.4 m fill counts as 0.4 m here. Cut
            // is never hidden.
            met.WallMaxBeyondSkirt = Mathf.Max(cutOnly, Mathf.Max(0f, fillOnly - SkirtM));

            return met;
        }

        /// <summary>
        /// Computes the current (native) plate elevation — mean ground + 300 mm
        /// (the native house-plate lift above ground).
        /// </summary>
        public static float CurrentPlateM(Func<float, float, float> ground)
        {
            double sum = 0;
            int count = 0;
            // 13 × 13 = 169 samples at a 4 m pitch span −24 … +24 m. The 0.3 m plate lift is added
            // after averaging.
            for (int z = 0; z < 13; z++)
                for (int x = 0; x < 13; x++)
                {
                    sum += ground(-HalfM + 4f * x, -HalfM + 4f * z);
                    count++;
                }
            return (float)(sum / count) + 0.3f;
        }

        // ─── Metrics data class ──────────────────────────────────────────────

        /// <summary>All measured metrics from a Compute() call.</summary>
        public sealed class Metrics
        {
            public float L;
            public float Entrance;
            public float PMin, PMax;          // rim height range
            public float DoorDepth;           // nose gap / doorstep depth (m)
            public float CoverDepth;          // pavement/porch tread depth (m)
            public float GapW, GapE;          // gap at West / East edge (m)
            public float GapMaxAbs;           // worst gap magnitude anywhere on rim (m)
            public float LipMax;              // worst pavement lip (m)
            public float RiseMax;             // worst above-ground rise (m)
            public float CutMax;              // worst ground-above-plateau (m)
            public float FillMax;             // worst ground-below-plateau (m)
            public float CutVol;              // cut volume (m³, trapezoidal)
            public float FillVol;             // fill volume (m³)
            public float PokeArea;            // area where ground lies above the plateau (m²)
            public float WestCut,  WestFill;
            public float EastCut,  EastFill;
            public float RearCut,  RearFill;
            public float WallMax;             // worst cut/fill/gap anywhere
            public float WallMaxBeyondSkirt;  // worst cut, or fill beyond the skirt
            public float ApronWidth;          // flat apron width at centre (m)
            public float StepFreeLength;      // rim length within −30 mm … lipReq (m)
            public float LipLength;           // rim length with lip > 150 mm (m)
            public float RiserLength;         // rim length with rise > lipReq (m)
            public float RiserMax;            // worst rise above lipReq (m)
            public float CoverMax;            // worst tread rise (m)
        }
    }
}
