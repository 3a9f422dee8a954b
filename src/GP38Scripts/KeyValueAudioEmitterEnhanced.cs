/*
 * Plays a start, loop and end sound sequence driven by a boolean key-value. Start finds the store
 * among the parents, prepares two audio sources and subscribes. Each change to a different state
 * stops the running coroutine and starts either the play or the stop sequence. Primary carries the
 * start and end clips, and secondary carries the loop. The two hand over to each other through
 * crossfades, and a single coroutine handle tracks the active sequence.
 */
using Serilog;
using System;
using System.Collections;
using UnityEngine;

namespace GP38Scripts;

public class KeyValueAudioEmitterEnhanced : MonoBehaviour
{
    /// <summary>
    /// Named Log, which hides the Serilog.Log class, so the initializer has to spell out the full
    /// name.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<KeyValueAudioEmitterEnhanced>();

    [Header("KeyValue Settings")]
    public string keyValue;

    [Header("Audio Clips")]
    public AudioClip startClip;
    /// <summary>
    /// Any clip may be null, and the sequences skip the steps of a missing clip.
    /// </summary>
    public AudioClip loopClip;
    public AudioClip endClip;

    [Header("Fade Settings")]
    public float fadeInDuration = 1.0f;
    public float fadeOutDuration = 1.0f;
    /// <summary>
    /// Example: a 5 s start clip with a 1 s fade-in and 0.5 s crossfade waits 3.5 s after the fade,
    /// so the crossfade finishes as the clip ends.
    /// </summary>
    public float crossfadeDuration = 0.5f;

    [Header("Audio Sources (Optional - will create if null)")]
    public AudioSource primaryAudioSource;
    /// <summary>
    /// Sources assigned here are used as they are, and settings are copied only onto a secondary
    /// created at runtime.
    /// </summary>
    public AudioSource secondaryAudioSource;

    private KeyValue.Runtime.KeyValueObject keyValueObject;
    private IDisposable keyValueObserver;
    private Coroutine audioCoroutine;
    /// <summary>
    /// Starts false, so a stored false on subscribing triggers nothing, while a stored true starts
    /// PlayAudioSequence.
    /// </summary>
    private bool currentState = false;
    private bool isInitialized = false;

