using System;
using System.Collections.Generic;
using QuasaVik.Core;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Gameplay.Items;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Loot
{
	/// <summary>
	/// Common parent of a loot bag and a loot chest: the server-authoritative container —
	/// its contents, the viewer registry with its content fanout, and the client's lid half.
	/// </summary>
	public abstract class LootContainer : NetworkBehaviour
	{
		const string LogCategory = "Loot";

		// registry of spawned containers and reusable scratch lists
		static readonly List<LootContainer> s_All = new List<LootContainer>();
		/// <summary>
		/// One shared scratch list for all containers. Every user clears it before filling and
		/// after sending, so no container sees another's recipients.
		/// </summary>
		static readonly List<ulong> s_Recipients = new List<ulong>(16);
		/// <summary>
		/// A pool of lists rather than one list, because a walk can rent again before it returns,
		/// and each rent pops its own list.
		/// </summary>
		static readonly Stack<List<PlayerInventory>> s_ViewerLists =
			new Stack<List<PlayerInventory>>();

		/// <summary>Every spawned container.</summary>
		public static IReadOnlyList<LootContainer> All => s_All;

		[SerializeField]
		[Tooltip("Front-centre point the reach and line-of-sight checks aim at (defaults to the transform).")]
		private Transform interactionPoint;

		// ---- server state ----
		readonly List<PlayerInventory> m_Viewers = new List<PlayerInventory>();
		// the close time of every ex-viewer
		readonly Dictionary<PlayerInventory, double> m_LastClosedAt =
			new Dictionary<PlayerInventory, double>();
		// viewers already marked for a stale generation, with that generation
		readonly Dictionary<PlayerInventory, ushort> m_StaleResent =
			new Dictionary<PlayerInventory, ushort>();
		// the lid fan-out state of this container
		readonly RelevanceFanout m_LidFanout = new RelevanceFanout();
		/// <summary>
		/// Counts up on every relevance poll; only its value modulo 5 is used.
		/// </summary>
		int m_RelevancePolls;

		/// <summary>The placed script's kind (bag or chest) — server and client alike.</summary>
		public abstract ContainerKind Kind { get; }

		/// <summary>The transfer rule: false for a bag (take only), true for a chest.</summary>
		public abstract bool AcceptsPut { get; }

		/// <summary>
		/// Where the reach and line-of-sight checks aim: the wired interaction point,
		/// otherwise the container's own position.
		/// </summary>
		public Vector3 InteractionPoint => interactionPoint != null ? interactionPoint.position : transform.position;

		Collider[] m_Colliders;

		/// <summary>The container's own colliders, including inactive ones (cached).</summary>
		public Collider[] Colliders => m_Colliders ??= GetComponentsInChildren<Collider>(true);

		/// <summary>This container's index, set by the server at initialization.</summary>
		internal int ContainerIndex { get; private set; }

		/// <summary>The held slots. Null until <see cref="ServerInitialize"/> runs.</summary>
		internal ContainerContents Contents { get; private set; }

		/// <summary>The connected viewers (server registry; empty on a client).</summary>
		internal IReadOnlyList<PlayerInventory> Viewers => m_Viewers;

		/// <summary>The server's view of the lid.</summary>
		internal bool ServerLidOpen { get; private set; }

		/// <summary>The lid as the presenter shows it — replicated, defaults closed.</summary>
		public bool ClientLidOpen { get; private set; }

		/// <summary>Fires on a lid transition (presenter subscribes to play its motion).</summary>
		public event Action<LootContainer> ClientLidChanged;

		/// <summary>The tier byte carried on the view snapshot (none by default).</summary>
		internal virtual byte SnapshotTier => 0;

		/// <summary>
		/// Close times are stamped from this clock. It falls back to local unscaled time, so stamps
		/// taken with and without a network manager are not on the same timeline.
		/// </summary>
		double ServerNow => NetworkManager != null
			? NetworkManager.ServerTime.Time
			: Time.unscaledTimeAsDouble; // no network manager yet

		/// <summary>
		/// The nearest point on the container's solid geometry to a world point, over its
		/// enabled, non-trigger, active colliders; with none left the interaction point.
		/// </summary>
		public Vector3 ClosestPoint(Vector3 from)
		{
			var cs = Colliders;
			// The found flag, not the infinite best, decides the first hit, so the first usable
			// collider always replaces the interaction-point fallback.
			bool found = false;
			float best = float.PositiveInfinity;
			var result = InteractionPoint;
			for (int i = 0; i < cs.Length; i++)
			{
				var c = cs[i];
				if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy)
					continue;
				// Collider.ClosestPoint supports only convex colliders — a non-convex
				// MeshCollider falls back to its bounds' closest point
				Vector3 p = c is MeshCollider { convex: false } ? c.bounds.ClosestPoint(from) : c.ClosestPoint(from);
				// Squared distance is enough for ordering and avoids a square root per collider.
				float distanceSq = (p - from).sqrMagnitude;
				if (!found || distanceSq < best)
				{
					found = true;
					best = distanceSq;
					result = p;
				}
			}
			return result;
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			// enter-play without a domain reload: start from empty registries
			s_All.Clear();
			s_Recipients.Clear();
			s_ViewerLists.Clear();
		}

		public override void OnNetworkSpawn()
		{
			// Guarded so a repeated spawn callback never lists the container twice.
			if (!s_All.Contains(this))
				s_All.Add(this);
			_ = Colliders; // warm the collider cache
		}

		public override void OnNetworkDespawn()
		{
			s_All.Remove(this);
			if (IsServer)
			{
				// Views must close before the maps are cleared, because ServerRemoveViewer writes
				// a close time into m_LastClosedAt.
				ServerCloseAllViews(ContainerCloseReason.ContainerDespawned);
				m_LastClosedAt.Clear();
				m_StaleResent.Clear();
				m_LidFanout.Clear();
			}
			// Drops presenter subscriptions so a pooled or respawned instance starts with no
			// handlers.
			ClientLidChanged = null;
		}

		/// <summary>
		/// Server only, right after the spawn: stores the index and creates empty contents
		/// with the slot count clamped to 1..32.
		/// </summary>
		internal void ServerInitialize(int containerIndex, int slotCount)
		{
			ContainerIndex = containerIndex;
			// The clamp keeps the count within a byte for the snapshot's SlotCount, e.g. 40
			// becomes 32 and 0 becomes 1.
			Contents = new ContainerContents(Mathf.Clamp(slotCount, 1, 32));
		}

		/// <summary>Server fill: fills the contents, clears the stale marks and resyncs every
		/// viewer. Returns the overflow count.</summary>
		internal int ServerFill(IReadOnlyList<ItemStack> rolled, System.Random placement)
		{
			if (Contents == null)
				throw new InvalidOperationException($"{name}: ServerInitialize must run before a fill.");
			int overflow = Contents.Fill(rolled, placement);
			// A refill starts a fresh content state, so stale-resend marks from before it must not
			// suppress a resend now.
			m_StaleResent.Clear();
			ServerBroadcastSnapshot();
			return overflow;
		}

		/// <summary>Server test/fixture seeding: replaces the contents whole and resyncs
		/// every viewer.</summary>
		internal void ServerSetAll(IReadOnlyList<ItemStack> stacks)
		{
			if (Contents == null)
				throw new InvalidOperationException($"{name}: ServerInitialize must run before the contents are set.");
			Contents.SetAll(stacks);
			m_StaleResent.Clear();
			ServerBroadcastSnapshot();
		}

		internal bool ServerAddViewer(PlayerInventory v)
		{
			// Refuses before initialization or off the server, so the snapshot below always has
			// contents to copy.
			if (v == null || Contents == null || !IsServer || !IsSpawned)
				return false;
			if (!m_Viewers.Contains(v))
				m_Viewers.Add(v);
			// A newly opened viewer gets a full snapshot, so any earlier stale mark no longer
			// applies.
			m_StaleResent.Remove(v);
			Contents.OpenedSinceFill = true;
			// The snapshot goes out before the lid changes, so the viewer has contents by the time
			// the lid opens.
			ServerSendSnapshot(v);
			ServerSetLidOpen(m_Viewers.Count > 0);
			return true;
		}

		internal void ServerRemoveViewer(PlayerInventory v, ContainerCloseReason r)
		{
			if (v is null)
				return;
			// A close time is recorded only for a player who really was a viewer; removing a
			// non-viewer leaves its time untouched.
			if (m_Viewers.Remove(v))
				m_LastClosedAt[v] = ServerNow;
			m_StaleResent.Remove(v);
			if (IsServer)
				ServerSetLidOpen(m_Viewers.Count > 0);
		}

		/// <summary>Sends one slot's current stack to every connected viewer.</summary>
		internal void ServerBroadcastSlot(int slot)
		{
			// The slot travels as a byte; the range check against SlotCount (at most 32) keeps the
			// cast lossless.
			if (Contents == null || slot < 0 || slot >= Contents.SlotCount || m_Viewers.Count == 0 || !IsSpawned)
				return;
			var delta = new ContainerSlotDelta
			{
				Container = new NetworkObjectReference(NetworkObject),
				Generation = Contents.Generation,
				Slot = (byte)slot,
				Stack = Contents.Get(slot),
			};
			// Iterates a copy, so a Deliver that closes or opens views cannot disturb the walk.
			var recipients = RentViewers();
			for (int i = 0; i < recipients.Count; i++)
			{
				var v = recipients[i];
				if (v != null)
					v.Deliver(in delta);
			}
			ReturnViewers(recipients);
		}

		/// <summary>Full snapshot to every connected viewer.</summary>
		internal void ServerBroadcastSnapshot()
		{
			if (Contents == null || m_Viewers.Count == 0 || !IsSpawned)
				return;
			var recipients = RentViewers();
			for (int i = 0; i < recipients.Count; i++)
			{
				if (recipients[i] != null)
					ServerSendSnapshot(recipients[i]);
			}
			ReturnViewers(recipients);
		}

		/// <summary>When the viewer last closed this container; negative infinity if never.</summary>
		internal double LastClosedAt(PlayerInventory v)
			=> !(v is null) && m_LastClosedAt.TryGetValue(v, out double t) ? t : double.NegativeInfinity;

		/// <summary>
		/// For a listed viewer asking with a generation other than the current one, records
		/// that generation and returns true the first time; false when it was already
		/// recorded, or when the viewer is not listed or the generation is current.
		/// </summary>
		internal bool ServerTryMarkStaleResend(PlayerInventory v, ushort generation)
		{
			if (v == null || Contents == null || !m_Viewers.Contains(v) || generation == Contents.Generation)
				return false;
			// Allows one resend per viewer per stale generation; a repeat request with the same
			// old generation returns false.
			if (m_StaleResent.TryGetValue(v, out ushort attempted) && attempted == generation)
				return false;
			m_StaleResent[v] = generation;
			return true;
		}

		/// <summary>
		/// Server: sets the lid state and tells the host and every relevant client.
		/// </summary>
		internal void ServerSetLidOpen(bool open)
		{
			// ServerLidOpen is updated even when unspawned or off the server. The state is kept
			// and later reaches clients through ServerSyncRelevance.
			if (ServerLidOpen == open)
				return;
			ServerLidOpen = open;
			if (!IsServer || !IsSpawned)
				return;
			// The host is not among the RPC recipients, so it applies its own lid here.
			if (IsHost)
				ApplyClientLid(open); // host drives it directly
			s_Recipients.Clear();
			// Sends only to clients the fanout currently counts as relevant. Others get the state
			// when they become relevant in ServerSyncRelevance.
			LootRelevance.CollectRecipients(NetworkObject, m_LidFanout, s_Recipients);
			for (int i = 0; i < s_Recipients.Count; i++)
				LidRpc(open, RpcTarget.Single(s_Recipients[i], RpcTargetUse.Temp));
			s_Recipients.Clear();
		}

		/// <summary>
		/// Server-only per-tick step: collects the clients whose relevance to this container
		/// changed and sends them the current lid state; every fifth poll is a sparse pass.
		/// </summary>
		internal void ServerSyncRelevance()
		{
			if (!IsServer || !IsSpawned)
				return;
			// For example, polls 5, 10 and 15 are sparse and the rest are normal.
			bool sparse = (++m_RelevancePolls) % 5 == 0;
			s_Recipients.Clear();
			// Gated objects update their visibility and collect newly relevant clients; ungated
			// ones only collect relevance edges. Either way, each collected client is sent the
			// current lid.
			if (LootRelevance.IsGated(NetworkObject))
				LootRelevance.SyncVisibility(NetworkObject, transform.position, m_LidFanout, s_Recipients, sparse);
			else
				LootRelevance.CollectEdges(NetworkObject, transform.position, m_LidFanout, s_Recipients, sparse);
			for (int i = 0; i < s_Recipients.Count; i++)
				LidRpc(ServerLidOpen, RpcTarget.Single(s_Recipients[i], RpcTargetUse.Temp));
			s_Recipients.Clear();
		}

		/// <summary>Server: closes every open view of this container and drops its viewers.</summary>
		internal void ServerCloseAllViews(ContainerCloseReason reason)
		{
			// A copy is needed here because ServerRemoveViewer shrinks m_Viewers during the loop.
			var viewers = RentViewers();
			for (int i = 0; i < viewers.Count; i++)
			{
				var v = viewers[i];
				try
				{
					// Closes the player's view only if it still points at this container, so a
					// player now viewing another container is left alone.
					if (v != null && v.IsSpawned && v.ServerViewing == this)
						v.ServerCloseContainer(reason);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
				// Runs even if the close threw, so the viewer is always dropped from the registry.
				ServerRemoveViewer(v, reason);
			}
			ReturnViewers(viewers);
		}

		// the host never gets its own RPC, so it drives the client half directly
		[Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server)]
		void LidRpc(bool open, RpcParams rpcParams = default)
		{
			// The host already applied the lid directly.
			if (IsServer)
				return;
			// a client trusts only its own server's claim
			if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId)
				return;
			ApplyClientLid(open);
		}

		void ApplyClientLid(bool open)
		{
			// A repeated RPC with the same state fires no handler.
			if (ClientLidOpen == open)
				return;
			ClientLidOpen = open;
			// The handler is copied first so an unsubscribe during the call cannot null it
			// mid-check. Its failure is logged, not rethrown, so the lid state stays applied.
			var handler = ClientLidChanged;
			if (handler == null)
				return;
			try { handler(this); }
			catch (Exception e)
			{
				GqLog.Warn(LogCategory, $"{name}: lid handler failed: {e.Message}");
				Debug.LogException(e);
			}
		}

		/// <summary>
		/// Sends one viewer a full snapshot of the held slots.
		/// </summary>
		void ServerSendSnapshot(PlayerInventory v)
		{
			if (v == null || Contents == null || !IsSpawned)
				return;
			int n = Contents.SlotCount;
			// A fresh array per snapshot, so the delivered slots do not change when the contents
			// change later.
			var slots = new ItemStack[n];
			Contents.CopyTo(slots);
			var snapshot = new ContainerViewSnapshot
			{
				Container = new NetworkObjectReference(NetworkObject),
				Kind = Kind,
				Generation = Contents.Generation,
				Tier = SnapshotTier,
				SlotCount = (byte)n,
				Slots = slots,
			};
			v.Deliver(in snapshot);
		}

		// a recycling pool over the recipient lists, so each walk allocates no List of its own
		List<PlayerInventory> RentViewers()
		{
			// The list comes back cleared by ReturnViewers, so AddRange fills it from empty.
			var list = s_ViewerLists.Count > 0 ? s_ViewerLists.Pop() : new List<PlayerInventory>(4);
			list.AddRange(m_Viewers);
			return list;
		}

		static void ReturnViewers(List<PlayerInventory> list)
		{
			list.Clear();
			s_ViewerLists.Push(list);
		}
	}
}
