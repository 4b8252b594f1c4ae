/*
 * Drives the client's screens the way a player would and checks what they show. Each test starts a
 * ClientWorld, either pointed at an in-process BackendHost or offline. It then finds named
 * elements, types into them, clicks or presses keys, and calls Until to pump frames until the
 * expected element or text appears. Backend state can also be arranged directly through its
 * services, holding store.Gate, which stands in for a match server reporting to the fleet agent.
 * Other tests build a single view and raise gameplay events, or instantiate a panel from its UXML
 * with no frames at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaVik.Backend.Fleet;
using QuasaVik.Backend.Online;
using QuasaVik.Client.UI;
using QuasaVik.Contracts.Api;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Common;
using QuasaVik.Gameplay.Match;
using QuasaVik.Online;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UIElements;
using UnityPlayer;
using static QuasaVik.Client.Tests.ClientWorld;
using Fleet = QuasaVik.Contracts.Fleet;

namespace QuasaVik.Client.Tests
{
    /// <summary>Each job of the client's screens, driven through their shipped UXML as the player clicks and types.</summary>
    public class ClientJobsTests
    {
        /// <summary>Creates an account on the sign-in screen, skips the code and lands in the hub.</summary>
        static void SignUpToHub(ClientWorld world, string name)
        {
            // One frame after switching tabs lets the register form settle before Submit types
            // into its fields, and Submit fails if any field is not shown.
            Assert.True(UiInput.Click("register-tab-button"));
            Frame();
            Submit("register-submit-button", ("register-username-field", name),
                ("register-email-field", name + "@example.com"), ("register-password-field", "correct horse battery"));
            // Registering leads to the verification prompt, and its later button skips entering a
            // code.
            Until(() => UiInput.Find("verify-later-button") != null);
            Assert.True(UiInput.Click("verify-later-button"));
            // Waits until both the hub is shown and its account label names this user, so callers
            // continue only once the signed-in hub is in place.
            Until(() => UiInput.Find("hub-root") != null && Text("hub-account-label")?.Contains(name) == true);
        }

        [Fact]
        public void SigningInOnTheLoginScreenReachesTheHub()
        {
            using var backend = new BackendHost();
            // The account is created through the API beforehand, so this client only has to sign
            // in.
            backend.SignUp("alice");
            using var world = new ClientWorld(backend.Url);
            Until(() => UiInput.Find("login-panel") != null);
            // Until the player signs in, the hub must not be shown.
            Assert.Null(UiInput.Find("hub-root"));

            Submit("login-submit-button", ("login-username-field", "alice"), ("login-password-field", "correct horse battery"));

            Until(() => UiInput.Find("hub-root") != null && Text("hub-account-label")?.Contains("alice") == true);
            // Besides reaching the hub, the login card has to disappear.
            Until(() => UiInput.Find("login-card") == null);
            Assert.Equal(OnlineSessionState.Hub, world.Session.Status);
        }

        [Fact]
        public void SigningUpAndPlayingInTheHubQueues()
        {
            using var backend = new BackendHost();
            using var world = new ClientWorld(backend.Url);
            Until(() => UiInput.Find("login-panel") != null);
            SignUpToHub(world, "alice");
            // Before play is pressed, there is no queue widget.
            Assert.Null(UiInput.Find("hub-queue-widget"));

            Button play = null;
            // The lambda assigns play as it searches, so the button found is the one focused next.
            // It also waits for the button to be enabled in its hierarchy, not just present.
            Until(() => (play = UiInput.Find("hub-mode-list")?.Q<Button>(className: "hub-variant__play")) != null && play.enabledInHierarchy);
            // The button is activated from the keyboard, with focus and then Return, instead of a
            // click.
            play.Focus();
            UiInput.Key(KeyCode.Return);

            Until(() => UiInput.Find("hub-queue-widget") != null);
            Assert.NotNull(world.Session.State.Queue);
        }

        [Fact]
        public void ARestartedPlayerIsPromptedToRejoinAndToldWhenTheMatchCanNoLongerBeRejoined()
        {
            using var backend = new BackendHost();
            backend.SignUp("alice");
            var store = backend.Get<OnlineStore>();
            var agent = backend.Get<FleetAgent>();
            Guid alice;
            Allocation allocation;
            // The store, matchmaker and fleet agent are changed directly, all under store.Gate,
            // and Report below takes the same lock.
            lock (store.Gate)
            {
                alice = store.FindByLogin("alice").Id;
                // Hooking Allocate to agent.Start makes the enqueue produce an allocation. Single
                // then requires that exactly one exists.
                backend.Get<Matchmaker>().Allocate = match => agent.Start(match);
                backend.Get<Matchmaker>().Enqueue(new QueueEntry { Mode = "survival-games", Variant = "training", RegionId = "local", Members = new() { alice } });
                allocation = agent.Allocations.Values.Single();
                agent.Ready(allocation, int.Parse(TestPorts.Free()));
            }
            // What the match server tells the agent about alice.
            void Report(string kind, Fleet.EventData data)
            {
                lock (store.Gate)
                {
                    // Each event is numbered one past the allocation's LastEventSeq. For example,
                    // if LastEventSeq is 4, the event carries Seq 5.
                    agent.Take(allocation, new List<Fleet.LocalEvent> { new() { Seq = allocation.LastEventSeq + 1, Kind = kind, At = DateTime.UtcNow, Data = data } });
                }
            }
            // A started match followed by alice disconnecting gives her a match to rejoin before
            // the client even starts.
            Report(Fleet.LocalEventKinds.MatchStarted, new Fleet.EventData());
            Report(Fleet.LocalEventKinds.PlayerDisconnected, new Fleet.EventData { AccountId = alice, Reason = "connection_lost" });

            using var world = new ClientWorld(backend.Url);
            Until(() => UiInput.Find("login-panel") != null);
            Submit("login-submit-button", ("login-username-field", "alice"), ("login-password-field", "correct horse battery"));
            // The prompt's countdown is matched only by its prefix, because the seconds keep
            // ticking between frames.
            Until(() => Text("reconnect-button")?.StartsWith("RECONNECT (0:4") == true);

            // Eliminated while away: the prompt's reconnect is refused and the hub says why.
            Report(Fleet.LocalEventKinds.PlayerEliminated, new Fleet.EventData { AccountId = alice, Cause = "fall" });
            Until(() => Text("hub-status-label") == "That match can no longer be rejoined.");
            // Once the refusal is shown, the reconnect modal is gone.
            Assert.Null(UiInput.Find("reconnect-root"));
        }

        /// <summary>
        /// Converts text to a 32-byte fixed string, truncating text that does not fit instead of
        /// failing.
        /// </summary>
        static FixedString32Bytes Fixed(string text)
        {
            var value = default(FixedString32Bytes);
            value.CopyFromTruncated(text);
            return value;
        }

        [Fact]
        public void TheMatchResultsShowTheWinnerTheReasonAndThePlacements()
        {
            using var world = new ClientWorld(null);
            // Only the results view is built, on an offline world.
            PlayerLoopDriver.Build(() => View<ResultsView>("Results"));
            Frame();
            // The results stay hidden until results are raised.
            Assert.Null(UiInput.Find("results-root"));

            // Rows are given with alice first, so the order check below proves the table sorts by
            // placement and not by input order.
            GameplayEvents.RaiseResults(new MatchResults
            {
                hasWinner = true, winnerClientId = 7, winnerName = Fixed("bob"), reason = MatchEndReason.LastPlayerStanding, matchSeconds = 95f, teamSize = 1,
                rows = new[]
                {
                    new MatchResultRow { clientId = 3, name = Fixed("alice"), placement = 2, kills = 1, survivalSeconds = 80f },
                    new MatchResultRow { clientId = 7, name = Fixed("bob"), placement = 1, kills = 2, survivalSeconds = 95f, alive = true },
                },
            });
            Frame();

            Assert.Equal("bob", Text("winner-label"));
            Assert.StartsWith("Last player standing", Text("reason-label"));
            string table = UiTreeText.Print(UiInput.Find("results-table"));
            // The printed table is passed as the failure message.
            Assert.True(table.IndexOf("bob") < table.IndexOf("alice"), table);
        }

        [Fact]
        public void APlayerProfileOpenedAgainShowsItsName()
        {
            // The panel is built straight from the Hub UXML, with no client world or frames.
            VisualElement root = ClientScenes.Uxml("Hub").Instantiate();
            using var panel = new HubPlayerProfilePanel(root, null, null);
            var profile = new PlayerProfile { AccountId = Guid.NewGuid(), Username = "bob" };

            panel.Render(profile, null, false, false);
            // An empty render comes between two renders of the same profile. The title must show
            // the name again afterwards.
            panel.Render(null, null, true, false);
            panel.Render(profile, null, false, false);

            Assert.Equal("bob", root.Q<Label>("hub-player-profile-title").text);
            Assert.StartsWith("Player · joined", root.Q<Label>("hub-player-profile-meta").text);
        }

        [Fact]
        public void EveryViewFindsItsElementsInItsShippedUxml()
        {
            var missing = new System.Collections.Generic.List<string>();
            // Collects every log message that contains "not found" while the views bind to their
            // UXML.
            Application.LogCallback log = (message, stack, type) => { if (message.Contains("not found")) missing.Add(message); };
            Application.logMessageReceived += log;
            try
            {
                using var world = new ClientWorld(null);
                PlayerLoopDriver.Build(() =>
                {
                    View<LoginView>("Login");
                    View<MainMenuView>("MainMenu");
                    View<HubView>("Hub");
                    View<ReconnectModal>("Reconnect");
                    View<LobbyView>("Lobby");
                    View<HudView>("Hud");
                    View<InventoryView>("Inventory");
                    View<PauseView>("Pause");
                    View<ResultsView>("Results");
                });
                Frame();
                Frame();
            }
            finally
            {
                // The handler is removed in finally, so it is gone even when building the views
                // throws.
                Application.logMessageReceived -= log;
            }
            // Passes only if no view logged a missing element.
            Assert.Empty(missing);
        }
    }
}
