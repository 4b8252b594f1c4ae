// Stand-in for UnityEngine.Animator: parameters and layer weights are stored and read back; with no animation
// playing, state and transition info stay at their defaults.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Animator parameters, triggers and layer weights are kept in dictionaries keyed by hash, with
    /// no controller asset behind them. Unlike Unity, the controller's contents are never read.
    /// </summary>
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class RuntimeAnimatorController : Object
    {
    }

    public class AnimatorControllerParameter
    {
        public int nameHash { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool loop { get; internal set; }
    }

    public struct AnimatorTransitionInfo
    {
        public float normalizedTime { get; internal set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();

        public static int StringToHash(string name)
        {
            // A stable 32-bit hash of the name (FNV-1a).
            uint h = 2166136261;
            foreach (char c in name ?? string.Empty)
            {
                h ^= c;
                h *= 16777619;
            }
            return (int)h;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;
        /// <summary>
        /// There is one layer whenever any controller is set, and parameters is always empty. Unity
        /// reports the controller's own layers and parameters.
        /// </summary>
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;
        public AnimatorControllerParameter[] parameters => Array.Empty<AnimatorControllerParameter>();

        public string GetLayerName(int layerIndex) => layerIndex == 0 && layerCount > 0 ? "Base Layer" : null;
        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;

        public float GetFloat(int id) => m_Floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetFloat(int id, float value) => m_Floats[id] = value;

        // Damped towards value as the engine does: exponential approach with time constant dampTime.
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            m_Floats[id] = dampTime <= 0f ? value : current + (value - current) * (1f - (float)Math.Exp(-deltaTime / dampTime));
        }

        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out bool v) && v;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public void SetTrigger(int id) => m_Bools[id] = true;
        public void ResetTrigger(int id) => m_Bools[id] = false;
    }
}
