using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using QuasaVik.Core.Config;
using QuasaVik.Core.Crafting;
using QuasaVik.Core.Gathering;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Core.Modes;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Common;
using QuasaVik.Gameplay.Crafting;
using QuasaVik.Gameplay.Gathering;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Lobby;
using QuasaVik.Gameplay.Loot;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Modes.SkyWars;
using QuasaVik.Modes.SurvivalGames.Config;
using QuasaVik.Modes.SurvivalGames.Server;
using QuasaVik.Networking;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace QuasaVik.Gameplay.Tests
{
    // One dedicated server of this process: the project's data files, the Bootstrap, Lobby and match
    // scenes and the network prefabs built in code, and the frames run by hand.
    sealed class ServerWorld : IDisposable
    {
        public const float FrameSeconds = 0.05f;

        readonly Dictionary<string, ScriptableObject> m_Assets = new Dictionary<string, ScriptableObject>();
        readonly List<NetworkObject> m_Prefabs = new List<NetworkObject>();

        public GameNetworkBootstrap Bootstrap { get; private set; }
        public List<string> Log { get; } = new List<string>();
        public PlayerSessionRegistry Registry => PlayerSessionRegistry.Instance;

        public T Asset<T>(string name) where T : ScriptableObject => (T)m_Assets[name];

        public ServerWorld(string modeId = "survival-games")
        {
            Application.logMessageReceived += OnLog;
            string data = Path.Combine(Path.GetTempPath(), "quasavik-gameplay-tests");
            PlayerLoopDriver.Initialize(new string[0], true, true, data);
            var assemblies = new[]
            {
                typeof(MatchConfig).Assembly, typeof(GameNetworkBootstrap).Assembly,
                typeof(MatchControllerBase).Assembly, typeof(SurvivalGamesMatch).Assembly, typeof(SkyWarsMatch).Assembly,
            };
            PlayerLoopDriver.RunInitializeHooks(assemblies, RuntimeInitializeLoadType.SubsystemRegistration);
            LoadData();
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

            BuildPrefabs(out NetworkObject lobby, out NetworkObject sgMatch, out NetworkObject swMatch);
            PlayerLoopDriver.RegisterScene(SceneNames.Lobby, scene => Spawner(lobby));
            PlayerLoopDriver.RegisterScene(SceneNames.Arena, scene => { BuildArena(false); Spawner(sgMatch); });
            PlayerLoopDriver.RegisterScene("SkyWars", scene => { BuildArena(true); Spawner(swMatch); });
            PlayerLoopDriver.RegisterScene(SceneNames.Bootstrap, scene =>
            {
                var go = new GameObject("Bootstrap");
                var manager = go.AddComponent<NetworkManager>();
                go.AddComponent<UnityTransport>();
                var list = ScriptableObject.CreateInstance<NetworkPrefabsList>();
                list.PrefabList.AddRange(m_Prefabs.Select(p => p.gameObject));
                Bootstrap = go.AddComponent<GameNetworkBootstrap>();
                Set(Bootstrap, "networkManager", manager);
                Set(Bootstrap, "matchConfig", Asset<MatchConfig>("MatchConfig"));
                Set(Bootstrap, "gameModeCatalog", Asset<GameModeCatalog>("GameModeCatalog"));
                Set(Bootstrap, "networkPrefabs", list);
            });
            PlayerLoopDriver.LoadFirstScene(SceneNames.Bootstrap);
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

        static void Set(object target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f == null) continue;
                f.SetValue(target, value);
                return;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        // Every data file of the three parts, registered under its name before any is filled, so
        // references between them resolve to the one instance.
        void LoadData()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "QuasaVik.sln"))) root = Path.GetDirectoryName(root);
            var folders = new Dictionary<string, Type>
            {
                ["Items"] = typeof(ItemDefinition), ["Recipes"] = typeof(RecipeDefinition), ["Loot"] = typeof(LootTable),
                ["GatherNodes"] = typeof(GatherNodeDefinition), ["Modes"] = typeof(GameModeDefinition),
            };
            var top = new Dictionary<string, Type>
            {
                ["ItemDatabase"] = typeof(ItemDatabase), ["RecipeDatabase"] = typeof(RecipeDatabase), ["LootConfig"] = typeof(LootConfig),
                ["GatherNodeDatabase"] = typeof(GatherNodeDatabase), ["GameModeCatalog"] = typeof(GameModeCatalog),
                ["MatchConfig"] = typeof(MatchConfig), ["CombatConfig"] = typeof(CombatConfig), ["MotorConfig"] = typeof(MotorConfig),
                ["SurvivalConfig"] = typeof(SurvivalConfig), ["InteractionConfig"] = typeof(InteractionConfig),
                ["SurvivalGamesConfig"] = typeof(SurvivalGamesConfig), ["SkyWarsConfig"] = typeof(SkyWarsConfig),
            };
            var files = new List<(string path, ScriptableObject asset)>();
            foreach (string part in new[] { "004_QuasaVikGameplay", "001_QuasaVikModesSurvivalGames", "010_QuasaVikModesSkyWars" })
            {
                string dir = Path.Combine(root, part, "Data");
                foreach (string path in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileNameWithoutExtension(path);
                    string folder = Path.GetFileName(Path.GetDirectoryName(path));
                    Type type = folder == "Data" ? top[name] : folders[folder];
                    ScriptableObject asset = ScriptableObject.CreateInstance(type);
                    asset.name = name;
                    PlayerLoopDriver.RegisterResource(name, asset);
                    m_Assets[name] = asset;
                    files.Add((path, asset));
                }
            }
            foreach (var (path, asset) in files) JsonUtility.FromJsonOverwrite(File.ReadAllText(path), asset);
        }

        void BuildPrefabs(out NetworkObject lobby, out NetworkObject sgMatch, out NetworkObject swMatch)
        {
            var items = Asset<ItemDatabase>("ItemDatabase");
            var combat = Asset<CombatConfig>("CombatConfig");
            var interaction = Asset<InteractionConfig>("InteractionConfig");
            var match = Asset<MatchConfig>("MatchConfig");

            NetworkObject player = Prefab("Player", go =>
            {
                var controller = go.AddComponent<CharacterController>();
                controller.height = 1.8f;
                controller.radius = 0.35f;
                controller.center = new Vector3(0f, 0.9f, 0f);
                go.AddComponent<NetworkTransform>();
                go.AddComponent<PlayerAvatar>();
                Set(go.AddComponent<PlayerMotor>(), "motorConfig", Asset<MotorConfig>("MotorConfig"));
                Set(go.GetComponent<PlayerMotor>(), "combatConfig", combat);
                Set(go.AddComponent<PlayerVitals>(), "survivalConfig", Asset<SurvivalConfig>("SurvivalConfig"));
                var inventory = go.AddComponent<PlayerInventory>();
                Set(inventory, "itemDatabase", items);
                Set(inventory, "recipeDatabase", Asset<RecipeDatabase>("RecipeDatabase"));
                Set(inventory, "interactionConfig", interaction);
                Set(go.AddComponent<PlayerCombat>(), "combatConfig", combat);
                Set(go.AddComponent<ServerPoseHistory>(), "combatConfig", combat);
                var visual = new GameObject(PlayerHierarchy.Visual).transform;
                visual.SetParent(go.transform, false);
                var body = new GameObject(PlayerHierarchy.Body).transform;
                body.SetParent(visual, false);
                new GameObject(PlayerHierarchy.Model).transform.SetParent(body, false);
            });
            lobby = Prefab("LobbyManager", go => Set(go.AddComponent<LobbyManager>(), "matchConfig", match));
            sgMatch = Prefab("SurvivalGamesMatch", go =>
            {
                var controller = go.AddComponent<SurvivalGamesMatch>();
                Set(controller, "matchConfig", match);
                Set(controller, "playerPrefab", player);
                Set(controller, "survivalGamesConfig", Asset<SurvivalGamesConfig>("SurvivalGamesConfig"));
            });
            swMatch = Prefab("SkyWarsMatch", go =>
            {
                var controller = go.AddComponent<SkyWarsMatch>();
                Set(controller, "matchConfig", match);
                Set(controller, "playerPrefab", player);
                Set(controller, "skyWarsConfig", Asset<SkyWarsConfig>("SkyWarsConfig"));
            });
            m_Chests = new NetworkObject[3];
            for (int t = 0; t < 3; t++)
            {
                ChestTier tier = (ChestTier)(t + 1);
                m_Chests[t] = Prefab("Chest" + (t + 1), go =>
                {
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.8f, 0.6f);
                    Set(go.AddComponent<LootChest>(), "tier", tier);
                });
            }
            m_Bag = Prefab("LootBag", go =>
            {
                go.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.4f, 0.6f);
                Set(go.AddComponent<LootBag>(), "itemDatabase", items);
            });
            m_WorldItem = Prefab("WorldItem", go =>
            {
                go.AddComponent<SphereCollider>().radius = 0.25f;
                go.AddComponent<WorldItem>();
            });
        }

        NetworkObject[] m_Chests;
        NetworkObject m_Bag;
        NetworkObject m_WorldItem;

        NetworkObject Prefab(string name, Action<GameObject> build)
        {
            GameObject root = PlayerLoopDriver.BuildPrefab(name, go =>
            {
                go.AddComponent<NetworkObject>();
                build(go);
            });
            var prefab = root.GetComponent<NetworkObject>();
            m_Prefabs.Add(prefab);
            return prefab;
        }

        static void Spawner(NetworkObject prefab)
        {
            var spawner = new GameObject("SceneSpawner").AddComponent<ServerSceneSpawner>();
            spawner.NetworkPrefabs.Add(prefab);
        }

        // A flat island: floor, twelve start spots round the centre (arena pedestals or sky islands),
        // six chests, a tree, a rock and a workbench.
        void BuildArena(bool islands)
        {
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(200f, 1f, 200f);
            floor.center = new Vector3(0f, -0.5f, 0f);

            var layoutObject = new GameObject("Layout");
            MatchLayout layout = islands
                ? layoutObject.AddComponent<IslandLayout>()
                : layoutObject.AddComponent<QuasaVik.Modes.SurvivalGames.Server.ArenaLayout>();
            var pedestals = new Transform[12];
            for (int i = 0; i < pedestals.Length; i++)
            {
                float angle = i * 30f;
                var pedestal = new GameObject("Pedestal" + i).transform;
                pedestal.SetParent(layout.transform, false);
                pedestal.position = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 10f);
                pedestal.rotation = Quaternion.Euler(0f, angle + 180f, 0f);
                pedestals[i] = pedestal;
            }
            Set(layout, islands ? "islandSpawns" : "pedestals", pedestals);

            var loot = new GameObject("Loot").AddComponent<LootDirector>();
            Set(loot, "lootConfig", Asset<LootConfig>("LootConfig"));
            Set(loot, "interactionConfig", Asset<InteractionConfig>("InteractionConfig"));
            Set(loot, "itemDatabase", Asset<ItemDatabase>("ItemDatabase"));
            Set(loot, "chestPrefabsByTier", m_Chests);
            Set(loot, "lootBagPrefab", m_Bag);
            Set(loot, "worldItemPrefab", m_WorldItem);
            for (int i = 0; i < 6; i++)
            {
                var anchor = new GameObject("Chest" + i).AddComponent<ChestAnchor>();
                anchor.transform.SetParent(loot.transform, false);
                anchor.transform.position = Quaternion.Euler(0f, i * 60f, 0f) * new Vector3(0f, 0f, 4f);
                anchor.anchorIndex = i;
                anchor.tier = (ChestTier)(i % 3 + 1);
            }

            var services = new GameObject("Combat");
            Set(services.AddComponent<ProjectileService>(), "combatConfig", Asset<CombatConfig>("CombatConfig"));
            Set(services.AddComponent<FireAreaService>(), "combatConfig", Asset<CombatConfig>("CombatConfig"));

            Node("Tree", "node_tree", new Vector3(20f, 0f, 0f));
            Node("Rock", "node_rock", new Vector3(-20f, 0f, 0f));
            var bench = new GameObject("Workbench");
            bench.transform.position = new Vector3(0f, 0f, 20f);
            bench.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1f, 1f);
            bench.AddComponent<NetworkObject>();
            bench.AddComponent<CraftingStation>();
        }

        void Node(string name, string definition, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 3f, 1f);
            go.AddComponent<NetworkObject>();
            Set(go.AddComponent<GatherableNode>(), "definition", Asset<GatherNodeDefinition>(definition));
        }
    }
}
