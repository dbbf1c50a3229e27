using CitySim.Simulation.Core;

namespace CitySim.Simulation.Cities
{
    /// <summary>
    /// Places a fixed building (utility, service, park, transit station or granted reward) anchored at
    /// (x, y), its square footprint growing east and north: the site is graded to one level as
    /// Grading.PlanPad plans it, and the building costs &lt;prefix&gt;.cost plus the grading.
    /// </summary>
    public sealed class BuildCommand : ICommand
    {
        public TileKind Kind;
        public int X, Y;

        public BuildCommand(TileKind kind, int x, int y) { Kind = kind; X = x; Y = y; }

        /// <summary>The data prefix of a placeable building's keys (.cost, .footprint); null for kinds not built this way.</summary>
        public static string DataPrefix(TileKind kind)
        {
            switch (kind)
            {
                case TileKind.WaterPump: return "water.pump";
                case TileKind.WaterTower: return "water.tower";
                case TileKind.WaterTreatment: return "water.treatment";
                case TileKind.Desalination: return "water.desal";
                case TileKind.BusDepot: return "transport.bus_depot";
                case TileKind.RailDepot: return "transport.rail_depot";
                case TileKind.SubwayStation: return "transport.subway_station";
                case TileKind.PoliceStation: return "services.police";
                case TileKind.FireStation: return "services.fire";
                case TileKind.Hospital: return "services.hospital";
                case TileKind.Prison: return "services.prison";
                case TileKind.School: return "services.school";
                case TileKind.College: return "services.college";
                case TileKind.Library: return "services.library";
                case TileKind.Museum: return "services.museum";
                case TileKind.Zoo: return "services.zoo";
                case TileKind.Stadium: return "services.stadium";
                case TileKind.Marina: return "services.marina";
                case TileKind.SmallPark: return "services.small_park";
                case TileKind.BigPark: return "services.big_park";
                case TileKind.MayorHouse: return "rewards.mayor_house";
                case TileKind.CityHall: return "rewards.city_hall";
                case TileKind.Statue: return "rewards.statue";
                case TileKind.Dome: return "rewards.dome";
                default: return null;
            }
        }

        public bool Apply(City c)
        {
            string p = DataPrefix(Kind);
            if (p == null) return false;
            // A reward stands once, and only after it is granted.
            if (p.StartsWith("rewards.") && (!c.Rewards.RewardGranted(Kind) || c.Rewards.RewardPlaced(Kind))) return false;
            Invention? needs = Kind == TileKind.BusDepot ? Invention.Buses : Kind == TileKind.SubwayStation ? Invention.Subways
                : Kind == TileKind.WaterTreatment ? Invention.WaterTreatment : Kind == TileKind.Desalination ? Invention.Desalination : (Invention?)null;
            if (needs != null && !c.Inventions.Available(needs.Value, c.Year)) return false;
            return Place(c, X, Y, p, Kind, 0);
        }

        /// <summary>Grade the pad, pay (&lt;prefix&gt;.cost unless a cost is given), and place the building; false, changing
        /// nothing, when the site or the funds refuse.</summary>
        internal static bool Place(City c, int x, int y, string prefix, TileKind kind, byte level, long? cost = null)
        {
            int f = c.Data.Int(prefix + ".footprint");
            Grading.PadPlan pad = Grading.PlanPad(c.Map, c.Data, x, y, f);
            if (!pad.Ok || !c.Spend((cost ?? c.Data.Int(prefix + ".cost")) + pad.Cost)) return false;
            pad.Apply(c.Map);
            c.Map.PlaceBuilding(x, y, f, kind, level, BuildingState.Normal, 0, setFlagMask: true);
            c.PowerChanged();
            return true;
        }

        public string Describe() { return "build " + Kind + " " + X + "," + Y; }
    }

    /// <summary>A power plant of PowerSystem.PlantTypes[type] (0 coal ... 4 nuclear ...) at (x, y), priced and sized by power.&lt;type&gt;.*.</summary>
    public sealed class PlantCommand : ICommand
    {
        public int X, Y, Type;

        public PlantCommand(int x, int y, int type) { X = x; Y = y; Type = type; }

        public bool Apply(City c)
        {
            if (Type < 0 || Type >= PowerSystem.PlantTypes.Length) return false;
            string name = PowerSystem.PlantTypes[Type];
            // Plants that are inventions (gas, nuclear, solar, wind, microwave, fusion) wait for theirs.
            if (System.Enum.TryParse(name, true, out Invention inv) && !c.Inventions.Available(inv, c.Year)) return false;
            if (!BuildCommand.Place(c, X, Y, "power." + name, TileKind.PowerPlant, (byte)Type)) return false;
            c.Ageing.Register(X, Y);
            return true;
        }

