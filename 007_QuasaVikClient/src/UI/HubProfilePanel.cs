/*
 * Shows the signed-in player's profile in the hub: an identity line, total metrics, one stat card
 * per mode and variant, and a list of past matches, with two dropdowns that filter the history by
 * mode and variant. Render is the entry point and can be called repeatedly. It rebuilds the filter
 * choices when the catalog changes, adopts the state's filter whenever a new history response
 * object arrives, and redraws the stats and history only when a text signature of the data
 * changes. Dropdown picks do not filter locally; they update the selection and report the mode and
 * variant pair through the filterChanged callback. Dispose removes the two callbacks that the
 * constructor registered.
 */
#nullable disable
using QuasaVik.Contracts.Api;
using QuasaVik.Contracts.Modes;
using QuasaVik.Online;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI;

/// <summary>Renders authenticated personal history and filter controls.</summary>
public sealed class HubProfilePanel : IDisposable
{
    /// <summary>
    /// Pairs a filter id with its dropdown label; a null Id is the "All" entry, and dropdown values
    /// are mapped back to ids by matching the label.
    /// </summary>
    private sealed class FilterChoice
    {
        public FilterChoice(string id, string label) { Id = id; Label = label; }
        public string Id { get; }
        public string Label { get; }
    }

    /// <summary>Flattened stats row.</summary>
    public sealed class StatRow
    {
        /// <summary>
        /// Holds display names that are already resolved from the catalog, and counters that are
        /// already formatted as text, so the card code only concatenates.
        /// </summary>
        public StatRow(string mode, string variant, int matches, int wins, int top3, int kills, int botKills,
            int deaths, long survivalSeconds, List<string> counters)
        {
            Mode = mode;
            Variant = variant;
            Matches = matches;
            Wins = wins;
            Top3 = top3;
            Kills = kills;
            BotKills = botKills;
            Deaths = deaths;
            SurvivalSeconds = survivalSeconds;
            Counters = counters;
        }

        public string Mode { get; }
        public string Variant { get; }
        public int Matches { get; }
        public int Wins { get; }
        public int Top3 { get; }
        public int Kills { get; }
        public int BotKills { get; }
        public int Deaths { get; }
        public long SurvivalSeconds { get; }
        public IReadOnlyList<string> Counters { get; }
    }

    private readonly Label m_Identity;
    private readonly VisualElement m_Totals;
    private readonly VisualElement m_Variants;
    private readonly DropdownField m_Mode;
    private readonly DropdownField m_Variant;
    private readonly VisualElement m_History;
    private readonly Label m_HistoryEmpty;
    private readonly Action<string, string> m_FilterChanged;
    /// <summary>
    /// The change handlers are kept in fields so that Dispose unregisters the same delegate
    /// instances that the constructor registered.
    /// </summary>
    private readonly EventCallback<ChangeEvent<string>> m_ModeChanged;
    private readonly EventCallback<ChangeEvent<string>> m_VariantChanged;
    private readonly List<FilterChoice> m_Modes = new();
    private readonly List<FilterChoice> m_VariantChoices = new();
    private string m_SelectedMode;
    private string m_SelectedVariant;
    /// <summary>
    /// Compared with CatalogSignature output so the filter choices are rebuilt only when catalog
    /// ids, names or recorded flags change.
    /// </summary>
    private string m_CatalogSignature;
    /// <summary>
    /// Set to null by RebuildFilters to force the next Render to redraw the stats and history even
    /// if the data is unchanged.
    /// </summary>
    private string m_DataSignature;
    /// <summary>
    /// Compared by reference, not by content, to detect that a new history response has arrived.
    /// </summary>
    private MatchHistoryResponse m_LastHistory;
    private IReadOnlyList<GameModeInfo> m_Catalog;

