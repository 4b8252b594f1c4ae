/*
 * Binds named UI Toolkit elements under a root element and, on each Render call, rebuilds the mode
 * cards, the region dropdown and the queue widget from an OnlineState snapshot. Cards and regions
 * are rebuilt only when a string signature of their content changes, so repeated renders of the
 * same state leave the existing elements alone. Play and cancel clicks go out through the
 * constructor's callbacks, carrying the selected region id and, for training variants, a bot count
 * and difficulty kept per queue id. While a ticket is searching, queue elapsed time is advanced
 * locally between server updates from a snapshot taken with Time.unscaledTime. Dispose removes the
 * dropdown and cancel handlers that the constructor attached.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Modes;
using QuasaVik.Online;
using UnityEngine.UIElements;
using Time = UnityEngine.Time;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The public static builders and text helpers use only their arguments and no instance state,
    /// so they can be called without a panel. The instance members hold the element references, the
    /// selected region, the training picks and the elapsed-time snapshot.
    /// </summary>
    public sealed class HubMatchmakingPanel : IDisposable
    {
        /// <summary>
        /// USS class names applied to generated elements. TrainingPickerView.Show switches the
        /// selected-tier class on or off for each tier button.
        /// </summary>
        const string ModeCardClass = "hub-mode-card";
        const string ComingSoonClass = "hub-mode-card--coming-soon";
        const string TrainingClass = "hub-variant__training";
        const string TrainingStepClass = "hub-variant__training-step";
        const string TrainingCountClass = "hub-variant__training-count";
        const string TrainingTierClass = "hub-variant__training-tier";
        const string TrainingTierSelectedClass = "hub-variant__training-tier--selected";

        readonly VisualElement m_ModeList;
        readonly DropdownField m_Region;
        readonly VisualElement m_QueueWidget;
        readonly Label m_QueueTitle;
        readonly Label m_QueueEstimate;
        readonly Label m_QueuePopulation;
        readonly Label m_QueueHint;
        readonly Button m_Cancel;
        readonly Action<QueuePick> m_Play;
        readonly Action m_CancelQueue;
        readonly TrainingChoices m_TrainingChoices;
        /// <summary>
        /// Training picks keyed by queue id with ordinal comparison. They live apart from the
        /// elements, so a pick survives when RenderCards clears and rebuilds the mode list.
        /// CurrentPick clamps the stored value again on each read.
        /// </summary>
        readonly Dictionary<string, TrainingPick> m_TrainingPicks =
            new Dictionary<string, TrainingPick>(StringComparer.Ordinal);
        /// <summary>
        /// Held in a field so that Dispose passes the same callback instance that the constructor
        /// registered.
        /// </summary>
        readonly EventCallback<ChangeEvent<string>> m_RegionChanged;
        readonly string m_PreferredMode;
        readonly string m_PreferredVariant;
        readonly List<RegionChoice> m_RegionChoices = new List<RegionChoice>();
        /// <summary>
        /// Holds a region id rather than a dropdown label. "auto" stands for the automatic entry
        /// that BuildRegionChoices always puts first.
        /// </summary>
        string m_SelectedRegion;
        /// <summary>
        /// Starts as null, so the first RenderCards call never matches it and always builds the
        /// list.
        /// </summary>
        string m_ModeSignature;
        /// <summary>
        /// Elapsed-time snapshot: the ticket it belongs to, the server's seconds and the
        /// unscaledTime when they were taken, and whether a snapshot exists.
        /// m_LastDisplayedElapsedSeconds keeps the display from going backwards once the ticket
        /// leaves "searching".
        /// </summary>
        Guid m_ElapsedTicketId;
        int m_ElapsedSnapshotSeconds;
        float m_ElapsedSnapshotAt;
        bool m_HasElapsedSnapshot;
        int m_LastDisplayedElapsedSeconds;

        public HubMatchmakingPanel(
            VisualElement root, string preferredMode, string preferredVariant, string preferredRegion,
            Action<QueuePick> play, Action cancelQueue, TrainingChoices trainingChoices = null)
        {
            m_ModeList = UiElements.Require<VisualElement>(root, "hub-mode-list", nameof(HubMatchmakingPanel));
            m_Region = UiElements.Require<DropdownField>(root, "hub-region-dropdown", nameof(HubMatchmakingPanel));
            m_QueueWidget = UiElements.Require<VisualElement>(root, "hub-queue-widget", nameof(HubMatchmakingPanel));
            m_QueueTitle = UiElements.Require<Label>(root, "hub-queue-title", nameof(HubMatchmakingPanel));
            m_QueueEstimate = UiElements.Require<Label>(root, "hub-queue-estimate", nameof(HubMatchmakingPanel));
            m_QueuePopulation = UiElements.Require<Label>(root, "hub-queue-population", nameof(HubMatchmakingPanel));
            m_QueueHint = UiElements.Require<Label>(root, "hub-queue-hint", nameof(HubMatchmakingPanel));
            m_Cancel = UiElements.Require<Button>(root, "hub-queue-cancel", nameof(HubMatchmakingPanel));
            // Rich text is turned off so that server-supplied names and text show literally
            // instead of being parsed as markup. PlainLabel and PlainButton do the same for
            // generated elements.
            DisableRichText(m_QueueTitle);
            DisableRichText(m_QueueEstimate);
            DisableRichText(m_QueuePopulation);
            DisableRichText(m_QueueHint);
            m_Play = play;
            m_CancelQueue = cancelQueue;
            m_TrainingChoices = trainingChoices;
            m_PreferredMode = preferredMode;
            m_PreferredVariant = preferredVariant;
            // A null or empty preferred region falls back to "auto", the id of the automatic
            // dropdown entry.
            m_SelectedRegion = string.IsNullOrEmpty(preferredRegion) ? "auto" : preferredRegion;
            m_RegionChanged = OnRegionChanged;
            if (m_Region != null) m_Region.RegisterValueChangedCallback(m_RegionChanged);
            if (m_Cancel != null) m_Cancel.clicked += OnCancel;
        }

        public string SelectedRegion => m_SelectedRegion;

        /// <summary>
        /// Each call rebuilds cards, then regions, then the queue widget from the same state. A
        /// null state returns early and leaves the previous view on screen. actionPending disables
        /// every play button, training control and the cancel button until a later render passes
        /// false.
        /// </summary>
        public void Render(OnlineState state, Guid localAccountId, int protocolVersion, bool actionPending)
        {
            if (state == null) return;
            var cards = BuildCards(
                state.Catalog, state.Party, localAccountId, state.Queue, state.ActiveMatch,
                state.MatchFound, state.Penalty, protocolVersion, state.HubSummary);
            RenderCards(cards, actionPending);
            RenderRegions(BuildRegionChoices(state.Regions, state.Latency));
            RenderQueue(state.Queue, state.Catalog, actionPending);
        }

        public void Dispose()
        {
            if (m_Region != null) m_Region.UnregisterValueChangedCallback(m_RegionChanged);
            if (m_Cancel != null) m_Cancel.clicked -= OnCancel;
        }

        void RenderCards(List<ModeCard> cards, bool actionPending)
        {
            if (m_ModeList == null) return;
            // The signature includes actionPending, so changing the pending flag rebuilds every
            // card. That rebuild is how the enabled state of the buttons gets updated.
            var signature = string.Join("\n", cards.ConvertAll(card => card.Signature(actionPending)));
            if (signature == m_ModeSignature) return;
            m_ModeSignature = signature;
            m_ModeList.Clear();
            // An empty card list shows a loading placeholder. BuildCards returns an empty list for
            // a null catalog, and also when every mode is null or disabled.
            if (cards.Count == 0)
            {
                m_ModeList.Add(PlainLabel("Loading modes...", "hub-list__empty"));
                return;
            }
            foreach (var card in cards)
            {
                var panel = new VisualElement();
                panel.AddToClassList(ModeCardClass);
                panel.EnableInClassList(ComingSoonClass, card.ComingSoon);
                panel.EnableInClassList("hub-mode-card--preferred", card.Id == m_PreferredMode);
                panel.Add(PlainLabel(card.DisplayName, "hub-mode-card__title"));
                foreach (var variant in card.Variants)
                {
                    // The click handler closes over this copy, so each play button queues the
                    // variant of its own row.
                    var captured = variant;
                    var training = TrainingPicker.IsTraining(variant.Source);
                    // A row is interactive only when it has no disabled reason and no action is
                    // pending. The same flag gates the training picker's buttons.
                    var enabled = variant.CanPlay && !actionPending;
                    var row = new VisualElement();
                    row.AddToClassList("hub-variant");
                    row.EnableInClassList(
                        "hub-variant--preferred",
                        captured.ModeId == m_PreferredMode && captured.VariantId == m_PreferredVariant);
                    var text = new VisualElement();
                    text.AddToClassList("hub-variant__text");
                    text.Add(PlainLabel(variant.DisplayName, "hub-variant__name"));
                    text.Add(PlainLabel(variant.Detail, "hub-variant__detail"));
                    if (!string.IsNullOrEmpty(variant.Summary))
                        text.Add(PlainLabel(variant.Summary, "hub-variant__summary"));
                    // Training variants get an inline bot-count and difficulty picker, and their
                    // button reads START instead of PLAY.
                    if (training) text.Add(BuildTrainingPicker(variant.Source, enabled));
                    if (!string.IsNullOrEmpty(variant.DisabledReason))
                        text.Add(PlainLabel(variant.DisabledReason, "hub-variant__reason"));
                    var play = new Button { text = training ? "START" : "PLAY" };
                    play.enableRichText = false;
                    play.clicked += () => OnPlayClicked(captured);
                    play.AddToClassList("gq-button");
                    play.AddToClassList("hub-variant__play");
                    play.SetEnabled(enabled);
                    row.Add(text);
                    row.Add(play);
                    panel.Add(row);
                }
                m_ModeList.Add(panel);
            }
        }

        void RenderRegions(List<RegionChoice> choices)
        {
            if (m_Region == null) return;
            // Signatures combine id and label. An RTT change alone alters a label and therefore
            // rebuilds the dropdown choices.
            var oldSignature = string.Join("\n", m_RegionChoices.ConvertAll(item => item.Id + "|" + item.Label));
            var newSignature = string.Join("\n", choices.ConvertAll(item => item.Id + "|" + item.Label));
            if (oldSignature == newSignature) return;
            m_RegionChoices.Clear();
            m_RegionChoices.AddRange(choices);
            // If the selected id is no longer offered, the selection falls back to "auto".
            // BuildRegionChoices always adds "auto", so the Find below resolves to a real entry.
            if (!m_RegionChoices.Exists(item => item.Id == m_SelectedRegion)) m_SelectedRegion = "auto";
            m_Region.choices = m_RegionChoices.ConvertAll(item => item.Label);
            var selected = m_RegionChoices.Find(item => item.Id == m_SelectedRegion);
            // SetValueWithoutNotify updates the shown label without raising OnRegionChanged, so a
            // refresh cannot overwrite m_SelectedRegion through the callback.
            m_Region.SetValueWithoutNotify(selected.Label);
        }

        void RenderQueue(QueueStatus queue, IReadOnlyList<GameModeInfo> catalog, bool actionPending)
        {
            // With no queue the widget is hidden and the snapshot is dropped, so the next ticket
            // starts from the server's elapsed value.
            UiElements.SetVisible(m_QueueWidget, queue != null);
            if (queue == null)
            {
                m_HasElapsedSnapshot = false;
                return;
            }
            var names = FindNames(catalog, queue.QueueId);
            var elapsed = DisplayElapsedSeconds(queue, Time.unscaledTime);
            UiElements.SetText(m_QueueTitle, QueueTitle(queue, names, elapsed));
            UiElements.SetText(m_QueueEstimate, EstimateText(queue.Estimate));
            UiElements.SetText(m_QueuePopulation, SearchingText(queue));
            UiElements.SetText(m_QueueHint, QueueHintText(queue, names.Variant, elapsed));
            // Cancel is enabled only while the ticket is "searching" and no action is pending, for
            // example not while the state is "matched".
            if (m_Cancel != null) m_Cancel.SetEnabled(queue.State == "searching" && !actionPending);
        }

        /// <summary>
        /// Returns the elapsed seconds to display, ticking locally between server updates. For
        /// example, a snapshot of 30 s taken at t=100, rendered at t=104.6 while the server still
        /// says 30, gives 30 + floor(4.6) = 34. A server value of 40 would replace the snapshot and
        /// show 40. A server value of 32 is ignored and 34 stays.
        /// </summary>
        int DisplayElapsedSeconds(QueueStatus queue, float now)
        {
            var ticketChanged = !m_HasElapsedSnapshot || queue.TicketId != m_ElapsedTicketId;
            var elapsed = ticketChanged
                ? queue.ElapsedSeconds
                : LiveElapsedSeconds(m_ElapsedSnapshotSeconds, now - m_ElapsedSnapshotAt, true);
            // A new ticket, or a server value ahead of the local estimate, resets the snapshot to
            // the server value. A server value behind the estimate never pulls the display back.
            if (ticketChanged || queue.ElapsedSeconds > elapsed)
            {
                m_HasElapsedSnapshot = true;
                m_ElapsedTicketId = queue.TicketId;
                m_ElapsedSnapshotSeconds = Math.Max(0, queue.ElapsedSeconds);
                m_ElapsedSnapshotAt = now;
                elapsed = m_ElapsedSnapshotSeconds;
            }
            // Outside "searching" the count stops ticking: it shows the larger of the server value
            // and the last shown value, or the plain server value for a new ticket.
            if (queue.State != "searching")
                elapsed = ticketChanged
                    ? Math.Max(0, queue.ElapsedSeconds)
                    : Math.Max(Math.Max(0, queue.ElapsedSeconds), m_LastDisplayedElapsedSeconds);
            m_LastDisplayedElapsedSeconds = elapsed;
            return elapsed;
        }

        /// <summary>
        /// Builds a minus button, a count label and a plus button, then one button for each
        /// non-empty difficulty tier. A null difficulty list yields no tier buttons. The view keeps
        /// the element references so the handlers can refresh only this picker, and Show applies
        /// the current pick at once.
        /// </summary>
        VisualElement BuildTrainingPicker(VariantInfo variant, bool enabled)
        {
            var root = new VisualElement();
            root.AddToClassList(TrainingClass);
            var view = new TrainingPickerView(variant, enabled)
            {
                Minus = PlainButton("−", TrainingStepClass),
                Count = PlainLabel(string.Empty, TrainingCountClass),
                Plus = PlainButton("+", TrainingStepClass)
            };
            view.Minus.clicked += () => OnTrainingStep(view, -1);
            view.Plus.clicked += () => OnTrainingStep(view, 1);
            root.Add(view.Minus);
            root.Add(view.Count);
            root.Add(view.Plus);
            foreach (var tier in variant.Bots.Choice.Difficulties ?? new List<string>())
            {
                if (string.IsNullOrEmpty(tier)) continue;
                var captured = tier;
                var button = PlainButton(TrainingPicker.TierText(tier), TrainingTierClass);
                button.clicked += () => OnTrainingTier(view, captured);
                view.Tiers.Add(new KeyValuePair<string, Button>(tier, button));
                root.Add(button);
            }
            view.Show(CurrentPick(variant));
            return root;
        }

        /// <summary>
        /// Steps the bot count through TrainingPicker.Step, keeps the difficulty, stores the new
        /// pick and refreshes only this picker without rebuilding the card.
        /// </summary>
        void OnTrainingStep(TrainingPickerView view, int delta)
        {
            var pick = CurrentPick(view.Variant);
            pick = new TrainingPick(TrainingPicker.Step(view.Variant, pick.BotCount, delta), pick.Difficulty);
            m_TrainingPicks[PickKey(view.Variant)] = pick;
            view.Show(pick);
        }

        void OnTrainingTier(TrainingPickerView view, string tier)
        {
            var pick = CurrentPick(view.Variant);
            // Changing the tier runs TrainingPicker.Clamp on the current count with the new tier.
            // The stored pick is the clamped result, not just the new tier.
            pick = TrainingPicker.Clamp(view.Variant, pick.BotCount, tier);
            m_TrainingPicks[PickKey(view.Variant)] = pick;
            view.Show(pick);
        }

        /// <summary>
        /// A stored pick is clamped again against the variant as it is now, in case its limits
        /// changed. Otherwise the pick comes from TrainingChoices.Load, or from
        /// TrainingPicker.DefaultPick when no store was given. The result is always written back,
        /// so later reads use the dictionary.
        /// </summary>
        TrainingPick CurrentPick(VariantInfo variant)
        {
            var key = PickKey(variant);
            var pick = m_TrainingPicks.TryGetValue(key, out var stored)
                ? TrainingPicker.Clamp(variant, stored.BotCount, stored.Difficulty)
                : m_TrainingChoices != null ? m_TrainingChoices.Load(variant) : TrainingPicker.DefaultPick(variant);
            m_TrainingPicks[key] = pick;
            return pick;
        }

        /// <summary>
        /// A non-training variant sends mode, variant and selected region. A training variant first
        /// saves its pick to TrainingChoices under the queue id, then also sends the bot count and
        /// difficulty.
        /// </summary>
        void OnPlayClicked(VariantAction variant)
        {
            if (!TrainingPicker.IsTraining(variant.Source))
            {
                m_Play?.Invoke(new QueuePick(variant.ModeId, variant.VariantId, m_SelectedRegion));
                return;
            }
            var pick = CurrentPick(variant.Source);
            m_TrainingChoices?.Save(variant.Source.QueueId, pick);
            m_Play?.Invoke(new QueuePick(variant.ModeId, variant.VariantId, m_SelectedRegion, pick.BotCount, pick.Difficulty));
        }

        /// <summary>
        /// A null queue id maps to the empty key, so all variants without a queue id share one pick
        /// entry.
        /// </summary>
        static string PickKey(VariantInfo variant)
        {
            return variant.QueueId ?? string.Empty;
        }

        static void DisableRichText(Label label)
        {
            if (label != null) label.enableRichText = false;
        }

        static Label PlainLabel(string text, string className)
        {
            var label = UiElements.CreateLabel(text, className);
            label.enableRichText = false;
            return label;
        }

        static Button PlainButton(string text, string className)
        {
            var button = new Button();
            button.text = text;
            button.enableRichText = false;
            button.AddToClassList("gq-button");
            button.AddToClassList(className);
            return button;
        }

        void OnRegionChanged(ChangeEvent<string> evt)
        {
            // The dropdown reports a label, so the id is found by matching labels. If nothing
            // matches, Find returns a default RegionChoice whose Id is null, and the selection
            // becomes "auto".
            var selected = m_RegionChoices.Find(item => item.Label == evt.newValue);
            m_SelectedRegion = string.IsNullOrEmpty(selected.Id) ? "auto" : selected.Id;
        }

        void OnCancel()
        {
            m_CancelQueue?.Invoke();
        }

        /// <summary>
        /// One catalog mode and its rows, as built by BuildCards.
        /// </summary>
        public sealed class ModeCard
        {
            public ModeCard(string id, string displayName, bool comingSoon)
            {
                Id = id;
                DisplayName = displayName;
                ComingSoon = comingSoon;
            }

            public string Id { get; }
            public string DisplayName { get; }
            public bool ComingSoon { get; }
            public List<VariantAction> Variants { get; } = new List<VariantAction>();

            /// <summary>
            /// Includes the pending flag and every variant's signature, so any change to them
            /// rebuilds the whole mode list.
            /// </summary>
            internal string Signature(bool pending)
            {
                return Id + "|" + DisplayName + "|" + ComingSoon + "|" + pending + "|" +
                    string.Join(";", Variants.ConvertAll(variant => variant.Signature));
            }
        }

        public sealed class VariantAction
        {
            public VariantAction(string modeId, string variantId, string displayName, string detail,
                string summary, string disabledReason, VariantInfo source)
            {
                ModeId = modeId;
                VariantId = variantId;
                DisplayName = displayName;
                Detail = detail;
                Summary = summary;
                DisabledReason = disabledReason;
                Source = source;
            }

            public string ModeId { get; }
            public string VariantId { get; }
            public string DisplayName { get; }
            public string Detail { get; }
            public string Summary { get; }
            public string DisabledReason { get; }
            public VariantInfo Source { get; }
            /// <summary>
            /// A variant counts as playable exactly when DisabledReason is null or empty.
            /// </summary>
            public bool CanPlay => string.IsNullOrEmpty(DisabledReason);

            /// <summary>
            /// Covers the displayed text, the disabled reason and TrainingPicker.ChoiceSignature of
            /// the source variant.
            /// </summary>
            internal string Signature => ModeId + "/" + VariantId + "|" + DisplayName + "|" +
                Detail + "|" + Summary + "|" + DisabledReason + "|" + TrainingPicker.ChoiceSignature(Source);
        }

        /// <summary>
        /// Holds one training picker's elements together with its variant and row-enabled flag.
        /// BuildTrainingPicker assigns Minus, Count and Plus before Show is called.
        /// </summary>
        private sealed class TrainingPickerView
        {
            public TrainingPickerView(VariantInfo variant, bool enabled)
            {
                Variant = variant;
                Enabled = enabled;
            }

            public VariantInfo Variant { get; }
            public bool Enabled { get; }
            public Button Minus;
            public Label Count;
            public Button Plus;
            public readonly List<KeyValuePair<string, Button>> Tiers = new List<KeyValuePair<string, Button>>();

            /// <summary>
            /// Writes the count, enables minus or plus only when the row is enabled and
            /// TrainingPicker.CanStep allows that step, and marks the tier whose key equals the
            /// pick's difficulty.
            /// </summary>
            public void Show(TrainingPick pick)
            {
                UiElements.SetText(Count, TrainingPicker.CountText(pick.BotCount));
                Minus.SetEnabled(Enabled && TrainingPicker.CanStep(Variant, pick.BotCount, -1));
                Plus.SetEnabled(Enabled && TrainingPicker.CanStep(Variant, pick.BotCount, 1));
                foreach (var tier in Tiers)
                {
                    tier.Value.EnableInClassList(TrainingTierSelectedClass, tier.Key == pick.Difficulty);
                    tier.Value.SetEnabled(Enabled);
                }
            }
        }

        /// <summary>
        /// Id is what gets queued, and Label is what the dropdown shows and matches on.
        /// </summary>
        public readonly struct RegionChoice
        {
            public RegionChoice(string id, string label)
            {
                Id = id;
                Label = label;
            }

            public string Id { get; }
            public string Label { get; }
        }

        /// <summary>
        /// When FindNames finds no variant for a queue id, all three values are null.
        /// </summary>
        public readonly struct VariantNames
        {
            public VariantNames(string modeName, string variantName, VariantInfo variant)
            {
                ModeName = modeName;
                VariantName = variantName;
                Variant = variant;
            }

            public string ModeName { get; }
            public string VariantName { get; }
            public VariantInfo Variant { get; }
        }

        /// <summary>
        /// Skips null modes and modes in state "disabled", then sorts the rest by Sort, breaking
        /// ties by ordinal id. Party size counts humans plus bots and is at least 1, and the local
        /// player counts as leader when there is no party id. Every variant gets a disabled reason
        /// from DisabledReason, and training variants take their detail and summary text from
        /// TrainingPicker.
        /// </summary>
        public static List<ModeCard> BuildCards(
            IReadOnlyList<GameModeInfo> catalog, PartyView party, Guid localAccountId, QueueStatus queue,
            ActiveMatch activeMatch, MatchFoundEvent matchFound, PenaltyInfo penalty, int protocolVersion,
            HubSummary summary = null)
        {
            var cards = new List<ModeCard>();
            if (catalog == null) return cards;
            var modes = new List<GameModeInfo>();
            foreach (var mode in catalog) if (mode != null && mode.State != "disabled") modes.Add(mode);
            // Example: (Sort 1, "b"), (Sort 1, "a"), (Sort 0, "z") sorts to z, a, b.
            modes.Sort((a, b) => a.Sort == b.Sort ? string.CompareOrdinal(a.Id, b.Id) : a.Sort.CompareTo(b.Sort));
            var humans = party?.Members?.Count ?? 0;
            var bots = party?.Bots?.Count ?? 0;
            var size = Math.Max(1, humans + bots);
            // With no party, or a party without an id, the local player counts as leader and the
            // solo size of 1 applies.
            var leader = party?.PartyId != null ? party.LeaderId == localAccountId : true;
            foreach (var mode in modes)
            {
                // A coming-soon card still lists its variants, and DisabledReason gives each of
                // them "Coming soon".
                var card = new ModeCard(mode.Id, Name(mode.DisplayName, mode.Id), mode.State == "coming_soon");
                if (mode.Variants != null)
                    foreach (var variant in mode.Variants)
                    {
                        if (variant == null) continue;
                        var hubSummary = FindSummary(summary, variant.QueueId);
                        var reason = DisabledReason(mode, variant, size, bots > 0, leader, queue,
                            activeMatch, matchFound, penalty, protocolVersion, hubSummary);
                        var training = TrainingPicker.IsTraining(variant);
                        card.Variants.Add(new VariantAction(
                            mode.Id, variant.Id, Name(variant.DisplayName, variant.Id),
                            training ? TrainingPicker.Detail(variant) : VariantDetail(variant),
                            training ? TrainingPicker.Summary(hubSummary) : SummaryText(hubSummary), reason, variant));
                    }
                cards.Add(card);
            }
            return cards;
        }

        /// <summary>
        /// Builds "auto" first, then one entry for each region with a non-empty id, in server
        /// order. When samples repeat a region, the later one wins. The automatic label names the
        /// region with the lowest RTT below 999, and the first region wins a tie. A region with no
        /// sample, or with an RTT of 999 or more, is labelled "Unavailable".
        /// </summary>
        public static List<RegionChoice> BuildRegionChoices(RegionsResponse regions, LatencyReport latency)
        {
            var choices = new List<RegionChoice>();
            var latencyByRegion = new Dictionary<string, int>(StringComparer.Ordinal);
            if (latency?.Samples != null)
                foreach (var sample in latency.Samples)
                    if (sample != null && !string.IsNullOrEmpty(sample.RegionId)) latencyByRegion[sample.RegionId] = sample.RttMs;

            RegionInfo best = null;
            var bestRtt = int.MaxValue;
            if (regions?.Regions != null)
                foreach (var region in regions.Regions)
                    if (region != null && !string.IsNullOrEmpty(region.Id) &&
                        latencyByRegion.TryGetValue(region.Id, out var rtt) && rtt < bestRtt && rtt < 999)
                    {
                        best = region;
                        bestRtt = rtt;
                    }
            var autoLabel = best == null
                ? "Best region (automatic)"
                : "Best region (automatic) · " + Name(best.Name, best.Id) + " " + bestRtt + " ms";
            choices.Add(new RegionChoice("auto", autoLabel));
            if (regions?.Regions != null)
                foreach (var region in regions.Regions)
                    if (region != null && !string.IsNullOrEmpty(region.Id))
                    {
                        var rtt = latencyByRegion.TryGetValue(region.Id, out var value) && value < 999
                            ? value + " ms"
                            : "Unavailable";
                        choices.Add(new RegionChoice(region.Id, Name(region.Name, region.Id) + " · " + rtt));
                    }
            return choices;
        }

        /// <summary>
        /// Uses the mode name plus the variant name, or the queue id when no mode name is known.
        /// The state reads "Match found" only for "matched". Elapsed time defaults to the queue's
        /// own value, so 125 gives "Searching · name · 2:05".
        /// </summary>
        public static string QueueTitle(QueueStatus queue, VariantNames names, int? elapsedSeconds = null)
        {
            var mode = !string.IsNullOrEmpty(names.ModeName)
                ? names.ModeName + (string.IsNullOrEmpty(names.VariantName) ? "" : " " + names.VariantName)
                : queue == null ? "" : queue.QueueId;
            var state = queue != null && queue.State == "matched" ? "Match found" : "Searching";
            return state + " · " + mode + " · " +
                MinutesSeconds(elapsedSeconds ?? queue?.ElapsedSeconds ?? 0);
        }

        /// <summary>
        /// Example: a snapshot of 30 with 4.6 s passed while searching gives 34. When not
        /// searching, or when the time passed is NaN or not positive, the result is the snapshot
        /// clamped at zero.
        /// </summary>
        public static int LiveElapsedSeconds(int snapshotSeconds, float secondsSinceSnapshot, bool searching)
        {
            var baseline = Math.Max(0, snapshotSeconds);
            if (!searching || float.IsNaN(secondsSinceSnapshot) || secondsSinceSnapshot <= 0f) return baseline;
            return baseline + Math.Max(0, (int)Math.Floor(secondsSinceSnapshot));
        }

        /// <summary>
        /// Example: P50 of 45 and P90 of 130 give "Usually 0:45–2:10".
        /// </summary>
        public static string EstimateText(WaitEstimate estimate)
        {
            return estimate != null
                ? "Usually " + MinutesSeconds(estimate.P50Seconds) + "–" + MinutesSeconds(estimate.P90Seconds)
                : "Estimating wait...";
        }

        /// <summary>
        /// Gives an empty string without a summary and "Queue unavailable" when it is disabled. A
        /// count of zero or less becomes "A few players searching", and the estimate range is
        /// appended only when present.
        /// </summary>
        public static string SummaryText(HubQueueSummary summary)
        {
            if (summary == null) return string.Empty;
            if (!summary.Enabled) return "Queue unavailable";
            var searching = summary.SearchingCount > 0
                ? summary.SearchingCount + " searching"
                : "A few players searching";
            return summary.Estimate != null
                ? searching + " · usually " + MinutesSeconds(summary.Estimate.P50Seconds) + "–" + MinutesSeconds(summary.Estimate.P90Seconds)
                : searching;
        }

        /// <summary>
        /// Names the region id with the lowest RTT from the queue, keeping the first on ties.
        /// Without regions it uses the fallback name. With neither, only the count text is shown.
        /// </summary>
        public static string SearchingText(QueueStatus queue, string fallbackRegionName = null)
        {
            if (queue == null) return string.Empty;
            var count = queue.SearchingCount > 0 ? queue.SearchingCount + " searching" : "A few players searching";
            RegionRtt best = null;
            if (queue.Regions != null)
                foreach (var region in queue.Regions)
                    if (region != null && (best == null || region.RttMs < best.RttMs)) best = region;
            var regionName = best != null ? best.Id : fallbackRegionName;
            return string.IsNullOrEmpty(regionName) ? count : count + " in " + regionName;
        }

        /// <summary>
        /// The first matching rule wins: a training hint, then widened search across more than one
        /// region, then the server hint codes. Unknown hints give an empty string.
        /// </summary>
        public static string QueueHintText(QueueStatus queue, VariantInfo variant, int? elapsedSeconds = null)
        {
            if (queue == null) return string.Empty;
            if (TrainingPicker.IsTraining(variant)) return TrainingPicker.QueueHint(queue);
            if (queue.Widened && queue.Regions != null && queue.Regions.Count > 1)
                return "Expanding search to " + string.Join(", ", queue.Regions.ConvertAll(region => region.Id));
            if (queue.Hint == "no_capacity") return "Waiting for a server";
            if (queue.Hint == "few_players") return "Few players are searching right now";
            if (queue.Hint == "waiting_for_teammates")
            {
                var waited = elapsedSeconds ?? queue.ElapsedSeconds;
                // Bot backfill is announced once the displayed elapsed time, or the server's value
                // when none is passed, reaches the variant's BackfillAfterSeconds.
                if (variant?.Bots != null && variant.Bots.Backfill && waited >= variant.Bots.BackfillAfterSeconds)
                    return "Filling with bots soon";
                return "Waiting for teammates";
            }
            return string.Empty;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match is shown, so a party of three in a
        /// training variant gets "Leave your party to train" before any leader or size check. An
        /// empty string means the variant can be queued.
        /// </summary>
        static string DisabledReason(
            GameModeInfo mode, VariantInfo variant, int partySize, bool hasBots, bool leader,
            QueueStatus queue, ActiveMatch activeMatch, MatchFoundEvent matchFound, PenaltyInfo penalty,
            int protocolVersion, HubQueueSummary summary)
        {
            if (mode.State == "coming_soon") return "Coming soon";
            // A matching hub summary with Enabled false disables the queue. A missing summary does
            // not.
            if (!variant.Enabled || summary is {Enabled: false}) return "Queue unavailable";
            if (protocolVersion < variant.MinProtocolVersion) return "Client update required";
            if (activeMatch != null || matchFound != null) return "Already in a match";
            if (queue != null) return "Already searching";
            if (partySize > 1 && TrainingPicker.IsTraining(variant)) return "Leave your party to train";
            if (!leader) return "Waiting for the leader";
            if (partySize < variant.PartyMin || partySize > variant.PartyMax)
                return "Party size must be " + Range(variant.PartyMin, variant.PartyMax);
            if (hasBots && (variant.Bots == null || !variant.Bots.PartyBots)) return "Party bots are not allowed";
            // Penalties skip unrecorded variants. A penalty with an empty queue id applies to
            // every queue, otherwise only to the queue it names.
            if (penalty != null && !variant.Unrecorded &&
                (string.IsNullOrEmpty(penalty.QueueId) || penalty.QueueId == variant.QueueId))
                return penalty.Kind == "queue_cooldown" ? "Queue cooldown active" : "Queue restricted";
            return string.Empty;
        }

        /// <summary>
        /// Example: 2 to 8 players with a team size of 4 gives "2–8 players · Teams of 4". A team
        /// size of 1 or less gives "· Solo".
        /// </summary>
        static string VariantDetail(VariantInfo variant)
        {
            var players = Range(variant.MinPlayers, variant.MaxPlayers) + " players";
            return variant.TeamSize > 1 ? players + " · Teams of " + variant.TeamSize : players + " · Solo";
        }

        /// <summary>
        /// Returns the first summary whose queue id matches, or null.
        /// </summary>
        static HubQueueSummary FindSummary(HubSummary summary, string queueId)
        {
            if (summary?.Queues != null)
                foreach (var item in summary.Queues)
                    if (item != null && item.QueueId == queueId) return item;
            return null;
        }

        /// <summary>
        /// Searches every catalog mode, disabled ones included, and returns the first variant whose
        /// queue id matches.
        /// </summary>
        static VariantNames FindNames(IReadOnlyList<GameModeInfo> catalog, string queueId)
        {
            if (catalog != null)
                foreach (var mode in catalog)
                    if (mode?.Variants != null)
                        foreach (var variant in mode.Variants)
                            if (variant != null && variant.QueueId == queueId)
                                return new VariantNames(Name(mode.DisplayName, mode.Id),
                                    Name(variant.DisplayName, variant.Id), variant);
            return new VariantNames(null, null, null);
        }

        /// <summary>
        /// Falls back to the id when the display name is null or empty, and to an empty string when
        /// both are missing.
        /// </summary>
        static string Name(string displayName, string id)
        {
            return !string.IsNullOrEmpty(displayName) ? displayName : id ?? "";
        }

        /// <summary>
        /// Equal bounds print one number, for example 4, and otherwise an en-dash range, for
        /// example 2–8.
        /// </summary>
        static string Range(int min, int max)
        {
            return min == max ? min.ToString() : min + "–" + max;
        }

        /// <summary>
        /// Negative values count as zero, and minutes are not capped: 65 gives "1:05" and 3600
        /// gives "60:00".
        /// </summary>
        static string MinutesSeconds(int seconds)
        {
            return (Math.Max(0, seconds) / 60) + ":" + (Math.Max(0, seconds) % 60).ToString("00");
        }
    }
}
