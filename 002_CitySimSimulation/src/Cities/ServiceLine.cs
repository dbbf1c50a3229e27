using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities {

/// <summary>The five service lines.</summary>
public enum ServiceLine { Police, Fire, Health, Schools, Colleges }

}
