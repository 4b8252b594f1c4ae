/*
 * Byte-backed bit flags for a projectile end; SpawnFire is the only bit.
 */
using System;

namespace QuasaVik.Gameplay.Combat
{
    [Flags]
    public enum ProjectileEndFlags : byte
    {
        None = 0,
        SpawnFire = 1,
    }
}
