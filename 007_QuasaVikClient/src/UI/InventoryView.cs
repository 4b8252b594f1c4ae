/*
 * Draws the local player's hotbar, backpack and armour slots, an optional loot container grid and,
 * at a crafting station, a recipe list with a progress bar, and turns pointer gestures into paced
 * inventory requests. Each frame Refresh binds to the spawned local PlayerInventory, closes the
 * window once opening is no longer allowed, reads the toggle key, then repaints only what the slot
 * dirty mask, the container flag and the crafting flag mark. Inventory events only set those
 * flags, so changes that arrive between frames are painted together. Drag, shift-click and
 * right-click callbacks from the drag controller pass through two token buckets before a request
 * is sent, and server rejections return through the Feedback event as a timed notice. Open, Close
 * and OnContainerViewChanged share suppression state so that a declined container is not reopened
 * in a loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Client.Audio;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Controls;
using QuasaVik.Client.Presentation;
using QuasaVik.Core;
using QuasaVik.Core.Crafting;
using QuasaVik.Core.Items;
using QuasaVik.Gameplay.Crafting;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Loot;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>Opens on the toggle key (Player/Inventory), with a container, or at a crafting station.</summary>
    public sealed class InventoryView : UiDocumentView
    {
        /// <summary>
        /// Element names that OnBind resolves with Require, so the document's elements must carry
        /// them. RootName also marks the overlay whose picking mode ApplyOpenState switches, and
        /// OnUnbind looks it up again to unregister the hover callbacks.
        /// </summary>
        public const string RootName = "inventory-root";
        public const string PanelName = "inventory-panel";
        public const string ArmorSlotsName = "armor-slots";
        public const string ArmorTotalLabelName = "armor-total-label";
        public const string BackpackGridName = "backpack-grid";
        public const string HotbarName = "inventory-hotbar";
        public const string ContainerPanelName = "container-panel";
        public const string ContainerTitleName = "container-title";
        public const string ContainerGridName = "container-grid";
        public const string TooltipName = "item-tooltip";
        public const string DragGhostName = "drag-ghost";
        public const string FeedbackName = "inventory-feedback";
        public const string CraftingPanelName = "crafting-panel";
        public const string CraftingTitleName = "crafting-title";
        public const string CraftingRecipesName = "crafting-recipes";
        public const string CraftingProgressName = "crafting-progress";
        public const string CraftingProgressBoxName = "crafting-progress-box";
        public const string CraftingProgressFillName = "crafting-progress-fill";
        /// <summary>Set on every recipe button; its craft request is connected locally on click.</summary>
        public const string CraftRecipePrefix = "craft-recipe-";
        public const string RecipeUssClassName = "crafting-recipe";
        public const string RecipeMissingUssClassName = "crafting-recipe--missing";
        public const string RecipeActiveUssClassName = "crafting-recipe--active";
        public const string IngredientUssClassName = "crafting-ingredient";
        public const string IngredientMissingUssClassName = "crafting-ingredient--missing";
        public const string ProgressActiveUssClassName = "crafting-progress-box--active";
        /// <summary>Transient until the next frame, so the entering rule transitions from its closed pose.</summary>
        public const string WindowEnterUssClassName = "inventory-window--enter";
        public const string InventorySlotPrefix = "inv-slot-";
        public const string ContainerSlotPrefix = "container-slot-";
        public const int ContainerColumns = 3;
        /// <summary>
        /// Action path passed to FindAction in ResolveAction; when it cannot be found, the window
        /// opens only when a container view arrives.
        /// </summary>
        public const string InventoryAction = "Player/Inventory";
        public const string WindowUssClassName = "inventory-window";
        public const string FeedbackHiddenUssClassName = "inventory-feedback--hidden";

        /// <summary>Server rejection and client pacing notices show for this long.</summary>
        private const float FeedbackSeconds = 2f;
        /// <summary>Cleared early if the container view arrives first.</summary>
        private const float ContainerPendingSeconds = 0.5f;
        /// <summary>
        /// After a recipe click, further clicks are ignored and the buttons stay disabled for this
        /// long, unless craft feedback or a change of active recipe clears the wait sooner.
        /// </summary>
        private const float CraftRequestSeconds = 0.6f;
        /// <summary>
        /// Delay in milliseconds before PlayEnter removes the enter class from the window.
        /// </summary>
        private const long WindowEnterDelayMs = 34;
        /// <summary>A client decline keeps the container marked for this long so a reopen loop cannot hammer the server.</summary>
        private const float SuppressCloseSeconds = 2f;
        private const string LogCategory = "UI";

        // Pacings per side: a clean drag plus one retry burst fits the bucket, sustained input does not.
        private const float SlotBurst = 10f;
        /// <summary>
        /// Example: a full slot bucket allows 10 requests at the same instant; the 11th is refused,
        /// and after that one token comes back every 0.125 s at 8 per second.
        /// </summary>
        private const float SlotRatePerSecond = 8f;
        /// <summary>
        /// Drops use their own bucket, so moves never spend the drop budget: 3 drops at once, then
        /// one about every 0.67 s at 1.5 per second.
        /// </summary>
        private const float DropBurst = 3f;
        private const float DropRatePerSecond = 1.5f;

        /// <summary>
        /// Indexed by inventory slot index, which is also the bit position in m_DirtyMask.
        /// BuildSlots fills the hotbar, backpack and armour ranges; any entry no range covers stays
        /// null and every loop skips it.
        /// </summary>
        private readonly InventorySlotElement[] m_Slots = new InventorySlotElement[InventoryLayout.TotalSlots];
        private readonly InventoryDragController m_Drag = new InventoryDragController();
        private readonly ItemTooltipView m_Tooltip = new ItemTooltipView();
        /// <summary>
        /// Rebuilt only when the container's slot count changes; otherwise the existing elements
        /// just receive new stacks.
        /// </summary>
        private InventorySlotElement[] m_ContainerSlots = Array.Empty<InventorySlotElement>();

        private VisualElement m_Window;
        private VisualElement m_Panel;
        private Label m_ArmorTotal;
        private VisualElement m_ContainerPanel;
        private Label m_ContainerTitle;
        private VisualElement m_ContainerGrid;
        private Label m_Feedback;
        private VisualElement m_CraftingPanel;
        private Label m_CraftingTitle;
        private VisualElement m_CraftingRecipes;
        private Label m_CraftingProgress;
        private VisualElement m_CraftingProgressBox;
        private VisualElement m_CraftingProgressFill;
        /// <summary>
        /// Starts at -1 so the first SetCraftFill call, with any fill from 0 to 1, differs by more
        /// than the threshold and writes the bar.
        /// </summary>
        private float m_LastCraftFill = -1f;

        private PlayerInventory m_Inventory;
        private ClientContainerView m_View;
        /// <summary>
        /// Container that was just declined or closed by this client, and the unscaled time until
        /// which a fresh view of that same container is ignored.
        /// </summary>
        private LootContainer m_SuppressedContainer;
        private float m_SuppressedUntil;
        /// <summary>
        /// Held only while the window is open; acquired in Open and disposed through ReleaseLease
        /// in Close.
        /// </summary>
        private IDisposable m_Lease;
        private InputAction m_Toggle;
        /// <summary>
        /// Makes the action lookup, and its warning, run once even when the action is not found.
        /// </summary>
        private bool m_ActionResolved;
        /// <summary>
        /// True only when a container view opened the window. A server-side close of the view then
        /// closes the whole window, while a window the player opened with the key stays open.
        /// </summary>
        private bool m_OpenedByContainer;

        /// <summary>
        /// One bit per slot index, set by SlotsChanged and set wholesale on open or rebind, cleared
        /// after ApplyDirty paints.
        /// </summary>
        private uint m_DirtyMask;
        private bool m_ContainerDirty;
        /// <summary>
        /// Reset to -1 so the next ApplyDirty rewrites the armour label.
        /// </summary>
        private int m_LastArmor = -1;
        /// <summary>
        /// Container slot shown as pending after a take request; -1 means none. It expires at
        /// m_PendingContainerUntil or when a new view arrives.
        /// </summary>
        private int m_PendingContainerSlot = -1;
        private float m_PendingContainerUntil;

        /// <summary>
        /// Slot under the pointer, when the pointer entered it and where it is now; UpdateTooltip
        /// reads them to apply the hover delay.
        /// </summary>
        private InventorySlotElement m_HoverSlot;
        private float m_HoverSince;
        private Vector2 m_HoverPosition;

        private bool m_FeedbackShown;
        private float m_FeedbackUntil;

        /// <summary>
        /// Buckets are structs passed to TryPace by ref, so the token count in these fields is
        /// updated in place; passing a copy would refund every token.
        /// </summary>
        private Bucket m_SlotBucket = new Bucket(SlotBurst, SlotRatePerSecond);
        private Bucket m_DropBucket = new Bucket(DropBurst, DropRatePerSecond);

        private CraftingStation m_CraftStation;
        /// <summary>
        /// ushort.MaxValue as a start value, so the first ApplyCrafting sees the active recipe as
        /// changed and rebuilds.
        /// </summary>
        private ushort m_LastCraftRecipe = ushort.MaxValue;
        /// <summary>
        /// int.MinValue so the first progress value, idle (-1) or tenths, is always written.
        /// </summary>
        private int m_LastCraftProgress = int.MinValue;
        private bool m_CraftingDirty;
        /// <summary>
        /// Unscaled time until which recipe buttons stay locked after a request; 0 means no request
        /// is waiting.
        /// </summary>
        private float m_CraftPendingUntil;

        /// <summary>
        /// Set in OnBind and cleared in OnUnbind only when it still points at this instance, so
        /// another bound view is not cleared.
        /// </summary>
        public static InventoryView Instance { get; private set; }

        /// <summary>
        /// Token bucket: holds up to m_Burst tokens, refills at m_Rate per second, and each
        /// accepted action costs one token.
        /// </summary>
        private struct Bucket
        {
            private readonly float m_Burst;
            private readonly float m_Rate;
            private float m_Tokens;
            private float m_LastTime;

            public Bucket(float burst, float ratePerSecond)
            {
                m_Burst = burst;
                m_Rate = ratePerSecond;
                m_Tokens = burst;
                // Negative infinity marks "never used", so the first TryTake anchors the clock at
                // its own time instead of computing a refill from infinity.
                m_LastTime = float.NegativeInfinity;
            }

            public bool TryTake(float now)
            {
                if (float.IsNegativeInfinity(m_LastTime)) m_LastTime = now;
                // Refill by elapsed time times rate, capped at the burst. Example: 0.2 tokens, 0.1
                // s later at rate 8 gives 1.0, so the take succeeds and leaves 0.
                m_Tokens = Mathf.Min(m_Burst, m_Tokens + (now - m_LastTime) * m_Rate);
                m_LastTime = now;
                // A refusal spends nothing, but the clock has already moved forward, so the refill
                // is not counted twice.
                if (m_Tokens < 1f) return false;
                m_Tokens -= 1f;
                return true;
            }
        }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            // A key opening is assumed; OnContainerViewChanged sets the flag to true after Open
            // returns.
            m_OpenedByContainer = false;
            // Holds the cursor for the inventory until Close releases the lease.
            m_Lease = CursorLease.Acquire("InventoryView");
            // Sets the low 29 bits, marking each slot index below 29 for repaint on the next
            // Refresh.
            m_DirtyMask = 0x1FFFFFFFu;
            m_ContainerDirty = true;
            m_LastArmor = -1;
            // Showing the window comes before PlayEnter: the enter class was added on the previous
            // close, so the window starts in its closed pose and then transitions in.
            ApplyOpenState();
            PlayEnter();
            GameAudio.Play(GameSound.InventoryOpen, 0.72f);
        }

        /// <summary>Opens on a workbench or furnace: adds the recipe panel to the open backpack. Invalid use is silent,
        /// like every other interaction rejection.</summary>
        public void OpenCrafting(CraftingStation station)
        {
            // Checks the station first, then the same conditions as the key toggle, so a dead or
            // spectating player cannot open crafting.
            if (station == null || !station.IsSpawned || !CanOpen(m_Inventory)) return;
            m_CraftStation = station;
            m_CraftingDirty = true;
            // Open returns early when already open, so ApplyOpenState still runs to reveal the
            // crafting panel in a window the key has opened.
            if (!IsOpen) Open();
            ApplyOpenState();
        }

        public void Close()
        {
            if (!IsOpen) return;
            // Cleared first so ApplyOpenState hides everything and a nested call returns at the
            // guard.
            IsOpen = false;
            // Closing while crafting cancels first: a mid-recipe close otherwise strands the request and blocks the
            // player's next craft until the server's safety timeout.
            if (m_CraftStation != null && m_Inventory != null && m_Inventory.IsCrafting) m_Inventory.RequestCancelCraft();
            // Crafting is tied to one open session; the next open starts without a station unless
            // OpenCrafting sets one again.
            m_CraftStation = null;
            m_CraftingDirty = true;
            m_OpenedByContainer = false;
            ReleaseLease();
            // When a container was being viewed, remember it and start the suppression window so a
            // view pushed again within SuppressCloseSeconds is ignored rather than reopening the
            // window; m_View is cleared before the close request goes out.
            if (m_View != null && m_Inventory != null && m_Inventory.IsSpawned)
            {
                m_SuppressedContainer = m_View.Container;
                m_SuppressedUntil = Time.unscaledTime + SuppressCloseSeconds;
                m_View = null;
                m_Inventory.RequestCloseContainer();
            }
            // Makes the next open repaint the container panel for whatever view is current then.
            m_ContainerDirty = true;
            ApplyOpenState();
            GameAudio.Play(GameSound.InventoryClose, 0.68f);
        }

        public void Toggle()
        {
            if (IsOpen)
            {
                Close();
                return;
            }

            // Key opening follows the same rules as every other path; a station left from an
            // earlier session is dropped so the key shows only the backpack.
            if (!CanOpen(m_Inventory)) return;
            m_CraftStation = null;
            Open();
        }

        protected override void OnDisable()
        {
            // Unsubscribes from the inventory and closes the window, returning the cursor lease
            // and any open container, before the base class disables.
            BindInventory(null);
            base.OnDisable();
        }

        protected override void OnBind(VisualElement root)
        {
            // Falls back to the document root when the named root is missing, the same fallback
            // OnUnbind uses to find the element for unregistering.
            VisualElement content = root.Require<VisualElement>(RootName, owner: nameof(InventoryView)) ?? root;
            // Found by class, not by name, and may be null; every use of m_Window allows for that.
            m_Window = content.Q<VisualElement>(className: WindowUssClassName);
            m_Panel = content.Require<VisualElement>(PanelName, owner: nameof(InventoryView));
            m_ArmorTotal = content.Require<Label>(ArmorTotalLabelName, owner: nameof(InventoryView));
            m_ContainerPanel = content.Require<VisualElement>(ContainerPanelName, owner: nameof(InventoryView));
            m_ContainerTitle = content.Require<Label>(ContainerTitleName, owner: nameof(InventoryView));
            m_ContainerGrid = content.Require<VisualElement>(ContainerGridName, owner: nameof(InventoryView));
            m_Feedback = content.Require<Label>(FeedbackName, owner: nameof(InventoryView));
            m_CraftingPanel = content.Require<VisualElement>(CraftingPanelName, owner: nameof(InventoryView));
            m_CraftingTitle = content.Require<Label>(CraftingTitleName, owner: nameof(InventoryView));
            m_CraftingRecipes = content.Require<VisualElement>(CraftingRecipesName, owner: nameof(InventoryView));
            m_CraftingProgress = content.Require<Label>(CraftingProgressName, owner: nameof(InventoryView));
            m_CraftingProgressBox = content.Require<VisualElement>(CraftingProgressBoxName, owner: nameof(InventoryView));
            m_CraftingProgressFill = content.Require<VisualElement>(CraftingProgressFillName, owner: nameof(InventoryView));
            m_Tooltip.Bind(content.Require<VisualElement>(TooltipName, owner: nameof(InventoryView)));
            // The root never catches pointer input itself; only the named overlay switches picking
            // mode while open.
            root.pickingMode = PickingMode.Ignore;

            // Each range writes its slot elements into m_Slots at their inventory indices, so the
            // hotbar, backpack and armour grids share one array.
            BuildSlots(content.Require<VisualElement>(HotbarName, owner: nameof(InventoryView)), InventoryLayout.HotbarStart, InventoryLayout.HotbarSize);
            BuildSlots(content.Require<VisualElement>(BackpackGridName, owner: nameof(InventoryView)), InventoryLayout.BackpackStart, InventoryLayout.BackpackSize);
            BuildSlots(content.Require<VisualElement>(ArmorSlotsName, owner: nameof(InventoryView)), InventoryLayout.ArmorStart, InventoryLayout.ArmorSize);
            // Container slots are created lazily in ApplyContainer once a view with a known slot
            // count arrives.
            m_ContainerGrid?.Clear();
            m_ContainerSlots = Array.Empty<InventorySlotElement>();

            // Empty slots cannot start a drag, so every drop callback starts from a stack that was
            // non-empty at press time.
            m_Drag.CanDrag = static slot => !slot.Stack.IsEmpty;
            m_Drag.IsDropTarget = IsDropTarget;
            // Each handler added here is removed in OnUnbind, so a rebind does not fire events
            // twice.
            m_Drag.Dropped += OnDropped;
            m_Drag.ShiftClicked += OnShiftClicked;
            m_Drag.RightClicked += OnRightClicked;
            m_Drag.Attach(content);

            // Hover is tracked on the whole content so one handler resolves which slot, if any, is
            // under the pointer.
            content.RegisterCallback<PointerMoveEvent>(OnHoverMove);
            content.RegisterCallback<PointerLeaveEvent>(OnHoverLeave);

            if (m_Feedback != null)
            {
                m_Feedback.pickingMode = PickingMode.Ignore;
                m_Feedback.AddToClassList(FeedbackHiddenUssClassName);
            }
            m_FeedbackShown = false;
            // A fresh bind invalidates every cache so the first open paints slots, armour,
            // container and crafting from scratch.
            m_DirtyMask = 0x1FFFFFFFu;
            m_ContainerDirty = true;
            m_LastArmor = -1;
            m_CraftingDirty = true;
            m_LastCraftRecipe = ushort.MaxValue;
            m_LastCraftFill = -1f;
            Instance = this;
            // Applies the current IsOpen, normally closed, so the overlay starts ignoring pointer
            // input.
            ApplyOpenState();
        }

        protected override void OnUnbind()
        {
            m_Drag.Dropped -= OnDropped;
            m_Drag.ShiftClicked -= OnShiftClicked;
            m_Drag.RightClicked -= OnRightClicked;
            m_Drag.Detach();
            // Looks up the same element OnBind registered on, with the same fallback to the root,
            // so the callbacks are actually removed.
            if (Root != null)
            {
                var content = (CallbackEventHandler)Root.Q<VisualElement>(RootName) ?? Root;
                content.UnregisterCallback<PointerMoveEvent>(OnHoverMove);
                content.UnregisterCallback<PointerLeaveEvent>(OnHoverLeave);
            }
            // Close runs before the element references are cleared so ApplyOpenState can still
            // hide the panels and cancel any drag.
            Close();
            m_Tooltip.Bind(null);
            Array.Clear(m_Slots, 0, m_Slots.Length);
            m_ContainerSlots = Array.Empty<InventorySlotElement>();
            m_HoverSlot = null;
            m_Window = null;
            m_Panel = null;
            m_ArmorTotal = null;
            m_ContainerPanel = null;
            m_ContainerTitle = null;
            m_ContainerGrid = null;
            m_Feedback = null;
            m_CraftingPanel = null;
            m_CraftingTitle = null;
            m_CraftingRecipes = null;
            m_CraftingProgress = null;
            m_CraftingProgressBox = null;
            m_CraftingProgressFill = null;
            if (Instance == this) Instance = null;
        }

        protected override void Refresh()
        {
            // Not connected or server-only: the view closes, lets go of the inventory and hides
            // itself, and runs again next frame.
            if (ClientContext.IsServerOnly || !ClientContext.IsClientConnected)
            {
                // A dedicated or headless server keeps the inventory data; it just never draws for itself.
                Close();
                BindInventory(null);
                UiElements.SetVisible(Root, false);
                return;
            }

            UiElements.SetVisible(Root, true);
            // Only a spawned local inventory is bound; otherwise null, which unsubscribes and
            // closes.
            PlayerInventory local = PlayerInventory.Local;
            BindInventory(local != null && local.IsSpawned ? local : null);

            float now = Time.unscaledTime;
            bool canOpen = CanOpen(m_Inventory);
            // Auto-closes when the player dies, the match ends, the camera leaves follow mode or
            // the crafting station despawns.
            if (IsOpen && !canOpen) Close();
            if (IsOpen && m_CraftStation != null && !m_CraftStation.IsSpawned) Close();
            // Keys are read after those closes so a press in the same frame cannot reopen a window
            // that is not allowed.
            HandleKeys(canOpen);

            // Painting happens only while open; flags keep accumulating while closed, and Open
            // marks everything anyway.
            if (IsOpen)
            {
                ApplyDirty();
                UpdateSlotStates(now);
                UpdateTooltip(now);
                ApplyCrafting();
            }
            // The notice timer runs even while closed, so a notice raised just before closing
            // still disappears on time.
            UpdateFeedback(now);
        }

        private void BindInventory(PlayerInventory inventory)
        {
            // Binding the same inventory again is a no-op, which lets Refresh call this every
            // frame.
            if (inventory == m_Inventory) return;
            if (m_Inventory != null)
            {
                m_Inventory.SlotsChanged -= OnSlotsChanged;
                m_Inventory.ContainerViewChanged -= OnContainerViewChanged;
                m_Inventory.Feedback -= OnFeedback;
                // Close runs while still bound to the old inventory, so the craft cancel and
                // container close go to the player who made them.
                Close();
            }
            m_Inventory = inventory;
            m_View = null;
            m_SuppressedContainer = null;
            // Force every slot to rebuild: a different player's backpack can contain the very same stacks.
            m_DirtyMask = 0x1FFFFFFFu;
            m_ContainerDirty = true;
            m_LastArmor = -1;
            m_CraftingDirty = true;
            m_LastCraftRecipe = ushort.MaxValue;
            if (inventory == null) return;
            inventory.SlotsChanged += OnSlotsChanged;
            inventory.ContainerViewChanged += OnContainerViewChanged;
            inventory.Feedback += OnFeedback;
            // Picks up a container view that is already open, which may open the window straight
            // away.
            OnContainerViewChanged(inventory.ClientContainer);
        }

        private static bool CanOpen(PlayerInventory inventory)
        {
            if (inventory == null || !inventory.IsSpawned) return false;
            PlayerAvatar avatar = PlayerAvatar.Local;
            // A missing, unspawned or dead local avatar blocks opening.
            if (avatar == null || !avatar.IsSpawned || !avatar.IsAlive.Value) return false;
            MatchControllerBase match = MatchControllerBase.Active;
            // No active match counts as allowed; only an ended match blocks.
            if (match != null && match.IsSpawned && match.Stage.Value == QuasaVik.Core.Match.MatchStage.Ended) return false;
            // Customise (and any other suppressed mode, where the RPG HUD stays hidden too): inventory belongs to the match.
            ThirdPersonCameraRig rig = ThirdPersonCameraRig.Active;
            // Without a camera rig opening is allowed; with one, the rig must be following the
            // local avatar.
            return rig == null || (rig.Mode == CameraRigMode.Follow && rig.Target == avatar);
        }

        private void OnSlotsChanged(uint mask)
        {
            // OR accumulates bits until ApplyDirty consumes them, so several changes in one frame
            // collapse into one repaint per slot.
            m_DirtyMask |= mask;
            // A build that consumed recipe ingredients changes what the box is counting as well.
            m_CraftingDirty = true;
        }

        private void OnContainerViewChanged(ClientContainerView view)
        {
            m_ContainerDirty = true;
            // A new or removed view ends any pending take highlight, since its slot indices may no
            // longer apply.
            m_PendingContainerSlot = -1;
            if (view == null)
            {
                // Server closed the view, or walked out of reach: the window goes with it.
                bool openedByContainer = m_OpenedByContainer;
                m_View = null;
                m_SuppressedContainer = null;
                // A window the player opened by key stays open when only the container goes away.
                if (IsOpen && openedByContainer) Close();
                return;
            }

            // The same container within the suppression window is ignored; a different container,
            // or one arriving after it, clears the record and is shown.
            if (m_SuppressedContainer != null && ReferenceEquals(view.Container, m_SuppressedContainer) && Time.unscaledTime < m_SuppressedUntil)
                return; // A client decline is still in flight; do not fight it.
            m_SuppressedContainer = null;
            m_View = view;
            // Already open: the container panel simply joins the window on the next ApplyDirty.
            if (IsOpen) return;

            // The opening delta doubles as the "a state pushed interaction" signal.
            if (CanOpen(m_Inventory) && !PauseView.IsPauseOpen)
            {
                // The flag is set after Open, because Open resets it to false.
                Open();
                m_OpenedByContainer = true;
            }
            else
            {
                // Cannot open now (dead, paused, wrong camera mode): decline the view, suppress it
                // for SuppressCloseSeconds, and tell the server to close it.
                m_SuppressedContainer = view.Container;
                m_SuppressedUntil = Time.unscaledTime + SuppressCloseSeconds;
                m_View = null;
                if (m_Inventory != null && m_Inventory.IsSpawned) m_Inventory.RequestCloseContainer();
            }
        }

        private void HandleKeys(bool canOpen)
        {
            ResolveAction();
            if (m_Toggle == null || !m_Toggle.WasPressedThisFrame()) return;
            // A press while closed does nothing when opening is not allowed; a press while open
            // always reaches Toggle and closes.
            if (!IsOpen && !canOpen) return;
            // Ignored while the application is unfocused or the pause menu is open.
            if (Application.isFocused && !PauseView.IsPauseOpen) Toggle();
        }

        private void ReleaseLease()
        {
            // The field is cleared before Dispose so a second call, even from inside Dispose,
            // finds nothing to release.
            IDisposable lease = m_Lease;
            m_Lease = null;
            lease?.Dispose();
        }

        private void ResolveAction()
        {
            if (m_ActionResolved) return;
            m_ActionResolved = true;
            InputActionAsset asset = InputSystem.actions;
            m_Toggle = asset != null ? asset.FindAction(InventoryAction, throwIfNotFound: false) : null;
            if (m_Toggle == null)
            {
                GqLog.Warn(LogCategory, "Input action 'Player/Inventory' not found; the inventory opens only with a container.");
                return;
            }
            // Enables the action if disabled so WasPressedThisFrame can report presses.
            if (!m_Toggle.enabled) m_Toggle.Enable();
        }

        private void BuildSlots(VisualElement parent, int start, int count)
        {
            parent?.Clear();
            for (int i = 0; i < count; i++)
            {
                // Passing false marks it as a storage slot; its index is the inventory slot index
                // sent in requests.
                var slot = new InventorySlotElement(start + i, false);
                m_Slots[start + i] = slot;
                parent?.Add(slot);
            }
        }

        private void ApplyOpenState()
        {
            // Window display follows IsOpen; the container and crafting panels are switched
            // separately below.
            UiElements.SetVisible(m_Window, IsOpen);
            // The overlay catches pointer input only while the window is open, so clicks reach what lies beneath otherwise.
            VisualElement overlay = m_Panel?.parent;
            while (overlay != null && overlay.name != RootName) overlay = overlay.parent;
            // The loop walks up from the panel to the element named RootName; if none is found,
            // picking is left unchanged.
            if (overlay != null) overlay.pickingMode = IsOpen ? PickingMode.Position : PickingMode.Ignore;
            if (!IsOpen)
            {
                // Adding the enter class on close readies the closed pose for the next PlayEnter.
                m_Window?.AddToClassList(WindowEnterUssClassName);
                // Closing drops an active drag and the tooltip so neither survives into the next
                // session.
                m_Drag.Cancel();
                m_Tooltip.Hide();
                m_HoverSlot = null;
                UiElements.SetVisible(m_ContainerPanel, false);
                UiElements.SetVisible(m_CraftingPanel, false);
                return;
            }
            // Container panel visibility is left to ApplyContainer, which depends on the view's
            // slots.
            UiElements.SetVisible(m_CraftingPanel, m_CraftStation != null);
        }

        /// <summary>Shortly after display turns on, so the entering rule transitions from its closed pose.</summary>
        private void PlayEnter()
        {
            VisualElement window = m_Window;
            if (window == null) return;
            window.AddToClassList(WindowEnterUssClassName);
            // The closure captures the local element, so the removal applies to this window even
            // if m_Window is cleared or replaced before it runs.
            window.schedule.Execute(() => window.RemoveFromClassList(WindowEnterUssClassName)).StartingIn(WindowEnterDelayMs);
        }

        private void ApplyDirty()
        {
            PlayerInventory inventory = m_Inventory;
            ItemDatabase catalog = inventory != null ? inventory.Catalog : null;
            if (m_DirtyMask != 0u)
            {
                // Snapshot then clear: SlotsChanged events raised during the loop set fresh bits
                // for the next frame instead of being lost.
                uint mask = m_DirtyMask;
                m_DirtyMask = 0u;
                for (int i = 0; i < m_Slots.Length; i++)
                {
                    if ((mask & (1u << i)) == 0u || m_Slots[i] == null) continue;
                    // With no inventory every marked slot paints as empty.
                    ItemStack stack = inventory != null ? inventory.GetSlot(i) : ItemStack.Empty;
                    m_Slots[i].SetStack(stack, DefinitionOf(catalog, stack));
                }
                // Slot contents changed, so recipe have/need counts and availability are rebuilt
                // too.
                m_CraftingDirty = true;
            }

            int armor = inventory != null ? inventory.ClientArmorPoints : 0;
            // The label is rewritten only when the value differs from the last one written.
            if (armor != m_LastArmor)
            {
                m_LastArmor = armor;
                UiElements.SetText(m_ArmorTotal, "Armour " + armor.ToString(CultureInfo.InvariantCulture));
            }

            // The flag is cleared before painting so a view change during ApplyContainer triggers
            // another paint next frame.
            if (m_ContainerDirty)
            {
                m_ContainerDirty = false;
                ApplyContainer(catalog);
            }
        }

        private void ApplyContainer(ItemDatabase catalog)
        {
            ClientContainerView view = m_View;
            ItemStack[] slots = view?.Slots;
            // The panel shows only while the window is open and the view has slots.
            bool visible = IsOpen && slots != null;
            UiElements.SetVisible(m_ContainerPanel, visible);
            if (!visible) return;

            if (m_ContainerSlots.Length != slots.Length)
            {
                // A drag that started from a container slot is cancelled, because its source
                // element is about to be removed from the grid.
                if (m_Drag.Source != null && m_Drag.Source.InContainer) m_Drag.Cancel();
                m_ContainerGrid?.Clear();
                m_ContainerSlots = new InventorySlotElement[slots.Length];
                for (int i = 0; i < slots.Length; i++)
                {
                    m_ContainerSlots[i] = new InventorySlotElement(i, inContainer: true);
                    m_ContainerGrid?.Add(m_ContainerSlots[i]);
                }
            }

            // Every container slot is repainted on each container change; there is no per-slot
            // mask on this side.
            for (int i = 0; i < slots.Length; i++)
                m_ContainerSlots[i].SetStack(slots[i], DefinitionOf(catalog, slots[i]));

            // Bags read "Loot Bag"; any other kind reads from its tier, e.g. tier 2 gives "Tier 2
            // Chest".
            UiElements.SetText(m_ContainerTitle, view.Kind == ContainerKind.Bag
                ? "Loot Bag"
                : "Tier " + ((int)view.Tier).ToString(CultureInfo.InvariantCulture) + " Chest");
        }

        private void UpdateSlotStates(float now)
        {
            PlayerInventory inventory = m_Inventory;
            // -1 matches no slot, so nothing shows as selected when there is no inventory.
            int selected = inventory != null ? inventory.SelectedHotbar.Value : -1;
            for (int i = 0; i < m_Slots.Length; i++)
            {
                InventorySlotElement slot = m_Slots[i];
                if (slot == null) continue;
                // Pending state comes from the inventory per slot and is reapplied every frame.
                slot.SetPending(inventory != null && inventory.IsPending(i));
                slot.SetSelected(i == selected);
            }
            // A take highlight ends after ContainerPendingSeconds even if no new view arrives.
            if (m_PendingContainerSlot >= 0 && now >= m_PendingContainerUntil) m_PendingContainerSlot = -1;
            for (int i = 0; i < m_ContainerSlots.Length; i++)
                m_ContainerSlots[i].SetPending(i == m_PendingContainerSlot);
        }

        private static ItemDefinition DefinitionOf(ItemDatabase catalog, ItemStack stack)
        {
            // Empty stacks and a missing catalog give a null definition, which also suppresses the
            // tooltip for that slot.
            return catalog != null && !stack.IsEmpty ? catalog.Get(stack.itemId) : null;
        }

        private void ApplyCrafting()
        {
            bool visible = IsOpen && m_CraftStation != null;
            UiElements.SetVisible(m_CraftingPanel, visible);
            // Hides the panel when closed or without a station; with no inventory nothing inside
            // is touched.
            if (!visible || m_Inventory == null) return;

            // The request wait timed out with no reply, so the buttons are rebuilt to unlock.
            if (m_CraftPendingUntil > 0f && Time.unscaledTime >= m_CraftPendingUntil)
            {
                m_CraftPendingUntil = 0f;
                m_CraftingDirty = true; // Re-enable the buttons even when nothing else changed.
            }

            // A change of active recipe clears the wait, forces the progress text and rebuilds the
            // list so the active row style moves.
            ushort activeRecipe = m_Inventory.ActiveCraftRecipe.Value;
            if (activeRecipe != m_LastCraftRecipe)
            {
                m_LastCraftRecipe = activeRecipe;
                m_LastCraftProgress = int.MinValue; // A new recipe always repaints the bar.
                m_CraftPendingUntil = 0f;
                m_CraftingDirty = true;
            }

            if (m_CraftingDirty) BuildCraftingRecipes();

            // When the id resolves to no recipe, the bar shows the idle prompt.
            RecipeDefinition active = m_Inventory.Recipes != null ? m_Inventory.Recipes.Get(activeRecipe) : null;
            if (active == null)
            {
                // The idle text is written once, using -1 as its cache value.
                if (m_LastCraftProgress != -1)
                {
                    m_LastCraftProgress = -1;
                    UiElements.SetText(m_CraftingProgress, "Choose a recipe");
                    m_CraftingProgressBox?.RemoveFromClassList(ProgressActiveUssClassName);
                    SetCraftFill(0f);
                }
                return;
            }

            NetworkManager network = m_Inventory.NetworkManager;
            // Server time is compared with CraftEndsAt, a server-clock value; local unscaled time
            // is only a fallback without a network manager.
            double now = network != null ? network.ServerTime.Time : Time.unscaledTimeAsDouble;
            double remaining = Math.Max(0d, m_Inventory.CraftEndsAt.Value - now);
            // The bar updates every frame, subject to SetCraftFill's own threshold; only the text
            // is limited to tenth-second steps.
            SetCraftFill(CraftFill(remaining, active.craftSeconds));

            // Repaint only when the 0.1s display value changes, not 60 times a second.
            int remainingTenths = (int)Math.Min(int.MaxValue - 1, Math.Round(remaining * 10d, MidpointRounding.AwayFromZero));
            if (remainingTenths == m_LastCraftProgress) return;
            m_LastCraftProgress = remainingTenths;
            m_CraftingProgressBox?.AddToClassList(ProgressActiveUssClassName);
            // Falls back to the recipe id when the recipe has no output item.
            string name = active.output != null ? active.output.DisplayNameOrId : active.id;
            UiElements.SetText(m_CraftingProgress, "Crafting " + name + "  " + (remainingTenths / 10d).ToString("0.0", CultureInfo.InvariantCulture) + "s");
        }

        /// <summary>Filled fraction for the progress bar. Instant crafts (<c>craftSeconds</c> 0) read as full.</summary>
        public static float CraftFill(double remainingSeconds, float craftSeconds)
        {
            // A non-positive duration returns full, which also avoids dividing by zero.
            if (craftSeconds <= 0f) return 1f;
            double fill = 1d - remainingSeconds / craftSeconds;
            // Example: 1.5 s left of 6 gives 0.75. More time left than the duration gives a
            // negative value, clamped to 0.
            return (float)Math.Max(0d, Math.Min(1d, fill));
        }

        private void SetCraftFill(float fill)
        {
            // Changes under 0.002 are skipped so the style is not rewritten every frame for
            // invisible steps.
            if (m_CraftingProgressFill == null || Math.Abs(fill - m_LastCraftFill) < 0.002f) return;
            m_LastCraftFill = fill;
            // The fill element is scaled horizontally only; 0 draws it empty and 1 at full width.
            m_CraftingProgressFill.style.scale = new StyleScale(new Scale(new Vector3(fill, 1f, 1f)));
        }

        private void BuildCraftingRecipes()
        {
            // Cleared first so a click handler that sets it again during this frame schedules one
            // more rebuild.
            m_CraftingDirty = false;
            // The whole list is rebuilt, dropping the old buttons and their click handlers.
            m_CraftingRecipes?.Clear();
            PlayerInventory inventory = m_Inventory;
            RecipeDatabase recipes = inventory != null ? inventory.Recipes : null;
            ItemDatabase items = inventory != null ? inventory.Catalog : null;
            CraftingStation station = m_CraftStation;
            if (recipes == null || items == null || station == null) return;

            UiElements.SetText(m_CraftingTitle, station.DisplayName);
            ushort activeRecipe = inventory.ActiveCraftRecipe.Value;
            // Buttons are usable only while nothing is crafting and no request is waiting for a
            // reply.
            bool idle = !inventory.IsCrafting && Time.unscaledTime >= m_CraftPendingUntil;
            int shown = 0;
            for (int i = 0; i < recipes.Count; i++)
            {
                // Recipe ids are 1-based: list position i maps to id i + 1, so ids 1 to Count are
                // tried and gaps are skipped.
                ushort recipeId = (ushort)(i + 1);
                RecipeDefinition recipe = recipes.Get(recipeId);
                if (recipe == null) continue;
                // Recipe filter: the hand recipes everywhere, staffed recipes only at the station that runs them.
                if (recipe.station != CraftingStationType.None && recipe.station != station.StationType) continue;

                bool hasAll = HasIngredients(inventory, items, recipe);
                var row = BuildRecipeRow(recipe, inventory, items, hasAll, recipeId == activeRecipe);
                // A disabled row still shows, styled as missing or active, but cannot be clicked.
                row.SetEnabled(idle && hasAll);
                // Copied into a local per iteration so each handler sends its own recipe id.
                ushort requested = recipeId;
                row.clicked += () =>
                {
                    // Re-checks state at click time because the window, station or wait may have
                    // changed since the button was built.
                    if (m_Inventory == null || m_CraftStation == null || Time.unscaledTime < m_CraftPendingUntil) return;
                    // Starts the wait before sending so a second click in the same frame is
                    // ignored.
                    m_CraftPendingUntil = Time.unscaledTime + CraftRequestSeconds;
                    GameAudio.Play(GameSound.UiConfirm, 0.7f);
                    m_Inventory.RequestCraft(requested, m_CraftStation);
                    m_CraftingDirty = true; // Re-evaluate hasAll and the busy lock on the next frame.
                };
                m_CraftingRecipes?.Add(row);
                shown++;
            }

            if (shown == 0)
                m_CraftingRecipes?.Add(UiElements.CreateLabel("Nothing to craft here", "crafting-empty"));
        }

        /// <summary>One recipe button: output icon or letter tile, the recipe name (with count) and a right-aligned craft time above the
        /// ingredient list with its have/need.</summary>
        private static Button BuildRecipeRow(RecipeDefinition recipe, PlayerInventory inventory, ItemDatabase items, bool hasAll, bool active)
        {
            // The button name is the prefix plus the recipe's id string, so each row can be found
            // by name.
            var row = new Button { text = string.Empty, name = CraftRecipePrefix + recipe.id };
            row.AddToClassList(RecipeUssClassName);
            // The missing style is skipped on the active row so a recipe in progress does not read
            // as unavailable.
            row.EnableInClassList(RecipeMissingUssClassName, !hasAll && !active);
            row.EnableInClassList(RecipeActiveUssClassName, active);

            ItemDefinition output = recipe.output;
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("crafting-recipe__icon");
            // Without an output item the icon takes the Common rarity class and a grey tile.
            icon.AddToClassList(InventorySlotElement.RarityClass(output != null ? output.rarity : ItemRarity.Common));
            // An item icon is used when present; otherwise a tinted tile shows the item's first
            // letter.
            if (output != null && output.icon != null) icon.style.backgroundImage = new StyleBackground(output.icon);
            else
            {
                icon.style.backgroundColor = output != null ? output.tint : new Color(0.45f, 0.45f, 0.45f, 1f);
                icon.Add(UiElements.CreateLabel(InventorySlotElement.FirstLetter(output), "crafting-recipe__letter"));
            }
            row.Add(icon);

            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("crafting-recipe__body");

            // Output name (with count) and craft time on the same line.
            var header = new VisualElement { pickingMode = PickingMode.Ignore };
            header.AddToClassList("crafting-recipe__header");
            // Counts below 1 display as 1; the multiplier appears only above 1, e.g. 4 shows "Name
            // ×4".
            int outputCount = Math.Max(1, recipe.outputCount);
            string outputName = output != null ? output.DisplayNameOrId : recipe.id;
            header.Add(UiElements.CreateLabel(outputCount > 1 ? outputName + "  ×" + outputCount.ToString(CultureInfo.InvariantCulture) : outputName, "crafting-recipe__name"));
            header.Add(UiElements.CreateLabel(FormatCraftTime(recipe.craftSeconds), "crafting-recipe__time"));
            body.Add(header);

            var ingredientList = new VisualElement { pickingMode = PickingMode.Ignore };
            ingredientList.AddToClassList("crafting-recipe__ingredients");
            if (recipe.inputs != null)
                for (int j = 0; j < recipe.inputs.Count; j++)
                {
                    RecipeIngredient ingredient = recipe.inputs[j];
                    // Null ingredients or ones without an item are left out of the list.
                    if (ingredient?.item == null) continue;
                    int need = Math.Max(1, ingredient.count);
                    // An item the database has no network id for reads as 0 held.
                    int have = items.TryGetNetworkId(ingredient.item, out ushort id) ? CountHeld(inventory, id) : 0;
                    var line = new VisualElement { pickingMode = PickingMode.Ignore };
                    line.AddToClassList(IngredientUssClassName);
                    // Marked missing per line, so a row can show some ingredients satisfied and
                    // others not.
                    line.EnableInClassList(IngredientMissingUssClassName, have < need);
                    line.Add(UiElements.CreateLabel(ingredient.item.DisplayNameOrId, "crafting-ingredient__name"));
                    line.Add(UiElements.CreateLabel(FormatHaveNeed(have, need), "crafting-ingredient__count"));
                    ingredientList.Add(line);
                }
            body.Add(ingredientList);

            row.Add(body);
            return row;
        }

        /// <summary>Clamped for display: the held count to 0..999, the need to at least 1.</summary>
        public static string FormatHaveNeed(int have, int need)
        {
            // Example: have 1200 and need 0 display as "999/1"; a negative held count shows as 0.
            return Math.Max(0, Math.Min(999, have)).ToString(CultureInfo.InvariantCulture) + "/" + Math.Max(1, need).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Craft duration tag; a zero duration reads as "Instant".</summary>
        public static string FormatCraftTime(float craftSeconds)
        {
            // Example: 12 seconds displays as "12.0s"; zero or a negative value displays as
            // "Instant".
            return craftSeconds > 0f ? craftSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s" : "Instant";
        }

        /// <summary>Items this player holds across the hotbar and backpack slots, for the have/need display only.</summary>
        private static int CountHeld(PlayerInventory inventory, ushort itemId)
        {
            int held = 0;
            // Scans slot indices from 0 up to StorageSize and sums the counts of every stack with
            // a matching id, e.g. stacks of 3 and 5 give 8.
            for (int i = 0; i < InventoryLayout.StorageSize; i++)
            {
                ItemStack stack = inventory.GetSlot(i);
                if (stack.itemId == itemId) held += stack.count;
            }
            return held;
        }

        /// <summary>Display mirror of the server's check: the total of each ingredient across the hotbar and backpack, and an
        /// unknown ingredient never passes. Display only, the server re-derives.</summary>
        private static bool HasIngredients(PlayerInventory inventory, ItemDatabase items, RecipeDefinition recipe)
        {
            // Needs are merged by item, so one item listed twice with counts 2 and 3 must be held
            // 5 times in total.
            var needed = new Dictionary<ushort, int>();
            // A null input list never passes; an empty but present list passes, since nothing is
            // required.
            if (recipe.inputs == null) return false;
            for (int i = 0; i < recipe.inputs.Count; i++)
            {
                RecipeIngredient ingredient = recipe.inputs[i];
                // Any null ingredient or item without a network id fails the whole recipe at once.
                if (ingredient?.item == null || !items.TryGetNetworkId(ingredient.item, out ushort id)) return false;
                needed[id] = (needed.TryGetValue(id, out int held) ? held : 0) + Math.Max(1, ingredient.count);
            }
            foreach (var pair in needed)
                if (CountHeld(inventory, pair.Key) < pair.Value) return false;
            return true;
        }

        private void OnHoverMove(PointerMoveEvent evt)
        {
            // Resolves the slot under the pointer, or null over anything else.
            InventorySlotElement slot = InventoryDragController.SlotOf(evt.target as VisualElement);
            // The delay clock restarts only on a change of slot, so moving within one slot keeps
            // the tooltip counting.
            if (!ReferenceEquals(slot, m_HoverSlot))
            {
                m_HoverSlot = slot;
                m_HoverSince = Time.unscaledTime;
            }
            m_HoverPosition = evt.position;
        }

        private void OnHoverLeave(PointerLeaveEvent evt)
        {
            // Leaving the content clears the hover, so the tooltip hides on the next Refresh.
            m_HoverSlot = null;
        }

        private void UpdateTooltip(float now)
        {
            // No tooltip while dragging or over a slot without a definition.
            ItemDefinition definition = m_HoverSlot != null && !m_Drag.IsDragging ? m_HoverSlot.Definition : null;
            // Appears after 0.3 s of hover and then follows the last pointer position each frame.
            if (definition != null && now - m_HoverSince >= 0.3f)
            {
                m_Tooltip.Show(definition, m_HoverPosition);
                return;
            }
            if (m_Tooltip.Shown != null) m_Tooltip.Hide();
        }

        // Optimistic highlight only: container writes are admitted on container state the client cannot see, so those
        // drops stay live and a declined one comes back as feedback. Inventory-only moves are recomputed by the server,
        // so the client's check must match its rule or players read a rejectable drop as legal.
        private bool IsDropTarget(InventorySlotElement source, InventorySlotElement target)
        {
            // Storage to storage is allowed; storage to container only while the container accepts
            // puts; container to storage is allowed; container to container never.
            if (!source.InContainer) return !target.InContainer || ContainerAcceptsPut();
            return !target.InContainer;
        }

        /// <summary>Asks the container whether it accepts a put; without a resolved container, only the view's kind decides.</summary>
        private bool ContainerAcceptsPut()
        {
            ClientContainerView view = m_View;
            if (view == null) return false;
            // A resolved container answers for itself; otherwise only a chest-kind view accepts
            // puts.
            return view.Container != null ? view.Container.AcceptsPut : view.Kind == ContainerKind.Chest;
        }

        private void OnDropped(InventorySlotElement source, InventorySlotElement target, bool outside, bool ctrl)
        {
            PlayerInventory inventory = m_Inventory;
            // Rechecks the stack at drop time, since it may have emptied during the drag.
            if (inventory == null || source.Stack.IsEmpty) return;

            if (source.InContainer)
            {
                // Drops from a container onto nothing or onto another container slot are ignored.
                if (target == null || target.InContainer) return;
                // The view check comes first, so no token is spent when there is no container.
                if (m_View == null || !TryPace(ref m_SlotBucket)) return;
                GameAudio.Play(GameSound.InventoryMove, 0.68f);
                inventory.RequestTake(source.SlotIndex, target.SlotIndex);
                // Highlights the source container slot until the next view arrives or the pending
                // time runs out.
                MarkContainerPending(source.SlotIndex);
                return;
            }

            if (target == null)
            {
                // Only a release outside the window drops; ctrl drops a single item, otherwise the
                // whole stack.
                if (!outside || !TryPace(ref m_DropBucket)) return;
                GameAudio.Play(GameSound.InventoryDrop, 0.78f);
                inventory.RequestDrop(source.SlotIndex, ctrl ? 1 : source.Stack.count);
                return;
            }

            if (!target.InContainer)
            {
                // Storage-to-storage move; the server recomputes whether it is legal.
                if (!TryPace(ref m_SlotBucket)) return;
                GameAudio.Play(GameSound.InventoryMove, 0.62f);
                inventory.RequestMove(source.SlotIndex, target.SlotIndex);
                return;
            }

            // Put-down follows the container's acceptance.
            bool accepts = ContainerAcceptsPut();
            if (accepts && TryPace(ref m_SlotBucket))
            {
                GameAudio.Play(GameSound.InventoryMove, 0.68f);
                inventory.RequestPut(source.SlotIndex, target.SlotIndex);
            }
        }

        private void OnShiftClicked(InventorySlotElement slot)
        {
            PlayerInventory inventory = m_Inventory;
            // The token is spent before the branch, so a container shift-click without a view
            // still uses one.
            if (inventory == null || slot.Stack.IsEmpty || !TryPace(ref m_SlotBucket)) return;
            if (slot.InContainer)
            {
                if (m_View == null) return;
                GameAudio.Play(GameSound.InventoryMove, 0.68f);
                // -1 sends the take without naming a destination slot.
                inventory.RequestTake(slot.SlotIndex, -1);
                MarkContainerPending(slot.SlotIndex);
            }
            else
            {
                GameAudio.Play(GameSound.InventoryMove, 0.64f);
                inventory.RequestQuickMove(slot.SlotIndex);
            }
        }

        /// <summary>Pick-half. Storage-only by design: the split packet carries both indices as storage slots, so a split
        /// out of a container would land in the wrong place.</summary>
        private void OnRightClicked(InventorySlotElement slot)
        {
            PlayerInventory inventory = m_Inventory;
            // Needs at least two items; container slots and single items ignore right-click.
            if (inventory == null || slot.InContainer || slot.Stack.count < 2) return;
            // Looks for a free slot before pacing, so a full inventory shows its notice without
            // spending a token.
            int empty = FirstEmptyStorage(inventory, slot.SlotIndex);
            if (empty < 0)
            {
                ShowFeedback("No free slot");
                return;
            }
            if (!TryPace(ref m_SlotBucket)) return;
            GameAudio.Play(GameSound.InventoryMove, 0.58f);
            // The amount passed rounds up: a stack of 5 sends 3, a stack of 4 sends 2.
            inventory.RequestSplit(slot.SlotIndex, empty, (slot.Stack.count + 1) / 2);
        }

        private static int FirstEmptyStorage(PlayerInventory inventory, int except)
        {
            for (int i = 0; i < InventoryLayout.StorageSize; i++)
                if (i != except && inventory.GetSlot(i).IsEmpty) return i;
            return -1;
        }

        private void MarkContainerPending(int slot)
        {
            m_PendingContainerSlot = slot;
            m_PendingContainerUntil = Time.unscaledTime + ContainerPendingSeconds;
        }

        /// <summary>Client pacing: refuses with the same notice as a server cooldown reject.</summary>
        private bool TryPace(ref Bucket bucket)
        {
            // A refusal raises the same "Slow down" notice a server RateLimited reply produces.
            if (bucket.TryTake(Time.unscaledTime)) return true;
            ShowFeedback("Slow down");
            return false;
        }

        private void OnFeedback(InventoryFeedback feedback)
        {
            // Any answer to a craft packet ends the client's wait, so a decline never strands the button on the timeout.
            if (feedback.Action == QuasaVik.Gameplay.Items.InventoryAction.Craft)
            {
                m_CraftPendingUntil = 0f;
                m_CraftingDirty = true;
            }
            string text = Describe(feedback.Reason);
            // Describe returns null only for None, so a plain success shows no notice.
            if (text != null) ShowFeedback(text);
        }

        private void ShowFeedback(string text)
        {
            // The error sound plays even when the label is missing.
            GameAudio.Play(GameSound.Error, 0.66f);
            if (m_Feedback == null) return;
            UiElements.SetText(m_Feedback, text);
            m_Feedback.RemoveFromClassList(FeedbackHiddenUssClassName);
            m_FeedbackShown = true;
            // Each notice restarts the timer, so a new notice stays up its full two seconds.
            m_FeedbackUntil = Time.unscaledTime + FeedbackSeconds;
        }

        private void UpdateFeedback(float now)
        {
            // Hides once the time has passed; nothing is done while no notice is shown.
            if (!m_FeedbackShown || now < m_FeedbackUntil) return;
            m_FeedbackShown = false;
            m_Feedback?.AddToClassList(FeedbackHiddenUssClassName);
        }

        /// <summary>Player-facing text for a rejection; <c>null</c> when there is nothing worth saying.</summary>
        public static string Describe(QuasaVik.Core.Interaction.InteractionReject reason)
        {
            switch (reason)
            {
                case QuasaVik.Core.Interaction.InteractionReject.None: return null;
                case QuasaVik.Core.Interaction.InteractionReject.Dead: return "You are eliminated";
                case QuasaVik.Core.Interaction.InteractionReject.PhaseLocked: return "Not right now";
                case QuasaVik.Core.Interaction.InteractionReject.OutOfRange: return "Too far away";
                case QuasaVik.Core.Interaction.InteractionReject.NoLineOfSight: return "Can't reach that";
                case QuasaVik.Core.Interaction.InteractionReject.NotViewing: return "The container is closed";
                case QuasaVik.Core.Interaction.InteractionReject.Stale: return "That changed, try again";
                case QuasaVik.Core.Interaction.InteractionReject.Malformed: return "Not possible";
                case QuasaVik.Core.Interaction.InteractionReject.RateLimited: return "Slow down";
                case QuasaVik.Core.Interaction.InteractionReject.InventoryFull: return "Inventory full";
                case QuasaVik.Core.Interaction.InteractionReject.TargetOccupied: return "That slot is taken";
                case QuasaVik.Core.Interaction.InteractionReject.InvalidPlacement: return "That doesn't go there";
                case QuasaVik.Core.Interaction.InteractionReject.ContainerFull: return "The container is full";
                case QuasaVik.Core.Interaction.InteractionReject.PutNotAllowed: return "You can only take from a bag";
                case QuasaVik.Core.Interaction.InteractionReject.RequiredTool: return "You need the right tool";
                case QuasaVik.Core.Interaction.InteractionReject.ToolTooWeak: return "That tool is too weak";
                case QuasaVik.Core.Interaction.InteractionReject.Depleted: return "That resource is depleted";
                case QuasaVik.Core.Interaction.InteractionReject.Cooldown: return "Wait before gathering again";
                case QuasaVik.Core.Interaction.InteractionReject.WrongStation: return "Use the required crafting station";
                case QuasaVik.Core.Interaction.InteractionReject.MissingIngredients: return "Missing ingredients";
                case QuasaVik.Core.Interaction.InteractionReject.AlreadyCrafting: return "Already crafting";
                // Any reject value without its own case reads as "Not possible".
                default: return "Not possible";
            }
        }
    }
}
