/*
 * Match rule contracts: IMatchRules exposes a MatchRulesState and a start time, is started with
 * Begin and advanced with Tick. Tick takes the current time, an alive summary and a caller-owned
 * event list. The enums cover stage, end reason, no-show policy and staging verdict.
 */
using System.Collections.Generic;

namespace QuasaVik.Core.Match
{
    public interface IMatchRules
    {
        MatchRulesState State { get; }
        double MatchStartTime { get; }
        void Begin(double now);
        /// <summary>
        /// The caller supplies the events list, so the same list can be reused from tick to tick.
        /// </summary>
        void Tick(double now, AliveSummary alive, List<MatchRulesEvent> events);
    }

    public enum MatchEndReason : byte
    {
        /// <summary>
        /// None, zero, is the EndReason held by a default MatchRulesState.
        /// </summary>
        None = 0,
        LastPlayerStanding = 1,
        TimeLimit = 2,
        NoPlayersLeft = 3,
        LastTeamStanding = 4,
        NoHumansLeft = 5,
    }

    public struct MatchRulesState
    {
        public MatchStage Stage;
        public byte Phase;
        public double PhaseEndTime;
        public double MatchEndTime;
        public bool PvpEnabled;
        public bool MovementFrozen;
        public bool SurvivalTicking;
        public MatchEndReason EndReason;
    }

    public enum MatchStage : byte
    {
        None = 0,
        Running = 1,
        Ended = 2,
    }

    public enum NoShowPolicy : byte
    {
        FfaMinimum = 0,
        DropIncompleteTeams = 1,
        PlayShort = 2,
    }

    public enum StagingVerdict : byte
    {
        Waiting = 0,
        AllConnected = 1,
        Start = 2,
        Abort = 3,
    }
}
