/*
 * Maps simulation tile kinds, zone codes and building levels to display colours, two-letter codes
 * and render heights for the overhead city view. Every colour passes through C, which converts the
 * authored sRGB values to linear, so switch results and static fields all share one colour space.
 * Shade and Mix derive variants from those base colours. Ramp builds a four-segment heat-map
 * gradient and RampGood runs it backwards. The static readonly colours are computed once, when the
 * type is first used.
 */
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>
    /// Colours for the overhead city. Distinct hues for each zone density so you can read the
    /// layout; buildings darken with level.
    /// </summary>
    public static class CityPalette
    {
        /// <summary>sRGB source colours as authored, converted to linear once (project working space).</summary>
        public static Color C(float r, float g, float b, float a = 1f)
        {
            // Alpha is set again after the conversion, so the caller's alpha stands exactly as
            // given and only red, green and blue are converted.
            Color c = new Color(r, g, b, a).linear;
            c.a = a;
            return c;
        }
        /// <summary>
        /// Scales only the colour channels and keeps alpha. There is no clamp, so a k above 1
        /// brightens and a k below 1 darkens.
        /// </summary>
        public static Color Shade(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);
        public static Color Mix(Color a, Color b, float t) => Color.Lerp(a, b, t);

        /// <summary>The tint of a zoned lot.</summary>
        public static Color ZoneTint(ZoneCode z)
        {
            // Each dense zone uses a darker, stronger shade of its light zone's hue, so density
            // reads at a glance. Any zone code not listed here, including an unset one, falls to
            // mid grey.
            switch (z)
            {
                case ZoneCode.ResLight: return C(0.55f, 0.82f, 0.50f);
                case ZoneCode.ResDense: return C(0.30f, 0.68f, 0.32f);
                case ZoneCode.ComLight: return C(0.52f, 0.70f, 0.95f);
                case ZoneCode.ComDense: return C(0.26f, 0.48f, 0.88f);
                case ZoneCode.IndLight: return C(0.95f, 0.86f, 0.45f);
                case ZoneCode.IndDense: return C(0.88f, 0.70f, 0.20f);
                case ZoneCode.Agriculture: return C(0.45f, 0.50f, 0.36f);
                case ZoneCode.Airport: return C(0.70f, 0.74f, 0.80f);
                case ZoneCode.Seaport: return C(0.40f, 0.62f, 0.72f);
                default: return C(0.50f, 0.50f, 0.50f);
            }
        }

        /// <summary>Building colour for a lot of this class and level.</summary>
        public static Color ZoneBuilding(ZoneClass cls, int level)
        {
            // Each level darkens the building by 0.09 more, and the +0.1 below is added on top.
            // Level 1 gives a factor of 0.88, level 3 gives 0.70.
            float f = 0.78f - 0.09f * (level - 1);
            switch (cls)
            {
                case ZoneClass.Residential: return Shade(C(0.60f, 0.86f, 0.55f), f + 0.1f);
                case ZoneClass.Commercial: return Shade(C(0.55f, 0.72f, 0.98f), f + 0.1f);
                // Every class other than Residential and Commercial, industry included, takes the
                // yellow here.
                default: return Shade(C(0.98f, 0.86f, 0.42f), f + 0.1f);
            }
        }

        /// <summary>Display colour + short code for a solid tile or utility piece.</summary>
        public static void Info(TileKind k, out Color colour, out string code)
        {
            // Kinds not listed, such as zoned Developed lots, parks and roads' neighbours, get
            // grey and "??". Callers wanting real colours for those must handle them before
            // calling.
            switch (k)
            {
                case TileKind.CityHall: colour = C(0.82f, 0.80f, 0.72f); code = "CH"; break;
                case TileKind.PowerPlant: colour = C(0.35f, 0.38f, 0.46f); code = "PP"; break;
                case TileKind.WaterPipe: colour = C(0.30f, 0.60f, 0.85f); code = "WP"; break;
                case TileKind.WaterTower: colour = C(0.35f, 0.66f, 0.90f); code = "WT"; break;
                case TileKind.WaterTreatment: colour = C(0.25f, 0.52f, 0.72f); code = "WX"; break;
                case TileKind.Desalination: colour = C(0.22f, 0.56f, 0.76f); code = "WD"; break;
                case TileKind.Pond: colour = C(0.30f, 0.64f, 0.62f); code = "BD"; break;
                case TileKind.Road: colour = C(0.50f, 0.40f, 0.30f); code = "RD"; break;
                case TileKind.PoliceStation: colour = C(0.30f, 0.44f, 0.86f); code = "PO"; break;
                case TileKind.FireStation: colour = C(0.86f, 0.30f, 0.26f); code = "FS"; break;
                case TileKind.Hospital: colour = C(0.92f, 0.62f, 0.68f); code = "HO"; break;
                case TileKind.Prison: colour = C(0.45f, 0.45f, 0.50f); code = "PR"; break;
                case TileKind.School: colour = C(0.92f, 0.66f, 0.30f); code = "SC"; break;
                case TileKind.College: colour = C(0.82f, 0.52f, 0.24f); code = "CO"; break;
                case TileKind.Library: colour = C(0.66f, 0.50f, 0.36f); code = "LI"; break;
                case TileKind.Museum: colour = C(0.62f, 0.54f, 0.70f); code = "MU"; break;
                case TileKind.Zoo: colour = C(0.42f, 0.70f, 0.40f); code = "ZO"; break;
                case TileKind.Stadium: colour = C(0.74f, 0.74f, 0.50f); code = "ST"; break;
                case TileKind.Marina: colour = C(0.32f, 0.62f, 0.78f); code = "MA"; break;
                case TileKind.MayorHouse: colour = C(0.84f, 0.74f, 0.50f); code = "MH"; break;
                case TileKind.CargoTerminal: colour = C(0.82f, 0.78f, 0.56f); code = "CT"; break;
                case TileKind.Substation: colour = C(0.78f, 0.78f, 0.80f); code = "SU"; break;
                case TileKind.Demolition: colour = C(0.70f, 0.86f, 0.92f); code = "DM"; break;
                case TileKind.Arcology: colour = C(0.74f, 0.60f, 0.86f); code = "AR"; break;
                case TileKind.AirportPart: colour = C(0.66f, 0.70f, 0.78f); code = "AP"; break;
                case TileKind.SeaportPart: colour = C(0.40f, 0.58f, 0.70f); code = "SP"; break;
                case TileKind.MilitaryPart: colour = C(0.46f, 0.52f, 0.38f); code = "MI"; break;
                default: colour = C(0.60f, 0.60f, 0.60f); code = "??"; break;
            }
        }

        /// <summary>
        /// Render height (world units) of a solid tile. A zoned building rises with its level, a
        /// few kinds stand taller, parks lie nearly flat.
        /// </summary>
        public static float BoxHeight(TileKind k, int level, int footprint)
        {
            // Only Developed tiles grow with level: level 0 stands 0.20 high and level 3 stands
            // 0.20 + 0.48 = 0.68. Every kind without its own case gets 0.3.
            if (k == TileKind.Developed) return 0.20f + 0.16f * level;
            if (k == TileKind.PowerPlant) return 0.45f;
            if (k == TileKind.Arcology) return 1.2f;
            if (k == TileKind.SmallPark || k == TileKind.BigPark) return 0.03f;
            return 0.3f;
        }

        /// <summary>Heat-map ramp, t in [0,1]: blue to green to yellow to red.</summary>
        public static Color Ramp(float t)
        {
            // The input is clamped first, so out-of-range values pin to the end colours. The range
            // splits into four equal quarters. Each quarter starts on the previous quarter's end
            // colour, so the gradient has no jumps. For example, t = 0.6 falls in the third
            // quarter at (0.6 − 0.5) / 0.25 = 0.4, from green toward yellow.
            t = Mathf.Clamp01(t);
            if (t < 0.25f) return Color.Lerp(C(0.10f, 0.14f, 0.40f), C(0.12f, 0.50f, 0.78f), t / 0.25f);
            if (t < 0.50f) return Color.Lerp(C(0.12f, 0.50f, 0.78f), C(0.35f, 0.80f, 0.40f), (t - 0.25f) / 0.25f);
            if (t < 0.75f) return Color.Lerp(C(0.35f, 0.80f, 0.40f), C(0.98f, 0.86f, 0.25f), (t - 0.50f) / 0.25f);
            return Color.Lerp(C(0.98f, 0.86f, 0.25f), C(0.92f, 0.20f, 0.16f), (t - 0.75f) / 0.25f);
        }

        /// <summary>For the problem maps, where high means good (reversed ramp).</summary>
        public static Color RampGood(float t) => Ramp(1f - Mathf.Clamp01(t));


        // Terrain.
        public static readonly Color Road = C(0.33f, 0.34f, 0.37f);
        /// <summary>
        /// Bridge decks are lighter than their surface roads, so a crossing over water stands out
        /// from the road leading to it.
        /// </summary>
        public static readonly Color RoadBridge = C(0.55f, 0.52f, 0.46f);       // road deck over water
        public static readonly Color MainRoad = C(0.18f, 0.18f, 0.20f);
        public static readonly Color MainRoadBridge = C(0.30f, 0.28f, 0.27f);   // avenue deck over water
        public static readonly Color MainCrossing = C(0.26f, 0.24f, 0.22f);
        /// <summary>
        /// Motorways and slip roads take blue-grey tones, so they read apart from the neutral grey
        /// of ordinary roads.
        /// </summary>
        public static readonly Color Highway = C(0.20f, 0.23f, 0.34f);
        public static readonly Color RampTile = C(0.28f, 0.30f, 0.42f);
        public static readonly Color Rail = C(0.44f, 0.34f, 0.24f);
        public static readonly Color Crossing = C(0.42f, 0.38f, 0.34f);
        public static readonly Color PowerLine = C(0.96f, 0.80f, 0.20f);
        public static readonly Color Rubble = C(0.42f, 0.35f, 0.28f);
        public static readonly Color Radiation = C(0.62f, 0.25f, 0.70f);
        public static readonly Color Burning = C(1f, 0.45f, 0.08f);
        public static readonly Color Flood = C(0.20f, 0.45f, 0.85f);
        public static readonly Color Rioter = C(0.90f, 0.20f, 0.20f);
        public static readonly Color Toxic = C(0.60f, 0.80f, 0.20f);
        public static readonly Color Park = C(0.30f, 0.66f, 0.30f);
        public static readonly Color BigPark = C(0.24f, 0.58f, 0.26f);
        public static readonly Color Abandoned = C(0.30f, 0.27f, 0.25f);
        public static readonly Color Unpowered = C(0.55f, 0.18f, 0.16f);

        // Overlay / labels.
        public static readonly Color Label = C(1f, 1f, 1f);
        public static readonly Color LabelDark = C(0.08f, 0.09f, 0.12f);
        public static readonly Color Pipe = C(0.35f, 0.62f, 0.95f);
        public static readonly Color Subway = C(0.95f, 0.62f, 0.25f);
        /// <summary>
        /// Relies on the declared order of TileKind: every kind declared at or after Developed
        /// counts as a solid block, so reordering the enum changes this test.
        /// </summary>
        public static bool IsBlock(TileKind k) => k >= TileKind.Developed;
    }
}
