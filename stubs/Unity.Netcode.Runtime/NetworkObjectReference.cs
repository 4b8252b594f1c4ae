// Stand-in for Netcode's NetworkObjectReference: a spawned object named by its NetworkObjectId on the
// wire, resolved back through the spawn manager.
using System;

namespace Unity.Netcode
{
    /// <summary>
    /// Netcode's struct also takes a GameObject and converts implicitly to and from NetworkObject
    /// and GameObject; this stub has neither.
    /// </summary>
    public struct NetworkObjectReference : INetworkSerializable, IEquatable<NetworkObjectReference>
    {
        private ulong m_NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                throw new ArgumentNullException(nameof(networkObject));
            }
            if (!networkObject.IsSpawned)
            {
                throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            }
            m_NetworkObjectId = networkObject.NetworkObjectId;
        }

        public ulong NetworkObjectId => m_NetworkObjectId;

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            NetworkManager nm = networkManager != null ? networkManager : NetworkManager.Singleton;
            return nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(m_NetworkObjectId, out networkObject);
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref m_NetworkObjectId);
        }

        public bool Equals(NetworkObjectReference other) => m_NetworkObjectId == other.m_NetworkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
        public override int GetHashCode() => m_NetworkObjectId.GetHashCode();
    }
}
