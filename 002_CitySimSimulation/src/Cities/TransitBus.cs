namespace CitySim.Simulation.Cities;
/// <summary>One vehicle.</summary>
public sealed class TransitBus
{
    public int Id;
    public int DepotId;
    /// <summary>The configured seat count.</summary>
    public int Seats;
    public int Look;
    public int BornDay;
    public long RidersTotal;
    /// <summary>
    /// -1 while the bus serves no route.
    /// </summary>
    public int RouteId=-1;
}
