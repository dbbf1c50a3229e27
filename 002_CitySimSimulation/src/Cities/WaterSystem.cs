using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities {

/// <summary>
/// Water. Every powered pump or desalination plant not yet reached floods the pipe network it stands on; what the sources
/// on that network draw in is handed out one unit per consuming building in the order the flood reached them, and what is
/// left over fills the powered water towers on the same network.
///
/// <b>The pump.</b> An unpowered pump contributes nothing. A powered pump counts its fresh (non-salt) water neighbours,
/// a share of the city-wide Rain reading, and the sea level. Salt-water neighbours count for nothing to a pump; a
/// <see cref="TileKind.Desalination"/> plant counts only those.
/// </summary>
public sealed class WaterSystem {
    /// <summary>
    /// The map whose flags this system rewrites every pass; PowerMark doubles as the flood's
    /// visited mark.
    /// </summary>
    private readonly CityMap _m;

    // Frozen from the fixture: water.* and quirks.water_ring_queue_512.
    private readonly int _perFresh, _rainDivisor, _perSeaLevel;
    private readonly int _perSalt, _storagePerTile, _fillRounding, _tilesPerPlant, _treatmentFootprint;
    private readonly bool _ringQueue;

    /// <summary>The city-wide Rain reading the pump supply divides down; the desalination plant ignores it.</summary>
    public int Rain;
    /// <summary>How much water the powered pumps, desalination plants and full towers gave in this pass.</summary>
    public int TotalSupply;
    /// <summary>How many buildings on the pipes wanted water in this pass.</summary>
    public int TotalConsumers;
    /// <summary>How many of them got it — the number the treatment plants are checked against.</summary>
    public int WateredConsumers;
    /// <summary>1 if the treatment plants can process the water of every watered consumer, else 0.</summary>
    public int TreatmentOk;

    /// <summary>
    /// The rain divisor, storage per tile and treatment footprint are divisors below, so each must
    /// be nonzero.
    /// </summary>
    public WaterSystem(CityMap map, GameData d) {
        _m = map;
        _perFresh = d.Int("water.pump.per_fresh_neighbour");
        _rainDivisor = d.Int("water.pump.rain_divisor");
        _perSeaLevel = d.Int("water.pump.per_sea_level");
        _perSalt = d.Int("water.desal.per_salt_neighbour");
        _storagePerTile = d.Int("water.tower.storage_per_tile");
        _fillRounding = d.Int("water.tower.fill_rounding");
        _tilesPerPlant = d.Int("water.treatment.tiles_per_plant");
        _treatmentFootprint = d.Int("water.treatment.footprint");
        _ringQueue = d.Bool("quirks.water_ring_queue_512");
    }

    /// <summary>
    /// How much one powered WaterPump at (<paramref name="x"/>,<paramref name="y"/>) draws in, by its fresh-water neighbours,
    /// the Rain reading, and the sea level.
    /// </summary>
    public int PumpSupply(int x, int y) {
        // Counts up to eight neighbours; off-map tiles are skipped, so a pump on the edge sees
        // fewer.
        int fresh = 0;
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++) {
                if (dx == 0 && dy == 0) continue; // the pump's own tile does not count
                if (!_m.InBounds(x + dx, y + dy)) continue;
                int n = _m.Index(x + dx, y + dy);
                if (_m.IsWaterCovered(n) && !_m.IsSalt(n)) fresh++;
            }
        // Integer division drops the remainder of Rain. Example: 3 fresh neighbours at 2 each,
        // Rain 57 over 10, sea level 1 at 3 gives 6 + 5 + 3 = 14.
        return _perFresh * fresh + Rain / _rainDivisor + _m.SeaLevel * _perSeaLevel;
    }

    /// <summary>One powered Desalination plant's draw, by the salt water in its 3×3 block alone — it ignores Rain.</summary>
    public int DesalTileSupply(int x, int y) {
        // Unlike the pump, the plant's own tile is counted, so up to nine salt tiles.
        int salt = 0;
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++) {
                if (!_m.InBounds(x + dx, y + dy)) continue;
                int n = _m.Index(x + dx, y + dy);
                if (_m.IsWaterCovered(n) && _m.IsSalt(n)) salt++;
            }
        return _perSalt * salt;
    }

    /// <summary>The full census, towers included.</summary>
    public void Scan() => Scan(monthly: true);

    /// <summary>
    /// The census: clear the pass's marks, flood every unreached powered source along the pipes, and hand out what each
    /// network draws in. Towers are filled or emptied only on a <paramref name="monthly"/> pass; between months they keep
    /// what they hold.
    /// </summary>
    public void Scan(bool monthly) {
        int size = _m.Size;
        int cells = size * size;
        var flags = _m.Flags;
        var kind = _m.Kind;
        // The first mask clears PowerMark on every tile, so each pass floods from scratch.
        for (int i = 0; i < cells; i++) {
            // Clear the pass's marks; only a water tower keeps its Watered from the last pass.
            flags[i] &= TileFlags.Powered | TileFlags.Conducts | TileFlags.Piped | TileFlags.Watered | TileFlags.Anchor | TileFlags.Salt | TileFlags.Connection;
            // PowerMark is already gone by now, so this mask only takes Watered off everything but
            // towers.
            if (kind[i] != TileKind.WaterTower)
                flags[i] &= TileFlags.Powered | TileFlags.Conducts | TileFlags.Piped | TileFlags.PowerMark | TileFlags.Anchor | TileFlags.Salt | TileFlags.Connection;
        }

        TotalSupply = 0;
        TotalConsumers = 0;
        WateredConsumers = 0;

        // The buffers only grow and are reused. Each cell is queued at most once, so a cells-long
        // queue and order always suffice.
        if (_queue.Length < cells) { _queue = new int[cells]; _order = new int[cells]; }
        int[] queue = _queue;
        int[] order = _order;

        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++) {
                int n = y * size + x;
                TileKind k = kind[n];
                if (k != TileKind.WaterPump && k != TileKind.Desalination) continue;
                // A source carrying PowerMark or Watered was already reached by an earlier flood
                // this pass, so each network is handed out once.
                if (!_m.IsPowered(n) || (flags[n] & TileFlags.PowerMark) != 0 || _m.IsWatered(n)) continue;

                int head = 0, tail = 0, nOrder = 0;
                long supply = 0, storage = 0;
                int consumers = 0;
                // The seed source enters even if it is not piped; only its neighbours must be
                // piped to be reached.
                queue[tail++] = n;
                flags[n] |= TileFlags.PowerMark;

                while (head < tail) {
                    int cell = queue[head++];
                    order[nOrder++] = cell;
                    int cx = cell % size, cy = cell / size;
                    // Land and pipes neither give nor take; every building does.
                    if (kind[cell] >= TileKind.Developed) {
                        switch (kind[cell]) {
                            case TileKind.WaterTreatment:
                                break;
                            case TileKind.WaterPump:
                                if (!_m.IsPowered(cell)) break;
                                supply += PumpSupply(cx, cy);
                                break;
                            case TileKind.Desalination:
                                if (!_m.IsPowered(cell)) break;
                                supply += DesalTileSupply(cx, cy);
                                break;
                            case TileKind.WaterTower: // a full tower gives its store back; every tower can take one
                                if (_m.IsWatered(cell)) supply += _storagePerTile;
                                storage += _storagePerTile;
                                break;
                            default:
                                consumers++; // any other building on the pipes draws a share
                                break;
                        }
                    }

                    // Visit admits only piped, unmarked tiles, so the flood follows pipes four
                    // ways and never re-queues a cell.
                    if (cy > 0) tail = Visit(queue, tail, cell - size);
                    if (cx > 0) tail = Visit(queue, tail, cell - 1);
                    if (cy < size - 1) tail = Visit(queue, tail, cell + size);
                    if (cx < size - 1) tail = Visit(queue, tail, cell + 1);
                    // A dropped cell keeps PowerMark but is never popped, so it neither gives,
                    // takes nor is marked Watered this pass.
                    if (_ringQueue && tail - head > 512) head++; // a ring buffer of 512: drop the oldest
                }

                // One unit per consumer while the supply lasts; the rest, up to what the towers hold, fills towers.
                long portion = supply < consumers ? supply : consumers;
                long left = supply - portion;
                if (left > storage) left = storage;
                long fill = (left + _fillRounding) / _storagePerTile;

                // A tower's stored supply counts in the total whether or not the tower is
                // refilled.
                TotalSupply += (int)supply;
                TotalConsumers += consumers;
                for (int i = 0; i < nOrder; i++) {
                    int cell = order[i];
                    switch (kind[cell]) {
                        // portion shrinks as consumers are served in flood order, so pipe tiles
                        // past the last watered consumer stay dry.
                        case TileKind t when t < TileKind.Developed: if (portion > 0) flags[cell] |= TileFlags.Watered; break;
                        case TileKind.WaterPump: case TileKind.WaterTreatment: case TileKind.Desalination:
                            if (!_m.IsPowered(cell) && kind[cell] != TileKind.WaterTreatment) break; // a treatment plant is marked even unpowered
                            flags[cell] |= TileFlags.Watered;
                            break;
                        case TileKind.WaterTower:
                            if (!monthly) break; // between months a tower keeps what it holds
                            // Only powered towers are filled, in flood order, though unpowered
                            // ones still added to storage.
                            if (fill > 0 && _m.IsPowered(cell)) { flags[cell] |= TileFlags.Watered; fill--; }
                            else flags[cell] &= TileFlags.Powered | TileFlags.Conducts | TileFlags.Piped | TileFlags.PowerMark | TileFlags.Anchor | TileFlags.Salt | TileFlags.Connection;
                            break;
                        default:
                            if (portion > 0) {
                                flags[cell] |= TileFlags.Watered;
                                portion--;
                                WateredConsumers++;
                            }
                            break;
                    }
                }
            }

        // Can the treatment plants process all the water we're giving out? Checked against watered, not piped, consumers.
        int plants = 0;
        // Counts treatment tiles city-wide, powered or not and on any network.
        for (int i = 0; i < cells; i++) if (_m.Kind[i] == TileKind.WaterTreatment) plants++;
        int plantTiles = _treatmentFootprint * _treatmentFootprint;
        // Example: 9 treatment tiles with footprint 2 make 9 / 4 = 2 whole plants. At 50 per plant
        // up to 100 watered consumers pass. With no plants, only zero passes.
        TreatmentOk = WateredConsumers <= (long)(plants / plantTiles) * _tilesPerPlant ? 1 : 0;
    }

    // The flood's work queue.
    private int[] _queue = System.Array.Empty<int>();
    // Every cell the flood popped, in order, for the hand-out.
    private int[] _order = System.Array.Empty<int>();

    /// <summary>
    /// Marking on enqueue, not on pop, is what keeps a cell from entering the queue twice.
    /// </summary>
    private int Visit(int[] queue, int tail, int i) {
        if ((_m.Flags[i] & TileFlags.PowerMark) != 0) return tail;
        if (!_m.IsPiped(i)) return tail;
        _m.Flags[i] |= TileFlags.PowerMark;
        queue[tail] = i;
        return tail + 1;
    }

    /// <summary>
    /// No supply reads as 100. Example: 30 watered against 120 supply gives 25; the result is
    /// capped at 100.
    /// </summary>
    public int UsagePercent() {
        if (TotalSupply == 0) return 100;
        long p = 100L * WateredConsumers / TotalSupply;
        return (int)(p > 100 ? 100 : p);
    }
}

} // namespace
