using QuasaVik.Client.Audio;
using QuasaVik.Client.Presentation;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Base for every UI Toolkit view (hub, match HUD, results). Each view owns a <c>UIDocument</c>;
    /// each subclass wires its controls in <see cref="OnBind"/> by the UXML <c>name</c> and pulls
    /// fresh data in <see cref="Refresh"/>.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public abstract class UiDocumentView : MonoBehaviour
    {
        private UIDocument m_Document;
        private VisualElement m_BoundRoot;

        /// <summary>Called once each time a document's root becomes available; wire callbacks here.</summary>
        protected abstract void OnBind(VisualElement root);

        /// <summary>Called when the root goes away (disable/destroy); undo what <see cref="OnBind"/> wired.</summary>
        protected abstract void OnUnbind();

        /// <summary>Called every frame while bound; pull fresh data and repaint here.</summary>
        protected abstract void Refresh();

        protected UIDocument Document => m_Document;
        protected VisualElement Root => m_BoundRoot;
        protected bool IsBound => m_BoundRoot != null;

        protected virtual void Awake()
        {
            // Subclasses that override Awake must call this, or Document stays null and nothing
            // ever binds.
            m_Document = GetComponent<UIDocument>();
            // A process that presents nothing turns off both the document and this view.
            if (!ClientContext.ShouldPresent)
            {
                if (m_Document != null)
                {
                    // The document is turned off as well, so its panel never draws for a process
                    // that presents nothing.
                    m_Document.enabled = false;
                }

                enabled = false;
            }
        }

        protected virtual void OnEnable()
        {
            // The root may not be available yet; the Update poll below catches it later.
            TryBind();
        }

        protected virtual void OnDisable()
        {
            Unbind();
        }

        protected virtual void Update()
        {
            if (TryBind())
            {
                Refresh();
            }
        }

        private bool TryBind()
        {
            // A disabled document counts as having no root, so the view unbinds when the document
            // is turned off.
            var root = m_Document != null && m_Document.enabled ? m_Document.rootVisualElement : null;
            if (root == null)
            {
                // When the root disappears, the callbacks wired on the old root are undone here.
                Unbind();
                return false;
            }

            // The document can hand out a new root after a reload; a changed reference means the
            // old wiring is undone and the new root is bound afresh.
            if (!ReferenceEquals(root, m_BoundRoot))
            {
                // The old root is unbound before m_BoundRoot is replaced, since Unbind works on
                // the stored root.
                Unbind();
                m_BoundRoot = root;
                // Only a presenting bot window gets the input gate.
                if (UiInputGate.ShouldGate(LaunchArguments.Current.IsBot, ClientContext.ShouldPresent))
                {
                    // The gate is attached before OnBind, so its capture-phase handlers register
                    // ahead of the view's own.
                    UiInputGate.Attach(root);
                }
                GameAudio.AttachUi(root);
                OnBind(root);
            }
            return true;
        }

        private void Unbind()
        {
            if (m_BoundRoot == null)
            {
                return;
            }

            // Detach is safe on a root that was never gated, because it returns early when the
            // root is not in its set.
            UiInputGate.Detach(m_BoundRoot);
            GameAudio.DetachUi(m_BoundRoot);
            OnUnbind();
            // The field is cleared last, so OnUnbind can still read Root.
            m_BoundRoot = null;
        }
    }
}
