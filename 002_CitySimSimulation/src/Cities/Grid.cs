using System;

using CitySim.Simulation.Cities;

namespace CitySim.Simulation.Cities {
    public enum ZoneClass : byte {
        None,
        Residential,
        Commercial,
        Industrial
    }

    public enum SlotKind : byte {
        Simulated,
        Ocean,
        Real,
        /// <summary>
        /// None is 4, so 3 has no name; a stored byte of 3 still casts to SlotKind without error.
        /// </summary>
        None = 4
    }

    public enum StatusLevel : int {
        None,
        Maps,
        Water,
        Power
    }

    public enum TerrainEdit : int {
        Raise,
        Lower,
        Level
    }

    public struct Story {
        public int Type;
        public int Power;
        public string Key;
    }

    /// <summary>
    /// Values are implicit, so inserting a member shifts every later code and the numbers noted
    /// beside them.
    /// </summary>
    public enum ZoneCode : byte {
        None,
        ResLight,     // 1
        ResDense,     // 2
        ComLight,     // 3
        ComDense,     // 4
        IndLight,     // 5
        IndDense,     // 6
        Military,     // 7
        Airport,      // 8
        Seaport,      // 9
        /// <summary>Never stored on a tile: "leave the zoning as it is" (None de-zones).</summary>
        Free,         // 10
        /// <summary>A farm zone the game's demo names; no zone class grows on it.</summary>
        Agriculture,  // 11
        /// <summary>Open space the game's demo names; no zone class grows on it.</summary>
        OpenSpace     // 12
    }

    /// <summary>
    /// Eight single-bit flags fill the byte, so a ninth flag needs a wider underlying type.
    /// </summary>
    [Flags]
    public enum TileFlags : byte {

        None = 0,
        Powered = 1,
        Conducts = 2,
        Piped = 4,
        Watered = 8,
        PowerMark = 16,
        Anchor = 32,
        Salt = 64,
        Connection = 128
    }

    public enum TileKind : byte {
        Empty = 0, Trees = 1, Rubble = 2, Radiation = 3, PowerLine = 4,
        /// <summary>Plain ground, zoned or not (the same code as Empty).</summary>
        Zoned = Empty,
        /// <summary>The last kind a bulldozer clears without a building to remove (the same code as Rubble).</summary>
        ResidualRubble = Rubble,

        Road = 8, Rail = 9, Highway = 10, OnRamp = 11,
        RoadRailCrossing = 12, SmallPark = 13, BigPark = 14,
        MainRoad = 15,

        MainRoadRailCrossing = 16,
        /// <summary>The last road piece; every kind up to it is plain ground or network.</summary>
        Roundabout = 17,
        /// <summary>Ground and network kinds the game's views name; the simulation makes none of them.</summary>
        Bush = 18, Dirt = 19, Shore = 20, Sidewalk = 21, Pipe = 22, Pipe2 = 23, Pipe3 = 24, WaterPipe = 25,
        Pond = 26, Parking = 27, Bulldoze = 28, PowerplineBridge = 29,
        PowerlineMotorwayOverpass = 30, PowerlineRailTunnel = 31, PedWide = 32, PedNarrow = 33, PermForest = 34,

        Developed = 112,
        /// <summary>
        /// This shares 112 with Developed, so the two can't be told apart at run time and one
        /// switch can't list both.
        /// </summary>
        ZoneBuilding = 112, // alias for Developed
        /// <summary>Every kind from here upward is a building (aliases of Developed).</summary>
        Residential = 112, DetailBase = 112,
        Church = 113, PowerPlant = 114, Civic = 115,
        WaterPump = 116, WaterTower = 117, WaterTreatment = 118,
        Desalination = 119, BusDepot = 120, RailDepot = 121,
        SubwayStation = 122, SubwayRailJunction = 123, PoliceStation = 124,
        FireStation = 125, Hospital = 126, Prison = 127,
        School = 128, College = 129, Library = 130, Museum = 131,
        Zoo = 132, Stadium = 133, Marina = 134, Substation = 135,
        MayorHouse = 136, CityHall = 137, Statue = 138,
        Dome = 139, Arcology = 140,
        AirportPart = 141,
        SeaportPart = 142,
        MilitaryPart = 143,
        /// <summary>Buildings the game's views name; the simulation places none of them.</summary>
        Reservoir = 144, CargoTerminal = 145, Demolition = 146, Market = 147, Goto = 148, Gas = 149
    }

    public enum UnitKind : int { Fire, Police, Military }

    public enum ZoneRefusal : int { None, Steep, Water, InTheWay, Edge }

}
