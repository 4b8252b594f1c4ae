/*
 * Plays combat sounds through two fixed pools of child AudioSource voices: short one-shots, and
 * timed loops that stop on their own. Initialize must run first. It builds the pools once,
 * subscribes to settings changes and preloads clip data; until then, play calls return silently.
 * Play2D and Play3D share Play, which takes the next free one-shot voice in round-robin order,
 * while PlayLoop reuses the loop voice that ends soonest. Update stops loops whose time is up, and
 * the settings handler reapplies the master volume to every voice.
 */
using QuasaVik.Client.Combat;
using UnityEngine;

namespace QuasaVik.Client.Audio
{
    /// <summary>Fixed pools of one-shot and looping voices for combat sounds.</summary>
    [DisallowMultipleComponent]
    public sealed class CombatAudio : MonoBehaviour
    {
        public const int OneShotVoices = 16;
        public const int LoopVoices = 4;
        public const float MinDistance = 2f;
        public const float MaxDistance = 45f;

        AudioSource[] m_OneShots;
        AudioSource[] m_Loops;
        /// <summary>
        /// Time.time at which each loop voice should stop; 0 marks a free voice, so it always wins
        /// the soonest-ending choice in PlayLoop.
        /// </summary>
        float[] m_LoopUntil;
        /// <summary>
        /// Gain for each loop before the master volume is applied, kept so settings changes can
        /// rebuild the voice volume.
        /// </summary>
        float[] m_LoopGain;
        bool m_Subscribed;
        CombatFeelConfig m_Config;
        /// <summary>
        /// Xorshift state for pitch jitter; it must be nonzero, since zero would only ever produce
        /// zero.
        /// </summary>
        uint m_Random = 0x2545F491u;
        int m_Next;

        public void Initialize(CombatFeelConfig config)
        {
            m_Config = config;
            // A repeat call only swaps the config; voices are never built twice and the handler is
            // never subscribed twice.
            if (m_OneShots != null)
                return;
            m_OneShots = new AudioSource[OneShotVoices];
            for (var i = 0; i < OneShotVoices; i++)
                m_OneShots[i] = CreateVoice("OneShot" + i, false);
            m_Loops = new AudioSource[LoopVoices];
            m_LoopUntil = new float[LoopVoices];
            m_LoopGain = new float[LoopVoices];
            for (var i = 0; i < LoopVoices; i++)
                m_Loops[i] = CreateVoice("Loop" + i, true);
            Settings.ClientSettings.Current.Changed += OnSettingsChanged;
            m_Subscribed = true;
            // Load clip data up front so the first gameplay use does not decompress lazily.
            if (config == null)
                return;
            // Walks every enum value from SwingLight through FireLoop by number.
            for (var sound = CombatSound.SwingLight; sound <= CombatSound.FireLoop; sound++)
            {
                var clip = config.Clip(sound);
                if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
                    clip.LoadAudioData();
            }
        }

        public void Play2D(CombatSound sound, float volume = 1f) { Play(sound, Vector3.zero, false, volume); }

        public void Play3D(CombatSound sound, Vector3 position, float volume = 1f) { Play(sound, position, true, volume); }

        public bool PlayLoop(CombatSound sound, Vector3 position, float seconds, float volume = 1f)
        {
            var clip = m_Config != null ? m_Config.Clip(sound) : null;
            var master = Settings.ClientSettings.Current.SfxVolume;
            // Written as !(seconds > 0f) so a NaN duration is rejected along with zero and
            // negative ones.
            if (clip == null || m_Loops == null || !AudioMix.IsAudible(master, volume) || !(seconds > 0f))
                return false;
            // Reuse the loop voice ending soonest; the fixed pool bounds how many loops play at once.
            var selected = 0;
            // Ties keep the lower index. For example, with ends {5, 0, 0, 9}, voice 1 is chosen.
            for (var i = 1; i < m_Loops.Length; i++)
                if (m_LoopUntil[i] < m_LoopUntil[selected]) selected = i;
            var source = m_Loops[selected];
            source.transform.position = position;
            source.clip = clip;
            m_LoopGain[selected] = Mathf.Clamp01(volume) * MixTrim(sound);
            source.volume = AudioMix.Gain(master, m_LoopGain[selected]);
            source.pitch = Pitch(sound);
            source.Play();
            m_LoopUntil[selected] = Time.time + seconds;
            return true;
        }

        public void StopAll()
        {
            if (m_OneShots == null)
                return;
            for (var i = 0; i < m_OneShots.Length; i++)
                m_OneShots[i].Stop();
            for (var i = 0; i < m_Loops.Length; i++)
            {
                m_Loops[i].Stop();
                m_LoopUntil[i] = 0f;
            }
        }

