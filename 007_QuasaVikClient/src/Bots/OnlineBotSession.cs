/*
 * Byte enum of nine bot states, from Offline through Lobby, Alive and Results.
 */
namespace QuasaVik.Client.Bots
{
    public enum BotState : byte
    {
        Offline,
        Connecting,
        Connected,
        Lobby,
        Ready,
        ArenaLoading,
        Alive,
        Eliminated,
        Results,
    }
}
