/*
 * Creates one persistent scheduler before the first scene loads, and only when presentation runs
 * and incremental collection is on. Each frame it treats the match as quiet while the active
 * controller is spawned, not ended and has PvP off. The start of a quiet window begins collection,
 * one incremental time slice per frame, until the collector reports no work left. Collection then
 * ends with a log of the phase name and the frame count. Once started, collection continues even
 * if the quiet window ends.
 */
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Match;
using UnityEngine;
using UnityEngine.Scripting;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Runs incremental garbage collection while the visible match is in a deliberate quiet beat.
    /// It changes only collector pacing and emits a compact timing line; no gameplay state is involved.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MatchGcScheduler : MonoBehaviour
    {
        static MatchGcScheduler s_Instance;

        bool m_WasQuiet;
        byte m_WasPhase;
        bool m_Collecting;
        int m_Frames;
        string m_PhaseName;

        /// <summary>
        /// Clears the static so a reference left from an earlier play session cannot stop
        /// EnsureInstance from creating a new scheduler.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => s_Instance = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void EnsureInstance()
        {
            if (s_Instance != null || !ClientContext.ShouldPresent
                || !GarbageCollector.isIncremental)
                return;
            new GameObject(nameof(MatchGcScheduler)).AddComponent<MatchGcScheduler>();
        }

        /// <summary>Deliberate quiet begins on entering quiet or on a change of phase while quiet.</summary>
        public static bool QuietWindowStarted(bool wasQuiet, byte wasPhase, bool quiet, byte phase)
            => quiet && (!wasQuiet || phase != wasPhase);

        void Awake()
        {
            // Any second scheduler destroys its own object, leaving the first in place.
            if (s_Instance != null && s_Instance != this) { Destroy(gameObject); return; }
            s_Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void OnDestroy()
        {
            if (s_Instance == this) s_Instance = null;
        }

        void Update()
        {
            var controller = MatchControllerBase.Active;
            bool quiet = controller != null && controller.IsSpawned
                && controller.Stage.Value != MatchStage.Ended && !controller.PvpEnabled.Value;
            byte phase = quiet ? controller.Phase.Value : (byte)0;
            // A window start that arrives while already collecting is not restarted; since the
            // previous state is still updated, that start is consumed and not replayed later.
            if (QuietWindowStarted(m_WasQuiet, m_WasPhase, quiet, phase) && !m_Collecting)
            {
                m_Collecting = true;
                m_Frames = 0;
                m_PhaseName = controller.GetPhaseName(phase);
            }
            m_WasQuiet = quiet;
            m_WasPhase = phase;

            if (!m_Collecting) return;
            ++m_Frames;
            // True means work remains, so collecting resumes next frame.
            if (GarbageCollector.CollectIncremental(GarbageCollector.incrementalTimeSliceNanoseconds))
                return;

            m_Collecting = false;
            GqLog.Info("Perf", string.Format(CultureInfo.InvariantCulture,
                "GC window phase={0} frames={1}", m_PhaseName, m_Frames));
        }
    }
}
