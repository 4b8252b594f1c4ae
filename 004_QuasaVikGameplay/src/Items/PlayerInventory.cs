/*
 * Keeps each player's inventory authoritative on the server and mirrors it to the owning client,
 * covering slot edits, drops, pickups, gathering, crafting and loot-container views. On the owner,
 * Request methods check the mirrored state, mark slots as pending and send intents; on the server,
 * static handlers registered with IntentRouter find the sender's inventory, and the ServerExecute
 * methods gate, validate and then change ServerModel or a container's contents. Every model slot
 * change flows through OnServerSlotChanged into the Slots mirror and the held item, and
 * ServerCommit publishes the revision. LateUpdate ticks crafting, commits leftover changes, fans
 * the held item out to relevant clients and logs shared statistics. Container views and feedback
 * go to ServerObserver when one is set, otherwise to owner RPCs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Crafting;
using QuasaVik.Core.Gathering;
using QuasaVik.Core.Interaction;
using QuasaVik.Core.Items;
using QuasaVik.Core.Loot;
using QuasaVik.Core.Security;
using QuasaVik.Gameplay.Crafting;
using QuasaVik.Gameplay.Gathering;
using QuasaVik.Gameplay.Loot;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking.Security;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Gameplay.Items
{
    /// <summary>
    /// The 29-slot inventory behaviour on the player avatar.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerAvatar))]
    public sealed partial class PlayerInventory : NetworkBehaviour, IMotorContextSource
    {
        /// <summary>Item catalogue (generator-wired).</summary>
        [SerializeField]
        [Tooltip("Item catalogue (generator-wired).")]
        private ItemDatabase itemDatabase;

        /// <summary>Recipe catalogue (generator-wired).</summary>
        [SerializeField]
        [Tooltip("Recipe catalogue (generator-wired).")]
        private RecipeDatabase recipeDatabase;

        /// <summary>Interaction tuning; the only config this component references (never LootConfig).</summary>
        [SerializeField]
        [Tooltip("Interaction tuning; the only config this component references (never LootConfig).")]
        private InteractionConfig interactionConfig;

        /// <summary>
        /// Cached handler for the model's SlotChanged event, created once so that ServerOnDespawn
        /// can unsubscribe the same delegate instance it subscribed.
        /// </summary>
        Action<int> m_ServerSlotChanged;
        /// <summary>
        /// Cached handler for Slots.Changed; OnNetworkSpawn subscribes it and OnNetworkDespawn
        /// removes the same instance.
        /// </summary>
        Action<uint, ushort> m_ClientSlotsChanged;
        /// <summary>
        /// Makes sure this instance adds to s_ServerCount at most once per server spawn and takes
        /// away from it once on despawn.
        /// </summary>
        bool m_ServerRegistered;
        /// <summary>
        /// Container slot indices reported between BeginTxCapture and EndTxCapture;
        /// ServerBroadcastTx sends them to viewers and empties the list. The capacity of 32 matches
        /// the broadcast limit.
        /// </summary>
        readonly List<int> m_TxSlots = new List<int>(32);
        /// <summary>
        /// Cached OnTxSlotChanged delegate, so that subscribing and unsubscribing from the
        /// contents' SlotChanged use the same instance.
        /// </summary>
        Action<int> m_TxSlotChanged;
        /// <summary>
        /// Set by every model slot change and cleared by ServerCommit; LateUpdate commits when a
        /// path changed slots without committing itself.
        /// </summary>
        bool m_TxChanged;
        /// <summary>
        /// Bit n marks model slot n as changed since the last commit; ServerCommit hands the mask
        /// to SlotsChanged for a host owner and then zeroes it.
        /// </summary>
        uint m_HostChangedMask;
        /// <summary>
        /// Teleport epoch tracking: whether an epoch has been seen, the last value, and when it
        /// last changed. Because m_HasEpoch starts false, the first observation counts as a change,
        /// and that opens the impossible-reach grace window.
        /// </summary>
        bool m_HasEpoch;
        byte m_LastEpoch;
        double m_EpochChangedAt = double.NegativeInfinity;
        /// <summary>
        /// Owner-side pending hint: a bitmask of slots the owner touched, the Slots.Revision at the
        /// time of marking, and when the marking happened. IsPending needs all three to still
        /// match.
        /// </summary>
        uint m_PendingMask;
        ushort m_PendingRevision;
        double m_PendingAt;
        /// <summary>
        /// Cache for UseSlowsMovement, keyed on the held item id, so the catalogue lookup runs only
        /// when that id changes.
        /// </summary>
        ushort m_UseSlowsItemId;
        bool m_UseSlowsCached;

        /// <summary>Held-item delivery state: last sent id, the owner it went to, and the relevance fanout.</summary>
        ushort m_HeldSent;
        /// <summary>
        /// NoClient here means no owner has received the held item yet, so the next
        /// ServerSyncHeldItem sends it to a reachable owner.
        /// </summary>
        ulong m_HeldOwnerSentTo = NoClient;
        /// <summary>
        /// Tracks each non-owner client's relevance tier and tells ServerSyncHeldItem which clients
        /// are due a catch-up send.
        /// </summary>
        RelevanceFanout m_HeldFanout = new RelevanceFanout();
        /// <summary>
        /// Reused recipient list for held-item RPCs, so that each sync does not allocate a new one.
        /// </summary>
        readonly List<ulong> m_HeldTargets = new List<ulong>(8);
        /// <summary>
        /// Next time a held-item poll is allowed; negative infinity makes the first sync poll right
        /// away.
        /// </summary>
        double m_NextHeldPoll = double.NegativeInfinity;
        /// <summary>
        /// Feedback rate window: when the current one-second window ends, and how many feedback
        /// messages it has sent so far.
        /// </summary>
        double m_FeedbackWindowEnd = double.NegativeInfinity;
        int m_FeedbackInWindow;

        /// <summary>
        /// Owner feedback cap: at most this many messages per one-second window; any beyond that
        /// are dropped.
        /// </summary>
        const int FeedbackPerSecond = 4;
        const ulong NoClient = ulong.MaxValue;
        /// <summary>
        /// A pending hint older than this many seconds counts as expired, both in IsPending and in
        /// ClientMarkPending.
        /// </summary>
        const double PendingSeconds = 0.5;
        /// <summary>
        /// Downward probe distance for finding ground under a death bag, and how far above the kill
        /// height the origin must be to count as grounded.
        /// </summary>
        const float BagGroundProbeMeters = 5f;
        const float BagKillHeightMargin = 1f;
        /// <summary>
        /// Index of the first armor slot; ClientArmorPoints scans from here up to
        /// InventoryLayout.TotalSlots.
        /// </summary>
        const int FirstArmorSlot = 25;
        /// <summary>
        /// AutoSlot means "let the transaction pick a slot" inside this class; on the wire it
        /// becomes 255, and AutoOr maps it back.
        /// </summary>
        const int AutoSlot = -1;
        const byte WireAutoSlot = 255;

        /// <summary>
        /// The handlers are static readonly delegates so that Register and Unregister always
        /// receive the same instances.
        /// </summary>
        static readonly IntentHandler s_InventoryHandler = OnInventoryIntent;
        static readonly IntentHandler s_DropHandler = OnDropIntent;
        static readonly IntentHandler s_SelectHandler = OnSelectIntent;
        static readonly IntentHandler s_InteractHandler = OnInteractIntent;
        static readonly IntentHandler s_ContainerTxHandler = OnContainerTxIntent;
        static readonly IntentHandler s_CraftHandler = OnCraftIntent;
        /// <summary>
        /// Every spawned instance on this process, server and client alike; TryResolveSender scans
        /// it to find the inventory behind an intent's sender.
        /// </summary>
        static readonly List<PlayerInventory> s_All = new List<PlayerInventory>();
        /// <summary>
        /// Snapshot of live world items taken before a drop, used to tell whether the dropped stack
        /// merged into an existing item or spawned a new one.
        /// </summary>
        static readonly List<WorldItem> s_DropScratch = new List<WorldItem>(32);
        /// <summary>
        /// Cache for Local: the local avatar last seen and its inventory component.
        /// </summary>
        static PlayerAvatar s_LocalAvatar;
        static PlayerInventory s_LocalInventory;
        /// <summary>
        /// Fallback tuning, used by ServerSettings when interactionConfig is not assigned.
        /// </summary>
        static readonly InteractionSettings s_DefaultSettings = new InteractionSettings();

        /// <summary>Count of spawned server-side instances driving the intent registration.</summary>
        static int s_ServerCount;

        /// <summary>
        /// Counters shared by all instances. s_StatsFrame keeps ServerTickStatistics to one run per
        /// frame even though each instance's LateUpdate calls it, and an s_StatsStart of -1 means
        /// no period has started yet.
        /// </summary>
        static InventoryStatistics s_Stats;
        static double s_StatsStart = -1d;
        static int s_StatsFrame = -1;

        const string LogCategory = "Inventory";
        const string LootLogCategory = "Loot";

        /// <summary>Rate limit for the open rejection log.</summary>
        const double OpenRejectLogIntervalSeconds = 1.0;

        /// <summary>Rate limit for the unexpected transaction rejection logs.</summary>
        const double TxRejectLogIntervalSeconds = 1.0;

        /// <summary>Rate limit for the craft rejection log.</summary>
        const double CraftRejectLogIntervalSeconds = 1.0;

        /// <summary>Time of the last view close; a container action shortly after it is rejected without a violation.</summary>
        double m_LastViewClosedAt = double.NegativeInfinity;

        /// <summary>Rate limits; suppressed take/put counts are folded into the next line's suppressed=.</summary>
        double m_NextOpenRejectLog = double.NegativeInfinity;
        /// <summary>
        /// Separate rate-limit times and suppressed counters for take and put rejections, used by
        /// ServerLogTxRejected.
        /// </summary>
        double m_NextTakeRejectLog = double.NegativeInfinity;
        double m_NextPutRejectLog = double.NegativeInfinity;
        int m_SuppressedTakeRejects;
        int m_SuppressedPutRejects;

        /// <summary>
        /// Reference to the viewed container's NetworkObject, kept so that a close can still name
        /// the container after ServerViewing is cleared.
        /// </summary>
        NetworkObjectReference m_ViewingRef;
        /// <summary>
        /// NetworkObjectId of the container the client mirror shows; slot deltas and closes for any
        /// other id are ignored.
        /// </summary>
        ulong m_ClientViewObjectId;

        /// <summary>
        /// Length of a statistics period; ServerTickStatistics logs and resets the counters once a
        /// period has elapsed.
        /// </summary>
        const double StatsPeriodSeconds = 30.0;

        /// <summary>Owner-mirrored inventory slots.</summary>
        public readonly NetworkInventorySlots Slots = new NetworkInventorySlots();

        /// <summary>Selected hotbar index, written by the server.</summary>
        public readonly NetworkVariable<byte> SelectedHotbar = new NetworkVariable<byte>(0,
            NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);

        /// <summary>Authoritative owner recipe currently progressing.</summary>
        public readonly NetworkVariable<ushort> ActiveCraftRecipe = new NetworkVariable<ushort>(0,
            NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);

        /// <summary>Progress sampled from the same clock domain used for completion checks.</summary>
        public readonly NetworkVariable<double> CraftEndsAt = new NetworkVariable<double>(0.0,
            NetworkVariableReadPermission.Owner, NetworkVariableWritePermission.Server);

        /// <summary>Catalogue of loaded recipes for UI reads.</summary>
        public RecipeDatabase Recipes => recipeDatabase;

        /// <summary>Owner-visible crafting progress/reservation state.</summary>
        public bool IsCrafting => ActiveCraftRecipe.Value != 0;

        /// <summary>
        /// Station the active craft started at; ServerTickCrafting checks it again every tick and
        /// completes the craft against its type.
        /// </summary>
        CraftingStation m_ServerCraftStation;
        /// <summary>
        /// Craft reject log throttle: a repeat of the last logged reason within the interval is
        /// counted, not logged.
        /// </summary>
        double m_NextCraftRejectLog = double.NegativeInfinity;
        int m_SuppressedCraftRejects;
        InteractionReject m_LastLoggedCraftReject;

        /// <summary>Whether using the held item slows movement (server: held item; owner: mirrored hotbar slot).</summary>
        public bool UseSlowsMovement
        {
            // The server uses its own held item. The owner rebuilds it from the mirrored
            // SelectedHotbar and that slot's stack. Every other peer reports false.
            get
            {
                if (!IsSpawned)
                    return false;

                ushort itemId;
                if (IsServer)
                    itemId = ServerHeldItemId;
                else if (IsOwner)
                {
                    // An index outside the hotbar reads as an empty stack, which gives item id 0.
                    int index = SelectedHotbar.Value;
                    ItemStack stack = InventoryLayout.IsHotbar(index) ? Slots[index] : ItemStack.Empty;
                    itemId = stack.IsEmpty ? (ushort)0 : stack.itemId;
                }
                else
                    return false;

                // The cache is refreshed only when the id changes; for example, holding item 7
                // across many frames calls UseSlowsFor once. An id of 0 always gives false.
                if (itemId != m_UseSlowsItemId)
                {
                    m_UseSlowsItemId = itemId;
                    m_UseSlowsCached = UseSlowsFor(itemDatabase, itemId);
                }
                return itemId != 0 && m_UseSlowsCached;
            }
        }

        /// <summary>Server consume by item id from anywhere in the inventory. Ledger Destroyed.</summary>
        public bool ServerTryConsumeItem(string itemId, int amount, LedgerSource source)
        {
            // Fails without a commit or a ledger entry when this is not the server, there is no
            // model, or the lookup or removal fails.
            if (!IsServer || ServerModel == null ||
                !TryRemoveById(ServerModel, itemDatabase, itemId, amount, out ushort networkId))
                return false;
            // The ledger records the network id that the catalogue lookup produced, not the string
            // id.
            ServerLedger?.Destroyed(networkId, amount, source);
            ServerCommit();
            return true;
        }

        /// <summary>
        /// Resolves the string id through the catalogue, then removes the amount from anywhere in
        /// the model. networkId stays 0 when a null argument, a non-positive amount or an unknown
        /// id stops it early.
        /// </summary>
        internal static bool TryRemoveById(Inventory model, ItemDatabase catalog, string itemId, int amount, out ushort networkId)
        {
            networkId = 0;
            if (model == null || catalog == null || amount <= 0 ||
                !catalog.TryGetById(itemId, out ItemDefinition _, out networkId))
                return false;
            return model.RemoveItem(networkId, amount);
        }

        /// <summary>
        /// A null catalogue or item id 0 gives false; otherwise the item's use action decides
        /// whether using it slows movement.
        /// </summary>
        internal static bool UseSlowsFor(ItemDatabase catalog, ushort itemId)
        {
            if (catalog == null || itemId == 0)
                return false;
            return UseRules.SlowsMovement(UseRules.ActionFor(catalog.Get(itemId)));
        }

        #region Containers

        /// <summary>Owner-side mirror of the open container (null when none is open).</summary>
        public ClientContainerView ClientContainer { get; private set; }

        /// <summary>Fires when the mirrored container view opens, changes or closes (null).</summary>
        public event Action<ClientContainerView> ContainerViewChanged;

        /// <summary>Server: raised after a container was opened or re-opened by a player.</summary>
        public static event Action<PlayerInventory, LootContainer> ServerContainerOpened;

        internal LootContainer ServerViewing { get; private set; }

        /// <summary>
        /// On success, reports the container's index and its contents generation; a null container
        /// or missing contents gives -1 and 0.
        /// </summary>
        public static bool ServerTryGetContainerFill(LootContainer c, out int containerIndex, out ushort generation)
        {
            if (c == null || c.Contents == null)
            {
                containerIndex = -1;
                generation = 0;
                return false;
            }
            containerIndex = c.ContainerIndex;
            generation = c.Contents.Generation;
            return true;
        }

        /// <summary>
        /// Closes the current view and tells the owner or observer; a call with no open view does
        /// nothing.
        /// </summary>
        public void ServerCloseContainer(ContainerCloseReason reason)
        {
            ServerCloseView(reason, deliver: true);
        }

        /// <summary>
        /// An Open call that fails the gate is logged with a NaN distance, which the log prints as
        /// "-".
        /// </summary>
        public InteractionReject ServerExecuteOpen(LootContainer c)
        {
            InteractionReject gate = ServerPrecheck(InventoryAction.Open, world: true);
            if (gate != InteractionReject.None) { ServerLogOpenRejected(gate, c, float.NaN); return gate; }
            return ServerOpen(c);
        }

        /// <summary>
        /// Checks run in this order: match and alive gate, an open view, slot bounds, then
        /// generation and keep-open reach, and only then the transaction. tSlot may be AutoSlot.
        /// </summary>
        public InteractionReject ServerExecuteTake(int cSlot, int tSlot, ushort expectItemId, ushort generation)
        {
            InteractionReject gate = ServerPrecheck(InventoryAction.Take, world: true);
            if (gate != InteractionReject.None) return gate;
            if (!ServerTryGetView(out LootContainer c)) return ServerNotViewing(InventoryAction.Take);

            ContainerContents contents = c.Contents;
            // cSlot must index the contents, and tSlot must be AutoSlot or a valid layout slot.
            // RequestTake makes the same checks before sending, so out-of-range values are
            // recorded as a Malformed violation.
            if (cSlot < 0 || cSlot >= contents.SlotCount || tSlot != AutoSlot && !InventoryLayout.IsValid(tSlot))
            {
                ServerLogTxRejected("take", "Malformed", c, cSlot);
                return ServerViolation(InventoryAction.Take, InteractionReject.Malformed, LootViolation.Malformed);
            }
            InteractionReject view = ServerCheckView(InventoryAction.Take, "take", c, cSlot, generation);
            if (view != InteractionReject.None) return view;

            // The capture records every container slot the transaction touches. The finally block
            // unsubscribes even if Take throws, so the handler never stays attached to the
            // contents.
            BeginTxCapture(contents);
            ContainerTxResult result;
            int moved;
            try
            {
                result = ContainerTransactions.Take(contents, cSlot, expectItemId, generation, ServerModel, tSlot, out moved);
            }
            finally
            {
                EndTxCapture(contents);
            }
            // Partial counts as success because some items did move; every other result is logged
            // and mapped to a reject code.
            if (result != ContainerTxResult.Ok && result != ContainerTxResult.Partial)
            {
                ServerLogTxRejected("take", result.ToString(), c, cSlot);
                return ServerReject(InventoryAction.Take, MapTxResult(result));
            }
            GqLog.Info(LootLogCategory, string.Format(CultureInfo.InvariantCulture,
                "Container take ok kind={0} index={1} gen={2} slot={3} item={4} moved={5} left={6} name={7}",
                c.Kind, c.ContainerIndex, contents.Generation, cSlot, expectItemId, moved,
                contents.Get(cSlot).count, AvatarName));
            // Viewers get the changed container slots, then ServerCommit publishes the player's
            // own slot revision.
            ServerBroadcastTx(c);
            ServerCommit();
            return InteractionReject.None;
        }

        public InteractionReject ServerExecutePut(int iSlot, int cSlot, ushort expectItemId, ushort generation)
            => ServerPut(InventoryAction.Put, iSlot, cSlot, expectItemId, generation);

        /// <summary>
        /// Open checks, in order: a live container, reach from the eye to the closest point, line
        /// of sight, and then whether this is a re-open or a switch from another container.
        /// </summary>
        InteractionReject ServerOpen(LootContainer c)
        {
            if (c == null || !c.IsSpawned || c.Contents == null)
            {
                ServerLogOpenRejected(InteractionReject.Stale, c, float.NaN);
                return ServerReject(InventoryAction.Open, InteractionReject.Stale);
            }

            InteractionSettings s = ServerSettings;
            Vector3 eye = InteractionValidator.EyeOf(Avatar, s);
            // Reach is measured to the point on the container closest to the eye, not to its
            // centre.
            Vector3 point = c.ClosestPoint(eye);
            ReachVerdict reach = InteractionValidator.CheckReach(
                Avatar, point, s.interactRange, s,
                ServerSuppressImpossible(s), out float dist);
            if (reach != ReachVerdict.InRange)
            {
                ServerLogOpenRejected(InteractionReject.OutOfRange, c, dist);
                // Both verdicts reject with OutOfRange, but only an Impossible verdict is recorded
                // as ImpossibleReach, together with the distance.
                LootViolation violation = reach == ReachVerdict.Impossible
                    ? LootViolation.ImpossibleReach
                    : LootViolation.OutOfRange;
                return ServerViolation(InventoryAction.Open, InteractionReject.OutOfRange, violation, DistContext(dist));
            }
            // Line of sight passes if either the closest point or the container's interaction
            // point can be seen.
            if (!InteractionValidator.HasLineOfSight(eye, point, c.transform) &&
                !InteractionValidator.HasLineOfSight(eye, c.InteractionPoint, c.transform))
            {
                ServerLogOpenRejected(InteractionReject.NoLineOfSight, c, dist);
                return ServerViolation(InventoryAction.Open, InteractionReject.NoLineOfSight, LootViolation.NoLineOfSight);
            }

            // Re-opening the container already viewed resends a full snapshot and raises the event
            // again instead of registering the viewer a second time.
            if (ReferenceEquals(ServerViewing, c))
            {
                ServerSendSnapshot(c);
                ServerLogOpenOk(c);
                ServerRaiseContainerOpened(c);
                return InteractionReject.None;
            }
            // Only one container can be viewed at a time; the previous one is closed with
            // OpenedOther before the new one is registered.
            if (!ReferenceEquals(ServerViewing, null))
                ServerCloseContainer(ContainerCloseReason.OpenedOther);

            ServerViewing = c;
            m_ViewingRef = new NetworkObjectReference(c.NetworkObject);
            // ServerViewing is set before ServerAddViewer runs. If the container refuses the
            // viewer, both fields revert and the open fails as Stale, so no half-open view
            // remains.
            if (!c.ServerAddViewer(this))
            {
                ServerViewing = null;
                m_ViewingRef = default;
                ServerLogOpenRejected(InteractionReject.Stale, c, dist);
                return ServerReject(InventoryAction.Open, InteractionReject.Stale);
            }
            ServerLogOpenOk(c);
            ServerRaiseContainerOpened(c);
            return InteractionReject.None;
        }

        /// <summary>
        /// Shared by Put and by the container QuickMove intent, which passes AutoSlot as cSlot;
        /// action decides the feedback action and the statistics counter.
        /// </summary>
        InteractionReject ServerPut(InventoryAction action, int iSlot, int cSlot, ushort expectItemId, ushort generation)
        {
            InteractionReject gate = ServerPrecheck(action, world: true);
            if (gate != InteractionReject.None) return gate;
            if (!ServerTryGetView(out LootContainer c)) return ServerNotViewing(action);

            ContainerContents contents = c.Contents;
            // iSlot must be a valid layout slot, and cSlot must be AutoSlot or inside the
            // contents; anything else is a Malformed violation.
            if (!InventoryLayout.IsValid(iSlot) || cSlot != AutoSlot && (cSlot < 0 || cSlot >= contents.SlotCount))
            {
                ServerLogTxRejected("put", "Malformed", c, cSlot);
                return ServerViolation(action, InteractionReject.Malformed, LootViolation.Malformed);
            }
            InteractionReject view = ServerCheckView(action, "put", c, cSlot, generation);
            if (view != InteractionReject.None) return view;

            BeginTxCapture(contents);
            ContainerTxResult result;
            int moved;
            try
            {
                // The container's AcceptsPut and the model's catalogue go to the transaction, so
                // the container can refuse puts it does not allow.
                result = ContainerTransactions.Put(contents, cSlot, generation, c.AcceptsPut,
                    ServerModel.Catalog, ServerModel, iSlot, expectItemId, out moved);
            }
            finally
            {
                EndTxCapture(contents);
            }
            if (result != ContainerTxResult.Ok && result != ContainerTxResult.Partial)
            {
                ServerLogTxRejected("put", result.ToString(), c, cSlot);
                return ServerReject(action, MapTxResult(result));
            }
            GqLog.Info(LootLogCategory, string.Format(CultureInfo.InvariantCulture,
                "Container put ok kind={0} index={1} gen={2} slot={3} item={4} moved={5} left={6} name={7}",
                c.Kind, c.ContainerIndex, contents.Generation, SlotText(cSlot), expectItemId, moved,
                ServerModel.Get(iSlot).count, AvatarName));
            // A QuickMove into a container counts under Quick, like an inventory quick move; a
            // plain put adds no counter.
            if (action == InventoryAction.QuickMove)
                s_Stats.Quick++;
            ServerBroadcastTx(c);
            ServerCommit();
            return InteractionReject.None;
        }

        /// <summary>Generation and keep-open reach checks shared by take and put.</summary>
        InteractionReject ServerCheckView(InventoryAction action, string verb, LootContainer c, int cSlot, ushort generation)
        {
            // The client's generation is compared first: a newer one is a FutureGeneration
            // violation, and an older one is a plain Stale reject. For example, a client at
            // generation 4 against a container at 6 is rejected, and a fresh snapshot is sent if
            // ServerTryMarkStaleResend allows it. Only an equal generation goes on to the reach
            // check.
            ushort current = c.Contents.Generation;
            if (generation > current)
            {
                ServerLogTxRejected(verb, "FutureGeneration", c, cSlot);
                return ServerViolation(action, InteractionReject.Stale, LootViolation.FutureGeneration);
            }
            if (generation < current)
            {
                if (c.ServerTryMarkStaleResend(this, generation))
                    ServerSendSnapshot(c);
                ServerLogTxRejected(verb, "Stale", c, cSlot);
                return ServerReject(action, InteractionReject.Stale);
            }

            InteractionSettings s = ServerSettings;
            Vector3 eye = InteractionValidator.EyeOf(Avatar, s);
            // A transaction on an open container uses keepOpenRange, not the interactRange used to
            // open it. Only an Impossible verdict counts as a violation; OutOfRange is a plain reject.
            ReachVerdict reach = InteractionValidator.CheckReach(
                Avatar, c.ClosestPoint(eye), s.keepOpenRange, s,
                ServerSuppressImpossible(s), out float dist);
            if (reach == ReachVerdict.InRange)
                return InteractionReject.None;

            ServerLogTxRejected(verb, "OutOfRange", c, cSlot);
            if (reach != ReachVerdict.Impossible)
                return ServerReject(action, InteractionReject.OutOfRange);
            return ServerViolation(action, InteractionReject.OutOfRange, LootViolation.ImpossibleReach, DistContext(dist));
        }

        /// <summary>
        /// A null reference means no view. A reference that is not null but compares equal to null
        /// is a destroyed Unity object; like a despawned container or one with no contents, it
        /// closes the view with ContainerDespawned and returns false.
        /// </summary>
        bool ServerTryGetView(out LootContainer c)
        {
            c = ServerViewing;
            if (ReferenceEquals(c, null))
                return false;
            if (c == null || !c.IsSpawned || c.Contents == null)
            {
                ServerCloseContainer(ContainerCloseReason.ContainerDespawned);
                c = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A container action soon after a close is a plain reject. For example, with a 0.5 s grace
        /// and a close at t=10, a put at t=10.3 is only rejected, while one at t=11 is also
        /// recorded as a NotViewing violation.
        /// </summary>
        InteractionReject ServerNotViewing(InventoryAction action)
        {
            if (Now - m_LastViewClosedAt < ServerSettings.notViewingGraceSeconds)
                return ServerReject(action, InteractionReject.NotViewing);
            return ServerViolation(action, InteractionReject.NotViewing, LootViolation.NotViewing);
        }

        /// <summary>
        /// Both view fields are cleared before ServerRemoveViewer runs, and the close time is
        /// stamped for the not-viewing grace. deliver is false on disconnect and ownership loss,
        /// when no message is sent.
        /// </summary>
        void ServerCloseView(ContainerCloseReason reason, bool deliver)
        {
            if (!IsServer || ReferenceEquals(ServerViewing, null))
                return;

            LootContainer c = ServerViewing;
            NetworkObjectReference reference = m_ViewingRef;
            ServerViewing = null;
            m_ViewingRef = default;
            m_LastViewClosedAt = Now;
            if (c != null)
                c.ServerRemoveViewer(this, reason);
            if (deliver)
                DeliverClosed(reference, reason);
        }

        /// <summary>
        /// Copies the whole contents into a new array, so the snapshot does not share storage with
        /// the live container.
        /// </summary>
        void ServerSendSnapshot(LootContainer c)
        {
            ContainerContents contents = c.Contents;
            ItemStack[] slots = new ItemStack[contents.SlotCount];
            contents.CopyTo(slots);
            ContainerViewSnapshot snapshot = new ContainerViewSnapshot
            {
                Container = new NetworkObjectReference(c.NetworkObject),
                Kind = c.Kind,
                Generation = contents.Generation,
                Tier = TierByte(c),
                SlotCount = (byte)slots.Length,
                Slots = slots
            };
            Deliver(in snapshot);
        }

        /// <summary>
        /// Clears any earlier captured slots and creates the delegate lazily, then subscribes it
        /// for the length of one transaction.
        /// </summary>
        void BeginTxCapture(ContainerContents contents)
        {
            m_TxSlots.Clear();
            m_TxSlotChanged = m_TxSlotChanged ?? OnTxSlotChanged;
            contents.SlotChanged += m_TxSlotChanged;
        }

        void EndTxCapture(ContainerContents contents)
        {
            contents.SlotChanged -= m_TxSlotChanged;
        }

        void OnTxSlotChanged(int slot)
        {
            m_TxSlots.Add(slot);
        }

        /// <summary>Broadcasts the slots touched by the last transaction to every viewer of the container.</summary>
        void ServerBroadcastTx(LootContainer c)
        {
            // At most 32 slots are broadcast. They are copied to a stack buffer and the list is
            // cleared before any broadcast call runs.
            int count = Math.Min(m_TxSlots.Count, 32);
            Span<int> slots = stackalloc int[32];
            for (int i = 0; i < count; i++)
                slots[i] = m_TxSlots[i];
            m_TxSlots.Clear();
            for (int i = 0; i < count; i++)
                c.ServerBroadcastSlot(slots[i]);
        }

        /// <summary>
        /// Each subscriber is invoked on its own inside a try, so one that throws is logged and
        /// does not stop the rest.
        /// </summary>
        void ServerRaiseContainerOpened(LootContainer c)
        {
            Action<PlayerInventory, LootContainer> handlers = ServerContainerOpened;
            if (handlers == null)
                return;
            Delegate[] list = handlers.GetInvocationList();
            for (int i = 0; i < list.Length; i++)
            {
                try { ((Action<PlayerInventory, LootContainer>)list[i]).Invoke(this, c); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// Runs at SubsystemRegistration, at the start of play, so handlers from an earlier session
        /// do not stay attached to the static event.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetContainerStatics()
        {
            ServerContainerOpened = null;
        }

        void ServerLogOpenOk(LootContainer c)
        {
            GqLog.Info(LootLogCategory, string.Format(CultureInfo.InvariantCulture,
                "Container open ok kind={0} index={1} tier={2} gen={3} name={4}",
                c.Kind, c.ContainerIndex, TierByte(c), c.Contents.Generation, AvatarName));
        }

        /// <summary>
        /// At most one open-rejection line per second; unlike take and put rejections, lines
        /// dropped here are not counted.
        /// </summary>
        void ServerLogOpenRejected(InteractionReject reason, LootContainer c, float dist)
        {
            double now = Now;
            if (now < m_NextOpenRejectLog)
                return;
            m_NextOpenRejectLog = now + OpenRejectLogIntervalSeconds;
            // Logs index -1 when the container or its contents are missing, since ContainerIndex
            // is read only when both exist.
            int index = c != null && c.Contents != null ? c.ContainerIndex : -1;
            GqLog.Info(LootLogCategory, string.Format(CultureInfo.InvariantCulture,
                "Container open rejected reason={0} index={1} dist={2} name={3}",
                reason, index, FormatDistance(dist), AvatarName));
        }

        /// <summary>
        /// Take and put each have their own one-second window. Rejections inside a window are
        /// counted, and the next logged line of that verb reports them; for example, three
        /// suppressed takes give "suppressed=3".
        /// </summary>
        void ServerLogTxRejected(string verb, string reason, LootContainer c, int cSlot)
        {
            bool take = verb == "take";
            double now = Now;
            if (now < (take ? m_NextTakeRejectLog : m_NextPutRejectLog))
            {
                if (take) m_SuppressedTakeRejects++;
                else m_SuppressedPutRejects++;
                return;
            }

            int suppressed;
            if (take)
            {
                m_NextTakeRejectLog = now + TxRejectLogIntervalSeconds;
                suppressed = m_SuppressedTakeRejects;
                m_SuppressedTakeRejects = 0;
            }
            else
            {
                m_NextPutRejectLog = now + TxRejectLogIntervalSeconds;
                suppressed = m_SuppressedPutRejects;
                m_SuppressedPutRejects = 0;
            }
            string line = string.Format(CultureInfo.InvariantCulture,
                "Container {0} rejected reason={1} index={2} slot={3} name={4}",
                verb, reason, c.ContainerIndex, SlotText(cSlot), AvatarName);
            GqLog.Info(LootLogCategory, suppressed > 0
                ? line + " suppressed=" + suppressed.ToString(CultureInfo.InvariantCulture)
                : line);
        }

        /// <summary>
        /// AutoSlot is logged as "auto"; any other slot prints as its number.
        /// </summary>
        static string SlotText(int slot) =>
            slot != AutoSlot ? slot.ToString(CultureInfo.InvariantCulture) : "auto";

        /// <summary>
        /// Only chests have a tier; every other container kind reports 0.
        /// </summary>
        static byte TierByte(LootContainer c) =>
            c is LootChest chest ? (byte)chest.Tier : (byte)0;

        /// <summary>
        /// Converts a transaction result into the reject code sent as feedback: Empty becomes Stale
        /// and InvalidSlot becomes Malformed, and any result not listed becomes Malformed as well.
        /// </summary>
        static InteractionReject MapTxResult(ContainerTxResult result)
        {
            switch (result)
            {
                case ContainerTxResult.Ok:
                case ContainerTxResult.Partial:
                    return InteractionReject.None;
                case ContainerTxResult.Stale:
                    return InteractionReject.Stale;
                case ContainerTxResult.InventoryFull:
                    return InteractionReject.InventoryFull;
                case ContainerTxResult.ContainerFull:
                    return InteractionReject.ContainerFull;
                case ContainerTxResult.PutNotAllowed:
                    return InteractionReject.PutNotAllowed;
                case ContainerTxResult.InvalidSlot:
                    return InteractionReject.Malformed;
                case ContainerTxResult.Empty:
                    return InteractionReject.Stale;
                default:
                    return InteractionReject.Malformed;
            }
        }

        /// <summary>
        /// A snapshot is dropped if it is malformed, its slot array length does not equal
        /// SlotCount, its kind or tier is outside the known range, or its container cannot be
        /// resolved. A valid one replaces the whole view with normalized stacks.
        /// </summary>
        void ClientApplySnapshot(in ContainerViewSnapshot s)
        {
            if (s.Malformed || s.Slots == null || s.Slots.Length != s.SlotCount || (byte)s.Kind > (byte)ContainerKind.Bag || s.Tier > (byte)ChestTier.Tier3)
                return;

            NetworkObjectReference reference = s.Container;
            if (!reference.TryGet(out NetworkObject no) || no == null ||
                !no.TryGetComponent(out LootContainer container))
                return;

            ItemStack[] slots = new ItemStack[s.SlotCount];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = s.Slots[i].Normalized;

            ClientContainerView view = new ClientContainerView
            {
                Container = container,
                Kind = s.Kind,
                Tier = (ChestTier)s.Tier,
                Generation = s.Generation,
                Slots = slots
            };
            ClientContainer = view;
            // Remembers the object id, so ClientApplySlot and ClientApplyClosed can ignore
            // messages about other containers.
            m_ClientViewObjectId = no.NetworkObjectId;
            ContainerViewChanged?.Invoke(view);
        }

        /// <summary>
        /// A delta is applied only when a view is open for the same container, the generations
        /// match, and the slot is within the view; anything else is ignored.
        /// </summary>
        void ClientApplySlot(in ContainerSlotDelta d)
        {
            ClientContainerView view = ClientContainer;
            if (view == null || d.Container.NetworkObjectId != m_ClientViewObjectId ||
                d.Generation != view.Generation || d.Slot >= view.Slots.Length)
                return;

            view.Slots[d.Slot] = d.Stack.Normalized;
            ContainerViewChanged?.Invoke(view);
        }

        /// <summary>
        /// A close for a container other than the one viewed is ignored.
        /// </summary>
        void ClientApplyClosed(NetworkObjectReference c)
        {
            if (ClientContainer == null || c.NetworkObjectId != m_ClientViewObjectId)
                return;
            ClientCloseView();
        }

        /// <summary>
        /// Safe to call with no view open; listeners get null when the view closes.
        /// </summary>
        void ClientCloseView()
        {
            if (ClientContainer == null)
                return;
            ClientContainer = null;
            m_ClientViewObjectId = 0;
            ContainerViewChanged?.Invoke(null);
        }

        #endregion

        /// <summary>Server: start a validated owner crafting request.</summary>
        public InteractionReject ServerExecuteCraft(ushort recipeId, CraftingStation station)
        {
            // The match and alive gate runs first; ServerStartCraft does the recipe and station
            // checks.
            InteractionReject gate = ServerPrecheck(InventoryAction.Craft, world: true);
            return gate == InteractionReject.None ? ServerStartCraft(recipeId, station) : gate;
        }

        /// <summary>
        /// Start order: one craft at a time, a known recipe, a valid station context, and whether
        /// the model can craft. Only after all of these are the active recipe and end time set.
        /// </summary>
        InteractionReject ServerStartCraft(ushort recipeId, CraftingStation station)
        {
            if (IsCrafting)
                return ServerCraftReject(InteractionReject.AlreadyCrafting);

            RecipeDefinition recipe = recipeDatabase != null ? recipeDatabase.Get(recipeId) : null;
            if (recipe == null)
                return ServerCraftReject(InteractionReject.Stale);

            // CraftCheck.Intent means failures here can record violations, unlike the later
            // per-tick checks.
            InteractionReject station_gate = ServerValidateCraftContext(recipe, station, CraftCheck.Intent);
            if (station_gate != InteractionReject.None)
                return station_gate;

            CraftingStationType type = station != null ? station.StationType : CraftingStationType.None;
            // CanCraft checks the model without changing it; ingredients are consumed by TryCraft
            // when the craft completes.
            if (!CraftingRules.CanCraft(ServerModel, recipe, itemDatabase, type, out string reason))
                return ServerCraftReject(MapCraftReason(reason));

            double now = ServerClock;
            m_ServerCraftStation = station;
            ActiveCraftRecipe.Value = recipeId;
            // Negative durations are clamped to 0; for example, now=100.0 with craftSeconds=3
            // gives an end of 103.0. The immediate tick lets a zero-length recipe finish within
            // this call.
            CraftEndsAt.Value = now + Math.Max(0f, recipe.craftSeconds);
            GqLog.Info(LogCategory,
                $"Craft started recipe={recipe.id} station={type} " +
                $"ends={CraftEndsAt.Value.ToString("F3", CultureInfo.InvariantCulture)} name={AvatarName}");
            ServerTickCrafting();
            return InteractionReject.None;
        }

        /// <summary>
        /// Runs from LateUpdate and once right after a start. It checks the recipe and context
        /// again every time, waits for the end time, then crafts.
        /// </summary>
        void ServerTickCrafting()
        {
            if (!IsServer || ActiveCraftRecipe.Value == 0)
                return;

            RecipeDefinition recipe = recipeDatabase != null
                ? recipeDatabase.Get(ActiveCraftRecipe.Value)
                : null;
            if (recipe == null)
            {
                ServerAbortCraft(InteractionReject.Stale);
                return;
            }
            // A context failure during a tick records no violation, since Tick checks do not
            // record, and it ends the craft by clearing it.
            if (ServerValidateCraftContext(recipe, m_ServerCraftStation, CraftCheck.Tick) != InteractionReject.None)
            {
                ServerClearCraft();
                return;
            }

            // A one-microsecond tolerance: with an end of 103.0, a clock reading of 102.9999995
            // already completes the craft.
            if (ServerClock + 0.000001d < CraftEndsAt.Value)
                return;

            CraftingStationType type = m_ServerCraftStation != null
                ? m_ServerCraftStation.StationType
                : CraftingStationType.None;
            // If ingredients or space are gone at completion, the craft is aborted with the mapped
            // reason.
            if (!CraftingRules.TryCraft(ServerModel, recipe, itemDatabase, type, out string reason))
            {
                ServerAbortCraft(MapCraftReason(reason));
                return;
            }

            // Ledger entries are written only after TryCraft has succeeded.
            RecordCraftLedger(recipe);
            s_Stats.Crafts++;
            GqLog.Info(LogCategory, $"Craft ok recipe={recipe.id} name={AvatarName}");
            ServerClearCraft();
        }

        InteractionReject ServerValidateCraftContext(
            RecipeDefinition recipe, CraftingStation station, CraftCheck check)
        {
            InteractionReject gate = ServerPrecheck(
                InventoryAction.Craft, world: true, recordViolation: RecordsViolation(check));
            if (gate != InteractionReject.None)
                return gate;

            // A recipe that needs no station must be started without one; sending a station counts
            // as WrongStation. RequestCraft sends station id 0 for these recipes.
            if (recipe.station == CraftingStationType.None)
            {
                return station == null
                    ? InteractionReject.None
                    : ServerCraftReject(InteractionReject.WrongStation);
            }
            // A recipe that needs a station requires a spawned station of exactly that type.
            if (station == null || !station.IsSpawned ||
                station.StationType != recipe.station)
                return ServerCraftReject(InteractionReject.WrongStation);

            InteractionSettings settings = ServerSettings;
            Vector3 eye = InteractionValidator.EyeOf(Avatar, settings);
            Vector3 point = station.ClosestPoint(eye);
            ReachVerdict reach = InteractionValidator.CheckReach(
                Avatar, point, settings.interactRange,
                settings, ServerSuppressImpossible(settings), out float dist);
            // Line of sight is only tested when reach is InRange.
            bool lineOfSight = reach == ReachVerdict.InRange &&
                InteractionValidator.HasLineOfSight(eye, point, station.transform);
            // Turns the reach verdict and the line-of-sight result into a reject code, a violation
            // kind, and whether the violation is recorded for this check.
            InteractionReject rejection = ClassifyCraftReach(
                reach, lineOfSight, check, out LootViolation violation,
                out bool recorded);
            if (rejection == InteractionReject.None)
                return InteractionReject.None;
            // Recorded violations carry the distance only for ImpossibleReach; others go through
            // ServerCraftReject with throttled logging and no violation.
            if (recorded)
            {
                return ServerViolation(
                    InventoryAction.Craft, rejection, violation,
                    violation == LootViolation.ImpossibleReach ? DistContext(dist) : null);
            }
            return ServerCraftReject(rejection);
        }

        /// <summary>Only fresh owner intents add trust strikes; progress checks stay silent.</summary>
        internal static bool RecordsViolation(CraftCheck check) =>
            check == CraftCheck.Intent;

        /// <summary>
        /// Outcomes: OutOfRange gives OutOfRange, not recorded; Impossible gives OutOfRange with
        /// ImpossibleReach; in range with line of sight gives None; in range without it gives
        /// NoLineOfSight. The last two cases are recorded only for Intent checks, and recorded is
        /// false whenever the default violation value is returned.
        /// </summary>
        internal static InteractionReject ClassifyCraftReach(
            ReachVerdict reach, bool lineOfSight, CraftCheck check,
            out LootViolation violation, out bool recorded)
        {
            violation = LootViolation.ForeignSender;
            recorded = false;
            // OutOfRange is a silent reject. Impossible reach and missing line of sight are
            // violations, but only for fresh intents.
            if (reach == ReachVerdict.OutOfRange)
                return InteractionReject.OutOfRange;
            if (reach == ReachVerdict.Impossible)
            {
                violation = LootViolation.ImpossibleReach;
                recorded = RecordsViolation(check);
                return InteractionReject.OutOfRange;
            }
            if (lineOfSight)
                return InteractionReject.None;

            violation = LootViolation.NoLineOfSight;
            recorded = RecordsViolation(check);
            return InteractionReject.NoLineOfSight;
        }

        /// <summary>
        /// Logs and sends feedback for the reason, then clears the active craft.
        /// </summary>
        void ServerAbortCraft(InteractionReject reason)
        {
            ServerCraftReject(reason);
            ServerClearCraft();
        }

        /// <summary>
        /// A reason repeated within a second of the last logged one is counted. A different reason,
        /// or the same one after the window, is logged with the count of suppressed lines. Reject
        /// feedback is sent either way.
        /// </summary>
        InteractionReject ServerCraftReject(InteractionReject reason)
        {
            double now = Now;
            if (reason == m_LastLoggedCraftReject && now < m_NextCraftRejectLog)
                m_SuppressedCraftRejects++;
            else
            {
                m_LastLoggedCraftReject = reason;
                m_NextCraftRejectLog = now + CraftRejectLogIntervalSeconds;
                string line = $"Craft rejected reason={reason} name={AvatarName}";
                GqLog.Info(LogCategory, m_SuppressedCraftRejects > 0
                    ? $"{line} suppressed={m_SuppressedCraftRejects.ToString(CultureInfo.InvariantCulture)}"
                    : line);
                m_SuppressedCraftRejects = 0;
            }
            return ServerReject(InventoryAction.Craft, reason);
        }

        /// <summary>
        /// Resets the replicated recipe and end time and drops the station; clients see IsCrafting
        /// become false.
        /// </summary>
        void ServerClearCraft()
        {
            if (!IsServer)
                return;
            ActiveCraftRecipe.Value = 0;
            CraftEndsAt.Value = 0.0;
            m_ServerCraftStation = null;
        }

        /// <summary>
        /// Records one Destroyed entry per ingredient and one Created entry for the output, each
        /// with a count of at least 1; ingredients that are null or not in the catalogue are
        /// skipped.
        /// </summary>
        void RecordCraftLedger(RecipeDefinition recipe)
        {
            ItemLedger ledger = ServerLedger;
            if (ledger == null || recipe == null)
                return;

            for (int i = 0; recipe.inputs != null && i < recipe.inputs.Count; i++)
            {
                RecipeIngredient ingredient = recipe.inputs[i];
                if (ingredient?.item != null &&
                    itemDatabase.TryGetNetworkId(ingredient.item, out ushort inputId))
                {
                    ledger.Destroyed(inputId,
                        Math.Max(1, ingredient.count), LedgerSource.Crafted);
                }
            }
            if (recipe.output != null &&
                itemDatabase.TryGetNetworkId(recipe.output, out ushort outputId))
            {
                ledger.Created(outputId,
                    Math.Max(1, recipe.outputCount), LedgerSource.Crafted);
            }
        }

        /// <summary>Maps the crafting rules' failure text to a synchronized reject code.</summary>
        internal static InteractionReject MapCraftReason(string reason)
        {
            // Matches the start of the failure text, comparing ordinally. For example, text
            // beginning "Missing" maps to MissingIngredients, empty or null maps to None, and text
            // matching no prefix maps to Stale.
            if (string.IsNullOrEmpty(reason))
                return InteractionReject.None;
            if (reason.StartsWith("Requires", StringComparison.Ordinal))
                return InteractionReject.WrongStation;
            if (reason.StartsWith("Missing", StringComparison.Ordinal))
                return InteractionReject.MissingIngredients;
            if (reason.StartsWith("Not enough inventory", StringComparison.Ordinal))
                return InteractionReject.InventoryFull;
            return InteractionReject.Stale;
        }

        /// <summary>
        /// Network server time when a manager exists, otherwise unscaled time. Crafting uses this
        /// clock, not Now, so that CraftEndsAt and completion checks share one time base.
        /// </summary>
        double ServerClock =>
            NetworkManager != null
                ? NetworkManager.ServerTime.Time
                : Time.unscaledTimeAsDouble;

        /// <summary>
        /// Container and feedback delivery: the observer when one is set, otherwise the owner RPC
        /// when the owner can be reached.
        /// </summary>
        internal void Deliver(in ContainerViewSnapshot s)
        {
            // Each Deliver overload does nothing off the server. A set observer takes the message
            // alone, with any exception logged; otherwise the owner RPC is sent only if
            // CanReachOwner allows.
            if (!IsServer) return;
            IInventoryObserver obs = ServerObserver;
            if (obs != null) { try { obs.OnContainerOpened(in s); } catch (Exception e) { Debug.LogException(e); } return; }
            if (CanReachOwner()) ContainerOpenedRpc(s);
        }

        internal void Deliver(in ContainerSlotDelta d)
        {
            if (!IsServer) return;
            IInventoryObserver obs = ServerObserver;
            if (obs != null) { try { obs.OnContainerSlot(in d); } catch (Exception e) { Debug.LogException(e); } return; }
            if (CanReachOwner()) ContainerSlotRpc(d);
        }

        internal void DeliverClosed(NetworkObjectReference c, ContainerCloseReason r)
        {
            if (!IsServer) return;
            IInventoryObserver obs = ServerObserver;
            if (obs != null) { try { obs.OnContainerClosed(c, r); } catch (Exception e) { Debug.LogException(e); } return; }
            if (CanReachOwner()) ContainerClosedRpc(c, r);
        }

        internal void Deliver(InventoryFeedback f)
        {
            if (!IsServer) return;
            IInventoryObserver obs = ServerObserver;
            if (obs != null) { try { obs.OnFeedback(f); } catch (Exception e) { Debug.LogException(e); } return; }
            if (CanReachOwner()) InventoryFeedbackRpc(f);
        }

        /// <summary>HOST Update tail (after drop/flush). Fanout-only; changes are immediate, polling is throttled.</summary>
        internal void ServerSyncHeldItem()
        {
            // Runs at the end of LateUpdate on the server, and only while spawned, with a model
            // and avatar and a listening NetworkManager.
            if (!IsServer || !IsSpawned || ServerModel == null || Avatar == null) return;
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;

            double now = Now;
            ushort item = ServerHeldItemId;
            // Three triggers: the held item changed, the reachable owner has not had the current
            // item, or the 0.2 s poll is due. With none of them, nothing is sent.
            bool changed = item != m_HeldSent;
            ulong owner = CanReachOwner() ? OwnerClientId : NoClient;
            bool ownerPending = owner != NoClient && (changed || owner != m_HeldOwnerSentTo);
            bool poll = now >= m_NextHeldPoll;
            if (!changed && !ownerPending && !poll) return;

            m_HeldTargets.Clear();
            // The owner is handled apart from the loop below and is recorded as sent-to, so later
            // syncs skip it until the item or the owner changes.
            if (ownerPending) { m_HeldTargets.Add(owner); m_HeldOwnerSentTo = owner; }
            if (changed || poll)
            {
                IReadOnlyList<ulong> clients = nm.ConnectedClientsIds;
                for (int i = 0; i < clients.Count; i++)
                {
                    ulong client = clients[i];
                    // The owner is skipped here because it was added above, whatever its relevance
                    // tier.
                    if (client == OwnerClientId) continue;
                    RelevanceTier tier = AvatarRelevance.TierFor(client, Avatar);
                    bool dueCatchUp = m_HeldFanout.Update(client, tier);
                    // On a change every client not in the Hidden tier gets the item. On a poll, only
                    // those the fanout reports as due a catch-up get it.
                    if (tier != RelevanceTier.Hidden && (changed || dueCatchUp)) m_HeldTargets.Add(client);
                }
                // Polls recur every 0.2 s, and the fanout forgets clients that are no longer
                // connected.
                if (poll) { m_NextHeldPoll = now + 0.2f; m_HeldFanout.Prune(clients); }
            }
            m_HeldSent = item;
            // One target uses a single-client RPC target, several use a group, and an empty list
            // sends nothing while still updating m_HeldSent.
            if (m_HeldTargets.Count == 1) HeldItemRpc(item, RpcTarget.Single(m_HeldTargets[0], RpcTargetUse.Temp));
            else if (m_HeldTargets.Count > 1) HeldItemRpc(item, RpcTarget.Group(m_HeldTargets, RpcTargetUse.Temp));
            m_HeldTargets.Clear();
        }

        /// <summary>
        /// True when the owner can be sent to: spawned, avatar present and connected, and a
        /// non-zero owner id or a host.
        /// </summary>
        bool CanReachOwner()
        {
            // Client id 0 is the server's own id, so an owner id of 0 is reachable only when this
            // process is also a host client.
            if (!IsSpawned || Avatar == null || Avatar.ServerIsDisconnected) return false;
            NetworkManager nm = NetworkManager;
            return nm != null && (OwnerClientId != 0UL || nm.IsHost);
        }

        /// <summary>
        /// Called on server spawn, so held-item and feedback delivery start again from scratch for
        /// the new model.
        /// </summary>
        void ServerResetDelivery()
        {
            m_HeldSent = 0;
            m_HeldOwnerSentTo = NoClient;
            m_NextHeldPoll = double.NegativeInfinity;
            m_HeldFanout.Clear();
            m_FeedbackWindowEnd = double.NegativeInfinity;
            m_FeedbackInWindow = 0;
        }

        /// <summary>Ownership transfer: the next sync resends the held item to the new owner.</summary>
        void ServerResetHeldOwner() { m_HeldOwnerSentTo = NoClient; }

        /// <summary>
        /// The window opens on the first feedback after the previous one ended. For example,
        /// rejects at t=0, 0.1, 0.2, 0.3 and 0.4 deliver the first four and drop the fifth; a
        /// reject at t=1.0 starts a new window.
        /// </summary>
        void ServerSendFeedback(InventoryAction action, InteractionReject reason)
        {
            double now = Now;
            if (now >= m_FeedbackWindowEnd) { m_FeedbackWindowEnd = now + 1d; m_FeedbackInWindow = 0; }
            if (m_FeedbackInWindow >= FeedbackPerSecond) return;
            m_FeedbackInWindow++;
            Deliver(new InventoryFeedback { Action = action, Reason = reason });
        }

        #region RPCs

        [Rpc(SendTo.SpecifiedInParams, InvokePermission = RpcInvokePermission.Server, Delivery = RpcDelivery.Reliable)]
        void HeldItemRpc(ushort itemId, RpcParams rpcParams = default)
        {
            // Only messages from the server's client id 0 are accepted; ids beyond the catalogue's
            // Count and unchanged ids are ignored, so listeners fire only on a real change.
            if (rpcParams.Receive.SenderClientId != 0UL) return;

            if (itemDatabase != null && itemId > itemDatabase.Count) return;

            if (ClientHeldItemId == itemId) return;
            ClientHeldItemId = itemId;
            ClientHeldItemChanged?.Invoke(this);
        }

        #endregion

        /// <summary>Server: validate + execute a gather swing against one node.</summary>
        public InteractionReject ServerExecuteGather(GatherableNode node)
        {
            // The gate runs first; ServerGather then validates the node, reach, tool and capacity.
            InteractionReject gate = ServerPrecheck(InventoryAction.Gather, world: true);
            return gate == InteractionReject.None ? ServerGather(node) : gate;
        }

        InteractionReject ServerGather(GatherableNode node)
        {
            // Checks come in the same order as pickup: a live node with a definition, reach, line
            // of sight, then the node's own evaluation.
            if (node == null || !node.IsSpawned || node.Definition == null)
                return ServerReject(InventoryAction.Gather, InteractionReject.Stale);

            InteractionSettings s = ServerSettings;
            Vector3 eye = InteractionValidator.EyeOf(Avatar, s);
            Vector3 point = node.ClosestPoint(eye);
            ReachVerdict reach = InteractionValidator.CheckReach(
                Avatar, point, s.interactRange, s,
                ServerSuppressImpossible(s), out float dist);
            // Impossible reach is a violation, OutOfRange a plain reject, and missing line of sight a
            // violation again.
            if (reach == ReachVerdict.Impossible)
            {
                return ServerViolation(InventoryAction.Gather, InteractionReject.OutOfRange,
                    LootViolation.ImpossibleReach, DistContext(dist));
            }
            if (reach == ReachVerdict.OutOfRange)
                return ServerReject(InventoryAction.Gather, InteractionReject.OutOfRange);
            if (!InteractionValidator.HasLineOfSight(eye, point, node.transform))
            {
                return ServerViolation(InventoryAction.Gather, InteractionReject.NoLineOfSight,
                    LootViolation.NoLineOfSight);
            }

            // The tool is the server-side held item, looked up in the catalogue.
            ItemDefinition tool = itemDatabase != null ? itemDatabase.Get(ServerHeldItemId) : null;
            double now = NetworkManager != null
                ? NetworkManager.ServerTime.Time
                : Time.unscaledTimeAsDouble;
            // The node is evaluated first, and ServerCommit is called only after CanReceiveAll
            // confirms the evaluated yield fits, so a full inventory is rejected before the node's
            // commit call.
            GatherResult result = node.ServerEvaluate(now, tool);
            if (!result.Accepted)
                return ServerReject(InventoryAction.Gather, MapGatherReject(result.Reject));

            // A node whose output is missing from the catalogue is logged as a content error and
            // rejected as Stale.
            if (!itemDatabase.TryGetNetworkId(node.Definition.output, out ushort itemId))
            {
                GqLog.Error(LogCategory, $"Gather node '{node.Definition.id}' output is not in ItemDatabase.");
                return ServerReject(InventoryAction.Gather, InteractionReject.Stale);
            }
            if (!CanReceiveAll(ServerModel, itemId, result.Yield))
                return ServerReject(InventoryAction.Gather, InteractionReject.InventoryFull);

            GatherResult commit = node.ServerCommit(now, tool);
            if (!commit.Accepted)
                return ServerReject(InventoryAction.Gather, MapGatherReject(commit.Reject));
            // Commit's yield is what is given. Any remainder, meaning the space checked earlier
            // was gone, is logged and reported as InventoryFull.
            if (ServerTryGive(itemId, commit.Yield, LedgerSource.Gathered) != 0)
            {
                GqLog.Error(LogCategory, "Gather transaction lost capacity after validation.");
                return ServerReject(InventoryAction.Gather, InteractionReject.InventoryFull);
            }
            s_Stats.Gathers++;
            GqLog.Info(LogCategory,
                $"Gather ok node={node.Definition.id} item={itemId} n={commit.Yield} " +
                $"remaining={commit.RemainingHits} name={AvatarName}");
            return InteractionReject.None;
        }

        /// <summary>Authoritative pre-commit gate for gathered or crafted output.</summary>
        public static bool CanReceiveAll(Inventory inventory, ushort itemId, int count)
        {
            // Adds to a clone, so the real inventory is never changed; for example, 10 items pass
            // only if the clone stores all 10 with a remainder of 0.
            if (inventory == null || itemId == 0 || count <= 0)
                return false;
            Inventory copy = inventory.Clone();
            return copy.TryAdd(itemId, count) == 0;
        }

        /// <summary>Maps pure gather simulation reject reasons to synchronized reject codes.</summary>
        public static InteractionReject MapGatherReject(GatherReject reject)
        {
            // Direct mapping; reject kinds not listed become Stale.
            switch (reject)
            {
                case GatherReject.None: return InteractionReject.None;
                case GatherReject.WrongTool: return InteractionReject.RequiredTool;
                case GatherReject.Cooldown: return InteractionReject.Cooldown;
                case GatherReject.Depleted: return InteractionReject.Depleted;
                case GatherReject.ToolTooWeak: return InteractionReject.ToolTooWeak;
                default: return InteractionReject.Stale;
            }
        }

        #region Owner intent helpers

        public void RequestMove(int from, int to)
        {
            // Request methods share one pattern: only a spawned owning client sends, local bounds
            // and a non-empty source are checked, the touched slots are marked pending, and the
            // expected item id goes with the intent so the server can spot stale requests.
            if (!CanSendIntents() || !InventoryLayout.IsValid(from) || !InventoryLayout.IsValid(to) || from == to)
                return;
            ItemStack stack = Slots[from];
            if (stack.IsEmpty)
                return;
            ClientMarkPending(from, to);
            InventoryIntent intent = InventoryIntent.Move((byte)from, (byte)to, stack.itemId);
            IntentSender.SendSerializable(IntentChannel.Inventory, ref intent);
        }

        public void RequestSplit(int from, int to, int amount)
        {
            // The amount must fit the wire's ushort; the server checks it against the item's stack
            // limit and the stack count.
            if (!CanSendIntents() || !InventoryLayout.IsValid(from) || !InventoryLayout.IsValid(to) || from == to ||
                amount < 1 || amount > ushort.MaxValue)
                return;
            ItemStack stack = Slots[from];
            if (stack.IsEmpty)
                return;
            ClientMarkPending(from, to);
            InventoryIntent intent = InventoryIntent.Split((byte)from, (byte)to, (ushort)amount, stack.itemId);
            IntentSender.SendSerializable(IntentChannel.Inventory, ref intent);
        }

        public void RequestQuickMove(int slot)
        {
            if (!CanSendIntents() || !InventoryLayout.IsValid(slot))
                return;
            ItemStack stack = Slots[slot];
            if (stack.IsEmpty)
                return;
            // While a container view is open, a quick move is sent as a container transaction
            // stamped with the view's generation; otherwise it stays an inventory quick move.
            ClientMarkPending(slot);
            ClientContainerView view = ClientContainer;
            if (view != null)
            {
                ContainerTxIntent tx = ContainerTxIntent.QuickMove((byte)slot, stack.itemId, view.Generation);
                IntentSender.SendSerializable(IntentChannel.ContainerTx, ref tx);
                return;
            }
            InventoryIntent intent = InventoryIntent.QuickMove((byte)slot, stack.itemId);
            IntentSender.SendSerializable(IntentChannel.Inventory, ref intent);
        }

        public void RequestDrop(int slot, int amount)
        {
            if (!CanSendIntents() || !InventoryLayout.IsValid(slot) || amount < 1)
                return;
            ItemStack stack = Slots[slot];
            if (stack.IsEmpty)
                return;
            ClientMarkPending(slot);
            // The amount is clamped to the mirrored stack count before it is sent.
            DropIntent intent = DropIntent.Drop((byte)slot, (ushort)Math.Min(amount, stack.count), stack.itemId);
            IntentSender.SendSerializable(IntentChannel.Drop, ref intent);
        }

        public void RequestSelectHotbar(int index)
        {
            // Only hotbar indices are sent; the server validates the index again and holds the
            // selection.
            if (!CanSendIntents() || !InventoryLayout.IsHotbar(index))
                return;
            SelectIntent intent = SelectIntent.Select((byte)index);
            IntentSender.SendSerializable(IntentChannel.Select, ref intent);
        }

        public void RequestOpenContainer(LootContainer container)
        {
            // Only a spawned container's id is sent; reach and line of sight are checked on the
            // server.
            if (!CanSendIntents() || container == null || !container.IsSpawned)
                return;
            InteractIntent intent = InteractIntent.Open(container.NetworkObjectId);
            IntentSender.SendSerializable(IntentChannel.Interact, ref intent);
        }

        public void RequestCloseContainer()
        {
            if (!CanSendIntents())
                return;
            InteractIntent intent = InteractIntent.Close();
            IntentSender.SendSerializable(IntentChannel.Interact, ref intent);
        }

        public void RequestTake(int containerSlot, int targetSlot)
        {
            ClientContainerView view = ClientContainer;
            // The uint cast also rejects negative container slots. Take needs an open view.
            if (!CanSendIntents() || view == null || (uint)containerSlot >= (uint)view.Slots.Length ||
                targetSlot != AutoSlot && !InventoryLayout.IsValid(targetSlot))
                return;
            ItemStack stack = view.Slots[containerSlot];
            if (stack.IsEmpty)
                return;
            // With AutoSlot the target is -1, which ClientMarkPending's uint check skips, so an
            // auto take marks no slot as pending.
            ClientMarkPending(targetSlot);
            byte wireTarget = targetSlot == AutoSlot ? WireAutoSlot : (byte)targetSlot;
            ContainerTxIntent intent = ContainerTxIntent.Take((byte)containerSlot, wireTarget, stack.itemId, view.Generation);
            IntentSender.SendSerializable(IntentChannel.ContainerTx, ref intent);
        }

        public void RequestPut(int invSlot, int containerSlot)
        {
            ClientContainerView view = ClientContainer;
            if (!CanSendIntents() || view == null || !InventoryLayout.IsValid(invSlot) ||
                containerSlot != AutoSlot && (uint)containerSlot >= (uint)view.Slots.Length)
                return;
            ItemStack stack = Slots[invSlot];
            if (stack.IsEmpty)
                return;
            ClientMarkPending(invSlot);
            // AutoSlot becomes 255 on the wire, and the server's AutoOr turns it back.
            byte wireContainer = containerSlot == AutoSlot ? WireAutoSlot : (byte)containerSlot;
            ContainerTxIntent intent = ContainerTxIntent.Put((byte)invSlot, wireContainer, stack.itemId, view.Generation);
            IntentSender.SendSerializable(IntentChannel.ContainerTx, ref intent);
        }

        public void RequestPickup(WorldItem item)
        {
            if (!CanSendIntents() || item == null || !item.IsSpawned)
                return;
            InteractIntent intent = InteractIntent.Pickup(item.NetworkObjectId);
            IntentSender.SendSerializable(IntentChannel.Interact, ref intent);
        }

        public void RequestGather(GatherableNode node)
        {
            // Nodes that are not available are not requested at all; the server still evaluates
            // cooldown and depletion.
            if (!CanSendIntents() || node == null || !node.IsSpawned || !node.IsAvailable)
                return;
            InteractIntent intent = InteractIntent.Gather(node.NetworkObjectId);
            IntentSender.SendSerializable(IntentChannel.Interact, ref intent);
        }

        public void RequestCraft(ushort recipeId, CraftingStation station)
        {
            if (!CanSendIntents() || recipeId == 0)
                return;
            RecipeDefinition recipe = recipeDatabase != null ? recipeDatabase.Get(recipeId) : null;
            // A station id is sent only for a known recipe that needs a station and a spawned
            // station; otherwise 0, because the server rejects a station on a stationless recipe.
            ulong stationId = recipe != null && recipe.station != CraftingStationType.None &&
                              station != null && station.IsSpawned
                ? station.NetworkObjectId
                : 0UL;
            CraftIntent intent = CraftIntent.Start(recipeId, stationId);
            IntentSender.SendSerializable(IntentChannel.Craft, ref intent);
        }

        public void RequestCancelCraft()
        {
            // Cancel has no recipe; the server clears any active craft without sending feedback.
            if (!CanSendIntents())
                return;
            CraftIntent intent = CraftIntent.Cancel();
            IntentSender.SendSerializable(IntentChannel.Craft, ref intent);
        }

        /// <summary>Unchecked open intent straight to the wire.</summary>
        public void RequestOpenRaw(ulong networkObjectId)
        {
            // Skips CanSendIntents and every target check, and sends whatever id it is given.
            InteractIntent intent = InteractIntent.Open(networkObjectId);
            IntentSender.SendSerializable(IntentChannel.Interact, ref intent);
        }

        /// <summary>Unchecked move intent straight to the wire.</summary>
        public void RequestMoveRaw(byte from, byte to, ushort expectItemId)
        {
            // Skips CanSendIntents, the bounds checks and the pending mark; the server validates
            // every field.
            InventoryIntent intent = InventoryIntent.Move(from, to, expectItemId);
            IntentSender.SendSerializable(IntentChannel.Inventory, ref intent);
        }

        /// <summary>
        /// Local owner's inventory; cached per local avatar and null until it is spawned.
        /// </summary>
        public static PlayerInventory Local
        {
            get
            {
                // The component lookup runs only when the local avatar changes; the cached
                // inventory is returned only while spawned.
                PlayerAvatar avatar = PlayerAvatar.Local;
                if (avatar == null)
                    return null;
                if (!ReferenceEquals(avatar, s_LocalAvatar))
                {
                    s_LocalAvatar = avatar;
                    s_LocalInventory = avatar.GetComponent<PlayerInventory>();
                }

                return s_LocalInventory != null && s_LocalInventory.IsSpawned
                    ? s_LocalInventory
                    : null;
            }
        }

        /// <summary>All spawned inventories (both sides).</summary>
        public static IReadOnlyList<PlayerInventory> All => s_All;

        /// <summary>Read-only view of the catalogue (null until generation has run).</summary>
        public ItemDatabase Catalog => itemDatabase;

        /// <summary>Tuning the server validates against; null until the field is wired.</summary>
        public InteractionSettings Interaction => interactionConfig != null ? interactionConfig.settings : null;

        /// <summary>The player avatar this inventory belongs to.</summary>
        public PlayerAvatar Avatar { get; private set; }

        /// <summary>Mirrored slot read (HUD).</summary>
        public ItemStack GetSlot(int slot) => Slots[slot];

        /// <summary>Cosmetic, non-stacking armor points from the mirrored owner view.</summary>
        public int ClientArmorPoints
        {
            get
            {
                // Only a wearable item sitting in the armor slot that matches its own armor type
                // counts, and negative points count as 0. For example, a helmet worth 3 in its own
                // slot adds 3, and 0 anywhere else.
                ItemDatabase catalog = itemDatabase;
                if (catalog == null)
                    return 0;

                int total = 0;
                for (int slot = FirstArmorSlot;
                     slot < InventoryLayout.TotalSlots;
                     slot++)
                {
                    ItemStack stack = Slots[slot];
                    if (stack.IsEmpty)
                        continue;

                    ItemDefinition item = catalog.Get(stack.itemId);
                    if (item == null || !item.IsWearable)
                        continue;

                    int expected = InventoryLayout.ArmorSlotIndex(item.armor.slot);
                    if (expected == slot)
                        total += Math.Max(0, item.armor.armorPoints);
                }
                return total;
            }
        }

        /// <summary>Own mirrored selected-hotbar item id (0 empty/not owner); never aggregated.</summary>
        public ushort ClientHeldItemId { get; private set; }

        /// <summary>Fires after an owner mirror slot op with the changed-slot bitmask.</summary>
        public event Action<uint> SlotsChanged;

        /// <summary>Fires when feedback arrives (owner only).</summary>
        public event Action<InventoryFeedback> Feedback;

        /// <summary>Fires when the mirrored held item changes (any avatar, viewer caches this).</summary>
        public event Action<PlayerInventory> ClientHeldItemChanged;

        /// <summary>Owner-only: whether the originated slot op is still awaiting confirmation (HUD hint only).</summary>
        public bool IsPending(int slot) =>
            (uint)slot < InventoryLayout.TotalSlots &&
            (m_PendingMask & (1u << slot)) != 0 &&
            Slots.Revision == m_PendingRevision &&
            Now - m_PendingAt <= PendingSeconds;

        /// <summary>Server authoritative model (null until server spawn).</summary>
        public Inventory ServerModel { get; private set; }

        /// <summary>
        /// Server-only cosmetic non-stacking armor aggregate. Defense math remains Stats' job.
        /// </summary>
        public int ServerArmorPoints =>
            ServerModel != null ? ServerModel.TotalArmorPoints() : 0;

        /// <summary>Server-side item id of the selected hotbar slot.</summary>
        public ushort ServerHeldItemId { get; private set; }

        /// <summary>Plugin observer for the container stream (null = raw-Rpc delivery to the owner).</summary>
        public IInventoryObserver ServerObserver { get; set; }

        /// <summary>
        /// Server give for systems outside this class. Returns the count that could NOT be stored
        /// (0 = all fit) and records the ledger entry for what was stored.
        /// </summary>
        public int ServerTryGive(ushort itemId, int count, LedgerSource src)
        {
            // A non-positive count stores nothing and returns 0, while a call off the server or
            // with no model returns the whole count. For example, giving 50 when 30 fit returns 20
            // and records Created for 30.
            if (count <= 0) return 0;
            if (!IsServer || ServerModel == null) return count;
            int remainder = ServerModel.TryAdd(itemId, count);
            int stored = count - remainder;
            if (stored > 0)
            {
                ServerLedger?.Created(itemId, stored, src);
                ServerCommit();
            }
            return remainder;
        }

        /// <summary>Server consume from a slot. Ledger Destroyed.</summary>
        public bool ServerTryConsume(int slot, int amount, LedgerSource src)
        {
            // The stack is read before removal so that the ledger can name the item even if the
            // removal empties the slot.
            if (!IsServer || ServerModel == null || !InventoryLayout.IsValid(slot) || amount <= 0)
                return false;
            ItemStack before = ServerModel.Get(slot);
            if (!ServerModel.Remove(slot, amount)) return false;
            ServerLedger?.Destroyed(before.itemId, amount, src);
            ServerCommit();
            return true;
        }

        /// <summary>Server: spill all slots as stack-max bag entries around origin; merged and clears. Null inventory = no-op.</summary>
        public void ServerDropAllIntoBag(Vector3 origin,
            UnreachableDropPolicy unreachable = UnreachableDropPolicy.Destroy,
            float killHeight = float.NegativeInfinity)
        {
            // Order: close any view, merge stacks, snapshot and clear the model, then spawn a bag
            // or record a void loss. A failed spawn or an exception restores the snapshot, and the
            // finally block always commits.
            if (!IsServer || ServerModel == null) return;

            // The view is closed first with reason Dead, even when no director exists to take the
            // items.
            ServerCloseContainer(ContainerCloseReason.Dead);

            LootDirector director = LootDirector.Server;
            if (director == null) return;

            List<ItemStack> merged = CollectMergedStacks();
            if (merged.Count == 0) return;

            int total = 0;
            for (int i = 0; i < merged.Count; i++) total += merged[i].count;

            ItemStack[] before = new ItemStack[InventoryLayout.TotalSlots];
            ServerModel.CopyTo(before);
            // All slots cleared BEFORE any spawn.
            ServerModel.Clear();

            // Grounded needs a ground hit within 5 m and an origin more than 1 m above the kill
            // height; for example, a kill height of -50 and origin.y of -49.5 is not grounded.
            bool grounded = InteractionValidator.TryProbeGround(origin, BagGroundProbeMeters, out Vector3 floor)
                            && origin.y > killHeight + BagKillHeightMargin;
            try
            {
                // A drop that is not grounded still makes a bag at the origin under PlaceAtOrigin;
                // under any other policy the items are written off.
                if (grounded || unreachable == UnreachableDropPolicy.PlaceAtOrigin)
                {
                    // Null here keeps the rollback authoritative instead of leaving an empty unsaved network bag.
                    if (director.SpawnBag(grounded ? floor : origin, merged) == null)
                    {
                        RestoreModel(before);
                        GqLog.Warn(LootLogCategory,
                            $"Bag not spawned name={AvatarName}; the items stay in the inventory");
                        return;
                    }
                    GqLog.Info(LootLogCategory,
                        $"Bag dropped name={AvatarName} stacks={merged.Count} items={total}");
                }
                else
                {
                    // On a void loss the items leave the game and are recorded as VoidLoss.
                    ItemLedger ledger = director.Ledger;
                    for (int i = 0; i < merged.Count; i++)
                        ledger?.Destroyed(merged[i].itemId, merged[i].count, LedgerSource.VoidLoss);
                    GqLog.Info(LootLogCategory,
                        $"Void loss name={AvatarName} items={total}");
                }
            }
            catch (Exception e)
            {
                RestoreModel(before);
                Debug.LogException(e);
            }
            finally
            {
                ServerCommit();
            }
        }

        void RestoreModel(ItemStack[] saved)
        {
            // Restores through Set so that each slot change reaches the mirror through
            // OnServerSlotChanged.
            for (int i = 0; i < saved.Length; i++)
                ServerModel.Set(i, saved[i]);
        }

        /// <summary>Merges by id into stack-max chunks in slot order.</summary>
        List<ItemStack> CollectMergedStacks()
        {
            // Each stack first tops up earlier chunks of the same id, then opens new chunks. For
            // example, with a limit of 20 and slots holding 15 wood, 10 wood and 5 stone, the
            // result is 20 wood, 5 wood, 5 stone.
            List<ItemStack> merged = new List<ItemStack>(InventoryLayout.TotalSlots);
            IItemCatalog catalog = ServerModel.Catalog;
            for (int slot = 0; slot < InventoryLayout.TotalSlots; slot++)
            {
                ItemStack stack = ServerModel.Get(slot);
                if (stack.IsEmpty) continue;
                int max = catalog.MaxStack(stack.itemId);
                if (max <= 0) { merged.Add(stack); continue; }   // catalog-invalid: single stack, never split

                int remaining = stack.count;
                for (int i = 0; i < merged.Count && remaining > 0; i++)
                {
                    ItemStack s = merged[i];
                    if (s.itemId != stack.itemId || s.count >= max) continue;
                    int add = Math.Min(max - s.count, remaining);
                    merged[i] = new ItemStack(s.itemId, s.count + add);
                    remaining -= add;
                }
                while (remaining > 0)
                {
                    int chunk = Math.Min(max, remaining);
                    merged.Add(new ItemStack(stack.itemId, chunk));
                    remaining -= chunk;
                }
            }
            return merged;
        }

        /// <summary>
        /// Shared server/alive/phase gates. Not server, despawned or no model returns UnknownId
        /// without feedback; dead is rejected; a closed match phase is rejected with PhaseLocked
        /// and recorded as a violation unless recordViolation is false.
        /// </summary>
        InteractionReject ServerPrecheck(InventoryAction action, bool world, bool recordViolation = true)
        {
            // A peer that is not the server, is despawned or has no model gets Stale with no
            // feedback. World actions use the world-interaction gate; inventory-only actions use
            // the inventory gate.
            if (!IsServer || !IsSpawned || ServerModel == null)
                return InteractionReject.Stale;
            if (Avatar == null || !Avatar.IsAlive.Value)
                return ServerReject(action, InteractionReject.Dead);
            if (world
                    ? LootMatchGate.WorldInteractionAllowed
                    : LootMatchGate.InventoryAllowed)
                return InteractionReject.None;
            return recordViolation
                ? ServerViolation(action, InteractionReject.PhaseLocked,
                    LootViolation.PhaseLocked)
                : ServerReject(action, InteractionReject.PhaseLocked);
        }

        /// <summary>Counts the reject and sends rate-limited feedback.</summary>
        InteractionReject ServerReject(InventoryAction action, InteractionReject reason)
        {
            // Stale counts separately from other rejects in the statistics; every reject also goes
            // through the feedback rate limit.
            if (reason == InteractionReject.Stale) s_Stats.Stale++; else s_Stats.Rejects++;
            ServerSendFeedback(action, reason);
            return reason;
        }

        InteractionReject ServerViolation(InventoryAction action, InteractionReject reason, LootViolation v, string context = null)
        {
            // A violation is recorded against the owner's client id only when no observer is set;
            // the reject and feedback happen either way.
            if (ServerObserver == null) LootRpcGuard.Record(OwnerClientId, v, context);
            return ServerReject(action, reason);
        }

        /// <summary>
        /// Records when the motor's teleport epoch last changed; impossible-reach checks are
        /// suppressed for a grace window after it.
        /// </summary>
        void ServerTrackEpoch()
        {
            // Does nothing without a motor. Any change of epoch stamps Now as the start of the
            // impossible-reach grace.
            PlayerMotor motor = Avatar != null ? Avatar.Motor : null;
            if (motor == null) return;
            byte epoch = motor.Epoch;
            if (!m_HasEpoch || epoch != m_LastEpoch)
            {
                m_HasEpoch = true;
                m_LastEpoch = epoch;
                m_EpochChangedAt = Now;
            }
        }

        bool ServerSuppressImpossible(InteractionSettings s)
        {
            // Refreshes the epoch first. For example, with a 1 s grace and an epoch change at
            // t=20, a check at t=20.4 suppresses Impossible verdicts.
            ServerTrackEpoch();
            return Now - m_EpochChangedAt < s.impossibleGraceAfterTeleportSeconds;
        }

        InteractionReject ServerPickup(WorldItem w)
        {
            // Claimed or empty items are Stale; reach uses pickupRange to the item's closest
            // collider point.
            if (w == null || !w.IsSpawned || w.Claimed || w.ServerStack.IsEmpty)
                return ServerReject(InventoryAction.Pickup, InteractionReject.Stale);

            InteractionSettings s = ServerSettings;
            Vector3 eye = InteractionValidator.EyeOf(Avatar, s);
            Vector3 point = ClosestPointOf(w, eye);
            ReachVerdict reach = InteractionValidator.CheckReach(
                Avatar, point, s.pickupRange, s,
                ServerSuppressImpossible(s), out float dist);
            if (reach == ReachVerdict.Impossible)
            {
                return ServerViolation(InventoryAction.Pickup, InteractionReject.OutOfRange,
                    LootViolation.ImpossibleReach, DistContext(dist));
            }
            if (reach == ReachVerdict.OutOfRange)
                return ServerReject(InventoryAction.Pickup, InteractionReject.OutOfRange);
            if (!InteractionValidator.HasLineOfSight(eye, point, w.transform))
            {
                return ServerViolation(InventoryAction.Pickup, InteractionReject.NoLineOfSight,
                    LootViolation.NoLineOfSight);
            }

            return ServerCompletePickup(w, feedback: true);
        }

        /// <summary>
        /// The single take transaction path for manual and auto pickup: WorldItem.ServerTryPickup
        /// resolves claim races and stores what fits; anything left stays on the pickup.
        /// Nothing stored is Full (with feedback only for manual pickups).
        /// </summary>
        InteractionReject ServerCompletePickup(WorldItem w, bool feedback)
        {
            // The item id is read before ServerTryPickup, which may empty, claim or despawn the
            // item. Nothing stored gives InventoryFull, with feedback only when asked for.
            ushort itemId = w.ServerStack.itemId;
            int stored = w.ServerTryPickup(this);
            if (stored <= 0)
                return feedback ? ServerReject(InventoryAction.Pickup, InteractionReject.InventoryFull) : InteractionReject.InventoryFull;
            // The remaining count is read only while the item is still spawned and unclaimed;
            // otherwise it is logged as 0.
            int left = w != null && w.IsSpawned && !w.Claimed ? w.ServerStack.count : 0;
            GqLog.Info(LootLogCategory,
                $"Pickup ok item={itemId} n={stored} left={left} name={AvatarName}");
            s_Stats.Pickups++;
            ServerCommit();
            return InteractionReject.None;
        }

        /// <summary>
        /// Closest point on the item's collider; non-convex mesh colliders use their bounds and an
        /// item without an enabled collider uses its position.
        /// </summary>
        static Vector3 ClosestPointOf(WorldItem w, Vector3 from)
        {
            // Without an enabled collider, the item's position stands in for its closest point.
            Collider c = w.GetComponent<Collider>();
            return c != null && c.enabled ? ClosestPointOn(c, from) : w.transform.position;
        }

        static Vector3 ClosestPointOn(Collider c, Vector3 from)
        {
            // Collider.ClosestPoint supports only convex mesh colliders, so non-convex meshes use
            // their axis-aligned bounds.
            return c is MeshCollider mesh && !mesh.convex ? c.bounds.ClosestPoint(from) : c.ClosestPoint(from);
        }

        static string DistContext(float dist) => "dist=" + FormatDistance(dist);

        /// <summary>
        /// A NaN distance prints as "-"; any other distance prints with one decimal.
        /// </summary>
        static string FormatDistance(float dist) =>
            float.IsNaN(dist) ? "-" : dist.ToString("0.0", CultureInfo.InvariantCulture);

        public InteractionReject ServerExecuteSelect(int index)
        {
            // Uses the inventory gate rather than the world gate; a non-hotbar index is a
            // Malformed violation.
            InteractionReject gate = ServerPrecheck(InventoryAction.Select, world: false);
            if (gate != InteractionReject.None) return gate;
            if (!InventoryLayout.IsHotbar(index))
                return ServerViolation(InventoryAction.Select, InteractionReject.Malformed, LootViolation.Malformed);
            // An unchanged index writes nothing and does not re-derive the held item.
            if (SelectedHotbar.Value != (byte)index)
            {
                SelectedHotbar.Value = (byte)index;   // server-only var: after this line the shadow already says `index`
                ServerRederiveHeld();                 // NetworkVariable callbacks do NOT fire on the server
            }
            return InteractionReject.None;
        }

        public InteractionReject ServerExecutePickup(WorldItem w)
        {
            InteractionReject gate = ServerPrecheck(InventoryAction.Pickup, world: true);
            return gate == InteractionReject.None ? ServerPickup(w) : gate;
        }

        /// <summary>
        /// Server auto-pickup through the SAME take transaction as manual pickup. The radius is
        /// measured from the body center, line of sight from the eye; Full and a claim lost to
        /// another collector are silent (the pickup stays for later). Returns the reject code of
        /// the attempt.
        /// </summary>
        internal InteractionReject ServerExecuteAutoPickup(WorldItem w)
        {
            // Auto-pickup records no violations and sends no feedback; each failed check returns
            // its code directly.
            if (!IsServer || !IsSpawned || ServerModel == null) return InteractionReject.Stale;
            if (Avatar == null || !Avatar.IsAlive.Value) return InteractionReject.Dead;
            InteractionSettings s = ServerSettings;
            if (!s.autoPickup || !LootMatchGate.WorldInteractionAllowed) return InteractionReject.PhaseLocked;
            if (w == null || !w.IsSpawned || w.Claimed || w.ServerStack.IsEmpty) return InteractionReject.Stale;
            // The body centre is half the controller height above the avatar, or 0.9 m without a
            // controller; squared distances avoid a square root.
            Vector3 center = Avatar.transform.position +
                Vector3.up * (Avatar.Controller != null ? Avatar.Controller.height * 0.5f : 0.9f);
            if ((ClosestPointOf(w, center) - center).sqrMagnitude > s.autoPickupRadius * s.autoPickupRadius)
                return InteractionReject.OutOfRange;
            Vector3 eye = InteractionValidator.EyeOf(Avatar, s);
            if (!InteractionValidator.HasLineOfSight(eye, ClosestPointOf(w, eye), w.transform))
                return InteractionReject.NoLineOfSight;
            return ServerCompletePickup(w, feedback: false);
        }

        #endregion

        #region NetworkBehaviour lifecycle

        public override void OnNetworkSpawn()
        {
            // Also set in Awake; it is fetched again here in case spawn runs before Awake has
            // cached it.
            Avatar = GetComponent<PlayerAvatar>();
            // The Contains check keeps a repeated spawn from adding the same instance twice.
            if (!s_All.Contains(this))
                s_All.Add(this);

            m_ClientSlotsChanged = m_ClientSlotsChanged ?? OnClientSlotsChanged;
            Slots.Changed += m_ClientSlotsChanged;

            // Only the server builds the model and registers intent handlers; clients just mirror.
            if (IsServer)
                ServerOnSpawn();
        }

        public override void OnNetworkDespawn()
        {
            // Unsubscribes before the server teardown, so that clearing the model does not raise
            // mirror events to listeners.
            if (m_ClientSlotsChanged != null)
                Slots.Changed -= m_ClientSlotsChanged;

            if (IsServer)
                ServerOnDespawn();

            // Client view state, the pending mask and the Local cache entry are dropped on every
            // peer.
            ClientCloseView();
            m_PendingMask = 0;
            s_All.Remove(this);
            if (ReferenceEquals(s_LocalInventory, this))
            {
                s_LocalAvatar = null;
                s_LocalInventory = null;
            }
        }

        public override void OnLostOwnership()
        {
            // A peer that loses ownership drops its container mirror and pending hints, which
            // belonged to the former owner.
            ClientCloseView();
            m_PendingMask = 0;
        }

        protected override void OnOwnershipChanged(ulong previous, ulong current)
        {
            if (!IsServer || ServerModel == null)
                return;

            // Ownership going to client 0, the server, closes the view without delivery; any other
            // new owner gets a full slot resend and the held item again.
            if (current == 0UL)
            {
                ServerCloseView(ContainerCloseReason.Disconnected, deliver: false);
                return;
            }

            Slots.ServerForceFull();
            ServerResetHeldOwner();
        }

        void Awake()
        {
            Avatar = GetComponent<PlayerAvatar>();
        }

        void LateUpdate()
        {
            // Server-only per-frame work, which needs a spawned instance with a model.
            if (!IsSpawned || !IsServer || ServerModel == null)
                return;

            // Order matters: the epoch is fresh before crafting reach checks, leftover slot
            // changes are committed before the held item is fanned out, and statistics run last.
            ServerTrackEpoch();
            ServerTickCrafting();
            if (m_TxChanged) ServerCommit();
            ServerSyncHeldItem();
            ServerTickStatistics();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            s_All.Clear();
            s_DropScratch.Clear();
            s_LocalAvatar = null;
            s_LocalInventory = null;
            s_ServerCount = 0;
            s_Stats = default;
            s_StatsStart = -1d;
            s_StatsFrame = -1;
        }

        #region server lifecycle

        /// <summary>Creates the authoritative model, resets delivery state and registers the intent handlers.</summary>
        void ServerOnSpawn()
        {
            // Without a catalogue the model stays null, which turns off every server path, since
            // they all check ServerModel.
            if (itemDatabase == null)
            {
                GqLog.Error(LogCategory, "PlayerInventory has no ItemDatabase; the inventory stays off (run the content generator).");
                return;
            }

            ServerModel = new Inventory(itemDatabase);
            m_ServerSlotChanged = m_ServerSlotChanged ?? OnServerSlotChanged;
            ServerModel.SlotChanged += m_ServerSlotChanged;
            ServerHeldItemId = 0;   // model was empty at spawn; equivalent to a (no-op) derive, no BPV read
            // Resets the commit flag, changed mask and epoch tracking, then takes a first epoch
            // sample, resets delivery and registers the intent handlers.
            m_TxChanged = false; m_HostChangedMask = 0; m_HasEpoch = false; ServerTrackEpoch(); ServerResetDelivery(); ServerRegisterIntents();

            if (!m_ServerRegistered)
            {
                m_ServerRegistered = true;
                s_ServerCount++;
            }
        }

        /// <summary>
        /// Network despawn hook. Any slot content left in the model is recorded into the ledger
        /// as destroyed (Disconnect) and the model is cleared.
        /// </summary>
        void ServerOnDespawn()
        {
            // Crafting and the container view end before the model is torn down; the view closes
            // without a message because the owner is leaving.
            ServerClearCraft();
            ServerCloseView(ContainerCloseReason.Disconnected, deliver: false);
            if (ServerModel != null)
            {
                ServerModel.SlotChanged -= m_ServerSlotChanged;
                if (!ServerModel.IsEmpty)
                {
                    ItemLedger ledger = ServerLedger;
                    // Items still held at despawn leave the game and are recorded as AvatarDespawned.
                    for (int i = 0; i < InventoryLayout.TotalSlots; i++)
                    {
                        ItemStack stack = ServerModel.Get(i);
                        if (!stack.IsEmpty)
                            ledger?.Destroyed(stack.itemId, stack.count, LedgerSource.AvatarDespawned);
                    }
                    ServerModel.Clear();
                }
            }

            // The last registered server instance to despawn unregisters the shared intent
            // handlers; the count is clamped at 0.
            if (m_ServerRegistered)
            {
                m_ServerRegistered = false;
                s_ServerCount--;
                if (s_ServerCount <= 0)
                {
                    s_ServerCount = 0;
                    ServerUnregisterIntents();
                }
            }
        }

        void OnServerSlotChanged(int slot)
        {
            // The mirror takes each slot as it changes, but the revision is published only by
            // ServerCommit; a change to the selected hotbar slot also re-derives the held item.
            Slots.ServerSet(slot, ServerModel.Get(slot));
            m_TxChanged = true;
            m_HostChangedMask |= 1u << slot;
            if (slot == SelectedHotbar.Value) ServerRederiveHeld();   // inventory writes hold no callback
        }

        /// <summary>Commits the slot revision and raises SlotsChanged for a host owner.</summary>
        void ServerCommit()
        {
            // Clears the pending-commit flag before raising the event; a host owner gets its
            // changed mask directly because it has no separate client mirror update.
            m_TxChanged = false;
            Slots.ServerCommitRevision();
            uint mask = m_HostChangedMask;
            m_HostChangedMask = 0;
            if (mask != 0 && IsClient && IsOwner) SlotsChanged?.Invoke(mask);
        }

        /// <summary>
        /// Re-derives the held item from the selected hotbar slot.
        /// </summary>
        void ServerRederiveHeld()
        {
            // Falls back to id 0 when no model exists.
            ServerHeldItemId = ServerModel != null ? InventoryRules.HeldItem(ServerModel, SelectedHotbar.Value) : (ushort)0;   // Value shadow already updated on server
        }

        #endregion

        static void ServerTickStatistics()
        {
            // Many instances call this each frame, but the frame check lets only the first call do
            // work.
            int frame = Time.frameCount;
            if (frame == s_StatsFrame)
                return;
            s_StatsFrame = frame;

            double now = Now;
            // The first call only starts the period. For example, a start at t=0 logs on the first
            // frame at or after t=30, then the counters reset and the period restarts from that
            // moment.
            if (s_StatsStart < 0d)
            {
                s_StatsStart = now;
                return;
            }
            if (now - s_StatsStart < StatsPeriodSeconds)
                return;

            InventoryStatistics stats = s_Stats;
            GqLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Stats moves={0} splits={1} quick={2} drops={3} pickups={4} gathers={5} crafts={6} rejects={7} stale={8}",
                stats.Moves, stats.Splits, stats.Quick, stats.Drops, stats.Pickups, stats.Gathers,
                stats.Crafts, stats.Rejects, stats.Stale));
            s_Stats = default;
            s_StatsStart = now;
        }

        void OnClientSlotsChanged(uint mask, ushort revision)
        {
            // A new mirror revision other than the pending one means the server has answered, so
            // the pending hint is cleared.
            if (revision != m_PendingRevision)
                m_PendingMask = 0;
            SlotsChanged?.Invoke(mask);
        }

        void ClientMarkPending(int a, int b = -1)
        {
            // The uint casts skip negative or out-of-range slots. Marks merge when the revision is
            // unchanged and the last mark is under 0.5 s old; otherwise they replace it.
            uint mask = 0;
            if ((uint)a < InventoryLayout.TotalSlots) mask |= 1u << a;
            if ((uint)b < InventoryLayout.TotalSlots) mask |= 1u << b;
            if (m_PendingRevision != Slots.Revision || Now - m_PendingAt > PendingSeconds) m_PendingMask = 0;
            m_PendingMask |= mask;
            m_PendingRevision = Slots.Revision;
            m_PendingAt = Now;
        }

        /// <summary>
        /// Real time since startup is used for rate limits, grace windows and pending hints;
        /// crafting uses ServerClock instead.
        /// </summary>
        static double Now => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Falls back to the shared default settings when no config is assigned.
        /// </summary>
        InteractionSettings ServerSettings => Interaction ?? s_DefaultSettings;

        /// <summary>
        /// Falls back to the GameObject name when there is no avatar.
        /// </summary>
        string AvatarName => Avatar != null ? Avatar.Name : name;

        /// <summary>
        /// The ledger comes from the server loot director; every write through it uses ?. and is
        /// skipped when none exists.
        /// </summary>
        static ItemLedger ServerLedger
        {
            get
            {
                LootDirector director = LootDirector.Server;
                return director != null ? director.Ledger : null;
            }
        }

        #endregion

        #region server intent execution

        public InteractionReject ServerExecuteMove(int from, int to, ushort expectItemId)
        {
            // Inventory-only gate. Bad indices are violations, and a wrong or empty source is
            // Stale; a move the model refuses counts as PutNotAllowed.
            InteractionReject gate = ServerPrecheck(InventoryAction.Move, world: false);
            if (gate != InteractionReject.None) return gate;
            if (!InventoryLayout.IsValid(from) || !InventoryLayout.IsValid(to) || from == to)
                return ServerViolation(InventoryAction.Move, InteractionReject.Malformed, LootViolation.Malformed);
            ItemStack stack = ServerModel.Get(from);
            if (stack.IsEmpty || stack.itemId != expectItemId) return ServerReject(InventoryAction.Move, InteractionReject.Stale);
            if (!ServerModel.TryMove(from, to)) return ServerReject(InventoryAction.Move, InteractionReject.PutNotAllowed);   // armor/count mismatch = permissions
            s_Stats.Moves++;
            ServerCommit();
            return InteractionReject.None;
        }

        public InteractionReject ServerExecuteSplit(int from, int to, int amount, ushort expectItemId)
        {
            // An amount above the item's stack limit can never be valid, so it is a violation; an
            // amount above the current count is only Stale, since the stack may have changed.
            InteractionReject gate = ServerPrecheck(InventoryAction.Split, world: false);
            if (gate != InteractionReject.None) return gate;
            if (!InventoryLayout.IsValid(from) || !InventoryLayout.IsValid(to) || from == to || amount < 1)
                return ServerViolation(InventoryAction.Split, InteractionReject.Malformed, LootViolation.Malformed);
            ItemStack stack = ServerModel.Get(from);
            if (stack.IsEmpty || stack.itemId != expectItemId) return ServerReject(InventoryAction.Split, InteractionReject.Stale);
            if (amount > ServerModel.Catalog.MaxStack(stack.itemId))
                return ServerViolation(InventoryAction.Split, InteractionReject.Malformed, LootViolation.Malformed);
            if (amount > stack.count) return ServerReject(InventoryAction.Split, InteractionReject.Stale);
            if (!ServerModel.TrySplit(from, to, amount))
            {
                // classify TargetFull vs NotAllowed: occupied destination that cannot hold amount:TargetFull; else permissions
                ItemStack dest = ServerModel.Get(to);
                // For example, a destination holding 18 of the same item with capacity 20 cannot
                // take 5 more, so the split is ContainerFull; an empty or compatible destination
                // that was still refused is PutNotAllowed.
                bool full = !dest.IsEmpty && (dest.itemId != stack.itemId || dest.count + amount > ServerModel.SlotCapacity(to, stack.itemId));
                return ServerReject(InventoryAction.Split, full ? InteractionReject.ContainerFull : InteractionReject.PutNotAllowed);
            }
            s_Stats.Splits++;
            ServerCommit();
            return InteractionReject.None;
        }

        public InteractionReject ServerExecuteQuickMove(int slot, ushort expectItemId)
        {
            // Inventory-only quick move; a failed rules move counts as InventoryFull.
            InteractionReject gate = ServerPrecheck(InventoryAction.QuickMove, world: false);
            if (gate != InteractionReject.None) return gate;
            if (!InventoryLayout.IsValid(slot))
                return ServerViolation(InventoryAction.QuickMove, InteractionReject.Malformed, LootViolation.Malformed);
            ItemStack stack = ServerModel.Get(slot);
            if (stack.IsEmpty || stack.itemId != expectItemId) return ServerReject(InventoryAction.QuickMove, InteractionReject.Stale);
            if (!InventoryRules.TryQuickMove(ServerModel, slot)) return ServerReject(InventoryAction.QuickMove, InteractionReject.InventoryFull);
            s_Stats.Quick++;
            ServerCommit();
            return InteractionReject.None;
        }

        public InteractionReject ServerExecuteDrop(int slot, int amount, ushort expectItemId)
        {
            // World gate plus the same amount checks as split. A drop needs the world item
            // service, and with none it counts as PutNotAllowed.
            InteractionReject gate = ServerPrecheck(InventoryAction.Drop, world: true);
            if (gate != InteractionReject.None) return gate;
            if (!InventoryLayout.IsValid(slot) || amount < 1)
                return ServerViolation(InventoryAction.Drop, InteractionReject.Malformed, LootViolation.Malformed);
            ItemStack stack = ServerModel.Get(slot);
            if (stack.IsEmpty || stack.itemId != expectItemId) return ServerReject(InventoryAction.Drop, InteractionReject.Stale);
            if (amount > ServerModel.Catalog.MaxStack(stack.itemId))
                return ServerViolation(InventoryAction.Drop, InteractionReject.Malformed, LootViolation.Malformed);
            if (amount > stack.count) return ServerReject(InventoryAction.Drop, InteractionReject.Stale);
            WorldItemService svc = LootDirector.Server != null ? LootDirector.Server.WorldItems : null;
            if (svc == null) return ServerReject(InventoryAction.Drop, InteractionReject.PutNotAllowed);
            // Live world items are copied before the spawn, so the result can be called merged
            // when it was already present, placed when new, and void when null.
            s_DropScratch.Clear();
            IReadOnlyList<WorldItem> live = WorldItem.All;
            for (int i = 0; i < live.Count; i++) s_DropScratch.Add(live[i]);
            // The amount leaves the model before spawning; if SpawnDrop throws, the whole original
            // stack is put back and committed.
            ServerModel.Remove(slot, amount);
            WorldItem result;
            try
            {
                Transform owner = Avatar.transform;
                result = svc.SpawnDrop(new ItemStack(stack.itemId, amount), owner.position, owner.forward, this);
            }
            catch (Exception e)
            {
                ServerModel.Set(slot, stack);
                ServerCommit();
                s_DropScratch.Clear();
                Debug.LogException(e);
                return ServerReject(InventoryAction.Drop, InteractionReject.PutNotAllowed);
            }
            string how = result == null ? "void" : s_DropScratch.Contains(result) ? "merged" : "placed";
            s_DropScratch.Clear();
            GqLog.Info(LootLogCategory, $"Drop name={AvatarName} item={stack.itemId} n={amount} result={how}");
            s_Stats.Drops++;
            ServerCommit();
            return InteractionReject.None;
        }

        #endregion

        #region static router

        internal static void ServerRegisterIntents()
        {
            // Each channel gets its static delegate; ServerUnregisterIntents removes the same
            // instances.
            IntentRouter.Register(IntentChannel.Inventory, s_InventoryHandler);
            IntentRouter.Register(IntentChannel.Drop, s_DropHandler);
            IntentRouter.Register(IntentChannel.Select, s_SelectHandler);
            IntentRouter.Register(IntentChannel.Interact, s_InteractHandler);
            IntentRouter.Register(IntentChannel.ContainerTx, s_ContainerTxHandler);
            IntentRouter.Register(IntentChannel.Craft, s_CraftHandler);
        }

        internal static void ServerUnregisterIntents()
        {
            IntentRouter.Unregister(IntentChannel.Inventory, s_InventoryHandler);
            IntentRouter.Unregister(IntentChannel.Drop, s_DropHandler);
            IntentRouter.Unregister(IntentChannel.Select, s_SelectHandler);
            IntentRouter.Unregister(IntentChannel.Interact, s_InteractHandler);
            IntentRouter.Unregister(IntentChannel.ContainerTx, s_ContainerTxHandler);
            IntentRouter.Unregister(IntentChannel.Craft, s_CraftHandler);
        }

        internal static bool TryResolveSender(ulong sender, out PlayerInventory inventory)
        {
            // Picks the server-side inventory whose owner and avatar client ids both equal the
            // sender. A match that is dead, disconnected or observed ends the search with no
            // result.
            for (int i = 0; i < s_All.Count; i++)
            {
                PlayerInventory candidate = s_All[i];
                if (candidate != null && candidate.IsSpawned && candidate.IsServer &&
                    candidate.ServerModel != null &&
                    candidate.OwnerClientId == sender)
                {
                    PlayerAvatar avatar = candidate.Avatar;
                    if (avatar == null ||
                        avatar.PlayerClientId.Value != sender)
                        continue;

                    if (!avatar.IsAlive.Value ||
                        avatar.ServerIsDisconnected ||
                        candidate.ServerObserver != null)
                        break;

                    inventory = candidate;
                    return true;
                }
            }

            inventory = null;
            return false;
        }

        internal static void OnInventoryIntent(ulong sender, FastBufferReader reader)
        {
            // The intent is read before resolving the sender, so the buffer is consumed even when
            // the sender is unknown.
            reader.ReadNetworkSerializable(out InventoryIntent intent);
            if (!TryResolveSender(sender, out PlayerInventory inventory)) return;
            try
            {
                // An ill-formed intent is forced to op 0xFF, so it falls to the default branch,
                // which records a Malformed violation.
                switch (intent.IsWellFormed ? intent.Op : (InventoryIntentOp)0xFF)
                {
                    case InventoryIntentOp.Move: inventory.ServerExecuteMove(intent.From, intent.To, intent.ExpectItemId); break;
                    case InventoryIntentOp.Split: inventory.ServerExecuteSplit(intent.From, intent.To, intent.Amount, intent.ExpectItemId); break;
                    case InventoryIntentOp.QuickMove: inventory.ServerExecuteQuickMove(intent.From, intent.ExpectItemId); break;
                    default:
                        // The op picks the action the malformed report names; any unknown op is
                        // reported as Move.
                        inventory.ServerMalformed(intent.Op == InventoryIntentOp.Split ? InventoryAction.Split
                            : intent.Op == InventoryIntentOp.QuickMove ? InventoryAction.QuickMove
                            : InventoryAction.Move);
                        break;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void OnDropIntent(ulong sender, FastBufferReader reader)
        {
            reader.ReadNetworkSerializable(out DropIntent intent);
            if (!TryResolveSender(sender, out PlayerInventory inventory)) return;
            try
            {
                // Exceptions in execution are logged here so they do not escape into the router.
                if (!intent.IsWellFormed) { inventory.ServerMalformed(InventoryAction.Drop); return; }
                inventory.ServerExecuteDrop(intent.Slot, intent.Amount, intent.ExpectItemId);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void OnSelectIntent(ulong sender, FastBufferReader reader)
        {
            reader.ReadNetworkSerializable(out SelectIntent intent);
            if (!TryResolveSender(sender, out PlayerInventory inventory)) return;
            try
            {
                // The index is range-checked again inside ServerExecuteSelect.
                if (!intent.IsWellFormed) { inventory.ServerMalformed(InventoryAction.Select); return; }
                inventory.ServerExecuteSelect(intent.Index);
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void OnInteractIntent(ulong sender, FastBufferReader reader)
        {
            reader.ReadNetworkSerializable(out InteractIntent intent);
            if (!TryResolveSender(sender, out PlayerInventory inventory)) return;
            try
            {
                switch (intent.IsWellFormed ? intent.Op : (InteractIntentOp)0xFF)
                {
                    // Open, Pickup and Gather resolve the target id themselves; Close needs no
                    // target.
                    case InteractIntentOp.Open: inventory.ServerOpenById(intent.TargetId); break;
                    case InteractIntentOp.Close: inventory.ServerCloseContainer(ContainerCloseReason.Requested); break;
                    case InteractIntentOp.Pickup: inventory.ServerPickupById(intent.TargetId); break;
                    case InteractIntentOp.Gather: inventory.ServerGatherById(intent.TargetId); break;
                    default:
                        inventory.ServerMalformed(intent.Op == InteractIntentOp.Gather ? InventoryAction.Gather
                            : intent.Op == InteractIntentOp.Pickup ? InventoryAction.Pickup
                            : intent.Op == InteractIntentOp.Close ? InventoryAction.Close
                            : InventoryAction.Open);
                        break;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void OnContainerTxIntent(ulong sender, FastBufferReader reader)
        {
            reader.ReadNetworkSerializable(out ContainerTxIntent intent);
            if (!TryResolveSender(sender, out PlayerInventory inventory)) return;
            try
            {
                switch (intent.IsWellFormed ? intent.Op : (ContainerTxIntentOp)0xFF)
                {
                    case ContainerTxIntentOp.Take:
                        // The wire slot 255 becomes AutoSlot through AutoOr, for the take target
                        // and the put destination alike.
                        inventory.ServerExecuteTake(intent.ContainerSlot, AutoOr(intent.InventorySlot), intent.ExpectItemId, intent.Generation); break;
                    case ContainerTxIntentOp.Put:
                        inventory.ServerExecutePut(intent.InventorySlot, AutoOr(intent.ContainerSlot), intent.ExpectItemId, intent.Generation); break;
                    case ContainerTxIntentOp.QuickMove:
                        // A container quick move is a put to AutoSlot, counted under the QuickMove
                        // action.
                        inventory.ServerPut(InventoryAction.QuickMove, intent.InventorySlot, AutoSlot, intent.ExpectItemId, intent.Generation); break;
                    default:
                        inventory.ServerMalformed(intent.Op == ContainerTxIntentOp.Put ? InventoryAction.Put
                            : intent.Op == ContainerTxIntentOp.QuickMove ? InventoryAction.QuickMove
                            : InventoryAction.Take);
                        break;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void OnCraftIntent(ulong sender, FastBufferReader reader)
        {
            reader.ReadNetworkSerializable(out CraftIntent intent);
            if (!TryResolveSender(sender, out PlayerInventory inventory)) return;
            try
            {
                if (!intent.IsWellFormed)
                {
                    inventory.ServerMalformed(InventoryAction.Craft);
                    return;
                }
                // Cancel clears any active craft with no feedback; a start resolves the optional
                // station first.
                if (intent.Op == CraftIntentOp.Cancel) inventory.ServerClearCraft();
                else
                {
                    CraftingStation station = null;
                    // Station id 0 means no station. An unknown id is Stale, and an object that is
                    // not a station is a WrongTarget violation.
                    if (intent.StationId != 0)
                    {
                        if (!inventory.TryResolveObject(intent.StationId, out NetworkObject no))
                        { inventory.ServerReject(InventoryAction.Craft, InteractionReject.Stale); return; }
                        if (!no.TryGetComponent(out station))
                        { inventory.ServerViolation(InventoryAction.Craft, InteractionReject.Malformed, LootViolation.WrongTarget); return; }
                    }
                    inventory.ServerExecuteCraft(intent.RecipeId, station);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Maps wire 255 to AutoSlot; every other byte passes through as a slot index.
        /// </summary>
        static int AutoOr(byte wireSlot) => wireSlot == WireAutoSlot ? AutoSlot : wireSlot;

        /// <summary>
        /// Intents come only from the owning client of a spawned inventory.
        /// </summary>
        bool CanSendIntents() => IsSpawned && IsClient && IsOwner;

        /// <summary>
        /// Every ill-formed intent becomes a Malformed violation for the given action.
        /// </summary>
        void ServerMalformed(InventoryAction action)
            => ServerViolation(action, InteractionReject.Malformed, LootViolation.Malformed);

        /// <summary>
        /// Each failure is logged with the open-rejection throttle. An unresolvable id is Stale,
        /// and an object without a container is a WrongTarget violation.
        /// </summary>
        InteractionReject ServerOpenById(ulong targetId)
        {
            InteractionReject gate = ServerPrecheck(InventoryAction.Open, world: true);
            if (gate != InteractionReject.None) { ServerLogOpenRejected(gate, null, float.NaN); return gate; }
            if (!TryResolveObject(targetId, out NetworkObject no))
            { ServerLogOpenRejected(InteractionReject.Stale, null, float.NaN); return ServerReject(InventoryAction.Open, InteractionReject.Stale); }
            if (!no.TryGetComponent(out LootContainer c))
            { ServerLogOpenRejected(InteractionReject.Malformed, null, float.NaN); return ServerViolation(InventoryAction.Open, InteractionReject.Malformed, LootViolation.WrongTarget); }
            return ServerOpen(c);
        }

        /// <summary>
        /// Resolves the id, requires a WorldItem, then runs the same checks as a direct pickup.
        /// </summary>
        InteractionReject ServerPickupById(ulong targetId)
        {
            InteractionReject gate = ServerPrecheck(InventoryAction.Pickup, world: true);
            if (gate != InteractionReject.None) return gate;
            if (!TryResolveObject(targetId, out NetworkObject no)) return ServerReject(InventoryAction.Pickup, InteractionReject.Stale);
            if (!no.TryGetComponent(out WorldItem w)) return ServerViolation(InventoryAction.Pickup, InteractionReject.Malformed, LootViolation.WrongTarget);
            return ServerPickup(w);
        }

        /// <summary>
        /// Resolves the id, requires a GatherableNode, then runs the full gather validation.
        /// </summary>
        InteractionReject ServerGatherById(ulong targetId)
        {
            InteractionReject gate = ServerPrecheck(InventoryAction.Gather, world: true);
            if (gate != InteractionReject.None) return gate;
            if (!TryResolveObject(targetId, out NetworkObject no)) return ServerReject(InventoryAction.Gather, InteractionReject.Stale);
            if (!no.TryGetComponent(out GatherableNode node))
                return ServerViolation(InventoryAction.Gather, InteractionReject.Malformed, LootViolation.WrongTarget);
            return ServerGather(node);
        }

        bool TryResolveObject(ulong id, out NetworkObject no)
        {
            // Fails when there is no manager or spawn manager, the id is unknown, or the entry is
            // null.
            no = null;
            NetworkManager nm = NetworkManager;
            return nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out no) && no != null;
        }

        #endregion

        /// <summary>
        /// Counters shared by all instances; ServerTickStatistics logs them and resets them each
        /// period.
        /// </summary>
        struct InventoryStatistics
        {
            public int Moves;
            public int Splits;
            public int Quick;
            public int Drops;
            public int Pickups;
            public int Gathers;
            public int Crafts;
            public int Rejects;
            public int Stale;
        }
    }
}
