using UnityEngine;

namespace QuasaVik.Client.Presentation
{
    /// <summary>
    /// Ring of pre-instantiated copies of a particle prefab.
    ///
    /// Reservations rotate rather than waiting for a copy to come free: when they outnumber the ring
    /// the oldest copy is cleared and reused.
    /// </summary>
    public sealed class VfxPool
    {
        /// <summary>
        /// Root particle system of each copy, indexed by slot; the one Emit returns and restarts.
        /// </summary>
        private readonly ParticleSystem[] m_Roots;
        /// <summary>
        /// Every particle system in each copy, inactive children included, in the same order as
        /// m_BaseColors.
        /// </summary>
        private readonly ParticleSystem[][] m_Systems;
        /// <summary>
        /// Start colors captured at creation, so repeated tinting always multiplies the original
        /// and never compounds an earlier tint.
        /// </summary>
        private readonly ParticleSystem.MinMaxGradient[][] m_BaseColors;
        /// <summary>
        /// Slot handed out next; always in 0..Size-1.
        /// </summary>
        private int m_Next;

        private VfxPool(int size)
        {
            m_Roots = new ParticleSystem[size];
            m_Systems = new ParticleSystem[size][];
            m_BaseColors = new ParticleSystem.MinMaxGradient[size][];
        }

        public int Size => m_Roots.Length;

        public int NextIndex => m_Next;

        public ParticleSystem this[int index] => m_Roots[index];

        /// <summary>
        /// Instantiates <paramref name="size"/> copies under <paramref name="parent"/>, or returns null
        /// for a missing prefab, a non-positive size or a prefab that is not a particle system.
        /// </summary>
        public static VfxPool Create(GameObject prefab, int size, Transform parent, string poolName)
        {
            if (prefab == null || size <= 0 || prefab.GetComponent<ParticleSystem>() == null)
            {
                return null;
            }
            var pool = new VfxPool(size);
            for (var i = 0; i < size; i++)
            {
                var instance = Object.Instantiate(prefab, parent);
                instance.name = poolName + i;
                pool.m_Roots[i] = instance.GetComponent<ParticleSystem>();
                var systems = instance.GetComponentsInChildren<ParticleSystem>(true);
                var colors = new ParticleSystem.MinMaxGradient[systems.Length];
                for (var s = 0; s < systems.Length; s++)
                {
                    // main is a struct view onto the system, so reading startColor here copies its
                    // current value.
                    colors[s] = systems[s].main.startColor;
                }
                pool.m_Systems[i] = systems;
                pool.m_BaseColors[i] = colors;
            }
            return pool;
        }

        /// <summary>Next copy in rotation, positioned at <paramref name="position"/>, started.</summary>
        public ParticleSystem Emit(Vector3 position)
        {
            // The slot index is only needed for tinting, so it is discarded.
            var system = Take(out _);
            if (system != null)
            {
                Restart(system, position);
            }
            return system;
        }

        /// <summary>
        /// Next copy with each system's original start color multiplied by <paramref name="tint"/>.
        /// Constant colors and the bounds of a two-color start are multiplied; gradients are left as
        /// they are.
        /// </summary>
        public ParticleSystem Emit(Vector3 position, Color tint)
        {
            var system = Take(out var slot);
            if (system == null)
            {
                return null;
            }
            var systems = m_Systems[slot];
            var baseColors = m_BaseColors[slot];
            for (var s = 0; s < systems.Length; s++)
            {
                // A child destroyed after creation leaves a null entry; skip it rather than throw.
                if (systems[s] == null)
                {
                    continue;
                }
                // Assigning through this local writes to the system, since main is a module handle
                // rather than a copy of the data.
                var main = systems[s].main;
                main.startColor = Tint(baseColors[s], tint);
            }
            Restart(system, position);
            return system;
        }

        public static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient color, Color tint)
        {
            switch (color.mode)
            {
                case ParticleSystemGradientMode.Color:
                    // Example: white (1,1,1,1) times tint (1,0.5,0,1) gives (1,0.5,0,1); alpha is
                    // multiplied too.
                    return new ParticleSystem.MinMaxGradient(color.color * tint);
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(color.colorMin * tint, color.colorMax * tint);
                default:
                    return color;
            }
        }

        private ParticleSystem Take(out int index)
        {
            // Rotation never checks whether the copy is still playing; Restart's Clear cuts off
            // its previous burst.
            index = m_Next;
            // Example with size 4: slots go 0,1,2,3,0; size is at least 1, so the modulo never
            // divides by zero.
            m_Next = (m_Next + 1) % m_Roots.Length;
            return m_Roots[index];
        }

        private static void Restart(ParticleSystem ps, Vector3 position)
        {
            ps.transform.position = position;
            // Clear before Play so particles from the previous use do not appear at the new
            // position.
            ps.Clear(true);
            ps.Play(true);
        }
    }
}
