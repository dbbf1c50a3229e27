using System;
using System.Collections.Generic;

namespace CitySim.Simulation.Region
{
    // the default: runs the per zone work one zone at a time, on the calling thread, in the order given
    public sealed class SequentialZoneScheduler : IZoneScheduler
    {
        /// <summary>
        /// Calls work once per zone, in list order. An exception from work stops the remaining
        /// zones.
        /// </summary>
        public void Run(IReadOnlyList<RegionZone> zones, Action<RegionZone> work)
        {
            for (int i = 0; i < zones.Count; i++) work(zones[i]);
        }
    }
}
