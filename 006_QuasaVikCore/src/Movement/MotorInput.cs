using System;
using UnityEngine;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    ///     Movement intent for one deterministic simulation step.
    /// </summary>
    public struct MotorInput : IEquatable<MotorInput>
    {
        /// <summary> Walk axes, magnitude ≤ 1 (sim treats x=strafe/y=forward relative to the yaw). </summary>
        public Vector2 Move;

        /// <summary> Aim yaw in degrees [0,360): the facing direction IS the yaw. </summary>
        public float Yaw;

        /// <summary>
        /// Button bits the sim reads through Jump, Sprint and Use; WithoutEdges and Frozen clear
        /// subsets of them.
        /// </summary>
        public MotorButtons Buttons;

        public MotorInput(Vector2 move, float yaw, MotorButtons buttons)
        {
            Move = move;
            Yaw = yaw;
            Buttons = buttons;
        }

        public bool Jump => (Buttons & MotorButtons.Jump) != 0;
        public bool Sprint => (Buttons & MotorButtons.Sprint) != 0;
        public bool Use => (Buttons & MotorButtons.Use) != 0;

        /// <summary> Still, given yaw — the idle intent. </summary>
        public static MotorInput Idle(float yaw)
        {
            return new MotorInput(Vector2.zero, yaw, MotorButtons.None);
        }

        /// <summary>
        ///     The same command without its edge buttons (jump, attack, interact), so a replayed command never
        ///     fires them again.
        /// </summary>
        public MotorInput WithoutEdges()
        {
            // Sprint, Crouch and Use are held states, so they survive the replay and the replayed
            // tick still moves the same way.
            return new MotorInput(Move, Yaw, Buttons & ~(MotorButtons.Jump | MotorButtons.Attack | MotorButtons.Interact));
        }

        /// <summary>
        ///     Mask the driver's intent out of this command: no movement, no jump, no sprint. The yaw and the
        ///     remaining buttons are kept.
        /// </summary>
        public MotorInput Frozen()
        {
            // Attack, Interact, Crouch and Use stay set, so a frozen mover can still act and turn.
            return new MotorInput(Vector2.zero, Yaw, Buttons & ~(MotorButtons.Jump | MotorButtons.Sprint));
        }

        public bool Equals(MotorInput other)
        {
            return Move.Equals(other.Move) && Yaw.Equals(other.Yaw) && Buttons == other.Buttons;
        }

        public override bool Equals(object obj)
        {
            return obj is MotorInput other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Buttons is truncated to a byte here, so only its low eight bits feed the hash.
            return (((Move.GetHashCode() * 397) ^ Yaw.GetHashCode()) * 397) ^ (byte)Buttons;
        }
    }
}
