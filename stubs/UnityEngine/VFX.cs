// Stand-in for the Unity engine: visual effects (UnityEngine.VFX). Nothing is drawn; an effect holds its
// asset, whether it plays, and the parameter values set on it so a test can read them back.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    /// <summary>An effect graph; the stand-in's graphs expose every parameter asked for.</summary>
    public class VisualEffectAsset : Object
    {
    }

    public class VisualEffect : Behaviour
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public VisualEffectAsset visualEffectAsset { get; set; }

        /// <summary>True from Play until Stop.</summary>
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = visualEffectAsset != null;

        public void Stop() => isPlaying = false;

        public bool HasFloat(string name) => visualEffectAsset != null;
        public bool HasVector3(string name) => visualEffectAsset != null;
        public bool HasVector4(string name) => visualEffectAsset != null;

        public void SetFloat(string name, float f) => _values[name] = f;
        public void SetVector3(string name, Vector3 v) => _values[name] = v;
        public void SetVector4(string name, Vector4 v) => _values[name] = v;

        public float GetFloat(string name) => _values.TryGetValue(name, out object v) && v is float f ? f : 0f;
    }
}
