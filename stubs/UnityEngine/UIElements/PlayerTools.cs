// Not a Unity API: the UI stand-in's tools for the engine's player (stubs/UnityPlayer) - the screen (the panel's
// visual tree) printed as text, and clicks, drags, typing and keys delivered to the elements as UI Toolkit would
// deliver them (events from the panel root down to the target and back up).
using System.Globalization;
using System.Text;

namespace UnityEngine.UIElements
{
    public static class UiTreeText
    {
        // The root of everything the documents show.
        public static VisualElement Screen => Panel.Default.visualTree;

        // One line per shown element, indented by depth: Type #name .classes "text" [value] (translate X, Y) (disabled)
        // (focused).
        // Hidden (display: none) subtrees are left out; unnamed, classless, textless elements only hold their children.
        public static string Print(VisualElement root)
        {
            var text = new StringBuilder();
            if (root != null) Append(text, root, 0, (root.panel as Panel)?.focusedElement);
            return text.ToString();
        }

        public static string Print() => Print(Screen);

        static void Append(StringBuilder text, VisualElement e, int depth, VisualElement focused)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            string line = Describe(e, focused);
            if (line != null) text.Append(' ', depth * 2).Append(line).Append('\n');
            foreach (VisualElement child in e.hierarchy.children) Append(text, child, line != null ? depth + 1 : depth, focused);
        }

        static string Describe(VisualElement e, VisualElement focused)
        {
            if (e.hierarchy.parent is ScrollView scroll && scroll.contentContainer == e) return null;
            var line = new StringBuilder(e.GetType().Name);
            bool plain = true;
            if (e.name.Length > 0) { line.Append(" #").Append(e.name); plain = false; }
            foreach (string c in e.m_Classes) { line.Append(" .").Append(c); plain = false; }
            if (e is TextElement t && t.text.Length > 0) { line.Append(" \"").Append(t.text).Append('"'); plain = false; }
            string value = ValueText(e);
            if (value != null) { line.Append(" [").Append(value).Append(']'); plain = false; }
            StyleTranslate moved = e.style.translate;
            if (moved.isSet) line.Append(" (translate ").Append(Offset(moved.value.x)).Append(", ").Append(Offset(moved.value.y)).Append(')');
            if (plain && (e.GetType() == typeof(VisualElement) || e.GetType() == typeof(TemplateContainer) || e is Label)) return null;
            if (!e.enabledInHierarchy) line.Append(" (disabled)");
            if (e == focused) line.Append(" (focused)");
            return line.ToString();
        }

        static string Offset(Length l) => Mathf.RoundToInt(l.value).ToString(CultureInfo.InvariantCulture) + (l.unit == LengthUnit.Percent ? "%" : "px");

