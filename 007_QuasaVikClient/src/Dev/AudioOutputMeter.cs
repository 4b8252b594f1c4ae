/*
 * Records the mixed output of the AudioListener it is attached to and saves it as a WAV file.
 * Attach sizes a float buffer from the output sample rate and speaker mode, then starts recording.
 * Unity then calls OnAudioFilterRead on the audio thread, which copies interleaved blocks into the
 * buffer and updates the peak and clip count until the buffer fills or StopRecording is called.
 * Read-outs and WriteWav run on the main thread from the same volatile counters.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace QuasaVik.Client.Dev
{
    /// <summary>
    /// Records a Unity AudioListener's mixed output from the start of recording until the buffer is
    /// full or recording is stopped, and can save it as a 16-bit WAV file.
    /// Samples are written on the audio thread.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AudioOutputMeter : MonoBehaviour
    {
        public const float ClipThreshold = 0.999f;

        private float[] m_Buffer = Array.Empty<float>();
        private int m_SampleRate;
        private int m_Channels;
        /// <summary>
        /// Volatile because the audio thread writes these fields and the main thread reads them.
        /// </summary>
        private volatile bool m_Recording;
        /// <summary>
        /// Counts interleaved samples, not frames.
        /// </summary>
        private volatile int m_Written;
        private volatile int m_CallbackChannels;
        private volatile float m_Peak;
        private volatile int m_Clipped;

        public int SampleRate => m_SampleRate;

        public int Channels => m_Channels;

        /// <summary>
        /// The channel count reported by the first callback wins over the speaker-mode guess, since
        /// that is the layout actually stored.
        /// </summary>
        public int RecordedChannels => m_CallbackChannels > 0 ? m_CallbackChannels : Math.Max(1, m_Channels);

        /// <summary>
        /// For example, 96000 samples written in stereo gives 48000 frames.
        /// </summary>
        public int RecordedFrames => m_Written / RecordedChannels;

        public double RecordedSeconds => m_SampleRate > 0 ? (double)RecordedFrames / m_SampleRate : 0;

        public float Peak => m_Peak;

        public int Clipped => m_Clipped;

        public bool IsFull => m_Buffer.Length > 0 && m_Written >= m_Buffer.Length;

        public static AudioOutputMeter Attach(GameObject listenerObject, float seconds)
        {
            var configuration = AudioSettings.GetConfiguration();
            var sampleRate = AudioSettings.outputSampleRate > 0
                ? AudioSettings.outputSampleRate
                : Math.Max(1, configuration.sampleRate);
            var channels = ChannelsOf(configuration.speakerMode);
            // Recording lasts at least 0.1 s. For example, 2 s at 48000 Hz in stereo gives 96000 ×
            // 2 = 192000 floats.
            var capacity = (long)Math.Ceiling(Math.Max(0.1, seconds) * sampleRate) * channels;

            var meter = listenerObject.AddComponent<AudioOutputMeter>();
            meter.m_SampleRate = sampleRate;
            meter.m_Channels = channels;
            // Capping the length before the cast keeps it within int.
            meter.m_Buffer = new float[(int)Math.Min(capacity, int.MaxValue / 2)];
            meter.m_Recording = true;
            return meter;
        }

        public void StopRecording()
        {
            m_Recording = false;
        }

        /// <summary>
        /// Raises peak to the largest absolute sample and adds one to clipped per sample at or
        /// above ClipThreshold. A null array or a count beyond its length is cut to what exists.
        /// </summary>
        public static void Accumulate(float[] data, int count, ref float peak, ref int clipped)
        {
            var limit = Math.Min(count, data?.Length ?? 0);
            for (var i = 0; i < limit; i++)
            {
                var amplitude = Math.Abs(data[i]);
                if (amplitude > peak)
                {
                    peak = amplitude;
                }
                if (amplitude >= ClipThreshold)
                {
                    clipped++;
                }
            }
        }

        public static double PeakDb(float peak)
        {
            // A peak of 0.5 gives about -6.02 dB. A peak at or below 1e-9 returns a -180 dB floor
            // instead of taking the log of zero.
            return peak > 1e-9f ? 20.0 * Math.Log10(peak) : -180.0;
        }

        public void WriteWav(string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Only whole frames are written, so 7 samples in stereo become 3 frames, or 6 samples.
            var channels = RecordedChannels;
            var samples = RecordedFrames * channels;
            var dataBytes = samples * 2;
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var writer = new BinaryWriter(stream))
            {
                // This is a 44-byte PCM header: the RIFF size is 36 plus the data bytes, then a
                // 16-byte fmt chunk for 16-bit samples.
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + dataBytes);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(m_SampleRate);
                writer.Write(m_SampleRate * channels * 2);
                writer.Write((short)(channels * 2));
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataBytes);

                for (var i = 0; i < samples; i++)
                {
                    var sample = m_Buffer[i];
                    // NaN becomes silence and other values are clamped to ±1, then scaled by
                    // 32767. For example, 0.5 becomes 16384.
                    sample = float.IsNaN(sample) ? 0f : Math.Max(-1f, Math.Min(1f, sample));
                    writer.Write((short)Math.Round(sample * short.MaxValue));
                }
            }
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (!m_Recording)
            {
                return;
            }

            // Only this callback advances m_Written, so it is read once into a local.
            var start = m_Written;
            var remaining = m_Buffer.Length - start;
            if (remaining <= 0)
            {
                m_Recording = false;
                return;
            }
            if (m_CallbackChannels == 0)
            {
                m_CallbackChannels = channels;
            }

            // The final block is cut to the space left.
            var count = Math.Min(data.Length, remaining);
            // Locals are used because a volatile field passed by ref loses its volatile access.
            var peak = m_Peak;
            var clipped = m_Clipped;
            Accumulate(data, count, ref peak, ref clipped);
            m_Peak = peak;
            m_Clipped = clipped;
            Array.Copy(data, 0, m_Buffer, start, count);
            // The counter is advanced after the copy, so a reader that sees the new count finds
            // the samples already stored.
            m_Written = start + count;
        }

        private static int ChannelsOf(AudioSpeakerMode mode)
        {
            switch (mode)
            {
                case AudioSpeakerMode.Mono: return 1;
                case AudioSpeakerMode.Quad: return 4;
                case AudioSpeakerMode.Surround: return 5;
                case AudioSpeakerMode.Mode5point1: return 6;
                case AudioSpeakerMode.Mode7point1: return 8;
                // Any other speaker mode is treated as two channels.
                default: return 2;
            }
        }
    }
}
