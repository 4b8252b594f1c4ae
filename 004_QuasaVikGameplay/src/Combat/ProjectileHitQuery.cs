/*
 * Mutable struct of inputs for judging one projectile hit: harm verdict, source position, victim
 * feet and yaw, damage, knockback, scale, timestamps, blocking and armor.
 */
using QuasaVik.Gameplay.Match;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    public struct ProjectileHitQuery
    {
        public DamageVerdict Harm;
        public Vector3 SourcePosition;
        public Vector3 VictimFeet;
        public float VictimYaw;
        public float Damage;
        public float Knockback;
        public float ShotScale;
        public double Now;
        public double VictimLastHurt;
        public bool VictimBlocking;
        public int VictimArmor;
    }
}
