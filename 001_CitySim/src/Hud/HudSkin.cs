using System.Collections.Generic;
using UnityEngine;

namespace CitySim.Hud
{
    /// <summary>Loads the UI art (banners/buttons/wells/icons + slice metadata written
    /// by art/ui/hud/export.py). Pieces draw at their authored sizes; the 9-slice panels
    /// keep corner pixels at their size by scaling the corner bands to on-screen
    /// size and sampling UVs in source texels.</summary>
    public static class HudSkin
    {
        /// <summary>
        /// HudSettings centres the panel vertically against this height.
        /// </summary>
        public const float DesignHeight = 900f;

        [System.Serializable]
        public class Piece
        {
            public string file, name, group;
            /// <summary>
            /// Source rects are top-down; Nine flips v because texture coordinates run bottom-up.
            /// </summary>
            public float x, y, w, h;      // source rect, top-down top-left origin (pixels)
            public float scale;
            public float border, border_x, height;  // slice insets in pixels
            public float pad_x, pad_y;           // well: halo beyond the inner rect
            public int row_count;
            public Box pane;                  // frame content regions (top-down source px)
            public Pt title;
            public RowSpec rows;
            public Tile button_tile;
        }

        [System.Serializable] public class Box { public float x, y, w, h; }
        [System.Serializable] public class Pt { public float x, y; }
        [System.Serializable]
        public class RowSpec
        {
            public float first_top, pitch, height, left, right, icon_cx, icon_size, text_x, cost_right;
        }
        [System.Serializable] public class Tile { public float top, bottom, center_x; }
        [System.Serializable] public class RailSpec
        {
            public float left, width, top, first_button_top, button, pitch, separator_y;
        }
        [System.Serializable] public class BlockSpec { public float left, top, size; }
        [System.Serializable] public class BarSpec { public float top, height, right_margin; }
        [System.Serializable] public class ContentSpec
        {
            public float bar_y, name_x, name_dy, date_dy,
                first_stat_dx, stat_label_dy, stat_value_dy, stat_gap,
                notify_left_gap, notify_right_from_bar_right, notify_top_dy, notify_bottom_dy,
                notify_well_margin_x, notify_well_margin_top, notify_well_margin_bottom,
                rci_bar_w, rci_gap, rci_max_h, rci_zero_from_bar_mid, plate_margin;
        }
        /// <summary>Frame spec: the frame's separate pieces plus rail, block, bar and
        /// content anchors, all in frame pixels.</summary>
        [System.Serializable]
        public class FrameSpec
        {
            public Piece left, mid, right;
            public RailSpec rail;
            public BlockSpec block;
            public BarSpec bar;
            public ContentSpec content;
            public float design_height, design_width_ref;
        }

        [System.Serializable]
        public class LayoutFile
        {
            public FrameSpec frame;
            public Piece[] menus, parts;
        }

        private static LayoutFile _layout;
        private static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Piece> _menus = new Dictionary<string, Piece>();
        private static readonly Dictionary<string, Piece> _parts = new Dictionary<string, Piece>();

        public static LayoutFile Layout { get { Load(); return _layout; } }
        /// <summary>
        /// False when the layout file is missing, since the empty LayoutFile has no frame.
        /// </summary>
        public static bool Ready { get { Load(); return _layout != null && _layout.frame != null; } }

        private static void Load()
        {
            // Loads at most once. After a missing file the empty layout stays cached, so the error
            // logs once.
            if (_layout != null) return;
            var json = Resources.Load<TextAsset>("UI/Hud/hud_layout_unity");
            if (json == null)
            {
                Debug.LogError("HudSkin: Resources/UI/Hud/hud_layout_unity.json missing (run art/ui/hud/export.py)");
                _layout = new LayoutFile();
                return;
            }
            _layout = JsonUtility.FromJson<LayoutFile>(json.text);
            // A later entry with the same group or name overwrites an earlier one.
            foreach (var p in _layout.menus) _menus[p.group] = p;
            foreach (var p in _layout.parts) _parts[p.name] = p;
        }

        /// <summary>Releases the cached menu art of every menu group except the two
        /// given.</summary>
        public static void KeepMenus(string group1, string group2)
        {
            Load();
            foreach (var p in _layout.menus)
            {
                if (p.group == group1 || p.group == group2) continue;
                // The .png is stripped so the name matches Tex's cache key.
                string file = p.file.EndsWith(".png") ? p.file.Substring(0, p.file.Length - 4) : p.file;
                if (_tex.TryGetValue(file, out var t))
                {
                    // The cache entry is removed as well, so the next Tex call loads the texture
                    // again.
                    if (t != null) Resources.UnloadAsset(t);
                    _tex.Remove(file);
                }
            }
        }

        public static Piece Menu(string group)
        {
            Load();
            return _menus.TryGetValue(group, out var p) ? p : null;
        }

        public static Piece Part(string name)
        {
            Load();
            return _parts.TryGetValue(name, out var p) ? p : null;
        }

        public static Texture2D Tex(string file)   // pack-relative, e.g. "frame.png"
        {
            string name = file.EndsWith(".png") ? file.Substring(0, file.Length - 4) : file;
            if (_tex.TryGetValue(name, out var t)) return t;
            t = Resources.Load<Texture2D>("UI/Hud/" + name);
            _tex[name] = t;  // cache nulls too so missing files aren't re-probed per frame
            return t;
        }

        // --- drawing ----------------------------------------------------------

        public static void Draw(Piece p, float alpha = 1f)
        {
            DrawAt(p, new Rect(p.x, p.y, p.w, p.h), alpha);
        }

