/*
 * Shows another player's profile sheet and collects a report about that player. Render keeps the
 * latest profile and shared-match id, because the submit handler reads them later to build the
 * report. A string made from a few profile values decides whether the texts and lists need
 * redrawing. The report form opens with the Report button, closes with Cancel or ReportSucceeded,
 * and Submit passes the account id, the shared match, a short reason code from ReasonWire and the
 * typed details to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Contracts.Api;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>Detail sheet for any player clicked in social lists.</summary>
    public sealed class HubPlayerProfilePanel : IDisposable
    {
        private readonly VisualElement m_Surface;
        private readonly Label m_Title;
        private readonly Label m_Meta;
        private readonly VisualElement m_Stats;
        private readonly VisualElement m_Matches;
        private readonly Label m_Status;
        private readonly Button m_Close;
        private readonly Button m_Report;
        private readonly VisualElement m_ReportForm;
        private readonly DropdownField m_Reason;
        private readonly TextField m_Details;
        private readonly Label m_MatchContext;
        private readonly Button m_Submit;
        private readonly Button m_Cancel;
        private readonly Action m_OnClose;
        private readonly Action<Guid, Guid?, string, string> m_OnSubmit;

        /// <summary>
        /// Set on every Render, even to null, so OnSubmit never reports a player who is no longer
        /// shown.
        /// </summary>
        private PlayerProfile m_Profile;
        private Guid? m_SharedMatch;
        /// <summary>
        /// Key of the last drawn profile; null forces the next profile to redraw.
        /// </summary>
        private string m_Signature;

        /// <summary>
        /// Display labels for the reason dropdown; ReasonWire maps each of them to the code that is
        /// sent.
        /// </summary>
        private static readonly List<string> ReasonChoices = new()
        {
            "Cheating", "Offensive name", "Griefing", "Other"
        };

        public HubPlayerProfilePanel(VisualElement root, Action close, Action<Guid, Guid?, string, string> submit)
        {
            m_Surface = UiElements.Require<VisualElement>(root, "hub-player-profile", nameof(HubPlayerProfilePanel));
            m_Title = UiElements.Require<Label>(root, "hub-player-profile-title", nameof(HubPlayerProfilePanel));
            m_Meta = UiElements.Require<Label>(root, "hub-player-profile-meta", nameof(HubPlayerProfilePanel));
            m_Stats = UiElements.Require<VisualElement>(root, "hub-player-profile-stats", nameof(HubPlayerProfilePanel));
            m_Matches = UiElements.Require<VisualElement>(root, "hub-player-profile-matches", nameof(HubPlayerProfilePanel));
            m_Status = UiElements.Require<Label>(root, "hub-player-profile-status", nameof(HubPlayerProfilePanel));
            m_Close = UiElements.Require<Button>(root, "hub-player-profile-close", nameof(HubPlayerProfilePanel));
            m_Report = UiElements.Require<Button>(root, "hub-player-profile-report", nameof(HubPlayerProfilePanel));
            m_ReportForm = UiElements.Require<VisualElement>(root, "hub-player-report-form", nameof(HubPlayerProfilePanel));
            m_Reason = UiElements.Require<DropdownField>(root, "hub-player-report-reason", nameof(HubPlayerProfilePanel));
            m_Details = UiElements.Require<TextField>(root, "hub-player-report-details", nameof(HubPlayerProfilePanel));
            m_MatchContext = UiElements.Require<Label>(root, "hub-player-report-match", nameof(HubPlayerProfilePanel));
            m_Submit = UiElements.Require<Button>(root, "hub-player-report-submit", nameof(HubPlayerProfilePanel));
            m_Cancel = UiElements.Require<Button>(root, "hub-player-report-cancel", nameof(HubPlayerProfilePanel));
            m_OnClose = close;
            m_OnSubmit = submit;

            if (m_Reason != null)
            {
                m_Reason.choices = ReasonChoices;
                // Starts on "Cheating" without raising a change event.
                m_Reason.SetValueWithoutNotify(ReasonChoices[0]);
            }
            if (m_Details != null)
            {
                // The details text is limited to 500 characters and may span several lines.
                m_Details.maxLength = 500;
                m_Details.multiline = true;
            }
            if (m_Close != null) m_Close.clicked += OnClose;
            if (m_Report != null) m_Report.clicked += OnReport;
            if (m_Submit != null) m_Submit.clicked += OnSubmit;
            if (m_Cancel != null) m_Cancel.clicked += OnCancel;
        }

        public void Dispose()
        {
            if (m_Close != null) m_Close.clicked -= OnClose;
            if (m_Report != null) m_Report.clicked -= OnReport;
            if (m_Submit != null) m_Submit.clicked -= OnSubmit;
            if (m_Cancel != null) m_Cancel.clicked -= OnCancel;
        }

        /// <summary>
        /// The surface stays visible while loading even before a profile exists, and every button
        /// that could start a new action is disabled while actionPending is true.
        /// </summary>
        public void Render(PlayerProfile profile, Guid? sharedMatch, bool loading, bool actionPending)
        {
            m_Profile = profile;
            m_SharedMatch = sharedMatch;
            UiElements.SetVisible(m_Surface, profile != null || loading);
            if (m_Close != null) m_Close.SetEnabled(!actionPending);
            if (m_Report != null) m_Report.SetEnabled(profile != null && !actionPending);
            if (m_Submit != null) m_Submit.SetEnabled(profile != null && !actionPending);
            // While loading with no profile, the placeholder texts are reset and the signature is
            // cleared, so the profile that arrives writes its texts again even when it is the same.
            // The lists stay as they were until data arrives.
            if (loading && profile == null)
            {
                m_Signature = null;
                UiElements.SetText(m_Title, "Loading player...");
                UiElements.SetText(m_Meta, string.Empty);
                UiElements.SetText(m_Status, string.Empty);
                return;
            }
            if (profile == null) return;
            // Example: the same account, join date and match counts give the same string, and the
            // method stops before redrawing. A change to any other field alone, such as presence
            // or friendship, is not drawn until one of these four changes or a loading pass clears
            // the key.
            string signature = profile.AccountId.ToString("N") + "|" + profile.CreatedAt.Ticks + "|" +
                (profile.Stats?.Total?.Matches ?? 0) + "|" + (profile.RecentMatches?.Count ?? 0);
            if (signature == m_Signature) return;
            m_Signature = signature;
            UiElements.SetText(m_Title, profile.Username ?? "Player");
            string relation = profile.IsFriend ? "Friend" : "Player";
            string presence = string.IsNullOrEmpty(profile.Presence) ? string.Empty : " · " + HubFriendsPanel.PresenceText(profile.Presence);
            // The join date is shown as local month and year in the current culture.
            UiElements.SetText(m_Meta, relation + presence + " · joined " + profile.CreatedAt.ToLocalTime().ToString("MMM yyyy", CultureInfo.CurrentCulture));
            RenderStats(profile.Stats);
            RenderMatches(profile.RecentMatches);
            UiElements.SetText(m_MatchContext, sharedMatch.HasValue
                ? "Your latest shared match will be attached as context."
                : "No match will be attached to this report.");
        }

        /// <summary>
        /// Hides the form and clears the typed details; the chosen reason stays selected for the
        /// next report.
        /// </summary>
        public void ReportSucceeded()
        {
            UiElements.SetVisible(m_ReportForm, false);
            UiElements.SetText(m_Status, "Report submitted for review.");
            if (m_Details != null) m_Details.SetValueWithoutNotify(string.Empty);
        }

        /// <summary>
        /// Rebuilds the stats box from scratch on each call, with a single placeholder when there
        /// are no totals.
        /// </summary>
        private void RenderStats(StatsResponse stats)
        {
            m_Stats?.Clear();
            var total = stats?.Total;
            if (total == null)
            {
                m_Stats?.Add(UiElements.CreateLabel("Statistics unavailable.", "hub-list__empty"));
                return;
            }
            m_Stats?.Add(UiElements.CreateLabel(total.Matches.ToString("N0", CultureInfo.CurrentCulture) + " matches", "hub-player-profile__metric"));
            m_Stats?.Add(UiElements.CreateLabel(total.Wins.ToString("N0", CultureInfo.CurrentCulture) + " wins", "hub-player-profile__metric"));
            m_Stats?.Add(UiElements.CreateLabel(HubProfilePanel.KillsText(total.Kills, total.BotKills, " kills"), "hub-player-profile__metric"));
        }

        /// <summary>
        /// Null entries are skipped. A match with no placement shows "Finished", and one with no
        /// end time shows a dash instead of a date.
        /// </summary>
        private void RenderMatches(IReadOnlyList<ProfileMatch> matches)
        {
            m_Matches?.Clear();
            if (matches == null || matches.Count == 0)
            {
                m_Matches?.Add(UiElements.CreateLabel("No recent public matches.", "hub-list__empty"));
                return;
            }
            foreach (var match in matches)
            {
                if (match == null) continue;
                string rank = match.Placement.HasValue ? "#" + match.Placement.Value.ToString(CultureInfo.InvariantCulture) : "Finished";
                string date = match.EndedAt.HasValue ? match.EndedAt.Value.ToLocalTime().ToString("d MMM · HH:mm", CultureInfo.CurrentCulture) : "—";
                m_Matches?.Add(UiElements.CreateLabel(match.Mode + " · " + match.Variant + " · " + rank + " · " + date, "hub-player-profile__match"));
            }
        }

        private void OnClose() { m_OnClose?.Invoke(); }
        private void OnReport()
        {
            UiElements.SetVisible(m_ReportForm, true);
            UiElements.SetText(m_Status, string.Empty);
        }
        private void OnCancel()
        {
            UiElements.SetVisible(m_ReportForm, false);
            UiElements.SetText(m_Status, string.Empty);
        }
        /// <summary>
        /// The report targets the profile from the last Render; a missing dropdown or text field
        /// sends the default reason or empty details.
        /// </summary>
        private void OnSubmit()
        {
            if (m_Profile == null) return;
            m_OnSubmit?.Invoke(m_Profile.AccountId, m_SharedMatch, ReasonWire(m_Reason?.value), m_Details?.value ?? string.Empty);
        }

        /// <summary>
        /// Example: "Griefing" gives "griefing"; null or any label not listed falls through to
        /// "cheating", the code for the dropdown's first choice.
        /// </summary>
        public static string ReasonWire(string choice)
        {
            switch (choice)
            {
                case "Offensive name": return "name";
                case "Griefing": return "griefing";
                case "Other": return "other";
                default: return "cheating";
            }
        }
    }
}
