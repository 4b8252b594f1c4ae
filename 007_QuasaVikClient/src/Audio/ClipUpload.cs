using System;
using UnityEngine;

namespace QuasaVik.Client.Audio
{
    /// <summary>
    /// One generated AudioClip, ready to hand to whatever AudioSource plays it, uploaded within
    /// the size limit of AudioClip.SetData, which rejects writing too many samples at once.
    /// Clips of at most 120 000 frames go up whole with one call; longer ones in whole chunks,
    /// so the last call always ends the clip.
    /// </summary>
    public sealed class ClipUpload
    {
        /// <summary>
        /// The chunk size a caller's reusable buffer must have, and the step size for long clips.
        /// </summary>
        public const int ChunkFrames = 48000;
        public const int MaxWholeFrames = 120000;

        private float[] m_Samples;
        private readonly int m_Total;
        private int m_Uploaded;

        public ClipUpload(string name, float[] samples, int rate)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            if (rate <= 0) throw new ArgumentOutOfRangeException("rate");
            // Empty clips and lengths over the limit that are not whole chunks are refused here,
            // so every chunked step can copy a full chunk.
            if (samples.Length == 0 || !Fits(samples.Length))
            {
                throw new ArgumentException(string.Format(
                    "{0}: {1} frames is neither at most {2} nor a whole number of {3}-frame chunks.",
                    name, samples.Length, MaxWholeFrames, ChunkFrames), "samples");
            }
            m_Samples = samples;
            m_Total = samples.Length;
            // Mono and not streamed; the samples are written later through Step.
            Clip = AudioClip.Create(name, m_Total, 1, rate, false);
        }

        public AudioClip Clip { get; }

        /// <summary>
        /// True once every frame has been handed to the clip and the source array is released.
        /// </summary>
        public bool Done { get { return m_Uploaded >= m_Total; } }

        /// <summary>
        /// The frame count the clip was created with.
        /// </summary>
        public int Frames { get { return m_Total; } }

        /// <summary>
        /// Performs the next upload step and returns the frames it wrote: the whole clip in one
        /// SetData call when it fits, else one chunk. <paramref name="chunk"/> is the caller's one
        /// reusable float[48000] buffer, copied out of the source before each upload; it is not
        /// needed for a short clip, which goes up whole. Returns zero when the upload is already done.
        /// </summary>
        public int Step(float[] chunk)
        {
            var step = ChunkLength(m_Total, m_Uploaded);
            if (step <= 0) return 0;
            // A short clip goes up whole straight from the source array, so the chunk buffer is
            // neither checked nor used.
            if (m_Total <= MaxWholeFrames)
            {
                Clip.SetData(m_Samples, 0);
            }
            else
            {
                if (chunk == null || chunk.Length != ChunkFrames)
                {
                    throw new ArgumentException(string.Format(
                        "A chunked upload needs a float[{0}] buffer.", ChunkFrames), "chunk");
                }
                // Fits guarantees a long clip is a whole number of chunks, so step is always
                // ChunkFrames here and the full buffer is valid.
                Array.Copy(m_Samples, m_Uploaded, chunk, 0, step);
                Clip.SetData(chunk, m_Uploaded);
            }
            m_Uploaded += step;
            // The source array is released once everything is uploaded; the clip holds its own
            // copy of the data.
            if (Done) m_Samples = null;
            return step;
        }

        /// <summary>
        /// The length of the step that starts at <paramref name="uploaded"/> frames for a clip of
        /// <paramref name="total"/>: the whole remainder while the clip fits, else ChunkFrames
        /// until the final remainder.
        /// </summary>
        public static int ChunkLength(int total, int uploaded)
        {
            // A negative uploaded count is treated as zero.
            var remaining = total - Math.Max(0, uploaded);
            if (remaining <= 0) return 0;
            return total <= MaxWholeFrames ? remaining : Math.Min(ChunkFrames, remaining);
        }

        /// <summary>
        /// True when AudioClip.Create and the uploader both accept this frame count.
        /// </summary>
        public static bool Fits(int frames)
        {
            return frames >= 0 && (frames <= MaxWholeFrames || frames % ChunkFrames == 0);
        }
    }
}
