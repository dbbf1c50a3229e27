using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// The settings-facing pace options, kept in the data as pace.&lt;option&gt; flags. pace.modern
    /// (set by the game) turns every option on; WriteTo writes each option explicitly and clears
    /// pace.modern, so a later Read returns exactly what was written.
    /// </summary>
    public sealed class PaceSettings
    {
        public bool DailyMoney, NoInventions, AgeingShutdown, LiveStatus, EvenGrowth, RoadsConduct,
                    NoAbandonWithDemand, Congestion, HourlyUpdates;

        /// <summary>Money moves by the game hour: hourly updates over daily money.</summary>
        public bool HourlyMoney => HourlyUpdates && DailyMoney;
        /// <summary>Status scans run at hour ends: hourly updates over live status.</summary>
        public bool HourlyScans => HourlyUpdates && LiveStatus;
        public bool Any => DailyMoney || NoInventions || AgeingShutdown || LiveStatus || EvenGrowth || RoadsConduct
                           || NoAbandonWithDemand || Congestion || HourlyUpdates;

        public static PaceSettings Read(GameData d)
        {
            bool modern = d.Has("pace.modern") && d.Bool("pace.modern");
            return new PaceSettings
            {
                DailyMoney = modern || d.Bool("pace.daily_money"),
                NoInventions = modern || d.Bool("pace.no_inventions"),
                AgeingShutdown = modern || d.Bool("pace.ageing_shutdown"),
                LiveStatus = modern || d.Bool("pace.live_status"),
                EvenGrowth = modern || d.Bool("pace.even_growth"),
                RoadsConduct = modern || d.Bool("pace.roads_conduct"),
                NoAbandonWithDemand = modern || d.Bool("pace.no_abandon_with_demand"),
                Congestion = modern || d.Bool("pace.congestion"),
                HourlyUpdates = modern || d.Bool("pace.hourly_updates")
            };
        }

        public void WriteTo(GameData d)
        {
            d.Set("pace.modern", 0);
            d.Set("pace.daily_money", DailyMoney ? 1 : 0);
            d.Set("pace.no_inventions", NoInventions ? 1 : 0);
            d.Set("pace.ageing_shutdown", AgeingShutdown ? 1 : 0);
            d.Set("pace.live_status", LiveStatus ? 1 : 0);
            d.Set("pace.even_growth", EvenGrowth ? 1 : 0);
            d.Set("pace.roads_conduct", RoadsConduct ? 1 : 0);
            d.Set("pace.no_abandon_with_demand", NoAbandonWithDemand ? 1 : 0);
            d.Set("pace.congestion", Congestion ? 1 : 0);
            d.Set("pace.hourly_updates", HourlyUpdates ? 1 : 0);
        }
    }
}
