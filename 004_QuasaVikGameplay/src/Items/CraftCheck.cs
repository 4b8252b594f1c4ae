/*
 * Internal byte enum telling an Intent-time craft check from a Tick-time one.
 */
namespace QuasaVik.Gameplay.Items
{
    internal enum CraftCheck : byte
    {
        Intent = 0,
        Tick = 1,
    }
}
