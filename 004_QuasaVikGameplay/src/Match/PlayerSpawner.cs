using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using QuasaVik.Core;
using QuasaVik.Core.Spawning;
using QuasaVik.Gameplay.Bots;
using QuasaVik.Gameplay.Player;
using QuasaVik.Networking;

namespace QuasaVik.Gameplay.Match
{
    /// Server-only: turns a roster into avatar instances at spawn poses and back into despawns.
    /// Pose assignment distributes the players (or the teams) over the
    /// layout slots so that nobody spawns off the prepared positions; an arena with fewer slots
    /// than players wraps the overlap outwards, spread instead of stacked on one pad.
    public sealed class PlayerSpawner
    {
        const string LogCategory = "Match";

        /// Meters between the two spawn spots sharing a layout slot when there are more players
        /// than slots: the overflow is pushed along each slot's own heading, outwards.
        const float OverflowSpacing = 0.9f;

        readonly NetworkObject m_Prefab;
        readonly Scene m_Scene;

        public PlayerSpawner(NetworkObject playerPrefab, Scene scene)
        {
            m_Prefab = playerPrefab;
            m_Scene = scene;
        }

        public bool IsValid => m_Prefab != null && m_Prefab.GetComponent<PlayerAvatar>() != null;

        /// One pose per player, in input order: player i gets the index-th slot of a ring
        /// distribution of the players over the slots (RingLayout, so bots added later take
        /// free pads instead of fighting over a band). Slots the arena has no pose for wrap
        /// outwards (OverflowPose) and keep the slot's facing.
        public static Pose[] AssignPoses(Pose[] slots, int players)
        {
            // No players, no slots or a null slot array all yield an empty result rather than
            // throwing.
            if (players <= 0 || slots == null || slots.Length == 0) return System.Array.Empty<Pose>();

            var targets = RingLayout.DistributeSlots(players, slots.Length);
            var poses = new Pose[players];
            for (var i = 0; i < players; i++)
                poses[i] = i < targets.Length ? slots[targets[i]] : OverflowPose(slots, i);
            return poses;
        }

        /// One pose per player in team mode: the slots go to the TEAMS, by the
        /// RingLayout team-block distribution, so the members spawn next to each other
        /// (a team of three behind one pad, in input order) and enemy teams start
        /// diametrically apart. With no teams in the roster this is exactly AssignPoses.
        public static Pose[] AssignTeamPoses(Pose[] slots, IReadOnlyList<int> teamOfPlayer)
        {
            var players = teamOfPlayer != null ? teamOfPlayer.Count : 0;
            // Solo rosters, where every team is 0, take the plain per-player path.
            if (!HasTeams(teamOfPlayer)) return AssignPoses(slots, players);
            if (slots == null || slots.Length == 0) return System.Array.Empty<Pose>();

            var targets = RingLayout.DistributeTeamBlocks(GroupSizes(teamOfPlayer), slots.Length);
            var poses = new Pose[players];
            for (var i = 0; i < players; i++)
            {
                // A null or short target array, or a negative slot, leaves the player without a
                // slot, and OverflowPose places it.
                var slot = targets != null && i < targets.Length ? targets[i] : -1;
                // Out-of-range slot indices also go to OverflowPose, so a bad distribution never
                // indexes past the slots.
                poses[i] = slot >= 0 && slot < slots.Length ? slots[slot] : OverflowPose(slots, i);
            }

            return poses;
        }

