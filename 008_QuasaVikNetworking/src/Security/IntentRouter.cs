/*
 * Routes server-received named messages, one message name per intent channel, to the handler
 * registered for that channel. Install rebuilds the channel specs for the tick rate and registers
 * one callback per channel on the manager's custom messaging. Each callback calls Dispatch along
 * with whether the manager is currently the server. Dispatch admits through the guard, reports
 * payloads outside the channel's byte range as Malformed, and reports Malformed if the handler
 * throws.
 */
using System;
using QuasaVik.Core;
using QuasaVik.Core.Security;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Networking.Security
{
    public static class IntentRouter
    {
        private const string LogCategory = "AntiCheat";
        private const int DefaultTickRate = 128;

        // The byte in an envelope is the table index directly.
        private static readonly int ChannelCount = (int)IntentChannel.Count;
        /// <summary>
        /// Holds at most one handler per channel, and Register replaces any earlier one.
        /// </summary>
        private static readonly IntentHandler[] s_Handlers = new IntentHandler[ChannelCount];
        private static readonly IntentChannelSpec[] s_Specs = new IntentChannelSpec[ChannelCount];
        /// <summary>
        /// Each delegate captures its channel, and the same instances are reused on every install.
        /// </summary>
        private static readonly CustomMessagingManager.HandleNamedMessageDelegate[] s_Callbacks = CreateCallbacks();
        /// <summary>
        /// The "reason=length" and "reason=decode" suffixes let the guard throttle these two
        /// Malformed causes separately.
        /// </summary>
        private static readonly string[] s_LengthDetail = CreateDetails("length");
        private static readonly string[] s_DecodeDetail = CreateDetails("decode");

        private static NetworkManager s_Manager;
        private static CustomMessagingManager s_Messaging;

        /// <summary>
        /// The specs exist before Install, so Dispatch works with default-rate limits even if it is
        /// called directly.
        /// </summary>
        static IntentRouter()
        {
            BuildSpecs(DefaultTickRate);
        }

        /// <summary>
        /// Message names are unregistered from any previous messaging before the specs are rebuilt,
        /// so the old names are the ones removed. With no messaging, the router stays uninstalled
        /// and only logs a warning.
        /// </summary>
        public static void Install(NetworkManager nm, int tickRate)
        {
            UnregisterNamedMessages();
            BuildSpecs(tickRate);

            CustomMessagingManager messaging = nm != null ? nm.CustomMessagingManager : null;
            if (messaging == null)
            {
                GqLog.Warn(LogCategory, "IntentRouter not installed: the NetworkManager has no messaging yet.");
                return;
            }

            s_Manager = nm;
            s_Messaging = messaging;
            for (int c = 0; c < ChannelCount; c++)
                messaging.RegisterNamedMessageHandler(s_Specs[c].MessageName, s_Callbacks[c]);
        }

        public static void Uninstall()
        {
            UnregisterNamedMessages();
            Array.Clear(s_Handlers, 0, s_Handlers.Length);
        }

        public static void Register(IntentChannel c, IntentHandler h)
        {
            if (IsChannel(c))
                s_Handlers[(int)c] = h;
        }

        /// <summary>
        /// Clears the slot only when h is the handler currently registered, so an older owner
        /// cannot remove a newer handler.
        /// </summary>
        public static void Unregister(IntentChannel c, IntentHandler h)
        {
            if (IsChannel(c) && h != null && s_Handlers[(int)c] == h)
                s_Handlers[(int)c] = null;
        }

        /// <summary>
        /// Guard admission comes first, so rate limits and denial also apply to badly sized
        /// payloads. Then the length bounds are checked, then the handler runs. With no handler, an
        /// admitted and well-sized message is dropped silently.
        /// </summary>
        public static void Dispatch(IntentChannel c, ulong sender, FastBufferReader reader, bool isServer)
        {
            if (!isServer || !IsChannel(c))
                return;

            int channel = (int)c;
            if (!IntentGuard.AdmitOrTrue(sender, c))
                return;

            // Counts only the unread bytes. An uninitialized reader counts as 0 bytes.
            int length = reader.IsInitialized ? reader.Length - reader.Position : 0;
            if (length < s_Specs[channel].MinBytes || length > s_Specs[channel].MaxBytes)
            {
                IntentGuard.ReportIfActive(sender, ViolationKind.Malformed, 1, s_LengthDetail[channel]);
                return;
            }

            IntentHandler handler = s_Handlers[channel];
            if (handler == null)
                return;

            try
            {
                handler(sender, reader);
            }
            catch (Exception)
            {
                IntentGuard.ReportIfActive(sender, ViolationKind.Malformed, 1, s_DecodeDetail[channel]);
            }
        }

        internal static void ResetStatics()
        {
            s_Manager = null;
            s_Messaging = null;
            Array.Clear(s_Handlers, 0, s_Handlers.Length);
            BuildSpecs(DefaultTickRate);
        }

        /// <summary>
        /// Uses the message names from the current specs, so it has to run before BuildSpecs
        /// replaces them.
        /// </summary>
        private static void UnregisterNamedMessages()
        {
            CustomMessagingManager previous = s_Messaging;
            s_Manager = null;
            s_Messaging = null;
            if (previous == null)
                return;

            for (int c = 0; c < ChannelCount; c++)
                previous.UnregisterNamedMessageHandler(s_Specs[c].MessageName);
        }

        private static void BuildSpecs(int tickRate)
        {
            for (int c = 0; c < ChannelCount; c++)
                s_Specs[c] = IntentChannels.Spec((IntentChannel)c, tickRate);
        }

        private static bool IsChannel(IntentChannel c)
        {
            return (byte)c < ChannelCount;
        }

        private static CustomMessagingManager.HandleNamedMessageDelegate[] CreateCallbacks()
        {
            var callbacks = new CustomMessagingManager.HandleNamedMessageDelegate[ChannelCount];
            for (int c = 0; c < ChannelCount; c++)
            {
                var channel = (IntentChannel)c;
                // The per-iteration local is what each lambda captures, while s_Manager is read at
                // call time.
                callbacks[c] = (ulong sender, FastBufferReader reader) =>
                    Dispatch(channel, sender, reader,
                        s_Manager != null && s_Manager.IsServer);
            }
            return callbacks;
        }

        private static string[] CreateDetails(string reason)
        {
            var details = new string[ChannelCount];
            for (int c = 0; c < ChannelCount; c++)
                details[c] = "channel=" + ((IntentChannel)c) + " reason=" + reason;
            return details;
        }
    }
}
