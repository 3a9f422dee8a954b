/*
 * Plays a brake-release sound while the value of the locoBrake key is falling. Start prepares an
 * AudioSource for the clip and observes the key on the nearest KeyValueObject. Each new value is
 * compared with the previous one: a drop fades the sound in and a rise fades it out, with a single
 * coroutine slot shared by both fades.
 */
using System;
using System.Collections;
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts;

public class IndBrakeRel : MonoBehaviour
{
    public AudioClip pressureSoundClip;

    public float fadeInDuration = 1f;

    public float fadeOutDuration = 1f;

    private AudioSource _audioSource;
    private bool _isAudioPlaying = false;

    private KeyValueObject keyValueObject;
    private IDisposable keyValueObserver;
    private Coroutine fadeCoroutine;
    /// <summary>
    /// Starting at float.MaxValue makes the first value received compare as a drop, so it starts
    /// the sound.
    /// </summary>
    private float previousPressure = float.MaxValue;

    private void Start()
    {
        _audioSource = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
        _audioSource.clip = pressureSoundClip;
        _audioSource.playOnAwake = false;

        keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();

        if (keyValueObject != null)
        {
            keyValueObserver = keyValueObject.Observe("locoBrake", OnBrakeValueChanged, true);
        }
        else
        {
            Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
        }
    }

    void OnBrakeValueChanged(Value value)
    {
        float currentPressure = value.FloatValueOrDefault(0f);

        // Equal values change nothing, so the sound keeps its current state until the value moves.
        if (currentPressure < previousPressure)
        {
            PlayPressureSound();
        }
        else if (currentPressure > previousPressure && _isAudioPlaying)
        {
            StopPressureSound();
        }

        previousPressure = currentPressure;
    }

    public void PlayPressureSound()
    {
        // _isAudioPlaying stays true until a fade to zero finishes, so a drop during a fade-out
        // does not start a new fade-in.
        if (!_isAudioPlaying)
        {
            _audioSource.volume = 0f;
            _audioSource.Play();
            _isAudioPlaying = true;
            fadeCoroutine = StartCoroutine(FadeAudioSource(_audioSource, fadeInDuration, 1f));
        }
    }

    public void StopPressureSound()
    {
        if (_isAudioPlaying)
        {
            if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
            fadeCoroutine = StartCoroutine(FadeAudioSource(_audioSource, fadeOutDuration, 0f));
        }
    }

    private IEnumerator FadeAudioSource(AudioSource audioSource, float duration, float targetVolume)
    {
        float currentTime = 0f;
        float start = audioSource.volume;

        while (currentTime < duration)
        {
            currentTime += Time.deltaTime;
            // Each fade starts from the current volume: a 1 s fade-in from 0 reaches 0.5 after
            // half a second, and Lerp clamps the last step at the target.
            audioSource.volume = Mathf.Lerp(start, targetVolume, currentTime / duration);
            yield return null;
        }

        audioSource.volume = targetVolume;

        if (targetVolume == 0f)
        {
            audioSource.Stop();
            _isAudioPlaying = false;
        }
    }

    private void OnDestroy()
    {
        keyValueObserver?.Dispose();
    }
}
