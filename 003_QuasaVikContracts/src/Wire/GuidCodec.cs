namespace QuasaVik.Contracts.Wire
{
    /// <summary>
    /// A Guid as 16 bytes in one fixed order on every platform: the RFC 4122 (big-endian) order,
    /// the order of the hex digits in its text form, unlike Guid.ToByteArray.
    /// </summary>
    public static class GuidCodec
    {
        // Guid.ToByteArray stores the first three fields little-endian; this maps each wire
        // position to its index in that array.
        private static readonly int[] Order = { 3, 2, 1, 0, 5, 4, 7, 6, 8, 9, 10, 11, 12, 13, 14, 15 };

        public static void Write(System.Guid value, byte[] buffer, int offset)
        {
            byte[] raw = value.ToByteArray();
            for (int i = 0; i < 16; i++) buffer[offset + i] = raw[Order[i]];
        }

        public static System.Guid Read(byte[] buffer, int offset)
        {
            var raw = new byte[16];
            for (int i = 0; i < 16; i++) raw[Order[i]] = buffer[offset + i];
            return new System.Guid(raw);
        }
    }
}
