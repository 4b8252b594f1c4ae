using UnityEngine;


#nullable enable

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Client-only idle presentation for a pickup: <see cref="Update"/> gently bobs and spins
    /// the visual child on top of its authored pose. The motion is derived from local time
    /// plus a per-pickup phase taken from its world position, so it needs no network sync.
    /// On instances that do not present, all child renderers are disabled.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PickupVisual : MonoBehaviour
    {
        /// <summary>Lowest height of the visual above the pivot, in metres.</summary>
        [SerializeField]
        private float hoverHeight = 0.1f;

        /// <summary>Vertical travel of the bob, in metres.</summary>
        [SerializeField]
        private float bobAmplitude = 0.04f;

        /// <summary>Seconds per full bob cycle.</summary>
        [SerializeField]
        private float bobPeriodSeconds = 2.6f;

        /// <summary>Rotation speed around the vertical axis, in degrees per second.</summary>
        [SerializeField]
        private float spinDegreesPerSecond = 40f;

        [SerializeField]
        private Transform visual = null!;

        /// <summary>Per-pickup phase from its world position, so nearby pickups do not move
        /// in unison.</summary>
        private float m_Phase;

        /// <summary>The visual's authored local rotation; the spin is applied on top of it.</summary>
        private Quaternion m_BaseRotation;

        /// <summary>The child that bobs and spins.</summary>
        public Transform? Visual => visual;

        /// <summary>Local (relative) height of the visual: the bob sine, shifted so it
        /// never dips below <paramref name="hover"/>.</summary>
        /// <param name="t">Seconds since the bob's phase origin.</param>
        public static float HeightAt(float t, float hover, float amplitude, float period)
        {
            // A near-zero or negative period would divide by almost zero; the visual then rests at
            // hover height.
            if (period <= 0.001f)
            {
                return hover;
            }
            // The sine is remapped from -1..1 to 0..1, so the height runs from hover to hover +
            // amplitude. With 0.1 and 0.04: 0.1 to 0.14.
            return hover + amplitude * (0.5f + 0.5f * Mathf.Sin(t * 2f * Mathf.PI / period));
        }

        private void Awake()
        {
            // Instances that do not present render nothing.
            if (!ClientContext.ShouldPresent)
            {
                // Inactive children are included, so renderers enabled later in the hierarchy also
                // stay off.
                foreach (var presentationRenderer in GetComponentsInChildren<Renderer>(true))
                {
                    presentationRenderer.enabled = false;
                }
                enabled = false;
                return;
            }
            // Nothing to animate without a visual.
            if (visual == null)
            {
                enabled = false;
                return;
            }
            var pos = transform.position;
            // Phase comes from world position, so every client derives the same value for the same
            // pickup, wrapped into one bob period.
            m_Phase = Mathf.Repeat(pos.x * 0.37f + pos.z * 0.61f, bobPeriodSeconds);
            m_BaseRotation = visual.localRotation;
        }

        private void Update()
        {
            // Scaled time, so the bob and spin freeze while the game is paused.
            var t = Time.time + m_Phase;
            visual!.localPosition = new Vector3(
                0f,
                HeightAt(t, hoverHeight, bobAmplitude, bobPeriodSeconds),
                0f);
            // The spin angle is not wrapped and grows with time; the phase offset also shifts the
            // starting angle.
            visual.localRotation = Quaternion.Euler(0f, t * spinDegreesPerSecond, 0f) * m_BaseRotation;
        }
    }
}
