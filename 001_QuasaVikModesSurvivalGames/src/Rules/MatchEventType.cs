/*
 * Kinds of transition the state machine reports, each mapped explicitly by
 * SurvivalGamesRules.Tick.
 */
using QuasaVik.Core.Config;
using QuasaVik.Gameplay.Combat;
using QuasaVik.Networking;
using Unity.Netcode;
using UnityEngine;
using CoreAliveSummary = QuasaVik.Core.Match.AliveSummary;
using CoreMatchRulesEvent = QuasaVik.Core.Match.MatchRulesEvent;

namespace QuasaVik.Modes.SurvivalGames.Rules
{
    public enum MatchEventType : byte
    {
        /// <summary>
        /// Mode event codes come from SurvivalGamesMode constants in that switch, not from these
        /// numeric values.
        /// </summary>
        PhaseChanged = 0,
        ChestRefillWarning = 1,
        ChestRefill = 2,
        DeathmatchTriggered = 3,
        MatchEnded = 4
    }
}
