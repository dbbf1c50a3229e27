using System.Collections;
using System.IO;
using UnityEngine;
using CitySim.Hud;

namespace CitySim
{
    /// <summary>Boots when the -uishot argument is given: waits for UiFrameMock
    /// to exist, holds a few frames, renders, and exits. Never touched in normal
    /// runs.</summary>
    public static class UiShotCapture
    {
        /// <summary>
        /// This runs once after the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string path = null;
            var args = System.Environment.GetCommandLineArgs();
            // The flag needs a value after it; if it is repeated, the last one wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-uishot") path = args[i + 1];
            if (path == null) return;
            Debug.Log("UiShotCapture armed for " + path);
            // A fixed 30 fps keeps frame-based waits predictable.
            QualitySettings.vSyncCount = 0; Application.targetFrameRate = 30;
            var go = new GameObject("UiShotCapture");
            // DontDestroyOnLoad keeps the runner alive across scene changes.
            Object.DontDestroyOnLoad(go);
            var runner = go.AddComponent<Runner>();
            runner.Path = path;
        }

        sealed class Runner : MonoBehaviour
        {
            public string Path;
            IEnumerator Start()
            {
                float t0 = Time.realtimeSinceStartup;
                // Let the preview scene settle before the first look at the mock.
                yield return new WaitForSeconds(5f);
                // The 60 s cap is measured in real time, but WaitForSeconds follows
                // Time.timeScale.
                while (Time.realtimeSinceStartup - t0 < 60f && FindFirstObjectByType<CitySim.UiMock.UiFrameMock>() == null)
                    yield return new WaitForSeconds(2f);
                Debug.Log("UiShotCapture: frame mock " + (FindFirstObjectByType<CitySim.UiMock.UiFrameMock>() != null ? "found" : "not found, capturing anyway") + " at " + (Time.realtimeSinceStartup - t0).ToString("0") + " s, frame " + Time.frameCount);
                // The request lives in a file next to the data folder. Content:
                // empty = frame captions only, "settings" = also wait for the
                // settings panel to open and settle.
                string mode = "";
                try
                {
                    string reqPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "uipreview.txt"));
                    // Trim tolerates a trailing newline; read errors leave mode empty.
                    if (System.IO.File.Exists(reqPath)) mode = System.IO.File.ReadAllText(reqPath).Trim();
                }
                catch (System.Exception) { }
                // The match is exact and case-sensitive.
                bool waitSettings = mode == "settings";
                HudSettings settings = FindFirstObjectByType<HudSettings>();
                // Looks for the panel every 2 s, then waits per frame while it fades in; both stop
                // 1500 s after start.
                while (waitSettings && settings == null && Time.realtimeSinceStartup - t0 < 1500f) { yield return new WaitForSeconds(2f); settings = FindFirstObjectByType<HudSettings>(); }
                while (waitSettings && settings != null && (!settings.IsOpen || settings.Alpha < 0.99f) && Time.realtimeSinceStartup - t0 < 1500f) yield return null;
                yield return new WaitForSeconds(6f);
                for (int i = 0; i < 5; i++) yield return null;
                // Capturing at end of frame ensures the UI has rendered.
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path);
                // Give the screenshot time to land before quitting.
                for (int i = 0; i < 10; i++) yield return null;
                // The log records whether the file exists yet.
                Debug.Log("UiShotCapture saved " + Path + " exists=" + File.Exists(Path));
                // Application.Quit has no effect inside the Editor.
                Application.Quit();
            }
        }
    }
}
