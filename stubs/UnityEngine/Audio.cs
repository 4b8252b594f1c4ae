// Stand-in for UnityEngine's audio (clips, sources, listener, settings): clips hold their samples and sources keep
// their settings and play state over the clip's length; there is no audio output.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int sampleRate;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 here, whereas Unity reports the rate of the actual audio output.
        /// </summary>
        public static int outputSampleRate => 48000;

        public static AudioConfiguration GetConfiguration() =>
            new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo, sampleRate = outputSampleRate };
    }

    public sealed class AudioClip : Object
    {
        float[] m_Data;
        int m_Channels;
        int m_Frequency;
        AudioDataLoadState m_LoadState = AudioDataLoadState.Unloaded;

        /// <summary>
        /// The stream argument is ignored and the samples always sit in memory, unlike a streamed
        /// clip in Unity.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name,
                m_Data = new float[Math.Max(0, lengthSamples) * Math.Max(1, channels)],
                m_Channels = Math.Max(1, channels),
                m_Frequency = Math.Max(1, frequency),
                m_LoadState = AudioDataLoadState.Loaded,
            };

        public AudioDataLoadState loadState => m_LoadState;

        internal float length => m_Data == null ? 0f : (float)m_Data.Length / m_Channels / m_Frequency;

        /// <summary>
        /// Only marks the clip Loaded and reports success, where Unity actually loads the clip's
        /// audio data.
        /// </summary>
        public bool LoadAudioData()
        {
            m_LoadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_Data == null || data == null || offsetSamples < 0) return false;
            int start = offsetSamples * m_Channels;
            int n = Math.Min(data.Length, m_Data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, m_Data, start, n);
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        [NonSerialized] double m_PlayingUntil = double.NegativeInfinity;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }

        // Playing from Play until Stop, or until the clip has run its length at the source's pitch.
        public bool isPlaying => Time.unscaledTimeAsDouble < m_PlayingUntil;

        public void Play()
        {
            if (clip == null) return;
            m_PlayingUntil = loop ? double.PositiveInfinity : Time.unscaledTimeAsDouble + clip.length / Math.Max(Math.Abs(pitch), 0.01f);
        }

        public void Stop() => m_PlayingUntil = double.NegativeInfinity;

        /// <summary>
        /// Empty body: nothing plays, unlike Unity, which plays the clip once with its volume
        /// scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
