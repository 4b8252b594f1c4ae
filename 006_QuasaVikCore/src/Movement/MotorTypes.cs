/*
 * Movement motor data. It covers the collision world the motor moves through: Move turns a
 * displacement into a final position plus contact flags, and ProbeGround looks for ground within a
 * distance. It also holds a buffered input slot and its counters, button and state bit flags, and
 * the per-step and reconcile results.
 */
using System;
using UnityEngine;

namespace QuasaVik.Core.Movement
{
    public interface IMotorCollisionWorld
    {
        MotorMoveResult Move(Vector3 position, Vector3 displacement);
        bool ProbeGround(Vector3 position, float maxDistance, out MotorGroundHit hit);
    }

    /// <summary>
    /// Filled tells a stored input apart from an empty slot, since a default slot also reads Tick
    /// zero.
    /// </summary>
    public struct MotorBufferedInput
    {
        public uint Tick;
        public MotorInput Input;
        public bool Filled;
    }

    public static class MotorButtonMasks
    {
        /// <summary>
        /// Defined ORs all six buttons to 63, so masking a raw byte with it clears the two high
        /// bits that name no button.
        /// </summary>
        public const MotorButtons Defined = MotorButtons.Jump | MotorButtons.Sprint | MotorButtons.Attack | MotorButtons.Interact | MotorButtons.Crouch | MotorButtons.Use;
    }

    [Flags]
    public enum MotorButtons : byte
    {
        None = 0,
        Jump = 1,
        Sprint = 2,
        Attack = 4,
        Interact = 8,
        Crouch = 16,
        Use = 32,
    }

    [Flags]
    public enum MotorCollisionFlags : byte
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4,
    }

    public struct MotorGroundHit
    {
        public float Distance;
        public Vector3 Normal;
        public Vector3 Point;
    }

    public struct MotorInputBufferStats
    {
        public int Accepted;
        public int Duplicates;
        public int Stale;
        public int TooFarAhead;
        public int WrongEpoch;
        public int Filled;
        public int Discarded;
        public int Processed;
        public int Malformed;
        public int Forced;
        public int WrongEpochOutsideGrace;
    }

    /// <summary>
    /// Move on IMotorCollisionWorld returns this pair.
    /// </summary>
    public struct MotorMoveResult
    {
        /// <summary>
        /// Where the mover ended up after the world resolved the displacement, and what it touched.
        /// </summary>
        public Vector3 Position;
        public MotorCollisionFlags Flags;

        public MotorMoveResult(Vector3 position, MotorCollisionFlags flags)
        {
            Position = position;
            Flags = flags;
        }
    }

    public struct MotorReconcileResult
    {
        public bool Corrected;
        public bool Snapped;
        public bool Knockback;
        public float PositionError;
        public int Replayed;
        public MotorState State;
    }

    [Flags]
    public enum MotorStateFlags : byte
    {
        None = 0,
        Grounded = 1,
        Sprinting = 2,
        HasAck = 4,
        Hidden = 8,
    }

    public struct MotorStepResult
    {
        public bool Jumped;
        public bool Landed;
        public float FallHeight;
        public MotorCollisionFlags Collisions;
        public Vector3 Displacement;
    }
}
