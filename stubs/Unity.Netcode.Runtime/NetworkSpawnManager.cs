// Stand-in for Netcode's NetworkSpawnManager: the spawned objects of one session by id, their
// observers as clients come and go, the in-scene objects a server spawns when it starts or loads a
// scene, and the end-of-frame pass over changed network variables.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();

        private readonly NetworkManager m_NetworkManager;
        private ulong m_LastId;

        internal NetworkSpawnManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        internal void Spawn(NetworkObject networkObject, ulong ownerClientId, bool playerObject)
        {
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
            networkObject.OnSpawned(m_NetworkManager, id, ownerClientId);
        }

        internal void Despawn(NetworkObject networkObject, bool destroy)
        {
            if (!SpawnedObjects.Remove(networkObject.NetworkObjectId))
            {
                return;
            }
            SpawnedObjectsList.Remove(networkObject);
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
                networkObject.Spawn(true);
            }
        }

        internal void OnClientConnected(ulong clientId)
        {
            foreach (NetworkObject networkObject in SpawnedObjectsList)
            {
                if (networkObject.ShouldObserve(clientId))
                {
                    networkObject.Observers.Add(clientId);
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
        /// Changed network variables are written for the observers that may read them; in one process
        /// every observer is the server itself, so the change is complete once marked clean.
        /// </summary>
        internal void SendDirtyState()
        {
            foreach (NetworkObject networkObject in SpawnedObjectsList)
            {
                foreach (NetworkBehaviour behaviour in networkObject.Behaviours)
                {
                    foreach (NetworkVariableBase variable in behaviour.Variables)
                    {
                        if (variable.IsDirty())
                        {
                            variable.ResetDirty();
                        }
                    }
                }
            }
        }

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
