using System.Collections.Generic;

namespace QuasaVik.Core.Teams
{
    /// <summary>
    /// Maps a transport client id to a team through a participant identity.
    /// Client id changes on reconnect, participant does not, so team state must
    /// survive both.
    /// </summary>
    public sealed class ClientIdDirectory
    {
        /// <summary>
        /// Client id to participant; several client ids may point at one participant after
        /// reconnects.
        /// </summary>
        readonly Dictionary<ulong, int> m_ParticipantOfClient = new Dictionary<ulong, int>();
        readonly Dictionary<int, int> m_TeamOfParticipant = new Dictionary<int, int>();

        public void Clear()
        {
            m_ParticipantOfClient.Clear();
            m_TeamOfParticipant.Clear();
        }

        public void Register(int participant, ulong clientId, int team)
        {
            // Re-registering a participant moves them to the new team without touching their other
            // aliases.
            m_TeamOfParticipant[participant] = team;
            m_ParticipantOfClient[clientId] = participant;
        }

        /// <summary>Binds a fresh client id to the participant's existing team.</summary>
        public void AddAlias(int participant, ulong newClientId)
        {
            // An alias for an unregistered participant is ignored, so every alias always resolves
            // to a team.
            if (!m_TeamOfParticipant.ContainsKey(participant))
                return;
            m_ParticipantOfClient[newClientId] = participant;
        }

        public bool TryGetParticipant(ulong clientId, out int participant)
        {
            return m_ParticipantOfClient.TryGetValue(clientId, out participant);
        }

        public int TeamOf(ulong clientId)
        {
            // An unknown client id, or one whose participant has no team, reads as team 0
            // (teamless).
            return m_ParticipantOfClient.TryGetValue(clientId, out int p)
                   && m_TeamOfParticipant.TryGetValue(p, out int t)
                ? t
                : TeamIds.None;
        }

        public bool IsKnown(ulong clientId) { return m_ParticipantOfClient.ContainsKey(clientId); }

        /// <summary>True when both client ids belong to the same participant.</summary>
        public bool SameParticipant(ulong a, ulong b)
        {
            return m_ParticipantOfClient.TryGetValue(a, out int pa)
                   && m_ParticipantOfClient.TryGetValue(b, out int pb)
                   && pa == pb;
        }

        public bool AreTeammates(ulong a, ulong b)
        {
            // Two aliases of one participant are not teammates of each other.
            if (!m_ParticipantOfClient.TryGetValue(a, out int pa) ||
                !m_ParticipantOfClient.TryGetValue(b, out int pb) || pa == pb)
            {
                return false;
            }

            int t = m_TeamOfParticipant[pa];
            // Team 0 means teamless, so two teamless players are never teammates.
            return t != TeamIds.None && t == m_TeamOfParticipant[pb];
        }
    }
}
