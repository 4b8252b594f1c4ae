/*
 * Drives a player avatar's Animator from the motor's render state. Update feeds speed, travel
 * direction, grounding, jump, landing and use-action parameters, and turns replicated counters
 * (jump count, hit count, action byte) or the owner's health drops into triggers. LateUpdate then
 * resolves pending hits into directional reactions, fires the knock reaction on a launch, writes
 * the upper-body and torso layer weights, and detects footfalls for audio. Each counter is
 * compared against a per-instance baseline guarded by a "has" flag; ResetBaselines clears those
 * flags on enable and on visibility changes, so the first frame afterwards only records. Enabled
 * drivers sit in a static list, which lets hit attribution read other avatars' recent swing
 * snapshots.
 */
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Audio;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Items;
using QuasaVik.Core.Movement;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Gameplay.Items;
using QuasaVik.Gameplay.Player;
using System.Collections.Generic;
using UnityEngine;

namespace QuasaVik.Client.Presentation {
    /// <summary>
    /// Needs a PlayerAvatar on the same object; PlayerMotor and PlayerInventory are looked up too,
    /// and without a motor Update does nothing, while without an inventory the held item reads as
    /// none.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerAvatar))]
    public sealed class PlayerAnimationDriver : MonoBehaviour {
        /// <summary>
        /// When left empty, Awake takes the first Animator among the children, inactive ones
        /// included, and reads PlayerFootGrounding from that same object.
        /// </summary>
        [Tooltip("Animator on the Visual child. Defaults to the first " +
                 "Animator in the children.")]
        [SerializeField] private Animator animator;

        /// <summary>
        /// The owner's health must fall by at least this much between two Update calls to count as
        /// a hit: 100 to 99.6 does not, 100 to 99.5 does.
        /// </summary>
        public const float HitHealthDrop = 0.5f;
        /// <summary>
        /// Shared by all drivers: the frame count of the latest TriggerAttack on any of them, reset
        /// to -1 by ResetStatics.
        /// </summary>
        public static int LastTriggerAttackFrame { get; private set; } = -1;
        /// <summary>
        /// RunSpeedMultiplier is planar speed over sprint speed, clamped to this range, so any
        /// speed at or below sprint speed reads 1.
        /// </summary>
        public const float MinRunSpeedMultiplier = 1f;
        public const float MaxRunSpeedMultiplier = 1.3f;
        /// <summary>
        /// Damping time in seconds passed to Animator.SetFloat for MoveX and MoveZ, so direction
        /// changes blend instead of snapping.
        /// </summary>
        public const float MoveDamping = 0.08f;
        /// <summary>
        /// Seconds over which a non-hold upper-body clip ramps up at its start; the fade-out below
        /// ramps it down over its tail.
        /// </summary>
        public const float UpperBodyFadeIn = 0.06f;
        public const float UpperBodyFadeOut = 0.14f;
        /// <summary>
        /// Seconds for a hold state to go from zero to full weight; the per-frame step is deltaTime
        /// / 0.1, e.g. 0.5 at 50 ms.
        /// </summary>
        public const float HoldFadeIn = 0.1f;
        /// <summary>
        /// Cap on remote swings waiting to play; swings beyond three are dropped.
        /// </summary>
        public const int MaxQueuedSwings = 3;
        /// <summary>
        /// Minimum game-time gap since the last played swing before the next queued swing plays, so
        /// a full backlog of three takes at least 0.14 s after the first one.
        /// </summary>
        public const float QueuedSwingSpacing = 0.07f;

        private PlayerAvatar m_Avatar;
        private PlayerMotor m_Motor;

        /// <summary>
        /// Name hashes of the current controller's parameters, rebuilt by EnsureParameters when
        /// m_ParametersOf changes; every Set wrapper checks this first.
        /// </summary>
        private readonly HashSet<int> m_Parameters = new HashSet<int>();
        private RuntimeAnimatorController m_ParametersOf;
        /// <summary>
        /// Each m_HasX flag says m_LastX holds a value from an earlier frame; changes are acted on
        /// only while the flag is set, so the first observation after a reset just records.
        /// </summary>
        private bool m_HasJumpCount;
        private byte m_LastJumpCount;
        private bool m_HasHealth;
        private float m_LastHealth;
        private bool m_HasHitCount;
        private byte m_LastHitCount;
        private bool m_HasVisibilityVersion;
        private int m_LastVisibilityVersion;
        private bool m_HasPosition;
        private Vector3 m_LastPosition;
        /// <summary>
        /// The last accepted local travel direction (x right, y forward); it starts forward and is
        /// kept while the speed is outside the direction range.
        /// </summary>
        private Vector2 m_MoveDirection = Vector2.up;
        private bool m_HasGrounded;
        private bool m_WasGrounded;
        /// <summary>
        /// Detector state that Footfalls.Step updates through ref; default means no stride history.
        /// </summary>
        private FootfallState m_Footfall;
        private PlayerFootGrounding m_Feet;
        /// <summary>
        /// Swing fields: which attack trigger comes next, the remote swing backlog, and the game
        /// time of the last played swing, which paces the backlog.
        /// </summary>
        private bool m_NextSwingB;
        private int m_PendingSwings;
        private float m_LastSwingAt = float.NegativeInfinity;
        private bool m_HasAction;
        private byte m_LastAction;
        /// <summary>
        /// Set by SetOwnerUse and shown for the owner instead of a decoded action byte.
        /// </summary>
        private UseAction m_OwnerUse;
        private PlayerInventory m_Inventory;
        /// <summary>
        /// When the last hit reaction played (unscaled time) and its blend vector, which
        /// UpdateKnock reuses as the knock direction.
        /// </summary>
        private float m_LastHitAt = float.NegativeInfinity;
        private Vector2 m_LastHitBlend = new Vector2(0f, 0.5f);
        /// <summary>
        /// A detected hit waits here until ResolvePendingHit gives it a direction; the owner flag
        /// says it came from a health drop rather than the hit counter.
        /// </summary>
        private bool m_HitPending;
        private bool m_HitPendingOwner;
        private float m_HitPendingSince;
        /// <summary>
        /// Snapshot of this avatar's latest swing, taken in unscaled time, which other drivers read
        /// in TryAttribute.
        /// </summary>
        private Vector3 m_SwingPosition;
        private float m_SwingYaw;
        private bool m_SwingSprinting;
        private float m_SwingSeenAt = float.NegativeInfinity;
        /// <summary>
        /// m_RiseAt is the unscaled time of the latest rising edge and m_JumpAt that of the latest
        /// Jump trigger; m_KnockFired starts true, so no knock can fire until a rise arms it.
        /// </summary>
        private bool m_WasRising;
        private float m_RiseAt = float.NegativeInfinity;
        private float m_JumpAt = float.NegativeInfinity;
        private bool m_KnockFired = true;
        private bool m_KnockOutstanding;
        /// <summary>
        /// The last DrawPose sent and the held item id it was sent for, so the value is re-sent
        /// only on a change.
        /// </summary>
        private bool m_HasDrawPose;
        private ushort m_PoseItemId;
        private bool m_HasLandBaseline;
        /// <summary>
        /// m_AirMinVertical is the most negative vertical speed seen during the current airborne
        /// run.
        /// </summary>
        private bool m_LandWasGrounded;
        private float m_AirMinVertical;

