// A stand-in for the Unity engine's player: it loads the game assembly, runs its [RuntimeInitializeOnLoadMethod]
// methods, then runs frames (Start, Update, coroutines, LateUpdate, OnGUI with its events, end-of-frame coroutines
// and destroys) until Application.Quit or a frame limit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The engine messages, found by name on each script class (any visibility, no parameters).</summary>
    internal static class Messages
    {
        internal const int Awake = 0, Start = 1, Update = 2, LateUpdate = 3, OnGUI = 4, OnDestroy = 5;
        static readonly string[] Names = { "Awake", "Start", "Update", "LateUpdate", "OnGUI", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> _byType = new Dictionary<Type, MethodInfo[]>();

        internal static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal static MethodInfo Get(Type type, int message)
        {
            if (!_byType.TryGetValue(type, out var all))
                _byType[type] = all = Names.Select(n => Find(type, n)).ToArray();
            return all[message];
        }

        internal static object Call(MonoBehaviour b, int message)
        {
            var m = Get(b.GetType(), message);
            return m == null ? null : Invoke(b, m);
        }

        /// <summary>Runs a script method; an exception is logged and the player goes on, as Unity's does.</summary>
        internal static object Invoke(object target, MethodInfo m)
        {
            try { return m.Invoke(target, null); }
            catch (Exception e) { Debug.LogExceptionInternal(e); return null; }
        }
    }

    /// <summary>
    /// The player's entry points. Run does a whole player run; tests use Configure, Boot and Step.
    /// Arguments of the stand-in: -frames N (stop after N frames), -input FILE (an input script, see Input),
    /// -game PATH|NAME (the game assembly, default CitySim), -platform NAME (the RuntimePlatform reported, default this
    /// machine's), -datapath DIR (Application.dataPath, default the 001_CitySim folder found above the working
    /// folder), -persistentdatapath DIR (else the CITYSIM_PERSISTENT_DATA_PATH variable, else a per-user folder).
    /// Unity's own: -screen-width, -screen-height, -batchmode.
    /// </summary>
    public static class PlayerLoopRunner
    {
        /// <summary>A whole player run; returns the process exit code.</summary>
        public static int Run(string[] args)
        {
            Configure(args);
            string name = Arg(args, "-game") ?? "CitySim";
            Assembly game;
            try
            {
                game = File.Exists(name) ? Assembly.LoadFrom(Path.GetFullPath(name)) : Assembly.Load(new AssemblyName(name));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("The game assembly " + name + " could not be loaded: " + e.Message);
                return 1;
            }
            Boot(game);
            int limit = int.TryParse(Arg(args, "-frames"), out int n) ? n : int.MaxValue;
            // As the engine's player does with vSync or a target frame rate, a frame lasts at least its step of real
            // time, so the game's clock keeps pace with the world outside (threads, files, the network).
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < limit && !Application._quit; i++)
            {
                clock.Restart();
                Step();
                double left = Time.unscaledDeltaTime - clock.Elapsed.TotalSeconds;
                if ((QualitySettings.vSyncCount > 0 || Application.targetFrameRate > 0) && left > 0)
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(left));
            }
            Shutdown();
            return 0;
        }

        /// <summary>Starts a fresh world: no objects, the clock at zero, paths, platform, screen and input from args.</summary>
        public static void Configure(string[] args)
        {
            args = args ?? new string[0];
            Object.ResetWorld();
            Coroutine.Reset();
            Time.Reset();
            Application.Reset();
            Resources.Reset();
            PlayerPrefs.Reset();
            GUI.Reset();
            string dataPath = Arg(args, "-datapath"), persistent = Arg(args, "-persistentdatapath"), platform = Arg(args, "-platform");
            if (dataPath != null) Application.dataPath = Path.GetFullPath(dataPath);
            if (persistent != null) Application.persistentDataPath = Path.GetFullPath(persistent);
            if (platform != null) Application.platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), platform);
            Application.isBatchMode = Array.IndexOf(args, "-batchmode") >= 0;
            Screen.Reset(int.TryParse(Arg(args, "-screen-width"), out int w) ? w : 1920,
                int.TryParse(Arg(args, "-screen-height"), out int h) ? h : 1080);
            Input.Reset(Arg(args, "-input"));
        }

        /// <summary>Runs the game's [RuntimeInitializeOnLoadMethod] methods in Unity's order of load types.</summary>
        public static void Boot(Assembly game)
        {
            Application._game = game;
            Type[] types;
            try { types = game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var order = new[]
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad
            };
            var methods = types
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => new { m, a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() })
                .Where(x => x.a != null && x.m.GetParameters().Length == 0)
                .OrderBy(x => Array.IndexOf(order, x.a.loadType))
                .ToList();
            foreach (var x in methods) Messages.Invoke(null, x.m);
        }

        /// <summary>Runs one frame; false once Application.Quit has been called.</summary>
        public static bool Step()
        {
            Time.BeginFrame();
            Input.BeginFrame();
            RunStarts();
            foreach (var b in Live()) if (Messages.Get(b.GetType(), Messages.Update) != null && Runs(b)) Messages.Call(b, Messages.Update);
            Coroutine.Resume(false);
            Object.FlushDestroys();
            foreach (var b in Live()) if (Messages.Get(b.GetType(), Messages.LateUpdate) != null && Runs(b)) Messages.Call(b, Messages.LateUpdate);
            Object.FlushDestroys();
            RunGui();
            Coroutine.Resume(true);
            Object.FlushDestroys();
            GameObject.All.RemoveAll(g => g._destroyed);
            MonoBehaviour.All.RemoveAll(b => b._destroyed);
            return !Application._quit;
        }

        /// <summary>The end of a run: OnDestroy for every object still alive, and PlayerPrefs saved.</summary>
        public static void Shutdown()
        {
            foreach (var go in GameObject.All.ToArray())
                if (!go._destroyed && go.transform._parent == null) go.DestroyTree();
            PlayerPrefs.SaveIfLoaded();
        }

        static MonoBehaviour[] Live() { return MonoBehaviour.All.ToArray(); }

        static bool Runs(MonoBehaviour b)
        {
            return !b._destroyed && b._started && b.enabled && b.gameObject.activeInHierarchy;
        }

        static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (var b in Live())
                {
                    if (b._started || b._destroyed || !b._awoken || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                    any = true;
                    b.RunStart();
                }
            }
        }

        /// <summary>OnGUI: each input event of the frame, then Repaint, each preceded by a Layout event per script.
        /// Input goes to the lowest GUI.depth first; Repaint paints the highest depth first.</summary>
        static void RunGui()
        {
            var guis = Live().Where(b => Messages.Get(b.GetType(), Messages.OnGUI) != null).ToList();
            var events = Input.TakeEvents();
            events.Add(Event.Make(EventType.Repaint));
            foreach (var e in events)
            {
                var order = e.type == EventType.Repaint ? guis.OrderByDescending(b => b._guiDepth) : guis.OrderBy(b => b._guiDepth);
                foreach (var b in order.ToList())
                {
                    if (!Runs(b)) continue;
                    GUI.BeginCall(b);
                    Event.current = e.AsLayout();
                    Messages.Call(b, Messages.OnGUI);
                    GUI.BeginCall(b);
                    Event.current = e;
                    Messages.Call(b, Messages.OnGUI);
                    b._guiDepth = GUI.depth;
                }
            }
            Event.current = null;
        }

        internal static string Arg(string[] args, string name)
        {
            string value = null;
            for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) value = args[i + 1];
            return value;
        }
    }
}
