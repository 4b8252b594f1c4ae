/*
 * Networked player avatar component that keeps a static registry of spawned avatars and tracks
 * which one belongs to the local client. It hides its renderers while eliminated or remotely
 * hidden. The server stages identity through ServerInitialize and writes it into the replicated
 * variables in OnNetworkSpawn, so the staged values apply only if ServerInitialize runs before
 * spawn. Changes to IsAlive drive ApplyDeadState, which toggles the CharacterController and the
 * renderer gating, and a change from true to false raises Eliminated. Changes to PlayerClientId
 * and to ownership re-evaluate Local through RefreshLocal.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Gameplay.Common;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace QuasaVik.Gameplay.Player
{
    // Networked player avatar: identity, elimination and renderer visibility.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterController))]
    public sealed class PlayerAvatar : NetworkBehaviour
    {
        /// <summary>
        /// Registry of spawned avatars: each is added in OnNetworkSpawn and removed in
        /// OnNetworkDespawn.
        /// </summary>
        static readonly List<PlayerAvatar> s_All = new List<PlayerAvatar>();

        const string ModelChildName = "Visual";

        [SerializeField]
        [Tooltip("Rendered child (PlayerHierarchy.Visual); its renderers are hidden when the player is eliminated. Defaults to the child of that name.")]
        GameObject model;

        CharacterController m_Controller;
        NetworkTransform m_NetworkTransform;
        PlayerVitals m_Vitals;
        PlayerMotor m_Motor;
        /// <summary>
        /// True while the dead state (controller off, renderers gated) is applied; it makes
        /// ApplyDeadState run only on a real change.
        /// </summary>
        bool m_DeadStateApplied;
        bool m_RemoteHidden;
        /// <summary>
        /// Incremented only when the remote-hidden flag actually changes, so readers can spot
        /// changes by comparing versions.
        /// </summary>
        int m_VisibilityVersion;
        /// <summary>
        /// Identity staged on the server until OnNetworkSpawn can write the network variables.
        /// </summary>
        bool m_HasPendingInit;
        FixedString32Bytes m_PendingName;
        ulong m_PendingClientId;
        bool m_PendingDisconnected;
        bool m_PendingIsBot;

        public readonly NetworkVariable<FixedString32Bytes> DisplayName =
            new NetworkVariable<FixedString32Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<bool> IsAlive =
            new NetworkVariable<bool>(true, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // Server-stamped connection identity; replicated read-only. Defaults to ulong.MaxValue so an
        // unassigned avatar never matches a real client id.
        public readonly NetworkVariable<ulong> PlayerClientId =
            new NetworkVariable<ulong>(ulong.MaxValue, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        // Server-stamped bot flag; replicated read-only so every client learns who is a bot. The server
        // is the sole writer.
        public readonly NetworkVariable<bool> IsBot =
            new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        public static event Action<PlayerAvatar> Eliminated;

        public string Name { get { return DisplayName.Value.ToString(); } }
        public PlayerVitals Vitals { get { return m_Vitals; } }
        public PlayerMotor Motor { get { return m_Motor; } }
        // The motor's render pose when there is a motor, otherwise the transform position.
        public Vector3 RenderPosition { get { return m_Motor != null ? m_Motor.RenderPosition : transform.position; } }
        public CharacterController Controller { get { return m_Controller; } }
        public static PlayerAvatar Local { get; private set; }
        public static IReadOnlyList<PlayerAvatar> All { get { return s_All; } }
        public bool IsLocal { get { return Local == this; } }
        public bool ServerIsDisconnected { get; private set; }
        public bool IsRemoteHidden { get { return m_RemoteHidden; } }
        public int VisibilityVersion { get { return m_VisibilityVersion; } }

        // Client-local remote hide of the avatar's renderers. No-op on the server.
        public void SetRemoteHidden(bool hidden)
        {
            if (IsServer)
            {
                return;
            }
            // Asking for hidden again re-applies the gating, which catches renderers enabled since
            // the last pass. Asking for visible again does nothing.
            if (hidden == m_RemoteHidden)
            {
                if (hidden)
                {
                    ApplyRemoteHiddenState();
                }
                return;
            }
            m_RemoteHidden = hidden;
            m_VisibilityVersion++;
            ApplyRemoteHiddenState();
        }

        void Awake()
        {
            m_Controller = GetComponent<CharacterController>();
            m_NetworkTransform = GetComponent<NetworkTransform>();
            ServerTransformGuard.Install(m_NetworkTransform);
            m_Vitals = GetComponent<PlayerVitals>();
            m_Motor = GetComponent<PlayerMotor>();
            // With no model assigned, the child named Visual is used. If there is none,
            // ApplyRemoteHiddenState gathers renderers from the whole hierarchy.
            if (model == null)
            {
                Transform child = transform.Find(ModelChildName);
                model = child != null ? child.gameObject : null;
            }
        }

        /// <summary>
        /// Also drops every Eliminated subscriber, so handlers from a previous session are not
        /// carried over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            s_All.Clear();
            Local = null;
            Eliminated = null;
        }

        /// <summary>
        /// Only stages the values. Nothing replicates until OnNetworkSpawn consumes them once on
        /// the server.
        /// </summary>
        public void ServerInitialize(string displayName, ulong playerClientId, bool disconnected, bool isBot = false)
        {
            m_PendingName = FixedStrings.To32(displayName);
            m_PendingClientId = playerClientId;
            m_PendingDisconnected = disconnected;
            m_PendingIsBot = isBot;
            m_HasPendingInit = true;
        }

        public override void OnNetworkSpawn()
        {
            if (!s_All.Contains(this))
            {
                s_All.Add(this);
            }
            // The server applies the identity staged by ServerInitialize.
            if (IsServer && m_HasPendingInit)
            {
                m_HasPendingInit = false;
                DisplayName.Value = m_PendingName;
                PlayerClientId.Value = m_PendingClientId;
                ServerIsDisconnected = m_PendingDisconnected;
                IsBot.Value = m_PendingIsBot;
                // IsAlive is set to true at spawn whatever it held before.
                IsAlive.Value = true;
            }
            // Clients start with avatars they do not own hidden; the server and the owner keep the
            // renderers.
            m_RemoteHidden = !IsServer && !IsOwner;
            IsAlive.OnValueChanged += OnIsAliveChanged;
            PlayerClientId.OnValueChanged += OnPlayerClientIdChanged;
            // The subscriptions above catch only later changes, so the current values are applied
            // here directly.
            ApplyDeadState(IsAlive.Value);
            ApplyRemoteHiddenState();
            RefreshLocal();
        }

        public override void OnNetworkDespawn()
        {
            IsAlive.OnValueChanged -= OnIsAliveChanged;
            PlayerClientId.OnValueChanged -= OnPlayerClientIdChanged;
            s_All.Remove(this);
            if (Local == this)
            {
                Local = null;
            }
        }

        /// <summary>
        /// An owning client shows its own renderers; on the server SetRemoteHidden does nothing.
        /// </summary>
        public override void OnGainedOwnership()
        {
            SetRemoteHidden(false);
            RefreshLocal();
        }

        public override void OnLostOwnership()
        {
            RefreshLocal();
        }

        public void ServerTeleport(Vector3 position, Quaternion rotation)
        {
            if (!IsServer)
            {
                return;
            }
            if (m_Motor != null)
            {
                m_Motor.ServerTeleport(position, rotation);
                return;
            }
            // The controller is switched off around the move and switched back on only if it was
            // on before.
            bool toggleController = m_Controller != null && m_Controller.enabled;
            if (toggleController)
            {
                m_Controller.enabled = false;
            }
            // NetworkTransform.Teleport is used when this instance can commit the transform;
            // otherwise the transform is set directly.
            if (m_NetworkTransform != null && m_NetworkTransform.IsSpawned && m_NetworkTransform.CanCommitToTransform)
            {
                m_NetworkTransform.Teleport(position, rotation, transform.localScale);
            }
            else
            {
                transform.SetPositionAndRotation(position, rotation);
            }
            if (toggleController)
            {
                m_Controller.enabled = true;
            }
        }

        public void ServerMarkEliminated()
        {
            if (!IsServer || !IsAlive.Value)
            {
                return;
            }
            // Elimination clears the disconnected flag. Setting IsAlive to false replicates and
            // triggers OnIsAliveChanged.
            ServerIsDisconnected = false;
            IsAlive.Value = false;
        }

        public void ServerSetDisconnected(bool disconnected)
        {
            if (IsServer)
            {
                ServerIsDisconnected = disconnected;
            }
        }

        public void ServerSetPlayerClientId(ulong clientId)
        {
            if (IsServer)
            {
                PlayerClientId.Value = clientId;
            }
        }

        void OnIsAliveChanged(bool previous, bool current)
        {
            ApplyDeadState(current);
            // Only a change from true to false raises events; a revive or a repeated value only
            // re-applies the dead state.
            if (!previous || current)
            {
                return;
            }
            if (Eliminated != null)
            {
                // Each handler is invoked on its own, so an exception in one is logged and the
                // rest still run.
                foreach (Action<PlayerAvatar> handler in Eliminated.GetInvocationList())
                {
                    try
                    {
                        handler(this);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
            if (Local == this)
            {
                GameplayEvents.RaiseLocalPlayerEliminated(this);
            }
        }

        void OnPlayerClientIdChanged(ulong previous, ulong current)
        {
            RefreshLocal();
        }

        void RefreshLocal()
        {
            if (!IsSpawned || NetworkManager == null)
            {
                return;
            }
            // All three conditions must hold. RaiseLocalPlayerSpawned fires only when Local
            // switches to this avatar, not on repeated refreshes.
            bool isLocal = NetworkManager.IsClient
                && IsOwner
                && PlayerClientId.Value == NetworkManager.LocalClientId;
            if (isLocal && Local != this)
            {
                Local = this;
                GameplayEvents.RaiseLocalPlayerSpawned(this);
            }
            else if (!isLocal && Local == this)
            {
                Local = null;
            }
        }

        /// <summary>
        /// Holds only the renderers this component switched off itself, so renderers that were
        /// already off before hiding stay off when released.
        /// </summary>
        readonly List<Renderer> m_SwitchedOff = new List<Renderer>();
        readonly List<Renderer> m_RendererScratch = new List<Renderer>();

        void ApplyDeadState(bool alive)
        {
            bool targetDead = !alive;
            if (targetDead == m_DeadStateApplied)
            {
                return;
            }
            m_DeadStateApplied = targetDead;
            ApplyRemoteHiddenState();
            if (m_Controller != null)
            {
                m_Controller.enabled = alive;
            }
        }

        // Renderer gating has one owner: any positive cause (elimination or netcode remote hide) desires
        // hidden. While no cause is active, previously switched-off renderers are released to enabled.
        void ApplyRemoteHiddenState()
        {
            // Example: an eliminated avatar that is not remote-hidden is still hidden; renderers
            // are released only when both causes are false.
            bool desiredHidden = m_DeadStateApplied || m_RemoteHidden;
            if (!desiredHidden)
            {
                // No cause is active: release the renderers switched off earlier.
                for (int i = 0; i < m_SwitchedOff.Count; i++)
                {
                    if (m_SwitchedOff[i] != null)
                    {
                        m_SwitchedOff[i].enabled = true;
                    }
                }
                m_SwitchedOff.Clear();
                return;
            }
            m_RendererScratch.Clear();
            if (model != null)
            {
                // Inactive children are included, so renderers under disabled objects are captured
                // as well.
                model.GetComponentsInChildren(true, m_RendererScratch);
            }
            else
            {
                GetComponentsInChildren(true, m_RendererScratch);
            }
            for (int i = 0; i < m_RendererScratch.Count; i++)
            {
                Renderer r = m_RendererScratch[i];
                // Only renderers that are currently enabled are switched off and recorded, so
                // repeated calls add no duplicates.
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                    m_SwitchedOff.Add(r);
                }
            }
            m_RendererScratch.Clear();
        }
    }
}
