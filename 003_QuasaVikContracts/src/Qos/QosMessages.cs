namespace QuasaVik.Contracts.Qos
{
    /// <summary>The fields of a QoS probe request; see <see cref="QosPacket"/> for the layout.</summary>
    public struct QosRequest
    {
        public byte Flags;
        public ushort Seq;
        public ulong ClientNonce;
        public long ClientSendTicks;
    }

    /// <summary>The fields of a QoS probe response: the echoed sequence and nonce and the region's hash.</summary>
    public struct QosResponse
    {
        public ushort Seq;
        public ulong ClientNonce;
        public uint RegionHash;
    }
}
