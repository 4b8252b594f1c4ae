using System;
using System.Globalization;
using QuasaVik.Core.Match;
using UnityEngine;

namespace QuasaVik.Core.Config
{
    [CreateAssetMenu(menuName = "QuasaVik/Config/Match", fileName = "MatchConfig")]
    public sealed class MatchConfig : ScriptableObject
    {
        public MatchSettings settings = new MatchSettings();
    }

    /// <summary>
    /// The SINGLE definition of match durations, team size, roster cap and the join window.
    /// All of it setting-sourced and therefore server-authoritative. Under a mirrored local
    /// game both host and client streams build an IDENTICAL settings block.
    /// </summary>
    [Serializable]
    public sealed class MatchSettings
    {
        public const float MinMatchDurationSeconds = 1f;
        public const int MaxTeamSize = 8;
        public const float MinJoinDeadlineSeconds = 5f;
        public const float MaxJoinDeadlineSeconds = 600f;
        public const float DefaultJoinDeadlineSeconds = 45f;

        private const string LogCategory = "Config";

        public int maxPlayers = 24;
        public int minPlayersToStart = 2;
        public float lobbyCountdownSeconds = 20f;
        /// <summary>The accelerated countdown once every roster member is ready.</summary>
        public float lobbyAllReadyCountdownSeconds = 5f;
        public float preGameCountdownSeconds = 10f;
        public float matchDurationSeconds = 900f;
        public float resultsScreenSeconds = 15f;
        public float reconnectWindowSeconds = 30f;
        public int teamSize = 1;
        public bool friendlyFire;
        /// <summary>
        /// Join window after the Countdown starts.
        /// </summary>
        public float joinDeadlineSeconds = DefaultJoinDeadlineSeconds;
        /// <summary>What a at-deadline team does about players still not connected.</summary>
        public NoShowPolicy noShowPolicy;

        public bool IsTeamMode => teamSize > 1;

        /// <summary>Derived: maxPlayers / teamSize in team mode, else maxPlayers.</summary>
        public int MaxTeams => IsTeamMode ? maxPlayers / teamSize : maxPlayers;

        /// <summary>Detached copy; share no mutable state with the original.</summary>
        public MatchSettings Clone()
        {
            return (MatchSettings)MemberwiseClone();
        }

        public void Validate()
        {
            maxPlayers = Math.Max(1, maxPlayers);
            minPlayersToStart = Mathf.Clamp(minPlayersToStart, 1, maxPlayers);
            lobbyCountdownSeconds = ConfigMath.NonNegative(lobbyCountdownSeconds, 20f);
            // Capped at the normal countdown, so everyone being ready can only make the wait
            // shorter. Depends on lobbyCountdownSeconds having been fixed on the line before.
            lobbyAllReadyCountdownSeconds = Mathf.Clamp(ConfigMath.NonNegative(lobbyAllReadyCountdownSeconds, 5f), 0f, lobbyCountdownSeconds);
            preGameCountdownSeconds = ConfigMath.NonNegative(preGameCountdownSeconds, 10f);
            matchDurationSeconds = Mathf.Max(MinMatchDurationSeconds, ConfigMath.NonNegative(matchDurationSeconds, 900f));
            resultsScreenSeconds = ConfigMath.NonNegative(resultsScreenSeconds, 15f);
            reconnectWindowSeconds = ConfigMath.NonNegative(reconnectWindowSeconds, 30f);
            teamSize = Mathf.Clamp(teamSize, 1, MaxTeamSize);
            // Infinity clamps to the limits; only NaN needs its own fallback.
            joinDeadlineSeconds = float.IsNaN(joinDeadlineSeconds)
                ? DefaultJoinDeadlineSeconds
                : Mathf.Clamp(joinDeadlineSeconds, MinJoinDeadlineSeconds, MaxJoinDeadlineSeconds);

            if (!Enum.IsDefined(typeof(NoShowPolicy), noShowPolicy))
                noShowPolicy = NoShowPolicy.FfaMinimum;

            if (teamSize > 1)
            {
                // Rounds down to a whole number of teams with at least two teams. For example,
                // maxPlayers 3 with teamSize 2 gives 2, and maxPlayers 3 with teamSize 4 is raised
                // to 8.
                int rounded = Math.Max(2 * teamSize, maxPlayers - maxPlayers % teamSize);
                if (rounded > maxPlayers)
                    GqLog.Warn(LogCategory, string.Format(CultureInfo.InvariantCulture, "maxPlayers raised {0} -> {1} for teamSize {2}", maxPlayers, rounded, teamSize));

                maxPlayers = rounded;
                // A team match needs more players than one team holds, so the minimum is at least
                // teamSize + 1 and never above the rounded cap.
                minPlayersToStart = Mathf.Clamp(Math.Max(minPlayersToStart, teamSize + 1), 1, maxPlayers);
            }
        }
    }
}
