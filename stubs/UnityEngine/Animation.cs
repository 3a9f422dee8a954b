// Stand-in for the Unity engine: legacy animation (Animation, AnimationState, AnimationClip, WrapMode).
// A clip holds curves for transform properties of the object it plays on or its children; Sample poses
// them at each enabled state's time. Nothing plays on its own here: the mod sets the time and samples,
// and Play only marks the state playing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default,
        Once,
        Loop,
        PingPong,
        ClampForever
    }

    public sealed class AnimationClip : Object
    {
        private readonly List<(string path, string property, AnimationCurve curve)> _curves =
            new List<(string path, string property, AnimationCurve curve)>();

        /// <summary>Seconds up to the last key of any curve.</summary>
        public float length
        {
            get
            {
                float end = 0f;
                foreach (var c in _curves)
                {
                    Keyframe[] keys = c.curve.keys;
                    if (keys.Length > 0) end = Math.Max(end, keys[keys.Length - 1].time);
                }
                return end;
            }
        }

        /// <summary>Animates one component of a Transform property ("localPosition.x" ... "localEulerAngles.z")
        /// of the object at relativePath ("" for the animated object itself).</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) =>
            _curves.Add((relativePath ?? string.Empty, propertyName, curve));

        internal void SampleAt(Transform root, float time)
        {
            foreach (var (path, property, curve) in _curves)
            {
                Transform target = path.Length == 0 ? root : root.Find(path);
                if (target == null) continue;
                float value = curve.Evaluate(time);
                string[] parts = property.Split('.');
                int axis = parts.Length == 2 ? "xyz".IndexOf(parts[1], StringComparison.Ordinal) : -1;
                if (axis < 0) continue;
                if (parts[0] == "localPosition") target.localPosition = With(target.localPosition, axis, value);
                else if (parts[0] == "localEulerAngles") target.localEulerAngles = With(target.localEulerAngles, axis, value);
            }
        }

        private static Vector3 With(Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value;
            else if (axis == 1) v.y = value;
            else v.z = value;
            return v;
        }
    }

    /// <summary>One clip's playback on an Animation.</summary>
    public sealed class AnimationState
    {
        public AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        public AnimationClip clip { get; }
        public string name { get; }
        public bool enabled { get; set; }
        public float speed { get; set; } = 1f;
        /// <summary>Playback position in seconds.</summary>
        public float time { get; set; }
        public float length => clip.length;
    }

    public class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationState> _states = new Dictionary<string, AnimationState>();

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }

        public AnimationState this[string name] => _states.TryGetValue(name, out AnimationState s) ? s : null;

        public void AddClip(AnimationClip clip, string newName) => _states[newName] = new AnimationState(clip, newName);

        public AnimationClip GetClip(string name) => this[name]?.clip;

        /// <summary>Plays the clip added under that name from its start; false when there is none.</summary>
        public bool Play(string animation)
        {
            AnimationState state = this[animation];
            if (state == null) return false;
            foreach (AnimationState other in _states.Values) other.enabled = false;
            state.enabled = true;
            state.time = 0f;
            return true;
        }

        public bool IsPlaying(string name) => this[name]?.enabled == true;

        /// <summary>Poses the object by every enabled state's clip at that state's time.</summary>
        public void Sample()
        {
            foreach (AnimationState state in _states.Values)
            {
                if (state.enabled) state.clip.SampleAt(transform, state.time);
            }
        }
    }
}
