using System.Text;
using CitySim.Simulation.Cities;
using CitySim.Simulation.Core;
using UnityEngine;

namespace CitySim.Buildings
{
    /// <summary>
    /// Detection, catalogue placement, level-up step, window choice. Dwelling
    /// towers are Lowrise Apartments level 2 and Highrise Apartments level 3
    /// with the 2x2 footprint.
    /// </summary>
    public static class ApartmentModels
    {
        /// <summary>A dwelling tower's home is a 2x2 tile block.</summary>
        public const int Footprint = 2;
        /// <summary>3 tiers x 2 levels.</summary>
        public const int Designs = 6;

        /// <summary>
        /// Dwellings: the Lowrise (2) or Highrise (3) Apartments built block of
        /// the 2x2 footprint. Every other tile, including an abandoned one,
        /// keeps the existing route.
        /// </summary>
        public static bool IsApartment(CityMap m, int i)
        {
            // Only the anchor tile qualifies, so each 2x2 block counts as one tower. Abandoned
            // towers fall back to the existing route.
            int lv = m.Level[i];
            return m.Kind[i] == TileKind.Developed && m.IsAnchor(i)
                && (lv == 2 || lv == 3)
                && m.Footprint[i] == Footprint
                && m.State[i] != BuildingState.Abandoned
                && Zones.ClassOf(m.Zone[i]) == ZoneClass.Residential;
        }

        /// <summary>
        /// The tier step as a catalogue design: designs 0..2 for the lowrise
        /// level, 3..5 for the highrise level.
        /// </summary>
        public static int DesignOf(int level, int tier)
        {
            // Tier is clamped to 0..2, and level 3 or more adds 3. Level 3 tier 1 gives 4, and
            // level 2 tier 7 gives 2.
            return (level >= 3 ? 3 : 0) + (tier < 0 ? 0 : tier > 2 ? 2 : tier);
        }

        /// <summary>The catalogue navigation for the tower's anchor tile;
        /// the whole 2x2 block turns as one tower.</summary>
        public static Spec SpecFor(CityMap m, ulong citySeed, int x, int y, int perTier, int tiers)
        {
            int i = y * m.Size + x;
            // Any level below 3 is treated as the lowrise level 2.
            int level = m.Level[i] >= 3 ? 3 : 2;
            var spec = new Spec { Level = level, Tier = HouseModels.TierOf(m.Variant[i], perTier, tiers) };
            spec.Seed = HouseModels.BoardsSeed(citySeed, i);
            spec.Design = DesignOf(level, spec.Tier);
            spec.YawSteps = FacingSteps(m, x, y);
            return spec;
        }

        /// <summary>
        /// Their facing, from the roads along the four sides of the block.
        /// </summary>
        public static int FacingSteps(CityMap m, int ax, int ay, int fp)
        {
            // The anchor is the block's south-west tile, and the block spans rows baseY..ay and
            // columns ax..ax+fp-1. With ay = 10 and fp = 2 it covers rows 9-10, so south is row 11
            // and north is row 8.
            int baseY = ay - fp + 1;
            bool s = false, n = false, w = false, e = false;
            for (int dx = 0; dx < fp; dx++)
            {
                // One road tile anywhere along a side is enough for that side. HouseModels.Facing
                // takes the sides in s, w, n, e order.
                s |= Road(m, ax + dx, ay + 1);
                n |= Road(m, ax + dx, baseY - 1);
                w |= Road(m, ax - 1, baseY + dx);
                e |= Road(m, ax + fp, baseY + dx);
            }
            return HouseModels.Facing(s, w, n, e);
        }

        private static bool Road(CityMap m, int x, int y)
        {
            // Off-map neighbours count as no road. InBounds runs first, so no index is computed
            // for them.
            return m.InBounds(x, y) && m.IsRoadLike(y * m.Size + x);
        }

        public static int FacingSteps(CityMap m, int ax, int ay)
        {
            return FacingSteps(m, ax, ay, Footprint);
        }

