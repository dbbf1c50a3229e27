// A stand-in for the Unity engine's API: Application, Debug (to standard output), Screen, Display and Microphone.
// The player loop (PlayerLoopRunner) sets the paths, platform and screen size from the command line.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Application
    {
        /// <summary>Environment variable that points persistentDataPath at another folder.</summary>
        public const string PersistentDataPathVariable = "CITYSIM_PERSISTENT_DATA_PATH";

        static string _dataPath, _persistent, _version;
        static RuntimePlatform? _platform;
        internal static bool _quit;
        internal static Assembly _game;

        /// <summary>The game's folder (001_CitySim), which stands for the Assets folder: by default the one found from
        /// the working folder or the program's folder upwards.</summary>
        public static string dataPath
        {
            get { return _dataPath ?? (_dataPath = FindDataPath()); }
            internal set { _dataPath = value; }
        }

        /// <summary>A per-user folder, or the folder the CITYSIM_PERSISTENT_DATA_PATH variable names.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (_persistent == null)
                    _persistent = Path.GetFullPath(Environment.GetEnvironmentVariable(PersistentDataPathVariable)
                        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CitySim"));
                Directory.CreateDirectory(_persistent);
                return _persistent;
            }
            internal set { _persistent = value; }
        }

        public static string temporaryCachePath
        {
            get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CitySim")).FullName; }
        }

        /// <summary>The platform the run asks for (-platform), else this machine's.</summary>
        public static RuntimePlatform platform
        {
            get { return _platform ?? ThisMachine(); }
            internal set { _platform = value; }
        }

        public static bool isBatchMode { get; internal set; }
        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        /// <summary>
        /// isFocused is always true in this stub, while Unity's follows whether the player window
        /// has focus.
        /// </summary>
        public static bool isFocused { get { return true; } }
        /// <summary>
        /// Gives the version of the assembly that holds this stub, not the engine version string
        /// Unity reports.
        /// </summary>
        public static string unityVersion { get { return typeof(Application).Assembly.GetName().Version.ToString(); } }

        /// <summary>The game assembly's version (its build file's Version), as a player build reports its bundle version.</summary>
        public static string version
        {
            get
            {
                if (_version != null) return _version;
                var game = _game;
                if (game == null)
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) if (a.GetName().Name == "CitySim") game = a;
                if (game == null) return "1.0.0";
                var info = game.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (info != null && info.IndexOf('+') >= 0) info = info.Substring(0, info.IndexOf('+'));
                return _version = info ?? game.GetName().Version.ToString(3);
            }
        }

        /// <summary>
        /// Only sets _quit in this stub, whereas Unity's player shuts down.
        /// </summary>
        public static void Quit() { _quit = true; }

        static string FindDataPath()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    if (dir.Name == "001_CitySim") return dir.FullName;
                    if (Directory.Exists(Path.Combine(dir.FullName, "001_CitySim"))) return Path.Combine(dir.FullName, "001_CitySim");
                }
            return Directory.GetCurrentDirectory();
        }

        static RuntimePlatform ThisMachine()
        {
            if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
            return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        }

        internal static void Reset()
        {
            _dataPath = _persistent = null;
            _platform = null;
            _quit = false;
            _version = null;
            targetFrameRate = -1;
            QualitySettings.vSyncCount = 1;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(Text(message)); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + Text(message)); }
        public static void LogError(object message) { Console.WriteLine("Error: " + Text(message)); }

        /// <summary>An exception a script let through, logged as the player logs it.</summary>
        internal static void LogExceptionInternal(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Console.WriteLine("Exception: " + e);
        }

        static string Text(object message) { return message == null ? "Null" : message.ToString(); }
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value { get { return denominator == 0 ? 0 : (double)numerator / denominator; } }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
    }

    /// <summary>The screen: its size comes from -screen-width/-screen-height (default 1920x1080), which is also the
    /// monitor's; SetResolution changes it as a player window would.</summary>
    public static class Screen
    {
        internal static int _monitorWidth = 1920, _monitorHeight = 1080;

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static Resolution currentResolution
        {
            get
            {
                // The refresh rate is always 60/1 here, while Unity reports the monitor's own
                // rate.
                return new Resolution
                {
                    width = _monitorWidth, height = _monitorHeight,
                    refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 }
                };
            }
        }

        /// <summary>
        /// Lists only the current monitor size, whereas Unity lists every mode the monitor
        /// supports.
        /// </summary>
        public static Resolution[] resolutions { get { return new[] { currentResolution }; } }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size takes effect at once here, while Unity switches resolution when the
            // current frame ends.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        internal static void Reset(int w, int h)
        {
            _monitorWidth = width = w;
            _monitorHeight = height = h;
            fullScreenMode = FullScreenMode.FullScreenWindow;
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth { get { return Screen._monitorWidth; } }
        public int systemHeight { get { return Screen._monitorHeight; } }
    }

    /// <summary>No recording device here.</summary>
    public sealed class Microphone
    {
        public static string[] devices { get { return new string[0]; } }
    }
}
