/*
 * Plain data types for transit: what lies under a tile, stop kinds and their states, line
 * categories, trip kinds, and a struct holding timing, point, route, fare and order fields in A
 * and B sets; none of them has behavior.
 */
using CitySim.Simulation.Cities;

namespace CitySim.Simulation.Cities {
    public enum Underground : byte {
        None,
        Pipe,
        Subway,
        PipeSubwayCrossing,
        SubwayStation,
        /// <summary>
        /// Nothing has the same value as None, so both names compare equal to zero.
        /// </summary>
        Nothing = None
    }

    public enum StopKind : byte {
        BusStop, RailStation, SubwayStation
    }

    public enum StopState : byte {
        Working, NoDepotInRange, NoRoute, NoBus, NoLine
    }

    public enum TransitLine : int {
        Roads, Highways, Bridges, Rail, Subway, Tunnels
    }

    public struct TransitOption {
        public bool Valid;
        public long Ms, RealMs;
        public int PointA1, PointA2, RouteA;
        public int PointB1, PointB2, RouteB;
        public int FareA, FareB;
        public int OrderA1, OrderA2, OrderB1, OrderB2;
    }

    public enum TripKind : byte { WorkOut, WorkBack, Shop, Delivery }

}
