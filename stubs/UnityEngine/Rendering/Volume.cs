// A stand-in for the Unity engine's API (not the engine): post-processing volumes, their profiles and parameters keep
// what is set (clamped parameters clamp, as in the engine); no image is processed. The upscaler registry holds no
// plug-ins: no vendor upscaler exists here.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public VolumeProfile sharedProfile;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        // A new component of type T; with overrides every parameter of it is marked as overridden.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T) throw new InvalidOperationException("Component already exists in the volume");
            var component = CreateInstance<T>();
            if (overrides)
                foreach (var f in typeof(T).GetFields())
                    if (f.GetValue(component) is VolumeParameter p) p.overrideState = true;
            components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public abstract class VolumeParameter
    {
        internal bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        T _value;

        public VolumeParameter(T value, bool overrideState)
        {
            _value = value;
            this.overrideState = overrideState;
        }

        internal virtual T value { get { return _value; } set { _value = value; } }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        readonly float _min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { _min = min; }

        internal override float value { get { return base.value; } set { base.value = Math.Max(value, _min); } }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        readonly float _min, _max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            _min = min; _max = max;
        }

        internal override float value { get { return base.value; } set { base.value = Math.Clamp(value, _min, _max); } }
    }

    public class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public abstract class UpscalerOptions : ScriptableObject
    {
        public string UpscalerName { get; set; }
    }

    public static class UpscalerRegistry
    {
        // Upscaler type -> (its options type, the name it registered under).
        public static Dictionary<Type, (Type, string)> s_RegisteredUpscalers = new Dictionary<Type, (Type, string)>();
    }
}
