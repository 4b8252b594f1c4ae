// Stand-in for Netcode's NetworkObject: the networked identity of a GameObject. The server spawns it
// (an id, an owner, the clients that observe it), changes its owner and its visibility per client, and
// despawns it; its NetworkBehaviours get OnNetworkSpawn/OnNetworkDespawn and the ownership callbacks.
// On a client of another process the server's messages do the same to its copy.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        public delegate bool VisibilityDelegate(ulong clientId);

        public VisibilityDelegate CheckObjectVisibility;
        public bool DontDestroyWithOwner;

        private NetworkManager m_NetworkManager;
        private NetworkBehaviour[] m_Behaviours;
        internal readonly HashSet<ulong> Observers = new HashSet<ulong>();
        internal bool IsSceneObject;
        internal bool IsPlayerObject;
        /// <summary> Which of its scene's NetworkObjects a scene object is (scene objects are named so on the wire). </summary>
        internal int SceneIndex;
        /// <summary> The prefab it was made from, named so on the wire (copied to every instance). </summary>
        [SerializeField]
        internal uint GlobalObjectIdHash;

        public NetworkManager NetworkManager => m_NetworkManager != null ? m_NetworkManager : NetworkManager.Singleton;
        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        internal NetworkBehaviour[] Behaviours
        {
            get
            {
                if (m_Behaviours == null)
                {
                    var own = new List<NetworkBehaviour>();
                    foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                    {
                        if (behaviour.NetworkObject == this)
                        {
                            own.Add(behaviour);
                        }
                    }
                    m_Behaviours = own.ToArray();
                }
                return m_Behaviours;
            }
        }

        /// <summary>
        /// Both spawn methods ignore destroyWithScene, which in Netcode decides whether the spawned
        /// object is destroyed when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true);

        /// <summary>
        /// Each failed check here throws InvalidOperationException, where Netcode throws
        /// NotListeningException, NotServerException or SpawnStateException. Despawn,
        /// ChangeOwnership and the visibility checks differ from Netcode in the same way, so a
        /// catch written for those Netcode types will not see these exceptions.
        /// </summary>
        private void SpawnInternal(ulong ownerClientId, bool playerObject)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening)
            {
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            }
            if (!nm.IsServer)
            {
                throw new InvalidOperationException("Only server can spawn NetworkObjects");
            }
            if (IsSpawned)
            {
                throw new InvalidOperationException("Object is already spawned");
            }
            nm.SpawnManager.Spawn(this, ownerClientId, playerObject);
        }

        /// <summary> Called by the spawn manager once the object is registered. </summary>
        internal void OnSpawned(NetworkManager nm, ulong id, ulong ownerClientId, FastBufferReader? state = null)
        {
            m_NetworkManager = nm;
            NetworkObjectId = id;
            OwnerClientId = ownerClientId;
            IsSpawned = true;
            m_Behaviours = null;
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                behaviour.InitializeVariables();
            }
            if (state.HasValue)
            {
                ReadState(state.Value);
            }
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                Invoke(behaviour.OnNetworkSpawn);
            }
        }

        /// <summary> The network variables' values from a spawn message, before OnNetworkSpawn. </summary>
        private void ReadState(FastBufferReader reader)
        {
            reader.ReadUnmanaged(out int behaviours);
            for (int b = 0; b < behaviours; b++)
            {
                reader.ReadUnmanaged(out int count);
                for (int v = 0; v < count; v++)
                {
                    byte[] field = NetworkMessaging.ReadBlob(reader);
                    if (field != null && b < Behaviours.Length && v < Behaviours[b].Variables.Count)
                    {
                        Behaviours[b].Variables[v].ReadField(new FastBufferReader(field));
                    }
                }
            }
        }

        internal void OnDespawned()
        {
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                if (behaviour != null)
                {
                    Invoke(behaviour.OnNetworkDespawn);
                }
            }
            IsSpawned = false;
            Observers.Clear();
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager nm = NetworkManager;
            if (!IsSpawned)
            {
                throw new InvalidOperationException("Object is not spawned");
            }
            if (nm == null || !nm.IsServer)
            {
                throw new InvalidOperationException("Only server can despawn objects");
            }
            nm.SpawnManager.Despawn(this, destroy);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            NetworkManager nm = NetworkManager;
            if (!IsSpawned)
            {
                throw new InvalidOperationException("Object is not spawned");
            }
            if (!nm.IsServer)
            {
                throw new InvalidOperationException("Only the server can change ownership");
            }
            if (OwnerClientId == newOwnerClientId)
            {
                return;
            }
            ApplyOwnership(newOwnerClientId);
            nm.Messaging.SendOwnership(this);
        }

        /// <summary> Takes the new owner and raises the ownership callbacks as this process sees them. </summary>
        internal void ApplyOwnership(ulong newOwnerClientId)
        {
            NetworkManager nm = NetworkManager;
            ulong previous = OwnerClientId;
            OwnerClientId = newOwnerClientId;
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                if (previous == nm.LocalClientId)
                {
                    Invoke(behaviour.OnLostOwnership);
                }
            }
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                if (newOwnerClientId == nm.LocalClientId)
                {
                    Invoke(behaviour.OnGainedOwnership);
                }
            }
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                try
                {
                    behaviour.InvokeOwnershipChanged(previous, newOwnerClientId);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        public bool IsNetworkVisibleTo(ulong clientId) => Observers.Contains(clientId);

        public void NetworkShow(ulong clientId)
        {
            CheckVisibilityChange();
            if (Observers.Add(clientId))
            {
                NetworkManager.Messaging.SendSpawn(this, clientId);
            }
        }

        public void NetworkHide(ulong clientId)
        {
            CheckVisibilityChange();
            // Hiding from the server throws InvalidOperationException here, where Netcode throws
            // VisibilityChangeException.
            if (clientId == NetworkManager.ServerClientId)
            {
                throw new InvalidOperationException("Cannot hide an object from the server");
            }
            if (Observers.Remove(clientId))
            {
                NetworkManager.Messaging.SendDespawn(this, clientId, !IsSceneObject);
            }
        }

        private void CheckVisibilityChange()
        {
            if (!IsSpawned)
            {
                throw new InvalidOperationException("Object is not spawned");
            }
            if (!NetworkManager.IsServer)
            {
                throw new InvalidOperationException("Only server can change visibility");
            }
        }

        /// <summary> Whether a client that is connected observes this object when it spawns or connects. </summary>
        internal bool ShouldObserve(ulong clientId)
        {
            if (CheckObjectVisibility == null)
            {
                return true;
            }
            try
            {
                return CheckObjectVisibility(clientId);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }

        private static void Invoke(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary> A spawned object destroyed on the server is despawned. </summary>
        private void OnDestroy()
        {
            if (IsSpawned && m_NetworkManager != null && m_NetworkManager.SpawnManager != null)
            {
                m_NetworkManager.SpawnManager.Despawn(this, false);
            }
        }
    }
}
