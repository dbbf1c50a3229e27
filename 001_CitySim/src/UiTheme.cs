using UnityEngine;

namespace CitySim
{
    /// <summary>
    /// Translucent glass look for all plain (IMGUI) UI: soft rounded panels, frosted cards,
    /// pill buttons with a crisp inner rim and a glow on hover, plus a clean bold
    /// typeface. Pure drawing: no textures on disk, no shaders.
    /// </summary>
    public static class UiTheme
    {
        public enum Kind { Normal, Primary, Danger, Blue }

        /// <summary>Tag tones.</summary>
        public enum TagKind { Available, Claimed, Neutral }

        // Shared readable text colours (cool, near-white — "high tech" clean).
        public static readonly Color Text = new Color(0.95f, 0.97f, 1f);
        public static readonly Color TextDim = new Color(0.80f, 0.87f, 0.95f);
        static readonly Color Ink = new Color(0.10f, 0.14f, 0.22f);

        class Skin { public GUIStyle Style; public float Margin; }
        static Skin _card, _btn, _btnPrimary, _btnDanger, _btnBlue, _field;
        static Skin _tagAvail, _tagClaimed, _tagNeutral;
        static GUIStyle _title, _sub, _body, _tagText, _tipText;
        /// <summary>OS font (Bahnschrift, falling back to Segoe UI / Arial) used by every style.</summary>
        static Font _font;
        static bool _ready;

