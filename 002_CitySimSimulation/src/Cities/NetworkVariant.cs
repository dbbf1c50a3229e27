namespace CitySim.Simulation.Cities {

/// <summary>
/// The route-variant flag every tile carries for each network: a bridge, or the entrance of a tunnel.
/// </summary>
public static class NetworkVariant {
    /// <summary>
    /// Bit flags, so a tile's variant can combine them.
    /// </summary>
    public const byte Plain = 0;
    public const byte Bridge = 1 << 0;
    public const byte TunnelEntrance = 1 << 1;
}

}
