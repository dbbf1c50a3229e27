/*
 * Holds one city plot as parallel per-tile arrays indexed y * Size + x. It also keeps a (Size +
 * 1)-square grid of base corner heights and an optional per-tile table of graded corner heights
 * that overrides them. A map is built from a region plot, as a flat plain at one height, or as a
 * planning copy that reuses a same-sized target. Height queries for slope, flatness, buildability
 * and edge steps go through CornerAt, so they see graded heights wherever a tile has them. The
 * placement methods write whole footprints with anchor offsets, so any tile of a building leads
 * back to its anchor, and they bump Edits (SetSingle also bumps LayoutEdits) so callers can notice
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CitySim.Simulation.Core;
using CitySim.Simulation.Region;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// (x, y = row)-major tile grid with X east, Y south; idx = y * Size + x.
    /// Terrain corner heights are (Size + 1)^2. A tile may carry graded corner
    /// heights that override the base corners.
    /// </summary>
    public sealed class CityMap
    {
        /// <summary>
        /// Tiles per side. Every per-tile array has Size * Size entries, and CornerHeights has
        /// (Size + 1) * (Size + 1).
        /// </summary>
        public readonly int Size;
        /// <summary>
        /// Base corner heights with a row stride of Size + 1; corner (cx, cy) is the NW corner of
        /// tile (cx, cy). With Size 64, corner (64, 64) sits at 64 * 65 + 64 = 4224, the last of
        /// 4225 entries.
        /// </summary>
        public readonly int[] CornerHeights;
        /// <summary>
        /// Zero means land, as IsLand reads it; the region constructor also flags a tile Salt when
        /// this value is exactly 1.
        /// </summary>
        public readonly byte[] Water;
        public readonly ZoneCode[] Zone;
        public readonly TileKind[] Kind;
        public readonly byte[] Level;
        public readonly BuildingState[] State;
        /// <summary>
        /// Side length of the building covering the tile, except that PlaceRect stores the
        /// rectangle width here. Single tiles and cleared tiles hold 1.
        /// </summary>
        public readonly byte[] Footprint;
        /// <summary>
        /// Offset from this tile back to its building's anchor, so the anchor is (x + AnchorDx, y +
        /// AnchorDy). Placement stores -dx and +dy because footprints grow east and north from the
        /// anchor.
        /// </summary>
        public readonly sbyte[] AnchorDx;
        public readonly sbyte[] AnchorDy;
        /// <summary>
        /// Building variant, except that PlaceRect stores the rectangle height here for
        /// ClearBuilding to read back.
        /// </summary>
        public readonly byte[] Variant;
        public readonly TileFlags[] Flags;
        public readonly Underground[] Under;
        public int SeaLevel;

        /// <summary>
        /// The first four overlays are built with the half-cell block setting and the last four
        /// with the quarter-cell one. PlanningCopy recovers both settings from Traffic.Block and
        /// Police.Block.
        /// </summary>
        public readonly ByteGrid Traffic, Pollution, LandValue, Crime, Police, Fire, Density, RateOfGrowth;

        /// <summary>
        /// Kept equal to the size of _gradedSet by SetGrade, ClearGrade and PlanningCopy.
        /// </summary>
        public int GradedTiles { get; private set; }
        /// <summary>
        /// Bumped by SetCorner and by every SetGrade or ClearGrade that actually changes a table,
        /// so comparing versions tells a caller whether the terrain changed.
        /// </summary>
        public int GradeVersion { get; private set; }

        /// <summary>
        /// Set once a corner or grade is written or grades are read. Nothing in this class sets it
        /// back to false; PlanningCopy only copies it.
        /// </summary>
        public bool GradeUsed { get; private set; }
        /// <summary>
        /// Null until the first real SetGrade. After that it holds four entries per tile in NW, NE,
        /// SW, SE order, with -1 meaning no graded height. Writes set or clear all four entries
        /// together, so the NW slot alone tells whether a tile is graded. Stored heights must fit
        /// 0..127: values are cast to sbyte, and a negative value reads as absent.
        /// </summary>
        private sbyte[] _grade;
        /// <summary>
        /// Read only by WithinSlope, which treats any value below 1 as 1.
        /// </summary>
        public int SlopeTolerance;
        /// <summary>
        /// When true, Conducts lets road-like tiles and highways carry power.
        /// </summary>
        public bool RoadsConduct;
        /// <summary>
        /// Bumped by PlaceBuilding, PlaceRect, ClearBuilding and SetSingle.
        /// </summary>
        public int Edits;
        /// <summary>
        /// Bumped by SetSingle and by ZoneCommand.ZoneOn, but not by the building writers.
        /// </summary>
        public int LayoutEdits;

        /// <summary>
        /// Indices of graded tiles. It backs GradedIndices and lets PlanningCopy copy the grades
        /// without scanning the whole table.
        /// </summary>
        private readonly HashSet<int> _gradedSet = new HashSet<int>();

        /// <summary>
        /// Cuts a plotSize square out of the region at plot (plotCol, plotRow); the base corners
        /// come from region.PlotCorners.
        /// </summary>
        public CityMap(RegionTerrain region, int plotCol, int plotRow, int plotSize, GameData data)
        {
            Size = plotSize;
            CornerHeights = region.PlotCorners(plotCol, plotRow, plotSize);
            int n = plotSize * plotSize;
            Water = new byte[n]; Zone = new ZoneCode[n]; Kind = new TileKind[n]; Level = new byte[n];
            State = new BuildingState[n]; Footprint = new byte[n]; AnchorDx = new sbyte[n];
            AnchorDy = new sbyte[n]; Variant = new byte[n]; Flags = new TileFlags[n]; Under = new Underground[n];
            SeaLevel = region.SeaLevel;
            for (int y = 0; y < plotSize; y++)
            {
                for (int x = 0; x < plotSize; x++)
                {
                    // Region index of this tile: row plotRow * plotSize + y, column plotCol *
                    // plotSize + x. With plotSize 64, plotCol 1, plotRow 2 and region.Width 192,
                    // tile (3, 5) reads g = 133 * 192 + 67 = 25603.
                    int g = (plotRow * plotSize + y) * region.Width + plotCol * plotSize + x;
                    int i = y * plotSize + x;
                    Water[i] = region.Water[g];
                    Footprint[i] = 1;
                    // Trees are kept only on dry tiles, so a wet region tile marked with trees
                    // stays empty.
                    if (region.Trees[g] && Water[i] == 0) Kind[i] = TileKind.Trees;
                    if (Water[i] == 1) Flags[i] |= TileFlags.Salt;
                }
            }
            int bl = data.Int("map.half_cell_tiles"), q = data.Int("map.quarter_cell_tiles");
            Traffic = new ByteGrid(plotSize, bl); Pollution = new ByteGrid(plotSize, bl);
            LandValue = new ByteGrid(plotSize, bl); Crime = new ByteGrid(plotSize, bl);
            Police = new ByteGrid(plotSize, q); Fire = new ByteGrid(plotSize, q);
            Density = new ByteGrid(plotSize, q); RateOfGrowth = new ByteGrid(plotSize, q);
        }

        /// <summary>
        /// Builds a dry map with every corner at the given height, no water and no trees; SeaLevel
        /// is left at 0.
        /// </summary>
        public CityMap(int size, int level, GameData data)
        {
            Size = size;
            int n = size * size;
            CornerHeights = new int[(size + 1) * (size + 1)];
            for (int i = 0; i < CornerHeights.Length; i++) CornerHeights[i] = level;
            Water = new byte[n]; Zone = new ZoneCode[n]; Kind = new TileKind[n]; Level = new byte[n];
            State = new BuildingState[n]; Footprint = new byte[n]; AnchorDx = new sbyte[n];
            AnchorDy = new sbyte[n]; Variant = new byte[n]; Flags = new TileFlags[n]; Under = new Underground[n];
            for (int i = 0; i < n; i++) Footprint[i] = 1;
            int bl = data.Int("map.half_cell_tiles"), q = data.Int("map.quarter_cell_tiles");
            Traffic = new ByteGrid(size, bl); Pollution = new ByteGrid(size, bl);
            LandValue = new ByteGrid(size, bl); Crime = new ByteGrid(size, bl);
            Police = new ByteGrid(size, q); Fire = new ByteGrid(size, q);
            Density = new ByteGrid(size, q); RateOfGrowth = new ByteGrid(size, q);
        }

        /// <summary>Bare map of the given size, filled in by PlanningCopy.</summary>
        private CityMap(int size, int half, int quarter)
        {
            // Footprint is left at 0 here, unlike in the public constructors, because PlanningCopy
            // overwrites every per-tile array.
            Size = size;
            int n = size * size;
            CornerHeights = new int[(size + 1) * (size + 1)];
            Water = new byte[n]; Zone = new ZoneCode[n]; Kind = new TileKind[n]; Level = new byte[n];
            State = new BuildingState[n]; Footprint = new byte[n]; AnchorDx = new sbyte[n];
            AnchorDy = new sbyte[n]; Variant = new byte[n]; Flags = new TileFlags[n]; Under = new Underground[n];
            Traffic = new ByteGrid(size, half); Pollution = new ByteGrid(size, half);
            LandValue = new ByteGrid(size, half); Crime = new ByteGrid(size, half);
            Police = new ByteGrid(size, quarter); Fire = new ByteGrid(size, quarter);
            Density = new ByteGrid(size, quarter); RateOfGrowth = new ByteGrid(size, quarter);
        }

        /// <summary>Refill an existing map of the same size instead of allocating a fresh one.</summary>
        public CityMap PlanningCopy(CityMap reuse = null)
        {
            // A reuse target of a different size is ignored, and a fresh map is built with this
            // map's block settings.
            CityMap c = reuse != null && reuse.Size == Size
                ? reuse : new CityMap(Size, Traffic.Block, Police.Block);
            // Only the per-tile arrays and scalar settings are copied. The eight ByteGrid overlays
            // are not, so a reused target keeps its own overlay values.
            Array.Copy(CornerHeights, c.CornerHeights, CornerHeights.Length);
            Array.Copy(Water, c.Water, Water.Length);
            Array.Copy(Zone, c.Zone, Zone.Length);
            Array.Copy(Kind, c.Kind, Kind.Length);
            Array.Copy(Level, c.Level, Level.Length);
            Array.Copy(State, c.State, State.Length);
            Array.Copy(Footprint, c.Footprint, Footprint.Length);
            Array.Copy(AnchorDx, c.AnchorDx, AnchorDx.Length);
            Array.Copy(AnchorDy, c.AnchorDy, AnchorDy.Length);
            Array.Copy(Variant, c.Variant, Variant.Length);
            Array.Copy(Flags, c.Flags, Flags.Length);
            Array.Copy(Under, c.Under, Under.Length);
            c.SeaLevel = SeaLevel;
            c.SlopeTolerance = SlopeTolerance;
            c.RoadsConduct = RoadsConduct;
            c.GradeUsed = GradeUsed;
            c.GradeVersion = GradeVersion;
            // §28.5: copy graded terrain only when there IS any; otherwise reset to the
            // fresh-copy state (no grades) without allocating.
            c.Edits = Edits;
            c.LayoutEdits = LayoutEdits;
            // Clearing the set and count first keeps a reused target from holding graded tiles
            // that this map lacks.
            c._gradedSet.Clear();
            c.GradedTiles = 0;
            if (_grade == null)
            {
                // Dropping the target's table, rather than refilling it with -1, makes IsGraded
                // false everywhere and makes CornerAt fall back to the base corners.
                c._grade = null;
            }
            else
            {
                // Both maps have the same Size, so the lengths match and a reused target normally
                // keeps its array; only the copy runs.
                if (c._grade == null || c._grade.Length != _grade.Length) c._grade = new sbyte[_grade.Length];
                Array.Copy(_grade, c._grade, _grade.Length);
                foreach (int i in _gradedSet) c._gradedSet.Add(i);
                c.GradedTiles = GradedTiles;
            }
            return c;
        }

        public bool InBounds(int x, int y) { return x >= 0 && y >= 0 && x < Size && y < Size; }
        /// <summary>
        /// Does no bounds check. An x past the east edge lands in the next row, so callers test
        /// InBounds first.
        /// </summary>
        public int Index(int x, int y) { return y * Size + x; }
        /// <summary>
        /// Takes corner coordinates from 0 to Size, one more than the range of tile coordinates.
        /// </summary>
        public int Corner(int x, int y) { return CornerHeights[y * (Size + 1) + x]; }
        public bool IsLand(int x, int y) { return Water[Index(x, y)] == 0; }
        /// <summary>
        /// Writes a base corner and bumps GradeVersion. Graded tables on the up to four tiles that
        /// share the corner are left alone; ClearGradeAroundCorner removes them.
        /// </summary>
        public void SetCorner(int cx, int cy, int h)
        {
            CornerHeights[cy * (Size + 1) + cx] = h;
            GradeVersion++;
            GradeUsed = true;
        }

        /// <summary>Indices of the tiles that have graded tables.</summary>
        public IEnumerable<int> GradedIndices { get { return _gradedSet; } }

        /// <summary>True when this tile has graded corner heights.</summary>
        public bool IsGraded(int x, int y)
        {
            return _grade != null && _grade[4 * Index(x, y)] >= 0;
        }
        public bool IsGraded(int i) { return _grade != null && _grade[4 * i] >= 0; }

        /// <summary>Corner k: 0 NW (cx, cy), 1 NE (cx + 1, cy), 2 SW (cx, cy + 1), 3 SE
        /// (cx + 1, cy + 1). Graded heights if the tile has them, else the base corner.</summary>
        public int CornerAt(int x, int y, int k)
        {
            // Each slot is checked on its own. For example, tile (4, 7) on a 64 map reads _grade[4
            // * 452 + k], that is _grade[1808 + k].
            if (_grade != null)
            {
                int gv = _grade[4 * (y * Size + x) + k];
                if (gv >= 0) return gv;
            }
            switch (k)
            {
                case 0: return Corner(x, y);
                case 1: return Corner(x + 1, y);
                case 2: return Corner(x, y + 1);
                default: return Corner(x + 1, y + 1);
            }
        }

        /// <summary>Corner k of the base grid, ignoring graded heights.</summary>
        public int GridCorner(int x, int y, int k)
        {
            // Uses the same k mapping as CornerAt but never reads _grade.
            switch (k)
            {
                case 0: return Corner(x, y);
                case 1: return Corner(x + 1, y);
                case 2: return Corner(x, y + 1);
                default: return Corner(x + 1, y + 1);
            }
        }

        /// <summary>Corners NW, NE, SW, SE. Identical to the base corners clears the tile.</summary>
        public void SetGrade(int x, int y, int nw, int ne, int sw, int se)
        {
            // A grade equal to the base corners is stored as no grade, so every graded tile
            // differs from the ground under it. For example, base 2,2,2,2 with grade 2,2,3,3
            // stores a table and bumps GradeVersion. Calling again with the same values returns
            // early, although GradeUsed has already been set.
            if (nw == Corner(x, y) && ne == Corner(x + 1, y)
                    && sw == Corner(x, y + 1) && se == Corner(x + 1, y + 1))
            {
                ClearGrade(x, y);
                return;
            }
            if (_grade == null)
            {
                // The table is allocated lazily and filled with -1 so that every tile starts
                // ungraded.
                _grade = new sbyte[4 * Size * Size];
                for (int i = 0; i < _grade.Length; i++) _grade[i] = -1;
            }
            int b = 4 * Index(x, y);
            GradeUsed = true;
            if (_grade[b] < 0)
            {
                GradedTiles++;
                _gradedSet.Add(Index(x, y));
            }
            else if (_grade[b] == nw && _grade[b + 1] == ne && _grade[b + 2] == sw && _grade[b + 3] == se)
            {
                return; // unchanged: no version bump, the caller may skip its grid repair
            }
            _grade[b] = (sbyte)nw; _grade[b + 1] = (sbyte)ne; _grade[b + 2] = (sbyte)sw; _grade[b + 3] = (sbyte)se;
            GradeVersion++;
        }

        public void ClearGrade(int x, int y)
        {
            // When the tile has no table, nothing changes and no version is bumped.
            if (_grade == null) return;
            int b = 4 * Index(x, y);
            if (_grade[b] < 0) return;
            _grade[b] = _grade[b + 1] = _grade[b + 2] = _grade[b + 3] = -1;
            GradedTiles--;
            _gradedSet.Remove(Index(x, y));
            GradeVersion++;
        }

        public void ClearGradeAroundCorner(int cx, int cy)
        {
            // Corner (cx, cy) is shared by tiles (cx - 1, cy - 1), (cx, cy - 1), (cx - 1, cy) and
            // (cx, cy). Tiles off the map are skipped, so corner (0, 0) clears only tile (0, 0).
            if (_grade == null || GradedTiles == 0) return;
            for (int dy = -1; dy <= 0; dy++)
                for (int dx = -1; dx <= 0; dx++)
                {
                    if (InBounds(cx + dx, cy + dy)) ClearGrade(cx + dx, cy + dy);
                }
        }

        /// <summary>Graded tables only, count-prefixed; written after the base corners.</summary>
        public void WriteGrades(BinaryWriter b)
        {
            // Layout: an Int32 count, then for each graded tile in ascending index order its Int32
            // index and four signed bytes NW, NE, SW, SE. When no table exists, only the count is
            // written.
            b.Write(GradedTiles);
            for (int i = 0; i < Size * Size && _grade != null; i++)
            {
                if (_grade[4 * i] < 0) continue;
                b.Write(i);
                b.Write(_grade[4 * i]); b.Write(_grade[4 * i + 1]); b.Write(_grade[4 * i + 2]); b.Write(_grade[4 * i + 3]);
            }
        }

        public void ReadGrades(BinaryReader b)
        {
            // Must run after the base corners are loaded, because SetGrade compares each record
            // with them and drops any record equal to the base. Records add to grades already on
            // the map rather than replacing them.
            int n = b.ReadInt32();
            GradeUsed = true;
            for (int k = 0; k < n; k++)
            {
                int i = b.ReadInt32(), nw = b.ReadSByte(), ne = b.ReadSByte(), sw = b.ReadSByte(), se = b.ReadSByte();
                // Decodes the index back to a tile. With Size 64, index 452 gives (4, 7).
                SetGrade(i % Size, i / Size, nw, ne, sw, se);
            }
        }
        public bool EdgeStep(int x, int y, int dir, out int a, out int b)
        {
            // dir 0 is north, 1 east, 2 south, 3 west. Returns false for an off-map or water
            // neighbor, or when both corners of the shared edge line up.
            a = 0; b = 0;
            int nx = x + (dir == 1 ? 1 : dir == 3 ? -1 : 0);
            int ny = y + (dir == 2 ? 1 : dir == 0 ? -1 : 0);
            if (!InBounds(nx, ny) || !IsLand(nx, ny)) return false;
            int ca, cb, da, db;
            switch (dir)
            {
                case 0: ca = 0; cb = 1; da = 2; db = 3; break;   // north: NW NE / SW SE
                case 1: ca = 1; cb = 3; da = 0; db = 2; break;   // east: NE SE / NW SW
                case 2: ca = 2; cb = 3; da = 0; db = 1; break;   // south: SW SE / NW NE
                default: ca = 0; cb = 2; da = 1; db = 3; break;  // west: NW SW / NE SE
            }
            // Each difference is neighbor minus this tile, across the shared edge, using graded
            // heights. For east, a = neighbor NW - own NE; own NE 3 and neighbor NW 2 give a = -1.
            a = CornerAt(nx, ny, da) - CornerAt(x, y, ca);
            b = CornerAt(nx, ny, db) - CornerAt(x, y, cb);
            return a != 0 || b != 0;
        }

        /// <summary>Lowest corner: the land low spot (a flat tile's own height). Graded
        /// heights if the tile has them.</summary>
        public int LandLevel(int x, int y)
        {
            // For a graded tile all four values come from the table, since its slots are always
            // set together. For example, corners 3, 4, 3, 5 give 3.
            if (_grade != null && _grade[4 * (y * Size + x)] >= 0)
            {
                int b = 4 * (y * Size + x);
                return Math.Min(Math.Min(_grade[b], _grade[b + 1]), Math.Min(_grade[b + 2], _grade[b + 3]));
            }
            return Math.Min(Math.Min(Corner(x, y), Corner(x + 1, y)), Math.Min(Corner(x, y + 1), Corner(x + 1, y + 1)));
        }
        public bool IsFlat(int x, int y)
        {
            int h = CornerAt(x, y, 0);
            return h == CornerAt(x, y, 1) && h == CornerAt(x, y, 2) && h == CornerAt(x, y, 3);
        }
        /// <summary>A footprint tile can carry something only if it is in bounds, land,
        /// and its corners differ by at most one step (the slope budget).</summary>
        public bool Buildable(int x, int y)
        {
            // The limit is fixed at one step here, unlike WithinSlope, which honors
            // SlopeTolerance. Corners 2,3,3,2 pass; corners 2,3,4,3 fail.
            if (!InBounds(x, y) || !IsLand(x, y)) return false;
            int ca = CornerAt(x, y, 0), cb = CornerAt(x, y, 1);
            int cc = CornerAt(x, y, 2), cd = CornerAt(x, y, 3);
            return Math.Max(Math.Max(ca, cb), Math.Max(cc, cd)) - Math.Min(Math.Min(ca, cb), Math.Min(cc, cd)) <= 1;
        }

        /// <summary>Height spread across a footprint's corners, or -1 if any is off land or out of bounds.</summary>
        public int SpreadOf(int ax, int ay, int f)
        {
            // The f by f footprint runs east from ax and north from ay, with the anchor as its
            // south-west tile, matching PlaceBuilding. For example, f 2 at (10, 20) covers x
            // 10..11 and y 19..20.
            int lo = int.MaxValue, hi = int.MinValue;
            for (int dy = 0; dy < f; dy++)
                for (int dx = 0; dx < f; dx++)
                {
                    int x = ax + dx, y = ay - dy;
                    if (!InBounds(x, y) || !IsLand(x, y)) return -1;
                    for (int k = 0; k < 4; k++)
                    {
                        int h = CornerAt(x, y, k);
                        if (h < lo) lo = h;
                        if (h > hi) hi = h;
                    }
                }
            return hi - lo;
        }

        public bool WithinSlope(int ax, int ay, int f)
        {
            int sp = SpreadOf(ax, ay, f);
            // SlopeTolerance 2 allows a spread of 2, a tolerance of 0 still allows 1, and the -1
            // returned for off-land footprints always fails.
            return sp >= 0 && sp <= Math.Max(1, SlopeTolerance);
        }

        /// <summary>
        /// Relies on enum order: every kind from Residential upward counts as developed.
        /// </summary>
        public bool IsDeveloped(int i) { return (byte)Kind[i] >= (byte)TileKind.Residential; }
        public bool Conducts(int i)
        {
            // A tile conducts power when it is developed, is a power line or carries the Conducts
            // flag. Road-like tiles and highways also conduct when RoadsConduct is set.
            return IsDeveloped(i) || Kind[i] == TileKind.PowerLine || ((Flags[i] & TileFlags.Conducts) != 0)
                || (RoadsConduct && ConductsLikeRoad(i));
        }
        /// <summary>Road-like tile or highway.</summary>
        public bool ConductsLikeRoad(int i) { return IsRoadLike(i) || Kind[i] == TileKind.Highway; }
        /// <summary>Rule 2 fallback: only a road-like tile whose flags say nothing about power.</summary>
        public bool ConductsAsRoad(int i) { return RoadsConduct && ConductsLikeRoad(i) && (Flags[i] & TileFlags.Conducts) == 0; }
        public bool IsPowered(int i) { return (Flags[i] & TileFlags.Powered) != 0; }
        public bool IsWatered(int i) { return (Flags[i] & TileFlags.Watered) != 0; }
        /// <summary>True on a water tile.</summary>
        public bool IsWaterCovered(int i) { return Water[i] != 0; }
        public bool IsSalt(int i) { return (Flags[i] & TileFlags.Salt) != 0; }
        /// <summary>
        /// A developed tile counts as piped whatever lies under it.
        /// </summary>
        public bool IsPiped(int i) { return Under[i] == Underground.Pipe || Under[i] == Underground.PipeSubwayCrossing || IsDeveloped(i); }
        public bool IsAnchor(int i) { return (Flags[i] & TileFlags.Anchor) != 0; }
        /// <summary>
        /// Unlike IsRoadLike, this excludes on-ramps and includes bus depots, rail depots and
        /// subway stations.
        /// </summary>
        public bool IsTransportAccess(int i)
        {
            TileKind k = Kind[i];
            return k == TileKind.Road || k == TileKind.RoadRailCrossing || k == TileKind.MainRoad
                || k == TileKind.MainRoadRailCrossing || k == TileKind.BusDepot || k == TileKind.RailDepot
                || k == TileKind.SubwayStation;
        }
        public bool IsRoadLike(int i)
        {
            TileKind k = Kind[i];
            return k == TileKind.Road || k == TileKind.RoadRailCrossing || k == TileKind.OnRamp
                || k == TileKind.MainRoad || k == TileKind.MainRoadRailCrossing;
        }
        /// <summary>Main Road or main crossing.</summary>
        public bool IsMainRoad(int i) { TileKind k = Kind[i]; return k == TileKind.MainRoad || k == TileKind.MainRoadRailCrossing; }
        public bool IsRailLike(int i)
        {
            TileKind k = Kind[i];
            return k == TileKind.Rail || k == TileKind.RoadRailCrossing || k == TileKind.MainRoadRailCrossing
                || k == TileKind.RailDepot || k == TileKind.SubwayRailJunction;
        }
        public bool IsSubway(int i) { return Under[i] == Underground.Subway || Under[i] == Underground.PipeSubwayCrossing || Under[i] == Underground.SubwayStation; }
        /// <summary>Networked built tile.</summary>
        public bool IsNetwork(int i) { return IsNetworkKind(Kind[i]); }
        /// <summary>Networked kind: road/rail tiles and crossings (Main Roads join the network); a power line
        /// is not one, it conducts.</summary>
        public static bool IsNetworkKind(TileKind k)
        {
            // Relies on enum order: every kind from Road through RoadRailCrossing is a network kind.
            return (k >= TileKind.Road && k <= TileKind.RoadRailCrossing) || k == TileKind.MainRoad || k == TileKind.MainRoadRailCrossing;
        }
        public bool IsConnection(int i) { return (Flags[i] & TileFlags.Connection) != 0; }
        /// <summary>
        /// True on the outer ring of tiles only.
        /// </summary>
        public bool IsEdge(int x, int y) { return x == 0 || y == 0 || x == Size - 1 || y == Size - 1; }
        /// <summary>
        /// Relies on enum order: kinds up to ResidualRubble are clearable, except Radiation.
        /// </summary>
        public bool IsClearable(int i) { return (byte)Kind[i] <= (byte)TileKind.ResidualRubble && Kind[i] != TileKind.Radiation; }

        /// <summary>Write multi-tile footprints with anchor links.</summary>
        public void PlaceBuilding(int ax, int ay, int footprint, TileKind kind, byte level, BuildingState state, byte variant, bool setFlagMask)
        {
            // Writes a square footprint anchored at its south-west tile (ax, ay), growing east and
            // north. There are no bounds checks, so callers keep the whole square on the map. For
            // example, tile dx 2, dy 1 of a size-3 footprint at (10, 20) is (12, 19) and stores
            // AnchorDx -2 and AnchorDy 1.
            Edits++;
            for (int dy = 0; dy < footprint; dy++)
            {
                for (int dx = 0; dx < footprint; dx++)
                {
                    int x = ax + dx, y = ay - dy;
                    int i = Index(x, y);
                    Kind[i] = kind; Level[i] = level; State[i] = state; Footprint[i] = (byte)footprint;
                    Variant[i] = variant; AnchorDx[i] = (sbyte)(-dx); AnchorDy[i] = (sbyte)dy;
                    // Drops Powered, Watered, Connection and every other flag except Salt; the
                    // Conducts and Piped mask only when setFlagMask. Edits is bumped but
                    // LayoutEdits is not.
                    Flags[i] = (Flags[i] & TileFlags.Salt) | (setFlagMask ? TileFlags.Conducts | TileFlags.Piped : TileFlags.None);
                    if (dx == 0 && dy == 0) Flags[i] |= TileFlags.Anchor;
                }
            }
            // Zone tile stays as-is: the building replaces (or occupies) the RCI tile
        }

        public void PlaceRect(int ax, int ay, int w, int h, TileKind kind, byte level)
        {
            // Writes a rectangle w wide and h tall, anchored like PlaceBuilding, with the width in
            // Footprint and the height in Variant. It keeps Salt, sets Conducts and Piped, and
            // leaves Zone untouched.
            Edits++;
            for (int dy = 0; dy < h; dy++)
            {
                for (int dx = 0; dx < w; dx++)
                {
                    int x = ax + dx, y = ay - dy;
                    int i = Index(x, y);
                    Kind[i] = kind; Level[i] = level; State[i] = BuildingState.Normal;
                    Footprint[i] = (byte)w; Variant[i] = (byte)h;
                    AnchorDx[i] = (sbyte)(-dx); AnchorDy[i] = (sbyte)dy;
                    Flags[i] = (Flags[i] & TileFlags.Salt) | TileFlags.Conducts | TileFlags.Piped;
                    if (dx == 0 && dy == 0) Flags[i] |= TileFlags.Anchor;
                }
            }
        }

        public void ClearBuilding(int x, int y)
        {
            Edits++;
            int i = Index(x, y);
            // Works from any tile of a building by following the stored offsets to the anchor; for
            // example, (12, 19) with offsets -2, 1 reaches (10, 20).
            int ax = x + AnchorDx[i], ay = y + AnchorDy[i];
            int f = Footprint[i];
            TileKind kind = Kind[i];
            // An airport, seaport or military part clears all Variant rows of its
            // Variant*Footprint rectangle (Footprint = width); anything else clears its
            // Footprint square.
            int height = kind == TileKind.AirportPart || kind == TileKind.SeaportPart || kind == TileKind.MilitaryPart ? Variant[i] : f;
            for (int dy = 0; dy < height; dy++)
                for (int dx = 0; dx < f; dx++)
                {
                    int j = Index(ax + dx, ay - dy);
                    // Each tile becomes an empty single tile that keeps only Salt. Zone is left in
                    // place, and LayoutEdits is not bumped.
                    Kind[j] = TileKind.Empty; Level[j] = 0; State[j] = BuildingState.Normal;
                    Footprint[j] = 1; AnchorDx[j] = 0; AnchorDy[j] = 0; Variant[j] = 0;
                    Flags[j] &= TileFlags.Salt;
                }
        }

        /// <summary>One-tile write for generation and place rules. Clears the zone under a network kind.</summary>
        public void SetSingle(int x, int y, TileKind kind, byte variant = 0)
        {
            // Unlike the building writers, this also bumps LayoutEdits. It overwrites only this
            // tile and does not follow anchor offsets.
            Edits++;
            LayoutEdits++;
            int i = Index(x, y);
            Kind[i] = kind; Level[i] = 0; State[i] = BuildingState.Normal; Footprint[i] = 1;
            AnchorDx[i] = 0; AnchorDy[i] = 0; Variant[i] = variant;
            // Keeps only Salt, and adds Conducts for a power line.
            Flags[i] = (TileFlags)((byte)Flags[i] & (byte)TileFlags.Salt | (byte)(kind == TileKind.PowerLine ? TileFlags.Conducts : TileFlags.None));
            if (IsNetworkKind(kind)) Zone[i] = ZoneCode.None;
        }
    }
}
