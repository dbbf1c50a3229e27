// Skeleton: members only; issue 7 writes the body.
using UnityEngine;

namespace CitySim.CityPlay
{
    public static class CityTerrainSync
    {
        public static void Sync(CityGame g, GameObject islandRoot, CityRenderer r) { throw new System.NotImplementedException(); }
    }
}