        /// <summary>
        /// Short-name hashes compared against AnimatorStateInfo.shortNameHash.
        /// </summary>
        private static readonly int s_EmptyState = Animator.StringToHash("Empty");
        private static readonly int s_DrawState = Animator.StringToHash("Draw");
        private static readonly int s_BlockState = Animator.StringToHash("Block");
        private static readonly int s_EatState = Animator.StringToHash("Eat");
        private static readonly int s_LocomotionState = Animator.StringToHash("Locomotion");

        /// <summary>
        /// Fallback used whenever the motor has no settings.
        /// </summary>
        private static readonly MotorSettings s_DefaultSettings = new MotorSettings();

        /// <summary>
        /// Every enabled driver; OnEnable adds, OnDisable removes, and TryAttribute scans it for
        /// swing candidates.
        /// </summary>
        private static readonly List<PlayerAnimationDriver> s_Active
            = new List<PlayerAnimationDriver>(64);

        public Animator Animator => animator;
        /// <summary>
        /// The use action shown in the last Update; UpdateDrawPose runs before this is assigned, so
        /// there it still holds the previous frame's value.
        /// </summary>
        public UseAction ShownUse { get; private set; }

        /// <summary>The most recent detected foot strike. Not latched —
        /// an idle avatar reads <c>None</c> once the baselines reset.</summary>
        public Footfall LastFootfall { get; private set; }

        /// <summary>Frame number <see cref="LastFootfall"/> was computed
        /// on, or -1 if none was detected yet.</summary>
        public int LastFootfallFrame { get; private set; } = -1;

        /// <summary>
        /// Sample picked in UpdateFootfall; LateUpdate sets it to default first, so it is default
        /// on any frame that returns early.
        /// </summary>
        public LocomotionSample Locomotion { get; private set; }
        public PlayerFootGrounding FootGrounding => m_Feet;

        private void Awake() {
            m_Avatar = GetComponent<PlayerAvatar>();
            m_Motor = GetComponent<PlayerMotor>();
            m_Inventory = GetComponent<PlayerInventory>();
            if (animator == null) animator = GetComponentInChildren<Animator>(true);
            m_Feet = animator != null ? animator.GetComponent<PlayerFootGrounding>() : null;
            // On a non-presenting client the animator and every skinned mesh renderer are switched
            // off and the component disables itself, so Update and LateUpdate do not run.
            if (!ClientContext.ShouldPresent) {
                if (animator != null) {
                    animator.cullingMode = AnimatorCullingMode.CullCompletely;
                    animator.enabled = false;
                }
                foreach (SkinnedMeshRenderer r
                         in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                    r.updateWhenOffscreen = false;
                    r.enabled = false;
                }
                enabled = false;
                return;
            }
        }

        /// <summary>
        /// Baselines are cleared so the first frame after enabling fires no trigger; the visibility
        /// flag is cleared so IsHidden only records the version on its next call; Contains keeps
        /// the list free of duplicates.
        /// </summary>
        private void OnEnable() {
            ResetBaselines();
            m_HasVisibilityVersion = false;
            if (!s_Active.Contains(this)) s_Active.Add(this);
        }

        private void OnDisable() {
            s_Active.Remove(this);
        }

