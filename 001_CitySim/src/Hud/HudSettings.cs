/*
 * Draws and drives a modal settings popup with Unity's immediate-mode GUI, editing a draft copy of
 * the user settings that is committed only on Save. Open snapshots the current settings via Clone,
 * the microphone device list and the upscaler modes reported available. Every OnGUI event then
 * rebuilds the rows from that draft with BuildRows, draws them and applies input. Toggle and
 * slider rows write back through setter closures over the draft, while dropdown picks go through
 * Choose, which maps the tab and row index to a draft field, so the row order in BuildRows and
 * Choose must match. Update fades Alpha toward IsOpen and drops the draft once the fade reaches
 * zero, which stops OnGUI from drawing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CitySim.Hud
{
    /// <summary>Settings popup (banner mockup): full-window dim, framed panel with a
    /// "Settings" title, Graphics/Sound pills, well rows with
    /// toggle / slider / dropdown controls, and Save / Cancel pills. It is a child of
    /// the pause menu, so Cancel returns there instead of unpausing.</summary>
    public sealed class HudSettings : MonoBehaviour
    {
        /// <summary>
        /// IsOpen flips at once on Open, Save or Cancel, while Alpha trails it over FadeSeconds, so
        /// the popup keeps drawing while it fades out.
        /// </summary>
        public bool IsOpen { get; private set; }
        public float Alpha => _alpha;
        private float _alpha;
        private const float FadeSeconds = 0.2f;
        private const float TopDepth = -200f;   // beneath the tooltip/help (-210..-300)

        /// <summary>Set only by the deterministic frame-advance replay bridge: the replayed
        /// ticks carry no wall-clock, so Update must fade at the producer's dt. Never set in
        /// a live game, where Time.unscaledDeltaTime drives the fade.</summary>
        public static float DebugFixedDt;

        /// <summary>
        /// Read once from the process command line: when the "-settingsdepth0" argument is present,
        /// OnGUI uses GUI.depth 0 instead of TopDepth.
        /// </summary>
        public static bool DebugDepth0 = Array.IndexOf(Environment.GetCommandLineArgs(), "-settingsdepth0") >= 0;

        private static readonly Color Ink = new Color32(28, 40, 64, 255);
        private static readonly Color Dim = new Color32(96, 110, 136, 255);
        private static readonly Color Gold = new Color(0.99f, 0.74f, 0.24f);
        private static readonly string[] Tabs = { "Graphics", "Sound" };

        /// <summary>
        /// Working copy edited by the controls; it is null before the first Open and again after a
        /// fade-out completes, and OnGUI draws nothing while it is null.
        /// </summary>
        private UserSettings _draft;
        private int _tab;
        private int _openDd = -1;      // row index with its dropdown open
        private int _ddScroll;         // first visible item in that dropdown
        private const int PopupRows = 8;
        private const float PopupItemH = 38f;  // roomier popup rows for the larger type
        private int _drag = -1;        // slider being dragged
        /// <summary>
        /// Both lists are filled in Open and not refreshed while the popup is open, so a device
        /// plugged in later appears only on the next Open.
        /// </summary>
        private string[] _mics = System.Array.Empty<string>();
        private List<UpscalerOption.Mode> _modes = new List<UpscalerOption.Mode>();

        public void Open()
        {
            // Edits go to the clone so Cancel can leave UserSettings.Current untouched; only Save
            // hands it to Commit.
            _draft = UserSettings.Current.Clone();
            _tab = 0;
            _openDd = -1;
            _drag = -1;
            IsOpen = true;
            _mics = Microphone.devices;
            _modes.Clear();
            // Only modes for which UpscalerOption.Available returns true become dropdown items, in
            // this fixed order; BuildRows and Choose both index into this list.
            foreach (var m in new[] { UpscalerOption.Mode.Off, UpscalerOption.Mode.DLSS,
                                      UpscalerOption.Mode.FSR2, UpscalerOption.Mode.STP })
                if (UpscalerOption.Available(m, out _)) _modes.Add(m);
        }

        public void Cancel()
        {
            // Only clears IsOpen; the draft is never committed and is released by Update once the
            // fade ends.
            IsOpen = false;
        }

        private void Save()
        {
            // Commits the draft as it stands, then closes; the draft itself is released later by
            // Update.
            UserSettings.Commit(_draft);
            IsOpen = false;
        }

        private void Update()
        {
            // Example: at 60 fps dt is about 0.0167, so each frame moves alpha by about 0.083 and
            // a full fade takes about 12 frames.
            float dt = DebugFixedDt > 0f ? DebugFixedDt : Time.unscaledDeltaTime;
            _alpha = Mathf.MoveTowards(_alpha, IsOpen ? 1f : 0f, dt / FadeSeconds);
            // Clearing only at alpha zero keeps the rows drawable during the fade-out.
            if (!IsOpen && _alpha <= 0f) _draft = null;
        }

        /// <summary>Readable dropdown label; `ToString` yields "FSR2" for the FSR2 mode.</summary>
        private static string ModeName(UpscalerOption.Mode m) => m switch
        {
            UpscalerOption.Mode.FSR2 => "FSR 2",
            UpscalerOption.Mode.Off => "Off",
            _ => m.ToString(),
        };

        private void OnGUI()
        {
            if (!HudSkin.Ready || _draft == null) return;
            // After a close, drawing continues until alpha is about zero, and the Repaint-only
            // check below keeps the fading popup from consuming clicks or keys.
            if (!IsOpen && _alpha <= 0.001f) return;
            GUI.depth = DebugDepth0 ? 0 : (int)TopDepth;   // DEBUG DEPTHTEST: beneath tooltip/help
            var e = Event.current;
            if (!IsOpen && e.type != UnityEngine.EventType.Repaint) return;  // draws are input-free
            var hstate = HudUi.Begin(Mathf.Clamp01(_alpha));

            // Escape cancels back to the pause menu.
            if (e.type == UnityEngine.EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                // HudUi.End is called before returning so the Begin state taken above is always
                // closed.
                e.Use(); HudUi.End(hstate);
                Cancel(); return;
            }

            HudUi.Dim55(Mathf.Clamp01(_alpha));
            // Example: panelH is 688, so with DesignHeight 900 the panel top y is 450 - 344 = 106.
            float panelH = 58 + 630;
            float x = HudUi.DesignW / 2f;
            float y = HudSkin.DesignHeight / 2f - panelH / 2f;
            HudUi.Panel(new Rect(x - 380, y, 760, panelH));
            HudUi.Outlined(new Rect(x - 380, y + 34, 760, 40), "Settings", 44, true, 3f);

            // Pills.
            float pillW = 150f;
            float pillGap = 14f;
            float pillY = y + 34 + 44 + 14;
            // Centres the pill group: two 150-wide pills with a 14 gap span 314, so pillStart is x
            // - 157.
            float pillStart = x - (Tabs.Length * pillW + (Tabs.Length - 1) * pillGap) / 2f;
            for (int i = 0; i < Tabs.Length; i++)
            {
                var pill = new Rect(pillStart + i * (pillW + pillGap), pillY, pillW, 46f);
                bool on = i == _tab;
                // Hover is suppressed while a dropdown is open so a popup overlapping the pills
                // cannot switch tabs.
                bool hover = pill.Contains(HudUi.Mouse) && _openDd < 0;
                HudUi.Padded(HudSkin.Part(on ? "pill_gold" : "pill_white"), pill,
                    hover && !on ? new Color(1.04f, 1.04f, 1.04f, 1f) : Color.white);
                if (on)
                    HudUi.Outlined(pill, Tabs[i], 22, false, 0f);
                else
                    HudUi.LabelTo(pill, Tabs[i], 22, Ink, false, TextAnchor.MiddleCenter);
                // Switching tab clears _drag because row indexes refer to the other tab's rows.
                if (e.type == UnityEngine.EventType.MouseDown && hover && !on) { _tab = i; _drag = -1; e.Use(); }
            }

            // Well of rows.
            float rowsTop = pillY + 46 + 22;
            const float wellW = 692f;
            float wellH = 408f;
            float wellY = rowsTop;
            HudSkin.Well(HudSkin.Part("well"), new Rect(x - wellW / 2f, wellY, wellW, wellH));
            // Value controls are 230 wide, so colL = x + 96 places their right edge at x + 326, 54
            // inside the panel's right edge at x + 380.
            float colL = x + 380 - 34 - 18 - 230;             // where the value controls sit
            float labelX = x - 380 + 34 + 22;                 // 22 inside the well's borders
            var rows = BuildRows();
            Rect pop = default;
            string[] popItems = null;
            int popCur = -1, popRow = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Rows are 56 apart; row 0 is centred at wellY + 36, row 1 at wellY + 92.
                float cy = wellY + 8 + i * 56 + 28;
                HudUi.LabelTo(new Rect(labelX, cy - 14, 300, 28), r.Label, 20, Ink, true, TextAnchor.MiddleLeft);
                if (r.Kind == 'd')
                {
                    var box = new Rect(colL, cy - 22, 230, 44);
                    bool open = _openDd == i;
                    // The open box still takes hover so clicking it again closes its dropdown,
                    // while other boxes ignore the mouse until it closes.
                    bool hover = box.Contains(HudUi.Mouse) && (_openDd < 0 || open);
                    // Resting field is pure white.
                    HudSkin.Well(HudSkin.Part("well"), box,
                        hover ? new Color(0.97f, 0.97f, 0.99f, 1f) : Color.white);
                    HudUi.LabelTo(new Rect(box.x + 16, box.y, box.width - 50, box.height), r.Text, 19,
                        r.Disabled ? Dim : Ink, true, TextAnchor.MiddleLeft);
                    Chevron(new Vector2(box.xMax - 24, box.center.y), open);
                    if (e.type == UnityEngine.EventType.MouseDown && hover && !r.Disabled)
                    {
                        _openDd = open ? -1 : i;
                        // Scrolls so the current item is the last visible one: with Index 10 and 8
                        // popup rows the list opens at item 3 and shows 3 to 10; indexes below 8
                        // open at 0.
                        _ddScroll = Mathf.Max(0, r.Index - PopupRows + 1);
                        e.Use();
                    }
                    if (open)
                    {
                        // The popup is only recorded here and drawn after the loop so it paints
                        // over the rows beneath it.
                        popItems = r.Items; popCur = r.Index; popRow = i;
                        int shown = Mathf.Min(PopupRows, r.Items.Length);
                        pop = new Rect(box.x, box.yMax + 6, 230, shown * PopupItemH + 12);
                    }
                }
                else if (r.Kind == 't')
                {
                    var tg = new Rect(colL + 230 - 74, cy - 19, 74, 38);
                    bool hover = tg.Contains(HudUi.Mouse) && _openDd < 0;
                    HudUi.Padded(HudSkin.Part(r.On ? "toggle_on" : "toggle_off"), tg,
                        hover ? new Color(1.04f, 1.04f, 1.04f, 1f) : Color.white);
                    // The knob centre sits 20 px inside the right end when on and inside the left
                    // end when off.
                    float kx = r.On ? tg.xMax - 20 : tg.x + 20;
                    var knob = HudSkin.Part("knob");
                    if (knob != null) HudSkin.DrawAt(knob, new Rect(kx - 22, cy - 22, 44, 44));
                    // Toggles pass 0 or 1, and the setters in BuildRows treat anything above 0.5
                    // as on.
                    if (e.type == UnityEngine.EventType.MouseDown && hover) { r.Set(r.On ? 0f : 1f); e.Use(); }
                }
                else  // slider
                {
                    var track = new Rect(colL, cy - 8, 230, 16);
                    var grab = new Rect(colL - 10, cy - 18, 230 + 20, 36);
                    HudUi.Padded(HudSkin.Part("track16"), track, Color.white);
                    // Example: Value 0.5 gives a fill of 115 px; below 14 px no fill is drawn, and
                    // a drawn fill is never narrower than 24 px.
                    float fill = Mathf.Max(0, 230 * r.Value);
                    if (fill >= 14f)
                        HudUi.Padded(HudSkin.Part("fill_pill"),
                            new Rect(colL, cy - 6, Mathf.Max(24, fill), 12), Gold);
                    var knob = HudSkin.Part("knob");
                    if (knob != null) HudSkin.DrawAt(knob, new Rect(colL + fill - 19, cy - 19, 38, 38));
                    HudUi.LabelTo(new Rect(colL - 80, cy - 12, 66, 24),
                        Mathf.RoundToInt(r.Value * 100).ToString() + "%", 15, Dim, false, TextAnchor.MiddleRight);
                    // The grab rect is 10 px wider than the track on each side so the knob can be
                    // picked up at either end.
                    if (e.type == UnityEngine.EventType.MouseDown && grab.Contains(HudUi.Mouse) && _openDd < 0)
                    {
                        _drag = i; e.Use();
                    }
                    if (_drag == i && (e.type == UnityEngine.EventType.MouseDown
                                       || e.type == EventType.MouseDrag))
                    {
                        // Maps the mouse x linearly onto 0..1 across the 230 px track and clamps
                        // beyond its ends: a mouse at colL + 57.5 gives 0.25.
                        r.Set(Mathf.Clamp01((HudUi.Mouse.x - colL) / 230f)); e.Use();
                    }
                }
            }
            // A MouseUp anywhere ends the drag, even outside the track or the panel.
            if (e.type == UnityEngine.EventType.MouseUp) _drag = -1;

            // Open dropdown (drawn last, on top). Scrollable: the wheel steps through
            // the list, which opens scrolled to show the current selection.
            if (popItems != null)
            {
                int shown = Mathf.Min(PopupRows, popItems.Length);
                // Example: 12 items with 8 shown give maxScroll 4.
                int maxScroll = Mathf.Max(0, popItems.Length - shown);
                if (e.type == EventType.ScrollWheel && pop.Contains(HudUi.Mouse))
                {
                    // Each wheel event moves one item whatever its size; a positive delta.y
                    // scrolls forward.
                    _ddScroll = Mathf.Clamp(_ddScroll + (e.delta.y > 0 ? 1 : -1), 0, maxScroll);
                    e.Use();
                }
                // Re-clamped on every event so idx = i + _ddScroll always stays inside popItems.
                _ddScroll = Mathf.Clamp(_ddScroll, 0, maxScroll);
                HudUi.Padded(HudSkin.Part("panel_s"), pop, Color.white);
                for (int i = 0; i < shown; i++)
                {
                    int idx = i + _ddScroll;
                    var item = new Rect(pop.x + 6, pop.y + 6 + i * PopupItemH, pop.width - 12, PopupItemH);
                    bool hover = item.Contains(HudUi.Mouse);
                    bool current = idx == popCur;
                    // Translucent gold selection wash (not a solid pill) so the text
                    // stays legible on it.
                    if (current || hover)
                    {
                        Color wash = Gold; wash.a = current ? 0.55f : 0.22f;
                        HudUi.Padded(HudSkin.Part("fill_pill"),
                            new Rect(item.x + 2, item.y + 3, item.width - 4, item.height - 6), wash);
                    }
                    HudUi.LabelTo(new Rect(item.x + 14, item.y, item.width - 20, item.height), popItems[idx],
                        18, Ink, current, TextAnchor.MiddleLeft);
                    if (e.type == UnityEngine.EventType.MouseDown && hover)
                    {
                        Choose(popRow, idx); _openDd = -1; e.Use();
                    }
                }
                // Shown only when the list is longer than 8, e.g. "5-12 of 12" at maxScroll 4.
                if (maxScroll > 0)
                    HudUi.LabelTo(new Rect(pop.x, pop.yMax - 2, pop.width, 16),
                        (_ddScroll + 1) + "-" + (_ddScroll + shown) + " of " + popItems.Length,
                        12, Dim, false, TextAnchor.MiddleCenter);
                // Runs after the item loop and the row loop, whose e.Use turns the event into
                // Used, so a click on an item or on the open box is not also counted here; a click
                // elsewhere closes without choosing.
                if (e.type == UnityEngine.EventType.MouseDown && !pop.Contains(HudUi.Mouse))
                {
                    _openDd = -1; e.Use();
                }
            }

            // Save / Cancel.
            float saveY = y + panelH - 34 - 58;
            bool saveClicked = false, cancelClicked = false;
            var saveR = new Rect(x - 12 - 190, saveY, 190, 58);
            var cancelR = new Rect(x + 12, saveY, 190, 58);
            // While a dropdown is open Save and Cancel cannot fire, so a click meant to close the
            // popup cannot also commit or discard.
            if (_openDd >= 0)
            {
                // While a dropdown is open: plain art only, no hover or clicks.
                HudUi.Padded(HudSkin.Part("pill_gold"), saveR, Color.white);
                HudUi.Outlined(saveR, "Save", 26, false, 0f);
                HudUi.Padded(HudSkin.Part("pill_white"), cancelR, Color.white);
                HudUi.LabelTo(cancelR, "Cancel", 26, Ink, false, TextAnchor.MiddleCenter);
            }
            else
            {
                saveClicked = HudUi.Pill(saveR, "Save", HudUi.Kind.Gold);
                cancelClicked = HudUi.Pill(cancelR, "Cancel", HudUi.Kind.White);
            }
            // Save or Cancel runs only after HudUi.End, so the GUI state is closed before IsOpen
            // changes.
            HudUi.End(hstate);
            if (saveClicked) Save();
            else if (cancelClicked) Cancel();
        }

        /// <summary>Small up/down chevron made of two rotated round4 strokes.</summary>
        private static void Chevron(Vector2 c, bool up)
        {
            var round = HudSkin.Part("round4");
            if (round == null) return;
            // Each stroke resets to the saved matrix before rotating so the two rotations do not
            // stack; the matrix is restored at the end.
            var saved = GUI.matrix;
            Color chev = Dim;
            foreach (float s in new[] { -1f, 1f })
            {
                GUI.matrix = saved;
                // The strokes sit 3.6 px left and right of c and tilt by plus or minus 40 degrees;
                // up flips both signs to turn the V over.
                GUIUtility.RotateAroundPivot((up ? -s : s) * 40f,
                    new Vector2(c.x + s * 3.6f, c.y));
                HudSkin.Nine(round, new Rect(c.x + s * 3.6f - 5.5f, c.y - 1.3f, 11, 2.6f),
                    1.2f, 1.2f, chev);
            }
            GUI.matrix = saved;
        }

        /// <summary>
        /// Per-event description of one control: dropdown rows carry Items and Index and leave
        /// Setter null because Choose applies them, while toggle and slider rows write through
        /// Setter.
        /// </summary>
        private sealed class Row
        {
            public string Label;
            public string Text;
            public char Kind;            // 'd' dropdown, 't' toggle, 's' slider
            public string[] Items;
            public int Index;
            public bool On;
            public bool Disabled;
            public float Value;
            public Action<float> Setter;
            public void Set(float v) => Setter(v);
        }

        /// <summary>
        /// Rows are rebuilt on every call from _draft, and the setter lambdas capture d so edits
        /// land in the draft; Choose relies on this order (Graphics: display 0, resolution 1,
        /// shader 2, upscaling 3; Sound: microphone 2).
        /// </summary>
        private List<Row> BuildRows()
        {
            var rows = new List<Row>();
            UserSettings d = _draft;
            if (_tab == 0)
            {
                string[] dm = { "Full screen", "Windowed" };
                // DisplayMode is clamped to 0..1 only for display, so an out-of-range stored value
                // shows as one of the two items.
                rows.Add(new Row { Label = "Display mode", Kind = 'd', Items = dm,
                    Index = Mathf.Clamp(d.DisplayMode, 0, 1), Text = dm[Mathf.Clamp(d.DisplayMode, 0, 1)] });
                var native = WindowMode.Native;
                string nativeLabel = $"Native ({native.x} x {native.y})";
                var resList = new List<string> { nativeLabel };
                int curRes = 0;
                foreach (var r in WindowMode.Resolutions())
                {
                    // The native size is skipped because item 0 already stands for it; curRes
                    // stays 0 when ResX and ResY match no listed size.
                    if (r.x == native.x && r.y == native.y) continue;
                    resList.Add($"{r.x} x {r.y}");
                    if (d.ResX == r.x && d.ResY == r.y) curRes = resList.Count - 1;
                    // Res 0,0 means native, so an uncommon native resolution that's
                    // selected resolves to nativeLabel at index 0.
                }
                rows.Add(new Row { Label = "Resolution", Kind = 'd', Items = resList.ToArray(),
                    Index = curRes, Text = resList[curRes] });
                string[] sq = { "Normal", "Low" };
                rows.Add(new Row { Label = "Shader quality", Kind = 'd', Items = sq, Index = d.ShaderQuality, Text = sq[d.ShaderQuality] });
                var ups = new string[_modes.Count];
                int curUp = 0;
                for (int i = 0; i < _modes.Count; i++)
                {
                    ups[i] = ModeName(_modes[i]);
                    // A stored upscaler that is not among the available modes shows as the first
                    // item.
                    if ((int)_modes[i] == d.Upscaler) curUp = i;
                }
                rows.Add(new Row { Label = "Upscaling", Kind = 'd', Items = ups, Index = curUp,
                    Text = ups.Length > 0 ? ups[curUp] : "Off" });
                rows.Add(new Row { Label = "Anti-aliasing", Kind = 't', On = d.AntiAliasing,
                    Setter = v => d.AntiAliasing = v > 0.5f });
                rows.Add(new Row { Label = "Show FPS", Kind = 't', On = d.ShowFps,
                    Setter = v => d.ShowFps = v > 0.5f });
                rows.Add(new Row { Label = "Problem icons", Kind = 't', On = d.ProblemIcons,
                    Setter = v => d.ProblemIcons = v > 0.5f });
            }
            else
            {
                rows.Add(new Row { Label = "Sound effects", Kind = 's', Value = d.SfxVolume, Setter = v => d.SfxVolume = v });
                rows.Add(new Row { Label = "Music", Kind = 's', Value = d.MusicVolume, Setter = v => d.MusicVolume = v });
                var micItems = new string[_mics.Length + 1];
                micItems[0] = "Default microphone";
                int curMic = 0;
                for (int i = 0; i < _mics.Length; i++)
                {
                    micItems[i + 1] = _mics[i];
                    // An empty or unmatched stored name keeps curMic at 0, the default entry.
                    if (_mics[i] == d.Microphone) curMic = i + 1;
                }
                rows.Add(new Row { Label = "Microphone", Kind = 'd', Items = micItems, Index = curMic,
                    Text = _mics.Length == 0 ? "No microphone found" : micItems[curMic], Disabled = _mics.Length == 0 });
                rows.Add(new Row { Label = "Microphone volume", Kind = 's', Value = d.MicVolume, Setter = v => d.MicVolume = v });
            }
            return rows;
        }

        private void Choose(int row, int item)
        {
            // Item indexes map straight to DisplayMode here and to ShaderQuality below.
            if (_tab == 0 && row == 0) { _draft.DisplayMode = item; return; }
            if (_tab == 0 && row == 1)
            {
                // Item 0 is the native entry and is stored as 0 x 0.
                if (item == 0) { _draft.ResX = 0; _draft.ResY = 0; return; }
                var native = WindowMode.Native;
                var list = new List<Vector2Int>();
                // Rebuilds the same native-filtered list as BuildRows so item - 1 names the size
                // that was shown; the bounds check ignores an item beyond the current list.
                foreach (var r in WindowMode.Resolutions())
                    if (r.x != native.x || r.y != native.y) list.Add(r);
                if (item - 1 < list.Count) { _draft.ResX = list[item - 1].x; _draft.ResY = list[item - 1].y; }
                return;
            }
            if (_tab == 0 && row == 2) { _draft.ShaderQuality = item; return; }
            // Stores the enum value of the chosen mode, not the item index.
            if (_tab == 0 && row == 3 && item < _modes.Count) { _draft.Upscaler = (int)_modes[item]; return; }
            // Item 0 stores an empty name for the default microphone; other items index _mics
            // shifted by one.
            if (_tab == 1 && row == 2) { _draft.Microphone = item == 0 ? "" : _mics[item - 1]; return; }
        }
    }
}
