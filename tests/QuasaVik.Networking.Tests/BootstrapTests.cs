/*
 * Starts a networking bootstrap inside a frame-driven player loop and checks two paths: hosting
 * approves and names the local player and lands in the Lobby scene, and a dedicated server
 * listens, loads its staging scene, publishes its session registry as the global instance and
 * clears it on shutdown. Each test gets a freshly built loop from the constructor and a shutdown
 * from Dispose. One temp data folder, created by the class fixture, is shared by both tests and
 * deleted after them.
 */
using System;
using System.IO;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuasaVik.Networking.Tests
{
    /// <summary>The bootstrap as the player's Bootstrap scene holds it, run frame by frame.</summary>
    public sealed class BootstrapTests : IDisposable, IClassFixture<BootstrapTests.DataFolder>
    {
        private readonly GameNetworkBootstrap m_Bootstrap;

        public sealed class DataFolder : IDisposable
        {
            /// <summary>
            /// A GUID in "N" format adds 32 hex digits without hyphens, so each fixture instance
            /// gets its own folder.
            /// </summary>
            public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "qv-net-tests-" + Guid.NewGuid().ToString("N"));

            /// <summary>
            /// Deletes recursively, including anything the player loop wrote there.
            /// </summary>
            public void Dispose() => Directory.Delete(Path, true);
        }

        public BootstrapTests(DataFolder folder)
        {
            PlayerLoopDriver.Initialize(new string[0], false, false, folder.Path);
            TestPorts.UseFreePort();
            // The Lobby scene is registered with an empty setup callback, so the host's scene load
            // has a target.
            PlayerLoopDriver.RegisterScene(SceneNames.Lobby, scene => { });
            GameNetworkBootstrap bootstrap = null;
            // The lambda writes a local because a readonly field cannot be assigned inside a
            // lambda; the constructor copies it to the field afterwards.
            PlayerLoopDriver.Build(() =>
            {
                var go = new GameObject("NetworkManager");
                go.AddComponent<NetworkManager>().NetworkConfig.NetworkTransport = go.AddComponent<UnityTransport>();
                bootstrap = go.AddComponent<GameNetworkBootstrap>();
            });
            m_Bootstrap = bootstrap;
            // One 0.02 s frame runs before any test body, so the newly built components have had
            // their first update.
            PlayerLoopDriver.Frame(0.02f);
        }

        public void Dispose()
        {
            PlayerLoopDriver.Shutdown();
        }

        [Fact]
        public void AHostApprovesAndConnectsItsOwnPlayer()
        {
            bool connected = false;
            m_Bootstrap.ClientConnected += () => connected = true;

            Assert.True(m_Bootstrap.StartHost("Alice"));
            // A single frame is enough for the host to approve and connect its own player and to
            // load the Lobby.
            PlayerLoopDriver.Frame(0.02f);

            NetworkManager nm = m_Bootstrap.NetworkManager;
            Assert.True(connected && nm.IsHost && nm.IsConnectedClient);
            Assert.True(m_Bootstrap.Sessions.TryGetByClient(nm.LocalClientId, out PlayerSession alice));
            Assert.Equal("Alice", alice.Name);
            Assert.Equal(SceneNames.Lobby, SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void AServerListensLoadsItsStagingSceneAndStops()
        {
            Assert.True(m_Bootstrap.StartServer());
            PlayerLoopDriver.Frame(0.02f);
            Assert.True(m_Bootstrap.NetworkManager.IsListening && !m_Bootstrap.NetworkManager.IsClient);
            Assert.Equal(m_Bootstrap.StagingSceneName, SceneManager.GetActiveScene().name);
            // A running server exposes the same registry object through the static instance.
            Assert.Same(m_Bootstrap.Sessions, PlayerSessionRegistry.Instance);

            m_Bootstrap.Shutdown();
            // Shutdown takes effect within one frame, after which the static registry is null
            // again.
            PlayerLoopDriver.Frame(0.02f);
            Assert.False(m_Bootstrap.NetworkManager.IsListening);
            Assert.Null(PlayerSessionRegistry.Instance);
        }
    }
}
