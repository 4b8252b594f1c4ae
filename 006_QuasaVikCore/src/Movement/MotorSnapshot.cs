using System;
using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    ///     Server→observer movement snapshot: position, yaw, planar + vertical speed, grounded/sprint flags,
    ///     jump counter, hit counter and action.
    /// </summary>
    public struct MotorSnapshot : INetworkSerializable, IEquatable<MotorSnapshot>
    {
        /// <summary> Payload size: tick4 pos12 yaw2 speed2 vspeed2 flags1 epoch1 jump1 hitcount1 action1. </summary>
        public const int WireSize = 4 + 12 + 2 + 2 + 2 + 1 + 1 + 1 + 1 + 1;

        /// <summary> Server simulation clock. </summary>
        public uint ServerTick;

        public Vector3 Position;

        /// <summary> 65536 steps: degrees ≈ code * (360/65536). </summary>
        public ushort Yaw;

        /// <summary> m/s ≈ code / 100 (SIGNED code = round(m/s * 100), ties away from 0). </summary>
        public short PlanarSpeed;

        /// <summary> m/s ≈ code / 100, signed. </summary>
        public short VerticalSpeed;

        /// <summary>
        /// Holds Grounded and Sprinting, and Hidden for the shutdown marker.
        /// </summary>
        public MotorStateFlags Flags;

        /// <summary> Movable generation: resets on respawn, respatialize, map swap; fences stale snapshots. </summary>
        public byte Epoch;

        /// <summary> Jumps taken this airborne stretch: presentation distinguishes double-jump. </summary>
        public byte JumpCount;

        /// <summary> Latest hit counter byte. </summary>
        public byte HitCount;

        /// <summary> Latest action byte. </summary>
        public byte Action;

        /// <summary>
        ///     Distance a snapshot's position must differ from the previous send by to be worth sending
        ///     (sub-threshold updates are dropped at the source).
        /// </summary>
        public const float PositionThreshold = 0.01f;

        /// <summary> ~1 degree in 65536-step code units. </summary>
        public const int YawThresholdCodes = 182;

        /// <summary> 0.1 m/s in code units. </summary>
        public const int SpeedThresholdCodes = 10;

        /// <summary>True for the hidden marker sent at shutdown.</summary>
        public bool IsHiddenMarker => (Flags & MotorStateFlags.Hidden) != 0;

        /// <summary> False if any position float is NaN/Inf. </summary>
        public bool IsFinite
        {
            get
            {
                // Only the position is checked; the other fields are integer codes.
                return IsFiniteValue(Position.x) && IsFiniteValue(Position.y) && IsFiniteValue(Position.z);
            }
        }

        /// <summary>Shutdown marker: no motion state, only tick, hidden flag and epoch.</summary>
        public static MotorSnapshot HiddenMarker(uint tick, byte epoch)
        {
            return new MotorSnapshot
            {
                ServerTick = tick,
                Flags = MotorStateFlags.Hidden,
                Epoch = epoch,
            };
        }

        public static MotorSnapshot From(in MotorState state, uint serverTick, byte epoch)
        {
            MotorStateFlags flags = MotorStateFlags.None;
            if (state.Grounded)
            {
                flags |= MotorStateFlags.Grounded;
            }

            if (state.Sprinting)
            {
                flags |= MotorStateFlags.Sprinting;
            }

            return new MotorSnapshot
            {
                ServerTick = serverTick,
                Position = state.Position,
                Yaw = MotorQuantization.QuantizeYaw(state.Yaw),
                PlanarSpeed =
                    MotorQuantization.QuantizeSpeed(state.PlanarVelocity.magnitude),
                VerticalSpeed = MotorQuantization.QuantizeSpeed(state.Velocity.y),
                Flags = flags,
                Epoch = epoch,
                JumpCount = state.JumpCount
            };
        }

        /// <summary>True when this snapshot is worth sending given the last one sent (change gating).</summary>
        public bool DiffersFrom(in MotorSnapshot previous)
        {
            // Any change to a discrete field is always sent, whatever the size of the motion
            // change.
            if (Flags != previous.Flags || Epoch != previous.Epoch || JumpCount != previous.JumpCount
                || HitCount != previous.HitCount || Action != previous.Action)
            {
                return true;
            }

            if ((Position - previous.Position).sqrMagnitude > PositionThreshold * PositionThreshold)
            {
                return true;
            }

            // NaN positions always differ (NaN > threshold is false, so the line above would otherwise drop
            // every NaN state).
            if (float.IsNaN(Position.x) || float.IsNaN(Position.y) || float.IsNaN(Position.z))
            {
                return true;
            }

            // Circular 65536-step distance: the wrap neighbour (65535 → 0) counts as 1.
            int yawDelta = Math.Abs(Yaw - previous.Yaw);
            // For example, 65530 against 10 gives a raw delta of 65520, which becomes 16.
            if (yawDelta > MotorQuantization.YawSteps / 2)
            {
                yawDelta = MotorQuantization.YawSteps - yawDelta;
            }

            return yawDelta > YawThresholdCodes
                   || Math.Abs(PlanarSpeed - previous.PlanarSpeed) > SpeedThresholdCodes
                   || Math.Abs(VerticalSpeed - previous.VerticalSpeed) > SpeedThresholdCodes;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // The field order here defines the wire layout and must match WireSize; reordering it
            // breaks older peers.
            serializer.SerializeValue(ref ServerTick);
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Yaw);
            serializer.SerializeValue(ref PlanarSpeed);
            serializer.SerializeValue(ref VerticalSpeed);
            serializer.SerializeValue(ref Flags);
            serializer.SerializeValue(ref Epoch);
            serializer.SerializeValue(ref JumpCount);
            serializer.SerializeValue(ref HitCount);
            serializer.SerializeValue(ref Action);
        }

        public bool Equals(MotorSnapshot other)
        {
            return ServerTick == other.ServerTick && Position.Equals(other.Position) && Yaw == other.Yaw
                   && PlanarSpeed == other.PlanarSpeed && VerticalSpeed == other.VerticalSpeed && Flags == other.Flags
                   && Epoch == other.Epoch && JumpCount == other.JumpCount && HitCount == other.HitCount
                   && Action == other.Action;
        }

        public override bool Equals(object obj)
        {
            return obj is MotorSnapshot other && Equals(other);
        }

        public override int GetHashCode()
        {
            // PlanarSpeed, VerticalSpeed, Flags and JumpCount are left out of the hash; equal
            // snapshots still hash equal.
            return (((((unchecked((int)ServerTick) * 397 ^ Position.GetHashCode()) * 397) ^ Yaw) * 397 ^ Epoch) * 397 ^ HitCount) * 397 ^ Action;
        }

        private static bool IsFiniteValue(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
