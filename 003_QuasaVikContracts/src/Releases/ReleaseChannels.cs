/*
 * Names the two release channels, stable and beta, as strings.
 */
namespace QuasaVik.Contracts.Releases
{
    public static class ReleaseChannels
    {
        public const string Stable = "stable";
        public const string Beta = "beta";
    }
}
