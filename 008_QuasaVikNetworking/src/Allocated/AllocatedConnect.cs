using QuasaVik.Core;
using UnityEngine;

namespace QuasaVik.Networking.Allocated
{
    /// <summary>
    /// Allocated-only approval epilogue: refuses a just-finished handshake before it
    /// becomes a session, then completes identity.
    /// </summary>
    public static class AllocatedConnect
    {
        /// <summary>
        /// The wire's invalid-connection-data refusal text.
        /// </summary>
        public const string InvalidConnectionReason = "Invalid connection data.";

        /// <summary>
        /// Refuses a just-finished handshake when the account is already kicked, the match has
        /// ended, or a new player tries to join a match already in progress. A refused
        /// connection's pending approval is cancelled and the drop reason returned.
        /// </summary>
        public static bool CheckPending(ConnectionApprovalHandler approval, ulong clientId,
            System.Func<System.Guid, string> kickReasonOf, bool matchOver, out string dropReason)
            => CheckPending(approval, clientId, kickReasonOf, matchOver, false, out dropReason);

        public static bool CheckPending(ConnectionApprovalHandler approval, ulong clientId,
            System.Func<System.Guid, string> kickReasonOf, bool matchOver, bool matchInProgress,
            out string dropReason)
        {
            if (approval == null) throw new System.ArgumentNullException(nameof(approval));
            dropReason = null;
            // A client with no pending approval is not refused here.
            if (!approval.TryGetPending(clientId, out var decision)) return true;

            var identity = decision.Identity;
            if (identity != null && identity.AccountId != System.Guid.Empty && kickReasonOf != null)
            {
                string kickReason;
                // A failing kick lookup is treated as an integrity kick, so a lookup error refuses
                // the player instead of admitting them.
                try { kickReason = kickReasonOf(identity.AccountId); }
                catch (System.Exception e) { Debug.LogException(e); kickReason = "integrity"; }
                if (!string.IsNullOrEmpty(kickReason))
                {
                    approval.CancelPending(clientId);
                    dropReason = kickReason;
                    return false;
                }
            }

            // The kick check comes first so a kicked account gets its kick reason rather than
            // "match_over".
            if (matchOver)
            {
                approval.CancelPending(clientId);
                dropReason = "match_over";
                return false;
            }

            // Reconnecting players are still admitted into a running match; only new players are
            // refused.
            if (matchInProgress && decision.Outcome == ApprovalOutcome.NewPlayer)
            {
                approval.CancelPending(clientId);
                dropReason = "A match is in progress. Please try again after it ends.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Completes the handshake and resolves the platform session. A registry/identity
        /// failure returns false.
        /// </summary>
        public static bool TryComplete(ConnectionApprovalHandler approval, ulong clientId,
            out PlayerSession session, out bool reconnected, out ulong previousClientId)
        {
            if (approval == null) throw new System.ArgumentNullException(nameof(approval));
            try
            {
                if (approval.TryCompleteConnection(clientId, out session, out reconnected, out previousClientId)
                    && session != null)
                    return true;
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
            // On failure the outs are reset to a known state, with previousClientId equal to the
            // client's own id.
            session = null;
            reconnected = false;
            previousClientId = clientId;
            return false;
        }
    }
}
