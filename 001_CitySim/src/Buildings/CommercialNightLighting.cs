using System.Collections.Generic;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// Night shopfronts: which window groups of a commercial model are lit.
    ///
    /// Window groups are read from the model's UV2 channel (x * 16 is the group
    /// index, y &gt; 0 marks a window). The lit mask is a function of the city seed
    /// and the building's tile, through ApartmentModels.WindowMask.
    /// </summary>
    public static class CommercialNightLighting
    {
        /// <summary>
        /// Bit mask of the window groups this model actually has.
        /// </summary>
        public static int UsedGroups(BuildingPackage pkg)
        {
            var list = new List<Vector2>();
            // Only LOD 0's UV2 channel is read.
            pkg.Lods[0].GetUVs(2, list);
            int mask = 0;
            foreach (var uv in list)
                if (uv.y > 0f)
                    mask |= 1 << Mathf.Clamp(Mathf.RoundToInt(uv.x * 16f), 0, 15);
            return mask;
        }

        /// <summary>
        /// The per-instance lighting mask, from the city seed and the building's tile.
        /// </summary>
        public static int MaskFor(BuildingPackage pkg, ulong citySeed, int tile, int litPercent = 70)
            => ApartmentModels.WindowMask(citySeed, tile, UsedGroups(pkg), litPercent);

        /// <summary>
        /// Fraction of this model's window area that belongs to groups present in
        /// <paramref name="mask"/>; also counts the groups used and the groups lit.
        /// </summary>
        public static float LitAreaShare(BuildingPackage pkg, int mask, out int groupsUsed, out int groupsLit)
        {
            var m = pkg.Lods[0];
            var v = m.vertices;
            var t = m.triangles;
            var list = new List<Vector2>();
            m.GetUVs(2, list);
            double total = 0, lit = 0;
            for (int i = 0; list.Count > 0 && i < t.Length; i += 3)
            {
                var uv = list[t[i]];
                // The triangle's first vertex decides whether it is a window and which group it
                // joins.
                if (uv.y <= 0) continue;
                // Half the cross product's magnitude is the triangle area; the 256 factor cancels
                // in lit / total.
                double a = Vector3
                    .Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]])
                    .magnitude * 0.5 * 256d;
                int k = Mathf.Clamp(Mathf.RoundToInt(uv.x * 16), 0, 15);
                total += a;
                if ((mask >> k & 1) != 0) lit += a;
            }
            int used = UsedGroups(pkg);
            groupsUsed = 0;
            groupsLit = 0;
            for (int k = 0; k < 16; k++)
            {
                if ((used >> k & 1) != 0) groupsUsed++;
                // Only groups the model has are counted, so mask bits for absent groups change
                // nothing.
                if ((used >> k & 1) != 0 && (mask >> k & 1) != 0) groupsLit++;
            }
            // A model with no window triangles returns 0 rather than dividing by zero.
            return total > 0 ? (float)(lit / total) : 0f;
        }
    }
}
