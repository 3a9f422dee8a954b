// Stand-in for the Unity engine: AudioClip and AudioSource. No sound is made; a playing source's time
// advances with each Engine.Step (scaled by pitch) and it stops at the clip's end unless it loops.
using System;
using System.Collections.Generic;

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
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom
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

        /// <summary>True from Play until Stop, or until a non-looping clip reaches its end.</summary>
        public bool isPlaying => _playing && _live;

        public void Play()
        {
            time = 0f;
            _playing = clip != null;
        }

        public void Stop()
        {
            _playing = false;
            time = 0f;
        }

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
    /// <summary>A mixer asset the game's audio routes through; it holds nothing here.</summary>
    public class AudioMixer : Object
    {
    }
}
