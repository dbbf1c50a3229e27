/*
 * Builds the quads of a ribbed panel wall standing on the plan edge from pA to pB and passes each
 * quad to the mesh builder mb. At any point along the run, the wall's top and bottom are the
 * larger and smaller of two linearly interpolated heights, yA→yB and zA→zB, so either pair may be
 * the higher. The run is split into equal bays. Each bay gets a top rib, inner ribs at tier lines,
 * a base rib, recessed infill between the ribs, and a solid pier at each end. CoalTrial lengths
 * are divided by Tm to reach scene units, and the method returns how many quads it emitted.
 */
namespace CitySim.CityPlay
{
    using System;
    using UnityEngine;

    public static class CoalPanelFace
    {
        /// <summary>
        /// Positions along the run (sM) and CoalTrial sizes are in units Tm times larger than scene
        /// units, so p divides them back.
        /// </summary>
        private const float Tm = 16.0f;

        public static int Emit(global::CitySim.CityPlay.CoalDriveway.MB mb, Vector3 pA, Vector3 pB, float yA, float yB, float zA, float zB, Vector3 air, CoalTrial s, Vector4 cell)
        {
            Vector3 rib = new(pB.x - pA.x, 0f, pB.z - pA.z);
            float len = rib.magnitude;
            // A plan edge of near-zero length has no direction, so nothing is drawn and 0 is
            // returned.
            if (len < 1e-5f)
            {
                return 0;
            }

            Vector3 along = rib / len;
            float lenM = len * Tm;
            // Air is flattened to horizontal so front faces point level, and ret points into the
            // wall, away from it.
            air = new Vector3(air.x, 0f, air.z).normalized;
            Vector3 ret = -air;
            float rd = s.RibDepth / Tm;
            Vector3 origin = new(pA.x, 0f, pA.z);

            // p maps run position sM, height y and a depth fraction (0 for the front face, 1 for
            // RibDepth behind it) to a scene point.
            Func<float, float, float, Vector3> p = (sM, y, depth) => origin + (along * (sM / Tm)) + (ret * (depth * rd)) + new Vector3(0f, y, 0f);
            Func<float, float> top = sM => { float t = sM / lenM; return Mathf.Max(Mathf.Lerp(yA, yB, t), Mathf.Lerp(zA, zB, t)); };
            Func<float, float> bot = sM => { float t = sM / lenM; return Mathf.Min(Mathf.Lerp(yA, yB, t), Mathf.Lerp(zA, zB, t)); };

            // Example: len 2 gives lenM 32. With Bay 10, round(3.2) makes 3 bays about 10.67 wide,
            // and pier is capped at a quarter of that, about 2.67.
            int bays = Mathf.Max(1, Mathf.RoundToInt(lenM / s.Bay));
            float bw = lenM / bays;
            float pier = Mathf.Min(s.Pier, bw * 0.25f);
            float ribJ = s.RibH / Tm;
            float baseJ = s.BaseRibH / Tm;
            int n = 0;

            for (int b = 0; b < bays; b++)
            {
                float s0 = b * bw;
                float s1 = s0 + bw;
                float r0 = s0 + pier;
                float r1 = s1 - pier;
                // The tier count uses the taller end of the bay, so a sloped bay still gets ribs
                // spaced near Tier.
                float barH = Mathf.Max(top(s0) - bot(s0), top(s1) - bot(s1));
                int tiers = Mathf.Max(1, Mathf.RoundToInt(barH * Tm / s.Tier));
                // y(sM, 0) is the top and y(sM, tiers) the bottom, with tier lines spaced evenly
                // between them.
                Func<float, int, float> y = (sM, k) => top(sM) - ((top(sM) - bot(sM)) * k / tiers);

                // Top rib: front face and top cap span the whole bay, while the underside spans
                // only the infill between the piers.
                Quad(mb, p(s0, y(s0, 0) - ribJ, 0f), p(s1, y(s1, 0) - ribJ, 0f), p(s1, y(s1, 0), 0f), p(s0, y(s0, 0), 0f), air, cell);
                n++;
                Quad(mb, p(s0, y(s0, 0), 1f), p(s1, y(s1, 0), 1f), p(s1, y(s1, 0), 0f), p(s0, y(s0, 0), 0f), Vector3.up, cell);
                n++;
                Quad(mb, p(r0, y(r0, 0) - ribJ, 0f), p(r1, y(r1, 0) - ribJ, 0f), p(r1, y(r1, 0) - ribJ, 1f), p(r0, y(r0, 0) - ribJ, 1f), Vector3.down, cell);
                n++;

                // Each inner rib is centred on its tier line, with half the rib height above and
                // half below.
                for (int k = 1; k < tiers; k++)
                {
                    float c0 = ribJ * 0.5f;
                    Quad(mb, p(r0, y(r0, k) - c0, 0f), p(r1, y(r1, k) - c0, 0f), p(r1, y(r1, k) + c0, 0f), p(r0, y(r0, k) + c0, 0f), air, cell);
                    n++;
                    Quad(mb, p(r0, y(r0, k) + c0, 1f), p(r1, y(r1, k) + c0, 1f), p(r1, y(r1, k) + c0, 0f), p(r0, y(r0, k) + c0, 0f), Vector3.up, cell);
                    n++;
                    Quad(mb, p(r0, y(r0, k) - c0, 0f), p(r1, y(r1, k) - c0, 0f), p(r1, y(r1, k) - c0, 1f), p(r0, y(r0, k) - c0, 1f), Vector3.down, cell);
                    n++;
                }

                // The base rib rises baseJ above the bottom.
                Quad(mb, p(s0, y(s0, tiers), 0f), p(s1, y(s1, tiers), 0f), p(s1, y(s1, tiers) + baseJ, 0f), p(s0, y(s0, tiers) + baseJ, 0f), air, cell);
                n++;
                Quad(mb, p(r0, y(r0, tiers) + baseJ, 1f), p(r1, y(r1, tiers) + baseJ, 1f), p(r1, y(r1, tiers) + baseJ, 0f), p(r0, y(r0, tiers) + baseJ, 0f), Vector3.up, cell);
                n++;

                for (int k = 0; k < tiers; k++)
                {
                    float yr0 = y(r0, k) - (k == 0 ? ribJ : ribJ * 0.5f);
                    float yr1 = y(r1, k) - (k == 0 ? ribJ : ribJ * 0.5f);
                    float yr2 = y(r1, k + 1) + (k + 1 == tiers ? baseJ : ribJ * 0.5f);
                    float yr3 = y(r0, k + 1) + (k + 1 == tiers ? baseJ : ribJ * 0.5f);
                    // The recessed back wall is drawn only where the lower edge of the rib above
                    // sits higher than the upper edge of the rib below at either end. Where the
                    // ribs overlap, no gap shows.
                    if (!(yr0 <= yr3) || !(yr1 <= yr2))
                    {
                        Quad(mb, p(r0, yr3, 1f), p(r1, yr2, 1f), p(r1, yr1, 1f), p(r0, yr0, 1f), air, cell);
                        n++;
                    }
                }

                // Piers: full-height front faces cover s0 to r0 and r1 to s1, and the side faces
                // at r0 and r1 face into the bay to close the recess.
                Quad(mb, p(s0, bot(s0), 0f), p(r0, bot(r0), 0f), p(r0, top(r0), 0f), p(s0, top(s0), 0f), air, cell);
                n++;
                Quad(mb, p(r1, bot(r1), 0f), p(s1, bot(s1), 0f), p(s1, top(s1), 0f), p(r1, top(r1), 0f), air, cell);
                n++;
                Quad(mb, p(r0, bot(r0), 1f), p(r0, bot(r0), 0f), p(r0, top(r0), 0f), p(r0, top(r0), 1f), along, cell);
                n++;
                Quad(mb, p(r1, bot(r1), 0f), p(r1, bot(r1), 1f), p(r1, top(r1), 1f), p(r1, top(r1), 0f), -along, cell);
                n++;
            }

            // Per bay this counts 5 + 3·(tiers − 1) + 4 quads, plus one for each open infill gap.
            return n;
        }

        /// <summary>
        /// Passes the four corners, the facing direction and cell through to mb.Quad unchanged.
        /// </summary>
        private static void Quad(global::CitySim.CityPlay.CoalDriveway.MB mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 hint, Vector4 cell)
        {
            mb.Quad(a, b, c, d, hint, cell);
        }
    }
}
