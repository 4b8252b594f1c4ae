using System;
using System.Collections.Generic;
using QuasaVik.Contracts.Fleet;
using QuasaVik.Core.Match;

namespace QuasaVik.Gameplay.Match
{
    /// <summary>
    /// One live match participant's inputs for the results the allocated
    /// server posts to the fleet presence service (the server is
    /// authoritative for the WHOLE block — per-participant
    /// stats, team, placement and winner are all server-decided; the
    /// service's cross-validation rejects skew against its own Presence
    /// record and the Session's roster/teams).
    /// </summary>
    internal readonly struct ResultInput
    {
        public ResultInput(Guid accountId, ulong clientId, int disconnects, int avgRttMs,
            IReadOnlyDictionary<string, long> modeStats, int botKills = 0)
        {
            AccountId = accountId;
            ClientId = clientId;
            Disconnects = disconnects;
            AvgRttMs = avgRttMs;
            ModeStats = modeStats;
            BotKills = botKills;
        }

        /// <summary>Authenticated account (handshake identity).</summary>
        public Guid AccountId { get; }

        /// <summary>Transport client id; joined against the wire rows by
        /// value, never by list order.</summary>
        public ulong ClientId { get; }

        /// <summary>Mid-match disconnect count (connection observer).</summary>
        public int Disconnects { get; }

        /// <summary>End-of-match avg RTT, whole ms (connection observer).</summary>
        public int AvgRttMs { get; }

        /// <summary>String-keyed mode counters (never hardcoded
        /// enums); filtered to the delta's StatKeys before
        /// send.</summary>
        public IReadOnlyDictionary<string, long> ModeStats { get; }

        /// <summary>Kills THIS account's bots scored —
        /// folded into the authored mode.botKills stat server-side, never
        /// client-trusted.</summary>
        public int BotKills { get; }
    }

    /// <summary>One bot seat's identity for the results block.</summary>
    internal readonly struct BotResultInput
    {
        public BotResultInput(Guid botId, ulong clientId)
        {
            BotId = botId;
            ClientId = clientId;
        }

        public Guid BotId { get; }
        public ulong ClientId { get; }
    }

    /// <summary>
    /// Pure assembly of the fleet results block from the server's
    /// MatchResults broadcast + per-account join data, kept as a
    /// separate contract DTO.
    /// Everything here derives from the server snapshot only
    /// except BotKills, which the caller supplies from its
    /// server-owned BotController count — still server-decided,
    /// just a different authority source than the wire block.
    /// </summary>
    internal static class AllocatedResults
    {
        // Authored enum WIRE names (these values are also the stability
        // test's pinned set).
        public const string EndNone = "none";
        public const string EndLastPlayerStanding = "last_player_standing";
        public const string EndTimeLimit = "time_limit";
        public const string EndNoPlayersLeft = "no_players_left";
        public const string EndLastTeamStanding = "last_team_standing";
        public const string EndNoHumansLeft = "no_humans_left";

        public static QuasaVik.Contracts.Fleet.MatchResults Build(
            in QuasaVik.Gameplay.Match.MatchResults wire,
            IReadOnlyList<ResultInput> inputs,
            string mode,
            string variant,
            DateTime startedAtUtc,
            DateTime endedAtUtc,
            IReadOnlyList<string> statKeys) =>
            Build(wire, inputs, Array.Empty<BotResultInput>(),
                mode, variant, startedAtUtc, endedAtUtc, statKeys);

