using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Region
{
    /// <summary>
    /// The region clock: ticks every claimed plot's city together and keeps the fund they pay into.
    /// A zone's city counts its days on the region's calendar (a city founded at tick T starts at day
    /// T), so a city is up to date when its Days have reached the region's Tick.
    /// </summary>
    public sealed class RegionSimulation
    {
        public readonly GameData Data;
        public readonly RegionSettings Settings;
        public readonly RegionFund Fund = new RegionFund();
        public int Tick { get; internal set; }
        /// <summary>The plot whose city is on screen, or -1.</summary>
        public int OnScreenPlot = -1;

        private readonly List<RegionZone> _zones = new List<RegionZone>();
        private readonly IZoneScheduler _scheduler = new SequentialZoneScheduler();
        private readonly GameClock _clock;
        private readonly int _startYear;

        public RegionSimulation(GameData data, RegionSettings settings)
        {
            Data = data;
            Settings = settings;
            _startYear = data.Int("region.start_year");
            _clock = GameClock.FromData(data, _startYear);
        }

        /// <summary>The founded zones in plot order.</summary>
        public IReadOnlyList<RegionZone> Zones => _zones;

        public RegionZone ZoneAt(int plot)
        {
            foreach (RegionZone z in _zones)
                if (z.Plot == plot) return z;
            return null;
        }

        /// <summary>A new city on the plot's map, at the region's date, with the starting funds,
        /// trend and bonds of its difficulty.</summary>
        public RegionZone FoundZone(int plot, CityMap map, ulong seed)
        {
            var city = new City(map, Data, seed, _startYear, 0L);
            city.Budget.ApplyDifficulty(city.Difficulty);
            city.Days = Tick;
            city.Initialise();
            return Add(new RegionZone(plot, Tick, city));
        }

        /// <summary>Adopts a city loaded from its own save, ticking it forward to the region's date;
        /// advanced is the number of ticks that took.</summary>
        public void AddExisting(int plot, int foundedTick, City city, out int advanced)
        {
            advanced = CatchUp(city, Tick);
            Add(new RegionZone(plot, foundedTick, city));
        }

        /// <summary>Forgets the plot's city; the fund and its ledger keep what it paid and claimed.</summary>
        public void RemoveZone(int plot)
        {
            _zones.RemoveAll(z => z.Plot == plot);
        }

        /// <summary>One region tick: every city ticks, then each pays its fund tax, in plot order.</summary>
        public void TickOnce()
        {
            bool suppress = !Settings.DisastersEnabled;
            _scheduler.Run(_zones, z => { z.City.Disasters.Suppressed = suppress; z.City.Tick(); });
            foreach (RegionZone z in _zones) Fund.PayIn(Tick, z.Plot, z.City.Budget.TakeFundTax());
            Tick++;
        }

        /// <summary>Pays the plot's city out of the fund; false (and nothing changed) when the plot has
        /// no city or the fund cannot cover the amount.</summary>
        public bool Claim(int plot, long amount)
        {
            RegionZone z = ZoneAt(plot);
            if (z == null || !Fund.Claim(Tick, plot, amount)) return false;
            z.City.Budget.ReceiveFundClaim(amount);
            return true;
        }

        /// <summary>The world clock's date, the start offset included; the fraction of the next tick
        /// only moves the time of day.</summary>
        public GameDateTime Now(double tickFraction) => _clock.At(Tick + Settings.StartOffsetTicks, tickFraction);

        /// <summary>SHA-256 over the tick, the fund with its ledger, and each zone with its city's hash.</summary>
        public string Hash()
        {
            using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var scalars = new List<long> { Tick, Fund.Balance, Fund.TotalPaidIn, Fund.TotalClaimed, Fund.Ledger.Count };
            foreach (FundEntry e in Fund.Ledger) { scalars.Add(e.Tick); scalars.Add(e.Plot); scalars.Add(e.Amount); }
            scalars.Add(_zones.Count);
            foreach (RegionZone z in _zones) { scalars.Add(z.Plot); scalars.Add(z.FoundedTick); }
            foreach (long v in scalars) sha.AppendData(BitConverter.GetBytes(v));
            foreach (RegionZone z in _zones) sha.AppendData(System.Text.Encoding.ASCII.GetBytes(z.City.Hash()));
            return BitConverter.ToString(sha.GetHashAndReset()).Replace("-", "").ToLowerInvariant();
        }

        internal RegionZone Add(RegionZone zone)
        {
            int i = 0;
            while (i < _zones.Count && _zones[i].Plot < zone.Plot) i++;
            _zones.Insert(i, zone);
            return zone;
        }

        /// <summary>Ticks the city until its Days reach the given day (a disaster holds Days still, so
        /// its ticks count too); returns the ticks run.</summary>
        internal int CatchUp(City city, int day)
        {
            int ticks = 0;
            city.Disasters.Suppressed = !Settings.DisastersEnabled;
            for (; city.Days < day; ticks++) city.Tick();
            return ticks;
        }
    }
}
