using System;
using System.IO;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Dev;
using QuasaVik.Client.UI;
using QuasaVik.Core.Config;
using QuasaVik.Gameplay.Match;
using QuasaVik.Modes.SkyWars;
using QuasaVik.Modes.SurvivalGames.Server;
using QuasaVik.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UIElements;
using UnityPlayer;

namespace QuasaVik.Client.Tests
{
    /// <summary>
    /// A host (-mode host) with the given launch switches: the player's data assets, scenes, views and
    /// network prefabs, and one server bot so the match can start.
    /// Frames run by hand.
    /// </summary>
    sealed class HostWorld : IDisposable
    {
        public const float FrameSeconds = 0.05f;

        public HostWorld(params string[] args)
        {
            PlayerLoopDriver.Initialize(Array.Empty<string>(), false, false, ClientWorld.Folder);
            TestPorts.UseFreePort(args);
            var assemblies = new[]
            {
                typeof(MatchConfig).Assembly, typeof(GameNetworkBootstrap).Assembly, typeof(MatchControllerBase).Assembly,
                typeof(SurvivalGamesMatch).Assembly, typeof(SkyWarsMatch).Assembly, typeof(HudView).Assembly,
            };
            PlayerLoopDriver.RunInitializeHooks(assemblies, RuntimeInitializeLoadType.SubsystemRegistration);
            // The -perf switches' probe, made before the first scene as the player makes it.
            PlayerLoopDriver.RunInitializeHooks(new[] { typeof(PerfProbe).Assembly }, RuntimeInitializeLoadType.BeforeSceneLoad);
            var data = new DataAssets(Path.Combine(AppContext.BaseDirectory, "Data"), assemblies);
            MatchSettings match = data.Load<MatchConfig>("MatchConfig").settings;
            match.lobbyCountdownSeconds = 1f;
            match.lobbyAllReadyCountdownSeconds = 1f;
            match.preGameCountdownSeconds = 1f;

            // The player's Bootstrap, Lobby and match scenes, their views and the network prefabs.
            Scenes.Register(data);
            PlayerLoopDriver.LoadFirstScene(SceneNames.Bootstrap);
            Frame();
            Assert.True(GameNetworkBootstrap.Instance.StartHost("alice"));
            PlayerSessionRegistry.Instance.RegisterBot(null, 0, Guid.NewGuid(), "normal", Guid.Empty);
            Assert.True(RunUntil(() => UiInput.Find("lobby-row") != null, 10f), UiTreeText.Print());
        }

        public static void Frame() => PlayerLoopDriver.Frame(FrameSeconds);

        // Runs frames until the condition holds; false when the simulated time runs out first.
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameSeconds)
            {
                if (condition()) return true;
                Frame();
            }
            return condition();
        }

        public void Dispose()
        {
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
            Frame();
            PlayerLoopDriver.Shutdown();
        }
    }
}
