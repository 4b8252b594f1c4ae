using QuasaVik.Core.Combat;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// Packs a 4-bit swing counter (high nibble) and a use action (low nibble)
    /// into one byte.
    /// </summary>
    public static class CombatActionByte
    {
        /// <summary>
        /// Swings are taken mod 16 and actions above 15 lose their high bits. Example: 17 swings
        /// with action 3 gives 0x13.
        /// </summary>
        public static byte Compose(int swings, UseAction action)
            => (byte)(((swings & 0xF) << 4) | ((int)action & 0xF));

        /// <summary>
        /// The byte is unsigned, so this always yields 0..15. For SwingsBetween, previous 14 and
        /// current 2 gives (2 - 14) &amp; 0xF = 4.
        /// </summary>
        public static int Swings(byte value) => value >> 4;

        public static UseAction Use(byte value) => (UseAction)(value & 0xF);

        /// <summary>Swings between two samples, wrap-aware mod 16.</summary>
        public static int SwingsBetween(byte previous, byte current)
            => (Swings(current) - Swings(previous)) & 0xF;
    }
}
