// Stand-in for the Unity engine: the legacy Animation component and its clips. Nothing moves; the
// component keeps its clips by name and which one it was last told to play.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
    }

    public class Animation : Behaviour
    {
        private readonly Dictionary<string, AnimationClip> _clips = new Dictionary<string, AnimationClip>();
        private string _playing;

        /// <summary>The default clip.</summary>
        public AnimationClip clip { get; set; }

        public AnimationClip GetClip(string name) => _clips.TryGetValue(name, out AnimationClip c) ? c : null;

        public void AddClip(AnimationClip clip, string newName) => _clips[newName] = clip;

        /// <summary>Plays the clip added under that name; false when there is none.</summary>
        public bool Play(string animation)
        {
            if (!_clips.ContainsKey(animation)) return false;
            _playing = animation;
            return true;
        }

        public bool IsPlaying(string name) => _playing == name;
    }
}
