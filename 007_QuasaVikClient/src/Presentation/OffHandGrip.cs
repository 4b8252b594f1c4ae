using System;
using QuasaVik.Core.Combat;
using UnityEngine;


#nullable enable

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Fore-grip for the left hand while a bow is drawn: a late two-bone IK pass reaches the
    /// left arm towards a fixed point on the item held in the right-hand socket
    /// (<see cref="ForeGripLocal"/>). The pass is weighted by the animator's upper-body layer
    /// weight, so it eases in and out with the Draw state, and bails without writing anything
    /// when the target is too far from the hand's current pose.
    ///
    /// When a visibility renderer is set, the pass is skipped while it is not rendered.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(50)]
    public sealed class OffHandGrip : MonoBehaviour
    {
        /// <summary>A target more than this many metres from the hand's current position is
        /// not reached for.</summary>
        public const float MaxCorrection = 0.2f;

        /// <summary>Grip point in the right-hand socket's local space.</summary>
        public static readonly Vector3 ForeGripLocal = new Vector3(0f, 0.26f, 0.02f);

        private static readonly int s_UpperBodyLayerHash = Animator.StringToHash("UpperBody");
        private static readonly int s_DrawStateHash = Animator.StringToHash("Draw");

        [SerializeField]
        [Tooltip("Left upper arm bone.")]
        private Transform upper = null!;

        [SerializeField]
        [Tooltip("Left forearm bone.")]
        private Transform lower = null!;

        [SerializeField]
        [Tooltip("Left hand bone (the chain's end).")]
        private Transform hand = null!;

        [SerializeField]
        [Tooltip("The right-hand socket whose held item is gripped.")]
        private HeldItemSocket rightSocket = null!;

        [SerializeField]
        [Tooltip("Renderer whose visibility gates the pass (optional).")]
        private Renderer? visibility;

        private PlayerAnimationDriver? m_Driver;
        private bool m_DriverSearched;
        private RuntimeAnimatorController? m_LayersOf;
        private int m_UpperBodyLayer = -1;
        /// <summary>
        /// Stays true after aiming ends, so the grip keeps following while the Draw state winds out
        /// on the upper-body layer.
        /// </summary>
        private bool m_FollowingLoad;

        /// <summary>Wires the arm bones, the right-hand socket and the optional renderer
        /// whose visibility gates the pass.</summary>
        public void Configure(
            Transform upperArm,
            Transform lowerArm,
            Transform handBone,
            HeldItemSocket right,
            Renderer? visibilityRenderer)
        {
            upper = upperArm;
            lower = lowerArm;
            hand = handBone;
            rightSocket = right;
            visibility = visibilityRenderer;
        }

        /// <summary>Wired left upper arm bone.</summary>
        public Transform? Upper => upper;
        /// <summary>Wired left forearm bone.</summary>
        public Transform? Lower => lower;
        /// <summary>Wired left hand bone.</summary>
        public Transform? Hand => hand;
        /// <summary>Wired right-hand socket.</summary>
        public HeldItemSocket? RightSocket => rightSocket;
        /// <summary>Wired visibility renderer.</summary>
        public Renderer? Visibility => visibility;

        private void Awake()
        {
            // Instances that do not present never run the IK pass.
            if (!ClientContext.ShouldPresent)
            {
                enabled = false;
            }
        }

        private void LateUpdate()
        {
            // Skip while the body is not rendered.
            if (visibility != null && !visibility.isVisible)
            {
                return;
            }
            Apply(Weight());
        }

        private float Weight()
        {
            if (rightSocket == null || rightSocket.Current == null)
            {
                // With nothing in the socket the follow state is cleared, so a later item starts
                // from not-following.
                m_FollowingLoad = false;
                return 0f;
            }
            // GetComponentInParent runs only once; a driver added later is not picked up.
            if (!m_DriverSearched)
            {
                m_DriverSearched = true;
                m_Driver = GetComponentInParent<PlayerAnimationDriver>();
            }
            if (m_Driver == null)
            {
                return 0f;
            }
            var drawing = m_Driver.ShownUse == UseAction.Draw;
            if (drawing)
            {
                m_FollowingLoad = true; // keep following while the Draw state winds out
            }
            else if (!m_FollowingLoad)
            {
                return 0f;
            }
            var animator = m_Driver.Animator;
            if (animator == null || !animator.isInitialized || animator.runtimeAnimatorController == null)
            {
                m_FollowingLoad = false;
                return 0f;
            }
            // The layer index is cached per controller and looked up again when the controller is
            // swapped.
            if (m_LayersOf != animator.runtimeAnimatorController)
            {
                m_LayersOf = animator.runtimeAnimatorController;
                m_UpperBodyLayer = LayerIndex(animator, s_UpperBodyLayerHash);
            }
            var layerWeight = m_UpperBodyLayer >= 0 ? animator.GetLayerWeight(m_UpperBodyLayer) : 0f;
            // Not aiming: keep following only while the upper-body layer still has weight and is
            // still in the Draw state.
            if (!drawing && (!(layerWeight > 0f)
                || animator.GetCurrentAnimatorStateInfo(m_UpperBodyLayer).shortNameHash != s_DrawStateHash))
            {
                // No longer aiming and out of the Draw state: stop following.
                m_FollowingLoad = false;
                return 0f;
            }
            // While aiming, the raw layer weight is returned, even zero, which makes Apply skip
            // this frame.
            return layerWeight;
        }

        /// <summary>Drives one pass towards the grip point with the given weight; does nothing
        /// on a non-positive weight, a missing reference or an out-of-range target.</summary>
        /// <returns>Metres the left hand moved — 0 on every bail.</returns>
        public float Apply(float weight)
        {
            if (!(weight > 0f) || upper == null || lower == null || hand == null || rightSocket == null)
            {
                return 0f;
            }
            var restHand = hand.position;
            var target = rightSocket.transform.TransformPoint(ForeGripLocal);
            var correction = (target - restHand).magnitude;
            // The negated compare also rejects NaN; targets within a micrometre are already
            // reached.
            if (!(correction <= MaxCorrection) || correction < 1e-6f)
            {
                return 0f;
            }
            // Weight is clamped to 1 so a layer weight above one cannot overshoot the grip point.
            var goal = Vector3.Lerp(restHand, target, Mathf.Min(weight, 1f));
            // Fallback bend direction: behind the body.
            if (!Reach(upper, lower, hand, goal, -transform.forward))
            {
                return 0f;
            }
            return (hand.position - restHand).magnitude;
        }

        // ----- analytic two-bone IK -----

        private static bool Reach(
            Transform upperBone, Transform lowerBone, Transform end, Vector3 target, Vector3 fallbackSide)
        {
            var o = upperBone.position;
            var k = lowerBone.position;
            var eWorld = end.position;
            var toTarget = target - o;
            if (toTarget.sqrMagnitude < 1e-8f)
            {
                return false;
            }
            var endRotation = end.rotation;

            var l1 = (k - o).magnitude;
            var l2 = (eWorld - k).magnitude;
            // Distance is clamped just inside the triangle limits, so the arm never fully
            // straightens or folds and h stays real.
            var dist = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(l1 - l2) + 0.0001f, l1 + l2 - 0.0001f);
            var forward = toTarget.normalized;
            var pole = k - o;
            // Pole starts as the current elbow offset minus its component along the target line,
            // keeping the present bend plane.
            pole -= Vector3.Dot(pole, forward) * forward;
            if (pole.sqrMagnitude < 1e-8f)
            {
                // An arm straight towards the target has no bend plane; the side vector gives one,
                // then world right as last resort.
                pole = fallbackSide - Vector3.Dot(fallbackSide, forward) * forward;
                if (pole.sqrMagnitude < 1e-8f)
                {
                    pole = Vector3.Cross(forward, Vector3.right);
                }
            }
            pole.Normalize();
            // Law of cosines: a is the distance along the target line to the elbow's foot, h the
            // elbow's offset from it. With l1 = l2 = 0.3 and dist = 0.4: a = 0.2, h ≈ 0.224.
            var a = (l1 * l1 - l2 * l2 + dist * dist) / (2f * dist);
            var h = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - a * a));
            var desiredKnee = o + forward * a + pole * h;
            var desiredEnd = o + forward * dist;

            // Upper bone turns first; the forearm's new world positions are then read back before
            // its own rotation.
            upperBone.rotation = Quaternion.FromToRotation(k - o, desiredKnee - o) * upperBone.rotation;
            var currentEnd = end.position;
            var currentKnee = lowerBone.position;
            lowerBone.rotation = Quaternion.FromToRotation(currentEnd - currentKnee, desiredEnd - currentKnee)
                * lowerBone.rotation;
            // The hand's world rotation from before the pass is restored so only its position
            // follows the arm.
            end.rotation = endRotation;
            return true;
        }

        private static int LayerIndex(Animator animator, int nameHash)
        {
            for (var i = 0; i < animator.layerCount; i++)
            {
                if (Animator.StringToHash(animator.GetLayerName(i)) == nameHash)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
