/*
 * Server-side SkyWars match controller that builds the rule object for the base controller and
 * announces phase changes. ServerCreateRules must run before any phase announcement, because it
 * stores the rules whose core countdown the PreGame message reads.
 */
using QuasaVik.Core.Match;
using QuasaVik.Gameplay.Match;
using UnityEngine;

namespace QuasaVik.Modes.SkyWars
{
    [DisallowMultipleComponent]
    public sealed class SkyWarsMatch : MatchControllerBase
    {
        [SerializeField, Tooltip("Fallback SkyWars tuning when no GameNetworkBootstrap/catalog result exists; normally the bootstrap's mode settings are used.")]
        private SkyWarsConfig skyWarsConfig;

        private SkyWarsRules m_Rules;

        public override string GetPhaseName(byte phase) => ((SkyWarsPhase)phase).ToString();

        protected override IMatchRules ServerCreateRules(
            Core.Config.MatchSettings core, Core.Modes.IModeRuntimeSettings modeSettings)
        {
            // Mode settings already resolved by the caller are used as they are; otherwise the
            // serialized config, or defaults when none is wired, is resolved against the current
            // launch arguments.
            var settings = modeSettings as SkyWarsSettings ??
                SkyWarsSettings.Resolve(
                    skyWarsConfig != null ? skyWarsConfig.settings : null, core,
                    Networking.LaunchArguments.Current.Values, Core.Config.SettingSource.LaunchArgument);
            m_Rules = new SkyWarsRules(core, settings);
            return m_Rules;
        }

        protected override void ServerOnPhaseChanged(byte phase, double now)
        {
            // Only PreGame and Fight are announced; None, Ended and unknown phase bytes pass
            // silently.
            switch ((SkyWarsPhase)phase)
            {
                case SkyWarsPhase.PreGame:
                    ServerAnnounce(AnnouncementType.PhaseChange,
                        "The match starts in " + FormatSeconds(m_Rules.Core.preGameCountdownSeconds) + " seconds!");
                    break;
                case SkyWarsPhase.Fight:
                    ServerAnnounce(AnnouncementType.PhaseChange, "Fight! PvP is enabled.");
                    break;
            }
        }
    }
}
