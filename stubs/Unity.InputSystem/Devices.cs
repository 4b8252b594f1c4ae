// Stand-in for the Input System's devices and controls (UnityEngine.InputSystem, .Controls): the keyboard and mouse
// with button and vector controls whose values change only in an input update, and control paths such as
// "<Keyboard>/w" or "<Mouse>/leftButton" resolved to them.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        /// <summary>
        /// These numbers do not follow Unity's Key enum, where Space is 1 and Enter is 2, so
        /// casting integers to Key gives different keys here.
        /// </summary>
        Enter = 1,
        Escape = 2,
    }

    public abstract class InputControl
    {
        internal InputControl(InputDevice device, string name)
        {
            this.device = device;
            this.name = name;
        }

        public InputDevice device { get; }

        internal string name { get; }

        internal abstract float magnitude { get; }

        internal abstract object boxedValue { get; }

        // Called at the start of each input update, before the update's state is applied.
        internal virtual void BeginUpdate()
        {
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(InputDevice device, string name) : base(device, name)
        {
        }

        public abstract TValue ReadValue();

        internal override object boxedValue => ReadValue();
    }

    public abstract class InputDevice
    {
        readonly Dictionary<string, InputControl> m_Controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        // The named control of this device; buttons are made on first use (any key or button name).
        internal InputControl Control(string name)
        {
            if (m_Controls.TryGetValue(name, out InputControl control)) return control;
            control = MakeControl(name);
            if (control != null) m_Controls[name] = control;
            return control;
        }

        internal IEnumerable<InputControl> controls => m_Controls.Values;

        internal virtual InputControl MakeControl(string name) => null;

        internal void BeginUpdate()
        {
            foreach (InputControl c in m_Controls.Values) c.BeginUpdate();
        }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Here this is always an instance, whereas in Unity it is null while no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl ctrlKey => Key("ctrl");
        public KeyControl escapeKey => Key("escape");
        public KeyControl digit1Key => Key("1");
        public KeyControl digit2Key => Key("2");
        public KeyControl digit3Key => Key("3");
        public KeyControl digit4Key => Key("4");
        public KeyControl digit5Key => Key("5");
        public KeyControl f3Key => Key("f3");
        public KeyControl f5Key => Key("f5");

        internal KeyControl Key(string name) => (KeyControl)Control(name);

        /// <summary>
        /// Here any name makes a new key. A misspelled path such as "&lt;Keyboard&gt;/foo"
        /// therefore resolves to a button that never goes down, whereas Unity's keyboard has a
        /// fixed set of keys and such a path matches no control.
        /// </summary>
        internal override InputControl MakeControl(string name) => new KeyControl(this, name);
    }

    public class Pointer : InputDevice
    {
        internal Pointer()
        {
            delta = new Vector2Control(this, "delta");
        }

        public Vector2Control delta { get; }
    }

    public class Mouse : Pointer
    {
        internal Mouse()
        {
            scroll = new Vector2Control(this, "scroll");
            Control("delta");
            Control("scroll");
        }

        /// <summary>
        /// Here this is always an instance, whereas in Unity it is null while no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        // The pointer's screen position in pixels (origin bottom left), as the last queued MouseState gave it.
        internal Vector2 screenPosition { get; set; }

        public ButtonControl leftButton => (ButtonControl)Control("leftButton");
        public ButtonControl rightButton => (ButtonControl)Control("rightButton");
        public Vector2Control scroll { get; }

        internal override InputControl MakeControl(string name)
        {
            if (string.Equals(name, "delta", StringComparison.OrdinalIgnoreCase)) return delta;
            if (string.Equals(name, "scroll", StringComparison.OrdinalIgnoreCase)) return scroll;
            return name.EndsWith("Button", StringComparison.OrdinalIgnoreCase) ? new ButtonControl(this, name) : null;
        }
    }

    static class ControlPaths
    {
        // "<Keyboard>/w", "<Mouse>/leftButton", "<Pointer>/delta"; a bare name is a keyboard key. Null for other devices.
        internal static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (!path.StartsWith("<", StringComparison.Ordinal)) return Keyboard.current.Control(path);
            int close = path.IndexOf('>');
            int slash = path.IndexOf('/', close + 1);
            if (close < 0 || slash < 0) return null;
            string device = path.Substring(1, close - 1);
            string control = path.Substring(slash + 1);
            switch (device.ToLowerInvariant())
            {
                case "keyboard": return Keyboard.current.Control(control);
                case "mouse":
                case "pointer": return Mouse.current.Control(control);
                default: return null;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        float m_Value;
        int m_PressedInUpdate = -1;

        internal ButtonControl(InputDevice device, string name) : base(device, name)
        {
        }

        public bool isPressed => m_Value >= InputSystem.k_PressPoint;
        public bool wasPressedThisFrame => m_PressedInUpdate == InputSystem.s_UpdateCount;

        public override float ReadValue() => m_Value;

        internal override float magnitude => m_Value;

        internal void Set(bool down)
        {
            bool was = isPressed;
            m_Value = down ? 1f : 0f;
            if (!was && down) m_PressedInUpdate = InputSystem.s_UpdateCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, string name) : base(device, name)
        {
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 m_Value;

        internal Vector2Control(InputDevice device, string name) : base(device, name)
        {
        }

        public override Vector2 ReadValue() => m_Value;

        internal override float magnitude => m_Value.magnitude;

        // Deltas (mouse motion, scroll) add up within an update and start from zero in the next.
        internal void Add(Vector2 amount) => m_Value += amount;

        internal override void BeginUpdate() => m_Value = Vector2.zero;
    }
}
