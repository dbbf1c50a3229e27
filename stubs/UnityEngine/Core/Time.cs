// A stand-in for the Unity engine's API (UnityEngine.Time): a simulated clock that advances by a fixed step each
// frame (1 / Application.targetFrameRate, or 1/60 s when no rate is set), so runs are repeatable. While a web request
// is in flight, a frame lasts at least that step of real time, so the clock never runs ahead of a real transfer.
namespace UnityEngine
{
    public static class Time
    {
        internal static double _time, _unscaledTime;
        static float _delta, _unscaledDelta;
        static int _frameCount;

        public static float deltaTime { get { return _delta; } }
        public static float unscaledDeltaTime { get { return _unscaledDelta; } }
        public static float time { get { return (float)_time; } }
        public static float unscaledTime { get { return (float)_unscaledTime; } }
        public static float realtimeSinceStartup { get { return (float)_unscaledTime; } }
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
        }

        internal static void Reset()
        {
            _time = _unscaledTime = 0;
            _delta = _unscaledDelta = 0f;
            _frameCount = 0;
            timeScale = 1f;
        }
    }
}
