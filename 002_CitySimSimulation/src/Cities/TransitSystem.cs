/*
 * Runs a city's public transport: bus stops that the player places on straight road tiles, bus
 * depots and rail and subway stations taken from map buildings, and the routes and lines built
 * between them. Rebuild syncs the buildings and assigns each bus stop to a depot. It then grows
 * greedy bus loops with a Dijkstra search over (road tile, heading) and groups track-connected
 * stations into lines with a breadth-first search. It finally gives route ids, stop links and
 * buses. Plan, RoomFor and Carry then price trips of one or two rides against a lazily rebuilt
 * spatial index of stop points, check capacity and book riders and fares. Tick, Rollover, Write
 * and Read handle daily turnover and saving.
 */
using System;
using System.Collections.Generic;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
	/// <summary>
	/// Search arrays and index caches are sized from the map given to the constructor, and every
	/// tile index below assumes that map's Size.
	/// </summary>
	public sealed class TransitSystem
	{
		/// <summary>
		/// Milliseconds to walk one tile, rounded to the nearest millisecond.
		/// </summary>
		private int _walkTileMs;
		/// <summary>
		/// Longest walk-only trip in milliseconds; WalkSharePm gives a share of 0 at or beyond it.
		/// </summary>
		private int _walkOnlyMs;
		/// <summary>
		/// Walk time at or below which everyone walks; it is clamped so it never exceeds
		/// _walkOnlyMs.
		/// </summary>
		private int _walkAllMs;
		/// <summary>
		/// Distance multiple in thousandths, applied to a walk time before it is compared with the
		/// two limits.
		/// </summary>
		private int _walkMulPm;
		/// <summary>
		/// Transfer radius squared, so distance checks need no square root.
		/// </summary>
		private int _transferR2;
		private int _ratioPm;
		/// <summary>
		/// Fare converted into milliseconds of equivalent travel time per dollar, added to every
		/// option's cost.
		/// </summary>
		private int _farePenaltyMsPerDollar;
		/// <summary>
		/// Service runs from _svcFrom inclusive to _svcTo exclusive, in whole hours.
		/// </summary>
		private int _svcFrom;
		private int _svcTo;
		private int _busCarEq;
		private int _railTileMs;
		private int _subTileMs;
		/// <summary>
		/// Side length, in tiles, of one spatial grid cell.
		/// </summary>
		private int _cell;
		/// <summary>
		/// Grid width in cells, set by EnsureIndex.
		/// </summary>
		private int _gw;

		// ---------- planner ----------
		public TrafficSystem Traffic;
		/// <summary>
		/// Fares booked by Ride1 since the last TakeFares call.
		/// </summary>
		public long FareAccrued;
		public long FareYtd;
		/// <summary>
		/// FareToday is copied here and reset at each rollover.
		/// </summary>
		public long FareLastDay;
		public long FareToday;
		/// <summary>
		/// FareYtd is moved here by NewYear.
		/// </summary>
		public long FareLastYear;
		/// <summary>
		/// Counts trips, not rides: a two-ride trip adds its riders once.
		/// </summary>
		public long RidersTotal;
		/// <summary>
		/// Stamp for the BestFrom memo; each Plan call bumps it, so older entries stop matching
		/// without any clearing.
		/// </summary>
		private int _planId;

		public const int Hours = 24;

		private readonly CityMap _m;
		private readonly int _size;
		private readonly int _radius, _fleet, _seats, _maxStops;
		private readonly int _busKmh, _loopMaxMs, _stateLimit;
		private readonly int _busTileMs;
		private readonly int _lenM;
		private readonly int _stopCost;
		private readonly int _railMaxStations, _subMaxStations;
		private readonly int _busFare, _busFarePer2km;
		private readonly int _railFare, _railFarePer2km;
		private readonly int _subFare, _subFarePer2km;
		private readonly int _railTph, _subTph;
		private readonly int _railSeats, _subSeats;
		private readonly int _railKmh, _subKmh;
		private readonly int _catchRail, _catchSub;
		private readonly int _walkToStop;

		/// <summary>
		/// When false, Tick, Rebuild, Plan, AddBusLoads and PlaceStop return early, and ServiceOpen
		/// checks are never reached.
		/// </summary>
		public bool Enabled;
		/// <summary>
		/// Incremented by every Rebuild and Read, so callers can see that the network changed.
		/// </summary>
		public int Version;

		/// <summary>
		/// Id counters only grow during play; Read restores them from the save.
		/// </summary>
		public int NextStopId = 1;
		public int NextRouteId = 1;
		public int NextBusId = 1;
		public int NextDepotId = 1;

		public readonly List<TransitStop> Stops = new List<TransitStop>();
		public readonly List<TransitDepot> Depots = new List<TransitDepot>();
		public readonly List<TransitRoute> Routes = new List<TransitRoute>();
		public readonly List<TransitBus> Buses = new List<TransitBus>();

		// ---------- build state ----------
		private bool _built;
		/// <summary>
		/// Last day passed to Tick, stamped on newly created buses as BornDay.
		/// </summary>
		private int _day;

		// Dijkstra over (road tile, heading)
		private int[] _bPar, _bStamp, _bSettled;
		private long[] _bCost;
		private int _bStampId;
		/// <summary>
		/// Min-heap of keys packed as (cost &lt;&lt; StateBits) | state; it doubles in size when
		/// full.
		/// </summary>
		private long[] _bHeap = new long[1 << 10];
		private int _bHeapCount;
		/// <summary>
		/// State codes must fit in 24 bits, so size * size * 4 must stay under 2^24, which allows a
		/// 2048-tile map at most.
		/// </summary>
		private const int StateBits = 24;

		/// <summary>
		/// Goal state code (tile &lt;&lt; 2 | served heading) mapped to the stop's index in
		/// BuildLoops' local list.
		/// </summary>
		private readonly Dictionary<int, int> _stopState = new Dictionary<int, int>();
		private readonly List<int> _starts = new List<int>();
		private readonly List<int> _loopPath = new List<int>();
		/// <summary>
		/// Breadth-first search marks and track distances per tile, stamped like the bus search
		/// arrays.
		/// </summary>
		private int[] _tStamp, _tDist;
		private int _tStampId;

		public TransitSystem(CityMap map, GameData d)
		{
			_m = map;
			_size = map.Size;
			_lenM = d.Int("traffic.tile_length_m");
			_radius = d.Int("transit.bus.depot_radius_tiles");
			_fleet = d.Int("transit.bus.fleet");
			_seats = d.Int("transit.bus.seats");
			_maxStops = d.Int("transit.bus.max_stops_per_loop");
			_busKmh = d.Int("transit.bus.speed_kmh");
			// Minutes converted to milliseconds.
			_loopMaxMs = d.Int("transit.bus.loop_max_min") * 60 * 1000;
			_stateLimit = d.Int("transit.bus.search_state_limit");
			// Time for a bus to cross one tile, rounded: a 16 m tile at 30 km/h gives (57600 + 15)
			// / 30 = 1920 ms.
			_busTileMs = (int)(((long)_lenM * 3600 + _busKmh / 2) / _busKmh);
			_stopCost = d.Int("transit.bus_stop.cost");

			_busFare = d.Int("transit.bus.fare_dollars");
			_busFarePer2km = d.Int("transit.bus.fare_per_2km_dollars");
			_railFare = d.Int("transit.rail.fare_dollars");
			_railFarePer2km = d.Int("transit.rail.fare_per_2km_dollars");
			_railTph = d.Int("transit.rail.trains_per_hour");
			_railSeats = d.Int("transit.rail.seats");
			_railKmh = d.Int("transit.rail.speed_kmh");
			_railMaxStations = d.Int("transit.rail.max_stations_per_line");
			_subFare = d.Int("transit.subway.fare_dollars");
			_subFarePer2km = d.Int("transit.subway.fare_per_2km_dollars");
			_subTph = d.Int("transit.subway.trains_per_hour");
			_subSeats = d.Int("transit.subway.seats");
			_subKmh = d.Int("transit.subway.speed_kmh");
			_subMaxStations = d.Int("transit.subway.max_stations_per_line");
			_catchRail = d.Int("transit.rail.catchment_tiles");
			_catchSub = d.Int("transit.subway.catchment_tiles");
			_walkToStop = d.Int("transit.bus.walk_to_stop_tiles");
			// Must run last, because the planner reads _lenM, _railKmh and _subKmh, which are set
			// above.
			InitPlanner(d);
		}

		private void InitPlanner(GameData d)
		{
			_walkTileMs = (int)(((long)_lenM * 3600 + d.Int("transit.walk.speed_kmh") / 2)
				/ d.Int("transit.walk.speed_kmh"));
			_walkOnlyMs = d.Int("transit.walk.only_max_min") * 60 * 1000;
			// Taking the minimum keeps the ramp in WalkSharePm well formed. When both limits are
			// equal, every walk returns 1000 or 0 and the division is never reached.
			_walkAllMs = Math.Min(_walkOnlyMs, d.Int("transit.walk.all_max_min") * 60 * 1000);
			// A fractional setting is stored as a whole number of thousandths, for example 1.3
			// becomes 1300.
			_walkMulPm = (int)Math.Round(d.Number("transit.walk.distance_multiple") * 1000);
			int tr = d.Int("transit.walk.transfer_tiles");
			_transferR2 = tr * tr;
			_ratioPm = (int)Math.Round(d.Number("transit.choice.max_time_ratio") * 1000);
			_farePenaltyMsPerDollar = d.Int("transit.choice.fare_minutes_per_dollar") * 60 * 1000;
			_svcFrom = d.Int("transit.service.from_hour");
			_svcTo = d.Int("transit.service.to_hour");
			_busCarEq = d.Int("traffic.bus_car_equivalents");
			_railTileMs = (int)(((long)_lenM * 3600 + _railKmh / 2) / _railKmh);
			_subTileMs = (int)(((long)_lenM * 3600 + _subKmh / 2) / _subKmh);
			// Fixed cell size: Gather's 5 by 5 block then covers catchments up to about 64 tiles,
			// and the 3 by 3 block in EnsureIndex covers transfers up to about 32 tiles.
			_cell = 32;
		}

		public int WalkOnlyMs { get { return _walkOnlyMs; } }

		// The share of people that would walk, in thousandths: linear between WalkAll and WalkOnly.
		public int WalkSharePm(int walkMs)
		{
			if (_walkOnlyMs <= 0) return 0;
			// Scale the walk by the distance multiple before comparing it with the limits.
			walkMs = (int)((long)walkMs * _walkMulPm / 1000);
			if (walkMs <= _walkAllMs) return 1000;
			if (walkMs >= _walkOnlyMs) return 0;
			// Linear ramp. With walkOnly 20 min, walkAll 10 min, a multiple of 1000 and a 15 min
			// walk: (1,200,000 − 900,000) * 1000 / 600,000 = 500 thousandths.
			return (int)((_walkOnlyMs - walkMs) * 1000L / (_walkOnlyMs - _walkAllMs));
		}
		/// <summary>
		/// Manhattan distance in tiles times the walking time per tile.
		/// </summary>
		public int WalkMs(int x0, int y0, int x1, int y1) { return (Math.Abs(x0 - x1) + Math.Abs(y0 - y1)) * _walkTileMs; }
		public int RatioPermille { get { return _ratioPm; } }

		public bool ServiceOpen(int hour) { return hour >= _svcFrom && hour < _svcTo; }
		/// <summary>
		/// Reading this property rebuilds the stop index when it is stale.
		/// </summary>
		public bool HasService { get { EnsureIndex(); return _pts.Length > 0; } }

		// ---------- index of stop points in service ----------
		struct Pt { public int Tile, X, Y, Route, Order, Radius2, StopIndex; }
		/// <summary>
		/// Filled by EnsureIndex; it holds only points of routes that are running.
		/// </summary>
		private Pt[] _pts = new Pt[0];
		/// <summary>
		/// Counting-sort grid: the points of cell c are _cellItems[_cellStart[c] .. _cellStart[c +
		/// 1]).
		/// </summary>
		private int[] _cellStart = new int[0], _cellItems = new int[0];
		// stop point -> the stop points within one walking transfer, on another line,
		// nearest first, capped so a dense city cannot blow the search up
		private int[][] _near = new int[0][];
		// route -> its stop points, index = order
		private int[][] _routePts = new int[0][];
		// route x hour -> the cumulative clock time at every node of the path,
		// priced by yesterday's traffic at this hour
		private int[][] _cum = new int[0][];
		/// <summary>
		/// The same bus path as a list, in the form TrafficSystem.AddCars takes.
		/// </summary>
		private List<int>[] _pathList = new List<int>[0];
		private bool _indexDirty = true;
		/// <summary>
		/// Origin and destination candidates, each packed as (walk ms &lt;&lt; 20) | point index
		/// and sorted nearest first.
		/// </summary>
		private readonly List<long> _oc = new List<long>();
		private readonly List<long> _dc = new List<long>();
		/// <summary>
		/// BestFrom memo per stop point, valid only where _yStamp equals _planId.
		/// </summary>
		private int[] _yStamp = new int[0];
		private long[] _yBest = new long[0];
		private int[] _yAlight = new int[0];

		private void EnsureIndex()
		{
			// Runs only after InvalidateIndex, which Rebuild and Read call.
			if (!_indexDirty) return;
			_indexDirty = false;
			int rn = Routes.Count;
			_routePts = new int[rn][];
			// Dropping _cum makes CumFor reprice every route and hour lazily after a rebuild.
			_cum = new int[rn * Hours][];
			_pathList = new List<int>[rn];
			List<Pt> pts = new List<Pt>();
			Dictionary<int, int> byStop = new Dictionary<int, int>();
			for (int i = 0; i < Stops.Count; i++) byStop[Stops[i].Id] = i;
			for (int r = 0; r < rn; r++)
			{
				TransitRoute rt = Routes[r];
				int[] map = new int[rt.StopIds.Count];
				// Rail and subway lines always run; a bus route with no bus adds no points, so all
				// its order entries stay −1.
				bool occ = rt.Kind != ServiceKind.Bus || rt.Buses > 0;
				for (int o = 0; o < rt.StopIds.Count; o++)
				{
					map[o] = -1;
					int si;
					// A stop id missing from Stops also leaves its entry at −1; Plan and _routePts
					// skip such entries.
					if (!occ || !byStop.TryGetValue(rt.StopIds[o], out si)) continue;
					TransitStop st = Stops[si];
					int c = StationCatchmentTiles(st.Kind);
					map[o] = pts.Count;
					pts.Add(new Pt { Tile = st.Tile, X = st.Tile % _size, Y = st.Tile / _size, Route = r, Order = o, Radius2 = c * c, StopIndex = si });
				}
				_routePts[r] = map;
				if (rt.Kind == ServiceKind.Bus)
				{
					List<int> pth = new List<int>(rt.Path.Length);
					for (int t = 0; t < rt.Path.Length; t++) pth.Add(rt.Path[t]);
					_pathList[r] = pth;
				}
			}
			_pts = pts.ToArray();
			// Round up, so a 100-tile map with 32-tile cells gives a 4 by 4 grid.
			_gw = (_size + _cell - 1) / _cell;
			int[] start = new int[_gw * _gw + 1];
			// Count the points per cell into start[c + 1]; the prefix sum that follows turns the
			// counts into cell start offsets.
			for (int i = 0; i < _pts.Length; i++) start[Cell(_pts[i].X, _pts[i].Y) + 1]++;
			for (int i = 0; i < _gw * _gw; i++) start[i + 1] += start[i];
			_cellStart = start;
			_cellItems = new int[_pts.Length];
			// Running fill position per cell, so each point lands in its cell's slot range.
			int[] fill = new int[_gw * _gw];
			for (int i = 0; i < _pts.Length; i++)
			{
				int c = Cell(_pts[i].X, _pts[i].Y);
				_cellItems[_cellStart[c] + fill[c]++] = i;
			}
			// Every stop point's transfer list, computed once.
			_near = new int[_pts.Length][];
			List<long> nbr = new List<long>();
			for (int i = 0; i < _pts.Length; i++)
			{
				nbr.Clear();
				int cx = _pts[i].X / _cell, cy = _pts[i].Y / _cell;
				// The transfer search looks only at the 3 by 3 block of cells around the point.
				for (int cj = Math.Max(0, cy - 1); cj <= Math.Min(_gw - 1, cy + 1); cj++)
				for (int ci = Math.Max(0, cx - 1); ci <= Math.Min(_gw - 1, cx + 1); ci++)
				{
					int c = cj * _gw + ci;
					for (int k = _cellStart[c]; k < _cellStart[c + 1]; k++)
					{
						int j = _cellItems[k];
						// A transfer always changes route; other stops on the same route are
						// reached by riding.
						if (_pts[j].Route == _pts[i].Route) continue;
						long dx = _pts[j].X - _pts[i].X, dy = _pts[j].Y - _pts[i].Y;
						long d2 = dx * dx + dy * dy;
						if (d2 > _transferR2) continue;
						// Distance squared sits above 20 bits of point index, so sorting orders by
						// distance and then by index. Point indices must stay below 2^20.
						nbr.Add((d2 << 20) | j);
					}
				}
				nbr.Sort();
				// At most the 12 nearest transfers are kept for each point.
				int cap = Math.Min(12, nbr.Count);
				int[] nb = new int[cap];
				for (int k = 0; k < cap; k++) nb[k] = (int)(nbr[k] & 0xFFFFF);
				_near[i] = nb;
			}
		}

		/// <summary>
		/// Maps tile coordinates to a row-major grid cell.
		/// </summary>
		private int Cell(int x, int y) { return (y / _cell) * _gw + x / _cell; }

		private void InvalidateIndex() { _indexDirty = true; }

		// ---------- time along a bus path at this hour ----------
		private int[] CumFor(int route, int hour)
		{
			// One cached array per route and hour, built on first use after each index rebuild.
			int key = route * Hours + hour;
			int[] c = _cum[key];
			if (c != null) return c;
			int[] path = Routes[route].Path;
			c = new int[path.Length];
			int sum = 0;
			// c[0] stays 0 and c[i] is the time from the path start to node i.
			for (int i = 1; i < path.Length; i++)
			{
				int ms = _busTileMs;
				if (Traffic != null)
				{
					// The heading of the step into path[i], so traffic is read for the direction
					// the bus drives.
					int dir = DirBetween(path[i - 1], path[i]);
					// Yesterday's factor is read as thousandths: 1500 makes the tile take 1.5
					// times as long. Without a TrafficSystem the free-flow time is used.
					ms = (int)((long)_busTileMs *
						Traffic.YesterdayFactorPm(path[i], dir, hour) / 1000);
				}
				sum += ms;
				c[i] = sum;
			}
			return _cum[key] = c;
		}

		private int DirBetween(int from, int to)
		{
			// Headings match the searches: 0 is north (y − 1), 1 east, 2 south, 3 west. Any other
			// step, adjacent or not, counts as north.
			int s = to - from;
			if (s == 1) return 1;
			if (s == -1) return 3;
			if (s == _size) return 2;
			return 0;
		}

		public int LapMs(int route, int hour)
		{
			int[] c = CumFor(route, hour);
			// Time to drive the whole loop path at that hour; an empty path gives 0.
			return c.Length == 0 ? 0 : c[c.Length - 1];
		}

		// ---------- the trip itself ----------
		private int TileMsOf(ServiceKind k) { return k == ServiceKind.Rail ? _railTileMs : _subTileMs; }

		private int WaitMs(int route, int hour)
		{
			TransitRoute r = Routes[route];
			if (r.Kind == ServiceKind.Bus)
				return r.Buses > 0 ? LapMs(route, hour) / r.Buses / 2 : int.MaxValue / 4;
			// For lines, Buses holds trains per hour: 6 trains per hour gives 3,600,000 / 6 / 2 =
			// 300,000 ms.
			return 3600000 / Math.Max(1, r.Buses) / 2;
		}

		private int Ride(int route, int ob, int oa, int hour, out int tiles)
		{
			TransitRoute r = Routes[route];
			if (r.Kind == ServiceKind.Bus)
			{
				int[] c = CumFor(route, hour);
				// StopPathIndex gives each stop's node index in the loop path.
				int i0 = r.StopPathIndex[ob], i1 = r.StopPathIndex[oa];
				int lap = c.Length - 1;
				// An alighting point behind the boarding point wraps through the end of the path.
				// With lap = 40, board at node 30 and alight at node 5, that is 15 tiles, timed as
				// c[40] − c[30] + c[5].
				tiles = i1 > i0 ? i1 - i0 : lap - i0 + i1;
				return i1 > i0 ? c[i1] - c[i0] : c[lap] - c[i0] + c[i1];
			}
			int n = r.StopIds.Count;
			// Lines use a square matrix of track distances in tiles, timed at the line's fixed
			// tile speed with no traffic.
			tiles = r.LineDist[ob * n + oa];
			return tiles * TileMsOf(r.Kind);
		}

		private int FareFor(int route, int tiles)
		{
			TransitRoute r = Routes[route];
			// Whole 2 km steps, rounded down: 150 tiles of 16 m is 2400 m, one step, so the fare
			// is the base plus one per-2km charge.
			int km2 = (int)((long)tiles * _lenM / 2000);
			return r.FareDollars + r.FarePer2kmDollars * km2;
		}

		// ---------- combos ----------
		private void Gather(int x, int y, List<long> into)
		{
			into.Clear();
			int cx = x / _cell, cy = y / _cell;
			// A 5 by 5 block of cells around the tile.
			int reach = 2;
			for (int cj = Math.Max(0, cy - reach); cj <= Math.Min(_gw - 1, cy + reach); cj++)
			for (int ci = Math.Max(0, cx - reach); ci <= Math.Min(_gw - 1, cx + reach); ci++)
			{
				int c = cj * _gw + ci;
				for (int k = _cellStart[c]; k < _cellStart[c + 1]; k++)
				{
					int i = _cellItems[k];
					long dx = _pts[i].X - x, dy = _pts[i].Y - y;
					// A point counts only when the tile lies within that stop's own circular
					// catchment, while the walk itself is timed as Manhattan distance.
					if (dx * dx + dy * dy > _pts[i].Radius2) continue;
					long walk = (Math.Abs(dx) + Math.Abs(dy)) * _walkTileMs;
					into.Add((walk << 20) | i);
				}
			}
			into.Sort();
		}

		// A trip is at most two rides; the transfer from A2 to B1 is walked.
		public TransitOption Plan(int x0, int y0, int x1, int y1, int hour, long acceptMs)
		{
			// Starts invalid at long.MaxValue, so the first real option beats it and the
			// comparisons below prune against it.
			TransitOption none = new TransitOption { Valid = false, Ms = long.MaxValue };
			if (!Enabled || !ServiceOpen(hour)) return none;
			EnsureIndex();
			if (_pts.Length == 0) return none;
			Gather(x0, y0, _oc);
			if (_oc.Count == 0) return none;
			Gather(x1, y1, _dc);
			if (_dc.Count == 0) return none;
			// one ride, board anywhere, alight anywhere
			for (int a = 0; a < _oc.Count; a++)
			{
				int to = (int)(_oc[a] & 0xFFFFF);
				long walkA = _oc[a] >> 20;
				int r = _pts[to].Route;
				for (int b = 0; b < _dc.Count; b++)
				{
					int td = (int)(_dc[b] & 0xFFFFF);
					// Boarding and alighting must be different points on the same route.
					if (td == to || _pts[td].Route != r) continue;
					int tiles;
					int ms = Ride(r, _pts[to].Order, _pts[td].Order, hour, out tiles);
					int fare = FareFor(r, tiles);
					// Cost adds the walk, the wait, the ride, the final walk and the fare penalty;
					// all parts are in milliseconds.
					long tot = walkA + WaitMs(r, hour) + ms + (_dc[b] >> 20) + (long)fare * _farePenaltyMsPerDollar;
					if (tot < none.Ms) none = new TransitOption { Valid = true, Ms = tot, PointA1 = to,
						PointA2 = td, RouteA = r, FareA = fare, RouteB = -1, PointB1 = -1, PointB2 = -1,
						OrderA1 = _pts[to].Order, OrderA2 = _pts[td].Order };
				}
			}
			// A good enough single ride skips the costlier transfer search entirely.
			if (none.Valid && none.Ms <= acceptMs) return Finish(none);
			// exactly one transfer, at walking range
			if (_yStamp.Length < _pts.Length)
			{
				_yStamp = new int[_pts.Length]; _yBest = new long[_pts.Length]; _yAlight = new int[_pts.Length];
				_planId = 0;
			}
			_planId++;
			for (int a = 0; a < _oc.Count; a++)
			{
				int to = (int)(_oc[a] & 0xFFFFF);
				long walkA = _oc[a] >> 20;
				int ra = _pts[to].Route;
				TransitRoute rA = Routes[ra];
				long baseMs = walkA + WaitMs(ra, hour);
				// Costs only grow as parts are added, so a partial cost already at or above the
				// best option cannot win.
				if (baseMs >= none.Ms) continue;
				// Every other point on route A is tried as the transfer point, including ones
				// behind the boarding point, which a bus reaches by wrapping.
				for (int ord = 0; ord < rA.StopIds.Count; ord++)
				{
					int toy = _routePts[ra][ord];
					// Skips orders that have no indexed point, and the boarding point itself.
					if (toy < 0 || toy == to) continue;
					int tiles;
					int ms = Ride(ra, _pts[to].Order, ord, hour, out tiles);
					int fare = FareFor(ra, tiles);
					long ySide = baseMs + ms + (long)fare * _farePenaltyMsPerDollar;
					if (ySide >= none.Ms) continue;
					int[] nb = _near[toy];
					for (int k = 0; k < nb.Length; k++)
					{
						int zI = nb[k];
						// The walked transfer, timed by Manhattan distance between the two stops.
						long walkY = ((long)Math.Abs(_pts[toy].X - _pts[zI].X) + Math.Abs(_pts[toy].Y - _pts[zI].Y)) * _walkTileMs;
						if (ySide + walkY >= none.Ms) continue;
						int rb = _pts[zI].Route;
						int alightZ;
						int fareB;
						// The best ride on route B from zI to any destination point, including the
						// final walk and its fare penalty; −1 when route B reaches no destination
						// point.
						long rideZ = BestFrom(zI, hour, out alightZ, out fareB);
						if (rideZ < 0) continue;
						// The second wait is added here because BestFrom leaves it out, which lets
						// its memo be shared by every caller reaching zI.
						long tot = ySide + walkY + WaitMs(rb, hour) + rideZ;
						if (tot >= none.Ms) continue;
						none = new TransitOption { Valid = true, Ms = tot, PointA1 = to, PointA2 = toy, RouteA = ra, FareA = fare,
							PointB1 = zI, PointB2 = alightZ, RouteB = rb, FareB = fareB,
							OrderA1 = _pts[to].Order, OrderA2 = ord,
							OrderB1 = _pts[zI].Order, OrderB2 = _pts[alightZ].Order };
					}
				}
			}
			// An invalid result still carries Ms = long.MaxValue.
			return none.Valid ? Finish(none) : none;
		}

		private TransitOption Finish(TransitOption o)
		{
			// RealMs is the time alone: the fare penalties that Ms carries are taken back out.
			o.RealMs = o.Ms - (long)(o.FareA + (o.RouteB >= 0 ? o.FareB : 0)) * _farePenaltyMsPerDollar;
			return o;
		}

		// The best alighting point reachable from boarding point y along its own
		// route, memoised for the whole query.
		private long BestFrom(int y, int hour, out int alight, out int fare)
		{
			// Memo layout: the fare sits in bits 40 and up, and best + 1 in the low 40 bits, so
			// "no alight" (−1) is stored as 0 and decoded back to −1. Fare 3 with 600,000 ms
			// stores (3 << 40) | 600001.
			if (_yStamp[y] == _planId) { alight = _yAlight[y]; fare = (int)(_yBest[y] >> 40); return (_yBest[y] & 0xFFFFFFFFFFL) - 1; }
			long best = -1; alight = -1; fare = 0;
			int rb = _pts[y].Route;
			for (int d = 0; d < _dc.Count; d++)
			{
				int td = (int)(_dc[d] & 0xFFFFF);
				if (td == y || _pts[td].Route != rb) continue;
				int tiles;
				int ms = Ride(rb, _pts[y].Order, _pts[td].Order, hour, out tiles);
				int f = FareFor(rb, tiles);
				long tot = ms + (_dc[d] >> 20) + (long)f * _farePenaltyMsPerDollar;
				// A strict < keeps the earlier candidate on ties, and candidates come in order of
				// final walk.
				if (best < 0 || tot < best) { best = tot; alight = td; fare = f; }
			}
			_yStamp[y] = _planId; _yAlight[y] = alight; _yBest[y] = ((long)fare << 40) | (best + 1);
			return best;
		}

		// ---------- capacity over the whole line ----------
		private int BusCapPerHour(int route, int hour)
		{
			TransitRoute r = Routes[route];
			int lap = LapMs(route, hour);
			// Seats passing per hour: 2 buses of 40 seats on a 30-minute lap give 2 * 40 *
			// 3,600,000 / 1,800,000 = 160.
			return lap <= 0 || r.Buses <= 0 ? 0 : (int)((long)r.Buses * _seats * 3600000 / lap);
		}

		private int LineCapPerHour(int route)
		{
			TransitRoute r = Routes[route];
			// Twice the trains per hour times seats: 6 trains of 200 seats give 2400 per hour.
			return 2 * r.Buses * (r.Kind == ServiceKind.Rail ? _railSeats : _subSeats);
		}

		private int Room(int route, int ob, int oa, int hour)
		{
			TransitRoute r = Routes[route];
			// Lines keep one load per hour for the whole line, so every ride on them shares one
			// capacity.
			if (r.Kind != ServiceKind.Bus) return Math.Max(0, LineCapPerHour(route) - r.HourLoad[hour]);
			int n = r.StopIds.Count;
			int cap = BusCapPerHour(route, hour);
			// Number of segments ridden, wrapping around the stop order. With 5 stops, boarding at
			// order 3 and alighting at 1 gives 3 segments: 3, 4 and 0.
			int laps = (oa - ob + n) % n;
			int room = int.MaxValue;
			// Room is the smallest spare capacity over those segments. When there are no segments
			// the loop never runs, so the result stays int.MaxValue.
			for (int s = 0; s < laps; s++)
			{
				int stop = (ob + s) % n;
				room = Math.Min(room, cap - r.HourLoad[hour * n + stop]);
			}
			return Math.Max(0, room);
		}

		public int RoomFor(TransitOption o, int hour)
		{
			// A trip fits only as many riders as its tighter ride allows.
			int room = Room(o.RouteA, o.OrderA1, o.OrderA2, hour);
			if (o.RouteB >= 0) room = Math.Min(room, Room(o.RouteB, o.OrderB1, o.OrderB2, hour));
			return room;
		}

		// ---------- bookkeeping ----------
		public void Carry(TransitOption o, int hour, int riders)
		{
			// Zero or negative rider counts book nothing.
			if (riders <= 0) return;
			Ride1(o.RouteA, o.PointA1, o.PointA2, o.OrderA1, o.OrderA2, o.FareA, hour, riders);
			if (o.RouteB >= 0) Ride1(o.RouteB, o.PointB1, o.PointB2, o.OrderB1, o.OrderB2, o.FareB, hour, riders);
			RidersTotal += riders;
		}

		private void Ride1(int route, int pb, int pa, int ob, int oa, int fare, int hour, int riders)
		{
			TransitRoute r = Routes[route];
			if (r.Kind != ServiceKind.Bus) { r.HourLoad[hour] += riders; }
			else
			{
				int n = r.StopIds.Count;
				// Books the same segments that Room checks, from the boarding order up to but not
				// including the alighting order, so capacity and load stay consistent.
				for (int s = (oa - ob + n) % n, t = 0; t < s; t++) r.HourLoad[hour * n + (ob + t) % n] += riders;
			}
			r.RidersToday += riders;
			// Point indices must come from the current index, because they are mapped to stops
			// through _pts.
			TransitStop boardStop = Stops[_pts[pb].StopIndex], alightStop = Stops[_pts[pa].StopIndex];
			boardStop.BoardToday += riders;
			alightStop.AlightToday += riders;
			long fares = (long)fare * riders;
			// The same fare total is credited to the route, to the boarding stop and to the
			// running total that TakeFares drains.
			r.FareIncome += fares;
			boardStop.FareIncome += fares;
			FareAccrued += fares;
		}

		public long TakeFares()
		{
			// Moves the accrued fares into today's and the year's totals and returns the amount
			// moved; a second call before new rides returns 0.
			long f = FareAccrued; FareAccrued = 0;
			FareToday += f; FareYtd += f;
			return f;
		}

		// Buses on the network, added to the road load as car equivalents along
		// every road tile of their loop.
		public void AddBusLoads(TrafficSystem t, int hour)
		{
			if (!Enabled || !ServiceOpen(hour)) return;
			EnsureIndex();
			for (int r = 0; r < Routes.Count; r++)
			{
				TransitRoute rt = Routes[r];
				if (rt.Kind != ServiceKind.Bus || rt.Buses <= 0 || rt.Path.Length < 2) continue;
				int lap = LapMs(r, hour);
				if (lap <= 0) continue;
				// Bus passes per hour times car equivalents, rounded. 2 buses on a 30-minute lap
				// with 3 car equivalents give (21,600,000 + 900,000) / 1,800,000 = 12.
				int car = (int)(((long)rt.Buses * _busCarEq * 3600000 + lap / 2) / lap);
				// Uses the path list built in EnsureIndex, which is why the index is refreshed
				// first.
				if (car > 0) t.AddCars(_pathList[r], car, hour, false, false);
			}
		}

		/// <summary>
		/// FareToday moves to FareLastDay; fares still sitting in FareAccrued are not part of it.
		/// </summary>
		private void RollFares() { FareLastDay = FareToday; FareToday = 0; }
		public void NewYear() { FareLastYear = FareYtd; FareYtd = 0; }

		public int BusStopCost { get { return _stopCost; } }

		public int StopCount
		{
			get
			{
				int n = 0;
				// Only bus stops are counted; stations are excluded.
				for (int i = 0; i < Stops.Count; i++) if (Stops[i].Kind == StopKind.BusStop) n++;
				return n;
			}
		}

		public int DepotRadiusTiles { get { return _radius; } }

		public int StationCatchmentTiles(StopKind k)
		{
			// Rail stations use the rail catchment, bus stops the walk-to-stop distance, and every
			// other kind the subway catchment.
			return k == StopKind.RailStation ? _catchRail : (k == StopKind.BusStop ? _walkToStop : _catchSub);
		}

		public bool HasContent
		{
			// Fare history alone counts, so a network whose buildings are all gone still counts as
			// content while those totals are non-zero.
			get { return Stops.Count > 0 || Depots.Count > 0 || Routes.Count > 0 || FareYtd != 0 || FareLastYear != 0; }
		}

		/// <summary>
		/// Linear scans by id; each returns null when nothing matches.
		/// </summary>
		public TransitStop StopById(int id) { for (int i = 0; i < Stops.Count; i++) if (Stops[i].Id == id) return Stops[i]; return null; }
		public TransitRoute RouteById(int id) { for (int i = 0; i < Routes.Count; i++) if (Routes[i].Id == id) return Routes[i]; return null; }
		public TransitDepot DepotById(int id) { for (int i = 0; i < Depots.Count; i++) if (Depots[i].Id == id) return Depots[i]; return null; }
		public TransitBus BusById(int id) { for (int i = 0; i < Buses.Count; i++) if (Buses[i].Id == id) return Buses[i]; return null; }

		public TransitDepot DepotAt(int tile)
		{
			// A click on any tile of a building resolves to that building's anchor tile.
			int anchor = AnchorOf(tile);
			for (int i = 0; i < Depots.Count; i++) if (Depots[i].Anchor == anchor) return Depots[i];
			return null;
		}

		public void StopsAt(int tile, List<TransitStop> into)
		{
			into.Clear();
			int anchor = AnchorOf(tile);
			for (int i = 0; i < Stops.Count; i++)
			{
				TransitStop s = Stops[i];
				// Bus stops match only their own tile; stations also match through their building
				// anchor, so any tile of the building finds them.
				if (s.Tile == tile || (s.Kind != StopKind.BusStop && s.Tile == anchor)) into.Add(s);
			}
		}

		private int AnchorOf(int tile)
		{
			// Tile kinds ordered below DetailBase are their own anchor; others step back to it by
			// their stored offsets.
			if (_m.Kind[tile] < TileKind.DetailBase) return tile;
			return tile + _m.AnchorDy[tile] * _size + _m.AnchorDx[tile];
		}

		public StopState StateOf(TransitStop s)
		{
			if (s.Kind == StopKind.BusStop)
			{
				// Checks run in order: no depot comes first, then a missing route, then a route
				// without a bus.
				if (s.DepotId < 0) return StopState.NoDepotInRange;
				if (s.RouteId < 0)
				{
					// while the depot has fewer routes than buses, the stop simply lacks a route
					int free = 0;
					// Counts the bus routes this stop's depot already runs.
					for (int i = 0; i < Routes.Count; i++)
						if (Routes[i].Kind == ServiceKind.Bus && Routes[i].DepotId == s.DepotId) free++;
					// While the depot still has fewer routes than its fleet, the stop lacks only a
					// route; once the fleet is all in use, it lacks a bus.
					return free < _fleet ? StopState.NoRoute : StopState.NoBus;
				}
				TransitRoute r = RouteById(s.RouteId);
				return r != null && r.Buses > 0 ? StopState.Working : StopState.NoBus;
			}
			// A station is working once it is on a line; BuildLines makes lines only from two or
			// more connected stations.
			return s.RouteId >= 0 ? StopState.Working : StopState.NoLine;
		}

		public static string StateText(StopState st)
		{
			switch (st)
			{
				case StopState.NoDepotInRange: return "No bus depot in range";
				case StopState.NoRoute: return "No bus route reaches this stop";
				case StopState.NoBus: return "No bus free: the depot's fleet is all on other routes";
				case StopState.NoLine: return "No other station on this line";
				default: return "Working";
			}
		}

		public string DisplayName(TransitStop s)
		{
			// An empty or missing name falls back to the kind and the id, for example "Bus stop
			// 12".
			return !string.IsNullOrEmpty(s.Name) ? s.Name
				: (s.Kind == StopKind.BusStop ? "Bus stop " : (s.Kind == StopKind.RailStation ? "Rail station " : "Subway station ")) + s.Id;
		}

		public string DisplayName(TransitRoute r)
		{
			return !string.IsNullOrEmpty(r.Name) ? r.Name
				: (r.Kind == ServiceKind.Bus ? "Bus route " : (r.Kind == ServiceKind.Rail ? "Rail line " : "Subway line ")) + r.Id;
		}

		// ---- geometry ----
		public bool InCircle(TransitDepot dep, int x, int y)
		{
			// Tile centres in doubled units are (2x + 1, 2y + 1), so the squared radius is
			// multiplied by 4: a 10-tile radius compares against 400.
			long d2 = Dist2Doubled(dep.Anchor, 2 * x + 1, 2 * y + 1);
			return d2 <= (long)4 * _radius * _radius;
		}

		public bool InAnyCircle(int x, int y)
		{
			for (int i = 0; i < Depots.Count; i++) if (InCircle(Depots[i], x, y)) return true;
			return false;
		}

		// Everything is doubled so that tile centres stay whole numbers.
		private long Dist2Doubled(int anchor, int px2, int py2)
		{
			// A missing footprint counts as 2 tiles.
			int a = _m.Footprint[anchor] >= 1 ? _m.Footprint[anchor] : 2;
			int ax = anchor % _size, ay = anchor / _size;
			// The building spans x from ax to ax + a − 1 and y from ay − a + 1 to ay. Anchor (10,
			// 20) with footprint 3 has its centre at (11.5, 19.5), which doubles to (23, 39).
			long nz = 2L * ax + a;       // centre x
			long mz = 2L * ay - a + 2;   // centre y
			long dx = px2 - nz, dy = py2 - mz;
			return dx * dx + dy * dy;
		}

		// ---- stops ----

		public static int ServedDirection(int kerb) { return (kerb + 1) & 3; }
		public static int KerbOf(int dir) { return (dir + 3) & 3; }

		private bool IsBusRoad(int tile)
		{
			// Buses drive only on streets and main roads.
			RoadClass c = TrafficSystem.ClassOf(_m.Kind[tile]);
			return c == RoadClass.Street || c == RoadClass.MainRoad;
		}

		// A stop stands on a plain, straight road tile (north-south or east-west),
		// on one of the two pavements along that road.
		public bool CanStandOn(int x, int y, int kerb, out string why)
		{
			why = null;
			if (!_m.InBounds(x, y)) { why = "Off the map."; return false; }
			int tile = _m.Index(x, y);
			TileKind k = _m.Kind[tile];
			// Only the base variant of a road or main road tile is accepted.
			if ((k != TileKind.Road && k != TileKind.MainRoad) || _m.Variant[tile] != 0)
			{ why = "A bus stop goes on a plain street or main road tile."; return false; }
			bool n = RoadAt(x, y - 1), e = RoadAt(x + 1, y), s = RoadAt(x, y + 1), w = RoadAt(x - 1, y);
			// corner holds when only the north and south neighbours are road, isolated when only
			// the east and west ones are. Any other pattern is a junction, bend or dead end.
			bool corner = n && s && !e && !w;
			bool isolated = e && w && !n && !s;
			if (!corner && !isolated)
			{ why = "A bus stop needs a straight stretch of road, not a junction or a corner."; return false; }
			// north-south road: kerb 1 or 3; east-west road: kerb 0 or 2
			if (kerb < 0 || kerb > 3 || (corner ? (kerb & 1) != 1 : (kerb & 1) != 0))
			{ why = "The stop goes on one of the two pavements of the road."; return false; }
			// Every check passed: a plain, straight tile with the kerb on its side.
			return true;
		}

		private bool RoadAt(int x, int y) { return _m.InBounds(x, y) && _m.IsRoadLike(_m.Index(x, y)); }

		// Which pavement a click belongs to. fx,fy is the cursor's position inside
		// the tile, from 0 to 1. Off a straight road, neither.
		public int KerbFromPoint(int x, int y, float fx, float fy)
		{
			// The returned kerbs match the parity CanStandOn demands: 1 and 3 for a north-south
			// stretch, 0 and 2 for an east-west one.
			if (!_m.InBounds(x, y)) return -1;
			bool n = RoadAt(x, y - 1), e = RoadAt(x + 1, y), s = RoadAt(x, y + 1), w = RoadAt(x - 1, y);
			if (n && s && !e && !w)
				return fx < 0.5f ? 3 : 1;
			if (e && w && !n && !s)
				return fy < 0.5f ? 0 : 2;
			return -1;
		}

		public bool PlaceStop(City c, int x, int y, int kerb, out string why)
		{
			why = null;
			if (!Enabled) { why = "Public transport runs in the modern pace."; return false; }
			if (!CanStandOn(x, y, kerb, out why)) return false;
			int tile = _m.Index(x, y);
			// A stop is identified by its tile and the heading it serves, so one tile can hold one
			// stop on each pavement.
			int dir = ServedDirection(kerb);
			// Placing onto an existing stop with the same tile and heading removes that stop
			// instead, with no charge and no refund.
			for (int i = 0; i < Stops.Count; i++)
				if (Stops[i].Kind == StopKind.BusStop && Stops[i].Tile == tile && Stops[i].Dir == dir)
				{ Stops.RemoveAt(i); Rebuild(RebuildScope.Stops); return true; }   // removing is never charged
			// Funds are checked and taken only when a new stop is added.
			if (c.Funds < _stopCost) { why = "Not enough funds."; return false; }
			c.Funds -= _stopCost;
			Stops.Add(new TransitStop { Id = NextStopId++, Kind = StopKind.BusStop, Tile = tile, Dir = dir });
			// A stop-only rebuild keeps the loops of depots whose stops did not change, and keeps
			// every rail and subway line.
			Rebuild(RebuildScope.Stops);
			return true;
		}

		public bool Rename(int kind, int id, string name)
		{
			if (name == null) name = "";
			// Names are cut to 40 characters; null becomes empty.
			if (name.Length > 40) name = name.Substring(0, 40);
			// Kind 0 renames a stop and kind 1 a route; any other kind renames a depot. Returns
			// false when the id is not found.
			if (kind == 0) { TransitStop s = StopById(id); if (s == null) return false; s.Name = name; return true; }
			if (kind == 1) { TransitRoute r = RouteById(id); if (r == null) return false; r.Name = name; return true; }
			TransitDepot dep = DepotById(id); if (dep == null) return false; dep.Name = name; return true;
		}

		public bool SetFares(int routeId, int baseDollars, int per2kmDollars)
		{
			TransitRoute r = RouteById(routeId);
			// Both charges must lie between 0 and 20 dollars; anything out of range changes
			// nothing.
			if (r == null || baseDollars < 0 || baseDollars > 20 || per2kmDollars < 0 || per2kmDollars > 20) return false;
			r.FareDollars = baseDollars;
			r.FarePer2kmDollars = per2kmDollars;
			return true;
		}

		// ---------- per-tick / per-day ----------
		public void Tick(int days, bool midnight)
		{
			// The day is recorded even when transport is disabled, so new buses get the right
			// BornDay later.
			_day = days;
			if (!Enabled) return;
			// Midnight rolls the day over and returns; Rollover ends with its own full rebuild.
			if (midnight) { Rollover(); return; }
			// Otherwise a full rebuild runs the first time, or when a stop, station or depot no
			// longer stands where it was.
			if (!_built || !StillValid()) Rebuild(RebuildScope.Full);
		}

		private void Rollover()
		{
			if (!Enabled) return;
			RollFares();
			for (int i = 0; i < Stops.Count; i++)
			{
				TransitStop s = Stops[i];
				// Today's counts become yesterday's and are added to the lifetime totals before
				// being reset.
				s.BoardLast = s.BoardToday; s.AlightLast = s.AlightToday;
				s.BoardTotal += s.BoardToday; s.AlightTotal += s.AlightToday;
				s.BoardToday = s.AlightToday = 0;
			}
			for (int i = 0; i < Routes.Count; i++)
			{
				TransitRoute r = Routes[i];
				r.RidersLast = r.RidersToday;
				r.RidersTotal += r.RidersToday;
				r.RidersToday = 0;
				if (r.Kind == ServiceKind.Bus && r.Buses > 0)
				{
					for (int b = 0; b < Buses.Count; b++)
						if (Buses[b].RouteId == r.Id) Buses[b].RidersTotal += r.RidersLast / r.Buses;
				}
				// Clearing the hourly loads gives every route full room again at the start of the
				// day.
				if (r.HourLoad.Length > 0) Array.Clear(r.HourLoad, 0, r.HourLoad.Length);
			}
			Rebuild(RebuildScope.Full);
		}

		/// <summary>
		/// Only checks entries already known. It returns false when a bus stop no longer fits its
		/// tile or when a station or depot anchor lost its building.
		/// </summary>
		private bool StillValid()
		{
			for (int i = 0; i < Stops.Count; i++)
			{
				TransitStop s = Stops[i];
				if (s.Kind == StopKind.BusStop)
				{
					int x = s.Tile % _size, y = s.Tile / _size;
					string why;
					if (!CanStandOn(x, y, KerbOf(s.Dir), out why)) return false;
				}
				else if (_m.Kind[s.Tile] != (s.Kind == StopKind.RailStation ? TileKind.RailDepot : TileKind.SubwayStation)
					|| !_m.IsAnchor(s.Tile)) return false;
			}
			for (int i = 0; i < Depots.Count; i++)
				if (_m.Kind[Depots[i].Anchor] != TileKind.BusDepot || !_m.IsAnchor(Depots[i].Anchor)) return false;
			return true;
		}

		public void Rebuild(RebuildScope scope = RebuildScope.Full)
		{
			if (!Enabled) return;
			// The first rebuild is always full, so stop-only shortcuts need existing routes.
			if (!_built) scope = RebuildScope.Full;
			_built = true;
			System.Collections.Generic.Dictionary<int, int> prevDepot = new Dictionary<int, int>();
			// Snapshot of the depot owning each bus stop, taken before SyncBuildings and
			// AssignStops overwrite it, so SameStops can compare old and new.
			foreach (TransitStop s in Stops) if (s.Kind == StopKind.BusStop) prevDepot[s.Id] = s.DepotId;
			SyncBuildings();
			AssignStops();

			// Old routes are kept for reuse by unchanged depots and for MatchRoutes to carry ids
			// and statistics over.
			List<TransitRoute> old = new List<TransitRoute>(Routes);
			Routes.Clear();
			bool[] kept = new bool[old.Count];

			// A loop is kept as it was when its depot still owns exactly the same
			// stops, so a stop-only change elsewhere leaves it untouched.
			for (int i = 0; i < Depots.Count; i++)
			{
				// A full rebuild always rebuilds the loops; a stop-only one rebuilds only depots
				// whose set of stops changed.
				if (scope != RebuildScope.Full && SameStops(Depots[i], prevDepot))
				{
					for (int r = 0; r < old.Count; r++)
						if (old[r].Kind == ServiceKind.Bus && old[r].DepotId == Depots[i].Id) { Routes.Add(old[r]); kept[r] = true; }
				}
				else BuildLoops(Depots[i]);
			}
			if (scope == RebuildScope.Stops)
			{
				for (int i = 0; i < old.Count; i++)
					if (old[i].Kind != ServiceKind.Bus) { Routes.Add(old[i]); kept[i] = true; }
			}
			else
			{
				// Lines are rebuilt from the map on every rebuild other than the stop-only one.
				BuildLines(ServiceKind.Rail);
				BuildLines(ServiceKind.Subway);
			}
			// The order matters: new routes get their ids in MatchRoutes, LinkStops writes those
			// ids onto stops, and AllocateBuses sets the bus counts that the index and WaitMs
			// read.
			MatchRoutes(old, kept);
			LinkStops();
			AllocateBuses();
			Version++;
			// Marks the stop index stale so the next Plan or AddBusLoads rebuilds it.
			InvalidateIndex();
		}

		// True when this depot owns exactly the same bus stops as before, and at least one.
		private bool SameStops(TransitDepot dep, Dictionary<int, int> prevDepot)
		{
			int n = 0;
			for (int i = 0; i < Stops.Count; i++)
			{
				TransitStop s = Stops[i];
				if (s.Kind != StopKind.BusStop) continue;
				int prev;
				bool existed = prevDepot.TryGetValue(s.Id, out prev);
				// Every stop the depot owns now must have been owned by it before.
				if (s.DepotId == dep.Id)
				{
					n++;
					if (!existed || prev != dep.Id) return false;
				}
			}
			int orphans = 0;
			foreach (System.Collections.Generic.KeyValuePair<int, int> kv in prevDepot)
				if (kv.Value == dep.Id) orphans++;
			// The snapshot still holds removed stops, so a stop that was dropped raises the old
			// count. A depot with stops 4 and 7 that loses stop 7 has n = 1 and an old count of 2,
			// so its loops are rebuilt.
			return orphans == n && n > 0;
		}

		// Buildings place and remove themselves; the network adopts them.
		private void SyncBuildings()
		{
			List<TransitDepot> oldDep = new List<TransitDepot>(Depots);
			Depots.Clear();
			// stations: keep the ids of those still standing, create new ones, drop gone ones
			Dictionary<int, TransitStop> oldStn = new Dictionary<int, TransitStop>();
			// The loop runs backwards so RemoveAt does not skip entries. Bus stops stay unless
			// their tile no longer fits; every station is pulled out and keyed by tile.
			for (int i = Stops.Count - 1; i >= 0; i--)
			{
				TransitStop s = Stops[i];
				if (s.Kind == StopKind.BusStop)
				{
					int x = s.Tile % _size, y = s.Tile / _size;
					string why;
					if (!CanStandOn(x, y, KerbOf(s.Dir), out why)) Stops.RemoveAt(i);
					continue;
				}
				oldStn[s.Tile] = s; Stops.RemoveAt(i);
			}
			List<TransitStop> kept = new List<TransitStop>(Stops);
			Stops.Clear();

			// every anchor of each station kind, scanned once
			int n = _size * _size;
			List<TransitStop> stations = new List<TransitStop>();
			// A full scan of the map: each depot or station anchor becomes an entry, and stations
			// that vanished are simply never re-added.
			for (int i = 0; i < n; i++)
			{
				TileKind k = _m.Kind[i];
				if (k != TileKind.BusDepot && k != TileKind.RailDepot && k != TileKind.SubwayStation) continue;
				if (!_m.IsAnchor(i)) continue;
				if (k == TileKind.BusDepot)
				{
					TransitDepot dep = null;
					// A depot at the same anchor keeps its object, so its id, name and bus ids
					// survive.
					for (int o = 0; o < oldDep.Count; o++) if (oldDep[o].Anchor == i) { dep = oldDep[o]; break; }
					if (dep == null) dep = new TransitDepot { Id = NextDepotId++, Anchor = i };
					Depots.Add(dep);
					continue;
				}
				StopKind sk = k == TileKind.RailDepot ? StopKind.RailStation : StopKind.SubwayStation;
				TransitStop prev;
				// A station is reused only when the same kind stands on the same tile; otherwise
				// it gets a new id.
				if (!oldStn.TryGetValue(i, out prev) || prev.Kind != sk) prev = new TransitStop { Id = NextStopId++, Kind = sk, Tile = i };
				// Links are cleared here and filled again by AssignStops and LinkStops.
				prev.DepotId = -1; prev.RouteId = -1;
				stations.Add(prev);
			}
			// Afterwards Stops holds the surviving bus stops in id order, then the stations in
			// tile order.
			kept.Sort(delegate (TransitStop a, TransitStop b) { return a.Id.CompareTo(b.Id); });
			for (int i = 0; i < kept.Count; i++) { kept[i].RouteId = -1; kept[i].DepotId = -1; Stops.Add(kept[i]); }
			for (int i = 0; i < stations.Count; i++) Stops.Add(stations[i]);
		}

		// Each bus stop belongs to at most one depot: the closest one in range wins;
		// an exact tie goes to the depot found first.
		private void AssignStops()
		{
			// The radius is squared in doubled units, the same units Dist2Doubled uses.
			long r2 = (long)4 * _radius * _radius;
			for (int i = 0; i < Stops.Count; i++)
			{
				TransitStop s = Stops[i];
				if (s.Kind != StopKind.BusStop) continue;
				int px2 = 2 * (s.Tile % _size) + 1, py2 = 2 * (s.Tile / _size) + 1;
				long best = long.MaxValue; int owner = -1;
				for (int d = 0; d < Depots.Count; d++)
				{
					long dd = Dist2Doubled(Depots[d].Anchor, px2, py2);
					if (dd > r2) continue;
					// A strict < keeps the first depot on exact ties; a stop with no depot in
					// range keeps −1.
					if (dd < best) { best = dd; owner = Depots[d].Id; }
				}
				s.DepotId = owner;
			}
		}

		// ---------- search ----------
		private void EnsureSearch()
		{
			int n = _size * _size * 4;
			// Allocated once per map size; stamps replace clearing between searches.
			if (_bPar != null && _bPar.Length == n) return;
			_bPar = new int[n]; _bStamp = new int[n]; _bSettled = new int[n]; _bCost = new long[n]; _bStampId = 0;
		}

		private void HeapPush(long key)
		{
			// The heap doubles when full, so pushes never fail.
			if (_bHeapCount == _bHeap.Length) Array.Resize(ref _bHeap, _bHeap.Length * 2);
			int i = _bHeapCount++;
			while (i > 0)
			{
				int p = (i - 1) >> 1;
				// Packed keys compare by cost first, then by state code in the low bits.
				if (_bHeap[p] <= key) break;
				_bHeap[i] = _bHeap[p]; i = p;
			}
			_bHeap[i] = key;
		}

		private long HeapPop()
		{
			long top = _bHeap[0];
			// Callers must check the count first. When the last element was the top, nothing is
			// written back.
			long last = _bHeap[--_bHeapCount];
			int i = 0;
			for (;;)
			{
				int c = 2 * i + 1;
				if (c >= _bHeapCount) break;
				int r = c + 1;
				if (r < _bHeapCount && _bHeap[r] < _bHeap[c]) c = r;
				if (_bHeap[c] >= last) break;
				_bHeap[i] = _bHeap[c]; i = c;
			}
			if (_bHeapCount > 0) _bHeap[i] = last;
			return top;
		}

		private void SeedFromTile(int access, List<int> starts)
		{
			starts.Clear();
			int tx = access % _size, ty = access / _size;
			for (int h = 0; h < 4; h++)
			{
				// h is the heading from the access tile towards each neighbour, so every start
				// state already faces away from the depot.
				int x = tx + (h == 1 ? 1 : (h == 3 ? -1 : 0));
				int y = ty + (h == 0 ? -1 : (h == 2 ? 1 : 0));
				if (x < 0 || y < 0 || x >= _size || y >= _size) continue;
				int t = y * _size + x;
				if (!IsBusRoad(t)) continue;
				starts.Add((t << 2) | h);
			}
		}

		// mode 0: any one of the goals wins. mode 1: a specific tile. mode 2: every
		// goal tile, and the search ends once they have all been reached (a whole
		// loop is found in one pass instead of one per stop).
		private int BusSearch(List<int> starts, int mode, int goalTile, bool seeded)
		{
			EnsureSearch();
			_bStampId++;
			_bHeapCount = 0;
			int states = 0;
			// Mode 2 counts down the goals still to settle; each state settles once, so each goal
			// counts once.
			int goalsLeft = mode == 2 ? _stopState.Count : 0;
			for (int i = 0; i < starts.Count; i++)
			{
				int s = starts[i];
				// A seeded start already costs one tile, for leaving the depot, so every state has
				// a positive cost and even a stop next to the depot can be a goal.
				_bStamp[s] = _bStampId; _bCost[s] = seeded ? _busTileMs : 0; _bPar[s] = -1;
				HeapPush((_bCost[s] << StateBits) | s);
			}
			while (_bHeapCount > 0)
			{
				long key = HeapPop();
				int code = (int)(key & ((1 << StateBits) - 1));
				long t = key >> StateBits;
				// Lazy deletion: entries whose cost was later improved, or whose state already
				// settled, are skipped.
				if (_bCost[code] != t || _bSettled[code] == _bStampId) continue;
				// Too many settled states aborts the search with −1, the same result as no path.
				if (++states > _stateLimit) return -1;
				_bSettled[code] = _bStampId;
				int tile = code >> 2, head = code & 3;
				// An unseeded origin has cost 0 and is never taken as its own goal, so a search
				// from a stop moves on to the next one.
				if (t > 0)
				{
					if (mode == 0) { if (_stopState.ContainsKey(code)) return code; }
					else
					{
						if (mode == 1 && tile == goalTile) return code;
						// Mode 2 always returns −1; callers read the distances from _bSettled and
						// _bCost.
						if (mode == 2 && _stopState.ContainsKey(code) && --goalsLeft <= 0) return -1;
					}
				}
				int x = tile % _size, y = tile / _size;
				// Number of bus road neighbours; with at most one the tile is a dead end.
				int through = 0;
				for (int h = 0; h < 4; h++)
				{
					int ax = x + (h == 1 ? 1 : (h == 3 ? -1 : 0));
					int ay = y + (h == 0 ? -1 : (h == 2 ? 1 : 0));
					if (ax >= 0 && ay >= 0 && ax < _size && ay < _size && IsBusRoad(ay * _size + ax)) through++;
				}
				for (int st = 0; st < 4; st++)
				{
					// Step 0 goes straight on, step 1 turns clockwise (north to east), step 2
					// reverses and step 3 turns anticlockwise.
					int h = (head + st) & 3;
					// A U-turn is allowed only at a dead end, so buses do not reverse mid-street.
					if (st == 2 && through > 1) continue;
					int nx = x + (h == 1 ? 1 : (h == 3 ? -1 : 0));
					int ny = y + (h == 0 ? -1 : (h == 2 ? 1 : 0));
					if (nx < 0 || ny < 0 || nx >= _size || ny >= _size) continue;
					int nt = ny * _size + nx;
					if (!IsBusRoad(nt)) continue;
					int ns = (nt << 2) | h;
					// Every move costs one tile of bus time, turns included.
					long cost = t + _busTileMs;
					if (_bStamp[ns] == _bStampId && _bCost[ns] <= cost) continue;
					_bStamp[ns] = _bStampId; _bCost[ns] = cost; _bPar[ns] = code;
					HeapPush((cost << StateBits) | ns);
				}
			}
			return -1;
		}

		private void AppendPath(int goal, List<int> path)
		{
			int start = path.Count;
			int s = goal;
			// Walks back to the unseeded origin (cost 0), which was already appended by the
			// previous leg, or to a seeded start, whose parent is −1 and whose tile is added
			// before the loop stops.
			while (_bCost[s] != 0)
			{
				path.Add(s >> 2);
				int p = _bPar[s];
				if (p < 0) break;
				s = p;
			}
			// Only the newly appended slice is reversed, so earlier legs stay in order.
			path.Reverse(start, path.Count - start);
		}

		// The lowest-numbered bus road tile touching the depot's footprint.
		private int DepotAccessTile(TransitDepot dep)
		{
			int fp = _m.Footprint[dep.Anchor] >= 1 ? _m.Footprint[dep.Anchor] : 2;
			int ox = dep.Anchor % _size, oy = dep.Anchor / _size;
			int found = -1;
			for (int i = 0; i < fp; i++)
			{
				// The four candidates are the row above the footprint, the row below it, the
				// column to its left and the column to its right, with the footprint extending
				// upwards from the anchor.
				int[] cx = { ox + i, ox + i, ox - 1, ox + fp };
				int[] cy = { oy - fp, oy + 1, oy - i, oy - i };
				for (int d = 0; d < 4; d++)
				{
					int x = cx[d], y = cy[d];
					if (!_m.InBounds(x, y)) continue;
					int t = _m.Index(x, y);
					if (!IsBusRoad(t)) continue;
					// The lowest tile index wins, which means the northmost candidate and then the
					// westmost.
					if (found < 0 || t < found) found = t;
				}
			}
			return found;
		}

		// Greedy loops: each drives on to the nearest stop not yet served while the
		// loop still fits the time limit, then takes the shortest way back.
		private void BuildLoops(TransitDepot dep)
		{
			// A depot with no adjacent bus road runs no loops.
			int access = DepotAccessTile(dep);
			if (access < 0) return;
			List<TransitStop> mine = new List<TransitStop>();
			for (int i = 0; i < Stops.Count; i++)
				if (Stops[i].Kind == StopKind.BusStop && Stops[i].DepotId == dep.Id) mine.Add(Stops[i]);
			if (mine.Count == 0) return;

			long[] timeTo = new long[mine.Count];
			bool[] reach = new bool[mine.Count];
			int[] gid = new int[mine.Count];
			_stopState.Clear();
			SeedFromTile(access, _starts);
			for (int i = 0; i < mine.Count; i++) { int g = (mine[i].Tile << 2) | mine[i].Dir; gid[i] = g; _stopState[g] = i; }
			// One pass from the depot measures the out-trip time to every stop. A stop is
			// reachable only if the search settled its (tile, heading) state before ending or
			// hitting the state limit.
			BusSearch(_starts, 2, -1, true);
			_stopState.Clear();
			for (int i = 0; i < mine.Count; i++)
			{
				int g = gid[i];
				if (_bSettled[g] == _bStampId) { reach[i] = true; timeTo[i] = _bCost[g]; }
			}

			List<int> order = new List<int>();
			for (int i = 0; i < mine.Count; i++) if (reach[i]) order.Add(i);
			// Order by out-trip time, then by id, so equal times break ties the same way each
			// rebuild.
			order.Sort(delegate (int a, int b) { int c = timeTo[a].CompareTo(timeTo[b]); return c != 0 ? c : mine[a].Id.CompareTo(mine[b].Id); });

			bool[] used = new bool[mine.Count];
			// At most _fleet loops per depot. The order list only decides whether another loop
			// starts; the search below picks its first stop.
			for (int made = 0, o = 0; made < _fleet && o < order.Count; o++)
			{
				int s = order[o];
				if (used[s] || !reach[s]) continue;
				List<int> seq = new List<int>(), orders = new List<int>();
				_loopPath.Clear();
				_loopPath.Add(access);
				int origin = -1, ms = 0;
				bool first = true;
				while (seq.Count < _maxStops)
				{
					_stopState.Clear();
					// Goals are the stops not yet on any loop, so no stop is served twice.
					for (int i = 0; i < mine.Count; i++) if (!used[i] && reach[i]) _stopState[gid[i]] = i;
					if (_stopState.Count == 0) break;
					int hit;
					if (first)
					{
						SeedFromTile(access, _starts);
						hit = BusSearch(_starts, 0, -1, true);
					}
					else
					{
						_starts.Clear(); _starts.Add(origin);
						hit = BusSearch(_starts, 0, -1, false);
					}
					if (hit < 0) break;
					int st = _stopState[hit];
					long leg = _bCost[hit];
					// The first leg is always taken. A later one is taken only if the time so far,
					// plus the leg, plus the stop's out-trip time (used as the cost of returning)
					// fits the limit: 20 + 4 + 7 minutes against a 30-minute limit stops the loop.
					if (!first && ms + leg + timeTo[st] > _loopMaxMs) break;
					AppendPath(hit, _loopPath);
					orders.Add(_loopPath.Count - 1);
					seq.Add(st);
					used[st] = true;
					origin = hit;
					ms += (int)leg;
					first = false;
				}
				_stopState.Clear();
				if (seq.Count == 0) continue;
				_starts.Clear(); _starts.Add(origin);
				int back = BusSearch(_starts, 1, access, false);
				// When no way back exists, the stops just taken are marked unreachable; they stay
				// marked as used, so no later loop takes them.
				if (back < 0) { for (int i = 0; i < seq.Count; i++) reach[seq[i]] = false; continue; }
				AppendPath(back, _loopPath);

				TransitRoute rt = new TransitRoute { Kind = ServiceKind.Bus, DepotId = dep.Id, FareDollars = _busFare, FarePer2kmDollars = _busFarePer2km };
				for (int i = 0; i < seq.Count; i++) rt.StopIds.Add(mine[seq[i]].Id);
				rt.Path = _loopPath.ToArray();
				rt.StopPathIndex = orders.ToArray();
				// The stored loop time is the plain driving time without traffic; LapMs reprices
				// it per hour.
				rt.LoopMs = (rt.Path.Length - 1) * _busTileMs;
				// One load counter per hour per stop segment, as Room and Ride1 index it.
				rt.HourLoad = new int[Hours * seq.Count];
				Routes.Add(rt);
				made++;
			}
		}

		// ---------- fixed lines ----------
		private bool InNet(ServiceKind kind, int tile)
		{
			return kind == ServiceKind.Rail ? _m.IsRailLike(tile) : _m.IsSubway(tile);
		}

		private void BuildLines(ServiceKind kind)
		{
			StopKind want = kind == ServiceKind.Rail ? StopKind.RailStation : StopKind.SubwayStation;
			int maxN = kind == ServiceKind.Rail ? _railMaxStations : _subMaxStations;
			List<TransitStop> stations = new List<TransitStop>();
			for (int i = 0; i < Stops.Count; i++) if (Stops[i].Kind == want) stations.Add(Stops[i]);
			// A line needs at least two stations of its kind.
			if (stations.Count < 2) return;
			int n = _size * _size;
			if (_tStamp == null || _tStamp.Length != n) { _tStamp = new int[n]; _tDist = new int[n]; _tStampId = 0; }
			bool[] done = new bool[stations.Count];
			List<int> queue = new List<int>();
			for (int start = 0; start < stations.Count; start++)
			{
				if (done[start]) continue;
				List<int> cluster = new List<int>();
				Bfs(kind, stations[start].Tile, queue);
				for (int i = 0; i < stations.Count; i++)
					if (!done[i] && Reached(stations[i])) { cluster.Add(i); done[i] = true; }
				if (cluster.Count < 2) continue;
				// The station cap keeps the first stations in Stops order.
				if (cluster.Count > maxN) cluster.RemoveRange(maxN, cluster.Count - maxN);
				TransitRoute rt = new TransitRoute { Kind = kind,
					FareDollars = kind == ServiceKind.Rail ? _railFare : _subFare,
					FarePer2kmDollars = kind == ServiceKind.Rail ? _railFarePer2km : _subFarePer2km };
				// For lines, Buses holds trains per hour, which WaitMs and LineCapPerHour read.
				rt.Buses = kind == ServiceKind.Rail ? _railTph : _subTph;   // trains, not buses
				for (int i = 0; i < cluster.Count; i++) rt.StopIds.Add(stations[cluster[i]].Id);
				int ns = cluster.Count;
				rt.LineDist = new int[ns * ns];
				for (int a = 0; a < ns; a++)
				{
					Bfs(kind, stations[cluster[a]].Tile, queue);
					// One search per station fills its row of track distances in tiles, measured
					// between the nearest footprint tiles.
					for (int b = 0; b < ns; b++) rt.LineDist[a * ns + b] = a == b ? 0 : TrackDist(stations[cluster[b]]);
				}
				rt.HourLoad = new int[Hours];
				Routes.Add(rt);
			}
		}

		private void Bfs(ServiceKind kind, int start, List<int> queue)
		{
			_tStampId++;
			queue.Clear();
			// The search starts from every network tile inside the start building's footprint,
			// with a missing footprint counting as one tile.
			int fp = _m.Footprint[start] >= 1 ? _m.Footprint[start] : 1;
			int ox = start % _size, oy = start / _size;
			for (int dy = 0; dy < fp; dy++)
				for (int dx = 0; dx < fp; dx++)
				{
					int x = ox + dx, y = oy - dy;
					if (!_m.InBounds(x, y)) continue;
					int t = y * _size + x;
					if (_tStamp[t] == _tStampId || !InNet(kind, t)) continue;
					_tStamp[t] = _tStampId; _tDist[t] = 0; queue.Add(t);
				}
			for (int head = 0; head < queue.Count; head++)
			{
				int t = queue[head];
				int x = t % _size, y = t / _size;
				for (int d = 0; d < 4; d++)
				{
					int nx = x + (d == 1 ? 1 : (d == 3 ? -1 : 0));
					int ny = y + (d == 0 ? -1 : (d == 2 ? 1 : 0));
					if (nx < 0 || ny < 0 || nx >= _size || ny >= _size) continue;
					int nt = ny * _size + nx;
					if (_tStamp[nt] == _tStampId || !InNet(kind, nt)) continue;
					// Plain breadth-first search, so the distance is the number of steps along
					// network tiles.
					_tStamp[nt] = _tStampId; _tDist[nt] = _tDist[t] + 1; queue.Add(nt);
				}
			}
		}

		private bool Reached(TransitStop st) { return TrackDist(st) >= 0; }

		private int TrackDist(TransitStop st)
		{
			// Uses the marks of the most recent Bfs call: the result is the smallest distance over
			// the station's footprint tiles, or −1 when none was reached.
			int fp = _m.Footprint[st.Tile] >= 1 ? _m.Footprint[st.Tile] : 1;
			int ox = st.Tile % _size, oy = st.Tile / _size;
			int best = -1;
			for (int dy = 0; dy < fp; dy++)
				for (int dx = 0; dx < fp; dx++)
				{
					int x = ox + dx, y = oy - dy;
					if (!_m.InBounds(x, y)) continue;
					int t = y * _size + x;
					if (_tStamp[t] != _tStampId) continue;
					if (best < 0 || _tDist[t] < best) best = _tDist[t];
				}
			return best;
		}

		// ---------- route identity ----------
		private void MatchRoutes(List<TransitRoute> old, bool[] kept)
		{
			bool[] claimed = new bool[old.Count];
			// Routes kept as they were are already claimed, so no new route can take their ids.
			for (int i = 0; i < old.Count; i++) claimed[i] = kept[i];
			for (int i = 0; i < Routes.Count; i++)
			{
				TransitRoute rt = Routes[i];
				// Kept routes already hold ids; new routes are created without one and are matched
				// here.
				if (rt.Id > 0) continue;
				int match = -1, shared = 0;
				for (int o = 0; o < old.Count; o++)
				{
					if (claimed[o] || old[o].Kind != rt.Kind) continue;
					int s = 0;
					for (int k = 0; k < rt.StopIds.Count; k++) if (old[o].StopIds.Contains(rt.StopIds[k])) s++;
					// The unclaimed old route of the same kind that shares the most stop ids wins,
					// and ties go to the lower old id. A route sharing no stop never matches.
					if (s > shared || (s == shared && s > 0 && (match < 0 || old[o].Id < old[match].Id))) { shared = s; match = o; }
				}
				if (match >= 0)
				{
					claimed[match] = true;
					TransitRoute m = old[match];
					rt.Id = m.Id; rt.Name = m.Name;
					rt.FareDollars = m.FareDollars; rt.FarePer2kmDollars = m.FarePer2kmDollars;
					rt.RunningCostDay = m.RunningCostDay;
					rt.RidersToday = m.RidersToday; rt.RidersLast = m.RidersLast; rt.RidersTotal = m.RidersTotal;
					rt.FareIncome = m.FareIncome;
					// Hourly loads carry over only when the length is the same, which for bus
					// routes means the same number of stops.
					if (m.HourLoad.Length == rt.HourLoad.Length) Array.Copy(m.HourLoad, rt.HourLoad, rt.HourLoad.Length);
				}
				else rt.Id = NextRouteId++;
			}
		}

		private void LinkStops()
		{
			for (int r = 0; r < Routes.Count; r++)
				for (int s = 0; s < Routes[r].StopIds.Count; s++)
				{
					TransitStop st = StopById(Routes[r].StopIds[s]);
					// A stop listed on several routes ends up with the id of the last one.
					if (st != null) st.RouteId = Routes[r].Id;
				}
		}

		private void AllocateBuses()
		{
			for (int d = 0; d < Depots.Count; d++)
			{
				TransitDepot dep = Depots[d];
				// Each depot's bus list is topped up to the fleet size and never shrinks here.
				while (dep.BusIds.Count < _fleet)
				{
					TransitBus b = new TransitBus { Id = NextBusId++, DepotId = dep.Id, Seats = _seats, Look = 0, BornDay = _day };
					Buses.Add(b); dep.BusIds.Add(b.Id);
				}
				List<TransitRoute> own = new List<TransitRoute>();
				for (int r = 0; r < Routes.Count; r++)
					if (Routes[r].Kind == ServiceKind.Bus && Routes[r].DepotId == dep.Id) own.Add(Routes[r]);
				// The first _fleet routes get one bus each; any beyond get none.
				for (int i = 0; i < own.Count; i++) own[i].Buses = i < _fleet ? 1 : 0;
				int spare = _fleet - Math.Min(own.Count, _fleet);
				while (spare-- > 0 && own.Count > 0)
				{
					// a busy line is the one worth adding a second bus to
					int best = 0; long bestScore = -1;
					for (int i = 0; i < Math.Min(own.Count, _fleet); i++)
					{
						// Yesterday's riders per bus, plus one so empty routes still score. With
						// routes of 99 and 9 riders, one bus each, the scores are 102400 and
						// 10240, so the first route gets the spare bus.
						long sc = (own[i].RidersLast + 1) * 1024L / own[i].Buses;
						if (sc > bestScore) { bestScore = sc; best = i; }
					}
					own[best].Buses++;
				}
				int o = 0;
				for (int i = 0; i < own.Count; i++)
					for (int k = 0; k < own[i].Buses; k++) Buses[BusIndex(dep.BusIds[o++])].RouteId = own[i].Id;
				while (o < dep.BusIds.Count) Buses[BusIndex(dep.BusIds[o++])].RouteId = -1;   // unused buses sit idle
			}
			// a bus whose depot is gone cannot exist
			for (int i = Buses.Count - 1; i >= 0; i--) if (DepotById(Buses[i].DepotId) == null) Buses.RemoveAt(i);
		}

		private int BusIndex(int id)
		{
			for (int i = 0; i < Buses.Count; i++) if (Buses[i].Id == id) return i;
			return 0;
		}

		// ---------- save ----------
		public void Write(System.IO.BinaryWriter b)
		{
			// The field order here must match Read exactly, because the stream carries no field
			// tags.
			b.Write(NextStopId); b.Write(NextRouteId); b.Write(NextBusId); b.Write(NextDepotId);
			b.Write(_built);
			b.Write(Stops.Count);
			foreach (TransitStop s in Stops)
			{
				b.Write(s.Id); b.Write(s.Name); b.Write((byte)s.Kind); b.Write(s.Tile); b.Write(s.Dir);
				b.Write(s.DepotId); b.Write(s.RouteId);
				b.Write(s.BoardToday); b.Write(s.AlightToday); b.Write(s.BoardLast); b.Write(s.AlightLast);
				b.Write(s.BoardTotal); b.Write(s.AlightTotal); b.Write(s.FareIncome);
			}
			b.Write(Depots.Count);
			foreach (TransitDepot dep in Depots)
			{
				b.Write(dep.Id); b.Write(dep.Name); b.Write(dep.Anchor);
				b.Write(dep.BusIds.Count);
				foreach (int id in dep.BusIds) b.Write(id);
			}
			b.Write(Routes.Count);
			foreach (TransitRoute r in Routes)
			{
				b.Write(r.Id); b.Write(r.Name); b.Write((byte)r.Kind); b.Write(r.DepotId);
				b.Write(r.StopIds.Count);
				foreach (int id in r.StopIds) b.Write(id);
				b.Write(r.Buses);
				b.Write(r.Path.Length); foreach (int t in r.Path) b.Write(t);
				b.Write(r.StopPathIndex.Length); foreach (int k in r.StopPathIndex) b.Write(k);
				b.Write(r.LoopMs);
				b.Write(r.LineDist.Length); foreach (int v in r.LineDist) b.Write(v);
				b.Write(r.FareDollars); b.Write(r.FarePer2kmDollars); b.Write(r.RunningCostDay);
				b.Write(r.RidersToday); b.Write(r.RidersLast); b.Write(r.RidersTotal); b.Write(r.FareIncome);
				b.Write(r.HourLoad.Length); foreach (int v in r.HourLoad) b.Write(v);
			}
			b.Write(Buses.Count);
			foreach (TransitBus bus in Buses)
			{
				b.Write(bus.Id); b.Write(bus.DepotId); b.Write(bus.RouteId); b.Write(bus.Seats); b.Write(bus.Look);
				b.Write(bus.BornDay); b.Write(bus.RidersTotal);
			}
			// These totals are written last; Read expects them only from save version 2 onward.
			b.Write(FareYtd); b.Write(FareLastDay); b.Write(FareToday); b.Write(FareLastYear); b.Write(RidersTotal);
		}

		public void Read(System.IO.BinaryReader b, int version)
		{
			// Restores the id counters so new stops, routes, buses and depots continue after the
			// saved ones.
			NextStopId = b.ReadInt32(); NextRouteId = b.ReadInt32(); NextBusId = b.ReadInt32(); NextDepotId = b.ReadInt32();
			_built = b.ReadBoolean();
			Stops.Clear(); Depots.Clear(); Routes.Clear(); Buses.Clear();
			int cnt = b.ReadInt32();
			for (int i = 0; i < cnt; i++)
				Stops.Add(new TransitStop { Id = b.ReadInt32(), Name = b.ReadString(), Kind = (StopKind)b.ReadByte(), Tile = b.ReadInt32(), Dir = b.ReadInt32(),
					DepotId = b.ReadInt32(), RouteId = b.ReadInt32(),
					BoardToday = b.ReadInt32(), AlightToday = b.ReadInt32(), BoardLast = b.ReadInt32(), AlightLast = b.ReadInt32(),
					BoardTotal = b.ReadInt64(), AlightTotal = b.ReadInt64(), FareIncome = b.ReadInt64() });
			cnt = b.ReadInt32();
			for (int i = 0; i < cnt; i++)
			{
				TransitDepot dep = new TransitDepot { Id = b.ReadInt32(), Name = b.ReadString(), Anchor = b.ReadInt32() };
				int n = b.ReadInt32();
				for (int k = 0; k < n; k++) dep.BusIds.Add(b.ReadInt32());
				Depots.Add(dep);
			}
			cnt = b.ReadInt32();
			for (int i = 0; i < cnt; i++)
			{
				TransitRoute r = new TransitRoute { Id = b.ReadInt32(), Name = b.ReadString(), Kind = (ServiceKind)b.ReadByte(), DepotId = b.ReadInt32() };
				int n = b.ReadInt32();
				for (int k = 0; k < n; k++) r.StopIds.Add(b.ReadInt32());
				r.Buses = b.ReadInt32();
				r.Path = ReadInts(b); r.StopPathIndex = ReadInts(b);
				r.LoopMs = b.ReadInt32();
				r.LineDist = ReadInts(b);
				r.FareDollars = b.ReadInt32(); r.FarePer2kmDollars = b.ReadInt32(); r.RunningCostDay = b.ReadInt32();
				r.RidersToday = b.ReadInt32(); r.RidersLast = b.ReadInt32(); r.RidersTotal = b.ReadInt64(); r.FareIncome = b.ReadInt64();
				r.HourLoad = ReadInts(b);
				Routes.Add(r);
			}
			cnt = b.ReadInt32();
			for (int i = 0; i < cnt; i++)
				Buses.Add(new TransitBus { Id = b.ReadInt32(), DepotId = b.ReadInt32(), RouteId = b.ReadInt32(), Seats = b.ReadInt32(), Look = b.ReadInt32(),
					BornDay = b.ReadInt32(), RidersTotal = b.ReadInt64() });
			if (version >= 2)
			{
				// Saves older than version 2 lack these totals, and the current values are left as
				// they were.
				FareYtd = b.ReadInt64(); FareLastDay = b.ReadInt64(); FareToday = b.ReadInt64(); FareLastYear = b.ReadInt64();
				RidersTotal = b.ReadInt64();
			}
			Version++;
			// Cached points refer to the previous routes, so the index is rebuilt on next use.
			InvalidateIndex();
		}

		private static int[] ReadInts(System.IO.BinaryReader b)
		{
			// Reads an array written as its length followed by its items.
			int n = b.ReadInt32(); int[] arr = new int[n];
			for (int i = 0; i < n; i++) arr[i] = b.ReadInt32();
			return arr;
		}

		public void HashInto(System.Security.Cryptography.IncrementalHash sha)
		{
			using (System.IO.MemoryStream m = new System.IO.MemoryStream())
			using (System.IO.BinaryWriter b = new System.IO.BinaryWriter(m)) { Write(b); sha.AppendData(m.ToArray()); }
		}
	}
}
