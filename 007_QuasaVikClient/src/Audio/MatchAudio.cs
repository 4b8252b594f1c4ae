using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Client.Audio.Synthesis;
using QuasaVik.Client.Presentation;
using QuasaVik.Client.Settings;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Client.Audio
{
    /// <summary>
    /// The match-gameplay background cues: a heartbeat held while the local player's health is
    /// low, and a hum rising as they stand outside the play area, plus one-shot cues for kills
    /// and play-area snaps. Both loops are synthesized off the main thread at startup and
    /// uploaded to clips a chunk per frame; their fades run on unscaled time.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MatchAudio : MonoBehaviour
    {
        /// <summary>The heartbeat's loudness under the local mix at full fade (0-1).</summary>
        public const float HeartbeatGain = 0.55f;

        /// <summary>The zone hum's loudness under the local mix at full fade (0-1).</summary>
        public const float ZoneHumGain = 0.32f;

        /// <summary>The heartbeat's fade-in and fade-out time, seconds.</summary>
        public const float HeartbeatFadeSeconds = 0.6f;

        /// <summary>The zone hum's fade-in and fade-out time, seconds.</summary>
        public const float ZoneHumFadeSeconds = 0.8f;

        /// <summary>The log category of every line from this emitter.</summary>
        private const string LogCategory = "Audio";

        /// <summary>Seconds between scene lookups for the active listener while it is missing or switched off.</summary>
        private const float ListenerLookupIntervalSeconds = 1f;

        /// <summary>
        /// The one emitter allowed per play session; a second component destroys itself in Awake.
        /// </summary>
        private static MatchAudio s_Instance;

        private CombatClientEvents.HitConfirmHandler m_OnHit;
        private CombatClientEvents.DamageTakenHandler m_OnDamage;
        private bool m_Subscribed;

        private AudioSource m_Heartbeat;
        private AudioSource m_Hum;

        /// <summary>The off-thread heartbeat + zone hum synthesis; consumed for both clips' uploads.</summary>
        private Task<float[][]> m_Synthesis;
        private int m_RenderMs;
        private float[] m_Chunk;
        private ClipUpload m_HeartbeatUpload;
        private ClipUpload m_HumUpload;
        private int m_UploadFrames;
        private bool m_HasHeartbeat;
        private bool m_HasHum;
        private bool m_Ready;

        /// <summary>The heartbeat's current 0-1 fade.</summary>
        private float m_HeartbeatFade;

        /// <summary>The zone hum's current 0-1 fade.</summary>
        private float m_HumFade;

        private AudioListener m_Listener;
        private float m_NextListenerLookup;

        /// <summary>The live instance, or null while none exists.</summary>
        public static MatchAudio Instance => s_Instance;

        /// <summary>Drops the instance so a new play session re-arms the emitter.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_Instance = null;
        }

        /// <summary>
        /// Builds the emitter before the first scene loads when the role says audio belongs here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void EnsureInstance()
        {
            // Skips creation when an instance already exists or this client does not present
            // audio, so no second emitter is built.
            if (s_Instance != null || !ClientContext.ShouldPresent)
            {
                return;
            }

            GameObject go = new GameObject(nameof(MatchAudio));
            go.AddComponent<MatchAudio>();
        }

        /// <summary>Whether a hit message is the killing blow, read off the message's flags.</summary>
        public static bool IsKillConfirm(HitFlags flags)
        {
            return (flags & HitFlags.Damaged) != 0 && (flags & HitFlags.Killed) != 0;
        }

        /// <summary>Whether the match at this stage has ended.</summary>
        public static bool IsMatchOver(MatchStage stage)
        {
            return stage == MatchStage.Ended;
        }

        private void Awake()
        {
            // A duplicate removes its whole GameObject before it can create sources or start
            // synthesis.
            if (s_Instance != null && s_Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // Without presentation the component stays disabled and never synthesizes or
            // subscribes.
            if (!ClientContext.ShouldPresent)
            {
                enabled = false;
                return;
            }

            s_Instance = this;
            DontDestroyOnLoad(gameObject);

            // The delegates are cached so the same instances can later be removed from the events;
            // a fresh method-group conversion would not match on unsubscribe.
            m_OnHit = OnHitConfirm;
            m_OnDamage = OnDamageTaken;

            m_Heartbeat = CreateSource("Heartbeat", 0f);
            // The heartbeat stays fully 2D, while the hum is mostly 3D so it can pan toward the
            // play-area boundary.
            m_Hum = CreateSource("ZoneHum", 0.9f);

            int rate = 48000;
            // One second of samples at 48000 Hz is 48000 floats; this buffer is reused for every
            // upload step and released when both clips are done.
            m_Chunk = new float[rate];

            // This runs on a pool thread and touches no Unity API; its only shared state is the
            // timing written through Volatile.
            m_Synthesis = Task.Run(() =>
            {
                Stopwatch work = Stopwatch.StartNew();
                float[][] clips = { BackgroundAudioSynth.Heartbeat(rate), BackgroundAudioSynth.ZoneHum(rate) };
                // Published with Volatile.Write because the main thread reads it when logging the
                // upload summary.
                Volatile.Write(ref m_RenderMs, (int)work.ElapsedMilliseconds);
                return clips;
            });

            Subscribe();
        }

        private void OnEnable()
        {
            Subscribe();
        }

        private void OnDisable()
        {
            // The flag keeps a second disable from unsubscribing twice.
            if (m_Subscribed)
            {
                m_Subscribed = false;
                CombatClientEvents.HitConfirmReceived -= m_OnHit;
                CombatClientEvents.DamageTakenReceived -= m_OnDamage;
            }

            // Silence both loops and reset their fades so a re-enabled emitter starts from zero
            if (m_Heartbeat != null)
            {
                // The sources are null when Awake returned early, so both loops are guarded by one
                // check.
                m_Heartbeat.Stop();
                m_Hum.Stop();
                m_HeartbeatFade = 0f;
                m_HumFade = 0f;
            }
        }

        private void OnDestroy()
        {
            if (s_Instance == this)
            {
                s_Instance = null;
            }
        }

        private void Subscribe()
        {
            // Called from both Awake and OnEnable; the checks keep a duplicate or disabled emitter
            // out and stop the handlers from being added twice.
            if (s_Instance != this || m_Subscribed || m_OnHit == null)
            {
                return;
            }

            m_Subscribed = true;
            CombatClientEvents.HitConfirmReceived += m_OnHit;
            CombatClientEvents.DamageTakenReceived += m_OnDamage;
        }

        private AudioSource CreateSource(string sourceName, float spatialBlend)
        {
            GameObject go = new GameObject(sourceName);
            go.transform.SetParent(transform, false);
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;

            source.spatialBlend = spatialBlend;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;

            // Distances far beyond any play space keep the loudness flat; only the pan follows the source
            source.minDistance = 10000f;
            // The one-unit span above minDistance keeps the linear rolloff curve valid.
            source.maxDistance = 10001f;
            source.priority = 32;
            source.volume = 0f;
            return source;
        }

        private void OnHitConfirm(in HitConfirm message)
        {
            if (IsKillConfirm(message.Flags))
            {
                GameAudio.Play(GameSound.KillConfirm, 0.85f);
            }
        }

        private void OnDamageTaken(in DamageTaken message)
        {
            DamageType type = message.Type;
            if (type == DamageType.Zone)
            {
                GameAudio.Play(GameSound.ZoneTick);
            }
        }

        private void Update()
        {
            // Nothing is played or faded until at least one loop clip has finished uploading.
            if (!m_Ready && !UploadClips())
            {
                return;
            }

            float deltaTime = Time.unscaledDeltaTime;
            float masterVolume = ClientSettings.Current.SfxVolume;

            MatchControllerBase match = MatchControllerBase.Active;
            // Without a spawned match, the default stage is checked instead.
            bool matchOver = IsMatchOver(match != null && match.IsSpawned ? match.Stage.Value : default(MatchStage));
            PlayerAvatar local = PlayerAvatar.Local;
            bool playerAlive = !matchOver && local != null && local.IsSpawned && local.IsAlive.Value;

            PlayerVitals vitals = playerAlive ? local.Vitals : null;
            // Falls back to full health when there are no vitals or MaxHealth is not positive,
            // which avoids division by zero; for example, 30 of 100 health gives 0.3.
            float healthFraction = vitals != null && vitals.MaxHealth > 0f
                ? vitals.Health.Value / vitals.MaxHealth
                : 1f;
            float heartbeatTarget = vitals != null && m_HasHeartbeat
                ? AudioMix.HeartbeatGain(healthFraction)
                : 0f;
            m_HeartbeatFade = BackgroundAudio.StepFade(m_HeartbeatFade, heartbeatTarget, deltaTime, HeartbeatFadeSeconds);
            // Pitch changes only while the target is above zero, so a fading-out heartbeat keeps
            // its last pitch.
            if (heartbeatTarget > 0f)
            {
                m_Heartbeat.pitch = AudioMix.HeartbeatPitch(healthFraction);
            }

            // At full fade the heartbeat sits at 0.55 of the mix gain, before the SFX volume is
            // applied.
            Apply(m_Heartbeat, AudioMix.Gain(masterVolume, HeartbeatGain * m_HeartbeatFade));

            float humTarget = 0f;
            if (!matchOver && m_HasHum && ZoneBoundaryPresenter.TryReadPlayArea(match, out Vector3 areaCenter, out float halfExtent))
            {
                // The hum sits at the boundary point nearest the listener, so its pan points back to the play area
                Vector3 listener = ListenerPosition();
                // When the player is dead or absent, the distance is measured from the listener
                // instead.
                float distance = AudioMix.DistanceOutside(playerAlive ? local.RenderPosition : listener, areaCenter, halfExtent);
                humTarget = AudioMix.ZoneHumGain(distance);
                m_Hum.transform.position = AudioMix.NearestRingPoint(listener, areaCenter, halfExtent);
                m_Hum.spatialBlend = AudioMix.ZoneHumSpatialBlend(distance);
            }

            // Without a readable play area the target stays 0, so the hum fades out over 0.8 s
            // rather than cutting off.
            m_HumFade = BackgroundAudio.StepFade(m_HumFade, humTarget, deltaTime, ZoneHumFadeSeconds);
            Apply(m_Hum, AudioMix.Gain(masterVolume, ZoneHumGain * m_HumFade));
        }

        /// <summary>
        /// Starts the uploads once synthesis is done, then steps the pending upload one chunk per
        /// call. Returns whether at least one loop is ready to play.
        /// </summary>
        private bool UploadClips()
        {
            if (m_Synthesis != null)
            {
                if (!TryStartUploads())
                {
                    return false;
                }
            }

            // The heartbeat uploads first and the hum after it, one chunk per frame.
            ClipUpload upload = m_HeartbeatUpload ?? m_HumUpload;
            if (upload == null)
            {
                // Nothing left to upload; ready if either clip has made it through.
                return m_HasHeartbeat || m_HasHum;
            }

            upload.Step(m_Chunk);
            m_UploadFrames++;
            if (upload.Done)
            {
                if (upload == m_HeartbeatUpload)
                {
                    m_Heartbeat.clip = upload.Clip;
                    m_HeartbeatUpload = null;
                    m_HasHeartbeat = true;
                }
                else
                {
                    m_Hum.clip = upload.Clip;
                    m_HumUpload = null;
                    m_HasHum = true;
                }

                if (m_HeartbeatUpload == null && m_HumUpload == null)
                {
                    m_Ready = true;
                    // Drops the 48000-float buffer once no upload needs it.
                    m_Chunk = null;
                    GqLog.Info(LogCategory, string.Format(
                        CultureInfo.InvariantCulture,
                        "loops=heartbeat,zone-hum renderMs={0} uploadFrames={1}",
                        Volatile.Read(ref m_RenderMs), m_UploadFrames));
                }
            }

            return m_HasHeartbeat || m_HasHum;
        }

        private bool TryStartUploads()
        {
            if (!m_Synthesis.IsCompleted)
            {
                return false;
            }

            // A faulted or cancelled task yields null, so Result is never read and never rethrows.
            float[][] clips = m_Synthesis.Status == TaskStatus.RanToCompletion
                ? m_Synthesis.Result
                : null;
            // Cleared in every case so a failed synthesis is not inspected again.
            m_Synthesis = null;
            if (clips == null || clips[0] == null || clips[1] == null)
            {
                GqLog.Warn(LogCategory, "Match audio synthesis failed; no heartbeat or zone hum.");
                // Disabling stops Update, and OnDisable unsubscribes from both events.
                enabled = false;
                return false;
            }

            // Both lengths are checked before either upload is created, so neither loop starts if
            // either one is rejected.
            if (!ClipUpload.Fits(clips[0].Length) || !ClipUpload.Fits(clips[1].Length))
            {
                GqLog.Warn(LogCategory, string.Format(
                    CultureInfo.InvariantCulture,
                    "Match audio loops of {0} and {1} frames break the upload rules; no heartbeat or zone hum.",
                    clips[0].Length, clips[1].Length));
                enabled = false;
                return false;
            }

            int rate = 48000;
            m_HeartbeatUpload = new ClipUpload("gq-heartbeat", clips[0], rate);
            m_HumUpload = new ClipUpload("gq-zone-hum", clips[1], rate);
            return true;
        }

        /// <summary>The active listener's position, or this transform's while there is none.</summary>
        private Vector3 ListenerPosition()
        {
            if (m_Listener == null || !m_Listener.isActiveAndEnabled)
            {
                // Scene lookups are throttled to one per second while no usable listener exists.
                if (Time.unscaledTime >= m_NextListenerLookup)
                {
                    m_NextListenerLookup = Time.unscaledTime + ListenerLookupIntervalSeconds;
                    m_Listener = FindAnyObjectByType<AudioListener>();
                }
            }

            return m_Listener != null ? m_Listener.transform.position : transform.position;
        }

        private static void Apply(AudioSource source, float volume)
        {
            source.volume = volume;
            // A silent source is stopped rather than left playing at zero volume, and it restarts
            // when volume returns.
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
