/*
 * Turns an OnlineState snapshot into a stack of reused notice rows. Render compares the snapshot's
 * references, versions and flags with those captured at the last Rebuild, and skips work unless
 * one changed or the earliest model expiry has passed. Rebuild asks HubNotices.Build to refill
 * m_Models, binds the leading models to pooled Row visuals created on demand by RowAt, hides the
 * rest, and records which row carries the penalty countdown and which carries the verify actions.
 * Tick and the verify setters then touch only those recorded rows, while clicks and the more
 * toggle rebuild from the last state and time. PartySlotModel is an immutable seat description
 * whose constructor turns null strings into empty ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Contracts.Modes;
using QuasaVik.Online;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The Hub stack above the play panels: restriction / update / notice rows,
    /// priority ordered, with markup-free server text. Stateless concerns (what
    /// to show, dismissal stamps, banner expiry) are the <see cref="HubNotices"/>
    /// core's; this is the view: it rebuilds when the inputs actually changed,
    /// collapses past two rows behind a SHOW N MORE toggle, ticks the restriction
    /// countdown by re-binding only that one row's text, and hosts the verify
    /// row's send and enter-code buttons only when its slot calls for them.
    /// </summary>
    public sealed class HubNoticesPanel : IDisposable
    {
        /// <summary>
        /// Cap on bound rows even when expanded; models beyond it stay in m_Models but never get a
        /// Row.
        /// </summary>
        public const int MaxRows = 8;
        /// <summary>
        /// Rows shown while collapsed; the more toggle appears only when the built count exceeds
        /// this.
        /// </summary>
        public const int CollapsedRows = 2;
        public const string GotItText = "GOT IT";
        public const string DismissText = "DISMISS";
        public const string SendCodeText = "SEND CODE";
        public const string EnterCodeText = "ENTER CODE";
        public const string ShowLessText = "SHOW LESS";

        public const string RowClass = "hub-notice";
        public const string TitleClass = "hub-notice__title";
        public const string TextClass = "hub-notice__text";
        public const string ActionsClass = "hub-notice__actions";
        public const string ButtonClass = "hub-notice__button";
        public const string PrimaryButtonClass = "hub-notice__button--primary";
        /// <summary>
        /// Only ApplyVerifyRow turns this on for a row's text; BindRow always turns it off, so a
        /// reused row never keeps an error style.
        /// </summary>
        const string ErrorClass = "gq-status--error";

        /// <summary>One per <see cref="HubNoticeKind"/>, in enum order.</summary>
        static readonly string[] s_KindClasses =
        {
            "hub-notice--restriction", "hub-notice--cooldown", "hub-notice--warning",
            "hub-notice--update", "hub-notice--server", "hub-notice--verify", "hub-notice--info",
        };

        /// <summary>
        /// Whole stack container; shown only when the last rebuild produced at least one model.
        /// </summary>
        readonly VisualElement m_Surface;
        /// <summary>
        /// RowAt appends each new row root here with a null-conditional add, so a missing list
        /// leaves created rows unattached.
        /// </summary>
        readonly VisualElement m_List;
        readonly Button m_More;
        /// <summary>
        /// May be null: its version then counts as 0, and clicks on dismissible rows do nothing.
        /// </summary>
        readonly NoticeDismissals m_Dismissals;
        readonly Action m_SendVerifyCode;
        readonly Action m_EnterCode;
        /// <summary>
        /// Filled by HubNotices.Build and may hold more entries than there are visible rows; for
        /// the visible prefix, indices match m_Rows.
        /// </summary>
        readonly List<HubNoticeModel> m_Models = new List<HubNoticeModel>();
        /// <summary>
        /// Pool that only grows; rows past VisibleRows are hidden, not removed, until Dispose.
        /// </summary>
        readonly List<Row> m_Rows = new List<Row>();

        /// <summary>
        /// Snapshot of the inputs the last Rebuild used: state, penalty and catalog are compared by
        /// reference, notices and dismissals by version counter.
        /// </summary>
        bool m_Built;
        OnlineState m_BuiltState;
        int m_BuiltNoticesVersion;
        Contracts.Api.PenaltyInfo m_BuiltPenalty;
        int m_BuiltDismissalsVersion;
        bool m_BuiltUpdateAvailable;
        bool m_BuiltExpanded;
        IReadOnlyList<GameModeInfo> m_BuiltCatalog;
        string m_BuiltPendingEmail;
        /// <summary>
        /// Earliest ExpiresAt among all built models, hidden ones included; reaching it forces a
        /// rebuild even when no input changed.
        /// </summary>
        DateTime? m_NextExpiry;

        bool m_Expanded;
        /// <summary>
        /// Last time seen by Render or Tick, reused by RebuildNow when a click triggers a rebuild
        /// without a fresh time.
        /// </summary>
        DateTime m_LastServerNow;

        // Countdown row: the index within m_Models/m_Rows, re-bound by Tick.
        int m_CountdownRow = -1;
        Contracts.Api.PenaltyInfo m_CountdownPenalty;
        string m_CountdownQueueName;
        /// <summary>
        /// Last seconds value written into the countdown row, so Tick rewrites the label only when
        /// this whole-second value changes.
        /// </summary>
        int m_CountdownSeconds;

        // Verify row: whether its send button is hidden, its feedback line,
        // the send cooldown, and its present index.
        bool m_VerifySendHidden;
        string m_VerifyFeedback;
        bool m_VerifyFeedbackError;
        /// <summary>
        /// Null means sending is allowed; Tick clears it once server time reaches the stored value.
        /// </summary>
        DateTime? m_VerifyBlockedUntil;
        int m_VerifyRow = -1;

        public HubNoticesPanel(VisualElement root, NoticeDismissals dismissals,
            Action sendVerifyCode, Action enterCode)
        {
            // The three elements are looked up by name under root; the later null checks on m_More
            // and m_List let the panel run without them.
            m_Surface = UiElements.Require<VisualElement>(root, "hub-notices", nameof(HubNoticesPanel));
            m_List = UiElements.Require<VisualElement>(root, "hub-notices-list", nameof(HubNoticesPanel));
            m_More = UiElements.Require<Button>(root, "hub-notices-more", nameof(HubNoticesPanel));
            m_Dismissals = dismissals;
            m_SendVerifyCode = sendVerifyCode;
            m_EnterCode = enterCode;
            // Attached once here and detached in Dispose.
            if (m_More != null)
                m_More.clicked += OnMoreClicked;
            // Hidden until a render has rows to show.
            UiElements.SetVisible(m_Surface, false);
            UiElements.SetVisible(m_More, false);
        }

        /// <summary>The models behind the visible rows, priority ordered (read-only).</summary>
        public IReadOnlyList<HubNoticeModel> Models { get => m_Models; }
        /// <summary>
        /// Count of leading models bound to rows; click handlers reject indices at or above it, so
        /// a hidden row's closure does nothing.
        /// </summary>
        public int VisibleRows { get; private set; }
        public bool Expanded { get => m_Expanded; }

        /// <summary>The verify send button's disabled flag (a send cooldown is running).</summary>
        public bool VerifySendBlocked { get => m_VerifyBlockedUntil.HasValue; }
        public DateTime? VerifySendBlockedUntil { get => m_VerifyBlockedUntil; }
        public string VerifyFeedback { get => m_VerifyFeedback; }
        public bool VerifyFeedbackIsError { get => m_VerifyFeedbackError; }

        /// <summary>
        /// Invariant culture keeps the count in plain digits under any current culture; e.g. 5
        /// models while collapsed give SHOW 3 MORE.
        /// </summary>
        public static string ShowMoreText(int hidden)
        {
            return "SHOW " + hidden.ToString(CultureInfo.InvariantCulture) + " MORE";
        }

        /// <summary>
        /// Both update kinds share one class, and any unlisted kind, Info included, falls to the
        /// last entry; the cases index s_KindClasses by position, so reordering that array changes
        /// the mapping.
        /// </summary>
        public static string KindClass(HubNoticeKind kind)
        {
            switch (kind)
            {
                case HubNoticeKind.Restriction: return s_KindClasses[0];
                case HubNoticeKind.Cooldown: return s_KindClasses[1];
                case HubNoticeKind.Warning: return s_KindClasses[2];
                case HubNoticeKind.UpdateRequired:
                case HubNoticeKind.UpdateAvailable: return s_KindClasses[3];
                case HubNoticeKind.Server: return s_KindClasses[4];
                case HubNoticeKind.VerifyEmail: return s_KindClasses[5];
                default: return s_KindClasses[6];
            }
        }

        public void Render(OnlineState state, DateTime serverNow)
        {
            // Stored before the null check so a later click-driven rebuild uses this time.
            m_LastServerNow = serverNow;
            // A null state hides everything and forgets the snapshot, so the next non-null state
            // always rebuilds.
            if (state == null)
            {
                Clear();
                return;
            }

            // Any input that affects the built models or the verify row must appear here; one left
            // out would leave the stack stale until some other input changes. The pending email is
            // compared with ordinal equality.
            bool inputsUnchanged = m_Built && ReferenceEquals(state, m_BuiltState)
                && state.NoticesVersion == m_BuiltNoticesVersion
                && ReferenceEquals(state.Penalty, m_BuiltPenalty)
                && (m_Dismissals?.Version ?? 0) == m_BuiltDismissalsVersion
                && state.UpdateAvailable == m_BuiltUpdateAvailable
                && m_Expanded == m_BuiltExpanded
                && ReferenceEquals(state.Catalog, m_BuiltCatalog)
                && string.Equals(state.PendingEmailChange, m_BuiltPendingEmail, StringComparison.Ordinal);
            // Identical inputs still rebuild once serverNow reaches the earliest expiry: a model
            // expiring at time T is dropped by the first Render at or after T.
            if (inputsUnchanged && (!m_NextExpiry.HasValue || serverNow < m_NextExpiry.Value))
                return;
            Rebuild(state, serverNow);
        }

        public void Tick(DateTime serverNow)
        {
            m_LastServerNow = serverNow;
            // Needs a countdown row recorded by the last Rebuild; it uses the penalty captured
            // then, not one re-read from state.
            if (m_CountdownRow >= 0 && m_CountdownPenalty != null)
            {
                int secs = HubNotices.SecondsUntil(m_CountdownPenalty.Until, serverNow);
                if (secs != m_CountdownSeconds)
                {
                    m_CountdownSeconds = secs;
                    UiElements.SetText(m_Rows[m_CountdownRow].Text,
                        HubNotices.PenaltyText(m_CountdownPenalty, m_CountdownQueueName, secs, null));
                }
            }

            // The send cooldown ends: re-enable the button and drop a stale error.
            if (m_VerifyBlockedUntil.HasValue && serverNow >= m_VerifyBlockedUntil.Value)
            {
                m_VerifyBlockedUntil = null;
                // Only an error line is dropped; a success confirmation stays after the cooldown
                // ends.
                if (m_VerifyFeedbackError)
                {
                    m_VerifyFeedback = null;
                    m_VerifyFeedbackError = false;
                }
                ApplyVerifyRow();
            }
        }

        /// <summary>The verify row's status line: a sent confirmation, or the
        /// server's error text</summary>
        public void SetVerifyFeedback(string text, bool isError)
        {
            // Empty text counts as no feedback, and an error flag without text is ignored, so the
            // row falls back to the model's text without error styling.
            m_VerifyFeedback = string.IsNullOrEmpty(text) ? null : text;
            m_VerifyFeedbackError = m_VerifyFeedback != null && isError;
            ApplyVerifyRow();
        }

        /// <summary>Disables the verify row's send button until
        /// <paramref name="untilServerNow"/> (null clears it)</summary>
        public void SetVerifySendBlocked(DateTime? untilServerNow)
        {
            // Until Tick clears this, the send button is disabled and OnActionClicked will not
            // send.
            m_VerifyBlockedUntil = untilServerNow;
            ApplyVerifyRow();
        }

        /// <summary>
        /// Unhooks every handler attached in the constructor and in RowAt and detaches the row
        /// roots; m_Surface and m_List stay in the tree.
        /// </summary>
        public void Dispose()
        {
            if (m_More != null)
                m_More.clicked -= OnMoreClicked;
            foreach (Row row in m_Rows)
            {
                row.Action.clicked -= row.OnAction;
                row.Second.clicked -= row.OnSecond;
                row.Root.RemoveFromHierarchy();
            }
            m_Rows.Clear();
            m_Models.Clear();
            m_CountdownRow = -1;
            m_VerifyRow = -1;
        }

        /// <summary>
        /// Records the snapshot first so Render's next comparison matches this build, then lets
        /// HubNotices.Build refill m_Models and return the count to show from.
        /// </summary>
        void Rebuild(OnlineState state, DateTime serverNow)
        {
            m_Built = true;
            m_BuiltState = state;
            m_BuiltNoticesVersion = state.NoticesVersion;
            m_BuiltPenalty = state.Penalty;
            m_BuiltDismissalsVersion = m_Dismissals?.Version ?? 0;
            m_BuiltUpdateAvailable = state.UpdateAvailable;
            m_BuiltCatalog = state.Catalog;
            m_BuiltPendingEmail = state.PendingEmailChange;

            int count = HubNotices.Build(state.Notices, state.Penalty,
                state.UpdateAvailable, serverNow, m_Dismissals, state.Catalog, m_Models);
            // Expansion resets when there are two or fewer models, so a list that later grows past
            // two starts collapsed.
            if (count <= CollapsedRows)
                m_Expanded = false;   // nothing hides, nothing to be collapsed
            // Captured after the reset so Render compares against the value actually used.
            m_BuiltExpanded = m_Expanded;
            m_NextExpiry = null;
            // Scans all count models, not only visible ones, because a hidden model expiring also
            // changes which rows show.
            for (int i = 0; i < count; i++)
            {
                DateTime? expires = m_Models[i].ExpiresAt;
                if (expires.HasValue && (!m_NextExpiry.HasValue || expires.Value < m_NextExpiry.Value))
                    m_NextExpiry = expires;
            }

            // For example, 11 models give 2 visible rows collapsed and 8 expanded.
            int visible = Math.Min(count, m_Expanded ? MaxRows : CollapsedRows);
            // An expanded stack is still capped: rows past MaxRows exist only
            // for dismissal/expiry to reveal.
            VisibleRows = visible;

            m_CountdownRow = -1;
            m_CountdownPenalty = null;
            m_CountdownQueueName = null;
            int verifyRow = -1;
            // A pending email change hides the send button for this build; ApplyVerifyRow applies
            // the flag.
            m_VerifySendHidden = !string.IsNullOrEmpty(state.PendingEmailChange);
            for (int i = 0; i < visible; i++)
            {
                HubNoticeModel model = m_Models[i];
                Row row = RowAt(i);
                BindRow(row, model);
                // Only the first visible countdown model is tracked, and only while the state has
                // a penalty to count down.
                if (model.CountdownUntil.HasValue && m_CountdownRow < 0 && state.Penalty != null)
                {
                    m_CountdownRow = i;
                    m_CountdownPenalty = state.Penalty;
                    m_CountdownQueueName = HubNotices.QueueName(state.Catalog, state.Penalty.QueueId);
                    m_CountdownSeconds = HubNotices.SecondsUntil(state.Penalty.Until, serverNow);
                }
                // Likewise only the first visible verify model becomes the verify row.
                if (model.VerifyActions && verifyRow < 0)
                    verifyRow = i;
            }
            // Extra pooled rows are hidden rather than removed so later builds can reuse them.
            for (int i = visible; i < m_Rows.Count; i++)
                UiElements.SetVisible(m_Rows[i].Root, false);

            // Feedback is per-link, not per-cooldown: once the verify row is
            // gone the line goes too, while an in-flight code and its cooldown
            // survive the rebuild.
            if (verifyRow < 0 && m_VerifyRow >= 0)
            {
                // Feedback survives if a verify model still exists but sits past the visible rows,
                // e.g. after collapsing.
                bool offered = false;
                for (int i = visible; i < count; i++)
                    offered |= m_Models[i].VerifyActions;
                if (!offered)
                {
                    m_VerifyFeedback = null;
                    m_VerifyFeedbackError = false;
                }
            }
            // Set before ApplyVerifyRow, which then overrides BindRow's text and button state on
            // the new verify row; with no verify row it returns without effect.
            m_VerifyRow = verifyRow;
            ApplyVerifyRow();

            UiElements.SetVisible(m_Surface, count > 0);
            UiElements.SetVisible(m_More, count > CollapsedRows);
            if (m_More != null && count > CollapsedRows)
            {
                // The hidden count is capped by MaxRows: 11 models read SHOW 6 MORE, since only 8
                // can ever show.
                string label = m_Expanded ? ShowLessText : ShowMoreText(Math.Min(count, MaxRows) - CollapsedRows);
                if (m_More.text != label)
                    m_More.text = label;
            }
        }

        /// <summary>
        /// Resets every per-row setting a previous model could have left, since rows are reused
        /// across models and kinds.
        /// </summary>
        void BindRow(Row row, HubNoticeModel model)
        {
            UiElements.SetVisible(row.Root, true);
            string kindClass = KindClass(model.Kind);
            // Exactly one kind class stays enabled on the row after this loop.
            foreach (string cls in s_KindClasses)
                row.Root.EnableInClassList(cls, cls == kindClass);
            UiElements.SetText(row.Title, model.Title ?? string.Empty);
            UiElements.SetText(row.Text, model.Text ?? string.Empty);
            row.Text.EnableInClassList(ErrorClass, false);

            // The action strip shows when the row offers verify actions or can be dismissed;
            // warnings read GOT IT and other dismissible rows DISMISS.
            bool actionRow = model.VerifyActions || model.Dismiss != NoticeDismiss.None;
            SetButtonText(row.Action,
                model.VerifyActions ? SendCodeText :
                (model.Kind == HubNoticeKind.Warning ? GotItText : DismissText));
            row.Action.EnableInClassList(PrimaryButtonClass, model.VerifyActions);
            // Re-enabled here because ApplyVerifyRow may have disabled this button while the row
            // held the verify model.
            row.Action.SetEnabled(true);
            UiElements.SetVisible(row.Action, actionRow);
            UiElements.SetVisible(row.Second, model.VerifyActions);
            UiElements.SetVisible(row.Actions, actionRow);
        }

        /// <summary>
        /// Bounds-checked because Tick and the setters call it at any time, including before a
        /// build or after Clear or Dispose reset the index.
        /// </summary>
        void ApplyVerifyRow()
        {
            if (m_VerifyRow < 0 || m_VerifyRow >= m_Rows.Count || m_VerifyRow >= m_Models.Count)
                return;
            Row row = m_Rows[m_VerifyRow];
            // Feedback replaces the model's text for as long as it is set.
            UiElements.SetText(row.Text, m_VerifyFeedback ?? m_Models[m_VerifyRow].Text ?? string.Empty);
            row.Text.EnableInClassList(ErrorClass, m_VerifyFeedbackError);
            UiElements.SetVisible(row.Action, !m_VerifySendHidden);
            row.Action.SetEnabled(!m_VerifyBlockedUntil.HasValue);
        }

        /// <summary>
        /// Creates rows in order up to index, so each new row's captured index equals its position
        /// in m_Rows.
        /// </summary>
        Row RowAt(int index)
        {
            while (m_Rows.Count <= index)
            {
                // Copied into a local so each closure keeps its own row number instead of reading
                // the growing count.
                int captured = m_Rows.Count;
                Row row = new Row();
                row.Root = new VisualElement();
                row.Root.AddToClassList(RowClass);
                row.Title = UiElements.CreateLabel(string.Empty, TitleClass);
                // Rich text is off so server text shows literally instead of being parsed as
                // markup.
                row.Title.enableRichText = false;
                row.Text = UiElements.CreateLabel(string.Empty, TextClass);
                row.Text.enableRichText = false;
                row.Actions = new VisualElement();
                row.Actions.AddToClassList(ActionsClass);
                // The container ignores picking so only its buttons receive pointer events.
                row.Actions.pickingMode = PickingMode.Ignore;
                row.Action = NewButton();
                row.Second = NewButton();
                row.Second.text = EnterCodeText;
                // The closures are kept on the row so Dispose can unsubscribe the same delegates.
                row.OnAction = () => OnActionClicked(captured);
                row.OnSecond = () => OnSecondClicked(captured);
                row.Action.clicked += row.OnAction;
                row.Second.clicked += row.OnSecond;
                row.Actions.Add(row.Action);
                row.Actions.Add(row.Second);
                row.Root.Add(row.Title);
                row.Root.Add(row.Text);
                row.Root.Add(row.Actions);
                m_List?.Add(row.Root);
                m_Rows.Add(row);
            }
            return m_Rows[index];
        }

        static Button NewButton()
        {
            var button = new Button();
            button.AddToClassList("gq-button");
            button.AddToClassList(ButtonClass);
            return button;
        }

        /// <summary>
        /// Skips the assignment when the text is already equal.
        /// </summary>
        static void SetButtonText(Button button, string text)
        {
            if (button.text != text)
                button.text = text;
        }

        void OnActionClicked(int index)
        {
            // Rejects clicks on rows beyond the current visible count or model count.
            if (index >= VisibleRows || index >= m_Models.Count)
                return;
            HubNoticeModel model = m_Models[index];
            // A verify row's primary button only sends, never dismisses, and sends only when no
            // cooldown is running and the button is not hidden.
            if (model.VerifyActions)
            {
                if (!m_VerifyBlockedUntil.HasValue && !m_VerifySendHidden)
                    m_SendVerifyCode?.Invoke();
                return;
            }
            if (model.Dismiss == NoticeDismiss.None || m_Dismissals == null)
                return;
            // The rebuild happens at once rather than waiting for Render, using the last state and
            // time.
            m_Dismissals.Dismiss(model);
            RebuildNow();
        }

        void OnSecondClicked(int index)
        {
            if (index >= VisibleRows || index >= m_Models.Count
                || !m_Models[index].VerifyActions)
                return;
            m_EnterCode?.Invoke();
        }

        /// <summary>
        /// Rebuild undoes the toggle when two or fewer models exist.
        /// </summary>
        void OnMoreClicked()
        {
            m_Expanded = !m_Expanded;
            RebuildNow();
        }

        /// <summary>
        /// Does nothing before the first build or after Clear, since no state is kept then.
        /// </summary>
        void RebuildNow()
        {
            if (m_BuiltState != null)
                Rebuild(m_BuiltState, m_LastServerNow);
        }

        /// <summary>
        /// Hides pooled rows but keeps them and their handlers; verify feedback and the send
        /// cooldown are kept too.
        /// </summary>
        void Clear()
        {
            m_Built = false;
            m_BuiltState = null;
            m_BuiltPenalty = null;
            m_BuiltCatalog = null;
            m_BuiltPendingEmail = null;
            m_Models.Clear();
            m_CountdownRow = -1;
            m_CountdownPenalty = null;
            m_VerifyRow = -1;
            VisibleRows = 0;
            foreach (Row row in m_Rows)
                UiElements.SetVisible(row.Root, false);
            UiElements.SetVisible(m_Surface, false);
            UiElements.SetVisible(m_More, false);
        }

        /// <summary>One row's built visuals and click closures; both bound once,
        /// both removed in Dispose.</summary>
        sealed class Row
        {
            public VisualElement Root;
            public Label Title;
            public Label Text;
            public VisualElement Actions;
            public Button Action;
            public Button Second;
            public Action OnAction;
            public Action OnSecond;
        }
    }

    /// <summary>
    /// One seat's view input. The four action flags are precomputed by
    /// <see cref="HubPartyStrip"/> so the binding code is branch-free; a slot
    /// only ever offers one flag group (leader actions, leave, or cancel).
    /// </summary>
    public readonly struct PartySlotModel
    {
        /// <summary>
        /// Null name and detail become empty strings; the optional trailing parameters default to
        /// no bot action, an empty invite id and no cancel action.
        /// </summary>
        public PartySlotModel(PartySlotKind kind, Guid accountId, string name, string detail,
                              bool online, bool isLeader, bool isLocal,
                              bool canKick, bool canPromote, bool canAddBot = false,
                              Guid inviteId = default, bool canCancelInvite = false)
        {
            Kind = kind;
            AccountId = accountId;
            Name = name ?? string.Empty;
            Detail = detail ?? string.Empty;
            Online = online;
            IsLeader = isLeader;
            IsLocal = isLocal;
            CanKick = canKick;
            CanPromote = canPromote;
            CanAddBot = canAddBot;
            InviteId = inviteId;
            CanCancelInvite = canCancelInvite;
        }

        public PartySlotKind Kind { get; }
        public Guid AccountId { get; }
        public string Name { get; }
        public string Detail { get; }
        public bool Online { get; }
        public bool IsLeader { get; }
        public bool IsLocal { get; }
        public bool CanKick { get; }
        public bool CanPromote { get; }
        public bool CanAddBot { get; }
        /// <summary>The pending invite a slot stands for; Guid.Empty otherwise.</summary>
        public Guid InviteId { get; }
        public bool CanCancelInvite { get; }
    }
}
