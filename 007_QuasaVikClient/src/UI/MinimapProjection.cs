using UnityEngine;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Minimap math as plain static functions, free of scene objects so the whole of it is
    /// unit-testable in edit mode. The <see cref="HudMinimap"/>
    /// only feeds it numbers and applies its results.
    /// </summary>
    public static class MinimapProjection
    {
        /// <summary>
        /// The level/hub frame spans the walkable layout: its radius is the layout radius times
        /// this margin, leaving an empty band inside the rim.
        /// </summary>
        public const float LayoutFrameMargin = 1.1f;

        /// <summary>
        /// Zone frame: its radius is the zone radius (at least <see cref="MinZoneFrameRadius"/>)
        /// times this margin, the empty band between the rim and the boundary.
        /// </summary>
        public const float ZoneFrameMargin = 1.2f;

        /// <summary>Floor on the arena radius used for framing; see <see cref="ChooseFrame"/>.</summary>
        public const float MinZoneFrameRadius = 10f;

        /// <summary>
        /// World position to a point relative to the map centre, scaling only. East is +X on the
        /// map, north (world +Z, the client's yaw-0 forward) is up; the caller rotates the map
        /// background. A degenerate frame maps to the centre.
        /// </summary>
        public static Vector2 WorldToMap(Vector3 world, Vector3 frameCenter, float frameRadius, float mapRadius)
        {
            // The negated comparisons also treat NaN radii as degenerate and return the centre.
            if (!(frameRadius > 0f) || !(mapRadius > 0f)) return Vector2.zero;
            float scale = mapRadius / frameRadius;
            // Z is negated because map Y grows downward; with a frame radius of 20 and map radius
            // of 100, a point 4 units north lands at y = -20.
            return new Vector2((world.x - frameCenter.x) * scale, -(world.z - frameCenter.z) * scale);
        }

        /// <summary>Clamps a map-relative point onto the rim circle. True when it was outside.</summary>
        public static bool ClampToRim(ref Vector2 offset, float rimRadius)
        {
            float radius = Mathf.Max(0f, rimRadius);
            float sq = offset.sqrMagnitude;
            // Squared lengths avoid a square root for points inside; a negative rim radius is
            // treated as 0, pulling every nonzero point to the centre.
            if (sq <= radius * radius) return false;
            offset *= radius / Mathf.Sqrt(sq);
            return true;
        }

        /// <summary>
        /// Geometry of the off-frame arrow: <paramref name="tip"/> sits
        /// on the rim (less <paramref name="inset"/>) along the zone direction and
        /// <paramref name="back"/> a length behind it, so a caller that rotates the arrow by
        /// atan2 of (tip - back) gets it pointing towards the rim. False inside the rim, where
        /// the in-frame marker is drawn instead.
        /// </summary>
        public static bool TryRimArrow(Vector2 zoneOffset, float mapRadius, float inset,
            float length, out Vector2 tip, out Vector2 back)
        {
            tip = Vector2.zero;
            back = Vector2.zero;
            // Requires the zone strictly outside the rim; a zone on the rim or a zero offset
            // returns false, so normalized never sees a zero vector.
            if (!(mapRadius > 0f) || !(zoneOffset.sqrMagnitude > mapRadius * mapRadius)) return false;
            Vector2 direction = zoneOffset.normalized;
            tip = direction * (mapRadius - inset);
            back = direction * (mapRadius - inset - length);
            return true;
        }

        /// <summary>
        /// Map background rotation for <paramref name="worldYaw"/>: the yaw reduced into
        /// [0, 360). A NaN or infinite yaw is no rotation.
        /// </summary>
        public static float HeadingRotation(float worldYaw)
        {
            return float.IsNaN(worldYaw) || float.IsInfinity(worldYaw) ? 0f : Mathf.Repeat(worldYaw, 360f);
        }

        /// <summary>Navigation distance: horizontal only, so jumps and ledges never count.</summary>
        public static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Frame selection. The level/hub frame is the base; an active
        /// zone outside it frames the zone; while the player has walked clear of that zone back
        /// into the layout the frame returns to the layout — the frame follows the player.
        /// </summary>
        public static MinimapFrameKind ChooseFrame(bool hasLayout, Vector3 layoutCenter,
            float layoutRadius, bool hasZone, Vector3 zoneCenter, float zoneRadius,
            bool hasSubject, Vector3 subject, out Vector3 frameCenter, out float frameRadius)
        {
            hasLayout = hasLayout && layoutRadius > 0f;
            // A zero zone radius stays valid (a point zone), while a negative or infinite one
            // disables the zone frame.
            hasZone = hasZone && zoneRadius >= 0f && !float.IsInfinity(zoneRadius);
            float layout = layoutRadius * LayoutFrameMargin;
            // Small zones are framed as if radius 10: a radius 4 zone gets a frame of 10 × 1.2 =
            // 12.
            float zone = Mathf.Max(zoneRadius, MinZoneFrameRadius) * ZoneFrameMargin;

            // The zone lies wholly inside the layout frame: the layout frame already shows it.
            bool zoneInsideLayout = hasLayout && HorizontalDistance(zoneCenter, layoutCenter) + zoneRadius <= layout;
            // Walked clear of the zone back into the layout: follow the player.
            bool followPlayer = hasLayout && hasSubject
                && HorizontalDistance(subject, zoneCenter) > zone
                && HorizontalDistance(subject, layoutCenter) <= layout;

            // The zone frame is used only when it is active, not already inside the layout frame,
            // and the player is not back in the layout away from it.
            if (hasZone && !zoneInsideLayout && !followPlayer)
            {
                frameCenter = zoneCenter;
                frameRadius = zone;
                return MinimapFrameKind.Zone;
            }
            if (hasLayout)
            {
                frameCenter = layoutCenter;
                frameRadius = layout;
                return MinimapFrameKind.Layout;
            }

            frameCenter = Vector3.zero;
            frameRadius = 0f;
            return MinimapFrameKind.None;
        }
    }
}