    public HubProfilePanel(VisualElement root, Action<string, string> filterChanged)
    {
        m_Identity = UiElements.Require<Label>(root, "hub-profile-identity", nameof(HubProfilePanel));
        m_Totals = UiElements.Require<VisualElement>(root, "hub-profile-totals", nameof(HubProfilePanel));
        m_Variants = UiElements.Require<VisualElement>(root, "hub-profile-variants", nameof(HubProfilePanel));
        m_Mode = UiElements.Require<DropdownField>(root, "hub-profile-mode", nameof(HubProfilePanel));
        m_Variant = UiElements.Require<DropdownField>(root, "hub-profile-variant", nameof(HubProfilePanel));
        m_History = UiElements.Require<VisualElement>(root, "hub-profile-history", nameof(HubProfilePanel));
        m_HistoryEmpty = UiElements.Require<Label>(root, "hub-profile-history-empty", nameof(HubProfilePanel));
        m_FilterChanged = filterChanged;
        m_ModeChanged = OnModeChanged;
        m_VariantChanged = OnVariantChanged;
        m_Mode?.RegisterValueChangedCallback(m_ModeChanged);
        m_Variant?.RegisterValueChangedCallback(m_VariantChanged);
    }

    /// <summary>Renders profile and filtered history only when their data signature changes.</summary>
    public void Render(OnlineState state, bool loading)
    {
        if (state == null) return;
        // Runs on every call; it is cheap because it returns early when the catalog signature is
        // unchanged, but it always refreshes m_Catalog.
        RebuildFilters(state.Catalog);
        // A new history object means a new query result, so the dropdowns take on the mode and
        // variant that this result was fetched with; SyncFilterValues resets any id that the
        // catalog no longer offers.
        if (!ReferenceEquals(m_LastHistory, state.OwnMatchHistory))
        {
            m_LastHistory = state.OwnMatchHistory;
            m_SelectedMode = state.OwnMatchHistoryMode;
            m_SelectedVariant = state.OwnMatchHistoryVariant;
            SyncFilterValues(state.Catalog);
        }
        m_Mode?.SetEnabled(!loading);
        // Variant choices depend on a chosen mode, so the variant dropdown stays off under "All
        // modes" as well as while loading.
        m_Variant?.SetEnabled(!loading && !string.IsNullOrEmpty(m_SelectedMode));

        var account = state.Account;
        // The identity line is set on every call, outside the signature check, so account changes
        // show even when the stats are unchanged.
        UiElements.SetText(m_Identity, account == null ? "Loading profile..."
            : account.Username + " · joined " + account.CreatedAt.ToLocalTime().ToString("MMM yyyy", CultureInfo.CurrentCulture));

        // Catalog name changes are not in this signature; they reach the redraw because
        // RebuildFilters clears m_DataSignature.
        var dataSignature = DataSignature(state.OwnStats, state.OwnMatchHistory, loading);
        if (dataSignature == m_DataSignature) return;
        m_DataSignature = dataSignature;
        RenderStats(state.OwnStats, state.Catalog, loading);
        RenderHistory(state.OwnMatchHistory, state.Catalog, loading);
    }

    public void Dispose()
    {
        m_Mode?.UnregisterValueChangedCallback(m_ModeChanged);
        m_Variant?.UnregisterValueChangedCallback(m_VariantChanged);
    }

    /// <summary>Flattens the counters for every populated mode and variant.</summary>
    public static List<StatRow> BuildStatRows(StatsResponse stats, IReadOnlyList<GameModeInfo> catalog)
    {
        var rows = new List<StatRow>();
        if (stats?.Modes == null) return rows;
        foreach (var group in stats.Modes)
        {
            if (group?.Variants == null) continue;
            foreach (var variant in group.Variants)
            {
                if (variant == null) continue;
                var counters = new List<string>();
                foreach (var pair in variant.Counters ?? new Dictionary<string, long>())
                {
                    // Uses the server's label for a counter when one exists, and otherwise the raw
                    // key. For example, key "flags" with no label and value 1200 becomes "flags
                    // 1,200" under an en-US culture.
                    var label = variant.CounterLabels != null && variant.CounterLabels.TryGetValue(pair.Key, out var text) ? text : pair.Key;
                    counters.Add(label + " " + pair.Value.ToString("N0", CultureInfo.CurrentCulture));
                }
                rows.Add(new StatRow(ModeName(catalog, group.Mode), VariantName(catalog, group.Mode, variant.Variant),
                    variant.Matches, variant.Wins, variant.Top3, variant.Kills, variant.BotKills, variant.Deaths,
                    variant.SurvivalSeconds, counters));
            }
        }
        return rows;
    }

