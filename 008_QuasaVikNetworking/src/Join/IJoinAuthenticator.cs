/*
 * Contract for a join authenticator: a kind string, payload checking into a result, an approval
 * callback, and a wire-reasons flag.
 */
using QuasaVik.Contracts.Tickets;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Networking.Join
{
    public interface IJoinAuthenticator
    {
        string Kind { get; }
        JoinAuthResult Authenticate(ConnectionPayload payload);
        void OnApproved(JoinIdentity identity);
        bool UsesWireReasons { get; }
    }
}