        private void Update() {
            // Nothing is written without a motor, an active animator with a known parameter set,
            // and a visible avatar.
            if (animator == null || m_Motor == null || !animator.isActiveAndEnabled) return;
            if (!EnsureParameters()) return;
            if (IsHidden()) return;
            MotorRenderState render = m_Motor.RenderState;

            // Finite maps NaN and infinity to 0, so bad motor data never reaches the animator.
            float planarSpeed = Finite(render.PlanarSpeed);
            SetFloat(PlayerAnimatorIds.Speed, planarSpeed);

            float deltaTime = Time.deltaTime;
            // Direction needs a previous position and a usable frame time; for example, 0.05 m
            // moved in 0.016 s is about 3.1 m/s, inside the accepted range, so the direction
            // updates.
            if (m_HasPosition && deltaTime > 0.00001f) {
                m_MoveDirection = TravelDirection(render.Position - m_LastPosition, deltaTime,
                    render.Yaw, m_MoveDirection);
            }
            m_LastPosition = render.Position;
            m_HasPosition = true;
            // The unit direction scaled by speed: (0.6, 0.8) at 5 m/s gives MoveX 3 and MoveZ 4.
            SetFloatDamped(PlayerAnimatorIds.MoveX, m_MoveDirection.x * planarSpeed, deltaTime);
            SetFloatDamped(PlayerAnimatorIds.MoveZ, m_MoveDirection.y * planarSpeed, deltaTime);
            SetFloat(PlayerAnimatorIds.VerticalSpeed, Finite(render.VerticalSpeed));
            SetBool(PlayerAnimatorIds.Grounded, render.Grounded);
            SetBool(PlayerAnimatorIds.Sprinting, render.Sprinting);
            UpdateLandImpact(in render);

            SetFloat(PlayerAnimatorIds.RunSpeedMultiplier,
                RunSpeedMultiplierFor(planarSpeed, m_Motor.Settings ?? s_DefaultSettings));

            // Any change of the replicated jump byte, including a wrap from 255 to 0, fires one
            // Jump trigger no matter how far it moved.
            if (m_HasJumpCount && render.JumpCount != m_LastJumpCount) {
                SetTrigger(PlayerAnimatorIds.Jump);
                PlayMovementSound(GameSound.Jump, 0.58f);
                m_JumpAt = Time.unscaledTime;
            }

            m_LastJumpCount = render.JumpCount;
            m_HasJumpCount = true;
            UpdateMovementAudio(render);

            // Only a spawned avatar's IsAlive can mark it dead; a missing or unspawned avatar
            // counts as alive.
            bool alive = m_Avatar == null || !m_Avatar.IsSpawned || m_Avatar.IsAlive.Value;

            UseAction renderedUse;
            // The owner detects hits from health and shows its locally requested use; remote
            // avatars detect hits from the hit counter and decode the action byte. Each branch
            // clears the other branch's baseline flag, so a change of ownership starts that path
            // fresh.
            if (m_Avatar != null && m_Avatar.IsOwner) {
                m_HasHitCount = false;
                m_HasAction = false;
                UpdateHitFromHealth();
                renderedUse = m_OwnerUse;
            } else {
                m_HasHealth = false;
                UpdateHitFromCount(render.HitCount);
                // The swing snapshot is taken as soon as the byte shows new swings, before the
                // backlog plays them, so other drivers can attribute hits to it right away.
                if (m_HasAction
                    && CombatActionByte.SwingsBetween(m_LastAction, render.Action) > 0)
                    RecordSwing(in render);
                m_PendingSwings = StepRemoteAction(m_HasAction, m_LastAction, render.Action,
                    m_PendingSwings, out renderedUse);
                m_LastAction = render.Action;
                m_HasAction = true;
            }
            // A dead avatar shows no use, drops its swing backlog and its pending hit.
            if (!alive) {
                renderedUse = UseAction.None;
                m_PendingSwings = 0;
                m_HitPending = false;
            }
            UpdateDrawPose(renderedUse);
            ShownUse = renderedUse;
            SetBool(PlayerAnimatorIds.UseHeld, renderedUse != UseAction.None);
            SetInt(PlayerAnimatorIds.UseAction, (byte)renderedUse);
            // At most one queued swing plays per frame, and only once QueuedSwingSpacing of game
            // time has passed since any swing, direct ones included.
            if (m_PendingSwings > 0
                && Time.time - m_LastSwingAt >= QueuedSwingSpacing) {
                m_PendingSwings--;
                PlaySwing();
            }
        }

        private void LateUpdate() {
            // Cleared at the top of every LateUpdate so consumers drop
            // back to identity on the frames we early-out.
            Locomotion = default;
            // LateUpdate reads the animator state after the frame's Update writes.
            if (animator == null || !animator.isActiveAndEnabled) return;
            if (IsHidden()) return;
            if (m_Motor != null && EnsureParameters()) {
                MotorRenderState render = m_Motor.RenderState;
                float now = Time.unscaledTime;
                bool alive = m_Avatar == null || !m_Avatar.IsSpawned || m_Avatar.IsAlive.Value;
                // TrackLaunch runs first because both later steps read m_RiseAt; hit resolution
                // precedes UpdateKnock because a knock waits while a hit is pending and takes its
                // direction from the blend that PlayHit stores.
                TrackLaunch(in render, now);
                ResolvePendingHit(in render, now, alive);
                UpdateKnock(in render, now, alive);
            }
            // Layer weights are written even when there is no motor.
            ApplyUpperBodyWeight(animator, Time.deltaTime);
            if (!animator.isInitialized || animator.runtimeAnimatorController == null
                || m_Motor == null) return;
            UpdateFootfall();
        }

