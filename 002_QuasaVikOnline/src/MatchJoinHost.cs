using System;
using System.Threading.Tasks;
using QuasaVik.Contracts.Api;

namespace QuasaVik.Online
{
    /// <summary>What <see cref="MatchJoiner"/> needs from its owner: tickets, the network connect, state polls, a clock and the status changes.</summary>
    public interface IMatchJoinHost
    {
        DateTime UtcNow { get; }
        Task<ApiResult<JoinTicketResponse>> RequestTicketAsync(Guid matchId);
        /// <summary>Starts the network client with the ticket; false when it could not start.</summary>
        bool Connect(JoinTicketResponse ticket);
        Task<ApiResult<MeState>> PollStateAsync();
        Task DelayAsync(double seconds);
        void OnJoining(Guid matchId);
        void OnConnected(Guid matchId);
        /// <summary>The ticket is not available yet; the next hint retries.</summary>
        void OnWaiting(Guid matchId);
        void OnReturned(Guid matchId, string reason);
    }

    /// <summary>Where a join stands.</summary>
    public enum JoinPhase
    {
        Idle,
        Fetching,
        Connecting,
        WaitingRetry,
        Polling,
        InMatch,
    }

    /// <summary>What a disconnect says about the ticket it used.</summary>
    public enum JoinDisconnectClass
    {
        /// <summary>The transport closed with nothing to report.</summary>
        NoReason,
        /// <summary>That ticket is spent or expired.</summary>
        TicketStale,
        /// <summary>A refusal that clears on its own.</summary>
        Transient,
        Final,
    }

    /// <summary>What the Play Again plan asks its owner to do on a tick or an answer.</summary>
    public enum PlayAgainStep
    {
        None,
        Queue,
        Expired,
        Done,
        Failed,
    }
}
