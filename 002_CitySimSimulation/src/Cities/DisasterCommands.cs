namespace CitySim.Simulation.Cities
{
    /// <summary>Starts a disaster at a random tile; game time stands still until it is over. Refused while one is under way.</summary>
    public sealed class DisasterCommand : ICommand
    {
        public Disaster Disaster;

        public DisasterCommand(Disaster d) { Disaster = d; }

        public bool Apply(City c)
        {
            if (Disaster == Disaster.None || c.InDisaster) return false;
            c.Disasters.Start(Disaster);
            return true;
        }

        public string Describe() { return "disaster " + Disaster; }
    }

    /// <summary>Sends (or moves) a fire, police or military unit to a tile during a disaster.</summary>
    public sealed class DispatchCommand : ICommand
    {
        public UnitKind Unit;
        public int X, Y;

        public DispatchCommand(UnitKind unit, int x, int y) { Unit = unit; X = x; Y = y; }

        public bool Apply(City c) => c.Disasters.Dispatch(Unit, X, Y);

        public string Describe() { return "dispatch " + Unit + " " + X + "," + Y; }
    }

    /// <summary>Answers the pending offer of a military base.</summary>
    public sealed class MilitaryOfferCommand : ICommand
    {
        public bool Accept;

        public MilitaryOfferCommand(bool accept) { Accept = accept; }

        public bool Apply(City c) => c.Rewards.AnswerMilitaryOffer(Accept);

        public string Describe() { return "military " + (Accept ? "accept" : "decline"); }
    }
}
