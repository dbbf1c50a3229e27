/*
 * Derives residential house models from the map and a city seed. IsHouse picks the tiles. SpecFor
 * gives each one a tier bucketed from its variant, a seed from 1 to SeedRange, and a facing toward
 * an adjacent road. WindowMask draws lit window groups from a second hash stream, so they stay
 * independent of the seed.
 */
namespace CitySim.Buildings
{
    using CitySim.Simulation.Cities;

    /// Shared eligibility and deterministic geometry for the residential-house
    /// models. A pure function of the map: same map -> same models. The seeds are
    /// per (city, tile); the orientation is derived (cardinal toward an adjacent
    /// road), so it is recomputed rather than stored.
    public static class HouseModels
    {
        public const float ReferenceSeed = 0f;
        public const int SeedRange = 1000;
        public const int LitPercent = 70;

        /// <summary>
        /// A tile qualifies only if it is a level-1 anchor that is not abandoned and is residential
        /// in both kind and zone class.
        /// </summary>
        public static bool IsHouse(CityMap m, int i) =>
            m.Kind[i] == TileKind.Residential
            && m.IsAnchor(i)
            && m.Level[i] == 1
            && m.State[i] != BuildingState.Abandoned
            && CitySim.Simulation.Cities.Zones.ClassOf(m.Zone[i]) == ZoneClass.Residential;

        public static Spec SpecFor(CityMap m, ulong citySeed, int x, int y, int perTier, int tiers)
        {
            int tile = y * m.Size + x;
            var spec = new Spec
            {
                Tier = TierOf(m.Variant[tile], perTier, tiers),
                Seed = BoardsSeed(citySeed, tile),
            };
            spec.YawSteps = Facing(Road(m, x, y + 1), Road(m, x - 1, y), Road(m, x, y - 1), Road(m, x + 1, y));
            return spec;
        }

        /// <summary>
        /// Out-of-bounds neighbours count as no road, so edge tiles never index outside the map.
        /// </summary>
        private static bool Road(CityMap m, int x, int y) =>
            m.InBounds(x, y) && m.IsRoadLike(y * m.Size + x);

        /// <summary>
        /// For example, variant 7 with perTier 3 and tiers 2 gives 7/3 = 2, which is clamped to 1.
        /// A perTier of zero or less always gives tier 0.
        /// </summary>
        public static int TierOf(int variant, int perTier, int tiers)
        {
            if (perTier <= 0)
                return 0;
            int tier = variant / perTier;
            if (tier < 0)
                return 0;
            return tier < tiers ? tier : tiers - 1;
        }

        /// <summary>
        /// South is checked first, so roads to the south and east give 2. With no road at all it
        /// also returns 2.
        /// </summary>
        public static int Facing(bool roadSouth, bool roadWest, bool roadNorth, bool roadEast)
        {
            if (roadSouth) return 2;
            if (roadWest)  return 3;
            if (roadNorth) return 0;
            if (roadEast)  return 1;
            return 2;
        }

        /// <summary>
        /// Adding 1 to the tile keeps tile 0 from dropping out of the product. The stream value
        /// separates the boards seed (1) from the window draw (2).
        /// </summary>
        private static ulong Mix(ulong city, int tile, ulong stream)
        {
            ulong z = city + 11400714819323198485UL * ((ulong)(uint)tile + 1UL) + stream * 15485907386658061715UL;
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// The modulo gives 0 to 999, so seeds run from 1 to SeedRange.
        /// </summary>
        public static float BoardsSeed(ulong citySeed, int tile) =>
            1 + (int)(Mix(citySeed, tile, 1UL) % (ulong)SeedRange);

        public static int WindowMask(ulong citySeed, int tile, int usedGroups)
        {
            ulong state = Mix(citySeed, tile, 2UL);
            int mask = 0;
            for (int g = 0; g < 16; g++)
            {
                if (((usedGroups >> g) & 1) == 0)
                    continue;
                state = (state ^ (state >> 30)) * 13787848793156543929UL + 11400714819323198485UL;
                if ((int)((state >> 33) % 100UL) < LitPercent)
                    mask |= 1 << g;
            }
            // If nothing is lit, the lowest used group is kept, so 0b1100 gives 0b0100. A
            // usedGroups of 0 still returns 0.
            if (mask == 0)
                mask = usedGroups & -usedGroups;
            return mask;
        }

        public struct Spec
        {
            public int Tier;
            public int YawSteps;
            public float Seed;
        }
    }
}
