// Stands in for the game's fleet agent on the game server's machine: for each formed match it
// writes the manifest (mode, scenes and stat keys from the game's mode catalog, fresh keys), starts
// the dedicated server with --game-server (plus -mode server -port N -agent URL -allocation ID and
// GQ_ALLOCATION_ID / GQ_PROCESS_TOKEN), and takes its readiness, events and signed reports into the
// match's record, telling its players when it completes. Without --game-server a formed match is
// served at --match-server.
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using QuasaVik.Backend.Online;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Fleet;
using ManifestRosterEntry = QuasaVik.Contracts.Fleet.RosterEntry;

namespace QuasaVik.Backend.Fleet;

/// <summary>One started match server: its record, manifest, keys and what it has sent.</summary>
public sealed class Allocation
{
    public required MatchRecord Match { get; init; }
    public required MatchManifest Manifest { get; init; }
    public required byte[] ReportKey { get; init; }
    public string ProcessToken { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
    public Process? Process { get; set; }
    /// <summary>Set once the process has exited: its later requests are answered 410.</summary>
    public bool Gone { get; set; }
    public LocalHeartbeat? Heartbeat { get; set; }
    public long LastEventSeq { get; set; }
    public List<LocalEvent> Events { get; } = [];
    public Dictionary<string, long> LastReportSeq { get; } = [];
    public HashSet<Guid> Reports { get; } = [];
    public List<LocalCommand> Commands { get; } = [];
    public SemaphoreSlim CommandSignal { get; } = new(0);
}

public sealed class FleetAgent
{
    readonly OnlineStore m_Store;
    readonly Matchmaker m_Matchmaker;
    readonly RealtimeHub m_Hub;
    readonly IServer m_Server;
    readonly IConfiguration m_Configuration;
    readonly ILogger m_Log;
    readonly Dictionary<(string Mode, string Variant), (string Module, ManifestScenes Scenes, List<string> StatKeys)> m_Catalog = [];
    readonly string[] m_Command;
    int m_NextPort;
    long m_NextCommand;

