/*
 * Shared combat vocabulary: what kind of damage an attack did, which bits a single hit event
 * carries, the query and result shapes for melee reach and sight checks, a time-to-kill result,
 * and what holding a right-hand item does. None of these types has behaviour of its own.
 * BlockRules.DamageScale switches on DamageType, and UseRules.ActionFor maps items to UseAction.
 */
using System;
using UnityEngine;

namespace QuasaVik.Core.Combat
{
    /// <summary>What an attack physically did.</summary>
    public enum DamageType : byte
    {
        /// <summary>In-reach swing.</summary>
        Melee,
        /// <summary>Bolt, arrow, anything thrown.</summary>
        Projectile,
        /// <summary>Ground impact.</summary>
        Fall,
        /// <summary>
        /// Fire, Hazard, Zone and Starvation fall to the default branch of BlockRules.DamageScale,
        /// so a raised shield passes them at full damage.
        /// </summary>
        Fire,
        Hazard,
        Zone,
        Starvation,
    }

    /// <summary>Transient bits on one combat event.</summary>
    [Flags]
    public enum HitFlags : byte
    {
        /// <summary>
        /// Each member is its own bit of a byte, so several combine with bitwise OR. Projectile
        /// takes the seventh bit, which leaves one bit free.
        /// </summary>
        None = 0,
        Damaged = 1 << 0,
        InWindow = 1 << 1,
        InInterval = 1 << 2,
        SprintHit = 1 << 3,
        Blocked = 1 << 4,
        Killed = 1 << 5,
        Projectile = 1 << 6
    }

    public interface ISightWorld
    {
        bool TryGetOccluder(Vector3 from, Vector3 to, out float distance, out bool permanent);
    }

    public struct LootTierStats
    {
        public float MeleeChance;
        public float MeanBestMeleeDps;
        public float ArmorPoints;
        public float Hunger;
        public float Heal;
        public float Stacks;
    }

    public enum MeleeTimingVerdict : byte
    {
        Ok,
        InWindow,
        InInterval,
    }

    public enum MeleeHitReason : byte
    {
        Ok,
        Marginal,
        ImpossibleReach,
        AimMiss,
        GrossAim
    }

    public struct MeleeHitResult
    {
        public bool Hit;
        public MeleeHitReason Reason;
        public float Distance;
        public float AimError;
        /// <summary>The point on the victim's capsule the attack reached.</summary>
        public Vector3 Point;
    }

    public struct MeleeSightQuery
    {
        public Vector3 Eye;
        public Vector3 AttackerFeet;
        public float AttackerHeight;
        public Vector3 HitPoint;
        public CombatCapsule Victim;
        public CombatCapsule VictimCurrent;
    }

    public struct MeleeSightResult
    {
        public SightVerdict Verdict;
        public float OccluderDistance;
        public float SegmentLength;
    }

    /// <summary>
    /// The values are explicit, so each verdict keeps the same byte even if members are reordered.
    /// </summary>
    public enum SightVerdict : byte
    {
        Visible = 0,
        Obstructed = 1,
        Blocked = 2,
    }

    public struct TimeToKillResult
    {
        public int Hits;
        public float Seconds;
        public bool Finite;
    }

    /// <summary>
    /// UseRules.ActionFor gives Draw for Bow and Throwable, Load for Crossbow and Block for Shield.
    /// Any other item with a positive hunger or health restore gets Eat. UseRules.SlowsMovement is
    /// true for every value except None.
    /// </summary>
    public enum UseAction : byte
    {
        None = 0,
        Draw = 1,
        Load = 2,
        Block = 3,
        Eat = 4,
    }
}
