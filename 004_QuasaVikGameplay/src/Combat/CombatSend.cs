using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// Sends the combat wire messages: serialise the value-type message into a
    /// long-lived pooled writer and call SendNamedMessage directly — no
    /// per-send FastBufferWriter rental. The cached writer is valid because the
    /// manager copies the payload synchronously inside the call.
    /// </summary>
    internal static class CombatSend
    {
        // One writer for the process. The writer is disposed at quit or
        // domain reload, never per session.
        private const int WriterInitialBytes = 64;
        /// <summary>
        /// Messages here are at most 50 B, so the writer can grow from 64 B up to this 256 B
        /// ceiling but never past it.
        /// </summary>
        private const int WriterMaxBytes = 256;

        private static FastBufferWriter s_Writer;
        /// <summary>
        /// FastBufferWriter is a struct with no null state, so this flag records whether s_Writer
        /// holds a live native buffer.
        /// </summary>
        private static bool s_HasWriter;

        /// <summary>One message to one client (reliable sequenced).
        /// Silent no-op without a listening server.</summary>
        public static void ToClient<T>(string name, ulong clientId, in T message)
            where T : INetworkSerializable
        {
            // Bail out before touching the writer, so nothing is allocated while no server is
            // listening.
            if (!TryGetMessaging(out var messaging)) return;
            var writer = Rewind();
            writer.WriteNetworkSerializable(in message);
            messaging.SendNamedMessage(name, clientId, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>One serialisation for all subscribers — the fan-out
        /// pattern for hit, damage and projectile messages.</summary>
        public static void ToClients<T>(string name, List<ulong> clientIds, in T message)
            where T : INetworkSerializable
        {
            // A null or empty subscriber list returns before any serialisation.
            if (clientIds == null || clientIds.Count == 0) return;
            if (!TryGetMessaging(out var messaging)) return;
            var writer = Rewind();
            writer.WriteNetworkSerializable(in message);
            // A single subscriber goes through the single-client overload rather than the list
            // overload.
            if (clientIds.Count == 1)
                messaging.SendNamedMessage(name, clientIds[0], writer,
                    NetworkDelivery.ReliableSequenced);
            else
                messaging.SendNamedMessage(name, clientIds, writer,
                    NetworkDelivery.ReliableSequenced);
        }

        private static bool TryGetMessaging(out CustomMessagingManager messaging)
        {
            var nm = NetworkManager.Singleton;
            // Sending is skipped while shutting down as well as before listening; callers cannot
            // tell a skipped send from a sent one.
            messaging = nm != null && nm.IsServer && nm.IsListening
                        && !nm.ShutdownInProgress
                ? nm.CustomMessagingManager : null;
            return messaging != null;
        }

        private static FastBufferWriter Rewind()
        {
            if (!s_HasWriter)
            {
                s_Writer = new FastBufferWriter(WriterInitialBytes, Allocator.Persistent,
                    WriterMaxBytes);
                s_HasWriter = true;
                // Release the native container before the Allocator.Persistent
                // leak check fires at quit.
                Application.quitting -= Dispose;
                Application.quitting += Dispose;
            }
            // Seek(0) and then Truncate drop the previous payload, so the buffer length equals the
            // new message, which the fixed wire sizes rely on.
            s_Writer.Seek(0);
            s_Writer.Truncate(-1);
            return s_Writer;
        }

        private static void Dispose()
        {
            if (!s_HasWriter) return;
            // The flag is cleared before disposing, so a second Dispose call does nothing.
            s_HasWriter = false;
            s_Writer.Dispose();
            s_Writer = default;
        }

        /// <summary>
        /// SubsystemRegistration runs before scene load in each play session, so a writer from the
        /// previous session is disposed even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Dispose();
    }
}