        static string ValueText(VisualElement e)
        {
            switch (e)
            {
                case TextField f: return (f.label != null ? f.label + ": " : string.Empty) + (f.isPasswordField ? new string('*', f.value.Length) : f.value);
                case Toggle f: return (f.label != null ? f.label + ": " : string.Empty) + (f.value ? "x" : " ");
                case Slider f: return (f.label != null ? f.label + ": " : string.Empty) + f.value.ToString(CultureInfo.InvariantCulture);
                case SliderInt f: return (f.label != null ? f.label + ": " : string.Empty) + f.value.ToString(CultureInfo.InvariantCulture);
                case DropdownField f: return (f.label != null ? f.label + ": " : string.Empty) + f.value + " | " + string.Join(", ", f.choices);
                default: return null;
            }
        }
    }

    public static class UiInput
    {
        const int k_MousePointerId = 0;
        static VisualElement s_Pressed;

        // The shown element with this name, from the topmost document down; null when none is shown.
        public static VisualElement Find(string name)
        {
            VisualElement tree = Panel.Default.visualTree;
            for (int i = tree.m_Children.Count - 1; i >= 0; i--)
            {
                VisualElement hit = FindShown(tree.m_Children[i], name);
                if (hit != null) return hit;
            }
            return null;
        }

        // A left click on the named element: pointer and mouse down and up, then ClickEvent (a Button's clicked, a Toggle
        // flips). False when no such element is shown or it is disabled.
        public static bool Click(string name)
        {
            VisualElement e = Find(name);
            if (e == null || !e.enabledInHierarchy) return false;
            e.Focus();
            Vector2 at = e.worldBound.center;
            Pointer<PointerDownEvent>(e, at);
            EventBase.Dispatch(new MouseDownEvent(), e);
            Pointer<PointerUpEvent>(e, at);
            EventBase.Dispatch(new MouseUpEvent(), e);
            Pointer<ClickEvent>(e, at);
            return true;
        }

        // A left-button drag from one named element to another: down on the first, a move and the release over the second
        // (to the element holding the pointer capture, if any, as UI Toolkit routes them).
        public static bool Drag(string fromName, string toName)
        {
            VisualElement from = Find(fromName), to = Find(toName);
            if (from == null || to == null || !from.enabledInHierarchy) return false;
            Vector2 start = from.worldBound.center, end = to.worldBound.center;
            Pointer<PointerDownEvent>(from, start);
            Pointer<PointerMoveEvent>(to, Vector2.Lerp(start, end, 0.5f));
            Pointer<PointerMoveEvent>(to, end);
            Pointer<PointerUpEvent>(to, end);
            return true;
        }

        // Sets a field's value from text, with its ChangeEvent: a TextField (focused first) takes the text, a Toggle true/false,
        // a Slider/SliderInt a number, a DropdownField a choice or its index. False when no such field is shown or enabled.
        public static bool Type(string name, string text)
        {
            VisualElement e = Find(name);
            if (e == null || !e.enabledInHierarchy) return false;
            e.Focus();
            switch (e)
            {
                case TextField f:
                    f.value = text;
                    return true;
                case Toggle f when bool.TryParse(text, out bool on):
                    f.value = on;
                    return true;
                case Slider f when float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number):
                    f.value = number;
                    return true;
                case SliderInt f when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int whole):
                    f.value = whole;
                    return true;
                case DropdownField f:
                    if (f.choices.Contains(text)) f.value = text;
                    else if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) && index >= 0 && index < f.choices.Count) f.index = index;
                    else return false;
                    return true;
                default:
                    return false;
            }
        }

        // A key press: KeyDownEvent to the focused element (the panel root when none), then Return/KeypadEnter as a
        // NavigationSubmitEvent and Escape as a NavigationCancelEvent. The Input System stand-in calls this for key presses.
        public static void Key(KeyCode keyCode)
        {
            Panel panel = Panel.Default;
            VisualElement target = panel.focusedElement ?? panel.visualTree;
            var down = new KeyDownEvent { keyCode = keyCode };
            EventBase.Dispatch(down, target);
            if (keyCode == KeyCode.Return || keyCode == KeyCode.KeypadEnter) EventBase.Dispatch(new NavigationSubmitEvent(), target);
            else if ((int)keyCode == 27) EventBase.Dispatch(new NavigationCancelEvent(), target);
        }

        // The left mouse button going down or up at a screen position (pixels, origin bottom left): pointer and mouse down
        // on the element picked there (focused first), or pointer and mouse up there (to the element holding the pointer
        // capture, if any) and a ClickEvent when it is the element pressed. The Input System stand-in calls this.
        public static void PointerButton(Vector2 screenPosition, bool down)
        {
            var at = new Vector2(screenPosition.x, Screen.height - screenPosition.y);
            VisualElement e = Panel.Default.Pick(at);
            if (down)
            {
                s_Pressed = e;
                if (e == null) return;
                e.Focus();
                Pointer<PointerDownEvent>(e, at);
                EventBase.Dispatch(new MouseDownEvent(), e);
                return;
            }
            Pointer<PointerUpEvent>(e, at);
            EventBase.Dispatch(new MouseUpEvent(), e);
            if (e != null && e == s_Pressed) Pointer<ClickEvent>(e, at);
            s_Pressed = null;
        }

        static void Pointer<T>(VisualElement target, Vector2 at) where T : PointerEventBase<T>, new()
        {
            VisualElement holder = PointerCaptureHelper.CapturingElement(k_MousePointerId);
            var evt = new T { pointerId = k_MousePointerId, button = (int)MouseButton.LeftMouse, position = new Vector3(at.x, at.y, 0f) };
            EventBase.Dispatch(evt, holder != null && holder.panel != null && typeof(T) != typeof(ClickEvent) ? holder : target);
        }

        static VisualElement FindShown(VisualElement e, string name)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            if (e.name == name) return e;
            foreach (VisualElement c in e.m_Children)
            {
                VisualElement hit = FindShown(c, name);
                if (hit != null) return hit;
            }
            return null;
        }
    }
}