        /// One-line diagnostic of the team-block ring: each team's first..last slot. Used by
        /// the server log so a mis-placed player is visible in the logs; empty outside
        /// team mode. Members without a slot are counted after a "+".
        public static string DescribeTeamBlocks(int slotCount, IReadOnlyList<int> teamOfPlayer)
        {
            if (!HasTeams(teamOfPlayer)) return string.Empty;

            var sizes = GroupSizes(teamOfPlayer);
            // With no slots there is no distribution; every member is then reported as unplaced.
            var targets = slotCount > 0 ? RingLayout.DistributeTeamBlocks(sizes, slotCount) : null;
            var text = new StringBuilder().Append("teams=").Append(sizes.Count);
            var player = 0;
            for (var g = 0; g < sizes.Count; g++)
            {
                var first = -1;
                var last = -1;
                var unplaced = 0;
                // The team id is read from the first member of the run, since every run holds a
                // single team.
                var team = teamOfPlayer[player];
                for (var m = 0; m < sizes[g]; m++)
                {
                    var slot = targets != null && player < targets.Length ? targets[player] : -1;
                    if (slot < 0) unplaced++;
                    else
                    {
                        if (first < 0) first = slot;
                        last = slot;
                    }
                    player++;
                }
                text.Append(' ').Append(team.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':');
                // Prints a block as first-last; for example team 2 on slots 4 to 6 appears as
                // "2:4-6".
                if (first >= 0) text.Append(first.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('-').Append(last.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Members without a slot show as "+count", for example "2:4-5+1".
                if (unplaced > 0) text.Append('+').Append(unplaced.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            return text.ToString();
        }

        /// Any non-zero team means the roster declares teams (solo rosters declare none,
        /// every team is 0).
        static bool HasTeams(IReadOnlyList<int> teamOfPlayer)
        {
            if (teamOfPlayer == null) return false;
            for (var i = 0; i < teamOfPlayer.Count; i++)
                if (teamOfPlayer[i] != 0) return true;
            return false;
        }

        /// Sizes of the consecutive same-team runs: the roster lists every team's members
        /// together, so a run is a team.
        static List<int> GroupSizes(IReadOnlyList<int> teamOfPlayer)
        {
            var sizes = new List<int>();
            for (var i = 0; i < teamOfPlayer.Count; i++)
            {
                // A new run starts whenever the team changes, so a team split by another team
                // counts as two groups; for example 1,1,2,1 gives sizes 2,1,1.
                if (i == 0 || teamOfPlayer[i] != teamOfPlayer[i - 1]) sizes.Add(0);
                sizes[sizes.Count - 1]++;
            }

            return sizes;
        }

        /// A third (fifth, ...) player on a one-slot arena: the spot is the ring slot
        /// outwards along its heading (same facing), one more band per lap.
        static Pose OverflowPose(Pose[] slots, int i)
        {
            // Player i reuses slot i mod slot count; for example with 2 slots, player 5 uses slot
            // 1.
            var slot = slots[i % slots.Length];
            // At least one band out, so an overflow pose never coincides with its slot; with 2
            // slots, player 5 is 2 bands out, 1.8 m.
            var ring = System.Math.Max(1, i / slots.Length);
            // Pushes along the slot's local right axis, so the offset turns with the slot's yaw.
            var offset = slot.rotation * Vector3.right * (OverflowSpacing * ring);
            return new Pose(slot.position + offset, slot.rotation);
        }

        /// Instantiates, configures and spawns the avatar of one player.
        ///
        /// ownedByPlayer: the avatar is spawned as the player object of its owner. Otherwise it
        /// is server-owned; bots additionally get a brain configured with their difficulty.
        public PlayerAvatar Spawn(PlayerSession session, Pose pose, bool ownedByPlayer)
        {
            if (!IsValid)
            {
                GqLog.Error(LogCategory, "The match controller has no valid player prefab (NetworkObject with PlayerAvatar); avatars cannot spawn.");
                return null;
            }

            NetworkObject instance = null;
            try
            {
                instance = Object.Instantiate(m_Prefab, pose.position, pose.rotation);
                instance.name = m_Prefab.name + "_" + session.Name;
                // Moves the instance only into a loaded scene it is not already in; otherwise it
                // stays in the scene it was created in.
                if (m_Scene.IsValid() && m_Scene.isLoaded && instance.gameObject.scene != m_Scene)
                    SceneManager.MoveGameObjectToScene(instance.gameObject, m_Scene);

                // The avatar must not be destroyed when its owner disconnects.
                instance.DontDestroyWithOwner = true;

                var avatar = instance.GetComponent<PlayerAvatar>();
                // Only a human avatar that is not player-owned (its player is offline) is marked
                // disconnected; bots never are.
                avatar.ServerInitialize(session.Name, session.ClientId,
                    disconnected: !ownedByPlayer && !session.IsBot, isBot: session.IsBot);

                if (session.IsBot)
                {
                    var brain = instance.GetComponent<BotBrain>();
                    // Adds a brain when the prefab has none, so any avatar prefab can host a bot.
                    if (brain == null) brain = instance.gameObject.AddComponent<BotBrain>();
                    brain.ServerConfigure(session.BotDifficulty, session.ClientId);
                }

                // Spawn happens last, after all configuration, so clients never see an
                // unconfigured avatar.
                if (ownedByPlayer) instance.SpawnAsPlayerObject(session.ClientId);
                else instance.Spawn(true);

                return avatar;
            }
            catch (System.Exception exception)
            {
                GqLog.Error(LogCategory, $"Spawning the avatar of {session.Name} failed: {exception.Message}");
                Debug.LogException(exception);
                // Destroys only an unspawned instance; one that reached the network is left in
                // place.
                if (instance != null && !instance.IsSpawned) Object.Destroy(instance.gameObject);
                return null;
            }
        }

        /// Despawns/destroys the avatar of a participant.
        public static void Despawn(PlayerAvatar avatar)
        {
            if (avatar == null) return;
            var networkObject = avatar.NetworkObject;
            // Unspawned or missing network objects are skipped, so a repeat call does nothing.
            if (networkObject != null && networkObject.IsSpawned)
                networkObject.Despawn(destroy: true);
        }
    }

    /// Pure, server-side consistency checks of a leaderboard: every result published by
    /// the server must satisfy them.
    public static class ResultsInvariants
    {
        /// Validates the rows against the kill count of the match, and in team mode
        /// against the team placement rules. On failure error gets a diagnostic.
        public static bool Check(in MatchResults r, int eliminations, out string error)
        {
            var rows = r.rows ?? System.Array.Empty<MatchResultRow>();
            var n = rows.Length;

            var byPlacement = new int[n];
            // -1 marks a placement not yet claimed by any row.
            for (var i = 0; i < n; i++) byPlacement[i] = -1;

            // Credited kills cannot exceed the eliminations of the match.
            long credited = 0;
            for (var i = 0; i < n; i++)
            {
                var row = rows[i];
                // Placements must lie in 1..row count; together with the duplicate check they form
                // a permutation.
                if (row.placement < 1 || row.placement > n)
                {
                    error = $"row {i} ({row.name}) has placement {row.placement} outside 1..{n}";
                    return false;
                }

                if (byPlacement[row.placement - 1] >= 0)
                {
                    error = $"placement {row.placement} is used twice (rows {byPlacement[row.placement - 1]} and {i})";
                    return false;
                }

                byPlacement[row.placement - 1] = i;

                // A player can at most have killed every other listed player; for example 4 rows
                // allow up to 3 kills each.
                if (row.kills < 0 || row.kills > System.Math.Max(0, n - 1))
                {
                    error = $"row {i} ({row.name}) has {row.kills} kills, more than the {System.Math.Max(0, n - 1)} other players";
                    return false;
                }

                // Summed as long so many large counts cannot overflow.
                credited += row.kills;
            }

            // A negative elimination count is treated as zero.
            if (credited > System.Math.Max(0, eliminations))
            {
                error = $"{credited} kills credited for {eliminations} elimination(s)";
                return false;
            }

            // A team size of 0 or 1 is free-for-all.
            if (r.teamSize <= 1) return CheckFreeForAll(r, rows, out error);

            return CheckTeams(r, rows, byPlacement, out error);
        }

        /// Free-for-all rules: no team data anywhere.
        static bool CheckFreeForAll(in MatchResults r, MatchResultRow[] rows, out string error)
        {
            if (r.winnerTeam != 0)
            {
                error = $"free-for-all results name winner team {r.winnerTeam}";
                return false;
            }

            for (var i = 0; i < rows.Length; i++)
            {
                if (rows[i].team != 0 || rows[i].teamPlacement != 0)
                {
                    error = $"free-for-all row {i} ({rows[i].name}) has team {rows[i].team} teamPlacement {rows[i].teamPlacement}";
                    return false;
                }
            }

            error = null;
            return true;
        }

        /// Team rules: every row belongs to a team, every team has one team
        /// placement distinct from the other teams', team placements lie in 1..teams,
        /// never decrease in player placement order, and the winner team owns the first place.
        static bool CheckTeams(in MatchResults r, MatchResultRow[] rows, int[] byPlacement, out string error)
        {
            var toTeamPlace = new Dictionary<int, int>();
            var teamAtTeamPlace = new Dictionary<int, int>();
            for (var i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                if (row.team < 1)
                {
                    error = $"team row {i} ({row.name}) has team {row.team}";
                    return false;
                }

                // Every member of one team must carry the same team placement.
                if (toTeamPlace.TryGetValue(row.team, out var existingPlace))
                {
                    if (existingPlace != row.teamPlacement)
                    {
                        error = $"team {row.team} has teamPlacement {existingPlace} and {row.teamPlacement}";
                        return false;
                    }
                }
                else
                {
                    // A team placement already owned by another team is rejected, so team
                    // placements are distinct.
                    if (teamAtTeamPlace.TryGetValue(row.teamPlacement, out var other))
                    {
                        error = $"teamPlacement {row.teamPlacement} is shared by teams {other} and {row.team}";
                        return false;
                    }
                    toTeamPlace.Add(row.team, row.teamPlacement);
                    teamAtTeamPlace.Add(row.teamPlacement, row.team);
                }
            }

            var teams = toTeamPlace.Count;
            foreach (var entry in toTeamPlace)
            {
                // With distinct values, this range check makes team placements exactly 1..teams.
                if (entry.Value < 1 || entry.Value > teams)
                {
                    error = $"team {entry.Key} has teamPlacement {entry.Value} outside 1..{teams}";
                    return false;
                }
            }

            // Players appear in placement order: the team placement never decreases.
            var worstTeamPlace = 0;
            for (var placement = 0; placement < byPlacement.Length; placement++)
            {
                // Walks rows in player placement order; the earlier permutation check guarantees
                // every index is set.
                var row = rows[byPlacement[placement]];
                if (row.teamPlacement < worstTeamPlace)
                {
                    error = $"placement {placement + 1} ({row.name}, team {row.team}) is in team place "
                          + $"{row.teamPlacement} after team place {worstTeamPlace}";
                    return false;
                }
                worstTeamPlace = row.teamPlacement;
            }

            // With no rows the expected winner team is 0.
            var firstTeam = byPlacement.Length > 0 ? rows[byPlacement[0]].team : 0;
            if (r.winnerTeam != firstTeam)
            {
                error = $"winner team {r.winnerTeam} is not the team of the first place ({firstTeam})";
                return false;
            }

            error = null;
            return true;
        }
    }

    /// One member of a team roster broadcast. isBot: the member is an AI player.
    public struct TeamMember : INetworkSerializable
    {
        public ulong clientId;
        public ulong avatarObjectId;
        public FixedString32Bytes name;
        public bool isBot;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref clientId);
            serializer.SerializeValue(ref avatarObjectId);
            serializer.SerializeValue(ref name);
            serializer.SerializeValue(ref isBot);
        }
    }

    /// The client's copy of its own team for the whole match — its teammates,
    /// without names of the other teams. avatarObjectId 0 = the member has no avatar
    /// anymore (disconnect/elimination).
    public struct TeamRoster : INetworkSerializable
    {
        public const int MaxMembers = 8;

        public int team;
        public int teamSize;
        public TeamMember[] members;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref team);
            serializer.SerializeValue(ref teamSize);
            // A hostile value cannot inflate the team size.
            if (serializer.IsReader) teamSize = System.Math.Max(0, System.Math.Min(teamSize, MaxMembers));
            TeamWire.SerializeClamped(serializer, ref members, MaxMembers);
        }
    }