        public static void DrawAt(Piece p, Rect dest, float alpha = 1f)
        {
            var t = Tex(p.file);
            if (t == null) return;
            var col = GUI.color;
            // Alpha multiplies the caller's GUI.color alpha, and the colour is restored
            // afterwards.
            GUI.color = new Color(col.r, col.g, col.b, col.a * alpha);
            GUI.DrawTexture(dest, t, ScaleMode.StretchToFill, true);
            GUI.color = col;
        }

        /// <summary>Slice-preserving 9-slice: the center cell of the bx/by cut is
        /// stretched to fill dest; the corner cells keep their pixels at their size.
        /// `tint` multiplies (e.g. gold for banner_gold).</summary>
        public static void Nine(Piece p, Rect d, float bx, float by, Color tint)
        {
            var t = Tex(p.file);
            if (t == null) return;
            var col = GUI.color;
            // Multiplying with the current GUI.color keeps any outer fade or tint in effect.
            GUI.color = new Color(tint.r * col.r, tint.g * col.g, tint.b * col.b, tint.a * col.a);
            // Hairline overlap: every quad edge that touches a cut is extended by
            // 0.75 screen px so no seam draws between cells at fractional window sizes.
            float ex = 0.75f / Mathf.Max(0.01f, GUI.matrix.lossyScale.x);
            float s = p.scale;
            // bx is in drawn units; p.scale converts it to source pixels. For example, bx 12 at
            // scale 2 on a 96-wide texture gives 0.25.
            float cbx = bx * s / t.width;    // border as fraction of texture width
            if (by <= 0)                      // horizontal strip: x-cuts only
            {
                // If d is narrower than 2·bx, the middle cell has zero or negative width and Slice
                // skips it.
                float[] dx = { d.x, d.x + bx, d.xMax - bx, d.xMax };
                float[] u = { 0f, cbx, 1f - cbx, 1f };
                for (int i = 0; i < 3; i++)
                    Slice(t, dx[i], dx[i + 1], d.y, d.yMax, u[i], u[i + 1], 1f, 0f,
                        i > 0 ? ex : 0f, i < 2 ? ex : 0f, 0f, 0f);
            }
            else
            {
                float cby = by * s / t.height;
                float[] dx = { d.x, d.x + bx, d.xMax - bx, d.xMax };
                float[] dy = { d.y, d.y + by, d.yMax - by, d.yMax };
                float[] u = { 0f, cbx, 1f - cbx, 1f };
                // v runs from 1 down to 0 while dy runs downward, because texture coordinates are
                // bottom-up.
                float[] v = { 1f, 1f - cby, cby, 0f };
                for (int row = 0; row < 3; row++)
                    for (int col2 = 0; col2 < 3; col2++)
                        Slice(t, dx[col2], dx[col2 + 1], dy[row], dy[row + 1],
                            u[col2], u[col2 + 1], v[row], v[row + 1],
                            col2 > 0 ? ex : 0f, col2 < 2 ? ex : 0f,
                            row > 0 ? ex : 0f, row < 2 ? ex : 0f);
            }
            GUI.color = col;
        }

        /// <summary>Draws the texture UV range u0..u1 x v0..v1 into the cell
        /// x0..x1 x y0..y1, extending its edges by eL/eR/eT/eB.</summary>
        private static void Slice(Texture2D t, float x0, float x1, float y0, float y1,
                                  float u0, float u1, float v0, float v1,
                                  float eL, float eR, float eT, float eB)
        {
            float w = x1 - x0, h = y1 - y0;
            // Cells with zero or negative size are skipped, which happens when d is smaller than
            // its two borders.
            if (w <= 0 || h <= 0) return;
            // UV per drawn unit, so an extended edge samples the matching extra texels.
            float uxs = (u1 - u0) / w, uys = (v1 - v0) / h;
            // Extend only toward interior cuts; painted UVs extend the same way so
            // content geometry stays locked.
            var clampedRect = new Rect(x0 - eL, y0 - eT, (w + eL + eR), (h + eT + eB));
            float cu0 = u0 - eL * uxs, cu1 = u1 + eR * uxs,
                  cv0 = v0 - eT * uys, cv1 = v1 + eB * uys;
            // v decreases downward, so cv1 < cv0, which gives the UV rect its origin at cv1 and a
            // positive height.
            GUI.DrawTextureWithTexCoords(clampedRect, t, new Rect(cu0, cv1, cu1 - cu0, cv0 - cv1));
        }

        /// <summary>Draws the recessed well (art 'well') around an inner
        /// symbol/control rect: the frame halo extends pad_x/pad_y beyond the inner
        /// rect on every side, so every well grows the same ring.</summary>
        public static void Well(Piece p, Rect inner, Color tint)
        {
            // Outer grows by pad on every side. For example, a 230×44 inner rect with pad 10 gives
            // a 250×64 outer rect.
            var outer = new Rect(inner.x - p.pad_x, inner.y - p.pad_y,
                inner.width + 2 * p.pad_x, inner.height + 2 * p.pad_y);
            Nine(p, outer, p.border, p.border, tint);
        }

        public static void Well(Piece p, Rect inner) { Well(p, inner, Color.white); }

        public static void Nine(Piece p, Rect d, Color tint)
        {
            // Horizontal-strip pieces carry border_x only; vertical pieces border.
            Nine(p, d, p.border_x > 0 ? p.border_x : p.border, p.border_x > 0 ? 0f : p.border, tint);
        }

        public static void Nine(Piece p, Rect d) { Nine(p, d, Color.white); }
    }
}
