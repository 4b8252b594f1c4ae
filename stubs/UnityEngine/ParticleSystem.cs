// Stand-in for UnityEngine.ParticleSystem: play state, start colour and emit counts are kept; no particles are simulated.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
        [NonSerialized] bool m_Playing;
        [NonSerialized] int m_Emitted;
        MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);

        public void Play(bool withChildren)
        {
            m_Playing = true;
            if (withChildren) ForChildren(p => p.Play(false));
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Emitted = 0;
            if (withChildren) ForChildren(p => p.Stop(false, stopBehavior));
        }

        public void Clear(bool withChildren)
        {
            m_Emitted = 0;
            if (withChildren) ForChildren(p => p.Clear(false));
        }

        public void Emit(EmitParams emitParams, int count) => m_Emitted += Math.Max(0, count);

        void ForChildren(Action<ParticleSystem> action)
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (p != this) action(p);
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system) { m_System = system; }

            public MinMaxGradient startColor
            {
                get => m_System.m_StartColor;
                set => m_System.m_StartColor = value;
            }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
                colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }

            public Color color
            {
                get => colorMax;
                set => colorMin = colorMax = value;
            }
        }
    }
}
