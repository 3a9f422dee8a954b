// Stand-in for the Unity engine: AudioClip and AudioSource. No sound is made; a playing source's time
// advances with each Engine.Step (scaled by pitch) and it stops at the clip's end unless it loops.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        /// <summary>Length in seconds.</summary>
        public float length { get; private set; }

        /// <summary>A silent clip of lengthSamples / frequency seconds.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };

        /// <summary>Loaded for a created clip; a downloaded one is Unloaded until LoadAudioData.</summary>
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        /// <summary>A clip of the given length in seconds, as a download hands it on.</summary>
        internal static AudioClip FromDownload(string name, float seconds) =>
            new AudioClip { name = name, length = seconds, loadState = AudioDataLoadState.Unloaded };
    }

    public enum AudioDataLoadState
    {
        Unloaded,
        Loaded
    }

    public enum AudioType
    {
        MPEG
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
        SpatialBlend,
        ReverbZoneMix,
        Spread
    }

    public static class AudioSettings
    {
        /// <summary>The audio clock in seconds; here it runs with game time.</summary>
        public static double dspTime => Time.time;
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        /// <summary>Playback position in seconds.</summary>
        public float time { get; set; }

        /// <summary>True from Play until Stop or Pause, or until a non-looping clip reaches its end.</summary>
        public bool isPlaying => _playing && _live;

        /// <summary>Starts the clip from time (0 after Stop or the clip's end, the position
        /// reached after Pause); a source already playing starts over from 0.</summary>
        public void Play()
        {
            if (_playing) time = 0f;
            _playing = clip != null;
        }

        public void Stop()
        {
            _playing = false;
            time = 0f;
            _oneShots.Clear();
        }

        /// <summary>Stops playing and keeps the position, so Play goes on from there.</summary>
        public void Pause() => _playing = false;

        /// <summary>Plays clip once at the source's volume, over anything the source plays.</summary>
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>Plays clip once at volumeScale times the source's volume, over anything the source plays.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) _oneShots.Add(new OneShot { Clip = clip });
        }

        /// <summary>The stand-in's own (not Unity's): the PlayOneShot clips still sounding, oldest
        /// first, so a test can hear them.</summary>
        public AudioClip[] PlayingOneShots => _oneShots.ConvertAll(s => s.Clip).ToArray();

        private sealed class OneShot
        {
            public AudioClip Clip;
            public float Time;
        }

        private List<OneShot> _oneShots = new List<OneShot>();

        internal override Object CloneObject()
        {
            var copy = (AudioSource)base.CloneObject();
            copy._oneShots = new List<OneShot>();
            return copy;
        }

        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool mute { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) =>
            _curves.TryGetValue(type, out AnimationCurve curve) ? curve : new AnimationCurve();

        internal override void OnEngineEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        internal override void OnEngineDisable() => _playing = false;

        /// <summary>Engine.Step: moves the playback position on by deltaTime seconds.</summary>
        internal void Advance(float deltaTime)
        {
            if (_live)
            {
                foreach (OneShot shot in _oneShots) shot.Time += deltaTime * Math.Abs(pitch);
                _oneShots.RemoveAll(shot => shot.Time >= shot.Clip.length);
            }
            if (!isPlaying) return;
            time += deltaTime * Math.Abs(pitch);
            if (time < clip.length) return;
            if (loop && clip.length > 0f)
            {
                time %= clip.length;
            }
            else
            {
                _playing = false;
                time = 0f;
            }
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>A mixer asset the game's audio routes through: a set of named groups.</summary>
    public class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> _groups = new List<AudioMixerGroup>();

        /// <summary>The stand-in's own way to build the mixer asset: one group per name.</summary>
        public AudioMixer(params string[] groupNames)
        {
            foreach (string groupName in groupNames) _groups.Add(new AudioMixerGroup { name = groupName });
        }

        /// <summary>The groups whose name contains subPath (ignoring case), in the order built.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            _groups.FindAll(g => g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }

    /// <summary>A named group of a mixer; an AudioSource's output goes to one.</summary>
    public class AudioMixerGroup : Object
    {
    }
}
