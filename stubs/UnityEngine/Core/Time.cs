// A stand-in for the Unity engine's API (UnityEngine.Time): a simulated clock that advances by a fixed step each
// frame (1 / Application.targetFrameRate, or 1/60 s when no rate is set), so runs are repeatable. While a web request
// is in flight, a frame lasts at least that step of real time, so the clock never runs ahead of a real transfer.
// realtimeSinceStartup goes with it, but while the frame rate is uncapped (no vSync, no target rate) the player runs
// frames as fast as it can, and then it moves by no more than the real time a frame took, as the engine's does.
namespace UnityEngine
{
    public static class Time
    {
        internal static double _time, _unscaledTime, _realtime;
        static readonly System.Diagnostics.Stopwatch _wall = System.Diagnostics.Stopwatch.StartNew();
        static float _delta, _unscaledDelta;
        static int _frameCount;

        public static float deltaTime { get { return _delta; } }
        public static float unscaledDeltaTime { get { return _unscaledDelta; } }
        public static float time { get { return (float)_time; } }
        public static float unscaledTime { get { return (float)_unscaledTime; } }
        public static float realtimeSinceStartup { get { return (float)_realtime; } }
        public static int frameCount { get { return _frameCount; } }
        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame()
        {
            _unscaledDelta = Application.targetFrameRate > 0 ? 1f / Application.targetFrameRate : 1f / 60f;
            if (Networking.UnityWebRequest.InFlight > 0) System.Threading.Thread.Sleep((int)(_unscaledDelta * 1000f));
            _delta = _unscaledDelta * timeScale;
            _frameCount++;
            _time += _delta;
            _unscaledTime += _unscaledDelta;
            bool uncapped = QualitySettings.vSyncCount == 0 && Application.targetFrameRate <= 0;
            _realtime += uncapped ? System.Math.Min(_unscaledDelta, _wall.Elapsed.TotalSeconds) : _unscaledDelta;
            _wall.Restart();
        }

        internal static void Reset()
        {
            _time = _unscaledTime = _realtime = 0;
            _wall.Restart();
            _delta = _unscaledDelta = 0f;
            _frameCount = 0;
            timeScale = 1f;
        }
    }
}
