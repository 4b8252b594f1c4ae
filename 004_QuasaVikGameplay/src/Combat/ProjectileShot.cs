/*
 * Mutable struct describing one fired projectile: byte sequence, item id, origin, velocity,
 * gravity, damage, knockback, scale, view offset, and area radius, duration and per-second damage.
 */
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    public struct ProjectileShot
    {
        public byte Seq;
        public ushort ItemNetId;
        public Vector3 Origin;
        public Vector3 Velocity;
        public float Gravity;
        public float Damage;
        public float Knockback;
        public float ShotScale;
        public double ViewOffset;
        public float AreaRadius;
        public float AreaSeconds;
        public float AreaDamagePerSecond;
    }
}
