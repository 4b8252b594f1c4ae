/*
 * Records the graphics states the client uses during a match and writes them to a file in a
 * directory given on the command line. Before the first scene loads, a presenting development
 * player with that argument starts a GraphicsStateCollection trace and creates one persistent
 * tracer. The trace, directory and instance are static, so the scene callback and the quit handler
 * share them. Saving happens once, at the first match exit or at quit, whichever comes first, into
 * a file named for the current graphics API.
 */
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace QuasaVik.Client.Dev
{
    // Development tracing only, enabled by explicit local launch arguments.
    [DisallowMultipleComponent]
    public sealed class GraphicsStateTracer : MonoBehaviour
    {
        const string LogCategory = "Perf";
        const string FileExtension = ".graphicsstate";

        static GraphicsStateCollection s_Trace;
        static string s_Directory;
        static GraphicsStateTracer s_Instance;
        bool m_WasInMatch;
        /// <summary>
        /// This makes Save one-shot: once the trace ends at match end, the quit call returns
        /// immediately.
        /// </summary>
        bool m_Saved;

        // Static state survives Play Mode; this keeps a later session from writing
        // through the previous one's trace and directory.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            s_Trace = null;
            s_Directory = null;
            s_Instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void StartTrace()
        {
            string directory = LaunchArguments.Current.TraceGraphicsStatesDirectory;
            // An existing instance blocks a second trace, and editor or non-debug builds never
            // start one.
            if (directory == null || Application.isEditor || !Debug.isDebugBuild || !ClientContext.ShouldPresent || s_Instance != null)
            {
                return;
            }

            s_Trace = new GraphicsStateCollection();
            // On failure no host is created and s_Trace is cleared, so nothing can save.
            if (!s_Trace.BeginTrace())
            {
                GqLog.Warn(LogCategory, string.Format("graphicsStates trace could not start on {0}", SystemInfo.graphicsDeviceType));
                s_Trace = null;
                return;
            }

            s_Directory = directory;
            var host = new GameObject(nameof(GraphicsStateTracer));
            DontDestroyOnLoad(host);
            s_Instance = host.AddComponent<GraphicsStateTracer>();
            GqLog.Info(LogCategory, string.Format("graphicsStates trace on api={0} dir={1}", SystemInfo.graphicsDeviceType, directory));
        }

        void OnEnable()
        {
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        void OnDisable()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        }

        void OnDestroy()
        {
            if (s_Instance == this)
            {
                s_Instance = null;
            }
        }

        void OnApplicationQuit()
        {
            Save("quit");
        }

        void OnActiveSceneChanged(Scene previous, Scene next)
        {
            // An invalid scene passes a null name to IsMatchScene.
            bool inMatch = ShaderCompileCounter.IsMatchScene(next.IsValid() ? next.name : null);
            if (m_WasInMatch && !inMatch)
            {
                // Every graphics state the match turned out to need is in the trace by
                // the time the match ends; saving after quit would race process death.
                Save("matchEnd");
            }

            // Saving needs a match-to-non-match transition: match to menu saves, while menu to
            // menu does nothing.
            m_WasInMatch = inMatch;
        }

        void Save(string reason)
        {
            if (m_Saved || s_Trace == null)
            {
                return;
            }

            m_Saved = true;
            s_Trace.EndTrace();

            GraphicsDeviceType api = SystemInfo.graphicsDeviceType;
            // Naming by API lets each graphics API write its own file into the same directory.
            string path = System.IO.Path.Combine(s_Directory, ClientShaderPrewarmer.GraphicsStatesResourceName(api) + FileExtension);
            try
            {
                System.IO.Directory.CreateDirectory(s_Directory);
                if (!s_Trace.SaveToFile(path))
                {
                    GqLog.Warn(LogCategory, "graphicsStates trace could not be saved to " + path);
                    return;
                }
            }
            catch (System.Exception failure) when (failure is System.IO.IOException
                || failure is System.UnauthorizedAccessException
                || failure is System.ArgumentException)
            {
                GqLog.Warn(LogCategory, "graphicsStates trace could not be saved to " + path + ": " + failure.Message);
                return;
            }

            GqLog.Info(LogCategory, string.Format("graphicsStates trace saved file={0} api={1} variants={2} "
                + "states={3} reason={4}",
                path, api, s_Trace.variantCount, s_Trace.totalGraphicsStateCount, reason));
        }
    }
}
