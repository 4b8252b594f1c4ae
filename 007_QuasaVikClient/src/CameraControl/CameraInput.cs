using UnityEngine;
using UnityEngine.InputSystem;
using QuasaVik.Core;

namespace QuasaVik.Client.CameraControl
{
    /// <summary>
    /// The camera's read of input: one look signal, one attack signal, one weapon-cycle pair.
    /// The mapping from hardware to those names lives in the project's input action asset -
    /// the camera reads the actions at frame time and owns no bindings of its own.
    /// </summary>
    /// <remarks>
    /// Look and attack fall back to direct mouse reads whenever the project asset has no such
    /// action, so a build without the asset still turns and fights. The lookup happens once,
    /// on first resolve.
    /// </remarks>
    public sealed class CameraInput
    {
        /// <summary>
        /// Paths are "Map/Action" names looked up in the project-wide action asset.
        /// </summary>
        public const string LookAction = "Player/Look";
        public const string AttackAction = "Player/Attack";
        public const string PreviousAction = "Player/Previous";
        public const string NextAction = "Player/Next";

        const string LogCategory = "Camera";

        InputAction m_Look;
        InputAction m_Attack;
        InputAction m_Previous;
        InputAction m_Next;
        /// <summary>
        /// Set true even when the lookup fails, so a missing asset is not retried every frame.
        /// </summary>
        bool m_Resolved;

        /// <summary>
        /// Caches the action references, once. Safe when no project-wide actions exist: the
        /// camera then reads the mouse and keyboard directly.
        /// </summary>
        public void Resolve()
        {
            if (m_Resolved)
                return;
            // Set before the lookup so a missing asset or action logs once rather than on every
            // frame.
            m_Resolved = true; // one lookup, one log line per run

            InputActionAsset actions = InputSystem.actions;
            if (actions == null)
            {
                GqLog.Warn(LogCategory, "No project-wide input actions; the camera reads the mouse and keyboard directly.");
                return;
            }

            // Each missing action stays null, and the read methods then use their direct-device
            // fallbacks.
            m_Look = Find(actions, LookAction);
            m_Attack = Find(actions, AttackAction);
            m_Previous = Find(actions, PreviousAction);
            m_Next = Find(actions, NextAction);
        }

        /// <summary>
        /// The look signal as a rotation delta in degrees: yaw (x) and pitch (y). Pointer deltas
        /// are device units, scaled by <paramref name="degreesPerPixel"/>. Stick values are
        /// normalized, scaled by <paramref name="stickDegreesPerSecond"/> over
        /// <paramref name="deltaTime"/>. NaN readings count as no input.
        /// </summary>
        public Vector2 ReadLookDegrees(float degreesPerPixel, float stickDegreesPerSecond, float deltaTime)
        {
            if (m_Look != null)
            {
                Vector2 value = m_Look.ReadValue<Vector2>();
                InputControl control = m_Look.activeControl;
                // Pointer deltas are already per frame, so they take no delta-time; stick values
                // are rates and do.
                bool isPointer = control == null || control.device is Pointer; // no active control still counts as device units
                return LookDegrees(value, isPointer, degreesPerPixel, stickDegreesPerSecond, deltaTime);
            }

            Mouse mouse = Mouse.current;
            // With no mouse and no look action there is nothing to read, so the view does not
            // turn.
            if (mouse == null)
                return Vector2.zero; // no direct fallback device -> no look intent

            return LookDegrees(mouse.delta.ReadValue(), true, degreesPerPixel, stickDegreesPerSecond, deltaTime);
        }

        /// <summary>Pure: the rotation delta for a look signal. NaN or infinite readings count as
        /// no input, and a non-positive time step carries no stick rotation.</summary>
        public static Vector2 LookDegrees(Vector2 value, bool isPointer, float degreesPerPixel, float stickDegreesPerSecond, float deltaTime)
        {
            if (float.IsNaN(value.x) || float.IsNaN(value.y) || float.IsInfinity(value.x) || float.IsInfinity(value.y))
                return Vector2.zero;

            if (isPointer)
                return value * degreesPerPixel;

            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime))
                return Vector2.zero; // paused, backwards clock, or a corrupt step: no rotation to apply
            // Example: a full stick (1.0) at 180 deg/s over a 1/60 s frame turns the view 3
            // degrees.
            return value * (stickDegreesPerSecond * deltaTime);
        }

        /// <summary>Whether the attack signal was pressed this frame: the asset's Player/Attack
        /// action, or the left mouse button when the asset has no such action.</summary>
        public bool AttackPressed()
        {
            // When the action exists it is the only attack source; the left button is read only
            // without it.
            if (m_Attack != null)
                return m_Attack.WasPressedThisFrame();

            Mouse mouse = Mouse.current;
            return mouse != null && mouse.leftButton.wasPressedThisFrame;
        }

        /// <summary>
        /// Edge-triggered weapon cycling: +1/-1 for the pressed pair, 0 otherwise. The right
        /// button folds into previous.
        /// </summary>
        public int ReadCycle()
        {
            Mouse mouse = Mouse.current;

            // The attack signal cycles next as well as the next action; the right button or the
            // previous action cycles back.
            if (AttackPressed() || (m_Next != null && m_Next.WasPressedThisFrame()))
                return 1;

            // The right button is read directly even when the asset provides a previous action.
            if ((mouse != null && mouse.rightButton.wasPressedThisFrame) || (m_Previous != null && m_Previous.WasPressedThisFrame()))
                return -1;

            return 0;
        }

        /// <summary>Whether pause/cancel (Escape) was pressed this frame.</summary>
        public static bool EscapePressed()
        {
            Keyboard keyboard = Keyboard.current;
            return keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
        }

        /// <summary>Whether the debug overlay toggle (F3) was pressed this frame. Inert while no
        /// keyboard exists.</summary>
        public static bool MetricsTogglePressed()
        {
            Keyboard keyboard = Keyboard.current;
            return keyboard != null && keyboard.f3Key.wasPressedThisFrame;
        }

        /// <summary>Whether the perspective toggle (F5) was pressed this frame. Inert while no
        /// keyboard exists.</summary>
        public static bool PerspectiveTogglePressed()
        {
            Keyboard keyboard = Keyboard.current;
            return keyboard != null && keyboard.f5Key.wasPressedThisFrame;
        }

        // Resolve once, in Resolve(): a path with no match is logged, not searched for every frame.
        static InputAction Find(InputActionAsset actions, string path)
        {
            // The false argument makes a missing action return null instead of throwing.
            InputAction action = actions.FindAction(path, false);
            if (action == null)
            {
                GqLog.Warn(LogCategory, $"Input action '{path}' not found.");
                return null;
            }
            // The Input System reports a disabled action as no input, so the found action is
            // enabled here once.
            if (!action.enabled)
                action.Enable();
            return action;
        }
    }
}
