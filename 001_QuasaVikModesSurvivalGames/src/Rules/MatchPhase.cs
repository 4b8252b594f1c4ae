/*
 * Match phases, sent as raw bytes in state snapshots and phase-change events.
 */
using QuasaVik.Core.Config;
using Unity.Netcode;
using UnityEngine;
using CoreMatchRulesEvent = QuasaVik.Core.Match.MatchRulesEvent;
using CoreAliveSummary = QuasaVik.Core.Match.AliveSummary;

namespace QuasaVik.Modes.SurvivalGames.Rules
{
    /// <summary>
    /// Order matters: SurvivalGamesRules treats Grace through Deathmatch as one range by comparing
    /// these values.
    /// </summary>
    public enum MatchPhase : byte
    {
        None = 0,
        PreGame = 1,
        Grace = 2,
        Exploration = 3,
        DeathmatchCountdown = 4,
        Deathmatch = 5,
        Ended = 6
    }
}
