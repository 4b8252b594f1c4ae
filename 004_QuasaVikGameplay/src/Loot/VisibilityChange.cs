/*
 * Internal byte enum for visibility transitions: None, Show or Hide.
 */
namespace QuasaVik.Gameplay.Loot
{
    internal enum VisibilityChange : byte
    {
        None = 0,
        Show = 1,
        Hide = 2,
    }
}
