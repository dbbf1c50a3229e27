// A stand-in for the Unity engine's API (UnityEngine.Input, KeyCode with Unity's numbers). No keyboard or mouse
// here: an input script named with -input feeds them, and the IMGUI events the same presses make.
//
// Input script: one action a line, "<when> <action> [arguments]"; blank lines and lines starting with # are skipped.
//   <when>    a frame number (120) or seconds of unscaled time (2.5s); actions run in file order once due.
//   key K              press key K (a KeyCode name: Space, Return, A, Alpha1, Escape, ...), released the next frame
//   keydown K / keyup K
//   text WORDS         typed characters (the rest of the line) for the focused GUI.TextField
//   move X Y           the mouse to X,Y screen pixels from the top-left corner (a drag while a button is held)
//   click X Y [B]      move, press button B (0 left, the default; 1 right; 2 middle), released the next frame
//   mousedown X Y [B] / mouseup X Y [B]
//   scroll N           the wheel, N notches away from the user (negative: towards)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10, JoystickButton11,
        JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17,
        JoystickButton18, JoystickButton19
    }

    public static class Input
    {
        sealed class Action { public int Frame = -1; public double At; public string Verb; public string[] Args; public string Rest; }

        static readonly List<Action> _script = new List<Action>();
        static int _next;
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>(), _up = new HashSet<KeyCode>();
        static readonly List<KeyCode> _releaseNext = new List<KeyCode>();
        static readonly List<Event> _events = new List<Event>();
        static Vector2 _mouse, _mouseDelta;
        static float _scroll;

        /// <summary>Bottom-left origin, as Unity reports it.</summary>
        public static Vector3 mousePosition { get { return new Vector3(_mouse.x, Screen.height - _mouse.y, 0f); } }
        public static bool anyKeyDown { get { return _down.Count > 0; } }

        public static bool GetKey(KeyCode key) { return _held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return _down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return _up.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        /// <summary>The mouse axes with Unity's default sensitivity (0.1 per pixel, 0.1 per wheel notch).</summary>
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return _mouseDelta.x * 0.1f;
                case "Mouse Y": return -_mouseDelta.y * 0.1f;
                case "Mouse ScrollWheel": return _scroll * 0.1f;
                default: return 0f;
            }
        }

        public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }

        internal static void Reset(string scriptPath)
        {
            _script.Clear();
            _next = 0;
            _held.Clear(); _down.Clear(); _up.Clear(); _releaseNext.Clear(); _events.Clear();
            _mouse = _mouseDelta = Vector2.zero;
            _scroll = 0f;
            if (scriptPath == null) return;
            foreach (var raw in File.ReadAllLines(scriptPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) throw new FormatException("Input script: no action in \"" + line + "\"");
                var a = new Action { Verb = parts[1], Rest = parts.Length > 2 ? parts[2] : "" };
                a.Args = a.Rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts[0].EndsWith("s")) a.At = double.Parse(parts[0].TrimEnd('s'), CultureInfo.InvariantCulture);
                else a.Frame = int.Parse(parts[0], CultureInfo.InvariantCulture);
                _script.Add(a);
            }
        }

        /// <summary>Start of a frame: last frame's one-frame presses are released, then the due actions run.</summary>
        internal static void BeginFrame()
        {
            _down.Clear(); _up.Clear(); _events.Clear();
            _scroll = 0f;
            Vector2 before = _mouse;
            foreach (var k in _releaseNext) Release(k);
            _releaseNext.Clear();
            while (_next < _script.Count && Due(_script[_next])) Apply(_script[_next++]);
            _mouseDelta = _mouse - before;
        }

        internal static List<Event> TakeEvents()
        {
            var list = new List<Event>(_events);
            _events.Clear();
            return list;
        }

        static bool Due(Action a)
        {
            return a.Frame >= 0 ? Time.frameCount >= a.Frame : Time._unscaledTime >= a.At - 1e-6;
        }

        static void Apply(Action a)
        {
            switch (a.Verb)
            {
                case "key": Press(Key(a.Args[0])); _releaseNext.Add(Key(a.Args[0])); break;
                case "keydown": Press(Key(a.Args[0])); break;
                case "keyup": Release(Key(a.Args[0])); break;
                case "text":
                    foreach (char c in a.Rest) _events.Add(Event.Make(EventType.KeyDown, c));
                    break;
                case "move": MoveTo(a.Args); break;
                case "click":
                    MoveTo(a.Args);
                    Press(Button(a.Args));
                    _releaseNext.Add(Button(a.Args));
                    break;
                case "mousedown": MoveTo(a.Args); Press(Button(a.Args)); break;
                case "mouseup": MoveTo(a.Args); Release(Button(a.Args)); break;
                case "scroll":
                    float n = float.Parse(a.Args[0], CultureInfo.InvariantCulture);
                    _scroll += n;
                    var e = Event.Make(EventType.ScrollWheel);
                    e.delta = new Vector2(0f, -3f * n);
                    _events.Add(e);
                    break;
                default: throw new FormatException("Input script: unknown action " + a.Verb);
            }
        }

        static KeyCode Key(string name) { return (KeyCode)Enum.Parse(typeof(KeyCode), name, true); }

        static KeyCode Button(string[] args)
        {
            return KeyCode.Mouse0 + (args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : 0);
        }

        static void MoveTo(string[] args)
        {
            var to = new Vector2(float.Parse(args[0], CultureInfo.InvariantCulture), float.Parse(args[1], CultureInfo.InvariantCulture));
            var delta = to - _mouse;
            _mouse = to;
            int held = HeldButton();
            if (held < 0 || delta == Vector2.zero) return;
            var e = Event.Make(EventType.MouseDrag);
            e.button = held;
            e.delta = delta;
            _events.Add(e);
        }

        static int HeldButton()
        {
            for (int b = 0; b < 3; b++) if (_held.Contains(KeyCode.Mouse0 + b)) return b;
            return -1;
        }

        static void Press(KeyCode k)
        {
            if (!_held.Add(k)) return;
            _down.Add(k);
            _events.Add(Mouse(k) ? Event.Make(EventType.MouseDown, '\0', k - KeyCode.Mouse0) : Event.Make(EventType.KeyDown, '\0', 0, k));
        }

        static void Release(KeyCode k)
        {
            if (!_held.Remove(k)) return;
            _up.Add(k);
            _events.Add(Mouse(k) ? Event.Make(EventType.MouseUp, '\0', k - KeyCode.Mouse0) : Event.Make(EventType.KeyUp, '\0', 0, k));
        }

        static bool Mouse(KeyCode k) { return k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6; }

        internal static Vector2 MouseGui { get { return _mouse; } }
    }
}