        public static float JitteredPitch(ref uint state, float jitter)
        {
            var value = state == 0 ? 0x2545F491u : state;
            value ^= value << 13;
            value ^= value >> 17;
            value ^= value << 5;
            state = value;
            // Keeps the low 24 bits and scales them into [0, 1], so the result lies in [1 -
            // bounded, 1 + bounded]. For example, jitter 0.1 and unit 0.75 give 1 + 0.5 × 0.1 =
            // 1.05.
            var unit = (value & 0x00FFFFFFu) / 16777215f;
            var bounded = float.IsNaN(jitter) ? 0f : Mathf.Clamp(jitter, 0f, 0.5f);
            return 1f + (unit * 2f - 1f) * bounded;
        }

        void Update()
        {
            if (m_Loops == null) return;
            var now = Time.time;
            for (var i = 0; i < m_Loops.Length; i++)
                if (m_LoopUntil[i] > 0f && now >= m_LoopUntil[i])
                {
                    m_LoopUntil[i] = 0f;
                    m_Loops[i].Stop();
                }
        }

        void OnDisable() { StopAll(); }

        void OnDestroy()
        {
            if (!m_Subscribed) return;
            m_Subscribed = false;
            Settings.ClientSettings.Current.Changed -= OnSettingsChanged;
        }

        void OnSettingsChanged(Settings.ClientSettings settings)
        {
            if (m_OneShots == null) return;
            var master = settings.SfxVolume;
            for (var i = 0; i < m_OneShots.Length; i++)
                m_OneShots[i].volume = master;
            for (var i = 0; i < m_Loops.Length; i++)
                m_Loops[i].volume = AudioMix.Gain(master, m_LoopGain[i]);
        }

        void Play(CombatSound sound, Vector3 position, bool spatial, float volume)
        {
            var clip = m_Config != null ? m_Config.Clip(sound) : null;
            var master = Settings.ClientSettings.Current.SfxVolume;
            if (clip == null || m_OneShots == null || !AudioMix.IsAudible(master, volume)) return;
            var source = NextVoice();
            source.volume = master;
            // 2D and 3D sounds share the same voices, so the blend is reset on every play.
            source.spatialBlend = spatial ? 1f : 0f;
            if (spatial) source.transform.position = position;
            source.pitch = Pitch(sound);
            source.PlayOneShot(clip, Mathf.Clamp01(volume) * MixTrim(sound));
        }

        AudioSource NextVoice()
        {
            // Scans from m_Next and wraps around. For example, with 16 voices, m_Next = 14, and
            // voices 14 and 15 busy, voice 0 is returned and m_Next becomes 1.
            for (var i = 0; i < m_OneShots.Length; i++)
            {
                var candidate = (m_Next + i) % m_OneShots.Length;
                if (!m_OneShots[candidate].isPlaying)
                {
                    m_Next = (candidate + 1) % m_OneShots.Length;
                    return m_OneShots[candidate];
                }
            }
            // All voices busy: interrupt the next pool slot instead.
            var source = m_OneShots[m_Next];
            // The oldest slot in rotation is cut off so the new sound still plays.
            source.Stop();
            m_Next = (m_Next + 1) % m_OneShots.Length;
            return source;
        }

        float Pitch(CombatSound sound)
        {
            // For example, a pitchJitter of 0.2 becomes 0.29 for Eat and 0.09 for ProvisionalTick.
            // Because JitteredPitch clamps to 0.5, a base of 0.4 on FireLoop gives 0.5, not 0.58.
            var jitter = m_Config != null ? m_Config.pitchJitter : 0f;
            // Eating and fire loops vary more; provisional ticks stay close to their base pitch.
            if (sound == CombatSound.Eat || sound == CombatSound.FireLoop) jitter *= 1.45f;
            else if (sound == CombatSound.ProvisionalTick) jitter *= 0.45f;
            return JitteredPitch(ref m_Random, jitter);
        }

        static float MixTrim(CombatSound sound)
        {
            // Per-sound gain trim, multiplied by the caller's volume after it is clamped to 0–1.
            switch (sound)
            {
                case CombatSound.ProvisionalTick: return 0.72f;
                case CombatSound.BowDraw: return 0.82f;
                case CombatSound.Eat: return 0.78f;
                case CombatSound.FireLoop: return 0.62f;
                default: return 0.9f;
            }
        }

        AudioSource CreateVoice(string voiceName, bool loop)
        {
            var go = new GameObject(voiceName);
            go.transform.SetParent(transform, false);
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            // Loop voices are always fully 3D; one-shots start 2D and are set on each play.
            source.spatialBlend = loop ? 1f : 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = MinDistance;
            source.maxDistance = MaxDistance;
            source.dopplerLevel = 0f;
            // In Unity a lower number means higher priority, so one-shots (96) outrank loops (160)
            // when the mixer runs out of voices.
            source.priority = loop ? 160 : 96;
            return source;
        }
    }
}
