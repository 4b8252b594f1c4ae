/*
 * Team id constants; None is zero, the default of an int.
 */
namespace QuasaVik.Core.Teams
{
    public static class TeamIds
    {
        public const int None = 0;
    }
}
