/*
 * Holds the constants of the fleet's local surface: URL paths under /local/v1, event, command,
 * phase and reason strings, environment variable names and server command-line flags. Every member
 * is a const string except ReportVerdict, which is an enum, so values compare as plain text and
 * carry no behavior. Several sets share spellings: banned and integrity appear in both
 * DisconnectReasons and KickReasons, and server_hung and deadline in both AbortReasons and
 * ProcessExitReasons. Casing varies: LocalPhases uses PascalCase, NoShowPolicies camelCase, and
 * the rest lower snake_case.
 */
namespace QuasaVik.Contracts.Fleet
{
    public static class AbortReasons
    {
        public const string NoQuorum = "no_quorum";
        public const string UnsupportedMode = "unsupported_mode";
        public const string ServerHung = "server_hung";
        public const string MachineLost = "machine_lost";
        public const string ServerCrash = "server_crash";
        public const string Deadline = "deadline";
        /// <summary>
        /// server_lost differs from ProcessExitReasons.Lost and from machine_lost, so a check for
        /// one of these strings does not match the others.
        /// </summary>
        public const string ServerLost = "server_lost";
        public const string ResultsMissing = "results_missing";
        public const string InvalidRoster = "invalid_roster";
    }

    public static class AgentProcessStates
    {
        public const string Starting = "starting";
        public const string Ready = "ready";
        public const string Running = "running";
        public const string Exited = "exited";
    }

    public static class DisconnectReasons
    {
        public const string MatchOver = "match_over";
        public const string Requeued = "requeued";
        public const string Banned = "banned";
        public const string Integrity = "integrity";
    }

    public static class EliminationCauses
    {
        public const string Kicked = "kicked";
        public const string Disconnected = "disconnected";
    }

    /// <summary>
    /// drain and undrain are separate commands. MachineDesiredStates spells the two machine states
    /// as active and draining, not undrained.
    /// </summary>
    public static class FleetCommandKinds
    {
        public const string Start = "start";
        public const string Stop = "stop";
        public const string Kick = "kick";
        public const string FetchBuild = "fetch_build";
        public const string Drain = "drain";
        public const string Undrain = "undrain";
    }

    public static class KickReasons
    {
        public const string Banned = "banned";
        public const string Integrity = "integrity";
    }

    /// <summary>The local surface: manifest, readiness, heartbeats, batched events, reports and
    /// commands.</summary>
    public static class LocalApiPaths
    {
        public const string Manifest = "/local/v1/manifest";
        public const string Ready = "/local/v1/ready";
        public const string Heartbeat = "/local/v1/heartbeat";
        public const string Events = "/local/v1/events";
        public const string Reports = "/local/v1/reports";
        public const string Commands = "/local/v1/commands";
    }

    /// <summary>
    /// Player, match, process and logging events share one flat string set. Limits.MaxEventsPerCall
    /// caps how many of them go in one batched call, at 100.
    /// </summary>
    public static class LocalEventKinds
    {
        public const string PlayerConnected = "player_connected";
        public const string PlayerDisconnected = "player_disconnected";
        public const string PlayerEliminated = "player_eliminated";
        public const string PlayerKicked = "player_kicked";
        public const string RttSample = "rtt_sample";
        public const string StagingStarted = "staging_started";
        public const string MatchStarted = "match_started";
        public const string MatchEnded = "match_ended";
        public const string MatchAborted = "match_aborted";
        public const string ServerReady = "server_ready";
        public const string ProcessStarted = "process_started";
        public const string ProcessExited = "process_exited";
        public const string ServerLog = "server_log";
    }

    /// <summary>
    /// These values are PascalCase, and a default == comparison is case-sensitive, so booting would
    /// not match Booting.
    /// </summary>
    public static class LocalPhases
    {
        public const string Booting = "Booting";
        public const string Staging = "Staging";
        public const string Countdown = "Countdown";
        public const string Ended = "Ended";
        public const string Exiting = "Exiting";
    }

    public static class MachineDesiredStates
    {
        public const string Active = "active";
        public const string Draining = "draining";
    }

    /// <summary>
    /// camelCase values, unlike the snake_case used by most other sets here.
    /// </summary>
    public static class NoShowPolicies
    {
        public const string FfaMinimum = "ffaMinimum";
        public const string DropIncompleteTeams = "dropIncompleteTeams";
        public const string PlayShort = "playShort";
    }

    /// <summary>
    /// These are names of environment variables, not their values.
    /// </summary>
    public static class ProcessEnvironment
    {
        public const string ProcessToken = "GQ_PROCESS_TOKEN";
        public const string AllocationId = "GQ_ALLOCATION_ID";
    }

    public static class ProcessExitReasons
    {
        public const string ReadyTimeout = "ready_timeout";
        public const string ServerHung = "server_hung";
        public const string Deadline = "deadline";
        public const string Stopped = "stopped";
        public const string LaunchFailed = "launch_failed";
        public const string Lost = "lost";
    }

    /// <summary>
    /// A string set separate from ReportVerdict below: it has seven values where the enum has
    /// three, and bad_hmac is spelled differently from BadSignature.
    /// </summary>
    public static class ReportRejectReasons
    {
        public const string Malformed = "malformed";
        public const string UnknownAllocation = "unknown_allocation";
        public const string NotOwner = "not_owner";
        public const string BadHmac = "bad_hmac";
        public const string WrongMatch = "wrong_match";
        public const string Replayed = "replayed";
        public const string KeyUnavailable = "key_unavailable";
    }

    /// <summary>
    /// With no explicit numbers, the members take 0, 1 and 2 in order, so default(ReportVerdict) is
    /// Valid. Inserting a member before another renumbers every member after it.
    /// </summary>
    public enum ReportVerdict
    {
        Valid,
        Malformed,
        BadSignature,
    }

    /// <summary>The server command line contract the agent and runtime agree on.</summary>
    public static class ServerArguments
    {
        /// <summary>
        /// ModeServer has no dash because it is a value, not a flag: Mode followed by ModeServer
        /// reads -mode server.
        /// </summary>
        public const string Mode = "-mode";
        public const string ModeServer = "server";
        public const string Port = "-port";
        public const string Agent = "-agent";
        public const string Allocation = "-allocation";
        /// <summary>
        /// -logFile keeps a capital F, and a case-sensitive comparison will not match -logfile.
        /// </summary>
        public const string LogFile = "-logFile";
    }
}
