/*
 * Path kinds, where Road is an alias of Street, plus the byte outcome of each cell: Laid, Kept or
 * Gap.
 */
namespace CitySim.Simulation.Cities {

/// <summary>A path's kind.</summary>
public enum PathKind { Street, MainRoad, Rail, PowerLine, Pipe, Subway, Road = Street }

public enum PathCell : byte { Laid, Kept, Gap }
}
