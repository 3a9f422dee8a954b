using UnityEngine;
using KeyValue.Runtime;
using System;
using System.Collections;

namespace GP38Scripts;

/// <summary>
/// Fades one looping or one-shot clip in when the observed value becomes true and out when it
/// becomes false.
/// </summary>
public class KeyValueAudioEmitter : MonoBehaviour
{
    [Header("KeyValue Settings")]
    public string keyValue;             // The key-value to observe

    [Header("Audio Settings")]
    public bool loopAudio = false;      // Whether to loop the audio
    public float fadeDuration = 1.0f;   // Duration for fading in and out (in seconds)

    private KeyValueObject keyValueObject;    // Reference to the KeyValueObject component
    private IDisposable keyValueObserver;      // Observer to subscribe to KeyValue events
    private Coroutine currentFadeCoroutine;    // To manage ongoing fade coroutine
    private AudioSource audioSource;

    void Start()
    {
        // Try to get the KeyValueObject and AudioSource components
        keyValueObject = GetComponent<KeyValueObject>();
        if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
        audioSource = GetComponent<AudioSource>();
        
        // Ensure the AudioSource component is assigned
        if (audioSource == null || audioSource.clip == null)
        {
            Debug.LogError("AudioSource or AudioClip is not assigned.");
            // Returns before subscribing, so an emitter with no clip never reacts to value
            // changes.
            return;
        }

        // Set the looping property of the audio source
        audioSource.loop = loopAudio;
        audioSource.volume = 0.0f; // Start with volume at 0

        // Check if the KeyValueObject is found
        if (keyValueObject != null)
        {
            // Subscribe to changes in the specified key-value
            keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);

            // Initialize the audio state based on the current value
            InitializeState();
        }
        else
        {
            Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
        }
    }

    void OnDestroy()
    {
        if (keyValueObserver != null)
        {
            keyValueObserver.Dispose();
        }
    }

    // Initializes the audio state based on the current value of the key-value
    private void InitializeState()
    {
        var currentValue = keyValueObject.Get(keyValue);
        bool state = currentValue.BoolValueOrDefault();
        // Reacts to the same value again, with no change check, so fade-in or fade-out restarts
        // from its start volume each time.
        UpdateAudioState(state);
    }

    // This method is called whenever the key-value changes
    private void OnKeyValueChanged(Value value)
    {
        bool state = value.BoolValueOrDefault();
        UpdateAudioState(state);
    }

    // Updates the audio playback and volume based on the state
    private void UpdateAudioState(bool state)
    {
        // Stop any ongoing fade coroutine
        if (currentFadeCoroutine != null)
        {
            StopCoroutine(currentFadeCoroutine);
        }

        // Start or stop the fade-in/fade-out effect
        if (state)
        {
            // Play only when stopped, so a re-trigger during fade-out resumes the clip where it is
            // instead of rewinding it.
            if (!audioSource.isPlaying)
            {
                audioSource.Play();
            }
            currentFadeCoroutine = StartCoroutine(FadeInAudio());
        }
        else
        {
            currentFadeCoroutine = StartCoroutine(FadeOutAudio());
        }
    }

    // Gradually fades in the audio to full volume
    private IEnumerator FadeInAudio()
    {
        float elapsedTime = 0.0f;

        // With fadeDuration 0 or less the loop is skipped and the volume jumps straight to its end
        // value.
        while (elapsedTime < fadeDuration)
        {
            audioSource.volume = Mathf.Lerp(0.0f, 1.0f, elapsedTime / fadeDuration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }

        audioSource.volume = 1.0f;
    }

    // Gradually fades out the audio to zero volume and stops the audio
    private IEnumerator FadeOutAudio()
    {
        float elapsedTime = 0.0f;
        // Starts from the current volume, so a fade-in cut short fades down from where it was.
        float startVolume = audioSource.volume;

        while (elapsedTime < fadeDuration)
        {
            audioSource.volume = Mathf.Lerp(startVolume, 0.0f, elapsedTime / fadeDuration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }

        audioSource.volume = 0.0f;
        audioSource.Stop();
    }
}
