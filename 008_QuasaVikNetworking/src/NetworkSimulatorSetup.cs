using System;
using QuasaVik.Core;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using UnityEngine;

namespace QuasaVik.Networking
{
    /// <summary>
    /// Development-only synthetic network conditions. The value deliberately follows the common
    /// convention where <c>--netsim-latency</c> describes round-trip added RTT: the UTP pipeline stage delays
    /// received packets on each side by half of that value.
    ///
    /// Apply() must be called before NetworkManager.StartHost/StartClient because UnityTransport captures
    /// its static driver constructor while creating NetworkDriver.
    /// </summary>
    public static class NetworkSimulatorSetup
    {
        private const string LogCategory = "Net";
        // The simulator stage holds each packet for its entire delay, so the packet
        // budget has to cover every packet in flight during the simulated delay.
        private const int MaxSimulatedPackets = 1000;

        public static INetworkStreamDriverConstructor Installed { get; private set; }

        public static bool IsDevelopmentProcess =>
            Application.isEditor || Debug.isDebugBuild;

        /// <param name="transport">The transport DriverInitializingSystem is about to read. Pass
        /// null only to remove a previous simulator from the static UTP constructor.</param>
        public static bool Apply(UnityTransport transport, LaunchArguments args)
        {
            // Any previous simulator is removed first, so a failed or skipped Apply always leaves
            // no simulator of ours installed.
            Remove();
            if (transport == null || args == null || !args.HasNetworkSimulation) return false;
            if (!IsDevelopmentProcess)
            {
                GqLog.Warn(LogCategory, "Network simulator arguments ignored: not a development build.");
                return false;
            }
            // The simulator constructor builds a plain UDPNetworkInterface, so WebSocket or relay
            // transports are refused rather than silently replaced.
            if (transport.UseWebSockets || transport.Protocol != UnityTransport.ProtocolType.UnityTransport)
            {
                GqLog.Warn(LogCategory,
                    "Network simulator arguments ignored: only plain UDP transport is supported.");
                return false;
            }

            int roundTripMs = args.SimLatencyMs;
            // Integer halving: a 101 ms round trip gives 50 ms each way, since delay applies only
            // on receive on both ends.
            int oneWayMs = roundTripMs / 2;
            var constructor = new SimulatingDriverConstructor(
                oneWayMs, args.SimJitterMs, args.SimDropPercent);
            // This static is read when the transport creates its driver, which is why Apply must
            // precede hosting or connecting.
            UnityTransport.s_DriverConstructor = constructor;
            Installed = constructor;
            GqLog.Info(LogCategory,
                $"Network simulator on: rtt+={roundTripMs}ms ({oneWayMs}ms each way) " +
                $"jitter={args.SimJitterMs}ms drop={args.SimDropPercent}%");
            return true;
        }

        public static void Remove()
        {
            // Another component may have replaced our static constructor. Never
            // uninstall a constructor this type does not own.
            if (Installed != null && UnityTransport.s_DriverConstructor == Installed)
                UnityTransport.s_DriverConstructor = null;
            Installed = null;
        }

        /// <summary>
        /// Clears the reference when statics are reset on load, so a stale constructor from an
        /// earlier play session is not treated as owned.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Installed = null;
        }

        private sealed class SimulatingDriverConstructor : INetworkStreamDriverConstructor
        {
            private readonly int m_DelayMs;
            private readonly int m_JitterMs;
            private readonly int m_DropPercent;

            public SimulatingDriverConstructor(int delayMs, int jitterMs, int dropPercent)
            {
                m_DelayMs = delayMs;
                m_JitterMs = jitterMs;
                m_DropPercent = dropPercent;
            }

            public void CreateDriver(
                UnityTransport transport,
                out NetworkDriver driver,
                out NetworkPipeline unreliableFragmentedPipeline,
                out NetworkPipeline unreliableSequencedFragmentedPipeline,
                out NetworkPipeline reliableSequencedPipeline)
            {
                NetworkSettings settings = transport.GetDefaultNetworkSettings();
                // Delay, jitter and drop are applied only to received packets; each side delays
                // its own incoming traffic by the one-way value.
                settings.WithSimulatorStageParameters(
                    maxPacketCount: MaxSimulatedPackets,
                    maxPacketSize: 1472,
                    mode: ApplyMode.ReceivedPacketsOnly,
                    packetDelayMs: m_DelayMs,
                    packetJitterMs: m_JitterMs,
                    packetDropPercentage: m_DropPercent,
                    randomSeed: unchecked((uint)Environment.TickCount));

                // Pipelines are created on this same driver, so it must exist before the stage ids
                // are resolved.
                driver = NetworkDriver.Create(default(UDPNetworkInterface), settings);
                transport.GetDefaultPipelineConfigurations(
                    ref driver,
                    out NativeArray<NetworkPipelineStageId> unreliable,
                    out NativeArray<NetworkPipelineStageId> unreliableSequenced,
                    out NativeArray<NetworkPipelineStageId> reliableSequenced);
                unreliableFragmentedPipeline = driver.CreatePipeline(WithSimulator(unreliable));
                unreliableSequencedFragmentedPipeline =
                    driver.CreatePipeline(WithSimulator(unreliableSequenced));
                reliableSequencedPipeline = driver.CreatePipeline(WithSimulator(reliableSequenced));
            }

            /// <summary>
            /// Appends the simulator stage as the last stage of a pipeline, unless the defaults
            /// already include it, to avoid adding it twice.
            /// </summary>
            private static NativeArray<NetworkPipelineStageId> WithSimulator(
                NativeArray<NetworkPipelineStageId> stages)
            {
                var simulator = NetworkPipelineStageId.Get<SimulatorPipelineStage>();
                for (int i = 0; i < stages.Length; i++)
                    if (stages[i].Equals(simulator)) return stages;

                // Allocated with Allocator.Temp, so the extended array only lives for the current
                // frame's pipeline creation.
                NativeArray<NetworkPipelineStageId> extended =
                    new NativeArray<NetworkPipelineStageId>(
                        stages.Length + 1, Allocator.Temp);
                for (int i = 0; i < stages.Length; i++) extended[i] = stages[i];
                extended[stages.Length] = simulator;
                return extended;
            }
        }
    }
}
