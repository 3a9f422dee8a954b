using UnityEngine;
using KeyValue.Runtime;
using System.Collections;

namespace GP38Scripts
{
    /// <summary>
    /// Plays a start clip, crossfades into a loop while the bool key is true, then crossfades into
    /// an end clip once it turns false. Needs two AudioSource components on this GameObject.
    /// </summary>
    public class KeyValueLoopingPlayer : MonoBehaviour
    {
        [SerializeField]
        private string keyValueBoolKey = "YourBoolKeyHere";

        [SerializeField]
        private AudioClip startClip;

        [SerializeField]
        private AudioClip loopClip;

        [SerializeField]
        private AudioClip endClip;

        [SerializeField]
        private float fadeTime = 0.5f;

        [SerializeField]
        private float volumeRampUpTime = 0.5f;

        private AudioSource audioSource1;
        private AudioSource audioSource2;
        private KeyValueObject keyValueObject;
        private bool isPlaying = false;
        private Coroutine playbackCoroutine;
        private enum AudioPlaybackState { Stopped, PlayingStart, PlayingLoop, PlayingEnd }
        private AudioPlaybackState currentState = AudioPlaybackState.Stopped;

        private void Awake()
        {
            AudioSource[] audioSources = GetComponents<AudioSource>();

            // The first two AudioSources are used in component order: index 0 carries the start
            // clip and index 1 the loop clip.
            if (audioSources.Length < 2)
            {
                Debug.LogError("Two AudioSource components are required. Please add two AudioSource components to this GameObject.");
                enabled = false;
                return;
            }

            audioSource1 = audioSources[0];
            audioSource2 = audioSources[1];

            // Only the parent chain is searched here, which includes this GameObject itself.
            keyValueObject = GetComponentInParent<KeyValueObject>();

            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject component not found on this GameObject. Please add a KeyValueObject.");
                enabled = false;
                return;
            }

            InitializeAudioSources();
        }

        /// <summary>
        /// Runs again after every end sequence, because TransitionToEndSequence puts the end clip
        /// on one of the two sources.
        /// </summary>
        private void InitializeAudioSources()
        {
            audioSource1.clip = startClip;
            audioSource1.volume = 0f;
            audioSource1.loop = false;
            audioSource1.playOnAwake = false;

            audioSource2.clip = loopClip;
            audioSource2.volume = 0f;
            audioSource2.loop = true;
            audioSource2.playOnAwake = false;
        }

        private void Update()
        {
            bool shouldPlay = keyValueObject.Get(keyValueBoolKey).BoolValueOrDefault(false);

            // Triggers only from Stopped, so a true value during PlayingEnd is ignored until the
            // end clip finishes.
            if (shouldPlay && currentState == AudioPlaybackState.Stopped)
            {
                StartPlayback();
            }
            else if (!shouldPlay && (currentState == AudioPlaybackState.PlayingStart || currentState == AudioPlaybackState.PlayingLoop))
            {
                TransitionToEnd();
            }
        }

        private void StartPlayback()
        {
            if (playbackCoroutine != null)
            {
                StopCoroutine(playbackCoroutine);
            }
            playbackCoroutine = StartCoroutine(PlaybackSequence());
        }

