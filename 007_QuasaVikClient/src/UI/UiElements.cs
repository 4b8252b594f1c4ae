using QuasaVik.Client.Audio;
using QuasaVik.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Tiny helpers over UI Toolkit, shared by every view.
    /// </summary>
    public static class UiElements
    {
        private const string LogCategory = "UI";

        /// <summary>
        /// Looks up a child by its UXML <c>name</c>. Logs a warning if it is missing so a renamed element
        /// fails loudly at bind rather than silently no-opping. Returns null when missing — callers null-guard.
        /// </summary>
        public static T Require<T>(this VisualElement root, string name, string owner) where T : VisualElement
        {
            // A null root returns null without a warning, since nothing has been bound yet.
            var element = root?.Q<T>(name);
            if (element == null && root != null)
            {
                GqLog.Warn(LogCategory, owner + ": element '" + name + "' (" + typeof(T).Name + ") not found in the UXML.");
            }

            return element;
        }

        /// <summary>Shows or hides via display (not visibility), so a hidden panel takes no layout space.</summary>
        public static void SetVisible(this VisualElement element, bool visible)
        {
            if (element == null)
            {
                return;
            }

            var target = visible ? DisplayStyle.Flex : DisplayStyle.None;
            // An inline value set to a keyword such as Initial can report a matching value, so a
            // non-Undefined keyword forces the write anyway.
            if (element.style.display.value != target || element.style.display.keyword != StyleKeyword.Undefined)
            {
                // Writes happen only on a real change, so a per-frame call does not dirty the
                // layout.
                element.style.display = target;
            }
        }

        /// <summary>Writes a label only when it changes, so the per-frame Refresh doesn't dirty the panel
        /// every frame.</summary>
        public static void SetText(this Label label, string text)
        {
            // A null label is ignored, matching Require's null return for missing elements.
            if (label != null && label.text != text)
            {
                label.text = text;
            }
        }

        /// <summary>A presentation label that ignores picking, so the enclosing element owns the click.</summary>
        public static Label CreateLabel(string text, string className)
        {
            // Without Ignore, the label would become the click target in place of its parent.
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            if (!string.IsNullOrEmpty(className))
            {
                label.AddToClassList(className);
            }

            return label;
        }
    }
}
