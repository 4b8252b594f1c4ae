// Stand-in for Unity Transport's network simulator (Unity.Networking.Transport.Utilities): the
// simulator pipeline stage and its settings (delay, jitter, drop, duplication), stored on NetworkSettings.
// The driver applies the delay, jitter and drop to the packets a pipeline with the stage receives, in the
// ReceivedPacketsOnly mode (the one the game selects); other modes and the duplication are stored, not applied.
namespace Unity.Networking.Transport.Utilities
{
    public enum ApplyMode
    {
        AllPackets,
        ReceivedPacketsOnly,
        SentPacketsOnly,
        Off
    }

    public struct SimulatorPipelineStage : INetworkPipelineStage
    {
    }

    public static class SimulatorStageParameterExtensions
    {
        public static NetworkSettings WithSimulatorStageParameters(
            ref this NetworkSettings settings,
            int maxPacketCount,
            int maxPacketSize = 1472,
            ApplyMode mode = ApplyMode.AllPackets,
            int packetDelayMs = 0,
            int packetJitterMs = 0,
            int packetDropInterval = 0,
            int packetDropPercentage = 0,
            int packetDuplicationPercentage = 0,
            uint randomSeed = 0)
        {
            settings.Set("simulator.maxPacketCount", maxPacketCount);
            settings.Set("simulator.maxPacketSize", maxPacketSize);
            settings.Set("simulator.mode", (long)mode);
            settings.Set("simulator.packetDelayMs", packetDelayMs);
            settings.Set("simulator.packetJitterMs", packetJitterMs);
            settings.Set("simulator.packetDropInterval", packetDropInterval);
            settings.Set("simulator.packetDropPercentage", packetDropPercentage);
            settings.Set("simulator.packetDuplicationPercentage", packetDuplicationPercentage);
            settings.Set("simulator.randomSeed", randomSeed);
            return settings;
        }
    }
}
