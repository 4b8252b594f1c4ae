/*
 * A two-button modal. Show fills the title and text, stores one accept callback and focuses
 * Cancel. Accept hides the modal and runs that callback once. Cancel drops the callback and raises
 * Cancelled only if the modal was showing.
 */
using System;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// The two-action modal the Security page uses for its "are you sure?" questions. Cancel
    /// is the default focus and the message is built in C#.
    ///
    /// The red class colours the CONFIRM button only — Cancel stays neutral and keeps focus.
    /// </summary>
    public sealed class HubSettingsConfirm : IDisposable
    {
        /// <summary>
        /// Applied to the accept button only when Show is called with danger set.
        /// </summary>
        public const string DangerClass = "gq-button--danger";

        private readonly VisualElement m_Root;
        private readonly Label m_Title;
        private readonly Label m_Text;
        private readonly Button m_Cancel;
        private readonly Button m_Accept;
        /// <summary>
        /// The single pending callback; calling Show again replaces it silently.
        /// </summary>
        private Action m_OnAccept;

        public HubSettingsConfirm(VisualElement root)
        {
            m_Root = UiElements.Require<VisualElement>(root, "hub-settings-confirm", "HubSettingsConfirm");
            m_Title = UiElements.Require<Label>(root, "hub-settings-confirm-title", "HubSettingsConfirm");
            m_Text = UiElements.Require<Label>(root, "hub-settings-confirm-text", "HubSettingsConfirm");
            m_Cancel = UiElements.Require<Button>(root, "hub-settings-confirm-cancel", "HubSettingsConfirm");
            m_Accept = UiElements.Require<Button>(root, "hub-settings-confirm-accept", "HubSettingsConfirm");

            if (m_Title != null)
            {
                m_Title.enableRichText = false;
            }

            if (m_Text != null)
            {
                m_Text.enableRichText = false;
            }

            if (m_Cancel != null) m_Cancel.clicked += Cancel;
            if (m_Accept != null) m_Accept.clicked += Accept;

            UiElements.SetVisible(m_Root, false);
        }

        // Fires when a visible modal is cancelled without an answer.
        public event Action Cancelled;

        public bool IsVisible { get; private set; }

        public string Title { get { return (m_Title != null) ? m_Title.text : string.Empty; } }
        public string Text { get { return (m_Text != null) ? m_Text.text : string.Empty; } }

        /// <summary>
        /// Null title and text become empty, and a null accept label becomes "OK".
        /// </summary>
        public void Show(string title, string text, string acceptText, bool danger, Action onAccept)
        {
            m_OnAccept = onAccept;
            UiElements.SetText(m_Title, title ?? string.Empty);
            UiElements.SetText(m_Text, text ?? string.Empty);
            if (m_Accept != null)
            {
                m_Accept.text = acceptText ?? "OK";
                m_Accept.EnableInClassList(DangerClass, danger);
            }

            IsVisible = true;
            UiElements.SetVisible(m_Root, true);
            m_Cancel?.Focus();
        }

        /// <summary>
        /// Safe to call while hidden, in which case Cancelled is not raised.
        /// </summary>
        public void Cancel()
        {
            var wasVisible = IsVisible;
            m_OnAccept = null;
            Hide();
            if (wasVisible)
            {
                Cancelled?.Invoke();
            }
        }

        /// <summary>
        /// Ignored while hidden. The callback is cleared and the modal hidden before it runs, so a
        /// double click cannot run it twice and the callback may open another question.
        /// </summary>
        public void Accept()
        {
            if (!IsVisible)
            {
                return;
            }

            var callback = m_OnAccept;
            m_OnAccept = null;
            Hide();
            callback?.Invoke();
        }

        /// <summary>
        /// Also drops every Cancelled subscriber and any pending callback.
        /// </summary>
        public void Dispose()
        {
            if (m_Cancel != null) m_Cancel.clicked -= Cancel;
            if (m_Accept != null) m_Accept.clicked -= Accept;
            m_OnAccept = null;
            Cancelled = null;
        }

        /// <summary>
        /// Clearing the labels makes Title and Text read empty once the modal is closed.
        /// </summary>
        private void Hide()
        {
            IsVisible = false;
            UiElements.SetVisible(m_Root, false);
            UiElements.SetText(m_Title, string.Empty);
            UiElements.SetText(m_Text, string.Empty);
        }
    }
}
