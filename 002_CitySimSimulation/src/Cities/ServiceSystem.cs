/*
 * Keeps the city's service figures. CountTiles tallies service and park tiles and collects police
 * and fire anchors. StampCoverage uses those anchors to add police and fire strength into the
 * coverage grids, then adds ordinance bonuses on developed tiles. AnnualUpdate rebuilds one
 * Microsim per anchored service building each year and sets PrisonBonus, which feeds back into
 * PoliceStrength and into the next year's arrest divisor. Both StampCoverage and AnnualUpdate call
 * CountTiles first, so their counts and anchor lists are fresh.
 */
using System;
using System.Collections.Generic;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// Coverage mask maintenance + service building microsims.
    public sealed class ServiceSystem
    {
        /// <summary>
        /// The map supplies tile kinds, anchors and power; every random draw in AnnualUpdate comes
        /// from this source, taken in building scan order.
        /// </summary>
        private readonly CityMap                 _m;
        private readonly IRandom                 _rng;
        /// <summary>
        /// City ordinances: the first two add per-tile coverage bonuses in StampCoverage, and
        /// FreeClinics adds ResidentialTaxBase / _freeClinicDiv to HealthCapacity.
        /// </summary>
        public bool                               NeighborhoodWatch;
        public bool                               VolunteerFire;
        public bool                               FreeClinics;
        public long                               ResidentialTaxBase;
        /// <summary>
        /// Age-band counts read by AnnualUpdate; each school or college receives an equal share by
        /// anchor count before its random term is added.
        /// </summary>
        public int                                Children5to14;
        public int                                Youth15to19;
        /// <summary>
        /// Tunables, all read from GameData in the constructor and fixed afterwards; many serve as
        /// integer divisors and must be non-zero for the methods that use them.
        /// </summary>
        private readonly int                      _policeBase;
        private readonly int                      _fireFactor;
        private readonly int                      _unpoweredDiv;
        private readonly int                      _cap;
        private readonly int                      _ordBonus;
        private readonly int                      _ordCap;
        private readonly bool                     _skipEdge;
        private readonly int                      _hospFoot;
        private readonly int                      _schoolFoot;
        private readonly int                      _collegeFoot;
        private readonly int                      _prisonFoot;
        private readonly int                      _bigParkFoot;
        private readonly int                      _births;
        private readonly int                      _freeClinicDiv;
        private readonly int                      _children;
        private readonly int                      _collegeStudents;
        private readonly int                      _bigParkPerAmenity;
        private readonly int                      _officersPer;
        private readonly int                      _officersDiv;
        private readonly int                      _arrestDiv;
        private readonly int                      _ffDiv;
        private readonly int                      _patientsPer;
        private readonly int                      _beds;
        private readonly int                      _patientsCap;
        private readonly int                      _doctorsDiv;
        private readonly int                      _studentsDiv;
        private readonly int                      _teachersDiv;
        private readonly int                      _schoolCap;
        private readonly int                      _collStudentsDiv;
        private readonly int                      _staffDiv;
        private readonly int                      _collCap;
        private readonly int                      _prisonCapacity;
        private readonly int                      _releaseDiv;
        private readonly int                      _bonusMaxHundreds;
        private readonly int                      _overcrowdedHundreds;
        private readonly int                      _escapeStart;
        private readonly int                      _inmatesDiv;
        private readonly int                      _guardsPer;
        private readonly int                      _guardsDiv;
        /// <summary>
        /// Counts of tiles of each kind, not of buildings, zeroed and refilled by CountTiles.
        /// </summary>
        public int                                PoliceTiles;
        public int                                FireTiles;
        public int                                HospitalTiles;
        public int                                SchoolTiles;
        public int                                CollegeTiles;
        public int                                LibraryTiles;
        public int                                MuseumTiles;
        public int                                PrisonTiles;
        public int                                SmallParkTiles;
        public int                                BigParkTiles;
        public int                                ZooTiles;
        public int                                StadiumTiles;
        public int                                MarinaTiles;
        /// <summary>
        /// Set to 1 or 0 at the end of AnnualUpdate; it raises PoliceStrength and lowers the arrest
        /// divisor for police stations.
        /// </summary>
        public int                                PrisonBonus;
        /// <summary>
        /// Sum of all police arrests for the year, capped at 65535; each prison receives an equal
        /// share of it.
        /// </summary>
        public int                                CityArrests;
        /// <summary>
        /// Number of prison anchors, that is buildings rather than tiles, set by CountTiles.
        /// </summary>
        public int                                Prisons;
        /// <summary>
        /// Running totals kept across years: after each AnnualUpdate, LibraryBooks lies in 0..31999
        /// and ParkVisitors is at most 65000.
        /// </summary>
        public long                               LibraryBooks;
        public long                               ParkVisitors;
        /// <summary>
        /// Funding percentages by service as used below: 0 police, 1 fire, 2 hospital, 3 school
        /// (also drives libraries), 4 college; all start at 100.
        /// </summary>
        public readonly int[]                     Funding = new int[5] { 100, 100, 100, 100, 100 };
        /// <summary>
        /// Rebuilt by AnnualUpdate; previous entries are matched by anchor to carry grades and
        /// prison inmate counts forward.
        /// </summary>
        public readonly List<Microsim>            Microsims = new List<Microsim>();
        /// <summary>
        /// Anchor tile indices of police and fire stations, refilled by CountTiles and consumed by
        /// StampCoverage.
        /// </summary>
        private readonly List<int>                _police = new List<int>();
        private readonly List<int>                _fire = new List<int>();

        public ServiceSystem(CityMap map, IRandom economyRng, GameData d)
        {
            _m = map;
            _rng = economyRng;
            _policeBase = d.Int("services.police.strength_base");
            _fireFactor = d.Int("services.fire.strength_per_funding_pct_x2");
            _unpoweredDiv = d.Int("services.coverage.unpowered_divisor");
            _cap = d.Int("services.coverage.cap");
            _ordBonus = d.Int("services.coverage.ordinance_bonus_per_tile");
            _ordCap = d.Int("services.coverage.ordinance_cap");
            _skipEdge = d.Bool("quirks.coverage_skip_map_edge");
            _hospFoot = d.Int("services.hospital.footprint");
            _schoolFoot = d.Int("services.school.footprint");
            _collegeFoot = d.Int("services.college.footprint");
            _prisonFoot = d.Int("services.prison.footprint");
            _bigParkFoot = d.Int("services.big_park.footprint");
            _births = d.Int("services.hospital.births_covered");
            _freeClinicDiv = d.Int("services.free_clinics.res_base_divisor");
            _children = d.Int("services.school.children_per_month");
            _collegeStudents = d.Int("services.college.students_per_month");
            _bigParkPerAmenity = d.Int("demand.r.big_park_tiles_per_amenity");
            _officersPer = d.Int("services.police.officers_per_funding_pct");
            _officersDiv = d.Int("services.police.officers_pop_divisor");
            _arrestDiv = d.Int("services.police.arrest_divisor");
            _ffDiv = d.Int("services.fire.firefighters_pop_divisor");
            _patientsPer = d.Int("services.hospital.patients_per_pop");
            _beds = d.Int("services.hospital.beds");
            _patientsCap = d.Int("services.hospital.pop_divisor_cap");
            _doctorsDiv = d.Int("services.hospital.doctors_pop_divisor");
            _studentsDiv = d.Int("services.school.students_pop_divisor");
            _teachersDiv = d.Int("services.school.teachers_pop_divisor");
            _schoolCap = d.Int("services.school.capacity_display");
            _collStudentsDiv = d.Int("services.college.students_pop_divisor");
            _staffDiv = d.Int("services.college.staff_pop_divisor");
            _collCap = d.Int("services.college.capacity_display");
            _prisonCapacity = d.Int("services.prison.capacity");
            _releaseDiv = d.Int("services.prison.release_divisor");
            _bonusMaxHundreds = d.Int("services.prison.bonus_max_avg_hundreds");
            _overcrowdedHundreds = d.Int("services.prison.overcrowded_hundreds");
            _escapeStart = d.Int("services.prison.escape_start_hundreds");
            _inmatesDiv = d.Int("services.prison.inmates_pop_divisor");
            _guardsPer = d.Int("services.prison.guards_per_funding_pct");
            _guardsDiv = d.Int("services.prison.guards_pop_divisor");
        }

        /// Tile-kind counts for the finance and population systems.
        public void CountTiles()
        {
            // All counters and lists are reset before the scan, so repeated calls do not
            // accumulate.
            PoliceTiles = FireTiles = HospitalTiles = SchoolTiles = CollegeTiles
                = LibraryTiles = MuseumTiles = PrisonTiles = 0;
            SmallParkTiles = BigParkTiles = ZooTiles = StadiumTiles = MarinaTiles
                = 0;
            Prisons = 0;
            _police.Clear();
            _fire.Clear();
            // Scans every tile in row-major order, with index = y * Size + x.
            int n = _m.Size * _m.Size;
            for (int i = 0; i < n; ++i)
            {
                switch (_m.Kind[i])
                {
                    case TileKind.PoliceStation:
                        ++PoliceTiles;
                        // Only anchor tiles enter the list, so a multi-tile station is stamped
                        // once rather than once per tile.
                        if (_m.IsAnchor(i)) { _police.Add(i); }
                        break;
                    case TileKind.FireStation:
                        ++FireTiles;
                        if (_m.IsAnchor(i)) { _fire.Add(i); }
                        break;
                    case TileKind.Hospital:
                        ++HospitalTiles;
                        break;
                    case TileKind.School:
                        ++SchoolTiles;
                        break;
                    case TileKind.College:
                        ++CollegeTiles;
                        break;
                    case TileKind.Library:
                        ++LibraryTiles;
                        break;
                    case TileKind.Museum:
                        ++MuseumTiles;
                        break;
                    case TileKind.Prison:
                        ++PrisonTiles;
                        // PrisonTiles counts tiles while Prisons counts buildings; AnnualUpdate
                        // splits arrests by the latter.
                        if (_m.IsAnchor(i)) { ++Prisons; }
                        break;
                    case TileKind.SmallPark:
                        ++SmallParkTiles;
                        break;
                    case TileKind.BigPark:
                        ++BigParkTiles;
                        break;
                    case TileKind.Zoo:
                        ++ZooTiles;
                        break;
                    case TileKind.Stadium:
                        ++StadiumTiles;
                        break;
                    case TileKind.Marina:
                        ++MarinaTiles;
                        break;
                }
            }
        }

        /// Amenity units (the R-demand term): 1 per configured number of
        /// big-park tiles (integer division) + 1 per stadium/zoo/marina tile.
        public int AmenityUnits =>
            BigParkTiles / _bigParkPerAmenity + StadiumTiles + ZooTiles + MarinaTiles;

        /// (PrisonBonus + base strength) * police funding / 2, divided when the
        /// building is unpowered.
        public int PoliceStrength(int anchor)
        {
            // Multiplication comes before halving: for example, bonus 0, base 150 and funding 100
            // give 150 * 100 / 2 = 7500, and PrisonBonus 1 gives 151 * 100 / 2 = 7550.
            int baseStrength =
                (PrisonBonus + _policeBase) * Funding[0] / 2;
            return _m.IsPowered(anchor) ? baseStrength
                                        : baseStrength / _unpoweredDiv;
        }

        /// <summary>
        /// Fire strength depends only on funding and the per-percent factor: funding 80 and factor
        /// 100 give 80 * 100 / 2 = 4000, which is divided by _unpoweredDiv when the station is
        /// unpowered.
        /// </summary>
        public int FireStrength(int anchor)
        {
            int baseStrength = Funding[1] * _fireFactor / 2;
            return _m.IsPowered(anchor) ? baseStrength
                                        : baseStrength / _unpoweredDiv;
        }

        /// Rebuild the Police/Fire coverage maps from built buildings, then
        /// add the ordinance bonuses on developed tiles.
        public void StampCoverage(DataMapSystem maps)
        {
            // Refreshes the anchor lists first, so stations built or removed since the last call
            // are reflected in the stamping.
            CountTiles();
            foreach (int a in _police)
            {
                Stamp(maps, _m.Police, a, PoliceStrength(a));
            }
            foreach (int a in _fire)
            {
                Stamp(maps, _m.Fire, a, FireStrength(a));
            }
            // The whole-map scan is skipped when neither ordinance is active.
            if (NeighborhoodWatch || VolunteerFire)
            {
                int n = _m.Size * _m.Size;
                for (int i = 0; i < n; ++i)
                {
                    // Only Developed tiles receive the bonus; service buildings and empty ground
                    // do not.
                    if (_m.Kind[i] != TileKind.Developed) { continue; }
                    int x = i % _m.Size, y = i / _m.Size;
                    if (NeighborhoodWatch) { Bonus(_m.Police, x, y); }
                    if (VolunteerFire) { Bonus(_m.Fire, x, y); }
                }
            }
        }

        /// <summary>
        /// Converts the anchor index to tile x, y and then to grid block coordinates by integer
        /// division, so all anchors inside one block add into the same cell.
        /// </summary>
        private void Stamp(DataMapSystem maps, ByteGrid grid, int anchor,
                           int strength)
        {
            int x = anchor % _m.Size, y = anchor / _m.Size;
            // With the map-edge setting on, a station on the outermost ring of tiles adds no
            // coverage at all.
            if (_skipEdge && (x < 1 || y < 1
                              || x > _m.Size - 2 || y > _m.Size - 2)) { return; }
            maps.AddService(grid, x / grid.Block, y / grid.Block,
                            strength);
        }

        private void Bonus(ByteGrid grid, int x, int y)
        {
            // The sum is formed as an int and clamped to _ordCap before the byte cast, so it is
            // limited before being stored.
            int i = grid.IndexForTile(x, y);
            int v = grid.Cells[i] + _ordBonus;
            grid.Cells[i] = (byte)(v > _ordCap ? _ordCap : v);
        }

        public int HealthCapacity()
        {
            // Tiles are divided by footprint area first, so only whole hospitals count: 20 tiles
            // with footprint 3 give 20 / 9 = 2. That count is multiplied by funding and births and
            // divided by 100, and the free-clinic term is added as a long before the final cast to
            // int.
            return (int)(HospitalTiles / (_hospFoot * _hospFoot)
                            * Funding[2] * _births / 100
                         + (FreeClinics ? ResidentialTaxBase / _freeClinicDiv
                                        : 0));
        }

        public int SchoolCapacity()
        {
            // Uses the same whole-building rule: 12 tiles with footprint 3 give 1 school, times
            // Funding[3] and _children, divided by 100.
            return SchoolTiles / (_schoolFoot * _schoolFoot)
                   * Funding[3] * _children / 100;
        }

        public int CollegeCapacity()
        {
            // College version using Funding[4]; tiles short of one full footprint contribute
            // nothing.
            return CollegeTiles / (_collegeFoot * _collegeFoot)
                   * Funding[4] * _collegeStudents / 100;
        }

        /// Yearly service update: staffing, patients, students, arrests, the
        /// stochastic prisoner count, and the library/park accumulators.
        /// Grades and prisoner counts carry over across the rebuild.
        public void AnnualUpdate(int population, long crimeTotal)
        {
            // Counts must be current because the police crime share and the prison arrest share
            // divide by them.
            CountTiles();
            // Previous microsims are keyed by anchor, so a building that stays in place keeps its
            // grade and prison count.
            var carried = new Dictionary<int, Microsim>();
            foreach (Microsim m in Microsims) { carried[m.Anchor] = m; }
            Microsims.Clear();
            int n = _m.Size * _m.Size;
            int pol = Funding[0];
            long arr = 0;
            int hosp = 0, schools = 0, colleges = 0;
            // The first pass counts anchored hospitals, schools and colleges. Each count is at
            // least 1 whenever its case below runs, because that anchor was counted here, so the
            // per-building divisions are defined.
            for (int i = 0; i < n; ++i)
            {
                if (!_m.IsAnchor(i)) { continue; }
                switch (_m.Kind[i])
                {
                    case TileKind.Hospital:   ++hosp; break;
                    case TileKind.School:     ++schools; break;
                    case TileKind.College:    ++colleges; break;
                }
            }
            for (int i = 0; i < n; ++i)
            {
                if (!_m.IsAnchor(i)) { continue; }
                TileKind k = _m.Kind[i];
                carried.TryGetValue(i, out Microsim prior);
                // Prior state is used only when the same kind still stands on that anchor; a
                // replaced building starts at grade 0 and, for a prison, with zero inmates.
                int grade = prior != null && prior.Kind == k ? prior.Grade : 0;
                int staff = prior != null && prior.Kind == k ? prior.A : 0;
                switch (k)
                {
                    case TileKind.PoliceStation:
                    {
                        var m = new Microsim { Kind = k, Anchor = i };
                        // Officers equal police funding times officers per percent, capped by
                        // population / _officersDiv.
                        m.A = Min(pol * _officersPer, population / _officersDiv);
                        // Crime is divided by police tiles rather than stations, so every station
                        // gets the same per-tile share.
                        m.B = PoliceTiles > 0 ? (int)(crimeTotal / PoliceTiles) : 0;
                        // Arrests are a random term plus the crime share over the arrest divisor;
                        // a PrisonBonus of 1 from last year shrinks the divisor by one and so
                        // raises arrests.
                        m.C = _rng.Inclusive(15) + m.B / (_arrestDiv - PrisonBonus);
                        arr += m.C;
                        Microsims.Add(m);
                        break;
                    }
                    case TileKind.FireStation:
                    {
                        var m = new Microsim { Kind = k, Anchor = i };
                        // Firefighters are capped at half the fire funding. B gives one unit per
                        // 16 firefighters plus one, so 40 firefighters give 40 / 16 + 1 = 3, and C
                        // is 2 plus a random term.
                        m.A = Min(Funding[1] / 2, population / _ffDiv);
                        m.B = m.A / 16 + 1;
                        m.C = 2 + _rng.Inclusive(19);
                        Microsims.Add(m);
                        break;
                    }
                    case TileKind.Hospital:
                    {
                        var m = new Microsim { Kind = k, Anchor = i };
                        // Patients per hospital are the population spread over hospitals times
                        // _patientsPer, plus a random term. Above _beds the value is reset to
                        // _beds plus a larger random term, then capped by population /
                        // _patientsCap.
                        int ppd = population / (hosp * _patientsPer)
                                  + _rng.Inclusive(15);
                        if (ppd > _beds) { ppd = _beds + _rng.Inclusive(127); }
                        m.A = Min(ppd, population / _patientsCap);
                        // Doctors come from funding plus 2 per point of last year's grade, minus
                        // 24, floored at 0 and capped by population; a good grade therefore raises
                        // next year's staffing.
                        m.B = Min(Max(0, Funding[2] + _rng.Inclusive(7)
                                         + 2 * grade - 24),
                                  population / _doctorsDiv);
                        // This is patients per doctor times 10; with no doctors it is forced to
                        // 1000, which yields grade 0.
                        int dpp = m.B > 0 ? m.A * 10 / m.B : 1000;
                        // Grade is 12 below 50 and falls to 0 at 110: dpp 60 gives (110 - 60) / 5
                        // = 10, and dpp 50 gives 12, so the two ranges meet without a jump.
                        m.Grade = dpp < 50 ? 12 : dpp < 111 ? (110 - dpp) / 5 : 0;
                        Microsims.Add(m);
                        break;
                    }
                    case TileKind.School:
                    {
                        var m = new Microsim { Kind = k, Anchor = i };
                        // Children are shared evenly across school anchors; any value above
                        // _schoolCap is replaced by the cap plus a random term.
                        int spp = Children5to14 / schools + _rng.Inclusive(15);
                        if (spp > _schoolCap) { spp = _schoolCap + _rng.Inclusive(255); }
                        m.A = Min(spp, population / _studentsDiv);
                        // Teachers come from 60 percent of school funding plus last year's grade
                        // minus 12, plus a random term: funding 100, grade 6 and draw 3 give 3 +
                        // 60 + 6 - 12 = 57 before the population cap.
                        m.B = Min(Max(0, _rng.Inclusive(7) + Funding[3] * 6 / 10
                                         + grade - 12),
                                  population / _teachersDiv);
                        int tpp = m.B > 0 ? m.A / m.B : 1000;
                        // Grade is 12 below 15 students per teacher and (51 - tpp) / 3 up to 51:
                        // tpp 30 gives 7, and any value of 49 or more gives 0.
                        m.Grade = tpp < 15 ? 12 : tpp < 52 ? (51 - tpp) / 3 : 0;
                        Microsims.Add(m);
                        break;
                    }
                    case TileKind.College:
                    {
                        var m = new Microsim { Kind = k, Anchor = i };
                        // Youth are shared across colleges with a wider random term and a wider
                        // overflow term than schools.
                        int per = Youth15to19 / colleges + _rng.Inclusive(31);
                        if (per > _collCap) { per = _collCap + _rng.Inclusive(511); }
                        m.A = Min(per, population / _collStudentsDiv);
                        // Staff weigh funding by 2 and last year's grade by 4, minus 48, floored
                        // at 0 and capped by population.
                        m.B = Min(Max(0, _rng.Inclusive(15) + 2 * Funding[4] + 4 * grade - 48),
                                  population / _staffDiv);
                        // Four times students per staff member feeds the same 50 / 110 scale as
                        // hospitals: 300 students and 20 staff give 60, which is grade 10.
                        int tpp = m.B > 0 ? 4 * m.A / m.B : 1000;
                        m.Grade = tpp < 50 ? 12 : tpp < 111 ? (110 - tpp) / 5 : 0;
                        Microsims.Add(m);
                        break;
                    }
                    case TileKind.Prison:
                    {
                        // Prisons carry only their previous inmate count here; their figures are
                        // computed after all arrests have been summed.
                        var m = new Microsim { Kind = k, Anchor = i, A = staff };
                        Microsims.Add(m);
                        break;
                    }
                }
            }
            CityArrests = (int)Math.Min(65535L, arr);
            long jail = 0; int prisons = 0;
            foreach (Microsim pm in Microsims)
            {
                if (pm.Kind != TileKind.Prison) { continue; }
                // Inmates are the prior count minus releases (one in _releaseDiv) plus an equal
                // share of arrests: 400 inmates, divisor 10 and 120 arrests over 2 prisons give
                // 400 - 40 + 60 = 420.
                int total = pm.A - pm.A / _releaseDiv + CityArrests / Math.Max(1, Prisons);
                // Over capacity, the count is reset to capacity plus a random term, then capped by
                // population / _inmatesDiv.
                if (total > _prisonCapacity) { total = _prisonCapacity + _rng.Inclusive(1023); }
                pm.A = Min(total, population / _inmatesDiv);
                // Guards follow police funding, not a separate prison budget.
                pm.B = Min(_guardsPer * pol, population / _guardsDiv);
                int hundreds = pm.A / 100;
                // Escapes start once inmates reach _escapeStart hundreds. The random bound grows
                // with each further hundred and with police funding below 100: 7 hundreds, start 5
                // and funding 80 give 7 - 5 + 2 - 1 = 3. Negative bounds are raised to 0.
                pm.C = hundreds < _escapeStart ? 0 : _rng.Inclusive(Math.Max(0, hundreds - _escapeStart + (100 - pol) / 10 - 1));
                // D is 1 when the inmate count in whole hundreds exceeds _overcrowdedHundreds.
                pm.D = hundreds > _overcrowdedHundreds ? 1 : 0;
                jail += hundreds; ++prisons;
            }
            // The bonus is 1 when average inmates per prison, in whole hundreds, is at most
            // _bonusMaxHundreds. With no prisons there is no bonus.
            PrisonBonus = prisons > 0 && jail / prisons <= _bonusMaxHundreds ? 1 : 0;

            int edu = Funding[3];
            // Books change by (school funding - 50) per library tile: funding 80 with 4 tiles adds
            // 120, and funding 30 removes 80.
            LibraryBooks += (long)(edu - 50) * LibraryTiles;
            // Clamps the running total to 0..31999 after each yearly change.
            if (LibraryBooks < 1 || LibraryBooks > 31999)
                LibraryBooks = LibraryBooks < 1 ? 0 : 31999;

            // Visitors are the least of 65000, a sixth of population and 412 times last year's
            // count: population 6000 and last year 10 give min(65000, 1000, 4120) = 1000.
            ParkVisitors = Min3(65000L, population / 6, ParkVisitors * 412L);
            // A zero count would stay zero through the product above, so when there are people and
            // any park tiles it is reseeded from population / 6.
            if (ParkVisitors == 0 && population > 0
                && SmallParkTiles + BigParkTiles > 0)
                ParkVisitors = Min(65000, population / 6);
        }

        /// <summary>
        /// Local helpers; Min3 returns the least of three longs.
        /// </summary>
        private static int Min(int a, int b) { return a < b ? a : b; }
        private static int Max(int a, int b) { return a > b ? a : b; }
        private static long Min3(long a, long b, long c)
        {
            long m = a < b ? a : b; return m < c ? m : c;
        }
    }
}
