using System.Collections.Generic;
using CitySim.Simulation;
using CitySim.Simulation.Core;
namespace CitySim.Simulation.Cities;
/// <summary>One transit line. Its stops are in order.</summary>
public sealed class TransitRoute
{
    public int Id;
    public ServiceKind Kind;
    public string Name="";
    /// <summary>
    /// -1 means the route has no depot.
    /// </summary>
    public int DepotId=-1;
    /// <summary>Ordered stop ids (TransitStop handles).</summary>
    public readonly List<int> StopIds=new List<int>();
    public int Buses,LoopMs;
    // Per-route fare.
    public int FarePer2kmDollars;
    public int RunningCostDay;                 // computed; cached for UI
    public int RidersToday,RidersLast;
    public long RidersTotal,FareIncome;
    // Circuit. Path = the circuit's tiles in order; every tile on it is its own segment,
// so a loop may pass the same tile more than once. StopPathIndex gives each stop's position on the path.
    public int[]Path=new int[0];
    public int[]StopPathIndex=new int[0];
    /// <summary>Line distance from each stop to the next. (i->i+1) wraps.</summary>
    public int[]LineDist=new int[0];
    public int FareDollars=1;
    public int[]HourLoad=new int[0]; // riders by hour, since the last reset.
}
