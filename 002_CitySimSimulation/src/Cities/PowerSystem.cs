/*
 * Works out which tiles get electricity. Scan first clears the old power marks. It then runs a
 * breadth-first flood from each plant tile that no earlier flood reached, adding up plant capacity
 * and counting the consumers it reaches. Finally it walks the recorded visit order and marks tiles
 * Powered until that network's capacity is spent. Wind and solar output come from Draw, which uses
 * either one shared IRandom sequence or a hash of seed, month and tile when MonthDraws is set. The
 * totals Scan leaves in the public fields feed UsagePercent, so that figure reflects the latest
 * Scan.
 */
using System;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities;

/// <summary>BFS over conducting tiles per plant; POWER ring quirk at queue length 512.</summary>
public sealed class PowerSystem
{
    /// <summary>
    /// Missing data keys give 0, so a plant type without a configured capacity produces nothing
    /// unless PlantTileCapacity handles it as wind or solar.
    /// </summary>
    private readonly int[] _capacityPerTile; // indexed by PlantTypes
    private readonly int _conservationDivisor;
    private readonly int _windDivisor, _windOutputDivisor;
    private readonly int _solarBase, _solarRainDivisor;
    /// <summary>
    /// A plant tile's Level is compared with these positions in PlantTypes to choose the wind or
    /// solar formula, so plant levels are indices into PlantTypes.
    /// </summary>
    private readonly int _windIdx, _solarIdx;
    private readonly bool _plantTilesConsume;
    private readonly bool _ringQueue;
    public int TotalGeneration;
    public int TotalConsumers;
    public int PoweredConsumers;
    public bool EnergyConservation;
    public int Wind, Rain; // 0..100
    public IRandom? Rng;              // wind/solar draws when MonthDraws is off
    public Func<int, bool>? PlantOffline;
    public bool MonthDraws; // snapshot: wind/solar draw per (month, tile) instead of one sequence
    public bool RoadsConduct;
    public ulong DrawSeed;
    public Func<int>? DrawMonthOf;
    /// <summary>
    /// These buffers are reused across scans and only reallocated when the map grows. _queue holds
    /// the flood frontier and _order records every tile taken off it, in visit order.
    /// </summary>
    private int[] _queue = Array.Empty<int>();
    private int[] _order = Array.Empty<int>();

    public static readonly string[] PlantTypes =
        ["coal", "hydro", "oil", "gas", "nuclear", "wind", "solar", "microwave", "fusion"];

    public PowerSystem(GameData d)
    {
        _capacityPerTile = new int[PlantTypes.Length];
        for (int i = 0; i < PlantTypes.Length; i++)
        {
            string key = "power." + PlantTypes[i] + ".capacity_per_tile";
            _capacityPerTile[i] = d.Has(key) ? d.Int(key) : 0;
        }
        _conservationDivisor = d.Int("power.energy_conservation_divisor");
        _windDivisor = d.Int("power.wind.wind_divisor");
        _windOutputDivisor = d.Int("power.wind.output_divisor");
        _solarBase = d.Int("power.solar.base_per_tile");
        _solarRainDivisor = d.Int("power.solar.rain_divisor");
        _windIdx = Array.IndexOf(PlantTypes, "wind");
        _solarIdx = Array.IndexOf(PlantTypes, "solar");
        _plantTilesConsume = d.Bool("power.plant_tiles_consume");
        _ringQueue = d.Bool("quirks.power_ring_queue_512");
    }

    /// <summary>Full BFS from every power plant tile not yet marked; each network's
    /// capacity powers its tiles in queue order until it runs out.</summary>
    public void Scan(CityMap m)
    {
        int n = m.Size * m.Size;
        TileFlags[] flags = m.Flags;
        TileKind[] kind = m.Kind;
        m.RoadsConduct = RoadsConduct;
        // One slot per tile is enough, because a tile is marked before it is queued and so enters
        // a queue at most once per scan.
        if (_queue.Length < n) { _queue = new int[n]; _order = new int[n]; }
        int[] queue = _queue, order = _order;
        for (int i = 0; i < n; i++)
        {
            // Keep only the network bits; power marks are recomputed on every scan.
            flags[i] &= (TileFlags.Conducts | TileFlags.Piped | TileFlags.Watered |
                         TileFlags.Anchor | TileFlags.Salt
                         | TileFlags.Connection);
        }
        TotalGeneration = 0;
        TotalConsumers = 0;
        PoweredConsumers = 0;
        for (int x = 0; x < m.Size; x++)
        {
            for (int y = 0; y < m.Size; y++)
            {
                int s = y * m.Size + x;
                if (kind[s] != TileKind.PowerPlant) continue;
                // A plant that an earlier plant's flood already reached belongs to that network
                // and was counted there, so it is skipped here.
                if ((flags[s] & TileFlags.PowerMark) != 0) continue;
                int head = 0, tail = 0, bfsIdx = 0;
                long capacity = 0;
                int idx = 0;    // reachable consumers
                queue[tail++] = s;
                flags[s] |= TileFlags.PowerMark;
                while (head < tail)
                {
                    int i = queue[head++];
                    order[bfsIdx++] = i;
                    TileKind k = kind[i];
                    if (k == TileKind.PowerPlant) capacity += PlantTileCapacity(m, i);
                    // Consumers are kinds ordered at or after Residential in TileKind.
                    if (k >= TileKind.Residential) idx++;
                    int ty = i / m.Size, tx = i - ty * m.Size;
                    if (ty > 0) tail = Visit(m, queue, tail, i - m.Size);
                    if (tx > 0) tail = Visit(m, queue, tail, i - 1);
                    if (ty < m.Size - 1) tail = Visit(m, queue, tail, i + m.Size);
                    if (tx < m.Size - 1) tail = Visit(m, queue, tail, i + 1);
                    // Quirk: a queue longer than 512 drops its oldest entry.
                    if (_ringQueue && tail - head > 512) head++;
                }
                // Energy conservation adds a fraction of the base output. For example, 1000 with a
                // divisor of 4 gives 1250.
                if (EnergyConservation) capacity += capacity / _conservationDivisor;
                TotalGeneration += (int)capacity;
                TotalConsumers += idx;
                // Each consumer tile costs one unit, and other tiles in the order are powered for
                // free while units remain. For example, with capacity 2 and order plant, line,
                // house, house, line, both houses use the units and the last line stays unpowered.
                long remaining = capacity;
                // Queue order; stop when power runs out.
                for (int q = 0; q < bfsIdx && remaining > 0; q++)
                {
                    int i = order[q];
                    flags[i] |= TileFlags.Powered;
                    // Plant tiles draw a unit only when the data says plant tiles consume.
                    if (kind[i] >= TileKind.Residential &&
                        (_plantTilesConsume || kind[i] != TileKind.PowerPlant))
                    { remaining--; PoweredConsumers++; }
                }
            }
        }
    }

