/*
 * Names the only release product here: the client string.
 */
namespace QuasaVik.Contracts.Releases
{
    public static class ReleaseProducts
    {
        public const string Client = "client";
    }
}
