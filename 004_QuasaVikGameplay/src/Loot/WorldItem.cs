using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using QuasaVik.Core;
using QuasaVik.Core.Items;
using QuasaVik.Gameplay.Items;

namespace QuasaVik.Gameplay.Loot
{
    // An item lying in the world. The server owns the stack and is the only node that despawns
    // the item; clients receive the stack through StackRpc.
    [DisallowMultipleComponent]
    public sealed class WorldItem : NetworkBehaviour
    {
        private const string LogCategory = "Loot";

        static readonly List<WorldItem> s_All = new List<WorldItem>();
        static readonly List<ulong> s_Recipients = new List<ulong>(16);
        public static IReadOnlyList<WorldItem> All { get { return s_All; } }

        // Relevance fanout: recipients of the reliable stack RPC. One tier per observer
        // per item, computed against the nearest alive viewpoint.
        readonly RelevanceFanout m_Fanout = new RelevanceFanout();

        [SerializeField, Tooltip("Item catalogue (generator-wired).")]
        ItemDatabase itemDatabase;

        public ItemDatabase Catalog { get { return itemDatabase; } }

        // Authoritative: only the server writes.
        public ItemStack ServerStack { get; private set; }

        // What every client observes.
        public ItemStack ClientStack { get; private set; }
        public event Action<WorldItem> ClientStackChanged;

        // Server-only flag; guards against double collection and stale pickup work.
        internal bool Claimed { get; set; }

        // Server-only simulation bookkeeping.
        internal double SpawnedAt { get; set; }
        internal double ExpiresAt { get; set; }
        internal ulong DropperClientId { get; set; }
        internal double DropperLockUntil { get; set; }

        internal void ServerSetStack(ItemStack stack)
        {
            var normalized = stack.Normalized;
            // Equal stacks are skipped, so an unchanged set sends no RPC.
            if (normalized == ServerStack) return;
            ServerStack = normalized;
            if (!IsServer || !IsSpawned) return;
            // The host is also a client but StackRpc ignores calls on the server, so the host
            // applies its view directly.
            if (IsHost) ApplyClientStack(normalized);
            s_Recipients.Clear();
            LootRelevance.CollectRecipients(NetworkObject, m_Fanout, s_Recipients);
            for (int i = 0; i < s_Recipients.Count; i++)
                StackRpc(normalized, RpcTarget.Single(s_Recipients[i], RpcTargetUse.Temp));
            s_Recipients.Clear();
        }

        // Adds to the inventory; a partial add leaves the remainder on the ground, a full add
        // claims and despawns. Returns the units the inventory accepted.
        internal int ServerTryPickup(PlayerInventory inv)
        {
            if (!IsServer || !IsSpawned || Claimed || inv == null || inv.ServerModel == null) return 0;
            var stack = ServerStack;
            if (stack.IsEmpty) return 0;
            int remaining = inv.ServerModel.TryAdd(stack.itemId, stack.count);
            int accepted = stack.count - remaining;
            // Checked after computing remaining so a rejected add leaves the stack untouched.
            if (accepted <= 0) return 0;
            if (remaining > 0) ServerSetStack(stack.WithCount(remaining));
            else ServerClaimAndDespawn();
            return accepted;
        }

        internal void ServerClaimAndDespawn()
        {
            if (!IsServer) return;
            // Claimed is set before Despawn so that re-entrant pickup work during despawn sees the
            // item as taken.
            Claimed = true;
            ServerStack = ItemStack.Empty;
            if (IsSpawned) NetworkObject.Despawn();
        }

        private int m_RelevancePolls;

        // Exit-side hysteresis lives in the relevance fanout.
        internal void ServerSyncRelevance()
        {
            if (!IsServer || !IsSpawned) return;
            // Pruning disconnected clients runs on every fifth poll, 1 second at the 0.2 s poll
            // interval. Unchecked wrap keeps the counter from throwing.
            var prune = unchecked(++m_RelevancePolls) % 5 == 0;
            s_Recipients.Clear();
            if (LootRelevance.IsGated(NetworkObject))
                LootRelevance.SyncVisibility(NetworkObject, transform.position, m_Fanout, s_Recipients, prune);
            else
                LootRelevance.CollectEdges(NetworkObject, transform.position, m_Fanout, s_Recipients, prune);
            var stack = ServerStack;
            for (int i = 0; i < s_Recipients.Count; i++)
                StackRpc(stack, RpcTarget.Single(s_Recipients[i], RpcTargetUse.Temp));
            s_Recipients.Clear();
        }

        // Domain reload off: Unity does not restore static fields between play sessions.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            s_All.Clear();
            s_Recipients.Clear();
        }

        public override void OnNetworkSpawn()
        {
            if (!s_All.Contains(this)) s_All.Add(this);
        }

        public override void OnNetworkDespawn()
        {
            s_All.Remove(this);
            m_Fanout.Clear();
            // Subscribers are dropped on despawn so a pooled or respawned instance starts with no
            // handlers.
            ClientStackChanged = null;
        }

        void ApplyClientStack(ItemStack stack)
        {
            if (stack == ClientStack) return;
            ClientStack = stack;
            Action<WorldItem> handler = ClientStackChanged;
            if (handler == null) return;
            // A throwing handler is logged and ClientStack stays updated.
            try { handler(this); }
            catch (Exception exception)
            {
                GqLog.Warn(LogCategory, name + ": stack handler failed: " + exception.Message);
                UnityEngine.Debug.LogException(exception);
            }
        }

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void StackRpc(ItemStack stack, RpcParams rpcParams = default)
        {
            // Stacks are only accepted from the server, and the host is skipped because
            // ServerSetStack already applied its stack.
            if (IsServer || rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            // Normalized, and item ids outside the catalogue are rejected.
            var normalized = stack.Normalized;
            if (!normalized.IsEmpty && itemDatabase != null && normalized.itemId > itemDatabase.Count)
                normalized = ItemStack.Empty;
            ApplyClientStack(normalized);
        }
    }
}
