using QuasaVik.Client.Controls;
using QuasaVik.Client.Settings;
using QuasaVik.Core;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Match;
using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Client.CameraControl
{
    /// <summary>
    /// The player's camera. It follows the local avatar while it lives (Follow), a living player
    /// chosen by <see cref="SpectatorTargetSelector"/> once it is down (Spectate), and nothing
    /// otherwise (Idle). Mouse look turns <see cref="Yaw"/>, which is also the heading the motor
    /// walks by, and <see cref="Pitch"/>; F5 toggles first and third person; hits kick the view,
    /// sprinting widens it and landings dip it.
    /// </summary>
    /// <remarks>
    /// Look is read in Update, ahead of the input reader (-100) and the combat client (-90) that
    /// send the yaw and pitch; the pose is placed in LateUpdate, after the motor has moved the
    /// body and before the parts that read the camera (CharacterFill, 110, and later). The cursor
    /// is locked while the rig has a target and no overlay holds a <see cref="CursorLease"/>.
    /// </remarks>
    [DefaultExecutionOrder(-150)]
    public sealed class ThirdPersonCameraRig : MonoBehaviour
    {
        const string LogCategory = "Camera";

        /// <summary>Degrees of turn per pointer unit at a mouse sensitivity of 1.</summary>
        public const float DegreesPerPixel = 0.1f;

        /// <summary>Degrees per second of a full stick at a mouse sensitivity of 1.</summary>
        public const float StickDegreesPerSecond = 180f;

        public const float PitchLimit = 89f;

        /// <summary>The eye above the feet, as the server's combat and interaction configs place it.</summary>
        public const float EyeHeight = 1.6f;

        /// <summary>How far behind the eye the third-person camera sits.</summary>
        public const float FollowDistance = 3.5f;

        /// <summary>A body's height when it has no controller to read it from.</summary>
        const float DefaultBodyHeight = 1.8f;

        public static ThirdPersonCameraRig Active { get; private set; }

        readonly CameraInput m_Input = new CameraInput();
        readonly SpectatorTargetSelector m_Spectator = new SpectatorTargetSelector();
        readonly AvatarProximityHider m_Proximity = new AvatarProximityHider();
        readonly FirstPersonHider m_BodyHider = new FirstPersonHider();
        CameraKick m_Kick;
        CameraFeel m_Feel;
        Camera m_Camera;
        FirstPersonViewModel m_ViewModel;
        float m_RestFov;
        bool m_FirstPerson = true;

        public Camera Camera => m_Camera;

        /// <summary>Degrees; the heading the local motor walks by.</summary>
        public float Yaw { get; private set; }

        /// <summary>Degrees, positive looking down, within plus or minus <see cref="PitchLimit"/>.</summary>
        public float Pitch { get; private set; }

        public CameraRigMode Mode { get; private set; }

        public PlayerAvatar Target { get; private set; }

        public bool IsCursorLocked => Cursor.lockState == CursorLockMode.Locked;

        /// <summary>True while the view sits at the followed body's eye. Spectating is always third person.</summary>
        public bool IsFirstPerson => m_FirstPerson && Mode == CameraRigMode.Follow;

        /// <summary>Other bodies hidden because the camera is inside them.</summary>
        public int ProximityHiddenCount => m_Proximity.HiddenCount;

        /// <summary>Whether the renderer is switched off only because the camera is up close.</summary>
        public bool IsProximityHidden(Renderer renderer) => m_Proximity.IsHiding(renderer);

        /// <summary>A rotational shock in degrees (pitch, yaw, roll) that springs back to rest.</summary>
        public void AddKick(float pitch, float yaw, float roll)
        {
            m_Kick.AddKick(new Vector3(pitch, yaw, roll));
        }

        void Awake()
        {
            m_Camera = GetComponent<Camera>();
            m_ViewModel = GetComponent<FirstPersonViewModel>();
            m_RestFov = m_Camera != null ? m_Camera.fieldOfView : 60f;
        }

        void OnEnable()
        {
            Active = this;
        }

        void OnDisable()
        {
            if (Active == this)
                Active = null;
            SetTarget(CameraRigMode.Idle, null);
            Cursor.lockState = CursorLockMode.None;
        }

        void Update()
        {
            m_Input.Resolve();
            PlayerAvatar local = PlayerAvatar.Local;
            if (local != null && !local.IsSpawned)
                local = null;

            if (local != null && local.IsAlive.Value)
            {
                SetTarget(CameraRigMode.Follow, local);
            }
            else if (local != null || IsMatchRunning())
            {
                PlayerAvatar watched = m_Spectator.Refresh(PlayerAvatar.All, local);
                // Cycling takes the attack and previous/next signals, and only while the view is
                // the player's (no overlay holds the cursor).
                int cycle = IsCursorLocked ? m_Input.ReadCycle() : 0;
                if (cycle != 0)
                    watched = m_Spectator.Cycle(PlayerAvatar.All, local, cycle);
                SetTarget(watched != null ? CameraRigMode.Spectate : CameraRigMode.Idle, watched);
            }
            else
            {
                SetTarget(CameraRigMode.Idle, null);
            }

            // Locked while the rig has something to look at and no overlay wants a free cursor.
            bool lockCursor = Mode != CameraRigMode.Idle && !CursorLease.IsHeld;
            Cursor.lockState = lockCursor ? CursorLockMode.Locked : CursorLockMode.None;

            if (IsCursorLocked && Application.isFocused)
            {
                ClientSettings settings = ClientSettings.Current;
                float sensitivity = settings.MouseSensitivity;
                Vector2 look = m_Input.ReadLookDegrees(DegreesPerPixel * sensitivity,
                    StickDegreesPerSecond * sensitivity, Time.unscaledDeltaTime);
                // Pointer up (positive y) looks up, which is a negative pitch unless inverted.
                float pitchDelta = settings.InvertY ? look.y : -look.y;
                Yaw = Mathf.Repeat(Yaw + look.x, 360f);
                Pitch = Mathf.Clamp(Pitch + pitchDelta, -PitchLimit, PitchLimit);

                if (Mode == CameraRigMode.Follow && CameraInput.PerspectiveTogglePressed())
                {
                    m_FirstPerson = !m_FirstPerson;
                    GqLog.Info(LogCategory, m_FirstPerson ? "First person" : "Third person");
                }
            }
        }

        void LateUpdate()
        {
            float deltaTime = Time.deltaTime;
            Vector3 kick = m_Kick.Step(deltaTime);
            PlayerAvatar target = Target;
            if (target == null)
            {
                m_BodyHider.Restore();
                m_Proximity.RestoreAll();
                if (m_ViewModel != null)
                    m_ViewModel.SetVisible(null, false);
                return;
            }

            PlayerMotor motor = target.Motor;
            float scale = ClientSettings.Current.CameraKickScale;
            float fovOffset = 0f;
            float dip = 0f;
            if (motor != null)
            {
                MotorRenderState render = motor.RenderState;
                float walkSpeed = motor.Settings != null ? motor.Settings.walkSpeed : 0f;
                bool sprinting = m_Feel.UpdateSprint(in render, walkSpeed);
                float landed = m_Feel.ObserveGround(render.Grounded, render.VerticalSpeed);
                if (landed > 0f)
                    m_Feel.Land(landed, scale);
                fovOffset = m_Feel.StepFov(sprinting, scale, deltaTime);
                dip = m_Feel.StepDip(deltaTime);
            }

            bool firstPerson = IsFirstPerson;
            Vector3 eye = target.RenderPosition + Vector3.up * (EyeHeight + dip);
            Quaternion rotation = Quaternion.Euler(Pitch + kick.x, Yaw + kick.y, kick.z);
            Vector3 position = firstPerson ? eye : eye - rotation * Vector3.forward * FollowDistance;
            transform.SetPositionAndRotation(position, rotation);
            if (m_Camera != null)
                m_Camera.fieldOfView = m_RestFov + fovOffset;

            // In first person the followed body is hidden except for the view model's arms.
            Transform visual = motor != null && motor.Visual != null ? motor.Visual : target.transform;
            if (firstPerson)
                m_BodyHider.Hide(visual, m_ViewModel);
            else
                m_BodyHider.Restore();
            if (m_ViewModel != null)
            {
                m_ViewModel.SetVisible(visual, firstPerson);
                m_ViewModel.Present(transform, deltaTime);
            }

            // Any other body the camera sits inside is hidden until the camera leaves it.
            m_Proximity.Begin();
            var all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar avatar = all[i];
                if (avatar == null || (firstPerson && avatar == target) || !avatar.IsSpawned)
                    continue;
                float height = avatar.Controller != null ? avatar.Controller.height : DefaultBodyHeight;
                Transform root = avatar.Motor != null && avatar.Motor.Visual != null ? avatar.Motor.Visual : avatar.transform;
                m_Proximity.Consider(root, avatar.RenderPosition, height, position);
            }
            m_Proximity.End();
        }

        /// <summary>Changes what the rig watches; a new body starts with the view at rest, facing its heading.</summary>
        void SetTarget(CameraRigMode mode, PlayerAvatar target)
        {
            if (mode == Mode && target == Target)
                return;
            bool newBody = target != Target;
            Mode = mode;
            Target = target;
            if (!newBody)
                return;
            m_BodyHider.Restore();
            m_Kick.Reset();
            m_Feel.Reset();
            if (target != null)
            {
                Yaw = target.Motor != null ? target.Motor.RenderYaw : target.transform.eulerAngles.y;
                Pitch = 0f;
                GqLog.Info(LogCategory, mode + " " + target.Name);
            }
        }

        static bool IsMatchRunning()
        {
            MatchControllerBase match = MatchControllerBase.Active;
            return match != null && match.IsSpawned;
        }
    }
}
