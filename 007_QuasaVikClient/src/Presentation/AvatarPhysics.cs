using QuasaVik.Gameplay.Player;
using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>Client-local spatial queries that exclude player avatars.</summary>
    public static class AvatarPhysics
    {
        /// <summary>True when the collider belongs to a player avatar.</summary>
        public static bool IsAvatarCollider(Collider collider)
        {
            return collider != null && collider.GetComponentInParent<PlayerAvatar>() != null;
        }

        /// <summary>Nearest sphere-cast distance on <paramref name="layerMask"/> except
        /// player avatars, capped at <paramref name="maxDistance"/>.</summary>
        public static float SphereCastDistance(
            Vector3 origin,
            float radius,
            Vector3 direction,
            float maxDistance,
            int layerMask,
            RaycastHit[] buffer)
        {
            int count = Physics.SphereCastNonAlloc(
                origin,
                radius,
                direction,
                buffer,
                maxDistance,
                layerMask,
                QueryTriggerInteraction.Ignore);
            // Starting at maxDistance both caps the result and makes it the value returned when
            // nothing is hit.
            float nearest = maxDistance;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = buffer[i];
                // Zero-distance hits, where Unity reports overlap at the origin, are skipped along
                // with avatars.
                if (hit.distance <= 0f || hit.distance >= nearest
                    || IsAvatarCollider(hit.collider))
                {
                    continue;
                }
                nearest = hit.distance;
            }
            return nearest;
        }

        /// <summary>True when the segment from <paramref name="from"/> to
        /// <paramref name="to"/> is blocked by any collider except a player avatar.</summary>
        public static bool IsSegmentBlocked(
            Vector3 from,
            Vector3 to,
            int layerMask,
            RaycastHit[] buffer)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Very short segments skip the cast and count as clear, which also avoids dividing by
            // a near-zero length.
            if (distance < 0.01f)
            {
                return false;
            }
            int count = Physics.RaycastNonAlloc(
                from,
                delta / distance,
                buffer,
                distance,
                layerMask,
                QueryTriggerInteraction.Ignore);
            // Hit order is not sorted, so any non-avatar hit is enough to report the segment as
            // blocked.
            for (int i = 0; i < count; i++)
            {
                if (!IsAvatarCollider(buffer[i].collider))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
