/*
 * Spawns a list of NetworkObject prefabs on the server for the scene this component sits in, and
 * records when that scene's network load finishes. Awake puts the spawner in a static registry
 * that TryGetForScene searches. If the process is already a server, Awake also hooks the
 * load-completed callback. Start spawns at once on a listening server, does nothing on a client,
 * and otherwise defers to OnServerStarted. OnDestroy undoes the registry entry and both
 * subscriptions.
 */
using System.Collections.Generic;
using QuasaVik.Core;
using UnityEngine;
using Unity.Netcode;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using LoadSceneMode = UnityEngine.SceneManagement.LoadSceneMode;

namespace QuasaVik.Gameplay.Common
{
    /// <summary>Spawns this scene's networked managers once, on the server.
    /// Attach to a scene-local GameObject and assign the prefab slots.
    ///
    /// Start() spawns right away when the server is already listening; on a
    /// process that is neither server nor client yet it waits for
    /// OnServerStarted. Spawned instances are moved into this spawner's scene.
    ///
    /// Also tracks scene readiness: LoadEventCompleted becomes true on the
    /// first OnLoadEventCompleted reported for this spawner's own scene.</summary>
    [DisallowMultipleComponent]
    public sealed class ServerSceneSpawner : MonoBehaviour
    {
        private const string LogCategory = "Scene";

        [SerializeField, Tooltip("NetworkObject prefabs spawned by the server when this scene has loaded. " +
                                 "Each must be in the network prefab list.")]
        private List<NetworkObject> networkPrefabs = new List<NetworkObject>();

        /// <summary>
        /// Holds every spawner between its Awake and OnDestroy, in Awake order.
        /// </summary>
        private static readonly List<ServerSceneSpawner> s_Active = new List<ServerSceneSpawner>();

        private NetworkManager m_NetworkManager;
        private NetworkSceneManager m_SceneManager;
        private readonly List<NetworkObject> m_Spawned = new List<NetworkObject>();
        /// <summary>
        /// Filled from the matching OnLoadEventCompleted into these component-owned lists.
        /// </summary>
        private readonly List<ulong> m_ClientsCompleted = new List<ulong>();
        private readonly List<ulong> m_ClientsTimedOut = new List<ulong>();
        /// <summary>
        /// Set at the start of SpawnAll, so a second call through Start or OnServerStarted spawns
        /// nothing, even if some prefabs failed the first time.
        /// </summary>
        private bool m_HasSpawned;
        /// <summary>
        /// True only while subscribed to OnServerStarted, so exactly one of OnServerStarted or
        /// OnDestroy unsubscribes.
        /// </summary>
        private bool m_WaitingForServerStart;

        /// <summary>The prefab slots.</summary>
        public List<NetworkObject> NetworkPrefabs => networkPrefabs;

        /// <summary>True once this spawner's own scene load has completed for
        /// the server.</summary>
        public bool LoadEventCompleted { get; private set; }

        /// <summary>Snapshots from the matching OnLoadEventCompleted.</summary>
        public IReadOnlyList<ulong> ClientsCompleted => m_ClientsCompleted;
        public IReadOnlyList<ulong> ClientsTimedOut => m_ClientsTimedOut;

        /// <summary>Fires once when OnLoadEventCompleted reports this spawner's
        /// own scene. Calls for other scenes never invoke it.</summary>
        public event System.Action<ServerSceneSpawner> LoadCompleted;

