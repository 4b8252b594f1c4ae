/*
 * Drives the in-match HUD from networked match and player state, writing to UI elements only when
 * a shown value changes. OnBind resolves the named elements and binds the banner, kill feed,
 * hotbar, team panel, combat and minimap widgets, then clears every cache so the next Refresh
 * repaints everything. Refresh hides the HUD on a server-only or disconnected process. Otherwise
 * it treats unspawned match and avatar references as absent and updates the timer, counts, combat,
 * minimap, vitals, spectating, hotbar and prompt in turn. Global events feed the banner queue,
 * kill feed and team panel between ticks, and inventory slot changes collect in a dirty bitmask
 * that Refresh drains. A hotbar click is sent to the server as a request, and the ring follows the
 * server's value after a short hold window.
 */
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Controls;
using QuasaVik.Client.Presentation;
using QuasaVik.Core.Items;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Common;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The HUD orchestrator: mount nodes, event subscriptions, and one per-frame entry point.
    /// Everything it shows is read from the networked state of
    /// <see cref="MatchControllerBase.Active"/> and the local player, so a client that joins
    /// mid-match paints the timer, badge, and counts on its first tick. The per-frame rule is
    /// that every label and class write is guarded against the value it last showed.
    /// </summary>
    public sealed class HudView : UiDocumentView
    {
        /// <summary>
        /// These chip timings feed StepChip. The chip waits 0.35 s after the last hit, then closes
        /// the gap at a rate that keeps e^-7 of it per second, about 0.09 %.
        /// </summary>
        public const float ChipHoldSeconds = 0.35f;
        public const float ChipEaseRate = 7f;
        /// <summary>
        /// LowHealthPulseOn flips state every 0.45 s, so one on-off cycle lasts 0.9 s.
        /// </summary>
        public const float LowHealthPulseSeconds = 0.45f;

        /// <summary>
        /// These USS class names are toggled with EnableInClassList, and each toggle is guarded by
        /// a mirrored flag or by the timer key.
        /// </summary>
        private const string LowHealthClass = "vital--low";
        private const string LowHealthPulseClass = "vital--pulse";
        private const string TimerWarningClass = "hud-timer--warning";

        /// <summary>
        /// Bit i stands for hotbar slot i, and 31 sets bits 0 through 4. OnSlotsChanged drops any
        /// change bits outside those five.
        /// </summary>
        private const uint HotbarMask = 31u;
        // Long enough to cover a LAN round trip.
        private const float SelectionSnapSeconds = 0.5f;

        /// <summary>
        /// The widgets are created once with the view, rebound to fresh elements on each OnBind and
        /// detached by OnUnbind.
        /// </summary>
        private readonly HudAnnouncementBanner m_Banner = new HudAnnouncementBanner();
        private readonly HudKillFeed m_KillFeed = new HudKillFeed();
        private readonly HudHotbar m_Hotbar = new HudHotbar();
        private readonly HudTeamPanel m_TeamPanel = new HudTeamPanel();
        private readonly HudCombat m_Combat = new HudCombat();
        private readonly HudMinimap m_Minimap = new HudMinimap();

        /// <summary>
        /// OnBind resolves these element references and OnUnbind clears them; between those calls
        /// the update methods write through them.
        /// </summary>
        private Label m_TimerLabel;
        private VisualElement m_GraceBadge;
        private Label m_GraceLabel;
        private Label m_AliveLabel;
        private Label m_AliveCaption;
        private Label m_AliveSubLabel;
        private VisualElement m_HealthFill;
        private VisualElement m_HealthChip;
        private VisualElement m_HealthVital;
        private Label m_HealthLabel;
        private VisualElement m_HungerFill;
        private Label m_HungerLabel;
        private Label m_SpectatingLabel;
        private VisualElement m_Vitals;
        private VisualElement m_HotbarRoot;
        private Label m_InteractPrompt;

        /// <summary>
        /// This is the inventory whose SlotsChanged event is currently subscribed. Only
        /// BindInventory changes it, so every subscribe is paired with an unsubscribe.
        /// </summary>
        private PlayerInventory m_Inventory;
        // All slots dirty until the first sync: the hotbar fills itself in on the first tick.
        private uint m_HotbarDirty = HotbarMask;
        // The last slot we asked the server for, and when: until the server's SelectedHotbar
        // catches up, keep the ring there instead of flickering back to the old one.
        private int m_SelectRequested = -1;
        /// <summary>
        /// This is the unscaled time of the last request, compared against SelectionSnapSeconds in
        /// UpdateInventory.
        /// </summary>
        private float m_SelectRequestedAt;
        /// <summary>
        /// It starts as the empty string rather than null, so a first tick with no prompt (null)
        /// differs from it and hides the label.
        /// </summary>
        private string m_LastPrompt = string.Empty;

        // Cached write values: a label or class is only written when its value changes.
        private int m_TimerKey = int.MinValue;
        /// <summary>
        /// -1 means the badge is hidden; int.MinValue means nothing has been shown yet, so the
        /// first tick writes even a hidden badge.
        /// </summary>
        private int m_BadgeKey = int.MinValue;
        /// <summary>
        /// The -1 sentinels cannot match a real count or team mode, which forces UpdateAlive to
        /// repaint on its first call.
        /// </summary>
        private int m_LastAlive = -1;
        private int m_LastStarting = -1;
        private int m_LastAliveTeams = -1;
        private int m_LastStartingTeams = -1;
        private int m_LastTeamMode = -1;
        private int m_LastHealth = -1;
        /// <summary>
        /// SetBar compares fractions with a 0.001 tolerance, and the -1 start guarantees the first
        /// width write.
        /// </summary>
        private float m_LastHealthFraction = -1f;
        private int m_LastHunger = -1;
        private float m_LastHungerFraction = -1f;
        // The red damage-chip's own sliding position: -1 until the first bind, then always the
        // last fraction it eased to. m_ChipFill is the drain target it holds position against;
        // m_ChipDamagedAt is the unscaled stamp of the last decrease.
        private float m_Chip = -1f;
        /// <summary>
        /// This is the last chip width written to the element; the width is rewritten only when
        /// m_Chip moves more than 0.001 away from it.
        /// </summary>
        private float m_ChipShown = -1f;
        private float m_ChipFill = -1f;
        private float m_ChipDamagedAt = float.NegativeInfinity;
        /// <summary>
        /// These flags mirror the two low-health classes, so SetLowHealth toggles each class only
        /// when its state changes.
        /// </summary>
        private bool m_LowHealthShown;
        private bool m_PulseShown;
        /// <summary>
        /// It stays false until UpdateSpectating has painted once, which forces the first write
        /// whatever the other cached fields hold.
        /// </summary>
        private bool m_SpectatingValid;
        private bool m_LastSpectatingShown;
        private PlayerAvatar m_LastSpectatingTarget;
        private Unity.Collections.FixedString32Bytes m_LastSpectatingName;
        private bool m_Subscribed;

        /// <summary>Hotbar slot the ring is resting on (last request until the server agrees).</summary>
        public int SelectedHotbarSlot => m_Hotbar.Selected;

        /// <summary>A hotbar slot was clicked; <see cref="SelectedHotbarSlot"/> says which won.</summary>
        public event System.Action<int> HotbarSelectionChanged
        {
            // Subscribers attach straight to the hotbar widget, next to this view's own
            // OnHotbarSelected handler.
            add => m_Hotbar.SelectionChanged += value;
            remove => m_Hotbar.SelectionChanged -= value;
        }

        // The flag keeps the subscriptions to exactly once.
        protected override void OnEnable()
        {
            base.OnEnable();

            if (m_Subscribed)
            {
                return;
            }

            // Four handlers are attached: two global gameplay events, the local team change, and
            // the hotbar click that becomes a server request.
            m_Subscribed = true;
            GameplayEvents.AnnouncementReceived += OnAnnouncement;
            GameplayEvents.KillFeedReceived += OnKillFeed;
            LocalTeam.Changed += OnTeamChanged;
            m_Hotbar.SelectionChanged += OnHotbarSelected;
        }

        protected override void OnDisable()
        {
            if (m_Subscribed)
            {
                m_Subscribed = false;
                GameplayEvents.AnnouncementReceived -= OnAnnouncement;
                GameplayEvents.KillFeedReceived -= OnKillFeed;
                LocalTeam.Changed -= OnTeamChanged;
                m_Hotbar.SelectionChanged -= OnHotbarSelected;
            }

            // Dropping the inventory here unsubscribes SlotsChanged and marks every slot dirty, so
            // re-enabling rebuilds the hotbar from the inventory on the next tick.
            BindInventory(null);
            base.OnDisable();
        }

        protected override void OnBind(VisualElement root)
        {
            m_TimerLabel = UiElements.Require<Label>(root, "timer-label", "HudView");
            m_GraceBadge = UiElements.Require<VisualElement>(root, "grace-badge", "HudView");
            m_GraceLabel = UiElements.Require<Label>(root, "grace-label", "HudView");
            m_AliveLabel = UiElements.Require<Label>(root, "alive-label", "HudView");
            m_AliveCaption = UiElements.Require<Label>(root, "alive-caption", "HudView");
            m_AliveSubLabel = UiElements.Require<Label>(root, "alive-sub-label", "HudView");
            m_HealthFill = UiElements.Require<VisualElement>(root, "health-fill", "HudView");
            m_HealthChip = UiElements.Require<VisualElement>(root, "health-chip", "HudView");
            m_HealthVital = UiElements.Require<VisualElement>(root, "health-vital", "HudView");
            m_HealthLabel = UiElements.Require<Label>(root, "health-label", "HudView");
            m_HungerFill = UiElements.Require<VisualElement>(root, "hunger-fill", "HudView");
            m_HungerLabel = UiElements.Require<Label>(root, "hunger-label", "HudView");
            m_SpectatingLabel = UiElements.Require<Label>(root, "spectating-label", "HudView");
            m_HotbarRoot = UiElements.Require<VisualElement>(root, "hotbar", "HudView");
            m_InteractPrompt = UiElements.Require<Label>(root, "interact-prompt", "HudView");
            // This uses Q rather than Require, so a missing vitals container leaves the field null
            // instead of failing the bind.
            m_Vitals = root.Q<VisualElement>("hud-vitals");
            // Inert HUD: the mouse falls through it to the world.
            root.pickingMode = PickingMode.Ignore;

            m_Banner.Bind(UiElements.Require<Label>(root, "announcement-label", "HudView"));
            m_KillFeed.Bind(UiElements.Require<VisualElement>(root, "killfeed", "HudView"));
            m_Hotbar.Bind(root, "HudView");
            m_TeamPanel.Bind(root, "HudView");
            m_Combat.Bind(root, "HudView");
            m_Minimap.Bind(root, "HudView");
            // The element references have just changed, so the cached values describe the old
            // elements; clearing them makes the next Refresh write every label, width and class.
            ResetCaches();
        }

        protected override void OnUnbind()
        {
            // Passing null detaches the widgets from the elements being torn down.
            m_Banner.Bind(null);
            m_KillFeed.Bind(null);
            m_Hotbar.Bind(null, "HudView");
            m_TeamPanel.Bind(null, "HudView");
            m_Combat.Unbind();
            m_Minimap.Unbind();
            m_TimerLabel = null;
            m_GraceBadge = null;
            m_GraceLabel = null;
            m_AliveLabel = null;
            m_AliveCaption = null;
            m_AliveSubLabel = null;
            m_HealthFill = null;
            m_HealthChip = null;
            m_HealthVital = null;
            m_HealthLabel = null;
            m_HungerFill = null;
            m_HungerLabel = null;
            m_SpectatingLabel = null;
            m_HotbarRoot = null;
            m_InteractPrompt = null;
            m_Vitals = null;
        }

        protected override void Refresh()
        {
            // A dedicated server has no screen; a host (server + client) does.
            if (ClientContext.IsServerOnly || !ClientContext.IsClientConnected)
            {
                // Hiding and returning first skips every update below, so none of them reads
                // networked state while this process has no connected client.
                UiElements.SetVisible(Root, false);
                return;
            }

            UiElements.SetVisible(Root, true);

            // Unscaled time keeps the kill feed, banner, chip and pulse timing independent of
            // Time.timeScale.
            float now = Time.unscaledTime;
            m_KillFeed.Tick(now);
            var match = MatchControllerBase.Active;
            // An Active shell kept alive past NGO shutdown; never poll a dead NetworkVariable.
            if (match != null && !match.IsSpawned)
            {
                match = null;
            }

            // With no match there is nothing to announce, so leftover banners are dropped; a live
            // match plays its queue.
            if (match == null)
            {
                m_Banner.Clear();
            }
            else
            {
                m_Banner.Tick(now);
            }

            // The match computes the timer and badge text from this server clock reading rather
            // than local time.
            double serverNow = ClientContext.ServerTime;
            UpdateTimerAndBadge(match, serverNow);
            UpdateAlive(match);

            // The same spawn guard as for the match applies here: a Local avatar that is no longer
            // spawned counts as absent.
            var local = PlayerAvatar.Local;
            if (local != null && !local.IsSpawned)
            {
                local = null;
            }

            bool alive = local != null && local.IsAlive.Value;
            var rig = ThirdPersonCameraRig.Active;
            // Firing is allowed only while alive, with the rig following this same avatar and the
            // cursor locked. A spectate rig, another target or a free cursor each turns it off.
            bool canFire = alive
                && rig != null
                && rig.Mode == CameraRigMode.Follow
                && rig.Target == local
                && rig.IsCursorLocked;
            // With no rig, the combat widget receives a yaw of 0.
            m_Combat.Tick(now, canFire, rig != null ? rig.Yaw : 0f);
            // A missing rig is passed as Idle with no target, so once dead the minimap gets no
            // subject.
            m_Minimap.Tick(match, MinimapSubject(local, alive, rig != null ? rig.Mode : CameraRigMode.Idle,
                rig != null ? rig.Target : null));
            UpdateVitals(local, alive, now, Time.unscaledDeltaTime);
            UpdateSpectating(match, local, alive);
            UpdateInventory(now);
            UpdatePrompt(alive);
            // Hotbar keys and the wheel are read only while alive, which matches UpdateVitals
            // hiding the hotbar otherwise.
            if (alive)
            {
                HandleHotbarInput();
            }
        }

        /// <summary>The avatar the minimap paints: live self first, then whoever the rig spectates.</summary>
        public static PlayerAvatar MinimapSubject(PlayerAvatar local, bool alive, CameraRigMode rigMode,
            PlayerAvatar rigTarget)
        {
            if (alive)
            {
                return local;
            }
            // A dead player in Spectate mode gets the rig's target, which may be null; in any
            // other mode a dead player gets null.
            return rigMode == CameraRigMode.Spectate ? rigTarget : null;
        }

        // --- Inventory ---

        private void BindInventory(PlayerInventory inventory)
        {
            // Rebinding the same instance does nothing, so UpdateInventory can call this every
            // tick and the subscription stays single.
            if (inventory == m_Inventory)
            {
                return;
            }

            if (m_Inventory != null)
            {
                m_Inventory.SlotsChanged -= OnSlotsChanged;
            }

            m_Inventory = inventory;
            // Rebuild from a seed state rather than trust writes that may have landed unbound.
            m_HotbarDirty = HotbarMask;
            // A pending selection belongs to the previous inventory, so its hold is dropped.
            m_SelectRequested = -1;
            if (inventory != null)
            {
                inventory.SlotsChanged += OnSlotsChanged;
            }
        }

        private void OnSlotsChanged(uint mask)
        {
            // Masks accumulate until UpdateInventory drains them. For example, a change mask of 36
            // (bits 2 and 5) keeps only bit 2, because bit 5 lies outside HotbarMask.
            m_HotbarDirty |= mask & HotbarMask;
        }

        private void UpdateInventory(float now)
        {
            // An unspawned leftover inventory must not drive the hotbar with its zeroed slots.
            var bound = PlayerInventory.Local;
            BindInventory(bound != null && bound.IsSpawned ? bound : null);
            var inventory = m_Inventory;
            if (inventory == null)
            {
                // With no inventory the slots are blanked once. The mask is zeroed first, so later
                // ticks skip the loop until a rebind sets the mask again.
                if (m_HotbarDirty != 0)
                {
                    m_HotbarDirty = 0;
                    for (int i = 0; i < m_Hotbar.SlotCount; i++)
                    {
                        m_Hotbar.SetSlot(i, null, default, 0, ItemRarity.Common);
                    }
                }
                return;
            }

            if (m_HotbarDirty != 0)
            {
                // The mask is copied and then cleared before the loop, so a SlotsChanged raised
                // while slots are painted sets bits for the next tick instead of being wiped.
                uint dirty = m_HotbarDirty;
                m_HotbarDirty = 0;
                var database = inventory.Catalog;
                for (int i = 0; i < m_Hotbar.SlotCount; i++)
                {
                    if ((dirty & (1u << i)) == 0)
                    {
                        continue;
                    }

                    var stack = inventory.GetSlot(i);
                    // A missing catalog or definition paints no icon, a gray tint and Common
                    // rarity. The count still shows whenever the stack is not empty.
                    var definition = database != null && !stack.IsEmpty ? database.Get(stack.itemId) : null;
                    m_Hotbar.SetSlot(i,
                        definition != null ? definition.icon : null,
                        definition != null ? definition.tint : Color.gray,
                        stack.IsEmpty ? 0 : stack.count,
                        definition != null ? definition.rarity : ItemRarity.Common);
                }
            }

            // Example: slot 2 is requested at 10.0 s while the server still reports 0. At 10.3 s
            // the method returns with the ring left alone; at 10.5 s the hold expires and the ring
            // shows 0. If the server reports 2 first, the hold ends at once.
            int selected = inventory.SelectedHotbar.Value;
            if (m_SelectRequested >= 0)
            {
                // Hold the ring on the local request until the server agrees or the response
                // window times out — a rejected request must not leave it stuck forever.
                if (selected != m_SelectRequested && now - m_SelectRequestedAt < SelectionSnapSeconds)
                {
                    return;
                }
                m_SelectRequested = -1;
            }

            m_Hotbar.ShowSelected(selected);
        }

        private void OnHotbarSelected(int index)
        {
            var inventory = m_Inventory;
            // Clicks made before a spawned inventory is bound are ignored and leave no pending
            // request.
            if (inventory == null || !inventory.IsSpawned)
            {
                return;
            }
            // The request is recorded after sending, so UpdateInventory holds the ring on it for
            // up to SelectionSnapSeconds.
            inventory.RequestSelectHotbar(index);
            m_SelectRequested = index;
            m_SelectRequestedAt = Time.unscaledTime;
        }

        private void UpdatePrompt(bool alive)
        {
            var instance = InteractionController.Instance;
            // A dead player gets no prompt text. Null hides the label, and a second null in a row
            // matches the cache and skips the write.
            string text = alive && instance != null ? instance.PromptText : null;
            if (text == m_LastPrompt)
            {
                return;
            }
            m_LastPrompt = text;
            UiElements.SetVisible(m_InteractPrompt, text != null);
            if (text != null)
            {
                UiElements.SetText(m_InteractPrompt, text);
            }
        }

        private void UpdateTimerAndBadge(MatchControllerBase match, double serverNow)
        {
            // With no live match, the defaults in MatchHudInfo.None are painted through the same
            // cache checks.
            MatchHudInfo info = MatchHudInfo.None;
            if (match != null)
            {
                match.GetHudInfo(serverNow, ref info);
            }

            // The match supplies a key for the timer state, and the text and warning class are
            // rewritten only when that key changes.
            if (info.TimerKey != m_TimerKey)
            {
                m_TimerKey = info.TimerKey;
                UiElements.SetText(m_TimerLabel, info.TimerText);
                m_TimerLabel?.EnableInClassList(TimerWarningClass, info.TimerWarning);
            }

            // Folding every hidden state into -1 makes two hidden ticks compare equal even when
            // BadgeKey differs between them.
            int badgeKey = info.BadgeVisible ? info.BadgeKey : -1;
            if (badgeKey == m_BadgeKey)
            {
                return;
            }

            m_BadgeKey = badgeKey;
            UiElements.SetVisible(m_GraceBadge, info.BadgeVisible);
            if (info.BadgeVisible)
            {
                UiElements.SetText(m_GraceLabel, info.BadgeText);
            }
        }

        private void UpdateAlive(MatchControllerBase match)
        {
            // With no match, 0 alive against 0 starting is shown, which FormatCount renders as "--
            // / --".
            int alive = match != null ? match.AliveCount.Value : 0;
            int startingPlayers = match != null ? match.StartingPlayers.Value : 0;
            // Team mode is an int so it can be compared with the -1 sentinel. Team counts are read
            // only in team mode, where match is known to be non-null.
            int teamMode = match != null && match.IsTeamMode ? 1 : 0;
            int aliveTeams = teamMode == 1 ? match.AliveTeams.Value : 0;
            int startingTeams = teamMode == 1 ? match.StartingTeams.Value : 0;
            if (alive == m_LastAlive && startingPlayers == m_LastStarting && teamMode == m_LastTeamMode
                && aliveTeams == m_LastAliveTeams && startingTeams == m_LastStartingTeams)
            {
                return;
            }

            // The caption and the sub-label's visibility depend only on the mode, so they are
            // rewritten only when the mode flips.
            if (teamMode != m_LastTeamMode)
            {
                UiElements.SetText(m_AliveCaption, teamMode == 1 ? "Surviving Teams" : "Surviving Players");
                UiElements.SetVisible(m_AliveSubLabel, teamMode == 1);
            }

            m_LastAlive = alive;
            m_LastStarting = startingPlayers;
            m_LastTeamMode = teamMode;
            m_LastAliveTeams = aliveTeams;
            m_LastStartingTeams = startingTeams;
            if (teamMode == 1)
            {
                UiElements.SetText(m_AliveLabel, FormatCount(aliveTeams, startingTeams));
                // Example: with 3 of 8 teams left and 5 players alive, the label shows "3 / 8"
                // above "5 players"; 1 player alive shows "1 player".
                UiElements.SetText(m_AliveSubLabel,
                    alive.ToString(CultureInfo.InvariantCulture) + (alive == 1 ? " player" : " players"));
            }
            else
            {
                UiElements.SetText(m_AliveLabel, FormatCount(alive, startingPlayers));
            }
        }

        private static string FormatCount(int alive, int starting)
        {
            // Example: (7, 20) gives "7 / 20", and a starting count of 0 or less gives "-- / --".
            return starting > 0
                ? alive.ToString(CultureInfo.InvariantCulture) + " / " + starting.ToString(CultureInfo.InvariantCulture)
                : "-- / --";
        }

        // --- Vitals ---

        private void UpdateVitals(PlayerAvatar local, bool alive, float now, float deltaSeconds)
        {
            var vitals = local != null ? local.Vitals : null;
            // With no avatar or no vitals, the vitals and hotbar are hidden and both low-health
            // classes are cleared.
            bool show = vitals != null;
            UiElements.SetVisible(m_Vitals, show);
            // The hotbar shows only while alive, matching the alive-only hotbar input in Refresh.
            UiElements.SetVisible(m_HotbarRoot, show && alive);
            if (!show)
            {
                SetLowHealth(false, false);
                return;
            }

            // A dead player's health bar reads 0 whatever the networked value is, and negative
            // values are clamped to 0 for both bars.
            float health = alive ? Mathf.Max(0f, vitals.Health.Value) : 0f;
            float hunger = Mathf.Max(0f, vitals.Hunger.Value);
            SetBar(m_HealthFill, m_HealthLabel, health, vitals.MaxHealth,
                ref m_LastHealth, ref m_LastHealthFraction);
            SetBar(m_HungerFill, m_HungerLabel, hunger, vitals.MaxHunger,
                ref m_LastHunger, ref m_LastHungerFraction);

            // The fraction is recomputed here with the same clamp as in SetBar, for the chip and
            // low-health checks. A max health of zero or less gives 0.
            float healthFraction = vitals.MaxHealth > 0f ? Mathf.Clamp01(health / vitals.MaxHealth) : 0f;
            UpdateChip(healthFraction, now, deltaSeconds);
            bool low = IsLowHealth(alive, healthFraction);
            // The pulse class can only be on while the low class is on.
            SetLowHealth(low, low && LowHealthPulseOn(now));
        }

        /// <summary>
        /// One frame of the red damage-chip's slide: the chip holds its own position while it is
        /// behind <paramref name="fill"/>, waits <see cref="ChipHoldSeconds"/> after the last
        /// damage, then eases toward fill with an exponential decay at
        /// <see cref="ChipEaseRate"/> per second, snapping once the gap is under 0.002.
        /// A NaN or negative chip, or one at or below fill, returns fill.
        /// </summary>
        public static float StepChip(float chip, float fill, float sinceDamage, float deltaSeconds)
        {
            // Healing that lifts the fill to or above the chip snaps the chip up to the fill with
            // no easing.
            if (float.IsNaN(chip) || chip < 0f || chip <= fill)
            {
                return fill;
            }
            // The test is written as a negated comparison so that a NaN sinceDamage also holds the
            // chip in place.
            if (!(sinceDamage >= ChipHoldSeconds))
            {
                return chip;
            }
            float elapsed = deltaSeconds > 0f ? deltaSeconds : 0f;
            // Example: chip 0.8, fill 0.5, 0.5 s since damage and a 0.1 s frame give a gap of 0.3
            // × e^-0.7 ≈ 0.149, so the chip moves to about 0.649. Because the per-frame factors
            // multiply to e^(-7 × total time), the slide speed does not depend on frame rate.
            float eased = fill + (chip - fill) * Mathf.Exp(-ChipEaseRate * elapsed);
            // Snapping under a 0.002 gap ends the slide instead of leaving an endless tail of tiny
            // width changes.
            return eased - fill < 0.002f ? fill : eased;
        }

        /// <summary>
        /// Low health: alive, and at 25 % of max health or below. Health at exactly a quarter
        /// is low; 25.5 of 100 is not; a corpse never is.
        /// </summary>
        public static bool IsLowHealth(bool alive, float fraction)
        {
            // The fraction > 0 test also keeps a player who is alive at exactly 0 health out of
            // the low state.
            return alive && fraction > 0f && fraction <= 0.25f;
        }

        /// <summary>The low-health pulse's on beat — 0.45 s on, 0.45 s off.</summary>
        public static bool LowHealthPulseOn(float now)
        {
            if (float.IsNaN(now) || float.IsInfinity(now))
            {
                return false;
            }
            // Example: at 1.0 s, 1.0 / 0.45 ≈ 2.22 gives beat 2, which is on; at 0.5 s the beat is
            // 1, which is off.
            long beat = (long)Mathf.FloorToInt(now / LowHealthPulseSeconds);
            return (beat & 1) == 0;
        }

        private void UpdateChip(float fraction, float now, float deltaSeconds)
        {
            // Only a drop larger than 0.0005 restarts the hold timer. Healing never does, and the
            // first call compares against -1.0005, so it never stamps.
            if (fraction < m_ChipFill - 0.0005f)
            {
                m_ChipDamagedAt = now;
            }
            m_ChipFill = fraction;

            // After a bind m_Chip is -1, so StepChip returns the fill and the chip starts level
            // with the health bar.
            m_Chip = StepChip(m_Chip, fraction, now - m_ChipDamagedAt, deltaSeconds);
            if (m_HealthChip != null && Mathf.Abs(m_Chip - m_ChipShown) > 0.001f)
            {
                m_ChipShown = m_Chip;
                m_HealthChip.style.width = Length.Percent(m_Chip * 100f);
            }
        }

        private void SetLowHealth(bool low, bool pulse)
        {
            if (m_HealthVital == null)
            {
                return;
            }
            // Each class is toggled only when its state changes. With no bound health vital,
            // nothing is written and the mirrors keep their values.
            if (low != m_LowHealthShown)
            {
                m_LowHealthShown = low;
                m_HealthVital.EnableInClassList(LowHealthClass, low);
            }
            if (pulse != m_PulseShown)
            {
                m_PulseShown = pulse;
                m_HealthVital.EnableInClassList(LowHealthPulseClass, pulse);
            }
        }

        private static void SetBar(VisualElement fill, Label label, float value, float max,
            ref int lastShown, ref float lastFraction)
        {
            // A max of zero or less gives an empty bar instead of a division by zero.
            float fraction = max > 0f ? Mathf.Clamp01(value / max) : 0f;
            if (fill != null && Mathf.Abs(fraction - lastFraction) > 0.001f)
            {
                lastFraction = fraction;
                fill.style.width = Length.Percent(fraction * 100f);
            }

            // Rounding up keeps any remaining sliver at 1 or more: 42.3 shows 43 and 0.4 shows 1.
            // The 0.001 offset stops float noise just above a whole number from rounding up, so
            // 42.0005 shows 42.
            int shown = Mathf.CeilToInt(value - 0.001f);
            if (shown < 0)
            {
                shown = 0;
            }
            if (shown != lastShown)
            {
                lastShown = shown;
                UiElements.SetText(label, shown.ToString(CultureInfo.InvariantCulture));
            }
        }

        // --- Spectating ---

        private void UpdateSpectating(MatchControllerBase match, PlayerAvatar local, bool alive)
        {
            // Only claim "Spectating" once the avatar exists or the match has left the waiting
            // stage, so the label does not flash at connect.
            bool shown = !alive && (local != null || (match != null && match.Stage.Value != MatchStage.None));
            PlayerAvatar target = null;
            Unity.Collections.FixedString32Bytes name = default;
            if (shown)
            {
                var rig = ThirdPersonCameraRig.Active;
                // With no rig, or outside Spectate mode, the label reads plain "Spectating".
                target = rig != null && rig.Mode == CameraRigMode.Spectate ? rig.Target : null;
                if (target != null)
                {
                    name = target.DisplayName.Value;
                }
            }

            // The name is compared as well, so a display name that arrives after the target is set
            // still updates the label.
            if (m_SpectatingValid && shown == m_LastSpectatingShown && target == m_LastSpectatingTarget
                && name.Equals(m_LastSpectatingName))
            {
                return;
            }

            m_SpectatingValid = true;
            m_LastSpectatingShown = shown;
            m_LastSpectatingTarget = target;
            m_LastSpectatingName = name;
            UiElements.SetVisible(m_SpectatingLabel, shown);
            if (shown)
            {
                UiElements.SetText(m_SpectatingLabel, target != null ? "Spectating " + name : "Spectating");
            }
        }

        /// <summary>Hotbar chords: 1-5 select, wheel steps while the cursor is captured.</summary>
        private void HandleHotbarInput()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // The else-if chain takes one digit per frame: the lowest-numbered key pressed.
                if (keyboard.digit1Key.wasPressedThisFrame) { m_Hotbar.Select(0); }
                else if (keyboard.digit2Key.wasPressedThisFrame) { m_Hotbar.Select(1); }
                else if (keyboard.digit3Key.wasPressedThisFrame) { m_Hotbar.Select(2); }
                else if (keyboard.digit4Key.wasPressedThisFrame) { m_Hotbar.Select(3); }
                else if (keyboard.digit5Key.wasPressedThisFrame) { m_Hotbar.Select(4); }
            }

            var mouse = Mouse.current;
            // The wheel is read only while the cursor is locked, so scrolling with a free cursor
            // leaves the hotbar alone.
            if (mouse != null && Cursor.lockState == CursorLockMode.Locked)
            {
                float wheel = mouse.scroll.ReadValue().y;
                // Wheel up steps by -1 and wheel down by +1, and the 0.01 dead zone ignores tiny
                // scroll readings.
                if (wheel > 0.01f)
                {
                    m_Hotbar.Step(-1);
                }
                else if (wheel < -0.01f)
                {
                    m_Hotbar.Step(1);
                }
            }
        }

        // --- Events ---

        private void OnAnnouncement(Announcement announcement)
        {
            m_Banner.Enqueue(announcement);
        }

        private void OnTeamChanged()
        {
            m_TeamPanel.Rebuild();
        }

        private void OnKillFeed(KillFeedEntry entry)
        {
            m_KillFeed.Add(entry, LocalPlayerClientId(), Time.unscaledTime);
        }

        private static ulong LocalPlayerClientId()
        {
            var local = PlayerAvatar.Local;
            // It prefers the avatar's networked PlayerClientId and falls back to
            // ClientContext.LocalClientId when there is no spawned avatar.
            return local != null && local.IsSpawned ? local.PlayerClientId.Value : ClientContext.LocalClientId;
        }

        /// <summary>
        /// Forgets every cached value so the next tick repaints the freshly bound elements
        /// from scratch.
        /// </summary>
        private void ResetCaches()
        {
            m_TimerKey = int.MinValue;
            m_BadgeKey = int.MinValue;
            m_LastAlive = -1;
            m_LastStarting = -1;
            m_LastAliveTeams = -1;
            m_LastStartingTeams = -1;
            m_LastTeamMode = -1;
            m_LastHealth = -1;
            m_LastHealthFraction = -1f;
            m_LastHunger = -1;
            m_LastHungerFraction = -1f;
            m_Chip = -1f;
            m_ChipShown = -1f;
            m_ChipFill = -1f;
            m_ChipDamagedAt = float.NegativeInfinity;
            m_LowHealthShown = false;
            m_PulseShown = false;
            m_SpectatingValid = false;
            // m_SpectatingValid being false is enough to force the next spectating write. The
            // target is also cleared so no avatar reference outlives the bind.
            m_LastSpectatingTarget = null;
            // Every slot is marked dirty again so the hotbar repaints into the newly bound
            // elements.
            m_HotbarDirty = HotbarMask;
            m_LastPrompt = string.Empty;
        }
    }
}
