/*
 * Contract for applying an action to a read-only list of region zones.
 */
using System;
using System.Collections.Generic;

namespace CitySim.Simulation.Region
{
    public interface IZoneScheduler
    {
        void Run(IReadOnlyList<RegionZone> zones, Action<RegionZone> work);
    }
}
