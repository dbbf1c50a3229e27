using System.Collections.Generic;
namespace CitySim.Simulation.Cities;
/// <summary>A bus depot and its fleet.</summary>
public sealed class TransitDepot
{
    public int Id;
    /// <summary>The bus depot anchor tile.</summary>
    public int Anchor;
    public string Name="";
    /// <summary>
    /// Ids of this depot's buses; the list itself is never replaced, only its contents.
    /// </summary>
    public readonly List<int> BusIds=new List<int>();
}
