/*
 * Byte enum of ten combat sound identifiers, covering swings, impacts, bow, eating and fire.
 */
namespace QuasaVik.Client.Combat
{
    public enum CombatSound : byte
    {
        SwingLight,
        SwingHeavy,
        ImpactFlesh,
        ImpactBlock,
        ProvisionalTick,
        BowDraw,
        BowRelease,
        ArrowHit,
        Eat,
        FireLoop,
    }
}