        public static QuasaVik.Contracts.Fleet.MatchResults Build(
            in QuasaVik.Gameplay.Match.MatchResults wire,
            IReadOnlyList<ResultInput> inputs,
            IReadOnlyList<BotResultInput> botInputs,
            string mode,
            string variant,
            DateTime startedAtUtc,
            DateTime endedAtUtc,
            IReadOnlyList<string> statKeys)
        {
            // A null row array is treated as empty, so every participant is skipped and no winner
            // can be resolved.
            MatchResultRow[] rows = wire.rows ?? Array.Empty<MatchResultRow>();
            // Team mode is teamSize above 1; a teamSize of 1 or 0 is treated as free-for-all.
            bool teamMode = wire.teamSize > 1;
            DateTime startedAt = ToUtc(startedAtUtc);
            DateTime endedAt = ToUtc(endedAtUtc);
            if (endedAt < startedAt)
            {
                // Clamping gives a zero-length span instead of a negative one.
                endedAt = startedAt; // the service rejects inverted spans
            }

            var result = new QuasaVik.Contracts.Fleet.MatchResults
            {
                Mode = mode,
                Variant = variant,
                EndReason = EndReasonWire(wire.reason),
                StartedAt = startedAt,
                EndedAt = endedAt,
                Players = new List<PlayerResult>(inputs?.Count ?? 0),
            };

            Guid? winnerAccount = null;

            if (inputs != null)
            {
                for (int i = 0; i < inputs.Count; i++)
                {
                    ResultInput input = inputs[i];
                    // Inputs join rows by client id, never by index; an input with no matching row
                    // is left out of the block.
                    if (!TryFindRow(rows, input.ClientId, out MatchResultRow row))
                    {
                        continue; // guest dropped by the server mid-match
                    }

                    // In free-for-all the winner is taken from whichever human row matches the
                    // winning client id; team mode uses winnerTeam instead.
                    if (wire.hasWinner && !teamMode && row.clientId == wire.winnerClientId)
                    {
                        winnerAccount = input.AccountId;
                    }

                    result.Players.Add(new PlayerResult
                    {
                        AccountId = input.AccountId,
                        Team = teamMode ? (int)row.team : 0,
                        Placement = row.placement,
                        TeamPlacement = teamMode ? row.teamPlacement : 0,
                        Kills = Math.Max(0, row.kills),
                        BotKills = Math.Max(0, Math.Min(row.kills, input.BotKills)),
                        DamageDealt = NonNegative(row.damageDealt),
                        SurvivalSeconds = NonNegative(row.survivalSeconds),
                        Disconnects = Cap(input.Disconnects),
                        AvgRttMs = Cap(input.AvgRttMs),
                        ModeStats = FilterStats(input.ModeStats, statKeys),
                    });
                }
            }

            Guid? winnerBot = null;

            if (botInputs != null)
            {
                for (int i = 0; i < botInputs.Count; i++)
                {
                    BotResultInput input = botInputs[i];
                    if (!TryFindRow(rows, input.ClientId, out MatchResultRow row))
                    {
                        continue;
                    }

                    // A bot can only become winner when no human matched, since the account check
                    // comes first below.
                    if (wire.hasWinner && !teamMode && row.clientId == wire.winnerClientId)
                    {
                        winnerBot = input.BotId;
                    }

                    result.Bots.Add(new BotResult
                    {
                        BotId = input.BotId,
                        Team = teamMode ? (int)row.team : 0,
                        Placement = row.placement,
                        TeamPlacement = teamMode ? row.teamPlacement : 0,
                        Kills = Math.Max(0, row.kills),
                        DamageDealt = NonNegative(row.damageDealt),
                        SurvivalSeconds = NonNegative(row.survivalSeconds),
                    });
                }
            }

            // Sort by placement, ties broken by id, so identical inputs give the same order
            // whatever the input order was.
            result.Players.Sort(ByPlacement);
            result.Bots.Sort(ByBotPlacement);

            if (wire.hasWinner)
            {
                if (teamMode)
                {
                    // A winning team number of zero or below leaves no winner in team mode.
                    result.Winner = wire.winnerTeam > 0
                        ? new MatchWinner { Team = wire.winnerTeam }
                        : null;
                }
                else if (winnerAccount.HasValue)
                {
                    result.Winner = new MatchWinner { AccountId = winnerAccount.Value };
                }
                else if (winnerBot.HasValue)
                {
                    result.Winner = new MatchWinner { BotId = winnerBot.Value };
                }
            }

            return result;
        }

        /// <summary>Server reason enum → contract EndReason wire name.</summary>
        public static string EndReasonWire(MatchEndReason r)
        {
            switch (r)
            {
                case MatchEndReason.LastPlayerStanding: return EndLastPlayerStanding;
                case MatchEndReason.TimeLimit: return EndTimeLimit;
                case MatchEndReason.NoPlayersLeft: return EndNoPlayersLeft;
                case MatchEndReason.LastTeamStanding: return EndLastTeamStanding;
                case MatchEndReason.NoHumansLeft: return EndNoHumansLeft;
                // Any unmapped or future enum value is sent as "none".
                default: return EndNone;
            }
        }

        private static bool TryFindRow(MatchResultRow[] rows, ulong clientId, out MatchResultRow row)
        {
            // Linear scan per lookup; with a duplicate client id the first row wins.
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i].clientId == clientId)
                {
                    row = rows[i];
                    return true;
                }
            }

            row = default;
            return false;
        }

        /// <summary>
        /// Keeps only the stats the picked mode declared, with values
        /// clamped non-negative — the service allow-lists by the delta's
        /// own StatKeys and rejects unknown keys outright.
        /// </summary>
        private static Dictionary<string, long> FilterStats(
            IReadOnlyDictionary<string, long> stats, IReadOnlyList<string> statKeys)
        {
            var filtered = new Dictionary<string, long>(StringComparer.Ordinal);
            // A null map or null key list yields an empty map, never null.
            if (stats == null || statKeys == null)
            {
                return filtered;
            }

            // Iteration is over the declared keys, so keys missing from the declared list are
            // never sent; a duplicate declared key is written once.
            for (int k = 0; k < statKeys.Count; k++)
            {
                string key = statKeys[k];
                if (key != null && stats.TryGetValue(key, out long value))
                {
                    filtered[key] = Math.Max(0L, value);
                }
            }

            return filtered;
        }

        private static double NonNegative(float value)
        {
            // NaN, infinities and negatives all become 0.
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0d : value;
        }

        /// <summary>
        /// Clamps to 0..32767. Example: -2 gives 0 and 40000 gives 32767.
        /// </summary>
        private static int Cap(int value) => Math.Max(0, Math.Min(value, 32767));

        private static DateTime ToUtc(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc: return value;
                case DateTimeKind.Local: return value.ToUniversalTime();
                // An Unspecified kind is taken as already UTC and only relabelled, with no offset
                // applied.
                default: return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }
        }

        private static int ByPlacement(PlayerResult a, PlayerResult b)
        {
            int cmp = a.Placement.CompareTo(b.Placement);
            return cmp != 0 ? cmp : a.AccountId.CompareTo(b.AccountId);
        }

        private static int ByBotPlacement(BotResult a, BotResult b)
        {
            int cmp = a.Placement.CompareTo(b.Placement);
            return cmp != 0 ? cmp : a.BotId.CompareTo(b.BotId);
        }
    }
}
