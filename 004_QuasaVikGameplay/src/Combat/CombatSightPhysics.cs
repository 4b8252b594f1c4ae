using QuasaVik.Core.Combat;
using QuasaVik.Gameplay.Gathering;
using QuasaVik.Gameplay.Loot;
using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// The Unity adapter between the pure Core sight queries and the physics
    /// scene (raycasts against every layer but Ignore Raycast). It supplies raw
    /// hits; MeleeSightline decides, so editor and tests keep one rule.
    /// </summary>
    public sealed class CombatSightPhysics : ICombatWorld, ISightWorld
    {
        /// <summary>
        /// One shared hit buffer; callers stay on the main thread, and hits beyond 16 are dropped
        /// by RaycastNonAlloc.
        /// </summary>
        private static readonly RaycastHit[] s_Hits = new RaycastHit[16];

        public static readonly CombatSightPhysics Instance = new CombatSightPhysics();

        /// <summary>How far short of the target the eye ray ends, so the
        /// victim's own collider or a flush backdrop does not occlude the
        /// target.</summary>
        public const float EndTolerance = 0.05f;
        public Collider LastOccluder { get; private set; }

        public bool TryGetOccluder(Vector3 from, Vector3 to, out float distance, out bool permanent)
        {
            distance = 0f;
            permanent = false;
            var delta = to - from;
            float length = delta.magnitude;
            // NaN or a ray no longer than the tolerance has nothing to test, so it reports no
            // occluder.
            if (float.IsNaN(length) || length <= EndTolerance) return false;
            // Layer mask -5 is every layer except layer 2 (Ignore Raycast), and trigger colliders
            // are ignored.
            int count = Physics.RaycastNonAlloc(from, delta / length, s_Hits, length, -5,
                QueryTriggerInteraction.Ignore);
            // Starting the nearest distance at length - EndTolerance discards hits in the last 5
            // cm; the loop keeps the closest hit because results are unsorted.
            float nearest = length - EndTolerance;
            Collider occluder = null;
            for (var i = 0; i < count; i++)
            {
                var hit = s_Hits[i];
                if (hit.distance >= nearest || IsTransparent(hit.collider)) continue;
                nearest = hit.distance;
                occluder = hit.collider;
            }
            if (occluder == null) return false;
            distance = nearest;
            var body = occluder.attachedRigidbody;
            // An occluder counts as permanent only when it is static or kinematic and not a
            // gatherable node that is showing again.
            permanent = (body == null || body.isKinematic) && !IsShowingAgain(occluder);
            // LastOccluder changes only when an occluder is found, so after a clear ray it still
            // holds the earlier one.
            LastOccluder = occluder;
            return true;
        }

        private static bool IsShowingAgain(Collider collider)
        {
            var node = collider.GetComponentInParent<GatherableNode>();
            return node != null && node.IsShowingAgain;
        }

        /// <summary>Whether the line from <paramref name="eye"/> to the victim's
        /// measurement point is unobstructed.</summary>
        public static bool CanSee(Vector3 eye, Vector3 attackerFeet, float attackerHeight, Vector3 hitPoint, in CombatCapsule victim)
        {
            // Victim and VictimCurrent get the same capsule, so this query makes no distinction
            // between a rewound pose and the live one.
            var query = new MeleeSightQuery
            {
                Eye = eye,
                AttackerFeet = attackerFeet,
                AttackerHeight = attackerHeight,
                HitPoint = hitPoint,
                Victim = victim,
                VictimCurrent = victim
            };
            return MeleeSightline.Evaluate(ref query, Instance).Verdict == SightVerdict.Visible;
        }

        internal static bool IsTransparent(Collider collider)
        {
            // A missing collider never blocks sight.
            if (collider == null) return true;
            var networkObject = collider.GetComponentInParent<Unity.Netcode.NetworkObject>();
            // Colliders with no NetworkObject parent, such as static scenery, are opaque.
            if (networkObject == null) return false;
            var root = networkObject.gameObject;
            return root.TryGetComponent<PlayerAvatar>(out _)
                || root.TryGetComponent<LootContainer>(out _)
                || root.TryGetComponent<WorldItem>(out _);
        }
    }
}
