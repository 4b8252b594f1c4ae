/*
 * Implements the motor collision interface on top of a Unity CharacterController. Place moves the
 * transform and syncs physics. Move puts the controller at a given start position, runs
 * CharacterController.Move and translates its collision flags. ProbeGround sphere-casts downward
 * from above the capsule base to find the nearest collider that is not a character controller,
 * using the capsule radius and skin width of the current MotorSettings.
 */
using QuasaVik.Core.Config;
using QuasaVik.Core.Movement;
using UnityEngine;

namespace QuasaVik.Gameplay.Player
{
    internal sealed class CharacterControllerMotorWorld : IMotorCollisionWorld
    {
        /// <summary>
        /// Size of the preallocated hit buffer for SphereCastNonAlloc; hits beyond eight are not
        /// reported.
        /// </summary>
        const int MaxHits = 8;
        const float ProbeRadiusFactor = 0.95f;

        readonly CharacterController m_Controller;
        readonly Transform m_Transform;
        MotorSettings m_Settings;
        readonly RaycastHit[] m_Hits = new RaycastHit[MaxHits];

        public CharacterControllerMotorWorld(CharacterController controller, MotorSettings settings)
        {
            m_Controller = controller;
            m_Transform = controller.transform;
            m_Settings = settings;
        }

        public void SetSettings(MotorSettings settings)
        {
            m_Settings = settings;
        }

        public void Place(Vector3 position)
        {
            Vector3 now = m_Transform.position;
            // An exact comparison skips the transform write and the physics sync when the position
            // has not changed.
            if (now.x == position.x && now.y == position.y && now.z == position.z)
            {
                return;
            }
            m_Transform.position = position;
            // SyncTransforms pushes the new transform into the physics scene, so the Move or cast
            // that follows sees it.
            Physics.SyncTransforms();
        }

        public MotorMoveResult Move(Vector3 position, Vector3 displacement)
        {
            // A missing, disabled or inactive controller cannot move, so the start position comes
            // back unchanged with no flags.
            if (m_Controller == null || !m_Controller.enabled || !m_Controller.gameObject.activeInHierarchy)
            {
                return new MotorMoveResult(position, MotorCollisionFlags.None);
            }
            Place(position);
            CollisionFlags flags = m_Controller.Move(displacement);
            return new MotorMoveResult(m_Transform.position, MapFlags(flags));
        }

        public bool ProbeGround(Vector3 position, float maxDistance, out MotorGroundHit hit)
        {
            hit = default(MotorGroundHit);
            // Writing !(maxDistance >= 0f) also rejects NaN.
            if (m_Controller == null || m_Settings == null || !(maxDistance >= 0f))
            {
                return false;
            }
            float radius = m_Settings.capsuleRadius;
            float skin = m_Settings.skinWidth;
            float probeRadius = radius * ProbeRadiusFactor;
            // Worked numbers: radius 0.5 and skin 0.08 give probeRadius 0.475, an origin 0.58
            // above position, embed 0.105 and a cast length of maxDistance + 0.185.
            float offsetHeight = radius + skin;
            float embed = offsetHeight - probeRadius;
            Vector3 origin = position + Vector3.up * offsetHeight;
            float distance = maxDistance + embed + skin;

            int count = Physics.SphereCastNonAlloc(origin, probeRadius, Vector3.down, m_Hits, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // The nearest hit that is not a character controller wins.
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = m_Hits[i];
                Collider collider = candidate.collider;
                if (collider == null || collider is CharacterController)
                {
                    continue;
                }
                if (candidate.distance <= 0f && candidate.point == Vector3.zero)
                {
                    continue; // overlap result, not a cast / ground hit
                }
                if (candidate.distance < bestDistance)
                {
                    bestDistance = candidate.distance;
                    best = i;
                }
            }
            if (best < 0)
            {
                return false;
            }
            RaycastHit winner = m_Hits[best];
            // Subtracting embed and skin turns the cast distance back into the gap below position,
            // clamped at zero; with the numbers above, a cast distance of 0.285 reports 0.1.
            hit.Distance = Mathf.Max(0f, winner.distance - embed - skin);
            hit.Normal = winner.normal;
            hit.Point = winner.point;
            // A hit beyond maxDistance after that correction returns false even though hit has
            // been filled in.
            return hit.Distance <= maxDistance;
        }

        /// <summary>
        /// Only Sides, Above and Below are translated, and any other bits are dropped.
        /// </summary>
        static MotorCollisionFlags MapFlags(CollisionFlags flags)
        {
            MotorCollisionFlags mapped = MotorCollisionFlags.None;
            if ((flags & CollisionFlags.Sides) != 0)
            {
                mapped |= MotorCollisionFlags.Sides;
            }
            if ((flags & CollisionFlags.Above) != 0)
            {
                mapped |= MotorCollisionFlags.Above;
            }
            if ((flags & CollisionFlags.Below) != 0)
            {
                mapped |= MotorCollisionFlags.Below;
            }
            return mapped;
        }
    }
}