        /// <summary>
        /// Example with a 4 s start clip, fadeTime and volumeRampUpTime 0.5: the wait is (4 - 0.5) -
        /// 0.5 = 3 s after the ramp-up. A start clip shorter than fadeTime plus volumeRampUpTime
        /// gives a zero or negative wait.
        /// </summary>
        private IEnumerator PlaybackSequence()
        {
            isPlaying = true;
            currentState = AudioPlaybackState.PlayingStart;

            // Start playing the start clip on AudioSource1
            audioSource1.Play();

            // Ramp up the volume of the start clip
            yield return StartCoroutine(FadeAudioSource(audioSource1, 0, 1, volumeRampUpTime));

            // Calculate when to start the loop (fadeTime seconds before the end of the start clip)
            float startFadeTime = startClip.length - fadeTime;

            // Wait until it's time to start the fade and loop
            yield return new WaitForSeconds(startFadeTime - volumeRampUpTime);

            // Start the loop clip on AudioSource2
            audioSource2.Play();

            // Crossfade from start clip to loop clip
            StartCoroutine(FadeAudioSource(audioSource1, 1, 0, fadeTime));
            // Only the loop fade-in is awaited. The start-clip fade-out runs in parallel over the
            // same duration.
            yield return StartCoroutine(FadeAudioSource(audioSource2, 0, 1, fadeTime));

            // Stop the start clip
            audioSource1.Stop();

            // From this state on, Update and the loop below both watch the key, and whichever sees
            // false first begins the end sequence.
            currentState = AudioPlaybackState.PlayingLoop;

            // Keep looping until the bool value changes
            while (keyValueObject.Get(keyValueBoolKey).BoolValueOrDefault(false))
            {
                // Polls every frame rather than observing, so the end sequence starts at most one
                // frame after the key turns false.
                yield return null;
            }

            // Transition to end clip
            TransitionToEnd();
        }

        /// <summary>
        /// Stops the running sequence first so that start and loop steps cannot keep changing
        /// sources during the end clip. Fade coroutines started separately are not stopped here.
        /// </summary>
        private void TransitionToEnd()
        {
            if (playbackCoroutine != null)
            {
                StopCoroutine(playbackCoroutine);
            }
            playbackCoroutine = StartCoroutine(TransitionToEndSequence());
        }

        private IEnumerator TransitionToEndSequence()
        {
            currentState = AudioPlaybackState.PlayingEnd;

            // Whichever source is still sounding is faded out, and the other one plays the end
            // clip, so the end clip never cuts off the live sound.
            AudioSource currentSource = audioSource1.isPlaying ? audioSource1 : audioSource2;
            AudioSource endSource = currentSource == audioSource1 ? audioSource2 : audioSource1;

            // Set up the end clip
            endSource.clip = endClip;
            endSource.volume = 0f;
            endSource.loop = false;

            // Start fading out the current source while starting the end clip
            StartCoroutine(FadeAudioSource(currentSource, currentSource.volume, 0, fadeTime));
            endSource.Play();
            yield return StartCoroutine(FadeAudioSource(endSource, 0, 1, fadeTime));

            // Stop the current source
            currentSource.Stop();

            // Wait for most of the end clip to play
            yield return new WaitForSeconds(endClip.length - fadeTime);

            // Final fade out
            yield return StartCoroutine(FadeAudioSource(endSource, 1, 0, fadeTime));
            endSource.Stop();

            currentState = AudioPlaybackState.Stopped;
            isPlaying = false;

            // Re-initialize for the next playback sequence
            InitializeAudioSources();
        }

        /// <summary>
        /// Volume is lerped by elapsed time. A duration of zero or less skips the loop and sets
        /// endVolume at once.
        /// </summary>
        private IEnumerator FadeAudioSource(AudioSource source, float startVolume, float endVolume, float duration)
        {
            float elapsedTime = 0f;
            while (elapsedTime < duration)
            {
                source.volume = Mathf.Lerp(startVolume, endVolume, elapsedTime / duration);
                elapsedTime += Time.deltaTime;
                yield return null;
            }
            source.volume = endVolume;
        }

        /// <summary>
        /// Resets to Stopped so the sequence starts again from the beginning once the component is
        /// enabled and the key is true.
        /// </summary>
        private void OnDisable()
        {
            if (playbackCoroutine != null)
            {
                StopCoroutine(playbackCoroutine);
            }
            audioSource1.Stop();
            audioSource2.Stop();
            isPlaying = false;
            currentState = AudioPlaybackState.Stopped;
            InitializeAudioSources();
        }
    }
}
