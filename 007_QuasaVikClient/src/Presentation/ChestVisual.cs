using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Client-owned lid motion for the chest prefab. The server replicates only open/closed through
    /// ChestController; this component interpolates locally and never drives gameplay.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ChestVisual : MonoBehaviour
    {
        [SerializeField] private Transform lidHinge;
        /// <summary>
        /// The lid rotates about the hinge's local X axis. The sign of the angle picks the opening
        /// direction for this prefab.
        /// </summary>
        [SerializeField] private float openAngle = -110f;
        [SerializeField] private float openSeconds = 0.35f;
        [SerializeField] private float closeSeconds = 0.25f;
        [SerializeField] private bool startOpen;

        private float m_Amount;
        private bool m_Open;

        public bool IsOpen => m_Open;

        public Transform LidHinge => lidHinge;

        /// <summary>Pure pose sampler isolated for tests: smooth opening without an Animator asset.</summary>
        public static Quaternion LidRotation(float amount, float openAngle)
        {
            // Clamping keeps an out-of-range amount from over-rotating. The smoothstep maps 0.25
            // to 0.15625 and 0.5 to 0.5.
            float eased = Mathf.Clamp01(amount);
            eased = eased * eased * (3f - 2f * eased);
            return Quaternion.Euler(openAngle * eased, 0f, 0f);
        }

        /// <summary>
        /// Applies replicated state. Runtime spawn and snapshot changes animate; scene load and tests may
        /// set instantly without waiting on frame ticks.
        /// </summary>
        public void SetOpen(bool open, bool instant = false)
        {
            m_Open = open;
            // An inactive or disabled component never gets Update, so it snaps straight to the
            // pose. Otherwise Update animates toward the new state.
            if (instant || !isActiveAndEnabled)
            {
                m_Amount = open ? 1f : 0f;
                Apply();
            }
        }

        private void Awake()
        {
            // Outside play mode the presentation check is skipped and the chest is posed normally.
            if (Application.isPlaying && !ClientContext.ShouldPresent)
            {
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                enabled = false;
                return;
            }
            // Instant, so the chest shows its starting pose on the first frame.
            SetOpen(startOpen, true);
        }

        private void Update()
        {
            float target = m_Open ? 1f : 0f;
            // Stops writing the hinge every frame once the lid is at rest.
            if (Mathf.Approximately(m_Amount, target)) return;
            float seconds = m_Open ? openSeconds : closeSeconds;
            // The step is a fraction of full travel per frame: at 60 FPS with 0.35 s that is about
            // 0.048. Durations of 0.001 s or less jump in one frame instead of dividing by a
            // near-zero value.
            m_Amount = Mathf.MoveTowards(m_Amount, target,
                seconds > 0.001f ? Time.deltaTime / seconds : 1f);
            Apply();
        }

        private void Apply()
        {
            if (lidHinge != null) lidHinge.localRotation = LidRotation(m_Amount, openAngle);
        }
    }
}
