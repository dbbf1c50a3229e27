/*
 * Sorts zone codes into residential, commercial and industrial classes and picks the per-tile
 * zoning cost from GameData by density.
 */
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// Zone-kind classification and Z-tool cost.
    public static class Zones
    {
        /// <summary>
        /// Any code outside the six light and dense codes maps to ZoneClass.None.
        /// </summary>
        public static ZoneClass ClassOf(ZoneCode z)
        {
            switch (z)
            {
                case ZoneCode.ResLight:
                case ZoneCode.ResDense: return ZoneClass.Residential;
                case ZoneCode.ComLight:
                case ZoneCode.ComDense: return ZoneClass.Commercial;
                case ZoneCode.IndLight:
                case ZoneCode.IndDense: return ZoneClass.Industrial;
                default: return ZoneClass.None;
            }
        }

        public static bool IsLight(ZoneCode z)
        {
            return (z == ZoneCode.ResLight) || (z == ZoneCode.ComLight)
                   || (z == ZoneCode.IndLight);
        }

        public static bool IsRci(ZoneCode z)
        {
            return z == ZoneCode.ResLight || z == ZoneCode.ResDense
                   || z == ZoneCode.ComLight || z == ZoneCode.ComDense
                   || z == ZoneCode.IndLight || z == ZoneCode.IndDense;
        }

        /// 'Z' tool costs.
        public static int CostPerTile(ZoneCode z, GameData d)
        {
            // Only the three light codes take the light price; every other code, including codes
            // that are not RCI, is charged the dense price.
            return IsLight(z) ? d.Int("zoning.cost.light_per_tile") : d.Int("zoning.cost.dense_per_tile");
        }
    }
}