    /// <summary>Formats one saved match outcome without implying a win for participation-only results.</summary>
    public static string MatchResultText(MatchHistoryItem item)
    {
        if (item == null) return string.Empty;
        // Team placement takes precedence over solo placement, and when both are null the text is
        // "Finished", not a rank. For example, TeamPlacement 2 with 1 kill gives "#2 · 1 kill",
        // and 0 kills gives "0 kills".
        var outcome = (item.TeamPlacement ?? item.Placement) is { } placement
            ? "#" + placement.ToString(CultureInfo.InvariantCulture)
            : "Finished";
        return outcome + " · " + item.Kills.ToString(CultureInfo.InvariantCulture) + (item.Kills == 1 ? " kill" : " kills");
    }

    /// <summary>Formats player kills without double-counting separately-reported bot kills.</summary>
    public static string KillsText(int kills, int botKills, string suffix)
        => kills.ToString("N0", CultureInfo.CurrentCulture) + suffix
           + (botKills > 0 ? " (+" + botKills.ToString("N0", CultureInfo.CurrentCulture) + " bot)" : string.Empty);

    private void RenderStats(StatsResponse stats, IReadOnlyList<GameModeInfo> catalog, bool loading)
    {
        // Both containers are emptied first because every card is rebuilt from scratch on each
        // redraw.
        m_Totals?.Clear();
        m_Variants?.Clear();
        // Without totals nothing else is drawn; the loading flag chooses between a waiting message
        // and an unavailable message.
        if (stats?.Total == null)
        {
            m_Totals?.Add(new Label(loading ? "Loading statistics..." : "Statistics unavailable."));
            return;
        }
        var total = stats.Total;
        AddMetric(m_Totals, total.Matches.ToString("N0", CultureInfo.CurrentCulture), "MATCHES");
        AddMetric(m_Totals, total.Wins.ToString("N0", CultureInfo.CurrentCulture), "WINS");
        AddMetric(m_Totals, total.Kills.ToString("N0", CultureInfo.CurrentCulture), "KILLS");
        // The bot kills metric appears only when positive, so the number of total cards can be
        // four or five.
        if (total.BotKills > 0) AddMetric(m_Totals, total.BotKills.ToString("N0", CultureInfo.CurrentCulture), "BOT KILLS");
        AddMetric(m_Totals, FormatDuration(total.SurvivalSeconds), "SURVIVED");

        var rows = BuildStatRows(stats, catalog);
        // Totals may exist while no variant rows do, and in that case a prompt replaces the cards.
        if (rows.Count == 0)
        {
            var empty = new Label("Play a match to start building your record.");
            empty.AddToClassList("hub-list__empty");
            m_Variants?.Add(empty);
            return;
        }
        foreach (var row in rows)
        {
            var card = new VisualElement();
            card.AddToClassList("hub-profile-stat");
            var title = new Label(row.Mode + " · " + row.Variant);
            title.AddToClassList("hub-profile-stat__title");
            card.Add(title);
            // Per-row numbers use the default int formatting, without the N0 grouping that the
            // totals use.
            var detail = new Label(row.Matches + " matches · "
                + row.Wins + " wins · "
                + row.Top3 + " top 3 · "
                + KillsText(row.Kills, row.BotKills, " K")
                + " / " + row.Deaths + " D · " + FormatDuration(row.SurvivalSeconds));
            detail.AddToClassList("hub-profile-stat__detail");
            card.Add(detail);
            if (row.Counters.Count > 0)
            {
                var counters = new Label(string.Join(" · ", row.Counters));
                counters.AddToClassList("hub-profile-stat__counters");
                card.Add(counters);
            }
            m_Variants?.Add(card);
        }
    }