    public FleetAgent(OnlineStore store, Matchmaker matchmaker, RealtimeHub hub, IServer server, IConfiguration configuration, ILogger<FleetAgent> log)
    {
        m_Store = store;
        m_Matchmaker = matchmaker;
        m_Hub = hub;
        m_Server = server;
        m_Configuration = configuration;
        m_Log = log;
        // The game's own mode definitions, as the build publishes its modules.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Fleet", "Modes"), "*.json"))
        {
            var mode = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            var statKeys = mode.GetProperty("statKeys").EnumerateArray().Select(k => k.GetString()!).ToList();
            foreach (var variant in mode.GetProperty("variants").EnumerateArray())
            {
                m_Catalog[(mode.GetProperty("modeId").GetString()!, variant.GetProperty("variantId").GetString()!)] =
                    (mode.GetProperty("gameModule").GetString()!,
                        new ManifestScenes { Staging = variant.GetProperty("stagingScene").GetString(), Match = variant.GetProperty("matchScene").GetString() },
                        statKeys);
            }
        }
        m_Command = (configuration["game-server"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        m_NextPort = int.TryParse(configuration["game-port"], out var port) ? port : 7777;
        if (m_Command.Length > 0)
        {
            matchmaker.Allocate = match => Start(match);
        }
    }

    public Dictionary<Guid, Allocation> Allocations { get; } = [];

    /// <summary>Writes the match's manifest and, with --game-server, starts its server (under the store's lock).</summary>
    public Allocation Start(MatchRecord match)
    {
        var variant = m_Matchmaker.Variant(match.Mode, match.Variant)!;
        var (module, scenes, statKeys) = m_Catalog[(match.Mode, match.Variant)];
        var settings = new Dictionary<string, string>
        {
            [ManifestSettingKeys.MinPlayers] = ManifestSettingKeys.FormatInt(variant.MinPlayers),
            [ManifestSettingKeys.MaxPlayers] = ManifestSettingKeys.FormatInt(match.Roster.Count + match.Bots.Count),
            [ManifestSettingKeys.TeamSize] = ManifestSettingKeys.FormatInt(variant.TeamSize),
            [ManifestSettingKeys.JoinDeadline] = "45",
            // Agrees with the join deadline, as the contracts have it today.
            [ManifestSettingKeys.ReconnectWindow] = "45",
            [ManifestSettingKeys.NoShowPolicy] = variant.TeamSize > 1 ? NoShowPolicies.DropIncompleteTeams : NoShowPolicies.FfaMinimum,
        };
        // --match-settings:KEY VALUE sets or replaces any key of the flat settings bag.
        foreach (var setting in m_Configuration.GetSection("match-settings").GetChildren())
        {
            settings[setting.Key] = setting.Value ?? "";
        }
        match.ReconnectWindow = TimeSpan.FromSeconds(double.TryParse(settings[ManifestSettingKeys.ReconnectWindow], CultureInfo.InvariantCulture, out var window) ? window : 0);
        var reportKey = RandomNumberGenerator.GetBytes(ReportSigner.KeySize);
        var allocation = new Allocation
        {
            Match = match,
            ReportKey = reportKey,
            Manifest = new MatchManifest
            {
                AllocationId = match.AllocationId,
                MatchId = match.Id,
                Mode = match.Mode,
                Variant = match.Variant,
                GameModule = module,
                Scenes = scenes,
                RegionId = match.RegionId,
                ProtocolVersion = variant.MinProtocolVersion,
                TicketKey = Convert.ToBase64String(match.TicketKey),
                ReportKey = Convert.ToBase64String(reportKey),
                HardDeadlineUtc = DateTime.UtcNow.AddHours(1),
                Roster = match.Roster.Select(r => new ManifestRosterEntry { AccountId = r.AccountId, Name = r.Username, Team = r.Team }).ToList(),
                Settings = settings,
                Seed = RandomNumberGenerator.GetInt32(int.MaxValue),
                Bots = match.Bots.Select(b => new BotEntry { BotId = b.BotId, Name = b.Name, Team = b.Team, Difficulty = b.Difficulty }).ToList(),
                StatKeys = statKeys,
            },
        };
        Allocations[match.AllocationId] = allocation;
        if (m_Command.Length > 0)
        {
            Launch(allocation, m_NextPort++);
        }
        return allocation;
    }

    void Launch(Allocation allocation, int port)
    {
        var id = allocation.Match.AllocationId.ToString("D");
        var agentUrl = m_Server.Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/";
        var start = new ProcessStartInfo(m_Command[0]) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in m_Command.Skip(1).Concat(["-batchmode", "-nographics", ServerArguments.Mode, ServerArguments.ModeServer,
                     ServerArguments.Port, port.ToString(), ServerArguments.Agent, agentUrl, ServerArguments.Allocation, id]))
        {
            start.ArgumentList.Add(argument);
        }
        start.Environment[ProcessEnvironment.AllocationId] = id;
        start.Environment[ProcessEnvironment.ProcessToken] = allocation.ProcessToken;
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        var tag = "[server " + id[..8] + "] ";
        process.OutputDataReceived += (_, line) => { if (line.Data != null) Console.WriteLine(tag + line.Data); };
        process.ErrorDataReceived += (_, line) => { if (line.Data != null) Console.WriteLine(tag + line.Data); };
        process.Exited += (_, _) => Exited(allocation);
        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            m_Log.LogError("Could not start the server for match {Match}: {Error}", allocation.Match.Id, e.Message);
            allocation.Gone = true;
            allocation.Match.State = MatchStates.Failed;
            allocation.Match.EndReason = ProcessExitReasons.LaunchFailed;
            Ended(allocation.Match);
            return;
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        allocation.Process = process;
        m_Log.LogInformation("Started the server for match {Match} on port {Port} (pid {Pid})", allocation.Match.Id, port, process.Id);
    }

    void Exited(Allocation allocation)
    {
        lock (m_Store.Gate)
        {
            allocation.Gone = true;
            var match = allocation.Match;
            if (match.IsLive)
            {
                // Ended without a result: its players are free to queue again.
                match.State = MatchStates.Failed;
                match.EndReason = AbortReasons.ResultsMissing;
                match.EndedAt = DateTime.UtcNow;
                Ended(match);
            }
            m_Log.LogInformation("Server for match {Match} exited code={Code} state={State}", match.Id, allocation.Process!.ExitCode, match.State);
        }
    }

    /// <summary>The allocation a local request names, or the status that refuses it.</summary>
    public Allocation? Authenticate(HttpContext http, out int refusal)
    {
        refusal = StatusCodes.Status401Unauthorized;
        if (!Guid.TryParse(http.Request.Headers["X-GQ-Allocation"], out var id) || !Allocations.TryGetValue(id, out var allocation)
            || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(http.Request.Headers["X-GQ-Process-Token"].ToString()),
                System.Text.Encoding.UTF8.GetBytes(allocation.ProcessToken)))
        {
            return null;
        }
        refusal = StatusCodes.Status410Gone;
        return allocation.Gone ? null : allocation;
    }

