using System;
using System.Collections.Generic;
using QuasaVik.Contracts.Api;

namespace QuasaVik.Online
{
    /// <summary>Where the account session stands, as OnlineSession sets it.</summary>
    public enum OnlineSessionState
    {
        /// <summary>No session: the sign-in form.</summary>
        SignedOut,
        /// <summary>A login, registration, bot token or stored-session resume is running.</summary>
        SigningIn,
        /// <summary>Signed in and in the menu: queueing, party, friends, a found match.</summary>
        Hub,
        /// <summary>Fetching a join ticket or connecting to the match server.</summary>
        Joining,
        /// <summary>Connected to the match server.</summary>
        InMatch,
    }

    /// <summary>
    /// Why the session ended, with what the server said about it. Immutable: a later detail
    /// makes a new report, so a view that compares by reference shows each report once.
    /// </summary>
    public sealed class SignOutInfo
    {
        public SignOutInfo(string reason, DateTime? bannedUntil, DateTime? deletionEffectiveAt)
        {
            Reason = reason;
            BannedUntil = bannedUntil;
            DeletionEffectiveAt = deletionEffectiveAt;
        }

        public string Reason { get; }
        public DateTime? BannedUntil { get; }
        public DateTime? DeletionEffectiveAt { get; }

        public SignOutInfo WithBanEnd(DateTime until) => new SignOutInfo(Reason, until, DeletionEffectiveAt);

        public SignOutInfo WithDeletion(DateTime effectiveAt) => new SignOutInfo(Reason, BannedUntil, effectiveAt);
    }

    /// <summary>The sign-out reason codes the sign-in screen describes, and how the server's revocation reasons map onto them.</summary>
    public static class SignOutReasons
    {
        public const string SessionRevoked = "session_revoked";

        // Reasons the sign-in screen has its own sentence for; any other revocation is the generic one.
        static readonly HashSet<string> s_Described = new HashSet<string>(StringComparer.Ordinal)
        {
            SessionRevokeReasons.Revoked, SessionRevokeReasons.LogoutAll, SessionRevokeReasons.PasswordChanged,
            SessionRevokeReasons.PasswordReset, SessionRevokeReasons.RefreshReuse, SessionRevokeReasons.Admin,
            SessionRevokeReasons.AccountDeleted, SessionRevokeReasons.Banned, "session_expired",
        };

        /// <summary>This session's own logout, seen from another of its connections: no report.</summary>
        public static bool IsVoluntary(string wireReason) => wireReason == SessionRevokeReasons.Logout;

        public static string FromWire(string wireReason)
            => wireReason != null && s_Described.Contains(wireReason) ? wireReason : SessionRevoked;

        /// <summary>Reasons that withdraw this device's standing: it identifies afresh at the next sign-in.</summary>
        public static bool ForgetsDeviceToken(string reason)
            => reason == SessionRevokeReasons.Revoked || reason == SessionRevokeReasons.RefreshReuse
            || reason == SessionRevokeReasons.AccountDeleted;

        /// <summary>Sign-outs the player should be alarmed by (someone else acted, or the account is barred), as opposed to plain information.</summary>
        public static bool IsWarning(string reason)
            => reason == SessionRevokeReasons.Banned || reason == SessionRevokeReasons.Revoked
            || reason == SessionRevokeReasons.LogoutAll || reason == SessionRevokeReasons.PasswordChanged
            || reason == SessionRevokeReasons.RefreshReuse || reason == SessionRevokeReasons.Admin;
    }
}
