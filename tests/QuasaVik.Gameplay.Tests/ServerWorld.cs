using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using QuasaVik.Core.Config;
using QuasaVik.Core.Modes;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Modes.SkyWars;
using QuasaVik.Modes.SurvivalGames.Config;
using QuasaVik.Modes.SurvivalGames.Server;
using QuasaVik.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityPlayer;

namespace QuasaVik.Gameplay.Tests
{
    // One dedicated server of this process: the project's data files, the player's Bootstrap, Lobby
    // and match scenes and network prefabs, and the frames run by hand.
    sealed class ServerWorld : IDisposable
    {
        public const float FrameSeconds = 0.05f;

        readonly DataAssets m_Data;

        public GameNetworkBootstrap Bootstrap { get; private set; }
        public List<string> Log { get; } = new List<string>();
        public PlayerSessionRegistry Registry => PlayerSessionRegistry.Instance;

        public T Asset<T>(string name) where T : ScriptableObject => m_Data.Load<T>(name);

        public ServerWorld(string modeId = "survival-games")
        {
            Application.logMessageReceived += OnLog;
            string data = Path.Combine(Path.GetTempPath(), "quasavik-gameplay-tests");
            PlayerLoopDriver.Initialize(new string[0], true, true, data);
            TestPorts.UseFreePort();
            var assemblies = new[]
            {
                typeof(MatchConfig).Assembly, typeof(GameNetworkBootstrap).Assembly,
                typeof(MatchControllerBase).Assembly, typeof(SurvivalGamesMatch).Assembly, typeof(SkyWarsMatch).Assembly,
            };
            PlayerLoopDriver.RunInitializeHooks(assemblies, RuntimeInitializeLoadType.SubsystemRegistration);
            // The project's data files, as the player ships them beside itself.
            m_Data = new DataAssets(Path.Combine(AppContext.BaseDirectory, "Data"), assemblies);
            Asset<GameModeCatalog>("GameModeCatalog").defaultModeId = modeId;
            // Short phases keep a whole match within a few simulated minutes.
            MatchSettings match = Asset<MatchConfig>("MatchConfig").settings;
            match.lobbyCountdownSeconds = 2f;
            match.lobbyAllReadyCountdownSeconds = 1f;
            match.preGameCountdownSeconds = 1f;
            match.matchDurationSeconds = 240f;
            match.resultsScreenSeconds = 2f;
            SurvivalGamesSettings sg = Asset<SurvivalGamesConfig>("SurvivalGamesConfig").settings;
            sg.gracePeriodSeconds = 1f;
            sg.deathmatchReservedSeconds = 60f;
            sg.deathmatchCountdownSeconds = 2f;
            sg.chestRefillWarningSeconds = 2f;
            sg.deathmatchPlayerThreshold = 1;

            // The player's Bootstrap, Lobby and match scenes and its network prefabs.
            Scenes.Register(m_Data);
            PlayerLoopDriver.LoadFirstScene(SceneNames.Bootstrap);
            Bootstrap = GameNetworkBootstrap.Instance;
            Frame();
        }

        // Starts the server (a batch-mode process already has) and seats the bots before the lobby
        // opens, as -serverBots does.
        public void StartServer(int bots)
        {
            if (!NetworkManager.Singleton.IsListening) Assert.True(Bootstrap.StartServer());
            for (int i = 0; i < bots; i++)
                Registry.RegisterBot(null, 0, Guid.NewGuid(), "normal", Guid.Empty);
        }

        public void Frame() => PlayerLoopDriver.Frame(FrameSeconds);

        // Runs frames until the condition holds; false when the simulated time runs out first.
        public bool RunUntil(Func<bool> condition, float seconds)
        {
            for (float t = 0f; t < seconds; t += FrameSeconds)
            {
                if (condition()) return true;
                Frame();
            }
            return condition();
        }

        public static MatchControllerBase Match => MatchControllerBase.Active;

        public List<PlayerSession> Bots => Registry.All.Where(s => s.IsBot).ToList();

        public MatchParticipant Participant(PlayerSession session)
        {
            return Match != null && Match.ServerTryResolveParticipant(session.ClientId, out MatchParticipant p) ? p : null;
        }

        // Unhooks the bot brains from the motors (which then step idle), so a test drives the
        // avatars alone.
        public void HoldBots()
        {
            FieldInfo source = typeof(PlayerMotor).GetField("m_ServerBotSource", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (PlayerAvatar avatar in PlayerAvatar.All)
            {
                if (avatar == null) continue;
                source.SetValue(avatar.GetComponent<PlayerMotor>(), null);
                if (avatar.TryGetComponent(out PlayerInventory inventory)) inventory.ServerObserver = null;
            }
        }

        void OnLog(string message, string stack, LogType type) => Log.Add(message);

        public void Dispose()
        {
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
            Frame();
            PlayerLoopDriver.Shutdown();
            Application.logMessageReceived -= OnLog;
        }
    }
}
