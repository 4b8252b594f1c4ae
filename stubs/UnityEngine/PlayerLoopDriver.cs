// Not a Unity API: the stand-in's entry for the engine's player (stubs/UnityPlayer) and for tests that run frames.
// Order of use: Initialize -> RegisterScene/BuildPrefab -> StartUp (or RunInitializeHooks + LoadFirstScene by hand)
// -> Frame(dt) until QuitRequested -> Shutdown -> exit with ExitCode.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoopDriver
    {
        public static bool DevelopmentBuild { get; set; } = true;
        public static string[] Arguments { get; private set; } = Array.Empty<string>();
        public static bool QuitRequested => Application.s_QuitRequested;
        public static int ExitCode => Application.s_ExitCode;

        // Sets the run mode and folders, installs the main-thread SynchronizationContext on the calling thread.
        public static void Initialize(string[] args, bool batchMode, bool noGraphics, string dataFolder)
        {
            Arguments = args ?? Array.Empty<string>();
            Application.s_BatchMode = batchMode;
            Application.s_Playing = true;
            Application.s_QuitRequested = false;
            Application.s_ExitCode = 0;
            Application.s_DataPath = Path.GetFullPath(dataFolder);
            Application.s_PersistentDataPath = Path.Combine(Application.s_DataPath, "PersistentData");
            Directory.CreateDirectory(Application.s_PersistentDataPath);
            // The user's local application data (where the game keeps its sign-in) lies there too, per build folder.
            if (!OperatingSystem.IsWindows()) Environment.SetEnvironmentVariable("XDG_DATA_HOME", Application.s_PersistentDataPath);
            SystemInfo.s_NullDevice = batchMode || noGraphics;
            MainThread.Install();
        }

        // Calls every static [RuntimeInitializeOnLoadMethod(loadType)] method of the assemblies, in assembly then declaration order.
        public static void RunInitializeHooks(IEnumerable<Assembly> assemblies, RuntimeInitializeLoadType loadType)
        {
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (Type type in types)
                {
                    if (type.ContainsGenericParameters) continue;
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr == null || attr.loadType != loadType || m.GetParameters().Length != 0) continue;
                        try
                        {
                            m.Invoke(null, null);
                        }
                        catch (TargetInvocationException e)
                        {
                            Debug.LogException(e.InnerException ?? e);
                        }
                    }
                }
            }
        }

        // A scene the game can load by name; build creates its objects (Awake/OnEnable run after build returns).
        public static void RegisterScene(string name, Action<Scene> build) => SceneManager.Register(name, build);

        // A prefab: objects made inside build are assets (no lifecycle, not in any scene) until Instantiate copies them.
        public static GameObject BuildPrefab(string name, Action<GameObject> build)
        {
            Lifecycle.BeginAsset();
            try
            {
                var root = new GameObject(name);
                build?.Invoke(root);
                return root;
            }
            finally
            {
                Lifecycle.EndAsset();
            }
        }

        // Runs a build with Awake/OnEnable held back until it returns, as when objects are loaded with their fields set.
        public static void Build(Action build)
        {
            Lifecycle.BeginDefer();
            try
            {
                build();
            }
            finally
            {
                Lifecycle.EndDefer();
            }
        }

        // Loads the first scene at once (the active scene before it carries its name already).
        public static void LoadFirstScene(string name)
        {
            SceneManager.Placeholder(name);
            SceneManager.LoadScene(name, LoadSceneMode.Single);
            SceneManager.ProcessPending();
        }

        // The engine's start: SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad hooks,
        // the first scene, then AfterSceneLoad hooks.
        public static void StartUp(IEnumerable<Assembly> assemblies, string firstScene)
        {
            var list = new List<Assembly>(assemblies);
            RunInitializeHooks(list, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializeHooks(list, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializeHooks(list, RuntimeInitializeLoadType.BeforeSplashScreen);
            SceneManager.Placeholder(firstScene);
            RunInitializeHooks(list, RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadFirstScene(firstScene);
            RunInitializeHooks(list, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        // The text of the GUI labels drawn in the last frame, one label a line.
        public static string GuiText => string.Concat(GUI.s_Labels.ConvertAll(label => label + "\n"));

        // An asset Resources.Load<T>(path) returns (and JsonUtility resolves from a string).
        public static void RegisterResource(string path, Object asset) => Resources.Register(path, asset);

        // One whole frame of deltaTime seconds: pending scene loads, Start, Update, coroutines, the main-thread
        // continuations, LateUpdate, OnGUI (when presenting: not in batch mode, not with a null graphics device),
        // end-of-frame coroutines, deferred destroys.
        public static void Frame(float deltaTime)
        {
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            Time.Advance(deltaTime);
            SceneManager.ProcessPending();
            Lifecycle.RunStarts();
            Lifecycle.RunUpdates(false);
            Coroutines.Run(false);
            MainThread.Pump();
            Lifecycle.RunUpdates(true);
            if (!Application.s_BatchMode && !SystemInfo.s_NullDevice) Lifecycle.RunGui();
            DebugLogHandler.Flush();
            Coroutines.Run(true);
            Lifecycle.ProcessDestroys();
            TimeSpan took = System.Diagnostics.Stopwatch.GetElapsedTime(started);
            FrameTimingManager.Record(took.TotalMilliseconds);
            Unity.Profiling.ProfilerRecorder.Push(took.Ticks * 100, GC.GetAllocatedBytesForCurrentThread() - allocated);
        }

        // OnApplicationQuit, Application.quitting, then every object destroyed (OnDisable, OnDestroy); PlayerPrefs saved.
        public static void Shutdown()
        {
            Lifecycle.RunApplicationQuit();
            Application.RaiseQuitting();
            Lifecycle.DestroyAll();
            SceneManager.Reset();
            DebugLogHandler.Flush();
            PlayerPrefs.Save();
            Application.s_Playing = false;
        }
    }
}
