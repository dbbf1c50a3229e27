/*
 * Draws the city screen's IMGUI panels: the tabbed Windows dialog, the Budget window, the
 * draggable Information panel for a queried tile and the military base offer. All of them sit
 * under one GUI matrix that maps a 900-unit-high design space onto the screen. OnGUI and Contains
 * return early until Init supplies the game, renderer and bootstrap. Each frame Update samples
 * hourly money movement, keeps the preview, selection band, coverage halo and problem markers in
 * step with the query, and advances any pending screenshot dump. OnGUI then draws whichever panels
 * are open, and their buttons send commands through the game's Do method. Information rows go into
 * per-tab lists, rebuilt when the queried tile changes or a quarter second has passed, and every
 * click a panel handles stamps LastUiClick with unscaled time.
 */
using System;
using System.Collections.Generic;
using CitySim.Simulation.Cities;
using CitySim.UiMock;
using UnityEngine;

namespace CitySim.CityPlay
{
    // The Windows tabs, the Budget window, the Information panel and the military base offer,
    // drawn in IMGUI at a design height of 900 and scaled to the screen.
    public sealed class CityPanels : MonoBehaviour
    {
        /// <summary>
        /// Set once by Init. Almost every drawing and query path uses _g with the null-forgiving
        /// operator and relies on OnGUI's early return while it is still null.
        /// </summary>
        private CityGame? _g;
        private CityRenderer? _r;
        private Bootstrap? _boot;
        /// <summary>
        /// Toggle, Script, CloseAll and the close buttons write this. OnGUI tests budget before
        /// windows, so at most one of the two dialogs draws.
        /// </summary>
        private string _open = "";          // "" closed; "budget"; "windows"
        /// <summary>
        /// Holds the id column of Tabs. DrawWindows shows the Game tab for any id it does not
        /// recognise.
        /// </summary>
        private string _tab = "maps";
        public float LastUiClick = -10f;    // unscaled time of the last click this panel handled
        private bool _dayNightOn = true;    // the day/night button; the cycle's enabled flag tracks it
        /// <summary>
        /// Design-space rect of the Windows dialog. Nothing moves it, so Contains and DrawWindows
        /// test the same fixed area.
        /// </summary>
        private Rect _windowsRect = new Rect(110f, 64f, 720f, 700f);
        /// <summary>
        /// Together with _qx and _qy this is the Information panel's tile. Query, Script and
        /// InfoFind set it; WatchBulldoze or the panel's X can clear the flag.
        /// </summary>
        private bool _queryOpen;
        private int _qx, _qy;

        /// <summary>
        /// Palette shared by all panels. Gold marks an active button or toggled option, Red and
        /// Warn mark red and amber problem rows, and Panel is slightly translucent at alpha 245.
        /// </summary>
        private static readonly Color Ink = new Color32(28, 40, 64, 255);
        private static readonly Color Dim = new Color32(96, 110, 136, 255);
        private static readonly Color Gold = new Color32(242, 184, 75, 255);
        private static readonly Color Panel = new Color32(246, 249, 253, 245);
        private static readonly Color Line = new Color32(190, 200, 216, 255);
        private static readonly Color Blue = new Color32(76, 143, 217, 255);
        private static readonly Color Red = new Color32(200, 70, 60, 255);
        private static readonly Color Green = new Color32(59, 163, 111, 255);
        private static readonly Color Warn = new Color32(196, 128, 24, 255);

        /// <summary>
        /// Each entry pairs the id stored in _tab with its button caption. The array order is the
        /// order the buttons stack down the left of the Windows dialog.
        /// </summary>
        private static readonly string[][] Tabs = {
            new[] { "maps", "Map layers" }, new[] { "city", "City" },
            new[] { "pop", "Population" }, new[] { "adv", "Advisors" },
            new[] { "nbr", "Neighbours" }, new[] { "ind", "Industry" },
            new[] { "dis", "Disasters" }, new[] { "codes", "Model codes" },
            new[] { "game", "Game" },
        };

        /// <summary>
        /// Captions of the Information tabs. Their indices 0, 1 and 2 are the tab numbers used by
        /// Add, Hl, _info and _infoNeed.
        /// </summary>
        private static readonly string[] InfoTabs = { "Details", "Services", "Misc" };
        /// <summary>
        /// Looked up by direction index 0 to 3 in AddRoadRows and AddTransitRows.
        /// </summary>
        private static readonly string[] DirNames = { "north", "east", "south", "west" };

        // Fonts from Resources/UI/Fonts, falling back to an OS font. Cached once; styles only take a reference.
        private Font? _regular, _medium, _bold;
        /// <summary>
        /// Build creates these four together. A non-null _label therefore means the fonts and all
        /// four styles are ready.
        /// </summary>
        private GUIStyle? _label, _head, _small, _btn;

        /// <summary>
        /// Toggle rewinds this to the top whenever the Windows dialog opens.
        /// </summary>
        private Vector2 _scroll;

        // The Budget window.
        private Vector2 _budgetPos;
        /// <summary>
        /// The pixel size the Budget window was last placed for. If it changes, BudgetRect centres
        /// the window again.
        /// </summary>
        private Vector2 _budgetScreen;
        private bool _budgetPlaced;
        private bool _budgetDragging;
        /// <summary>
        /// True while a left press that began on the claim slider is held. DrawBudget clears it on
        /// any MouseUp, and BudgetReset clears it too.
        /// </summary>
        private bool _claimDrag;
        /// <summary>
        /// Offset from the window's corner to the pointer at the press, so a drag keeps the same
        /// point of the window under the pointer.
        /// </summary>
        private Vector2 _budgetGrab;
        /// <summary>
        /// Dollars chosen on the region fund slider. DrawRegionFund clamps it into 0 to the current
        /// fund balance every frame.
        /// </summary>
        private long _claim;
        /// <summary>
        /// Budget layout in design units. BudTitleH is both the title bar height and the size of
        /// the knob sprite behind the X, and DrawOffer reuses it to place its buttons.
        /// </summary>
        private const float BudPadX = 32f, BudGap = 28f, BudTitleH = 52f;
        /// <summary>
        /// BudW and BudH are upper bounds only. BudgetRect shrinks the window to fit the space
        /// between the HUD rail and the bar.
        /// </summary>
        private const float BudW = 1260f;
        private const float BudH = 740f;
        private GUIStyle? _bLab, _bLabR, _bBold, _bBoldR, _bCap, _bCapR;
        private GUIStyle? _bBig, _bTitle, _bDim, _bDimR, _bCtr;
        /// <summary>
        /// The measured movement over the last sampled hour. While _haveHour is false, PastHour
        /// estimates the hour from the month's figures instead.
        /// </summary>
        private BudgetSystem.Figures _lastHour;
        private bool _haveHour;

        // Year-to-date money at the last check, to work out the past hour's movement.
        private long _pI, _pC, _pO, _pB;
        /// <summary>
        /// Stays false until the first sample, so the first check only records totals and never
        /// takes a delta against zeros.
        /// </summary>
        private bool _pSet;

        /// <summary>
        /// Per-ordinance fraction and base letter, read from data once by OrdinanceDay. BudgetReset
        /// clears the ready flag so a new game reloads them.
        /// </summary>
        private bool _ordKeysReady;
        private readonly long[] _ordNum = new long[20], _ordDen = new long[20];
        private readonly char[] _ordBase = new char[20];

        /// <summary>
        /// A non-null _dumpPath means a dump is in progress. _dumpFrames counts the Updates since
        /// DumpStart.
        /// </summary>
        private string? _dumpPath;
        private int _dumpFrames;
        private RenderTexture? _dumpWorld;

        /// <summary>
        /// Handed to CityInfoPreview.Init when the preview is first created. Setting it after that
        /// does not reach an existing preview.
        /// </summary>
        public CityDayNight? DayNight;

        // The Information panel.
        private static int _infoTab;
        private Vector2 _infoPos;
        private Vector2 _infoScreen;
        private Vector2 _infoGrab;
        private Vector2 _infoScroll;
        private bool _infoPlaced;
        private bool _infoDragging;

        /// <summary>
        /// InfoW 300 less twice InfoPad leaves a 260-wide cell. Taking off InfoLabelW 116 and 4
        /// more gives the 140-unit value column that BuildInfo assumes when it measures rows.
        /// </summary>
        private const float InfoW = 300f, InfoBaseH = 598f, InfoMaxH = 690f, InfoTitleH = 48f, InfoPad = 20f;
        private const float InfoPreviewH = 253f, InfoRowH = 21f, InfoLabelW = 116f;
        private const float InfoTabsH = 28f, InfoFootH = 56f;
        /// <summary>
        /// Helper components added to this GameObject the first time InfoSync or HaloScript needs
        /// them. They are kept afterwards and only hidden when not wanted.
        /// </summary>
        private CityInfoPreview? _preview;
        private CitySelectionBand? _band;
        private CityCoverageHalo? _halo;
        private GUIStyle? _iLab, _iVal, _iValB, _iName;
        /// <summary>
        /// A 32 by 32 soft disc, built on first use by Dot for the tab markers.
        /// </summary>
        private Texture2D? _dotTex;
        /// <summary>
        /// Row lists for the three Information tabs. Each BuildInfo clears and refills all three.
        /// </summary>
        private readonly List<InfoRow>[] _info =
            { new List<InfoRow>(), new List<InfoRow>(), new List<InfoRow>() };
        /// <summary>
        /// Total content height of each tab as of the last BuildInfo. DrawInfo sizes the scroll
        /// view's content with it.
        /// </summary>
        private readonly float[] _infoNeed = new float[3];
        private string _infoName = "";
        /// <summary>
        /// The tile the rows were last built for, and the unscaled time of that build. The initial
        /// -10 forces a build on the first draw.
        /// </summary>
        private int _infoAtX = -1, _infoAtY = -1;
        private float _infoBuilt = -10f;
        /// <summary>
        /// Problem bits of _viewAnchor. They are passed to the markers' Snooze when the viewed
        /// building changes.
        /// </summary>
        private int _viewMask;
        /// <summary>
        /// The panel height BuildInfo wants, kept between InfoBaseH and InfoMaxH. InfoRect may
        /// shrink it further to fit the screen.
        /// </summary>
        private float _infoH = InfoBaseH;

        /// <summary>
        /// Map index of the building whose markers are shown as being viewed, or -1 for none.
        /// </summary>
        private int _viewAnchor = -1;
        /// <summary>
        /// Tile, command log length and bulldozability seen by the previous WatchBulldoze. Only new
        /// log entries for the same tile can close the panel.
        /// </summary>
        private int _qSeenX = -1, _qSeenY = -1;
        private int _qLogSeen;
        private bool _qWasThere;

        /// <summary>
        /// One Information row. It holds a label and value text with the value's colour. Bar below
        /// zero makes a text row, while 0 to 1 draws a bar instead. Hl is 0 for plain, 1 for amber
        /// and 2 or more for red. Layer is the map layer a flagged row switches to.
        /// </summary>
        private struct InfoRow
        {
            public string L;
            public string V;
            public Color C;
            public float Bar;
            public int Hl;
            public string Layer;
        }

        /// <summary>
        /// Always false: none of these panels takes keyboard text.
        /// </summary>
        public bool TextFocused => false;

        /// <summary>
        /// True while the Budget dialog, the Windows dialog or the Information panel is open. A
        /// pending military offer does not count.
        /// </summary>
        public bool AnyOpen => _open != "" || _queryOpen;

        /// <summary>
        /// Must run before anything draws. It also clears budget state, so hourly tracking and the
        /// ordinance cache start fresh for this game.
        /// </summary>
        public void Init(CityGame g, CityRenderer r, Bootstrap boot)
        {
            _g = g;
            _r = r;
            _boot = boot;
            BudgetReset();
        }

        /// <summary>
        /// Opening one dialog replaces the other, and naming the dialog already open closes it, so
        /// Toggle("budget") twice leaves both closed. Only opening Windows rewinds its scroll.
        /// </summary>
        public void Toggle(string which)
        {
            _open = _open == which ? "" : which;
            if (which == "windows" && _open == "windows")
                _scroll = Vector2.zero;
        }

        // Debug hook.
        public void Script(string spec)
        {
            // Specs are comma-separated: "budget", "windows[,tab]", "query,x,y[,tab]" or
            // "info,x,y[,tab]", "info,find,Kind[,level[,tab]]", "halo,x,y", "problemrows,x,y" and
            // "dump,path". Any other first field closes all panels. Numbers go through int.Parse,
            // so a malformed number throws.
            var a = spec.Split(',');
            switch (a[0])
            {
                case "budget": _open = "budget"; break;
                case "windows":
                    _open = "windows";
                    if (a.Length > 1) _tab = a[1];
                    break;
                case "query":
                case "info":
                    // "find" hands the whole split array to InfoFind, which reads the kind name
                    // from the third field.
                    if (a[1] == "find") { InfoFind(a); return; }
                    _qx = int.Parse(a[1]); _qy = int.Parse(a[2]);
                    _queryOpen = true;
                    // An optional fourth field picks the Information tab, clamped so that 7
                    // becomes 2.
                    if (a.Length > 3) _infoTab = Mathf.Clamp(int.Parse(a[3]), 0, 2);
                    break;
                case "halo":
                    HaloScript(int.Parse(a[1]), int.Parse(a[2]));
                    break;
                case "problemrows":
                    ProblemRowsLog(int.Parse(a[1]), int.Parse(a[2]));
                    break;
                case "dump":
                    DumpStart(a[1]);
                    break;

                default: CloseAll(); break;
            }
        }

        public void CloseAll()
        {
            // InfoSync runs at once, so the preview, band and halo hide in this frame instead of
            // waiting for Update.
            _open = "";
            _queryOpen = false;
            InfoSync();
        }

        public int QueriedDepotAnchor
        {
            get
            {
                // Gives the map index of the queried bus depot's anchor tile. It returns -1 when
                // nothing is queried, the tile is off the map or the tile is not a depot. Every
                // tile of a multi-tile depot maps to the same anchor through AnchorDx and
                // AnchorDy.
                if (!_queryOpen || _g == null || _g.Sim == null) return -1;
                var m = _g.Sim.Map;
                if (!m.InBounds(_qx, _qy)) return -1;
                int i = m.Index(_qx, _qy);
                if (m.Kind[i] != TileKind.BusDepot) return -1;
                return m.Index(_qx + m.AnchorDx[i], _qy + m.AnchorDy[i]);
            }
        }

        public void Query(int x, int y)
        {
            // Opens the Information panel on this tile and rewinds its scroll. DrawInfo rebuilds
            // the rows on the next draw because the tile differs from the last one built.
            _qx = x; _qy = y;
            _queryOpen = true;
            _infoScroll = Vector2.zero;
        }

        /// <summary>
        /// Design units to pixels. A 1080-pixel-high screen gives 1.2, so the 300-unit Information
        /// panel is 360 pixels wide.
        /// </summary>
        private static float Scale => Screen.height / 900f;

        /// <summary>
        /// Screen width in design units: 1920 by 1080 gives 1920 / 1.2 = 1600.
        /// </summary>
        private float DesignWidth => Screen.width / Scale;

