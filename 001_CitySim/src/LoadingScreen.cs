/*
 * Shows a full-screen fade overlay with a logo, progress bar and status text while loading. Show
 * starts a fade in and Finish requests a fade out. Update moves the phase from Hidden through
 * FadingIn and Holding to FadingOut and back to Hidden, using unscaled time. The fade out is held
 * until the screen has been up for MinimumSeconds. OnGUI draws everything from the current alpha,
 * and the static DrawBar can also be called on its own.
 */
using UnityEngine;

namespace CitySim
{
    public sealed class LoadingScreen : MonoBehaviour
    {
        private enum Phase { Hidden, FadingIn, Holding, FadingOut }

        public float FadeInSeconds = 0.6f;
        public float FadeOutSeconds = 0.8f;
        public float MinimumSeconds = 1.6f;
        public float Progress;
        public string Status = "";
        public bool ShowBar = true;

        private Phase _phase = Phase.Hidden;
        private float _alpha;
        /// <summary>
        /// Seconds since the last Show, counted in unscaled time; this is what enforces
        /// MinimumSeconds.
        /// </summary>
        private float _shown;
        private Texture2D _logo;
        private GUIStyle _status, _small;

        public bool Visible => _phase != Phase.Hidden;
        /// <summary>
        /// True only once the fade out is actually running, not while it still waits for
        /// MinimumSeconds.
        /// </summary>
        public bool FadingOut => _phase == Phase.FadingOut
            && _shown >= MinimumSeconds;
        public float Alpha => _alpha;
        public bool Done => _phase == Phase.Hidden;
        public float ShownSeconds => _shown;
        public bool Opaque => _alpha >= 0.999f && _phase != Phase.Hidden;

        public void Show()
        {
            if (_logo == null)
                _logo = Resources.Load<Texture2D>("UI/splash");
            // A Show during fade in or hold is ignored, so progress and status are not reset. From
            // Hidden or FadingOut it restarts at alpha zero.
            if (_phase == Phase.FadingIn || _phase == Phase.Holding) return;
            _phase = Phase.FadingIn;
            _alpha = 0f;
            _shown = 0f;
            Progress = 0f;
            Status = "";
        }

        public void Finish()
        {
            // Finish during fade in skips the hold and fades out from whatever alpha was reached
            // so far.
            if (_phase != Phase.Hidden) _phase = Phase.FadingOut;
        }

        private void Update()
        {
            if (_phase == Phase.Hidden) return;
            float dt = Time.unscaledDeltaTime;
            _shown += dt;
            switch (_phase)
            {
                case Phase.FadingIn:
                    // MoveTowards steps alpha by dt / FadeInSeconds, so with 0.6 s the screen is
                    // opaque after 0.6 s of frames.
                    _alpha = Mathf.MoveTowards(_alpha, 1f,
                        dt / FadeInSeconds);
                    if (_alpha >= 1f) _phase = Phase.Holding;
                    break;
                case Phase.Holding:
                    _alpha = 1f;
                    break;
                case Phase.FadingOut:
                    // Example: Finish at 0.5 s leaves alpha where it was until 1.6 s have passed.
                    // It then falls to zero over at most 0.8 s.
                    if (_shown < MinimumSeconds) break;
                    _alpha = Mathf.MoveTowards(_alpha, 0f,
                        dt / FadeOutSeconds);
                    if (_alpha <= 0f) _phase = Phase.Hidden;
                    break;
            }
        }

        private void OnGUI()
        {
            if (_phase == Phase.Hidden) return;
            // GUI.skin can only be used inside OnGUI, so the styles are built here on the first
            // call.
            if (_status == null)
            {
                _status = new GUIStyle(GUI.skin.label) { fontSize = 18,
                    alignment = TextAnchor.MiddleCenter };
                _small = new GUIStyle(GUI.skin.label) { fontSize = 13,
                    alignment = TextAnchor.MiddleCenter };
            }
            GUI.depth = -100;
            float w = Screen.width, h = Screen.height;
            GUI.color = new Color(0f, 0f, 0f, _alpha);
            GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);
            if (_logo != null)
            {
                float k = Mathf.Min(w / _logo.width, h / _logo.height);
                float lw = _logo.width * k, lh = _logo.height * k;
                GUI.color = new Color(1f, 1f, 1f, _alpha);
                GUI.DrawTexture(new Rect((w - lw) / 2f, (h - lh) / 2f, lw,
                    lh), _logo, ScaleMode.ScaleToFit);
            }
            if (ShowBar)
                DrawBar(_alpha, Progress, Status, true, _status, _small);
            GUI.color = Color.white;
        }

        public static void DrawBar(float alpha, float progress,
            string status, bool version, GUIStyle statusStyle = null,
            GUIStyle smallStyle = null)
        {
            // Nearly invisible overlays skip all drawing. Styles not passed in are created anew on
            // each call.
            if (alpha <= 0.003f) return;
            if (statusStyle == null)
                statusStyle = new GUIStyle(GUI.skin.label) { fontSize = 18,
                    alignment = TextAnchor.MiddleCenter };
            if (smallStyle == null)
                smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 13,
                    alignment = TextAnchor.MiddleCenter };
            float w = Screen.width, h = Screen.height;
            var saved = GUI.color;
            // The bar is at most 520 px and half the screen wide: 520 px on a 1920 px screen, 400
            // px on an 800 px one. It sits 72 px above the bottom edge.
            float bw = Mathf.Min(520f, w * 0.5f), bh = 8f;
            float bx = (w - bw) / 2f, by = h - 72f;
            GUI.color = new Color(0.11f, 0.15f, 0.22f, 0.85f * alpha);
            GUI.DrawTexture(new Rect(bx - 2, by - 2, bw + 4, bh + 4),
                Texture2D.whiteTexture);
            GUI.color = new Color(0.51f, 0.73f, 1f, alpha);
            GUI.DrawTexture(new Rect(bx, by, bw * Mathf.Clamp01(progress),
                bh), Texture2D.whiteTexture);
            GUI.color = new Color(0.93f, 0.95f, 0.98f, alpha);
            UiTheme.SetAll(statusStyle, GUI.color);
            UiTheme.SetAll(smallStyle, new Color(0.7f, 0.78f, 0.9f, alpha));
            GUI.Label(new Rect(0, by - 36, w, 28), status ?? "",
                statusStyle);
            // The percentage is rounded from the clamped progress, so 0.456 shows as 46 %.
            GUI.Label(new Rect(0, by + 14, w, 22),
                Mathf.RoundToInt(Mathf.Clamp01(progress) * 100f) + " %",
                smallStyle);
            if (version)
            {
                var l = new GUIStyle(smallStyle)
                { alignment = TextAnchor.LowerRight };
                UiTheme.SetAll(l,
                    new Color(0.7f, 0.78f, 0.9f, 0.9f * alpha));
                GUI.Label(new Rect(0, h - 30, w - 18, 22),
                    GameVersion.Label, l);
            }
            GUI.color = saved;
        }
    }
}
