namespace CitySim.Simulation.Cities
{
    /// <summary>Sets one zone class's tax rate; refused outside budget.tax.rate_min..rate_max.</summary>
    public sealed class TaxCommand : ICommand
    {
        public ZoneClass Zone;
        public int Rate;

        public TaxCommand(ZoneClass zone, int rate) { Zone = zone; Rate = rate; }

        public bool Apply(City c) => Zone >= ZoneClass.Residential && Zone <= ZoneClass.Industrial && c.Budget.SetTaxRate(Zone, Rate);

        public string Describe() { return "tax " + Zone + " " + Rate; }
    }

    /// <summary>Sets the share of the city's profit paid into the region fund; refused outside region.fund.tax_percent_min..max.</summary>
    public sealed class FundTaxCommand : ICommand
    {
        public int Percent;

        public FundTaxCommand(int percent) { Percent = percent; }

        public bool Apply(City c) => c.Budget.SetFundTaxPercent(Percent);

        public string Describe() { return "fundtax " + Percent; }
    }

    /// <summary>Sets the funding percentage (0 to 100) of a service line or of a transport network.</summary>
    public sealed class FundingCommand : ICommand
    {
        public readonly bool Transport;
        public readonly int Line;
        public int Percent;

        public FundingCommand(ServiceLine line, int percent) { Line = (int)line; Percent = percent; }

        public FundingCommand(TransitLine line, int percent) { Transport = true; Line = (int)line; Percent = percent; }

        public bool Apply(City c)
        {
            int[] funding = Transport ? c.Transport.Funding : c.Services.Funding;
            if (Line < 0 || Line >= funding.Length || Percent < 0 || Percent > 100) return false;
            funding[Line] = Percent;
            return true;
        }

        public string Describe() { return "funding " + (Transport ? ((TransitLine)Line).ToString() : ((ServiceLine)Line).ToString()) + " " + Percent; }
    }

    /// <summary>Enacts or repeals an ordinance.</summary>
    public sealed class OrdinanceCommand : ICommand
    {
        public Ordinance Ordinance;
        public bool On;

        public OrdinanceCommand(Ordinance o, bool on) { Ordinance = o; On = on; }

        public bool Apply(City c)
        {
            if (Ordinance < 0 || Ordinance >= Ordinance.Count) return false;
            c.Budget.Set(Ordinance, On);
            return true;
        }

        public string Describe() { return "ordinance " + Ordinance + (On ? " on" : " off"); }
    }

    /// <summary>Issues a bond, or repays the oldest; the budget refuses past its limits.</summary>
    public sealed class BondCommand : ICommand
    {
        public bool Repay;

        public BondCommand(bool repay) { Repay = repay; }

        public bool Apply(City c) => Repay ? c.Budget.RepayBond() : c.Budget.IssueBond();

        public string Describe() { return Repay ? "bond repay" : "bond issue"; }
    }
}
