using System;
using System.Collections.Generic;
using System.Text;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Core.Diagnostics;
using QuasaVik.Gameplay.Match;
using QuasaVik.Networking;
using Unity.Netcode;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace QuasaVik.Client.Dev
{
    /// <summary>
    /// Runs early so that its Update collects samples and relabels the phase before other
    /// behaviours in the same frame.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-10000)]
    public sealed class ShaderCompileCounter : MonoBehaviour
    {
        private const string LogCategory = "Perf";
        private const int RecorderCapacity = 1024;
        private const int MaxMarkers = 8;
        private const string BootLabel = "boot";
        private static readonly string[] s_KnownMarkers =
        {
            "Shader.CreateGPUProgram",
            "Shader.CreateGPUPrograms",
            "CreateGPUProgram",
        };

        private static ShaderCompileTally s_Tally;
        private static ProfilerRecorder[] s_Recorders;
        private static int[] s_RecorderMarker;
        private static int[] s_RecorderReadFrame;
        private static int s_RecorderCount;
        private static ShaderCompileCounter s_Instance;

        private MatchControllerBase m_Controller;
        private int m_ControllerPhase = -1;
        private string m_SceneLabel = BootLabel;
        private bool m_LabelDirty = true;
        private bool m_SceneInMatch;
        private bool m_WasInMatch;
        private bool m_Reported;
        private bool m_BootHistoryRead;

        // Static state is reset here for the same reason as NetChurnCounter: Enter
        // Play Mode with domain reload off would otherwise reuse stale
        // recorders and the previous session's tally.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_Tally = null;
            s_Recorders = null;
            s_RecorderMarker = null;
            s_RecorderReadFrame = null;
            s_RecorderCount = 0;
            s_Instance = null;
        }

        /// <summary>
        /// Active only in development player builds, never in the editor, and only when the client
        /// presents.
        /// </summary>
        private static bool IsWanted => !Application.isEditor && Debug.isDebugBuild && ClientContext.ShouldPresent;

        // Started before scene load so the boot arrangement compile is bucketed,
        // the same window NetChurnCounter's recorders open in.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void StartRecorders()
        {
            // The s_Tally check makes startup idempotent if the hook runs again without a statics
            // reset.
            if (!IsWanted || s_Tally != null)
            {
                return;
            }

            if (LaunchArguments.Current.LogShaderCompiles)
            {
                GraphicsSettings.logWhenShaderIsCompiled = true;
            }

            s_Tally = new ShaderCompileTally(32, MaxMarkers);
            s_Recorders = new ProfilerRecorder[MaxMarkers];
            s_RecorderMarker = new int[MaxMarkers];
            s_RecorderReadFrame = new int[MaxMarkers];
            for (var i = 0; i < s_KnownMarkers.Length; i++)
            {
                // A known name that is not registered still gets a recorder. MarkerList later
                // flags it as "(invalid)", and Collect skips it.
                Attach(new ProfilerRecorder(s_KnownMarkers[i], RecorderCapacity, ProfilerRecorderOptions.Default),
                    s_KnownMarkers[i], -1);
            }

            // Marker names differ across engine builds. Any compile-ish marker
            // already registered at this point is attached as well.
            DiscoverMarkers(-1);
        }

        // The object is created only after the shared tally exists.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void CreateBehaviour()
        {
            // Returns early when recorders were never started. This happens outside development
            // players or when ShouldPresent is false, and no object is created in that case.
            if (s_Tally == null || s_Instance != null)
            {
                return;
            }

            var go = new GameObject("ShaderCompileCounter");
            DontDestroyOnLoad(go);
            s_Instance = go.AddComponent<ShaderCompileCounter>();
            // Opens the boot bucket so that compiles before the first scene callback are
            // attributed to "boot".
            s_Tally.Enter(s_Tally.SlotFor(BootLabel, false), Time.realtimeSinceStartupAsDouble, out _, out _);
            GqLog.Info(LogCategory,
                "shaderCompiles counter on markers=" + MarkerList() +
                " logShaderCompiles=" + (GraphicsSettings.logWhenShaderIsCompiled ? "1" : "0") +
                " prewarm=" + (LaunchArguments.Current.NoShaderPrewarm ? "off" : "on") +
                " gfx=" + SystemInfo.graphicsDeviceType);
        }

        private void OnEnable()
        {
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            // Invoked directly because the scene that is already active raises no change event for
            // a listener that subscribes late.
            OnActiveSceneChanged(default(Scene), SceneManager.GetActiveScene());
        }

        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        }

        private void OnDestroy()
        {
            if (s_Instance == this)
            {
                s_Instance = null;
            }

            if (s_Recorders == null)
            {
                return;
            }

            for (var i = 0; i < s_RecorderCount; i++)
            {
                s_Recorders[i].Dispose();
            }

            s_RecorderCount = 0;
        }

        private void OnApplicationQuit()
        {
            Report("quit");
        }

        private void Update()
        {
            if (s_Tally == null || m_Reported)
            {
                return;
            }

            Collect();
            // IsSpawned guard as NetChurnCounter.Update: a half-destroyed controller
            // stays reachable through MatchControllerBase.Active.
            var controller = MatchControllerBase.Active;
            if (controller != null && !controller.IsSpawned)
            {
                controller = null;
            }

            // A phase of -1 stands for "no live controller". A change in either the controller or
            // the phase forces a relabel.
            var phase = controller != null ? (int)controller.Phase.Value : -1;
            if (controller != m_Controller || phase != m_ControllerPhase)
            {
                m_Controller = controller;
                m_ControllerPhase = phase;
                m_LabelDirty = true;
            }

            if (m_LabelDirty)
            {
                m_LabelDirty = false;
                Transition();
            }
        }

        private void OnActiveSceneChanged(Scene previous, Scene next)
        {
            // Pre-match phases are shared by Lobby and Game: the active
            // Unity scene is the cheaper match witness until the controller spawns.
            var name = next.IsValid() ? next.name : null;
            m_SceneLabel = string.IsNullOrEmpty(name) ? BootLabel : "scene:" + name;
            m_SceneInMatch = IsMatchScene(name);
            m_LabelDirty = true;
        }

        // Bootstrap, Lobby and the bootstrap's staging scene are
        // pre-match scenes; without a bootstrap the staging scene is taken to be
        // Lobby. Any other named scene counts as a match scene.
        internal static bool IsMatchScene(string sceneName)
        {
            var bootstrap = GameNetworkBootstrap.Instance;
            var staging = bootstrap != null ? bootstrap.StagingSceneName : "Lobby";
            return !string.IsNullOrEmpty(sceneName) && sceneName != "Bootstrap" && sceneName != "Lobby" && sceneName != staging;
        }

        private void Transition()
        {
            var inMatch = m_Controller != null || m_SceneInMatch;
            // The controller phase name takes precedence over the scene label once a spawned
            // controller exists.
            var label = m_Controller != null ? m_Controller.GetPhaseName((byte)m_ControllerPhase) : m_SceneLabel;
            // A label change after the witness is a lifecycle phase (the first
            // match frames replace the scene label with gameplay.*) and opens a
            // separate bucket, evicting an idle boot/lobby bucket if needed.
            var slot = s_Tally.SlotFor(label, inMatch);
            var now = Time.realtimeSinceStartupAsDouble;
            int closed;
            ShaderCompileStats discard;
            // Enter reports the slot it closed through the closed output. A negative value means
            // there was no previous bucket to log.
            if (s_Tally.Enter(slot, now, out closed, out discard) && closed >= 0)
            {
                GqLog.Info(LogCategory, s_Tally.FormatPhase(closed, ref discard));
            }

            // Leaving a match logs a total line. Entering a match only runs discovery.
            if (m_WasInMatch && !inMatch)
            {
                // Second discovery pass: markers exposed lazily during the match
                // (viewer, texture uploads) are candidates before the total line.
                DiscoverMarkers(Time.frameCount);
                GqLog.Info(LogCategory, s_Tally.FormatTotal("matchEnd"));
            }
            else if (inMatch != m_WasInMatch)
            {
                // Same late-registration property at the match edges.
                DiscoverMarkers(Time.frameCount);
            }

            m_WasInMatch = inMatch;
        }

        private void Report(string reason)
        {
            if (s_Tally == null || m_Reported)
            {
                return;
            }

            // Set before collecting so that a second quit or report path cannot flush twice.
            m_Reported = true;
            Collect();
            // Closes the current bucket: without it a final CreateGPUProgram at
            // quit hides inside the open bucket and the reconcile sum undercounts.
            var current = s_Tally.Current;
            var stats = s_Tally.Flush(Time.realtimeSinceStartupAsDouble);
            if (current >= 0)
            {
                GqLog.Info(LogCategory, s_Tally.FormatPhase(current, ref stats));
            }

            GqLog.Info(LogCategory, s_Tally.FormatTotal(reason));
        }

        private void Collect()
        {
            var frame = Time.frameCount;
            var windowUsed = 0;
            for (var i = 0; i < s_RecorderCount; i++)
            {
                ref var recorder = ref s_Recorders[i];
                if (!recorder.Valid)
                {
                    continue;
                }

                var stored = recorder.Count;
                var window = s_RecorderReadFrame[i];
                // A recorder with a known read frame yields only the samples from frames elapsed
                // since then, clamped to what is stored. For example, frame 120 read at 117 with
                // 1024 stored gives 3 fresh samples. This assumes one sample per frame.
                var fresh = window < 0
                    ? stored
                    : Math.Min(Math.Max(frame - window, 0), stored);
                if (window < 0)
                {
                    // Only backlog reads (window < 0) feed the boot-history figure.
                    windowUsed = Math.Max(windowUsed, stored);
                }

                for (var s = stored - fresh; s < stored; s++)
                {
                    var sample = recorder.GetSample(s);
                    s_Tally.Record(s_RecorderMarker[i], sample.Count, sample.Value);
                }

                s_RecorderReadFrame[i] = frame;
            }

            s_Tally.EndFrame();
            if (!m_BootHistoryRead)
            {
                m_BootHistoryRead = true;
                // How much of the pre-attach Recorder backlog the
                // boot window actually read; the capacity field explains a
                // truncated history without the source.
                GqLog.Info(LogCategory,
                    "shaderCompiles bootHistory frames=" + windowUsed +
                    " capacity=" + RecorderCapacity +
                    " truncated=" + (windowUsed >= RecorderCapacity ? "1" : "0"));
            }
        }

        private static void Attach(ProfilerRecorder recorder, string name, int readFrame)
        {
            var index = s_Tally.AddMarker(name);
            // The recorder is disposed when the tally refuses the name or the recorder array is
            // full, so an unstarted recorder is never leaked.
            if (index < 0 || s_RecorderCount >= s_Recorders.Length)
            {
                recorder.Dispose();
                return;
            }

            recorder.Start();
            s_Recorders[s_RecorderCount] = recorder;
            s_RecorderMarker[s_RecorderCount] = index;
            s_RecorderReadFrame[s_RecorderCount] = readFrame;
            s_RecorderCount++;
        }

        private static void DiscoverMarkers(int readFrame)
        {
            if (s_RecorderCount >= s_Recorders.Length)
            {
                return;
            }

            var handles = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(handles);
            foreach (var handle in handles)
            {
                var name = ProfilerRecorderHandle.GetDescription(handle).Name;
                // Names the tally already knows are skipped, which keeps repeated discovery passes
                // from attaching duplicates.
                if (string.IsNullOrEmpty(name) || s_Tally.FindMarker(name) >= 0 ||
                    (name.IndexOf("CreateGPUProgram", StringComparison.Ordinal) < 0 &&
                     name.IndexOf("PipelineState", StringComparison.OrdinalIgnoreCase) < 0))
                {
                    continue;
                }

                // If a playtest log shows late compile markers
                // (Renderer/Material/PSO markers exist in some Unity builds) they
                // will appear here once the engine exposes them.
                Attach(new ProfilerRecorder(handle, RecorderCapacity, ProfilerRecorderOptions.Default),
                    name, readFrame);
                if (s_RecorderCount >= s_Recorders.Length)
                {
                    return;
                }
            }
        }

        private static string MarkerList()
        {
            var sb = new StringBuilder();
            for (var i = 0; i < s_RecorderCount; i++)
            {
                sb.Append(i > 0 ? "," : string.Empty)
                    .Append(s_Tally.MarkerName(s_RecorderMarker[i]))
                    .Append(s_Recorders[i].Valid ? string.Empty : "(invalid)");
            }

            return sb.ToString();
        }
    }
}
