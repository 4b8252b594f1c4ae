/*
 * Four string constants naming combat messages: hit, damage taken, projectile spawn and projectile
 * end.
 */
namespace QuasaVik.Gameplay.Combat
{
    public static class CombatMessages
    {
        public const string HitConfirm = "gq.s.hit";
        public const string DamageTaken = "gq.s.dmg";
        public const string ProjectileSpawn = "gq.s.proj";
        public const string ProjectileEnd = "gq.s.projend";
    }
}
