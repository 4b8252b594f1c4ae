// Stand-in for Unity Transport's driver side (NetworkDriver, NetworkSettings, NetworkPipeline,
// NetworkPipelineStageId, the network interface and pipeline stage markers): a driver is a handle to
// its settings, its pipelines and the byte counts of its statistics. The sockets are the transport's
// (Netcode's UnityTransport), which counts what it sends and receives here and asks the simulator stage
// of a pipeline what becomes of a packet received on it.
using System;
using System.Collections.Generic;
using System.Threading;
using Unity.Collections;
using Unity.Networking.Transport.Analytics;
using Unity.Networking.Transport.Utilities;

namespace Unity.Networking.Transport
{
    public interface INetworkInterface
    {
    }

    public interface INetworkPipelineStage
    {
    }

    /// <summary> The plain UDP socket interface. </summary>
    public struct UDPNetworkInterface : INetworkInterface
    {
    }

    /// <summary> Pipeline stages a default configuration is built from. </summary>
    public struct FragmentationPipelineStage : INetworkPipelineStage
    {
    }

    public struct UnreliableSequencedPipelineStage : INetworkPipelineStage
    {
    }

    public struct ReliableSequencedPipelineStage : INetworkPipelineStage
    {
    }

    /// <summary> Settings a driver is created with: named integer parameters, shared by copies. </summary>
    public struct NetworkSettings : IDisposable
    {
        private Dictionary<string, long> m_Parameters;

        public NetworkSettings(Allocator allocator)
        {
            m_Parameters = new Dictionary<string, long>();
        }

        internal void Set(string name, long value)
        {
            m_Parameters ??= new Dictionary<string, long>();
            m_Parameters[name] = value;
        }

        internal long Get(string name) => m_Parameters != null && m_Parameters.TryGetValue(name, out long value) ? value : 0;

        public void Dispose() => m_Parameters = null;
    }

    public struct NetworkPipelineStageId : IEquatable<NetworkPipelineStageId>
    {
        private static readonly Dictionary<Type, int> s_Ids = new Dictionary<Type, int>();
        private int m_Id;

        public static NetworkPipelineStageId Get<T>() where T : unmanaged, INetworkPipelineStage
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(typeof(T), out int id))
                {
                    id = s_Ids.Count + 1;
                    s_Ids.Add(typeof(T), id);
                }
                return new NetworkPipelineStageId { m_Id = id };
            }
        }

        public bool Equals(NetworkPipelineStageId other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is NetworkPipelineStageId other && Equals(other);
        public override int GetHashCode() => m_Id;
    }

    public struct NetworkPipeline : IEquatable<NetworkPipeline>
    {
        internal int Id;

        public bool Equals(NetworkPipeline other) => Id == other.Id;
        public override bool Equals(object obj) => obj is NetworkPipeline other && Equals(other);
        public override int GetHashCode() => Id;
    }

    public struct NetworkDriver : IDisposable
    {
        private sealed class State
        {
            public NetworkSettings Settings;
            public readonly List<NetworkPipelineStageId[]> Pipelines = new List<NetworkPipelineStageId[]>();
            public long Sent;
            public long Received;
            public Random Random;
        }

        private State m_State;

        public static NetworkDriver Create<N>(N networkInterface, NetworkSettings settings) where N : unmanaged, INetworkInterface
        {
            return new NetworkDriver { m_State = new State { Settings = settings } };
        }

        public bool IsCreated => m_State != null;

        /// <summary> A pipeline running `stages` in order; pipeline ids start at 1 (0 is the null pipeline). </summary>
        public NetworkPipeline CreatePipeline(NativeArray<NetworkPipelineStageId> stages)
        {
            var copy = new NetworkPipelineStageId[stages.Length];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = stages[i];
            }
            m_State.Pipelines.Add(copy);
            return new NetworkPipeline { Id = m_State.Pipelines.Count };
        }

        /// <summary> Bytes sent and received so far. </summary>
        public DriverStatistics GetStatistics() => m_State == null ? default : new DriverStatistics
        {
            TxTotalBytes = (ulong)Interlocked.Read(ref m_State.Sent),
            RxTotalBytes = (ulong)Interlocked.Read(ref m_State.Received)
        };

        internal void CountSent(int bytes)
        {
            State state = m_State;
            if (state != null) Interlocked.Add(ref state.Sent, bytes);
        }

        internal void CountReceived(int bytes)
        {
            State state = m_State;
            if (state != null) Interlocked.Add(ref state.Received, bytes);
        }

        /// <summary>
        /// What the simulator stage of `pipeline` (where it has one, set to act on received packets) does to a packet
        /// received on it: false when it drops it (never on a reliable pipeline, which would send it again), else the
        /// delay in milliseconds, the set delay give or take the jitter.
        /// </summary>
        internal bool SimulateReceive(NetworkPipeline pipeline, out int delayMs)
        {
            delayMs = 0;
            State state = m_State;
            if (state == null || pipeline.Id < 1 || pipeline.Id > state.Pipelines.Count
                || (ApplyMode)state.Settings.Get("simulator.mode") != ApplyMode.ReceivedPacketsOnly)
            {
                return true;
            }
            NetworkPipelineStageId[] stages = state.Pipelines[pipeline.Id - 1];
            if (Array.IndexOf(stages, NetworkPipelineStageId.Get<SimulatorPipelineStage>()) < 0)
            {
                return true;
            }
            lock (state)
            {
                state.Random ??= new Random((int)state.Settings.Get("simulator.randomSeed"));
                if (Array.IndexOf(stages, NetworkPipelineStageId.Get<ReliableSequencedPipelineStage>()) < 0
                    && state.Random.Next(100) < state.Settings.Get("simulator.packetDropPercentage"))
                {
                    return false;
                }
                int jitter = (int)state.Settings.Get("simulator.packetJitterMs");
                delayMs = Math.Max(0, (int)state.Settings.Get("simulator.packetDelayMs") + state.Random.Next(-jitter, jitter + 1));
            }
            return true;
        }

        public void Dispose() => m_State = null;
    }
}

namespace Unity.Networking.Transport.Analytics
{
    public struct DriverStatistics
    {
        public ulong RxTotalBytes;
        public ulong TxTotalBytes;
    }
}
