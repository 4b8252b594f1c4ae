/*
 * Byte-backed use events; None is zero and EatComplete is the only other.
 */
namespace QuasaVik.Gameplay.Combat
{
    public enum UseEvent : byte
    {
        None = 0,
        EatComplete = 1,
    }
}
