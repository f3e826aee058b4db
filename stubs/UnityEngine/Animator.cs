// Stand-in for Unity's Animator: its parameters and layers come from the RuntimeAnimatorController, and
// SetBool, SetFloat, SetTrigger and SetLayerWeight store values that can be read back. Nothing animates.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimatorControllerParameter
    {
        public string name;
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> Parameters = new List<AnimatorControllerParameter>();
        internal readonly List<string> Layers = new List<string>();
    }

    public class Animator : Component
    {
        private Dictionary<int, float> _floats = new Dictionary<int, float>();
        private Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        private Dictionary<int, int> _triggers = new Dictionary<int, int>();
        private Dictionary<int, float> _layerWeights = new Dictionary<int, float>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController == null
            ? new AnimatorControllerParameter[0] : runtimeAnimatorController.Parameters.ToArray();
        public int layerCount => runtimeAnimatorController?.Layers.Count ?? 0;
        public string GetLayerName(int index) => runtimeAnimatorController.Layers[index];
        public void SetLayerWeight(int index, float weight) => _layerWeights[index] = weight;
        public float GetLayerWeight(int index) => _layerWeights.TryGetValue(index, out float w) ? w : (index == 0 ? 1f : 0f);

        /// <summary>
        /// Stores a value for any id, even one that no controller parameter has; Unity ignores such
        /// ids and logs a warning.
        /// </summary>
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => _bools.TryGetValue(StringToHash(name), out bool v) && v;

        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime)
        {
            float cur = GetFloat(name);
            SetFloat(StringToHash(name), dampTime <= 0f ? value : cur + (value - cur) * Mathf.Clamp01(deltaTime / (dampTime + deltaTime)));
        }
        public float GetFloat(string name) => _floats.TryGetValue(StringToHash(name), out float v) ? v : 0f;

        /// <summary>
        /// Each call adds to a count that nothing consumes; in Unity a trigger stays set until a
        /// transition uses it or ResetTrigger clears it.
        /// </summary>
        public void SetTrigger(int id) => _triggers[id] = (_triggers.TryGetValue(id, out int n) ? n : 0) + 1;
        /// <summary>Stand-in only: how often a trigger has been set.</summary>
        public int GetTriggerCount(string name) => _triggers.TryGetValue(StringToHash(name), out int n) ? n : 0;

        internal override void OnCloned()
        {
            _floats = new Dictionary<int, float>(_floats);
            _bools = new Dictionary<int, bool>(_bools);
            _triggers = new Dictionary<int, int>(_triggers);
            _layerWeights = new Dictionary<int, float>(_layerWeights);
        }
    }
}
