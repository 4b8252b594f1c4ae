/*
 * Client-side counterpart of the router. Each Send overload writes a value into one shared native
 * writer and sends it to the server under the channel's message name and delivery mode. A send
 * returns false without sending when the channel is out of range, or when the local manager is
 * missing, is not a connected client or host, or is shutting down. The writer is created on first
 * use with a 1024-byte cap.
 */
using QuasaVik.Core;
using QuasaVik.Core.Security;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Networking.Security
{
    public static class IntentSender
    {
        private const int WriterInitialBytes = 64;
        private const int WriterMaxBytes = 1024;
        private const int ChannelCount = (int)IntentChannel.Count;
        private const int DefaultTickRate = 128;

        // The writer is rewound, not reallocated, per send.
        private static FastBufferWriter s_Writer;
        private static bool s_HasWriter;

        /// <summary>
        /// Message names and delivery modes are built once at the default tick rate of 128 and
        /// never rebuilt here.
        /// </summary>
        private static readonly IntentChannelSpec[] s_Specs = CreateSpecs();

        /// <summary>
        /// The payload is sent as written, and a writer passed in by the caller stays owned by that
        /// caller.
        /// </summary>
        public static bool Send(IntentChannel c, FastBufferWriter payload)
        {
            if ((byte)c >= ChannelCount || !TryGetMessaging(out CustomMessagingManager messaging))
                return false;

            IntentChannelSpec spec = s_Specs[(int)c];
            messaging.SendNamedMessage(spec.MessageName, NetworkManager.ServerClientId, payload, spec.Delivery);
            return true;
        }

        /// <summary>
        /// The shared writer holds at most 1024 bytes and is overwritten by the next send, whatever
        /// the result.
        /// </summary>
        public static bool Send<T>(IntentChannel c, in T value) where T : unmanaged, INetworkSerializeByMemcpy
        {
            FastBufferWriter writer = RewindWriter();
            writer.WriteValueSafe(value);
            return Send(c, writer);
        }

        public static bool Send(IntentChannel c, byte value)
        {
            FastBufferWriter writer = RewindWriter();
            writer.WriteByteSafe(value);
            return Send(c, writer);
        }

        public static bool SendSerializable<T>(IntentChannel c, in T value) where T : INetworkSerializable
        {
            FastBufferWriter writer = RewindWriter();
            writer.WriteNetworkSerializable(value);
            return Send(c, writer);
        }

        private static bool TryGetMessaging(out CustomMessagingManager messaging)
        {
            messaging = null;
            NetworkManager nm = NetworkManager.Singleton;
            // A host passes even when IsConnectedClient is false.
            if (nm == null || !nm.IsClient || nm.ShutdownInProgress ||
                (!nm.IsConnectedClient && !nm.IsHost))
                return false;

            messaging = nm.CustomMessagingManager;
            return messaging != null;
        }

        /// <summary>
        /// Seek(0) then Truncate(-1) cuts the length to position 0, so bytes from the previous
        /// payload are never resent. The quitting handler is removed before it is added, so it
        /// stays subscribed once.
        /// </summary>
        private static FastBufferWriter RewindWriter()
        {
            if (!s_HasWriter)
            {
                s_Writer = new FastBufferWriter(WriterInitialBytes, Allocator.Persistent, WriterMaxBytes);
                s_HasWriter = true;
                Application.quitting -= DisposeWriter;
                Application.quitting += DisposeWriter;
            }

            s_Writer.Seek(0);
            s_Writer.Truncate(-1);
            return s_Writer;
        }

        /// <summary>
        /// A second call does nothing, because s_HasWriter is already false.
        /// </summary>
        private static void DisposeWriter()
        {
            if (!s_HasWriter)
                return;
            s_HasWriter = false;
            s_Writer.Dispose();
            s_Writer = default;
        }

        private static IntentChannelSpec[] CreateSpecs()
        {
            var specs = new IntentChannelSpec[ChannelCount];
            for (int c = 0; c < specs.Length; c++)
                specs[c] = IntentChannels.Spec((IntentChannel)c, DefaultTickRate);
            return specs;
        }

        /// <summary>
        /// Runs at subsystem registration, so each play session starts with no writer and the
        /// earlier native buffer is released.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            DisposeWriter();
        }
    }
}
