using QuasaVik.Contracts.Wire;

namespace QuasaVik.Networking.Join
{
    /// <summary>
    /// The local posture, kept so a machine without a ticket key still connects: the same
    /// payload-shape and token-shape gates as the pre-ticket approval, and identity accounted
    /// by the requested name. The name cap stays 64.
    /// </summary>
    public sealed class DevTokenAuthenticator : IJoinAuthenticator
    {
        public string Kind { get { return "dev"; } }
        public bool UsesWireReasons { get { return false; } }

        public JoinAuthResult Authenticate(ConnectionPayload payload)
        {
            if (payload == null)
            {
                return JoinAuthResult.Reject("Invalid connection data.", null);
            }
            // The 64-character cap matches the roster limit named on the class.
            if (string.IsNullOrWhiteSpace(payload.playerName) || payload.playerName.Length > ConnectionPayload.MaxRawNameLength)
            {
                return JoinAuthResult.Reject("Invalid player name.", null);
            }
            if (!ConnectionApprovalHandler.IsValidToken(payload.playerToken))
            {
                return JoinAuthResult.Reject("Invalid player token.", null);
            }
            // No account, team or ticket is attached; the token and requested name are the whole
            // identity.
            return JoinAuthResult.Accept(JoinIdentity.Dev(payload.playerToken, payload.playerName));
        }

        /// <summary>
        /// The dev posture spends nothing on approval.
        /// </summary>
        public void OnApproved(JoinIdentity identity)
        {
        }
    }
}
