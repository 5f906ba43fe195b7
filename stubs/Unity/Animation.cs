// Stand-in for UnityEngine's Animator (UnityEngine.AnimationModule): the controller lists the
// parameters, layers and states the host gives it; the animator keeps parameter values, each
// layer's weight and current state, and completes a cross-fade on Update. Nothing is posed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public class AnimatorControllerParameter : Il2CppSystem.Object
    {
        public AnimatorControllerParameter() { }
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> Parameters = new();
        internal readonly List<(string name, List<string> states)> Layers = new();

        public RuntimeAnimatorController() { }
        public RuntimeAnimatorController(IntPtr pointer) : base(pointer) { }

        /// <summary>Declares a parameter (the host's side: what the controller asset holds).</summary>
        public void AddParameter(AnimatorControllerParameter parameter) => Parameters.Add(parameter);
        /// <summary>Declares a layer and its states; the first state is the default one.</summary>
        public void AddLayer(string name, params string[] states) => Layers.Add((name, states.ToList()));
    }

    public class Avatar : Object
    {
        public Avatar() { }
        public Avatar(IntPtr pointer) : base(pointer) { }
        public bool isHuman { get; set; }
        public bool isValid { get; set; } = true;
    }

    public struct AnimatorStateInfo
    {
        internal string LayerName, StateName;
        public int shortNameHash => StateName == null ? 0 : Animator.StringToHash(StateName);
        public int fullPathHash => StateName == null ? 0 : Animator.StringToHash(LayerName + "." + StateName);
        public float normalizedTime { get; internal set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _values = new();
        private readonly Dictionary<int, float> _weights = new();
        private readonly Dictionary<int, AnimatorStateInfo> _current = new();
        private readonly Dictionary<int, AnimatorStateInfo> _next = new();

        public Animator() { }
        public Animator(IntPtr pointer) : base(pointer) { }

        /// <summary>Unity's hash of a name: CRC-32 of its UTF-8 bytes.</summary>
        public static int StringToHash(string name)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            return unchecked((int)(c ^ 0xFFFFFFFFu));
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;

        private List<AnimatorControllerParameter> Params => runtimeAnimatorController?.Parameters ?? new List<AnimatorControllerParameter>();
        public int parameterCount => Params.Count;
        public AnimatorControllerParameter GetParameter(int index) => Params[index];
        public int layerCount => runtimeAnimatorController?.Layers.Count ?? 0;
        public string GetLayerName(int layerIndex) => runtimeAnimatorController.Layers[layerIndex].name;
        /// <summary>Layer 0 always weighs 1; the others 0 until set.</summary>
        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : _weights.TryGetValue(layerIndex, out var w) ? w : 0f;

        private AnimatorControllerParameter Param(int hash) => Params.FirstOrDefault(p => p.nameHash == hash);
        private T Get<T>(int hash, Func<AnimatorControllerParameter, T> fallback) =>
            _values.TryGetValue(hash, out var v) && v is T t ? t : Param(hash) is { } p ? fallback(p) : default;

        public bool GetBool(int id) => Get(id, p => p.defaultBool);
        /// <summary>
        /// Any hash is stored, even one the controller lacks or one of another type. Unity instead
        /// logs a warning that the parameter does not exist.
        /// </summary>
        public void SetBool(int id, bool value) => _values[id] = value;
        public int GetInteger(int id) => Get(id, p => p.defaultInt);
        public void SetInteger(int id, int value) => _values[id] = value;
        public float GetFloat(int id) => Get(id, p => p.defaultFloat);
        public void SetFloat(int id, float value) => _values[id] = value;
        /// <summary>Moves the value toward the target, reaching it in about dampTime.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime) =>
            SetFloat(id, dampTime <= 0f ? value : Mathf.Lerp(GetFloat(id), value, deltaTime / dampTime));

        private AnimatorStateInfo? StateOf(int layerIndex, int stateHash)
        {
            var layers = runtimeAnimatorController?.Layers;
            if (layers == null || layerIndex < 0 || layerIndex >= layers.Count) return null;
            var (layer, states) = layers[layerIndex];
            foreach (var s in states)
                if (StringToHash(s) == stateHash || StringToHash(layer + "." + s) == stateHash)
                    return new AnimatorStateInfo { LayerName = layer, StateName = s };
            return null;
        }

        public bool HasState(int layerIndex, int stateID) => StateOf(layerIndex, stateID) != null;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (_current.TryGetValue(layerIndex, out var s)) return s;
            var layers = runtimeAnimatorController?.Layers;
            if (layers == null || layerIndex < 0 || layerIndex >= layers.Count || layers[layerIndex].states.Count == 0) return default;
            return new AnimatorStateInfo { LayerName = layers[layerIndex].name, StateName = layers[layerIndex].states[0] };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => _next.TryGetValue(layerIndex, out var s) ? s : default;

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1)
        {
            // Layer -1 means layer 0 only, unlike Unity, which takes the first layer that holds
            // the state. A state that is not found is dropped without the warning Unity logs.
            int l = layer < 0 ? 0 : layer;
            var s = StateOf(l, stateHashName);
            // normalizedTransitionDuration is ignored: the next Update switches the state at once
            // instead of blending over that time.
            if (s != null) _next[l] = s.Value;
        }

        /// <summary>A pending cross-fade completes; nothing is posed, so no state's time moves on.</summary>
        public void Update(float deltaTime)
        {
            foreach (var l in _next.Keys.ToList()) { _current[l] = _next[l]; _next.Remove(l); }
        }

        /// <summary>Back to the controller's defaults: parameters and states.</summary>
        public void Rebind()
        {
            _values.Clear(); _current.Clear(); _next.Clear(); _weights.Clear();
        }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
        public float time { get; set; }
        public float value { get; set; }
    }

    /// <summary>A curve through its keys, evaluated by linear interpolation and held flat past the ends.</summary>
    public class AnimationCurve : Il2CppSystem.Object
    {
        private readonly List<Keyframe> _keys = new();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { _keys.AddRange(keys.OrderBy(k => k.time)); }
        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Count; i++)
                if (time <= _keys[i].time)
                {
                    var a = _keys[i - 1]; var b = _keys[i];
                    // Keys are joined by straight lines, unlike Unity, which interpolates using
                    // each key's tangents.
                    return Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time));
                }
            return _keys[^1].value;
        }
    }
}