        /// <summary>Locate the active spawner of a scene by the scene's name.</summary>
        public static bool TryGetForScene(string sceneName, out ServerSceneSpawner spawner)
        {
            // Returns the first registered spawner whose scene name matches. With two loaded
            // scenes of the same name, the one that ran Awake first wins. The null check also
            // skips destroyed spawners through Unity's object comparison.
            for (var i = 0; i < s_Active.Count; i++)
            {
                var candidate = s_Active[i];
                if (candidate != null && candidate.gameObject.scene.name == sceneName)
                {
                    spawner = candidate;
                    return true;
                }
            }
            spawner = null;
            return false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => s_Active.Clear();

        private void Awake()
        {
            s_Active.Add(this);
            m_NetworkManager = NetworkManager.Singleton;
            // The load callback is hooked only when this process is already a server with a scene
            // manager at Awake. Otherwise LoadEventCompleted stays false and LoadCompleted never
            // fires.
            if (m_NetworkManager != null && m_NetworkManager.IsServer &&
                m_NetworkManager.SceneManager != null)
            {
                m_SceneManager = m_NetworkManager.SceneManager;
                m_SceneManager.OnLoadEventCompleted += OnLoadEventCompleted;
            }
        }

        private void Start()
        {
            if (m_NetworkManager == null)
            {
                m_NetworkManager = NetworkManager.Singleton;
            }

            if (m_NetworkManager == null)
            {
                GqLog.Warn(LogCategory, $"No NetworkManager in '{gameObject.scene.name}'; " +
                    "networked managers are not spawned (start from the Bootstrap scene).");
                return;
            }

            // A host is both server and client, so once listening it takes this branch. A pure
            // client never spawns.
            if (m_NetworkManager.IsServer && m_NetworkManager.IsListening)
            {
                SpawnAll();
            }
            else if (m_NetworkManager.IsClient)
            {
                return;
            }
            else
            {
                // The process is neither server nor client yet, so spawning waits until the server
                // starts.
                m_WaitingForServerStart = true;
                m_NetworkManager.OnServerStarted += OnServerStarted;
            }
        }

        private void OnDestroy()
        {
            s_Active.Remove(this);
            if (m_SceneManager != null)
            {
                m_SceneManager.OnLoadEventCompleted -= OnLoadEventCompleted;
                m_SceneManager = null;
            }

            if (m_WaitingForServerStart && m_NetworkManager != null)
            {
                m_NetworkManager.OnServerStarted -= OnServerStarted;
                m_WaitingForServerStart = false;
            }
            LoadCompleted = null;
        }

        private void OnServerStarted()
        {
            // Unsubscribes first, which makes this a one-shot handler.
            if (m_WaitingForServerStart && m_NetworkManager != null)
            {
                m_NetworkManager.OnServerStarted -= OnServerStarted;
                m_WaitingForServerStart = false;
            }

            // this != null uses Unity's destroyed-object check, so a spawner that has been
            // destroyed spawns nothing.
            if (this != null && m_NetworkManager != null && m_NetworkManager.IsServer)
            {
                SpawnAll();
            }
        }

        private void SpawnAll()
        {
            if (m_HasSpawned)
            {
                return;
            }

            m_HasSpawned = true;
            var targetScene = gameObject.scene;
            for (var i = 0; i < networkPrefabs.Count; i++)
            {
                var prefab = networkPrefabs[i];
                // An empty slot is logged with its index and skipped; the other prefabs still
                // spawn.
                if (prefab == null)
                {
                    GqLog.Warn(LogCategory,
                        $"ServerSceneSpawner in '{targetScene.name}' has an empty prefab slot ({i}).");
                    continue;
                }

                try
                {
                    // Instantiate at the prefab's own transform, then move into this scene.
                    var instance = Instantiate(prefab);
                    instance.name = prefab.name;
                    // Moves the instance only when the target scene is valid, loaded and different
                    // from the scene Instantiate placed it in.
                    if (targetScene.IsValid() && targetScene.isLoaded &&
                        instance.gameObject.scene != targetScene)
                    {
                        SceneManager.MoveGameObjectToScene(instance.gameObject, targetScene);
                    }

                    // destroyWithScene ties the object to the scene it belongs to at this point,
                    // which is why the move comes first.
                    instance.Spawn(destroyWithScene: true);
                    m_Spawned.Add(instance);
                }
                catch (System.Exception exception)
                {
                    // Failures are logged per prefab and the loop continues. A failed prefab is
                    // not added to m_Spawned.
                    GqLog.Error(LogCategory,
                        $"Failed to spawn '{prefab.name}' in '{targetScene.name}': {exception.Message}");
                    Debug.LogException(exception);
                }
            }
        }

        private void OnLoadEventCompleted(string sceneName, LoadSceneMode mode,
            List<ulong> clientsCompleted, List<ulong> clientsTimedOut)
        {
            // Only this spawner's own scene counts, and only its first callback.
            if (LoadEventCompleted || sceneName != gameObject.scene.name)
            {
                return;
            }

            // Replaces any earlier snapshot. A null list from the callback leaves the matching
            // snapshot empty.
            m_ClientsCompleted.Clear();
            m_ClientsTimedOut.Clear();
            if (clientsCompleted != null)
            {
                m_ClientsCompleted.AddRange(clientsCompleted);
            }
            if (clientsTimedOut != null)
            {
                m_ClientsTimedOut.AddRange(clientsTimedOut);
            }

            // Set before LoadCompleted is invoked, so a subscriber that reads LoadEventCompleted
            // sees true. An exception from a subscriber is logged and does not reset the flag.
            LoadEventCompleted = true;
            var handler = LoadCompleted;
            if (handler != null)
            {
                try
                {
                    handler.Invoke(this);
                }
                catch (System.Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }
}