    private void RenderHistory(MatchHistoryResponse history, IReadOnlyList<GameModeInfo> catalog, bool loading)
    {
        m_History?.Clear();
        var items = history?.Items;
        // The empty label is controlled here, not cleared with the list, so its text and
        // visibility are set on every redraw.
        var empty = items == null || items.Count == 0;
        UiElements.SetText(m_HistoryEmpty, loading ? "Loading matches..." : "No matches for this filter.");
        UiElements.SetVisible(m_HistoryEmpty, empty);
        if (empty) return;
        foreach (var item in items)
        {
            if (item == null) continue;
            var row = new VisualElement();
            row.AddToClassList("hub-profile-match");
            var text = new VisualElement();
            text.AddToClassList("hub-profile-match__text");
            var title = new Label(ModeName(catalog, item.Mode) + " · " + VariantName(catalog, item.Mode, item.Variant));
            title.AddToClassList("hub-profile-match__title");
            var detail = new Label(MatchResultText(item));
            detail.AddToClassList("hub-profile-match__detail");
            text.Add(title); text.Add(detail);
            row.Add(text);
            // A match without an end time shows a dash instead of a date.
            var date = new Label(item.EndedAt?.ToLocalTime().ToString("d MMM · HH:mm", CultureInfo.CurrentCulture) ?? "—");
            date.AddToClassList("hub-profile-match__date");
            row.Add(date);
            m_History?.Add(row);
        }
    }

    private void RebuildFilters(IReadOnlyList<GameModeInfo> catalog)
    {
        // Assigned before the early return so that OnModeChanged always rebuilds variants from the
        // latest catalog.
        m_Catalog = catalog;
        var signature = CatalogSignature(catalog);
        if (signature == m_CatalogSignature) return;
        m_CatalogSignature = signature;
        // New display names must reach the stat and history labels, so the data signature is
        // dropped to force a redraw.
        m_DataSignature = null;
        m_Modes.Clear();
        // The null-id "All modes" entry is always first, which lets the First calls in
        // SyncFilterValues find a match.
        m_Modes.Add(new FilterChoice(null, "All modes"));
        if (catalog != null) foreach (var mode in catalog)
        {
            // Modes without an id are left out, and a missing display name falls back to the id.
            if (mode != null && !string.IsNullOrEmpty(mode.Id)) m_Modes.Add(new FilterChoice(mode.Id, mode.DisplayName ?? mode.Id));
        }
        // The dropdown holds only labels; if two modes share a label, OnModeChanged maps the label
        // back to the first of them.
        if (m_Mode != null) m_Mode.choices = m_Modes.Select(choice => choice.Label).ToList();
        SyncFilterValues(catalog);
    }

    private void SyncFilterValues(IReadOnlyList<GameModeInfo> catalog)
    {
        // A selection that no longer exists becomes null, meaning all modes; m_CatalogSignature
        // starts null and never equals a built signature, so the first Render fills m_Modes before
        // this runs.
        m_SelectedMode = m_Modes.Any(choice => choice.Id == m_SelectedMode) ? m_SelectedMode : null;
        // SetValueWithoutNotify keeps programmatic syncing from triggering OnModeChanged and a new
        // filter request.
        if (m_Mode != null) m_Mode.SetValueWithoutNotify(m_Modes.First(choice => choice.Id == m_SelectedMode).Label);
        RebuildVariants(catalog);
    }

    private void RebuildVariants(IReadOnlyList<GameModeInfo> catalog)
    {
        m_VariantChoices.Clear();
        m_VariantChoices.Add(new FilterChoice(null, "All variants"));
        // When no catalog entry matches the selected mode, FilterVariants receives null and only
        // "All variants" remains.
        foreach (var variant in FilterVariants(catalog?.FirstOrDefault(candidate => candidate != null && candidate.Id == m_SelectedMode)))
        {
            m_VariantChoices.Add(new FilterChoice(variant.Id, variant.DisplayName ?? variant.Id));
        }
        // The variant selection survives only if the rebuilt list still contains its id; otherwise
        // it falls back to all variants.
        m_SelectedVariant = m_VariantChoices.Any(choice => choice.Id == m_SelectedVariant) ? m_SelectedVariant : null;
        if (m_Variant != null)
        {
            m_Variant.choices = m_VariantChoices.Select(choice => choice.Label).ToList();
            m_Variant.SetValueWithoutNotify(m_VariantChoices.First(choice => choice.Id == m_SelectedVariant).Label);
            m_Variant.SetEnabled(!string.IsNullOrEmpty(m_SelectedMode));
        }
    }

    private void OnModeChanged(ChangeEvent<string> change)
    {
        // Maps the picked label back to an id; "All modes" maps to null.
        m_SelectedMode = m_Modes.FirstOrDefault(choice => choice.Label == change.newValue)?.Id;
        // Variants belong to the previous mode, so the variant filter is cleared before the
        // choices are rebuilt.
        m_SelectedVariant = null;
        RebuildVariants(m_Catalog);
        m_FilterChanged?.Invoke(m_SelectedMode, null);
    }

