using System;
using UnityEngine;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    ///     One quantized redundant-window entry of the client→server input wire: (x,z) in ±1/127 units (tied
    ///     away from zero), yaw in 65536 steps over 360 degrees, the button bits the sim consumes. Identical
    ///     entries are identical byte arrays.
    /// </summary>
    public struct MotorInputCommand : IEquatable<MotorInputCommand>
    {
        /// <summary> MoveX + MoveY + Yaw + Buttons. </summary>
        public const int WireSize = 1 + 1 + 2 + 1;

        /// <summary>
        ///     Relative slack above magnitude 1 tolerated before a quantized move pair counts as over-long.
        /// </summary>
        public const float MoveClampSlack = 0.01f;

        public sbyte MoveX;
        public sbyte MoveY;
        public ushort Yaw;
        public MotorButtons Buttons;

        /// <summary> Quantize an input intent (move/yaw/buttons) into the wire command. </summary>
        public static MotorInputCommand FromInput(in MotorInput input)
        {
            Vector2 move = input.Move;
            if (float.IsNaN(move.x) || float.IsNaN(move.y)
                || float.IsInfinity(move.x) || float.IsInfinity(move.y))
            {
                move = Vector2.zero;
            }

            sbyte quantizedMoveX = MotorQuantization.QuantizeAxis(move.x);
            sbyte quantizedMoveY = MotorQuantization.QuantizeAxis(move.y);
            // Quantising each axis separately can push the pair past the unit circle; for example,
            // (0.9, 0.9) becomes (114, 114), radius about 161.
            if (IsOverLong(quantizedMoveX, quantizedMoveY))
            {
                // The length is non-zero here, because an over-long pair cannot come from a zero
                // vector.
                move = move / move.magnitude;
                quantizedMoveX = MotorQuantization.QuantizeAxis(move.x);
                quantizedMoveY = MotorQuantization.QuantizeAxis(move.y);
            }

            return new MotorInputCommand
            {
                MoveX = quantizedMoveX,
                MoveY = quantizedMoveY,
                Yaw = MotorQuantization.QuantizeYaw(input.Yaw),
                Buttons = input.Buttons & (MotorButtons.Jump | MotorButtons.Sprint | MotorButtons.Attack
                                                             | MotorButtons.Interact | MotorButtons.Crouch
                                                             | MotorButtons.Use)
            };
        }

        /// <summary>
        ///     True when a bit outside the six sim-consumed buttons is set, either component is -128, or the
        ///     code pair is over-long. Check it on the decoded batch BEFORE Sanitized, which remaps -128 to -127.
        /// </summary>
        public bool IsMalformed =>
            (Buttons & ~(MotorButtons.Jump | MotorButtons.Sprint | MotorButtons.Attack
                         | MotorButtons.Interact | MotorButtons.Crouch | MotorButtons.Use)) != 0
            || MoveX == -128
            || MoveY == -128
            || IsOverLong(MoveX, MoveY);

        /// <summary>
        ///     The same movement direction through the normal walk sanitizer: buttons outside the six
        ///     sim-consumed bits cleared, and an over-long move normalised.
        /// </summary>
        public MotorInputCommand Sanitized()
        {
            // -128 has no mirror code at +128, so it is moved to -127 to keep the axis symmetric.
            sbyte moveX = MoveX == -128 ? (sbyte)-127 : MoveX; // defense in depth; the guard rejects first
            sbyte moveY = MoveY == -128 ? (sbyte)-127 : MoveY;
            if (IsOverLong(moveX, moveY))
            {
                var move = new Vector2(MotorQuantization.DequantizeAxis(moveX),
                    MotorQuantization.DequantizeAxis(moveY));
                move /= move.magnitude;
                moveX = MotorQuantization.QuantizeAxis(move.x);
                moveY = MotorQuantization.QuantizeAxis(move.y);
            }

            return new MotorInputCommand
            {
                MoveX = moveX,
                MoveY = moveY,
                Yaw = Yaw,
                Buttons = Buttons & (MotorButtons.Jump | MotorButtons.Sprint | MotorButtons.Attack
                                                       | MotorButtons.Interact | MotorButtons.Crouch
                                                       | MotorButtons.Use)
            };
        }

        private static bool IsOverLong(int x, int y)
        {
            // 127 × 1.01 = 128.27, so (127, 0) passes but (90, 90), radius about 127.3, also
            // passes, while (127, 20) fails.
            const float radius = MotorQuantization.AxisScale * (1f + MoveClampSlack);
            return x * x + y * y > radius * radius;
        }

        /// <summary> Dequantized input the sim replays (components back onto ±1/127). </summary>
        public MotorInput ToInput()
        {
            return new MotorInput(
                new Vector2(MotorQuantization.DequantizeAxis(MoveX),
                    MotorQuantization.DequantizeAxis(MoveY)),
                MotorQuantization.DequantizeYaw(Yaw),
                Buttons);
        }

        public bool Equals(MotorInputCommand other)
        {
            return MoveX == other.MoveX && MoveY == other.MoveY && Yaw == other.Yaw && Buttons == other.Buttons;
        }

        public override bool Equals(object obj)
        {
            return obj is MotorInputCommand other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Yaw shifted by 16 is XORed with the buttons shifted by 3, so the high yaw bits and
            // the button bits overlap in the hash.
            return (MoveX & 0xff) | ((MoveY & 0xff) << 8) | ((Yaw << 16) ^ ((byte)Buttons << 3));
        }
    }
}
