using UnityEngine;

namespace QuasaVik.Gameplay.Player
{
    /// <summary>
    /// Hides the owner's reconciliation corrections: the rendered avatar keeps the position it
    /// had before a correction as an offset that decays with a half-life. A correction further
    /// than the snap distance is shown at once. Knockback corrections use their own, usually
    /// shorter, half-life and snap distance.
    /// </summary>
    public sealed class MotorErrorSmoother
    {
        private readonly float m_HalfLife;
        private readonly float m_SnapDistance;
        private readonly float m_KnockbackHalfLife;
        private readonly float m_KnockbackSnapDistance;
        private float m_ActiveHalfLife;

        public MotorErrorSmoother(float halfLife, float snapDistance, float knockbackHalfLife, float knockbackSnapDistance)
        {
            m_HalfLife = halfLife;
            m_SnapDistance = snapDistance;
            m_KnockbackHalfLife = knockbackHalfLife;
            m_KnockbackSnapDistance = knockbackSnapDistance;
            m_ActiveHalfLife = halfLife;
        }

        // Added to the predicted position when rendering.
        public Vector3 Offset { get; private set; }

        public void Reset()
        {
            Offset = Vector3.zero;
            m_ActiveHalfLife = m_HalfLife;
        }

        public void AddCorrection(Vector3 from, Vector3 to)
        {
            Add(from, to, m_HalfLife, m_SnapDistance);
        }

        public void AddKnockback(Vector3 from, Vector3 to)
        {
            Add(from, to, m_KnockbackHalfLife, m_KnockbackSnapDistance);
        }

        public void Update(float deltaTime)
        {
            if (!(m_ActiveHalfLife > 0f))
            {
                Offset = Vector3.zero;
                return;
            }

            if (deltaTime > 0f)
            {
                Offset *= Mathf.Pow(0.5f, deltaTime / m_ActiveHalfLife);
            }
        }

        private void Add(Vector3 from, Vector3 to, float halfLife, float snapDistance)
        {
            Vector3 offset = Offset + (from - to);
            m_ActiveHalfLife = halfLife;
            Offset = offset.magnitude > snapDistance || float.IsNaN(offset.x) ? Vector3.zero : offset;
        }
    }
}