        public string Describe() { return "plant " + (Type >= 0 && Type < PowerSystem.PlantTypes.Length ? PowerSystem.PlantTypes[Type] : Type.ToString()) + " " + X + "," + Y; }
    }

    /// <summary>An arcology of type 0 industrial ... 3 rocket at (x, y) once RewardSystem.ArcologyAvailable, for
    /// ArcologyCost(type), sized by arcology.footprint; its Level is the type and Rewards keeps its record.</summary>
    public sealed class ArcologyCommand : ICommand
    {
        public int X, Y, Type;

        public ArcologyCommand(int x, int y, int type) { X = x; Y = y; Type = type; }

        public bool Apply(City c)
        {
            if (!c.Rewards.ArcologyAvailable(Type, c.Year)
                || !BuildCommand.Place(c, X, Y, "arcology", TileKind.Arcology, (byte)Type, c.Rewards.ArcologyCost(Type))) return false;
            c.Rewards.RegisterArcology(c.Map.Index(X, Y), Type);
            return true;
        }

        public string Describe() { return "arcology " + Type + " " + X + "," + Y; }
    }

    /// <summary>A subway to rail junction on a rail tile over a subway, for transport.subway_rail_junction.cost: trips
    /// change between the two there.</summary>
    public sealed class JunctionCommand : ICommand
    {
        public int X, Y;

        public JunctionCommand(int x, int y) { X = x; Y = y; }

        /// <summary>Whether (x, y) is a rail tile with a subway under it.</summary>
        public static bool Fits(City c, int x, int y)
        {
            CityMap m = c.Map;
            return m.InBounds(x, y) && m.Kind[m.Index(x, y)] == TileKind.Rail && m.IsSubway(m.Index(x, y));
        }

        public bool Apply(City c)
        {
            if (!Fits(c, X, Y) || !c.Spend(c.Data.Int("transport.subway_rail_junction.cost"))) return false;
            CityMap m = c.Map;
            int i = m.Index(X, Y);
            TileFlags wired = m.Flags[i] & TileFlags.Conducts;
            m.SetSingle(X, Y, TileKind.SubwayRailJunction, m.Variant[i]);
            m.Flags[i] |= wired;
            c.PowerChanged();
            return true;
        }

        public string Describe() { return "junction " + X + "," + Y; }
    }

    /// <summary>
    /// Clears what stands on a tile for tools.bulldoze_cost: a whole building through its anchor
    /// links, or a network tile, rubble or trees.
    /// </summary>
    public sealed class BulldozeCommand : ICommand
    {
        public int X, Y;

        public BulldozeCommand(int x, int y) { X = x; Y = y; }

        /// <summary>Whether the bulldozer may clear (x, y): something stands there, and it is not radiation or the military's.</summary>
        public static bool Clears(City c, int x, int y)
        {
            if (!c.Map.InBounds(x, y)) return false;
            TileKind k = c.Map.Kind[c.Map.Index(x, y)];
            return k != TileKind.Empty && k != TileKind.Radiation && k != TileKind.MilitaryPart;
        }

        public bool Apply(City c)
        {
            if (!Clears(c, X, Y) || !c.Spend(c.Data.Int("tools.bulldoze_cost"))) return false;
            CityMap m = c.Map;
            int i = m.Index(X, Y);
            if (m.Kind[i] == TileKind.Arcology) c.Rewards.ForgetArcology(m.Index(X + m.AnchorDx[i], Y + m.AnchorDy[i]));
            // Placed buildings carry anchor links; a single network, rubble or tree tile does not.
            if (m.IsAnchor(i) || m.AnchorDx[i] != 0 || m.AnchorDy[i] != 0) m.ClearBuilding(X, Y);
            else m.SetSingle(X, Y, TileKind.Empty);
            c.PowerChanged();
            return true;
        }

        public string Describe() { return "bulldoze " + X + "," + Y; }
    }

    /// <summary>Repairs an ageing power plant at (x, y) for City.RepairCost; refused without the funds.</summary>
    public sealed class RepairCommand : ICommand
    {
        public int X, Y;

        public RepairCommand(int x, int y) { X = x; Y = y; }

        public bool Apply(City c) => c.Ageing.Repair(X, Y);

        public string Describe() { return "repair " + X + "," + Y; }
    }
}