    /// Live status of one teammate, as echoed to the team: health and
    /// life state are the whole packet — names were fixed at roster time.
    /// healthPercent is the health as a percentage (one byte, at most 100).
    public struct TeamMemberStatus : INetworkSerializable
    {
        public ulong clientId;
        public byte healthPercent;
        public bool alive;
        public bool disconnected;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref clientId);
            serializer.SerializeValue(ref healthPercent);
            serializer.SerializeValue(ref alive);
            serializer.SerializeValue(ref disconnected);
            // Values above 100 are capped on read, so the UI never sees more than full health.
            if (serializer.IsReader && healthPercent > 100) healthPercent = 100;
        }
    }

    /// Live status of a team's members, without roster data.
    public struct TeamStatus : INetworkSerializable
    {
        public const int MaxMembers = 8;

        public int team;
        public TeamMemberStatus[] members;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref team);
            // A malformed broadcast cannot send us an arbitrary number of entries.
            TeamWire.SerializeClamped(serializer, ref members, MaxMembers);
        }
    }

    /// Count-prefixed serializer for network arrays: on read the count is clamped to a
    /// maximum and surplus entries are read and discarded.
    internal static class TeamWire
    {
        internal static void SerializeClamped<TSerializer, TItem>(BufferSerializer<TSerializer> serializer, ref TItem[] items, int max)
            where TSerializer : IReaderWriter
            where TItem : struct, INetworkSerializable
        {
            int count = items?.Length ?? 0;
            serializer.SerializeValue(ref count);

            if (!serializer.IsReader)
            {
                // The writer sends every item; the cap applies only on the reading side.
                for (var i = 0; i < count; i++) serializer.SerializeNetworkSerializable(ref items[i]);
                return;
            }

            // A negative count reads as zero items.
            count = System.Math.Max(0, count);
            var clone = System.Math.Min(count, max);
            items = clone > 0 ? new TItem[clone] : System.Array.Empty<TItem>();
            for (var i = 0; i < clone; i++) serializer.SerializeNetworkSerializable(ref items[i]);

            var reader = serializer.GetFastBufferReader();
            var chaff = default(TItem);
            // Surplus items are consumed to keep the stream aligned for later fields, stopping at
            // the buffer end.
            for (var i = clone; i < count && reader.Position < reader.Length; i++)
                serializer.SerializeNetworkSerializable(ref chaff);
        }
    }
}
