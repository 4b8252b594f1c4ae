using QuasaVik.Core.Movement;
using UnityEngine;

namespace QuasaVik.Gameplay.Bots
{
    /// <summary>
    /// Everything a bot's control loop needs to turn "want to get there" into one MotorInput: aim eases
    /// toward the goal at a bounded turn rate, the forward move is only nonzero while roughly facing the
    /// target, and sprint/jump stay off unless the caller asks for them.
    /// </summary>
    public static class BotSteering
    {
        /// <summary>
        /// Yaw is in degrees in 0..360, with 0 facing +z and 90 facing +x, following Atan2(x, z).
        /// </summary>
        public static MotorInput Toward(Vector3 position, float currentYaw, Vector3 goal, float turnDegreesPerSecond, float deltaTime, bool sprint, bool jump, float sideStep = 0)
        {
            Vector3 to = goal - position;
            to.y = 0;

            // Within 0.1 m on the ground (0.01 squared) it goes idle and keeps its yaw. Sprint,
            // jump and sideStep are dropped as well.
            if (to.sqrMagnitude <= 0.01f)
            {
                return MotorInput.Idle(currentYaw);
            }

            float desired = Mathf.Repeat(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 360f);
            // For example, 420 deg/s over 0.02 s allows 8.4 degrees this tick. A negative rate or
            // delta clamps to 0, so no turn happens.
            float maxYawDelta = Mathf.Max(0, turnDegreesPerSecond) * Mathf.Max(0, deltaTime);
            float yaw = Mathf.Repeat(Mathf.MoveTowardsAngle(currentYaw, desired, maxYawDelta), 360f);

            // Move forward only while within 80 degrees of the goal; the rest of the turn happens in
            // place. Side-strafe remains available for combat arcing.
            float forwardWeight = Mathf.Abs(Mathf.DeltaAngle(yaw, desired)) < 80f ? 1f : 0f;
            float left = Mathf.Clamp(sideStep, -1f, 1f);
            // Clamped so strafing and walking forward together is no faster: (1, 1) becomes about
            // (0.707, 0.707).
            var move = Vector2.ClampMagnitude(new Vector2(left, forwardWeight), 1f);

            MotorButtons buttons = 0;
            // Sprint is dropped while turning in place, so it can't apply with zero forward input.
            if (sprint && forwardWeight > 0)
            {
                buttons |= MotorButtons.Sprint;
            }

            if (jump)
            {
                buttons |= MotorButtons.Jump;
            }

            return new MotorInput(move, yaw, buttons);
        }
    }
}
