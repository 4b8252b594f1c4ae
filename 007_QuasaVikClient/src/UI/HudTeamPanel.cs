/*
 * Shows the local player's teammates as up to seven fixed row slots, each with a name, a health
 * bar and a state label. Bind resolves the panel and each row's four elements, which are named by
 * index, then fills them through Rebuild. Rebuild walks LocalTeam.Members in order, skips clients
 * that are not teammates, and matches each one to its entry in LocalTeam.Status by client id. It
 * then fills rows from slot 0, hides the leftover slots, and hides the whole panel when no row was
 * filled. Nothing updates by itself; the panel changes only when Rebuild is called.
 */
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Gameplay.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuasaVik.Client.UI
{
    /// <summary>
    /// Lightweight own-team list: one row per teammate (roster order) with a live health bar and an
    /// Alive / Down / Disconnected badge, rebuilt from the replicated <see cref="LocalTeam"/> state.
    /// A teammate that is no longer alive paints as Down.
    /// </summary>
    public sealed class HudTeamPanel
    {
        /// <summary>
        /// Teammates beyond this count in member order are not shown.
        /// </summary>
        public const int MaxRows = 7;
        public enum MemberState
        {
            Unknown,
            Alive,
            Down,
            Disconnected
        }

        private const string AliveClass = "team-row--alive";
        private const string DownClass = "team-row--down";
        private const string DisconnectedClass = "team-row--disconnected";
        private const string UnknownClass = "team-row--unknown";

        private readonly Row[] m_Rows = new Row[MaxRows];

        private VisualElement m_Panel;

        public void Bind(VisualElement root, string owner)
        {
            m_Panel = root != null ? UiElements.Require<VisualElement>(root, "team-panel", owner) : null;
            for (int i = 0; i < m_Rows.Length; i++)
            {
                string index = i.ToString(CultureInfo.InvariantCulture);
                // Without a root every slot is null, and each later row call is guarded with a
                // null-conditional.
                m_Rows[i] = root != null
                    ? new Row(
                        UiElements.Require<VisualElement>(root, "team-row-" + index, owner),
                        UiElements.Require<Label>(root, "team-name-" + index, owner),
                        UiElements.Require<VisualElement>(root, "team-health-fill-" + index, owner),
                        UiElements.Require<Label>(root, "team-state-" + index, owner))
                    : null;
            }
            Rebuild();
        }

        public void Rebuild()
        {
            int filled = 0;
            if (LocalTeam.HasTeam)
            {
                IReadOnlyList<TeamMember> members = LocalTeam.Members;
                for (int i = 0; i < members.Count && filled < MaxRows; i++)
                {
                    TeamMember member = members[i];
                    if (!LocalTeam.IsTeammateClient(member.clientId))
                    {
                        continue;
                    }
                    // A member without status still gets a row, labeled "--". The default status
                    // gives health 0, which is not used since Unknown draws an empty bar.
                    bool hasStatus = TryGetStatus(member.clientId, out TeamMemberStatus status);
                    m_Rows[filled]?.Show(
                        member.isBot ? "BOT · " + member.name : member.name.ToString(),
                        StateOf(hasStatus, status),
                        status.healthPercent);
                    filled++;
                }
            }
            for (int i = filled; i < m_Rows.Length; i++)
            {
                m_Rows[i]?.Hide();
            }
            UiElements.SetVisible(m_Panel, filled > 0);
        }

        /// <summary>
        /// Being alive is checked before disconnection, so a disconnected member who is dead shows
        /// as Down, and a live disconnected one shows as Disconnected.
        /// </summary>
        public static MemberState StateOf(bool hasStatus, in TeamMemberStatus status)
        {
            if (!hasStatus)
            {
                return MemberState.Unknown;
            }
            if (!status.alive)
            {
                return MemberState.Down;
            }
            return status.disconnected ? MemberState.Disconnected : MemberState.Alive;
        }

        public static string StateText(MemberState state)
        {
            switch (state)
            {
                case MemberState.Alive: return "Alive";
                case MemberState.Down: return "Down";
                case MemberState.Disconnected: return "Disconnected";
                default: return "--";
            }
        }

        /// <summary>
        /// A linear search returning the first status entry whose client id matches.
        /// </summary>
        private static bool TryGetStatus(ulong clientId, out TeamMemberStatus status)
        {
            IReadOnlyList<TeamMemberStatus> all = LocalTeam.Status;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].clientId == clientId)
                {
                    status = all[i];
                    return true;
                }
            }
            status = default;
            return false;
        }

        private sealed class Row
        {
            private readonly VisualElement m_Root;
            private readonly Label m_Name;
            private readonly VisualElement m_Fill;
            private readonly Label m_State;
            /// <summary>
            /// Starts at -1, so the first Show always writes the bar width.
            /// </summary>
            private float m_LastFraction = -1f;

            public Row(VisualElement root, Label name, VisualElement fill, Label state)
            {
                m_Root = root;
                m_Name = name;
                m_Fill = fill;
                m_State = state;
            }

            public void Show(string name, MemberState state, byte healthPercent)
            {
                UiElements.SetVisible(m_Root, true);
                UiElements.SetText(m_Name, name);
                UiElements.SetText(m_State, StateText(state));
                if (m_Root != null)
                {
                    // Exactly one of the four state classes ends up enabled on the row.
                    m_Root.EnableInClassList(AliveClass, state == MemberState.Alive);
                    m_Root.EnableInClassList(DownClass, state == MemberState.Down);
                    m_Root.EnableInClassList(DisconnectedClass, state == MemberState.Disconnected);
                    m_Root.EnableInClassList(UnknownClass, state == MemberState.Unknown);
                }
                // The bar shows health only for Alive and Disconnected members; Down and Unknown
                // show empty. For example, 73 gives 73% width, and values above 100 are clamped to
                // full.
                float fraction = state == MemberState.Alive || state == MemberState.Disconnected
                    ? Mathf.Clamp01(healthPercent / 100f)
                    : 0f;
                // Each whole-percent change exceeds this threshold, so a real health change always
                // updates the width.
                if (m_Fill != null && Mathf.Abs(fraction - m_LastFraction) > 0.001f)
                {
                    m_LastFraction = fraction;
                    m_Fill.style.width = Length.Percent(fraction * 100f);
                }
            }

            /// <summary>
            /// Hide leaves the name, state and cached fraction as they were; the next Show
            /// overwrites them.
            /// </summary>
            public void Hide()
            {
                UiElements.SetVisible(m_Root, false);
            }
        }
    }
}