        // ---------------------------------------------------------------- build
        /// <summary>
        /// Rounded glass panel: the interior fill runs a vertical gradient; a bright inner
        /// ring of width 'rimWidth' lifts the edge; beyond the edge a soft colour haze fades
        /// out across the margin. Edge antialiasing is baked into the alpha.
        /// </summary>
        static Texture2D Rounded(int size, float radius, float margin, System.Func<float, Color> fill, Color rim, float rimWidth, Color glow, float glowSpread)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var px = new Color[size * size];
            // The shape's edge sits exactly 'margin' pixels inside the texture border, so a skin
            // drawn over a rect inflated by Margin puts the glass edge on the caller's rect and
            // leaves the haze outside it.
            float half = size * 0.5f - margin;   // rounded-rect half-extent
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - size * 0.5f;
                    float dy = y + 0.5f - size * 0.5f;
                    float qx = Mathf.Abs(dx) - (half - radius);
                    float qy = Mathf.Abs(dy) - (half - radius);
                    // Rounded-box signed distance: the first term is the distance past a corner or
                    // side, and the second stays negative inside. With size 96 and margin 18, half
                    // is 30 and the flat sides start 18px from the centre.
                    float d = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude
                              + Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;   // signed dist: <0 inside
                    // Texture rows run bottom-up, so t is 0 at the bottom edge and 1 at the top.
                    // fill therefore receives 0 at the top, which is why each fill lambda starts
                    // with its top colour.
                    float t = Mathf.InverseLerp(margin, size - margin, y + 0.5f);
                    Color c = fill(1f - t);
                    // One-pixel antialias ramp: d of -0.5 gives full coverage, +0.5 gives none,
                    // and the exact edge gets 0.5.
                    float cov = Mathf.Clamp01(0.5f - d);         // interior coverage
                    // The rim fades in over 'rimWidth' pixels inside the edge and is
                    // shaded with the same vertical gradient as the fill.
                    float ring = Mathf.Clamp01(1f - -d / Mathf.Max(rimWidth, 0.01f)) * cov;
                    Color inner = Color.Lerp(c, new Color(rim.r, rim.g, rim.b, Mathf.Max(c.a, rim.a)),
                                             ring * rim.a * (0.55f + 0.45f * t));
                    inner.a = Mathf.Max(c.a, ring * rim.a);
                    // Soft haze outside: brightest at the edge, decaying smoothly
                    // across the margin; a tighter spread gives a steeper falloff.
                    const float density = 1.4f;
                    float edge = Mathf.Max(margin - 1f, 1f);     // halo reach from the shape
                    float falloff = Mathf.Clamp01(Mathf.Max(d, 0f) / edge);
                    // The falloff exponent is clamped to [1.6, 4.5]. The card gives 27/9*1.4 =
                    // 4.2. A normal button gives 17/5*1.4 = 4.76, clamped to 4.5, and its hover
                    // gives 17/8*1.4 ≈ 2.98, a wider halo.
                    float kernel = Mathf.Clamp(edge / Mathf.Max(glowSpread, 0.01f) * density, 1.6f, 4.5f);
                    // The (1 - cov) factor keeps the haze out of the interior, so it only shows
                    // beyond the edge.
                    float glowA = glow.a * Mathf.Pow(1f - falloff, kernel) * (1f - cov);
                    float aTot = inner.a * cov + glowA;
                    // The colour is the alpha-weighted average of body and haze, stored
                    // unpremultiplied. The small threshold avoids dividing by zero where nothing
                    // is visible.
                    Color rgb = aTot <= 0.0001f ? Color.clear
                        : (new Color(inner.r, inner.g, inner.b) * (inner.a * cov)
                           + new Color(glow.r, glow.g, glow.b) * glowA) / aTot;
                    px[y * size + x] = new Color(rgb.r, rgb.g, rgb.b, Mathf.Clamp01(aTot));
                }
            tex.SetPixels(px);
            // This call makes no mipmaps and drops the CPU copy. The pixels cannot be read or set
            // again afterwards.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Nine-sliced skin; optionally interactive (hover/active/focused states).</summary>
        static Skin MakeSkin(int size, float radius, float margin, System.Func<float, Color> fill, Color rim, float rimW, Color glow, float spread,
                             System.Func<float, Color> hoverFill = null, Color? hoverRim = null, Color? hoverGlow = null, float hoverSpread = 0f,
                             bool interactive = false)
        {
            var s = new Skin { Margin = margin, Style = new GUIStyle() };
            var normal = Rounded(size, radius, margin, fill, rim, rimW, glow, spread);
            // The nine-slice border covers the haze plus the rounded corner, so only the flat
            // middle stretches. The card border is 28+16+2 = 46 and a button's is 18+12+2 = 32.
            // Twice this value must not exceed 'size' (92 ≤ 128, 64 ≤ 96).
            int slice = Mathf.CeilToInt(margin + radius + 2f);
            s.Style.normal.background = normal;
            s.Style.border = new RectOffset(slice, slice, slice, slice);
            if (interactive)
            {
                // Hover, pressed and focused share one surface with the same geometry
                // as the default state; only colours and glow change.
                var hover = Rounded(size, radius, margin, hoverFill ?? fill,
                                    hoverRim ?? rim, rimW,
                                    hoverGlow ?? glow, hoverSpread > 0f ? hoverSpread : spread);
                s.Style.hover.background = hover;
                s.Style.active.background = hover;
                s.Style.focused.background = hover;
            }
            return s;
        }

