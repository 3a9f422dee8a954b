// Stand-in for the Unity engine: AudioClip and AudioSource. No sound is made; a playing source's time
// advances with each Engine.Step (scaled by pitch) and it stops at the clip's end unless it loops.
using System;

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

    public class AudioSource : Behaviour
    {
        private bool _playing;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        /// <summary>0 plays the source flat (2D), 1 places it in the world (3D).</summary>
        public float spatialBlend { get; set; }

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

        internal override void OnEngineEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        internal override void OnEngineDisable() => _playing = false;

        /// <summary>Engine.Step: moves the playback position on by deltaTime seconds.</summary>
        internal void Advance(float deltaTime)
        {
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
