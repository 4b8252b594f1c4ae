// Stand-in for Netcode's NetworkBehaviour: a MonoBehaviour of a NetworkObject, with the role and
// ownership queries of its NetworkManager, the spawn/despawn and ownership callbacks, and its
// NetworkVariable fields bound to it when the object spawns.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_VariableFields = new Dictionary<Type, FieldInfo[]>();

        private NetworkObject m_NetworkObject;
        private List<NetworkVariableBase> m_Variables;

        public NetworkObject NetworkObject
        {
            get
            {
                if (m_NetworkObject == null)
                {
                    m_NetworkObject = GetComponentInParent<NetworkObject>();
                }
                return m_NetworkObject;
            }
        }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null ? networkObject.NetworkManager : NetworkManager.Singleton;
            }
        }

        public RpcTarget RpcTarget => RpcTarget.Instance;

        private bool Running(out NetworkManager nm)
        {
            nm = NetworkManager;
            return nm != null && nm.IsListening;
        }

        public bool IsServer => Running(out NetworkManager nm) && nm.IsServer;
        public bool IsClient => Running(out NetworkManager nm) && nm.IsClient;
        public bool IsHost => Running(out NetworkManager nm) && nm.IsHost;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        public virtual void OnGainedOwnership()
        {
        }

        public virtual void OnLostOwnership()
        {
        }

        protected virtual void OnOwnershipChanged(ulong previous, ulong current)
        {
        }

        internal void InvokeOwnershipChanged(ulong previous, ulong current) => OnOwnershipChanged(previous, current);

        public virtual void OnDestroy()
        {
            if (m_Variables == null)
            {
                return;
            }
            foreach (NetworkVariableBase variable in m_Variables)
            {
                variable.Dispose();
            }
        }

        internal IReadOnlyList<NetworkVariableBase> Variables => (IReadOnlyList<NetworkVariableBase>)m_Variables ?? Array.Empty<NetworkVariableBase>();

        /// <summary> Binds every NetworkVariableBase field of this behaviour to it. </summary>
        internal void InitializeVariables()
        {
            if (m_Variables != null)
            {
                return;
            }
            m_Variables = new List<NetworkVariableBase>();
            // Fields are bound in reflection order, most derived type first; Netcode sorts them by
            // name so that both sides agree on the order.
            foreach (FieldInfo field in VariableFields(GetType()))
            {
                if (field.GetValue(this) is NetworkVariableBase variable)
                {
                    variable.Initialize(this);
                    m_Variables.Add(variable);
                }
            }
        }

        private static FieldInfo[] VariableFields(Type type)
        {
            lock (s_VariableFields)
            {
                if (!s_VariableFields.TryGetValue(type, out FieldInfo[] fields))
                {
                    var found = new List<FieldInfo>();
                    for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                    {
                        foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (typeof(NetworkVariableBase).IsAssignableFrom(field.FieldType))
                            {
                                found.Add(field);
                            }
                        }
                    }
                    fields = found.ToArray();
                    s_VariableFields[type] = fields;
                }
                return fields;
            }
        }
    }
}
