using System;
using System.Collections.Generic;

namespace CitySim.Simulation.Region
{
    // one ledger line: what the fund added (positive) or gave out (negative), when, and for which plot
    public struct FundEntry
    {
        public int Tick;
        public int Plot;
        public long Amount;
        public FundEntry(int tick, int plot, long amount) { Tick = tick; Plot = plot; Amount = amount; }
    }

    public sealed class RegionFund
    {
        /// <summary>
        /// Equals TotalPaidIn minus TotalClaimed only while it is changed through PayIn and Claim.
        /// </summary>
        public long Balance;
        public long TotalPaidIn;
        public long TotalClaimed;
        public readonly List<FundEntry> Ledger = new List<FundEntry>();

        public void PayIn(int tick, int plot, long amount)
        {
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            // A zero pay-in changes nothing and adds no ledger line.
            if (amount == 0) return;
            Balance += amount;
            TotalPaidIn += amount;
            Ledger.Add(new FundEntry(tick, plot, amount));
        }

        // pays a claim out of the balance; refuses rather than going negative when the fund
        // cannot cover the amount
        public bool Claim(int tick, int plot, long amount)
        {
            // Zero, negative and uncovered claims return false and change nothing, so Claim never
            // makes the balance negative.
            if (amount <= 0 || amount > Balance) return false;
            Balance -= amount;
            TotalClaimed += amount;
            Ledger.Add(new FundEntry(tick, plot, -amount));
            return true;
        }

        // totals attributable to one plot
        public void TotalsFor(int plot, out long paidIn, out long claimed)
        {
            paidIn = 0; claimed = 0;
            foreach (FundEntry e in Ledger)
            {
                if (e.Plot != plot) continue;
                // Zero amounts are never recorded, so the sign alone tells a pay-in from a claim.
                if (e.Amount > 0) paidIn += e.Amount; else claimed += -e.Amount;
            }
        }
    }
}
