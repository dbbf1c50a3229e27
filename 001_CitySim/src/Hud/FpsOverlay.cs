using UnityEngine;

namespace CitySim.Hud
{
    // The fps reading lives in the top-right of the screen. No background box, so the
    // figure floats over the city, and a dark outline (the text redrawn at a few offsets
    // behind it) keeps it legible over a bright scene.
    // Gated by the "Show FPS" setting; when off, OnGUI doesn't draw.
    public sealed class FpsOverlay : MonoBehaviour
    {
        private float _acc;
        private int _frames;
        private float _fps;
        private GUIStyle _style;

        private void Update()
        {
            // Unscaled time keeps the reading true when the game is paused or time is sped up.
            _acc += Time.unscaledDeltaTime;
            _frames++;
            if (_acc >= 0.5f)
            {
                // Averages over about half a second, e.g. 30 frames in 0.5 s gives 60.
                _fps = _frames / _acc;
                _acc = 0f;
                _frames = 0;
            }
        }

        private void OnGUI()
        {
            if (!UserSettings.Current.ShowFps) return;

            if (_style == null)
            {
                var tmf = Resources.Load<Font>("UI/Fonts/Roboto-Medium");
                _style = new GUIStyle(GUI.skin.label)
                {
                    font = tmf,
                    fontSize = 22,
                    alignment = TextAnchor.UpperRight,
                    clipping = TextClipping.Overflow,
                    wordWrap = false,
                };
            }
            GUI.depth = -100;

            // Sizes scale from a 900-pixel-high screen; at 1800 high everything doubles.
            var uiScale = Screen.height / 900f;
            var text = Mathf.RoundToInt(_fps) + " FPS";
            var r = new Rect(Screen.width - 220f * uiScale - 14f * uiScale, 10f * uiScale, 220f * uiScale, 34f * uiScale);
            // A per-frame copy, so the scaled font size and colours never touch the cached style.
            var s = new GUIStyle(_style) { fontSize = Mathf.RoundToInt(22f * uiScale) };

            // The outline: the same text redrawn at eight even angles in a dark colour,
            // then the white text on top.
            {
                UiTheme.SetAll(s, new Color(0f, 0f, 0f, 0.8f));
                // At least one pixel, so the outline never shrinks away on short screens.
                var o = Mathf.Max(1f, 1.3f * uiScale);
                for (var k = 0; k < 8; k++)
                {
                    var a = k * (Mathf.PI / 4f);
                    GUI.Label(new Rect(r.x + Mathf.Cos(a) * o, r.y + Mathf.Sin(a) * o, r.width, r.height), text, s);
                }
                UiTheme.SetAll(s, new Color(1f, 1f, 1f, 0.8f));
                GUI.Label(r, text, s);
            }
        }
    }
}