    /// <summary>
    /// An offline plant yields 0 before its type is even checked.
    /// </summary>
    private int PlantTileCapacity(CityMap m, int i)
    {
        int level = m.Level[i];
        if (PlantOffline != null && PlantOffline(i)) return 0;
        // Wind example: with Wind 60 and a wind divisor of 20, the draw is below 4 (0 to 3). That
        // draw plus the land level is then divided by the output divisor.
        if (level == _windIdx) return (m.LandLevel(i % m.Size, i / m.Size) + Draw(i, Wind / _windDivisor + 1)) / _windOutputDivisor;
        if (level == _solarIdx)
        {
            // Rain narrows the solar draw; the range is at least 1.
            int below = (100 - Rain) / _solarRainDivisor;
            // For example, with Rain at 100 the range is 0, clamped to 1. Draw then returns 0 and
            // the tile yields just the solar base.
            if (below < 1) below = 1;
            return Draw(i, below) + _solarBase;
        }
        return _capacityPerTile[level];
    }
    // Per-month draws hash (seed, month, tile), so each plant gets its own value each month.
    private int Draw(int tile, int below)
    {
        // With the shared Rng, results depend on how many draws came earlier in the scan. With no
        // Rng set, every draw is 0.
        if (!MonthDraws) return Rng == null ? 0 : Rng.Below(below);
        int m = DrawMonthOf != null ? DrawMonthOf() : 0;
        // Hashing the seed, month and tile means repeated scans in the same month give each plant
        // the same output.
        ulong v = DrawSeed ^ (unchecked((uint)m) * 0x9E3779B97F4A7C15UL)
                           ^ (unchecked((uint)tile) * 0xBF58476D1CE4E5B9UL);
        v = (v ^ (v >> 30)) * 0xBF58476D1CE4E5B9UL;
        v = (v ^ (v >> 27)) * 0x94D049BB133111EBUL;
        v = v ^ (v >> 31);
        // Both callers pass a range of at least 1, so the modulo never divides by zero.
        return (int)(v % unchecked((ulong)below));
    }

    /// <summary>
    /// Marks the tile before queuing it, so it cannot be queued twice. It returns the new tail,
    /// which is unchanged when the tile is refused.
    /// </summary>
    private int Visit(CityMap m, int[] queue, int tail, int i)
    {
        TileFlags f = m.Flags[i];
        if ((f & TileFlags.PowerMark) != 0) return tail;
        TileKind k = m.Kind[i];
        // A tile carries power if it is a consumer kind, a power line, flagged Conducts, or
        // road-like while RoadsConduct is on.
        if (!(k >= TileKind.Residential
              || k == TileKind.PowerLine
              || (f & TileFlags.Conducts) != 0
              || (RoadsConduct && m.ConductsLikeRoad(i))))
            return tail;
        m.Flags[i] = f | TileFlags.PowerMark;
        queue[tail] = i;
        return tail + 1;
    }

    /// <summary>100 while nothing generates, else powered consumers per generation, capped at 100.</summary>
    public int UsagePercent()
    {
        // With no generation, 100 is returned instead of dividing by zero.
        if (TotalGeneration == 0) return 100;
        // For example, 30 powered consumers out of 50 with generation 60 gives 50.
        long powered = PoweredConsumers < TotalConsumers ? PoweredConsumers : TotalConsumers;
        long pct = (100L * powered) / TotalGeneration;
        return (int)(pct > 100 ? 100 : pct);
    }
}
