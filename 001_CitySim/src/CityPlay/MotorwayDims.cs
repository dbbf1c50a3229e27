namespace CitySim.CityPlay
{
    /// <summary>
    /// Motorway dimensions, read from the motorway.* game data. Values given
    /// in metres are scaled by <see cref="M"/> into model units; values given
    /// in centimetres are scaled by 0.01 × <see cref="M"/>.
    /// </summary>
    public static class MotorwayDims
    {
        /// <summary>
        /// Metres per model unit: 1 / 0.0625 = 16, so one model unit is 16 m.
        /// </summary>
        public const float M = 0.0625f;

        // ---- Cross-section ----

        /// <summary>Half width of the central reservation.</summary>
        public static float ResHalf;
        public static float HardStrip;
        public static float LaneW;
        public static float Shoulder;

        public static float Kerb;
        public static float VergeBarrier;
        public static float EdgeLine;
        public static float LaneLine;
        public static float Dash;
        public static float DashPeriod;
        public static float PostSpacing;
        public static float MouthHalf;
        public static float MouthDepth;
        public static int Lanes;
        /// <summary>Outer edge of the shoulder (distance from the centre).</summary>
        public static float Rout;
        public static float KerbOut;
        /// <summary>Offset of the verge barrier, clamped near the tile edge.</summary>
        public static float BarrierR;
        public static float Core;
        /// <summary>Lane area edges: inner at the hard strip, outer at the shoulder.</summary>
        public static float LaneEdgeOuter;
        public static float LaneEdgeInner;

        // ---- Barrier components ----

        public static float RailBottom;
        public static float RailTop;
        public static float RailWidth;
        public static float PostSize;
        public static float Parapet;
        public static float ParapetWidth;

        // ---- Heights ----

        public static float HVerge;
        public static float HTarmac;
        public static float HKerb;

        // ---- Deck geometry ----

        public static float DeckClearance;
        public static float DeckThickness;
        /// <summary>Deck ramp length, in tiles
        /// (motorway.deck.ramp_tiles).</summary>
        public static int DeckRampTiles;
        public static float PierSize;
        /// <summary>
        /// Geometry revision: bumped whenever the geometry signature built in
        /// Load() changes; MotorwayShape and MotorwayNet caches are cleared then.
        /// </summary>
        public static int Version;

        // ---- Lighting ----

        public static float LightSpacing;
        public static float ColumnH;
        public static float ColBase;
        public static float ColTop;
        public static float ArmLen;
        public static float ArmRise;
        public static float HeadLen;
        public static float HeadW;
        public static float MastH;
        public static float MastRing;
        public static float PoolR;
        public static float MastPoolR;
        /// <summary>Lamp heads per high mast (motorway.lighting.mast_heads).</summary>
        public static int MastHeads;

        // ---- Gantries / signs ----

        /// <summary>Motorway pieces per gantry (motorway.gantry.every_pieces).</summary>
        public static int GantryEvery;
        public static float GantryClear;
        public static float GBoardW;
        public static float GBoardH;
        public static float GLeg;
        public static float GBeam;
        public static float GLegOff;
        /// <summary>Whether gantries carry approach signs
        /// (motorway.gantry.approach_signs).</summary>
        public static bool GantryApproach;

        public static float SPole;
        public static float SBoardW;
        public static float SBoardH;
        public static float SBottom;
        public static float STextRange;
        public static float STextH;

        // ---- Sign destinations ----

        /// <summary>motorway.signs.destinations, loaded with the geometry.</summary>
        public static string[] Destinations = new string[0];

        /// <summary>Geometry signature from the last Load.</summary>
        private static string s_sig;

        // ---- Load (all motorway.* road geometry) ----

        public static void Load(CitySim.Simulation.Core.GameData d)
        {
            // This prefixes "motorway." to the key. Integer and boolean entries are read with
            // their full key instead.
            float V(string k) => (float)d.Number("motorway." + k);

            ResHalf = V("reservation_half_m") * M;
            HardStrip = V("hard_strip_m") * M;
            LaneW = V("lane_m") * M;
            Lanes = d.Int("motorway.lanes");
            Shoulder = V("shoulder_m") * M;
            Kerb = V("kerb_m") * M;
            VergeBarrier = V("verge_barrier_m") * M;
            EdgeLine = V("edge_line_m") * M;
            LaneLine = V("lane_line_m") * M;
            Dash = V("dash_m") * M;
            DashPeriod = V("dash_period_m") * M;
            PostSpacing = V("post_spacing_m") * M;
            MouthHalf = V("slip_mouth_half_m") * M;
            MouthDepth = V("slip_mouth_depth_m") * M;

            // Every term must already be scaled by M before this sum. Move these derived values
            // only after all their inputs are read.
            Rout = ResHalf + HardStrip + Lanes * LaneW + Shoulder;
            KerbOut = Rout + Kerb;
            // The barrier sits outside the shoulder, clamped near the tile edge.
            BarrierR = UnityEngine.Mathf.Min(Rout + VergeBarrier, 0.97f);
            Core = Rout;
            LaneEdgeInner = ResHalf + HardStrip;
            // This equals ResHalf + HardStrip + Lanes × LaneW. With zero lanes it equals
            // LaneEdgeInner.
            LaneEdgeOuter = Rout - Shoulder;

            // barrier.* is centimetres; convert to model units here.
            const float Cm = 0.01f * M;
            RailBottom = V("barrier.rail_bottom_cm") * Cm;
            RailTop = V("barrier.rail_top_cm") * Cm;
            RailWidth = V("barrier.rail_width_cm") * Cm;
            PostSize = V("barrier.post_cm") * Cm;
            Parapet = V("barrier.parapet_cm") * Cm;
            ParapetWidth = V("barrier.parapet_width_cm") * Cm;

            // height.* is centimetres; convert to model units here.
            HVerge = V("height.verge_cm") * Cm;
            HTarmac = V("height.tarmac_cm") * Cm;
            HKerb = V("height.kerb_cm") * Cm;

            // Deck geometry.
            DeckClearance = V("deck.clearance_m") * M;
            DeckThickness = V("deck.thickness_m") * M;
            // Integer counts such as this one, MastHeads and GantryEvery are read as they stand
            // and are never scaled.
            DeckRampTiles = d.Int("motorway.deck.ramp_tiles");
            PierSize = V("deck.pier_m") * M;

            // Lighting geometry.
            LightSpacing = V("lighting.spacing_m") * M;
            ColumnH = V("lighting.column_height_m") * M;
            ColBase = V("lighting.column_base_cm") * Cm;
            ColTop = V("lighting.column_top_cm") * Cm;
            ArmLen = V("lighting.arm_m") * M;
            ArmRise = V("lighting.arm_rise_m") * M;
            HeadLen = V("lighting.head_length_m") * M;
            HeadW = V("lighting.head_width_cm") * Cm;
            MastH = V("lighting.mast_height_m") * M;
            MastHeads = d.Int("motorway.lighting.mast_heads");
            MastRing = V("lighting.mast_ring_m") * M;
            PoolR = V("lighting.pool_radius_m") * M;
            MastPoolR = V("lighting.mast_pool_radius_m") * M;

            // Gantries / signs.
            GantryEvery = d.Int("motorway.gantry.every_pieces");
            GantryClear = V("gantry.clearance_m") * M;
            GBoardW = V("gantry.board_w_m") * M;
            GBoardH = V("gantry.board_h_m") * M;
            GLeg = V("gantry.leg_cm") * Cm;
            GBeam = V("gantry.beam_cm") * Cm;
            GLegOff = V("gantry.leg_offset_m") * M;
            GantryApproach = d.Bool("motorway.gantry.approach_signs");
            SPole = V("signs.pole_cm") * Cm;
            SBoardW = V("signs.board_w_m") * M;
            SBoardH = V("signs.board_h_m") * M;
            SBottom = V("signs.board_bottom_m") * M;
            // This is a range in tiles, so it is not scaled by M.
            STextRange = V("signs.text_range_tiles");
            STextH = V("signs.text_height_m") * M;

            int count = d.Int("motorway.signs.destinations.length");
            // This assigns a new array rather than refilling the old one, so a reference taken
            // before Load keeps the old names. A count of zero gives an empty array.
            Destinations = new string[count];
            for (int i = 0; i < count; i++)
                Destinations[i] = d.String("motorway.signs.destinations." + i);

            // Bump the geometry revision when any layout-affecting value
            // changed since the last Load.
            string sig = Rout + "," + Lanes + "," + LaneW + "," + MouthHalf + "," + MouthDepth
                + "," + Kerb + "," + Dash + "," + DashPeriod + "," + PostSpacing
                + "," + ResHalf + "," + HardStrip + "," + Shoulder + "," + VergeBarrier
                + "," + EdgeLine + "," + LaneLine + "," + LightSpacing + "," + ColumnH
                + "," + ArmLen + "," + MastH + "," + GantryEvery + "," + GantryClear
                + "," + GBoardW + "," + SBoardW + "," + string.Join("/", Destinations);
            // The signature starts out null, so the first Load always bumps Version and clears
            // both caches. Only the values joined into the signature trigger a rebuild; the
            // heights, barrier parts and deck sizes are not part of it.
            if (sig != s_sig)
            {
                s_sig = sig;
                Version++;
                // Drop cached meshes so they are rebuilt with the new geometry.
                MotorwayShape.ClearCache();
                MotorwayNet.ClearCache();
            }
        }
    }
}
