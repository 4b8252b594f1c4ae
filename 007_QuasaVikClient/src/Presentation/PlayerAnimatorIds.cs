/*
 * Maps the names that the avatar's Animator controller is built around to string constants:
 * parameters, states, layers and clips. It also holds fixed float values for the two pose
 * selectors. Only the parameters become integer ids. Each static readonly hash is computed once
 * from its string when the class first initialises, so per-frame calls can pass an int instead of
 * hashing a string again. States, layers and clips stay as plain strings.
 */
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>The contract between the bridge that drives the avatar's <see cref="Animator"/> and the baked controller.
    /// Every id below must match the controller — renaming a parameter severs the join, and the Animator then silently
    /// animates nothing (invalid parameter names are ignored).</summary>
    public static class PlayerAnimatorIds
    {
        /// <summary>Continuous parameters, fed every Animator-bearing frame.</summary>
        public const string SpeedParam = "Speed";
        /// <summary>
        /// Parameter names match exactly and case-sensitively, so a one-letter change here leaves
        /// the parameter unset without any error.
        /// </summary>
        public const string MoveXParam = "MoveX";
        public const string MoveZParam = "MoveZ";
        public const string VerticalSpeedParam = "VerticalSpeed";
        public const string GroundedParam = "Grounded";
        public const string SprintingParam = "Sprinting";
        /// <summary>Planar ground speed as a multiple of the authored walk speed.</summary>
        public const string RunSpeedMultiplierParam = "RunSpeedMultiplier";

        /// <summary>Transient triggers, fired by the <see cref="PlayerAnimationDriver"/> edge detector.</summary>
        public const string JumpTrigger = "Jump";
        /// <summary>
        /// AttackTrigger, AttackState and AttackClip all hold the same text, yet they name three
        /// different things, told apart only by which Animator call receives them.
        /// </summary>
        public const string AttackTrigger = "Attack";
        public const string AttackBTrigger = "AttackB";
        public const string HitTrigger = "Hit";
        public const string UseHeldParam = "UseHeld";
        public const string UseActionParam = "UseAction";
        /// <summary>Direction of the last <see cref="HitTrigger"/>, read by the hit‑reaction layer.</summary>
        public const string HitXParam = "HitX";
        public const string HitZParam = "HitZ";
        public const string KnockTrigger = "Knock";
        public const string KnockXParam = "KnockX";
        public const string KnockZParam = "KnockZ";
        /// <summary>
        /// SwingPose and DrawPose take the float values SwingSlash through DrawCrossbow declared
        /// further down.
        /// </summary>
        public const string SwingPoseParam = "SwingPose";
        public const string DrawPoseParam = "DrawPose";
        public const string LandImpactParam = "LandImpact";

        /// <summary>Base-layer (locomotion) states.</summary>
        public const string IdleState = "Idle";
        public const string RunState = "Run";
        /// <summary>
        /// Shares the text "Jump" with JumpTrigger and JumpClip, but the state is still a separate
        /// thing from the trigger.
        /// </summary>
        public const string JumpState = "Jump";
        public const string FallState = "Fall";
        public const string LocomotionState = "Locomotion";
        public const string LandState = "Land";
        public const string KnockState = "Knock";
        /// <summary>The lower‑body gait layer.</summary>
        public const string GaitTorsoLayer = "GaitTorso";

        /// <summary>UpperBody-layer states.</summary>
        public const string UpperBodyLayer = "UpperBody";
        /// <summary>
        /// No hash is computed below for any state or layer name; only parameters get one.
        /// </summary>
        public const string EmptyState = "Empty";
        public const string AttackState = "Attack";
        public const string AttackBState = "AttackB";
        public const string HitState = "Hit";
        public const string DrawState = "Draw";
        public const string BlockState = "Block";
        public const string EatState = "Eat";

        public const string HitReactionLayer = "HitReaction";

        /// <summary>Clip names.</summary>
        public const string IdleClip = "Idle";
        /// <summary>
        /// IdleClip and IdleState share "Idle", while StandClip has no state of the same name here.
        /// </summary>
        public const string StandClip = "Stand";
        public const string SlowWalkClip = "SlowWalk";
        public const string WalkClip = "Walk";
        public const string RunClip = "Run";

        /// <summary>Per-direction walk legs.</summary>
        public const string WalkBackClip = "WalkBack";
        public const string WalkLeftClip = "WalkLeft";
        public const string WalkRightClip = "WalkRight";
        /// <summary>The authored moves.</summary>
        public const string JumpClip = "Jump";
        /// <summary>
        /// No state named AirRise is declared; this is a clip name only.
        /// </summary>
        public const string AirRiseClip = "AirRise";
        public const string FallClip = "Fall";
        public const string LandClip = "Land";
        public const string AttackClip = "Attack";
        public const string AttackBClip = "AttackB";
        public const string HitClip = "Hit";
        public const string BowDrawClip = "BowDraw";
        public const string BlockClip = "Block";
        public const string EatClip = "Eat";
        public const string JabClip = "Jab";
        public const string JabLeftClip = "JabLeft";
        public const string ThrowHoldClip = "ThrowHold";
        public const string CrossbowHoldClip = "CrossbowHold";
        public const string LandSoftClip = "LandSoft";
        /// <summary>
        /// A prefix rather than a full clip name: it is the GaitTorsoLayer text plus an underscore,
        /// and full names come from appending to it.
        /// </summary>
        public const string GaitTorsoClipPrefix = "GaitTorso_";
        /// <summary>Per-direction clips for the hit‑reaction layer, light and heavy.</summary>
        public const string HitLightClip = "HitLight";
        public const string HitBackClip = "HitBack";
        public const string HitLeftClip = "HitLeft";
        public const string HitRightClip = "HitRight";
        public const string HitHeavyFrontClip = "HitHeavyFront";
        public const string HitHeavyBackClip = "HitHeavyBack";
        public const string HitHeavyLeftClip = "HitHeavyLeft";
        public const string HitHeavyRightClip = "HitHeavyRight";

        /// <summary>Per‑direction clips for the knocked‑down state.</summary>
        public const string KnockUpClip = "KnockUp";
        /// <summary>
        /// The knock set has a KnockUp clip beside its four directional clips, which the hit sets
        /// do not.
        /// </summary>
        public const string KnockFrontClip = "KnockFront";
        public const string KnockBackClip = "KnockBack";
        public const string KnockLeftClip = "KnockLeft";
        public const string KnockRightClip = "KnockRight";

        /// <summary>The fraction of <c>Stand</c> at which a slow walk is played.</summary>
        public const float SlowWalkFraction = 0.4f;
        /// <summary>The <c>SwingPose</c> / <c>DrawPose</c> discriminants — which move the blend tree holds.</summary>
        public const float SwingSlash = 0f;
        public const float SwingJab = 1f;
        public const float SwingJabLeft = 2f;
        /// <summary>
        /// The draw scale restarts at 0f, the same value as SwingSlash; DrawPose and SwingPose are
        /// different parameters, so equal numbers do not clash.
        /// </summary>
        public const float DrawBow = 0f;
        public const float DrawThrow = 1f;
        public const float DrawCrossbow = 2f;

        /// <summary>Hashed once — these are read every frame.</summary>
        public static readonly int Speed = Animator.StringToHash(SpeedParam);
        /// <summary>
        /// Each hash comes from the string constant of the matching name above, so renaming a
        /// string also changes its hash and the two cannot drift apart.
        /// </summary>
        public static readonly int MoveX = Animator.StringToHash(MoveXParam);
        public static readonly int MoveZ = Animator.StringToHash(MoveZParam);
        public static readonly int VerticalSpeed = Animator.StringToHash(VerticalSpeedParam);
        public static readonly int Grounded = Animator.StringToHash(GroundedParam);
        public static readonly int Sprinting = Animator.StringToHash(SprintingParam);
        public static readonly int RunSpeedMultiplier = Animator.StringToHash(RunSpeedMultiplierParam);
        /// <summary>
        /// Hashes JumpTrigger, not JumpState, but both strings are "Jump", so the two would hash to
        /// the same int.
        /// </summary>
        public static readonly int Jump = Animator.StringToHash(JumpTrigger);
        public static readonly int Attack = Animator.StringToHash(AttackTrigger);
        public static readonly int AttackB = Animator.StringToHash(AttackBTrigger);
        public static readonly int Hit = Animator.StringToHash(HitTrigger);
        public static readonly int UseHeld = Animator.StringToHash(UseHeldParam);
        public static readonly int UseAction = Animator.StringToHash(UseActionParam);
        /// <summary>
        /// HitX and HitZ hold the direction of the last hit, apart from KnockX and KnockZ, which go
        /// with the Knock trigger.
        /// </summary>
        public static readonly int HitX = Animator.StringToHash(HitXParam);
        public static readonly int HitZ = Animator.StringToHash(HitZParam);
        public static readonly int Knock = Animator.StringToHash(KnockTrigger);
        public static readonly int KnockX = Animator.StringToHash(KnockXParam);
        public static readonly int KnockZ = Animator.StringToHash(KnockZParam);
        public static readonly int SwingPose = Animator.StringToHash(SwingPoseParam);
        public static readonly int DrawPose = Animator.StringToHash(DrawPoseParam);
        /// <summary>
        /// LandImpact is the last of the parameter hashes; every parameter string declared above
        /// has a matching hash in this block, in the same order.
        /// </summary>
        public static readonly int LandImpact = Animator.StringToHash(LandImpactParam);
    }
}
