using System;
using Unity.Collections;
using Unity.Netcode;
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;

namespace QuasaVik.Gameplay.Match
{
    /// Server-side state of one player for the duration of a match.
    /// A disconnected player keeps its entry until the reconnection window expires. Teams
    /// are assigned at roster time and can never change during the match.
    public sealed class MatchParticipant
    {
        internal MatchParticipant(PlayerSession session, int participantId)
        {
            // Name and Team are copied once from the session, so later session changes do not
            // alter this participant.
            Session = session;
            ParticipantId = participantId;
            Name = session.Name;
            Team = session.Team;
            Alive = true;
            // Positive infinity means "not yet eliminated" and sorts after every real elimination
            // time.
            EliminatedAt = double.PositiveInfinity;
            DisconnectedAt = double.PositiveInfinity;
        }

        public int ParticipantId { get; }
        public PlayerSession Session { get; }
        public string Name { get; }
        public int Team { get; }
        public ulong ClientId => Session.ClientId;
        public PlayerAvatar Avatar { get; internal set; }
        public ulong AvatarObjectId { get; internal set; }
        public bool Alive { get; internal set; }
        public double EliminatedAt { get; internal set; }
        public int EliminationOrder { get; internal set; }
        public bool Disconnected { get; internal set; }
        public double DisconnectedAt { get; internal set; }
        public float DamageDealt { get; internal set; }
        public int BotKills { get; internal set; }
        public int DisconnectCount { get; internal set; }
        /// A new owner is being negotiated for the avatar (switch in progress).
        public bool OwnershipTransferPending { get; internal set; }
    }

    /// One row of the final leaderboard. Placement 1 is the winner; survival is clamped to the
    /// match duration for unfinished players and survivors. Team mode adds the
    /// player's team and its placement: placement keeps being per player, a team's
    /// position is the position of its best-placed member.
    public struct MatchResultRow : INetworkSerializable, IEquatable<MatchResultRow>
    {
        public ulong clientId;
        public FixedString32Bytes name;
        public int placement;
        public int kills;
        public float survivalSeconds;
        public float damageDealt;
        public bool alive;
        public bool isBot;
        public int team;
        public int teamPlacement;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref clientId);
            serializer.SerializeValue(ref name);
            serializer.SerializeValue(ref placement);
            serializer.SerializeValue(ref kills);
            serializer.SerializeValue(ref survivalSeconds);
            serializer.SerializeValue(ref damageDealt);
            serializer.SerializeValue(ref alive);
            serializer.SerializeValue(ref isBot);
            serializer.SerializeValue(ref team);
            serializer.SerializeValue(ref teamPlacement);
        }

        public bool Equals(MatchResultRow other) =>
            clientId == other.clientId
            && name.Equals(other.name)
            && placement == other.placement
            && kills == other.kills
            && survivalSeconds.Equals(other.survivalSeconds)
            && damageDealt.Equals(other.damageDealt)
            && alive == other.alive
            && isBot == other.isBot
            && team == other.team
            && teamPlacement == other.teamPlacement;

        public override bool Equals(object obj) => obj is MatchResultRow row && Equals(row);

        /// <summary>
        /// Hashes only clientId, placement and team; Equals still compares every field, so equal
        /// rows always hash alike.
        /// </summary>
        public override int GetHashCode() => (((clientId.GetHashCode() * 397) ^ placement) * 397) ^ team;
    }

    /// Final result of one match: winner (first in placement order, if any), reason and the
    /// whole leaderboard in placement order. Teams mode adds the winner's team.
    /// At most MaxRows rows travel over the wire; a malformed or hostile broadcast cannot
    /// allocate an arbitrary number of rows.
    public struct MatchResults : INetworkSerializable
    {
        public const int MaxRows = 64;

        public bool hasWinner;
        public ulong winnerClientId;
        public FixedString32Bytes winnerName;
        public MatchEndReason reason;
        public float matchSeconds;
        public int teamSize;
        public int winnerTeam;
        public MatchResultRow[] rows;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref hasWinner);
            serializer.SerializeValue(ref winnerClientId);
            serializer.SerializeValue(ref winnerName);
            serializer.SerializeValue(ref reason);
            serializer.SerializeValue(ref matchSeconds);
            serializer.SerializeValue(ref teamSize);
            serializer.SerializeValue(ref winnerTeam);
            // The writer sends at most MaxRows rows; longer arrays are truncated on the wire.
            var count = rows != null ? Math.Min(rows.Length, MaxRows) : 0;
            serializer.SerializeValue(ref count);
            if (serializer.IsReader)
            {
                // The reader re-clamps the received count, so a negative or oversized prefix
                // cannot allocate more than MaxRows rows.
                count = Math.Max(0, Math.Min(count, MaxRows));
                rows = new MatchResultRow[count];
            }
            for (var i = 0; i < count; i++)
            {
                // Serializes by reference so the reader fills the freshly allocated array in
                // place.
                ref var row = ref rows[i];
                serializer.SerializeValue(ref row);
            }
        }

        public override string ToString() =>
            $"Results(winner={(hasWinner ? winnerName.ToString() : "none")}"
            + (teamSize > 1 ? $", team={winnerTeam}, teamSize={teamSize}" : string.Empty)
            + $", reason={reason}, rows={(rows != null ? rows.Length : 0)})";
    }
}