    private void OnVariantChanged(ChangeEvent<string> change)
    {
        // Only the variant changes; the current mode is sent with it.
        m_SelectedVariant = m_VariantChoices.FirstOrDefault(choice => choice.Label == change.newValue)?.Id;
        m_FilterChanged?.Invoke(m_SelectedMode, m_SelectedVariant);
    }

    /// <summary>Only named, recorded variants are filterable.</summary>
    public static List<VariantInfo> FilterVariants(GameModeInfo mode)
    {
        var variants = new List<VariantInfo>();
        if (mode?.Variants == null) return variants;
        foreach (var variant in mode.Variants)
        {
            // Variants with no id and variants flagged Unrecorded are excluded, so they never
            // appear as dropdown choices.
            if (variant != null && !string.IsNullOrEmpty(variant.Id) && !variant.Unrecorded) variants.Add(variant);
        }
        return variants;
    }

    private static void AddMetric(VisualElement parent, string value, string label)
    {
        // Does nothing when the container is missing, which matches the null-tolerant calls
        // elsewhere in the class.
        if (parent == null) return;
        var card = new VisualElement();
        card.AddToClassList("hub-profile-metric");
        var number = new Label(value);
        number.AddToClassList("hub-profile-metric__value");
        var caption = new Label(label);
        caption.AddToClassList("hub-profile-metric__label");
        card.Add(number);
        card.Add(caption);
        parent.Add(card);
    }

    private static string FormatDuration(long seconds)
    {
        // Negative input is clamped to zero and leftover seconds are dropped. For example, 3725
        // gives 1 hour and 2 minutes, "1h 2m", and 59 gives "0m".
        seconds = Math.Max(0, seconds);
        var hours = seconds / 3600;
        var minutes = seconds % 3600 / 60;
        return hours > 0 ? hours + "h " + minutes + "m" : minutes + "m";
    }

    private static string ModeName(IReadOnlyList<GameModeInfo> catalog, string id)
        => catalog?.FirstOrDefault(mode => mode != null && mode.Id == id)?.DisplayName ?? id ?? "Unknown mode";

    private static string VariantName(IReadOnlyList<GameModeInfo> catalog, string modeId, string variantId)
        => catalog?.FirstOrDefault(mode => mode != null && mode.Id == modeId)?.Variants?.FirstOrDefault(variant => variant != null && variant.Id == variantId)?.DisplayName
           ?? variantId ?? "Unknown variant";

    private static string CatalogSignature(IReadOnlyList<GameModeInfo> catalog)
    {
        // Encodes mode ids, mode names, variant ids and a "~" marker for unrecorded variants;
        // variant display names are not included. For example, mode "a" named "A" with variants
        // "x" and unrecorded "y" gives "a:A|x,y~,".
        var text = new StringBuilder();
        if (catalog != null) foreach (var mode in catalog)
        {
            if (mode == null) continue;
            text.Append(mode.Id).Append(':').Append(mode.DisplayName).Append('|');
            if (mode.Variants != null) foreach (var variant in mode.Variants) text.Append(variant?.Id).Append(variant != null && variant.Unrecorded ? "~" : string.Empty).Append(',');
        }
        return text.ToString();
    }

    private static string DataSignature(StatsResponse stats, MatchHistoryResponse history, bool loading)
    {
        // The leading flag makes a switch between loading and loaded redraw the view even when the
        // data is the same.
        var text = new StringBuilder(loading ? "1" : "0");
        if (stats?.Total != null)
        {
            text.Append('|').Append(stats.Total.Matches).Append('|').Append(stats.Total.Wins).Append('|')
                .Append(stats.Total.Kills).Append('|').Append(stats.Total.BotKills).Append('|')
                .Append(stats.Total.SurvivalSeconds);
        }
        // History enters the signature only as its ordered match ids. For example, loaded totals
        // 3, 1, 10, 0, 400 and one match "m1" give "0|3|1|10|0|400|m1".
        if (history?.Items != null) foreach (var item in history.Items) text.Append('|').Append(item?.MatchId);
        return text.ToString();
    }
}
