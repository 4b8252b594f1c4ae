using UnityEngine;

namespace QuasaVik.Core.Movement
{
    /// <summary>
    /// Complete authoritative state of one motor for exactly one simulation tick.
    /// Server and client both advance this struct; equality is used for both
    /// prediction verification and desync detection.
    /// </summary>
    public struct MotorState : System.IEquatable<MotorState>
    {
        /// <summary>
        /// Position and Velocity compare with Vector3.Equals, which is exact per component, not
        /// Unity's approximate == operator.
        /// </summary>
        public Vector3 Position;
        public Vector3 Velocity;
        public float Yaw;
        public bool Grounded;
        public bool Sprinting;

        /// <summary>
        /// Y where the current unsupported fall began. Initialized to the
        /// starting Y so a mid-air spawn counts as a fall.
        /// </summary>
        public float FallStartY;

        /// <summary>Consecutive air jumps spent.</summary>
        public byte JumpCount;

        /// <summary>
        /// Builds a spawn state at rest. FallStartY equals the spawn height, so a later landing
        /// measures fall distance from where the motor appeared.
        /// </summary>
        public static MotorState At(Vector3 position, float yaw) => new MotorState
        {
            Position = position,
            Velocity = Vector3.zero,
            Yaw = yaw,
            Grounded = false, // authority resolves groundedness on the first consumed tick
            Sprinting = false,
            FallStartY = position.y,
            JumpCount = 0
        };

        /// <summary>Velocity on the horizontal plane.</summary>
        public Vector3 PlanarVelocity => new Vector3(Velocity.x, 0f, Velocity.z);

        /// <summary>
        /// Only yaw is stored, so the rotation is always upright about the world Y axis.
        /// </summary>
        public Quaternion Rotation => Quaternion.Euler(0f, Yaw, 0f);

        /// <summary>
        /// Exact equality. Motor arithmetic is deterministic for identical
        /// inputs on identical build/platform/settings, and prediction
        /// tolerance is zero: any divergence is a desync to record.
        /// </summary>
        public bool Equals(MotorState other) =>
            Position.Equals(other.Position) &&
            Velocity.Equals(other.Velocity) &&
            Yaw.Equals(other.Yaw) &&
            Grounded == other.Grounded &&
            Sprinting == other.Sprinting &&
            FallStartY.Equals(other.FallStartY) &&
            JumpCount == other.JumpCount;

        public override bool Equals(object obj) => obj is MotorState other && Equals(other);

        /// <summary>
        /// Hashes the same fields Equals compares, so equal states always hash equal. Grounded and
        /// Sprinting mix in distinct constants, so swapping the two flags changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            // Multiply and xor are allowed to wrap; overflow here is expected and carries no
            // meaning.
            unchecked
            {
                int hash = Position.GetHashCode();
                hash = hash * 397 ^ Velocity.GetHashCode();
                hash = hash * 397 ^ Yaw.GetHashCode();
                hash = hash * 397 ^ (Grounded ? 1 : 0);
                hash = hash * 397 ^ (Sprinting ? 2 : 0);
                hash = hash * 397 ^ FallStartY.GetHashCode();
                hash = hash * 397 ^ JumpCount;
                return hash;
            }
        }
    }
}
