using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Client.Presentation;
using QuasaVik.Client.Settings;
using QuasaVik.Core;
using QuasaVik.Gameplay.Match;
using UnityEngine;

namespace QuasaVik.Client.Audio
{
    /// <summary>
    /// Two bed layers for a long session: music and ambience. Music plays over the menu and the
    /// hub, and falls silent while a round is running — the ambience layer is the round's own bed
    /// then, and music fades back in when the match controller goes away. The decision both fades
    /// read is whether <see cref="MatchControllerBase.Active"/> is spawned.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BackgroundAudio : MonoBehaviour
    {
        /// <summary>Sample rate of both synthesized loops.</summary>
        public const int SampleRate = 48000;

        /// <summary>Bed level relative to the per-category volume: these tones are authored loud for synthesis headroom, not for the mix.</summary>
        public const float MusicGain = 0.22f;

        /// <summary>Ambience level relative to the per-category volume.</summary>
        public const float AmbienceGain = 0.3f;

        /// <summary>Seconds for a layer to either fully arrive or fully leave.</summary>
        public const float FadeSeconds = 2f;

        private const string LogCategory = "Audio";
        /// <summary>
        /// The static is cleared on subsystem registration so that with domain reload off no stale
        /// instance survives between play sessions.
        /// </summary>
        private static BackgroundAudio s_Instance;

        private AudioSource m_Music;
        private AudioSource m_Ambience;
        private Task<float[][]> m_Synthesis; // { music, ambience } host float loops
        private int m_RenderMs;

        private float[] m_Chunk;                      // scratch buffer for chunked clip writes
        private ClipUpload m_MusicUpload;
        private ClipUpload m_AmbienceUpload;
        private int m_UploadFrames;
        private bool m_HasMusic;                      // the layer's clip is uploaded and audible
        private bool m_HasAmbience;

        private bool m_Ready;                         // both layers uploaded
        private float m_MusicFade;                    // 0..1
        private float m_AmbienceFade;

        public static BackgroundAudio Instance => s_Instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_Instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureInstance()
        {
            // Nothing is created when the process presents nothing or an instance already exists.
            if (s_Instance != null || !ClientContext.ShouldPresent)
            {
                return;
            }

            new GameObject("BackgroundAudio").AddComponent<BackgroundAudio>();
        }

        /// <summary>One-hot layer targets for world state: the bed under menu and hub, the ambience under a round.</summary>
        public static void Targets(bool inMatch, out float music, out float ambience)
        {
            music = inMatch ? 0f : 1f;
            ambience = inMatch ? 1f : 0f;
        }

        /// <summary>
        /// Moves a 0..1 fade toward its target by <paramref name="deltaSeconds"/> / seconds-to-arrive,
        /// so a 2 s fade takes its whole 2 s regardless of frame rate or frame spikes.
        /// </summary>
        public static float StepFade(float current, float target, float deltaSeconds, float fadeSeconds)
        {
            // !(f > 0) also catches NaN and jumps straight to the target. Example: a 2 s fade at
            // dt 0.5 moves 0.25.
            return !(fadeSeconds > 0f) ? target : Mathf.MoveTowards(current, target, Mathf.Max(0f, deltaSeconds) / fadeSeconds);
        }

        private void Awake()
        {
            // A duplicate destroys its whole GameObject so only one pair of layers ever plays.
            if (s_Instance != null && s_Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // This check precedes registering the static, so a non-presenting process leaves
            // Instance null.
            if (!ClientContext.ShouldPresent)
            {
                // Processes that present nothing never get a source or a synthesis task.
                enabled = false;
                return;
            }

            s_Instance = this;
            DontDestroyOnLoad(gameObject);

            m_Music = CreateSource("Music");
            m_Ambience = CreateSource("Ambience");

            // Synthesis runs off the main thread; clip creation and writes happen later in
            // UploadClips, a chunk per frame.
            m_Chunk = new float[SampleRate];
            m_Synthesis = Task.Run(() =>
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                float[][] clips =
                {
                    BackgroundAudioSynth.Music(SampleRate),
                    BackgroundAudioSynth.Ambience(SampleRate),
                };
                // The render time is written on the worker thread and read on the main thread,
                // hence the volatile access.
                Volatile.Write(ref m_RenderMs, (int)stopwatch.ElapsedMilliseconds);
                return clips;
            });
        }

        private void OnDestroy()
        {
            if (s_Instance == this)
            {
                s_Instance = null;
            }
        }

        private AudioSource CreateSource(string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(transform, false);
            AudioSource source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            // Priority 16 on a 0–256 scale where lower is more important, so voice stealing spares
            // the beds.
            source.priority = 16;
            // Sources start at zero volume and are only played by Apply once a positive volume
            // arrives.
            source.volume = 0f;
            return source;
        }

        private void Update()
        {
            // Once Ready the uploads are skipped; before that, one layer may already play while
            // the other uploads.
            if (!m_Ready && !UploadClips())
            {
                return; // clips are still arriving — nothing moves until they exist
            }

            MatchControllerBase controller = MatchControllerBase.Active;
            Targets(controller != null && controller.IsSpawned, out float musicTarget, out float ambienceTarget);
            // Unscaled time keeps fades and ducks moving while the game's time scale is paused or
            // slowed.
            float deltaTime = Time.unscaledDeltaTime;
            // A layer without its clip holds its fade at 0, so it fades in from silence once
            // uploaded.
            m_MusicFade = m_HasMusic ? StepFade(m_MusicFade, musicTarget, deltaTime, FadeSeconds) : 0f;
            m_AmbienceFade = m_HasAmbience ? StepFade(m_AmbienceFade, ambienceTarget, deltaTime, FadeSeconds) : 0f;

            // Per-category volume times layer gain, fade and the current duck.
            ClientSettings settings = ClientSettings.Current;
            float duck = AudioMix.DuckGain(GameAudio.DuckLevelAt(Time.unscaledTime));
            // The layer gain, fade and duck are folded into the per-asset factor, which Gain
            // clamps to 0..1.
            Apply(m_Music, AudioMix.Gain(settings.Volume(AudioCategory.Music), MusicGain * m_MusicFade * duck));
            Apply(m_Ambience, AudioMix.Gain(settings.Volume(AudioCategory.Ambience), AmbienceGain * m_AmbienceFade * duck));
        }

        /// <summary>
        /// Advances the layers' uploads one step, music first. Returns whether at least one layer
        /// is audible; false while synthesis is still running or when it failed.
        /// </summary>
        private bool UploadClips()
        {
            if (m_Synthesis != null && !TryStartUploads())
            {
                return false;
            }

            // Music uploads completely before ambience starts, one chunk per frame.
            ClipUpload upload = m_MusicUpload != null ? m_MusicUpload : m_AmbienceUpload;
            if (upload == null)
            {
                return m_HasMusic || m_HasAmbience;
            }

            upload.Step(m_Chunk);
            m_UploadFrames++;
            if (upload.Done)
            {
                if (upload == m_MusicUpload)
                {
                    m_Music.clip = upload.Clip;
                    m_MusicUpload = null;
                    m_HasMusic = true;
                }
                else
                {
                    m_Ambience.clip = upload.Clip;
                    m_AmbienceUpload = null;
                    m_HasAmbience = true;
                }

                if (m_MusicUpload == null && m_AmbienceUpload == null)
                {
                    m_Ready = true;
                    GqLog.Info(LogCategory, string.Format(
                        CultureInfo.InvariantCulture,
                        "loops=music,ambience renderMs={0} uploadFrames={1}",
                        Volatile.Read(ref m_RenderMs),
                        m_UploadFrames));
                    // The scratch is dropped only after both uploads finish; a later Step would
                    // need it again.
                    m_Chunk = null; // both uploads done — release the scratch
                }
            }

            return m_HasMusic || m_HasAmbience;
        }

        /// <summary>
        /// Collects the finished synthesis and starts both layers' uploads. A failed synthesis or
        /// loops the upload cannot take log once and disable the component.
        /// </summary>
        private bool TryStartUploads()
        {
            if (!m_Synthesis.IsCompleted)
            {
                return false;
            }

            // A faulted or cancelled task yields null here instead of throwing from Result.
            float[][] clips = m_Synthesis.Status == TaskStatus.RanToCompletion ? m_Synthesis.Result : null;
            // The task is cleared before validation, so a failure is reported only once.
            m_Synthesis = null;
            if (clips == null || clips[0] == null || clips[1] == null)
            {
                Fail("synthesis failed; no music or ambience.");
                return false;
            }

            if (!ClipUpload.Fits(clips[0].Length) || !ClipUpload.Fits(clips[1].Length))
            {
                Fail(string.Format(
                    CultureInfo.InvariantCulture,
                    "loops of {0} and {1} frames break the upload rules; no music or ambience.",
                    clips[0].Length,
                    clips[1].Length));
                return false;
            }

            m_MusicUpload = new ClipUpload("gq-music", clips[0], SampleRate);
            m_AmbienceUpload = new ClipUpload("gq-ambience", clips[1], SampleRate);
            return true;
        }

        private void Fail(string reason)
        {
            GqLog.Warn(LogCategory, "Background audio " + reason);
            // Disabling stops Update, so nothing retries after a failure.
            enabled = false;
        }

        private static void Apply(AudioSource source, float volume)
        {
            source.volume = volume;
            // Stopping at zero frees the voice; replaying later restarts the loop from its
            // beginning.
            if (volume > 0f)
            {
                if (!source.isPlaying)
                {
                    source.Play();
                }
            }
            else if (source.isPlaying)
            {
                source.Stop();
            }
        }
    }
}
