/*
 * Mode contracts: a runtime settings interface with a Describe text, mode availability and team
 * formation enums, and a compile-time Teams feature constant.
 */
namespace QuasaVik.Core.Modes
{
    public interface IModeRuntimeSettings
    {
        string Describe();
    }

    public enum ModeState : byte
    {
        Enabled = 0,
        ComingSoon = 1,
        Disabled = 2,
    }

    public static class PlatformFeatures
    {
        public const bool Teams = true;
    }

    public enum TeamFormation : byte
    {
        Ffa = 0,
        FixedTeams = 1,
    }
}
