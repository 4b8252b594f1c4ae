// Stand-in for Netcode's NetworkSpawnManager: the spawned objects of one session by id, their
// observers as clients come and go, the in-scene objects a server spawns when it starts or loads a
// scene, and the end-of-frame pass over changed network variables and transforms, which go to the
// observers of other processes. A client spawns what the server's messages name: a copy of a network
// prefab, or one of a loaded scene's NetworkObjects, counted in the order they had when it loaded.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using EngineSceneManager = UnityEngine.SceneManagement.SceneManager;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();

        private readonly NetworkManager m_NetworkManager;
        private readonly Dictionary<string, List<NetworkObject>> m_SceneObjects = new Dictionary<string, List<NetworkObject>>();
        private ulong m_LastId;

        internal NetworkSpawnManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
            EngineSceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => m_SceneObjects[scene.name] = ListSceneObjects(scene.name);

        private static List<NetworkObject> ListSceneObjects(string sceneName)
        {
            var found = new List<NetworkObject>();
            foreach (NetworkObject networkObject in Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Include))
            {
                if (networkObject.gameObject.scene.name == sceneName)
                {
                    found.Add(networkObject);
                }
            }
            return found;
        }

        private List<NetworkObject> SceneObjects(string sceneName)
        {
            if (!m_SceneObjects.TryGetValue(sceneName, out List<NetworkObject> list))
            {
                list = ListSceneObjects(sceneName);
                m_SceneObjects[sceneName] = list;
            }
            return list;
        }

        internal NetworkObject FindSceneObject(string sceneName, int index)
        {
            List<NetworkObject> list = SceneObjects(sceneName);
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        /// <summary> Client: registers an object the server spawned, its variables read from the spawn message. </summary>
        internal void SpawnReceived(NetworkObject networkObject, ulong id, ulong ownerClientId, bool playerObject, FastBufferReader state)
        {
            SpawnedObjects[id] = networkObject;
            SpawnedObjectsList.Add(networkObject);
            networkObject.IsPlayerObject = playerObject;
            networkObject.OnSpawned(m_NetworkManager, id, ownerClientId, state);
        }

        internal void Spawn(NetworkObject networkObject, ulong ownerClientId, bool playerObject)
        {
            // Ids here count up from 1 and are never handed out again. Netcode can recycle the ids
            // of despawned objects after a delay when id recycling is enabled.
            ulong id = ++m_LastId;
            SpawnedObjects[id] = networkObject;
            SpawnedObjectsList.Add(networkObject);
            if (playerObject && m_NetworkManager.ConnectedClients.TryGetValue(ownerClientId, out NetworkClient client))
            {
                client.PlayerObject = networkObject;
            }
            networkObject.Observers.Clear();
            foreach (ulong clientId in m_NetworkManager.ConnectedClientsIds)
            {
                if (clientId == ownerClientId || networkObject.ShouldObserve(clientId))
                {
                    networkObject.Observers.Add(clientId);
                }
            }
            networkObject.IsPlayerObject = playerObject;
            networkObject.OnSpawned(m_NetworkManager, id, ownerClientId);
            foreach (ulong clientId in networkObject.Observers)
            {
                m_NetworkManager.Messaging.SendSpawn(networkObject, clientId);
            }
        }

        internal void Despawn(NetworkObject networkObject, bool destroy)
        {
            if (!SpawnedObjects.Remove(networkObject.NetworkObjectId))
            {
                return;
            }
            SpawnedObjectsList.Remove(networkObject);
            if (m_NetworkManager.IsServer)
            {
                foreach (ulong clientId in networkObject.Observers)
                {
                    m_NetworkManager.Messaging.SendDespawn(networkObject, clientId, destroy);
                }
            }
            foreach (NetworkClient client in m_NetworkManager.ConnectedClients.Values)
            {
                if (client.PlayerObject == networkObject)
                {
                    client.PlayerObject = null;
                }
            }
            networkObject.OnDespawned();
            if (destroy && networkObject != null)
            {
                Object.Destroy(networkObject.gameObject);
            }
        }

        /// <summary> Spawns the not yet spawned objects placed in `scene` (every loaded scene when null). </summary>
        internal void SpawnSceneObjects(Scene? scene)
        {
            foreach (NetworkObject networkObject in Object.FindObjectsByType<NetworkObject>(FindObjectsInactive.Exclude))
            {
                if (networkObject.IsSpawned || (scene.HasValue && networkObject.gameObject.scene != scene.Value))
                {
                    continue;
                }
                networkObject.IsSceneObject = true;
                // Netcode matches in-scene objects between peers by their GlobalObjectIdHash. This
                // stub sends the object's index in the scene's list, so server and client must
                // list the scene's NetworkObjects in the same order for FindSceneObject to return
                // the matching object.
                networkObject.SceneIndex = SceneObjects(networkObject.gameObject.scene.name).IndexOf(networkObject);
                networkObject.Spawn(true);
            }
        }

        internal void OnClientConnected(ulong clientId)
        {
            foreach (NetworkObject networkObject in SpawnedObjectsList)
            {
                if (networkObject.ShouldObserve(clientId) && networkObject.Observers.Add(clientId))
                {
                    m_NetworkManager.Messaging.SendSpawn(networkObject, clientId);
                }
            }
        }

        /// <summary> Objects of a client that left go to the server (DontDestroyWithOwner) or are despawned and destroyed. </summary>
        internal void OnClientDisconnected(ulong clientId)
        {
            var owned = new List<NetworkObject>();
            foreach (NetworkObject networkObject in SpawnedObjectsList)
            {
                networkObject.Observers.Remove(clientId);
                if (networkObject.OwnerClientId == clientId && clientId != NetworkManager.ServerClientId)
                {
                    owned.Add(networkObject);
                }
            }
            foreach (NetworkObject networkObject in owned)
            {
                if (networkObject.DontDestroyWithOwner)
                {
                    networkObject.ChangeOwnership(NetworkManager.ServerClientId);
                }
                else
                {
                    Despawn(networkObject, true);
                }
            }
        }

        /// <summary>
        /// Changed network variables are written for the remote observers that may read them (the
        /// server's own roles share its copy), then marked clean; changed transforms go out too.
        /// </summary>
        internal void SendDirtyState()
        {
            foreach (NetworkObject networkObject in SpawnedObjectsList)
            {
                NetworkBehaviour[] behaviours = networkObject.Behaviours;
                for (int b = 0; b < behaviours.Length; b++)
                {
                    IReadOnlyList<NetworkVariableBase> variables = behaviours[b].Variables;
                    for (int v = 0; v < variables.Count; v++)
                    {
                        if (variables[v].IsDirty())
                        {
                            m_NetworkManager.Messaging.SendVariable(networkObject, b, v, variables[v]);
                            variables[v].ResetDirty();
                        }
                    }
                    if (behaviours[b] is Components.NetworkTransform networkTransform
                        && networkTransform.TakeChangedState(out Vector3 position, out Quaternion rotation, out Vector3 scale))
                    {
                        m_NetworkManager.Messaging.SendTransform(networkObject, b, position, rotation, scale);
                    }
                }
            }
        }

        internal void Dispose() => EngineSceneManager.sceneLoaded -= OnSceneLoaded;

        internal void DespawnAll()
        {
            foreach (NetworkObject networkObject in new List<NetworkObject>(SpawnedObjectsList))
            {
                if (networkObject != null)
                {
                    Despawn(networkObject, !networkObject.IsSceneObject);
                }
            }
            SpawnedObjects.Clear();
            SpawnedObjectsList.Clear();
        }
    }
}