    public void Ready(Allocation allocation, int port)
    {
        m_Matchmaker.MarkReady(allocation.Match, "127.0.0.1", port);
        m_Log.LogInformation("Match {Match} ready on port {Port}", allocation.Match.Id, port);
    }

    /// <summary>Takes a batch of the server's events, in order, each once.</summary>
    public void Take(Allocation allocation, List<LocalEvent> events)
    {
        var match = allocation.Match;
        foreach (var e in events.Where(e => e.Seq > allocation.LastEventSeq).OrderBy(e => e.Seq))
        {
            allocation.LastEventSeq = e.Seq;
            allocation.Events.Add(e);
            switch (e.Kind)
            {
                case LocalEventKinds.MatchStarted:
                    match.State = MatchStates.InProgress;
                    match.StartedAt = e.At;
                    foreach (var dropped in e.Data?.Dropped ?? [])
                    {
                        match.Out.TryAdd(dropped, NotRejoinableReasons.Dropped);
                    }
                    break;
                case LocalEventKinds.MatchAborted:
                    // Shown in its players' history without a result; stats count completed matches only.
                    match.State = MatchStates.Aborted;
                    match.EndReason = e.Data?.Reason;
                    match.EndedAt = e.At;
                    Ended(match);
                    break;
                case LocalEventKinds.PlayerConnected when e.Data?.AccountId is { } connected:
                    match.Disconnected.Remove(connected);
                    break;
                case LocalEventKinds.PlayerDisconnected when e.Data?.AccountId is { } disconnected:
                    match.Disconnected[disconnected] = e.At;
                    break;
                case LocalEventKinds.PlayerKicked when e.Data?.AccountId is { } kicked:
                    match.Out.TryAdd(kicked, NotRejoinableReasons.Kicked);
                    break;
                case LocalEventKinds.PlayerEliminated when e.Data?.AccountId is { } eliminated:
                    // The server eliminates as "disconnected" both a player who left on purpose and one whose window ran out.
                    match.Out.TryAdd(eliminated, e.Data.Cause switch
                    {
                        "kicked" => NotRejoinableReasons.Kicked,
                        "disconnected" => match.Disconnected.ContainsKey(eliminated) ? NotRejoinableReasons.WindowExpired : NotRejoinableReasons.Left,
                        _ => NotRejoinableReasons.Eliminated,
                    });
                    break;
            }
            if (e.Kind != LocalEventKinds.RttSample)
            {
                m_Log.LogInformation("Match {Match} event {Seq} {Kind} {Data}", match.Id, e.Seq, e.Kind,
                    e.Data is null ? "" : JsonSerializer.Serialize(e.Data, OnlineApi.Json));
            }
        }
    }

