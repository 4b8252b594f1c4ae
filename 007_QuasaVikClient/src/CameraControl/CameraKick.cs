using UnityEngine;

namespace QuasaVik.Client.CameraControl
{
    /// <summary>
    /// The camera's short rotational shock: a critically damped spring around zero, offset in
    /// degrees, that an attack kicks.
    /// </summary>
    /// <remarks>
    /// A plain value, integrated once per render frame and read by the pose assembly as one
    /// more degree term. The step is analytic in delta-time, and non-finite kicks or steps
    /// leave the spring unchanged.
    /// </remarks>
    public struct CameraKick
    {
        /// <summary>The spring's natural frequency, rad/s, used when
        /// <see cref="Frequency"/> is not set.</summary>
        public const float DefaultFrequency = 40f;

        /// <summary>Per-axis maximum degrees the spring may sit from rest.</summary>
        public const float MaxDegrees = 8f;

        /// <summary>
        /// Euler's number: a kick of d * omega * e on a spring at rest peaks at d degrees after
        /// 1/omega s.
        /// </summary>
        const float E = 2.7182817f;

        /// <summary>The shake's current degrees, read once per render frame by the pose
        /// assembly.</summary>
        public Vector3 Offset;

        /// <summary>The spring's velocity, degrees per second.</summary>
        public Vector3 Velocity;

        /// <summary>The spring's natural frequency, rad/s; zero, negative or NaN uses
        /// <see cref="DefaultFrequency"/>.</summary>
        public float Frequency;

        /// <summary>
        /// Negated comparison so zero, negative and NaN all fall back to 40 rad/s.
        /// </summary>
        float Omega => !(Frequency > 0f) ? DefaultFrequency : Frequency;

        /// <summary>
        /// Adds another kick in degrees: each call adds degrees * omega * e to the spring's
        /// velocity, so every kick in a burst stacks. Non-finite kicks never enter the spring.
        /// </summary>
        public void AddKick(Vector3 degrees)
        {
            if (!IsFinite(degrees))
                return;

            // Example: an 8-degree kick at 40 rad/s adds about 870 deg/s and peaks near 8 degrees
            // after 0.025 s.
            Velocity += degrees * (Omega * E);
        }

        /// <summary>
        /// Advances the spring by <paramref name="deltaTime"/> and returns its offset in
        /// degrees. Settles flat once both position and velocity are below epsilon, so a
        /// quiet spring reads exact zero.
        /// </summary>
        public Vector3 Step(float deltaTime)
        {
            if (!(deltaTime > 0f) || float.IsInfinity(deltaTime))
                return Offset; // a first frame, a stalled one, or a corrupt step: hold the pose

            // Closed form of x'' + 2*omega*x' + omega^2*x = 0 over the step.
            float omega = Omega;
            float decay = Mathf.Exp(-omega * deltaTime);

            // Uses the old offset and velocity; velocity is overwritten only after both new values
            // are formed from them.
            Vector3 anticipated = Velocity + Offset * omega;
            Vector3 next = (Offset + anticipated * deltaTime) * decay;
            Velocity = (Velocity - anticipated * (omega * deltaTime)) * decay;
            // Each axis is held within plus or minus 8 degrees.
            Offset = Clamp(next);

            // Thresholds are squared lengths: about 1e-5 degrees of offset and 1e-4 deg/s of
            // velocity.
            if (Offset.sqrMagnitude < 0.0000000001f && Velocity.sqrMagnitude < 0.00000001f)
            {
                Offset = Vector3.zero;
                Velocity = Vector3.zero;
            }
            return Offset;
        }

        /// <summary>Clears everything: a new body or a rebuilt rig must not inherit a stale
        /// shake.</summary>
        public void Reset()
        {
            Offset = Vector3.zero;
            Velocity = Vector3.zero;
        }

        static Vector3 Clamp(Vector3 v)
        {
            return new Vector3(
                Mathf.Clamp(v.x, -MaxDegrees, MaxDegrees),
                Mathf.Clamp(v.y, -MaxDegrees, MaxDegrees),
                Mathf.Clamp(v.z, -MaxDegrees, MaxDegrees));
        }

        static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                   !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
    }
}
