// Stand-in for the Input System's update (UnityEngine.InputSystem, .LowLevel): queued state events are applied in
// InputSystem.Update, which the player calls once at the start of every frame; then the enabled actions are
// evaluated, key presses are passed to the focused UI element and left mouse button presses and releases to the UI
// at the mouse's position (as the UI input module does), and onAfterUpdate runs.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace UnityEngine.InputSystem
{
    [Flags]
    public enum InputUpdateType
    {
        None = 0,
        Dynamic = 1,
        Fixed = 2,
    }

    public static class InputSystem
    {
        internal const float k_PressPoint = 0.5f;
        internal static int s_UpdateCount;
        internal static readonly List<InputAction> s_EnabledActions = new List<InputAction>();
        static readonly List<KeyValuePair<int, Action>> s_Queue = new List<KeyValuePair<int, Action>>();
        static bool s_LeftButtonDown;

        // The project-wide actions (the player loads them with InputActionAsset.FromJson and sets them here).
        public static InputActionAsset actions { get; set; }

        public static event Action onAfterUpdate;

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            switch (state)
            {
                case KeyboardState k when device is Keyboard keyboard:
                    Queue(0, () => k.ApplyTo(keyboard));
                    break;
                case MouseState m when device is Mouse mouse:
                    Queue(0, () => m.ApplyTo(mouse));
                    break;
                default:
                    throw new ArgumentException($"{typeof(TState).Name} does not fit {device?.GetType().Name ?? "null"}.");
            }
        }

        // A change applied in the update after the next `updatesLater` ones (0: the next update).
        internal static void Queue(int updatesLater, Action apply) => s_Queue.Add(new KeyValuePair<int, Action>(updatesLater, apply));

        // One dynamic input update: controls take the queued state, actions their values, then onAfterUpdate.
        public static void Update()
        {
            s_UpdateCount++;
            InputState.currentUpdateType = InputUpdateType.Dynamic;
            Keyboard.current.BeginUpdate();
            Mouse.current.BeginUpdate();
            var due = new List<Action>();
            var later = new List<KeyValuePair<int, Action>>();
            foreach (KeyValuePair<int, Action> e in s_Queue)
            {
                if (e.Key == 0) due.Add(e.Value);
                else later.Add(new KeyValuePair<int, Action>(e.Key - 1, e.Value));
            }
            s_Queue.Clear();
            s_Queue.AddRange(later);
            foreach (Action apply in due) apply();
            foreach (InputAction action in s_EnabledActions.ToArray()) action.Evaluate();
            foreach (InputControl control in new List<InputControl>(Keyboard.current.controls))
            {
                if (control is KeyControl key && key.wasPressedThisFrame && KeyCodeOf(key.name) is KeyCode code) UiInput.Key(code);
            }
            if (Mouse.current.leftButton.isPressed != s_LeftButtonDown)
            {
                s_LeftButtonDown = !s_LeftButtonDown;
                UiInput.PointerButton(Mouse.current.screenPosition, s_LeftButtonDown);
            }
            onAfterUpdate?.Invoke();
        }

        // The engine's key code for a keyboard control name (ASCII for text keys), or null when it has none here.
        static KeyCode? KeyCodeOf(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "enter": return KeyCode.Return;
                case "numpadenter": return KeyCode.KeypadEnter;
                case "escape": return (KeyCode)27;
                case "space": return (KeyCode)32;
                case "tab": return (KeyCode)9;
                case "backspace": return (KeyCode)8;
            }
            if (name.Length == 1 && char.IsLetterOrDigit(name[0])) return (KeyCode)char.ToLowerInvariant(name[0]);
            return null;
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        public static InputUpdateType currentUpdateType { get; internal set; }
    }

    public interface IInputStateTypeInfo
    {
    }

    public enum MouseButton
    {
        Left = 0,
        Right = 1,
        Middle = 2,
    }

    // The whole keyboard: the keys given are down, every other key is up.
    public struct KeyboardState : IInputStateTypeInfo
    {
        readonly Key[] m_Pressed;

        public KeyboardState(params Key[] pressedKeys) => m_Pressed = pressedKeys;

        internal void ApplyTo(Keyboard keyboard)
        {
            var down = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (m_Pressed != null)
            {
                foreach (Key key in m_Pressed)
                {
                    if (key != Key.None) down.Add(key.ToString());
                }
            }
            foreach (string name in down) keyboard.Key(name);
            foreach (InputControl control in new List<InputControl>(keyboard.controls))
            {
                if (control is KeyControl key) key.Set(down.Contains(key.name));
            }
        }
    }

    // The whole mouse: the buttons given are down, the others up.
    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        int m_Buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            MouseState copy = this;
            if (state) copy.m_Buttons |= 1 << (int)button;
            else copy.m_Buttons &= ~(1 << (int)button);
            return copy;
        }

        internal void ApplyTo(Mouse mouse)
        {
            mouse.screenPosition = position;
            ((ButtonControl)mouse.Control("leftButton")).Set((m_Buttons & 1) != 0);
            ((ButtonControl)mouse.Control("rightButton")).Set((m_Buttons & 2) != 0);
            ((ButtonControl)mouse.Control("middleButton")).Set((m_Buttons & 4) != 0);
        }
    }
}
