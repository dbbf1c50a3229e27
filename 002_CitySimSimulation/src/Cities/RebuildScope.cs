namespace CitySim.Simulation.Cities {

/// <summary>
/// How much of the derived state a rebuild re-derives.
/// </summary>
public enum RebuildScope : byte {
    /// <summary>
    /// Ordered from narrowest to widest rebuild.
    /// </summary>
    Stops,
    Buildings,
    Full, // a load or a bulldoze
}

}
