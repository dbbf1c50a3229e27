using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace CitySim {

    /// <summary>
    /// Switches the standalone build between fullscreen and windowed display
    /// (Alt+Enter or Shift+Enter), and lists the resolutions the settings menu's
    /// resolution box offers.
    /// </summary>
    public sealed class WindowMode : MonoBehaviour {

        [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        private const uint SWP_NOSIZE = 0x0001, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;

        private static int _nativeW, _nativeH;
        private static WindowMode Instance;

        /// <summary>
        /// The monitor's own resolution, measured once and then read back.
        /// </summary>
        public static Vector2Int Native {
            get { MeasureNative(); return new Vector2Int(_nativeW, _nativeH); }
        }

        private void Awake() { Instance = this; MeasureNative(); }

        private static void MeasureNative() {
            // A positive width marks the size as measured. It is read once per run, and a monitor
            // change after that is not seen.
            if (_nativeW > 0) return;
            _nativeW = Display.main.systemWidth;
            _nativeH = Display.main.systemHeight;
            if (_nativeW <= 0 || _nativeH <= 0) {
                // Last resort; only reached if systemWidth is ever 0 or negative.
                var r = Screen.currentResolution;
                _nativeW = r.width; _nativeH = r.height;
            }
        }

        private void Start() {
            // With -uishot on the command line, the saved display setting is not applied at start.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-uishot") >= 0) return;
            ApplyDisplay();
        }

        private void Update() {
            bool enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (enter && (alt || shift)) {
                // Any value other than 0 becomes 0, so an unexpected saved value lands on
                // fullscreen. The new mode is saved before it is applied.
                UserSettings.Current.DisplayMode = UserSettings.Current.DisplayMode == 0 ? 1 : 0;
                UserSettings.Current.Save();
                ApplyDisplay();
            }
        }

        /// <summary>The size the game should draw at in fullscreen: the chosen resolution,
        /// or the screen itself when the choice no longer exists (a second monitor went away).</summary>
        public static Vector2Int FullScreenSize() {
            MeasureNative();
            var u = UserSettings.Current;
            // An unset, negative or larger-than-monitor choice falls back to the native size.
            if (u.ResX > 0 && u.ResY > 0 && u.ResX <= _nativeW && u.ResY <= _nativeH)
                return new Vector2Int(u.ResX, u.ResY);
            return new Vector2Int(_nativeW, _nativeH);
        }

        public static void ApplyDisplay() {
            MeasureNative();
            var u = UserSettings.Current;
            var size = FullScreenSize();

            // Windowed: three quarters of the chosen size, rounded down to even
            // dimensions, then centred once Unity has applied it.
            if (u.DisplayMode == 1) {
                // Clearing the low bit keeps both sides even. For a 1600x900 choice, 1200x675
                // becomes 1200x674.
                int w = Mathf.RoundToInt(size.x * 0.75f) & ~1, h = Mathf.RoundToInt(size.y * 0.75f) & ~1;
                Screen.SetResolution(w, h, FullScreenMode.Windowed);
                // Instance is only set in Awake. Before that, the window changes size but is not
                // moved.
                if (Instance != null) Instance.StartCoroutine(Instance.CentreSoon(w, h));
                return;
            }

            // Fullscreen: a borderless fullscreen window at the native size,
            // exclusive fullscreen for any smaller resolution.
            bool native = size.x == _nativeW && size.y == _nativeH;
            Screen.SetResolution(size.x, size.y,
                native ? FullScreenMode.FullScreenWindow : FullScreenMode.ExclusiveFullScreen);
        }

        private IEnumerator CentreSoon(int w, int h) {
            yield return null; // let Unity apply the resolution first
            yield return null;
            Centre(w, h);
        }

        /// <summary>
        /// Moves the active window to the middle of the primary monitor,
        /// keeping its current size.
        /// </summary>
        private static void Centre(int w, int h) {
            var hwnd = GetActiveWindow();
            if (hwnd == IntPtr.Zero) return;
            if (!GetWindowRect(hwnd, out var r)) return;
            // The outer rectangle includes the border and title bar, so the whole frame is
            // centred. With a 1920x1080 monitor and a 1456x849 frame, the corner goes to 232,115.
            int outerW = r.Right - r.Left, outerH = r.Bottom - r.Top;
            SetWindowPos(hwnd, IntPtr.Zero,
                (_nativeW - outerW) / 2, (_nativeH - outerH) / 2, 0, 0,
                SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        }

        /// <summary>
        /// The modes Unity reports from 1024x576 up, plus common 16:9 and 16:10
        /// sizes, none larger than the monitor, and the native size itself;
        /// largest first.
        /// </summary>
        public static List<Vector2Int> Resolutions() {
            MeasureNative();
            var list = new List<Vector2Int>();
            var seen = new HashSet<long>();
            Action<int, int> add = (w, h) => {
                // Height takes the low 20 bits and width the bits above, so every pair under about
                // a million pixels a side gets its own key. For example, 1920x1080 becomes 1920 *
                // 2^20 + 1080.
                long k = (long)w << 20 | (long)h;
                // Repeats keep their first occurrence, so a size Unity already reports is not
                // listed again from the common sizes.
                if (w < 1024 || h < 576 || w > _nativeW || h > _nativeH || !seen.Add(k)) return;
                list.Add(new Vector2Int(w, h));
            };

            foreach (var r in Screen.resolutions) add(r.width, r.height);
            foreach (var c in new[] {
                new Vector2Int(1280, 720), new Vector2Int(1366, 768), new Vector2Int(1600, 900),
                new Vector2Int(1920, 1080), new Vector2Int(2560, 1440), new Vector2Int(3200, 1800),
                new Vector2Int(3840, 2160), new Vector2Int(1280, 800), new Vector2Int(1440, 900),
                new Vector2Int(1680, 1050), new Vector2Int(1920, 1200), new Vector2Int(2560, 1600) })
                add(c.x, c.y);
            // The native size bypasses the filter above, so it is listed even when smaller than
            // 1024x576.
            if (seen.Add((long)_nativeW << 20 | (long)_nativeH))
                list.Add(new Vector2Int(_nativeW, _nativeH));

            // Width descending, then height descending, so 1920x1200 comes before 1920x1080.
            list.Sort((a, b) => b.x == a.x ? b.y.CompareTo(a.y) : b.x.CompareTo(a.x));
            return list;
        }
    }
}