        private static ulong Mix(ulong city, int tile, ulong stream)
        {
            // Adding 1 to the tile keeps tile 0 from dropping out of the product. The stream keeps
            // separate draws for the same building apart; windows use 2.
            ulong v = city + 0x9E3779B97F4A7C15UL * ((uint)tile + 1UL) + stream * 0xD6E8FEB86659FD93UL;
            v = (v ^ (v >> 30)) * 0xBF58476D1CE4E5B9UL;
            v = (v ^ (v >> 27)) * 0x94D049BB133111EBUL;
            return v ^ (v >> 31);
        }

        /// <summary>
        /// The varied night mode's window choice: a fraction of the 16 window
        /// groups stays dark instead of every glazed room glowing at once.
        /// Seeded per building, so the city does not blink when the player pans
        /// away and back; at least one group stays lit, and 100 % returns every
        /// group.
        /// </summary>
        public static int WindowMask(ulong citySeed, int tile, int usedGroups, int litPercent)
        {
            // At 100 % no draws are made and the used groups come back unchanged.
            if (litPercent >= 100) return usedGroups;
            ulong v = Mix(citySeed, tile, 2);
            int mask = 0;
            for (int g = 0; g < 16; g++)
            {
                // Unused groups skip the draw, so each group's outcome depends on how many used
                // groups lie below it. Changing usedGroups reshuffles the higher groups.
                if ((usedGroups & (1 << g)) == 0) continue;
                v = (v ^ (v >> 30)) * 0xBF58476D1CE4E5B9UL + 0x9E3779B97F4A7C15UL;
                // Bits 33 and up, taken mod 100, give a roll of 0..99. A roll below litPercent
                // lights the group, so 70 lights about 70 % of the groups.
                if ((int)((v >> 33) % 100UL) < litPercent) mask |= 1 << g;
            }
            // x & -x keeps only the lowest set bit, so 0b1100 gives 0b0100. With usedGroups 0 the
            // mask stays 0.
            if (mask == 0) mask = usedGroups & -usedGroups; // always one lit (the lowest)
            return mask;
        }

        public struct Spec
        {
            public int Level;
            public int Tier;
            public int Design;
            public int YawSteps;
            public float Seed;
        }
    }

    /// <summary>What the ground under a grown apartment's 2x2 block is: a laid
    /// level pad, naturally level ground, ground left as it is under the
    /// original's rule, or ground that is not level. <see cref="Verdict"/> is
    /// the line everything prints; <see cref="Json"/> gives the details.
    /// </summary>
    public sealed class ApartmentPadState
    {
        /// <summary>The verdicts.</summary>
        public const string LevelPad =
            "R-74a pad: natural ground was not level, now all 16 corners are one level";
        public const string NaturalLevel = "no pad: natural ground already one level";
        public const string OriginalRule =
            "no pad: ground meets the original's rule as it is (each tile within one level, "
            + "all on one land level), left as the island has it";
        public const string NotLevel =
            "no pad: ground is not level and the growth rule would still lay or refuse one now "
            + "(not grown under R-74a)";

        public int Ax, Ay, Min, Max, NaturalMin, NaturalMax, SharedAtLevel, GradedTiles, CornersMoved;
        public bool NaturalIsLevel, PlanOk;
        public int Level = -1, PlanLevel;
        public int[] NaturalShared = new int[9];
        public int[] CurrentShared = new int[9];
        public string Verdict;

        /// <summary>True when the verdict is a laid level pad.</summary>
        public bool OnPad { get { return Verdict == LevelPad; } }

