/*
 * Draws the in-game city HUD with Unity's immediate-mode GUI, laid out in a virtual space 900
 * units tall and scaled to the screen height. Update eases the overall fade. Each OnGUI event then
 * builds the styles once, resolves which rail group is hovered (RailHover), fades the open tool
 * pane (MenuPiece), and draws the frame art, rail, minimap block, stat bar, message ticker, demand
 * bars, speed plate, menu rows and pointer price tag, in that order. Play code feeds state through
 * Live and reacts through the callback fields; every HUD click is consumed so it does not also
 * reach the world. Contains repeats the layout rectangles for pointer routing, and Options sets
 * per-run flags that Start reads, so Options has to run before Start for the dialog and hd flags
 * to take effect.
 */
using System;
using System.IO;
using UnityEngine;

namespace CitySim.Hud {
    /// <summary>The in-game HUD: the rail, menus, bar and block as the mock frame lays them out
    /// (UiFrame.cs), the live play data, and per-run display options.</summary>
    public sealed class HudScreen : MonoBehaviour {
        /// <summary>
        /// Plain holder that play code fills and OnGUI reads each event. Strings are shown as
        /// given. Wherever Live is null the HUD falls back to fixed sample readings and hides the
        /// speed plate, price tag and minimap.
        /// </summary>
        public sealed class LiveData {
            public string Date = "";
            public string Time = "";
            public string Population = "";
            public string Funds = "";
            /// <summary>
            /// Matched against the speed segment indices 0 to 3, where 0 is pause; any other value
            /// highlights no segment.
            /// </summary>
            public int Speed;
            /// <summary>
            /// Demand for the three diagram bars: the sign picks the direction from the zero line
            /// and magnitudes past 2000 draw at full height.
            /// </summary>
            public float R, C, I;
            public string Message = "";
            public string SpeedText = "";
            /// <summary>
            /// Drawn right-aligned just left of the speed plate when not null or empty.
            /// </summary>
            public string Note;
            public bool FundsLow;
            /// <summary>
            /// Text of the tag that follows the pointer; null or empty hides it, and PriceRed
            /// switches it from white to red.
            /// </summary>
            public string Price;
            public bool PriceRed;
            public bool RateKnown;
            /// <summary>
            /// Signed hourly changes, shown only while RateKnown is set; the sign picks the +/-
            /// prefix and the green, red or dim colour.
            /// </summary>
            public long PopPerHour, FundsPerHour;
        }

        /// <summary>
        /// Preview pins the fade at full, draws the backdrop behind everything and keeps the
        /// pointer live even while a modal is up.
        /// </summary>
        public bool Preview;
        /// <summary>
        /// The alpha Update eases toward while Preview is off.
        /// </summary>
        public float Target;
        /// <summary>
        /// The four rail footer buttons call these on a press; a null callback is skipped, but the
        /// click is still consumed.
        /// </summary>
        public System.Action OnExit;
        public System.Action OnSettings;
        public System.Action OnBudget;
        public System.Action OnWindows;
        public string CityName = "Ashgrove Mills";
        /// <summary>
        /// Null switches drawing to sample values and hides the speed plate, price tag and minimap.
        /// </summary>
        public LiveData Live;
        /// <summary>
        /// Receives the clicked speed segment index, 0 to 3.
        /// </summary>
        public System.Action<int> OnSpeed;
        /// <summary>
        /// Adds to each tool's own Locked flag: a locked row never hovers, draws greyed, and a
        /// click on it goes to OnLockedPick with the tool id and note instead of picking it.
        /// </summary>
        public System.Func<string, bool> IsToolLocked;
        /// <summary>
        /// A null result keeps the row's listed cost.
        /// </summary>
        public System.Func<string, string> ToolCost;
        public System.Action<string, string> OnLockedPick;
        public Texture MinimapTex;
        /// <summary>
        /// Returns the camera's view as fractions (0 to 1) of the minimap, drawn as an outline
        /// clamped inside it.
        /// </summary>
        public System.Func<Rect> MinimapView;
        /// <summary>
        /// Receives the pressed point as fractions of the minimap, y measured down, each clamped to
        /// 0..1.
        /// </summary>
        public System.Action<Vector2> OnMinimapClick;

        /// <summary>
        /// Current fade, 0 to 1, advanced only in Update.
        /// </summary>
        float _alpha;
        /// <summary>
        /// Highlighted row inside the selected group; -1 means none.
        /// </summary>
        int _selRow;

        public float Alpha => _alpha;
        /// <summary>
        /// Drops the tool and the row highlight but keeps the selected rail group.
        /// </summary>
        public void ClearTool() { ActiveTool = null; _selRow = -1; }
        /// <summary>Makes the given tool the active one.</summary>
        public void PickTool(string id) => ActiveTool = id;
        /// <summary>
        /// Set by PickTool or by clicking an unlocked menu row, and cleared only by ClearTool.
        /// </summary>
        public string ActiveTool { get; private set; }

        /// <summary>Preview options: "menu:n sel:n hover hd dialog:name".</summary>
        public void Options(string line) {
            // Tokens are split on single spaces; unknown tokens and unparsable numbers are ignored
            // and null reads as empty. For example "menu:2 hover" sets _forceMenu to 2 and turns
            // on the hover demo.
            foreach (var t in (line ?? "").Split(' ')) {
                if (t.StartsWith("menu:") && int.TryParse(t.Substring(5), out var m)) _forceMenu = m;
                else if (t.StartsWith("sel:") && int.TryParse(t.Substring(4), out var s)) _selGroup = s;
                else if (t == "hover") _hoverDemo = true;
                else if (t == "hd") _hd = true;
                else if (t.StartsWith("dialog:")) _dialog = t.Substring(7);
            }
            // A forced menu also becomes the selected group, so its tile gets the full bloom.
            if (_forceMenu >= 0) _selGroup = _forceMenu;
        }

        /// <summary>
        /// The step of dt/0.35 makes a full 0 to 1 fade take 0.35 s of real time whatever
        /// Time.timeScale is; Preview always eases toward 1.
        /// </summary>
        void Update() => _alpha = Mathf.MoveTowards(_alpha, Preview ? 1 : Target, Time.unscaledDeltaTime / 0.35f);

        /// <summary>True when the screen point is over HUD art that should own its click (the rail
        /// column, the open menu, the bar/block, the price plate). Used by the pointer bridge so a
        /// tool panel never fires into the world under it.</summary>
        public bool Contains(Vector2 p) {
            // A missing skin, a nearly invisible HUD or an open modal lets every click through to
            // the world.
            if (!HudSkin.Ready || _alpha < 0.05f || HudUi.Modal) return false;
            var f = HudSkin.Layout.frame;
            // The point is divided into layout units the same way OnGUI scales: a 1800-pixel-tall
            // screen gives s = 2, so (400, 300) becomes (200, 150). The rects use y measured down
            // from the top, so p is expected in that orientation.
            var s = Screen.height / 900f;
            var dw = Screen.width / s;
            var m = p / s;
            // The rail column, padded 4 units each side, from the rail top down to the top of the
            // block.
            var rail = new Rect(f.rail.left - 4, f.rail.top - 4, f.rail.width + 8, f.block.top - f.rail.top);
            if (rail.Contains(m)) return true;
            // The square minimap block.
            if (new Rect(f.block.left, f.block.top, f.block.size, f.block.size).Contains(m)) return true;
            // The bar strip from the block's left edge to 4 units short of the right edge, 4 units
            // above and 10 below the bar.
            if (new Rect(f.block.left, f.bar.top - 4, dw - f.block.left - 4, f.bar.height + 14).Contains(m)) return true;
            // The price and speed plate area above the right end of the bar, counted only while
            // live data exists.
            if (Live != null && new Rect(dw - f.bar.right_margin - 260, f.bar.top - 40, 270, 36).Contains(m)) return true;
            var groups = CitySim.UiMock.UiFrameData.Groups;
            // The open pane owns clicks only while more than 5% faded in; the pane's rect decides
            // the final answer.
            var menu = _openGroup >= 0 && _openGroup < groups.Length ? HudSkin.Menu(groups[_openGroup].Id) : null;
            if (menu != null && _menuAlpha > 0.05f)
                return new Rect(menu.pane.x, menu.pane.y, menu.pane.w, menu.pane.h).Contains(m);
            return false;
        }

