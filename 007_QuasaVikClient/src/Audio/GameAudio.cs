using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Client.Audio.Synthesis;
using QuasaVik.Client.Presentation;
using QuasaVik.Client.Settings;
using QuasaVik.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.Audio
{
    /// <summary>
    /// Plays the generated cue bank through a small fixed voice pool split across categorized
    /// sources, a listener-relative mixer bus, cooldowns, and optional positional emission.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameAudio : MonoBehaviour
    {
        public const int VoiceCount = 12;
        public const int SampleRate = 48000;
        public const float MinDistance = 1.5f;
        public const float MaxDistance = 32f;
        public const float EmitterRadius = 1.0f;
        /// <summary>Priority level counted as non-spatial; <see cref="PlayInternal"/> passes <c>-1</c> for UI cues.</summary>
        public const float NonSpatialPriority = -1f;
        /// <summary>Concurrent footstep cap: faster states step closer together and would otherwise fill the pool.</summary>
        public const int MaxFootstepVoices = 6;
        /// <summary>
        /// Per-sound ring size for the world-position cooldown check.
        /// </summary>
        private const int RecentWorldPlaysPerSound = 8;
        private const float ListenerLookupIntervalSeconds = 1f;
        private const string LogCategory = "Audio";

        private static readonly int SoundCount = System.Enum.GetValues(typeof(GameSound)).Length;
        private static GameAudio s_Instance;
        /// <summary>
        /// Four take slots per sound, indexed as sound*4+take.
        /// </summary>
        private readonly AudioClip[] m_Clips = new AudioClip[SoundCount * 4];
        private readonly int[] m_TakeCount = new int[SoundCount];
        private readonly byte[] m_LastTake = new byte[SoundCount];
        private readonly float[] m_LastPlayed = new float[SoundCount];
        private readonly WorldPlay[] m_RecentWorld = new WorldPlay[SoundCount * RecentWorldPlaysPerSound];
        private readonly int[] m_RecentWorldNext = new int[SoundCount];
        private AudioSource[] m_Voices;
        private AudioCategory[] m_VoiceCategory;
        private bool[] m_VoiceFootstep;
        private float[] m_VoicePriority;
        private bool[] m_VoiceBusy;
        private int m_NextVoice;
        private AudioListener m_Listener;
        private float m_NextListenerLookup;
        private uint m_Random = 0xA341316Cu;
        private int[] m_Sequence;
        private float[][] m_Pending;
        private string[] m_ClipNames;
        private Task m_Render;
        private int m_Rendered;
        private int m_RenderMs;
        private int m_Cancelled;
        private int m_Uploaded;
        private int m_ClipCount;
        private ClipUpload m_Upload;
        private float[] m_Chunk;
        private long m_UploadedFrames;
        private int m_UploadFrames;

        public static GameAudio Instance => s_Instance;
        /// <summary>Emissions that stopped a busy voice to play.</summary>
        public static int VoiceSteals { get; private set; }
        public static int VoiceDrops { get; private set; }

        /// <summary>Lets Play-mode domain-less entry boot a fresh instance.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Statics survive a Play-mode entry without a domain reload, so they are cleared here
            // before any scene loads.
            s_Instance = null;
            s_UiRoots.Clear();
            s_LastHover = null;
            s_LastHoverAt = float.NegativeInfinity;
            s_DuckStartedAt = float.NegativeInfinity;
            s_DuckHoldUntil = float.NegativeInfinity;
            VoiceSteals = 0;
            VoiceDrops = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void EnsureInstance()
        {
            if (s_Instance != null || !ClientContext.ShouldPresent)
            {
                return;
            }

            // Awake runs inside AddComponent and registers the new instance.
            new GameObject("GameAudio").AddComponent<GameAudio>();
        }

        public static void Play(GameSound sound, float volume = 1f) =>
            s_Instance?.PlayInternal(sound, Vector3.zero, spatial: false, volume, pan: 0f);

        /// <summary>
        /// Screen-space cues can be panned at their existing source. The voice stays non-spatial, so
        /// world footstep and death cues retain the mono <see cref="PlayAt"/> contract.
        /// </summary>
        public static void Play(GameSound sound, float volume, float pan) =>
            s_Instance?.PlayInternal(sound, Vector3.zero, spatial: false, volume, pan);

        public static void PlayAt(GameSound sound, Vector3 position, float volume = 1f) =>
            s_Instance?.PlayInternal(sound, position, spatial: true, volume, pan: 0f);

        /// <summary>
        /// Unity rejects stereo panning on playback sources using any spatial algorithm. Keep pan as
        /// an argument for every caller so one authoritative UI placement can reach the device mix;
        /// world emitters intentionally discard it and retain distance-driven spatialization.
        /// </summary>
        public static float StereoPan(bool spatial, float pan) =>
            !spatial && !float.IsNaN(pan) ? Mathf.Clamp(pan, -1f, 1f) : 0f;

        /// <summary>Which sounds alternate footsteps and may therefore share a capped voice group.</summary>
        public static bool IsFootstep(GameSound sound) =>
            sound == GameSound.Footstep || sound == GameSound.FootstepRight;

        /// <summary>Concurrency cap for a sound itself: footsteps share a small group so faster
        /// movement states cannot fill the whole pool; every other sound may use all voices.</summary>
        public static int VoiceCap(GameSound sound) => IsFootstep(sound) ? MaxFootstepVoices : VoiceCount;

        public static void PlayDeath(Vector3 position, bool local)
        {
            if (local)
            {
                Play(GameSound.Death, 0.9f);
            }
            else
            {
                PlayAt(GameSound.Death, position, 0.85f);
            }
        }

        /// <summary>
        /// Holds the non-spatial bus down for <paramref name="holdSeconds"/> so the narration, the
        /// victory fanfare, and the match-start horn do not fight other cues.
        /// </summary>
        public static void Duck(float holdSeconds) =>
            AudioMix.TriggerDuck(Time.unscaledTime, holdSeconds, ref s_DuckStartedAt, ref s_DuckHoldUntil);

        /// <summary>Non-spatial bus level at <paramref name="now"/>. Public so the state can be tested.</summary>
        public static float DuckLevelAt(float now) =>
            AudioMix.DuckLevel(now, s_DuckStartedAt, s_DuckHoldUntil);

        /// <summary>How long a played cue should hold the non-spatial bus down.</summary>
        public static float DuckHoldSeconds(GameSound sound) => sound switch
        {
            GameSound.Announcement or GameSound.Warning => 1.5f,
            GameSound.Victory or GameSound.Defeat => 2.5f,
            GameSound.KillConfirm => 0.6f,
            GameSound.Death => 1.2f,
            GameSound.MatchFound => 1.0f,
            _ => 0f,
        };

        /// <summary>
        /// Runtime holders select settings and focus, but UI-move cues need Unity's semantic
        /// events before a slider, toggle, or menu click pops.
        /// </summary>
        public static void AttachUi(VisualElement root)
        {
            // HashSet.Add fails for a root already attached, which prevents registering the
            // callbacks twice.
            if (root == null || !s_UiRoots.Add(root))
            {
                return;
            }

            root.RegisterCallback<PointerEnterEvent>(OnUiPointerEnter, TrickleDown.TrickleDown);
            root.RegisterCallback<ClickEvent>(OnUiClick, TrickleDown.TrickleDown);
            root.RegisterCallback<ChangeEvent<bool>>(OnUiBoolChanged, TrickleDown.TrickleDown);
            root.RegisterCallback<ChangeEvent<string>>(OnUiStringChanged, TrickleDown.TrickleDown);
            root.RegisterCallback<ChangeEvent<int>>(OnUiIntChanged, TrickleDown.TrickleDown);
            root.RegisterCallback<ChangeEvent<float>>(OnUiFloatChanged, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Removes the callbacks that <see cref="AttachUi"/> registered on the same root.
        /// </summary>
        public static void DetachUi(VisualElement root)
        {
            if (root == null || !s_UiRoots.Remove(root))
            {
                return;
            }

            root.UnregisterCallback<PointerEnterEvent>(OnUiPointerEnter, TrickleDown.TrickleDown);
            root.UnregisterCallback<ClickEvent>(OnUiClick, TrickleDown.TrickleDown);
            root.UnregisterCallback<ChangeEvent<bool>>(OnUiBoolChanged, TrickleDown.TrickleDown);
            root.UnregisterCallback<ChangeEvent<string>>(OnUiStringChanged, TrickleDown.TrickleDown);
            root.UnregisterCallback<ChangeEvent<int>>(OnUiIntChanged, TrickleDown.TrickleDown);
            root.UnregisterCallback<ChangeEvent<float>>(OnUiFloatChanged, TrickleDown.TrickleDown);
            // A remembered hover whose element left every panel is cleared so the detached tree is
            // not kept alive. An element still in a panel stays remembered.
            if (s_LastHover != null && s_LastHover.panel == null)
            {
                s_LastHover = null;
            }
        }

        public static AudioCategory CategoryOf(GameSound sound)
        {
            switch (sound)
            {
                case >= GameSound.Footstep and <= GameSound.Land:
                case >= GameSound.Death and <= GameSound.FootstepRight:
                    return AudioCategory.Sfx;
                default:
                    return AudioCategory.Ui;
            }
        }

        public static float Cooldown(GameSound sound) => sound switch
        {
            GameSound.UiHover => 0.045f,
            GameSound.UiAdjust => 0.055f,
            GameSound.Footstep or GameSound.FootstepRight => 0.12f,
            GameSound.Error => 0.12f,
            GameSound.KillConfirm => 0.08f,
            GameSound.ZoneTick => 0.2f,
            GameSound.MatchFound => 1.0f,
            _ => 0.015f,
        };

        private void Awake()
        {
            // Only one instance survives; a second component destroys its whole GameObject.
            if (s_Instance != null && s_Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            if (!ClientContext.ShouldPresent)
            {
                // When presentation is off, the component stays in place but never builds voices
                // or starts rendering; m_Render stays null, so Update disables itself.
                enabled = false;
                return;
            }

            s_Instance = this;
            DontDestroyOnLoad(gameObject);
            // -Infinity makes every first play pass the cooldown check.
            System.Array.Fill(m_LastPlayed, float.NegativeInfinity);
            for (int i = 0; i < m_RecentWorld.Length; i++)
            {
                m_RecentWorld[i].Time = float.NegativeInfinity;
            }

            m_Voices = new AudioSource[VoiceCount];
            m_VoiceCategory = new AudioCategory[VoiceCount];
            m_VoiceFootstep = new bool[VoiceCount];
            m_VoicePriority = new float[VoiceCount];
            m_VoiceBusy = new bool[VoiceCount];
            for (int index = 0; index < m_Voices.Length; index++)
            {
                var go = new GameObject("Voice" + index);
                go.transform.SetParent(transform, false);
                var source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                // Doppler would shift frequencies while the camera moves.
                source.dopplerLevel = 0f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = MinDistance;
                source.maxDistance = MaxDistance;
                // Placeholder priority; PlayInternal sets the real value on every play.
                source.priority = 112;
                m_Voices[index] = source;
            }

            // Cues render off the main thread, then upload in slices.
            m_Sequence = RenderSequence();
            m_Pending = new float[m_Clips.Length][];
            m_ClipNames = new string[m_Clips.Length];
            for (int sound = 0; sound < SoundCount; sound++)
            {
                m_TakeCount[sound] = TakesOf((GameSound)(byte)sound);
                string baseName = "gq_" + ((GameSound)(byte)sound).ToString().ToLowerInvariant();
                for (int take = 0; take < m_TakeCount[sound]; take++)
                {
                    m_ClipNames[sound * 4 + take] =
                        take == 0 ? baseName : baseName + "_t" + take;
                }
            }

            m_Render = Task.Run(RenderAll);
            ClientSettings.Current.Changed += OnSettingsChanged;
        }

        private void OnDestroy()
        {
            // Owning the Task lets shutdown stop synthesis at the next cue boundary.
            Volatile.Write(ref m_Cancelled, 1);
            if (s_Instance == this)
            {
                s_Instance = null;
                ClientSettings.Current.Changed -= OnSettingsChanged;
            }
        }

        /// <summary>Take-major order over the render order, so every sound's first take becomes audible early.</summary>
        public static int[] RenderSequence()
        {
            int total = 0;
            for (int i = 0; i < CueBank.RenderOrder.Length; i++)
            {
                total += TakesOf(CueBank.RenderOrder[i]);
            }

            var sequence = new int[total];
            int position = 0;
            // Take-major order: every sound's take 0 comes before any take 1. With takes {A:3,
            // B:1}, the order is A0, B0, A1, A2.
            for (int take = 0; take < 4; take++)
            {
                for (int i = 0; i < CueBank.RenderOrder.Length; i++)
                {
                    var sound = CueBank.RenderOrder[i];
                    if (take < TakesOf(sound))
                    {
                        // Clip index is sound*4+take, matching the four-slot stride of m_Clips.
                        // TakesOf caps takes at 4, so one sound never reaches into the next
                        // sound's slots.
                        sequence[position++] = (byte)sound * 4 + take;
                    }
                }
            }

            return sequence;
        }

        /// <summary>Non-repeating take choice: any take but the one that just played.</summary>
        public static int PickTake(ref uint state, int takes, int last)
        {
            if (takes <= 1)
            {
                return 0;
            }

            // Xorshift sticks at zero forever, so a zero state is reseeded before stepping.
            if (state == 0)
            {
                state = 0x9E3779B9u;
            }

            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // Draws from takes-1 values and skips past the last take: with 4 takes and last 2,
            // picks 0,1,2 become takes 0,1,3, so a take never repeats back to back. A last value
            // outside the range leaves the plain pick, which still lies in 0..takes-2.
            int pick = (int)(state % (uint)(takes - 1));
            return pick < last ? pick : pick + 1;
        }

        /// <summary>Take count the clip bank is sized for; values beyond it are clamped. Negative counts fall back to one clip.</summary>
        private static int TakesOf(GameSound sound) =>
            System.Math.Max(1, System.Math.Min(4, CueBank.Takes(sound)));

        private void RenderAll()
        {
            var clock = Stopwatch.StartNew();
            for (int slot = 0; slot < m_Sequence.Length; slot++)
            {
                if (Volatile.Read(ref m_Cancelled) != 0)
                {
                    return;
                }

                int clipIndex = m_Sequence[slot];
                // Runs off the main thread and touches no Unity objects, only plain arrays.
                m_Pending[clipIndex] = CueBank.Render((GameSound)(byte)(clipIndex / 4), clipIndex % 4, SampleRate);
                if (slot == m_Sequence.Length - 1)
                {
                    // Total synthesis time, reported once the upload finishes.
                    Volatile.Write(ref m_RenderMs, (int)clock.ElapsedMilliseconds);
                }

                // Published after m_Pending is written, so the main thread never reads a slot
                // index before its samples are stored.
                Volatile.Write(ref m_Rendered, slot + 1);
            }
        }

        private void Update()
        {
            if (m_Render == null)
            {
                enabled = false;
                return;
            }

            int rendered = Volatile.Read(ref m_Rendered);
            int frames = 0;
            // Budget of about one second of audio frames per Update; an upload larger than that
            // continues over later frames through m_Upload.
            while (frames < SampleRate)
            {
                if (m_Upload == null)
                {
                    if (m_Uploaded >= rendered)
                    {
                        break; // caught up with the renderer; it continues in the background
                    }

                    int clipIndex = m_Sequence[m_Uploaded];
                    float[] samples = m_Pending[clipIndex];
                    // The reference is dropped once it is taken, so the sample buffer can be
                    // collected after upload and is never uploaded twice.
                    m_Pending[clipIndex] = null;
                    if (samples == null || samples.Length == 0 || !ClipUpload.Fits(samples.Length))
                    {
                        GqLog.Warn(LogCategory, "cue " + m_ClipNames[clipIndex] + " skipped: "
                            + (samples == null ? 0 : samples.Length) + " frames break the upload rules.");
                        m_Uploaded++;
                        continue;
                    }

                    // The shared chunk buffer is allocated only when the first long cue appears,
                    // and it is reused for later long cues.
                    if (samples.Length > 120000 && m_Chunk == null)
                    {
                        m_Chunk = new float[SampleRate];
                    }

                    m_Upload = new ClipUpload(m_ClipNames[clipIndex], samples, SampleRate);
                }

                frames += m_Upload.Step(m_Chunk);
                if (m_Upload.Done)
                {
                    // m_Uploaded still points at the clip in progress, so it is advanced only
                    // after the finished clip is stored.
                    m_Clips[m_Sequence[m_Uploaded]] = m_Upload.Clip;
                    m_ClipCount++;
                    m_UploadedFrames += m_Upload.Frames;
                    m_Upload = null;
                    m_Uploaded++;
                }
            }

            // Counts frames that did upload work, for the summary log.
            if (frames > 0)
            {
                m_UploadFrames++;
            }

            // Slots skipped for breaking the upload rules count as uploaded too, so this condition
            // is reached even when some cues are missing.
            if (m_Uploaded >= m_Sequence.Length)
            {
                GqLog.Info(LogCategory, string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "cues={0} frames={1} renderMs={2} uploadFrames={3}",
                    m_ClipCount, m_UploadedFrames, Volatile.Read(ref m_RenderMs), m_UploadFrames));
                FinishUpload();
                return;
            }

            // Ends uploading when the renderer stopped early, whether cancelled or faulted, and
            // everything it produced is already in; without this Update would run every frame
            // forever.
            if (m_Upload == null && m_Render.IsCompleted && m_Uploaded >= Volatile.Read(ref m_Rendered))
            {
                // A faulted renderer stops all future cues; keep the client playable and make the
                // missing audio diagnosable instead of leaving a quiet per-frame branch behind.
                var fault = m_Render.Exception?.GetBaseException();
                GqLog.Warn(LogCategory, "cue synthesis failed after " + m_Uploaded
                    + " of " + m_Sequence.Length + " clips" + (fault != null ? ": " + fault.Message : "."));
                FinishUpload();
            }
        }

        private void FinishUpload()
        {
            m_Pending = null;
            m_Chunk = null;
            // Releases the render buffers and stops the per-frame work once the bank is final.
            m_Render = null;
            enabled = false;
        }

        private void OnSettingsChanged(ClientSettings settings)
        {
            if (m_Voices == null)
            {
                return;
            }

            for (int i = 0; i < m_Voices.Length; i++)
            {
                // Idle voices are skipped; PlayInternal sets the volume when a voice next starts.
                if (m_Voices[i] != null && m_Voices[i].isPlaying)
                {
                    m_Voices[i].volume = settings.Volume(m_VoiceCategory[i]);
                }
            }
        }

        private void PlayInternal(GameSound sound, Vector3 position, bool spatial, float volume, float pan)
        {
            // The byte cast wraps an out-of-range enum into 0..255, so index is never negative.
            // The upper bound check still rejects undefined values.
            int index = (byte)sound;
            // A sound counts as playable once its take 0 exists; later takes may still be missing.
            if (index < 0 || index >= SoundCount || m_Voices == null || m_Clips[index * 4] == null)
            {
                return; // bank still uploading or clips unavailable; silent, like the headless build
            }

            var category = CategoryOf(sound);
            float categoryVolume = ClientSettings.Current.Volume(category);
            if (!AudioMix.IsAudible(categoryVolume, volume))
            {
                // Intentional settings silence must exhaust no cooldown, voice, or world-dedup slot.
                return;
            }
            float now = Time.unscaledTime;
            float cooldown = Cooldown(sound);
            float priority = NonSpatialPriority;
            if (spatial)
            {
                priority = Vector3.Distance(ListenerPosition(), position);
                // Cues beyond MaxDistance are dropped before they take any voice or dedup slot.
                if (priority > MaxDistance || IsWorldCoolingDown(index, position, now, cooldown))
                {
                    return;
                }
            }
            else if (now - m_LastPlayed[index] < cooldown)
            {
                return;
            }

            for (int i = 0; i < m_Voices.Length; i++)
            {
                // Busy state is snapshotted once, so both PickVoice overloads and the steal check
                // below see the same view.
                m_VoiceBusy[i] = m_Voices[i].isPlaying;
            }

            bool footstep = IsFootstep(sound);
            int slot = footstep
                ? PickVoice(m_VoiceBusy, m_VoicePriority, m_VoiceFootstep, m_NextVoice, priority, MaxFootstepVoices)
                : PickVoice(m_VoiceBusy, m_VoicePriority, m_NextVoice, priority);
            if (slot < 0)
            {
                VoiceDrops++;
                return;
            }

            // Cooldown state is written only after a voice is secured, so dropped plays do not
            // suppress the next attempt.
            if (spatial)
            {
                RememberWorldPlay(index, position, now);
            }
            else
            {
                m_LastPlayed[index] = now;
                // Arm the non-spatial duck only once the voice is in hand: a suppressed play dipped
                // the bus while nothing sounded and cut the in-flight voice's level with it.
                AudioMix.TriggerDuck(now, DuckHoldSeconds(sound), ref s_DuckStartedAt, ref s_DuckHoldUntil);
            }

            var source = m_Voices[slot];
            if (m_VoiceBusy[slot])
            {
                VoiceSteals++;
                source.Stop();
            }

            int take = PickTake(ref m_Random, m_TakeCount[index], m_LastTake[index]);
            var clip = m_Clips[index * 4 + take];
            if (clip == null)
            {
                // A later take may not be uploaded yet; take 0 was checked non-null above and
                // comes first in the render order.
                take = 0; // bank still uploading; the first clip is always present
                clip = m_Clips[index * 4];
            }

            // Records the take that actually played, including the fallback, so the next choice
            // avoids it.
            m_LastTake[index] = (byte)take;
            m_NextVoice = (slot + 1) % m_Voices.Length;
            m_VoicePriority[slot] = priority;
            m_VoiceCategory[slot] = category;
            m_VoiceFootstep[slot] = footstep;
            // Category volume is set on the source, and the per-call volume goes to PlayOneShot.
            // That lets OnSettingsChanged retune a playing voice without losing its per-call
            // scale.
            source.volume = categoryVolume;
            source.spatialBlend = spatial ? 1f : 0f;
            source.panStereo = StereoPan(spatial, pan);
            source.transform.position = spatial ? position : transform.position;
            // Maps distance to Unity's source priority, where a lower number is more important: 0
            // m gives 96 and 32 m gives 224. Non-spatial cues take 64, which ranks above every
            // world cue.
            source.priority = spatial
                ? Mathf.RoundToInt(Mathf.Lerp(96f, 224f, priority / MaxDistance))
                : 64;
            source.pitch = RandomPitch(sound);
            source.PlayOneShot(clip, Mathf.Clamp01(volume));
        }

        /// <summary>
        /// Selects an idle fixed source first, then steals only when the incoming emission has equal
        /// or higher priority.
        /// </summary>
        public static int PickVoice(
            IReadOnlyList<bool> busy,
            IReadOnlyList<float> priorities,
            int start,
            float priority)
        {
            int size = busy.Count;
            int steal = -1;
            float worst = float.NegativeInfinity;
            for (int i = 0; i < size; i++)
            {
                int candidate = (start + i) % size;
                if (!busy[candidate])
                {
                    return candidate;
                }

                // Distance is priority for spatial work, so larger value means less important.
                float value = priorities[candidate];
                if (value > worst)
                {
                    worst = value;
                    steal = candidate;
                }
            }

            // Steals only a voice whose distance priority is at least the incoming one; a
            // non-spatial cue passes -1, so it can take any spatial voice or another UI voice,
            // while a spatial cue at distance 10 loses to every busy voice closer than 10. With
            // every voice busy and none farther away, the result is -1 and the play is dropped.
            return steal >= 0 && worst >= priority ? steal : -1;
        }

        /// <summary>
        /// Adds a per-group concurrency cap on top of <see cref="PickVoice(IReadOnlyList{bool}, IReadOnlyList{float}, int, float)"/>:
        /// with fewer than <paramref name="cap"/> busy group voices the choice is the ordinary one
        /// (idle first, else steal only at equal-or-higher priority); at the cap an incoming
        /// emission competes with the group only, so faster footstep states can never fill the
        /// shared pool and starve an unrelated sound. <paramref name="cap"/> >= pool size is the
        /// ordinary choice exactly.
        /// </summary>
        public static int PickVoice(
            IReadOnlyList<bool> busy,
            IReadOnlyList<float> priorities,
            IReadOnlyList<bool> inGroup,
            int start,
            float priority,
            int cap)
        {
            int size = busy.Count;
            if (cap >= size)
            {
                return PickVoice(busy, priorities, start, priority);
            }

            int groupCount = 0;
            int steal = -1;
            float worst = float.NegativeInfinity;
            for (int i = 0; i < size; i++)
            {
                int candidate = (start + i) % size;
                // Idle voices and busy voices outside the group neither count toward the cap nor
                // become steal candidates here.
                if (!busy[candidate] || !inGroup[candidate])
                {
                    continue;
                }

                groupCount++;
                float value = priorities[candidate];
                if (value > worst)
                {
                    worst = value;
                    steal = candidate;
                }
            }

            // Below the cap the group places no limit, and the ordinary choice may still steal a
            // non-footstep voice. Only at the cap does the choice narrow to the group's farthest
            // busy voice, so the group never grows beyond the cap.
            if (groupCount < cap)
            {
                return PickVoice(busy, priorities, start, priority);
            }

            return steal >= 0 && worst >= priority ? steal : -1;
        }

        private bool IsWorldCoolingDown(int sound, Vector3 position, float now, float cooldown)
        {
            int baseIndex = sound * RecentWorldPlaysPerSound;
            for (int i = baseIndex; i < baseIndex + RecentWorldPlaysPerSound; i++)
            {
                // Plays older than this sound's cooldown are ignored. The initial -Infinity times
                // never block, since now minus -Infinity is +Infinity.
                if (now - m_RecentWorld[i].Time >= cooldown)
                {
                    continue;
                }

                // Same sound within EmitterRadius (1 m) during its cooldown counts as a duplicate;
                // the same sound farther away still plays.
                if ((m_RecentWorld[i].Position - position).sqrMagnitude < EmitterRadius * EmitterRadius)
                {
                    return true;
                }
            }

            return false;
        }

        private void RememberWorldPlay(int sound, Vector3 position, float now)
        {
            // Ring of 8 per sound: the ninth play overwrites the oldest.
            int slot = sound * RecentWorldPlaysPerSound + m_RecentWorldNext[sound];
            m_RecentWorld[slot].Position = position;
            m_RecentWorld[slot].Time = now;
            m_RecentWorldNext[sound] = (m_RecentWorldNext[sound] + 1) % RecentWorldPlaysPerSound;
        }

        private Vector3 ListenerPosition()
        {
            if (m_Listener == null || !m_Listener.isActiveAndEnabled)
            {
                // Lookup is throttled to once a second, because FindAnyObjectByType scans the
                // scene. Until a listener is found, distances are measured from this object.
                if (Time.unscaledTime >= m_NextListenerLookup)
                {
                    m_NextListenerLookup = Time.unscaledTime + ListenerLookupIntervalSeconds;
                    m_Listener = FindAnyObjectByType<AudioListener>();
                }
            }

            return m_Listener != null ? m_Listener.transform.position : transform.position;
        }

        private float RandomPitch(GameSound sound)
        {
            m_Random ^= m_Random << 13;
            m_Random ^= m_Random >> 17;
            m_Random ^= m_Random << 5;
            // Takes the low 24 bits scaled to [0,1]. The result spans 1±0.075 for footsteps and
            // inventory moves, and 1±0.035 for everything else.
            float unit = (m_Random & 0x00FFFFFFu) / 16777215f;
            float range = IsFootstep(sound) || sound == GameSound.InventoryMove ? 0.075f : 0.035f;
            return 1f + ((unit * 2f) - 1f) * range;
        }

        // UI Toolkit does not surface a single "button was constructed" event. Attach once when a
        // runtime holder adopts the VisualTreeAsset, then translate semantic descendant events here.
        private static VisualElement s_LastHover;
        private static float s_LastHoverAt;
        private static readonly HashSet<VisualElement> s_UiRoots = new();
        private static float s_DuckStartedAt = float.NegativeInfinity;
        private static float s_DuckHoldUntil = float.NegativeInfinity;

        private static void OnUiPointerEnter(PointerEnterEvent evt)
        {
            var control = FindControl(evt.target as VisualElement);
            float now = Time.unscaledTime;
            // Moving within the same control does not repeat the hover, and a new control within
            // 45 ms is also suppressed.
            if (control == null || control == s_LastHover || now - s_LastHoverAt < Cooldown(GameSound.UiHover))
            {
                return;
            }
            s_LastHover = control;
            s_LastHoverAt = now;
            Play(GameSound.UiHover, 0.42f);
        }

        private static void OnUiClick(ClickEvent evt)
        {
            var button = FindControl(evt.target as VisualElement) as Button;
            if (button == null || !button.enabledInHierarchy)
            {
                return;
            }

            // Checks cancel words first, so a name containing both kinds of word, such as
            // "cancelsave", plays the cancel sound.
            string name = (button.name ?? string.Empty).ToLowerInvariant();
            if (name.Contains("close") || name.Contains("cancel") || name.Contains("back")
                || name.Contains("leave") || name.Contains("logout") || name.Contains("quit")
                || name.Contains("decline"))
            {
                Play(GameSound.UiCancel, 0.72f);
            }
            else if (name.Contains("join") || name.Contains("host") || name.Contains("play")
                || name.Contains("save") || name.Contains("accept") || name.Contains("confirm")
                || name.Contains("ready") || name.Contains("submit"))
            {
                Play(GameSound.UiConfirm, 0.78f);
            }
            else
            {
                Play(GameSound.UiClick, 0.64f);
            }
        }

        private static void OnUiBoolChanged(ChangeEvent<bool> evt)
        {
            // Sound follows the new state: on plays confirm, off plays cancel.
            if (evt.target is Toggle toggle && toggle.enabledInHierarchy)
            {
                Play(evt.newValue ? GameSound.UiConfirm : GameSound.UiCancel, 0.55f);
            }
        }

        private static void OnUiStringChanged(ChangeEvent<string> evt)
        {
            if (evt.target is DropdownField dropdown && dropdown.enabledInHierarchy)
            {
                Play(GameSound.UiAdjust, 0.5f);
            }
        }

        private static void OnUiIntChanged(ChangeEvent<int> evt)
        {
            if (evt.target is SliderInt slider && slider.enabledInHierarchy)
            {
                Play(GameSound.UiAdjust, 0.38f);
            }
        }

        private static void OnUiFloatChanged(ChangeEvent<float> evt)
        {
            if (evt.target is Slider slider && slider.enabledInHierarchy)
            {
                Play(GameSound.UiAdjust, 0.34f);
            }
        }

        private static VisualElement FindControl(VisualElement element)
        {
            while (element != null)
            {
                // Walks up from the event target, so a hit on a button's label or child element
                // resolves to the button itself.
                if ((element is Button or Toggle or DropdownField or Slider or SliderInt)
                    && element.enabledInHierarchy
                    && element.resolvedStyle.display != DisplayStyle.None)
                {
                    return element;
                }

                element = element.parent;
            }

            return null;
        }

        /// <summary>First take of a sound; kept for callers that want the baseline clip.</summary>
        public static float[] Synthesize(GameSound sound) => CueBank.Render(sound, 0, SampleRate);

        public static float[] Synthesize(GameSound sound, int take) => CueBank.Render(sound, take, SampleRate);

        /// <summary>Absolute peak of a cue.</summary>
        public static float Peak(GameSound sound) => CueBank.Peak(sound);

        public static float Duration(GameSound sound) => CueBank.Seconds(sound);

        private struct WorldPlay
        {
            public Vector3 Position;
            public float Time;
        }
    }
}
