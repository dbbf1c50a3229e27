/*
 * Keeps a 128×128 point-filtered texture showing the whole city map from above. Init creates the
 * texture and paints it once, and Update repaints it at most every two seconds of real time.
 * Rebuild maps each display pixel to a block of map tiles and asks Colour to rate each tile in the
 * block. The tile with the highest rating gives the pixel its colour, so small features like roads
 * or buildings are not lost to the grass around them.
 */
using CitySim.Simulation.Cities;
using UnityEngine;

namespace CitySim.CityPlay
{
    /// <summary>Small top-down overview of the whole city map. Repaints every two seconds.</summary>
    public sealed class CityMinimap : MonoBehaviour
    {
        public Texture2D Tex;
        /// <summary>
        /// Null until Init runs; Update and Rebuild return early while it or its Sim is missing.
        /// </summary>
        private CityGame _g;
        private const int Px = 128;
        private readonly Color32[] _buf = new Color32[Px * Px];
        private float _next;

        public void Init(CityGame g)
        {
            _g = g;
            // Point filtering keeps the block colours sharp when the small texture is drawn
            // larger.
            Tex = new Texture2D(Px, Px, TextureFormat.RGBA32, false) { name = "CityMinimap", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            Rebuild();
        }

        private void OnDestroy()
        {
            // The texture is created in Init and owned by this component, so it is destroyed along
            // with it.
            if (Tex != null) Destroy(Tex);
        }

        private void Update()
        {
            if (_g == null || _g.Sim == null) return;
            // Unscaled time keeps the minimap refreshing while the game is paused. Because _next
            // starts at zero, the first Update after Init repaints straight away.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 2f;
            Rebuild();
        }

        /// <summary>Downsample the city: per display pixel take the highest-priority tile colour in its block.</summary>
        public void Rebuild()
        {
            if (_g == null || _g.Sim == null || _g.Sim.Map == null) return;
            CityMap m = _g.Sim.Map;
            int n = m.Size;
            // Each pixel samples its own share of the map, at least one tile: a 512-tile map gives
            // 4×4 tiles a pixel, and the whole map is covered for any size.
            for (int dy = 0; dy < Px; dy++)
            {
                for (int dx = 0; dx < Px; dx++)
                {
                    int x0 = dx * n / Px, y0 = dy * n / Px;
                    // For maps smaller than 128 tiles the block width rounds to zero and is raised
                    // to one. On a 64-tile map, pixels 0 and 1 both sample tile 0.
                    int bw = Mathf.Max(1, (dx + 1) * n / Px - x0), bh = Mathf.Max(1, (dy + 1) * n / Px - y0);
                    int bestScore = -1;
                    // Every tile scores at least 1 and each block has at least one tile, so this
                    // starting colour is always replaced.
                    Color32 col = new Color32(88, 128, 70, 255);
                    for (int yy = 0; yy < bh; yy++)
                    {
                        for (int xx = 0; xx < bw; xx++)
                        {
                            int idx = (y0 + yy) * n + x0 + xx;
                            int score;
                            Color32 c = Colour(m, idx, x0 + xx, y0 + yy, out score);
                            // A strict comparison means that on a tie the first tile in row-major
                            // order keeps the pixel.
                            if (score > bestScore) { bestScore = score; col = c; }
                        }
                    }
                    // Rows are written in reverse because texture row 0 is the bottom, so map row
                    // 0 appears at the top.
                    _buf[(Px - 1 - dy) * Px + dx] = col;
                }
            }
            Tex.SetPixels32(_buf);
            // No mipmaps are recalculated, since the texture was created without a mip chain.
            Tex.Apply(false);
        }

        /// <summary>
        /// Returns the tile's colour and sets score to its priority. The checks run in order:
        /// developed (9), services (8), trees and dirt (7), roads, pipes and sidewalks (6), zoned
        /// lots (4), water (3), permanent forest (2), and grass (1).
        /// </summary>
        private static Color32 Colour(CityMap m, int i, int x, int y, out int score)
        {
            TileKind k = m.Kind[i];
            if (k == TileKind.Developed)
            {
                score = 9;
                ZoneClass z = Zones.ClassOf(m.Zone[i]);
                // Rubble still scores 9, so a destroyed building outranks everything else around
                // it.
                if (m.State[i] == BuildingState.Rubble)
                    return new Color32(70, 64, 60, 255);          // rubble grey
                switch (z)
                {
                    case ZoneClass.Residential: return new Color32(70, 130, 240, 255);   // blue
                    case ZoneClass.Commercial: return new Color32(70, 190, 80, 255);    // green
                    default: return new Color32(235, 195, 50, 255);  // industrial yellow
                }
            }
            // Relies on enum order: any kind declared after Developed counts as a service
            // building.
            if (k >= TileKind.Developed)                            // service buildings
            {
                score = 8;
                if (k == TileKind.Hospital) return new Color32(120, 140, 170, 255);
                return new Color32(230, 230, 235, 255);            // service glass / fallback
            }
            switch (k)
            {
                case TileKind.Trees: case TileKind.Bush:
                    score = 7; return new Color32(40, 150, 60, 255);
                case TileKind.Dirt:
                    score = 7; return new Color32(60, 70, 110, 255);   // bare water-basin dirt
                case TileKind.Road: case TileKind.MainRoad:
                    score = 6; return new Color32(30, 31, 36, 255);    // asphalt
                case TileKind.Pipe: case TileKind.Pipe2: case TileKind.Pipe3:
                    score = 6; return new Color32(58, 60, 68, 255);    // pipe rim
                case TileKind.Sidewalk:
                    score = 6; return new Color32(120, 90, 60, 255);   // sidewalk
                default: break;
            }
            if ((byte)m.Zone[i] != 0)                             // flat zoned lot
            {
                score = 4;
                switch (Zones.ClassOf(m.Zone[i]))
                {
                    case ZoneClass.Residential: return new Color32(140, 175, 235, 255);
                    case ZoneClass.Commercial: return new Color32(140, 200, 130, 255);
                    default: return new Color32(235, 215, 140, 255);
                }
            }
            if (!m.IsLand(x, y))
            {
                score = 3;
                return m.IsSalt(i) ? new Color32(30, 70, 130, 255) : new Color32(46, 100, 150, 255);
            }
            if (k == TileKind.PermForest) { score = 2; return new Color32(48, 100, 52, 255); }
            // Shore is only reached after the zone and water checks, so a zoned or non-land shore
            // tile scores 4 or 3 rather than 5.
            if (k == TileKind.Shore) { score = 5; return new Color32(240, 200, 50, 255); }
            score = 1; return new Color32(98, 132, 78, 255);       // grass
        }
    }
}
