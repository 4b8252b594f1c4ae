using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using QuasaVik.Contracts.Tickets;
using QuasaVik.Contracts.Wire;
namespace QuasaVik.Contracts.Fleet
{
    // ===== Fleet API contract v1 =====
    //
    // HTTPS, JSON, snake_case. Agent to portal only. The agent initiates every
    // connection and the portal never calls the agent back, so nothing on a
    // player subnet is reachable from here and there is no authorization flow
    // in this direction: every /fleet request is signed. Nothing returned from
    // here crosses to a client.
    //
    // Readers ignore unknown fields, so additive changes need no coordination.
    // The names below do not move within v1.
    public sealed class BuildInfo
    {
        public string BuildId { get; set; }
        public int ProtocolVersion { get; set; }
        // One entry per MODULE, not per mode. Several modes share a module and
        // differ only in their config, so keying here by mode would publish the
        // same module once per mode, each copy under a different name. Settings
        // keys and scene paths are module-level in Unity already.
        public List<BuildInfoModule> Modes { get; set; } = new List<BuildInfoModule>();
    }
    public sealed class BuildInfoModule
    {
        public string Module { get; set; }
        public List<string> ModeIds { get; set; } = new List<string>();
        public List<string> SettingsKeys { get; set; } = new List<string>();
        public List<string> StatKeys { get; set; } = new List<string>();
        public List<string> Scenes { get; set; } = new List<string>();
    }
    // POST /fleet/v1/enroll, resent verbatim until the 200 arrives.
    public sealed class EnrollRequest
    {
        public string EnrollmentToken { get; set; }
        public string Hostname { get; set; }
        public string GameIpv4 { get; set; }
        public string QosIpv4 { get; set; }
        public int Cores { get; set; }
        public int MemoryMb { get; set; }
        public string AgentVersion { get; set; }
        /// <summary>
        /// This is nullable so an agent can leave the port choice to the server; the response
        /// always carries the port that was decided.
        /// </summary>
        public int? QosPort { get; set; }
    }
    public sealed class EnrollResponse
    {
        public Guid MachineId { get; set; }
        public string MachineSecret { get; set; }
        public string RegionId { get; set; }
        public int PortMin { get; set; }
        public int PortMax { get; set; }
        public int MaxProcesses { get; set; }
        // The port the agent binds for the QoS responder, decided by the server
        // per (region, IP). The admin registers whatever the agent reports and
        // the server hands out the matching port: the provider never hands a
        // UDP followed TCP pair.
        public int QosPort { get; set; }
    }
    // POST /fleet/v1/heartbeat.
    public sealed class AgentHeartbeat
    {
        public string AgentVersion { get; set; }
        public MachineLoad Load { get; set; }
        public List<string> Builds { get; set; } = new List<string>();
        // A report of what is really alive, not of what the portal asked for,
        // so a dead child holds a slot only until the next beat.
        public List<ProcessStatus> Processes { get; set; } = new List<ProcessStatus>();
        public int FreeSlots { get; set; }
        /// <summary>
        /// The offset in milliseconds between the agent clock and the portal's ServerTime. Being an
        /// int, it tops out at about 24 days.
        /// </summary>
        public int ClockOffsetMs { get; set; }
    }
    public sealed class ProcessStatus
    {
        public Guid AllocationId { get; set; }
        public string Unit { get; set; }
        public int Port { get; set; }
        public string State { get; set; }
        public DateTime StartedAt { get; set; }
        public double CpuPct { get; set; }
        public int RssMb { get; set; }
        public int Players { get; set; }
        public string Phase { get; set; }
    }
    public sealed class MachineLoad
    {
        public double CpuPct { get; set; }
        public int MemFreeMb { get; set; }
    }
    public sealed class AgentHeartbeatResponse
    {
        // "active" or "drained". A drained agent stops taking matches, reports
        // out what it holds, and the admin removes it from rotation.
        public string DesiredState { get; set; }
        public List<string> DesiredBuilds { get; set; } = new List<string>();
        public DateTime ServerTime { get; set; }
    }
    // GET /fleet/v1/commands?since={id}
    public sealed class FleetCommandList
    {
        public List<FleetCommand> Commands { get; set; } = new List<FleetCommand>();
    }
    public sealed class FleetCommand
    {
        /// <summary>
        /// Commands are fetched with since={id}, so ids are expected to increase; an agent resumes
        /// from the highest id it has handled.
        /// </summary>
        public long Id { get; set; }
        public string Kind { get; set; }
        public Guid? AllocationId { get; set; }
        public Guid? MatchId { get; set; }
        public string BuildId { get; set; }
        public DateTime? HardDeadlineUtc { get; set; }
        public MatchManifest Manifest { get; set; }
        public int? Units { get; set; }
        public int? GraceSeconds { get; set; }
        // Set only on kick, and diagnostic only: the client sees the one
        // reason, so a result string never reaches one.
        public string Reason { get; set; }
        public Guid? AccountId { get; set; }
        // build.prepare.
        public string Sha256 { get; set; }
        public string Signature { get; set; }
        public string Url { get; set; }
    }
    public sealed class FleetCommandAck
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public int? Port { get; set; }
        public string Unit { get; set; }
    }
    // POST /fleet/v1/events, and acknowledgement by EventId.
    public sealed class FleetEventBatch
    {
        public List<FleetEvent> Events { get; set; } = new List<FleetEvent>();
    }
    public sealed class FleetEvent
    {
        public Guid EventId { get; set; }
        public Guid? AllocationId { get; set; }
        /// <summary>
        /// Seq orders events within one allocation. EventId lets a resend that has already been
        /// acknowledged be recognised and dropped.
        /// </summary>
        public long Seq { get; set; }
        public string Kind { get; set; }
        public DateTime At { get; set; }
        public EventData Data { get; set; }
    }
    public sealed class FleetEventsAck
    {
        public List<Guid> Acked { get; set; } = new List<Guid>();
    }
    // POST /fleet/v1/reports.
    public sealed class FleetReportBatch
    {
        public List<SignedReport> Reports { get; set; } = new List<SignedReport>();
    }
    public sealed class FleetReportsAck
    {
        public List<Guid> Acked { get; set; } = new List<Guid>();
        public List<ReportRejection> Rejected { get; set; } = new List<ReportRejection>();
    }
    public sealed class ReportRejection
    {
        public Guid ReportId { get; set; }
        public string Reason { get; set; }
    }
    // The local game's loopback API, same schema, still http://127.0.0.1:7799.
    // The agent forwards verbatim, so every field that already exists here is
    // spelled the same on both sides: a rename would be a breaking change in
    // an API nobody else consumes.
    public sealed class LocalReadyRequest
    {
        public int Port { get; set; }
    }
    public sealed class LocalHeartbeat
    {
        public string Phase { get; set; }
        public int Players { get; set; }
        public double TickMsP95 { get; set; }
        public int MemMb { get; set; }
    }
    public sealed class LocalEventBatch
    {
        public List<LocalEvent> Events { get; set; } = new List<LocalEvent>();
    }
    public sealed class LocalEvent
    {
        public Guid EventId { get; set; }
        public long Seq { get; set; }
        public string Kind { get; set; }
        public DateTime At { get; set; }
        public EventData Data { get; set; }
    }
    // One field bag covers every event kind; readers take what the kind names.
    public sealed class EventData
    {
        public Guid? AccountId { get; set; }
        public int? RttMs { get; set; }
        public string Reason { get; set; }
        public Guid? ByAccountId { get; set; }
        public string Cause { get; set; }
        public int? Placement { get; set; }
        public List<RttSample> Samples { get; set; }
        public List<Guid> Connected { get; set; }
        public List<Guid> Dropped { get; set; }
        public int? Port { get; set; }
        public string Unit { get; set; }
        public int? ExitCode { get; set; }
        public string Signal { get; set; }
        public string Level { get; set; }
        public string Line { get; set; }
    }
    public sealed class RttSample
    {
        public Guid AccountId { get; set; }
        public int RttMs { get; set; }
    }
    public sealed class LocalReportAck
    {
        public Guid ReportId { get; set; }
    }
    // GET /v1/commands
    public sealed class LocalCommandList
    {
        public List<LocalCommand> Commands { get; set; } = new List<LocalCommand>();
    }
    public sealed class LocalCommand
    {
        public long Id { get; set; }
        public string Kind { get; set; }
        public Guid AccountId { get; set; }
        public string Reason { get; set; }
    }
    // ===== The manifest, the game's only input =====
    //
    // One message serves two delivery shapes. Locally it arrives verbatim
    // through --load-manifest, which runs matching before any socket is bound,
    // so a remote call from there would be a hang. Remotely the same object is
    // the fleet.match.allocate command and already carries every key: the agent
    // writes it to a file and hands the path over, so the game contains not one
    // line that reads GQ_FLEET_*.
    //
    // A field missing from the manifest is an authentication failure in every
    // binding that presently consults GQ_FLEET_HMAC_KEY, because the key is
    // absent and every ticket then fails. No default is invented. Fields the
    // player contract below does not name are additive: a client ignores them,
    // and an older client reads a manifest that now carries them without
    // incident, which is the same confidentiality work the integer rating did.
    public sealed class MatchManifest
    {
        public Guid AllocationId { get; set; }
        public Guid MatchId { get; set; }
        public string Mode { get; set; }
        // Which variation of the mode, for the stats. Only the stats backend
        // reads it: absent means the mode's base stats.
        public string Variant { get; set; }
        public string GameModule { get; set; }
        public ManifestScenes Scenes { get; set; }
        public string RegionId { get; set; }
        public string BuildId { get; set; }
        public int ProtocolVersion { get; set; }
        /// <summary>
        /// These keys are secret material for this allocation only, carried inside the manifest.
        /// The manifest must therefore not be logged or forwarded to a client.
        /// </summary>
        public string TicketKey { get; set; }
        public string ReportKey { get; set; }
        public DateTime HardDeadlineUtc { get; set; }
        public List<RosterEntry> Roster { get; set; } = new List<RosterEntry>();
        // The server's flat settings bag, transported without interpretation:
        // Unity already owns validation and the bot presets, so every field
        // added there arrives here unchanged and no field is added to this
        // contract. Key names are camelCase, values are strings. Keys the game
        // might not know yet are harmless in the known direction, because the
        // server folds its own catalog defaults in before signing and Unity
        // skips keys absent from its catalog.
        public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();
        // Seeds the bot brains and nothing else, because a mode's world is its
        // own concern and a seed must not imply a shared world.
        public int Seed { get; set; }
        /// <summary>
        /// Each bot also appears under Bots in MatchResults, keyed by the same BotId.
        /// </summary>
        public List<BotEntry> Bots { get; set; } = new List<BotEntry>();
        // The stat keys the mode records, the only bag keys the portal aggregates.
        public List<string> StatKeys { get; set; } = new List<string>();
    }
    public sealed class ManifestScenes
    {
        public string Staging { get; set; }
        public string Match { get; set; }
    }
    // A party ships with its members; a bot is always its own one-slot party.
    public sealed class RosterEntry
    {
        public Guid AccountId { get; set; }
        public string Name { get; set; }
        public int Team { get; set; }
        public Guid? PartyId { get; set; }
    }
    // One server-added bot. The roster and the controller derive from
    // MatchId, Seed and BotId, so nothing positional travels.
    public sealed class BotEntry
    {
        public Guid BotId { get; set; }
        public string Name { get; set; }
        public int Team { get; set; }
        public string Difficulty { get; set; }
        // Null: the bot queued alone. Otherwise the bot fills one of the
        // party's slots and blends with that party's players.
        public Guid? PartyId { get; set; }
    }
    // The manifest carries the FLAT settings bag: one camelCase string per
    // field, Unity's source of truth since v1.5.5, so nothing here names the
    // fields individually and MatchManifest does not move when one is added.
    // Two keys always arrive, resolved portal-side from the preset and the
    // selected team size, because changing which keys are necessary at all is
    // not a change a value can request.
    public static class ManifestSettingKeys
    {
        // The pair the alive-team order count reads.
        public const string MinPlayers = "minPlayers";
        public const string MaxPlayers = "maxPlayers";
        public const string TeamSize = "teamSize";
        public const string JoinDeadline = "joinDeadline";
        public const string NoShowPolicy = "noShowPolicy";
        // Read by the staging tick, which first meets it in a match body.
        // Today it agrees with joinDeadline; the depot's preset table grows
        // it, because the current value was fixed when the screens shipped.
        public const string ReconnectWindow = "reconnectWindow";
        // Accepted but unread, by live Unity code: the room with a nonzero bot
        // count never starts on AllReady. The counts ride in the manifest as
        // enqueue reserved them, so a bots-only match still starts.
        public const string LobbyAllReadyCountdown = "lobbyAllReadyCountdown";
        // Read by the third party depot's order pass, which lives out of tree
        // until MainRound grows a phase boundary.
        public const string PreGameSeconds = "preGameSeconds";
        public const string MatchSeconds = "matchSeconds";
        public const string ResultsSeconds = "resultsSeconds";
        // What PlayerManager DERIVES rather than reads (the original spec
        // misnamed minPlayers as one of the carried four). Resolved by the
        // portal like any key and carried anyway; a consumer that copied
        // PlayerManager takes them from here.
        private static readonly string[] DerivedKeys =
        {
            MinPlayers, MaxPlayers, TeamSize, JoinDeadline, NoShowPolicy
        };
        /// <summary>
        /// This is exposed read-only over the private array, so callers cannot change which keys
        /// count as derived.
        /// </summary>
        public static IReadOnlyList<string> Derived => DerivedKeys;
        public static bool IsDerived(string key)
            => Array.IndexOf(DerivedKeys, key) >= 0;
        // The contract's own constraint, for a client or agent parsing the map.
        public static bool IsValidKey(string key)
        {
            // A key is 1 to 64 ASCII characters: a letter first, then letters or digits.
            // Underscores, dashes and non-ASCII characters are rejected, and the check is
            // case-sensitive.
            if (string.IsNullOrEmpty(key) || key.Length > 64 || !IsAsciiLetter(key[0])) return false;
            for (int i = 1; i < key.Length; i++)
            {
                char c = key[i];
                if (!IsAsciiLetter(c) && !(c >= '0' && c <= '9')) return false;
            }
            return true;
        }
        // Unity writes these with ConvInt32 and ToString("R", InvariantCulture),
        // so the formatting here is the producing side's, and a matcher over
        // these values must parse them the same way.
        public static string FormatInt(long value)
            => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static string FormatDouble(double value)
        {
            // NaN and infinity are rejected because "R" would format them as culture symbols that
            // the other side's numeric parse does not take.
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(nameof(value), "Settings are finite numbers.");
            // The "R" format round-trips, so parsing the string gives back the identical double;
            // for example 0.1 stays "0.1" rather than an approximation.
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// This is lowercase, unlike bool.ToString(), which would give "True".
        /// </summary>
        public static string FormatBool(bool value) => value ? "true" : "false";
        private static bool IsAsciiLetter(char c)
            => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
    }
    // ===== Match results, the match-report body =====
    //
    // The schema already carried a HEX AUTHENTICATOR in the same column as the
    // verdict, typed by construction but never verified: the admin computed
    // the correct value and a service remains waiting to be built, so the
    // authenticator is gone rather than carried as a dead field into this
    // contract. The per-allocation report key exists precisely to replace its
    // job, one MAC over the whole body under the per-allocation results key
    // above.
    //
    // Verdicts mean what consumers mapped them to: core N to 3, core P to 4,
    // everything else legacy 1, and DRAW IS EARNED EVERYWHERE. The placement
    // model is the source of truth and the integers are its projection; the
    // portal stores both.
    public sealed class MatchResults
    {
        public Guid MatchId { get; set; }
        public Guid AllocationId { get; set; }
        public string Mode { get; set; }
        // Which variation was played, for the stats. Absent sends the mode's
        // base stats, so an older game module loses nothing. An unknown name
        // records under the base set and tells neither the player nor the
        // operator, because old game data is what it forwards and the base
        // set is the one every view ships.
        public string Variant { get; set; }
        // What ended the round, taken from the end-of-match codes Unity
        // already emits (teamwin, timeout, disconnect, single, nobot...).
        // Free text, diagnostic only, and absent when not known.
        public string EndReason { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime EndedAt { get; set; }
        // Null: the round produced no winner.
        public MatchWinner Winner { get; set; }
        public List<PlayerResult> Players { get; set; } = new List<PlayerResult>();
        // Server-added bots, with the same placement math as the players. A
        // bot is never recorded as a player and never appears in the highscores.
        public List<BotResult> Bots { get; set; } = new List<BotResult>();
    }
    public sealed class BotResult
    {
        public Guid BotId { get; set; }
        public int Team { get; set; }
        // Model placement. Placements may repeat, draws are real, and a team
        // shares its TeamPlacement: 99 or more is draw-or-loss, team-relative,
        // never reinterpreted per player.
        public int Placement { get; set; }
        public int TeamPlacement { get; set; }
        public int Kills { get; set; }
        public double DamageDealt { get; set; }
        public double SurvivalSeconds { get; set; }
    }
    // Null on both sides: nobody won outright. Draws arrive as several rows
    // sharing a placement, and the account with better kills takes the
    // stats win.
    public sealed class MatchWinner
    {
        public Guid? AccountId { get; set; }
        public Guid? BotId { get; set; }
        // Team mode.
        public int? Team { get; set; }
    }
    public sealed class PlayerResult
    {
        public Guid AccountId { get; set; }
        // 0 in free for all.
        public int Team { get; set; }
        // Model placement, 1 best: totalizes every team-name trap in core N and
        // core P, and repeats are draws, never a reinterpreted sentinel.
        // 99 or more is draw-or-loss in team-relative terms.
        public int Placement { get; set; }
        public int TeamPlacement { get; set; }
        // Attribution qualifies team credit without changing this placement.
        public int Kills { get; set; }
        public int BotKills { get; set; }
        public double DamageDealt { get; set; }
        public double SurvivalSeconds { get; set; }
        // The server's count, the one that may flag an account.
        public int Disconnects { get; set; }
        public int AvgRttMs { get; set; }
        // A mode's own record stats, reported under their own names. The
        // keys arrive positionally in the manifest's statKeys, and values
        // are capped through the sampling admission.
        public Dictionary<string, long> ModeStats { get; set; } = new Dictionary<string, long>();
    }
    // ===== Integrity counters, match-report for integrity samples =====
    //
    // Per account, per match, reported once at the end as typed counters by
    // kind. A kind's meaning is the one already carried by the local event
    // log: rate_limit, bad_sequence, out_of_range, no_line_of_sight,
    // cooldown, wrong_phase, movement_rejected, invalid_request,
    // payload_rejected, click_regularity. Higher counts feed the reputation
    // sampling rate; payload_rejected suspends the account at once.
    public sealed class IntegrityReport
    {
        public Guid MatchId { get; set; }
        public Guid AllocationId { get; set; }
        // True on the single correction after a round closes early or after
        // the window runs out, false on the standing report. Exactly one of
        // each kind per match is the contract; a retried batch keeps the
        // same ReportId and is not counted again.
        public bool Final { get; set; }
        public IntegrityWindow Window { get; set; }
        public List<PlayerViolations> Players { get; set; } = new List<PlayerViolations>();
    }
    public sealed class IntegrityWindow
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }
    public sealed class PlayerViolations
    {
        public Guid AccountId { get; set; }
        public Dictionary<string, int> Violations { get; set; } = new Dictionary<string, int>();
    }
    // One report, whatever the kind, signed the way a manifest is and never
    // retried past its deadline. Kind names the shape of Payload and the
    // domain of Seq, and is part of what the signature binds.
    public sealed class SignedReport
    {
        public Guid ReportId { get; set; }
        public string Kind { get; set; }
        public Guid AllocationId { get; set; }
        public Guid MatchId { get; set; }
        // Ordering within one allocation and kind: a result set before an
        // integrity sample that arrives late.
        public long Seq { get; set; }
        public string Payload { get; set; }
        public string Hmac { get; set; }
    }
    public static class ReportKinds
    {
        public const string Results = "results";
        public const string Integrity = "integrity";
        public static bool IsKnown(string kind)
            => string.Equals(kind, Results, StringComparison.Ordinal)
               || string.Equals(kind, Integrity, StringComparison.Ordinal);
    }
    // HMAC-SHA256 under the allocation's report key, over the domain tag, the
    // kind, the allocation id, the sequence and the payload, in that order.
    public static class ReportSigner
    {
        public const string Domain = "GQREP1";
        public const int KeySize = 32;
        public const int MacSize = 32;
        /// <summary>
        /// The top of the uint range. Seq is a long on the wire but is signed as 4 bytes, so
        /// anything outside 0 to 4294967295 is treated as malformed rather than wrapped.
        /// </summary>
        public const long MaxSeq = 4294967295L;
        private const int MaxPayloadBytes = 49152;
        /// <summary>
        /// 65536 is the 4/3 base64 length of 49152 bytes, so the two limits agree. The decode is
        /// capped before any allocation.
        /// </summary>
        private const int MaxPayloadBase64 = 65536;
        /// <summary>
        /// A 32-byte MAC in padded standard base64 is always 44 characters.
        /// </summary>
        private const int MacBase64Length = 44;
        public static byte[] ComputeMac(byte[] key, string kind, Guid allocationId, uint seq, byte[] payload)
        {
            CheckKey(key);
            if (!ReportKinds.IsKnown(kind)) throw new ArgumentException("Unknown report kind.", nameof(kind));
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            var domain = Encoding.ASCII.GetBytes(Domain);
            var kindBytes = Encoding.ASCII.GetBytes(kind);
            // Layout: domain, 0, kind, 0, 16-byte allocation id, 4-byte big-endian seq, then
            // payload. The zero separators keep domain and kind from sliding into each other; with
            // "results" the header is 6+1+7+1+16+4 = 35 bytes.
            var message = new byte[domain.Length + 1 + kindBytes.Length + 1 + 16 + 4 + payload.Length];
            int at = 0;
            System.Buffer.BlockCopy(domain, 0, message, at, domain.Length);
            at += domain.Length;
            message[at++] = 0;
            System.Buffer.BlockCopy(kindBytes, 0, message, at, kindBytes.Length);
            at += kindBytes.Length;
            message[at++] = 0;
            // This uses GuidCodec rather than Guid.ToByteArray, so signer and verifier must share
            // that byte order for MACs to match.
            GuidCodec.Write(allocationId, message, at);
            at += 16;
            Bytes.WriteUInt32BigEndian(message, at, seq);
            at += 4;
            System.Buffer.BlockCopy(payload, 0, message, at, payload.Length);
            using (var hmac = new HMACSHA256(key))
                return hmac.ComputeHash(message);
        }
        public static SignedReport Sign(byte[] key, Guid reportId, string kind, Guid allocationId, Guid matchId, uint seq, byte[] payloadUtf8)
        {
            // MatchId is required but is not part of the MAC, so it is not bound by the signature.
            if (reportId == Guid.Empty || allocationId == Guid.Empty || matchId == Guid.Empty)
                throw new ArgumentException("Report, allocation and match ids must be set.");
            if (payloadUtf8 == null || payloadUtf8.Length == 0 || payloadUtf8.Length > MaxPayloadBytes)
                throw new ArgumentException("The payload must be 1.." + MaxPayloadBytes.ToString() + " bytes.", nameof(payloadUtf8));
            var mac = ComputeMac(key, kind, allocationId, seq, payloadUtf8);
            return new SignedReport { ReportId = reportId, Kind = kind, AllocationId = allocationId, MatchId = matchId, Seq = seq,
                Payload = Base64Codec.EncodeStandard(payloadUtf8), Hmac = Base64Codec.EncodeStandard(mac) };
        }
        public static ReportVerdict Verify(SignedReport report, byte[] key, out byte[] payloadUtf8)
        {
            payloadUtf8 = null;
            CheckKey(key);
            // All structural checks come before any key work, so malformed input is reported as
            // Malformed and never as BadSignature.
            if (report == null || report.ReportId == Guid.Empty || report.AllocationId == Guid.Empty || report.MatchId == Guid.Empty
                || !ReportKinds.IsKnown(report.Kind) || report.Seq < 0 || report.Seq > MaxSeq) return ReportVerdict.Malformed;
            if (!Base64Codec.TryDecodeStandard(report.Payload, MaxPayloadBase64, out byte[] payload)
                || payload.Length == 0 || payload.Length > MaxPayloadBytes
                || !Base64Codec.TryDecodeStandard(report.Hmac, MacBase64Length, out byte[] mac)
                || mac.Length != MacSize) return ReportVerdict.Malformed;
            // The comparison is fixed-time so response timing does not reveal how many MAC bytes
            // matched. The payload is only handed out after this check passes.
            if (!Bytes.FixedTimeEquals(ComputeMac(key, report.Kind, report.AllocationId, (uint)report.Seq, payload), mac))
                return ReportVerdict.BadSignature;
            payloadUtf8 = payload;
            return ReportVerdict.Valid;
        }
        private static void CheckKey(byte[] key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (key.Length != KeySize) throw new ArgumentException("The allocation report key is 32 bytes.", nameof(key));
        }
    }
    // The locked violation kinds.
    public static class ViolationKinds
    {
        public const string RateLimit = "rate_limit";
        public const string BadSequence = "bad_sequence";
        public const string OutOfRange = "out_of_range";
        public const string NoLineOfSight = "no_line_of_sight";
        public const string Cooldown = "cooldown";
        public const string WrongPhase = "wrong_phase";
        public const string MovementRejected = "movement_rejected";
        public const string InvalidRequest = "invalid_request";
        public const string PayloadRejected = "payload_rejected";
        public const string ClickRegularity = "click_regularity";
        static readonly string[] AllKinds =
        {
            RateLimit, BadSequence, OutOfRange, NoLineOfSight, Cooldown,
            WrongPhase, MovementRejected, InvalidRequest, PayloadRejected,
            ClickRegularity
        };
        public static IReadOnlyList<string> All => AllKinds;
        public static bool IsKnown(string kind)
            => System.Array.IndexOf(AllKinds, kind) >= 0;
    }
    public static class FleetApiPaths
    {
        public const string Enroll = "/fleet/v1/enroll";
        public const string Heartbeat = "/fleet/v1/heartbeat";
        public const string Commands = "/fleet/v1/commands";
        public static string Ack(long commandId)
            => "/fleet/v1/commands/" + commandId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/ack";
        /// <summary>
        /// The build id is escaped so a slash or '?' in it stays inside one path segment.
        /// </summary>
        public static string Build(string buildId) => "/fleet/v1/builds/" + Uri.EscapeDataString(buildId);
        public const string Events = "/fleet/v1/events";
        public const string Reports = "/fleet/v1/reports";
    }
}