        /// <summary>
        /// Divides the point by Scale into design space, then tests the rect of each open panel and
        /// of a pending offer. It reports false before Init.
        /// </summary>
        public bool Contains(Vector2 screenPx)
        {
            if (_g == null) return false;
            var p = screenPx / Scale;
            if (_open == "budget" && BudgetRect().Contains(p)) return true;
            if (_open == "windows" && _windowsRect.Contains(p)) return true;
            if (_queryOpen && InfoRect().Contains(p)) return true;
            if (_g!.Sim.Rewards.MilitaryOfferPending && OfferRect().Contains(p)) return true;
            return false;
        }

        private Rect OfferRect()
        {
            // A 460 by 170 box centred horizontally. Its top is taken from InfoW, which puts it
            // 300 units down.
            float sw = DesignWidth;
            return new Rect(sw * 0.5f - 230f, InfoW, 460f, 170f);
        }

        private void Build()
        {
            // Runs once: later calls return as soon as _label exists. Missing fonts fall back
            // along a chain, regular to an OS font, medium to regular and bold to medium, so every
            // style gets a font.
            if (_label != null) return;
            _regular = Resources.Load<Font>("UI/Fonts/Roboto-Regular");
            _medium = Resources.Load<Font>("UI/Fonts/Roboto-Medium");
            _bold = Resources.Load<Font>("UI/Fonts/Roboto-Bold");
            if (_regular == null)
                _regular = Font.CreateDynamicFontFromOSFont(new[] { "Roboto", "Segoe UI", "Arial" }, 16);
            if (_medium == null) _medium = _regular;
            if (_bold == null) _bold = _medium;
            _label = Mk(_regular!, 14, TextAnchor.MiddleLeft, Ink);
            _head = Mk(_bold!, 16, TextAnchor.MiddleLeft, Ink);
            _small = Mk(_regular!, 12, TextAnchor.MiddleLeft, Dim);
            _btn = Mk(_medium!, 13, TextAnchor.MiddleCenter, Ink);
        }

        private static GUIStyle Mk(Font f, int size, TextAnchor a, Color c)
        {
            // Each style copies the skin's label style, then drops padding, margin and word wrap,
            // so text that does not fit its rect is clipped.
            var st = new GUIStyle(GUI.skin.label)
            {
                font = f, fontSize = size, alignment = a,
                clipping = TextClipping.Clip, wordWrap = false,
                padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
            };
            UiTheme.SetAll(st, c);
            return st;
        }

        private static void Fill(Rect r, Color c)
        {
            // Tints the built-in white texture through GUI.color, then restores the previous
            // colour so later draws are unaffected.
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        private void Text(Rect r, string s, GUIStyle? st, Color c)
        {
            // Styles are shared between calls that pass different colours, so the colour goes to
            // the style right before each label.
            UiTheme.SetAll(st, c);
            GUI.Label(r, s, st);
        }

        private bool Button(Rect r, string text, bool on = false, bool enabled = true)
        {
            // Draws and handles a flat button in one call: grey when disabled, Gold when on,
            // lighter under the pointer. It returns true only for a left MouseDown inside an
            // enabled button. In that case it stamps LastUiClick and uses the event, so controls
            // checked later in this pass do not also see the press.
            var mp = Event.current.mousePosition;
            bool over = enabled && r.Contains(mp);
            Fill(r, !enabled ? new Color32(226, 230, 238, 255)
                  : on ? (Color32)Gold : over ? new Color32(214, 226, 244, 255) : new Color32(232, 238, 248, 255));
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), Line);
            Text(r, text, _btn, enabled ? Ink : Dim);
            if (enabled && Event.current.type == EventType.MouseDown
                && Event.current.button == 0 && r.Contains(mp))
            {
                LastUiClick = Time.unscaledTime;
                Event.current.Use();
                return true;
            }
            return false;
        }