        /// <param name="pristine">The terrain before its land features were
        /// applied, or null (a synthetic test map) — then the natural half of the
        /// verdict is left out, stated as such.</param>
        public static ApartmentPadState Classify(CityMap m, GameData d, CityMap pristine, int ax, int ay)
        {
            // Without pristine, the natural range keeps these int.MaxValue/int.MinValue starting
            // values, and Json prints them as they are.
            var s = new ApartmentPadState { Ax = ax, Ay = ay, Min = int.MaxValue, Max = int.MinValue,
                NaturalMin = int.MaxValue, NaturalMax = int.MinValue };
            // Corner 0 of the anchor tile is the reference every other corner is compared with.
            int shared = m.CornerAt(ax, ay, 0);
            bool sharedAll = true;
            for (int dy = 0; dy < ApartmentModels.Footprint; dy++)
                for (int dx = 0; dx < ApartmentModels.Footprint; dx++)
                {
                    // The block extends toward smaller y from the anchor, as in FacingSteps. Four
                    // tiles with four corners each make the 16 corners; a vertex shared by tiles
                    // is counted once per tile.
                    int x = ax + dx, y = ay - dy;
                    if (m.IsGraded(x, y)) s.GradedTiles++;
                    for (int c = 0; c < 4; c++)
                    {
                        int h = m.CornerAt(x, y, c);
                        if (h != shared) sharedAll = false;
                        if (h < s.Min) s.Min = h;
                        if (h > s.Max) s.Max = h;
                        if (pristine != null)
                        {
                            int n = pristine.CornerAt(x, y, c);
                            if (n < s.NaturalMin) s.NaturalMin = n;
                            if (n > s.NaturalMax) s.NaturalMax = n;
                            if (n != h) s.CornersMoved++;
                        }
                    }
                }
            // -1 means the 16 corners are not all one level.
            s.Level = sharedAll ? shared : -1;
            s.NaturalIsLevel = pristine != null && s.NaturalMin == s.NaturalMax;
            int k = 0;
            for (int dy = 0; dy < 3; dy++)
                for (int dx = 0; dx < 3; dx++)
                {
                    // The 3 x 3 vertices: columns ax..ax+2, rows ay-1..ay+1.
                    int vx = ax + dx, vy = ay - 1 + dy;
                    s.CurrentShared[k] = m.Corner(vx, vy);
                    s.NaturalShared[k] = pristine != null ? pristine.Corner(vx, vy) : -1;
                    // Stays 0 unless all 16 tile corners are one level.
                    if (sharedAll && s.CurrentShared[k] == shared) s.SharedAtLevel++;
                    k++;
                }
            var plan = Grading.PlanGrownPad(m, d, ax, ay, ApartmentModels.Footprint);
            s.PlanOk = plan.Ok;
            // -2 marks a refused plan. An accepted plan at -1 means no pad is needed, as Json
            // prints it.
            s.PlanLevel = plan.Ok ? plan.Level : -2;
            bool stillRefused = plan.Ok && plan.Level < 0;
            // Without pristine ground, a level block gets a text matching no constant, so OnPad is
            // false. A block that is not level gets OriginalRule only when the plan is accepted
            // with a negative level.
            s.Verdict = sharedAll ? (pristine == null ? "level (natural ground not given)" : (s.NaturalIsLevel ? NaturalLevel : LevelPad))
                : (stillRefused ? OriginalRule : NotLevel);
            return s;
        }

        public string Json()
        {
            return new StringBuilder("{ \"verdict\": \"" + Verdict + "\", "
                + "\"on_r74a_pad\": " + (OnPad ? "true" : "false") + ", "
                + "\"all_16_tile_corners_one_level\": " + (Level >= 0 ? "true" : "false") + ", \"level\": " + Level + ", "
                + "\"corner_range_now_levels\": [" + Min + "," + Max + "], "
                + "\"natural_corner_range_levels\": [" + NaturalMin + "," + NaturalMax + "], "
                + "\"natural_level\": " + (NaturalIsLevel ? "true" : "false") + ", "
                + "\"shared_corners_at_level_of_9\": " + SharedAtLevel + ", "
                + "\"tile_corners_moved_from_natural_of_16\": " + CornersMoved + ", "
                + "\"graded_tile_flag_tiles_of_4\": " + GradedTiles + ", "
                + "\"plan_grown_pad_now\": \"" + (PlanLevel == -2 ? "refused (too steep)"
                    : (PlanLevel == -1 ? "ok, already meets the rule (no pad needed)" : "ok, would lay a pad at level " + PlanLevel)) + "\" }").ToString();
        }
    }
}
