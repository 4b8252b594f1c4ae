using System;

namespace QuasaVik.Client.Audio.Synthesis
{
    public static class SoftClip
    {
        /// <summary>
        /// Soft saturation normalized so that x = ±1 maps to ±1 (tanh(d*x)/tanh(d)).
        /// Odd symmetry, so no DC component can appear.
        /// </summary>
        public static float Tanh(float x, float drive)
        {
            // A drive of zero or less passes the input through unchanged and avoids dividing by
            // tanh(0).
            if (drive <= 0.0f)
            {
                return x;
            }
            return (float)(Math.Tanh((double)drive * x) / Math.Tanh(drive));
        }
    }
}
