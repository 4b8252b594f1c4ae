using System;
using System.Linq;
using QuasaVik.Client.UI;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Lobby;
using QuasaVik.Gameplay.Player;
using QuasaVik.Gameplay.Tests;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;
using static QuasaVik.Client.Tests.ClientWorld;

namespace QuasaVik.Client.Tests
{
    /// <summary>The lobby and match screens of a host (-mode host), with one server bot to play against.</summary>
    public class HostJobsTests
    {
        /// <summary>The server world started as a host whose player presents the lobby and inventory views.</summary>
        static ServerWorld Host()
        {
            var world = new ServerWorld();
            // A player's process presents: no batch mode, a graphics device.
            PlayerLoopDriver.Initialize(Array.Empty<string>(), false, false, Folder);
            PlayerLoopDriver.Build(() =>
            {
                UnityEngine.Object.DontDestroyOnLoad(View<LobbyView>("Lobby").gameObject);
                UnityEngine.Object.DontDestroyOnLoad(View<InventoryView>("Inventory").gameObject);
            });
            Assert.True(world.Bootstrap.StartHost("alice"));
            world.Registry.RegisterBot(null, 0, Guid.NewGuid(), "normal", Guid.Empty);
            Assert.True(world.RunUntil(() => UiInput.Find("lobby-row") != null, 10f), UiTreeText.Print());
            return world;
        }

        static bool LocalReady() =>
            LobbyManager.Instance.TryGetEntry(NetworkManager.Singleton.LocalClientId, out var entry) && entry.ready;

        [Fact]
        public void ReadyInTheLobbyMarksThePlayerReady()
        {
            using var world = Host();
            Assert.False(LocalReady());

            Assert.True(UiInput.Click("ready-toggle"));

            Assert.True(world.RunUntil(LocalReady, 5f));
            world.Frame();
            Assert.Contains("Ready", UiTreeText.Print(UiInput.Find("player-list")));
        }

        [Fact]
        public void DraggingAnItemInTheInventoryMovesIt()
        {
            using var world = Host();
            UiInput.Click("ready-toggle");
            Assert.True(world.RunUntil(() => PlayerInventory.Local != null && PlayerAvatar.Local != null && PlayerAvatar.Local.IsAlive.Value, 60f));
            PlayerInventory inventory = PlayerInventory.Local;
            ushort networkId = 1;
            Assert.NotNull(inventory.Catalog.Get(networkId));
            Assert.Equal(0, inventory.ServerTryGive(networkId, 1, LedgerSource.DevGrant));
            world.Frame();
            int from = Enumerable.Range(0, InventoryLayout.StorageSize).First(s => !inventory.GetSlot(s).IsEmpty);
            int to = Enumerable.Range(InventoryLayout.BackpackStart, InventoryLayout.BackpackSize).First(s => inventory.GetSlot(s).IsEmpty);

            InventoryView.Instance.Open();
            world.Frame();
            Assert.True(UiInput.Drag("inv-slot-" + from, "inv-slot-" + to), UiTreeText.Print());

            Assert.True(world.RunUntil(() => inventory.GetSlot(to).itemId == networkId, 5f));
            Assert.True(inventory.GetSlot(from).IsEmpty);
        }
    }
}
