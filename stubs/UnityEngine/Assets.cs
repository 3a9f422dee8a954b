// Stand-in for the Unity engine: data assets (ScriptableObject), Resources, AnimationCurve, evaluated as
// Unity does, by cubic Hermite interpolation between keyframes with their tangents, and Gradient.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.CallOn(instance, "Awake");
            Lifecycle.CallOn(instance, "OnEnable");
            return instance;
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) _keys.AddRange(keys);
            _keys.Sort((a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys => _keys.ToArray();

        public int length => _keys.Count;

        /// <summary>A straight line from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        /// <summary>A flat curve of value from timeStart to timeEnd.</summary>
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        /// <summary>The curve's value at time; before the first key or after the last, that key's value.</summary>
        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            Keyframe last = _keys[_keys.Count - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe k0 = _keys[i - 1];
            Keyframe k1 = _keys[i];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            float s = (time - k0.time) / dt;
            float s2 = s * s;
            float s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * k0.value + h10 * k0.outTangent * dt + h01 * k1.value + h11 * k1.inTangent * dt;
        }
    }

    public static class Resources
    {
        /// <summary>Every loaded object of type T: GameObjects and components, active or not, and assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Loaded().OfType<T>().ToArray();
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    /// <summary>Colours along 0..1, blended linearly between keys; before the first key or after the last,
    /// that key's colour (white when there are none).</summary>
    public class Gradient
    {
        private GradientColorKey[] _colorKeys = new GradientColorKey[0];

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set => _colorKeys = (value ?? new GradientColorKey[0]).OrderBy(k => k.time).ToArray();
        }

        public Color Evaluate(float time)
        {
            if (_colorKeys.Length == 0) return Color.white;
            if (time <= _colorKeys[0].time) return _colorKeys[0].color;
            for (int i = 1; i < _colorKeys.Length; i++)
            {
                GradientColorKey a = _colorKeys[i - 1];
                GradientColorKey b = _colorKeys[i];
                if (time <= b.time) return Color.Lerp(a.color, b.color, Mathf.InverseLerp(a.time, b.time, time));
            }
            return _colorKeys[_colorKeys.Length - 1].color;
        }
    }
}
