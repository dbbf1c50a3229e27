/*
 * Draws an on-screen frame-rate panel and handles debug hotkeys. F1 shows or hides the panel, F2
 * cycles the upscaler, and F3 switches between vsync and an uncapped frame rate.
 */
using UnityEngine;

public sealed class DebugOverlay : MonoBehaviour
{
    /// <summary>
    /// Shown is static, so every instance and any other code share one visibility flag; _show only
    /// wraps it.
    /// </summary>
    public static bool Shown = false;
    bool _show { get => Shown; set => Shown = value; }
    float _timer, _fps;
    int _frames;
    GUIStyle _style;

    void Update()
    {
        _frames++;
        _timer += Time.unscaledDeltaTime;
        // FPS is counted over half-second windows. For example, 30 frames in 0.5 s gives 60 fps.
        if (_timer >= 0.5f)
        {
            _fps = _frames / _timer;
            _frames = 0;
            _timer = 0;
        }
        float ms = Time.unscaledDeltaTime * 1000f;
        // The -1 start value makes the first frame seed the average; after that each frame moves
        // it 5% toward the new frame time.
        _smoothed = _smoothed < 0 ? ms : Mathf.Lerp(_smoothed, ms, 0.05f);

        if (Input.GetKeyDown(KeyCode.F1)) _show = !_show;
        if (Input.GetKeyDown(KeyCode.F2)) UpscalerOption.Cycle();
        if (Input.GetKeyDown(KeyCode.F3)) ToggleCap();
    }

    // To see what the renderer can really do, disable vsync and uncap
    // (Application.targetFrameRate is ignored while vsync is on).
    static bool _uncapped;

    static void ToggleCap()
    {
        _uncapped = !_uncapped;
        // The first press always uncaps, because _uncapped starts false whatever the vsync setting
        // is at startup.
        QualitySettings.vSyncCount = _uncapped ? 0 : 1;
        Application.targetFrameRate = _uncapped ? -1 : 60;
    }

    float _smoothed = -1f;

    void OnGUI()
    {
        if (!_show) return;
        // The style is built lazily here because GUI.skin can only be read inside OnGUI.
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, wordWrap = true };
            CitySim.UiTheme.SetAll(_style, Color.white);
        }
        string cap = QualitySettings.vSyncCount > 0 ? "vsync " + Screen.currentResolution.refreshRateRatio.value.ToString("0") + " Hz"
                   : Application.targetFrameRate > 0 ? "target " + Application.targetFrameRate : "uncapped";
        string s = $"<b>{_fps:0} fps</b>  {_smoothed:0.0} ms   {Screen.width}x{Screen.height}\n"
                  + $"{SystemInfo.graphicsDeviceName}  ({SystemInfo.graphicsDeviceType})\n"
                  + $"Upscaler [F2]: {UpscalerOption.Status}\nCap [F3]: {cap}   F1 hides this";
        // A 440×84 panel placed 8 px from the right edge and 80 px from the top.
        var r = new Rect(Screen.width - 440 - 8, 80, 440, 84);
        GUI.color = new Color(0, 0, 0, 0.55f);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(r.x + 6, r.y + 2, r.width - 12, r.height - 4), s, _style);
    }
}