        // ------------------------------------------------------------- lifecycle
        static void Build()
        {
            // Build runs at most once per domain. Every public drawing entry calls it, and because
            // it reads GUI.skin, the first call must come from inside OnGUI.
            if (_ready) return;
            _ready = true;
            // The first installed name in the list wins. The base size of 16 is overridden by each
            // style's fontSize.
            _font = Font.CreateDynamicFontFromOSFont(new[] { "Bahnschrift", "Segoe UI", "Arial" }, 16);
            var rim = new Color(0.51f, 0.73f, 1f, 0.55f);
            // Cards.
            const int szCard = 128; const float rCard = 16f, mCard = 28f;
            _card = MakeSkin(szCard, rCard, mCard,
                t => Color.Lerp(new Color(0.40f, 0.51f, 0.66f, 0.97f), new Color(0.29f, 0.37f, 0.49f, 0.97f), t),
                new Color(0.78f, 0.90f, 1f, 0.75f), 2f, rim, 9f);
            // Neutral buttons (back, secondary)
            _btn = MakeSkin(96, 12f, 18f,
                t => Color.Lerp(new Color(0.78f, 0.88f, 1f, 0.20f), new Color(0.78f, 0.88f, 1f, 0.07f), t),
                new Color(0.72f, 0.86f, 1f, 0.70f), 1.6f, new Color(0.51f, 0.73f, 1f, 0.20f), 5f,
                t => Color.Lerp(new Color(0.85f, 0.93f, 1f, 0.38f), new Color(0.78f, 0.88f, 1f, 0.16f), t),
                new Color(0.90f, 0.96f, 1f, 1f), new Color(0.51f, 0.73f, 1f, 0.65f), 8f,
                interactive: true);
            // Primary: warm gold with a golden glow.
            const int szBtn = 96; const float rBtn = 12f, mBtn = 18f;
            _btnPrimary = MakeSkin(szBtn, rBtn, mBtn,
                t => Color.Lerp(new Color(1f, 0.82f, 0.36f, 1f), new Color(0.93f, 0.55f, 0.16f, 1f), t),
                new Color(1f, 0.95f, 0.70f, 1f), 1.8f, new Color(1f, 0.72f, 0.25f, 0.55f), 8f,
                t => Color.Lerp(new Color(1f, 0.90f, 0.52f, 1f), new Color(1f, 0.66f, 0.24f, 1f), t),
                new Color(1f, 1f, 0.85f, 1f), new Color(1f, 0.78f, 0.35f, 0.85f), 11f,
                interactive: true);
            _btnDanger = MakeSkin(szBtn, rBtn, mBtn,
                t => Color.Lerp(new Color(0.95f, 0.45f, 0.42f, 0.85f), new Color(0.72f, 0.24f, 0.26f, 0.85f), t),
                new Color(1f, 0.80f, 0.78f, 0.90f), 1.6f, new Color(1f, 0.40f, 0.36f, 0.40f), 7f,
                t => Color.Lerp(new Color(1f, 0.56f, 0.52f, 0.95f), new Color(0.82f, 0.30f, 0.30f, 0.95f), t),
                new Color(1f, 0.92f, 0.90f, 1f), new Color(1f, 0.45f, 0.40f, 0.75f), 10f,
                interactive: true);
            // Blue accent buttons.
            _btnBlue = MakeSkin(szBtn, rBtn, mBtn,
                t => Color.Lerp(new Color(0.48f, 0.72f, 1f, 0.97f), new Color(0.22f, 0.42f, 0.80f, 0.97f), t),
                new Color(0.88f, 0.95f, 1f, 0.95f), 1.8f, new Color(0.45f, 0.70f, 1f, 0.55f), 8f,
                t => Color.Lerp(new Color(0.60f, 0.82f, 1f, 1f), new Color(0.30f, 0.52f, 0.92f, 1f), t),
                new Color(1f, 1f, 1f, 1f), new Color(0.55f, 0.78f, 1f, 0.85f), 11f,
                interactive: true);
            // The back arrow glyph, baked once.
            _backArrow = MakeArrow(64);
            // Pill-ish inputs.
            const int szF = 96; const float rF = 10f, mF = 12f;
            _field = MakeSkin(szF, rF, mF,
                t => Color.Lerp(new Color(0.07f, 0.11f, 0.18f, 0.78f), new Color(0.12f, 0.18f, 0.27f, 0.78f), t),
                new Color(0.56f, 0.76f, 1f, 0.55f), 1.6f, new Color(0.51f, 0.73f, 1f, 0f), 3f,
                t => Color.Lerp(new Color(0.07f, 0.12f, 0.20f, 0.86f), new Color(0.13f, 0.20f, 0.30f, 0.86f), t),
                new Color(0.80f, 0.92f, 1f, 1f), new Color(0.51f, 0.73f, 1f, 0.55f), 6f,
                interactive: true);
            // Tags (availability chips): pill with accent fill + border + soft glow.
            const int szT = 96; const float rT = 16f, mT = 12f;
            // Tags are not interactive, so only their normal background exists.
            _tagAvail = MakeSkin(szT, rT, mT,
                t => Color.Lerp(new Color(0.42f, 0.88f, 0.58f, 0.95f), new Color(0.22f, 0.62f, 0.40f, 0.95f), t),
                new Color(0.85f, 1f, 0.90f, 0.9f), 1.4f, new Color(0.40f, 0.9f, 0.55f, 0.45f), 5f);
            _tagClaimed = MakeSkin(szT, rT, mT,
                t => Color.Lerp(new Color(0.45f, 0.68f, 0.98f, 0.95f), new Color(0.24f, 0.42f, 0.74f, 0.95f), t),
                new Color(0.88f, 0.95f, 1f, 0.9f), 1.4f, new Color(0.45f, 0.68f, 1f, 0.45f), 5f);
            _tagNeutral = MakeSkin(szT, rT, mT,
                t => Color.Lerp(new Color(0.20f, 0.28f, 0.40f, 0.9f), new Color(0.13f, 0.19f, 0.29f, 0.9f), t),
                new Color(0.65f, 0.8f, 1f, 0.6f), 1.4f, new Color(0.51f, 0.73f, 1f, 0.25f), 4f);

            _title = new GUIStyle(GUI.skin.label) { font = _font, fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            SetAll(_title, Text);
            _sub = new GUIStyle(GUI.skin.label) { font = _font, fontSize = 15, alignment = TextAnchor.MiddleCenter };
            SetAll(_sub, TextDim);
            _body = new GUIStyle(GUI.skin.label) { font = _font, fontSize = 16, alignment = TextAnchor.UpperCenter, wordWrap = true };
            SetAll(_body, TextDim);
            _tagText = new GUIStyle(GUI.skin.label) { font = _font, fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            SetAll(_tagText, Color.white);
            _tipText = new GUIStyle(_tagText);
            SetAll(_tipText, Color.white);
            // Buttons.
            foreach (var s in new[] { _btn, _btnPrimary, _btnDanger, _btnBlue })
            {
                s.Style.font = _font;
                s.Style.fontSize = 19;
                s.Style.fontStyle = FontStyle.Bold;
                s.Style.alignment = TextAnchor.MiddleCenter;
                foreach (GUIStyleState st in new[] { s.Style.normal, s.Style.hover, s.Style.active, s.Style.focused })
                    st.textColor = s == _btnPrimary ? Ink : Text;
            }
            _field.Style.font = _font;
            _field.Style.fontSize = 22;
            _field.Style.alignment = TextAnchor.MiddleCenter;
            foreach (GUIStyleState st in new[] { _field.Style.normal, _field.Style.hover, _field.Style.active, _field.Style.focused })
                st.textColor = Text;
            // The horizontal padding is measured from the inflated rect. The 12px margin plus 2
            // puts text 2px inside the visible edge.
            _field.Style.padding = new RectOffset(14, 14, 4, 4);
            _field.Style.clipping = TextClipping.Clip;
        }

        // Back arrow glyph, baked once by Build().
        static Texture2D _backArrow;

        public static void SetAll(GUIStyle st, Color c)
        {
            st.normal.textColor = st.hover.textColor = st.active.textColor = st.focused.textColor = c;
            // The on-states are set too, so the colour holds in every state a style can be drawn
            // in.
            st.onNormal.textColor = st.onHover.textColor = st.onActive.textColor = st.onFocused.textColor = c;
        }

        /// <summary>
        /// "←" glyph from a polygon signed distance: white fill with antialiased edges
        /// and a soft dark outline about 3.2px (at 64px) wide around it.
        /// </summary>
        static Texture2D MakeArrow(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            float s = size / 64f;
            var pts = new Vector2[]
            {
                new Vector2(8, 32), new Vector2(30, 10), new Vector2(30, 23),
                new Vector2(54, 23), new Vector2(54, 41), new Vector2(30, 41),
                new Vector2(30, 54),
            };
            for (int i = 0; i < pts.Length; i++) pts[i] *= s;
            var px = new Color[size * size];
            float half = 3.2f * s;

            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    bool inside = false; float minDist = 1e9f;
                    for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
                    {
                        if (pts[i].y > p.y != pts[j].y > p.y
                            && p.x < (pts[j].x - pts[i].x) * (p.y - pts[i].y) / (pts[j].y - pts[i].y) + pts[i].x)
                            inside = !inside;
                        var e = pts[j] - pts[i];
                        // No two consecutive points coincide (including the last to the first), so
                        // sqrMagnitude is never zero.
                        float t = Mathf.Clamp01(Vector2.Dot(p - pts[i], e) / e.sqrMagnitude);
                        minDist = Mathf.Min(minDist, (p - (pts[i] + e * t)).magnitude);
                    }
                    float sd = inside ? -minDist : minDist;
                    float cov = Mathf.Clamp01(0.5f - sd);
                    // The outline reaches 'half' pixels beyond the fill. At size 64, a pixel 2px
                    // outside has alpha 1 and black colour, while one 3.5px outside has alpha 0.2.
                    float aTot = Mathf.Max(cov, Mathf.Clamp01(half + 0.5f - sd));
                    // The colour goes from black to white by fill coverage, so the fill is white
                    // and the outline ring is black.
                    var c = Color.Lerp(Color.black, Color.white, cov);
                    px[y * size + x] = new Color(c.r, c.g, c.b, Mathf.Clamp01(aTot));
                }
            tex.SetPixels(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Blue button with the back arrow glyph drawn centred on top of it.
        /// </summary>
        public static bool BackButton(Rect r)
        {
            Build();
            // The empty label leaves the face bare, and the glyph is drawn after the skin so it
            // sits on top.
            bool pressed = Button(r, "", Kind.Blue);
            if (Event.current.type == EventType.Repaint)
            {
                // Glyph fills 62% of the button height, nudged one pixel left.
                float a = r.height * 0.62f;
                float cx = r.x + (r.width - a) / 2f - 1f;
                GUI.DrawTexture(new Rect(cx, r.y + (r.height - a) / 2f, a, a), _backArrow, ScaleMode.ScaleToFit, true);
            }
            return pressed;
        }

        static Rect Inflate(Rect r, float m) => new Rect(r.x - m, r.y - m, r.width + 2 * m, r.height + 2 * m);

        /// <summary>Center a w×h panel on screen (menu panels, overlays).</summary>
        public static Rect Centered(float w, float h)
        {
            return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        }

        // ---------------------------------------------------------------- draw
        /// <summary>Dim whole-screen scrim behind modal overlays.</summary>
        public static void Backdrop(float alpha = 0.55f)
        {
            GUI.color = new Color(0.02f, 0.04f, 0.09f, alpha);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>Frosted glass card behind a region (drawn BEFORE the region's labels/buttons).</summary>
        public static void Card(Rect r)
        {
            Build();
            // Inflating by the skin's margin places the glass edge on r and the haze around it.
            GUI.Box(Inflate(r, _card.Margin), GUIContent.none, _card.Style);
        }
        public static void Title(Rect r, string text)
        {
            Build();
            GUI.Label(r, text, _title);
        }
        public static void Sub(Rect r, string text)
        {
            Build();
            GUI.Label(r, text, _sub);
        }
        public static void Body(Rect r, string text)
        {
            Build();
            GUI.Label(r, text, _body);
        }
        public static void Divider(Rect r)
        {
            // Soft blue glow band with a bright hairline on top.
            GUI.color = new Color(0.51f, 0.73f, 1f, 0.20f);
            // The 5px band spans y-2 to y+3, with the hairline at y.
            GUI.DrawTexture(new Rect(r.x, r.y - 2, r.width, 5), Texture2D.whiteTexture);
            GUI.color = new Color(0.82f, 0.92f, 1f, 0.70f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
        public static void Tag(Rect r, string text, TagKind kind)
        {
            Build();
            var s = kind == TagKind.Available ? _tagAvail : kind == TagKind.Claimed ? _tagClaimed : _tagNeutral;
            GUI.Box(Inflate(r, s.Margin), GUIContent.none, s.Style);
            // text must not be null. It is upper-cased here and in TagWidth so the measured width
            // matches the drawn label.
            GUI.Label(r, text.ToUpperInvariant(), _tagText);
        }

        /// <summary>Preferred width of a tag pill for this text (padding included).</summary>
        public static float TagWidth(string text)
        {
            Build();
            // The 34px added here is the pill's horizontal padding around the measured label.
            return _tagText.CalcSize(new GUIContent(text.ToUpperInvariant())).x + 34f;
        }
        /// <summary>
        /// Themed button: the skin (with its upper-cased label) is drawn on repaint over
        /// the margin-inflated rect, and an invisible plain button handles the click.
        /// </summary>
        public static bool Button(Rect r, string label, Kind kind = Kind.Normal)
        {
            Build();
            // Any other Kind value falls back to the neutral skin.
            var s = kind == Kind.Blue ? _btnBlue : kind == Kind.Danger ? _btnDanger : kind == Kind.Primary ? _btnPrimary : _btn;
            // Hover is tested against the un-inflated rect, so the haze is not hot. When GUI is
            // disabled, the resting state is drawn.
            bool hover = r.Contains(Event.current.mousePosition) && GUI.enabled;
            bool press = hover && Input.GetMouseButton(0);
            // The glow lives in the margin, so the skin is drawn inflated by it.
            if (Event.current.type == EventType.Repaint)
            {
                var inflated = Inflate(r, s.Margin);
                var cont = new GUIContent(label.ToUpperInvariant());
                s.Style.Draw(inflated, cont, hover, press, false, false);
            }
            // The invisible plain button owns the click and returns true on release. It is
            // hit-tested on r only.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        public static string Field(Rect r, string text, int max, string control)
        {
            Build();
            // The name lets callers move keyboard focus to this field.
            GUI.SetNextControlName(control);
            // The whole inflated rect, haze included, is the text field's hit area. The caller
            // gets the edited string back, capped at 'max' characters.
            return GUI.TextField(Inflate(r, _field.Margin), text, max, _field.Style);
        }

        // Large bold display text: a black outline (drawn on a ring behind a white fill)
        // for contrast + weight, plus a soft drop shadow.
        public static void Caption(Rect r, string text, int size = 44)
        {
            Build();
            var st = new GUIStyle(_title) { fontSize = size, fontStyle = FontStyle.Bold };
            Color oldColor = GUI.color;
            // GUI.color is forced to white so the per-pass text colours are not tinted, and it is
            // restored at the end.
            GUI.color = Color.white;
            // At the default size of 44, the outline radius is 2.2px and the shadow offset is
            // (0.88, 1.98).
            float o = Mathf.Max(1.4f, size * 0.05f);

            // Shadow and outline rings are drawn before the white fill so the fill stays on top.
            Vector2 sOff = new Vector2(size * 0.02f, size * 0.045f); // gentle shadow
            SetAll(st, new Color(0f, 0f, 0f, 0.38f));
            DrawRing(r, text, st, o, sOff);
            SetAll(st, Color.black);
            DrawRing(r, text, st, o, Vector2.zero);
            SetAll(st, Color.white);
            GUI.Label(r, text, st);
            GUI.color = oldColor;
        }
        static void DrawRing(Rect r, string text, GUIStyle st, float radius, Vector2 offset)
        {
            // Each ring draws 12 copies at 30° steps, so a caption costs 25 label draws.
            // Overlapping shadow copies stack darker than 0.38.
            for (int a = 0; a < 360; a += 30)
            {
                float rad = a * Mathf.Deg2Rad;
                GUI.Label(new Rect(r.x + offset.x + Mathf.Cos(rad) * radius, r.y + offset.y + Mathf.Sin(rad) * radius, r.width, r.height), text, st);
            }
        }
    }
}
