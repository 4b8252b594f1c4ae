/*
 * Plain mutable struct holding every input one melee check reads: harm verdict, attacker pose, eye
 * and aim, victim current and rewound feet, capsule size, weapon, timestamps, blocking, armor and
 * sprint state. Unset fields default to zero or false, so callers must fill each one.
 */
using QuasaVik.Gameplay.Match;
using UnityEngine;

namespace QuasaVik.Gameplay.Combat
{
    public struct MeleeQuery
    {
        public DamageVerdict Harm;
        public bool ViewInFuture;
        public Vector3 AttackerFeet;
        public float AttackerYaw;
        public float AttackerHeight;
        public float AttackerUnseenDisplacement;
        public Vector3 Eye;
        public Vector3 Aim;
        public Vector3 VictimRewoundFeet;
        public Vector3 VictimFeet;
        public float VictimYaw;
        public float CapsuleHeight;
        public float CapsuleRadius;
        public MeleeWeapon Weapon;
        public double Now;
        public double VictimLastHurt;
        public double AttackerLastDamage;
        public bool VictimBlocking;
        public int VictimArmor;
        public bool AttackerSprinting;
        public bool SprintArmed;
    }
}
