using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities;

// The four-slot neighbour model: each map edge is a Simulated or an Ocean slot. A
// Simulated slot gets a name index and a population/value draw at creation, then grows
// monthly by the national trend, a random term and a bonus per live connection, with an
// occasional shock that cuts population and value.
public sealed class NeighbourSummary
{
    public const int CurrentSchemaVersion = 1;

    public Edge Edge;
    public SlotKind Kind;
    public ushort NameIndex;                  // 0 if not a simulated slot
    public string DisplayName = "";
    public long Population;
    public long Value;
    public int Fame;
    public int BuiltOnDate;
    public int AgeMonths;
    public int SchemaVersion = CurrentSchemaVersion;
}

public sealed class SimulatedNeighbourModel
{
    public long Population;
    public long Value;
    public int Fame;
    public ushort NameIndex;    // 0 while the city is unnamed

    // Spun once at city creation.
    public static SimulatedNeighbourModel CreateNew(IRandom rng, GameData d)
    {
        // Name indices start at 1 so that 0 can mean unnamed; GetSlot subtracts 1 to look the name
        // up.
        var m = new SimulatedNeighbourModel { NameIndex = (ushort)(1 + rng.Below(d.Int("neighbours.names.length"))) };
        var draws = d.Int("neighbours.init.pop_draws");
        var rand = d.Int("neighbours.init.pop_rand");
        var add = d.Int("neighbours.init.pop_add");
        var population = long.MaxValue;
        // Keeps the smallest of the draws, so more draws favour small neighbours. For example,
        // draws 4200, 1800 and 3000 give 1800.
        for (var i = 0; i < draws; i++)
        {
            var p = rng.Below(rand) + add;
            if (p < population)
                population = p;
        }

        m.Population = population;
        // The draws come in a fixed order (name, population, value divisor), which the shared
        // economy generator depends on.
        m.Value = population / (1 + rng.Below(d.Int("neighbours.init.value_divisor_max")));
        return m;
    }

    public void AdvanceMonth(int trend, int liveConnections, IRandom rng, GameData d)
    {
        if (rng.Below(d.Int("neighbours.shock.chance")) == 0)
        {
            // A shock takes one draw and skips growth for the month.
            Population = Population * d.Int("neighbours.shock.pop_factor_num") / d.Int("neighbours.shock.pop_factor_den");
            Value /= d.Int("neighbours.shock.value_factor_den");
            return; // the shock branch draws nothing else
        }

        // Trends of 4 and above use the term for 3.
        var growth = d.Int("neighbours.growth.trend_term." + (trend < 4 ? trend : 3))
                     + rng.Below(d.Int("neighbours.growth.rand"))
                     + liveConnections * d.Int("neighbours.growth.connection_bonus");
        // For example, population 10000, growth 30 and divisor 1000 add 300 before the cap.
        var increment = Population * growth / d.Int("neighbours.growth.divisor");
        var cap = d.Long("neighbours.pop_cap");
        var popu = Population + increment;
        if (popu > cap)
            popu = cap;
        if (d.Bool("neighbours.value_follows_pop") && Population > 0)
            Value = Value * popu / Population;
        Population = popu;
    }
}

// INeighbourProvider over the four edge slot models; one model step per simulated month.
public sealed class SimulatedNeighbourProvider : INeighbourProvider
{
    private readonly GameData _d;
    private readonly SlotKind[] _kinds;
    private readonly SimulatedNeighbourModel[] _slots = new SimulatedNeighbourModel[4];

