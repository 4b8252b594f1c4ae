using System.Collections.Generic;
using UnityEngine;

namespace QuasaVik.Gameplay.Match
{
    /// Scene-placed anchors the server uses to position a match: the spawn spot of every player
    /// (or of every team, when the layout distinguishes them) and a focus point for the drop when
    /// the layout has nothing better. One per gameplay scene; place it at the arena centre, like
    /// the loot controller.
    public abstract class MatchLayout : MonoBehaviour
    {
        /// The player avatars fall below the arena floor and are reset onto the spawn; loot and
        /// bots use the same kill height.
        public float killHeight = -20f;

        public abstract Vector3 FocusPoint { get; }
        /// <summary>
        /// Layouts without a separate finale point fall back to the focus point.
        /// </summary>
        public virtual Vector3 FinalePoint => FocusPoint;

        /// Pose (position + yaw) of every player slot, in a deterministic order: the layout owns
        /// which player gets which slot (teams sit together).
        public abstract Pose[] GetStartPoses();

        /// The arena's map footprint: a circle (center + radius) used to draw a move-timeout danger
        /// zone on the HUD map. Returns false when the layout cannot state one (then no zone is drawn).
        public virtual bool TryGetMapFrame(out Vector3 center, out float radius)
        {
            // The outs are zeroed even on failure, so callers that ignore the result read a
            // neutral frame.
            center = Vector3.zero;
            radius = 0f;
            return false;
        }

        /// The landmark markers the HUD map draws for this arena, into <paramref name="into"/>
        /// (cleared first); returns how many were produced. Layouts with no markers leave the
        /// list empty, so the map simply draws none.
        public virtual int GetMapLandmarks(List<MapLandmark> into)
        {
            // Clears only when a list is given; a null list just yields zero landmarks.
            into?.Clear();
            return 0;
        }
    }
}
