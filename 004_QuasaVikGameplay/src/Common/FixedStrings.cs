/*
 * Converts managed strings to fixed-capacity Unity.Collections strings for network payloads. Null
 * or empty input gives an empty value. Longer text is cut to the capacity by CopyFromTruncated
 * instead of failing.
 */
using Unity.Collections;

namespace QuasaVik.Gameplay.Common
{
    /// <summary>Fixed-capacity copies for RPC and network-variable payloads.</summary>
    public static class FixedStrings
    {
        public static FixedString32Bytes To32(string text)
        {
            var value = new FixedString32Bytes();
            if (!string.IsNullOrEmpty(text)) { value.CopyFromTruncated(text); }
            return value;
        }

        public static FixedString128Bytes To128(string text)
        {
            var value = new FixedString128Bytes();
            if (!string.IsNullOrEmpty(text)) { value.CopyFromTruncated(text); }
            return value;
        }
    }
}