        /// <summary>
        /// Runs once as a coroutine after Options: opens the settings dialog if asked, and for hd
        /// waits 4 real seconds before capturing one screenshot at 3x supersize into the folder
        /// above the data folder.
        /// </summary>
        System.Collections.IEnumerator Start() {
            if (_dialog == "settings") gameObject.AddComponent<HudSettings>().Open();
            if (!_hd) yield break;
            yield return new WaitForSecondsRealtime(4f);
            var path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "uishot-hd.png"));
            ScreenCapture.CaptureScreenshot(path, 3);
            Debug.Log("HudScreen HD snapshot written to " + path);
        }

        /// <summary>
        /// Fixed palette for text and drawn shapes; callers scale alpha by _a themselves or through
        /// Text.
        /// </summary>
        static readonly Color Ink = new Color32(0x1C, 0x28, 0x40, 255);
        static readonly Color Dim = new Color32(0x60, 0x6E, 0x88, 255);
        static readonly Color Gold = new Color32(0xF2, 0xB8, 0x4B, 255);
        static readonly Color Accent = new Color32(0x42, 0x85, 0xF4, 255);
        /// <summary>Growing / shrinking: a deeper green and red.</summary>
        static readonly Color RateUp = new Color32(0x20, 0x87, 0x4A, 255);
        static readonly Color RateDown = new Color32(0xBC, 0x30, 0x30, 255);

        /// <summary>
        /// Left null until Build, which runs from OnGUI because GUI.skin is only reachable inside
        /// OnGUI.
        /// </summary>
        Font _regular, _medium, _bold;
        GUIStyle _label, _value, _change, _name, _date, _title, _row, _cost, _alert, _price, _seg, _opt;
        Texture2D _backdrop, _checkOn, _checkOff;
        /// <summary>
        /// Gap in layout units between a stat label and its rate text, used both when drawing and
        /// when sizing slots.
        /// </summary>
        const float ChangeGap = 8f;
        /// <summary>
        /// Floor for the message well's width so a narrow screen still shows some ticker.
        /// </summary>
        const float MessageMinWidth = 180f;
        /// <summary>
        /// Alpha for the current pass: 1 in preview, otherwise _alpha, copied at the start of each
        /// OnGUI.
        /// </summary>
        float _a = 1f;
        /// <summary>
        /// -1 means none for forced menu and hover; the selected group starts at index 1.
        /// </summary>
        int _forceMenu = -1, _selGroup = 1, _hoverGroup = -1, _hoverRow = -1;
        int _openGroup = -1; // the menu pane showing: follows the hovered tile, holds over its chain
        /// <summary>
        /// Last group passed to HudSkin.KeepMenus, so that call happens only when the open pane
        /// changes.
        /// </summary>
        string _prevMenu;
        /// <summary>
        /// Text buffers the New City preview edits through ref, so typing persists across events.
        /// </summary>
        string _pCity = "Ashgrove Mills", _pMayor = "Robin Vale";
        const int SpeedSegments = 4;

        // The speed plate: 196x42, four segments of 44px.
        const float SpeedPlateW = 196f, SpeedPlateH = 42f, SpeedSegW = 44f;

        /// <summary>
        /// Set only by Options; non-null replaces the whole HUD with DrawDialogPreview.
        /// </summary>
        string _dialog;
        bool _hd, _hoverDemo;
        /// <summary>
        /// Fade of the open pane, 0 to 1, stepped only on Repaint.
        /// </summary>
        float _menuAlpha;

        /// <summary>
        /// Guarded by _label so styles and textures are made once per component.
        /// </summary>
        void Build() {
            if (_label != null) return;
            // Fonts fall back in a chain (regular to an OS font, medium to regular, bold to
            // medium), so every style gets a font even without the Resources files.
            _regular = Resources.Load<Font>("UI/Fonts/Roboto-Regular");
            _medium = Resources.Load<Font>("UI/Fonts/Roboto-Medium");
            _bold = Resources.Load<Font>("UI/Fonts/Roboto-Bold");
            if (_regular == null) _regular = Font.CreateDynamicFontFromOSFont(new[] { "Roboto", "Segoe UI", "Arial" }, 16);
            if (_medium == null) _medium = _regular;
            if (_bold == null) _bold = _medium;
            _label = Mk(_medium, 12, TextAnchor.UpperLeft, Dim);
            _value = Mk(_regular, 20, TextAnchor.UpperLeft, Ink);
            _change = Mk(_medium, 12, TextAnchor.UpperLeft, Dim);
            _name = Mk(_medium, 19, TextAnchor.UpperLeft, Ink);
            _date = Mk(_regular, 17, TextAnchor.UpperLeft, Dim);
            _title = Mk(_medium, 15, TextAnchor.UpperLeft, Ink);
            _row = Mk(_regular, 15, TextAnchor.MiddleLeft, Ink);
            _cost = Mk(_regular, 12, TextAnchor.MiddleRight, Dim);
            _alert = Mk(_medium, 22, TextAnchor.MiddleLeft, Ink);
            _price = Mk(_regular, 13, TextAnchor.UpperLeft, Color.white);
            _opt = Mk(_regular, 14, TextAnchor.MiddleLeft, Ink);
            _seg = Mk(_medium, 12, TextAnchor.MiddleCenter, Ink);
            // May be null, in which case preview draws without a backdrop.
            _backdrop = Resources.Load<Texture2D>("UI/PreviewBackdrop");
            _checkOn = CheckBox(true);
            _checkOff = CheckBox(false);
        }

        /// <summary>
        /// Copies the skin's label style, then drops padding and margin and turns off wrapping and
        /// clipping, so CalcSize matches the drawn text and the rect only positions it.
        /// </summary>
        static GUIStyle Mk(Font f, int size, TextAnchor a, Color c) {
            var s = new GUIStyle(GUI.skin.label) {
                font = f, fontSize = size, alignment = a, clipping = TextClipping.Overflow, wordWrap = false,
                padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0)
            };
            UiTheme.SetAll(s, c);
            return s;
        }

        /// <summary>
        /// Styles are shared, so each call recolours the style before drawing, with alpha scaled by
        /// _a; a style keeps whatever colour was last set.
        /// </summary>
        void Text(Rect r, string s, GUIStyle st, Color c) {
            c.a *= _a;
            UiTheme.SetAll(st, c);
            GUI.Label(r, s, st);
        }

        /// <summary>
        /// A stat slot is as wide as the wider of label + gap + rate and the value, measured on
        /// fixed worst-case strings so the layout stays put as numbers change.
        /// </summary>
        float SlotWidth(string label, string worstChange, string worstValue)
            => Mathf.Max(_label.CalcSize(new GUIContent(label)).x + ChangeGap + _change.CalcSize(new GUIContent(worstChange)).x,
                         _value.CalcSize(new GUIContent(worstValue)).x);

        /// <summary>
        /// Draws a translucent dark copy offset by d, then the fill on top; a d of 1/s gives a
        /// one-device-pixel shadow.
        /// </summary>
        void Shadowed(Rect r, string s, GUIStyle st, Color fill, float d) {
            Text(new Rect(r.x + d, r.y + d, r.width, r.height), s, st, new Color(0.13725491f, 0.13725491f, 0.13725491f, 0.55f));
            Text(r, s, st, fill);
        }

        /// <summary>
        /// Called for every GUI event (layout, repaint, mouse), so hover, clicks and drawing are
        /// all settled in the same pass.
        /// </summary>
        void OnGUI() {
            // Live play: drawn only while alpha-visible (or preview).
            if (!HudSkin.Ready) return;
            // Below this alpha nothing would show, so live play skips the whole pass, including
            // hit tests.
            if (!Preview && _alpha <= 0.004f) return;
            Build();
            _a = Preview ? 1f : _alpha;

            var f = HudSkin.Layout.frame;
            // Layout units: for a 1920x1080 screen s = 1.2 and the design width dw is 1600.
            var s = Screen.height / 900f;
            var dw = Screen.width / s;
            var save = GUI.matrix;
            var c = GUI.color;
            // Every later rect is in layout units and scaled to device pixels by this matrix.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1));
            GUI.color = new Color(1, 1, 1, _a);
            // While a modal is open outside preview, the pointer is moved far off-screen so
            // nothing hovers or takes a press.
            var m = HudUi.Modal && !Preview ? new Vector2(-9999, -9999) : Event.current.mousePosition;

            // The preview backdrop is drawn at a higher depth, behind the HUD, and depth is then
            // restored.
            GUI.depth = 10;
            if (Preview && _backdrop != null) {
                GUI.depth = 20;
                var prev = GUI.color;
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(0, 0, dw, 900), _backdrop, ScaleMode.ScaleAndCrop, false);
                GUI.color = prev;
                GUI.depth = 10;
            }
            // GUI.color and GUI.matrix are global, so they are restored before this early return
            // as well.
            if (_dialog != null) { DrawDialogPreview(); GUI.color = c; GUI.matrix = save; return; }
            var groups = CitySim.UiMock.UiFrameData.Groups;
            // Rail first so the open menu's pane and chain draw OVER it from any direction.
            RailHover(f, m);
            // Has to follow RailHover, which sets the _hoverGroup and _openGroup that this reads.
            var menu = MenuPiece(f, m);
            var ma = _menuAlpha;

            // Snapped to device pixels so the three frame pieces meet on whole pixels.
            var left = Snap(new Rect(f.left.x, f.left.y, f.left.w, f.left.h), s);
            var right = Snap(new Rect(dw - f.right.w, f.right.y, f.right.w, f.right.h), s);
            // The middle stretch overlaps each end piece by one device pixel (1/s) to hide the
            // seams.
            HudSkin.DrawAt(f.mid, Snap(new Rect(left.xMax - 1f / s, f.mid.y, right.x - left.xMax + 2f / s, f.mid.h), s));
            // A fully shown pane piece replaces the left frame art; while fading, the left art is
            // drawn and the pane faded over it.
            if (menu != null && ma >= 0.99f) HudSkin.DrawAt(menu, Snap(new Rect(menu.x, menu.y, menu.w, menu.h), s));
            else {
                HudSkin.DrawAt(f.left, left);
                if (menu != null && ma > 0.01f) HudSkin.DrawAt(menu, Snap(new Rect(menu.x, menu.y, menu.w, menu.h), s), ma);
            }
            HudSkin.DrawAt(f.right, right);
            DrawRail(f, m);
            DrawBlockAndBar(f, dw);
            DrawSpeed(f, dw, m);
            DrawMenu(f, m, menu, ma);
            // Drawn last so the tag sits above all other HUD art.
            DrawPrice(s);
            GUI.color = c; GUI.matrix = save;
        }

        /// <summary>
        /// Hidden with no price text or while a modal is open.
        /// </summary>
        void DrawPrice(float s) {
            if (Live == null || string.IsNullOrEmpty(Live.Price) || HudUi.Modal) return;
            // The tag follows the pointer in screen pixels, kept on screen, then maps
            // back into 900-space through the GUI matrix scale.
            var ms = new Vector2(Mathf.Round(Input.mousePosition.x + 18f), Mathf.Round(Screen.height - Input.mousePosition.y + 18f));
            var sz = _price.CalcSize(new GUIContent(Live.Price));
            var szw = sz.x * s;
            var szh = sz.y * s;
            // Clamped in device pixels so the whole tag stays on screen: on a 1920-wide screen a
            // 100-unit tag at s = 1.2 is 120 px wide, so x stops at 1800.
            ms.x = Mathf.Max(0f, Mathf.Min(ms.x, Mathf.Round(Screen.width - szw)));
            ms.y = Mathf.Max(0f, Mathf.Min(ms.y, Mathf.Round(Screen.height - szh)));
            // Position is divided back into layout units; the size came from CalcSize and is
            // already in them.
            var panel = new Rect(ms.x / s, ms.y / s, sz.x, sz.y);
            var col = Live.PriceRed ? (Color)new Color32(0xEC, 0x48, 0x3E, 255) : Color.white;
            Shadowed(panel, Live.Price, _price, col, 1f / s);
        }

        void DrawDialogPreview() {
            // The in-game confirm, New City and region windows, drawn for preview shots.
            var g = HudUi.Begin(1f);
            switch (_dialog) {
                case "exit":
                    HudUi.Confirm("Exit city?", "Yes", "No", HudUi.Kind.Gold);
                    break;
                case "delete":
                    HudUi.Confirm("Delete city?", "Yes", "No", HudUi.Kind.Gold);
                    break;
                case "new":
                    // Passing the fields by ref keeps the text typed into the preview across
                    // events.
                    HudUi.NewCity(ref _pCity, ref _pMayor, false, "Create", "Cancel", out _);
                    break;
                case "newlocked":
                    HudUi.NewCity(ref _pCity, ref _pMayor, true, "Create", "Cancel", out _);
                    break;
                case "region":
                    HudUi.RegionButtons("Ashgrove Mills", true);
                    break;
                case "regionfree":
                    HudUi.RegionButtons("Unclaimed City", false);
                    break;
            }
            HudUi.End(g);
        }

        /// <summary>
        /// Rounds both edges rather than the width, so rects sharing an edge land on the same
        /// pixel: with s = 1.2, x 10.3 and xMax 20.1 become 12 and 24 px, giving x 10 and width 10
        /// in layout units.
        /// </summary>
        static Rect Snap(Rect r, float s) {
            var x = Mathf.Round(r.x * s) / s;
            var y = Mathf.Round(r.y * s) / s;
            var xm = Mathf.Round(r.xMax * s) / s;
            var ym = Mathf.Round(r.yMax * s) / s;
            return new Rect(x, y, xm - x, ym - y);
        }

        /// <summary>
        /// Hit rects are padded 2 units; if several match, the last one wins.
        /// </summary>
        void RailHover(HudSkin.FrameSpec f, Vector2 m) {
            var groups = CitySim.UiMock.UiFrameData.Groups;
            var hv = -1;
            for (int i = 0; i < groups.Length; i++) {
                var b = Button(f, i);
                if (new Rect(b.x - 2, b.y - 2, b.width + 4, b.height + 4).Contains(m)) hv = i;
            }
            // The hover demo fakes a hover on the tile after the selected one, clamped to the last
            // tile.
            if (_hoverDemo && hv < 0) hv = Mathf.Min(_selGroup + 1, groups.Length - 1);
            _hoverGroup = hv;
            // The open pane follows the hovered tile and stays open after the pointer leaves it;
            // MenuPiece closes it once the fade ends.
            if (hv >= 0) _openGroup = hv;
            else if (_forceMenu >= 0) _openGroup = _forceMenu;
        }

        /// <summary>
        /// Returns the pane piece to draw, or null while no pane is open or it has faded out, and
        /// keeps _menuAlpha and _openGroup up to date.
        /// </summary>
        HudSkin.Piece MenuPiece(HudSkin.FrameSpec f, Vector2 m) {
            var groups = CitySim.UiMock.UiFrameData.Groups;
            var og = _openGroup;
            var menu = og >= 0 && og < groups.Length ? HudSkin.Menu(groups[og].Id) : null;
            // The pane and its button are one continuous area: a straight path between them
            // belongs to neither tile (their seam). Band from the tile row to the pane closes it.
            var bridge = false;
            if (menu != null) {
                // The pane area padded 18 units each side keeps the pane wanted while the pointer
                // is on or near it.
                var paneR = new Rect(menu.pane.x - 18, menu.pane.y - 18, menu.pane.w + 36, menu.pane.h + 36);
                // Band from the rail's left edge to 12 units into the pane, at the tile row's
                // height plus 8 above and below, so moving from tile to pane does not close it.
                var bandR = new Rect(f.rail.left, menu.button_tile.top - 8,
                    menu.pane.x - f.rail.left + 12, menu.button_tile.bottom - menu.button_tile.top + 16);
                bridge = paneR.Contains(m) || bandR.Contains(m);
            }
            // Wanted while its tile is hovered, the pointer is on the bridge, or it is the forced
            // menu.
            var want = menu != null && (_hoverGroup == og || bridge || _forceMenu == og);
            // Only on Repaint, so the several events in a frame do not speed the fade; a full fade
            // takes 0.2 s.
            if (Event.current.type == EventType.Repaint)
                _menuAlpha = Mathf.MoveTowards(_menuAlpha, want ? 1f : 0f, Time.unscaledDeltaTime / 0.2f);
            if (menu == null || _menuAlpha <= 0.01f) {
                // Once fully faded and unwanted, the open group falls back to the forced menu
                // (normally -1), so Contains stops claiming the pane.
                if (!want && _menuAlpha <= 0.01f) _openGroup = _forceMenu;
                return null;
            }
            // HudSkin.KeepMenus receives the new and previous group once per change.
            if (menu.group != _prevMenu) {
                HudSkin.KeepMenus(menu.group, _prevMenu);
                _prevMenu = menu.group;
            }
            return menu;
        }

        /// <summary>
        /// Tile i is centred in the rail column and stacked by pitch, e.g. tile 2 starts at
        /// first_button_top + 2 * pitch.
        /// </summary>
        Rect Button(HudSkin.FrameSpec f, int i) => new Rect(f.rail.left + (f.rail.width - f.rail.button) / 2f, f.rail.first_button_top + i * f.rail.pitch, f.rail.button, f.rail.button);

        /// <summary>
        /// Draws the kind's ring and light parts nine-sliced over the rect grown by 50 units each
        /// side, at alpha strength; nothing draws below 0.01 or if either part is missing.
        /// </summary>
        void Bloom(string kind, Rect r, float strength, float rad) {
            if (strength <= 0.01f) return;
            var ring = HudSkin.Part(kind + "_ring");
            var fill = HudSkin.Part(kind + "_light");
            if (ring == null || fill == null) return;
            var r2 = new Rect(r.x - 50, r.y - 50, r.width + 100, r.height + 100);
            HudSkin.Nine(ring, r2, ring.border, ring.border, new Color(1, 1, 1, strength));
            HudSkin.Nine(fill, r2, fill.border, fill.border, new Color(1, 1, 1, strength));
        }

        /// <summary>
        /// Loads the texture from Resources on every call, trying the fallback path when the first
        /// is missing; no texture draws nothing.
        /// </summary>
        void Icon(string path, string fallback, Vector2 centre, float size, float alpha = 1f, bool locked = false) {
            var tex = Resources.Load<Texture2D>(path) ?? (fallback != null ? Resources.Load<Texture2D>(fallback) : null);
            if (tex == null) return;
            // Scales to fit inside a square of size while keeping aspect: a 64x32 texture at size
            // 40 gets k = 0.625 and draws 40x20, centred.
            var k = Mathf.Min(size / tex.width, size / tex.height);
            var w = tex.width * k;
            var h = tex.height * k;
            var save = GUI.color;
            // Locked icons draw greyed at 45% of the given alpha.
            GUI.color = locked ? new Color(0.78f, 0.78f, 0.80f, 0.45f * alpha * _a) : new Color(1, 1, 1, alpha * _a);
            GUI.DrawTexture(new Rect(centre.x - w / 2, centre.y - h / 2, w, h), tex);
            GUI.color = save;
        }

        /// <summary>
        /// Group tiles first, then a separator and the four footer buttons; every press on a button
        /// is consumed.
        /// </summary>
        void DrawRail(HudSkin.FrameSpec f, Vector2 m) {
            var groups = CitySim.UiMock.UiFrameData.Groups;
            var hv = _hoverGroup;
            for (int i = 0; i < groups.Length; i++) {
                var b = Button(f, i);
                // The selected tile blooms fully, a hovered one at 0.55.
                if (i == _selGroup) Bloom("bloom_tile", b, 1f, 14);
                else if (i == hv) Bloom("bloom_tile", b, 0.55f, 14);
                Icon("UI/Icons/rail/" + groups[i].Id, null, b.center, f.rail.button - 10);
                // A press selects the group and its first row but does not change ActiveTool.
                if (Event.current.type == EventType.MouseDown && b.Contains(m))
                {
                    _selGroup = i; _selRow = 0;
                    Event.current.Use();
                }
            }
            var sep = f.rail.separator_y;
            var prev = GUI.color;
            GUI.color = new Color(Ink.r, Ink.g, Ink.b, 0.18f * _a);
            GUI.DrawTexture(new Rect(f.rail.left + 9, sep, f.rail.width - 18, 2), Texture2D.whiteTexture);
            GUI.color = prev;
            // Footer order here is also the top-to-bottom drawing order.
            var bottom = new[] { "budget", "windows", "settings", "exit" };
            var gapTop = sep + 6;
            var gapBottom = f.block.top - 10 - gapTop;
            // The stack is 4 buttons of 40 at a pitch of 41, so 163 units tall, centred in the
            // gap: with a 200-unit gap it starts 18.5 below gapTop.
            var byPitch = gapTop + (gapBottom - (bottom.Length * 41f - 1f)) / 2f;
            for (int i = 0; i < bottom.Length; i++) {
                var b = new Rect(f.rail.left + (f.rail.width - 40) / 2f, byPitch + i * 41f, 40, 40);
                var hovered = new Rect(b.x - 2, b.y - 1, b.width + 4, b.height + 2).Contains(m);
                if (hovered) Bloom("bloom_tile", b, 0.55f, 14);
                Icon("UI/Icons/rail/" + bottom[i], null, b.center, 32);
                if (Event.current.type == EventType.MouseDown && hovered) {
                    if (bottom[i] == "exit" && OnExit != null) OnExit();
                    else if (bottom[i] == "settings" && OnSettings != null) OnSettings();
                    else if (bottom[i] == "budget" && OnBudget != null) OnBudget();
                    else if (bottom[i] == "windows" && OnWindows != null) OnWindows();
                    Event.current.Use();
                }
            }
        }

        /// <summary>A minimap drag in progress. A press inside the minimap pans; the drag keeps
        /// panning anywhere until release, the point held to the minimap's edge.</summary>
        bool _miniDrag;

        /// <summary>The ticker's current message (digits masked) and when its pass began.</summary>
        string _msgKey;
        /// <summary>
        /// Real time when the current ticker pass started, reset when the masked message changes.
        /// </summary>
        float _passStart;
        /// <summary>
        /// Speed in device pixels, so the ticker moves at the same on-screen pace at any scale.
        /// </summary>
        const float TickerPxPerSecond = 60f;

        /// <summary>
        /// Draws the minimap block, city name and date, the two stats, the message ticker and the
        /// demand bars, all positioned from the skin's content offsets.
        /// </summary>
        void DrawBlockAndBar(HudSkin.FrameSpec f, float dw) {
            var c = f.content;
            var well = HudSkin.Part("well");
            // The well sits plate_margin inside the block on every side.
            var wellR = new Rect(f.block.left + c.plate_margin, f.block.top + c.plate_margin,
                f.block.size - 2 * c.plate_margin, f.block.size - 2 * c.plate_margin);
            if (well != null) HudSkin.Well(well, wellR);
            // The minimap needs both a texture and live data; without them there is no drag
            // handling either.
            if (MinimapTex != null && Live != null) {
                var mr = new Rect(wellR.x + 8, wellR.y + 8,
                    wellR.width - 16, wellR.height - 16);
                var mprev = GUI.color;
                GUI.color = new Color(1, 1, 1, _a);
                GUI.DrawTexture(mr, MinimapTex, ScaleMode.StretchToFill, false);
                GUI.color = mprev;
                if (MinimapView != null) {
                    var v = MinimapView();
                    // The view fractions map onto the minimap and are clamped to its edges, so the
                    // 1.5-unit outline never draws outside it.
                    var vr = new Rect(mr.x + v.x * mr.width, mr.y + v.y * mr.height,
                        v.width * mr.width, v.height * mr.height);
                    vr.xMin = Mathf.Max(vr.xMin, mr.xMin);
                    vr.yMin = Mathf.Max(vr.yMin, mr.yMin);
                    vr.xMax = Mathf.Min(vr.xMax, mr.xMax);
                    vr.yMax = Mathf.Min(vr.yMax, mr.yMax);
                    var vc = new Color(1f, 1f, 1f, 0.95f * _a);
                    var pre = GUI.color;
                    GUI.color = vc;
                    GUI.DrawTexture(new Rect(vr.x, vr.y, vr.width, 1.5f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(vr.x, vr.yMax - 1.5f, vr.width, 1.5f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(vr.x, vr.y, 1.5f, vr.height), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(vr.xMax - 1.5f, vr.y, 1.5f, vr.height), Texture2D.whiteTexture);
                    GUI.color = pre;
                }
                var ev = Event.current;
                var mp = ev.mousePosition;
                // A left press inside the minimap starts a drag; later drag events keep panning
                // wherever the pointer is until release.
                if (ev.type == EventType.MouseDown || (ev.type == EventType.MouseDrag && _miniDrag))
                    if (ev.button == 0 && (mr.Contains(mp) || _miniDrag) && !HudUi.Modal) {
                        _miniDrag = true;
                        // The cursor may leave the minimap while panning; the point stays on its edge.
                        OnMinimapClick?.Invoke(new Vector2(Mathf.Clamp01((mp.x - mr.x) / mr.width), Mathf.Clamp01((mp.y - mr.y) / mr.height)));
                        ev.Use();
                    }
                // Any button's release ends the drag.
                if (ev.type == EventType.MouseUp) _miniDrag = false;
            }

            // Name, date and stats are offset from the bar's baseline by the skin's content
            // values.
            var yb = c.bar_y;
            var lx = c.name_x;
            var rb = dw - f.bar.right_margin;
            Text(new Rect(lx, yb + c.name_dy, 300, 24), CityName, _name, Ink);
            Text(new Rect(lx, yb + c.date_dy, 300, 22),
                Live != null ? Live.Date + "  " + Live.Time : "17 Mar 2026", _date, Dim);
            // The two stats as label + value pairs, each slot as wide as its longest reading.
            lx += c.first_stat_dx;
            // Both stats carry their hourly rate when it is known; growing or shrinking
            // pick the deeper green and red.
            for (int i = 0; i < 2; i++) {
                var label = i == 0 ? "POPULATION" : "FUNDS";
                var value = Live != null ? (i == 0 ? Live.Population : Live.Funds)
                    : (i == 0 ? "100,000,000" : "$100,000,000,000");
                string rate = null;
                var rateColour = Dim;
                if (Live != null && Live.RateKnown) {
                    var v = i == 0 ? Live.PopPerHour : Live.FundsPerHour;
                    // Examples: PopPerHour -1234 gives "-1,234/hr" in red; FundsPerHour 5000 gives
                    // "+$5,000/hr" in green; 0 gives "0/hr" dim. N0 groups digits with the current
                    // culture's separator.
                    rate = (v > 0 ? "+" : v < 0 ? "-" : "") + (i == 1 ? "$" : "")
                        + Math.Abs(v).ToString("N0") + "/hr";
                    rateColour = v > 0 ? RateUp : v < 0 ? RateDown : Dim;
                }
                var labelW = _label.CalcSize(new GUIContent(label)).x;
                Text(new Rect(lx, yb + c.stat_label_dy, 300, 20), label, _label, Dim);
                if (rate != null)
                    Text(new Rect(lx + labelW + ChangeGap, yb + c.stat_label_dy, 300, 20), rate, _change, rateColour);
                Text(new Rect(lx, yb + c.stat_value_dy, 400, 34), value, _value, Ink);
                // The step uses fixed sample strings, not the live value, so the next slot never
                // shifts.
                lx += (i == 0
                    ? SlotWidth("POPULATION", "+1,234,567/hr", "1,234,567")
                    : SlotWidth("FUNDS", "-$1,234,567/hr", "-$1,234,567")) + c.stat_gap;
            }

            // The message area runs from the end of the stats to the bar's right limit, never
            // narrower than MessageMinWidth.
            var nr = new Rect(lx + c.notify_left_gap, yb + c.notify_top_dy,
                Mathf.Max(MessageMinWidth, rb - c.notify_right_from_bar_right - (lx + c.notify_left_gap)), c.notify_bottom_dy - c.notify_top_dy);
            var nwell = new Rect(nr.x - c.notify_well_margin_x, nr.y - c.notify_well_margin_top, nr.width + 2 * c.notify_well_margin_x, nr.height + c.notify_well_margin_top + c.notify_well_margin_bottom);
            var nwellTex = HudSkin.Part("well_notify");
            if (nwellTex != null) HudSkin.Well(nwellTex, nwell);
            var msg = Live != null ? (string.IsNullOrEmpty(Live.Message) ? "" : Live.Message) : "Commerce wants an airport. Power use 91%.";
            var mw = _alert.CalcSize(new GUIContent(msg)).x;
            // Digit runs are masked, so "Power use 91%" and "Power use 92%" share a key and a
            // changing number does not restart the ticker.
            var msgKey = System.Text.RegularExpressions.Regex.Replace(msg, @"[0-9][0-9,.%]*", "#");
            if (Live != null && msgKey != _msgKey) { _msgKey = msgKey; _passStart = Time.unscaledTime; }
            // Continuous marquee: one pass enters fully from the right and leaves fully
            // past the left, at a fixed device-pixel speed. Live play restarts the pass
            // when the message changes; demo frames loop every 12s.
            var clipR = new Rect(nr.x + 16, nr.y, nr.width - 32, nr.height);
            // Device pixels per layout unit, from the GUI matrix; floored at 0.01.
            var ts = Mathf.Max(0.01f, GUI.matrix.lossyScale.x);
            var ow = clipR.width * ts;
            var msgW = mw * ts;
            float dx;
            if (Live != null) {
                // One pass covers the clip width plus the message width: with a 400 px clip and a
                // 200 px message it lasts 10 s.
                var passS = (ow + msgW) / TickerPxPerSecond;
                var t = Time.unscaledTime - _passStart;
                // After a pass the text waits 1.2 s parked off the left edge, then a new pass
                // begins.
                if (t > passS + 1.2f) { _passStart = Time.unscaledTime; t = 0f; }
                // Past the pass, dx puts the text 50 scaled units beyond the left edge so nothing
                // shows.
                dx = t <= passS ? t * TickerPxPerSecond : ow + msgW + 50f * ts;
            } else dx = Time.unscaledTime % 12f / 12f * (ow + msgW);
            // Rounded in device pixels so the text sits on whole pixels.
            var tickX = Mathf.Round(clipR.x * ts + ow - dx);
            var tickTop = Mathf.Round(clipR.y * ts);
            var cx = tickX / ts - clipR.x;
            var cy = tickTop / ts - clipR.y;
            var csz = 1f / ts;
            // The try/finally keeps BeginClip and EndClip paired even if drawing throws.
            GUI.BeginClip(clipR);
            try {
                var r = new Rect(cx, cy, mw + 8, clipR.height);
                Shadowed(r, msg, _alert, Color.white, csz);
            }
            finally { GUI.EndClip(); }

            // The RCI demand diagram, +/-2000 at full height, centred between the
            // notification well and the bar's right end.
            var rciW = 3 * c.rci_bar_w + 2 * c.rci_gap;
            // Centred between the message well's right edge and the bar's right end less half the
            // bar height.
            var x0 = (nwell.xMax + (rb - f.bar.height / 2)) / 2 - rciW / 2;
            var mid = f.bar.top + f.bar.height / 2 + c.rci_zero_from_bar_mid;
            var prev = GUI.color;
            GUI.color = new Color(Ink.r, Ink.g, Ink.b, 0.25f * _a);
            GUI.DrawTexture(new Rect(x0 - 8, mid - 1, rciW + 16, 2), Texture2D.whiteTexture);
            GUI.color = prev;
            // Samples show one negative bar, so demo frames draw both directions.
            var bars = Live != null ? new[] { Live.R, Live.C, Live.I } : new[] { 1700f, -600f, 1100f };
            var col = new[] {
                new Color32(0x3B, 0xA3, 0x6F, 235), new Color32(0x4C, 0x8F, 0xD9, 235),
                new Color32(0xD9, 0xA4, 0x41, 235),
            };
            var rciBar = HudSkin.Part("round4");
            for (int i = 0; i < 3; i++) {
                // Heights scale linearly to ±2000: 1700 fills 85% of rci_max_h and -600 fills 30%.
                var h = Mathf.Min(2000f, Mathf.Abs(bars[i])) / 2000f * c.rci_max_h;
                var bx = x0 + i * (c.rci_bar_w + c.rci_gap);
                // Positive bars grow up from the zero line, others grow down; a zero bar has no
                // height.
                if (rciBar != null)
                    HudSkin.Nine(rciBar, new Rect(bx, bars[i] > 0 ? mid - h : mid, c.rci_bar_w, h), col[i]);
            }
        }

        /// <summary>
        /// Shared across all instances and made once.
        /// </summary>
        static Texture2D _speedTriangle;

        /// <summary>A filled play triangle pointing right, 4x4 supersampled, cached as a
        /// 32x32 texture of its own.</summary>
        static Texture2D SpeedTriangle() {
            // Each pixel takes 4x4 samples inside the triangle with corners (0,0), (0,1) and
            // (1,0.5) in unit space; coverage sets alpha, e.g. 8 of 16 samples gives 127.
            if (_speedTriangle != null) return _speedTriangle;
            var px = new Color32[32 * 32];
            for (int j = 0; j < 32; j++)
                for (int i = 0; i < 32; i++) {
                    int cover = 0;
                    for (int u = 0; u < 4; u++)
                        for (int v = 0; v < 4; v++) {
                            float x = (i + (v + 0.5f) / 4f) / 32f;
                            float y = (j + (u + 0.5f) / 4f) / 32f;
                            if (x >= 0f && x <= 1f && y >= 0.5f * x && y <= 1f - 0.5f * x) cover++;
                        }
                    px[j * 32 + i] = new Color32(0xFF, 0xFF, 0xFF, (byte)(cover * 255 / 16));
                }
            _speedTriangle = new Texture2D(32, 32, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave,
            };
            _speedTriangle.SetPixels32(px);
            // Uploads and frees the CPU copy, so the pixels can no longer be read back.
            _speedTriangle.Apply(false, true);
            return _speedTriangle;
        }

        // Pause is two bars; speeds 1-3 are that many play triangles side by side.
        void DrawSpeedIcon(int index, Rect r) {
            // Pause draws two 4-unit bars 4 apart; speeds draw that many triangles, each 10 wide
            // at a 13-unit step.
            var tri = SpeedTriangle();
            var top = r.center.y - 7;
            if (index == 0) {
                GUI.DrawTexture(new Rect(r.center.x - 6, top, 4, 14), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(r.center.x + 2, top, 4, 14), Texture2D.whiteTexture);
                return;
            }
            // Total width for centring: index 3 gives 3 * 10 + 2 * 3 = 36 units.
            float tw = index * 10f + (index - 1) * 3f;
            float x = r.center.x - tw / 2;
            for (int k = 0; k < index; k++)
                GUI.DrawTexture(new Rect(x + k * 13, top, 10, 14), tri, ScaleMode.StretchToFill, true);
        }

        /// <summary>Draws the speed plate from its art: the plate, the selected or hovered
        /// segment and the four glyphs; a click on a segment picks that speed.
        /// Returns false when the art is absent.</summary>
        bool DrawSpeedArt(Rect plate, Vector2 m) {
            // Gets the plate, selected, hovered and four glyph parts from the skin.
            var plate_p = HudSkin.Part("speed_plate");
            var sel = HudSkin.Part("speed_sel");
            var hov = HudSkin.Part("speed_hov");
            var g = new HudSkin.Piece[SpeedSegments];
            // Any missing part or texture returns false before anything is drawn, so the fallback
            // never draws over half-drawn art.
            for (int i = 0; i < SpeedSegments; i++) {
                g[i] = HudSkin.Part("speed_g" + i);
                if (g[i] == null || HudSkin.Tex(g[i].file) == null) return false;
            }
            if (plate_p == null || sel == null || hov == null || HudSkin.Tex(plate_p.file) == null
                || HudSkin.Tex(sel.file) == null || HudSkin.Tex(hov.file) == null) return false;
            HudSkin.DrawAt(plate_p, new Rect(plate.x + plate_p.x, plate.y + plate_p.y, plate_p.w, plate_p.h), _a);
            for (int i = 0; i < SpeedSegments; i++) {
                // Segment centres: plate.x + 10 + 44i + 22, so segment 2 is centred 120 units from
                // the plate's left edge.
                var cx = plate.x + 10f + i * SpeedSegW + SpeedSegW / 2;
                var cy = plate.center.y;
                // The hit cell is 40 units wide, leaving 2 units of dead space on each side.
                var seg = new Rect(cx - 22f + 2f, plate.y + 3f, 40f, plate.height - 6f);
                // Live is not null here because DrawSpeed returns early without it.
                bool cur = i == Live.Speed;
                bool hovered = seg.Contains(m) && !HudUi.Modal;
                if (cur) HudSkin.DrawAt(sel, new Rect(cx + sel.x, cy + sel.y, sel.w, sel.h), _a);
                else if (hovered) HudSkin.DrawAt(hov, new Rect(cx + hov.x, cy + hov.y, hov.w, hov.h), _a);
                HudSkin.DrawAt(g[i], new Rect(cx + g[i].x, cy + g[i].y, g[i].w, g[i].h), (cur || hovered ? 1f : 0.8f) * _a);
                if (Event.current.type == EventType.MouseDown && hovered) {
                    OnSpeed?.Invoke(i);
                    // Consumed only on a hit, so other clicks reach the world.
                    Event.current.Use();
                }
            }
            return true;
        }

        void DrawSpeed(HudSkin.FrameSpec f, float dw, Vector2 m) {
            if (Live == null) return;
            // Plate right-aligned to the bar's right margin, 8 units above the bar.
            var plate = new Rect(dw - f.bar.right_margin - SpeedPlateW, f.bar.top - SpeedPlateH - 8, SpeedPlateW, SpeedPlateH);
            var plateL = plate.y;
            var plateR = plate.x + 10;
            if (!DrawSpeedArt(plate, m)) DrawSpeedFallback(f, dw, m);
            if (!string.IsNullOrEmpty(Live.Note)) {
                // The style is shared with DrawPrice, so its alignment is switched only for the
                // note and then restored.
                var na = _price.alignment;
                _price.alignment = TextAnchor.MiddleRight;
                // The note box is 600 wide and ends 18 units left of plate.x + 10, that is 8 units
                // left of the plate.
                Shadowed(new Rect(plateR - 600 - 18, plateL, 600, SpeedPlateH), Live.Note, _price,
                    Color.white, 1f / Mathf.Max(0.01f, GUI.matrix.lossyScale.x));
                _price.alignment = na;
            }
        }

        /// <summary>
        /// Code-drawn plate used when the art is missing: 176 units wide (4 x 44), cells 40x24, the
        /// current speed gold and a hovered one lightly washed.
        /// </summary>
        void DrawSpeedFallback(HudSkin.FrameSpec f, float dw, Vector2 m) {
            var w = 176f;
            var x0 = dw - f.bar.right_margin - w;
            var y0 = f.bar.top - 30 - 8;
            var plate = new Rect(x0, y0, w, 30);
            var shell = HudSkin.Part("round11");
            var sel = HudSkin.Part("round4");
            if (shell != null) HudSkin.Nine(shell, plate, new Color(1f, 1f, 1f, 0.8f * _a));
            var pc = GUI.color;
            for (int i = 0; i < 4; i++) {
                var cell = new Rect(x0 + i * SpeedSegW + 2, y0 + 3, 40, 24);
                var cur = i == Live.Speed;
                var hov = cell.Contains(m) && !HudUi.Modal;
                if (cur && sel != null) HudSkin.Nine(sel, cell, new Color(Gold.r, Gold.g, Gold.b, _a));
                else if (hov && sel != null) HudSkin.Nine(sel, cell, new Color(1f, 1f, 1f, 0.45f * _a));
                GUI.color = new Color(Ink.r, Ink.g, Ink.b, (cur || hov ? 1f : 0.8f) * _a);
                DrawSpeedIcon(i, cell);
                GUI.color = pc;
                if (Event.current.type == EventType.MouseDown && hov) {
                    OnSpeed?.Invoke(i);
                    Event.current.Use();
                }
            }
        }

        /// <summary>
        /// Draws the open pane's title, tool rows and any group options, and handles their presses;
        /// piece is non-null only when _openGroup indexes a group.
        /// </summary>
        void DrawMenu(HudSkin.FrameSpec f, Vector2 m, HudSkin.Piece piece, float a) {
            var groups = CitySim.UiMock.UiFrameData.Groups;
            var gi = _openGroup;
            if (piece == null) return;
            a *= _a;
            var pc = GUI.color;

            Text(new Rect(piece.title.x, piece.title.y, 300, 20), piece.name, _title, new Color(Ink.r, Ink.g, Ink.b, 1));
            var tools = groups[gi].Tools;
            var rp = piece.rows;
            _hoverRow = -1;
            for (int r = 0; r < tools.Length; r++) {
                var y = rp.first_top + r * rp.pitch;
                var cell = new Rect(rp.left, y, rp.right - rp.left, rp.height);
                var locked = tools[r].Locked || (IsToolLocked != null && IsToolLocked(tools[r].Id));
                // The hover demo fakes a hover on row 2 of the selected group.
                var hov = (cell.Contains(m) && !locked) || (_hoverDemo && r == 2 && gi == _selGroup);
                if (hov) _hoverRow = r;
                // A selected row blooms only in the pane of the selected group, scaled by the
                // pane's fade.
                if (r == _selRow && gi == _selGroup) Bloom("bloom_row", cell, _menuAlpha, 11);
                else if (hov) Bloom("bloom_row", cell, 0.55f * _menuAlpha, 11);
                var iconC = new Vector2(rp.icon_cx, y + rp.height / 2f);
                Icon("UI/Icons/tools/" + tools[r].Id, "UI/Icons/rail/" + groups[gi].Id,
                    iconC, rp.icon_size, _menuAlpha, locked);
                var lc = locked ? (Color)new Color32(0x96, 0xA0, 0xB2, 255) : Ink;
                lc.a = _menuAlpha;
                Text(new Rect(rp.text_x, y, 220, rp.height), tools[r].Name, _row, lc);
                // ToolCost may override a row's listed cost.
                var kr = new Rect(rp.cost_right - 90, y, 90, rp.height);
                // ToolCost is called only when set, and its null falls back to the listed cost.
                var rowCost = ToolCost != null ? ToolCost(tools[r].Id) ?? tools[r].Cost : tools[r].Cost;
                Text(kr, rowCost, _cost, new Color(Dim.r, Dim.g, Dim.b, locked ? 0.6f * _menuAlpha : _menuAlpha));
                // Picking a row also selects its group; a press on a locked row goes to
                // OnLockedPick, and the press is consumed either way.
                if (Event.current.type == EventType.MouseDown && cell.Contains(m)) {
                    if (!locked) {
                        _selGroup = gi; _selRow = r;
                        ActiveTool = tools[r].Id;
                    } else OnLockedPick?.Invoke(tools[r].Id, tools[r].Note);
                    Event.current.Use();
                }
            }
            // Option rows continue right after the tool rows, at index tools.Length.
            if (groups[gi].Id == "bulldoze") DrawRightClickRow(piece, tools.Length, m);
            else if (groups[gi].Id == "zone") DrawZoneOptions(piece, tools.Length, m);
            else if (groups[gi].Id == "road") DrawRoadOptions(piece, tools.Length, m);
            GUI.color = pc;
        }

        /// <summary>The bulldoze pane's right-click option, toggled from its checkbox row.</summary>
        void DrawRightClickRow(HudSkin.Piece piece, int index, Vector2 m) {
            // Flips the static setting each time the row is clicked.
            if (TickRow(piece, index, "Right click to Bulldoze", CitySim.CityPlay.CityTools.RightClickBulldoze, true, m))
                CitySim.CityPlay.CityTools.RightClickBulldoze = !CitySim.CityPlay.CityTools.RightClickBulldoze;
        }

        /// <summary>One pane row with a checkbox and its label.
        /// Returns true when an enabled row was clicked.</summary>
        bool TickRow(HudSkin.Piece piece, int index, string label, bool on, bool enabled, Vector2 m) {
            // Row index is the same slot numbering as the tool rows, so y is first_top + index *
            // pitch.
            var rp = piece.rows;
            var y = rp.first_top + index * rp.pitch;
            var alpha = enabled ? 1f : 0.45f;
            var cell = new Rect(rp.left, y, rp.right - rp.left, rp.height);
            if (cell.Contains(m) && enabled)
                Bloom("bloom_row", cell, 0.55f * _menuAlpha, 11);
            var box = new Rect(rp.icon_cx - 10, y + (rp.height - 20) / 2f, 20, 20);
            var tick = on ? _checkOn : _checkOff;
            if (tick != null) {
                var prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, _menuAlpha * _a * alpha);
                GUI.DrawTexture(box, tick);
                GUI.color = prev;
            }
            Text(new Rect(rp.text_x, y, 240, rp.height), label, _row,
                new Color(Ink.r, Ink.g, Ink.b, _menuAlpha * alpha));
            if (Event.current.type == EventType.MouseDown && cell.Contains(m)) {
                Event.current.Use();
                // A press on a disabled row is still consumed, but reports false so nothing
                // toggles.
                return enabled;
            }
            return false;
        }

        /// <summary>The zone pane's options: the street block preset, and two checkboxes
        /// that are greyed while no preset is chosen.</summary>
        void DrawZoneOptions(HudSkin.Piece piece, int index, Vector2 m) {
            // Names follow the preset order, so a segment index maps straight back into presets.
            var presets = CitySim.CityPlay.ToolOptions.PresetChoices;
            var names = new string[presets.Length];
            for (int i = 0; i < presets.Length; i++)
                names[i] = CitySim.CityPlay.ToolOptions.PresetName(presets[i]);
            // A current preset missing from the list gives -1, and no segment shows as chosen.
            var sel = Array.IndexOf(presets, CitySim.CityPlay.ToolOptions.BlockPreset);
            var s = SegRow(piece, index, "Streets", names, sel, m);
            if (s >= 0) CitySim.CityPlay.ToolOptions.BlockPreset = presets[s];
            // The two checkboxes are enabled only while a preset above 0 is chosen.
            var on = CitySim.CityPlay.ToolOptions.BlockPreset > 0;
            if (TickRow(piece, index + 1, "Close the edge", CitySim.CityPlay.ToolOptions.CloseEdge, on, m))
                CitySim.CityPlay.ToolOptions.CloseEdge = !CitySim.CityPlay.ToolOptions.CloseEdge;
            if (TickRow(piece, index + 2, "Pipes on streets", CitySim.CityPlay.ToolOptions.Pipes, on, m))
                CitySim.CityPlay.ToolOptions.Pipes = !CitySim.CityPlay.ToolOptions.Pipes;
        }

        /// <summary>The road pane's options: the lay mode and snapping.</summary>
        void DrawRoadOptions(HudSkin.Piece piece, int index, Vector2 m) {
            // The mode's integer value is the selected segment, and a picked index is cast
            // straight back to RoadMode.
            var s = SegRow(piece, index, "Mode", CitySim.CityPlay.ToolOptions.ModeNames, (int)CitySim.CityPlay.ToolOptions.Mode, m);
            if (s >= 0) CitySim.CityPlay.ToolOptions.Mode = (CitySim.CityPlay.RoadMode)s;
            if (TickRow(piece, index + 1, "Snap", CitySim.CityPlay.ToolOptions.Snap, true, m))
                CitySim.CityPlay.ToolOptions.Snap = !CitySim.CityPlay.ToolOptions.Snap;
        }

        /// <summary>One pane row with a segmented control: the label, then pill cells -
        /// the current choice gold, the hovered one wash-lit. Returns the chosen index, or -1.</summary>
        int SegRow(HudSkin.Piece piece, int index, string label, string[] names, int selected, Vector2 m) {
            var rp = piece.rows;
            var y = rp.first_top + index * rp.pitch;
            var a = _menuAlpha;
            Text(new Rect(rp.left + 10, y, 60, rp.height), label, _opt, new Color(Ink.r, Ink.g, Ink.b, a));
            // Label 60 units wide; the pill runs from left + 64 to right - 6 and is split evenly,
            // e.g. 240 units across 3 names gives 80-unit cells with 76-unit inner pills.
            var l = rp.left + 64;
            var r = rp.right - 6 - l;
            var pillH = 28f;
            var top = y + (rp.height - pillH) / 2f;
            var cell = r / names.Length;
            var pill = HudSkin.Part("fill_pill");
            if (pill != null) HudUi.Padded(pill, new Rect(l, top, r, pillH), new Color(Ink.r, Ink.g, Ink.b, 0.075f * a * _a));
            int pick = -1;
            for (int i = 0; i < names.Length; i++) {
                var sr = new Rect(l + i * cell + 2, top + 2, cell - 4, pillH - 4);
                var cur = i == selected;
                var hover = sr.Contains(m);
                if (pill != null) {
                    if (cur) HudUi.Padded(pill, sr, new Color(Gold.r, Gold.g, Gold.b, a * _a));
                    else if (hover) HudUi.Padded(pill, sr, new Color(Gold.r, Gold.g, Gold.b, 0.28f * a * _a));
                }
                Text(sr, names[i], _seg, new Color(Ink.r, Ink.g, Ink.b, (cur ? 1f : 0.8f) * a));
                // Returns the clicked index only on a press in a cell; otherwise -1.
                if (Event.current.type == EventType.MouseDown && hover) {
                    pick = i;
                    Event.current.Use();
                }
            }
            return pick;
        }

        /// <summary>The option checkbox rasterised at 64x64: a rounded frame, filled with
        /// the accent and ticked in white when on.</summary>
        static Texture2D CheckBox(bool on) {
            // Fills a 64x64 texture by signed distance, so edges get one pixel of antialiasing.
            const int S = 64;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[S * S];
            var stroke = on ? Accent : new Color(Ink.r, Ink.g, Ink.b, 0.6f);
            var fill = on ? Accent : new Color(1, 1, 1, 0.97f);
            var v1 = new Vector2(17f, 32f);
            var v2 = new Vector2(28f, 21f);
            var v3 = new Vector2(48f, 44f);
            for (int j = 0; j < S; j++)
                for (int i = 0; i < S; i++) {
                    float px_ = i + 0.5f - S / 2f, py = j + 0.5f - S / 2f;
                    // A 62-unit square (half size 31) with corner radius 16; d is negative inside.
                    float d = RoundedBoxSdf(px_, py, 31f, 16f);
                    float a = Mathf.Clamp01(0.5f - d);
                    // The fill region is the shape shrunk by 6, so the stroke is 6 pixels wide.
                    float f = Mathf.Clamp01(0.5f - (d + 6f));
                    var col = Color.Lerp(stroke, fill, f);
                    if (on) {
                        var p = new Vector2(i + 0.5f, j + 0.5f);
                        // The tick is two segments thickened to radius 5; texture rows count up
                        // from the bottom, so v1 to v2 to v3 goes down and then up.
                        float g = Mathf.Min(SegDist(p, v1, v2), SegDist(p, v2, v3)) - 5f;
                        col = Color.Lerp(col, Color.white, Mathf.Clamp01(0.5f - g));
                    }
                    // Alpha comes from the outer edge only, so the tick never draws outside the
                    // box.
                    col.a = a;
                    px[j * S + i] = col;
                }
            t.SetPixels(px);
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Signed distance to a square of half size h with corners rounded by r: at the centre dx =
        /// dy = -15, giving 0 - 15 - 16 = -31.
        /// </summary>
        static float RoundedBoxSdf(float px, float py, float h, float r) {
            var dx = Mathf.Abs(px) - (h - r);
            var dy = Mathf.Abs(py) - (h - r);
            float ox = Mathf.Max(dx, 0), oy = Mathf.Max(dy, 0);
            return new Vector2(ox, oy).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0) - r;
        }

        /// <summary>
        /// Projects p onto the segment, clamps the projection to the ends, and returns the distance
        /// to that nearest point.
        /// </summary>
        static float SegDist(Vector2 p, Vector2 a, Vector2 b) {
            var ab = b - a;
            var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - a - ab * t).magnitude;
        }
    }
}
