/*
 * Runs the game's jobs through the real lobby, match, combat, inventory, crafting, gathering and
 * interaction components on a ServerWorld dedicated server with server-controlled bots. InMatch
 * starts a server, waits through the lobby countdown to the wanted match phase and holds the bots.
 * Helpers teleport avatars and step frames before each test calls server-side actions directly and
 * checks the results. Tests read static state such as ServerWorld.Match, LobbyManager.Instance and
 * NetworkManager.Singleton, so they share one non-parallel collection.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Crafting;
using QuasaVik.Core.Interaction;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Core.Match;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Crafting;
using QuasaVik.Gameplay.Gathering;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Lobby;
using QuasaVik.Gameplay.Loot;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using UnityEngine;

namespace QuasaVik.Gameplay.Tests
{
    /// <summary>
    /// Tests in the "Server" collection run one at a time, which the shared static server state
    /// requires.
    /// </summary>
    [CollectionDefinition("Server", DisableParallelization = true)]
    public class ServerCollection
    {
    }

    // The game's jobs on a dedicated server with server bots, through the real components.
    [Collection("Server")]
    public class JobTests
    {
        /// <summary>
        /// True once a match exists and every bot has a spawned avatar. A bot with no participant
        /// yet counts as not started.
        /// </summary>
        static bool Started(ServerWorld world) =>
            ServerWorld.Match != null && world.Bots.All(b => world.Participant(b)?.Avatar != null && world.Participant(b).Avatar.IsSpawned);

        /// <summary>
        /// Waits up to 60 s for the lobby countdown, then for PvP or for movement to unfreeze. Only
        /// then does it hold the bots and hand back the world.
        /// </summary>
        static ServerWorld InMatch(int bots, bool pvp, string modeId = "survival-games")
        {
            var world = new ServerWorld(modeId);
            world.StartServer(bots);
            Assert.True(world.RunUntil(() => Started(world)
                && (pvp ? ServerWorld.Match.IsPvpActive : !ServerWorld.Match.IsMovementFrozen), 60f));
            world.HoldBots();
            return world;
        }

        // Puts the avatar one step in front of the point, facing it.
        static void StandBefore(ServerWorld world, PlayerAvatar avatar, Vector3 point, float distance)
        {
            // Vector3.back puts the avatar distance metres on the -z side of the point at floor
            // height, and the identity rotation faces +z toward it. Four frames then run before
            // the caller acts.
            Vector3 at = point + Vector3.back * distance;
            avatar.ServerTeleport(new Vector3(at.x, 0f, at.z), Quaternion.identity);
            for (int i = 0; i < 4; i++) world.Frame();
        }

        // The victim one step in front of the attacker, both facing along +z (knockback moves it away).
        static void Face(ServerWorld world, PlayerAvatar attacker, PlayerAvatar victim)
        {
            // Both stand at height 0 facing +z, 1.5 m apart, so a swing with yaw 0 aims at the
            // victim.
            Vector3 at = attacker.transform.position;
            attacker.ServerTeleport(new Vector3(at.x, 0f, at.z), Quaternion.identity);
            victim.ServerTeleport(new Vector3(at.x, 0f, at.z + 1.5f), Quaternion.identity);
            for (int i = 0; i < 4; i++) world.Frame();
        }

        /// <summary>
        /// The server's network time in seconds, used to stamp attack intents as current.
        /// </summary>
        static double Now => Unity.Netcode.NetworkManager.Singleton.ServerTime.Time;

        static void Swing(PlayerAvatar attacker, PlayerAvatar victim)
        {
            // View and click times are the current server time, and yaw and pitch are 0, matching
            // where Face turned the attacker. The intent goes straight to the server-side submit.
            var intent = new AttackIntent
            {
                ViewTimeMs = CombatWire.EncodeViewTime(Now),
                Yaw = MotorQuantization.QuantizeYaw(0f),
                Pitch = CombatWire.QuantizePitch(0f),
                TargetId = victim.NetworkObjectId,
                ClickTimeMs = CombatWire.EncodeClickTime(Now),
            };
            attacker.GetComponent<PlayerCombat>().ServerSubmitAttack(in intent);
        }

        static int Count(PlayerInventory inventory, string id)
        {
            // Maps the string id to its network id, failing the test if the catalog lacks it, then
            // counts that item in the server's inventory model.
            Assert.True(inventory.Catalog.TryGetById(id, out _, out ushort networkId));
            return inventory.ServerModel.CountOf(networkId);
        }

        [Fact]
        public void TheLobbyCountdownStartsTheMatchAndSpawnsEveryPlayer()
        {
            using var world = new ServerWorld();
            world.StartServer(3);
            // With three bots the lobby fills first, and the match then starts on its own
            // countdown.
            Assert.True(world.RunUntil(() => LobbyManager.Instance != null && LobbyManager.Instance.Players.Count == 3, 10f));

            Assert.True(world.RunUntil(() => Started(world), 60f));
            Assert.All(world.Bots, b => Assert.Equal(SessionState.InMatchAlive, b.State));
            Assert.Equal(3, PlayerAvatar.All.Count(a => a != null && a.IsSpawned && a.IsAlive.Value));
            // A server bot's avatar belongs to the server; it is never handed back to a client.
            world.RunUntil(() => false, 1f);
            Assert.DoesNotContain(world.Log, l => l.Contains("went to the server after its hand-back"));
        }

        [Fact]
        public void AMeleeHitDamagesAndAFatalOneEliminates()
        {
            using var world = InMatch(3, pvp: true);
            List<PlayerSession> bots = world.Bots;
            PlayerAvatar attacker = world.Participant(bots[0]).Avatar;
            PlayerAvatar victim = world.Participant(bots[1]).Avatar;
            float full = victim.Vitals.ServerHealth;

            Face(world, attacker, victim);
            Swing(attacker, victim);
            Assert.True(victim.Vitals.ServerHealth < full);

            // Leaves 0.5 health with hazard damage, runs a second, and faces the pair again, since
            // the first hit moved the victim. The next swing is fatal, and one frame lets the
            // elimination reach the session state.
            victim.Vitals.ServerApplyDamage(victim.Vitals.ServerHealth - 0.5f, DamageType.Hazard, null);
            world.RunUntil(() => false, 1f);
            Face(world, attacker, victim);
            Swing(attacker, victim);
            world.Frame();
            Assert.False(world.Participant(bots[1]).Alive);
            Assert.True(world.Participant(bots[0]).Alive);
            Assert.Equal(SessionState.Eliminated, bots[1].State);
        }

        [Fact]
        public void AChestOpensAndItsItemsCanBeTaken()
        {
            using var world = InMatch(2, pvp: false);
            PlayerAvatar avatar = world.Participant(world.Bots[0]).Avatar;
            var inventory = avatar.GetComponent<PlayerInventory>();
            // The first LootChest among the director's containers, approached to 1.2 m.
            LootContainer chest = LootDirector.Server.Containers.First(c => c is LootChest);
            StandBefore(world, avatar, chest.transform.position, 1.2f);

            Assert.Equal(InteractionReject.None, inventory.ServerExecuteOpen(chest));
            int slot = Enumerable.Range(0, chest.Contents.SlotCount).First(s => !chest.Contents.Get(s).IsEmpty);
            ItemStack stack = chest.Contents.Get(slot);
            // Takes from the first non-empty slot, passing -1 as the target slot and the contents'
            // current generation. The slot must then be empty and the whole stack in the
            // inventory.
            Assert.Equal(InteractionReject.None, inventory.ServerExecuteTake(slot, -1, stack.itemId, chest.Contents.Generation));

            Assert.True(chest.Contents.Get(slot).IsEmpty);
            Assert.Equal(stack.count, inventory.ServerModel.CountOf(stack.itemId));
        }

        [Fact]
        public void ADroppedItemIsTakenOnceByWalkingOntoIt()
        {
            using var world = InMatch(2, pvp: false);
            var dropper = world.Participant(world.Bots[0]).Avatar.GetComponent<PlayerInventory>();
            PlayerAvatar taker = world.Participant(world.Bots[1]).Avatar;
            var inventory = taker.GetComponent<PlayerInventory>();
            Assert.True(dropper.Catalog.TryGetById("bread", out _, out ushort bread));
            int had = Count(inventory, "bread");
            // One bread is given with the DevGrant source and dropped from whichever storage slot
            // it landed in. The new WorldItem is taken to be the last in WorldItem.All.
            Assert.Equal(0, dropper.ServerTryGive(bread, 1, LedgerSource.DevGrant));
            int slot = Enumerable.Range(0, InventoryLayout.StorageSize).First(s => dropper.ServerModel.Get(s).itemId == bread);
            Assert.Equal(InteractionReject.None, dropper.ServerExecuteDrop(slot, 1, bread));
            WorldItem item = WorldItem.All.Last();

            // After standing right on the item for a second, the taker should have despawned it
            // and gained exactly one bread.
            StandBefore(world, taker, item.transform.position, 0f);
            world.RunUntil(() => false, 1f);
            Assert.False(item.IsSpawned);
            Assert.Equal(had + 1, Count(inventory, "bread"));
        }

        [Fact]
        public void ACraftTurnsIngredientsIntoItsOutput()
        {
            using var world = InMatch(2, pvp: false);
            var inventory = world.Participant(world.Bots[0]).Avatar.GetComponent<PlayerInventory>();
            Assert.True(inventory.Catalog.TryGetById("wood_log", out _, out ushort log));
            Assert.Equal(0, inventory.ServerTryGive(log, 1, LedgerSource.DevGrant));
            Assert.True(inventory.Recipes.TryGetById("plank", out RecipeDefinition recipe, out ushort recipeId));

            // Crafting consumes the single log. The wait allows the recipe's craft time plus 2 s
            // for the output to appear.
            Assert.Equal(InteractionReject.None, inventory.ServerExecuteCraft(recipeId, null));
            Assert.True(world.RunUntil(() => Count(inventory, "plank") == recipe.outputCount, recipe.craftSeconds + 2f));
            Assert.Equal(0, Count(inventory, "wood_log"));
        }

        [Fact]
        public void GatheringATreeWithAnAxeYieldsLogs()
        {
            using var world = InMatch(2, pvp: false);
            PlayerAvatar avatar = world.Participant(world.Bots[0]).Avatar;
            var inventory = avatar.GetComponent<PlayerInventory>();
            // The tree is found by its object name. The axe is given and selected from the hotbar,
            // and the avatar stands 1.2 m away, so one gather gives one log and takes one hit from
            // the tree.
            GatherableNode tree = Object.FindObjectsByType<GatherableNode>(FindObjectsInactive.Exclude).First(n => n.name == "Tree");
            Assert.True(inventory.Catalog.TryGetById("stone_axe", out _, out ushort axe));
            Assert.Equal(0, inventory.ServerTryGive(axe, 1, LedgerSource.DevGrant));
            int slot = Enumerable.Range(0, InventoryLayout.HotbarSize).First(s => inventory.ServerModel.Get(s).itemId == axe);
            Assert.Equal(InteractionReject.None, inventory.ServerExecuteSelect(slot));
            StandBefore(world, avatar, tree.transform.position, 1.2f);
            int hits = tree.RemainingHits.Value;

            Assert.Equal(InteractionReject.None, inventory.ServerExecuteGather(tree));
            Assert.Equal(1, Count(inventory, "wood_log"));
            Assert.Equal(hits - 1, tree.RemainingHits.Value);
        }

        /// <summary>
        /// Runs for both mode ids. The first two bots take 1000 hazard damage one frame apart, so
        /// their elimination order is 1 then 2 and the third wins as last player standing. The
        /// results log line must report valid=true, and within 30 s every bot must be back in the
        /// lobby state.
        /// </summary>
        [Theory]
        [InlineData("survival-games")]
        [InlineData("skywars")]
        public void TheLastPlayerStandingWinsAndTheServerReturnsToTheLobby(string modeId)
        {
            using var world = InMatch(3, pvp: true, modeId);
            List<PlayerSession> bots = world.Bots;
            foreach (PlayerSession loser in bots.Take(2))
            {
                world.Participant(loser).Avatar.Vitals.ServerApplyDamage(1000f, DamageType.Hazard, null);
                world.Frame();
            }

            Assert.True(world.RunUntil(() => ServerWorld.Match.Stage.Value == MatchStage.Ended, 5f));
            Assert.Equal(new[] { 1, 2 }, bots.Take(2).Select(b => world.Participant(b).EliminationOrder).ToArray());
            Assert.Contains(world.Log, l => l.Contains("Ended reason=" + MatchEndReason.LastPlayerStanding + " winner=" + bots[2].Name));
            Assert.Contains(world.Log, l => l.Contains("Results mode=") && l.Contains("valid=true"));
            Assert.True(world.RunUntil(() => LobbyManager.Instance != null && LobbyManager.Instance.IsSpawned
                && bots.All(b => b.State == SessionState.Lobby), 30f));
        }

        [Fact]
        public void AFarPlayersReachIsToleratedForItsRoundTrip()
        {
            using var world = new ServerWorld();
            world.StartServer(1);
            // Starts a separate client process running the player build through dotnet, in batch
            // mode as a bot named Faraway with 200 ms of simulated latency, connected to this
            // server's port.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string arg in new[] { TestPorts.PlayerDll(), "-batchmode", "-nographics", "-bot",
                         "-mode", "client", "-address", "127.0.0.1", "-port", LaunchArguments.Current.Port.ToString(), "-name", "Faraway", "-simLatencyMs", "200" })
            {
                start.ArgumentList.Add(arg);
            }
            using var client = Process.Start(start);
            // Reading standard output in the background drains the redirected pipe, which could
            // otherwise fill and block the client.
            _ = client.StandardOutput.ReadToEndAsync();
            try
            {
                InteractionSettings settings = world.Asset<InteractionConfig>("InteractionConfig").settings;
                // Owner client id 0 is the server, so a non-zero owner marks the remote client's
                // avatar and 0 the server bot's.
                PlayerAvatar Owned(bool remote) => PlayerAvatar.All.FirstOrDefault(a => a != null && a.IsSpawned && (a.OwnerClientId != 0) == remote);
                // 1.5 m past the range: more than the tolerance with no delay (0.5 m and 0.1 s at sprint speed).
                ReachVerdict Reach(PlayerAvatar a) => InteractionValidator.CheckReach(a, InteractionValidator.EyeOf(a, settings)
                    + Vector3.forward * (settings.interactRange + 1.5f), settings.interactRange, settings, false, out _);

                // The remote client's frames run in real time.
                var deadline = System.DateTime.UtcNow.AddSeconds(30);
                // Steps server frames every 50 ms of wall time, for up to 30 s, until the remote
                // avatar exists and its reach passes.
                while (!(Owned(true) != null && Reach(Owned(true)) == ReachVerdict.InRange) && System.DateTime.UtcNow < deadline)
                {
                    world.Frame();
                    Thread.Sleep(50);
                }
                // The same 1.5 m overreach passes for the delayed remote player but fails for the
                // server's own bot, which has no round trip to allow for.
                Assert.Equal(ReachVerdict.InRange, Reach(Owned(true)));
                Assert.Equal(ReachVerdict.OutOfRange, Reach(Owned(false)));
            }
            finally
            {
                // Kill(true) ends the client and any processes it started, even when an assertion
                // failed.
                client.Kill(true);
            }
        }
    }
}
