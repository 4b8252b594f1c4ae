using Unity.Netcode;
using UnityEngine;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    ///     Server→owner authoritative motor state, carrying the client input tick it is the result of.
    ///     Observers consume <see cref="MotorSnapshot" /> instead.
    /// </summary>
    public struct MotorOwnerState : INetworkSerializeByMemcpy
    {
        /// <summary> The client sim tick this state is the result of; 0 when the motor never consumed any input. </summary>
        public uint AckTick;

        /// <summary> Server simulation clock the state belongs to. </summary>
        public uint ServerTick;

        /// <summary> Movable generation: resets on respawn, respatialize, map swap. </summary>
        public byte Epoch;

        /// <summary>
        /// Holds Grounded, Sprinting and HasAck; ToState reads only the first two back.
        /// </summary>
        public MotorStateFlags Flags;

        /// <summary> Jumps taken this airborne stretch — part of state so a replay never re-applies a jump impulse. </summary>
        public byte JumpCount;

        /// <summary>
        /// Impulse sequence number carried for the owner; From without it writes 0.
        /// </summary>
        public byte ImpulseSeq;

        public Vector3 Position;
        public Vector3 Velocity;

        /// <summary> Degrees [0,360). </summary>
        public float Yaw;

        /// <summary> Apex height of the current fall; ground code diffs it at touchdown. </summary>
        public float FallStartY;

        public bool HasAck => (Flags & MotorStateFlags.HasAck) != 0;

        /// <summary>
        ///     False if any float is NaN/Inf: the local owner must NEVER apply that.
        /// </summary>
        public bool IsFinite
        {
            get
            {
                return IsFiniteValue(Position.x) && IsFiniteValue(Position.y) && IsFiniteValue(Position.z)
                       && IsFiniteValue(Velocity.x) && IsFiniteValue(Velocity.y) && IsFiniteValue(Velocity.z)
                       && IsFiniteValue(Yaw) && IsFiniteValue(FallStartY);
            }
        }

        public static MotorOwnerState From(in MotorState state, uint ackTick, bool hasAck, uint serverTick,
                                           byte epoch)
        {
            // Same as the full overload with an impulse sequence of 0.
            return From(in state, ackTick, hasAck, serverTick, epoch, 0);
        }

        public static MotorOwnerState From(in MotorState state, uint ackTick, bool hasAck, uint serverTick,
                                           byte epoch, byte impulseSeq)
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

            if (hasAck)
            {
                flags |= MotorStateFlags.HasAck;
            }

            return new MotorOwnerState
            {
                AckTick = hasAck ? ackTick : 0u,
                ServerTick = serverTick,
                Epoch = epoch,
                Flags = flags,
                JumpCount = state.JumpCount,
                ImpulseSeq = impulseSeq,
                Position = state.Position,
                Velocity = state.Velocity,
                Yaw = state.Yaw,
                FallStartY = state.FallStartY
            };
        }

        public MotorState ToState()
        {
            return new MotorState
            {
                Position = Position,
                Velocity = Velocity,
                Yaw = Yaw,
                Grounded = (Flags & MotorStateFlags.Grounded) != 0,
                Sprinting = (Flags & MotorStateFlags.Sprinting) != 0,
                FallStartY = FallStartY,
                JumpCount = JumpCount
            };
        }

        private static bool IsFiniteValue(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