    // An edge whose salt water covers more than half its length is an Ocean slot; the
    // others are Simulated.
    public static SlotKind[] KindsFromMap(CityMap m)
    {
        var kinds = new SlotKind[4];
        for (var e = 0; e < 4; e++)
        {
            var water = 0;
            for (var i = 0; i < m.Size; i++)
            {
                // edge 0 runs along the first row, 1 along the last column, 2 along the
                // last row, 3 along the first column
                var x = e == 3 ? 0 : e == 1 ? m.Size - 1 : i;
                var y = e == 2 ? m.Size - 1 : e == 0 ? 0 : i;
                var idx = m.Index(x, y);
                if (m.IsWaterCovered(idx) && m.IsSalt(idx))
                    water++;
            }

            // Salt water must cover strictly more than half the edge. For example, an edge of 128
            // tiles needs 65.
            kinds[e] = water * 2 > m.Size ? SlotKind.Ocean : SlotKind.Simulated;
        }

        return kinds;
    }

    public SimulatedNeighbourProvider(SlotKind[] kinds, IRandom economyRng, GameData d)
    {
        _d = d;
        _kinds = kinds;
        for (var e = 0; e < 4; e++)
            _slots[e] = kinds[e] == SlotKind.Simulated ? SimulatedNeighbourModel.CreateNew(economyRng, d) : new SimulatedNeighbourModel();
    }

    public SlotKind[] Kinds => _kinds;
    public SimulatedNeighbourModel Slot(int e) => _slots[e]; // edge index by Edge ordinal

    // Live connections per edge, fed into each slot's monthly growth.
    public readonly int[] LiveConnectionsOnEdge = new int[4];

    public NeighbourSummary GetSlot(Edge edge)
    {
        var e = (int)edge;
        var m = _slots[e];
        return new NeighbourSummary
        {
            Edge = edge,
            Kind = _kinds[e],
            NameIndex = _kinds[e] == SlotKind.Simulated ? m.NameIndex : (ushort)0,
            DisplayName = _kinds[e] == SlotKind.Simulated ? _d.String("neighbours.names." + (m.NameIndex - 1)) : _kinds[e] == SlotKind.Ocean ? _d.String("neighbours.ocean_name") : "",
            Population = _kinds[e] == SlotKind.Simulated ? m.Population : 0,
            Value = _kinds[e] == SlotKind.Simulated ? m.Value : 0,
            Fame = 0
        };
    }

    public ConnectionOffer GetConnectionOffer(Edge edge, ConnectionType type) => new ConnectionOffer
    {
        Allowed = true,
        Cost = _d.Int(type == ConnectionType.Rail ? "transport.connection.rail_cost" : type == ConnectionType.Road ? "transport.connection.road_cost" : "transport.connection.highway_cost"),
        MessageKey = "neighbours.connection_offer"
    };

    /// <summary>
    /// This provider treats every connection as live and no terrain as locked, and it keeps no
    /// snapshots.
    /// </summary>
    public bool IsConnectionLive(Edge edge, ConnectionType type, int position) => true;
    public bool IsTerrainLocked(int x, int y) => false;
    public void QueueNeighbourSnapshot(Edge edge, object snapshot) { }
    public void ApplyQueuedSnapshots() { }

    // One model step per simulated month for every Simulated slot, using that edge's
    // live-connection count.
    public void AdvanceMonth(int nationalTrend, IRandom rng)
    {
        for (var e = 0; e < 4; e++)
            if (_kinds[e] == SlotKind.Simulated)
                _slots[e].AdvanceMonth(nationalTrend, LiveConnectionsOnEdge[e], rng, _d);
    }

    // Saved state: population, value and name index per edge, three values per edge.
    public void LoadState(long[] s)
    {
        // Expects at least 12 values in the SaveState layout.
        for (var e = 0; e < 4; e++)
        {
            _slots[e].Population = s[e * 3];
            _slots[e].Value = s[e * 3 + 1];
            _slots[e].NameIndex = (ushort)s[e * 3 + 2];
        }
    }

    public long[] SaveState()
    {
        // Layout: population, value, name index for each edge in Edge order.
        var s = new long[12];
        for (var e = 0; e < 4; e++)
        {
            s[e * 3] = _slots[e].Population;
            s[e * 3 + 1] = _slots[e].Value;
            s[e * 3 + 2] = _slots[e].NameIndex;
        }

        return s;
    }
}
