using System;
using QuasaVik.Core.Movement;
using Unity.Netcode;

namespace QuasaVik.Networking.Security
{
    /// <summary>
    /// How one client message channel travels and is admitted: its message name and delivery, the
    /// payload size it may have, its rate bucket, and how its drops and unknown senders are scored.
    /// </summary>
    public struct IntentChannelSpec
    {
        public string MessageName;
        public NetworkDelivery Delivery;
        public int MinBytes;
        public int MaxBytes;
        public float Burst;
        public float PerSecond;
        /// <summary>
        /// An admitted message from a client without a session is scored as an unknown sender.
        /// Channels whose handlers report that themselves leave it off.
        /// </summary>
        public bool ReportUnknownSender;
        /// <summary>
        /// Rate drops on this channel can come from network bunching, so they pass the systemic
        /// filter and never count towards a kick.
        /// </summary>
        public bool RateDropsLagProne;
    }

    /// <summary>
    /// The spec of every channel. Sender and router build it from the same table, so both sides
    /// derive the same message name and delivery; only the motor rate follows the tick rate.
    /// </summary>
    public static class IntentChannels
    {
        /// <summary>Message names are this prefix and the channel's name in lower case.</summary>
        public const string MessagePrefix = "gq.";

        public static IntentChannelSpec Spec(IntentChannel channel, int tickRate)
        {
            int rate = Math.Max(1, tickRate);
            switch (channel)
            {
                // One input batch per client tick; a batch repeats the newest commands, so loss is
                // covered and sequencing drops stale batches.
                case IntentChannel.MotorInput:
                    return Make(channel, NetworkDelivery.UnreliableSequenced, MotorInputBatch.WireSize(0),
                        MotorInputBatch.WireSize(MotorInputBatch.Capacity), rate, rate * 1.25f, true, true);
                case IntentChannel.LobbyReady:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 1, 1, 5f, 2f, false, false);
                // One a second; a stalled client sends its queued heartbeats together.
                case IntentChannel.Heartbeat:
                    return Make(channel, NetworkDelivery.Unreliable, 1, 1, 5f, 2f, false, true);
                case IntentChannel.Inventory:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 7, 7, 20f, 10f, true, false);
                case IntentChannel.Drop:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 6, 6, 10f, 5f, true, false);
                case IntentChannel.Select:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 2, 2, 20f, 10f, true, false);
                case IntentChannel.Interact:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 9, 9, 10f, 5f, true, false);
                case IntentChannel.ContainerTx:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 7, 7, 20f, 10f, true, false);
                case IntentChannel.Attack:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 20, 20, 20f, 20f, true, false);
                case IntentChannel.Ranged:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 18, 18, 10f, 5f, true, false);
                case IntentChannel.Craft:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 11, 11, 10f, 5f, true, false);
                case IntentChannel.Leave:
                    return Make(channel, NetworkDelivery.ReliableSequenced, 1, 1, 3f, 1f, false, false);
                default:
                    throw new ArgumentOutOfRangeException(nameof(channel), channel, "Not a message channel.");
            }
        }

        private static IntentChannelSpec Make(IntentChannel channel, NetworkDelivery delivery, int minBytes, int maxBytes,
            float burst, float perSecond, bool reportUnknownSender, bool rateDropsLagProne)
        {
            return new IntentChannelSpec
            {
                MessageName = MessagePrefix + channel.ToString().ToLowerInvariant(),
                Delivery = delivery,
                MinBytes = minBytes,
                MaxBytes = maxBytes,
                Burst = burst,
                PerSecond = perSecond,
                ReportUnknownSender = reportUnknownSender,
                RateDropsLagProne = rateDropsLagProne,
            };
        }
    }
}
