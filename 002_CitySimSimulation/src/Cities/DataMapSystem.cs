using System;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// The scalar tile-data maps of a city: pollution, land value, police and
    /// fire coverage, population density with its rate of growth, and crime.
    ///
    /// <para>
    /// <b>Pollution</b> — each tile is charged its source, a fifth of the
    /// traffic is added, and the result is smoothed with a self-weighted
    /// four-neighbour sum over a divisor that treatment output and pollution
    /// controls raise and industrial output lowers.
    /// </para>
    /// <para>
    /// <b>Land value</b> — for cells holding development, a smoothed terrain
    /// score plus per-class distance, pollution, crime and density terms,
    /// clamped to the map ceiling.
    /// </para>
    /// <para>
    /// <b>Coverage</b> — station strengths stamped over rings that scale
    /// down by the configured fractions, saturating at the map ceiling.
    /// </para>
    /// <para>
    /// <b>Crime</b> — density less land value and policing terms, plus a
    /// bonus where gambling is legal, averaged over the neighbours.
    /// </para>
    /// </summary>
    public sealed class DataMapSystem
    {
        private readonly CityMap _m;
        private readonly int _max;

        // ---- pollution ----
        private readonly int _selfWeight;
        private readonly int _divisorBase;
        private readonly int _divisorMin;
        private readonly int _controlsBonus;
        private readonly int _radioactive;
        private readonly int[] _industrialPollution;
        private readonly int[] _plantPollution;
        private readonly int _pumpPollution;
        private readonly int _treatmentPollution;
        private readonly int _prisonPollution;
        private readonly int _stadiumPollution;
        private readonly int _tBigPark;
        /// <summary>Stamps the police and fire coverage maps.</summary>
        public ServiceSystem Services;
        /// <summary>Supplies the arcology and part pollution terms.</summary>
        public RewardSystem Rewards;
        private readonly int _popArcology;
        private readonly int _distanceBase;
        private readonly int _baseOffset;
        private readonly bool _scratchOffset;
        private readonly bool _abandonedHalves;

        /// <summary>Crime bonus added where gambling is legal.</summary>
        private readonly int _crimeGambling;

        /// <summary>
        /// Treatment-plant output added to the pollution divisor: pollution
        /// falls as treatment rises.
        /// </summary>
        public int TreatmentOk;

        /// <summary>
        /// Industrial-output pollution, taken off the divisor: pollution
        /// rises where factories run.
        /// </summary>
        public int IndustrialPollutionTerm;

        /// <summary>
        /// The pollution controls option adds its bonus to the pollution
        /// divisor, thinning every tile.
        /// </summary>
        public bool PollutionControls;

        /// <summary>Whether gambling is legal, adding the crime bonus.</summary>
        public bool LegalizedGambling;

        // ---- land value terrain ----
        private readonly int _tWater;
        private readonly int _tDryEmpty;
        private readonly int _tTrees;
        private readonly int _tRubble;
        private readonly int _tWatered;
        private readonly int _tSlope;

        // ---- land value per-class terms ----
        private readonly int _resLightBonus;
        private readonly int _resLightLimit;
        private readonly int _resDist;
        private readonly int _resPoll;
        private readonly int _resCrime;
        private readonly int _comDist;
        private readonly int _comPoll;
        private readonly int _comCrime;
        private readonly int _comPop;
        private readonly int _indBonus;
        private readonly int _indDist;
        private readonly int _indPoll;
        private readonly int _indCrime;

        // ---- population density ----
        private readonly int _popCivic;
        private readonly int _popMultiplier;
        private readonly int _growOld;
        private readonly int _growChange;
        private readonly int _growNeutral;

        // ---- coverage ----
        private readonly int[,] _ringFractions;
        private readonly int _coverBlock;
        private readonly int _coverReach;
        private readonly double _coverScale;
        private readonly sbyte[] _coverRing;

        // ---- crime ----
        private readonly int _crimeLv;
        private readonly int _crimePolice;

        /// <summary>Tile kinds that carry a pollution charge.</summary>
        private static readonly bool[] Pollutes = MakePollutes();

        /// <summary>
        /// The city centre the land value distance term is measured from,
        /// in cell units, raised by <see cref="FindCentre"/>.
        /// </summary>
        public int CentreX;
        public int CentreY;

        /// <summary>The passes' running totals.</summary>
        public long PollutionTotal;
        public long LandValueTotal;
        public long CrimeTotal;

        // ---- scratch (per-cell sources awaiting their smoothing) ----
        private readonly int[] _srcHalf;
        private readonly int[] _rcScore;
        private readonly int[] _indScore;
        private readonly int[] _rcAvg;
        private readonly int[] _indAvg;
        private readonly byte[] _oldDensity;
        private bool _monthValid;

        // ---- per-pass precompute: divisions as tables, cell indices per tile coordinate ----
        private readonly int[] _halfOf;
        private readonly int[] _quarterOf;
        private readonly bool[] _cellDev;
        private readonly int[] _densSum;
        private readonly int[] _trafficFifth;
        private readonly int[] _resPollT, _resCrimeT;
        private readonly int[] _comPollT, _comCrimeT, _comPopT;
        private readonly int[] _indPollT, _indCrimeT;
        private readonly int[] _resDistT, _comDistT, _indDistT;
        private readonly int[] _crimeLvT, _crimePoliceT;
        private readonly int[] _landKindRc, _waterKindRc;

        /// <summary>
        /// Every divisor read here feeds a DivTable, so each must be nonzero or construction throws
        /// DivideByZeroException.
        /// </summary>
        public DataMapSystem(CityMap map, GameData d)
        {
            _m = map;
            _max = d.Int("maps.value_max");
            _selfWeight = d.Int("maps.pollution.self_weight");
            _divisorBase = d.Int("maps.pollution.divisor_base");
            _divisorMin = d.Int("maps.pollution.divisor_min");
            _controlsBonus = d.Int("maps.pollution.controls_divisor_bonus");
            _radioactive = d.Int("maps.pollution.radioactive_per_tile");
            _industrialPollution = d.IntArray("maps.pollution.industrial_per_level");
            _plantPollution = new int[PowerSystem.PlantTypes.Length];
            for (var i = 0; i < _plantPollution.Length; i++)
            {
                var key = "power." + PowerSystem.PlantTypes[i] + ".pollution_per_tile";
                // A plant type with no pollution key charges 0. A plant tile's level indexes this
                // table, so it must stay below the type count.
                _plantPollution[i] = d.Has(key) ? d.Int(key) : 0;
            }
            _pumpPollution = d.Int("water.pump.pollution");
            _treatmentPollution = d.Int("water.treatment.pollution");
            _popArcology = d.Int("arcology.density_weight");
            _prisonPollution = d.Int("services.prison.pollution");
            _stadiumPollution = d.Int("services.stadium.pollution");
            _tBigPark = d.Int("maps.land_value.terrain.big_park");
            _distanceBase = d.Int("maps.land_value.distance_base");
            _baseOffset = d.Int("maps.land_value.base_offset");
            _scratchOffset = d.Bool("quirks.land_value_scratch_offset");
            _abandonedHalves = d.Bool("maps.land_value.abandoned_halves");
            _tWater = d.Int("maps.land_value.terrain.water");
            _tDryEmpty = d.Int("maps.land_value.terrain.dry_empty");
            _tTrees = d.Int("maps.land_value.terrain.trees_or_small_park");
            _tRubble = d.Int("maps.land_value.terrain.rubble_or_radioactive");
            _tWatered = d.Int("maps.land_value.terrain.watered");
            _tSlope = d.Int("maps.land_value.terrain.slope");
            _resLightBonus = d.Int("maps.land_value.res.light_density_bonus");
            _resLightLimit = d.Int("maps.land_value.res.light_density_limit");
            _resDist = d.Int("maps.land_value.res.distance_divisor");
            _resPoll = d.Int("maps.land_value.res.pollution_divisor");
            _resCrime = d.Int("maps.land_value.res.crime_divisor");
            _comDist = d.Int("maps.land_value.com.distance_divisor");
            _comPoll = d.Int("maps.land_value.com.pollution_divisor");
            _comCrime = d.Int("maps.land_value.com.crime_divisor");
            _comPop = d.Int("maps.land_value.com.population_divisor");
            _indBonus = d.Int("maps.land_value.ind.dense_bonus");
            _indDist = d.Int("maps.land_value.ind.distance_divisor");
            _indPoll = d.Int("maps.land_value.ind.pollution_divisor");
            _indCrime = d.Int("maps.land_value.ind.crime_divisor");

            _popCivic = d.Int("maps.population.tile_weights.civic");
            _popMultiplier = d.Int("maps.population.multiplier");
            _growOld = d.Int("maps.growth.old_weight");
            _growChange = d.Int("maps.growth.change_weight");
            _growNeutral = d.Int("maps.growth.neutral");

            var rings = d.Int("maps.coverage.ring_fractions.length");
            _ringFractions = new int[rings, 2];
            for (var k = 0; k < rings; k++)
            {
                _ringFractions[k, 0] = d.Int("maps.coverage.ring_fractions." + k + ".0");
                _ringFractions[k, 1] = d.Int("maps.coverage.ring_fractions." + k + ".1");
            }
            _coverScale = d.Number("maps.coverage.radius_scale");
            _coverBlock = map.Police.Block;
            _coverRing = BuildCoverRings(_coverScale, out _coverReach);
            _crimeLv = d.Int("maps.crime.land_value_divisor");
            _crimePolice = d.Int("maps.crime.police_divisor");
            _crimeGambling = d.Int("maps.crime.gambling_bonus");

            _srcHalf = new int[map.Pollution.Cells.Length];
            var nB = map.Density.Cells.Length;
            _rcScore = new int[nB]; _indScore = new int[nB];
            _rcAvg = new int[nB]; _indAvg = new int[nB];
            _oldDensity = new byte[nB];
            // The rate of growth starts at the neutral value in every cell.
            for (var i = 0; i < nB; i++) map.RateOfGrowth.Cells[i] = (byte)_growNeutral;

            // The pollution, land value and crime maps are indexed alike through _halfOf, and the
            // density map through _quarterOf. The first three must share one layout.
            _halfOf = new int[map.Size];
            _quarterOf = new int[map.Size];
            for (var i = 0; i < map.Size; i++)
            {
                _halfOf[i] = i / map.Pollution.Block;
                _quarterOf[i] = i / map.Density.Block;
            }
            _cellDev = new bool[map.Pollution.Cells.Length];
            _densSum = new int[nB];
            // Tables replace the divisions; their operands are bytes.
            _trafficFifth = DivTable(256, 5);
            _resPollT = DivTable(256, _resPoll);
            _resCrimeT = DivTable(256, _resCrime);
            _comPollT = DivTable(256, _comPoll);
            _comCrimeT = DivTable(256, _comCrime);
            _comPopT = DivTable(256, _comPop);
            _indPollT = DivTable(256, _indPoll);
            _indCrimeT = DivTable(256, _indCrime);
            _crimeLvT = DivTable(256, _crimeLv);
            _crimePoliceT = DivTable(256, _crimePolice);
            // Distance is clamped to 0..distanceBase, so the table needs distanceBase+1 entries. A
            // negative base always yields distance 0, so one entry suffices.
            var leadTerm = _distanceBase < 0 ? 1 : _distanceBase + 1;
            _resDistT = DivTable(leadTerm, _resDist);
            _comDistT = DivTable(leadTerm, _comDist);
            _indDistT = DivTable(leadTerm, _indDist);

            // Terrain scores by tile kind, for water and for dry land.
            _landKindRc = new int[256];
            _waterKindRc = new int[256];
            _waterKindRc[(int)TileKind.Zoned] = _tWater;
            _landKindRc[(int)TileKind.Zoned] = _tDryEmpty;
            _landKindRc[(int)TileKind.Trees] = _tTrees;
            _landKindRc[(int)TileKind.SmallPark] = _tTrees;
            _landKindRc[(int)TileKind.BigPark] = _tBigPark;
            _landKindRc[(int)TileKind.Rubble] = _tRubble;
            _landKindRc[(int)TileKind.Radiation] = _tRubble;
        }

        /// <summary>
        /// Entry i holds i / divisor, truncated. With divisor 5, entry 13 holds 2.
        /// </summary>
        private static int[] DivTable(int n, int divisor)
        {
            var table = new int[n];
            for (var i = 0; i < n; i++) table[i] = i / divisor;
            return table;
        }

        /// <summary>
        /// Only kinds marked here reach TilePollution. A kind given a charge there but not listed
        /// here is never charged.
        /// </summary>
        private static bool[] MakePollutes()
        {
            var p = new bool[256];
            foreach (var k in new[]
            {
                TileKind.Radiation, TileKind.PowerPlant, TileKind.WaterPump, TileKind.WaterTreatment,
                TileKind.Prison, TileKind.Stadium, TileKind.Arcology, TileKind.AirportPart,
                TileKind.SeaportPart, TileKind.MilitaryPart, TileKind.Developed
            }) p[(int)k] = true;
            return p;
        }

        /// <summary>The density snapshot taken at the last monthly pass.</summary>
        public byte[] MonthDensity { get { return _oldDensity; } }

        /// <summary>Whether the monthly density snapshot holds data.</summary>
        public bool MonthDensityValid { get { return _monthValid; } set { _monthValid = value; } }

        /// <summary>
        /// The parameterless pass is always a monthly one.
        /// </summary>
        public void Scan()
        {
            Scan(true);
        }

        /// <summary>
        /// The whole-map passes: pollution, the city centre, terrain, land
        /// value, coverage, density and crime. Only a monthly pass updates
        /// the rate of growth and the density snapshot.
        /// </summary>
        public void Scan(bool monthly)
        {
            // Order matters. Land value reads this pass's pollution, centre and terrain scores.
            // Crime reads this pass's land value, the developed-cell marks from ScanLandValue, the
            // coverage and the density.
            ScanPollution();
            FindCentre();
            ScoreTerrain();
            // Land value reads the crime map before ScanCrime rewrites it, so it sees the previous
            // pass's crime.
            ScanLandValue();
            ScanCoverage();
            ScanDensity(monthly);
            ScanCrime();
        }

        private int Clamp(int v) { return v < 0 ? 0 : (v > _max ? _max : v); }

        private void ScanPollution()
        {
            var grid = _m.Pollution;
            var width = grid.Width;
            var halfH = grid.Height;
            var cells = grid.Cells;
            var traffic = _m.Traffic.Cells;
            var kind = _m.Kind;
            var size = _m.Size;

            // The sources are taken whole before the map is rewritten.
            for (var i = 0; i < cells.Length; i++)
                _srcHalf[i] = _trafficFifth[traffic[i]] + cells[i];

            // Each polluting tile adds its charge to its cell.
            for (var y = 0; y < size; y++)
            {
                var row = y * size;
                var outRow = _halfOf[y] * width;
                for (var x = 0; x < size; x++)
                {
                    if (!Pollutes[(int)kind[row + x]]) continue;
                    var charge = TilePollution(row + x);
                    if (charge != 0) _srcHalf[outRow + _halfOf[x]] += charge;
                }
            }

            // Treatment and controls thin the map and industry thickens it. The floor keeps the
            // divisor up however large the industrial term grows.
            var divisor = _divisorBase + TreatmentOk - IndustrialPollutionTerm +
                (PollutionControls ? _controlsBonus : 0);
            if (divisor < _divisorMin) divisor = _divisorMin;
            PollutionTotal = 0;
            for (var row = 0; row < halfH; row++)
                for (var col = 0; col < width; col++)
                {
                    var i = row * width + col;
                    // Every read comes from _srcHalf, never from the cells being written, so
                    // neighbours see this pass's sources only. With weight 4, source 20, four
                    // neighbours of 10 and divisor 6, the cell gets 120 / 10 = 12. Edge cells add
                    // fewer neighbours and a smaller count.
                    var r = _selfWeight * _srcHalf[i]; int d = 0;
                    if (row > 0) { r += _srcHalf[i - width]; d++; }
                    if (row < halfH - 1) { r += _srcHalf[i + width]; d++; }
                    if (col > 0) { r += _srcHalf[i - 1]; d++; }
                    if (col < width - 1) { r += _srcHalf[i + 1]; d++; }
                    var v = r / (divisor + d);
                    // The cap applies before the byte cast, so values above the ceiling saturate
                    // instead of wrapping.
                    if (v > _max) v = _max;
                    cells[i] = (byte)v;
                    PollutionTotal += v;
                }
        }

        /// <summary>
        /// A tile's pollution charge by its kind: power plants by type,
        /// arcologies and parts through <see cref="Rewards"/>, and maintained
        /// industrial buildings by level.
        /// </summary>
        private int TilePollution(int i)
        {
            switch (_m.Kind[i])
            {
                case TileKind.Radiation: return _radioactive;
                case TileKind.PowerPlant: return _plantPollution[_m.Level[i]];
                case TileKind.WaterPump: return _pumpPollution;
                case TileKind.WaterTreatment: return _treatmentPollution;
                case TileKind.Prison: return _prisonPollution;
                case TileKind.Stadium: return _stadiumPollution;
                case TileKind.Arcology:
                    return Rewards == null ? 0 : Rewards.ArcologyPollution(_m.Level[i]);
                case TileKind.AirportPart:
                case TileKind.SeaportPart:
                case TileKind.MilitaryPart:
                    return Rewards == null ? 0 : Rewards.PartPollution(_m.Kind[i], _m.Level[i]);
                case TileKind.Developed:
                    // Only a maintained industrial building charges.
                    return Zones.ClassOf(_m.Zone[i]) == ZoneClass.Industrial
                           && _m.State[i] == BuildingState.Maintained
                           ? _industrialPollution[_m.Level[i]] : 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Averages the cell position of every building tile; the count
        /// starts at one so an empty map yields the origin.
        /// </summary>
        private void FindCentre()
        {
            // With k buildings the sum is divided by k+1, so the centre leans slightly toward the
            // origin.
            long sx = 0, sy = 0, n = 1;
            var kind = _m.Kind; var size = _m.Size;
            // The centre is in pollution-cell units, through _halfOf.
            for (var y = 0; y < size; y++)
            {
                var row = y * size;
                var rowSum = _halfOf[y];
                for (var x = 0; x < size; x++)
                    if (kind[row + x] >= TileKind.Residential)
                    {
                        sx += _halfOf[x];
                        sy += rowSum;
                        n++;
                    }
            }
            CentreX = (int)(sx / n);
            CentreY = (int)(sy / n);
        }

        /// <summary>
        /// Sums each density cell's terrain scores (kind, water, slope,
        /// watered flag) and averages them with their neighbours.
        /// </summary>
        private void ScoreTerrain()
        {
            var density = _m.Density;
            var width = density.Width;
            var dh = density.Height;
            var block = density.Block;

            Array.Clear(_rcScore, 0, _rcScore.Length);
            Array.Clear(_indScore, 0, _indScore.Length);
            var kind = _m.Kind;
            var water = _m.Water;
            var flags = _m.Flags;
            var h = _m.CornerHeights;
            var size = _m.Size;
            // Corner heights are one wider than the tile rows, (size+1) per row, so each tile's
            // four corners sit at corner+x, +1, and the same two on the row below.
            var tile = size + 1;
            var landKind = _landKindRc;
            var waterKind = _waterKindRc;
            var tSlope = _tSlope;
            var tWatered = _tWatered;

            for (var y = 0; y < size; y++)
            {
                var row = y * size;
                var outRow = _quarterOf[y] * width;
                var corner = y * tile;
                var cornerBelow = corner + tile;
                var x = 0;
                // o is the density cell in this row. x runs block tiles at a time, and the last
                // cell of a row may take fewer tiles.
                for (var o = 0; x < size; o++)
                {
                    int rc = 0, ind = 0;
                    var xEnd = x + block < size ? x + block : size;
                    for (; x < xEnd; x++)
                    {
                        var i = row + x;
                        var k = (int)kind[i];
                        // Water scores both maps. Dry land scores only the residential-commercial
                        // map and alone can add slope.
                        if (water[i] != 0)
                        {
                            var t = waterKind[k];
                            rc += t; ind += t;
                        }
                        else
                        {
                            rc += landKind[k];
                            // slope: any corner off the tile's first corner height
                            var c = h[corner + x];
                            if (c != h[corner + x + 1] || c != h[cornerBelow + x] ||
                                c != h[cornerBelow + x + 1]) rc += tSlope;
                        }
                        // The watered flag scores both maps, on water or land alike.
                        if ((flags[i] & TileFlags.Watered) != 0) { rc += tWatered; ind += tWatered; }
                    }
                    // Several tile rows fall into the same density cell, so scores accumulate.
                    _rcScore[outRow + o] += rc;
                    _indScore[outRow + o] += ind;
                }
            }
            Average(_rcScore, _rcAvg, width, dh);
            Average(_indScore, _indAvg, width, dh);
        }

        /// <summary>
        /// One five-term average of a cell map; edge and corner cells
        /// average fewer terms.
        /// </summary>
        private static void Average(int[] src, int[] dst, int w, int h)
        {
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    var i = y * w + x;
                    var sum = src[i]; int n = 1;
                    if (y > 0) { sum += src[i - w]; n++; }
                    if (y < h - 1) { sum += src[i + w]; n++; }
                    if (x > 0) { sum += src[i - 1]; n++; }
                    if (x < w - 1) { sum += src[i + 1]; n++; }
                    // Truncating division. A corner cell averages three terms and an edge cell
                    // four.
                    dst[i] = sum / n;
                }
        }

        /// <summary>
        /// Marks the cells that hold anything built or zoned. Per-pass scratch.
        /// </summary>
        private void MarkDevelopedCells()
        {
            var w = _m.Pollution.Width;
            Array.Clear(_cellDev, 0, _cellDev.Length);
            var kind = _m.Kind; var zone = _m.Zone;
            var size = _m.Size;
            for (var y = 0; y < size; y++)
            {
                var row = y * size;
                var cellRow = _halfOf[y] * w;
                for (var x = 0; x < size; x++)
                    if (kind[row + x] >= TileKind.Road || zone[row + x] != ZoneCode.None)
                        _cellDev[cellRow + _halfOf[x]] = true;
            }
        }

        /// <summary>
        /// Land value per cell: undeveloped cells are 0; developed cells take
        /// the terrain average and the per-class distance, pollution, crime
        /// and density terms, the optional base offset, the abandoned-building
        /// halving, and the clamp.
        /// </summary>
        private void ScanLandValue()
        {
            MarkDevelopedCells();
            var grid = _m.LandValue;
            var width = grid.Width;
            var dh = grid.Height;
            var block = grid.Block;
            var size = _m.Size;
            var dw = _m.Density.Width;
            var cells = grid.Cells;
            var zone = _m.Zone;
            var polCells = _m.Pollution.Cells;
            var crimeCells = _m.Crime.Cells;
            var densCells = _m.Density.Cells;

            LandValueTotal = 0;
            for (var y = 0; y < dh; y++)
                for (var x = 0; x < width; x++)
                {
                    var i = y * width + x;
                    // _cellDev is laid out like the pollution map, which this map must share.
                    var deveCell = _cellDev[i];
                    if (!deveCell)
                    {
                        cells[i] = 0;
                        continue;
                    }

                    // The cell's value is read from its top-left tile.
                    var px = x * block;
                    var py = y * block;
                    var pi = py * size + px;

                    var zn = zone[pi];
                    // An unzoned top-left tile defers to its diagonal neighbour. At the map's last
                    // row or column the zone stays 0.
                    if (zn == 0 && px + 1 < size && py + 1 < size)
                        zn = zone[pi + size + 1];

                    // Manhattan distance in cells from the centre, clamped below at 0. It never
                    // exceeds distanceBase, so the tables cover it. With base 64, centre (20,20)
                    // and cell (25,17), distance is 64 - 5 - 3 = 56.
                    var distance = _distanceBase - Math.Abs(CentreX - x) - Math.Abs(CentreY - y);
                    if (distance < 0) distance = 0;
                    // The density cell holding the top-left tile supplies density and the terrain
                    // average.
                    var tile = _quarterOf[py] * dw + _quarterOf[px];
                    var pol = polCells[i];
                    var crime = crimeCells[i];
                    var den = densCells[tile];

                    int value;
                    switch (Zones.ClassOf(zn))
                    {
                        case ZoneClass.Commercial:
                            value = _rcAvg[tile] + _comDistT[distance] - _comPollT[pol] -
                                _comCrimeT[crime] + _comPopT[den];
                            break;
                        case ZoneClass.Industrial:
                            value = _indAvg[tile] + (Zones.IsLight(zn) ? 0 : _indBonus) +
                                _indDistT[distance] - _indPollT[pol] - _indCrimeT[crime];
                            break;
                        // Unzoned developed cells, roads among them, score as residential.
                        default: // Residential and unzoned cells
                            value = _rcAvg[tile] + (den < _resLightLimit ? _resLightBonus : 0) +
                                _resDistT[distance] - _resPollT[pol] - _resCrimeT[crime];
                            break;
                    }

                    if (_scratchOffset) value += _baseOffset;

                    // value - value/2 rounds the kept half up, so 7 becomes 4.
                    if (_abandonedHalves && _m.IsDeveloped(pi) &&
                        _m.State[pi] == BuildingState.Abandoned)
                        value = value - value / 2;

                    value = Clamp(value);
                    cells[i] = (byte)value;
                    LandValueTotal += value;
                }
        }

        private static int Abs(int v) { return v < 0 ? -v : v; }

        /// <summary>
        /// Clears both coverage maps and lets <see cref="Services"/> stamp
        /// the stations' cover again.
        /// </summary>
        private void ScanCoverage()
        {
            // AddService adds into the maps, so they must be cleared first. Without Services both
            // stay zero.
            _m.Police.Clear();
            _m.Fire.Clear();
            if (Services != null) Services.StampCoverage(this);
        }

        /// <summary>
        /// The ring of a block offset from a station: 0 at the centre up to
        /// 4 at the outer ring, -1 outside the stamp.
        /// </summary>
        private static int BaseRing(int dx, int dy)
        {
            var ax = Math.Abs(dx); var ay = Math.Abs(dy);
            if (ax == 0 && ay == 0) return 0;
            if (ax + ay == 1) return 1;
            if (ax == 1 && ay == 1) return 2;
            if (ax == 2 && ay <= 1 || ay == 2 && ax <= 1) return 3;
            if (ax == 3 && ay <= 1 || ay == 3 && ax <= 1 || ax == 2 && ay == 2) return 4;
            return -1;
        }

        /// <summary>
        /// Builds the ring table for the scaled stamp: each offset is mapped
        /// back by the inverse scale and looked up in <see cref="BaseRing"/>;
        /// the reach is the largest offset still within the outer ring.
        /// </summary>
        private static sbyte[] BuildCoverRings(double scale, out int reach)
        {
            // The scale is kept in thousandths, floored at 1 to avoid a zero divisor. Scale 1.0
            // gives reach 3. Scale 1.5 maps offsets 1..5 back to 1,1,2,3,3 and offset 6 to 4, so
            // reach is 5.
            var milli = (int)Math.Round(scale * 1000);
            if (milli < 1) milli = 1;
            var r = 0;
            while (MapBack(r + 1, milli) <= 3) r++;
            reach = r;
            // Entries are indexed (dy+reach)*side + dx+reach, the same layout AddService reads.
            var side = 2 * r + 1;
            var rings = new sbyte[side * side];
            for (var dy = -r; dy <= r; dy++)
                for (var dx = -r; dx <= r; dx++)
                    rings[(dy + r) * side + dx + r] = (sbyte)BaseRing(Mapped(dx, milli), Mapped(dy, milli));
            return rings;
        }

        private static int MapBack(int d, int milli)
        {
            // Rounded conversion by the inverse scale.
            return (d * 1000 + milli / 2) / milli;
        }

        private static int Mapped(int d, int milli)
        {
            var map = MapBack(Math.Abs(d), milli);
            return d < 0 ? -map : map;
        }

        /// <summary>The stamp's reach in blocks.</summary>
        public int CoverageReachBlocks { get { return _coverReach; } }

        /// <summary>
        /// Includes half of the centre block. Reach 3 with 4-tile blocks gives 14 tiles.
        /// </summary>
        public float CoverageRadiusTiles { get { return (_coverReach + .5f) * _coverBlock; } }

        /// <summary>
        /// The fraction of a station's strength that reaches a block the
        /// given number of blocks away along its row; 0 beyond the reach.
        /// </summary>
        public float CoverageFraction(int blocks)
        {
            if (blocks < 0 || blocks > _coverReach) return 0;
            // Row dy=0, column dx=blocks.
            var ring = _coverRing[_coverReach * (2 * _coverReach + 1) + _coverReach + blocks];
            if (ring < 0) return 0;
            float f = 1f;
            // The float product does not truncate, so it can differ from the integer values
            // AddService stamps. Strength 5 at 1/2 stamps 2, not 2.5.
            for (var r = 0; r < ring; r++) f *= (float)_ringFractions[r, 0] / _ringFractions[r, 1];
            return f;
        }

        /// <summary>One coverage block in tile units.</summary>
        public int CoverageBlockTiles { get { return _coverBlock; } }

        /// <summary>
        /// Stamps a station's cover around a block: the strength at the
        /// centre and successively truncated fractions on the outer rings,
        /// added to the grid and saturated at the map ceiling.
        /// </summary>
        public void AddService(ByteGrid grid, int blockX, int blockY, int strength)
        {
            // Each ring scales the previous ring's truncated value. Strength 100 at 3/4 per ring
            // gives 75, 56, 42, 31. At least four fraction pairs are required, all with nonzero
            // denominators.
            var f1 = strength * _ringFractions[0, 0] / _ringFractions[0, 1];
            var f2 = f1 * _ringFractions[1, 0] / _ringFractions[1, 1];
            var f3 = f2 * _ringFractions[2, 0] / _ringFractions[2, 1];
            var f4 = f3 * _ringFractions[3, 0] / _ringFractions[3, 1];

            var reach = _coverReach;
            var side = 2 * reach + 1;
            for (var dy = -reach; dy <= reach; dy++)
            {
                var cy = blockY + dy;
                // Offsets off the grid are dropped, not clipped onto the edge.
                if (cy < 0 || cy >= grid.Height) continue;
                for (var dx = -reach; dx <= reach; dx++)
                {
                    var ring = _coverRing[(dy + reach) * side + dx + reach];
                    if (ring < 0) continue;
                    int v;
                    if (ring == 0) v = strength;
                    else if (ring == 1) v = f1;
                    else if (ring == 2) v = f2;
                    else if (ring == 3) v = f3;
                    else v = f4;
                    var cx = blockX + dx;
                    if (cx < 0 || cx >= grid.Width) continue;
                    var i = cy * grid.Width + cx;
                    // The sum is taken in int and saturated at the ceiling, so overlapping
                    // stations never wrap past a byte.
                    var n = grid.Cells[i] + v;
                    grid.Cells[i] = (byte)(n > _max ? _max : n);
                }
            }
        }

        /// <summary>
        /// Population density: each building tile adds its weight (a
        /// developed tile its level, 0 when abandoned; an arcology and other
        /// buildings their configured weights) to its cell; the sum is scaled
        /// and clamped. A monthly pass also updates the rate of growth from
        /// the change against the snapshot and then retakes the snapshot.
        /// </summary>
        private void ScanDensity(bool monthly)
        {
            var grid = _m.Density;
            var cells = grid.Cells;
            var kind = _m.Kind;
            var state = _m.State;
            var level = _m.Level;
            var size = _m.Size;

            // A first monthly pass without a snapshot copies the map as it stands before
            // recomputing, so growth is measured against the last pass rather than against zeros.
            if (monthly && !_monthValid) Array.Copy(cells, _oldDensity, cells.Length);
            Array.Clear(_densSum, 0, _densSum.Length);
            var dw = grid.Width;
            // The last tile row and column never add to density.
            for (var y = 0; y < size - 1; y++)
            {
                var row = y * size;
                var rowSum = _quarterOf[y] * dw;
                for (var x = 0; x < size - 1; x++)
                {
                    var i = row + x;
                    var k = kind[i];
                    // Relies on building kinds sorting at or after Residential.
                    if (k < TileKind.Residential) continue;
                    int t;
                    if (k == TileKind.Developed)
                        t = state[i] == BuildingState.Abandoned ? 0 : level[i];
                    else if (k == TileKind.Arcology)
                        t = _popArcology;
                    else
                        t = _popCivic;
                    _densSum[rowSum + _quarterOf[x]] += t;
                }
            }
            for (var i = 0; i < cells.Length; i++)
            {
                // A sum of 12 at multiplier 8 gives 96, capped at the ceiling.
                var v = _densSum[i] * _popMultiplier;
                if (v > _max) v = _max;
                cells[i] = (byte)v;

                if (!monthly) continue;
                // rate = (old*oldWeight + (new-old)*changeWeight + neutral) / 8, clamped
                var r = (_m.RateOfGrowth.Cells[i] * _growOld + (v - _oldDensity[i]) * _growChange
                    + _growNeutral) >> 3;
                _m.RateOfGrowth.Cells[i] = (byte)Clamp(r);
            }
            if (monthly)
            {
                // Retaken after the rates, so next month compares against this month. Clearing
                // MonthDensityValid forces a fresh copy first.
                Array.Copy(cells, _oldDensity, cells.Length);
                _monthValid = true;
            }
        }

        /// <summary>
        /// Crime: on developed cells, density less the land value and police
        /// terms plus the gambling bonus; undeveloped cells contribute 0. The
        /// result is averaged with its neighbours and clamped.
        /// </summary>
        private void ScanCrime()
        {
            var grid = _m.Crime;
            var width = grid.Width;
            var height = grid.Height;
            var block = grid.Block;
            var dw = _m.Density.Width;
            var cells = grid.Cells;
            var landValue = _m.LandValue.Cells;
            var densCells = _m.Density.Cells;
            var policeCells = _m.Police.Cells;

            var gambling = LegalizedGambling ? _crimeGambling : 0;
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var i = y * width + x;
                    // This relies on the marks ScanLandValue just made, and reuses the pollution
                    // scratch, whose sources are spent by now.
                    if (!_cellDev[i])
                    {
                        _srcHalf[i] = 0;
                        continue;
                    }
                    // The police map is indexed by the density cell here, so it must share the
                    // density map's layout.
                    var tile = _quarterOf[y * block] * dw + _quarterOf[x * block];
                    // This can go negative. It stays signed until the clamp after averaging.
                    _srcHalf[i] = densCells[tile] - _crimeLvT[landValue[i]] - _crimePoliceT[policeCells[tile]]
                        + gambling;
                }

            CrimeTotal = 0;
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var i = y * width + x;
                    var r = _srcHalf[i];
                    // The cell counts once among its neighbours, unlike the weighted pollution
                    // sum.
                    int d = 1;
                    if (y > 0) { r += _srcHalf[i - width]; d++; }
                    if (y < height - 1) { r += _srcHalf[i + width]; d++; }
                    if (x > 0) { r += _srcHalf[i - 1]; d++; }
                    if (x < width - 1) { r += _srcHalf[i + 1]; d++; }
                    // Division truncates toward zero, so -7/3 is -2 before the clamp lifts it to
                    // 0.
                    var v = Clamp(r / d);
                    cells[i] = (byte)v;
                    CrimeTotal += v;
                }
        }
    }
}
