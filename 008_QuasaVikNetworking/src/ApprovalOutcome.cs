/*
 * Byte-backed result of a connection approval: rejected, admitted as a new player, or admitted as
 * a reconnection.
 */
using QuasaVik.Contracts.Rules;
using QuasaVik.Core.Security;
using QuasaVik.Networking.Join;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace QuasaVik.Networking
{
    public enum ApprovalOutcome : byte
    {
        Rejected,
        NewPlayer,
        Reconnection
    }
}