        /// <summary>Reads the current and (if any) next locomotion states,
        /// runs the footfall detector, and plays the strike sound: panned
        /// for the owner, at the foot's ground point for remote avatars.</summary>
        private void UpdateFootfall() {
            // Transition values stay zero when the layer is not in a transition.
            AnimatorStateInfo cur = animator.GetCurrentAnimatorStateInfo(0);
            bool inTransition = animator.IsInTransition(0);
            float transitionProgress = 0f;
            int nextState = 0;
            float nextNormalized = 0f;
            if (inTransition) {
                transitionProgress =
                    animator.GetAnimatorTransitionInfo(0).normalizedTime;
                AnimatorStateInfo next = animator.GetNextAnimatorStateInfo(0);
                nextState = next.shortNameHash;
                nextNormalized = next.normalizedTime;
            }
            LocomotionSample locomotion = Footfalls.Pick(
                cur.shortNameHash, cur.normalizedTime,
                inTransition, transitionProgress, nextState, nextNormalized,
                s_LocomotionState);
            Locomotion = locomotion;
            MotorRenderState render = m_Motor.RenderState;
            MotorSettings settings = m_Motor.Settings ?? s_DefaultSettings;
            float planarSpeed = Finite(render.PlanarSpeed);
            bool alive = m_Avatar == null || !m_Avatar.IsSpawned || m_Avatar.IsAlive.Value;
            int frame = Time.frameCount;
            // Stride weight is derived from planar speed against the walk speed; gait comes back
            // from the step and scales the volume below.
            Footfall strike = Footfalls.Step(
                ref m_Footfall, locomotion,
                Footfalls.StrideWeight(planarSpeed, settings.walkSpeed),
                render.Grounded, alive, frame, Time.time, out float gait);
            if (strike == Footfall.None) return;
            LastFootfall = strike;
            LastFootfallFrame = frame;
            float volume = Footfalls.Volume(planarSpeed, settings.sprintSpeed, gait);
            GameSound sound = Footfalls.SoundOf(strike);
            // The owner hears a 2D sound at 80% volume panned toward the striking foot; others
            // hear it placed at the DustRules point for that foot around the avatar.
            if (m_Avatar != null && m_Avatar.IsOwner)
                GameAudio.Play(sound, volume * 0.8f, Footfalls.Pan(strike));
            else
                GameAudio.PlayAt(sound,
                    DustRules.Point(DustKind.Footfall, render.Position,
                        render.Yaw, strike == Footfall.Left), volume);
        }

        /// <summary>What remote peers do with an observed action byte:
        /// decode the shown use, count the swings between the previous
        /// byte and this one, and add them to the queued backlog.
        /// No rate gate — the backlog is paced by
        /// <see cref="QueuedSwingSpacing"/>.</summary>
        public static int StepRemoteAction(bool hasPrevious, byte previous, byte current,
            int pending, out UseAction use) {
            // Any decoded use beyond Eat is shown as None, so unknown action values never drive
            // a hold state.
            use = CombatActionByte.Use(current);
            if (use > UseAction.Eat) use = UseAction.None;
            // No previous byte means no swings are counted, so the first byte seen never queues
            // anything. Example: pending 2 plus 3 swings gives 5, clamped to 3; a negative pending
            // counts as 0.
            int transitions = hasPrevious ? CombatActionByte.SwingsBetween(previous, current) : 0;
            return Mathf.Clamp(Mathf.Max(0, pending) + transitions,
                0, MaxQueuedSwings);
        }

        /// <summary>The hold state a use action obliges, or null for
        /// none: draw and charge both hold on the Draw clip.</summary>
        public static string HoldStateFor(UseAction use) {
            // Load shares the Draw clip; None and any other use return null.
            switch (use) {
                case UseAction.Draw: case UseAction.Load: return "Draw";
                case UseAction.Block: return "Block";
                case UseAction.Eat: return "Eat";
                default: return null;
            }
        }

        /// <summary>Weight the UpperBody layer should carry this frame.
        /// Hold states ease toward full weight and ease back out while
        /// leaving for idle; other clips fade in over their start and out
        /// over their tail. Returns -1 for "untouched" — no controller
        /// or no UpperBody layer.</summary>
        public static float UpperBodyWeight(Animator target, float deltaTime)
            => CachedLayers(target)
                ? UpperBodyWeight(target, s_UpperLayer, deltaTime, out _)
                : -1f;

        private static float UpperBodyWeight(Animator target, int layer,
            float deltaTime, out bool hold) {
            hold = false;
            if (layer < 0) return -1f;
            float current = target.GetLayerWeight(layer);
            // Step toward full weight this frame; with zero or negative deltaTime the step is 1,
            // so a hold jumps straight to full weight.
            float toSteady = deltaTime > 0f ? deltaTime / HoldFadeIn : 1f;
            AnimatorStateInfo info = target.GetCurrentAnimatorStateInfo(layer);
            bool transitioning = target.IsInTransition(layer);
            int nextHash = transitioning
                ? target.GetNextAnimatorStateInfo(layer).shortNameHash : 0;
            if (IsHoldState(info.shortNameHash)) {
                hold = true;
                // Leaving for idle: ease back during the transition only —
                // never reset the weight mid-transition.
                if (transitioning && nextHash == s_EmptyState)
                    return Mathf.Clamp01(Mathf.Min(current,
                        1f - target.GetAnimatorTransitionInfo(layer).normalizedTime));
                return Mathf.MoveTowards(current, 1f, toSteady);
            }
            if (transitioning && IsHoldState(nextHash)) {
                hold = true;
                return Mathf.MoveTowards(current, 1f, toSteady);
            }
            // Empty or a zero-length clip carries no weight.
            if (info.shortNameHash == s_EmptyState || info.length <= 0f) return 0f;
            float elapsed = info.normalizedTime * info.length;
            float remaining = Mathf.Max(0f, info.length - elapsed);
            // Fade in over the clip's start and out over its end so the
            // arm never snaps at the action.
            return Mathf.Clamp01(Mathf.Min(Mathf.Max(elapsed / UpperBodyFadeIn, current),
                remaining / UpperBodyFadeOut));
        }

        private static bool IsHoldState(int hash) {
            return hash == s_DrawState || hash == s_BlockState || hash == s_EatState;
        }

        /// <summary>Cached layer indices (-1 = none), refreshed when the
        /// controller or its layer count changes.</summary>
        private static RuntimeAnimatorController s_LayersOf;
        /// <summary>
        /// -1 means not found or not computed yet.
        /// </summary>
        private static int s_LayerCount = -1;
        private static int s_UpperLayer = -1;
        private static int s_TorsoLayer = -1;

