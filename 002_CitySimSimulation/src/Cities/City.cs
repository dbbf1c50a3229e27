/*
 * Builds one city's subsystems and wires them to each other, to the shared map and to a set of
 * seeded random streams. It also keeps the day counter and the funds that those systems read and
 * change. Commands wait in a queue that is drained at the start of each Tick, or run at once
 * through Apply. When HourlyScans is on, a command only raises a pending status level, and the
 * power, water and map rescans run later. Tick runs a fixed order of budget, status, traffic,
 * growth and monthly work, keyed on the day of the month, and freezes while a disaster is active.
 * Hash writes the map arrays and a long list of scalar state into SHA-256 so replays can be
 * compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// One simulated city instance. All state is per-instance.
    /// Commands are queued and applied at the start of the next tick.
    /// </summary>
    public sealed class City
    {
        /// <summary>
        /// The same map instance goes to most systems in the constructor, so they all read and
        /// write one set of tile arrays.
        /// </summary>
        public readonly CityMap Map;
        public readonly GameData Data;
        /// <summary>
        /// Streams are shared: Growth and Transport draw from Random.Growth, Weather and Power from
        /// Random.Weather, and most economy systems from Random.Economy. The order of their calls
        /// within a tick therefore changes every later draw.
        /// </summary>
        public readonly RandomStreams Random;
        public readonly PowerSystem Power;
        public readonly TripSystem Trips;
        public readonly TrafficSystem Traffic;
        public readonly TransitSystem Transit;
        public readonly DemandSystem Demand;
        public readonly GrowthSystem Growth;
        public readonly DataMapSystem Maps;
        public readonly WaterSystem Water;
        public readonly TransportSystem Transport;
        public readonly ServiceSystem Services;
        public readonly PopulationSystem Population;
        public readonly BudgetSystem Budget;
        public readonly WeatherSystem Weather;
        public readonly DisasterSystem Disasters;
        public readonly InventionSystem Inventions;
        public readonly RewardSystem Rewards;
        /// <summary>
        /// Not readonly, but the constructor copies this reference into Transport and Trips.
        /// Assigning a new provider here does not update those two. Hash includes neighbour state
        /// only when this is a SimulatedNeighbourProvider.
        /// </summary>
        public INeighbourProvider Neighbours;
        public readonly NationModel Nation;
        public readonly IndustrySystem Industry;
        public readonly InfoSystem Info;
        /// <summary>The settings-facing pace options. Assign from Pace.Read, then <see cref="RefreshPace"/>.</summary>
        public PaceSettings Pace;
        public readonly AgeingSystem Ageing;
        /// <summary>
        /// Traffic receives this clock instance at construction, so assigning a new clock here does
        /// not reach Traffic.
        /// </summary>
        public GameClock Clock;

        public readonly ulong Seed;
        public readonly int FoundingYear;
        /// <summary>
        /// Counts ticks since founding. Year, Month, DayOfMonth, the hour-end checks and the
        /// monthly draw index are all derived from it. It does not advance while a disaster is
        /// active.
        /// </summary>
        public int Days;
        /// <summary>
        /// Field initialisers run before the constructor body, so NationModel is always built with
        /// this value of 1. A later change does not reach Nation.
        /// </summary>
        public int Difficulty = 1;   // 0 easy, 1 medium, 2 hard

        public long Funds;
        /// <summary>
        /// Sum of all traffic cells, as left by the last DecayTraffic.
        /// </summary>
        public int TrafficTotal;

        // schedule, read from data
        readonly int _daysPerMonth, _monthsPerYear, _monthStartDay, _powerDay, _dataMapsDay,
                     _growthFirstDay, _growthPasses, _growthStride, _trafficDay, _waterDay, _demandDay, _weatherDay, _milestonesDay,
                     _trafficDecayDivisor;

        /// <summary>
        /// One entry per command applied, whether it came from the queue or a direct Apply call:
        /// "&lt;day&gt; ok &lt;description&gt;" or "&lt;day&gt; refused &lt;description&gt;".
        /// </summary>
        public readonly List<string> CommandLog = new List<string>();
        /// <summary>
        /// FIFO queue. Tick empties it completely before anything else, even during a disaster.
        /// </summary>
        private readonly Queue<ICommand> _pending = new Queue<ICommand>();

        // ---- Hourly Updates state ----
        private readonly int _disasterStatusTicks;
        /// <summary>Ticks elapsed while a disaster is in progress; every n-th one re-scans the status.</summary>
        public int DisasterTicks;
        /// <summary>
        /// Highest status level marked since the last refresh. MarkStatusDirty only raises it.
        /// RefreshStatus and LiveStatus reset it to None.
        /// </summary>
        private StatusLevel _dirty;
        internal bool HourChunkRead;
        private int _editsAtScan;             // Map.Edits at the last power scan

        /// <summary>
        /// Construction order matters: Pace is read before Traffic and Transit because their
        /// Enabled flags come from it. ApplyWeather runs only after Water, Transport, Power and
        /// Weather all exist.
        /// </summary>
        public City(CityMap map, GameData data, ulong seed, int foundingYear, long startingFunds)
        {
            Map = map;
            Data = data;
            Seed = seed;
            FoundingYear = foundingYear;
            Funds = startingFunds;
            Pace = PaceSettings.Read(data);
            Clock = GameClock.FromData(data, foundingYear);
            Ageing = new AgeingSystem(this, data);
            Random = new RandomStreams(seed);
            Power = new PowerSystem(data);
            Trips = new TripSystem(map, data);
            // Traffic and Transit each need the other, so the back-references are set after both
            // objects are built.
            Traffic = new TrafficSystem(map, Trips, data, Clock) { Enabled = Pace.Congestion };
            Transit = new TransitSystem(map, data) { Enabled = Pace.Congestion, Traffic = Traffic };
            Traffic.Transit = Transit;
            Demand = new DemandSystem(data);
            Growth = new GrowthSystem(map, Trips, Demand, Random.Growth, data);
            Maps = new DataMapSystem(map, data);
            Water = new WaterSystem(map, data);
            Transport = new TransportSystem(map, Random.Growth, data);
            Growth.Transport = Transport;
            Growth.Traffic = Traffic;
            Services = new ServiceSystem(map, Random.Economy, data);
            Maps.Services = Services;
            Population = new PopulationSystem(Random.Economy, data);
            Traffic.Population = Population;
            Budget = new BudgetSystem(this, Random.Economy, data);
            Weather = new WeatherSystem(Random.Weather, data);
            Disasters = new DisasterSystem(this, Random.Disasters, data);
            Power.Rng = Random.Weather;
            ApplyWeather();
            Inventions = new InventionSystem(Random.Economy, data) { AllAvailable = Pace.NoInventions };
            // Power asks Ageing whether a plant tile is offline through this delegate instead of
            // holding the ageing system.
            Power.PlantOffline = Ageing.IsOfflineTile;
            Rewards = new RewardSystem(this, Random.Economy, data);
            Growth.Rewards = Rewards;
            Maps.Rewards = Rewards;
            Nation = new NationModel(foundingYear, Difficulty, data);
            Industry = new IndustrySystem(Random.Economy, data);
            Neighbours = new SimulatedNeighbourProvider(
                SimulatedNeighbourProvider.KindsFromMap(map), Random.Economy, data);
            Transport.Neighbours = Neighbours;
            Trips.Neighbours = Neighbours;
            Info = new InfoSystem(this, data);
            _daysPerMonth = data.Int("core.calendar.days_per_month");
            _monthsPerYear = data.Int("core.calendar.months_per_year");
            _monthStartDay = data.Int("core.schedule.month_start_day");
            _powerDay = data.Int("core.schedule.power_day");
            _dataMapsDay = data.Int("core.schedule.data_maps_day");
            _growthFirstDay = data.Int("core.schedule.growth_first_day");
            _growthPasses = data.Int("core.schedule.growth_pass_count");
            _growthStride = data.Int("core.schedule.growth_stride");
            _trafficDay = data.Int("core.schedule.traffic_day");
            _waterDay = data.Int("core.schedule.water_day");
            _weatherDay = data.Int("core.schedule.weather_disaster_day");
            _milestonesDay = data.Int("core.schedule.milestones_day");
            _demandDay = data.Int("core.schedule.demand_day");
            _trafficDecayDivisor = data.Int("transport.traffic.decay_divisor");
            // Defaults to 8 when the key is absent. Math.Max keeps it at least 1, so the modulus
            // in Tick never divides by zero.
            _disasterStatusTicks = data.Has("pace.live_status_disaster_ticks")
                ? Math.Max(1, data.Int("pace.live_status_disaster_ticks")) : 8;
            Power.DrawSeed = seed;
            // The lambda reads Days each time it is called, so Power always sees the current
            // absolute month index. For example, with 30 days per month, Days 75 gives month 2.
            Power.DrawMonthOf = () => Days / _daysPerMonth;
            Power.MonthDraws = Pace.LiveStatus;
            // The chained assignment sets the map's flag and the power system's flag to the same
            // value.
            Power.RoadsConduct = Map.RoadsConduct = Pace.RoadsConduct;
            // A missing key means zero tolerance; negative values are clamped to zero.
            Map.SlopeTolerance = data.Has("zoning.slope_tolerance_levels")
                ? Math.Max(0, data.Int("zoning.slope_tolerance_levels")) : 0;
            Growth.NoAbandonWithDemand = Pace.NoAbandonWithDemand;
            // Pre-game discoveries, released before the first day.
            Inventions.Release(Year, Month, -1, FoundingYear);
        }

        /// <summary>Re-read the pace settings from the data and push them to the systems that use them.
        /// Call after changing <see cref="Pace"/>.</summary>
        public void RefreshPace()
        {
            // Pace is read again from Data here, so a PaceSettings value assigned directly to Pace
            // beforehand is replaced. Only settings held in Data take effect.
            Pace = PaceSettings.Read(Data);
            Inventions.AllAvailable = Pace.NoInventions;
            // Inventions are released only when NoInventions is switched on. Switching it off
            // clears AllAvailable but does not undo the earlier release.
            if (Pace.NoInventions) Inventions.Release(Year, Month, -1, FoundingYear);
            Power.MonthDraws = Pace.LiveStatus;
            Power.RoadsConduct = Map.RoadsConduct = Pace.RoadsConduct;
            Growth.NoAbandonWithDemand = Pace.NoAbandonWithDemand;
            // The hourly, money, growth and ageing flags need no push, because Tick reads them
            // straight from Pace.
            Traffic.Enabled = Pace.Congestion;
            Transit.Enabled = Pace.Congestion;
        }

        public GameDateTime Now => Clock.At(Days);

        /// <summary>Queries only; nothing here participates in the hash.</summary>
        public double BuildingAge(int x, int y) => Ageing.BuildingAge(x, y);
        public int LifespanYears => Ageing.LifespanYears;
        public double RemainingFraction(int x, int y) => Ageing.RemainingFraction(x, y);
        public long RepairCost(int x, int y) => Ageing.RepairCost(x, y);
        public bool IsShutDown(int x, int y) => Ageing.IsShutDown(x, y);

        /// <summary>
        /// Worked example with 30 days per month and 12 months: Days 400 gives Year = FoundingYear
        /// + 1, Month = 13 % 12 = 1 and DayOfMonth = 10. Month and DayOfMonth are zero-based.
        /// </summary>
        public int Year => FoundingYear + Days / (_daysPerMonth * _monthsPerYear);
        public int Month => (Days / _daysPerMonth) % _monthsPerYear;
        public int DayOfMonth => Days % _daysPerMonth;

        /// <summary>Call once after the world has been generated.</summary>
        public void Initialise()
        {
            // Power is scanned first, then maps, then water, and only then is the water treatment
            // result copied into the map system.
            ScanPower();
            Maps.Scan();
            Water.Scan();
            Maps.TreatmentOk = Water.TreatmentOk;
            // Seeds demand with zero residential, commercial and industrial units, the same
            // argument order MonthDemand uses.
            Demand.Update(0, 0, 0);
        }

        /// <summary>
        /// The command runs at the start of the next Tick, not now.
        /// </summary>
        public void Enqueue(ICommand command) => _pending.Enqueue(command);

        /// <summary>
        /// Runs the command at once, bypassing the queue. A refused command changes no status level
        /// but is still logged.
        /// </summary>
        public bool Apply(ICommand command)
        {
            bool ok = command.Apply(this);
            // Without HourlyScans nothing is marked here.
            if (ok && Pace.HourlyScans) MarkStatusDirty(StatusEffectOf(command));
            CommandLog.Add(Days + " " + (ok ? "ok " : "refused ") + command.Describe());
            return ok;
        }

        // =====================================================================
        // Hourly Updates: edit-driven status refresh, hour-end scheduler
        // =====================================================================

        /// <summary>Whether any status edit since the last refresh is still pending.</summary>
        public bool StatusDirty => _dirty != StatusLevel.None;

        /// <summary>Commands mark the highest status level their edit touches.</summary>
        public void MarkStatusDirty(StatusLevel level) { if (level > _dirty) _dirty = level; }

        /// <summary>Refreshes the status in order: power, water, maps, information.
        /// Only active when HourlyScans is on.</summary>
        public void RefreshStatus()
        {
            // The pending level is taken and cleared before the HourlyScans check, so with
            // HourlyScans off any marks are simply discarded.
            StatusLevel level = _dirty;
            _dirty = StatusLevel.None;
            if (!Pace.HourlyScans) return;
            // Power is rescanned whenever the map's edit counter has moved since the last scan,
            // even if nothing was marked. This catches edits that never called MarkStatusDirty.
            if (level >= StatusLevel.Power || Map.Edits != _editsAtScan) ScanPower();   // monotonic edit counter, never reset
            // Water runs only for levels at or above Water. Maps and the info status run for any
            // marked level.
            if (level == StatusLevel.None) return;
            if (level >= StatusLevel.Water)
            { Water.Scan(false); Maps.TreatmentOk = Water.TreatmentOk; }
            Maps.Scan(false);
            Info.UpdateStatus(false);
        }

        /// <summary>
        /// Recording Map.Edits here is what lets RefreshStatus notice unmarked edits later.
        /// </summary>
        private void ScanPower() { Power.Scan(Map); _editsAtScan = Map.Edits; }

        /// <summary>The status level a command edit touches; unknown commands stay conservative.</summary>
        private StatusLevel StatusEffectOf(ICommand command)
        {
            // When RoadsConduct is on, roads carry power, so road edits are raised to the Power
            // level.
            if (command is LineCommand line)
                return line.Kind == TileKind.PowerLine || (Pace.RoadsConduct && line.Kind == TileKind.Road)
                    ? StatusLevel.Power : StatusLevel.Maps;
            if (command is ZoneStreetsCommand zone)
                return !Pace.RoadsConduct ? (zone.Pipes ? StatusLevel.Water : StatusLevel.Maps) : StatusLevel.Power;
            if (command is PathCommand path)
                return path.Kind == PathKind.PowerLine || (Pace.RoadsConduct && (path.Kind == PathKind.Road
                            || path.Kind == PathKind.MainRoad)) ? StatusLevel.Power
                     : path.Kind == PathKind.Pipe ? StatusLevel.Water : StatusLevel.Maps;
            if (command is MainRoadCommand || command is OnRampCommand || command is HighwayCommand)
                return Pace.RoadsConduct ? StatusLevel.Power : StatusLevel.Maps;
            if (command is PipeCommand) return StatusLevel.Water;
            if (command is SubwayCommand || command is TreeCommand) return StatusLevel.Maps;
            // These commands touch no scanned status, so applying them marks nothing.
            if (command is ZoneCommand || command is TaxCommand || command is FundTaxCommand
                || command is FundingCommand || command is OrdinanceCommand || command is BondCommand
                || command is DisasterCommand || command is DispatchCommand || command is BusStopCommand
                || command is RenameTransitCommand || command is FareCommand) return StatusLevel.None;
            // Any command type not listed falls back to the Power level.
            return StatusLevel.Power;
        }

        /// <summary>True when tick <paramref name="n"/> is the last tick of a game hour.</summary>
        public bool IsHourEnd(long n)
        {
            long ticksPerDay = Clock.TicksPerDay;
            // The hour index of tick n is n*24/ticksPerDay, and a tick ends an hour when the next
            // tick's index differs. With 48 ticks per day, tick 1 gives 48/48 = 1 against 24/48 =
            // 0, so it ends hour 0, while tick 0 gives 0 against 0. With 24 or fewer ticks per
            // day, every tick is an hour end.
            return (n + 1) * 24 / ticksPerDay != n * 24 / ticksPerDay;
        }

        /// <summary>True when some tick after the previous hour-ending tick, up to and including
        /// <paramref name="n"/>, fell on day <paramref name="d"/> of the month.</summary>
        public bool MonthlyDayCovered(int d, long n)
        {
            // Walks back from n-1 to the previous hour-ending tick. If there is none, hourEnd
            // becomes -1 and the window starts at tick 0.
            long hourEnd = n - 1;
            while (hourEnd >= 0 && !IsHourEnd(hourEnd)) hourEnd--;          // the previous hour-ending tick index
            // The tick index is taken modulo days per month, matching how Tick passes Days as the
            // tick. Example: 48 ticks per day, 30 days per month and n = 5 give the window 4..5,
            // so day 4 or 5 counts as covered.
            for (long i = hourEnd + 1; i <= n; i++)
                if (i % _daysPerMonth == d) return true;                    // a tick of day d fired in (hourEnd, n]
            return false;
        }

        /// <summary>Reacts to a power-relevant state change: marks it dirty under HourlyScans,
        /// otherwise re-scans power at once.</summary>
        internal void PowerChanged()
        {
            // Without HourlyScans the power state is brought up to date immediately.
            if (Pace.HourlyScans) MarkStatusDirty(StatusLevel.Power); else ScanPower();
        }

        /// <summary>Deduct funds, refusing (and changing nothing) when the cost exceeds the funds.</summary>
        public bool Spend(long cost)
        {
            // A cost equal to Funds is allowed and leaves Funds at zero.
            if (cost > Funds) return false;
            Funds -= cost;
            return true;
        }

        // =====================================================================
        // Simulation day tick (order is part of the contract)
        // =====================================================================
        /// <summary>True while a disaster is in progress: game time freezes, world ticks do not.</summary>
        public bool InDisaster => Disasters.Active != Disaster.None;

        /// <summary>
        /// Queued commands are applied before the disaster check, so they still run while time is
        /// frozen.
        /// </summary>
        public void Tick()
        {
            while (_pending.Count > 0) Apply(_pending.Dequeue());

            // During a disaster neither Days nor ageing advances. Only status refresh, the
            // disaster itself and the periodic live rescan run.
            if (InDisaster)
            {
                RefreshStatus();
                Disasters.Tick();
                // DisasterTicks increments only when LiveStatus is on, because of
                // short-circuiting. With the default of 8, the rescan runs on the 8th, 16th and so
                // on frozen tick.
                if (Pace.LiveStatus && ++DisasterTicks % _disasterStatusTicks == 0)
                {
                    // re-scan in order: power, then water
                    ScanPower();
                    Water.Scan(false);
                    Maps.TreatmentOk = Water.TreatmentOk;
                }
                // game time, demand and monthly systems are frozen
                return;
            }

            // The day is taken before Days++ at the end, so every check in this tick refers to the
            // current day.
            int d = DayOfMonth;
            bool hourEnd = Pace.HourlyUpdates && IsHourEnd(Days);
            // At an hour end under HourlyScans the refresh is skipped here. When LiveStatus is
            // also on, the full scan below clears the pending level instead.
            if (!(Pace.HourlyScans && hourEnd)) RefreshStatus();
            if (d == _monthStartDay)
            {
                if (Pace.HourlyMoney) Budget.FlushMonth();
                // Days > 0 keeps the yearly settlement from running on the very first day of the
                // game.
                if (Month == 0 && Days > 0)
                {
                    Transit.NewYear();
                    Budget.Settle();
                    Services.AnnualUpdate(Demand.NormalPopulation, Maps.CrimeTotal);
                    Rewards.AnnualUpdate(Demand.NormalPopulation, Year);
                }
                Budget.MonthStart();
                Growth.ClearCensus();
            }
            // Three money modes: hourly pays at hour ends and records an empty tick otherwise,
            // daily pays every tick, and with DailyMoney off nothing is paid per tick here.
            if (Pace.DailyMoney)
            {
                if (Pace.HourlyMoney)
                {
                    if (hourEnd) Budget.PayHour(d);
                    else Budget.NothingPaidThisTick();
                }
                else Budget.PayDay(d);
            }
            if (Pace.LiveStatus)
            {
                // Without HourlyScans the live scan runs every tick, and each flag says whether
                // today is that system's scheduled day. Under HourlyScans it runs only at hour
                // ends, and each flag asks whether the scheduled day fell inside the hour just
                // ended.
                if (!Pace.HourlyScans) LiveStatus(d == _powerDay, d == _waterDay, d == _dataMapsDay);
                else if (hourEnd)
                    LiveStatus(MonthlyDayCovered(_powerDay, Days), MonthlyDayCovered(_waterDay, Days),
                               MonthlyDayCovered(_dataMapsDay, Days));
            }
            else
            {
                if (d == _powerDay)
                {
                    // Ageing is reconciled before the power scan, which reads ageing through
                    // Power.PlantOffline.
                    if (Pace.AgeingShutdown) Ageing.Reconcile();
                    Power.Scan(Map);
                }
                if (d == _dataMapsDay) Maps.Scan();
            }
            if (Pace.Congestion)
            {
                // Traffic steps every tick, and fares collected by transit go straight into the
                // budget.
                Traffic.Tick(Days);
                Budget.AddFares(Transit.TakeFares());
            }

            GrowthPasses(d);

            // Under EvenGrowth all monthly work waits for the last day of the month. Otherwise
            // each job runs on its own scheduled day, in a different order.
            if (Pace.EvenGrowth)
            {
                Budget.CheckBankruptcy(d);
                if (d == _daysPerMonth - 1) MonthEnd(d);
            }
            else
            {
                if (d == _trafficDay) DecayTraffic();
                Budget.CheckBankruptcy(d);
                if (d == _milestonesDay) Milestones();
                if (d == _weatherDay) WeatherRoll();
                // With LiveStatus on, water has already been scanned by LiveStatus, so it is not
                // repeated here.
                if (d == _waterDay && !Pace.LiveStatus) { Water.Scan(); Maps.TreatmentOk = Water.TreatmentOk; }
                if (d == _demandDay) MonthDemand(d);
            }
            // Ageing ticks after the day counter advances.
            Days++;
            if (Pace.AgeingShutdown) Ageing.Tick();
        }

        /// <summary>The live per-tick status set: reconcile ageing on the power day, then power, water,
        /// maps and the information sampler.</summary>
        private void LiveStatus(bool powerDay, bool waterDay, bool mapsDay)
        {
            _dirty = StatusLevel.None;       // the fresh scan answers every pending dirty level
            // Reconcile runs only on the power day, and before ScanPower so the scan sees the
            // reconciled shutdowns.
            if (powerDay && Pace.AgeingShutdown) Ageing.Reconcile();
            ScanPower();
            Water.Scan(waterDay);
            Maps.TreatmentOk = Water.TreatmentOk;
            Maps.Scan(mapsDay);
            Info.UpdateStatus(false);
        }

        /// <summary>Runs the growth passes scheduled for the day; under EvenGrowth they are spread
        /// evenly over the month.</summary>
        private void GrowthPasses(int day)
        {
            // Each pass is placed by EvenGrowthDay. If there are more passes than days, several
            // passes share a day and all of them run.
            if (Pace.EvenGrowth)
            {
                for (int k = 0; k < _growthPasses; k++)
                    if (EvenGrowthDay(k, _daysPerMonth, _growthPasses) == day)
                        Growth.Pass(k / _growthStride % _growthStride, k % _growthStride, _growthStride);
                return;
            }
            // Without EvenGrowth, passes run one per day on consecutive days starting at the first
            // growth day.
            if (day >= _growthFirstDay && day < _growthFirstDay + _growthPasses)
            {
                int k = day - _growthFirstDay;
                Growth.Pass(k / _growthStride % _growthStride, k % _growthStride, _growthStride);
            }
        }

        /// <summary>The day of the month on which growth pass <paramref name="pass"/> of
        /// <paramref name="passes"/> runs under EvenGrowth.</summary>
        public static int EvenGrowthDay(int pass, int daysPerMonth, int passes) => pass * (daysPerMonth - 1) / passes;

        /// <summary>
        /// Order under EvenGrowth: traffic decay, water (unless LiveStatus), demand, milestones,
        /// then weather and disasters.
        /// </summary>
        private void MonthEnd(int day)
        {
            DecayTraffic();
            if (!Pace.LiveStatus) { Water.Scan(); Maps.TreatmentOk = Water.TreatmentOk; }
            MonthDemand(day);
            Milestones();
            WeatherRoll();
        }

        private void Milestones() { Rewards.CheckMilestones(Demand.NormalPopulation); Info.GenerateNews(Month, Random.Economy); }
        /// <summary>
        /// New weather is pushed into water, transport and power before the disaster roll. The roll
        /// receives the absolute month index, not Month.
        /// </summary>
        private void WeatherRoll() { Weather.Update(Month); ApplyWeather(); Disasters.MonthlyRoll(Days / _daysPerMonth, Weather); }

        /// <summary>
        /// Counts are gathered and pushed into Demand first. The national, neighbour and industry
        /// models then advance, tax rates are copied, Demand updates, and Population uses the
        /// updated normal population.
        /// </summary>
        private void MonthDemand(int day)
        {
            Transport.CountConnections();
            Services.CountTiles();
            Rewards.CountUnits();
            Rewards.UpdateConditions();
            Demand.AirportUnits = Transport.CommerceConnections + Rewards.RunwayTiles;
            Demand.IndustryConnections = Transport.IndustryConnections;
            Demand.AmenityTiles = Services.AmenityUnits;
            Demand.CraneTiles = Rewards.CraneTiles;
            Budget.ArcologyPopulation = Rewards.ArcologyPopulation;
            // A release that frees at least one invention posts a single "invention" event,
            // however many were released.
            if (Inventions.Release(Year, Month, day, FoundingYear) > 0) Rewards.Events.Add("invention");
            Nation.AdvanceMonth(Random.Economy);        // national economy, once per month
            Budget.NationalTrend = Nation.Trend;
            // The prime rate moves only in a month when the national model revised its figures.
            if (Nation.RevisedThisMonth) Budget.StepPrime();   // prime rate steps once, on the revision
            Neighbours.AdvanceMonth(Nation.Trend, Random.Economy);
            Industry.Update(FoundingYear, Days / (_daysPerMonth * _monthsPerYear),
                Growth.UnitsOf(ZoneClass.Industrial), Population.WorkforceEq, Budget.Has(Ordinance.PollutionControls),
                Demand.NormalPopulation);
            Demand.IndustryMixBonus = Industry.MixBonus;
            Maps.IndustrialPollutionTerm = Industry.PollutionTerm;
            Info.UpdateStatus();
            // ZoneClass values 1 to 3 fill tax slots 0 to 2.
            for (int i = 1; i <= 3; i++) Demand.TaxRate[i - 1] = Budget.EffectiveRate((ZoneClass)i);   // demand uses the effective tax rates
            Neighbours.ApplyQueuedSnapshots();
            Demand.Update(Growth.UnitsOf(ZoneClass.Residential), Growth.UnitsOf(ZoneClass.Commercial),
                               Growth.UnitsOf(ZoneClass.Industrial));
            Population.Update(Demand.NormalPopulation, Maps.PollutionTotal, Growth.ZoneUnits[7],
                Services.HealthCapacity(), Services.SchoolCapacity(), Services.CollegeCapacity());
            Services.Children5to14 = (int)Population.PeopleInBands(1, 2);
            Services.Youth15to19 = (int)Population.PeopleInBands(3, 3);
            Info.Sample();
            Transport.LastBridgeCollapse = false;        // month-local news trigger
        }

        /// <summary>Advance one full month of day ticks. Test convenience.</summary>
        public void TickMonth()
        {
            // Runs exactly days-per-month ticks. Ticks during a disaster do not advance Days, so
            // this may cover less than a calendar month.
            for (int d = 0; d < _daysPerMonth; d++) Tick();
        }

        private void ApplyWeather()
        {
            // Copies the current weather into the systems that read it. WeatherRoll calls this
            // after each update.
            Water.Rain = Weather.Rain;
            Transport.Wind = Weather.Wind;
            Power.Wind = Weather.Wind;
            Power.Rain = Weather.Rain;
        }

        /// <summary>Each traffic cell decays by its value divided by the decay divisor.</summary>
        private void DecayTraffic()
        {
            byte[] t = Map.Traffic.Cells;
            int total = 0;
            for (int i = 0; i < t.Length; i++)
            {
                // Integer division makes the decay proportional. With a divisor of 4, 200 becomes
                // 150, while any value below 4 stays as it is and never decays to zero.
                t[i] = (byte)(t[i] - t[i] / _trafficDecayDivisor);
                total += t[i];
            }
            TrafficTotal = total;
        }

        /// <summary>SHA-256 over the deterministic city content, for replay tests.</summary>
        public string Hash()
        {
            using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The order of every append defines the hash. Reordering or inserting data changes
            // every recorded hash.
            CityMap m = Map;
            int n = m.Size * m.Size;
            // One buffer is reused for each per-tile array, and enum values are cast to a single
            // byte each.
            byte[] bytes = new byte[n];
            for (int i = 0; i < n; i++) bytes[i] = (byte)m.Zone[i];
            sha.AppendData(bytes);
            for (int i = 0; i < n; i++) bytes[i] = (byte)m.Kind[i];
            sha.AppendData(bytes);
            sha.AppendData(m.Level);
            for (int i = 0; i < n; i++) bytes[i] = (byte)m.State[i];
            sha.AppendData(bytes);
            sha.AppendData(m.Footprint);
            sha.AppendData(m.Variant);
            for (int i = 0; i < n; i++) bytes[i] = (byte)m.Flags[i];
            sha.AppendData(bytes);
            for (int i = 0; i < n; i++) bytes[i] = (byte)m.AnchorDx[i];
            sha.AppendData(bytes);
            for (int i = 0; i < n; i++) bytes[i] = (byte)m.AnchorDy[i];
            sha.AppendData(bytes);
            for (int i = 0; i < n; i++) bytes[i] = (byte)m.Under[i];
            sha.AppendData(bytes);
            // Graded ground hashes only when it is used: the corner heights in corner-index
            // order, then the grade planes.
            if (m.GradeUsed)
                using (var gs = new System.IO.MemoryStream())
                {
                    // Corner heights go in as 4-byte integers in enumeration order, followed by
                    // the grade planes. The block is skipped entirely when GradeUsed is false.
                    using (var gw = new System.IO.BinaryWriter(gs))
                    {
                        foreach (int corner in m.CornerHeights) gw.Write(corner);
                        m.WriteGrades(gw);
                    }
                    sha.AppendData(gs.ToArray());
                }
            sha.AppendData(m.Traffic.Cells);
            sha.AppendData(m.Pollution.Cells);
            sha.AppendData(m.LandValue.Cells);
            sha.AppendData(m.Crime.Cells);
            sha.AppendData(m.Police.Cells);
            sha.AppendData(m.Fire.Cells);
            sha.AppendData(m.Density.Cells);
            sha.AppendData(m.RateOfGrowth.Cells);

            // All scalars are widened to long and serialised after the map arrays. Booleans become
            // 1 or 0.
            var scalars = new List<long>
            {
                Days, Funds, TrafficTotal, Demand.R, Demand.C, Demand.I, Demand.ResidentsOld,
                Demand.NormalPopulation, Growth.ChurchTiles, Maps.CentreX, Maps.CentreY, Maps.PollutionTotal,
                Maps.LandValueTotal, Maps.CrimeTotal, Water.TotalSupply, Water.WateredConsumers,
                Water.TreatmentOk, m.SeaLevel, Transport.DecayedTiles, Trips.BusPassengers, Trips.RailPassengers, Trips.SubwayPassengers,
                Services.PrisonBonus, Services.CityArrests, Services.LibraryBooks, Services.ParkVisitors,
                Budget.Ordinances, Budget.PrimeRate, Budget.NationalTrend,
                Budget.CityValue, Budget.OrdinanceAccrual, Budget.BondInterestAccrual, Budget.Bankrupt ? 1 : 0,
                Weather.Type, Weather.Heat, Weather.Wind, Weather.Rain,
                (long)Disasters.Active, Disasters.DisastersStarted, Disasters.FloodTicks, Disasters.Movers.Count, Disasters.Units.Count,
                Nation.PopulationThousands, Nation.Value, Nation.Trend, Industry.MixBonus, Industry.PollutionTerm,
                Rewards.Level, Rewards.Granted, (int)Rewards.Military, Rewards.MilitaryOfferPending ? 1 : 0,
                Rewards.ArcologyPopulation, Rewards.ExodusHappened ? 1 : 0
            };
            scalars.AddRange(Array.ConvertAll(Inventions.Year, v => (long)v));
            scalars.AddRange(Array.ConvertAll(Industry.Ratio, v => (long)v));
            scalars.AddRange(Array.ConvertAll(Industry.Demand, v => (long)v));
            // Neighbour state is included only for the simulated provider; any other provider adds
            // nothing.
            if (Neighbours is SimulatedNeighbourProvider sim) scalars.AddRange(sim.SaveState());
            foreach (ArcologyRecord a in Rewards.Arcologies)   // per-arcology hashed state
            { scalars.Add(a.Anchor); scalars.Add(a.Population); scalars.Add(a.Condition); }
            // The disaster overlays hash after the arcology block.
            for (int i = 0; i < n; i++) bytes[i] = (byte)((Disasters.Burning[i] ? 1 : 0) | (Disasters.Flooded[i] ? 2 : 0)
                | (Disasters.Rioter[i] ? 4 : 0) | (Disasters.Toxic[i] ? 8 : 0));
            sha.AppendData(bytes);
            scalars.AddRange(Array.ConvertAll(Budget.TaxRate, v => (long)v));
            scalars.AddRange(Budget.TaxAccrual);
            scalars.AddRange(Budget.LineAccrual);
            foreach (int b in Budget.Bonds) scalars.Add(b);
            scalars.AddRange(Population.Count);
            scalars.AddRange(Population.EqSum);
            scalars.AddRange(Population.LeSum);
            foreach (Microsim mm in Services.Microsims)
            { scalars.Add(mm.Anchor); scalars.Add(mm.A); scalars.Add(mm.B); scalars.Add(mm.C); scalars.Add(mm.Grade); }
            scalars.AddRange(Array.ConvertAll(Growth.ZoneUnits, v => (long)v));
            foreach (ulong s in Random.SaveStates()) scalars.Add((long)s);

            // This block is absent when no pace option is set, so hashes without pace options
            // stay unchanged.
            if (Pace.Any)
            {
                // The pace flags are packed into one bitmask scalar.
                scalars.Add((Pace.DailyMoney ? 1 : 0) | (Pace.NoInventions ? 2 : 0) | (Pace.AgeingShutdown ? 4 : 0)
                    | (Pace.LiveStatus ? 8 : 0) | (Pace.EvenGrowth ? 16 : 0) | (Pace.RoadsConduct ? 32 : 0)
                    | (Pace.NoAbandonWithDemand ? 128 : 0) | (Pace.Congestion ? 256 : 0));
                if (Pace.Congestion)
                {
                    Traffic.HashInto(sha);
                    if (Transit.HasContent) Transit.HashInto(sha);
                }
                if (Pace.LiveStatus)
                {
                    scalars.Add(DisasterTicks);
                    scalars.Add(Maps.MonthDensityValid ? 1 : 0);
                    sha.AppendData(Maps.MonthDensity);
                }
                if (Pace.DailyMoney)
                {
                    scalars.AddRange(Budget.DailyState());
                    scalars.AddRange(Budget.FundState());
                }
                if (Pace.HourlyUpdates)
                {
                    // The constant 1024 marks the hourly block in the scalar stream.
                    scalars.Add(1024);
                    scalars.Add(Budget.MonthPaidDays);
                    scalars.Add(Budget.PendingFares);
                }
                if (Pace.AgeingShutdown)
                {
                    foreach (AgeRecord ag in Ageing.Records)
                    {
                        scalars.Add(ag.Anchor);
                        scalars.Add(ag.BornDay);
                        scalars.Add((ag.Warned ? 1 : 0) | (ag.ShutDown ? 2 : 0));
                    }
                }
            }

            // Each scalar is written as 8 little-endian bytes. For example, 258 becomes 02 01 00
            // 00 00 00 00 00.
            byte[] tail = new byte[scalars.Count * 8];
            for (int i = 0; i < scalars.Count; i++)
                for (int b = 0; b < 8; b++) tail[i * 8 + b] = (byte)(scalars[i] >> (8 * b));
            sha.AppendData(tail);
            // Returns the 32-byte digest as 64 lowercase hex characters without separators.
            return BitConverter.ToString(sha.GetHashAndReset()).Replace("-", "").ToLowerInvariant();
        }
    }
}
