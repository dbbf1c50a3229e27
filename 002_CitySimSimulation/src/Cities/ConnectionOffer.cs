namespace CitySim.Simulation.Cities {

/// <summary>What joining onto a neighbour across one link costs, and whether it is allowed at all.</summary>
public struct ConnectionOffer {
    /// <summary>
    /// When false, the link is cut and Cost does not apply.
    /// </summary>
    public bool Allowed;
    public int Cost;
    public string MessageKey;
}

}
