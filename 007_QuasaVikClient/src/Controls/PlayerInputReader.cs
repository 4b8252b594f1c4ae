using QuasaVik.Core;
using QuasaVik.Core.Movement;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Presentation;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace QuasaVik.Client.Controls
{
    /// <summary>
    /// Reads the project-wide Player actions for the avatar the camera follows: movement relative
    /// to the camera yaw, Sprint, Crouch and Use while held, and Jump, Attack and Interact presses
    /// latched until the next command is read.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-100)]
    public sealed class PlayerInputReader : MonoBehaviour, IPlayerInputSource
    {
        // Action paths in the project-wide input actions.
        public const string MoveAction = "Player/Move";
        /// <summary>
        /// Interact is the same path InteractionController reads; both react to one press.
        /// </summary>
        public const string JumpAction = "Player/Jump";
        public const string SprintAction = "Player/Sprint";
        public const string AttackAction = "Player/Attack";
        public const string InteractAction = "Player/Interact";
        public const string CrouchAction = "Player/Crouch";
        public const string UseAction = "Player/Use";
        private const string LogCategory = "Input";

        public static PlayerInputReader Instance { get; private set; }

        /// <summary>
        /// Raised with the realtime clock when Attack is pressed while the local avatar is controlled.
        /// </summary>
        public event System.Action<double> AttackPressed;

        private InputAction m_Move;
        private InputAction m_Jump;
        private InputAction m_Sprint;
        private InputAction m_Attack;
        private InputAction m_Interact;
        private InputAction m_Crouch;
        private InputAction m_Use;
        private bool m_Resolved;

        // Presses seen since the last command was read; cleared when read and on disable.
        private MotorButtons m_Latched;

        // Whether this reader is subscribed to input updates and registered with the router.
        private bool m_Registered;

        /// <summary>Raised with the realtime clock when Use starts being held.</summary>
        public event System.Action<double> UsePressed;

        /// <summary>Raised with the held duration when Use is released while controlling.</summary>
        public event System.Action<double> UseReleased;

        /// <summary>Whether Use is currently held while controlling.</summary>
        public bool IsUseHeld => m_UseHeld;

        /// <summary>Realtime at which the current Use hold began.</summary>
        public double UseHeldSince => m_UseHeldSince;

        private bool m_UseHeld;
        private double m_UseHeldSince;

        /// <summary>
        /// This matches the rule in InteractionController, so both components exist, or neither
        /// does.
        /// </summary>
        public static bool IsRequested =>
            ClientContext.ShouldPresent && !LaunchArguments.Current.IsBot;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Instance = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureForPresentingClient()
        {
            if (Instance != null || !IsRequested) return;
            new GameObject(nameof(PlayerInputReader)).AddComponent<PlayerInputReader>();
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            if (!IsRequested)
            {
                enabled = false;
                return;
            }

            // A reader placed under another object moves to its own root so it can survive
            // scene loads.
            if (transform.parent != null)
            {
                var root = new GameObject(nameof(PlayerInputReader));
                root.AddComponent<PlayerInputReader>();
                Destroy(this);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void OnEnable()
        {
            // The guard stops the subscription from being added twice, and keeps a losing
            // duplicate from subscribing at all.
            if (Instance != this || m_Registered) return;
            m_Registered = true;

            Resolve();
            // Presses are sampled right after each input update, before ordinary Update calls.
            InputSystem.onAfterUpdate += OnAfterInputUpdate;
            PlayerInputRouter.Register(this);
        }

        private void OnDisable()
        {
            if (m_Registered)
            {
                m_Registered = false;
                InputSystem.onAfterUpdate -= OnAfterInputUpdate;
                PlayerInputRouter.Unregister(this);
            }

            // Clearing on disable keeps a press from before the pause from firing after re-enable.
            m_Latched = MotorButtons.None;
            m_UseHeld = false;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public bool TryReadInput(PlayerAvatar avatar, out MotorInput input)
        {
            input = default;
            // Reading for any avatar the camera does not follow also throws away the latched
            // presses.
            if (Instance != this || !IsControlling(avatar, out var rig))
            {
                m_Latched = MotorButtons.None;
                return false;
            }

            // Latched presses are taken once and cleared, so each jump or attack reaches exactly
            // one command.
            var buttons = m_Latched;
            m_Latched = MotorButtons.None;
            if (IsHeld(m_Sprint)) buttons |= MotorButtons.Sprint;
            if (IsHeld(m_Crouch)) buttons |= MotorButtons.Crouch;
            // Use counts only for a hold that began while controlling, not for a key already down
            // when control began.
            if (m_UseHeld && IsHeld(m_Use)) buttons |= MotorButtons.Use;

            var raw = m_Move != null ? m_Move.ReadValue<Vector2>() : Vector2.zero;
            var move = Vector2.ClampMagnitude(raw, 1f);
            // The NaN check runs after the clamp, so a bad device value becomes a standing still
            // command.
            if (float.IsNaN(move.x) || float.IsNaN(move.y)) move = Vector2.zero;

            // Only the rig's yaw travels with the movement command.
            input = new MotorInput(move, rig.Yaw, buttons);
            return true;
        }

        private static bool IsControlling(PlayerAvatar avatar, out ThirdPersonCameraRig rig)
        {
            rig = ThirdPersonCameraRig.Active;
            return rig != null
                   && avatar != null
                   && rig.Mode == CameraRigMode.Follow
                   && rig.Target == avatar
                   && rig.IsCursorLocked
                   && Application.isFocused;
        }

        /// <summary>
        /// Samples presses after each input update so none is missed between commands.
        /// </summary>
        private void OnAfterInputUpdate()
        {
            // Only dynamic and fixed updates count.
            if ((InputState.currentUpdateType & (InputUpdateType.Fixed | InputUpdateType.Dynamic)) == 0) return;

            var rig = ThirdPersonCameraRig.Active;
            var controlling = rig != null
                              && rig.Mode == CameraRigMode.Follow
                              && rig.IsCursorLocked
                              && Application.isFocused
                              && rig.Target != null
                              && rig.Target == PlayerAvatar.Local;

            UpdateUse(controlling);

            // Latching needs only follow mode and a locked cursor. Focus and the local avatar are
            // not required, but the attack event is.
            if (rig == null || rig.Mode != CameraRigMode.Follow || !rig.IsCursorLocked)
                return;

            if (WasPressed(m_Jump)) m_Latched |= MotorButtons.Jump;
            if (WasPressed(m_Attack))
            {
                m_Latched |= MotorButtons.Attack;
                // The latch still records Attack without control, but the event only goes out for
                // the local avatar.
                if (controlling)
                {
                    Raise(AttackPressed, Time.realtimeSinceStartupAsDouble);
                }
            }
            if (WasPressed(m_Interact)) m_Latched |= MotorButtons.Interact;
        }

        /// <summary>
        /// Tracks the Use hold: starts on a press while controlling, ends on release (reporting
        /// the held time) or silently when control is lost.
        /// </summary>
        private void UpdateUse(bool controlling)
        {
            var pressed = IsHeld(m_Use);

            if (m_UseHeld)
            {
                // Losing control ends the hold without UseReleased, so listeners never get a
                // duration for a broken hold.
                if (!controlling)
                {
                    m_UseHeld = false;
                    return;
                }
                if (!pressed)
                {
                    m_UseHeld = false;
                    // The clamp keeps the duration from going below zero; a hold reported here is
                    // 0 or more seconds.
                    Raise(UseReleased, System.Math.Max(0d, Time.realtimeSinceStartupAsDouble - m_UseHeldSince));
                }
                return;
            }

            // A new hold starts only on the press edge, so a key held through a regained control
            // does not start one.
            if (controlling && WasPressed(m_Use))
            {
                m_UseHeld = true;
                m_UseHeldSince = Time.realtimeSinceStartupAsDouble;
                Raise(UsePressed, m_UseHeldSince);
            }
        }

        private static void Raise(System.Action<double> handler, double value)
        {
            if (handler == null) return;
            // Handlers are called one after another; an exception stops the rest of the handlers
            // but not the input reading.
            try { handler(value); }
            // A failing handler is logged and does not stop input reading.
            catch (System.Exception exception) { Debug.LogException(exception); }
        }

        private void Resolve()
        {
            // Resolve runs once, so actions added to the asset later are not found.
            if (m_Resolved) return;
            m_Resolved = true;

            var actions = InputSystem.actions;
            if (actions == null)
            {
                GqLog.Warn(LogCategory, "No project-wide input actions; the player cannot move.");
                return;
            }

            m_Move = Find(actions, MoveAction);
            m_Jump = Find(actions, JumpAction);
            m_Sprint = Find(actions, SprintAction);
            m_Attack = Find(actions, AttackAction);
            m_Interact = Find(actions, InteractAction);
            m_Crouch = Find(actions, CrouchAction);
            m_Use = Find(actions, UseAction);
        }

        private static bool WasPressed(InputAction action) =>
            action != null && action.WasPressedThisFrame();

        private static bool IsHeld(InputAction action) =>
            action != null && action.IsPressed();

        /// <summary>
        /// Looks the action up without throwing, logs a missing one and returns null for it, and
        /// enables a found action.
        /// </summary>
        private static InputAction Find(InputActionAsset actions, string path)
        {
            var action = actions.FindAction(path, throwIfNotFound: false);
            if (action == null)
            {
                GqLog.Warn(LogCategory, $"Input action '{path}' not found.");
                return null;
            }
            if (!action.enabled) action.Enable();
            return action;
        }
    }
}
