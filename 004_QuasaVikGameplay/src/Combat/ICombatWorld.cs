namespace QuasaVik.Gameplay.Combat
{
    /// <summary>
    /// The world a melee swing is resolved against. The resolver reads its sight through
    /// ISightWorld, which every combat world implements as well.
    /// </summary>
    public interface ICombatWorld
    {
    }
}