    void Start()
    {
        keyValueObject = GetComponentInParent<KeyValue.Runtime.KeyValueObject>();

        if (keyValueObject == null)
        {
            Log.Error("KeyValueObject not found on GameObject or hierarchy for {GameObject}", gameObject.name);
            // Returns before subscribing, so the component stays silent.
            return;
        }

        SetupAudioSources();

        // Set before subscribing, so the immediate callback starts the sound for a stored true.
        isInitialized = true;
        keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);
    }

    void SetupAudioSources()
    {
        // When no primary is assigned, an AudioSource already on this object is reused as the
        // primary.
        var existingAudioSource = GetComponent<AudioSource>();
        
        // Primary audio source setup
        if (primaryAudioSource == null)
        {
            if (existingAudioSource != null)
            {
                primaryAudioSource = existingAudioSource;
            }
            else
            {
                primaryAudioSource = gameObject.AddComponent<AudioSource>();
                primaryAudioSource.playOnAwake = false;
            }
        }

        if (secondaryAudioSource == null)
        {
            // A new component, so the loop gets the primary's settings and sounds from the same
            // place.
            secondaryAudioSource = gameObject.AddComponent<AudioSource>();
            secondaryAudioSource.playOnAwake = false;
            
            // Copy settings from primary audio source
            CopyAudioSourceSettings(primaryAudioSource, secondaryAudioSource);
        }
    }

    private void CopyAudioSourceSettings(AudioSource source, AudioSource target)
    {
        // Copies routing, mixing and 3D settings; clip, loop and volume are left out because the
        // sequences set those.
        target.outputAudioMixerGroup = source.outputAudioMixerGroup;
        target.mute = source.mute;
        target.bypassEffects = source.bypassEffects;
        target.bypassListenerEffects = source.bypassListenerEffects;
        target.bypassReverbZones = source.bypassReverbZones;
        target.priority = source.priority;
        target.pitch = source.pitch;
        target.panStereo = source.panStereo;
        target.spatialBlend = source.spatialBlend;
        target.reverbZoneMix = source.reverbZoneMix;
        target.dopplerLevel = source.dopplerLevel;
        target.spread = source.spread;
        target.rolloffMode = source.rolloffMode;
        target.minDistance = source.minDistance;
        target.maxDistance = source.maxDistance;

        // Copy custom curves for 3D sound
        if (source.rolloffMode == AudioRolloffMode.Custom)
        {
            // The rolloff curve is copied only in Custom mode, while the other three curves are
            // copied every time.
            target.SetCustomCurve(AudioSourceCurveType.CustomRolloff, source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }
        target.SetCustomCurve(AudioSourceCurveType.SpatialBlend, source.GetCustomCurve(AudioSourceCurveType.SpatialBlend));
        target.SetCustomCurve(AudioSourceCurveType.ReverbZoneMix, source.GetCustomCurve(AudioSourceCurveType.ReverbZoneMix));
        target.SetCustomCurve(AudioSourceCurveType.Spread, source.GetCustomCurve(AudioSourceCurveType.Spread));
    }

    void OnDestroy()
    {
        keyValueObserver?.Dispose();
        if (audioCoroutine != null)
        {
            StopCoroutine(audioCoroutine);
        }
    }

    private void OnKeyValueChanged(KeyValue.Runtime.Value value)
    {
        // Start sets this flag before subscribing and never clears it.
        if (!isInitialized) return;

        bool newState = value.BoolValueOrDefault();
        
        // A repeat of the current value is ignored, so a sequence already playing is not
        // restarted.
        if (newState != currentState)
        {
            currentState = newState;
            
            if (audioCoroutine != null)
            {
                // Stopping mid-fade leaves volumes where they were, and the fades that follow
                // begin from those levels.
                StopCoroutine(audioCoroutine);
            }

            if (newState)
            {
                audioCoroutine = StartCoroutine(PlayAudioSequence());
            }
            else
            {
                audioCoroutine = StartCoroutine(StopAudioSequence());
            }
        }
    }

    private IEnumerator PlayAudioSequence()
    {
        // Play start clip first
        if (startClip != null)
        {
            primaryAudioSource.clip = startClip;
            primaryAudioSource.loop = false;
            primaryAudioSource.volume = 0f;
            primaryAudioSource.Play();
            
            // Fade in primary audio
            yield return FadeIn(primaryAudioSource, fadeInDuration);
            
            // Wait for start clip to finish (minus crossfade time)
            yield return new WaitForSeconds(startClip.length - fadeInDuration - crossfadeDuration);
            
            // Ends the sequence if the state turned false during the wait.
            if (!currentState) yield break; // Check if state changed during wait
        }

        // Play loop clip
        if (loopClip != null)
        {
            secondaryAudioSource.clip = loopClip;
            secondaryAudioSource.loop = true;
            secondaryAudioSource.volume = 0f;
            secondaryAudioSource.Play();

            if (startClip != null)
            {
                // Crossfade from primary to secondary
                yield return Crossfade(primaryAudioSource, secondaryAudioSource, crossfadeDuration);
            }
            else
            {
                // Just fade in secondary
                yield return FadeIn(secondaryAudioSource, fadeInDuration);
            }

            // Keep loop playing while state remains true
            while (currentState && isInitialized)
            {
                // Keeps the coroutine alive while the loop plays, so audioCoroutine still refers
                // to it until a state change stops it.
                yield return null;
            }
        }
    }

    private IEnumerator StopAudioSequence()
    {
        // Play end clip if available
        if (endClip != null && secondaryAudioSource.isPlaying)
        {
            // The end clip is used only when the loop is sounding on the secondary; otherwise the
            // sequence just fades out.
            primaryAudioSource.clip = endClip;
            primaryAudioSource.loop = false;
            primaryAudioSource.volume = 0f;
            primaryAudioSource.Play();

            // Crossfade from loop to end clip
            yield return Crossfade(secondaryAudioSource, primaryAudioSource, crossfadeDuration);

            // Wait for end clip to finish
            yield return new WaitForSeconds(endClip.length - crossfadeDuration - fadeOutDuration);
            
            // Fade out primary audio
            yield return FadeOut(primaryAudioSource, fadeOutDuration);
        }
        else
        {
            // Fade out currently playing audio
            if (secondaryAudioSource.isPlaying)
            {
                yield return FadeOut(secondaryAudioSource, fadeOutDuration);
            }
            else if (primaryAudioSource.isPlaying)
            {
                yield return FadeOut(primaryAudioSource, fadeOutDuration);
            }
        }

        // Stop both audio sources
        primaryAudioSource.Stop();
        // Both sources are stopped even if a fade already stopped one of them.
        secondaryAudioSource.Stop();
    }

    private IEnumerator FadeIn(AudioSource source, float duration)
    {
        float timer = 0f;
        while (timer < duration)
        {
            timer += Time.deltaTime;
            // Time advances before the lerp, and Mathf.Lerp clamps its t to 0..1, so overshooting
            // the duration still gives 1.
            source.volume = Mathf.Lerp(0f, 1f, timer / duration);
            yield return null;
        }
        source.volume = 1f;
    }

    private IEnumerator FadeOut(AudioSource source, float duration)
    {
        // Example: from volume 0.4 over 1 s, the volume is about 0.2 after 0.5 s.
        float startVolume = source.volume;
        float timer = 0f;
        while (timer < duration)
        {
            timer += Time.deltaTime;
            source.volume = Mathf.Lerp(startVolume, 0f, timer / duration);
            yield return null;
        }
        source.volume = 0f;
        source.Stop();
    }

    private IEnumerator Crossfade(AudioSource fromSource, AudioSource toSource, float duration)
    {
        float timer = 0f;
        // The outgoing source fades from its current volume, while the incoming source always
        // ramps from 0.
        float fromStartVolume = fromSource.volume;
        
        while (timer < duration)
        {
            timer += Time.deltaTime;
            float progress = timer / duration;
            
            fromSource.volume = Mathf.Lerp(fromStartVolume, 0f, progress);
            toSource.volume = Mathf.Lerp(0f, 1f, progress);
            
            yield return null;
        }
        
        fromSource.volume = 0f;
        fromSource.Stop();
        toSource.volume = 1f;
    }
}
