/*
 * Inventions numbered from zero; Count comes last, so its value is seventeen, the number of
 * members before it, Spare included.
 */
namespace CitySim.Simulation.Cities {

public enum Invention {
    Gas, Nuclear, Solar, Wind, Microwave, Fusion, Airport, Highways, Buses, Subways, WaterTreatment, Desalination,
    ArcologyIndustrial, ArcologyGarden, ArcologyShadow, ArcologyRocket, Spare, Count,
}

}
