using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Audio;
using QuasaVik.Client.Controls;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Core.Diagnostics;
using QuasaVik.Gameplay.Common;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using Unity.Netcode;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace QuasaVik.Client.Dev
{
    /// <summary>
    /// Client frame-stability capture. It records per-frame times and reports on one line at the end of
    /// the run, so a capture needs no editor and no saved window data.
    ///
    /// <para><b>The capture:</b> from launch the probe watches for the trigger, then waits one second and
    /// records for <c>-perfCaptureSeconds</c>, then logs <c>client frames=...</c>. The trigger is either
    /// the local avatar alive while the match controller reports pvp active, or a fixed delay after the
    /// local avatar was first seen alive. VSync and the target frame rate are forced off while a capture
    /// runs and restored to the launch values when no capture was requested.</para>
    ///
    /// <para><b>Synthetic clicks</b> (<c>-perfClicks=N</c>) queue left-mouse state changes through the input
    /// system, so they arrive at <c>PlayerInputReader.AttackPressed</c> like real presses. The probe stamps
    /// the frame the press lands in and, in LateUpdate, checks <c>LastTriggerAttackFrame</c> against it: a
    /// nonzero delta means the gameplay press and the visible swing came from different update frames.</para>
    ///
    /// <para><b>Spike localization</b>: every capture also reports main-thread, render-thread and gpu frame
    /// timings, plus shader-compiler main-thread time per frame.</para>
    ///
    /// <para><b>Flow mode</b> (<c>-perfFlow</c>): a second tally runs alongside the capture window until the
    /// client returns to the lobby or quits. Its segments follow the match controller's phase, the active
    /// scene and pending network scene loads. It also carries the round-window marks from the
    /// announcements.</para>
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-10000)]
    public sealed class PerfProbe : MonoBehaviour
    {
        // The settle window between trigger and record start.
        public const float SettleSeconds = 1.0f;

        // Frames per second the capture buffer is sized for.
        public const int FramesPerSecondCapacity = 2000;

        /// <summary>
        /// A flow segment lasts at most this long: the record buffer is fixed.
        /// </summary>
        public const int MaxFlowSegmentSeconds = 300;

        /// <summary>
        /// Bounded tail after the client returns to the lobby before the flow tally ends.
        /// </summary>
        public const float FlowTailSeconds = 12f;

        /// <summary>
        /// Hard cap on a fight-mix capture; the CLI value clamps to it.
        /// </summary>
        public const float MaxAudioCaptureSeconds = 120f;

        /// <summary>
        /// Added to the requested capture seconds before the recording is stopped.
        /// </summary>
        public const float AudioCaptureGraceSeconds = 5f;

        private const string LogCategory = "Perf";
        private const string KeyProfile = "perfProfile";
        private const string KeyProfileSeconds = "perfProfileSeconds";
        private const string KeyAudioCapture = "perfAudioCapture";
        private const string KeyAudioOut = "perfAudioOut";
        private const string AudioCaptureFileName = "fight-mix.wav";

        private static readonly string[] s_ShaderMarkers = { "Shader.CreateGPUProgram", "CreateGPUProgram" };

        private enum Phase
        {
            Waiting,
            Settling,
            Capturing,
            Done,
        }

        private float[] m_Frames;
        private int m_Count;
        private Phase m_Phase;
        private double m_PhaseAt;
        private double m_CaptureStart;
        private int m_GcAtStart;
        private long m_HeapAtStart;
        private int m_LongFramesLogged;
        private int m_VoiceStealsAtStart;
        private int m_VoiceDropsAtStart;
        private int m_CapOverrides;
        private int m_AliveAtStart;
        private float m_Seconds;
        private float? m_Delay;
        private bool m_Quit;
        private string m_Trigger;
        private string m_ProfilePath;
        private float m_ProfileSeconds = 5f;
        private double m_ProfileUntil;
        private ProfilerRecorder m_ShaderRecorder;
        private readonly ProfilerRecorder[] m_PsoRecorders = new ProfilerRecorder[4];
        private readonly string[] m_PsoNames = new string[4];
        private int m_PsoCount;
        private long m_PsoEvents;

        // Per-run marker breakdown: built (in dev) when the capture starts, so it counts only the measured
        // frames; null in a release build.
        private MarkerBreakdown m_Breakdown;

        // Synthetic clicks (-perfClicks=N): left-mouse state is queued through the input system and arrives
        // as AttackPressed, and the probe measures the press-to-swing frame delta against the animation driver.
        private PlayerInputReader m_Reader;
        private Action<double> m_OnAttackPressed;
        private int m_PendingPressFrame = -1;
        private int m_Presses;
        private int m_SameFrame;
        private int m_MaxDelta;
        private int m_Untriggered;
        private double m_NextClickAt;
        private bool m_ClickDown;
        private int m_ClicksQueued;
        private float m_ClicksPerSecond;

        // Frame-timing counters: per-thread and gpu attribution of the captured frames.
        private readonly FrameTiming[] m_Timing = new FrameTiming[1];
        private readonly DurationHistogram m_MainThread = new DurationHistogram(8192, 0.01);
        private readonly DurationHistogram m_RenderThread = new DurationHistogram(8192, 0.01);
        private readonly DurationHistogram m_Gpu = new DurationHistogram(8192, 0.01);
        private const string GcAllocCounter = "GC Allocated In Frame";
        private ProfilerRecorder m_GcAllocRecorder;
        private long m_ShaderCompiles;
        private double m_ShaderMs;
        private int m_ShaderFrames;
        private long m_GcAllocBytes;
        private int m_GcAllocFrames;
        private double m_NextRecorderLookup;
        private bool m_FlowRequested;
        private FrameFlowTally m_Flow;
        private bool m_FlowDone;
        private double m_FlowReturnedAt = -1d;
        private MatchControllerBase m_FlowController;
        private int m_FlowPhase = -1;
        private string m_FlowSceneName;
        private bool m_FlowSceneDirty;
        private bool m_FlowSceneLoading;

        // False until a match scene has been seen: a session that opens in the lobby
        // must not read as a return.
        private bool m_FlowSeenMatch;
        private int m_FlowCapOverrides;
        private NetworkSceneManager m_FlowNetScenes;
        private Action<Announcement> m_OnAnnouncement;
        private UnityAction<Scene, Scene> m_OnActiveSceneChanged;
        private NetworkSceneManager.SceneEventDelegate m_OnSceneEvent;

        private bool FlowRunning => m_Flow != null && !m_FlowDone;

        // Fight-mix capture (-perfAudioCapture=SECONDS): the mixed listener output, recorded once the
        // trigger fires and written to a wav when the recording stops.
        private float m_AudioSeconds;
        private string m_AudioPath;
        private AudioOutputMeter m_AudioMeter;
        private bool m_AudioDone;
        private double m_AudioStartedAt;
        private double m_AudioStoppedAt = -1d;
        private double m_NextListenerLookup;

        private bool AudioPending => m_AudioSeconds > 0f && !m_AudioDone;

        /// <summary>
        /// Creates the probe only when a capture was requested on the command line and this process
        /// renders frames.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void CreateIfRequested()
        {
            var args = QuasaVik.Networking.LaunchArguments.Current;
            float audioSeconds = 0f;
            if (args.HasKey(KeyAudioCapture))
            {
                // The audio value is clamped to 1..120 s; zero, negative, infinite or non-numeric
                // values disable it with a log line.
                if (!Debug.isDebugBuild)
                    GqLog.Info(LogCategory, $"-perfAudioCapture ignored: the fight-mix capture is available in development builds only.");
                else if (args.TryGetFloat(KeyAudioCapture, out var seconds) && seconds > 0f && !float.IsInfinity(seconds))
                    audioSeconds = Mathf.Clamp(seconds, 1f, MaxAudioCaptureSeconds);
                else
                    GqLog.Info(LogCategory, $"-perfAudioCapture ignored: it takes a number of seconds.");
            }
            // No probe is created unless a capture, the flow or an audio capture was asked for;
            // -perfClicks and -perfProfile alone do nothing.
            if (args.PerfCaptureSeconds <= 0f && !args.PerfFlow && audioSeconds <= 0f) return;
            if (!ClientContext.ShouldPresent)
            {
                GqLog.Info(LogCategory, $"-perfCapture/-perfFlow/-perfAudioCapture ignored: nothing is "
                    + $"rendered in this process.");
                return;
            }
            var go = new GameObject("PerfProbe");
            DontDestroyOnLoad(go);
            var probe = go.AddComponent<PerfProbe>();
            probe.m_Seconds = args.PerfCaptureSeconds;
            probe.m_FlowRequested = args.PerfFlow;
            probe.m_Delay = args.PerfDelaySeconds;
            probe.m_Quit = args.PerfQuit;
            float clicksPerSecond = args.PerfClicksPerSecond;
            if (clicksPerSecond > 0f && !Debug.isDebugBuild)
            {
                GqLog.Info(LogCategory, $"-perfClicks ignored: synthetic input is available in development builds only.");
                clicksPerSecond = 0f;
            }
            probe.m_ClicksPerSecond = clicksPerSecond;
            probe.m_AudioSeconds = audioSeconds;
            if (audioSeconds > 0f)
                probe.m_AudioPath = args.TryGetString(KeyAudioOut, out var audioOut) && !string.IsNullOrEmpty(audioOut)
                    ? Path.GetFullPath(audioOut) : DefaultAudioPath();
            // -perfFlow takes precedence over -perfProfile; the profile seconds are clamped to
            // 1..30 and default to 5.
            if (args.HasKey(KeyProfile) && args.PerfFlow)
                GqLog.Info(LogCategory, "-perfProfile ignored with -perfFlow: the profiler would slow the measured frames.");
            else if (args.HasKey(KeyProfile) && args.TryGetString(KeyProfile, out var profilePath))
            {
                probe.m_ProfilePath = Path.GetFullPath(profilePath);
                if (args.HasKey(KeyProfileSeconds) && args.TryGetFloat(KeyProfileSeconds, out var profileSeconds))
                    probe.m_ProfileSeconds = Mathf.Clamp(profileSeconds, 1f, 30f);
            }
        }

        /// <summary>
        /// Caches the handlers and forces the frame rate uncapped as soon as the probe exists, so a capture
        /// already sees vSync 0 and the uncapped target fps.
        /// </summary>
        private void Awake()
        {
            m_OnAttackPressed = OnAttackPressed;
            m_OnAnnouncement = OnAnnouncement;
            m_OnActiveSceneChanged = OnActiveSceneChanged;
            m_OnSceneEvent = OnSceneEvent;
            // The launch values are saved before the first override, so Start can restore them
            // when no capture window will run.
            m_StartVSyncCount = QualitySettings.vSyncCount;
            m_StartTargetFrameRate = Application.targetFrameRate;
            ApplyUncapped();
        }

        /// <summary>
        /// Arms the captures at the first frame; without capture seconds the main capture is done at once.
        /// </summary>
        private void Start()
        {
            if (m_FlowRequested) StartFlow();
            if (m_AudioSeconds > 0f)
                GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                    "Audio capture armed seconds={0:0.#} trigger={1} out={2} (the output filter adds DSP work: not a frame-time measurement)",
                    m_AudioSeconds, m_Delay.HasValue ? "delay" : "pvp", m_AudioPath));
            if (m_Seconds <= 0f)
            {
                m_Phase = Phase.Done;
                // With -perfFlow the flow keeps the frame rate uncapped, so the launch values are
                // left overridden.
                if (!m_FlowRequested)
                {
                    // No window will restore the launch values, so give them back now.
                    QualitySettings.vSyncCount = m_StartVSyncCount;
                    Application.targetFrameRate = m_StartTargetFrameRate;
                }
                return;
            }
            // Sized for the requested seconds at 2000 fps plus 16 spare slots; for example 30 s
            // gives 60016 floats. Sample ends the capture early when the buffer fills.
            m_Frames = new float[Mathf.CeilToInt(m_Seconds * FramesPerSecondCapacity) + 16];
            m_Trigger = m_Delay.HasValue ? "delay" : "pvp";
            m_Phase = Phase.Waiting;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Client capture armed seconds={0:0.#} trigger={1}{2} clicks={3:0.#}/s",
                m_Seconds, m_Trigger,
                m_Delay.HasValue ? "+" + m_Delay.Value.ToString("0.#", CultureInfo.InvariantCulture) + "s" : string.Empty,
                m_ClicksPerSecond));
        }

        /// <summary>
        /// Ends the flow and the audio capture at shutdown.
        /// </summary>
        private void OnApplicationQuit()
        {
            EndFlow("quit");
            // Finalize when a meter exists or a stop is pending, so a recording cut short by
            // quitting is still written.
            if (!ReferenceEquals(m_AudioMeter, null) || m_AudioStoppedAt >= 0d) EndAudioCapture("quit");
        }

        /// <summary>
        /// Drops the bindings and recorders the probe registered, so a destroyed probe leaves no handler behind.
        /// </summary>
        private void OnDestroy()
        {
            if (m_Flow != null)
            {
                GameplayEvents.AnnouncementReceived -= m_OnAnnouncement;
                SceneManager.activeSceneChanged -= m_OnActiveSceneChanged;
                BindNetScenes(null);
            }
            BindReader(null);
            if (m_AudioMeter != null) { Destroy(m_AudioMeter); m_AudioMeter = null; }
            m_Breakdown?.Dispose();
            m_Breakdown = null;
            if (m_ShaderRecorder.Valid) m_ShaderRecorder.Dispose();
            for (int i = 0; i < m_PsoCount; i++) m_PsoRecorders[i].Dispose();
            if (m_GcAllocRecorder.Valid) m_GcAllocRecorder.Dispose();
        }

        private void Update()
        {
            ApplyUncapped();
            // Re-bound every frame because the input reader instance can appear or change across
            // scene loads.
            BindReader(PlayerInputReader.Instance);

            double now = Time.realtimeSinceStartupAsDouble;
            switch (m_Phase)
            {
                case Phase.Waiting:
                    // Recorders are looked up at most every 2 s while waiting, since listing every
                    // available handle has a cost.
                    if (now >= m_NextRecorderLookup) { m_NextRecorderLookup = now + 2.0; AttachRecorders(); }
                    if (IsTriggered(now)) { m_Phase = Phase.Settling; m_PhaseAt = now; }
                    break;
                case Phase.Settling:
                    if (now - m_PhaseAt >= SettleSeconds) BeginCapture(now);
                    break;
                case Phase.Capturing:
                    Sample(now);
                    break;
                case Phase.Done:
                    UpdateProfile();
                    break;
            }
            if (FlowRunning) UpdateFlow(now);
            if (AudioPending) UpdateAudioCapture(now);
        }

        // Stamps the frame the press landed in, then waits for the animation driver's trigger frame;
        // checked in LateUpdate, after the animation driver has run this frame.
        private void LateUpdate()
        {
            if (m_PendingPressFrame < 0) return;
            int triggerFrame = PlayerAnimationDriver.LastTriggerAttackFrame;
            // The delta counts Time.frameCount frames from press to swing; a trigger frame older
            // than the press means no swing yet.
            if (triggerFrame >= m_PendingPressFrame)
            {
                int delta = triggerFrame - m_PendingPressFrame;
                m_Presses++;
                if (delta == 0) m_SameFrame++;
                m_MaxDelta = Math.Max(m_MaxDelta, delta);
                m_PendingPressFrame = -1;
            }
            else if (Time.frameCount - m_PendingPressFrame > ClickTimeoutFrames)
            {
                // Gated or unmapped press (dead avatar, no bound player): it never opens a swing.
                m_Presses++;
                m_Untriggered++;
                m_PendingPressFrame = -1;
            }
        }

        private int m_StartVSyncCount;
        private int m_StartTargetFrameRate;

        /// <summary>
        /// Keeps VSync off and the frame rate uncapped while a capture or the flow runs, counting every
        /// time something else re-applied a cap.
        /// </summary>
        private void ApplyUncapped()
        {
            // Once the capture is done and no flow runs, the probe stops forcing the settings, so
            // later caps stay as set.
            if (m_Phase == Phase.Done && !FlowRunning) return;
            if (QualitySettings.vSyncCount != 0 || Application.targetFrameRate != -1)
            {
                // A change during the capture means something reset the graphics settings mid-run; it is
                // counted on the summary line instead of leaving the capture silently capped.
                if (m_Phase == Phase.Capturing) m_CapOverrides++;
                // A single re-applied cap can count against both the capture and the flow when
                // both are running.
                if (FlowRunning) m_FlowCapOverrides++;
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
            }
            // Automated runs leave the window unfocused; without runInBackground the client would
            // lose frames.
            Application.runInBackground = true;
        }

        private double m_FirstAliveAt = -1d;

        /// <summary>
        /// Whether the measured phase has started: the local avatar alive while the match reports pvp
        /// active, or the fixed delay after the local avatar was first seen alive.
        /// </summary>
        private bool IsTriggered(double now)
        {
            var avatar = PlayerAvatar.Local;
            bool alive = avatar != null && avatar.IsSpawned && avatar.IsAlive.Value;
            // The first-alive time is kept once set, so the delay trigger counts from the first
            // spawn even if the avatar dies later.
            if (alive && m_FirstAliveAt < 0d) m_FirstAliveAt = now;
            if (m_Delay.HasValue)
                return m_FirstAliveAt >= 0d && now - m_FirstAliveAt >= m_Delay.Value;
            var match = MatchControllerBase.Active;
            return alive && match != null && match.IsSpawned && match.IsPvpActive;
        }

        private void BeginCapture(double now)
        {
            AttachRecorders();
            m_Count = 0;
            m_ShaderCompiles = 0; m_PsoEvents = 0; m_ShaderMs = 0; m_ShaderFrames = 0;
            m_GcAllocBytes = 0; m_GcAllocFrames = 0; m_CapOverrides = 0;
            m_GcAtStart = System.GC.CollectionCount(0);
            m_HeapAtStart = System.GC.GetTotalMemory(forceFullCollection: false);
            m_VoiceStealsAtStart = GameAudio.VoiceSteals;
            m_VoiceDropsAtStart = GameAudio.VoiceDrops;
            // Alive avatars at the start and at the end both appear on the summary line as
            // alive=start/end.
            m_AliveAtStart = AliveAvatars();
            m_CaptureStart = now;
            m_LongFramesLogged = 0;
            m_NextClickAt = now;
            m_MainThread.Reset();
            m_RenderThread.Reset();
            m_Gpu.Reset();
            // The marker breakdown is dev-only.
            if (Debug.isDebugBuild) { m_Breakdown?.Dispose(); m_Breakdown = new MarkerBreakdown(); }
            m_Phase = Phase.Capturing;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Client capture start seconds={0:0.#} trigger={1} alive={2} res={3}x{4} mode={5}",
                m_Seconds, m_Trigger, m_AliveAtStart, Screen.width, Screen.height, Screen.fullScreenMode));
        }

        private void LogLongFrame(float frameMs, double now)
        {
            m_LongFramesLogged++;
            var rig = ThirdPersonCameraRig.Active;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "longFrame ms={0:0.00} at={1:0.000} frame={2} gc={3} proximityHidden={4} focused={5}",
                frameMs, now - m_CaptureStart, Time.frameCount, System.GC.CollectionCount(0) - m_GcAtStart,
                rig != null ? rig.ProximityHiddenCount : -1, Application.isFocused ? 1 : 0));
        }

        // Close a pending press that saw no swing rather than waiting forever.
        private const int ClickTimeoutFrames = 30;

        private void Sample(double now)
        {
            float ms = Time.unscaledDeltaTime * 1000f;
            // Frames past the buffer are not stored, but this can only happen on the last frame,
            // since the fill check below ends the capture.
            if (m_Count < m_Frames.Length) m_Frames[m_Count++] = ms;
            // The breakdown flags frames over 6.060606 ms, the same threshold as the over6_06ms
            // count in the summary.
            m_Breakdown?.Sample(ms > FrameTimeStats.Budget165FpsMs);

            // Every long frame logs its time, capture-window time, gc and camera state, capped per run.
            const float LongFrameMs = 50f;
            if (ms >= LongFrameMs && m_LongFramesLogged < MaxLongFramesLogged)
                LogLongFrame(ms, now);

            // Frame-timing counters: per-thread and gpu attribution.
            FrameTimingManager.CaptureFrameTimings();
            if (FrameTimingManager.GetLatestTimings(1, m_Timing) > 0)
            {
                m_MainThread.Record(m_Timing[0].cpuMainThreadFrameTime);
                m_RenderThread.Record(m_Timing[0].cpuRenderThreadFrameTime);
                m_Gpu.Record(m_Timing[0].gpuFrameTime);
            }
            if (m_ShaderRecorder.Valid && m_ShaderRecorder.Count > 0)
            {
                var shaderSample = m_ShaderRecorder.GetSample(m_ShaderRecorder.Count - 1);
                // ProfilerRecorder values are in nanoseconds; 1e-6 turns them into milliseconds.
                if (shaderSample.Count > 0) { m_ShaderCompiles += shaderSample.Count; m_ShaderMs += shaderSample.Value * 1e-6; m_ShaderFrames++; }
            }
            for (int i = 0; i < m_PsoCount; i++)
                if (m_PsoRecorders[i].Count > 0) m_PsoEvents += m_PsoRecorders[i].GetSample(m_PsoRecorders[i].Count - 1).Count;
            if (m_GcAllocRecorder.Valid)
            {
                long allocated = m_GcAllocRecorder.LastValue;
                // Only frames that actually allocated are counted in gcAllocFrames.
                if (allocated > 0) { m_GcAllocBytes += allocated; m_GcAllocFrames++; }
            }

            QueueSyntheticClick(now);
            if (now - m_CaptureStart >= m_Seconds || m_Count >= m_Frames.Length)
                EndCapture();
        }

        private const int MaxLongFramesLogged = 10;

        private void EndCapture()
        {
            m_Phase = Phase.Done;
            // Releases a synthetic button left down so the client is not left holding attack.
            if (m_ClickDown) QueueMouse(false);
            int gcCollections = System.GC.CollectionCount(0) - m_GcAtStart;
            long gcGrowth = System.GC.GetTotalMemory(forceFullCollection: false) - m_HeapAtStart;
            var s = FrameTimeStats.Compute(m_Frames, m_Count, FrameTimeStats.Budget165FpsMs);
            var culture = CultureInfo.InvariantCulture;

            string shaderCompiles = m_ShaderRecorder.Valid ? m_ShaderCompiles.ToString(culture) : "n/a";
            string gcAlloc = m_GcAllocRecorder.Valid ? string.Format(culture, "{0:0.0}KB gcAllocFrames={1}",
                m_GcAllocBytes / 1024.0, m_GcAllocFrames) : $"n/a gcAllocFrames=n/a";
            var localAvatar = PlayerAvatar.Local;
            bool localAlive = localAvatar != null && localAvatar.IsSpawned && localAvatar.IsAlive.Value;
            string gpu = SystemInfo.graphicsDeviceName != null ? SystemInfo.graphicsDeviceName.Replace(' ', '_') : "unknown";
            GqLog.Info(LogCategory, string.Format(culture,
                "client frames={0} avgFps={1:0.0} low1Fps={2:0.0} low01Fps={3:0.0} maxMs={4:0.00} over6_06ms={5} "
                + "gcCollections={6} shaderCompiles={7} res={8}x{9} vsync={10} targetFps={11} "
                + "seconds={12:0.0} medianMs={13:0.000} p99Ms={14:0.000} shaderMs={15:0.0} shaderFrames={16} heapGrowthKB={17:0.0} gcAlloc={18} "
                + "capOverrides={19} alive={20}/{21} localAlive={22} mode={23} trigger={24} gfx={25} gpu={26}",
                s.Frames, s.AvgFps, s.Low1Fps, s.Low01Fps, s.MaxMs, s.OverThreshold,
                gcCollections, shaderCompiles, Screen.width, Screen.height, QualitySettings.vSyncCount > 0 ? 1 : 0, Application.targetFrameRate,
                s.Seconds, s.MedianMs, s.P99Ms, m_ShaderMs, m_ShaderFrames, gcGrowth / 1024.0, gcAlloc, m_CapOverrides,
                m_AliveAtStart, AliveAvatars(), localAlive ? 1 : 0, Screen.fullScreenMode, m_Trigger,
                SystemInfo.graphicsDeviceType, gpu));
            GqLog.Info(LogCategory, string.Format(culture,
                "frameTiming enabled={0} samples={1} mainAvgMs={2:0.000} mainP99Ms={3:0.000} renderAvgMs={4:0.000} renderP99Ms={5:0.000} "
                + "gpuAvgMs={6:0.000} gpuP99Ms={7:0.000} gpuMaxMs={8:0.000} gcIncremental={9} gcSliceMs={10:0.00}",
                FrameTimingManager.IsFeatureEnabled() ? 1 : 0,
                m_MainThread.Count, m_MainThread.MeanMs, m_MainThread.Percentile(0.99),
                m_RenderThread.MeanMs, m_RenderThread.Percentile(0.99),
                m_Gpu.MeanMs, m_Gpu.Percentile(0.99), m_Gpu.MaxMs,
                GarbageCollector.isIncremental ? 1 : 0, GarbageCollector.incrementalTimeSliceNanoseconds * 1e-6));
            GqLog.Info(LogCategory, string.Format(culture,
                "audioVoices steals={0} drops={1} voices={2} footstepCap={3}",
                GameAudio.VoiceSteals - m_VoiceStealsAtStart, GameAudio.VoiceDrops - m_VoiceDropsAtStart,
                12, 6));
            if (m_PsoCount > 0)
                GqLog.Info(LogCategory, string.Format(culture, "pipelineEvents={0} markers={1}",
                    m_PsoEvents, string.Join(",", m_PsoNames, 0, m_PsoCount)));
            if (m_Breakdown != null)
            {
                GqLog.Info(LogCategory, m_Breakdown.Report(16));
                m_Breakdown.Dispose();
                m_Breakdown = null;
            }

            if (m_Presses > 0 || m_PendingPressFrame >= 0 || m_ClicksQueued > 0)
                GqLog.Info(LogCategory, string.Format(culture,
                    "clickFrameDelta presses={0} sameFrame={1} maxDelta={2} untriggered={3} pending={4} queued={5}",
                    m_Presses, m_SameFrame, m_MaxDelta, m_Untriggered, m_PendingPressFrame >= 0 ? 1 : 0, m_ClicksQueued));

            // A running profile defers -perfQuit to UpdateProfile, which quits once the profile is
            // written; a refused one leaves the quit to the lines below.
            if (!string.IsNullOrEmpty(m_ProfilePath)) StartProfile();
            if (m_ProfileUntil > 0d) return;
            // Each finishing task quits only when no other task is still pending, so the last one
            // to finish quits.
            if (m_Quit && (FlowRunning || AudioPending))
            { GqLog.Info(LogCategory, "Capture done; quitting after the flow or the audio capture (-perfQuit)."); return; }
            if (m_Quit) { GqLog.Info(LogCategory, "Capture done; quitting (-perfQuit)."); Application.Quit(0); }
        }

        // Profile started after the capture's summary line, so the measured frames stay unprofiled.
        private void StartProfile()
        {
            if (!Debug.isDebugBuild || !Profiler.supported)
            {
                GqLog.Info(LogCategory, "-perfProfile ignored: the profiler needs a development build.");
                m_ProfilePath = null;
                return;
            }
            string dir = Path.GetDirectoryName(m_ProfilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // 256 MB of profiler memory.
            Profiler.maxUsedMemory = 256 * 1024 * 1024;
            Profiler.enableAllocationCallstacks = true;   // GC.Alloc attribution per frame
            Profiler.logFile = m_ProfilePath;
            Profiler.enableBinaryLog = true;
            Profiler.enabled = true;
            m_ProfileUntil = Time.realtimeSinceStartupAsDouble + m_ProfileSeconds;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture, "Profiling {0:0.#}s to {1}", m_ProfileSeconds, m_ProfilePath));
        }

        private void UpdateProfile()
        {
            // A zero deadline means no profile is running.
            if (m_ProfileUntil <= 0d || Time.realtimeSinceStartupAsDouble < m_ProfileUntil) return;
            m_ProfileUntil = 0d;
            Profiler.enabled = false;          // writes the binary and closes the log file
            Profiler.enableBinaryLog = false;
            Profiler.enableAllocationCallstacks = false;
            // The log file is cleared only after the profiler has been disabled.
            Profiler.logFile = string.Empty;
            GqLog.Info(LogCategory, "Profile written: " + m_ProfilePath);
            if (m_Quit && !FlowRunning && !AudioPending) Application.Quit(0);
        }

        // Flow capture (-perfFlow): alongside the capture window, a second tally runs until the
        // client returns to the lobby or quits.
        private void StartFlow()
        {
            // The sample window holds 10 s at 2000 fps plus 16, so 20016 frames; each segment
            // holds 2000 * 300 = 600000 frames.
            int flowCapacity = Mathf.CeilToInt(10f * FramesPerSecondCapacity) + 16;
            m_Flow = new FrameFlowTally(FramesPerSecondCapacity * MaxFlowSegmentSeconds, flowCapacity,
                FrameFlowThresholds.Target, 1.0, 5.0);
            GameplayEvents.AnnouncementReceived += m_OnAnnouncement;
            SceneManager.activeSceneChanged += m_OnActiveSceneChanged;
            var activeScene = SceneManager.GetActiveScene();
            m_FlowSceneName = activeScene.IsValid() ? activeScene.name : null;
            m_FlowSceneDirty = true;
            var thresholds = FrameFlowThresholds.Target;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Flow capture armed settleSeconds={0:0.#} tailSeconds={1:0.#} minAvgFps={2:0} minLow1Fps={3:0} "
                + "minFrames={4} maxFightGc={5} segmentCapacity={6}",
                m_Flow.SettleSeconds, FlowTailSeconds, thresholds.MinAvgFps, thresholds.MinLow1Fps,
                thresholds.MinFrames, thresholds.MaxFightGc, FramesPerSecondCapacity * MaxFlowSegmentSeconds));
        }

        // Records the frame into the current segment and re-evaluates the segment label whenever the
        // match controller, its phase or the scene state changed.
        private void UpdateFlow(double now)
        {
            var nm = NetworkManager.Singleton;
            BindNetScenes(nm != null ? nm.SceneManager : null);
            int gcCollections = GC.CollectionCount(0);
            // -1 marks that no GC counter has been found; negative readings are clamped to 0.
            long gcBytes = m_GcAllocRecorder.Valid ? Math.Max(0L, m_GcAllocRecorder.LastValue) : -1;
            var controller = MatchControllerBase.Active;
            // A controller that is no longer spawned counts as no controller, which ends the match
            // segment.
            if (controller != null && !controller.IsSpawned) controller = null;
            int phase = controller != null ? controller.Phase.Value : -1;

            if (m_Flow.HasSegment)
            {
                // Only frames inside a labelled segment are recorded; the frame that opens a
                // segment is not counted in it.
                m_Flow.Record(now, Time.unscaledDeltaTime * 1000f, gcCollections, gcBytes,
                    controller != null && controller.IsPvpActive, Application.isFocused);
            }
            if (m_Flow.TryCompleteWindow(now, out var done))
                GqLog.Info(LogCategory, FrameFlowTally.Format(done));

            // Relabel on the first frame, or when the scene, the loading state, the controller or
            // its phase changed.
            if (!m_Flow.HasSegment || m_FlowSceneDirty || controller != m_FlowController || phase != m_FlowPhase)
            {
                m_FlowController = controller;
                m_FlowPhase = phase;
                m_FlowSceneDirty = false;
                FlowTransition(now);
            }
            // Past the tail after returning to the lobby the tally ends.
            if (m_FlowReturnedAt >= 0d && now - m_FlowReturnedAt >= FlowTailSeconds) EndFlow("returnedToLobby");
        }

        private void FlowTransition(double now)
        {
            string controllerPhase = m_FlowController ? m_FlowController.GetPhaseName((byte)m_FlowPhase) : null;
            bool fightScene = ShaderCompileCounter.IsMatchScene(m_FlowSceneName);
            var bootstrap = GameNetworkBootstrap.Instance;
            // Without a bootstrap instance the staging scene is assumed to be named "Lobby".
            bool lobbyIdle = !string.IsNullOrEmpty(m_FlowSceneName) && m_FlowSceneName == (bootstrap ? bootstrap.StagingSceneName : "Lobby");
            string label = FrameFlowTally.LabelFor(controllerPhase, m_FlowSceneName, lobbyIdle, fightScene, m_FlowSceneLoading);
            bool accepting = m_FlowController || fightScene;
            // A transition that keeps the same label continues the current segment instead of
            // splitting it.
            if (m_Flow.HasSegment && label == m_Flow.CurrentLabel) return;
            if (m_Flow.HasSegment)
            {
                var segment = m_Flow.End(now, GC.CollectionCount(0), GC.GetTotalMemory(false));
                GqLog.Info(LogCategory, FrameFlowTally.Format(segment));
            }
            // The return clock starts only once, and only after a match was seen, so a session
            // that opens in the lobby never ends early.
            if (accepting) m_FlowSeenMatch = true;
            else if (m_FlowReturnedAt < 0d && FrameFlowTally.IsReturnAfterMatch(label, accepting, m_FlowSeenMatch))
                m_FlowReturnedAt = now;   // the clean-return tail clock (FlowTailSeconds)
            // A recorder that was not found yet is looked up again before a measured segment begins.
            if (m_GcAllocRecorder.Valid == false && !FrameFlowTally.IsGatedLabel(label)) AttachRecorders();
            m_Flow.Begin(label, accepting, now, GC.CollectionCount(0), DateTime.UtcNow.Ticks);
        }

        private void EndFlow(string reason)
        {
            // Guards against a second end from quit after the lobby return.
            if (!FlowRunning) return;
            m_FlowDone = true;
            double now = Time.realtimeSinceStartupAsDouble;
            if (m_Flow.HasSegment)
            {
                var segment = m_Flow.End(now, GC.CollectionCount(0), GC.GetTotalMemory(false));
                GqLog.Info(LogCategory, FrameFlowTally.Format(segment));
            }
            GqLog.Info(LogCategory, m_Flow.FormatTotal(reason)
                + string.Format(CultureInfo.InvariantCulture, " capOverrides={0} unfocusedFrames={6} focusLost={7} windowPending={1} res={2}x{3} mode={4} gfx={5}",
                    m_FlowCapOverrides, m_Flow.WindowPending ? 1 : 0, Screen.width, Screen.height,
                    Screen.fullScreenMode, SystemInfo.graphicsDeviceType, m_Flow.TotalUnfocusedFrames,
                    m_Flow.TotalFocusLosses));
            // Unsubscribe only the flow's own subscriptions.
            GameplayEvents.AnnouncementReceived -= m_OnAnnouncement;
            SceneManager.activeSceneChanged -= m_OnActiveSceneChanged;
            BindNetScenes(null);
            if (m_Quit && reason != "quit" && m_Phase == Phase.Done && m_ProfileUntil <= 0d && !AudioPending)
                { GqLog.Info(LogCategory, "Flow done; quitting (-perfQuit)."); Application.Quit(0); }
        }

        private static string DefaultAudioPath()
        {
            // Next to the console log when there is one, else in the persistent data directory.
            string console = Application.consoleLogPath;
            string dir = !string.IsNullOrEmpty(console) ? Path.GetDirectoryName(console) : null;
            return Path.Combine(string.IsNullOrEmpty(dir) ? Application.persistentDataPath : dir, AudioCaptureFileName);
        }

        private void UpdateAudioCapture(double now)
        {
            // Stopping and writing are split across frames: StopRecording is called first, and the
            // wav is written at least 0.2 s later by EndAudioCapture.
            if (m_AudioStoppedAt >= 0d)
            {
                // A short grace after stopping before the wav is written.
                if (now - m_AudioStoppedAt >= 0.2) EndAudioCapture("timeout");
                return;
            }
            // ReferenceEquals tests the C# reference only, so a meter Unity has already destroyed
            // still counts as attached here and is finalized by EndAudioCapture rather than
            // re-attached.
            if (ReferenceEquals(m_AudioMeter, null))
            {
                if (IsTriggered(now) && now >= m_NextListenerLookup)
                {
                    m_NextListenerLookup = now + 0.5;   // not every frame
                    StartAudioCapture(now);
                }
                return;
            }
            // Buffer full: stop writing and finalize.
            if (m_AudioMeter.IsFull) { EndAudioCapture("full"); return; }
            // m_AudioMeter is a UnityEngine.Object, so == null is also true once Unity has
            // destroyed the component while the C# reference is still set; the grace seconds let
            // the mix run past the requested length before recording stops.
            if (m_AudioMeter == null || now - m_AudioStartedAt >= m_AudioSeconds + AudioCaptureGraceSeconds)
            {
                m_AudioMeter.StopRecording();
                m_AudioStoppedAt = now;
            }
        }

        private void StartAudioCapture(double now)
        {
            // The mixed client output is what the local player hears at the active listener.
            var listener = FindAnyObjectByType<AudioListener>();
            if (listener == null || !listener.isActiveAndEnabled) return;
            m_AudioMeter = AudioOutputMeter.Attach(listener.gameObject, m_AudioSeconds);
            m_AudioStartedAt = now;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Audio capture start seconds={0:0.#} rate={1} channels={2} listener={3}",
                m_AudioSeconds, m_AudioMeter.SampleRate, m_AudioMeter.Channels, listener.name));
        }

        private void EndAudioCapture(string reason)
        {
            var meter = m_AudioMeter;
            m_AudioMeter = null;
            m_AudioStoppedAt = -1d;
            m_AudioDone = true;
            // EndAudioCapture may run from quit before any meter was attached; the flags above are
            // set first so AudioPending turns false and the quit checks can proceed either way.
            if (ReferenceEquals(meter, null)) return;
            meter.StopRecording();
            var culture = CultureInfo.InvariantCulture;
            GqLog.Info(LogCategory, string.Format(culture,
                "audioOut seconds={0:0.0} peak={1:0.00} clipped={2}",
                meter.RecordedSeconds, AudioOutputMeter.PeakDb(meter.Peak), meter.Clipped));
            try
            {
                meter.WriteWav(m_AudioPath);
                GqLog.Info(LogCategory, string.Format(culture,
                    "Audio capture written: {0} (reason={1} rate={2} channels={3} frames={4})",
                    m_AudioPath, reason, meter.SampleRate, meter.RecordedChannels, meter.RecordedFrames));
            }
            catch (System.Exception ex)
            {
                GqLog.Warn(LogCategory, $"Audio capture not written to {m_AudioPath}: {ex.Message}");
            }
            if (meter != null) Destroy(meter);
            if (m_Quit && reason != "quit" && m_Phase == Phase.Done && m_ProfileUntil <= 0d && !FlowRunning)
                { GqLog.Info(LogCategory, "Audio capture done; quitting (-perfQuit)."); Application.Quit(0); }
        }

        private void OnActiveSceneChanged(Scene _, Scene next)
        {
            m_FlowSceneName = next.IsValid() ? next.name : null;
            m_FlowSceneDirty = true;
        }

        /// <summary>
        /// Subscribes the scene-event tracker to exactly one network scene manager at a time. Unbinding also
        /// settles a pending scene load.
        /// </summary>
        private void BindNetScenes(NetworkSceneManager scenes)
        {
            if (scenes == m_FlowNetScenes) return;
            if (m_FlowNetScenes != null) m_FlowNetScenes.OnSceneEvent -= m_OnSceneEvent;
            m_FlowNetScenes = scenes;
            // The handler is attached only while the flow runs, but unbinding always happens.
            // After EndFlow, a null bind stops any later rebind.
            if (scenes != null && FlowRunning) scenes.OnSceneEvent += m_OnSceneEvent;
            // Switching managers drops any loading state left by the old one, so a lost completion
            // event cannot leave the flow stuck in loading.
            SetSceneLoading(false);
        }

        /// <summary>
        /// A load or synchronize opens the scene-loading state; a completed load or synchronization closes it.
        /// </summary>
        private void OnSceneEvent(SceneEvent sceneEvent)
        {
            switch (sceneEvent.SceneEventType)
            {
                case SceneEventType.Load:
                case SceneEventType.Synchronize:
                    SetSceneLoading(true);
                    break;
                case SceneEventType.LoadEventCompleted:
                case SceneEventType.LoadComplete:
                case SceneEventType.SynchronizeComplete:
                    SetSceneLoading(false);
                    break;
            }
        }

        /// <summary>
        /// A change marks the scene state dirty, so the next update re-evaluates the segment label.
        /// </summary>
        private void SetSceneLoading(bool loading)
        {
            if (loading == m_FlowSceneLoading) return;
            m_FlowSceneLoading = loading;
            m_FlowSceneDirty = true;
        }

        private void OnAnnouncement(Announcement announcement)
        {
            if (FlowRunning && announcement.type == AnnouncementType.PhaseChange)
                m_Flow.MarkWindow(Time.realtimeSinceStartupAsDouble);
        }

        private static int AliveAvatars()
        {
            int alive = 0;
            var avatars = PlayerAvatar.All;
            for (int i = 0; i < avatars.Count; i++)
            {
                var a = avatars[i];
                if (a != null && a.IsSpawned && a.IsAlive.Value) alive++;
            }
            return alive;
        }

        // -- Synthetic clicks --

        private void BindReader(PlayerInputReader reader)
        {
            if (reader == m_Reader) return;
            if (m_Reader != null) m_Reader.AttackPressed -= m_OnAttackPressed;
            m_Reader = reader;
            if (reader != null) reader.AttackPressed += m_OnAttackPressed;
        }

        private void OnAttackPressed(double realtime)
        {
            if (m_Phase != Phase.Capturing) return;
            // A second press before the first swing resolved closes the first as untriggered.
            if (m_PendingPressFrame >= 0) { m_Presses++; m_Untriggered++; }
            m_PendingPressFrame = Time.frameCount;
        }

        private void QueueSyntheticClick(double now)
        {
            if (m_ClicksPerSecond <= 0f) return;
            // The button is released the frame after each press, so every click is one down and
            // one up with nothing in between.
            if (m_ClickDown) { QueueMouse(false); return; }
            if (now >= m_NextClickAt)
            {
                // The next click is scheduled from now, not from the old deadline, so slow frames
                // lower the rate instead of queuing a burst.
                m_NextClickAt = now + 1.0 / m_ClicksPerSecond;
                QueueMouse(true);
                m_ClicksQueued++;
            }
        }

        private void QueueMouse(bool down)
        {
            var mouse = Mouse.current;
            m_ClickDown = down;
            // The down state is recorded even with no mouse, so EndCapture still tries to release
            // it.
            if (mouse == null) return;
            InputSystem.QueueStateEvent(mouse, new MouseState().WithButton(MouseButton.Left, down));
        }

        // Finds the shader-compiler marker, the pipeline/program markers and the GC allocation counter
        // among the available profiler recorders; retried until all are found.
        private void AttachRecorders()
        {
            // The lookup is skipped once every recorder is found; until then it runs again because
            // markers appear only after their first use.
            if (m_ShaderRecorder.Valid && m_GcAllocRecorder.Valid && m_PsoCount == m_PsoRecorders.Length)
            {
                return;
            }
            var descriptions = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(descriptions);
            foreach (var handle in descriptions)
            {
                string name = ProfilerRecorderHandle.GetDescription(handle).Name;
                if (!m_ShaderRecorder.Valid && Array.IndexOf(s_ShaderMarkers, name) >= 0)
                {
                    m_ShaderRecorder = new ProfilerRecorder(handle, 1);
                    m_ShaderRecorder.Start();
                    continue;
                }
                // Named pipeline/program events: a spike near one is a first-use cost. First occurrence
                // of each name wins.
                if (m_PsoCount < m_PsoRecorders.Length && name != null && Array.IndexOf(s_ShaderMarkers, name) < 0)
                {
                    bool isPipeline = name.IndexOf("PipelineState", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("CreateGPUProgram", StringComparison.Ordinal) >= 0;
                    if (isPipeline && Array.IndexOf(m_PsoNames, name) < 0)
                    {
                        m_PsoNames[m_PsoCount] = name;
                        m_PsoRecorders[m_PsoCount] = new ProfilerRecorder(handle, 1);
                        m_PsoRecorders[m_PsoCount].Start();
                        m_PsoCount++;
                        continue;
                    }
                }
                if (!m_GcAllocRecorder.Valid && name == GcAllocCounter)
                {
                    m_GcAllocRecorder = new ProfilerRecorder(handle, 1);
                    m_GcAllocRecorder.Start();
                }
            }
        }
    }
}
