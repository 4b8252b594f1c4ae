/*
 * Declares intent channels, a handler delegate that receives a sender id and a Netcode buffer
 * reader, and a struct that holds violation totals.
 */
using QuasaVik.Core.Security;
using Unity.Netcode;

namespace QuasaVik.Networking.Security
{
    public enum IntentChannel : byte
    {
        MotorInput,
        LobbyReady,
        Heartbeat,
        Inventory,
        Drop,
        Select,
        Interact,
        ContainerTx,
        Attack,
        Ranged,
        Craft,
        Leave,
        /// <summary>
        /// Count stays last so that its value equals the number of channels before it.
        /// </summary>
        Count
    }

    public delegate void IntentHandler(ulong sender, FastBufferReader reader);

    public struct ViolationSummary
    {
        public string LogId;
        public float Total;
        public float Kickable;
        public int[] Counts;
        public bool Kicked;
    }
}
