/*
 * Immediate-mode HUD drawing for Unity's OnGUI pass, laid out in a fixed 900-unit-high design
 * space. Begin saves the GUI matrix, colour and depth, installs a uniform scale, sets the shared
 * alpha and loads the fonts on first use; End puts the saved state back, so every drawing call
 * belongs between the two. Labels, outlined text, 9-slice panels, pills, text wells, soft shadows
 * and round icon buttons are the primitives. The Confirm, Ask and NewCity dialogs and the region
 * buttons are built from them and report clicks through the Result values or small integers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CitySim.Hud;

namespace CitySim.Hud
{
    /// <summary>
    /// Shared HUD kit: registered 9-slice art plus the few text/button/well
    /// primitives every dialog and the region screen need. Coordinates inside
    /// Begin/End are design pixels; the GUI matrix scales them to the screen.
    /// </summary>
    public static class HudUi
    {
        public enum Kind { Gold, Red, White }
        public enum Result { None, Primary, Secondary }

        /// <summary>
        /// Design height is fixed and width follows the screen aspect: a 1920x1080 screen gives
        /// Scale 1.2 and DesignW 1600.
        /// </summary>
        public const float DesignH = 900f;
        /// <summary>A HUD open discards stray mouse-downs aimed at the world.</summary>
        public static bool Modal;

        private const float PAD = 34f;
        private const float TITLE_H = 44f;
        private const float GAP_Q = 44f;
        private const float BH = 58f;
        private const float BW = 190f;
        private const float GAP2 = 24f;
        private const float FIELD_H = 52f;
        private const float LABEL_H = 18f;
        private const float FGAP = 16f;

        private static readonly Color Ink = new Color32(28, 40, 64, 255);
        private static readonly Color Dim = new Color32(96, 110, 136, 255);
        private static readonly Color Locked = new Color32(128, 138, 156, 255);
        private static readonly Color Accent = new Color32(66, 133, 244, 255);
        /// <summary>
        /// Alpha set by the latest Begin; Label multiplies text alpha by it, and the dialogs pass
        /// it to Dim55.
        /// </summary>
        private static float _alpha = 1f;

        /// <summary>
        /// These are set only inside Begin, so labels drawn before the first Begin get a null font.
        /// </summary>
        private static Font _bold, _medium, _regular;
        private static GUIStyle _lab, _field;

        public static float Scale { get { return Screen.height / DesignH; } }
        public static float DesignW { get { return Screen.width / Scale; } }

        /// <summary>Enter the design coordinate space; restore with End.</summary>
        public static State Begin(float alpha = 1f)
        {
            // The caller keeps this snapshot and hands it to End, so nested Begin/End pairs unwind
            // in order.
            var st = new State { Matrix = GUI.matrix, Color = GUI.color, Depth = GUI.depth };
            float k = Scale;
            // Scaling is uniform, so design units stay square and only the design width changes
            // with aspect.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(k, k, 1f));
            _alpha = alpha;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // Fonts load only once; after that, later Begin calls skip this block.
            if (_bold == null)
            {
                _bold = Resources.Load<Font>("UI/Fonts/Roboto-Bold");
                _medium = Resources.Load<Font>("UI/Fonts/Roboto-Medium");
                _regular = Resources.Load<Font>("UI/Fonts/Roboto-Regular");
                // Fonts must not depend on object startup: import or OS-font fallback here.
                if (_bold == null) _bold = Font.CreateDynamicFontFromOSFont(new[] { "Roboto", "Segoe UI", "Arial" }, 16);
                // Each missing weight falls back to the next heavier one, so all three fonts end
                // up non-null once bold is.
                if (_medium == null) _medium = _bold;
                if (_regular == null) _regular = _medium;
            }
            return st;
        }

        public static void End(State st) { GUI.matrix = st.Matrix; GUI.color = st.Color; GUI.depth = st.Depth; }

        public static Vector2 Mouse { get { return Event.current.mousePosition; } }

        public struct State { public Matrix4x4 Matrix; public Color Color; public int Depth; }

        /// <summary>Wash the whole display black at 55%, scaled by alpha.</summary>
        public static void Dim55(float alpha)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f * alpha);
            // The rect runs from -10 to 910 vertically and 10 units past each side, covering the
            // 900-high design area with a margin.
            GUI.DrawTexture(new Rect(-10f, -10f, DesignW + 20f, 920f), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>Unpadded, overflowing label style tinted in every state.</summary>
        public static GUIStyle Style(int size, Font f, TextAnchor a, Color c)
        {
            // A new style is built on every call from the skin's label, with padding and margins
            // zeroed so the text sits exactly in the rect given.
            var s = new GUIStyle(GUI.skin.label) { font = f, fontSize = size, alignment = a, clipping = TextClipping.Overflow, wordWrap = false, padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0) };
            UiTheme.SetAll(s, c);
            return s;
        }

        private static void Label(Rect r, string text, int size, Font f, TextAnchor a, Color c)
        {
            // The caller's colour is a copy, so fading it here does not change the caller's value.
            c.a *= _alpha;
            var s = Style(size, f, a, c);
            GUI.Label(r, text, s);
        }

        /// <summary>Plain label in the medium (default) or regular weight.</summary>
        public static void LabelTo(Rect r, string text, int size, Color c, bool medium = true, TextAnchor a = TextAnchor.MiddleLeft)
        {
            Label(r, text, size, medium ? _medium : _regular, a, c);
        }

        /// <summary>Bold label on a stroke + soft drop shadow.</summary>
        public static void Outlined(Rect r, string text, int size, bool shadow = true, float stroke = 3f)
        {
            if (shadow)
            {
                // Shadow is twelve faint copies on a ring of radius stroke+2.2, all shifted 5
                // units down; where they overlap, their 7.5% alphas add into a soft blur.
                for (int i = 0; i < 12; i++)
                {
                    float a = i / 12f * Mathf.PI * 2f;
                    Vector2 o = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (stroke + 2.2f);
                    Label(new Rect(r.x + o.x, r.y + 5f + o.y, r.width, r.height), text, size, _bold, TextAnchor.MiddleCenter, new Color(0, 0, 0, 0.075f));
                }
            }
            int passes = 14;
            // Fourteen black copies on a ring of radius stroke make the outline; with stroke 0 the
            // loop is skipped and only the white text remains.
            if (stroke > 0f) for (int i = 0; i < passes; i++)
            {
                float a = (float)i / passes * Mathf.PI * 2f;
                Vector2 o = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * stroke;
                Label(new Rect(r.x + o.x, r.y + o.y, r.width, r.height), text, size, _bold, TextAnchor.MiddleCenter, Color.black);
            }
            // White fill is drawn last so it sits on top of the stroke and the shadow.
            Label(r, text, size, _bold, TextAnchor.MiddleCenter, Color.white);
        }

        /// <summary>Draw a fill slice padded back out to cover its shell's transparent border.</summary>
        public static void Padded(HudSkin.Piece p, Rect inner, Color tint)
        {
            if (p == null) return;
            // Each side grows by the piece's pad: with pad_x 10, an inner width of 100 becomes an
            // outer width of 120.
            Rect outer = new Rect(inner.x - p.pad_x, inner.y - p.pad_y,
                inner.width + 2f * p.pad_x, inner.height + 2f * p.pad_y);
            HudSkin.Nine(p, outer, tint);
        }

        /// <summary>Cream panel card; inner = interior content area.</summary>
        public static void Panel(Rect inner) { Padded(HudSkin.Part("panel"), inner, Color.white); }

        /// <summary>Pill button: 9-slice frame, a soft coloured halo and slight brightening on
        /// hover, and a click on mouse-up inside the rect.</summary>
        public static bool Pill(Rect r, string label, Kind kind, bool shadow = false, bool? hoverOverride = null)
        {
            bool over = r.Contains(Mouse);
            // The override changes only the hover look; the click test below still uses the real
            // mouse position in over.
            bool inside = hoverOverride ?? over;
            string piece = kind == Kind.Red ? "pill_red" : kind == Kind.Gold ? "pill_gold" : "pill_white";
            HudSkin.Piece p = HudSkin.Part(piece);
            if (inside)
            {
                Color glow = kind == Kind.Red ? new Color(1f, 0.55f, 0.5f)
                    : kind == Kind.Gold ? new Color(1f, 0.86f, 0.5f)
                    : new Color(0.82f, 0.9f, 1f);
                HudSkin.Piece halo = HudSkin.Part("pill_white");
                // Two white-pill halos are drawn, 7 and 3.5 units out, tinted with the kind's glow
                // at 18% and 28% alpha to build a soft gradient.
                Padded(halo, new Rect(r.x - 7f, r.y - 7f, r.width + 14f, r.height + 14f), new Color(glow.r, glow.g, glow.b, 0.18f));
                Padded(halo, new Rect(r.x - 3.5f, r.y - 3.5f, r.width + 7f, r.height + 7f), new Color(glow.r, glow.g, glow.b, 0.28f));
            }
            // A tint above 1 on hover brightens the pill slightly.
            Padded(p, r, inside ? new Color(1.07f, 1.07f, 1.07f, 1f) : Color.white);
            // White pills take dark ink text; gold and red pills take white text with no stroke
            // and no shadow.
            if (kind == Kind.White) Label(r, label, 26, _bold, TextAnchor.MiddleCenter, Ink);
            else Outlined(r, label, 26, false, 0f);
            Event e = Event.current;
            // The click fires on a left mouse-up inside the rect, with no need for the press to
            // have started there.
            if (e.type == EventType.MouseUp && over && e.button == 0)
            {
                // Using the event changes its type, so later controls in the same pass see no
                // mouse-up.
                e.Use();
                return true;
            }
            return false;
        }

        /// <summary>Text well: small-caps label above a recessed box; caret in the accent blue.
        /// A locked well shows its text greyed with a padlock instead of an editor.</summary>
        public static string Field(Rect r, string label, string text, bool locked, string control, int max)
        {
            // A field style is created once here, but the text editor below builds its own style
            // each call.
            if (_field == null) _field = new GUIStyle(GUI.skin.textField);
            // The caption sits in the top LABEL_H strip and the well fills the FIELD_H strip below
            // it, so r should be LABEL_H+FIELD_H tall.
            Label(new Rect(r.x + 4f, r.y, r.width, LABEL_H), label.ToUpperInvariant(), 12, _medium, TextAnchor.MiddleLeft, Dim);
            Rect box = new Rect(r.x, r.y + LABEL_H, r.width, FIELD_H);
            HudSkin.Well(HudSkin.Part(locked ? "well_locked" : "well"), box, new Color(1f, 1f, 1f, 1f));
            // A locked well shows no editor and returns the text unchanged.
            if (locked)
            {
                Label(new Rect(box.x + 18f, box.y, box.width - 120f, box.height), text, 22, _medium, TextAnchor.MiddleLeft, Locked);
                Label(new Rect(box.xMax - 230f, box.y, 178f, box.height), "Locked for this region", 13, _regular, TextAnchor.MiddleRight, Locked);
                // Padlock 30 design units in from the well's right edge: slate body
                // with the shackle in the well's own fill so it reads as a hole.
                HudSkin.Piece round = HudSkin.Part("round4");
                float lx = box.xMax - 30f, cyp = box.center.y;
                Color slate = new Color(0.47f, 0.51f, 0.58f, _alpha);
                if (round != null)
                {
                    HudSkin.Nine(round, new Rect(lx - 6.5f, cyp - 13f, 13f, 18f), slate);
                    HudSkin.Nine(round, new Rect(lx - 3.5f, cyp - 10f, 7f, 14f), new Color(0.9f, 0.905f, 0.92f, _alpha));
                    HudSkin.Nine(round, new Rect(lx - 9f, cyp - 3f, 18f, 14f), slate);
                }
                return text;
            }
            // The label-based style has every background cleared, so the well art drawn above
            // shows through and only text and caret are drawn.
            var s = new GUIStyle(GUI.skin.label) { font = _medium, fontSize = 22, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(18, 18, 0, 0), border = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0), clipping = TextClipping.Clip, wordWrap = false, richText = false };
            Color col = new Color(Ink.r, Ink.g, Ink.b, _alpha);
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = col;
            s.onNormal.textColor = s.onHover.textColor = s.onActive.textColor = s.onFocused.textColor = col;
            foreach (var st in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused })
                st.background = null;
            // The cursor colour lives on the shared skin, so it is swapped only around this
            // TextField and put back afterwards.
            Color prev = GUI.skin.settings.cursorColor;
            GUI.skin.settings.cursorColor = Accent;
            // The name lets callers move focus to this field with GUI.FocusControl.
            GUI.SetNextControlName(control);
            string got = GUI.TextField(box, text, max, s);
            GUI.skin.settings.cursorColor = prev;
            return got;
        }

        /// <summary>
        /// Cache of shadow textures keyed by rounded size, radius and blur; alpha and dy are
        /// applied at draw time, so they do not split the cache.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _shadowTex =
            new Dictionary<string, Texture2D>();

        /// <summary>Feathered rounded-rect shadow under r. Texture is allocated once per shape.</summary>
        public static void SoftShadow(Rect r, float radius, float blur, float alpha, float dy)
        {
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            // The texture gets a margin of twice the blur on each side so the feathered falloff is
            // not cut off.
            int p = Mathf.CeilToInt(blur * 2f);
            string key = w + "x" + h + "r" + Mathf.RoundToInt(radius) + "b" + Mathf.RoundToInt(blur);
            Texture2D tex;
            // Also rebuilds when the stored texture compares equal to null, as a destroyed Unity
            // object does.
            if (!_shadowTex.TryGetValue(key, out tex) || tex == null)
            {
                int tw = w + 2 * p, th = h + 2 * p;
                tex = new Texture2D(tw, th, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                };
                var px = new Color32[tw * th];
                float hx = w / 2f, hy = h / 2f;
                // The corner radius is clamped to half the shorter side: w 100, h 40, radius 30
                // gives cr 20.
                float cr = Mathf.Min(radius, Mathf.Min(hx, hy));
                for (int y = 0; y < th; y++)
                {
                    for (int x = 0; x < tw; x++)
                    {
                        // Signed distance from the pixel centre to the rounded rect: negative
                        // inside, zero on the edge, positive outside.
                        float dx = Mathf.Abs(x + 0.5f - tw / 2f) - (hx - cr);
                        float dyy = Mathf.Abs(y + 0.5f - th / 2f) - (hy - cr);
                        float dist = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) +
                                                Mathf.Max(dyy, 0f) * Mathf.Max(dyy, 0f)) +
                                     Mathf.Min(Mathf.Max(dx, dyy), 0f) - cr;
                        // Opacity falls smoothly from full at blur units inside the edge to zero
                        // at blur units outside, and is 0.5 on the edge itself.
                        float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist + blur) / (2f * blur)));
                        px[y * tw + x] = new Color32(0, 0, 0, (byte)Mathf.RoundToInt(a * 255f));
                    }
                }
                tex.SetPixels32(px);
                // The second argument drops the CPU copy of the pixels once they are uploaded.
                tex.Apply(false, true);
                _shadowTex[key] = tex;
            }
            Color c = GUI.color;
            // The shadow multiplies the current GUI alpha, so it fades along with the rest of a
            // dialog.
            GUI.color = new Color(1f, 1f, 1f, c.a * alpha);
            GUI.DrawTexture(new Rect(r.x - p, r.y - p + dy, w + 2 * p, h + 2 * p), tex, ScaleMode.StretchToFill, true);
            GUI.color = c;
        }

        /// <summary>
        /// Round icon button: the knob shell (faint enlarged halo and slight brightening
        /// on hover) with the icon texture centred on it. Returns true on click.
        /// </summary>
        public static bool RoundIconButton(Rect r, string iconPath)
        {
            HudSkin.Piece shell = HudSkin.Part("knob");
            if (shell == null) return false;
            bool hot = r.Contains(Mouse);
            // Sizes follow a 30-unit reference: with r.width 60, k is 2, the shell side is 88 and
            // the hover halo side 98.
            float k = r.width / 30f;
            Vector2 center = r.center;
            Rect Sized(float g, float dy)
            {
                float side = (30f + g) * k + 14f * k;
                return new Rect(center.x - side / 2f, center.y - side / 2f + dy, side, side);
            }
            // The hover halo is the same shell 5 units larger at 30% opacity, drawn beneath the
            // main shell.
            if (hot) HudSkin.DrawAt(shell, Sized(5f, 0f), 0.3f);
            Color prev = GUI.color;
            GUI.color = hot ? new Color(prev.r * 1.05f, prev.g * 1.05f, prev.b * 1.05f, prev.a) : prev;
            HudSkin.DrawAt(shell, Sized(0f, 0f), 1f);
            GUI.color = prev;
            // The icon is loaded by path on every call, and a missing icon leaves the bare shell.
            Texture2D icon = Resources.Load<Texture2D>(iconPath);
            if (icon != null)
            {
                float s = r.width * 0.66f;
                GUI.DrawTexture(new Rect(center.x - s / 2f, center.y - s / 2f, s, s), icon, ScaleMode.ScaleToFit, true);
            }
            Event e = Event.current;
            // Same click rule as Pill: left mouse-up over the button, and the event is used so it
            // is not passed on.
            if (e.type == EventType.MouseUp && hot && e.button == 0)
            {
                e.Use();
                return true;
            }
            return false;
        }

        public static Result Confirm(string question, string primary, string secondary, Kind primaryKind = Kind.Gold)
        {
            Dim55(_alpha);
            float w = 468f;
            // Dialogs are centred on design y 450, half of the 900 design height, with the button
            // row PAD above the bottom edge.
            float h = 214f, cx = DesignW / 2f, y = 450f - h / 2f;
            Panel(new Rect(cx - w / 2f, y, w, h));
            Outlined(new Rect(cx - w / 2f, y + PAD, w, 40f), question, 44, true, 3f);
            return Buttons(cx, y + h - PAD - BH, primary, secondary, primaryKind);
        }

        /// <summary>Question + detail dialog; reports no choice until armed.</summary>
        public static Result Ask(string question, string detail, string primary, string secondary, bool armed)
        {
            Dim55(_alpha);
            float w = 640f;
            float h = 256f, cx = DesignW / 2f, y = 450f - h / 2f;
            Panel(new Rect(cx - w / 2f, y, w, h));
            Outlined(new Rect(cx - w / 2f, y + PAD, w, 40f), question, 40, true, 3f);
            LabelTo(new Rect(cx - w / 2f, y + PAD + 44f + 12f, w, 30f), detail, 24, Ink, true, TextAnchor.MiddleCenter);
            Result r = Buttons(cx, y + h - PAD - BH, primary, secondary, Kind.Red);
            // While unarmed, the buttons still draw and still consume clicks, but the result is
            // reported as None.
            return armed ? r : Result.None;
        }

        private static Result Buttons(float pcx, float top, string primary, string secondary, Kind primaryKind)
        {
            // Button centres sit 107 units either side of pcx; at width 190 that leaves a 24-unit
            // gap between them.
            Rect pr = new Rect(pcx - 107f - BW / 2f, top, BW, BH), sr = new Rect(pcx + 107f - BW / 2f, top, BW, BH);
            Result res = Result.None;
            if (Pill(pr, primary, primaryKind)) res = Result.Primary;
            // Once the first pill uses the mouse-up, the second sees no click, so at most one
            // result is set per event.
            if (Pill(sr, secondary, Kind.White)) res = Result.Secondary;
            return res;
        }

        /// <summary>New-city dialog with city and mayor fields.
        /// mayorLocked shows the mayor read-only.</summary>
        public static Result NewCity(ref string city, ref string mayor, bool mayorLocked, string primary, string secondary, out bool canPrimary)
        {
            Dim55(_alpha);
            float w = 520f;
            // 78 + 190 + 44 + 58 + 34 gives a panel 404 units tall.
            float h = 78f + BW + TITLE_H + BH + PAD;
            float cx = DesignW / 2f, y = 450f - h / 2f;
            float fw = w - 2f * PAD;
            Panel(new Rect(cx - w / 2f, y, w, h));
            Outlined(new Rect(cx - w / 2f, y + PAD, w, 40f), "New city", 44, true, 3f);
            // The fields start one PAD below the title band; the second field follows after one
            // more field height plus FGAP.
            float fy = y + PAD + TITLE_H + PAD;
            city = Field(new Rect(cx - fw / 2f, fy, fw, LABEL_H + FIELD_H), "City name", city, false, "cityname", 32);
            mayor = Field(new Rect(cx - fw / 2f, fy + LABEL_H + FIELD_H + FGAP, fw, LABEL_H + FIELD_H), "Mayor", mayor, mayorLocked, "mayorname", 32);
            // canPrimary is only reported; Buttons still returns Primary when the gold pill is
            // clicked, so the caller must check both.
            canPrimary = city.Trim().Length > 0 && mayor.Trim().Length > 0;
            return Buttons(cx, y + h - PAD - BH, primary, secondary, Kind.Gold);
        }

        /// <summary>
        /// The region buttons are drawn enlarged about a pivot near the bottom of the screen.
        /// </summary>
        private static float RegionPivotY { get { return 860f; } }
        public const float RegionScale = 1.5f;

        /// <summary>Caption plus Claim, or Enter / Delete for a claimed city; returns 0 none, 1 primary, 2 delete.</summary>
        public static int RegionButtons(string caption, bool claimed)
        {
            float cx = DesignW / 2f, defTop = 802f;
            Matrix4x4 prev = GUI.matrix;
            Vector3 pivot = new Vector3(cx, RegionPivotY, 0f);
            // Scale about the pivot by moving it to the origin, scaling, then moving back: y 802
            // maps to 860 + (802 - 860) * 1.5 = 773.
            GUI.matrix = prev * Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(RegionScale, RegionScale, 1f)) * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            Outlined(new Rect(cx - 400f, defTop - 82f, 800f, 56f), caption, 48, true, 3f);
            int r = 0;
            // Two 210-wide buttons with a 22-unit gap.
            if (claimed)
            {
                float row = 2 * 210f + 22f;
                if (Pill(new Rect(cx - row / 2f, defTop, 210f, BH), "Enter City", Kind.Gold, true)) r = 1;
                if (Pill(new Rect(cx - row / 2f + 210f + 22f, defTop, 210f, BH), "Delete City", Kind.Red, true)) r = 2;
            }
            else if (Pill(new Rect(cx - 105f, defTop, 210f, BH), "Claim City", Kind.Gold, true)) r = 1;
            // The matrix from before the region scale is restored so drawing after this call is
            // unaffected.
            GUI.matrix = prev;
            return r;
        }

        /// <summary>Screen-space rect covering the buttons RegionButtons draws.</summary>
        public static Rect[] RegionButtonRects(bool claimed)
        {
            // Screen pixels are derived by hand and assume the Begin scale k is the active GUI
            // matrix.
            float k = Scale, cx = DesignW / 2f, defTop = 802f;
            float w = claimed ? 2 * 210f + 22f : 210f, sc = RegionScale, py = RegionPivotY;
            // Applies the same pivot scaling as RegionButtons: the row's left edge moves to cx -
            // w/2*1.5 and its top to 773.
            float x = cx + (cx - w / 2f - cx) * sc, y = py + (defTop - py) * sc;
            // One rect covers the whole button row, both buttons and their gap when claimed; the
            // caption is not included.
            return new[] { new Rect(x * k, y * k, w * sc * k, BH * sc * k) };
        }
    }
}
