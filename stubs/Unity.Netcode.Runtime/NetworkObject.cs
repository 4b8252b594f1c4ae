// Stand-in for Netcode's NetworkObject: the networked identity of a GameObject. The server spawns it
// (an id, an owner, the clients that observe it), changes its owner and its visibility per client, and
// despawns it; its NetworkBehaviours get OnNetworkSpawn/OnNetworkDespawn and the ownership callbacks.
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

        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true);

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
        internal void OnSpawned(NetworkManager nm, ulong id, ulong ownerClientId)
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
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                Invoke(behaviour.OnNetworkSpawn);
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
            ulong previous = OwnerClientId;
            if (previous == newOwnerClientId)
            {
                return;
            }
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
            Observers.Add(clientId);
        }

        public void NetworkHide(ulong clientId)
        {
            CheckVisibilityChange();
            if (clientId == NetworkManager.ServerClientId)
            {
                throw new InvalidOperationException("Cannot hide an object from the server");
            }
            Observers.Remove(clientId);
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