        private static readonly int s_UpperBodyLayerHash = Animator.StringToHash("UpperBody");
        private static readonly int s_GaitTorsoLayerHash = Animator.StringToHash("GaitTorso");

        /// <summary>
        /// Fails without a controller or before the animator is initialised; the indices are
        /// rebuilt when the controller object or its layer count differs from the cached pair.
        /// </summary>
        private static bool CachedLayers(Animator target) {
            RuntimeAnimatorController controller = target.runtimeAnimatorController;
            if (controller == null || !target.isInitialized) return false;
            int layers = target.layerCount;
            if (controller != s_LayersOf || layers != s_LayerCount) {
                s_LayersOf = controller;
                s_LayerCount = layers;
                s_UpperLayer = LayerIndex(target, s_UpperBodyLayerHash);
                s_TorsoLayer = LayerIndex(target, s_GaitTorsoLayerHash);
            }
            return true;
        }

        /// <summary>
        /// Linear scan comparing hashes of layer names; returns the first match, or -1.
        /// </summary>
        private static int LayerIndex(Animator animator, int nameHash) {
            for (int i = 0; i < animator.layerCount; i++)
                if (Animator.StringToHash(animator.GetLayerName(i)) == nameHash) return i;
            return -1;
        }

        public static float UpperBodyWeight(Animator target)
            => UpperBodyWeight(target, Time.deltaTime);

        /// <summary>Writes the UpperBody (and GaitTorso) weights for this
        /// frame; a no-op when the layer is missing.</summary>
        public static void ApplyUpperBodyWeight(Animator target, float deltaTime) {
            // A missing UpperBody layer yields -1 and leaves both weights untouched; GaitTorso is
            // written only when that layer exists.
            if (target == null || !CachedLayers(target)) return;
            float weight = UpperBodyWeight(target, s_UpperLayer, deltaTime, out bool hold);
            if (weight >= 0f) {
                target.SetLayerWeight(s_UpperLayer, weight);
                if (s_TorsoLayer >= 0)
                    target.SetLayerWeight(s_TorsoLayer, TorsoWeight(weight, hold));
            }
        }

        public static void ApplyUpperBodyWeight(Animator target)
            => ApplyUpperBodyWeight(target, Time.deltaTime);

        /// <summary>Weight of the GaitTorso layer: half the upper-body
        /// weight so the legs read through, full while holding a pose.</summary>
        public static float TorsoWeight(float upperBodyWeight, bool hold)
            => upperBodyWeight * (hold ? 1f : 0.5f);

        /// <summary>Pose for the next attack clip. Without a held item
        /// swings alternate between poses 1 and 2; with one, left-hand
        /// items use pose 1 and all others pose 0.</summary>
        public static float SwingPoseFor(ItemDefinition held, bool second) {
            if (held == null) return second ? 2f : 1f;
            return ItemHandRule.For(held) == ItemHand.Left ? 1f : 0f;
        }

        /// <summary>Which drawn-pose table a hold state shows: 2 while
        /// charging, 1 when drawing a spear, 0 otherwise.</summary>
        public static float DrawPoseFor(UseAction use, ItemDefinition held) {
            if (use == UseAction.Load) return 2f;
            // Only items in the weapon category have their weapon kind checked.
            bool spear = held != null && held.category == ItemCategory.Weapon
                && held.weapon.kind == WeaponKind.Spear;
            if (use == UseAction.Draw && spear) return 1f;
            return 0f;
        }

        /// <summary>
        /// Example with sprint speed 6: 7.2 m/s gives 1.2, 9 m/s gives 1.5 clamped to 1.3, and 3
        /// m/s gives 0.5 clamped to 1. Missing settings or a sprint speed of 0.01 or less always
        /// give 1.
        /// </summary>
        public static float RunSpeedMultiplierFor(float planarSpeed, MotorSettings settings) {
            float sprintSpeed = settings != null ? settings.sprintSpeed : 0f;
            if (sprintSpeed <= 0.01f || float.IsNaN(planarSpeed))
                return MinRunSpeedMultiplier;

            return Mathf.Clamp(planarSpeed / sprintSpeed, MinRunSpeedMultiplier,
                MaxRunSpeedMultiplier);
        }

        /// <summary>Converts a world root displacement to a normalised
        /// local travel direction; keeps the previous direction when the
        /// speed is out of range.</summary>
        public static Vector2 TravelDirection(Vector3 delta, float deltaTime, float yaw,
            Vector2 previous) {
            // Vertical motion is ignored. Rotating by -yaw makes the result local: with yaw 90, a
            // world +x displacement becomes (0, 1), straight forward. Speeds outside 0.3–30 units
            // per second keep the previous direction.
            Vector3 planar = new Vector3(delta.x, 0f, delta.z);
            float speed = deltaTime > 0f ? planar.magnitude / deltaTime : 0f;
            if (float.IsNaN(speed) || speed < DirectionMinSpeed || speed > DirectionMaxSpeed
                || float.IsNaN(yaw)) return previous;
            Vector3 local = Quaternion.Euler(0f, -yaw, 0f) * planar;
            return new Vector2(local.x, local.z).normalized;
        }

        public const float DirectionMinSpeed = 0.3f;
        public const float DirectionMaxSpeed = 30f;

        /// <summary>
        /// Runs at subsystem registration, so the shared statics start clean on each play session
        /// even if the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            LastTriggerAttackFrame = -1;
            s_Active.Clear();
            s_LayersOf = null;
            s_LayerCount = -1;
            s_UpperLayer = -1;
            s_TorsoLayer = -1;
        }

