/*
 * Serialises a whole City into a byte array and rebuilds a City from such an array. Save writes an
 * uncompressed header (magic, format version, map size, seed, founding year) and then a run of
 * chunks. Chunk frames each one as an id, a version, a compressed length and a deflate payload,
 * and a lambda fills that payload with one subsystem's fields. Load checks the header, builds an
 * empty City of the saved size, then walks the chunks and hands each decompressed payload to
 * ReadChunk. ReadChunk must read the fields in exactly the order and types Save wrote them. Later
 * chunks can overwrite what earlier ones set, so the order of chunks in the file matters for the
 * pace flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// The save game file, a small versioned container:
    ///
    ///     "CSIM"  version  map size  seed  founding-century
    ///     then   { 4-character id, payload version, length, payload }
    ///
    /// Every record is deflate-compressed.  Records carry everything the
    /// simulation reads between ticks: the tile map, the clock, the derived
    /// data maps, the services, population, budget, weather and disasters.
    /// Unknown chunk ids are skipped.
    /// </summary>
    public static class SaveSystem
    {
        /// <summary>
        /// Load refuses a header version greater than this one and accepts any version equal to it
        /// or lower.
        /// </summary>
        public const int FormatVersion = 1;

        /// <summary>
        /// Builds the file in memory and returns its bytes. Several loops here write however many
        /// values their source yields, while Load reads fixed counts back: 16 for daily state, 5
        /// for fund state, 3 for month base, 12 for neighbour state, and one per random stream.
        /// Those sources must keep those sizes, or every later field in the chunk is misread.
        /// </summary>
        public static byte[] Save(City c)
        {
            // Runs before any field is captured, so the values written are the ones present after
            // this call.
            c.RefreshStatus();
            using var ms = new MemoryStream();
            // Disposing this writer at the end of the block flushes it and also closes ms.
            // MemoryStream.ToArray still works on a closed stream, which is why the return can sit
            // outside the block.
            using (var w = new BinaryWriter(ms))
            {
                // The header is written raw, not as a chunk. Its order is what Load reads back
                // before the chunk loop: 4 magic bytes, int version, int size, an 8-byte seed and
                // an int founding year.
                w.Write(Magic);
                w.Write(FormatVersion);
                w.Write(c.Map.Size);
                w.Write(c.Seed);
                w.Write(c.FoundingYear);

                // Pace chunks are only emitted when some pace option is set; a save without them
                // loads with default pace settings. PACE must be written before LIVE, ROAD, NOAB,
                // CONG and HOUR. Reading PACE sets all of those flags to DailyMoney, and the later
                // chunks then override them one by one.
                if (c.Pace.Any)
                {
                    Chunk(w, "PACE", 1, b =>
                    {
                        b.Write(c.Pace.DailyMoney);
                        b.Write(c.Pace.NoInventions);
                        b.Write(c.Pace.AgeingShutdown);
                        // Load reads exactly 16 longs back for this state.
                        foreach (long d in c.Budget.DailyState()) b.Write(d);
                        // The count precedes the records so Load knows how many groups of int,
                        // int, bool, bool follow.
                        b.Write(c.Ageing.RecordCount);
                        foreach (AgeRecord ar in c.Ageing.Records)
                        {
                            b.Write(ar.Anchor);
                            b.Write(ar.BornDay);
                            b.Write(ar.Warned);
                            b.Write(ar.ShutDown);
                        }
                    });
                    Chunk(w, "LIVE", 1, b =>
                    {
                        b.Write(c.Pace.LiveStatus);
                        b.Write(c.Pace.EvenGrowth);
                        b.Write(c.DisasterTicks);
                        // the month's rating density map
                        b.Write(c.Maps.MonthDensityValid);
                        // The length goes ahead of the bytes so Load can reject a density map
                        // whose size differs from the one the new city allocated, instead of
                        // misreading the chunk.
                        b.Write(c.Maps.MonthDensity.Length);
                        b.Write(c.Maps.MonthDensity);
                    });
                    Chunk(w, "ROAD", 1, b => b.Write(c.Pace.RoadsConduct));
                    Chunk(w, "NOAB", 1, b => b.Write(
                        c.Pace.NoAbandonWithDemand));
                    Chunk(w, "RFND", 1, b =>
                    {
                        foreach (long v in c.Budget.FundState()) b.Write(v);
                    });
                    Chunk(w, "CONG", 1, b => b.Write(c.Pace.Congestion));
                    Chunk(w, "HOUR", 1, b =>
                    {
                        b.Write(c.Pace.HourlyUpdates);
                        b.Write(c.Budget.MonthPaidDays);
                        b.Write(c.Budget.PendingFares);
                    });
                    // Traffic and transit state are only written with congestion on, as chunk
                    // version 2, which Load passes to their Read methods. Transit is also skipped
                    // when it reports no content.
                    if (c.Pace.Congestion)
                        Chunk(w, "TRAF", 2, b => c.Traffic.Write(b));
                    if (c.Pace.Congestion && c.Transit.HasContent)
                        Chunk(w, "TRST", 2, b => c.Transit.Write(b));
                }
                // Written only once the month base has been set. Load sets MonthBaseSet when it
                // reads this chunk, so without the chunk the flag stays as the fresh city has it.
                if (c.Budget.MonthBaseSet) Chunk(w, "TBAS", 1, b =>
                {
                    foreach (long v in c.Budget.MonthBase) b.Write(v);
                });
                Chunk(w, "TILE", 1, b =>
                {
                    CityMap m = c.Map;
                    // Per-tile arrays hold Size*Size entries; a 64-wide map gives 4096 values
                    // each.
                    int n = m.Size * m.Size;
                    b.Write(m.SeaLevel);
                    foreach (int h in m.CornerHeights) b.Write(h);
                    // Byte arrays such as Water are written raw with no length. Fill on the load
                    // side reads as many bytes as the freshly built map's array holds, so both
                    // sides depend on the size in the header.
                    b.Write(m.Water);
                    // Each enum value becomes one byte through Convert.ToByte, which throws
                    // OverflowException for a value outside 0..255.
                    WriteEnum(b, m.Zone);
                    WriteEnum(b, m.Kind);
                    b.Write(m.Level);
                    WriteEnum(b, m.State);
                    b.Write(m.Footprint);
                    // Load reads each offset back with ReadSByte, so each element must be written
                    // as exactly one signed byte.
                    for (int i = 0; i < n; i++) b.Write(m.AnchorDx[i]);
                    for (int i = 0; i < n; i++) b.Write(m.AnchorDy[i]);
                    b.Write(m.Variant);
                    // Flags and Under are cast to a byte each, so only their low eight bits
                    // survive a save.
                    for (int i = 0; i < n; i++) b.Write((byte)m.Flags[i]);
                    for (int i = 0; i < n; i++) b.Write((byte)m.Under[i]);
                });
                // Grades are stored only when the map reports using them. Their layout is shared
                // only between WriteGrades and ReadGrades.
                if (c.Map.GradeUsed)
                    Chunk(w, "GRDE", 1, b => c.Map.WriteGrades(b));
                // Each data map's Cells array is written raw with no length and refilled by Load
                // in this same order, so adding or reordering a map means changing both sides
                // together.
                Chunk(w, "MAPS", 1, b =>
                {
                    CityMap m = c.Map;
                    b.Write(m.Traffic.Cells);
                    b.Write(m.Pollution.Cells);
                    b.Write(m.LandValue.Cells);
                    b.Write(m.Crime.Cells);
                    b.Write(m.Police.Cells);
                    b.Write(m.Fire.Cells);
                    b.Write(m.Density.Cells);
                    b.Write(m.RateOfGrowth.Cells);
                });
                Chunk(w, "CLOK", 1, b =>
                {
                    // Load reads these back as int, long, int, int, so those property types fix
                    // the chunk layout.
                    b.Write(c.Days);
                    b.Write(c.Funds);
                    b.Write(c.TrafficTotal);
                    b.Write(c.Difficulty);
                });
                Chunk(w, "GROW", 1, b =>
                {
                    // ZoneUnits has no count in the file; Load reads as many values as the new
                    // city's array holds.
                    foreach (int u in c.Growth.ZoneUnits) b.Write(u);
                    b.Write(c.Growth.ChurchTiles);
                });
                Chunk(w, "DMND", 1, b =>
                {
                    DemandSystem d = c.Demand;
                    b.Write(d.R); b.Write(d.C); b.Write(d.I);
                    b.Write(d.ResidentsOld);
                    b.Write(d.NormalPopulation);
                    b.Write(d.IndustryMixBonus);
                    // Load reads exactly three tax rates back here.
                    foreach (int x in d.TaxRate) b.Write(x);
                    b.Write(d.AmenityTiles);
                    b.Write(d.AirportUnits);
                    b.Write(d.CraneTiles);
                    b.Write(d.IndustryConnections);
                });
                Chunk(w, "DMAP", 1, b =>
                {
                    DataMapSystem d = c.Maps;
                    // Field order here must match the DMAP case: two ints, three longs, two ints,
                    // then two bools.
                    b.Write(d.CentreX);
                    b.Write(d.CentreY);
                    b.Write(d.PollutionTotal);
                    b.Write(d.LandValueTotal);
                    b.Write(d.CrimeTotal);
                    b.Write(d.TreatmentOk);
                    b.Write(d.IndustrialPollutionTerm);
                    b.Write(d.PollutionControls);
                    b.Write(d.LegalizedGambling);
                });
                Chunk(w, "WATR", 1, b =>
                {
                    WaterSystem d = c.Water;
                    // Read back as five ints in this order.
                    b.Write(d.Rain);
                    b.Write(d.TotalSupply);
                    b.Write(d.TotalConsumers);
                    b.Write(d.WateredConsumers);
                    b.Write(d.TreatmentOk);
                });
                Chunk(w, "POWR", 1, b =>
                {
                    PowerSystem d = c.Power;
                    // Matches the POWR case: three ints, a bool, then wind and rain as ints.
                    b.Write(d.TotalGeneration);
                    b.Write(d.TotalConsumers);
                    b.Write(d.PoweredConsumers);
                    b.Write(d.EnergyConservation);
                    b.Write(d.Wind); b.Write(d.Rain);
                });
                Chunk(w, "TRNS", 1, b =>
                {
                    TransportSystem d = c.Transport;
                    // Funding has no count and is read back into the existing array, so its length
                    // must agree on both sides. The passenger totals come from Trips rather than
                    // Transport but share this chunk.
                    foreach (int x in d.Funding) b.Write(x);
                    b.Write(d.Wind);
                    b.Write(d.CommerceConnections);
                    b.Write(d.IndustryConnections);
                    b.Write(d.DecayedTiles);
                    b.Write(c.Trips.BusPassengers);
                    b.Write(c.Trips.RailPassengers);
                    b.Write(c.Trips.SubwayPassengers);
                });
                Chunk(w, "SERV", 1, b =>
                {
                    ServiceSystem d = c.Services;
                    foreach (int x in d.Funding) b.Write(x);
                    // Load reads PrisonBonus and CityArrests as ints and the two totals after them
                    // as longs.
                    b.Write(d.PrisonBonus);
                    b.Write(d.CityArrests);
                    b.Write(d.LibraryBooks);
                    b.Write(d.ParkVisitors);
                    b.Write(d.Children5to14);
                    b.Write(d.Youth15to19);
                    // The Microsims list varies in length, so its count is written first.
                    b.Write(d.Microsims.Count);
                    foreach (Microsim m in d.Microsims)
                    {
                        // Kind is narrowed to a byte and each microsim then adds six ints, which
                        // the SERV case reads in the same order.
                        b.Write((byte)m.Kind); b.Write(m.Anchor);
                        b.Write(m.A); b.Write(m.B); b.Write(m.C);
                        b.Write(m.D); b.Write(m.Grade);
                    }
                });
                Chunk(w, "POPL", 1, b =>
                {
                    PopulationSystem d = c.Population;
                    // Exactly 20 groups are written and read, each as three 64-bit values.
                    for (int g = 0; g < 20; g++)
                    {
                        b.Write(d.Count[g]);
                        b.Write(d.EqSum[g]);
                        b.Write(d.LeSum[g]);
                    }
                    b.Write(d.WorkforcePercent);
                    b.Write(d.WorkforceEq); b.Write(d.WorkforceLe);
                    b.Write(d.Workforce); b.Write(d.Total);
                });
                Chunk(w, "BDGT", 1, b =>
                {
                    BudgetSystem d = c.Budget;
                    // Three tax rates, then Ordinances, which Load reads as an unsigned int.
                    foreach (int x in d.TaxRate) b.Write(x);
                    b.Write(d.Ordinances);
                    // Bonds get a count before their entries because, unlike the fixed arrays, the
                    // list length varies between saves.
                    b.Write(d.Bonds.Count);
                    foreach (int x in d.Bonds) b.Write(x);
                    b.Write(d.PrimeRate);
                    b.Write(d.LastPrimeRate);
                    b.Write(d.NationalTrend);
                    b.Write(d.CityValue);
                    b.Write(d.ArcologyPopulation);
                    b.Write(d.Bankrupt);
                    b.Write(d.DisastersEnabled);
                    // Neither accrual array carries a count; Load fills the existing arrays up to
                    // their own lengths.
                    foreach (long x in d.TaxAccrual) b.Write(x);
                    foreach (long x in d.LineAccrual) b.Write(x);
                    b.Write(d.OrdinanceAccrual);
                    b.Write(d.BondInterestAccrual);
                    b.Write(d.LastIncome);
                    b.Write(d.LastCosts);
                    b.Write(d.LastOrdinanceNet);
                    b.Write(d.LastBondInterest);
                });
                Chunk(w, "WTHR", 1, b =>
                {
                    WeatherSystem d = c.Weather;
                    b.Write(d.Type); b.Write(d.Heat);
                    b.Write(d.Wind); b.Write(d.Rain);
                });
                Chunk(w, "DSTR", 1, b =>
                {
                    DisasterSystem d = c.Disasters;
                    // Active is stored as an int and cast back to Disaster on load.
                    b.Write((int)d.Active);
                    b.Write(d.NoDisasters);
                    b.Write(d.Difficulty);
                    b.Write(d.FloodTicks);
                    b.Write(d.MilitaryUnits);
                    b.Write(d.DisastersStarted);
                    // Four per-tile flag arrays are packed into one byte per tile: 1 Burning, 2
                    // Flooded, 4 Rioter, 8 Toxic. A tile that is both burning and toxic writes 1|8
                    // = 9. Load unpacks Size*Size bytes, so Burning must have that length.
                    int n = d.Burning.Length;
                    for (int i = 0; i < n; i++)
                        b.Write((byte)((d.Burning[i] ? 1 : 0)
                            | (d.Flooded[i] ? 2 : 0)
                            | (d.Rioter[i] ? 4 : 0)
                            | (d.Toxic[i] ? 8 : 0)));
                    // Movers then Units, each as a counted list.
                    WriteThings(b, d.Movers);
                    WriteThings(b, d.Units);
                });
                Chunk(w, "INVN", 1, b =>
                {
                    // Neither array carries a count; Load fills the new city's arrays up to their
                    // own lengths.
                    foreach (int x in c.Inventions.Year) b.Write(x);
                    foreach (bool x in c.Inventions.Announced) b.Write(x);
                });
                Chunk(w, "RWRD", 1, b =>
                {
                    RewardSystem d = c.Rewards;
                    b.Write(d.Level);
                    b.Write(d.Granted);
                    b.Write(d.MilitaryOfferPending);
                    // Military is narrowed to one byte.
                    b.Write((byte)d.Military);
                    b.Write(d.ExodusHappened);
                    // Count first, then five ints per arcology in the order the RWRD case reads
                    // them.
                    b.Write(d.Arcologies.Count);
                    foreach (ArcologyRecord v in d.Arcologies)
                    {
                        b.Write(v.Anchor); b.Write(v.Type);
                        b.Write(v.Population);
                        b.Write(v.Condition); b.Write(v.BuiltOrder);
                    }
                });
                Chunk(w, "NATN", 1, b =>
                {
                    NationModel d = c.Nation;
                    b.Write(d.PopulationThousands);
                    b.Write(d.Value);
                    b.Write(d.Trend);
                    b.Write(d.CycleIndex);
                    // A flag records whether the provider is the simulated kind, the only kind
                    // with state stored here. Any other provider writes just false, and Load keeps
                    // the provider the new City made.
                    bool sim = c.Neighbours is SimulatedNeighbourProvider;
                    b.Write(sim);
                    if (sim)
                    {
                        // the drifting neighbour cities are simulation
                        // state as well
                        var ch = (SimulatedNeighbourProvider)c.Neighbours;
                        // Load reads back exactly 12 longs, then 4 kind bytes.
                        foreach (long v in ch.SaveState()) b.Write(v);
                        for (int i = 0; i < 4; i++)
                            b.Write((byte)ch.Kinds[i]);
                    }
                });
                Chunk(w, "INDS", 1, b =>
                {
                    IndustrySystem d = c.Industry;
                    // Load reads 11 entries for each of these three arrays.
                    foreach (int x in d.Ratio) b.Write(x);
                    foreach (int x in d.TaxRate) b.Write(x);
                    foreach (int x in d.Demand) b.Write(x);
                    b.Write(d.MixBonus);
                    b.Write(d.PollutionTerm);
                });
                Chunk(w, "RNGS", 1, b =>
                {
                    // Load reads one state per entry of RandomStreams.Names, so SaveStates must
                    // yield that many in the same order.
                    foreach (ulong s in c.Random.SaveStates()) b.Write(s);
                });
                // the tunable registry's "quirks." keys, sorted by name
                Chunk(w, "QRKS", 1, b =>
                {
                    // Sorting with the ordinal comparer makes the chunk bytes independent of the
                    // registry's enumeration order and of the current culture.
                    var names = new List<string>();
                    foreach (string k in c.Data.KeysWithPrefix("quirks."))
                        names.Add(k);
                    names.Sort(StringComparer.Ordinal);
                    b.Write(names.Count);
                    foreach (string k in names)
                    {
                        b.Write(k);
                        // The value is read back with ReadDouble, so Number must give a double
                        // here.
                        b.Write(c.Data.Number(k));
                    }
                });
                // the retained command log
                Chunk(w, "CMDS", 1, b =>
                {
                    // A count, then each line as a length-prefixed string from
                    // BinaryWriter.Write(string).
                    b.Write(c.CommandLog.Count);
                    foreach (string line in c.CommandLog) b.Write(line);
                });
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Rebuilds a City from bytes produced by Save, using data as the registry the new city
        /// reads and writes. Throws InvalidDataException for a wrong magic, a newer format version,
        /// a LIVE size mismatch or a short byte array. A payload that ends early surfaces as the
        /// reader's EndOfStreamException.
        /// </summary>
        public static City Load(byte[] bytes, GameData data)
        {
            using var ms = new MemoryStream(bytes);
            using var r = new BinaryReader(ms);

            var magic = r.ReadBytes(4);
            for (int i = 0; i < 4; i++)
                if (magic[i] != Magic[i])
                    throw new InvalidDataException("not a CitySim save");
            // Only newer versions are refused; a save at this version or older passes.
            if (r.ReadInt32() > FormatVersion)
                throw new InvalidDataException("save from a newer build");
            int size = r.ReadInt32();
            ulong seed = r.ReadUInt64();
            int founding = r.ReadInt32();

            // build the shell, then let the chunks fill it in
            var m = new CityMap(size, 0, data);
            // Pace settings in data are reset to defaults before the City is built. A save with no
            // PACE chunk therefore does not take up pace values that data already held.
            new PaceSettings().WriteTo(data);
            var c = new City(m, data, seed, founding, 0L);

            // Chunks are read until the outer stream is used up, each starting with a 4-byte id, a
            // version and a length.
            while (ms.Position < ms.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(
                    r.ReadBytes(4));
                int version = r.ReadInt32();
                // Exactly len bytes are read from the outer stream before decompressing. The next
                // header is therefore found correctly whether ReadChunk reads all of the payload,
                // part of it or none, which is how unknown ids are skipped.
                int len = r.ReadInt32();
                // each chunk's payload is its own deflate stream
                using (var body = new MemoryStream(r.ReadBytes(len)))
                using (var ds = new DeflateStream(body,
                    CompressionMode.Decompress))
                using (var cb = new BinaryReader(ds))
                    ReadChunk(c, id, version, cb);
            }
            // Without a HOUR chunk, the month-paid counter falls back to DayOfMonth. This runs
            // after every chunk has been read, so it sees the loaded state.
            if (!c.HourChunkRead) c.Budget.MonthPaidDays = c.DayOfMonth;
            return c;
        }

        /// <summary>
        /// Dispatches one decompressed payload by id. Ids with no case match nothing and read
        /// nothing. Only TRAF and TRST use version.
        /// </summary>
        private static void ReadChunk(City c, string id, int version,
            BinaryReader b)
        {
            CityMap m = c.Map;
            // n is the tile count, used by the per-tile loops in TILE and DSTR.
            int n = m.Size * m.Size;
            switch (id)
            {
                case "PACE":
                    var pace = new PaceSettings
                    {
                        DailyMoney = b.ReadBoolean(),
                        NoInventions = b.ReadBoolean(),
                        AgeingShutdown = b.ReadBoolean()
                    };
                    // Every newer pace flag starts equal to DailyMoney, and the LIVE, ROAD, NOAB
                    // and CONG chunks that follow then set their own flag. For example, a save
                    // with DailyMoney true and no ROAD chunk loads with RoadsConduct true.
                    pace.LiveStatus = pace.EvenGrowth = pace.RoadsConduct
                        = pace.NoAbandonWithDemand = pace.Congestion
                        = pace.DailyMoney;
                    // Each pace change is written back to data and then RefreshPace is called,
                    // before any further field of this chunk is read.
                    pace.WriteTo(c.Data);
                    c.RefreshPace();
                    var daily = new long[16];
                    for (int i = 0; i < daily.Length; i++) daily[i] = b.ReadInt64();
                    c.Budget.LoadDailyState(daily);
                    int recordCount = b.ReadInt32();
                    // Cleared first so the loaded records do not add to any the new city already
                    // holds.
                    c.Ageing.Clear();
                    for (int i = 0; i < recordCount; i++)
                        c.Ageing.Load(b.ReadInt32(), b.ReadInt32(),
                            b.ReadBoolean(), b.ReadBoolean());
                    break;
                case "TILE":
                    m.SeaLevel = b.ReadInt32();
                    // The loop length comes from the new map, so the saved count must match it.
                    for (int i = 0; i < m.CornerHeights.Length; i++)
                        m.CornerHeights[i] = b.ReadInt32();
                    Fill(b, m.Water);
                    ReadEnum(b, m.Zone);
                    ReadEnum(b, m.Kind);
                    Fill(b, m.Level);
                    ReadEnum(b, m.State);
                    Fill(b, m.Footprint);
                    for (int i = 0; i < n; i++) m.AnchorDx[i] = b.ReadSByte();
                    for (int i = 0; i < n; i++) m.AnchorDy[i] = b.ReadSByte();
                    Fill(b, m.Variant);
                    for (int i = 0; i < n; i++) m.Flags[i] = (TileFlags)b.ReadByte();
                    for (int i = 0; i < n; i++) m.Under[i] = (Underground)b.ReadByte();
                    break;
                case "GRDE":
                    m.ReadGrades(b);
                    break;
                case "LIVE":
                    PaceSettings live = c.Pace;
                    live.LiveStatus = b.ReadBoolean();
                    live.EvenGrowth = b.ReadBoolean();
                    live.WriteTo(c.Data);
                    c.RefreshPace();
                    c.DisasterTicks = b.ReadInt32();
                    c.Maps.MonthDensityValid = b.ReadBoolean();
                    int dn = b.ReadInt32();
                    byte[] dd = c.Maps.MonthDensity;
                    // The density array was allocated by the new city; a different length means
                    // the payload does not fit a map of this size.
                    if (dn != dd.Length)
                        throw new InvalidDataException("LIVE chunk size");
                    Fill(b, dd);
                    break;
                case "ROAD":
                    PaceSettings rd = c.Pace;
                    rd.RoadsConduct = b.ReadBoolean();
                    rd.WriteTo(c.Data);
                    c.RefreshPace();
                    break;
                // ZONE is accepted, and its single bool is read and dropped. Save never writes
                // this chunk.
                case "ZONE":
                    b.ReadBoolean();
                    break;
                case "TBAS":
                    BudgetSystem tb = c.Budget;
                    for (int i = 0; i < 3; i++) tb.MonthBase[i] = b.ReadInt64();
                    // Setting the flag here is what tells later code that MonthBase holds loaded
                    // values.
                    tb.MonthBaseSet = true;
                    break;
                case "RFND":
                    var fund = new long[5];
                    for (int i = 0; i < fund.Length; i++) fund[i] = b.ReadInt64();
                    c.Budget.LoadFundState(fund);
                    break;
                case "CONG":
                    PaceSettings cn = c.Pace;
                    cn.Congestion = b.ReadBoolean();
                    cn.WriteTo(c.Data);
                    c.RefreshPace();
                    break;
                case "HOUR":
                    // the virtual city-hour clock: the switch, then its
                    // day-internal state
                    c.Data.Set("pace.hourly_updates", b.ReadBoolean() ? 1 : 0);
                    c.RefreshPace();
                    c.Budget.MonthPaidDays = b.ReadInt32();
                    c.Budget.PendingFares = b.ReadInt64();
                    // Marks MonthPaidDays as taken from the file, so Load does not overwrite it
                    // afterwards.
                    c.HourChunkRead = true;
                    break;
                case "TRAF":
                    // These two readers get the chunk version, which Save writes as 2.
                    c.Traffic.Read(b, version);
                    break;
                case "TRST":
                    c.Transit.Read(b, version);
                    break;
                case "NOAB":
                    PaceSettings na = c.Pace;
                    na.NoAbandonWithDemand = b.ReadBoolean();
                    na.WriteTo(c.Data);
                    c.RefreshPace();
                    break;
                case "MAPS":
                    Fill(b, m.Traffic.Cells);
                    Fill(b, m.Pollution.Cells);
                    Fill(b, m.LandValue.Cells);
                    Fill(b, m.Crime.Cells);
                    Fill(b, m.Police.Cells);
                    Fill(b, m.Fire.Cells);
                    Fill(b, m.Density.Cells);
                    Fill(b, m.RateOfGrowth.Cells);
                    break;
                case "CLOK":
                    c.Days = b.ReadInt32();
                    c.Funds = b.ReadInt64();
                    c.TrafficTotal = b.ReadInt32();
                    c.Difficulty = b.ReadInt32();
                    break;
                case "GROW":
                    for (int i = 0; i < c.Growth.ZoneUnits.Length; i++)
                        c.Growth.ZoneUnits[i] = b.ReadInt32();
                    c.Growth.ChurchTiles = b.ReadInt32();
                    break;
                case "DMND":
                    DemandSystem d = c.Demand;
                    d.R = b.ReadInt32(); d.C = b.ReadInt32();
                    d.I = b.ReadInt32();
                    d.ResidentsOld = b.ReadInt32();
                    d.NormalPopulation = b.ReadInt32();
                    d.IndustryMixBonus = b.ReadInt32();
                    for (int i = 0; i < 3; i++) d.TaxRate[i] = b.ReadInt32();
                    d.AmenityTiles = b.ReadInt32();
                    d.AirportUnits = b.ReadInt32();
                    d.CraneTiles = b.ReadInt32();
                    d.IndustryConnections = b.ReadInt32();
                    break;
                case "DMAP":
                    DataMapSystem dm = c.Maps;
                    dm.CentreX = b.ReadInt32();
                    dm.CentreY = b.ReadInt32();
                    dm.PollutionTotal = b.ReadInt64();
                    dm.LandValueTotal = b.ReadInt64();
                    dm.CrimeTotal = b.ReadInt64();
                    dm.TreatmentOk = b.ReadInt32();
                    dm.IndustrialPollutionTerm = b.ReadInt32();
                    dm.PollutionControls = b.ReadBoolean();
                    dm.LegalizedGambling = b.ReadBoolean();
                    break;
                case "WATR":
                    WaterSystem w = c.Water;
                    w.Rain = b.ReadInt32();
                    w.TotalSupply = b.ReadInt32();
                    w.TotalConsumers = b.ReadInt32();
                    w.WateredConsumers = b.ReadInt32();
                    w.TreatmentOk = b.ReadInt32();
                    break;
                case "POWR":
                    PowerSystem pw = c.Power;
                    pw.TotalGeneration = b.ReadInt32();
                    pw.TotalConsumers = b.ReadInt32();
                    pw.PoweredConsumers = b.ReadInt32();
                    pw.EnergyConservation = b.ReadBoolean();
                    pw.Wind = b.ReadInt32(); pw.Rain = b.ReadInt32();
                    break;
                case "TRNS":
                    TransportSystem t = c.Transport;
                    for (int i = 0; i < t.Funding.Length; i++)
                        t.Funding[i] = b.ReadInt32();
                    t.Wind = b.ReadInt32();
                    t.CommerceConnections = b.ReadInt32();
                    t.IndustryConnections = b.ReadInt32();
                    t.DecayedTiles = b.ReadInt32();
                    c.Trips.BusPassengers = b.ReadInt64();
                    c.Trips.RailPassengers = b.ReadInt64();
                    c.Trips.SubwayPassengers = b.ReadInt64();
                    break;
                case "SERV":
                    ServiceSystem sv = c.Services;
                    for (int i = 0; i < sv.Funding.Length; i++)
                        sv.Funding[i] = b.ReadInt32();
                    sv.PrisonBonus = b.ReadInt32();
                    sv.CityArrests = b.ReadInt32();
                    sv.LibraryBooks = b.ReadInt64();
                    sv.ParkVisitors = b.ReadInt64();
                    sv.Children5to14 = b.ReadInt32();
                    sv.Youth15to19 = b.ReadInt32();
                    int ns = b.ReadInt32();
                    sv.Microsims.Clear();
                    for (int i = 0; i < ns; i++)
                        sv.Microsims.Add(new Microsim
                        {
                            Kind = (TileKind)b.ReadByte(),
                            Anchor = b.ReadInt32(),
                            A = b.ReadInt32(), B = b.ReadInt32(),
                            C = b.ReadInt32(), D = b.ReadInt32(),
                            Grade = b.ReadInt32()
                        });
                    break;
                case "POPL":
                    PopulationSystem p = c.Population;
                    for (int g = 0; g < 20; g++)
                    {
                        p.Count[g] = b.ReadInt64();
                        p.EqSum[g] = b.ReadInt64();
                        p.LeSum[g] = b.ReadInt64();
                    }
                    p.WorkforcePercent = b.ReadInt32();
                    p.WorkforceEq = b.ReadInt32();
                    p.WorkforceLe = b.ReadInt32();
                    p.Workforce = b.ReadInt64();
                    p.Total = b.ReadInt64();
                    break;
                case "BDGT":
                    BudgetSystem bdg = c.Budget;
                    for (int i = 0; i < 3; i++) bdg.TaxRate[i] = b.ReadInt32();
                    bdg.Ordinances = b.ReadUInt32();
                    int nb = b.ReadInt32();
                    // Cleared before refilling so the list holds exactly the saved bonds.
                    bdg.Bonds.Clear();
                    for (int i = 0; i < nb; i++) bdg.Bonds.Add(b.ReadInt32());
                    bdg.PrimeRate = b.ReadInt32();
                    bdg.LastPrimeRate = b.ReadInt32();
                    bdg.NationalTrend = b.ReadInt32();
                    bdg.CityValue = b.ReadInt64();
                    bdg.ArcologyPopulation = b.ReadInt64();
                    bdg.Bankrupt = b.ReadBoolean();
                    bdg.DisastersEnabled = b.ReadBoolean();
                    for (int i = 0; i < bdg.TaxAccrual.Length; i++)
                        bdg.TaxAccrual[i] = b.ReadInt64();
                    for (int i = 0; i < bdg.LineAccrual.Length; i++)
                        bdg.LineAccrual[i] = b.ReadInt64();
                    bdg.OrdinanceAccrual = b.ReadInt64();
                    bdg.BondInterestAccrual = b.ReadInt64();
                    bdg.LastIncome = b.ReadInt64();
                    bdg.LastCosts = b.ReadInt64();
                    bdg.LastOrdinanceNet = b.ReadInt64();
                    bdg.LastBondInterest = b.ReadInt64();
                    // Runs only after Ordinances and the other budget fields have been read.
                    bdg.ApplyOrdinanceEffects();
                    break;
                case "WTHR":
                    WeatherSystem wx = c.Weather;
                    wx.Type = b.ReadInt32(); wx.Heat = b.ReadInt32();
                    wx.Wind = b.ReadInt32(); wx.Rain = b.ReadInt32();
                    break;
                case "DSTR":
                    DisasterSystem ds = c.Disasters;
                    ds.Active = (Disaster)b.ReadInt32();
                    ds.NoDisasters = b.ReadBoolean();
                    ds.Difficulty = b.ReadInt32();
                    ds.FloodTicks = b.ReadInt32();
                    ds.MilitaryUnits = b.ReadInt32();
                    ds.DisastersStarted = b.ReadInt32();
                    // Unpacks the byte per tile that Save packed, one bit per array.
                    for (int i = 0; i < n; i++)
                    {
                        byte f = b.ReadByte();
                        ds.Burning[i] = (f & 1) != 0;
                        ds.Flooded[i] = (f & 2) != 0;
                        ds.Rioter[i] = (f & 4) != 0;
                        ds.Toxic[i] = (f & 8) != 0;
                    }
                    ReadThings(b, ds.Movers);
                    ReadThings(b, ds.Units);
                    break;
                case "INVN":
                    for (int i = 0; i < c.Inventions.Year.Length; i++)
                        c.Inventions.Year[i] = b.ReadInt32();
                    for (int i = 0; i < c.Inventions.Announced.Length; i++)
                        c.Inventions.Announced[i] = b.ReadBoolean();
                    break;
                case "RWRD":
                    RewardSystem rw = c.Rewards;
                    rw.Level = b.ReadInt32();
                    rw.Granted = b.ReadUInt32();
                    rw.MilitaryOfferPending = b.ReadBoolean();
                    rw.Military = (MilitaryType)b.ReadByte();
                    rw.ExodusHappened = b.ReadBoolean();
                    int narc = b.ReadInt32();
                    rw.Arcologies.Clear();
                    for (int i = 0; i < narc; i++)
                        rw.Arcologies.Add(new ArcologyRecord
                        {
                            Anchor = b.ReadInt32(), Type = b.ReadInt32(),
                            Population = b.ReadInt32(),
                            Condition = b.ReadInt32(),
                            BuiltOrder = b.ReadInt32()
                        });
                    break;
                case "NATN":
                    NationModel nm = c.Nation;
                    nm.PopulationThousands = b.ReadInt64();
                    nm.Value = b.ReadInt64();
                    nm.Trend = b.ReadInt32();
                    nm.CycleIndex = b.ReadInt32();
                    // A false flag leaves the neighbour provider that the new City created.
                    if (b.ReadBoolean())
                    {
                        var states = new long[12];
                        for (int i = 0; i < 12; i++) states[i] = b.ReadInt64();
                        var kinds = new SlotKind[4];
                        for (int i = 0; i < 4; i++)
                            kinds[i] = (SlotKind)b.ReadByte();
                        // rebuild the provider with the exact state it was
                        // saved with
                        var ch = new SimulatedNeighbourProvider(kinds,
                            new SplitMixRandom(0), c.Data);
                        ch.LoadState(states);
                        // The same instance goes to the city, Transport and Trips, so all three
                        // share one provider.
                        c.Neighbours = ch;
                        c.Transport.Neighbours = ch;
                        c.Trips.Neighbours = ch;
                    }
                    break;
                case "INDS":
                    IndustrySystem ind = c.Industry;
                    for (int i = 0; i < 11; i++)
                        ind.Ratio[i] = b.ReadInt32();
                    for (int i = 0; i < 11; i++)
                        ind.TaxRate[i] = b.ReadInt32();
                    for (int i = 0; i < 11; i++)
                        ind.Demand[i] = b.ReadInt32();
                    ind.MixBonus = b.ReadInt32();
                    ind.PollutionTerm = b.ReadInt32();
                    break;
                case "RNGS":
                    // The array is sized to the number of named random streams, matching what Save
                    // wrote.
                    var states2 = new ulong[RandomStreams.Names.Length];
                    for (int i = 0; i < states2.Length; i++)
                        states2[i] = b.ReadUInt64();
                    c.Random.LoadStates(states2);
                    break;
                case "QRKS":
                    int nq = b.ReadInt32();
                    for (int i = 0; i < nq; i++)
                    {
                        string key = b.ReadString();
                        double value = b.ReadDouble();
                        // Keys in the chunk overwrite data; quirks keys missing from the chunk
                        // keep whatever data already holds.
                        c.Data.Set(key, value);
                    }
                    break;
                case "CMDS":
                    int nc = b.ReadInt32();
                    // Cleared first so the log holds only the saved lines.
                    c.CommandLog.Clear();
                    for (int i = 0; i < nc; i++)
                        c.CommandLog.Add(b.ReadString());
                    break;
            }
        }

        // ---- framing helpers ----

        /// <summary>
        /// Writes one chunk: a 4-character id, that record's version, the
        /// length of its deflate-compressed payload, the payload.
        /// </summary>
        internal static void Chunk(BinaryWriter w, string id, int version,
            Action<BinaryWriter> body)
        {
            // each chunk is its own deflate stream at the fastest level
            byte[] data;
            // The deflate stream is opened with leaveOpen true. Disposing it through the
            // BinaryWriter flushes the final compressed block without closing mm. ToArray is
            // therefore called only after both inner usings end; reading mm earlier would give an
            // incomplete payload.
            using (var mm = new MemoryStream())
            {
                using (var ds = new DeflateStream(mm,
                    CompressionLevel.Fastest, true))
                using (var pw = new BinaryWriter(ds))
                    body(pw);
                data = mm.ToArray();
            }
            // The id is written as ASCII with no length and Load reads exactly 4 bytes for it, so
            // every id must be 4 ASCII characters.
            w.Write(Encoding.ASCII.GetBytes(id));
            w.Write(version);
            // This is the compressed size, which Load passes to ReadBytes to take the whole
            // payload.
            w.Write(data.Length);
            w.Write(data);
        }

        /// <summary>
        /// One byte per element and no count; the array length at load time decides how many bytes
        /// are read.
        /// </summary>
        private static void WriteEnum<T>(BinaryWriter b, T[] a)
            where T : Enum
        {
            foreach (T v in a) b.Write(Convert.ToByte(v));
        }

        private static void ReadEnum<T>(BinaryReader b, T[] a)
            where T : Enum
        {
            // Enum.ToObject turns the byte back into T without checking that it names a defined
            // member.
            for (int i = 0; i < a.Length; i++)
                a[i] = (T)Enum.ToObject(typeof(T), b.ReadByte());
        }

        /// <summary>
        /// Copies exactly a.Length bytes into the existing array in place, so other references to
        /// that array see the loaded values. A shorter read throws.
        /// </summary>
        private static void Fill(BinaryReader b, byte[] a)
        {
            var d = b.ReadBytes(a.Length);
            if (d.Length != a.Length)
                throw new InvalidDataException("save chunk is truncated");
            Buffer.BlockCopy(d, 0, a, 0, a.Length);
        }

        private static void WriteThings(BinaryWriter b, List<Thing> list)
        {
            // Count first, then seven ints and one unit byte per thing, which ReadThings reads in
            // the same order.
            b.Write(list.Count);
            foreach (Thing t in list)
            {
                b.Write(t.X); b.Write(t.Y); b.Write(t.Timer);
                b.Write(t.OriginX); b.Write(t.OriginY);
                b.Write(t.Dx); b.Write(t.Dy);
                b.Write((byte)t.Unit);
            }
        }

        private static void ReadThings(BinaryReader b, List<Thing> list)
        {
            int n = b.ReadInt32();
            // Cleared before refilling so the list holds exactly the saved things.
            list.Clear();
            for (int i = 0; i < n; i++)
                list.Add(new Thing
                {
                    X = b.ReadInt32(), Y = b.ReadInt32(),
                    Timer = b.ReadInt32(),
                    OriginX = b.ReadInt32(), OriginY = b.ReadInt32(),
                    Dx = b.ReadInt32(), Dy = b.ReadInt32(),
                    Unit = (UnitKind)b.ReadByte()
                });
        }

        /// <summary>
        /// The four ASCII bytes that open every save; Load compares them byte by byte.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("CSIM");
    }
}
