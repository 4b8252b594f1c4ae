/*
 * Byte-backed categories of match announcement, from plain Info through phase, chest, elimination
 * and match end.
 */
namespace QuasaVik.Gameplay.Match
{
    public enum AnnouncementType : byte
    {
        Info = 0,
        PhaseChange = 1,
        ChestRefillWarning = 2,
        ChestRefill = 3,
        Deathmatch = 4,
        Elimination = 5,
        Connection = 6,
        MatchEnd = 7,
    }
}