        /// <summary>Plays a swing directly, without going through the
        /// replicated action byte.</summary>
        public void TriggerAttack() {
            // Ignored while disabled, hidden or without a ready animator. The swing is also
            // snapshotted for attribution and counts toward the queued-swing spacing.
            if (!CanTrigger()) return;
            PlaySwing();
            if (m_Motor != null) {
                MotorRenderState render = m_Motor.RenderState;
                RecordSwing(in render);
            }
            LastTriggerAttackFrame = Time.frameCount;
        }

        /// <summary>The owner's requested action, shown this very frame
        /// instead of waiting out the replication round trip. Remotes
        /// never call this.</summary>
        public void SetOwnerUse(UseAction use) {
            m_OwnerUse = use;
        }

        /// <summary>
        /// AttackB is used only on alternate swings and only if the controller has that parameter;
        /// otherwise every swing uses Attack, though the toggle still flips. SwingPose is set
        /// before the trigger.
        /// </summary>
        private void PlaySwing() {
            bool second = m_NextSwingB && m_Parameters.Contains(PlayerAnimatorIds.AttackB);
            m_NextSwingB = !m_NextSwingB;
            m_LastSwingAt = Time.time;
            SetFloat(PlayerAnimatorIds.SwingPose, SwingPoseFor(HeldDef(), second));
            SetTrigger(second ? PlayerAnimatorIds.AttackB : PlayerAnimatorIds.Attack);
        }

        private void UpdateDrawPose(UseAction use) {
            // Only Draw and Load have a draw pose; an absent inventory reads as held id 0.
            if (use != UseAction.Draw && use != UseAction.Load) return;
            ushort heldId = m_Inventory != null ? m_Inventory.ClientHeldItemId : (ushort)0;
            // Idempotent: only a change of use or held item re-sends.
            if (m_HasDrawPose && use == ShownUse && heldId == m_PoseItemId) return;
            m_HasDrawPose = true;
            m_PoseItemId = heldId;
            SetFloat(PlayerAnimatorIds.DrawPose, DrawPoseFor(use, HeldDef()));
        }

        /// <summary>Landing detection: grounded edge false→true, with the
        /// peak descent captured during the airborne run.</summary>
        private void UpdateLandImpact(in MotorRenderState render) {
            float vertical = Finite(render.VerticalSpeed);
            if (!render.Grounded) {
                // The first airborne frame after ground or a reset starts the minimum at the
                // current speed. Example: airborne speeds -3, -8, -5 give a minimum of -8, so the
                // landing sends LandImpact(8).
                m_AirMinVertical = m_HasLandBaseline && !m_LandWasGrounded
                    ? Mathf.Min(m_AirMinVertical, vertical) : vertical;
            } else if (m_HasLandBaseline && !m_LandWasGrounded) {
                SetFloat(PlayerAnimatorIds.LandImpact,
                    CameraFeel.LandImpact(Mathf.Max(0f, -m_AirMinVertical)));
                m_AirMinVertical = 0f;
            }
            m_LandWasGrounded = render.Grounded;
            m_HasLandBaseline = true;
        }

        /// <summary>Plays a hit struck from the front.</summary>
        public void TriggerHit() => TriggerHit(new Vector2(0f, 1f), HitStrength.Normal);

        /// <summary>Immediate hit presentation from a known local-space
        /// direction. A pending hit is cleared — the known direction
        /// supersedes it.</summary>
        public void TriggerHit(Vector2 localFrom, HitStrength strength) {
            if (!CanTrigger()) return;
            // The pending hit is cleared before the direct hit plays, so it cannot play a second
            // reaction later.
            m_HitPending = false;
            PlayHit(HitReactionModel.BlendVector(localFrom, strength));
        }

        /// <summary>Marks an incoming hit as awaiting attribution. A hit
        /// already pending keeps its first timestamp.</summary>
        private void MarkHit(bool owner) {
            // Only the first hit's time is kept, so the resolution deadline runs from it; the
            // owner flag follows the latest mark.
            if (!m_HitPending) {
                m_HitPending = true;
                m_HitPendingSince = Time.unscaledTime;
            }
            m_HitPendingOwner = owner;
        }

        private void RecordSwing(in MotorRenderState render) {
            m_SwingSeenAt = Time.unscaledTime;
            m_SwingPosition = render.Position;
            m_SwingYaw = render.Yaw;
            m_SwingSprinting = render.Sprinting;
        }

        /// <summary>
        /// The blend is stored for UpdateKnock, and the time is in unscaled seconds like the other
        /// launch timers.
        /// </summary>
        private void PlayHit(Vector2 blend) {
            SetFloat(PlayerAnimatorIds.HitX, blend.x);
            SetFloat(PlayerAnimatorIds.HitZ, blend.y);
            SetTrigger(PlayerAnimatorIds.Hit);
            m_LastHitBlend = blend;
            m_LastHitAt = Time.unscaledTime;
        }

        /// <summary>Tracks the rising edge (arms the knock once per
        /// flight); grounding clears any outstanding knock trigger.</summary>
        private void TrackLaunch(in MotorRenderState render, float now) {
            // Each new rising edge re-arms exactly one knock for that flight.
            bool rising = HitReactionModel.IsRising(render.Grounded, Finite(render.VerticalSpeed));

            if (rising && !m_WasRising) {
                m_RiseAt = now;
                m_KnockFired = false;
            }

            m_WasRising = rising;

            // A Knock trigger still set on touchdown is cleared, so it cannot play after landing.
            if (render.Grounded && m_KnockOutstanding) {
                ResetTrigger(PlayerAnimatorIds.Knock);
                m_KnockOutstanding = false;
            }
        }

