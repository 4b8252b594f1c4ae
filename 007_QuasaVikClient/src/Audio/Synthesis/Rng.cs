/*
 * Small deterministic generator: Seed hashes a name into the state, and each draw advances one
 * xorshift32 step.
 */
namespace QuasaVik.Client.Audio.Synthesis
{
    public struct Rng
    {
        private const uint ZeroState = 0x9E3779B9u;

        public uint State;

        public static Rng Seed(string name)
        {
            // FNV-1a picks the xorshift32 start.
            uint h = 2166136261u;
            // A null name seeds the same as an empty one.
            if (name != null)
            {
                for (int i = 0; i < name.Length; ++i)
                {
                    h = (h ^ name[i]) * 16777619u;
                }
            }
            return new Rng { State = h };
        }

        /// <summary>Uniform in [-1, 1]. Noise, gain wobble, dither.</summary>
        public float Next()
        {
            // Uses 24 bits: 0 maps to -1 and 16777215 maps to +1.
            return (Step() & 0xFFFFFFu) / 8388607.5f - 1.0f;
        }

        /// <summary>Uniform in [0, 1]. Picks, probabilities, intervals.</summary>
        public float Unit()
        {
            return (Step() & 0xFFFFFFu) / 16777215f;
        }

        public int Range(int n)
        {
            uint r = Step();
            // Multiply-high maps r into 0..n-1. An n of 1 or less returns 0 but still advances the
            // state.
            return n > 1 ? (int)(((ulong)r * (uint)n) >> 32) : 0;
        }

        private uint Step()
        {
            // A zero state would stay zero under xorshift, so it is replaced.
            uint x = State == 0u ? ZeroState : State;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            State = x;
            return x;
        }
    }
}
