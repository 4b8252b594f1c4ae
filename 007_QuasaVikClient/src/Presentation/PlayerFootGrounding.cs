using System;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>Lifts each foot whose lowest sole point sits below the ground plane after the skeleton has been posed,
    /// by rotating the thigh and shin so the ankle rises by that distance while the foot keeps its world rotation.
    /// Runs in <c>LateUpdate</c>, after the Animator has written the pose.</summary>
    [DisallowMultipleComponent]
    public sealed class PlayerFootGrounding : MonoBehaviour
    {
        /// <summary>One leg's three bones plus the sole's landmarks in the foot's own frame.</summary>
        [Serializable]
        public sealed class Leg
        {
            public Transform upper;
            public Transform lower;
            public Transform foot;
            /// <summary>
            /// Sole points are offsets in the foot's local frame from the foot bone's origin, which
            /// is treated as the ankle.
            /// </summary>
            public Vector3[] sole = new Vector3[0];
        }

        [SerializeField]
        [Tooltip("Ground frame: the model root (y = 0 is the ground the clips stand on).")]
        private Transform root;
        [SerializeField]
        private Leg left = new Leg();
        [SerializeField]
        private Leg right = new Leg();

        [SerializeField]
        [Tooltip("Renderer whose visibility gates the pass (optional).")]
        private Renderer visibility;

        /// <summary>
        /// Replaces the serialized setup in one call, for building the component from code.
        /// </summary>
        public void Configure(Transform groundRoot, Leg leftLeg, Leg rightLeg, Renderer visibilityRenderer)
        {
            root = groundRoot;
            left = leftLeg;
            right = rightLeg;
            visibility = visibilityRenderer;
        }

        public Transform Root { get { return root; } }
        public Leg Left { get { return left; } }
        public Leg Right { get { return right; } }

        /// <summary>Whether the limb bones are a pose the renderer will use: true when there is no gating renderer or
        /// it is visible.</summary>
        public bool BonesCurrent { get { return visibility == null || visibility.isVisible; } }

        private void Awake()
        {
            // On a client that does not present, the component switches itself off, so LateUpdate
            // never poses the bones.
            if (!ClientContext.ShouldPresent) enabled = false;
        }

        private void LateUpdate()
        {
            // An off-screen renderer may leave its bones unupdated, so the pass is skipped rather
            // than solving against a stale pose.
            if (visibility != null && !visibility.isVisible) return;
            Apply();
        }

        /// <summary>Grounds both feet; returns the larger distance a foot was lifted.</summary>
        public float Apply()
        {
            if (root == null) return 0f;
            // Each leg is solved on its own; the returned value is the larger lift of the two, and
            // 0 when neither foot is below ground.
            return Mathf.Max(Ground(root, left), Ground(root, right));
        }

        /// <summary>The lowest sole point of a leg at the current pose, in the ground frame.  Negative below ground,
        /// <see cref="float.MaxValue"/> when nothing can be measured.</summary>
        public static float LowestSole(Transform ground, Leg leg)
        {
            if (leg == null || leg.foot == null || leg.sole == null || leg.sole.Length == 0) return float.MaxValue;
            Vector3 ankle = leg.foot.position;
            Quaternion footRotation = leg.foot.rotation;
            float lowest = float.MaxValue;
            for (int i = 0; i < leg.sole.Length; i++)
            {
                // Height is read in the root's frame, so y = 0 is the clips' ground even when the
                // model root is moved or tilted.
                float level = ground.InverseTransformPoint(ankle + footRotation * leg.sole[i]).y;
                if (level < lowest) lowest = level;
            }
            return lowest;
        }

        /// <summary>Works out how far the lowest sole point sits below the ground, then solves the thigh and shin as a
        /// two-bone chain so the ankle rises by that distance along the ground's up axis, keeping the knee on its original
        /// bend side.  The foot's world rotation is restored afterwards.
        /// Returns that distance (ground frame), or 0 when the leg's foot is not below ground.</summary>
        public static float Ground(Transform ground, Leg leg)
        {
            if (leg == null || leg.upper == null || leg.lower == null || leg.foot == null) return 0f;
            float lowest = LowestSole(ground, leg);
            // Only feet below the plane are lifted; feet above it are never pulled down. MaxValue
            // means nothing could be measured.
            if (lowest >= 0f || float.IsInfinity(lowest)) return 0f;
            float inset = -lowest;

            Quaternion footRotation = leg.foot.rotation;
            Vector3 originalHip = leg.upper.position;
            Vector3 originalKnee = leg.lower.position;
            Vector3 originalAnkle = leg.foot.position;

            // Inset is measured in the root's local units; multiplying by lossyScale.y turns it
            // into world distance. For example, a 0.02 inset on a root scaled 1.5 lifts the ankle
            // 0.03.
            Vector3 towardAnkle = originalAnkle + ground.up * (inset * ground.lossyScale.y);
            float thighLength = (originalKnee - originalHip).magnitude;
            float shankLength = (originalAnkle - originalKnee).magnitude;

            // Reach is clamped a hair inside the reachable range so the hip solve keeps a valid, finite triangle.
            Vector3 hipToTarget = towardAnkle - originalHip;
            // For example, with thigh 0.45 and shin 0.42, reach stays between 0.0301 and 0.8699.
            float reach = Mathf.Clamp(hipToTarget.magnitude, Mathf.Abs(thighLength - shankLength) + 0.0001f,
                thighLength + shankLength - 0.0001f);
            Vector3 axis = hipToTarget.normalized;
            Vector3 bend = originalKnee - originalHip;
            // Removes the part of the old knee offset that lies along the hip-to-ankle axis,
            // leaving the direction the knee bends toward.
            bend -= Vector3.Dot(bend, axis) * axis;
            if (bend.sqrMagnitude < 1e-8f)
            {
                // A leg held straight has no bend side, so the ground's forward direction is used
                // and the knee bends forward.
                bend = ground.forward - Vector3.Dot(ground.forward, axis) * axis;
            }
            bend.Normalize();

            // Law of cosines: how far along the axis the knee lies. For example, thigh 0.45, shin
            // 0.42 and reach 0.8 give along ≈ 0.416 and across ≈ 0.171.
            float along = (thighLength * thighLength - shankLength * shankLength + reach * reach) / (2f * reach);
            float across = Mathf.Sqrt(Mathf.Max(0f, thighLength * thighLength - along * along));
            Vector3 newKnee = originalHip + axis * along + bend * across;
            Vector3 newAnkle = originalHip + axis * reach;

            leg.upper.rotation = Quaternion.FromToRotation(originalKnee - originalHip, newKnee - originalHip) * leg.upper.rotation;

            // Read again after rotating the thigh, because that rotation has moved both the knee
            // and the ankle.
            Vector3 currentAnkle = leg.foot.position;
            Vector3 currentKnee = leg.lower.position;
            leg.lower.rotation = Quaternion.FromToRotation(currentAnkle - currentKnee, newAnkle - currentKnee) * leg.lower.rotation;
            // The foot keeps its animated world rotation; without this it would tilt with the
            // shin.
            leg.foot.rotation = footRotation;

            return inset;
        }
    }
}
