/*
 * Runs a Survival Games match on the server on top of MatchControllerBase. It builds a
 * MatchStateMachine from the resolved settings and reacts to the rules events and phase changes
 * the base class forwards. It mirrors the refill time and zone state into server-written network
 * variables for clients. When a deathmatch is triggered, it moves alive participants to the arena
 * and sets the zone center. When the Deathmatch phase starts, it builds a ShrinkingZone from that
 * center, which each mode update replicates and uses to damage players standing outside; it also
 * formats the HUD timer and grace badge, caching the strings per displayed second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuasaVik.Core;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Config;
using QuasaVik.Core.Match;
using QuasaVik.Core.Modes;
using QuasaVik.Core.Spawning;
using QuasaVik.Gameplay.Match;
using QuasaVik.Modes.SurvivalGames.Config;
using QuasaVik.Modes.SurvivalGames.Rules;
using QuasaVik.Networking;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Modes.SurvivalGames.Server
{
    [DisallowMultipleComponent]
    public sealed class SurvivalGamesMatch : MatchControllerBase
    {
        /// <summary>
        /// Real-time spacing between ZoneRadius writes, so the radius is not sent every frame.
        /// </summary>
        const float ZoneReplicationIntervalSeconds = 0.25f;
        /// <summary>
        /// Match-clock spacing between zone damage pulses. Each pulse deals this many seconds'
        /// worth of zoneDamagePerSecond.
        /// </summary>
        const double ZonePulseIntervalSeconds = 0.5;

        // Fallback tuning; normally the GameNetworkBootstrap's mode settings win.
        [SerializeField, Tooltip("Fallback Survival Games tuning when no GameNetworkBootstrap/catalog result exists; normally the bootstrap's mode settings are used.")]
        SurvivalGamesConfig survivalGamesConfig;

        /// <summary>
        /// Written from the machine on every mode update.
        /// </summary>
        public readonly NetworkVariable<double> RefillTime =
            new(double.PositiveInfinity, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Zone state read by clients and by TryGetPlayArea. ZoneCenter and ZoneActive are set when
        /// the deathmatch is triggered, and ZoneRadius is refreshed from the shrinking zone.
        /// </summary>
        public readonly NetworkVariable<bool> ZoneActive =
            new(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<Vector3> ZoneCenter =
            new(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<float> ZoneRadius =
            new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        MatchStateMachine m_Machine;
        ShrinkingZone m_Zone;
        readonly ChestOpenCounter m_ChestOpens = new();
        /// <summary>
        /// Next match-clock time a damage pulse is due. It stays infinite until the Deathmatch
        /// phase starts.
        /// </summary>
        double m_NextZonePulse = double.PositiveInfinity;
        /// <summary>
        /// Unscaled real time of the next radius write. Zero forces a write on the first update.
        /// </summary>
        float m_NextZoneReplication;

        /// <summary>
        /// Cached HUD strings and the keys they were built for. The int.MinValue keys ensure the
        /// first call builds them.
        /// </summary>
        string m_HudTimerText;
        string m_HudBadgeText;
        int m_HudTimerKey = int.MinValue;
        int m_HudBadgeKey = int.MinValue;

        public ShrinkingZone Zone => m_Zone;
        /// <summary>
        /// Null when the match layout is not an ArenaLayout.
        /// </summary>
        ArenaLayout Arena => Layout as ArenaLayout;

        public override string GetPhaseName(byte phase)
        {
            return ((MatchPhase)phase).ToString();
        }

        /// <summary>
        /// Builds timer and badge data from the replicated phase and end times. Each phase group
        /// gets its own key range, so the cached text is rebuilt only when the group or the
        /// displayed second changes. Example: a displayed 7 in PreGame gives key 1000007 and the
        /// text "Starting in 7", while a displayed 7 in the countdown gives key 2000007.
        /// </summary>
        public override void GetHudInfo(double serverNow, ref MatchHudInfo info)
        {
            MatchPhase phase = (MatchPhase)Phase.Value;
            int timerSeconds;
            int timerKey;
            switch (phase)
            {
                case MatchPhase.PreGame:
                    timerSeconds = MatchHudInfo.CeilSeconds(PhaseEndTime.Value - serverNow);
                    timerKey = 1000000 + timerSeconds;
                    break;
                case MatchPhase.DeathmatchCountdown:
                    timerSeconds = MatchHudInfo.CeilSeconds(PhaseEndTime.Value - serverNow);
                    timerKey = 2000000 + timerSeconds;
                    break;
                case MatchPhase.Grace:
                case MatchPhase.Exploration:
                case MatchPhase.Deathmatch:
                    // Running phases count down to the end of the whole match, which a deathmatch
                    // trigger may have pulled in.
                    timerSeconds = MatchHudInfo.CeilSeconds(MatchEndTime.Value - serverNow);
                    timerKey = timerSeconds;
                    break;
                case MatchPhase.Ended:
                    timerSeconds = 0;
                    timerKey = -2;
                    break;
                default:
                    timerSeconds = 0;
                    timerKey = -1;
                    break;
            }

            bool warning;
            switch (phase)
            {
                case MatchPhase.DeathmatchCountdown:
                    warning = true;
                    break;
                case MatchPhase.Grace:
                case MatchPhase.Exploration:
                case MatchPhase.Deathmatch:
                    // The timer is flagged during the last 30 displayed seconds of a running phase
                    // and throughout the deathmatch countdown.
                    warning = timerSeconds <= 30;
                    break;
                default:
                    warning = false;
                    break;
            }

            if (timerKey != m_HudTimerKey || m_HudTimerText == null)
            {
                m_HudTimerKey = timerKey;
                m_HudTimerText = TimerText(phase, timerSeconds);
            }

            info.TimerKey = timerKey;
            info.TimerText = m_HudTimerText;
            info.TimerWarning = warning;

            // The badge shows only during Grace and counts down to the end of the grace period. In
            // every other phase the key is -1 and the text is null.
            bool badgeVisible = phase == MatchPhase.Grace;
            int badgeKey = badgeVisible
                ? MatchHudInfo.CeilSeconds(PhaseEndTime.Value - serverNow)
                : -1;
            if (badgeKey != m_HudBadgeKey)
            {
                m_HudBadgeKey = badgeKey;
                m_HudBadgeText = badgeVisible
                    ? MatchHudInfo.MinutesSeconds(badgeKey)
                    : null;
            }

            info.BadgeVisible = badgeVisible;
            info.BadgeKey = badgeKey;
            info.BadgeText = m_HudBadgeText;
        }

        /// <summary>
        /// Reports the zone circle only while the zone is active and the match is running.
        /// </summary>
        public override bool TryGetPlayArea(out Vector3 center, out float radius)
        {
            if (ZoneActive.Value && IsMatchRunning)
            {
                center = ZoneCenter.Value;
                radius = ZoneRadius.Value;
                return true;
            }

            center = Vector3.zero;
            radius = 0;
            return false;
        }

        // Bootstrap wins; this is the fallback for runs that start without a GameNetworkBootstrap/catalog
        // result.
        public static SurvivalGamesSettings ResolveSettings(
            IModeRuntimeSettings modeSettings,
            SurvivalGamesConfig fallback,
            MatchSettings core,
            IReadOnlyDictionary<string, string> launchValues)
        {
            // A SurvivalGamesSettings from the bootstrap is returned as is. Any other runtime
            // settings are set aside, and resolution uses the fallback asset's settings (or null
            // when no asset is assigned) together with the core settings and the launch values.
            if (modeSettings is SurvivalGamesSettings bootstrap)
            {
                return bootstrap;
            }

            return SurvivalGamesSettings.Resolve(
                fallback != null ? fallback.settings : null,
                core,
                launchValues,
                SettingSource.LaunchArgument);
        }

        protected override IMatchRules ServerCreateRules(MatchSettings core, IModeRuntimeSettings modeSettings)
        {
            // The component keeps the machine for its own queries, while the rules object wraps
            // the same instance.
            SurvivalGamesSettings sg = ResolveSettings(modeSettings, survivalGamesConfig, core, LaunchArguments.Current.Values);
            m_Machine = new MatchStateMachine(core, sg);
            return new SurvivalGamesRules(m_Machine);
        }

        protected override void ServerOnSpawned()
        {
            // Resets chest-open counting for this match and shows the full start radius before any
            // deathmatch.
            m_ChestOpens.Clear();
            m_ChestOpens.Subscribe();
            ZoneRadius.Value = m_Machine.ModeSettings.zoneStartRadius;

            if (IsTeamMode)
            {
                GqLog.Info("Match", "deathmatchThreshold ignored in team mode");
            }
        }

        protected override void ServerOnDespawn()
        {
            m_ChestOpens.Unsubscribe();
        }

        protected override void ServerCollectModeStats(MatchParticipant p, IDictionary<string, long> stats)
        {
            // Reports each participant's chest opens, keyed by the avatar's object id.
            stats["chestsOpened"] = m_ChestOpens.CountOf(p.AvatarObjectId);
        }

        /// <summary>
        /// Announces the start of each phase using the configured durations. Ended gets no
        /// announcement here.
        /// </summary>
        protected override void ServerOnPhaseChanged(byte phase, double now)
        {
            SurvivalGamesSettings sg = m_Machine.ModeSettings;
            switch ((MatchPhase)phase)
            {
                case MatchPhase.PreGame:
                    ServerAnnounce(AnnouncementType.PhaseChange, "The match starts in " + FormatSeconds(m_Machine.Settings.preGameCountdownSeconds) + " seconds!");
                    break;
                case MatchPhase.Grace:
                    ServerAnnounce(AnnouncementType.PhaseChange, "Go! Grace period: PvP is off for " + FormatSeconds(sg.gracePeriodSeconds) + " seconds.");
                    break;
                case MatchPhase.Exploration:
                    ServerAnnounce(AnnouncementType.PhaseChange, "The grace period is over. PvP is enabled!");
                    break;
                case MatchPhase.DeathmatchCountdown:
                    ServerAnnounce(AnnouncementType.Deathmatch, "Deathmatch begins in " + FormatSeconds(sg.deathmatchCountdownSeconds) + " seconds!");
                    break;
                case MatchPhase.Deathmatch:
                    ServerAnnounce(AnnouncementType.Deathmatch, "Deathmatch! The zone is closing in.");
                    break;
            }
        }

        /// <summary>
        /// Handles PhaseChanged and mode events and ignores every other kind.
        /// </summary>
        protected override void ServerOnRulesEvent(in MatchRulesEvent e, double now)
        {
            if (e.Kind == MatchRulesEventKind.PhaseChanged)
            {
                // The zone starts shrinking at the Deathmatch phase start, centred on ZoneCenter
                // as set when the deathmatch was triggered. The first pulse comes one interval
                // later, and the radius is written on the next update.
                if ((MatchPhase)e.Phase == MatchPhase.Deathmatch)
                {
                    SurvivalGamesSettings sg = m_Machine.ModeSettings;
                    m_Zone = new ShrinkingZone(ZoneCenter.Value, sg.zoneStartRadius, sg.zoneEndRadius, e.Time, sg.zoneShrinkSeconds);
                    m_NextZonePulse = e.Time + ZonePulseIntervalSeconds;
                    m_NextZoneReplication = 0;
                }
                return;
            }

            if (e.Kind != MatchRulesEventKind.ModeEvent)
            {
                return;
            }

            switch (e.ModeCode)
            {
                case (int)MatchEventType.ChestRefillWarning:
                    // Rounds the time left until the refill, with a minimum of 1. Example: refill
                    // at 310 handled at 280.2 gives 30.
                    int seconds = Mathf.Max(1, Mathf.RoundToInt((float)(m_Machine.RefillTime - now)));
                    ServerAnnounce(AnnouncementType.ChestRefillWarning, string.Format("Chests refill in {0} seconds!", seconds));
                    break;

                case (int)MatchEventType.ChestRefill:
                    GqLog.Info("Match", "Chest refill");
                    ServerAnnounce(AnnouncementType.ChestRefill, "The chests have been refilled!");
                    RaiseChestRefillRequested();
                    break;

                case (int)MatchEventType.DeathmatchTriggered:
                    // ModeArg carries the trigger kind.
                    OnDeathmatchTriggered((DeathmatchTrigger)e.ModeArg);
                    break;
            }
        }

        protected override void ServerUpdateMode(double now)
        {
            RefillTime.Value = m_Machine.RefillTime;

            // The zone is applied only while the machine itself is in Deathmatch.
            if (m_Machine.Phase == MatchPhase.Deathmatch)
            {
                ApplyZone(now);
            }
        }

        /// <summary>
        /// Logs the trigger and alive counts, then activates the zone at the arena's deathmatch
        /// position or at the origin. Alive participants move to the arena poses, or to a
        /// RingLayout ring around that point, and the reason is announced.
        /// </summary>
        void OnDeathmatchTriggered(DeathmatchTrigger trigger)
        {
            AliveSummary alive = CurrentAlive();
            int players = alive.Players;
            GqLog.Info("Match", $"Deathmatch triggered by {trigger} with {players} player(s) alive" + (alive.TeamMode ? $" teams={alive.Teams}" : string.Empty));

            ArenaLayout arena = Arena;
            Vector3 point = arena != null ? arena.DeathmatchPosition : Vector3.zero;
            ZoneCenter.Value = point;
            ZoneRadius.Value = m_Machine.ModeSettings.zoneStartRadius;
            ZoneActive.Value = true;

            ServerTeleportAlive(arena != null
                ? arena.GetDeathmatchPoses()
                : RingLayout.Ring(point, 12f, 24));

            // The time limit and any other trigger share the running-out message. The team message
            // uses the singular when one team remains.
            string reason = trigger switch
            {
                DeathmatchTrigger.PlayerCount => $"Only {players} players remain. To the deathmatch arena!",
                DeathmatchTrigger.TeamCount => alive.Teams == 1
                    ? "Only 1 team remains. To the deathmatch arena!"
                    : $"Only {alive.Teams} teams remain. To the deathmatch arena!",
                _ => "Time is running out. To the deathmatch arena!",
            };
            ServerAnnounce(AnnouncementType.Deathmatch, reason);
        }

        /// <summary>
        /// Radius writes follow unscaled real time, while damage pulses follow the match clock.
        /// </summary>
        void ApplyZone(double now)
        {
            if (m_Zone == null)
            {
                return;
            }

            if (Time.unscaledTime >= m_NextZoneReplication)
            {
                m_NextZoneReplication = Time.unscaledTime + ZoneReplicationIntervalSeconds;
                ZoneRadius.Value = m_Zone.RadiusAt(now);
            }

            if (now < m_NextZonePulse)
            {
                return;
            }

            // Advances by one interval to keep a steady rhythm, but after a long gap it restarts
            // from now, so missed pulses are skipped rather than dealt all at once. Example: pulse
            // due at 100.0 and now is 101.3; 100.5 is already past, so one pulse is dealt and the
            // next is set to 101.8.
            m_NextZonePulse += ZonePulseIntervalSeconds;
            if (m_NextZonePulse <= now)
            {
                m_NextZonePulse = now + ZonePulseIntervalSeconds;
            }

            // Example: 10 damage per second gives 5 per pulse.
            float damage = m_Machine.ModeSettings.zoneDamagePerSecond * (float)ZonePulseIntervalSeconds;
            IReadOnlyList<MatchParticipant> participants = Participants;
            for (int i = 0; i < participants.Count; i++)
            {
                // Checked for each participant, so pulses stop as soon as the machine leaves
                // Deathmatch.
                if (m_Machine.Phase != MatchPhase.Deathmatch)
                {
                    break;
                }

                MatchParticipant p = participants[i];
                // Only living participants with an avatar and vitals who stand outside the current
                // radius take Zone damage.
                if (p.Alive && p.Avatar != null && p.Avatar.Vitals != null && m_Zone.IsOutside(p.Avatar.transform.position, now))
                {
                    p.Avatar.Vitals.ServerApplyDamage(damage, DamageType.Zone, null);
                }
            }
        }

        /// <summary>
        /// Countdown phases show bare seconds, and running phases show minutes and seconds.
        /// </summary>
        static string TimerText(MatchPhase phase, int seconds)
        {
            switch (phase)
            {
                case MatchPhase.PreGame:
                    return "Starting in " + seconds.ToString(CultureInfo.InvariantCulture);
                case MatchPhase.DeathmatchCountdown:
                    return "Deathmatch in " + seconds.ToString(CultureInfo.InvariantCulture);
                case MatchPhase.Grace:
                case MatchPhase.Exploration:
                case MatchPhase.Deathmatch:
                    return MatchHudInfo.MinutesSeconds(seconds);
                case MatchPhase.Ended:
                    return "00:00";
                default:
                    return "--:--";
            }
        }
    }
}
