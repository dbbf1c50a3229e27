namespace CitySim.Simulation.Cities
{
    /// <summary>Places a bus stop on one kerb of a road tile (or removes the one there), priced transit.bus_stop.cost.</summary>
    public sealed class BusStopCommand : ICommand
    {
        public int X, Y, Kerb;
        /// <summary>Why the last Apply was refused; null when it was not.</summary>
        public string Why;

        public BusStopCommand(int x, int y, int kerb) { X = x; Y = y; Kerb = kerb; }

        public bool Apply(City c) => c.Transit.PlaceStop(c, X, Y, Kerb, out Why);

        public string Describe() { return "busstop " + X + "," + Y + " kerb " + Kerb; }
    }

    /// <summary>Names a stop (kind 0), route (1) or depot (2).</summary>
    public sealed class RenameTransitCommand : ICommand
    {
        public int Kind, Id;
        public string Name;

        public RenameTransitCommand(int kind, int id, string name) { Kind = kind; Id = id; Name = name; }

        public bool Apply(City c) => c.Transit.Rename(Kind, Id, Name);

        public string Describe() { return "rename " + Kind + " " + Id + " " + Name; }
    }

    /// <summary>Sets a route's fares in dollars: the base fare and the fare per 2 km (each 0 to 20).</summary>
    public sealed class FareCommand : ICommand
    {
        public int RouteId, BaseDollars, Per2kmDollars;

        public FareCommand(int routeId, int baseDollars, int per2kmDollars) { RouteId = routeId; BaseDollars = baseDollars; Per2kmDollars = per2kmDollars; }

        public bool Apply(City c) => c.Transit.SetFares(RouteId, BaseDollars, Per2kmDollars);

        public string Describe() { return "fare " + RouteId + " " + BaseDollars + " " + Per2kmDollars; }
    }
}