        // A window frame and its title bar; returns true when the X is clicked.
        private bool Begin(ref Rect r, string title)
        {
            // The border comes from filling the rect grown by one unit with Line and then filling
            // the rect itself with Panel. The title strip is 36 high, and the X button sits 4
            // units in from the top right.
            Fill(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), Line);
            Fill(r, Panel);
            Fill(new Rect(r.x, r.y, r.width, 36f), new Color32(232, 238, 248, 255));
            Text(new Rect(r.x + 14f, r.y, r.width - 60f, 36f), title, _head, Ink);
            return Button(new Rect(r.xMax - 36f, r.y + 4f, 28f, 28f), "X");
        }

        private void OnGUI()
        {
            // Nothing draws before Init, without a simulation, or while the city HUD is hidden.
            if (_g == null || _g.Sim == null) return;
            if (_boot == null || !_boot.CityHudShown) return;
            Build();
            var old = GUI.matrix;
            float s = Scale;
            // All panel geometry is in the 900-high design space. This matrix maps it to pixels
            // and is restored after drawing, so other IMGUI code is unaffected.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            GUI.depth = 5;
            // The Information panel and then the offer draw after the dialogs, so they appear on
            // top. A press already used by an earlier panel's control no longer reads as MouseDown
            // to their buttons.
            if (_open == "budget") DrawBudget();
            else if (_open == "windows") DrawWindows();
            if (_queryOpen) DrawInfo();
            if (_g!.Sim.Rewards.MilitaryOfferPending) DrawOffer();
            GUI.matrix = old;
        }

        private void DrawOffer()
        {
            // Each button sends MilitaryOfferCommand with the choice. The panel keeps drawing as
            // long as Rewards.MilitaryOfferPending stays true, which OnGUI checks every frame.
            var r = OfferRect();
            Fill(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), Line);
            Fill(r, Panel);
            Text(new Rect(r.x + 16, r.y + 10, r.width - 32, 28), "The national government offers you a military base", _head, Ink);
            Text(new Rect(r.x + 16, r.y + 44, r.width - 32, 40),
                 "A base brings jobs and a unit for disasters, but also pollution and no growth "
               + "on its land. Accept?", _small, Dim);
            if (Button(new Rect(r.x + 16, r.yMax - BudTitleH, 200, 36), "Accept the base"))
                _g!.Do(new MilitaryOfferCommand(true));
            if (Button(new Rect(r.xMax - 216, r.yMax - BudTitleH, 200, 36), "Decline"))
                _g!.Do(new MilitaryOfferCommand(false));
        }

        private void DrawWindows()
        {
            // Drawn from a copy of the fixed _windowsRect. The X returns before the tabs or body
            // draw this frame.
            var r = _windowsRect;
            if (Begin(ref r, "Windows")) { _open = ""; return; }
            // Tab buttons stack at a 36-unit pitch. With nine tabs the last one ends at 46 + 8 ×
            // 36 + 32 = 366 units below the top.
            for (int i = 0; i < Tabs.Length; i++)
                if (Button(new Rect(r.x + 10, r.y + 46 + i * 36, 140, 32), Tabs[i][1], _tab == Tabs[i][0]))
                    _tab = Tabs[i][0];
            // The body starts to the right of the divider at x + 158 and keeps a 12-unit margin on
            // the right and bottom.
            var body = new Rect(r.x + 164, r.y + 46, r.width - 176, r.height - 58);
            Fill(new Rect(r.x + 158, r.y + 40, 1f, r.height - 48), Line);
            switch (_tab)
            {
                case "maps": TabMaps(body); break;
                case "city": TabCity(body); break;
                case "pop": TabPop(body); break;
                case "adv": TabAdvisors(body); break;
                case "nbr": TabNeighbours(body); break;
                case "ind": TabIndustry(body); break;
                case "dis": TabDisasters(body); break;
                case "codes": TabCodes(body); break;
                // Any unrecognised _tab, including one set through Script, shows the Game tab.
                default: TabGame(body); break;
            }
        }

        private void TabMaps(Rect b)
        {
            // Layer buttons come from UiFrameData.Layers, each entry an id and a caption, and the
            // active layer's button is drawn on. The layer is set directly on the renderer.
            Text(new Rect(b.x, b.y, b.width, 24), "Show the city as a map. Buildings stay as grey blocks.", _small, Dim);
            var layers = UiFrameData.Layers;
            float y = b.y + 30f;
            foreach (var l in layers)
            {
                if (Button(new Rect(b.x, y, 300, 34), l[1], _r!.Layer == l[0])) _r.Layer = l[0];
                y += 40;
            }
            // Layers without a legend get null and show no note.
            string? note = LayerLegend(_r!.Layer);
            if (note != null) Text(new Rect(b.x, y + 10, b.width, 60), note, _small, Dim);
            // Flipping the model codes calls ForceAll on the renderer right after ShowLabels
            // changes.
            if (Button(new Rect(b.x, b.yMax - 40, 200, 32), _r.ShowLabels ? "Hide model codes" : "Show model codes"))
            {
                _r.ShowLabels = !_r.ShowLabels;
                _r.ForceAll();
            }
        }

        private static string? LayerLegend(string id)
        {
            // Maps a layer id to its legend text; unknown ids give null.
            switch (id)
            {
                case "roads": return "Blue is quiet, red is jammed. Rail shows in brown.";
                case "load":
                    return "How full each road is, in the busier direction: blue is quiet, " +
                        "orange is at capacity, red is a jam.";
                case "transit":
                    return "Public transport: the ground is lighter inside a bus depot's 2 km " +
                        "circle; each bus loop has its own colour (brighter with more riders); " +
                        "a stop is yellow when it works and grey when no depot or bus serves it; " +
                        "stations are orange. Query a stop, depot or station for riders.";
                case "jt":
                    return "Each building coloured by its longest journey: blue is short, red is "
                        + "near the 60 minute limit. Grey: no trips yet.";
                case "power":
                    return "Green is powered, red is a building without power, cyan plants. A power "
                        + "line is yellow when it carries power and red when it does not.";
                case "water": return "Blue is supplied; red is a building without water; bright blue lines are pipes.";
                case "pop": return "Cool to hot: how many people live there.";
                case "crime": return "Cool to hot: more crime.";
                case "poll": return "Cool to hot: more pollution.";
                case "value": return "Cool to hot: higher land value.";
                case "serv": return "Blue is police cover, red is fire cover.";
                default: return null;
            }
        }

        private void Row(ref float y, Rect b, string k, string v)
        {
            // A two-column row: a dim 230-wide key with the value to its right. y moves down 24
            // per row.
            Text(new Rect(b.x, y, 230, 22), k, _small, Dim);
            Text(new Rect(b.x + 230, y, b.width - 230, 22), v, _label, Ink);
            y += 24f;
        }

        private void TabCity(Rect b)
        {
            // Reads live figures from the simulation on every GUI pass; nothing here is cached.
            var s = _g!.Sim;
            float y = b.y;
            Row(ref y, b, "City", _g.CityName);
            Row(ref y, b, "Date", _g.DateText + "  " + _g.TimeText);
            Row(ref y, b, "Population", s.Population.Total.ToString("N0"));
            Row(ref y, b, "Workforce", s.Population.Workforce.ToString("N0") + "  (" + s.Population.WorkforcePercent + "%)");
            Row(ref y, b, "Approval", s.Info.Approval() + "%");
            Row(ref y, b, "City value", "$" + s.Budget.CityValue.ToString("N0"));
            Row(ref y, b, "Demand (R / C / I)", s.Demand.R + " / " + s.Demand.C + " / " + s.Demand.I);
            Row(ref y, b, "Zone units (R / C / I)",
                s.Growth.UnitsOf(ZoneClass.Residential) + " / " + s.Growth.UnitsOf(ZoneClass.Commercial)
                + " / " + s.Growth.UnitsOf(ZoneClass.Industrial));
            Row(ref y, b, "Power", s.Power.TotalGeneration + " generated, " + s.Power.UsagePercent() + "% used");
            Row(ref y, b, "Water", s.Water.TotalSupply + " supply, "
                + s.Water.WateredConsumers + " of " + s.Water.TotalConsumers + " served");
            Row(ref y, b, "Education quality", s.Population.WorkforceEq.ToString());
            Row(ref y, b, "Life expectancy index", s.Population.WorkforceLe.ToString());
            Row(ref y, b, "Pollution / crime totals", s.Maps.PollutionTotal + " / " + s.Maps.CrimeTotal);
            Row(ref y, b, "Traffic total", s.TrafficTotal.ToString());
            Row(ref y, b, "Milestone reached", s.Rewards.Level >= 0 ? "level " + s.Rewards.Level : "none yet");
            Row(ref y, b, "Credit rating", s.Budget.CreditRating());
            // Each headline key of the current edition becomes a bulleted line through Pretty.
            // With no headlines the block says Nothing yet.
            var news = new System.Text.StringBuilder();
            foreach (var st in s.Info.Edition) news.Append("  - ").Append(Pretty(st.Key)).Append('\n');
            y += 8;
            Text(new Rect(b.x, y, b.width, 22), "Latest news", _head, Ink);
            y += 26;
            Text(new Rect(b.x, y, b.width, 200), news.Length > 0 ? news.ToString() : "  Nothing yet.", _label, Ink);
        }

        private static string Pretty(string key)
        {
            // Turns a key such as "no_power" into "No power": underscores become spaces and the
            // first character is upper-cased. It reads s[0], so the key must not be empty.
            var s = key.Replace('_', ' ');
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        private void TabPop(Rect b)
        {
            var p = _g!.Sim.Population;
            float y = b.y;
            Text(new Rect(b.x, y, b.width, 22), "People by age band, with average education quality and life expectancy.",
                 _small, Dim);
            y += 26;
            Text(new Rect(b.x, y, 100, 20), "Band", _small, Dim);
            Text(new Rect(b.x + 100, y, 130, 20), "People", _small, Dim);
            Text(new Rect(b.x + 230, y, 90, 20), "Education", _small, Dim);
            Text(new Rect(b.x + 330, y, 90, 20), "Health", _small, Dim);
            y += 22;
            // max starts at 1 so the bar width 90 × count / max never divides by zero for an empty
            // population. The largest band gets the full 90 units.
            long max = 1;
            for (int i = 0; i < 20; i++) if (p.Count[i] > max) max = p.Count[i];
            // A band is months_per_band/12 years wide.
            int step = Mathf.Max(1, _g!.Data.Int("population.months_per_band") / 12);
            for (int i = 0; i < 20; i++)
            {
                Text(new Rect(b.x, y, 100, 20), (i * step) + "-" + ((i + 1) * step - 1), _label, Ink);
                Fill(new Rect(b.x + 100, y + 5, 90f * p.Count[i] / max, 10), Blue);
                Text(new Rect(b.x + 196, y, 40, 20), p.Count[i].ToString(), _small, Dim);
                Text(new Rect(b.x + 250, y, 70, 20), p.AverageEq(i).ToString(), _label, Ink);
                Text(new Rect(b.x + 340, y, 70, 20), p.AverageLe(i).ToString(), _label, Ink);
                y += 22;
            }
        }

        private void TabAdvisors(Rect b)
        {
            // keys and names are parallel arrays. Info.Advice returns "none" when there is nothing
            // to report; any other key is passed through Pretty and given a full stop.
            string[] keys = { "treasurer", "finance", "clerk", "police", "fire", "health",
                              "education", "transport" };
            string[] names = { "Treasurer", "Finance", "City clerk", "Police chief", "Fire chief",
                               "Health", "Education", "Transport" };
            float y = b.y;
            for (int i = 0; i < keys.Length; i++)
            {
                string a = _g!.Sim.Info.Advice(keys[i]);
                Text(new Rect(b.x, y, 130, 24), names[i], _head, Ink);
                Text(new Rect(b.x + 140, y, b.width - 140, 24), a == "none" ? "Nothing to report." : Pretty(a) + ".", _label, Ink);
                y += 32;
            }
        }

        private void TabNeighbours(Rect b)
        {
            var s = _g!.Sim;
            float y = b.y;
            string[] sides = { "North", "East", "South", "West" };
            for (int i = 0; i < 4; i++)
            {
                // Edge values 0 to 3 are used in the same order as the sides array.
                var n = s.Neighbours.GetSlot((Edge)i);
                Text(new Rect(b.x, y, 80, 24), sides[i], _head, Ink);
                // A simulated neighbour shows its name, population and value. Ocean and None have
                // fixed words, and any other kind shows its name as unreachable.
                string what = n.Kind == SlotKind.Simulated ? "Connected: " + n.DisplayName + ",  population "
                        + n.Population.ToString("N0") + ",  value $" + n.Value.ToString("N0")
                    : n.Kind == SlotKind.Ocean ? "Open sea"
                    : n.Kind == SlotKind.None ? "Nothing" : n.DisplayName + ", unreachable";
                Text(new Rect(b.x + 90, y, b.width - 90, 24), what, _label, Ink);
                y += 30;
            }
            y += 10;
            Text(new Rect(b.x, y, b.width, 44),
                 "Connect streets, rails and motorways to a neighbour with the Neighbour connection tool at the city edge.",
                 _small, Dim);
        }

        private void TabIndustry(Rect b)
        {
            // Bars use 1.5 units per ratio point, clamped so 100 or more fills 150 units. The raw
            // ratio and demand are printed beside each bar.
            var ind = _g!.Sim.Industry;
            float y = b.y;
            Text(new Rect(b.x, y, b.width, 22), "Industrial sectors: share of your industry and what the world wants.",
                 _small, Dim);
            y += 26;
            string[] sectorNames = { "Sector 1", "Sector 2", "Sector 3", "Sector 4", "Sector 5", "Sector 6",
                                     "Sector 7", "Sector 8", "Sector 9", "Sector 10", "Sector 11" };
            for (int i = 0; i < 11; i++)
            {
                Text(new Rect(b.x, y, 110, 22), sectorNames[i], _label, Ink);
                Fill(new Rect(b.x + 110, y + 6, Mathf.Clamp(ind.Ratio[i], 0, 100) * 1.5f, 10), Blue);
                Text(new Rect(b.x + 270, y, 60, 22), ind.Ratio[i].ToString(), _small, Dim);
                Text(new Rect(b.x + 330, y, 90, 22), "demand " + ind.Demand[i], _small, Dim);
                y += 24;
            }
        }

        private void TabDisasters(Rect b)
        {
            var s = _g!.Sim;
            float y = b.y;
            Text(new Rect(b.x, y, b.width, 22), "Start a disaster:", _small, Dim);
            y += 28;
            // This toggle flips Budget.DisastersEnabled directly rather than through a command.
            bool on = s.Budget.DisastersEnabled;
            if (Button(new Rect(b.x, y, 260, 32), on ? "Random disasters: ON" : "Random disasters: OFF", on))
                s.Budget.DisastersEnabled = !on;
            y += 42;
            // Buttons lay out in two columns on a 220 by 38 pitch, so index 5 lands in column 1,
            // row 2. While a disaster is running all of them are disabled. Starting one sends
            // DisasterCommand and closes the Windows dialog.
            Disaster[] all = { Disaster.Fire, Disaster.Flood, Disaster.PlaneCrash,
                               Disaster.Tornado, Disaster.Earthquake, Disaster.Meltdown, Disaster.ShipCrash,
                               Disaster.Monster, Disaster.Meteor, Disaster.AlienCrash, Disaster.Riot };
            for (int i = 0; i < all.Length; i++)
            {
                var rect = new Rect(b.x + (i % 2) * 220, y + (i / 2) * 38, 210, 32);
                if (Button(rect, all[i].ToString(), false, !s.InDisaster))
                {
                    _g.Do(new DisasterCommand(all[i]));
                    _open = "";
                }
            }
        }

        private void TabCodes(Rect b)
        {
            // A fixed reference table of model code prefixes, shown as a bold code line over a dim
            // explanation.
            string[][] rows = {
                new[] { "R1-3  C2-0  I4-1", "Residential, commercial, industrial: level, then model" },
                new[] { "!   *", "Abandoned building;  under construction" },
                new[] { "PPC PPH PPO PPG PPN PPW PPS PPM PPF",
                        "Power plants: coal, hydro, oil, gas, nuclear, wind, solar, microwave, fusion" },
                new[] { "WP WT WX WD", "Water pump, tower, treatment plant, desalination plant" },
                new[] { "PO FS HO PR", "Police station, fire station, hospital, prison" },
                new[] { "SC CO LI MU", "School, college, library, museum" },
                new[] { "PK PB ZO ST MA", "Small park, big park, zoo, stadium, marina" },
                new[] { "BD RD SS SJ", "Bus depot, rail depot, subway station, subway to rail junction" },
                new[] { "CH MH CT SU DM", "Church, mayor's house, city hall, statue, dome" },
                new[] { "AR0..3  AP SP MI", "Arcologies by type; airport, seaport and military parts" },
            };
            float y = b.y + 30;
            foreach (var row in rows)
            {
                Text(new Rect(b.x, y, b.width, 22), row[0], _head, Ink);
                Text(new Rect(b.x, y + 20, b.width, 20), row[1], _small, Dim);
                y += 46;
            }
            Text(new Rect(b.x, y + 8, b.width, 40),
                 "Power lines are poles and wires. Grey squares are roads, brown is rail.",
                 _small, Dim);
        }

        private void TabGame(Rect b)
        {
            // Settings and testing buttons. The Bootstrap buttons check _boot before calling it,
            // but the day and night button uses it without a check.
            var s = _g!.Sim;
            float y = b.y;
            Text(new Rect(b.x, y, b.width, 22), "Speed x1: 1 hour per minute, 1 day per 24 minutes.", _small, Dim);
            y += 28;
            Text(new Rect(b.x, y, b.width, 22),
                 "Keys: Space pauses, 1 to 3 set the speed, middle drag pans, wheel zooms, a right click puts the tool away (zone tools dezone instead).",
                 _small, Dim);
            y += 34;
            if (Button(new Rect(b.x, y, 220, 36), "Save the city now"))
            {
                _g.Save();
                _g.Say("City saved.", 6f);
            }
            y += 46;
            if (Button(new Rect(b.x, y, 220, 36), _dayNightOn ? "Day and night: ON" : "Day and night: OFF", _dayNightOn))
            {
                _dayNightOn = !_dayNightOn;
                _boot!.SetDayNight(_dayNightOn);
            }
            y += 46;
            if (Button(new Rect(b.x, y, 220, 36), "Add $100,000"))
            {
                // Funds are changed directly, not through a command.
                s.Funds += 100000;
                _g.Say("Added $100,000.", 6f);
            }
            y += 46;
            bool veh = _boot != null && _boot.VehiclesOn;
            if (Button(new Rect(b.x, y, 260, 36), veh ? "Vehicles: ON" : "Vehicles: OFF", veh)
                && _boot != null) _boot.SetVehicles(!veh, true);
            y += 46;
            bool nw = _boot != null && _boot.NewStreetsOn;
            if (Button(new Rect(b.x, y, 260, 36), nw ? "New street look: ON" : "New street look: OFF", nw)
                && _boot != null) _boot.SetNewStreets(!nw);
            y += 46;
            if (Button(new Rect(b.x, y, 260, 36), "Lay street test here")
                && _boot != null) _boot.LayStreetTest();
            y += 46;
            y += 22;
            bool np = _boot != null && _boot.NewPowerOn;
            if (Button(new Rect(b.x, y, 260, 36), np ? "New power lines: ON" : "New power lines: OFF", np)
                && _boot != null) _boot.SetNewPower(!np);
            y += 46;
            if (Button(new Rect(b.x, y, 260, 36), "Lay power line test here")
                && _boot != null) _boot.LayPowerTest();
            y += 46;
            y += 22;
            // The steps run synchronously inside the GUI event, 25 or 300 calls to Step, so the
            // frame waits until they finish.
            if (Button(new Rect(b.x, y, 220, 36), "Run 2 hours"))
                for (int i = 0; i < 25; i++) _g.Step();
            y += 46;
            if (Button(new Rect(b.x, y, 220, 36), "Run 1 day"))
                for (int i = 0; i < 300; i++) _g.Step();
            y += 46;
        }

        private void BudgetReset()
        {
            // Forgets the hourly samples, the claim amount, both drags and the ordinance cache.
            _haveHour = false;
            _pSet = false;
            _claim = 0;
            _ordKeysReady = false;
            _budgetDragging = false;
            _claimDrag = false;
        }

        // Centred between the HUD rail and the bar on first show or after a screen resize, then clamped.
        private Rect BudgetRect()
        {
            // Without the HUD skin, defaults stand in for the rail's right edge (152) and the
            // bar's top (806). At 1600 by 900, sw is 1570, w = min(1260, 1418) = 1260 and h =
            // min(740, 782) = 740. The first placement is then x = 152 + 79 = 231, y = 24 + 21 =
            // 45.
            float ox = 152f, oy = 806f;
            float bottom = 24f;
            float sw = DesignWidth - 30f;
            if (Hud.HudSkin.Ready)
            {
                var frame = Hud.HudSkin.Layout.frame;
                ox = frame.block.left + frame.block.size + 12f;
                oy = frame.bar.top - 20f;
            }
            var screen = new Vector2(Screen.width, Screen.height);
            // A change in pixel size resets placement so the window recentres. Otherwise a dragged
            // position is kept and only clamped.
            if (!_budgetPlaced || screen != _budgetScreen)
            {
                _budgetScreen = screen;
                _budgetPlaced = false;
            }
            float w = Mathf.Min(BudW, sw - ox);
            float h = Mathf.Min(BudH, oy - bottom);
            if (!_budgetPlaced)
            {
                _budgetPos = new Vector2(ox + (sw - ox - w) * 0.5f, bottom + (oy - bottom - h) * 0.5f);
                _budgetPlaced = true;
            }
            // Keeps the window between the rail and the right edge, and between the bottom margin
            // and the bar. Max keeps the range valid when the window is larger than the space.
            _budgetPos.x = Mathf.Clamp(_budgetPos.x, ox, Mathf.Max(ox, sw - w));
            _budgetPos.y = Mathf.Clamp(_budgetPos.y, bottom, Mathf.Max(bottom, oy - h));
            return new Rect(_budgetPos.x, _budgetPos.y, w, h);
        }

        private void Update()
        {
            // Runs every frame even with all panels closed, so hourly money keeps being sampled
            // whether or not the Budget window shows.
            WatchHourlyMoney();
            InfoSync();
            DumpTick();
        }

        private void WatchHourlyMoney()
        {
            // Samples the year-to-date totals while Pace.DailyMoney holds and stores the change
            // since the previous sample; income going from 5,000 to 5,300 gives 300.
            if (_g == null || _g.Sim == null || !_g.Sim.Pace.DailyMoney) return;
            var b = _g.Sim.Budget;
            if (_pSet)
            {
                long di = b.YtdIncome - _pI, dc = b.YtdCosts - _pC;
                long dn = b.YtdOrdinanceNet - _pO, db = b.YtdBondInterest - _pB;
                // A fall in income, costs or bond interest means the totals restarted, so that
                // interval is thrown away. Ordinance net is signed and is not tested. New figures
                // are stored only when Pace.HourlyMoney holds and something moved, so a quiet
                // sample keeps the previous hour.
                if (di < 0 || dc < 0 || db < 0)
                    di = dc = dn = db = 0;           // the year turned over since the last check
                else if ((di > 0 || dc > 0 || db > 0 || dn != 0) && _g.Sim.Pace.HourlyMoney)
                {
                    _lastHour = new BudgetSystem.Figures { Income = di, Costs = dc,
                                                           OrdinanceNet = dn, BondInterest = db };
                    _haveHour = true;
                }
            }
            _pI = b.YtdIncome; _pC = b.YtdCosts; _pO = b.YtdOrdinanceNet; _pB = b.YtdBondInterest;
            _pSet = true;
        }

        private double TicksPerGameHour()
        {
            // days_per_month × months_per_year / 24, computed as a double so fractions survive: 30
            // and 12 give 15.
            var d = _g!.Sim.Data;
            return (double)d.Int("core.calendar.days_per_month")
                 * d.Int("core.calendar.months_per_year") / 24.0;
        }

        private BudgetSystem.Figures PastHour(out bool exact)
        {
            // Returns the measured hour when there is one and reports that through exact.
            // Otherwise it scales this month's figures by TicksPerGameHour / days_per_month, for
            // example 15 / 30 = 0.5 with 30 and 12, truncating each figure to whole dollars.
            exact = _haveHour;
            if (_haveHour) return _lastHour;
            var y = _g!.Sim.Budget.ThisMonth();
            double f = TicksPerGameHour() / _g.Sim.Data.Int("core.calendar.days_per_month");
            return new BudgetSystem.Figures
            { Income = (long)(y.Income * f), Costs = (long)(y.Costs * f),
              OrdinanceNet = (long)(y.OrdinanceNet * f), BondInterest = (long)(y.BondInterest * f) };
        }

        private double OrdinanceDay(Ordinance o)
        {
            // The Ordinance value indexes the 20 cached slots, which are loaded in the order of
            // BudgetSystem.OrdinanceNames, so the two orders must agree.
            int i = (int)o;
            if (!_ordKeysReady)
            {
                var d = _g!.Sim.Data;
                for (int k = 0; k < 20; k++)
                {
                    // Each ordinance reads fraction_num, fraction_den and the first character of
                    // base under its own data prefix.
                    string p = "ordinance." + BudgetSystem.OrdinanceNames[k];
                    _ordNum[k] = d.Long(p + ".fraction_num");
                    _ordDen[k] = d.Long(p + ".fraction_den");
                    _ordBase[k] = d.String(p + ".base")[0];
                }
                _ordKeysReady = true;
            }
            // A zero numerator or denominator gives 0 instead of dividing by zero.
            if (_ordNum[i] == 0 || _ordDen[i] == 0) return 0;
            var b = _g!.Sim.Budget;
            long basis = _ordBase[i] == 'R' ? b.TaxBase(ZoneClass.Residential)
                       : _ordBase[i] == 'C' ? b.TaxBase(ZoneClass.Commercial)
                       : _ordBase[i] == 'I' ? b.TaxBase(ZoneClass.Industrial)
                       : b.TaxBase(ZoneClass.Residential) + b.TaxBase(ZoneClass.Commercial)
                       + b.TaxBase(ZoneClass.Industrial);
            // A basis of 30,000 with fraction 1/100 gives 30,000 / 7,500 = 4 per day. A negative
            // numerator gives a cost.
            return (double)basis * _ordNum[i] / (75.0 * _ordDen[i]);
        }

        private double BondDay(int ratePercent)
        {
            // One bond's daily interest is its rate times the data's interest_per_point: 5 percent
            // at 20 per point gives 100.
            return ratePercent * (double)_g!.Sim.Data.Int("budget.bond.interest_per_point");
        }

        private void BuildBudgetStyles()
        {
            // Built once, after Build has loaded the fonts. DrawInfo calls this too, because the
            // Information panel reuses _bTitle and _bCtr.
            if (_bLab != null) return;
            _bLab = Mk(_regular!, 15, TextAnchor.MiddleLeft, Ink);
            _bLabR = Mk(_regular!, 15, TextAnchor.MiddleRight, Ink);
            _bBold = Mk(_bold!, 15, TextAnchor.MiddleLeft, Ink);
            _bBoldR = Mk(_bold!, 15, TextAnchor.MiddleRight, Ink);
            _bCap = Mk(_medium!, 12, TextAnchor.MiddleLeft, Dim);
            _bCapR = Mk(_medium!, 12, TextAnchor.MiddleRight, Dim);
            _bBig = Mk(_bold!, 30, TextAnchor.MiddleLeft, Ink);
            _bTitle = Mk(_bold!, 26, TextAnchor.MiddleLeft, Ink);
            _bDim = Mk(_regular!, 12, TextAnchor.MiddleLeft, Dim);
            _bDimR = Mk(_regular!, 12, TextAnchor.MiddleRight, Dim);
            _bCtr = Mk(_medium!, 15, TextAnchor.MiddleCenter, Ink);
        }

        // Draws a HUD piece scaled to the rect's height rather than slicing it.
        private static void Scaled(Hud.HudSkin.Piece? p, Rect r, float baseH, Color tint)
        {
            // Scales the piece uniformly by r.height / baseH and draws it baseH high and r.width /
            // f wide, so after scaling it fills r exactly. A 44 by 28 rect with baseH 58 has f of
            // about 0.483 and is drawn 91 by 58. A null piece draws nothing.
            if (p == null) return;
            var prev = GUI.matrix;
            float f = r.height / baseH;
            // Multiplies onto the existing matrix so OnGUI's panel scale stays in effect, then
            // restores it.
            GUI.matrix = prev * Matrix4x4.TRS(new Vector3(r.x, r.y, 0), Quaternion.identity,
                                              new Vector3(f, f, 1));
            Hud.HudUi.Padded(p, new Rect(0, 0, r.width / f, baseH), tint);
            GUI.matrix = prev;
        }

        private bool Pressed(Rect r)
        {
            // Press detection without drawing: a left MouseDown inside r stamps LastUiClick, uses
            // the event and returns true.
            var ev = Event.current;
            if (ev.type == EventType.MouseDown && ev.button == 0 && r.Contains(ev.mousePosition))
            {
                LastUiClick = Time.unscaledTime;
                ev.Use();
                return true;
            }
            return false;
        }

        // A pill button. `gold` draws the gold pill with an outlined label; otherwise a white pill and dark label.
        private bool BPill(Rect r, string text,
            bool gold = false, bool enabled = true)
        {
            // Hover pushes the tint slightly above 1 and adds a glow pill 3 units larger on every
            // side. The glow's baseH is chosen so it scales by the same r.height / 58 as the pill
            // itself. Disabled pills draw grey and never report a press.
            bool over = enabled && r.Contains(Event.current.mousePosition);
            var tint = !enabled ? new Color(0.84f, 0.86f, 0.9f, 1f)
                     : over ? new Color(1.05f, 1.05f, 1.05f, 1f) : Color.white;
            if (over) Scaled(Hud.HudSkin.Part("pill_white"), new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6),
                             58f * (r.height + 6) / r.height, new Color(1f, 0.86f, 0.5f, 0.32f));
            Scaled(Hud.HudSkin.Part((gold && enabled) ? "pill_gold" : "pill_white"), r, 58f, tint);
            // Gold pills use the HUD's outlined label at size 16 when 32 or more high, 14 below
            // that.
            if (gold && enabled) Hud.HudUi.Outlined(r, text, r.height >= 32 ? 16 : 14);
            else Text(r, text, _bCtr, enabled ? Ink : Dim);
            return enabled && Pressed(r);
        }

        /// <summary>
        /// A small upper-cased caption, aligned left or right.
        /// </summary>
        private void Cap(Rect r, string text, bool right = false)
        { Text(r, text.ToUpperInvariant(), right ? _bCapR : _bCap, Dim); }

        private void Section(float x, float y, float w, string title)
        {
            // A caption with a faded rule 21 units below it. Callers leave about 28 to 30 units
            // before their content.
            Cap(new Rect(x, y, w, 20), title);
            Fill(new Rect(x, y + 21, w, 1f), new Color(Line.r, Line.g, Line.b, 0.7f));
        }

        /// <summary>
        /// Whole dollars with group separators and the sign before the symbol: -1234 gives -$1,234.
        /// </summary>
        private static string Money(long v)
        { return (v < 0 ? "-$" : "$") + Math.Abs(v).ToString("N0"); }

        // A sign carries the direction, the colour the size.
        private static string Amount(double v, out Color c, bool signedText)
        {
            // Values within 0.05 of zero print as a dim 0. Otherwise the text is green when
            // positive and red when negative, with one decimal under 10 and rounded whole dollars
            // above. -3.27 gives -$3.3 in red, and 1234.6 gives +$1,235 in green when signedText
            // is set.
            double a = Math.Abs(v);
            if (a < 0.05) { c = Dim; return "0"; }
            c = v > 0 ? Green : Red;
            string mag = a < 10 ? a.ToString("0.0") : Math.Round(a).ToString("N0");
            return (signedText ? (v > 0 ? "+" : "-") : "") + "$" + mag;
        }

        private void DrawBudget()
        {
            // Dragging is handled before drawing, so the window draws at its new place in the same
            // event.
            BuildBudgetStyles();
            var s = _g!.Sim;
            var b = s.Budget;
            var ev = Event.current;
            var rect = BudgetRect();
            var titleR = new Rect(rect.x, rect.y, rect.width - 70, BudTitleH);
            // A press on the title bar, minus the 70 units holding the X, starts a drag and
            // records where in the window it was grabbed.
            if (ev.type == EventType.MouseDown && ev.button == 0 && titleR.Contains(ev.mousePosition))
            {
                _budgetDragging = true;
                _budgetGrab = ev.mousePosition - _budgetPos;
                LastUiClick = Time.unscaledTime;
                ev.Use();
            }
            // During a drag the corner follows the pointer less the grab offset. BudgetRect then
            // clamps it to the allowed area.
            if (_budgetDragging && ev.type == EventType.MouseDrag)
            {
                _budgetPos = ev.mousePosition - _budgetGrab;
                rect = BudgetRect();
                ev.Use();
            }
            if (ev.type == EventType.MouseUp && _budgetDragging)
                LastUiClick = Time.unscaledTime;

            // Recomputed after the drag so every later element lines up with the clamped rect. Any
            // MouseUp ends both the window drag and a claim slider drag.
            rect = BudgetRect();
            if (ev.type == EventType.MouseUp)
            {
                _budgetDragging = false;
                _claimDrag = false;
            }

            // Every way out below pairs this Begin with HudUi.End.
            var hud = Hud.HudUi.Begin(1f);
            // With the HUD skin ready the panel uses its art; otherwise it gets a flat Line border
            // and Panel fill.
            if (Hud.HudSkin.Ready) Hud.HudUi.Panel(rect);
            else
            {
                Fill(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2), Line);
                Fill(rect, Panel);
            }
            // Three short bars draw a grip mark left of the title.
            for (int i = 0; i < 3; i++)
                Fill(new Rect(rect.x + 24, rect.y + 20 + i * 6, 16, 2), new Color(Dim.r, Dim.g, Dim.b, 0.55f));
            Text(new Rect(rect.x + 52, rect.y + 6, 300, 40), "Budget", _bTitle, Ink);
            Fill(new Rect(rect.x + 24, rect.y + BudTitleH, rect.width - 48, 1f), new Color(Line.r, Line.g, Line.b, 0.8f));
            var xr = new Rect(rect.xMax - 24 - 34, rect.y + 9, 34, 34);
            bool xOver = xr.Contains(ev.mousePosition);
            var knob = Hud.HudSkin.Part("knob");
            if (knob != null) Hud.HudSkin.DrawAt(knob, new Rect(xr.x - 9, xr.y - 9, BudTitleH, BudTitleH),
                                                 xOver ? 1f : 0.92f);
            Text(xr, "X", _bCtr, xOver ? Red : Ink);
            // Closing ends the HUD block before returning early.
            if (Pressed(xr))
            {
                _open = "";
                _budgetDragging = false;
                Hud.HudUi.End(hud);
                return;
            }

            // Columns split the inner width 37 / 29 / rest, with two 28-unit gaps. At the full
            // 1260 width, mid is 1196, left is 443, middle is 347 and right is 1196 − 443 − 347 −
            // 56 = 350.
            float mid = rect.width - 2 * BudPadX;
            float colL = Mathf.Round(mid * 0.37f);
            float colM = Mathf.Round(mid * 0.29f);
            float colR = mid - colL - colM - 2 * BudGap;
            float left = rect.x + BudPadX;
            float c2 = left + colL + BudGap;
            float c3 = c2 + colM + BudGap;
            float top = rect.y + BudTitleH + 14;
            // Faint dividers sit 14 units left of the second and third columns.
            Fill(new Rect(c2 - 14, top, 1f, rect.height - BudTitleH - 34), new Color(Line.r, Line.g, Line.b, 0.6f));
            Fill(new Rect(c3 - 14, top, 1f, rect.height - BudTitleH - 34), new Color(Line.r, Line.g, Line.b, 0.6f));

            DrawBudgetLeft(left, top, colL, s, b);
            DrawBudgetMiddle(c2, top, colM, s, b);
            DrawBudgetRight(c3, top, colR, b);
            Hud.HudUi.End(hud);
        }

        private void DrawBudgetLeft(float x, float y, float w, City s, BudgetSystem b)
        {
            // Funds sit in a well, red below zero. With transit enabled, two fare figures sit at
            // the right of the same well.
            var well = new Rect(x, y, w, 64);
            Hud.HudSkin.Well(Hud.HudSkin.Part("well"), well);
            Cap(new Rect(well.x + 18, well.y + 6, 120, 16), "Funds");
            Text(new Rect(well.x + 18, well.y + 20, w * 0.55f, 38), Money(s.Funds), _bBig,
                 s.Funds < 0 ? Red : Ink);
            if (s.Transit.Enabled)
            {
                Text(new Rect(well.xMax - 190, well.y + 12, 172, 18), "Fares today  " + Money(s.Transit.FareYtd), _bDimR, Dim);
                Text(new Rect(well.xMax - 190, well.y + 32, 172, 18),
                     "yesterday  " + Money(s.Transit.FareLastYear), _bDimR, Dim);
            }
            y += 86;

            float firstRow = 130f;
            // Three money columns share the width left after the 130-wide row labels and a 12-unit
            // margin.
            float cwid = (w - firstRow - 12) / 3;
            Cap(new Rect(x + firstRow, y, cwid - 6, 16), "Income", right: true);
            Cap(new Rect(x + firstRow + cwid, y, cwid - 6, 16), "Costs", right: true);
            Cap(new Rect(x + firstRow + 2 * cwid, y, cwid - 6, 16), "Net", right: true);
            y += 18;
            float boxH = 102;
            var box = new Rect(x, y, w, boxH);
            Hud.HudSkin.Well(Hud.HudSkin.Part("well"), box);
            bool exact;
            var hour = PastHour(out exact);
            float ry = box.y + 6;
            // The rows labelled Today, Past hour and Forecast today show the year-to-date figures,
            // the hour from PastHour and the projected year.
            BudgetRow(ref ry, x, firstRow, cwid, "Today"       , b.YearToDate());
            BudgetRow(ref ry, x, firstRow, cwid, "Past hour"   , hour);
            BudgetRow(ref ry, x, firstRow, cwid, "Forecast today", b.ProjectedYear());
            y = box.yMax + 14;

            Section(x, y, w, "Tax rates");
            y += 30;
            string[] names = { "Residential", "Commercial", "Industrial" };
            ZoneClass[] zs = { ZoneClass.Residential, ZoneClass.Commercial, ZoneClass.Industrial };
            for (int i = 0; i < 3; i++)
            {
                Text(new Rect(x, y, 104, 30), names[i], _bLab, Ink);
                // Each pill asks for one point down or up through TaxCommand. This code does not
                // clamp the rate; the limit is left to the command.
                if (BPill(new Rect(x + 108, y + 1, 44, 28), "-"))
                    _g!.Do(new TaxCommand(zs[i], b.TaxRate[i] - 1), "Tax rates run from 0 to 20 percent.");
                Text(new Rect(x + 154, y, 60, 30), b.TaxRate[i] + "%", _bBold, Ink, centre: true);
                if (BPill(new Rect(x + 216, y + 1, 44, 28), "+"))
                    _g!.Do(new TaxCommand(zs[i], b.TaxRate[i] + 1), "Tax rates run from 0 to 20 percent.");
                y += 36;
            }
            y += 8;
            DrawRegionFund(x, y, w);
        }

        private void BudgetRow(ref float y, float x, float lab, float cwid, string name, BudgetSystem.Figures f)
        {
            Text(new Rect(x + 18, y, lab - 18, 30), name, _bLab, Ink);
            // The Costs column adds bond interest and subtracts ordinance net, so an ordinance
            // that earns lowers the shown cost. Net is taken from Figures.Net: red below zero,
            // green otherwise.
            long cost = f.Costs + f.BondInterest - f.OrdinanceNet;
            long net = f.Net;
            Text(new Rect(x + lab, y, cwid - 6, 30), Money(f.Income), _bLabR, Ink);
            Text(new Rect(x + lab + cwid, y, cwid - 6, 30), Money(cost), _bLabR, Ink);
            Text(new Rect(x + lab + 2 * cwid, y, cwid - 6, 30), Money(net), _bBoldR,
                 net < 0 ? Red : Green);
            y += 30;
        }

        private void Text(Rect r, string s, GUIStyle st, Color c, bool centre)
        {
            // Switches the shared style to centre alignment for one label and then puts the old
            // alignment back.
            var a = st.alignment;
            st.alignment = TextAnchor.MiddleCenter;
            Text(r, s, st, c);
            st.alignment = a;
        }

        private void DrawRegionFund(float x, float y, float w)
        {
            // The fund belongs to the region simulation; its balance is shown at the right of the
            // section title.
            var b = _g!.Sim.Budget;
            var reg = _g!.Region.Sim;
            long bal = reg.Fund.Balance;
            Section(x, y, w, "Region fund");
            Text(new Rect(x + w - 200, y - 6, 200, 24), Money(bal), _bBoldR, Ink);
            y += 30;
            Text(new Rect(x, y, 118, 30), "Region Fund Tax", _bLab, Ink);
            float plusX = x + 124;
            // The region fund tax moves one point per press through FundTaxCommand, with no
            // clamping here.
            if (BPill(new Rect(plusX, y + 1, 44, 28), "-"))
                _g!.Do(new FundTaxCommand(b.FundTaxPercent - 1), "The rate runs from 0 to 100 percent.");
            Text(new Rect(plusX + 46, y, 60, 30), b.FundTaxPercent + "%", _bBold, Ink, centre: true);
            if (BPill(new Rect(plusX + 108, y + 1, 44, 28), "+"))
                _g!.Do(new FundTaxCommand(b.FundTaxPercent + 1), "The rate runs from 0 to 100 percent.");
            y += 34;
            // Short keeps the totals compact: 1,500,000 shows as $1.5M and 25,000 as $25.0k.
            Text(new Rect(x, y, w, 16), "Paid in " + Short(b.FundPaidTotal)
                 + "  Claimed " + Short(b.FundClaimedTotal), _bDim, Dim);
            y += 26;
            // Clamped every frame because the balance can drop after the amount was picked.
            if (_claim > bal) _claim = bal;
            if (_claim < 0) _claim = 0;
            Text(new Rect(x, y, 60, 36), "Claim", _bLab, Ink);
            float trackX = x + 64, trackW = w - 64 - 130;
            var ev = Event.current;
            // With an empty fund the slider is greyed out and ignores input.
            bool has = bal > 0;
            var track = new Rect(trackX, y + 10, trackW, 16);
            var slider = new Rect(trackX - 14, y, trackW + 28, 36);
            Hud.HudUi.Padded(Hud.HudSkin.Part("track16"), track, has ? Color.white : new Color(0.88f, 0.9f, 0.94f, 1f));
            // frac is the claim's share of the balance. The gold fill draws only once it reaches
            // 14 units, and then at least 24 wide, so tiny claims show only the knob.
            float frac = has ? Mathf.Clamp01((float)((double)_claim / bal)) : 0;
            float fillW = trackW * frac;
            if (fillW >= 14 && has)
                Hud.HudUi.Padded(Hud.HudSkin.Part("fill_pill"),
                                 new Rect(trackX, y + 12, Mathf.Max(24, fillW), 12), Gold);
            var knob = Hud.HudSkin.Part("knob");
            if (knob != null)
                Hud.HudSkin.DrawAt(knob, new Rect(trackX + fillW - 19, y + 18 - 19, 38, 38), has ? 1f : 0.55f);
            // A press anywhere on the slider, which reaches 14 units past each end of the track,
            // starts a drag. The same press also sets the value below.
            if (has && ev.type == EventType.MouseDown && ev.button == 0 && slider.Contains(ev.mousePosition))
            {
                _claimDrag = true;
                LastUiClick = Time.unscaledTime;
            }
            if (has && _claimDrag && (ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag))
            {
                // The pointer's position along the track becomes dollars, in steps of 10 once the
                // fund holds 5,000 or more. With a balance of 12,345 at 0.5 that is round(617.25)
                // × 10 = 6,170. At 0.995 or beyond it snaps to the whole balance.
                float frac2 = Mathf.Clamp01((ev.mousePosition.x - trackX) / trackW);
                long step = bal >= 5000 ? 10 : 1;
                _claim = frac2 >= 0.995f ? bal
                    : Math.Min(bal, (long)(Math.Round((double)frac2 * bal / step) * step));
                ev.Use();
            }
            Text(new Rect(trackX + trackW + 12, y, 118, 36), Money(_claim), _bBoldR, Ink);
            y += 44;
            // The Claim pill calls the region's Claim for this city's plot. Success announces the
            // amount, resets the slider and fires Changed. Failure says the fund does not hold
            // enough.
            if (BPill(new Rect(x + 64, y, 150, 36), "Claim", true, _claim > 0))
            {
                long take = _claim;
                if (reg.Claim(_g.PlotIndex, take))
                {
                    _g.Say("Claimed $" + take.ToString("N0") + " from the region fund.", 6f);
                    _claim = 0;
                    if (_g.Changed != null) _g.Changed();
                }
                else _g.Say("The region fund does not hold that much.", 6f);
            }
        }

        private void DrawBudgetMiddle(float x, float y, float w, City s, BudgetSystem b)
        {
            // Five service lines, then six transport lines, each loop index cast to its enum for
            // FundingCommand.
            Section(x, y, w, "Department funding");
            y += 28;
            string[] serv = { "Police", "Fire", "Health", "Schools", "Colleges" };
            for (int i = 0; i < 5; i++)
            {
                // kk copies the loop index so each lambda captures its own value instead of the
                // shared loop variable.
                int kk = i;
                Funding(x, y, w, serv[i], s.Services.Funding[i],
                        p => _g!.Do(new FundingCommand((ServiceLine)kk, p)));
                y += 31;
            }
            y += 6;
            string[] trans = { "Roads", "Motorways", "Bridges", "Rail", "Subway", "Tunnels" };
            for (int i = 0; i < 6; i++)
            {
                int kk = i;
                Funding(x, y, w, trans[i], s.Transport.Funding[i],
                        p => _g!.Do(new FundingCommand((TransitLine)kk, p)));
                y += 31;
            }

            y += 18;
            Section(x, y, w, "Bonds");
            y += 28;
            // perDay sums the daily interest of every held bond from its rate.
            double perDay = 0;
            foreach (var r in b.Bonds) perDay += BondDay(r);
            Text(new Rect(x, y, w, 22), "Bonds: " + b.Bonds.Count + " (rating " + b.CreditRating() + ")", _bLab, Ink);
            y += 24;
            // The interest line is red while any bond is held and dim otherwise.
            Text(new Rect(x, y, w, 22), "Interest  " + BondCost(perDay), _bBold,
                 b.Bonds.Count > 0 ? Red : Dim);
            y += 26;
            // Shows the rate the bank offers for the next bond and what that bond would cost per
            // day.
            double offerDay = BondDay(b.OfferedBondRate());
            Text(new Rect(x, y, w, 20), "New bond " + b.OfferedBondRate() + "%, $"
                 + Math.Round(offerDay).ToString("N0") + "/day", _bDim, Dim);
            y += 28;
            float half = (w - 12) / 2;
            // Issuing and repaying both go through BondCommand, and Repay is disabled while no
            // bond is held.
            if (BPill(new Rect(x, y, half, 36), "Issue a bond", true))
                _g!.Do(new BondCommand(false), "The bank refuses: too many bonds or a poor credit rating.");
            if (BPill(new Rect(x + half + 12, y, half, 36), "Repay a bond", false, b.Bonds.Count > 0))
                _g!.Do(new BondCommand(true), "You cannot afford to repay a bond right now.");
        }

        private static string BondCost(double perDay)
        {
            // Daily and hourly interest, with one decimal on the hourly part under 10: 120 per day
            // gives $120/day  $5.0/hr and 480 gives $480/day  $20/hr.
            return "$" + Math.Round(perDay).ToString("N0") + "/day  $"
                 + (perDay / 24 < 10 ? (perDay / 24).ToString("0.0") : Math.Round(perDay / 24).ToString("N0"))
                 + "/hr";
        }

        private void Funding(float x, float y, float w, string name, int pct, Action<int> set)
        {
            // A percentage row: the pills move by 10 within 0 to 100 and pass the new value to
            // set, so 95 plus one press gives 100. The track is never narrower than 40.
            Text(new Rect(x, y, 96, 28), name, _bLab, Ink);
            if (BPill(new Rect(x + 98, y, 44, 28), "-")) set(Mathf.Max(0, pct - 10));
            float trackX = x + 150, trackW = w - 150 - 102;
            if (trackW < 40) trackW = 40;
            Hud.HudUi.Padded(Hud.HudSkin.Part("track16"), new Rect(trackX, y + 6, trackW, 16), Color.white);
            float frac = Mathf.Clamp01(pct / 100f);
            float fw = trackW * frac;
            if (fw >= 14)
                Hud.HudUi.Padded(Hud.HudSkin.Part("fill_pill"), new Rect(trackX, y + 8, Mathf.Max(24, fw), 12), Gold);
            Text(new Rect(trackX + trackW + 4, y, 50, 28), pct + "%", _bBoldR, Ink);
            if (BPill(new Rect(x + w - 44, y, 44, 28), "+")) set(Mathf.Min(100, pct + 10));
        }

        private void DrawBudgetRight(float x, float y, float w, BudgetSystem b)
        {
            // Lists all 20 ordinances with their daily and hourly amounts, then a totals well.
            Section(x, y, w, "Ordinances");
            float moneyR = x + w - 84;
            float centsR = moneyR - 76;

            Cap(new Rect(centsR, y, 68, 20), "/day", right: true);
            Cap(new Rect(moneyR, y, 64, 20), "/hr", right: true);
            y += 28;
            double day = 0, cost = 0;
            for (int i = 0; i < 20; i++)
            {
                var o = (Ordinance)i;
                bool on = b.Has(o);
                var rect = new Rect(x, y, w, 25);
                bool over = rect.Contains(Event.current.mousePosition);
                // Enabled rows get a stronger gold wash than hovered ones.
                if (on || over)
                {
                    var wash = Gold;
                    wash.a = on ? 0.2f : 0.1f;
                    Hud.HudUi.Padded(Hud.HudSkin.Part("fill_pill"), new Rect(x - 4, y + 1, w + 8, 23), wash);
                }
                var tog = new Rect(x + 4, y + 3, 38, 19);
                Scaled(Hud.HudSkin.Part(on ? "toggle_on" : "toggle_off"), tog, 38f, Color.white);
                var knob = Hud.HudSkin.Part("knob");
                // The toggle's knob sits 10 units in from the right end when on and from the left
                // end when off.
                if (knob != null) Hud.HudSkin.DrawAt(knob, new Rect((on ? tog.xMax - 10 : tog.x + 10) - 11,
                                                                    tog.center.y - 11, 22, 22), 1f);
                Text(new Rect(x + 50, y, centsR - x - 52, 25), OrdName(o), _bLab,
                     on ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.78f));
                double d = OrdinanceDay(o);
                string dt = Amount(d, out var c2, signedText: true);
                // A disabled ordinance still shows what it would yield, faded to 55 percent alpha.
                if (!on && d != 0) c2.a = 0.55f;
                Text(new Rect(centsR, y, 68, 25), dt, _bLabR, c2);
                string ct = Amount(d / 24, out var c3, signedText: true);
                if (!on && d != 0) c3.a = 0.55f;
                Text(new Rect(moneyR, y, 64, 25), ct, _bLabR, c3);
                // Only enabled ordinances count: gains go into day, and costs go into cost as
                // positive numbers. Enabled +40 and -15 give income 40, cost 15 and net 25.
                if (on) { if (d > 0) day += d; else cost += -d; }
                // The whole row is the hit area, toggle included, and a press flips the ordinance
                // through OrdinanceCommand.
                if (Pressed(rect)) _g!.Do(new OrdinanceCommand(o, !on), "Cannot change that ordinance.");
                y += 25;
            }
            y += 8;
            var res = new Rect(x, y, w, 82);
            Hud.HudSkin.Well(Hud.HudSkin.Part("well"), res);
            float ry = res.y + 5;
            string[] labels = { "Income", "Cost", "Net" };
            // Cost is negated back so Amount shows it red with a minus sign.
            double[] data = { day, -cost, day - cost };
            for (int i = 0; i < 3; i++)
            {
                Text(new Rect(x + 14, ry, centsR - x - 16, 24), labels[i], i == 2 ? _bBold : _bLab, Ink);
                string dt = Amount(data[i], out var c2, signedText: true);
                Text(new Rect(centsR, ry, 68, 24), dt, i == 2 ? _bBoldR : _bLabR, c2);
                string ct = Amount(data[i] / 24, out var c3, signedText: true);
                Text(new Rect(moneyR, ry, 64, 24), ct, i == 2 ? _bBoldR : _bLabR, c3);
                ry += 24;
            }
        }

        private static string Short(long v)
        {
            // Compact money: one decimal of millions from 1,000,000 and one decimal of thousands
            // from 10,000. Below that it is whole dollars, so 9,999 stays $9,999.
            long a = Math.Abs(v);
            string s = v < 0 ? "-" : "";
            if (a >= 1000000) return s + "$" + (a / 1000000.0).ToString("0.0") + "M";
            if (a >= 10000) return s + "$" + (a / 1000.0).ToString("0.0") + "k";
            return s + "$" + a.ToString("N0");
        }


        private static string OrdName(Ordinance o)
        {
            // Formats the ordinance's data name the same way Pretty formats news keys.
            string n = BudgetSystem.OrdinanceNames[(int)o].Replace('_', ' ');
            return char.ToUpper(n[0]) + n.Substring(1);
        }

        // Renders the world to a texture for a few frames, then writes it and the preview as PNGs.
        private void DumpStart(string path)
        {
            // Sends the main camera's output into a 1280 by 720 sRGB texture. Without a main
            // camera no dump starts. DumpTick finishes the job a few Updates later.
            var cam = Camera.main;
            if (cam == null) return;
            _dumpPath = path;
            _dumpFrames = 0;
            _dumpWorld = new RenderTexture(1280, 720, 24,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            cam.targetTexture = _dumpWorld;
        }

        private void DumpTick()
        {
            // On the sixth Update after DumpStart it rebuilds the rows for the current query tile
            // and logs them. It then writes path-world.png, and path-preview.png when the preview
            // has a texture.
            if (_dumpPath == null || ++_dumpFrames < 6) return;
            BuildInfo();
            var dbg = new System.Text.StringBuilder("Info rows for "
                + _qx + "," + _qy + ": [" + _infoName + "]");
            for (int ti = 0; ti < 3; ti++)
            {
                dbg.Append("  | " + InfoTabs[ti] + ": ");
                foreach (var rw in _info[ti]) dbg.Append(rw.L + "=" + rw.V + "; ");
            }
            Debug.Log(dbg.ToString());
            Save(_dumpWorld!, _dumpPath + "-world.png", TextureFormat.RGB24);
            var prev = _preview != null ? _preview.Texture : null;
            if (prev != null) Save(prev, _dumpPath + "-preview.png", TextureFormat.RGBA32);
            var cam = Camera.main;
            // The camera goes back to rendering to the screen before the texture is released and
            // destroyed.
            if (cam != null) cam.targetTexture = null;
            _dumpWorld!.Release();
            Destroy(_dumpWorld);
            _dumpWorld = null;
            Debug.Log("Info dump: wrote " + _dumpPath);
            _dumpPath = null;
        }

        private static void Save(RenderTexture rt, string file, TextureFormat f)
        {
            // ReadPixels copies from the active render texture, so rt is made active for the read
            // and the previous one is restored before encoding. The temporary Texture2D is
            // destroyed once the file is written.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var t = new Texture2D(rt.width, rt.height, f, false);
            t.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            t.Apply();
            RenderTexture.active = prev;
            System.IO.File.WriteAllBytes(file, t.EncodeToPNG());
            Destroy(t);
        }

        private Rect InfoRect()
        {
            // Uses the same rail and bar bounds as BudgetRect, but with a 12-unit right margin.
            // First placement is flush right at y 70; at 1600 by 900 that is x = 1588 − 300 =
            // 1288.
            float ox = 152f, oy = 806f, bottom = 24f;
            float sw = DesignWidth - 12f;
            if (Hud.HudSkin.Ready)
            {
                var frame = Hud.HudSkin.Layout.frame;
                ox = frame.block.left + frame.block.size + 12f;
                oy = frame.bar.top - 20f;
            }
            var screen = new Vector2(Screen.width, Screen.height);
            if (!_infoPlaced || screen != _infoScreen)
            {
                _infoScreen = screen;
                _infoPlaced = false;
            }
            float w = InfoW;
            // The height is the wanted _infoH, cut to fit between the bottom margin and the bar.
            float h = Mathf.Min(_infoH, oy - bottom);
            if (!_infoPlaced)
            {
                _infoPos = new Vector2(sw - w, 70f);
                _infoPlaced = true;
            }
            _infoPos.x = Mathf.Clamp(_infoPos.x, ox, Mathf.Max(ox, sw - w));
            _infoPos.y = Mathf.Clamp(_infoPos.y, bottom, Mathf.Max(bottom, oy - h));
            return new Rect(_infoPos.x, _infoPos.y, w, h);
        }

        private void BuildInfoStyles()
        {
            if (_iLab != null) return;
            // The value styles wrap, and InfoRowFor measures with _iVal, so long values make
            // taller rows.
            _iLab = Mk(_regular!, 14, TextAnchor.MiddleLeft, Dim);
            _iVal = Mk(_medium!, 14, TextAnchor.MiddleRight, Ink);
            _iVal.wordWrap = true;
            _iValB = Mk(_bold!, 14, TextAnchor.MiddleRight, Ink);
            _iValB.wordWrap = true;
            _iName = Mk(_bold!, 16, TextAnchor.MiddleLeft, Ink);
        }

        // Keeps the preview, the selection band and the coverage halo in step with the query.
        private void InfoSync()
        {
            // Called from Update, CloseAll and the panel's X. Bulldoze watching runs only while a
            // query is open; resetting _qSeenX makes the next query start fresh.
            if (_queryOpen && _g != null && _g.Sim != null) WatchBulldoze();
            else _qSeenX = -1;
            // The helpers are wanted only while the query is open, the HUD is shown and the tile
            // is on the map. Otherwise all three are hidden.
            bool want = _queryOpen && _g != null && _g.Sim != null && _boot != null
                && _boot.CityHudShown && _g.Sim.Map.InBounds(_qx, _qy);
            ProblemViewSync(want);
            if (want)
            {
                // Created on first use with the game, renderer and DayNight, then reused on later
                // frames.
                if (_preview == null)
                {
                    _preview = gameObject.AddComponent<CityInfoPreview>();
                    _preview.Init(_g!, _r!, DayNight);
                }
                if (_band == null)
                {
                    _band = gameObject.AddComponent<CitySelectionBand>();
                    _band.Init(_g!);
                }
                // The band outlines the whole footprint of what stands on the tile. The preview is
                // pointed at the tile and its Tick runs every frame.
                CityInfoPreview.Footprint(_g!.Sim.Map, _qx, _qy, out int ox, out int oy, out int ow, out int oh);
                _band.Show(ox, oy, ow, oh);
                _preview.Show(_qx, _qy);
                _preview.Tick();
                var m = _g!.Sim.Map;
                int qi = m.Index(_qx, _qy);
                int ax = _qx + m.AnchorDx[qi], ay = _qy + m.AnchorDy[qi];
                // The halo appears only for a station, tested at the anchor, so any tile of the
                // station works.
                if (CityCoverageHalo.IsStation(m, ax, ay))
                {
                    if (_halo == null) { _halo = gameObject.AddComponent<CityCoverageHalo>(); _halo.Init(_g!); }
                    _halo.Show(ax, ay);
                }
                else if (_halo != null) _halo.Hide();
            }
            else
            {
                if (_band != null) _band.Hide();
                if (_preview != null) _preview.Hide();
                if (_halo != null) _halo.Hide();
            }
        }

        private void HaloScript(int x, int y)
        {
            // Shows the band and halo for a tile without opening the panel, creating either if
            // needed and calling Refresh on both. The halo is shown whatever stands on the tile.
            var m = _g!.Sim.Map;
            int i = m.Index(x, y);
            int ax = x + m.AnchorDx[i], ay = y + m.AnchorDy[i];
            CityInfoPreview.Footprint(m, x, y, out int rx, out int ry, out int rw, out int rh);
            if (_band == null)
            {
                _band = gameObject.AddComponent<CitySelectionBand>();
                _band.Init(_g!);
            }
            if (_halo == null)
            {
                _halo = gameObject.AddComponent<CityCoverageHalo>();
                _halo.Init(_g!);
            }
            _band.Show(rx, ry, rw, rh);
            _band.Refresh();
            _halo.Show(ax, ay);
            _halo.Refresh();
        }

        // Tells the problem markers which building is being viewed; the previous one is snoozed.
        private void ProblemViewSync(bool want)
        {
            // anchor is the queried building's anchor index when the anchor is Developed or a
            // later kind, else -1.
            int anchor = -1;
            if (want)
            {
                var m = _g!.Sim.Map;
                int ai = m.Index(_qx, _qy);
                int ax = _qx + m.AnchorDx[ai], ay = _qy + m.AnchorDy[ai];
                if (m.InBounds(ax, ay) && m.Kind[m.Index(ax, ay)] >= TileKind.Developed)
                    anchor = m.Index(ax, ay);
            }
            var mk = _r != null ? _r.Markers : null;
            // When the viewed building changes, the old one is snoozed with its last known mask.
            // The new building's mask is then read.
            if (anchor != _viewAnchor)
            {
                if (_viewAnchor >= 0 && mk != null) mk.Snooze(_viewAnchor, _viewMask);
                _viewAnchor = anchor;
                _viewMask = anchor >= 0 ? CityProblems.Mask(_g!.Sim, anchor) : 0;
            }
            // SetViewing is called every frame, with -1 when nothing is viewed.
            if (mk != null) mk.SetViewing(anchor);
        }

        // Closes the query when the queried tile has been bulldozed.
        private void WatchBulldoze()
        {
            // Closes the panel only if, on the same tile as last frame, the tile stopped being
            // something Clears could bulldoze and the log gained an entry containing " ok
            // bulldoze". Other changes that empty the tile therefore leave the panel open. The
            // scan is skipped if the log got shorter.
            var log = _g!.Sim.CommandLog;
            bool valid = BulldozeCommand.Clears(_g.Sim, _qx, _qy);
            if (_qSeenX == _qx && _qSeenY == _qy && _qLogSeen <= log.Count
                && _qWasThere && !valid)
                for (int i = _qLogSeen; i < log.Count; i++)
                    if (log[i].Contains(" ok bulldoze")) { _queryOpen = false; break; }
            _qSeenX = _qx; _qSeenY = _qy; _qLogSeen = log.Count; _qWasThere = valid;
        }

        private void DrawInfo()
        {
            // Rows rebuild when the tile changes or 0.25 seconds of unscaled time have passed, so
            // live figures refresh about four times a second.
            BuildBudgetStyles();
            BuildInfoStyles();
            var s = _g!.Sim;
            var m = s.Map;
            var ev = Event.current;
            if (_infoBuilt < 0 || _infoAtX != _qx || _infoAtY != _qy
                || Time.unscaledTime - _infoBuilt > 0.25f) BuildInfo();

            var rect = InfoRect();
            // The drag strip is the 48-high title less 56 units on the right for the X. Dragging
            // works as in the Budget window.
            var titleR = new Rect(rect.x, rect.y, rect.width - 56, 48);
            if (ev.type == EventType.MouseDown && ev.button == 0 && titleR.Contains(ev.mousePosition))
            {
                _infoDragging = true;
                _infoGrab = ev.mousePosition - _infoPos;
                LastUiClick = Time.unscaledTime;
                ev.Use();
            }
            if (_infoDragging && ev.type == EventType.MouseDrag)
            {
                _infoPos = ev.mousePosition - _infoGrab;
                rect = InfoRect();
                ev.Use();
            }
            if (ev.type == EventType.MouseUp)
            {
                if (_infoDragging) LastUiClick = Time.unscaledTime;
                _infoDragging = false;
            }

            rect = InfoRect();
            var hud = Hud.HudUi.Begin(1f);
            if (Hud.HudSkin.Ready) Hud.HudUi.Panel(rect);
            else
            {
                Fill(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2), Line);
                Fill(rect, Panel);
            }
            for (int i = 0; i < 3; i++)
                Fill(new Rect(rect.x + 22, rect.y + 17 + i * 6, 16, 2), new Color(Dim.r, Dim.g, Dim.b, 0.55f));
            Text(new Rect(rect.x + 48, rect.y + 4, 200, 40), "Information", _bTitle, Ink);
            Fill(new Rect(rect.x + 12, rect.y + 48, rect.width - 24, 1f), new Color(Line.r, Line.g, Line.b, 0.8f));

            var x2 = new Rect(rect.xMax - 22 - 34, rect.y + 7, 34, 34);
            bool xOver = x2.Contains(ev.mousePosition);
            var knob = Hud.HudSkin.Part("knob");
            if (knob != null) Hud.HudSkin.DrawAt(knob, new Rect(x2.x - 9, x2.y - 9, 52, 52), xOver ? 1f : 0.92f);
            Text(x2, "X", _bCtr, xOver ? Red : Ink);
            // Closing syncs the helpers at once, so the preview, band and halo vanish together
            // with the panel.
            if (Pressed(x2))
            {
                _queryOpen = false;
                _infoDragging = false;
                Hud.HudUi.End(hud);
                InfoSync();
                return;
            }
            // An off-map tile leaves only the frame and title.
            if (!m.InBounds(_qx, _qy)) { Hud.HudUi.End(hud); return; }

            // With the 300-wide panel, cell is 260 and py starts 8 units below the title.
            float x = rect.x + InfoPad, cell = rect.width - 40, py = rect.y + InfoTitleH + 8;

            var pre = new Rect(x + 5, py, cell - 10, InfoPreviewH);
            var prof = Hud.HudSkin.Part("well");
            if (prof != null) Hud.HudSkin.Well(prof, pre); else Fill(pre, new Color32(232, 238, 248, 255));
            var tex = _preview != null ? _preview.Texture : null;
            // The preview texture is drawn only on Repaint; layout and input passes skip it.
            if (tex != null && ev.type == EventType.Repaint)
            {
                var old = GUI.color;
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(pre.x + 2, pre.y + 2, pre.width - 4, pre.height - 4),
                                tex, ScaleMode.StretchToFill, true);
                GUI.color = old;
            }
            py = pre.yMax + 8;

            Text(new Rect(x + 4, py, cell - 8, 22), _infoName, _iName, Ink);
            py += InfoPad + 6;

            // Three equal tabs with 6-unit gaps, floor((260 − 12) / 3) = 82 wide each. Switching
            // tab rewinds the scroll.
            float tw = Mathf.Floor((cell - 12) / 3);
            for (int i = 0; i < 3; i++)
            {
                if (BPill(new Rect(x + i * (tw + 6), py, tw, 28), InfoTabs[i], _infoTab == i))
                { _infoTab = i; _infoScroll = Vector2.zero; }
            }
            // A dot on a tab that holds a flagged row.
            for (int i = 0; i < 3; i++)
            {
                // The dot shows the worst flag in that tab: red for 2 or more, amber for 1.
                int worst = 0;
                foreach (var r in _info[i]) if (r.Hl > worst) worst = r.Hl;
                if (worst > 0) Dot(new Vector2(x + i * (tw + 6) + tw - 10, py + 6), 4.5f, worst >= 2 ? Red : Warn);
            }
            // Rows start 48 + 8 + 253 + 8 + 26 + 36 = 379 below the panel top. That is the fixed
            // header height BuildInfo adds when sizing the panel.
            py += 36f;

            float footTop = rect.yMax - InfoFootH;
            float areaH = footTop - py - 4;
            var rows = _info[_infoTab];
            float need = _infoNeed[_infoTab];
            float valueW = cell - InfoLabelW - 4;
            var view = new Rect(x, py, cell, areaH);
            // The content is as tall as the rows need or as the view, whichever is more. When rows
            // overflow, 10 units are kept free on the right. Both scrollbar styles are none.
            var content = new Rect(0, 0, cell - (need > areaH ? 10 : 0), Mathf.Max(need, areaH));
            _infoScroll = GUI.BeginScrollView(view, _infoScroll, content, false, false,
                                              GUIStyle.none, GUIStyle.none);
            float ry = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                var rw = rows[i];
                // Each row is as tall as its wrapped value text, never less than InfoRowH.
                float rh = InfoRowFor(rw.V, valueW);
                // Flagged rows get a tinted background and a side stripe, and their value turns
                // bold. A value in the default Ink takes the flag colour.
                bool clickable = rw.Hl > 0;
                var hc = rw.Hl >= 2 ? Red : Warn;
                // A flagged row with a map layer switches to that layer when clicked.
                if (clickable)
                {
                    var vr = new Rect(0, ry, content.width, rh);
                    bool over = vr.Contains(ev.mousePosition);
                    bool hasLayer = !string.IsNullOrEmpty(rw.Layer);
                    Fill(vr, new Color(hc.r, hc.g, hc.b, over && hasLayer ? 0.2f : 0.12f));
                    Fill(new Rect(0, ry + 1, 3, rh - 2), hc);
                    // Clicking a flagged row that has a layer shows that layer, or goes back to
                    // "form" if that layer is already showing.
                    if (hasLayer && Pressed(vr))
                        _r!.Layer = _r.Layer == rw.Layer ? "form" : rw.Layer;
                }
                Text(new Rect(4, ry, InfoLabelW, InfoRowH), rw.L, _iLab, Dim);
                // A bar row draws a grey track with a fill of Bar, clamped to 0 to 1, in the row's
                // colour instead of text.
                if (rw.Bar >= 0)
                {
                    Fill(new Rect(120, ry + 6, cell - InfoLabelW - 8, 9), new Color32(220, 226, 238, 255));
                    Fill(new Rect(120, ry + 6, (cell - InfoLabelW - 8) * Mathf.Clamp01(rw.Bar), 9), rw.C);
                }
                else Text(new Rect(120, ry, valueW - 4, rh), rw.V, clickable ? _iValB : _iVal,
                          clickable && rw.C == Ink ? hc : rw.C);
                ry += rh;
                Fill(new Rect(4, ry - 1, cell - 8, 1f), new Color(Line.r, Line.g, Line.b, 0.35f));
            }
            GUI.EndScrollView();

            TileKind kind = m.Kind[m.Index(_qx, _qy)];
            float bx = x + 2f;
            // Bulldoze is offered for buildings and parks. Repair follows to its right: gold when
            // the building is shut down, enabled only if funds cover the cost, and announced with
            // its price when it succeeds.
            if (kind >= TileKind.Developed || kind == TileKind.SmallPark || kind == TileKind.BigPark)
            {
                if (BPill(new Rect(bx, footTop + 12, 116, 32), "Bulldoze it"))
                    _g!.Do(new BulldozeCommand(_qx, _qy));
                bx += 126;
            }
            if (s.Ageing.Ages(_qx, _qy))
            {
                bool shut = s.IsShutDown(_qx, _qy);
                long cost = s.RepairCost(_qx, _qy);
                if (BPill(new Rect(bx, footTop + 12, rect.xMax - InfoPad - bx, 32),
                          "Repair $" + cost.ToString("N0"), shut, cost <= s.Funds))
                    if (_g!.Do(new RepairCommand(_qx, _qy), "Not enough funds to repair.")) _g.Say("Repaired for $" + cost.ToString("N0") + ".", 6f);
            }

            Hud.HudUi.End(hud);
        }

        // Debug hook: queries the first tile of a kind (optionally of a level).
        private void InfoFind(string[] p)
        {
            var m = _g!.Sim.Map;
            TileKind want;
            // The kind is parsed by enum name; an unknown name is logged and nothing changes.
            if (!System.Enum.TryParse(p[2], out want))
            { Debug.Log("Info find: unknown kind " + p[2]); return; }
            int level = p.Length > 3 ? int.Parse(p[3]) : -1;
            if (p.Length > 4) _infoTab = Mathf.Clamp(int.Parse(p[4]), 0, 2);
            // Scans in index order, so the matching tile with the lowest y, then x, wins.
            // Buildings count only at their anchor, Empty counts only when zoned, and a level
            // filter applies when given.
            for (int i = 0; i < m.Size * m.Size; i++)
            {
                if (m.Kind[i] != want) continue;
                if (want >= TileKind.Developed && !m.IsAnchor(i)) continue;
                if (level >= 0 && m.Level[i] != level) continue;
                if (want == TileKind.Empty && m.Zone[i] == ZoneCode.None) continue;
                _qx = i % m.Size; _qy = i / m.Size; _queryOpen = true;
                // World coordinates put the tile centre at X0 + x + 0.5 and Z1 − y − 0.5, so map y
                // runs against world z.
                Debug.Log("Info find: " + want + " at tile " + _qx + "," + _qy
                          + ", world " + (_g.X0 + _qx + 0.5f).ToString("0.0") + "," + (_g.Z1 - _qy - 0.5f).ToString("0.0"));
                return;
            }
            Debug.Log("Info find: no " + want + " found");
        }

        private void ProblemRowsLog(int x, int y)
        {
            // Moves the query tile without opening the panel and rebuilds the rows. It then logs
            // every flagged row with its colour and layer, followed by the tile's raw problem
            // mask.
            _qx = x; _qy = y;
            BuildInfo();
            for (int t = 0; t < 3; t++)
                foreach (var rw in _info[t])
                    if (rw.Hl > 0)
                        Debug.Log("INFOROWS " + InfoTabs[t] + ": " + rw.L + " = " + rw.V
                                  + ", " + (rw.Hl >= 2 ? "red" : "amber") + ", layer '" + rw.Layer + "'");
            Debug.Log("INFOROWS tile " + x + "," + y + " mask "
                      + CityProblems.Mask(_g!.Sim, _g.Sim.Map.Index(x, y)));
        }

        private float InfoRowFor(string v, float valueW)
        {
            // Measures with _iVal, so BuildInfoStyles must have run first; BuildInfo skips
            // measuring until it has.
            return Mathf.Max(InfoRowH, _iVal!.CalcHeight(new GUIContent(v), valueW - 4f) + 4f);
        }

        private void Add(int tab, string label, string value)
        {
            // A plain text row: Bar -1 keeps it text, and Hl and Layer start unset.
            _info[tab].Add(new InfoRow { L = label, V = value, C = Ink, Bar = -1 });
        }
        private void Add(int tab, string label, string value, Color c)
        {
            _info[tab].Add(new InfoRow { L = label, V = value, C = c, Bar = -1 });
        }

        private void YesNo(int tab, string label, bool yes)
        {
            // A green Yes or a red No.
            Add(tab, label, yes ? "Yes" : "No", yes ? Green : Red);
        }

        private void BuildInfo()
        {
            // Time and tile are stamped first, so DrawInfo does not rebuild again within the
            // quarter second. Then every tab is cleared.
            _infoBuilt = Time.unscaledTime;
            _infoAtX = _qx; _infoAtY = _qy;
            foreach (var l in _info) l.Clear();
            _infoName = "";
            var sc = _g!.Sim;
            var m = sc.Map;
            if (!m.InBounds(_qx, _qy)) return;
            int i = m.Index(_qx, _qy);
            // at is the anchor of a multi-tile structure, or the tile itself when the anchor
            // offsets point off the map.
            bool valid = m.InBounds(_qx + m.AnchorDx[i], _qy + m.AnchorDy[i]);
            int at = valid ? m.Index(_qx + m.AnchorDx[i], _qy + m.AnchorDy[i]) : i;
            TileKind kind = m.Kind[i];

            _infoName = Heading(i, at, kind);

            // Problems are read only for buildings at a true anchor. The mask also refreshes
            // _viewMask for the viewed building, so a later snooze uses current bits.
            int mask = (int)kind >= (int)TileKind.Developed && m.IsAnchor(at)
                ? CityProblems.Mask(sc, at) : 0;
            if (at == _viewAnchor) _viewMask = mask;
            // Fire and flood rows appear only when flagged, and they carry the problem's own
            // label.
            if ((mask & CityProblems.Bit(CityProblems.P.Fire)) != 0)
                Add(0, "Fire", CityProblems.DefOf(CityProblems.P.Fire).label, Red);
            if ((mask & CityProblems.Bit(CityProblems.P.Flood)) != 0)
                Add(0, "Flood", CityProblems.DefOf(CityProblems.P.Flood).label, Red);
            if (m.Zone[i] != ZoneCode.None)
                Add(0, "Zone", ZoneName(m.Zone[i]));
            if (kind == TileKind.Developed)
                Add(0, "Building level", m.Level[at].ToString());

            // Seven overlay values for the tile, each shown as a word band with the raw number.
            Add(0, "Land value", Band(m.LandValue.AtTile(_qx, _qy)) + " (" + m.LandValue.AtTile(_qx, _qy) + ")");
            Add(0, "Pollution", Band(m.Pollution.AtTile(_qx, _qy)) + " (" + m.Pollution.AtTile(_qx, _qy) + ")");
            Add(0, "Crime", Band(m.Crime.AtTile(_qx, _qy)) + " (" + m.Crime.AtTile(_qx, _qy) + ")");
            Add(0, "Traffic", Band(m.Traffic.AtTile(_qx, _qy)) + " (" + m.Traffic.AtTile(_qx, _qy) + ")");
            Add(0, "Density", Band(m.Density.AtTile(_qx, _qy)) + " (" + m.Density.AtTile(_qx, _qy) + ")");
            Add(0, "Police cover", Band(m.Police.AtTile(_qx, _qy)) + " (" + m.Police.AtTile(_qx, _qy) + ")");
            Add(0, "Fire cover", Band(m.Fire.AtTile(_qx, _qy)) + " (" + m.Fire.AtTile(_qx, _qy) + ")");

            // A zoned tile with no building on it yet.
            bool zonedSkeleton = m.Zone[i] != ZoneCode.None && kind < TileKind.Developed
                && kind != TileKind.SmallPark && kind != TileKind.BigPark;
            // Growth advice only for zoned tiles whose kind is at or before PowerLine in the enum.
            if (m.Zone[i] != ZoneCode.None && (byte)m.Kind[i] <= (byte)TileKind.PowerLine)
                Add(0, "Can it grow?", GrowthNote(_qx, _qy));
            // Buildings show Commuting only while traffic is active: High in green, Medium in
            // amber, Low in red.
            if (kind == TileKind.Developed && sc.Traffic.Active)
            {
                string v = Commuting(m, sc.Traffic, at);
                Add(0, "Commuting", v, v == "High" ? Green : v == "Medium" ? Warn : Red);
            }
            // An empty zoned lot gets its own power, water and commuting rows. Its power row comes
            // from Growth.HasPower rather than the tile's powered flag.
            if (zonedSkeleton)
            {
                ZonePowerRow(0);
                YesNo(0, "Water supplied", m.IsWatered(i));
                Add(0, "Commuting", "No building yet");
            }
            // Road rows appear only for road tiles; AddRoadRows returns for anything else.
            AddRoadRows(i);

            // Services tab. An empty zoned lot repeats its power and water rows here. Any other
            // tile shows power, power carried by a road, water and pipes.
            if (zonedSkeleton)
            {
                ZonePowerRow(1);
                YesNo(1, "Water supplied", m.IsWatered(i));
                if (m.Under[i] == Underground.Pipe || m.Under[i] == Underground.PipeSubwayCrossing)
                    Add(1, "Pipe", "Yes", Green);
            }
            else
            {
                YesNo(1, "Power", m.IsPowered(i));
                if (m.ConductsAsRoad(i) && m.IsPowered(i))
                    Add(1, "Power via", "Road");
                YesNo(1, "Water supplied", m.IsWatered(i));
                YesNo(1, "Pipes", m.IsPiped(i));
            }
            AddTransitRows(i);

            // Misc tab: grid position, height level and ground, plus the model code and state for
            // buildings.
            Add(2, "Grid", _qx + ", " + _qy);
            Add(2, "Height level", m.LandLevel(_qx, _qy).ToString());
            Add(2, "Description", GroundWord(i));
            if (kind >= TileKind.Developed)
            {
                Add(2, "Model code", ModelCode(i));
                Add(2, "State", StateWord(m.State[at]));
            }
            AddTripRows(i, at);
            // Ageing buildings add their age out of the lifespan and a Life left bar: red when
            // shut down, gold under 20 percent, green otherwise.
            if (sc.Ageing.Ages(_qx, _qy))
            {
                double age = sc.BuildingAge(_qx, _qy);
                int life = sc.LifespanYears;
                float f = (float)sc.RemainingFraction(_qx, _qy);
                bool shut = sc.IsShutDown(_qx, _qy);
                Add(2, "Age", age.ToString("0.0") + " of " + life + " days" + (shut ? ", shut down" : ""),
                    shut ? Red : Ink);
                _info[2].Add(new InfoRow { L = "Life left", V = "", C = shut ? Red : f < 0.2f ? Gold : Green,
                                           Bar = f });
            }
            // Flags go on last, because Hl can only mark rows that already exist.
            if (mask != 0) HighlightProblems(mask);
            // The panel grows with the longest tab, within its bounds.
            float valueW = 140f;
            // Measured at 140, the value width DrawInfo uses for a 300-wide panel. If the styles
            // are not built yet, the previous heights stay.
            if (_iVal != null) for (int t = 0; t < 3; t++)
            {
                float h = 0;
                foreach (var r in _info[t]) h += InfoRowFor(r.V, valueW);
                _infoNeed[t] = h;
            }
            float want = Mathf.Max(_infoNeed[0], Mathf.Max(_infoNeed[1], _infoNeed[2]));
            // The 379-unit header, the tallest tab, 4 units and the footer. Ten rows of 21 give
            // 649; a short tab still gets 598, and a long one stops at 690.
            _infoH = Mathf.Clamp(379f + want + 4f + InfoFootH, InfoBaseH, InfoMaxH);
        }

        private void HighlightProblems(int mask)
        {
            // Walks the low 12 bits of the mask and flags the row each problem belongs to. NoRoute
            // flags both the Commuting and Latest trip rows. A problem whose row was not added
            // flags nothing.
            for (int i = 0; i < 12; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                var def = CityProblems.DefOf((CityProblems.P)i);
                switch ((CityProblems.P)i)
                {
                    case CityProblems.P.Fire: Hl(0, "Fire", def); break;
                    case CityProblems.P.Flood: Hl(0, "Flood", def); break;
                    case CityProblems.P.ShutDown: Hl(2, "Age", def); break;
                    case CityProblems.P.NoPower: Hl(1, "Power", def); break;
                    case CityProblems.P.Abandoned: Hl(2, "State", def); break;
                    case CityProblems.P.NoWater: Hl(1, "Water supplied", def); break;
                    case CityProblems.P.Crime: Hl(0, "Crime", def); break;
                    case CityProblems.P.Pollution: Hl(0, "Pollution", def); break;
                    case CityProblems.P.NoPolice: Hl(0, "Police cover", def); break;
                    case CityProblems.P.NoFireCover: Hl(0, "Fire cover", def); break;
                    case CityProblems.P.LongCommute: Hl(0, "Commuting", def); break;
                    case CityProblems.P.NoRoute: Hl(0, "Commuting", def); Hl(2, "Latest trip", def); break;
                }
            }
        }

        private void Hl(int tab, string label, CityProblems.Def def)
        {
            // Finds the first row with the label. Severity only rises, and the layer follows the
            // highest severity seen. Rows are structs, so the changed copy is written back.
            var rows = _info[tab];
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].L == label)
                {
                    var r = rows[i];
                    if (def.severity > r.Hl) { r.Hl = def.severity; r.Layer = def.layer; }
                    rows[i] = r;
                    return;
                }
        }

        private void Dot(Vector2 c, float r, Color col)
        {
            // Alpha is 16 minus the distance from the centre, clamped, so it falls from 1 to 0
            // over the last unit of radius and the disc edge is smooth. The texture is hidden from
            // the scene and never saved.
            if (_dotTex == null)
            {
                _dotTex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float dd = Mathf.Sqrt((x + 0.5f - 16) * (x + 0.5f - 16)
                                            + (y + 0.5f - 16) * (y + 0.5f - 16));
                        _dotTex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(16 - dd)));
                    }
                _dotTex.Apply();
            }
            var old = GUI.color;
            GUI.color = col;
            GUI.DrawTexture(new Rect(c.x - r, c.y - r, 2 * r, 2 * r), _dotTex);
            GUI.color = old;
        }

        private string Heading(int i, int ai, TileKind k)
        {
            // Picks the title in this order: developed building, power plant, other building or
            // park, zoned ground, road-like and other named kinds, water, underground, then plain
            // ground. A commercial Developed anchor at level 2 with footprint 3 gives "Commercial,
            // level 2, 3x3".
            var m = _g!.Sim.Map;
            if (k == TileKind.Developed)
            {
                var cls = Zones.ClassOf(m.Zone[ai]);
                string kind = cls == ZoneClass.Industrial ? "Industrial"
                            : cls == ZoneClass.Commercial ? "Commercial" : "Residential";
                return kind + ", level " + m.Level[ai] + ", " + m.Footprint[ai] + "x" + m.Footprint[ai];
            }
            if (k == TileKind.PowerPlant)
            {
                // The plant's level, clamped to 0 to 8, picks its type name, and the first letter
                // is capitalised.
                string type = PowerSystem.PlantTypes[Mathf.Clamp((int)m.Level[ai], 0, 8)];
                return char.ToUpperInvariant(type[0]) + type.Substring(1) + " power plant";
            }
            if (k >= TileKind.Developed || k == TileKind.SmallPark || k == TileKind.BigPark)
                return Spaced(k.ToString());
            if (m.Zone[i] != ZoneCode.None)
                return ZoneHeading(m.Zone[i]);
            switch (k)
            {
                case TileKind.Road: return "Street";
                case TileKind.MainRoad: return "Main Road";
                case TileKind.MainRoadRailCrossing: return "Main Road level crossing";
                case TileKind.Highway: return "Motorway";
                case TileKind.OnRamp: return "Slip road";
                case TileKind.Rail: return "Rail";
                case TileKind.RoadRailCrossing: return "Level crossing";
                case TileKind.PowerLine: return "Power line";
                case TileKind.Rubble: return "Rubble";
                case TileKind.Radiation: return "Radiation";
                case TileKind.Trees: return "Trees";
            }
            if (!m.IsLand(_qx, _qy)) return !m.IsSalt(i) ? "Fresh water" : "Salt water";
            var u = m.Under[i];
            if (u == Underground.Pipe || u == Underground.PipeSubwayCrossing) return "Water pipe";
            if (u == Underground.Subway || u == Underground.SubwayStation) return "Subway";
            if (m.Zone[i] == ZoneCode.None) return "Empty ground";
            return ZoneName(m.Zone[i]) + " zone";
        }

        private static string Spaced(string s)
        {
            // Splits a PascalCase enum name into words: BusDepot gives "Bus depot".
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i])) { sb.Append(' '); sb.Append(char.ToLowerInvariant(s[i])); }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        private static string ZoneName(ZoneCode z)
        {
            // Readable zone names; any other code falls back to its enum name.
            switch (z)
            {
                case ZoneCode.ResLight: return "Light residential";
                case ZoneCode.ResDense: return "Dense residential";
                case ZoneCode.ComLight: return "Light commercial";
                case ZoneCode.ComDense: return "Dense commercial";
                case ZoneCode.IndLight: return "Light industrial";
                case ZoneCode.IndDense: return "Dense industrial";
                case ZoneCode.Military: return "Military";
                case ZoneCode.Airport: return "Airport";
                case ZoneCode.Seaport: return "Seaport";
                default: return z.ToString();
            }
        }

        private static string ZoneHeading(ZoneCode z)
        {
            switch (z)
            {
                case ZoneCode.ResLight: return "Residential, low density (zoned)";
                case ZoneCode.ResDense: return "Residential, high density (zoned)";
                case ZoneCode.ComLight: return "Commercial, low density (zoned)";
                case ZoneCode.ComDense: return "Commercial, high density (zoned)";
                case ZoneCode.IndLight: return "Industrial, low density (zoned)";
                case ZoneCode.IndDense: return "Industrial, high density (zoned)";
                default: return ZoneName(z) + " (zoned)";
            }
        }

        /// <summary>
        /// Power for an empty zoned lot as Growth sees it: Available in green or No in red.
        /// </summary>
        private void ZonePowerRow(int tab) { bool p = _g!.Sim.Growth.HasPower(_qx, _qy); Add(tab, "Power", p ? "Available" : "No", p ? Green : Red); }

        /// <summary>
        /// Anything other than abandoned or under construction reads Normal.
        /// </summary>
        private static string StateWord(BuildingState st)
        {
            if (st == BuildingState.Abandoned) return "Abandoned";
            if (st == BuildingState.Construction) return "Under construction";
            return "Normal";
        }

        private string GroundWord(int i)
        {
            // Water is split into fresh and salt. Land is levelled, sloping or plain, tested in
            // that order.
            var m = _g!.Sim.Map;
            if (!m.IsLand(_qx, _qy)) return !m.IsSalt(i) ? "Fresh water" : "Salt water";
            if (m.IsGraded(_qx, _qy)) return "Levelled land";
            if (!m.IsFlat(_qx, _qy)) return "Sloping land";
            return "Land";
        }

        /// <summary>
        /// WordBand's result, clamped to 0 to 4, picks a word that is then capitalised: band 2
        /// gives "Medium".
        /// </summary>
        private string Band(int v) { int b = _g!.Sim.Info.WordBand(v); string w = (new string[] { "very low", "low", "medium", "high", "very high" })[Mathf.Clamp(b, 0, 4)]; return char.ToUpperInvariant(w[0]) + w.Substring(1); }

        // The code shown on the map: class letter, level and variant for zoned buildings.
        private string ModelCode(int i)
        {
            // Zoned buildings read class letter, level, dash and variant, as in R2-3. Other kinds
            // take their palette letters: parks are replaced by PK and PB, power plants get one
            // letter of CHOGNWSMF by level, and a few kinds add their level number.
            var m = _g!.Sim.Map;
            int a = m.Index(_qx + m.AnchorDx[i], _qy + m.AnchorDy[i]);
            if (m.Kind[a] == TileKind.Developed)
            {
                string letter = Zones.ClassOf(m.Zone[a]) == ZoneClass.Residential ? "R"
                              : Zones.ClassOf(m.Zone[a]) == ZoneClass.Commercial ? "C" : "I";
                return letter + m.Level[a] + "-" + m.Variant[a];
            }
            TileKind k = m.Kind[a];
            Color unused;
            string letter2;
            CityPalette.Info(k, out unused, out letter2);
            if (k == TileKind.SmallPark) letter2 = "PK";
            else if (k == TileKind.BigPark) letter2 = "PB";
            else if (k == TileKind.PowerPlant) letter2 += "CHOGNWSMF"[Mathf.Clamp(m.Level[a], 0, 8)];
            else if (k == TileKind.Market || k == TileKind.College || k == TileKind.Goto
                     || k == TileKind.Gas) letter2 += m.Level[a].ToString();
            return letter2;
        }

        private string GrowthNote(int x, int y)
        {
            // Tests in order: power on the tile or one of its four neighbours, then any road-like
            // tile in the 7 by 7 square around it clipped to the map, then positive demand for the
            // zone's class. A zone with no class counts as demand 1. Powered, with a road 2 tiles
            // off and demand 0, gives "Waiting for demand".
            var sc = _g!.Sim;
            var m = sc.Map;
            int s = m.Size, i = m.Index(x, y);
            bool powered = m.IsPowered(i)
                || (x > 0 && m.IsPowered(i - 1)) || (x < s - 1 && m.IsPowered(i + 1))
                || (y > 0 && m.IsPowered(i - s)) || (y < s - 1 && m.IsPowered(i + s));
            bool road = false;
            for (int yy = y - 3; yy <= y + 3 && !road; yy++)
                for (int xx = x - 3; xx <= x + 3; xx++)
                {
                    int xz = xx, yz = yy;
                    if (xz < 0 || yz < 0 || xz >= s || yz >= s) continue;
                    if (m.IsRoadLike(yz * s + xz)) { road = true; break; }
                }
            var cls = Zones.ClassOf(m.Zone[i]);
            int demand2 = cls == ZoneClass.None ? 1 : sc.Demand.Of(cls);
            if (!powered) return "No, no power nearby";
            if (!road) return "No, no road within 3 tiles";
            if (demand2 <= 0) return "Waiting for demand";
            return "Yes";
        }

        public static string Commuting(CityMap m, TrafficSystem t, int anchor)
        {
            // Rates the work journey against the class limit, both in tenths of a minute. A failed
            // latest trip is Low, and with no journey yet a successful trip reads Medium. With a
            // 30-minute limit (300 tenths), 140 is High since 280 ≤ 300, 220 is Medium and 320 is
            // Low.
            int lv = m.Level[anchor];
            var cls = Zones.ClassOf(m.Zone[anchor]);
            int r = t.Result(anchor);
            int jt = t.JourneyTenths(anchor, 0);
            int limit = t.LimitMinutes(lv, cls) * 10;   // tenths
            if (r == 2) return "Low";
            if (jt < 0) return r == 1 ? "Medium" : "Low";
            if (jt <= limit) return jt * 2 <= limit ? "High" : "Medium";
            return "Low";
        }

        private void AddRoadRows(int i)
        {
            // Road tiles get class, lanes, capacity and free speed; the load rows need the traffic
            // model to be running.
            var sc = _g!.Sim; var m = sc.Map; var t = sc.Traffic;
            var rc = TrafficSystem.ClassOf(m.Kind[i]);
            if (rc == RoadClass.None) return;
            string what = rc == RoadClass.Motorway ? "Motorway" : rc == RoadClass.MainRoad ? "Main Road"
                : rc == RoadClass.Street ? "Street" : "Slip road";
            int lanes = t.LanesPerDirection(rc);
            Add(0, "Road class", what);
            Add(0, "Lanes", lanes + " each way");
            Add(0, "Capacity", t.CapacityEachWay(rc).ToString("N0") + "/hr each way");
            Add(0, "Free speed", t.FreeSpeedKmh(rc) + " km/h");
            if (!t.Active) { Add(0, "Traffic load", "Not measured"); return; }
            string flows = "";
            // Lists only the directions that carry flow, named by index.
            for (int d = 0; d < 4; d++)
            {
                int f = t.FlowNow(i, d);
                if (f > 0) flows += (flows.Length > 0 ? ", " : "") + DirNames[d] + " " + f.ToString("N0");
            }
            int pct = t.LoadPercentNow(i);
            int slow = t.SlowdownPercentNow(i);
            // A slowdown above 101 percent adds the journey factor, so 250 reads "2.5 times as
            // long".
            Add(0, "Traffic load", flows.Length == 0 ? "No cars"
                : flows + "/hr, " + pct + "%" + (slow > 101
                    ? ", journeys " + (slow / 100f).ToString("0.0") + " times as long" : ""));
            // The busiest hour is shown when above zero, and over 100 percent it turns red and
            // says over capacity.
            int worst = t.LoadPercentWorst(i, out int hour);
            if (worst > 0) Add(0, "Busiest hour", hour.ToString("00") + ":00, " + worst + "%"
                                   + (worst > 100 ? ", over capacity" : ""),
                               worst > 100 ? Red : Ink);
        }

        private void AddTripRows(int i, int ai)
        {
            // Only for Developed tiles while traffic runs. Residential shows work and shop trips,
            // commercial shows worker and customer trips, and industrial shows worker trips, each
            // followed by the latest trip result.
            var sc = _g!.Sim; var m = sc.Map; var t = sc.Traffic;
            if (m.Kind[i] != TileKind.Developed || !t.Active) return;
            int lv = m.Level[ai];
            var cls = Zones.ClassOf(m.Zone[ai]);
            if (cls == ZoneClass.Residential)
            { Add(2, "To work", Journey(t, ai, 0, lv, cls)); Add(2, "To shops", Journey(t, ai, 1, lv, cls)); }
            else if (cls == ZoneClass.Commercial)
            { Add(2, "Workers' trip", Journey(t, ai, 0, lv, cls)); Add(2, "Customers' trip", Journey(t, ai, 1, lv, cls)); }
            else if (cls == ZoneClass.Industrial)
                Add(2, "Workers' trip", Journey(t, ai, 0, lv, cls));
            int r = t.Result(ai);
            Add(2, "Latest trip", r == 2 ? "Failed" : r == 1 ? "Got through" : "None yet",
                r == 2 ? Red : Ink);
        }

        private static string Journey(TrafficSystem t, int anchor, int which, int level, ZoneClass cls)
        {
            // Minutes are rounded to whole. The warning appears at WarnThousandths of the limit:
            // with limit 30 and 800, it needs tenths × 1000 ≥ 240,000. So 238 reads "24 min", and
            // 241 adds "near the limit".
            int tenths = t.JourneyTenths(anchor, which);
            if (tenths < 0) return "No trips yet";
            int limit = t.LimitMinutes(level, cls);
            string s = (tenths / 10f).ToString("0") + " min";
            if (tenths * 1000L >= limit * 10L * t.WarnThousandths) s += ", near the limit";
            return s;
        }

        private void AddTransitRows(int i)
        {
            // Runs only with transit enabled. Each stop on the tile adds what it is, its service
            // state, route details, depot and rider counts.
            var sc = _g!.Sim;
            var m = sc.Map;
            var tr = sc.Transit;
            if (!tr.Enabled) return;
            var stops = new List<TransitStop>();
            tr.StopsAt(i, stops);
            foreach (var st in stops)
            {
                var ss = tr.StateOf(st);
                string what = tr.DisplayName(st);
                // Bus stops name the direction buses travel and the kerb side from KerbOf.
                // Stations give their catchment in tiles.
                if (st.Kind == StopKind.BusStop)
                    Add(1, "Bus stop", what + ", buses " + DirNames[st.Dir] + " (" + DirNames[TransitSystem.KerbOf(st.Dir)] + " kerb)");
                else
                    Add(1, st.Kind == StopKind.RailStation ? "Rail station" : "Subway station", what
                        + ", within " + tr.StationCatchmentTiles(st.Kind) + " tiles");
                Add(1, "Service", TransitSystem.StateText(ss));
                var r = tr.RouteById(st.RouteId);
                if (r != null)
                {
                    // Bus routes give the bus count and a lap time in whole minutes, at least 1,
                    // so a LoopMs of 150,000 gives 2. Rail routes show trains per hour each way
                    // from the same Buses field.
                    Add(1, "Route", tr.DisplayName(r) + ", " + r.StopIds.Count + " stops, "
                        + (r.Kind == ServiceKind.Bus
                            ? r.Buses + (r.Buses == 1 ? " bus" : " buses") + ", lap " + Mathf.Max(1, r.LoopMs / 60000) + " min"
                            : r.Buses + " trains/hr each way"));
                    // The fare adds a per 2 km part when that is above zero, and is marked flat
                    // otherwise.
                    Add(1, "Fare", "$" + r.FareDollars + (r.FarePer2kmDollars > 0
                        ? " + $" + r.FarePer2kmDollars + " per 2 km" : " flat"));
                }
                // A depot without a name shows as Bus depot plus its id.
                var dep = tr.DepotById(st.DepotId);
                if (dep != null)
                    Add(1, "Depot", string.IsNullOrEmpty(dep.Name) ? "Bus depot " + dep.Id : dep.Name);
                Add(1, "Riders", "Yesterday " + st.BoardLast.ToString("N0") + " on, "
                    + st.AlightLast.ToString("N0") + " off; today " + st.BoardToday.ToString("N0") + " on, "
                    + st.AlightToday.ToString("N0") + " off");
            }
            // A depot tile also sums up its stops, routes and fleet. Idle is the depot's buses
            // less those assigned to its routes. Seats come from the first bus in the system, or 0
            // when there are none.
            if (m.Kind[i] == TileKind.BusDepot)
            {
                var dep = tr.DepotAt(i);
                if (dep == null) return;
                int served = 0, routes = 0, buses = 0;
                foreach (var st in tr.Stops)
                    if (st.DepotId == dep.Id) served++;
                foreach (var rt in tr.Routes)
                    if (rt.Kind == ServiceKind.Bus && rt.DepotId == dep.Id)
                    { routes++; buses += rt.Buses; }
                Add(1, "Bus depot", (string.IsNullOrEmpty(dep.Name) ? "Bus depot " + dep.Id : dep.Name)
                    + ", range " + tr.DepotRadiusTiles + " tiles");
                Add(1, "Fleet", dep.BusIds.Count + " buses of "
                    + (tr.Buses.Count > 0 ? tr.Buses[0].Seats : 0) + " seats, "
                    + buses + " on " + routes + (routes == 1 ? " route" : " routes")
                    + ", " + (dep.BusIds.Count - buses) + " idle");
                Add(1, "Stops served", served == 0 ? "None yet" : served.ToString());
            }
        }
    }
}