        private bool Launched(in MotorRenderState render, float now) {
            // Airborne, rising edge within 0.25 s, and no jump within 0.35 s. Example: rose 0.1 s
            // ago and jumped 1 s ago gives true; jumped 0.2 s ago gives false. The -infinity
            // defaults make both ages infinite.
            return !render.Grounded && now - m_RiseAt <= 0.25f && !(now - m_JumpAt <= 0.35f);
        }

        /// <summary>Resolves a pending hit to a direction: a server hint
        /// wins, otherwise a non-owner tries to attribute it to a recently
        /// observed swing; without an attacker it plays neutral.</summary>
        private void ResolvePendingHit(in MotorRenderState render, float now, bool alive) {
            if (!m_HitPending) return;
            if (!alive) {
                m_HitPending = false;
                return;
            }
            // The hint is looked up by network object id, or 0 when the avatar is not spawned.
            bool hinted = HitReactionHints.TryTake(
                m_Avatar != null && m_Avatar.IsSpawned
                    ? m_Avatar.NetworkObjectId : 0UL, now, out Vector3 attacker,
                out HitStrength strength);
            bool resolved = false;
            // Owner hits rely on the hint alone and never try swing attribution.
            if (!hinted && !m_HitPendingOwner)
                resolved = TryAttribute(in render, now, out attacker, out strength);
            switch (HitReactionModel.StepPendingHit(m_HitPendingOwner, hinted,
                resolved,
                Launched(in render, now),
                now - m_HitPendingSince))
            {
                case HitReactionModel.PendingHitStep.Wait:
                    return; // keep waiting for an attacker
                case HitReactionModel.PendingHitStep.Drop:
                    m_HitPending = false;
                    return; // launched with nobody resolved: no direction
                case HitReactionModel.PendingHitStep.Neutral:
                    attacker = Vector3.zero;
                    strength = HitStrength.Light;
                    break;
            }
            // Any step other than Wait or Drop plays now, with the hinted or attributed attacker,
            // or the neutral one set above.
            m_HitPending = false;
            PlayHit(HitReactionModel.BlendVector(
                HitReactionModel.LocalFrom(attacker, render.Yaw), strength));
        }

        /// <summary>
        /// One scratch buffer shared by every driver; each call overwrites it, and only the first
        /// candidateCount entries are valid.
        /// </summary>
        private static readonly HitReactionModel.SwingCandidate[] s_Candidates
            = new HitReactionModel.SwingCandidate[64];

        /// <summary>Picks the most plausible attacker among the recent
        /// swings of the other active drivers.</summary>
        private bool TryAttribute(in MotorRenderState render, float now,
            out Vector3 attacker, out HitStrength strength) {
            attacker = Vector3.zero;
            strength = HitStrength.Normal;
            int candidateCount = 0;
            // The scan stops when the buffer holds 64 candidates.
            for (int i = 0; i < s_Active.Count && candidateCount < s_Candidates.Length; i++) {
                PlayerAnimationDriver other = s_Active[i];
                if (other == null || other == this || other.m_Avatar == null) continue;
                PlayerAvatar avatar = other.m_Avatar;
                float age = now - other.m_SwingSeenAt;
                // Each candidate is filtered on its spawn, hidden and alive state and on the age
                // of its swing snapshot.
                if (!HitReactionModel.IsAttributable(avatar.IsSpawned, avatar.IsRemoteHidden,
                        avatar.IsSpawned && avatar.IsAlive.Value, age)) continue;
                s_Candidates[candidateCount++] = new HitReactionModel.SwingCandidate
                {
                    Position = other.m_SwingPosition, Yaw = other.m_SwingYaw, Age = age,
                    Sprinting = other.m_SwingSprinting,
                    HeavyWeapon = other.HoldsHeavyMelee(),
                };
            }
            int best = HitReactionModel.PickAttacker(render.Position, s_Candidates,
                candidateCount);
            if (best < 0) return false;
            HitReactionModel.SwingCandidate swing = s_Candidates[best];
            // Vector from this avatar to where the swinger stood when it swung; the strength also
            // considers its sprint, a heavy weapon, whether this avatar shows Block, and the local
            // forward component of the direction.
            attacker = swing.Position - render.Position;
            Vector2 localFrom = HitReactionModel.LocalFrom(attacker, render.Yaw);
            strength = HitReactionModel.StrengthObserved(swing.Sprinting, swing.HeavyWeapon,
                ShownUse == UseAction.Block, localFrom.y);
            return true;
        }

        private ItemDefinition HeldDef() {
            // Held id 0 means an empty hand, so it returns null without a catalog lookup.
            if (m_Inventory == null || m_Inventory.Catalog == null
                || m_Inventory.ClientHeldItemId == 0) return null;
            return m_Inventory.Catalog.Get(m_Inventory.ClientHeldItemId);
        }

        /// <summary>
        /// Called on other drivers, so it reads their inventories.
        /// </summary>
        private bool HoldsHeavyMelee() {
            ItemDefinition held = HeldDef();
            return held != null && held.category == ItemCategory.Weapon
                && HitReactionModel.IsHeavyMelee(in held.weapon);
        }

        private void UpdateKnock(in MotorRenderState render, float now, bool alive) {
            // Fires at most once per rise, never while a hit is pending or while dead, and takes
            // its direction from the last hit blend; the outstanding flag lets TrackLaunch clear
            // it on landing.
            if (!m_KnockFired && !m_HitPending && alive
                && HitReactionModel.IsKnockLaunch(!render.Grounded, now - m_RiseAt,
                    now - m_LastHitAt, now - m_JumpAt)) {
                SetFloat(PlayerAnimatorIds.KnockX, m_LastHitBlend.x);
                SetFloat(PlayerAnimatorIds.KnockZ, m_LastHitBlend.y);
                SetTrigger(PlayerAnimatorIds.Knock);
                m_KnockFired = true;
                m_KnockOutstanding = true;
            }
        }

