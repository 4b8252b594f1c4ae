using UnityEngine;

namespace QuasaVik.Gameplay.Player
{
    /// <summary>
    /// Server record of how far applied knockback has carried an avatar beyond its own movement,
    /// which its client may not have seen yet. The record lasts for the launch's flight time plus
    /// a grace; Reach reads it within a window after that. Default is an empty record.
    /// </summary>
    public struct ImpulseReachTracker
    {
        private double m_AppliedAt;
        private float m_Hold;
        private float m_Reach;
        private bool m_Active;

        public float Reach(double now, float window)
        {
            if (!m_Active)
            {
                return 0f;
            }

            double elapsed = now - m_AppliedAt;
            if (elapsed < 0.0 || elapsed > m_Hold + Mathf.Max(0f, window))
            {
                return 0f;
            }

            return m_Reach;
        }

        public void Clear()
        {
            m_Active = false;
            m_Reach = 0f;
            m_Hold = 0f;
            m_AppliedAt = 0.0;
        }

        public void Apply(double now, Vector3 impulse, float gravity, float grace)
        {
            // A new launch while the previous record is still held adds to it.
            if (!m_Active || now - m_AppliedAt > m_Hold)
            {
                m_Reach = 0f;
            }

            float flight = impulse.y > 0f && gravity > 0f ? 2f * impulse.y / gravity : 0f;
            m_AppliedAt = now;
            m_Hold = flight + Mathf.Max(0f, grace);
            m_Active = true;
        }

        // Adds the planar distance this tick's impulse allowance (m/s) lets the avatar travel.
        public void Step(float allowance, float deltaTime)
        {
            if (m_Active && allowance > 0f && deltaTime > 0f)
            {
                m_Reach += allowance * deltaTime;
            }
        }
    }
}
