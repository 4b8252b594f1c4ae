/*
 * Reasons a deathmatch started, sent as the payload byte of the DeathmatchTriggered mode event.
 */
using QuasaVik.Core.Config;
using UnityEngine;
using CoreMatchRulesEvent = QuasaVik.Core.Match.MatchRulesEvent;
using CoreAliveSummary = QuasaVik.Core.Match.AliveSummary;

namespace QuasaVik.Modes.SurvivalGames.Rules
{
    public enum DeathmatchTrigger : byte
    {
        None = 0,
        PlayerCount = 1,
        TimeLimit = 2,
        TeamCount = 3
    }
}