        private void UpdateHitFromHealth() {
            PlayerVitals vitals = m_Avatar != null ? m_Avatar.Vitals : null;
            // Unspawned vitals drop the baseline, so the first value read after spawning is only
            // recorded.
            if (vitals == null || !vitals.IsSpawned) {
                m_HasHealth = false;
                return;
            }
            float health = vitals.Health.Value;
            // Only drops of at least HitHealthDrop while alive mark a hit; gains and small drops
            // just move the baseline. Example: 80 to 72 marks a hit.
            if (m_HasHealth && m_LastHealth - health >= HitHealthDrop && m_Avatar.IsAlive.Value)
                MarkHit(owner: true);
            m_LastHealth = health;
            m_HasHealth = true;
        }

        private void UpdateHitFromCount(byte hitCount) {
            // Any change of the replicated byte marks one hit, however far it moved.
            if (m_HasHitCount && hitCount != m_LastHitCount
                && m_Avatar != null && m_Avatar.IsAlive.Value)
                MarkHit(owner: false);
            m_LastHitCount = hitCount;
            m_HasHitCount = true;
        }

        private bool IsHidden() {
            if (m_Avatar == null) return false;
            int version = m_Avatar.VisibilityVersion;
            // A version change after the first read resets every baseline, so counters that moved
            // while hidden do not fire on reappearing; the first read only records.
            if (!m_HasVisibilityVersion || version != m_LastVisibilityVersion) {
                if (m_HasVisibilityVersion) ResetBaselines();
                m_LastVisibilityVersion = version;
                m_HasVisibilityVersion = true;
            }
            return m_Avatar.IsRemoteHidden;
        }

        private void UpdateMovementAudio(MotorRenderState render) {
            bool alive = m_Avatar == null || !m_Avatar.IsSpawned || m_Avatar.IsAlive.Value;
            // A grounded edge from false to true while alive plays the land sound; this baseline
            // is separate from the land-impact one.
            if (m_HasGrounded && render.Grounded && !m_WasGrounded
                && alive) {
                PlayMovementSound(GameSound.Land, 0.66f);
            }
            m_WasGrounded = render.Grounded;
            m_HasGrounded = true;
        }

        private void PlayMovementSound(GameSound sound, float volume) {
            // The owner hears a 2D sound; other avatars are heard at the motor's render position,
            // or at the transform if there is no motor.
            if (m_Avatar != null && m_Avatar.IsOwner)
                GameAudio.Play(sound, volume);
            else
                GameAudio.PlayAt(sound, m_Motor != null
                    ? m_Motor.RenderState.Position : transform.position, volume);
        }

        /// <summary>
        /// m_LastSwingAt, m_NextSwingB, m_OwnerUse and the visibility fields are left as they are;
        /// m_KnockFired is set true so no knock is armed until the next rise.
        /// </summary>
        private void ResetBaselines() {
            m_HasJumpCount = false;
            m_HasHealth = false;
            m_HasHitCount = false;
            m_HasPosition = false;
            m_HasGrounded = false;
            m_Footfall = default;
            LastFootfall = Footfall.None;
            LastFootfallFrame = -1;
            m_MoveDirection = Vector2.up;
            m_HasAction = false;
            m_PendingSwings = 0;
            m_HitPending = false;
            m_LastHitAt = float.NegativeInfinity;
            m_LastHitBlend = new Vector2(0f, 0.5f);
            m_SwingSeenAt = float.NegativeInfinity;
            m_WasRising = false;
            m_RiseAt = float.NegativeInfinity;
            m_JumpAt = float.NegativeInfinity;
            m_KnockFired = true;
            m_KnockOutstanding = false;
            m_HasDrawPose = false;
            m_HasLandBaseline = false;
            m_AirMinVertical = 0f;
        }

        private bool CanTrigger() {
            // Used by the public triggers; the IsHidden call can itself reset baselines when the
            // visibility version changed.
            return enabled && animator != null && animator.isActiveAndEnabled
                && EnsureParameters() && !IsHidden();
        }

        private bool EnsureParameters() {
            // Callers check the animator for null first. Parameters are rebuilt only when the
            // controller object changes.
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            if (controller == null || !animator.isInitialized) return false;
            if (controller == m_ParametersOf) return true;

            // A swapped controller invalidates the cached parameter ids.
            m_ParametersOf = controller;
            // DrawPose has to be sent again to a new controller.
            m_HasDrawPose = false;
            m_Parameters.Clear();
            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++) m_Parameters.Add(parameters[i].nameHash);
            return true;
        }

        /// <summary>
        /// Each wrapper skips parameters the controller lacks, so a controller without a given
        /// parameter is simply left alone.
        /// </summary>
        private void SetFloat(int id, float value) {
            if (m_Parameters.Contains(id)) animator.SetFloat(id, value);
        }

        private void SetFloatDamped(int id, float value, float deltaTime) {
            if (m_Parameters.Contains(id))
                animator.SetFloat(id, value, MoveDamping, Mathf.Max(deltaTime, 0.0001f));
        }

        private void SetBool(int id, bool value) {
            if (m_Parameters.Contains(id)) animator.SetBool(id, value);
        }

        private void SetInt(int id, int value) {
            if (m_Parameters.Contains(id)) animator.SetInteger(id, value);
        }

        private void SetTrigger(int id) {
            if (m_Parameters.Contains(id)) animator.SetTrigger(id);
        }

        private void ResetTrigger(int id) {
            if (m_Parameters.Contains(id)) animator.ResetTrigger(id);
        }

        /// <summary>
        /// NaN and either infinity become 0.
        /// </summary>
        private static float Finite(float value) {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
        }
    }
}
