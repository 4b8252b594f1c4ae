/*
 * Runs the backend in process and checks the fleet agent end to end. A queued player plus bots
 * forms a match that the agent allocates. A link using the allocation's id and process token then
 * fetches and validates the manifest and reports ready. The player gets a join ticket that the
 * server-side authenticator accepts, and the submitted results complete the match and reach the
 * player's history and stats. The second test starts a real bot player process against a backend
 * that launches its own game servers, and waits for its single match to finish with a placement
 * recorded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuasaVik.Backend.Fleet;
using QuasaVik.Backend.Online;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Core.Modes;
using QuasaVik.Networking;
using QuasaVik.Networking.Allocated;
using QuasaVik.Networking.Backend;
using QuasaVik.Networking.Join;
using UnityEngine;

namespace QuasaVik.Online.Tests
{
    public class FleetAgentTests
    {
        /// <summary>The game's mode catalog, from the data files the agent writes its manifests from.</summary>
        static GameModeCatalog Catalog()
        {
            // Each JSON file under Fleet/Modes in the test output folder becomes one mode
            // definition.
            var catalog = ScriptableObject.CreateInstance<GameModeCatalog>();
            catalog.modes = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Fleet", "Modes"), "*.json")
                .Select(file => JsonUtility.FromJson<GameModeDefinition>(File.ReadAllText(file))).ToArray();
            return catalog;
        }

        /// <summary>A queued account with bots forms a match the agent takes (no server process is started).</summary>
        static (Allocation, RawPlayer) Formed(BackendHost host)
        {
            var agent = host.Get<FleetAgent>();
            // Matches the matchmaker forms go straight to the agent, which records them as
            // allocations.
            host.Get<Matchmaker>().Allocate = match => agent.Start(match);
            var alice = RawPlayer.SignUp(host.Url, "alice");
            // Queued off the calling thread, with three bots beside the one account.
            var queued = Task.Run(() => alice.Client.PostAsync<QueueRequest, QueueTicketCreated>("/v1/queue",
                new QueueRequest { Mode = "survival-games", Variant = "solo", Region = "local", BotCount = 3 }, null)).Result;
            Assert.True(queued.Ok, queued.Error?.Code);
            // Single fails the test unless exactly one allocation was recorded.
            return (agent.Allocations.Values.Single(), alice);
        }

        [Fact]
        public void AFormedMatchIsServedThroughTheAgentAndItsResultsReachTheHistory()
        {
            using var host = new BackendHost();
            var (allocation, alice) = Formed(host);
            var match = allocation.Match;
            using var link = new AgentLink(host.Url, match.AllocationId, allocation.ProcessToken);

            var fetch = Task.Run(() => link.FetchManifestAsync(TimeSpan.FromSeconds(5), default)).Result;
            Assert.Equal(ManifestFetchStatus.Ok, fetch.Status);
            // Validation yields the mode, bot list, roster and the ticket and report keys used
            // below; its Detail becomes the failure message.
            Assert.True(ManifestValidation.Check(fetch.Manifest, match.AllocationId, 6, Catalog(), out ManifestCheck check), check.Detail);
            MappedSettings mapped = ManifestSettingsMapper.Map(fetch.Manifest, check.Mode, new MatchSettings());
            // The four slots are alice plus the three queued bots.
            Assert.Equal((4, 3, NoShowPolicy.FfaMinimum), (mapped.Core.maxPlayers, check.Bots.Count, mapped.Core.noShowPolicy));

            // The join ticket fetched next carries the port given here as ready, 7781.
            Assert.True(Task.Run(() => link.ReadyAsync(7781, TimeSpan.FromSeconds(5), default)).Result);
            var ticket = Task.Run(() => alice.Client.PostAsync<object, JoinTicketResponse>($"/v1/matches/{match.Id}/join-ticket", null, null)).Result;
            Assert.Equal(7781, ticket.Value.Port);
            // Checks the ticket with the manifest's ticket key against this match and roster,
            // using a fresh used-ticket set and a Unix-seconds clock.
            using (var tickets = new TicketAuthenticator(check.TicketKey, match.Id, match.AllocationId, check.Roster, new UsedTicketSet(),
                       () => DateTimeOffset.UtcNow.ToUnixTimeSeconds(), null))
            {
                Assert.True(tickets.Authenticate(new ConnectionPayload { joinTicket = ticket.Value.Ticket }).Ok);
            }

            // Reports are bound to the manifest's report key and the match id before any event is
            // sent.
            link.UseReportKey(check.ReportKey, match.Id);
            link.Report(LocalEventKinds.MatchStarted, new EventData { Connected = new() { alice.Id } });
            var results = new MatchResults
            {
                Mode = match.Mode, Variant = match.Variant, EndReason = "last_player_standing", StartedAt = DateTime.UtcNow.AddMinutes(-5), EndedAt = DateTime.UtcNow,
                Winner = new MatchWinner { AccountId = alice.Id },
                Players = { new PlayerResult { AccountId = alice.Id, Placement = 1, TeamPlacement = 1, Kills = 3, BotKills = 3, SurvivalSeconds = 300 } },
            };
            // After this one submission the match is Completed, the history shows placement 1, and
            // the totals are one match, one win and three kills.
            Assert.True(Task.Run(() => link.SubmitResultsAsync(results, default)).Result);

            Assert.Equal(MatchStates.Completed, match.State);
            Assert.Equal(1, alice.Get<MatchHistoryResponse>("/v1/me/matches").Items.Single().Placement);
            var total = alice.Get<StatsResponse>("/v1/me/stats").Total;
            Assert.Equal((1, 1, 3), (total.Matches, total.Wins, total.Kills));
        }

        [Fact]
        public void AnOnlineBotsQueuedMatchIsPlayedOnAnAllocatedServerAndItsSignedResultsReachTheHistory()
        {
            string player = TestPorts.PlayerDll();
            // The backend runs the player build as its game server on a free port, with a 15 s
            // match and short pre-game, grace and results phases.
            using var host = new BackendHost("--game-server", "dotnet " + player, "--game-port", TestPorts.Free(),
                "--match-settings:matchSeconds", "15", "--match-settings:preGameSeconds", "1", "--match-settings:graceSeconds", "2",
                "--match-settings:resultsSeconds", "2");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // A bot client that signs in as "botty" and queues one solo survival-games match with
            // two bots.
            foreach (string arg in new[] { player, "-batchmode", "-nographics", "-bot", "-online", "-backend", host.Url.ToString(),
                         "-botAccount", "botty", "-hubMode", "survival-games", "-hubVariant", "solo", "-hubBots", "2", "-matches", "1" })
            {
                start.ArgumentList.Add(arg);
            }
            using var bot = Process.Start(start);
            // Output is read asynchronously before waiting, so a full pipe cannot stall the child
            // while the test waits on it.
            var output = bot.StandardOutput.ReadToEndAsync();
            // Waits up to 180 seconds; on timeout the whole process tree is killed before the
            // assertion fails.
            bool finished = bot.WaitForExit(180_000);
            if (!finished) bot.Kill(true);
            Assert.True(finished, "the bot did not finish its match");

            Assert.Contains("[Bot] Results winner=", output.Result);
            var match = host.Get<FleetAgent>().Allocations.Values.Single().Match;
            lock (host.Get<OnlineStore>().Gate)
            {
                Assert.Equal(MatchStates.Completed, match.State);
                var result = match.Results[match.Roster.Single().AccountId];
                // A missing placement becomes 0 and fails the range; 1 to 3 covers the bot account
                // and its two bots, and the solo match leaves team placement null.
                Assert.InRange(result.Placement ?? 0, 1, 3);
                Assert.Null(result.TeamPlacement);
            }
        }
    }
}
