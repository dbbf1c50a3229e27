namespace CitySim.Simulation.Cities {

/// <summary>The eighteen disasters.</summary>
public enum Disaster {
    /// <summary>
    /// None is 0, the default, followed by the eighteen disasters.
    /// </summary>
    None, Fire, Flood, Riot, ToxicSpill, AirCrash, Earthquake, Tornado, Monster, Meltdown, Microwave, Volcano,
    Firestorm, MassRiots, MassFloods, PollutionAccident, Hurricane, HelicopterCrash, PlaneCrash,
    /// <summary>Named by the game's disaster buttons; the disaster system starts nothing for them.</summary>
    ShipCrash, Meteor, AlienCrash,
}

}
