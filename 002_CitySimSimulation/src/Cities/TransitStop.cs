namespace CitySim.Simulation.Cities;
/// <summary>One transit stop on the map.</summary>
public sealed class TransitStop
{
    public int Id;
    public StopKind Kind;
    public int Tile;
    public string Name="";
    /// <summary>Direction tag of the stop; -1 when unset.</summary>
    public int Dir=-1;
    /// <summary>
    /// -1 means the stop belongs to no depot or no route.
    /// </summary>
    public int DepotId=-1,RouteId=-1;
    /// <summary>Riders since the last reset.</summary>
    public int BoardToday,AlightToday;
	// Yesterday's riders and running totals.
	public int BoardLast,AlightLast;
	public long BoardTotal,AlightTotal;
    /// <summary>Fare income taken at this stop.</summary>
    public long FareIncome;
}
