namespace CitySim.Simulation.Map
{
    /// <summary>
    /// Codes a road tile's CityMap.Variant may hold. Plain, Bridge and Tunnel are the values of
    /// NetworkVariant (Plain, Bridge, TunnelEntrance); Driven marks a road whose cars the traffic
    /// system draws itself, so they are left out of the per-tile traffic map.
    /// </summary>
    public enum Road : byte { Plain = 0, Bridge = 1, Tunnel = 2, Driven = 4 }
}
