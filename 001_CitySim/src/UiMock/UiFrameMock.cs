/*
 * Draws the game's UI frame as IMGUI in a fixed 900-point-high layout scaled to the screen, with a
 * frosted-glass quad in the 3D scene behind it. OnGUI runs the passes in order: Build makes the
 * shared textures, glows and styles once. FrameTexture bakes the merged rail, minimap and bar
 * silhouette, rebuilding it only when the layout width changes. Then each band draws inside its
 * own error guard. Bands pass state forward within a pass: the rail sets the hovered group before
 * the flyout reads it, and the minimap corner sets the layers trigger and rectangle before the
 * layers popup uses them. Every visible rectangle goes into a hit list that Contains tests.
 * LateUpdate keeps the glass and backdrop quads in front of the camera and hands the glass shader
 * the mask baked with the frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;


namespace CitySim.UiMock
{
    /// <summary>
    /// The game's new UI frame: a tool rail on the left, the minimap corner and the status bar.
    ///
    /// The frame (rail + minimap + bar) is one rounded panel whose silhouette is a single
    /// signed-distance field, so the edge, fill and glow come from one evaluation per
    /// pixel. The same field also yields the mask for the frosted glass behind it.
    ///
    /// All drawing is IMGUI.
    /// </summary>
    public sealed class UiFrameMock : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes in design points, the 900-point-high space that OnGUI's matrix scales to
        /// the screen; the rail, minimap and bar rectangles in OnGUI and the shapes in FrameTexture
        /// use the same numbers.
        /// </summary>
        private const float RailW = 72f;
        private const float MapW = 196f;
        private const float MapH = 130f;
        private const float BarH = 64f;
        /// <summary>Fixed design height in points. Width is screen width / (screenHeight / H),
        /// so the layout does not move with resolution.</summary>
        private const float H = 900f;
        private const float RailRadius = 30f;
        private const float BarRadius = 32f;
        private const float MapRadius = 44f;
        private const float GlowPx = 5f;
        private const float Gap = 10f;
        /// <summary>
        /// Y where FrameTexture cuts the frame flat, leaving 10 points free under the bar at the
        /// bottom of the 900-point layout.
        /// </summary>
        private const float Hb = 890f;
        /// <summary>
        /// Width of the opaque rim inside the frame's edge; past this depth the frame texture turns
        /// clear and the glass mask turns on.
        /// </summary>
        private const float RimPx = 6f;
        private const float RailY = 64f;
        private const float RailTop = 106f;
        private const float Pitch = 48f;
        private const float Btn = 46f;
        private const float RailCapY = 36f;
        /// <summary>
        /// Points-to-pixels scale and layout width, both recomputed at the start of each OnGUI;
        /// with a 1920x1080 screen _s is 1.2 and _w is 1600.
        /// </summary>
        private float _s = 1f;
        private float _w = 1600f;
        /// <summary>
        /// Rail group index forced open by the fly:N option, or -1 for none; DrawRail clears it as
        /// soon as the pointer hovers a real rail button.
        /// </summary>
        private int _forceFly = -1;
        /// <summary>
        /// Set again in each DrawRail pass: the hovered (or forced) rail group, or -1; DrawFlyout
        /// treats any value of 0 or more as a reason to stay open.
        /// </summary>
        private int _hoverGroup = -1;
        private int _selGroup = 1;
        private string _tool = "zone-res-light";
        private string _layer = "form";
        /// <summary>
        /// Row pitch of the layers popup, computed in DrawMinimap and read by DrawLayersPopup later
        /// in the same pass.
        /// </summary>
        private float _layersStep = 57f;
        public string Alert = "Commerce wants an airport. Power use 91%.";

        /// <summary>
        /// Set only by Options: they keep the layers or top popup open and request the delayed
        /// high-resolution screenshot in Start.
        /// </summary>
        private bool _forceLayers, _forceTop;
        private bool _hd;

        /// <summary>Shows the preview backdrop behind the glass.</summary>
        public bool Preview;

        /// <summary>Options from the smoke command line: fly:N opens a rail group, layers and top
        /// open their popups, hd takes a high-resolution screenshot.</summary>
        public void Options(string line)
        {
            // A null line counts as empty, and tokens that match no option, including empty ones
            // from repeated spaces, are ignored.
            foreach (var c in (line ?? "").Split(' '))
            {
                // The number after "fly:" becomes the forced group; DrawRail only uses it when it
                // lies within the group list.
                if (c.StartsWith("fly:")) int.TryParse(c.Substring(4), out _forceFly);
                else if (c == "layers") _forceLayers = true;
                else if (c == "top") _forceTop = true;
                else if (c == "hd") _hd = true;
            }
        }

        /// <summary>
        /// Which rail group the flyout shows. While the pointer is on a rail button the
        /// hovered group wins; otherwise the remembered one.
        /// </summary>
        private int _flyGroup;
        /// <summary>
        /// Fade levels from 0 to 1 that persist across frames; each moves a fifth of a second's
        /// worth toward its target per pass, and a popup counts as hovered only once its alpha
        /// passes 0.05, so an invisible popup rectangle cannot hold it open.
        /// </summary>
        private float _flyAlpha;
        private float _layersAlpha;
        private float _topAlpha;
        private bool _hoverFly, _hoverLayers, _hoverTop;
        /// <summary>
        /// Popup rectangles kept from the previous pass so hover can be tested before the popup is
        /// drawn again.
        /// </summary>
        private Rect _flyRect, _layersRect, _topRect;

        public bool Contains(Vector2 guiPoint)
        {
            // Converts a GUI point to layout points by dividing by the current scale, so at _s =
            // 1.2 the point (120, 960) tests as (100, 800), inside the minimap rectangle.
            var p = new Vector2(guiPoint.x / _s, guiPoint.y / _s);
            // The list is cleared only on Layout events, so later events in the same frame add the
            // same rectangles again; repeats don't change the result.
            foreach (var r in _hit) if (r.Contains(p)) return true;
            return false;
        }

        // ---- built once -------------------------------------------------------------

        private bool _ready;
        /// <summary>
        /// Shared textures built by Build or OnGUI; _frame is rebuilt together with _glassMask
        /// whenever the layout width changes, and _frameW records the width it was baked for.
        /// </summary>
        private Texture2D _white, _map, _frame, _round8, _round8Line, _round4, _round4Line, _round12, _quarter, _chevron;
        private int _frameW;
        private GUIStyle _label, _value, _name, _date, _title, _toolName, _cost, _alert, _small;
        private Font _regular, _medium, _bold;
        // Soft glows behind panels, hovered and selected buttons and the budget bars. Built once;
        // a flyout fades by changing alpha, not by rebuilding.
        private Glow _gPanel, _gHover, _gOn, _gBar0, _gBar1, _gBar2;
        /// <summary>
        /// The glass mask made by FrameTexture alongside the frame; LateUpdate pushes it to the
        /// glass material every frame because a width change swaps it for a new texture.
        /// </summary>
        private Texture2D _glassMask;
        private GameObject _glassGo, _backdropGo;
        private Material _glassMat, _backdropMat;
        private Camera _cam;
        private const int GlassLayer = 30;   // an otherwise unused layer

        /// <summary>
        /// Cache of loaded resources keyed by path; a missing resource is stored as null so it is
        /// not looked up again.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _icons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Hit rectangles in layout points: the three frame parts plus whatever popups and handles
        /// were visible this frame.
        /// </summary>
        private readonly List<Rect> _hit = new List<Rect>();
        /// <summary>
        /// RoundFill's textures, keyed by rounded width, height and radius.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _shapes = new Dictionary<string, Texture2D>();

        private static readonly Color Frost = new Color(0.97f, 0.98f, 1f, 0.86f);
        private static readonly Color FrostSolid = new Color(0.97f, 0.98f, 1f, 1f);
        private static readonly Color Ink = new Color32(28, 40, 64, 255);
        private static readonly Color InkDim = new Color32(96, 110, 136, 255);
        private static readonly Color Accent = new Color32(66, 133, 244, 255);
        private static readonly Color Gold = new Color32(242, 184, 75, 255);
        private static readonly Color ButtonFill = new Color(1f, 1f, 1f, 0.55f);
        private static readonly Color ButtonHover = new Color(1f, 1f, 1f, 0.95f);

        /// <summary>
        /// One Gaussian shadow term: ShadowAlpha uses half the blur as the sigma, moves the
        /// half-strength point outward by the spread, and scales the whole term by the alpha.
        /// </summary>
        private struct Shadow
        {
            public float Blur;
            public float Spread;
            public float Alpha;

            public Shadow(float blur, float spread, float alpha)
            {
                Blur = blur;
                Spread = spread;
                Alpha = alpha;
            }
        }

        /// <summary>A glow colour and its shadows; textures are cached per set of glowing edges.</summary>
        private sealed class Glow
        {
            public Color Colour;
            public Shadow[] Shadows;
            public int Extent;
            public readonly Dictionary<int, Texture2D> Variants = new Dictionary<int, Texture2D>();
        }

        private static Texture2D NewTex(int w, int h)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        /// <summary>Complementary error function, polynomial approximation.</summary>
        private static float Erfc(float x)
        {
            // Computes erf on |x| with a fifth-order polynomial in t times exp(-x²), then mirrors
            // it, so erfc(0) is 1, large positive x goes toward 0 and large negative x toward 2.
            float t = 1f / (1f + 0.3275911f * Mathf.Abs(x));
            float erf = 1f - ((((1.0614054f * t - 1.4531521f) * t + 1.4214138f) * t - 0.28449672f) * t + 0.2548296f) * t * Mathf.Exp(-x * x);
            return x >= 0f ? 1f - erf : 1f + erf;
        }

        /// <summary>Combined coverage of Gaussian shadows at distance d from the shape edge.</summary>
        private static float ShadowAlpha(float d, Shadow[] shadows)
        {
            // Adds up the shadows as independent layers: the chance that a pixel stays clear is
            // the product of each layer's (1 - a). Two layers of 0.25 therefore give 1 - 0.75 ×
            // 0.75 = 0.4375, not 0.5.
            float clear = 1f;
            foreach (var s in shadows)
            {
                float sigma = Mathf.Max(0.3f, s.Blur * 0.5f);
                // At the shape edge plus the spread, erfc is 1, so a layer gives half its alpha;
                // deep inside it tends to its full alpha and far outside to 0. For the panel glow
                // (blur 16, alpha 0.5), the edge value is 0.25.
                float a = s.Alpha * 0.5f * Erfc((d - s.Spread) / (sigma * 1.41421f));
                clear *= 1f - a;
            }
            return 1f - clear;
        }

        private static Glow MakeGlow(Color c, params Shadow[] shadows)
        {
            float extent = 0f;
            // Extent is how far past the edge the glow texture must reach: the spread plus 1.6
            // blur widths, rounded up. The panel glow gives 0 + 16 × 1.6 = 25.6, so 26 pixels.
            foreach (var s in shadows) extent = Mathf.Max(extent, s.Spread + s.Blur * 1.6f);
            return new Glow { Colour = c, Shadows = shadows, Extent = Mathf.CeilToInt(extent) };
        }

        private static Texture2D GlowVariant(Glow g, bool left, bool top, bool right, bool bottom)
        {
            // One bit per glowing side, so all sixteen side combinations get their own cached
            // texture in the glow's Variants.
            int key = (left ? 1 : 0) | (top ? 2 : 0) | (right ? 4 : 0) | (bottom ? 8 : 0);
            if (g.Variants.TryGetValue(key, out var t)) return t;
            int el = left ? g.Extent : 0, et = top ? g.Extent : 0, er = right ? g.Extent : 0, eb = bottom ? g.Extent : 0;
            // A 24-pixel core plus the extent on each glowing side; the panel glow with all sides
            // on is 26 + 26 + 24 = 76 pixels square.
            int w = el + er + 24, h = et + eb + 24;
            t = NewTex(w, h);
            var px = new Color[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                // fy counts from the top of the texture, as GUI drawing does, so the top extent
                // lies at the top of the image as drawn.
                float fx = x + 0.5f, fy = h - y - 0.5f;
                float dx = Mathf.Max(el - fx, fx - (w - er));
                float dy = Mathf.Max(et - fy, fy - (h - eb));
                // Distance outside the inner core: the true corner distance when the pixel lies
                // past the core on both axes, otherwise the larger axis distance, which is
                // negative inside the core.
                float d = dx > 0f && dy > 0f ? Mathf.Sqrt(dx * dx + dy * dy) : Mathf.Max(dx, dy);
                px[y * w + x] = new Color(g.Colour.r, g.Colour.g, g.Colour.b, ShadowAlpha(d, g.Shadows));
            }
            t.SetPixels(px); t.Apply(false, true);
            g.Variants[key] = t;
            return t;
        }

        /// <summary>Draws a glow around r as a nine-slice, only on the edges asked for.</summary>
        private void GlowRect(Rect r, Glow g, float alpha, bool left = true, bool top = true, bool right = true, bool bottom = true)
        {
            if (g == null) return;
            var tex = GlowVariant(g, left, top, right, bottom);
            // The nine-slice border keeps each glow margin plus 8 pixels of the core at their
            // baked size and stretches only the middle 8 pixels of the core to cover r. Sides that
            // are off get no margin, so the glow stops flush with r there.
            float el = left ? g.Extent : 0, et = top ? g.Extent : 0, er = right ? g.Extent : 0, eb = bottom ? g.Extent : 0;
            // The alpha goes in through GUI.color and is reset to white after drawing, so a
            // popup's glow fades with the popup.
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(new Rect(r.x - el, r.y - et, r.width + el + er, r.height + et + eb), tex, ScaleMode.StretchToFill, true, 0f,
                            Color.white, new Vector4(el + 8f, et + 8f, er + 8f, eb + 8f), 0f);
            GUI.color = Color.white;
        }

        /// <summary>A rounded square, filled, or an outline of the given line width.</summary>
        private static Texture2D Rounded(float radius, float line)
        {
            // Two radii plus 8 pixels of margin, so a radius of 8 gives a 24-pixel texture that
            // leaves room for the one-pixel antialiasing.
            int n = Mathf.CeilToInt(radius) * 2 + 8;
            var t = NewTex(n, n); var px = new Color[n * n];
            float half = n * 0.5f;
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                float d = BoxSdf(x + 0.5f - half, y + 0.5f - half, half, half, radius);
                // A fill uses 0.5 - d, a one-pixel ramp across the edge. An outline puts a band of
                // the given width just inside the edge: for a line of 2, alpha is 1 at d = -1 and
                // falls to 0.5 at d = 0 and at d = -2.
                float a = line > 0f ? Mathf.Clamp01(0.5f - Mathf.Abs(d + line * 0.5f) + line * 0.5f) : Mathf.Clamp01(0.5f - d);
                px[y * n + x] = new Color(1f, 1f, 1f, a);
            }
            t.SetPixels(px); t.Apply(false, true); return t;
        }

        /// <summary>Signed distance to a rounded box centred on the origin.</summary>
        private static float BoxSdf(float px, float py, float hx, float hy, float r)
        {
            // Distance in the corner-centred frame: q is positive on an axis where the point lies
            // beyond the straight part of the side. Outside this gives the distance to the arc,
            // inside the negative distance to the nearest side. The result is 0 on the edge and
            // negative inside.
            float qx = Mathf.Abs(px) - (hx - r);
            float qy = Mathf.Abs(py) - (hy - r);
            return new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        }

        /// <summary>Cuts an elliptic end into the quadrant right of and below (cx, cy).</summary>
        private static float SweptEnd(float boxD, float fx, float fy, float cx, float cy, float rx, float ry)
        {
            // Points with fx at or left of cx, or fy at or past cy, keep the box distance
            // unchanged.
            if (fx <= cx || fy >= cy) return boxD;
            float ux = (fx - cx) / rx;
            float uy = (cy - fy) / ry;
            // Approximates the distance to the ellipse as the normalised radius minus 1, times the
            // smaller radius; taking the max with the box distance intersects the box with the
            // ellipse, trimming it to the elliptic end.
            float e = (Mathf.Sqrt(ux * ux + uy * uy) - 1f) * Mathf.Min(rx, ry);
            return Mathf.Max(boxD, e);
        }

        private static float SmoothMin(float a, float b, float k)
        {
            // Polynomial smooth minimum: when a and b differ by k or more, h is 0 or 1 and the
            // plain min comes out. Closer values blend, and at a = b = 0 with k = 18 the result is
            // -4.5, which rounds the seams where shapes meet.
            float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
            return Mathf.Lerp(b, a, h) - k * h * (1f - h);
        }

        /// <summary>
        /// The frame panel at layout size: rail, minimap and bar merged into one field. Also
        /// writes the glass mask, whose red channel is the depth inside the rim.
        /// </summary>
        private Texture2D FrameTexture(int w, out Texture2D glass)
        {
            // Baked at the 900-point layout height with one pixel per layout point; OnGUI
            // stretches it over the full layout, so it is sharp only when _s is near 1.
            int h = 900;
            var t = NewTex(w, h); var px = new Color[w * h];
            glass = NewTex(w, h); var mask = new Color[w * h];
            float mapTop = 760f, barTop = 826f;
            float railBottom = mapTop + 40f;
            float railCy = (RailY + railBottom) / 2f, railHy = (railBottom - RailY) / 2f;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                // Texture rows run bottom-up while the layout runs top-down, so fy turns row y
                // into a layout y; every number below is in layout points.
                float fx = x + 0.5f, fy = H - y - 0.5f;
                // The rail is a box centred at x = -4 with half-width 76, spanning -80 to 72
                // (RailW), from RailY at 64 down to 800. Its top between y 64 and 100 is cut by an
                // ellipse centred at (0, 100) with radii 72 by 36, giving the swept cap.
                float rail = SweptEnd(BoxSdf(fx - -4f, fy - railCy, 76f, railHy, 2f), fx, fy, 0f, 100f, RailW, RailCapY);
                // The minimap box spans x -80 to 196 (MapW) and y 760 to 930 with a radius of 44;
                // everything below 890 is cut off further down.
                float map = BoxSdf(fx - 58f, fy - (mapTop + 85f), 138f, 85f, MapRadius);
                float barL = 136f, barR = w - 8f;
                // The bar runs from x 136, under the minimap, to 8 points short of the right edge,
                // and from y 826 down past the bottom cut.
                float bar = BoxSdf(fx - (barL + barR) / 2f, fy - (barTop + 52f), (barR - barL) / 2f, 52f, BarRadius);
                // Joining the three fields with an 18-point smooth minimum gives fillets where
                // rail meets minimap and minimap meets bar, instead of sharp inner corners.
                float d = SmoothMin(rail, map, 18f);
                d = SmoothMin(d, bar, 18f);
                // Cuts the merged shape flat at Hb so the frame floats 10 points above the screen
                // bottom.
                d = Mathf.Max(d, fy - Hb);
                // The flat cut would leave square bottom corners, so circles round them: radius 34
                // centred at (34, 856) on the left and the bar radius centred 32 points in from
                // the bar's right end. Both reach exactly y 890.
                if (fx < 34f && fy > 856f) d = Mathf.Max(d, new Vector2(fx - 34f, fy - 856f).magnitude - 34f);
                if (fx > barR - BarRadius && fy > 858f) d = Mathf.Max(d, new Vector2(fx - (barR - BarRadius), fy - 858f).magnitude - BarRadius);
                // cover antialiases the outer edge over one point; inside is the depth from the
                // edge, 0 outside.
                float cover = Mathf.Clamp01(0.5f - d);
                float inside = Mathf.Max(0f, -d);
                // rim stays 1 until the depth reaches RimPx - 0.5 and is 0 from RimPx + 0.5, so
                // only a 6-point band is opaque and the interior is left to the glass.
                float rim = 1f - Mathf.Clamp01(inside - RimPx + 0.5f);
                var fill = new Color(0.985f, 0.99f, 1f);
                // A Gaussian line centred at depth RimPx, peaking at 0.55, blends the fill toward
                // a blue-grey tone and forms the crease where rim meets glass.
                float crease = Mathf.Exp(-((inside - RimPx) * (inside - RimPx)) / 0.8f) * 0.55f;
                var col = Color.Lerp(fill, new Color(0.8f, 0.84f, 0.9f), crease);
                // Outer halo: 0.36 at the edge, fading to 0 five points out. The (1 - cover)
                // factor below keeps it off the inside of the shape.
                float halo = 0.6f * Mathf.Clamp01(1f - d / GlowPx);
                halo *= halo;
                float a = cover * Mathf.Max(rim, crease);
                px[y * w + x] = new Color(col.r, col.g, col.b, a + halo * (1f - cover));
                // The mask's red channel ramps from 0 at the rim to 1 at 24 points deeper, and its
                // alpha is the inside past the rim. The glass therefore shows exactly where the
                // frame texture is clear.
                mask[y * w + x] = new Color(Mathf.Clamp01((inside - RimPx) / 24f), 1f, 1f, cover * Mathf.Clamp01(inside - RimPx + 0.5f));
            }
            t.SetPixels(px); t.Apply(false, true);
            glass.SetPixels(mask); glass.Apply(false, true);
            return t;
        }

        /// <summary>
        /// The frosted panel is a quad placed in front of the main camera, drawn with
        /// CitySim/FrostedGlass and masked by the frame's silhouette.
        ///
        /// The shader needs URP's _CameraOpaqueTexture, which URP only copies when the asset and
        /// the camera both ask for it, so both are switched on here.
        ///
        /// Preview only: a backdrop image stands in for the city behind the glass.
        /// </summary>
        private void EnsureGlass()
        {
            // Stops once the quad exists. With no camera, or no glass shader, it makes nothing and
            // the next OnGUI tries again.
            if (_glassGo != null) return;
            _cam = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            if (_cam == null) return;
            var asset = UniversalRenderPipeline.asset;
            if (asset != null) asset.supportsCameraOpaqueTexture = true;
            var d = _cam.GetUniversalAdditionalCameraData();
            if (d != null) d.requiresColorTexture = true;

            var shader = Shader.Find("CitySim/FrostedGlass");
            if (shader == null) { Debug.LogError("UiFrameMock: shader CitySim/FrostedGlass not found, no frosted glass"); return; }
            _glassMat = new Material(shader) { name = "Frosted glass (runtime)", hideFlags = HideFlags.DontSave };
            _glassGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _glassGo.name = "UiFrostedGlass";
            // The quad primitive's collider is removed so the glass does not take part in physics
            // or raycasts.
            Destroy(_glassGo.GetComponent<Collider>());
            // The layer keeps both quads apart from the scene, which matters in preview, where the
            // camera is limited to this one layer.
            _glassGo.layer = GlassLayer;
            _glassGo.GetComponent<MeshRenderer>().sharedMaterial = _glassMat;
            _glassGo.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            if (Preview)
            {
                var tex = Resources.Load<Texture2D>("UI/PreviewBackdrop");
                var unlit = Shader.Find("Universal Render Pipeline/Unlit");
                if (tex != null && unlit != null)
                {
                    _backdropMat = new Material(unlit) { name = "Preview backdrop (runtime)", hideFlags = HideFlags.DontSave };
                    _backdropMat.SetTexture("_BaseMap", tex);
                    _backdropMat.mainTexture = tex;
                    _backdropGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    _backdropGo.name = "UiPreviewBackdrop";
                    Destroy(_backdropGo.GetComponent<Collider>());
                    _backdropGo.layer = GlassLayer;
                    _backdropGo.GetComponent<MeshRenderer>().sharedMaterial = _backdropMat;
                    _backdropGo.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // Preview has no scene, so the camera draws only the glass layer.
                _cam.cullingMask = 1 << GlassLayer;
            }
        }

        // Both quads follow the camera each frame, sized to fill the view at their distance:
        // the glass close in front, the backdrop far behind it.
        private void LateUpdate()
        {
            // The glass quad goes 4 units in front of the camera and the backdrop 200 units, so
            // the glass draws over the backdrop.
            if (_glassGo == null || _cam == null) return;
            PlaceQuad(_glassGo.transform, 4f);
            if (_backdropGo != null) PlaceQuad(_backdropGo.transform, 200f);
            if (_glassMat != null && _glassMask != null) _glassMat.SetTexture("_Mask", _glassMask);
        }

        private void PlaceQuad(Transform q, float dist)
        {
            // Height of the view at that distance: with a 60° field of view, 4 units away it is 2
            // × 4 × tan 30° ≈ 4.62, and the width is that times the aspect. The quad primitive is
            // one unit square, so the scale is the size.
            float h = 2f * dist * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float w = h * _cam.aspect;
            q.position = _cam.transform.position + _cam.transform.forward * dist;
            q.rotation = _cam.transform.rotation;
            q.localScale = new Vector3(w, h, 1);
        }

        private IEnumerator Start()
        {
            // _hd is set only by Options, so the screenshot happens only if Options ran before
            // this coroutine started.
            if (!_hd) yield break;
            // Let the view settle before the high-resolution shot.
            yield return new WaitForSecondsRealtime(4f);
            var f = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "uishot-hd.png"));
            // A supersize factor of 3 writes the shot at three times the screen resolution, to the
            // folder above Application.dataPath.
            ScreenCapture.CaptureScreenshot(f, 3);
            Debug.Log("UiFrameMock HD snapshot written to " + f);
        }

        private void OnDestroy()
        {
            // Removes the two quads this component created; the textures and materials are left
            // alone here.
            if (_glassGo != null) Destroy(_glassGo);
            if (_backdropGo != null) Destroy(_backdropGo);
        }

        /// <summary>A quarter disc for the top tab's closed handle.</summary>
        private static Texture2D Quarter(int size)
        {
            var t = NewTex(size, size); var px = new Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
            {
                // Distance from the texture's top-right corner, as drawn, so the disc of radius
                // size leaves a quarter disc rounded toward the bottom-left. That matches the
                // handle sitting in the screen's top-right corner.
                float dx = x + 0.5f - size, dy = y + 0.5f - size;
                float d = Mathf.Sqrt(dx * dx + dy * dy) - size;
                px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - d));
            }
            t.SetPixels(px); t.Apply(false, true); return t;
        }

        /// <summary>
        /// A chevron stroke from the path M6 9 12 15 18 9 in a 24px box, 3px wide, drawn at 48px.
        /// </summary>
        private static Texture2D Chevron()
        {
            int n = 48;
            var t = NewTex(n, n); var px = new Color[n * n];
            // k = 2 maps the 24-unit path box to 48 pixels; y is flipped so the path's top-down
            // coordinates come out upright.
            float k = n / 24f;
            var p0 = new Vector2(6f, 9f) * k;
            var p1 = new Vector2(12f, 15f) * k;
            var p2 = new Vector2(18f, 9f) * k;
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                var p = new Vector2(x + 0.5f, n - y - 0.5f);
                // Distance to the nearer of the two segments minus a half-width of 1.5 units, so
                // the stroke is 3 units wide. Dividing by k below antialiases over one path unit,
                // that is two pixels.
                float d = Mathf.Min(SegDist(p, p0, p1), SegDist(p, p1, p2)) - 1.5f * k;
                px[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - d / k));
            }
            t.SetPixels(px); t.Apply(false, true); return t;
        }

        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // Projects p onto the segment and clamps to its ends, so points past an end measure to
            // that end point.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - a - ab * t).magnitude;
        }

        private static Texture2D MapTexture(int w, int h, float radius)
        {
            var t = NewTex(w, h); var px = new Color[w * h];
            // A stylised city cross, only so the disc does not read as a plain cookie.
            var water = (Color)new Color32(143, 173, 198, 255);
            var land = (Color)new Color32(107, 143, 78, 255);
            var gold = (Color)new Color32(212, 178, 90, 255);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                // u and v are normalised with v flipped to run bottom-up; dx and dy put the coast
                // circle at 0.4 of the texture size.
                float u = (x + 0.5f) / w, v = 1f - (y + 0.5f) / h;
                float dx = (u - 0.5f) / 0.4f, dy = (v - 0.5f) / 0.4f;
                var ang = Mathf.Atan2(dy, dx);
                // The coast radius wobbles with the angle around a circle, two and three lobes, so
                // land versus water traces an uneven island.
                float coast = 1f + 0.10f * Mathf.Sin(ang * 2f + 0.8f) + 0.06f * Mathf.Cos(ang * 3f);
                var c = (dx * dx + dy * dy < coast) ? land : water;
                if (u > 0.4f && u < 0.64f && v > 0.4f && v < 0.62f) c = Color.Lerp(c, gold, 0.85f);
                // A rectangle outline about 0.015 wide between u 0.32 to 0.54 and v 0.5 to 0.7 is
                // drawn in white as a road loop.
                bool road = (u > 0.32f && u < 0.54f && v > 0.5f && v < 0.7f && (u < 0.335f || u > 0.525f || v < 0.515f || v > 0.685f));
                if (road) c = Color.white;
                // The alpha is a rounded box over the whole texture, so the picture gets rounded
                // corners with a one-pixel antialiased edge.
                c.a = Mathf.Clamp01(0.5f - BoxSdf(x + 0.5f - w / 2f, y + 0.5f - h / 2f, w / 2f, h / 2f, radius));
                px[y * w + x] = c;
            }
            t.SetPixels(px); t.Apply(false, true); return t;
        }
        private Texture2D Load(string path)
        {
            if (_icons.TryGetValue(path, out var t)) return t;
            t = Resources.Load<Texture2D>(path);
            _icons[path] = t;
            return t;
        }

        /// <summary>
        /// A base icon with a blurred shadow, a glow hugging its silhouette and a grey copy.
        /// </summary>
        private sealed class IconSet
        {
            public Texture2D Icon;       // the base icon
            public Texture2D Shadow;     // base icon silhouette, slightly blurred; drawn black 1px down
            public Texture2D GlowNear;   // base icon silhouette, wider blur; the hover and on glow
            public Texture2D Grey;       // desaturated icon for the locked state
            public int Pad;              // silhouettes extend this far past the icon, native px
        }
        enum IconState { Normal, Hover, On, Locked }

        private readonly Dictionary<string, IconSet> _iconSets = new Dictionary<string, IconSet>();

        /// <summary>Tools can have their own icon (the three zoning hammers, dezone); groups fall back to theirs.</summary>
        private IconSet Tool(string group, string tool)
        {
            // Looks for a tool-specific icon first, and otherwise uses the group's rail icon; the
            // tool lookup goes to Resources each call, while Set caches by the path it gets.
            return Set(Resources.Load<Texture2D>("UI/Icons/tools/" + tool) != null
                ? "UI/Icons/tools/" + tool : "UI/Icons/rail/" + group);
        }
        private IconSet Rail(string name) { return Set("UI/Icons/rail/" + name); }

        /// <summary>The load, traffic and transit layers share the roads icon.</summary>
        private IconSet Layer(string id)
        {
            return Set("UI/Icons/layers/" + (id == "load" || id == "jt" || id == "transit" ? "roads" : id));
        }

        private IconSet Set(string path)
        {
            // Entries are cached per path even when the icon is missing or unreadable, so failures
            // are not retried; such sets keep null Shadow, GlowNear and Grey, and DrawIcon skips
            // those layers.
            if (_iconSets.TryGetValue(path, out var s)) return s;
            var icon = Load(path);
            s = new IconSet { Icon = icon };
            _iconSets[path] = s;
            if (icon == null) return s;
            Color[] src;
            // GetPixels throws on a texture that is not CPU-readable; the set then holds only the
            // icon, without shadow, glow or grey.
            try { src = icon.GetPixels(); }
            catch (Exception) { return s; }
            int w = icon.width, h = icon.height;
            // 12 pixels of padding leaves room for the wider blur, whose kernel reaches 9 pixels
            // at a sigma of 3, so the glow is not cut at the icon's box.
            const int pad = 12;
            s.Pad = pad;
            int pw = w + 2 * pad, ph = h + 2 * pad;
            var alpha = new float[pw * ph];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                alpha[(y + pad) * pw + x + pad] = src[y * w + x].a;
            s.Shadow = Silhouette(Blur(alpha, pw, ph, 1.2f), pw, ph);
            s.GlowNear = Silhouette(Blur(alpha, pw, ph, 3f), pw, ph);
            var grey = new Color[w * h];
            for (int i = 0; i < grey.Length; i++)
            {
                var c = src[i];
                // Luminance from the usual 0.299/0.587/0.114 weights; each channel moves 80% of
                // the way toward it, leaving a trace of colour.
                float lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                grey[i] = new Color(Mathf.Lerp(c.r, lum, 0.8f), Mathf.Lerp(c.g, lum, 0.8f), Mathf.Lerp(c.b, lum, 0.8f), c.a);
            }
            s.Grey = NewTex(w, h);
            s.Grey.SetPixels(grey);
            s.Grey.Apply(false, true);
            return s;
        }

        private static Texture2D Silhouette(float[] alpha, int w, int h)
        {
            var t = NewTex(w, h); var px = new Color[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha[i]));
            t.SetPixels(px); t.Apply(false, true); return t;
        }

        /// <summary>Separable Gaussian blur, edges clamped.</summary>
        private static float[] Blur(float[] src, int w, int h, float sigma)
        {
            // The kernel reaches 3 sigma each side: sigma 1.2 gives a radius of 4 (9 taps), sigma
            // 3 a radius of 9 (19 taps). The weights are normalised to sum to 1.
            int r = Mathf.CeilToInt(sigma * 3f);
            var kernel = new float[2 * r + 1];
            float sum = 0f;
            for (int i = -r; i <= r; i++)
            {
                kernel[i + r] = Mathf.Exp(-(i * i) / (2f * sigma * sigma));
                sum += kernel[i + r];
            }
            for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;
            var tmp = new float[w * h];
            var dst = new float[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                float acc = 0f;
                // Horizontal pass into tmp and then a vertical pass from it; reads past the edges
                // repeat the edge pixel.
                for (int i = -r; i <= r; i++) acc += src[y * w + Mathf.Clamp(x + i, 0, w - 1)] * kernel[i + r];
                tmp[y * w + x] = acc;
            }
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                float acc = 0f;
                for (int i = -r; i <= r; i++) acc += tmp[Mathf.Clamp(y + i, 0, h - 1) * w + x] * kernel[i + r];
                dst[y * w + x] = acc;
            }
            return dst;
        }

        private void Build()
        {
            // Builds again if _round8 has been destroyed, since Unity then compares it equal to
            // null, even after _ready was set.
            if (_ready && _round8 != null) return;
            _ready = true;
            _white = Texture2D.whiteTexture;
            _gPanel = MakeGlow(Color.white, new Shadow(16f, 0f, 0.5f));
            _gHover = MakeGlow(Accent, new Shadow(10f, 0f, 0.35f));
            _gOn = MakeGlow(Accent, new Shadow(12f, 1f, 0.5f));
            _gBar0 = MakeGlow(new Color32(59, 163, 111, 255), new Shadow(6f, 0f, 0.45f));
            _gBar1 = MakeGlow(new Color32(76, 143, 217, 255), new Shadow(6f, 0f, 0.45f));
            _gBar2 = MakeGlow(new Color32(217, 164, 65, 255), new Shadow(6f, 0f, 0.45f));
            _round8 = Rounded(8f, 0f);
            _round8Line = Rounded(8f, 2f);
            _round4 = Rounded(4f, 0f);
            _round4Line = Rounded(4f, 1.5f);
            _round12 = Rounded(12f, 0f);
            _quarter = Quarter(64);
            _chevron = Chevron();
            _map = MapTexture(132, 116, 18f);
            _regular = Resources.Load<Font>("UI/Fonts/Roboto-Regular");
            _medium = Resources.Load<Font>("UI/Fonts/Roboto-Medium");
            _bold = Resources.Load<Font>("UI/Fonts/Roboto-Bold");
            // Fallback chain: missing medium falls back to regular, missing bold to medium, and
            // missing regular to an OS font picked from the listed family names.
            if (_regular == null) _regular = Font.CreateDynamicFontFromOSFont(new[] { "Roboto", "Segoe UI", "DejaVu Sans", "Arial" }, 16);
            if (_medium == null) _medium = _regular;
            if (_bold == null) _bold = _medium;
            _label = Mk(_medium, 12, TextAnchor.MiddleLeft, InkDim);
            _value = Mk(_regular, 20, TextAnchor.MiddleLeft, Ink);
            _name = Mk(_medium, 19, TextAnchor.MiddleLeft, Ink);
            _date = Mk(_regular, 17, TextAnchor.MiddleLeft, InkDim);
            _title = Mk(_medium, 15, TextAnchor.MiddleLeft, Ink);
            _toolName = Mk(_regular, 15, TextAnchor.MiddleLeft, Ink);
            _cost = Mk(_regular, 12, TextAnchor.MiddleRight, InkDim);
            _alert = Mk(_medium, 18, TextAnchor.MiddleLeft, Ink);
            _small = Mk(_medium, 12, TextAnchor.MiddleCenter, Ink);
        }

        private static GUIStyle Mk(Font f, int size, TextAnchor anchor, Color c)
        {
            // Each style copies the skin's label and drops padding, margin, wrapping and clipping,
            // so text sits exactly at the rectangles given and can run past them.
            var st = new GUIStyle(GUI.skin.label)
            {
                font = f,
                fontSize = size,
                fontStyle = FontStyle.Normal,
                alignment = anchor,
                clipping = TextClipping.Overflow,
                wordWrap = false,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0)
            };
            UiTheme.SetAll(st, c);
            return st;
        }

        private void Fill(Rect r, Color c)
        {
            // Tints the shared white texture through GUI.color and restores white afterwards, so
            // later draws are not tinted.
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = Color.white;
        }

        /// <summary>A rounded rect at its exact pixel size; textures are cached per size and radius.</summary>
        private void RoundFill(Rect r, float radius, Color c)
        {
            // The texture is baked at the rectangle's size in layout points, at least 2 by 2, with
            // a key such as "46x46r10"; every new size or radius adds a cached texture.
            int w = Mathf.Max(2, Mathf.RoundToInt(r.width));
            int h = Mathf.Max(2, Mathf.RoundToInt(r.height));
            string key = w + "x" + h + "r" + radius;
            if (!_shapes.TryGetValue(key, out var t))
            {
                t = NewTex(w, h);
                var px = new Color[w * h];
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                    px[y * w + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - BoxSdf(x + 0.5f - w / 2f, y + 0.5f - h / 2f, w / 2f, h / 2f, radius)));
                t.SetPixels(px); t.Apply(false, true);
                _shapes[key] = t;
            }
            GUI.color = c;
            GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;
        }

        private void Nine(Rect r, Texture2D tex, int border, Color tint)
        {
            GUI.color = tint;
            GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true, 0f, Color.white, new Vector4(border, border, border, border), 0f);
            GUI.color = Color.white;
        }

        private void Text(Rect r, string text, GUIStyle st, Color c)
        {
            // Styles are shared between calls, so the colour is set again on every draw before the
            // label.
            UiTheme.SetAll(st, c);
            GUI.Label(r, text, st);
        }

        private float Width(GUIStyle st, string text)
        {
            return st.CalcSize(new GUIContent(text)).x;
        }

        /// <summary>The colour with its alpha scaled; used to fade a whole panel.</summary>
        private static Color Tint(Color c, float a) { c.a *= a; return c; }

        private void DrawIcon(IconSet s, Rect box, IconState state, float alpha)
        {
            if (s == null || s.Icon == null) return;
            // Fits the icon inside the box while keeping its aspect ratio: a 64-pixel icon in a
            // 36-point box gets k = 0.5625, and its 12-pixel pad becomes 6.75 points around it.
            float k = Mathf.Min(box.width / s.Icon.width, box.height / s.Icon.height);
            float w = s.Icon.width * k, h = s.Icon.height * k;
            var r = new Rect(box.center.x - w / 2f, box.center.y - h / 2f, w, h);
            var padded = new Rect(r.x - s.Pad * k, r.y - s.Pad * k, w + 2 * s.Pad * k, h + 2 * s.Pad * k);
            // Layers in order: a black shadow at 30% one point down, except when locked; then an
            // accent glow at 55% when on or 35% when hovered; then the icon, or its grey copy at
            // 45% when locked. Every layer scales by alpha.
            if (s.Shadow != null && state != IconState.Locked)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.3f * alpha);
                GUI.DrawTexture(new Rect(padded.x, padded.y + 1f, padded.width, padded.height), s.Shadow, ScaleMode.StretchToFill, true);
            }
            if (s.GlowNear != null && (state == IconState.Hover || state == IconState.On))
            {
                GUI.color = new Color(Accent.r, Accent.g, Accent.b, (state == IconState.On ? 0.55f : 0.35f) * alpha);
                GUI.DrawTexture(padded, s.GlowNear, ScaleMode.StretchToFill, true);
            }
            GUI.color = state == IconState.Locked ? new Color(1f, 1f, 1f, 0.45f * alpha) : new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(r, state == IconState.Locked && s.Grey != null ? s.Grey : s.Icon, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;
        }

        private void Button(Rect r, bool over, bool on, float alpha)
        {
            // The selected state wins over hover: a selected button gets the faint accent fill
            // even under the pointer.
            if (on) { RoundFill(r, 10f, Tint(Accent, 0.16f * alpha)); return; }
            if (over) RoundFill(r, 10f, Tint(Color.white, 0.85f * alpha));
        }

        private void Panel(Rect r, float a)
        {
            // Glow on all four sides first, so the 94% frost fill covers the glow's inner part and
            // only the soft edge shows.
            GlowRect(r, _gPanel, a, true, true, true, true);
            RoundFill(r, 12f, new Color(FrostSolid.r, FrostSolid.g, FrostSolid.b, 0.94f * a));
        }

        private void Row(Rect row, bool on, bool over, float a)
        {
            // As with Button, selected wins over hover, with an accent tint of 14% against 7%.
            if (on) { RoundFill(row, 8f, Tint(Accent, 0.14f * a)); return; }
            if (over) RoundFill(row, 8f, Tint(Accent, 0.07f * a));
        }

        /// <summary>A throwing band must not blank the bands after it; it draws nothing this
        /// frame and says why once in the log, rather than every tick for the rest of
        /// the session.</summary>
        private readonly HashSet<string> _reported = new HashSet<string>();

        private void Section(string name, Action draw)
        {
            // Runs one band; an exception drops only that band's remaining drawing for this pass.
            try { draw(); }
            catch (Exception e)
            {
                if (_reported.Add(name)) Debug.LogError("UiFrameMock " + name + " failed: " + e);
                // A throw can leave GUI.color tinted partway through a draw, so it is reset before
                // the next band runs.
                GUI.color = Color.white;
            }
        }

        void OnGUI()
        {
            // Build has to come first because every band uses its textures, glows and styles.
            Build();
            _s = Screen.height / H;
            _w = Screen.width / _s;
            var matrix = GUI.matrix;
            // Draws everything in layout points scaled by _s; the original matrix is restored at
            // the end so other IMGUI code is not affected.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_s, _s, 1f));
            // GUI.depth orders this component's OnGUI against other scripts' OnGUI calls.
            GUI.depth = 10;
            if (Event.current.type == EventType.Layout) _hit.Clear();
            var m = Event.current.mousePosition;

            // The rail, minimap and bar rectangles match the shapes baked in FrameTexture: rail 64
            // to 760, minimap from 760, bar from 826 and 64 points tall.
            var rail = new Rect(0, 64, RailW, 696);
            var map = new Rect(0, 760, MapW, MapH);
            var bar = new Rect(MapW, 826, _w - 8 - MapW, 64);

            _hit.Add(rail); _hit.Add(map); _hit.Add(bar);

            // The frame texture is rebuilt only when the layout width changes.
            int ww = Mathf.CeilToInt(_w);
            // The frame and mask are baked together, and the old pair is destroyed first so
            // textures don't pile up on resize.
            if (_frame == null || _frameW != ww)
            {
                if (_frame != null) Destroy(_frame);
                if (_glassMask != null) Destroy(_glassMask);
                _frame = FrameTexture(ww, out _glassMask);
                _frameW = ww;
            }
            EnsureGlass();
            // Drawn before the bands so buttons, text and popups land on top of the frame.
            GUI.DrawTexture(new Rect(0, 0, ww, H), _frame, ScaleMode.StretchToFill, true);

            // Order matters: the rail sets the hovered group for the flyout, the minimap sets the
            // layers trigger and rectangle for its popup, and the popups come last so they draw
            // over the frame bands.
            Section("rail", () => DrawRail(rail, m));
            Section("minimap", () => DrawMinimap(map, m));
            Section("bar", () => DrawBar(bar, m));
            Section("flyout", () => DrawFlyout(m));
            Section("layers", () => DrawLayersPopup(m));
            Section("top", () => DrawTopTab(m));
            GUI.matrix = matrix;
        }

        private void DrawRail(Rect rail, Vector2 m)
        {
            var groups = UiFrameData.Groups;
            // Starts each pass from the forced group, if any, so a fly:N option keeps that flyout
            // open until a real hover replaces it.
            _hoverGroup = _forceFly >= 0 && _forceFly < groups.Length ? _forceFly : -1;
            if (_hoverGroup >= 0) _flyGroup = _hoverGroup;

            // The rail column: one button per group from RailTop, Pitch apart. Hovering a
            // button opens its flyout; clicking selects the group and its first tool.
            for (int i = 0; i < groups.Length; i++)
            {
                // Group i's button sits at y = 106 + 48i; for example, group 2 is at 202. The icon
                // box is 36 points, inset by 5.
                var b = new Rect(11, RailTop + i * Pitch, Btn, Btn);
                bool over = b.Contains(m), on = i == _selGroup;
                // A hover sets both the live hover and the remembered flyout group, and clears the
                // forced group for good.
                if (over) { _hoverGroup = i; _flyGroup = i; _forceFly = -1; }
                Button(b, over, on, 1f);
                DrawIcon(Rail(groups[i].Id),
                         new Rect(b.x + 5, b.y + 5, RailCapY, RailCapY),
                         over ? IconState.Hover : on ? IconState.On : IconState.Normal, 1f);
                // A click selects the group and its first tool, if it has any, and consumes the
                // event so nothing underneath handles it.
                if (Event.current.type == EventType.MouseDown && over)
                {
                    _selGroup = i;
                    if (groups[i].Tools.Length > 0) _tool = groups[i].Tools[0].Id;
                    Event.current.Use();
                }
            }

            // A separator under the groups, then the two window buttons centred in the
            // space left above the rail's bottom.
            float yBot = RailTop + groups.Length * Pitch + 2;
            Fill(new Rect(14, yBot, MapRadius, 2), Tint(Ink, 0.18f));
            float top = yBot + 2 + 6, span = rail.yMax - Gap - top;
            // Two buttons take Btn + Pitch = 94 points, since the second starts one pitch lower.
            // With five groups, yBot is 348, top is 356, span is 394 and y0 is 506, which puts the
            // buttons at 506 and 554.
            float y0 = top + (span - (Btn + Pitch)) / 2f;   // 2 buttons, centred
            foreach (var id in new[] { "budget", "windows" })
            {
                var b = new Rect(11, y0, Btn, Btn); y0 += Pitch;
                bool over = b.Contains(m);
                Button(b, over, false, 1f);
                DrawIcon(Rail(id), new Rect(b.x + 5, b.y + 5, RailCapY, RailCapY),
                         over ? IconState.Hover : IconState.Normal, 1f);
            }
        }

        /// <summary>
        /// One popup holding one group's rows, with the group name on top. Fades in over 0.2s
        /// and stays open while the pointer is on its rail button or on the popup itself.
        /// </summary>
        private void DrawFlyout(Vector2 m)
        {
            var groups = UiFrameData.Groups;
            // Indexes the groups with the remembered flyout group, which starts at 0 and is set
            // only from a valid index in DrawRail.
            var grp = groups[_flyGroup];
            int n = grp.Tools.Length;
            float panelH = 42 + n * 58;    // group name band + the rows
            // Aims the panel 70 points above its rail button, but no lower than where its bottom
            // would pass 764 and no higher than Gap. For group 3 with four tools: 106 + 144 - 70 =
            // 180, under the limit of 764 - 286 = 478, so y is 180 and the panel is 274 tall.
            float y = Mathf.Max(Gap, Mathf.Min(RailTop + _flyGroup * Pitch - 70f, 764 - (54 + n * 58)));
            _flyRect = new Rect(78, y, 330, panelH);
            _hoverFly = _flyRect.Contains(m);
            // Stays open while a rail button is hovered; the panel itself keeps it open only once
            // it is more than 5% faded in.
            bool open = _hoverGroup >= 0 || (_hoverFly && _flyAlpha > 0.05f);
            // MoveTowards at unscaled time divided by 0.2 takes the fade from 0 to 1 in a fifth of
            // a second, even when game time is paused.
            _flyAlpha = Mathf.MoveTowards(_flyAlpha, open ? 1 : 0, Time.unscaledDeltaTime / 0.2f);
            if (_flyAlpha <= 0.01f) return;
            _hit.Add(_flyRect);
            float a = _flyAlpha;
            Panel(_flyRect, a);
            Text(new Rect(_flyRect.x + 14, _flyRect.y + 12, 300, 18), grp.Name, _title, Tint(Ink, a));
            for (int i = 0; i < n; i++)
            {
                var t = grp.Tools[i];
                var r = new Rect(_flyRect.x + 12, _flyRect.y + 36 + i * 58, _flyRect.width - 24, 52);
                // Locked tools never highlight and ignore clicks; they draw their grey icon, dim
                // name and 60% cost.
                bool over = r.Contains(m) && !t.Locked;
                bool on = t.Id == _tool;
                Row(r, on, over, a);
                DrawIcon(Tool(grp.Id, t.Id),
                         new Rect(r.x + 8, r.y + 6, 40, 40),
                         t.Locked ? IconState.Locked : on ? IconState.On : IconState.Normal, a);
                Text(new Rect(r.x + 60, r.y, r.width - 60 - 70, r.height), t.Name, _toolName, Tint(t.Locked ? InkDim : Ink, a));
                Text(new Rect(r.xMax - Gap - 90, r.y, 90, r.height), t.Cost, _cost, Tint(InkDim, t.Locked ? 0.6f * a : a));
                // A click picks the tool and makes the flyout's group the selected rail group, so
                // the rail highlight follows the choice.
                if (Event.current.type == EventType.MouseDown && r.Contains(m) && !t.Locked)
                { _tool = t.Id; _selGroup = _flyGroup; Event.current.Use(); }
            }
        }

        /// <summary>
        /// The minimap corner: the layers toggle and the settings button.
        /// </summary>
        private void DrawMinimap(Rect map, Vector2 m)
        {
            var mini = new Rect(22, 774, 40, 40);                  // layers toggle button
            var settings = new Rect(22, 822, 40, 40);              // settings button
            bool overS = settings.Contains(m);
            Button(settings, overS, false, 1f);
            DrawIcon(Rail("settings"), new Rect(settings.x + 6, settings.y + 6, 28, 28),
                     overS ? IconState.Hover : IconState.Normal, 1f);

            // The layers popup sits above the toggle and grows up; rows shrink when the
            // list would not fit.
            float room = 744f;
            // The popup may grow up to 744 points. Rows keep a 57-point pitch unless the list
            // would overflow: 20 layers give (744 - 15) / 20 = 36.45 points per row, while 10
            // layers keep 57, making the popup 585 tall and starting at y 167.
            _layersStep = Mathf.Min(57f, (room - 15f) / UiFrameData.Layers.Length);
            float layersH = 15f + _layersStep * UiFrameData.Layers.Length;
            // The popup's bottom is fixed at 752, just above the minimap, and it grows upward by
            // its height.
            _layersRect = new Rect(78, 752 - layersH, 310, layersH);
            // The trigger is the toggle button or the popup itself, not the minimap.
            _hoverLayers = _forceLayers || mini.Contains(m) || (_layersAlpha > 0.05f && _layersRect.Contains(m));
            // The toggle counts as on once the popup is more than half faded in.
            Button(mini, mini.Contains(m), _layersAlpha > 0.5f, 1f);
            DrawIcon(Rail("layers"), new Rect(mini.x + 6, mini.y + 6, 28, 28),
                     _hoverLayers ? IconState.Hover : IconState.Normal, 1f);
        }

        private void DrawLayersPopup(Vector2 m)
        {
            // Driven by the hover flag computed in DrawMinimap earlier in this pass, with the same
            // 0.2-second fade as the flyout.
            _layersAlpha = Mathf.MoveTowards(_layersAlpha, _hoverLayers ? 1 : 0, Time.unscaledDeltaTime / 0.2f);
            if (_layersAlpha <= 0.01f) return;
            _hit.Add(_layersRect);
            float a = _layersAlpha;
            var p = _layersRect;
            Panel(p, a);
            for (int i = 0; i < UiFrameData.Layers.Length; i++)
            {
                string id = UiFrameData.Layers[i][0], name = UiFrameData.Layers[i][1];
                // Rows are at most 52 points tall and always 5 points shorter than the pitch, so
                // shrunken rows keep a gap between them.
                var row = new Rect(p.x + Gap, p.y + Gap + i * _layersStep, p.width - 20, Mathf.Min(52, _layersStep - 5));
                bool on = id == _layer;
                bool over = row.Contains(m);
                Row(row, on, over, a);
                DrawIcon(Layer(id),
                         new Rect(row.x + 8, row.y + 6, 40, 40),
                         on ? IconState.On : IconState.Normal, a);
                Text(new Rect(row.x + 60, row.y, row.width - 72, row.height), name, _toolName, Tint(Ink, a));
                // A click picks that layer's id; the popup stays open for as long as the pointer
                // remains on it.
                if (Event.current.type == EventType.MouseDown && row.Contains(m)) { _layer = id; Event.current.Use(); }
            }
        }

        private void DrawBar(Rect bar, Vector2 m)
        {
            float y = bar.y + 2;
            const float hb = 60f;

            // City name + date.
            float x = bar.x + 6;
            x += 8;
            Text(new Rect(x, y + 9, 300, 22), "Ashgrove Mills", _name, Ink);
            Text(new Rect(x, y + 33, 300, 20), "17 Mar 2026", _date, InkDim);
            // Advances x past the wider of the name and the date plus 36 points of spacing; each
            // Stat call then returns the x for the next item.
            x += Mathf.Max(Width(_name, "Ashgrove Mills"), Width(_date, "17 Mar 2026")) + RailCapY;
            // Population and funds: a label with its value below it.
            x = Stat(x, y, "POPULATION", "100,000,000");
            x = Stat(x, y, "FUNDS", "$100,000,000,000");

            // Budget: R, C, I mini-bars on an origin line; a negative value hangs below it.
            float barW = 150f;
            // The budget box sits 40 points in from the bar's right end; by is its origin line.
            Rect bg = new Rect(bar.xMax - 40 - barW, y + 4, barW, hb - 8);
            float by = bg.center.y + 2;
            float bx = bg.x + 12;
            float[] vv = { 1700, -600, 1100 };   // demo values
            var biCol = new Color32[] { new Color32(59, 163, 111, 255), new Color32(76, 143, 217, 255), new Color32(217, 164, 65, 255) };
            var biGlow = new Glow[] { _gBar0, _gBar1, _gBar2 };
            Fill(new Rect(bg.x + 6, by - 1, bg.width - 12, 2), Tint(Ink, 0.25f));   // origin line
            for (int i = 0; i < 3; i++)
            {
                // Height is the magnitude capped at 2000 and scaled to 20 points: 1700 gives 17,
                // -600 gives 6 and 1100 gives 11.
                float hh = Mathf.Round(Mathf.Min(2000, Mathf.Abs(vv[i])) / 2000f * 20f);
                // Positive values grow up from the origin line and negative ones hang below it;
                // bars are 28 wide and 44 apart.
                var br = vv[i] > 0 ? new Rect(bx + i * 44, by - hh, 28, hh) : new Rect(bx + i * 44, by, 28, hh);
                Color cc = biCol[i];
                GlowRect(br, biGlow[i], 1f);  // glow behind the fill
                RoundFill(br, 4, Tint(cc, 0.9f));
            }
            // Alert: a gold pill between the stats and the budget, its text scrolling right to
            // left every 12s.
            var hole = new Rect(x + 4, y + 6, bg.x - 12 - (x + 4), hb - 12);
            if (hole.width > 80f)
            {
                RoundFill(hole, 12f, Tint(Gold, 0.85f));
                string alert = Alert ?? "";
                float aw = Width(_alert, alert);
                var aclip = new Rect(hole.x + 16, hole.y, hole.width - 32, hole.height);
                // t sweeps from 0 to the clip width plus the text width every 12 seconds, so the
                // text enters from the right edge and fully leaves on the left. With a 400-wide
                // clip and 300-wide text, at 6 seconds t is 350 and the text starts at x 50.
                float t = Time.unscaledTime % 12f / 12f * (aclip.width + aw);
                GUI.BeginClip(aclip);
                // Coordinates inside the clip are relative to aclip; EndClip runs in finally so a
                // throw cannot leave the clip stack unbalanced.
                try { Text(new Rect(aclip.width - t, 0, aw + 8, aclip.height), alert, _alert, Ink); }
                finally { GUI.EndClip(); }
            }
        }

        private float Stat(float x, float y, string label, string value)
        {
            Text(new Rect(x, y + Gap, 200, 16), label, _label, InkDim);
            Text(new Rect(x, y + 28, 300, 26), value, _value, Ink);
            // Returns the x for the next item: past the wider of label and value, plus 36 points
            // of spacing.
            return x + Mathf.Max(Width(_label, label), Width(_value, value)) + RailCapY;
        }

        /// <summary>
        /// The top tab: a small corner handle while closed, a row of buttons when open. Opens
        /// on hover of the handle and stays while the pointer is on the tab; fades over 0.2s.
        /// </summary>
        private void DrawTopTab(Vector2 m)
        {
            const float h = 29f;
            var handle = new Rect(_w - h, 0, h, h);
            var ids = new[] { "region", "newspaper", "settings", "debug" };
            // Four 54-point buttons plus margins: 4 × 54 + 30 = 246. Buttons step 60 from an inset
            // of 6, so the last ends at 240, leaving 6 at the right.
            float tw = ids.Length * 54 + 18 + 12;
            const float topH = 66f;
            _topRect = new Rect(_w - tw, 0, tw, topH);
            // Opens on the handle, and the open tab holds itself only once it is more than 5%
            // faded in, the same rule as the other popups.
            _hoverTop = _forceTop || handle.Contains(m) || (_topAlpha > 0.05f && _topRect.Contains(m));
            _topAlpha = Mathf.MoveTowards(_topAlpha, _hoverTop ? 1 : 0, Time.unscaledDeltaTime / 0.2f);
            // The handle always counts as a hit area, while the open tab's rectangle is added only
            // while the tab is visible.
            _hit.Add(handle);
            // The handle fades out as the tab fades in, so the two cross-fade rather than overlap
            // at full strength.
            float closed = 1f - _topAlpha;
            if (closed > 0.01f)
            {
                GUI.color = new Color(FrostSolid.r, FrostSolid.g, FrostSolid.b, 0.9f * closed);   // handle fill
                GUI.DrawTexture(handle, _quarter, ScaleMode.StretchToFill, true);
                GUI.color = Tint(Ink, closed);  // chevron
                GUI.DrawTexture(new Rect(handle.xMax - 6 - Gap, 5, Gap, Gap), _chevron, ScaleMode.StretchToFill, true);
                GUI.color = Color.white;
            }
            if (_topAlpha <= 0.01f) return;
            _hit.Add(_topRect);
            float a = _topAlpha;
            // Glow only on the left and bottom edges, since the tab's top and right sides sit on
            // the screen edges.
            GlowRect(_topRect, _gPanel, a, true, false, false, true);
            // Extended past the top and right screen edges so only the bottom-left corner is rounded.
            RoundFill(new Rect(_topRect.x, _topRect.y - 12, _topRect.width + 12, _topRect.height + 12), 12f, new Color(FrostSolid.r, FrostSolid.g, FrostSolid.b, 0.94f * a));
            for (int i = 0; i < ids.Length; i++)
            {
                // Button i's rectangle is 54 points square at x = tab.x + 6 + 60i, with its icon
                // in a 42-point box inset by 6.
                var r = new Rect(_topRect.x + 6 + i * 60, 6, 54, 54);
                bool over = r.Contains(m);
                Button(r, over, false, a);
                DrawIcon(Rail(ids[i]),
                         new Rect(r.x + 6, r.y + 6, 42, 42),
                         over ? IconState.Hover : IconState.Normal, a);
            }
        }
    }
}
