/*
 * Picks which player avatar a spectator camera follows from a list: Refresh keeps the current
 * target while it still qualifies and otherwise searches for a replacement, and Cycle steps
 * forward or backward through the list, wrapping at the ends. Both share the stored target and a
 * remembered list index, so a lost target is replaced by searching from where it last sat. An
 * optional preferred predicate narrows the candidates only when at least one avatar meets it.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Gameplay.Player;

namespace QuasaVik.Client.CameraControl
{
    public sealed class SpectatorTargetSelector
    {
        private PlayerAvatar m_Target;
        /// <summary>
        /// Index the target had in the list given when it was found; it becomes the search start
        /// once the target is no longer in the list.
        /// </summary>
        private int m_LastIndex;

        public PlayerAvatar Target => m_Target;

        public void Reset()
        {
            m_Target = null;
            m_LastIndex = 0;
        }

        public PlayerAvatar Refresh(IReadOnlyList<PlayerAvatar> avatars, PlayerAvatar exclude)
        {
            return Refresh(avatars, exclude, null);
        }

        public PlayerAvatar Refresh(
            IReadOnlyList<PlayerAvatar> avatars,
            PlayerAvatar exclude,
            Func<PlayerAvatar, bool> preferred)
        {
            var filter = ActiveFilter(avatars, exclude, preferred);
            // The check does not require the target to be in avatars, so a still-qualifying target
            // is kept even if the list no longer holds it.
            if (IsCandidate(m_Target, exclude, filter))
            {
                return m_Target;
            }

            // The search starts at the remembered index itself, so an avatar now in the old
            // target's slot is tried first. A null result leaves m_LastIndex unchanged.
            m_Target = FindFrom(avatars, exclude, m_LastIndex, 1, filter);
            RememberIndex(avatars);

            return m_Target;
        }

        public PlayerAvatar Cycle(IReadOnlyList<PlayerAvatar> avatars, PlayerAvatar exclude, int direction)
        {
            return Cycle(avatars, exclude, direction, null);
        }

        public PlayerAvatar Cycle(
            IReadOnlyList<PlayerAvatar> avatars,
            PlayerAvatar exclude,
            int direction,
            Func<PlayerAvatar, bool> preferred)
        {
            if (avatars == null || avatars.Count == 0)
            {
                m_Target = null;
                return null;
            }

            var filter = ActiveFilter(avatars, exclude, preferred);
            var step = direction >= 0 ? 1 : -1;
            var currentIndex = IndexOf(avatars, m_Target);
            // Example: target at index 2 of 4 with direction -1 gives start 1, then the search
            // visits 1, 0, 3, 2.
            var startIndex = currentIndex >= 0 ? currentIndex + step : m_LastIndex;
            var next = FindFrom(avatars, exclude, startIndex, step, filter);
            // If nothing qualifies, the previous target is returned unchanged.
            if (next != null)
            {
                m_Target = next;
                RememberIndex(avatars);
            }

            return m_Target;
        }

        private void RememberIndex(IReadOnlyList<PlayerAvatar> avatars)
        {
            var index = IndexOf(avatars, m_Target);
            if (index >= 0)
            {
                m_LastIndex = index;
            }
        }

        private static Func<PlayerAvatar, bool> ActiveFilter(
            IReadOnlyList<PlayerAvatar> avatars,
            PlayerAvatar exclude,
            Func<PlayerAvatar, bool> preferred)
        {
            // Returns the predicate only if some avatar passes it and the base checks; otherwise
            // null, so an unmet preference falls back to all candidates instead of none.
            if (preferred == null || avatars == null)
            {
                return null;
            }

            for (var i = 0; i < avatars.Count; i++)
            {
                if (IsCandidate(avatars[i], exclude, preferred))
                {
                    return preferred;
                }
            }

            return null;
        }

        private static PlayerAvatar FindFrom(
            IReadOnlyList<PlayerAvatar> avatars,
            PlayerAvatar exclude,
            int start,
            int step,
            Func<PlayerAvatar, bool> filter)
        {
            if (avatars == null)
            {
                return null;
            }

            var count = avatars.Count;
            for (var i = 0; i < count; i++)
            {
                // The double modulo maps negative positions into range: start 0, step -1, count 4,
                // i = 1 gives (-1 % 4 + 4) % 4 = 3. With count 0 the loop never runs.
                var index = ((start + i * step) % count + count) % count;
                var avatar = avatars[index];
                if (IsCandidate(avatar, exclude, filter))
                {
                    return avatar;
                }
            }

            return null;
        }

        private static int IndexOf(IReadOnlyList<PlayerAvatar> avatars, PlayerAvatar avatar)
        {
            if (avatars == null || avatar == null)
            {
                return -1;
            }

            for (var i = 0; i < avatars.Count; i++)
            {
                if (avatars[i] == avatar)
                {
                    return i;
                }
            }

            return -1;
        }

        private static bool IsCandidate(PlayerAvatar avatar, PlayerAvatar exclude, Func<PlayerAvatar, bool> filter)
        {
            return avatar != null
                && avatar != exclude
                && avatar.IsSpawned
                && avatar.IsAlive.Value
                && !avatar.IsRemoteHidden
                && (filter == null || filter(avatar));
        }
    }
}
