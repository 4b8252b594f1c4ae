/*
 * String constants for the bootstrap, lobby and arena scene names.
 */
namespace QuasaVik.Networking
{
    public static class SceneNames
    {
        public const string Bootstrap = "Bootstrap";
        public const string Lobby = "Lobby";
        public const string Arena = "Arena";
    }
}
