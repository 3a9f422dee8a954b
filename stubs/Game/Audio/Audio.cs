// Stand-in for the game: its audio layer (Audio). The game plays sounds through pooled virtual
// sources; here each checkout is an engine AudioSource on a new object under the given parent.
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

namespace Audio
{
    public enum AudioDistance
    {
        Near,
        Far
    }

    /// <summary>A playing sound as the mod sees it.</summary>
    public interface IAudioSource
    {
        AudioClip clip { get; set; }
        float volume { get; set; }
        float pitch { get; set; }
        bool loop { get; set; }
        bool isPlaying { get; }
        void Play();
        void Stop();
    }

    public class AudioController : MonoBehaviour
    {
        /// <summary>The game's mixer groups, taken from the shared controller's mixer; null without one.</summary>
        public static class Group
        {
            public static AudioMixerGroup Locomotive => Find("Locomotive");
            public static AudioMixerGroup AirPop => Find("AirPop");

            private static AudioMixerGroup Find(string name) => Shared?.mixer?.FindMatchingGroups(name).FirstOrDefault();
        }

        private static AudioController _shared;

        /// <summary>The game's one audio controller, once it has woken.</summary>
        public static AudioController Shared => _shared;

        /// <summary>The game's mixer; its groups carry the game's volume settings.</summary>
        public AudioMixer mixer;

        private void Awake()
        {
            _shared = this;
        }
    }

    /// <summary>An engine AudioSource behind the game's audio-source interface.</summary>
    public class VirtualAudioSource : MonoBehaviour, IAudioSource
    {
        public AudioSource Source;

        public AudioClip clip { get => Source.clip; set => Source.clip = value; }
        public float volume { get => Source.volume; set => Source.volume = value; }
        public float pitch { get => Source.pitch; set => Source.pitch = value; }
        public bool loop { get => Source.loop; set => Source.loop = value; }
        public bool isPlaying => Source.isPlaying;
        public void Play() => Source.Play();
        public void Stop() => Source.Stop();
    }

    public static class VirtualAudioSourcePool
    {
        public static IAudioSource Checkout(string name, AudioClip clip, bool loop, AudioMixerGroup group, int priority, Transform parent, AudioDistance distance)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var source = go.AddComponent<VirtualAudioSource>();
            source.Source = go.AddComponent<AudioSource>();
            source.Source.playOnAwake = false;
            source.Source.outputAudioMixerGroup = group;
            source.clip = clip;
            source.loop = loop;
            return source;
        }

        /// <summary>Destroys the source once it has stopped playing.</summary>
        public static void ReturnAfterFinished(IAudioSource source)
        {
            var virtualSource = (VirtualAudioSource)source;
            virtualSource.StartCoroutine(DestroyWhenDone(virtualSource));
        }

        private static IEnumerator DestroyWhenDone(VirtualAudioSource source)
        {
            yield return new WaitWhile(() => source.isPlaying);
            Object.Destroy(source.gameObject);
        }
    }
}