    /// <summary>Checks a signed report with the allocation's report key and takes it in; null when accepted, else the rejection reason.</summary>
    public string? Take(Allocation allocation, SignedReport report)
    {
        var match = allocation.Match;
        if (ReportSigner.Verify(report, allocation.ReportKey, out var payload) is var verdict && verdict != ReportVerdict.Valid)
        {
            return verdict == ReportVerdict.Malformed ? ReportRejectReasons.Malformed : ReportRejectReasons.BadHmac;
        }
        if (report.AllocationId != match.AllocationId)
        {
            return ReportRejectReasons.NotOwner;
        }
        if (report.MatchId != match.Id)
        {
            return ReportRejectReasons.WrongMatch;
        }
        if (allocation.Reports.Contains(report.ReportId))
        {
            return null;
        }
        if (report.Seq <= allocation.LastReportSeq.GetValueOrDefault(report.Kind))
        {
            return ReportRejectReasons.Replayed;
        }
        allocation.Reports.Add(report.ReportId);
        allocation.LastReportSeq[report.Kind] = report.Seq;
        m_Log.LogInformation("Match {Match} report {Kind} seq={Seq} accepted", match.Id, report.Kind, report.Seq);
        if (report.Kind == ReportKinds.Results && JsonSerializer.Deserialize<MatchResults>(payload, OnlineApi.Json) is { } results)
        {
            Record(allocation, results);
        }
        else if (report.Kind == ReportKinds.Integrity && JsonSerializer.Deserialize<IntegrityReport>(payload, OnlineApi.Json) is { } integrity)
        {
            // A rejected payload suspends the account at once: its match server drops it.
            foreach (var player in integrity.Players.Where(p => p.Violations.GetValueOrDefault(ViolationKinds.PayloadRejected) > 0))
            {
                Kick(allocation, player.AccountId, KickReasons.Integrity);
            }
        }
        return null;
    }

    void Record(Allocation allocation, MatchResults results)
    {
        var match = allocation.Match;
        foreach (var player in results.Players.Where(p => match.Roster.Any(r => r.AccountId == p.AccountId)))
        {
            match.Results[player.AccountId] = new ParticipantResult
            {
                Placement = player.Placement,
                // A solo match reports team placement 0: no team.
                TeamPlacement = player.TeamPlacement > 0 ? player.TeamPlacement : null,
                Won = results.Winner is { } winner
                    && (winner.AccountId == player.AccountId || (winner.Team is { } team && team == player.Team && player.Team != 0)),
                Kills = player.Kills,
                BotKills = player.BotKills,
                Deaths = allocation.Events.Count(e => e.Kind == LocalEventKinds.PlayerEliminated && e.Data?.AccountId == player.AccountId),
                SurvivalSeconds = (long)player.SurvivalSeconds,
                ModeStats = player.ModeStats,
            };
        }
        match.State = MatchStates.Completed;
        match.StartedAt ??= results.StartedAt;
        match.EndedAt = results.EndedAt;
        match.EndReason = results.EndReason;
        m_Log.LogInformation("Match {Match} completed reason={Reason} players={Players} bots={Bots}", match.Id, results.EndReason,
            JsonSerializer.Serialize(match.Results, OnlineApi.Json), results.Bots.Count);
        foreach (var member in match.Roster)
        {
            m_Hub.Push(member.AccountId, WsEventTypes.MatchCompleted, new MatchRefEvent { MatchId = match.Id });
        }
        Ended(match);
    }

    /// <summary>The match is over: its players are no longer in a match.</summary>
    void Ended(MatchRecord match) => match.Roster.ForEach(r => m_Hub.PresenceChanged(r.AccountId));

    void Kick(Allocation allocation, Guid accountId, string reason)
    {
        allocation.Commands.Add(new LocalCommand { Id = ++m_NextCommand, Kind = FleetCommandKinds.Kick, AccountId = accountId, Reason = reason });
        allocation.CommandSignal.Release();
    }
}
