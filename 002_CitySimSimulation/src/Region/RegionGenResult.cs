/*
 * Carries a success flag, a terrain, an attempt count and a list of failure strings.
 */
using System.Collections.Generic;

namespace CitySim.Simulation.Region
{
    public sealed class RegionGenResult
    {
        public bool Success;
        public RegionTerrain Terrain;
        public int Attempts;
        public List<string> LastFailures = new List<string>();
    }
}
