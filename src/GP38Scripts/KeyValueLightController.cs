/*
 * Fades a Light on and off from a boolean key value and briefly dips it when the "EngStart" key
 * value rises while the light is on. Start subscribes two observers. OnLightControlChanged applies
 * the first value it receives directly and afterwards starts a FadeLight coroutine on each change.
 * OnEngStartChanged detects the false-to-true edge and runs EngineStartSequence. Both coroutines
 * write lightComponent.intensity, so UpdateLightState stops the dip before starting a fade.
 */
using KeyValue.Runtime;
using UnityEngine;
using Serilog;
using System;
using System.Collections;

namespace GP38Scripts;

public class KeyValueLightController : MonoBehaviour
{
    [Tooltip("The KeyValue to monitor")]
    public string keyValueName = "LightControl";

    [Tooltip("Time in seconds for the light to fade in")]
    public float fadeInTime = 1f;

    [Tooltip("Time in seconds for the light to fade out")]
    public float fadeOutTime = 1f;

    [Tooltip("Maximum brightness of the light")]
    [Range(0f, 1000f)]
    public float maxBrightness = 1f;

    private Light lightComponent;
    /// <summary>
    /// The last requested state; it is set as soon as a fade begins, not when it finishes.
    /// </summary>
    private bool isLightOn = false;
    private KeyValueObject keyValueObject;
    private Coroutine fadeCoroutine;
    private Coroutine dipCoroutine;
    /// <summary>
    /// Previous EngStart value, kept so that only a rising edge starts a dip.
    /// </summary>
    private bool wasEngineStarting = false;
    /// <summary>
    /// True until the first light-control callback, which is applied without fading.
    /// </summary>
    private bool isInitial = true;
    private IDisposable lightObserver;
    private IDisposable engStartObserver;

    private void Start()
    {
        // Get the Light component on this GameObject
        lightComponent = GetComponent<Light>();

        if (lightComponent == null)
        {
            Log.Error("Light component not found on this object.");
            return;
        }

        // Get KeyValueObject
        keyValueObject = GetComponent<KeyValueObject>();
        if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();
        if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();

        if (keyValueObject == null)
        {
            Log.Error("KeyValueObject not found.");
            return;
        }
        lightObserver = keyValueObject.Observe(keyValueName, OnLightControlChanged, true);
        engStartObserver = keyValueObject.Observe("EngStart", OnEngStartChanged, true);
    }

    private void OnLightControlChanged(Value value)
    {
        bool newState = value.BoolValueOrDefault(false);
        // The first value sets the intensity directly, so a light that starts on does not visibly
        // fade in.
        if (isInitial)
        {
            isLightOn = newState;
            if (isLightOn)
            {
                lightComponent.intensity = maxBrightness;
            }
            else
            {
                lightComponent.intensity = 0;
            }

            isInitial = false;
            return;
        }

        // Values equal to isLightOn are ignored and do not restart a fade.
        if (newState != isLightOn)
        {
            UpdateLightState(newState);
        }
    }

    private void OnEngStartChanged(Value value)
    {
        bool isEngineStarting = value.BoolValueOrDefault(false);

        // On rising edge of engine start (transition from false to true)
        // only when light controller is on
        if (isEngineStarting && !wasEngineStarting && isLightOn)
        {
            dipCoroutine = StartCoroutine(EngineStartSequence());
        }

        wasEngineStarting = isEngineStarting;
    }

    private IEnumerator EngineStartSequence()
    {
        if (!isLightOn) yield break;

        // The intensity at the moment of the rising edge is the level restored at the end.
        float normalIntensity = lightComponent.intensity;
        // Example: an intensity of 500 dips to 10, then climbs back to 500 over 2.5 seconds.
        float dimIntensity = normalIntensity * 0.02f; // 2% of normal

        // Phase 1: Quick dim (0.1s)
        float quickDimTime = 0.1f;
        float elapsedTime = 0f;

        while (elapsedTime < quickDimTime)
        {
            elapsedTime += Time.deltaTime;
            // t can exceed 1 on the last frame, but Mathf.Lerp clamps it, so the intensity never
            // goes below dimIntensity.
            float t = elapsedTime / quickDimTime;
            lightComponent.intensity = Mathf.Lerp(normalIntensity, dimIntensity, t);
            yield return null;
        }

        // Phase 2: Gradual return to normal (2.5s)
        elapsedTime = 0f;
        float fadeBackTime = 2.5f;

        while (elapsedTime < fadeBackTime)
        {
            elapsedTime += Time.deltaTime;
            float t = elapsedTime / fadeBackTime;
            lightComponent.intensity = Mathf.Lerp(dimIntensity, normalIntensity, t);
            yield return null;
        }

        // Ensure we end at normal intensity
        lightComponent.intensity = normalIntensity;
    }

    private void UpdateLightState(bool newState)
    {
        isLightOn = newState;

        // Stop any ongoing fade coroutine
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        // A running engine-start dip is stopped too, or it would override the fade and finally
        // restore the intensity it captured.
        if (dipCoroutine != null) StopCoroutine(dipCoroutine);

        // Start a new fade coroutine
        fadeCoroutine = StartCoroutine(FadeLight(newState));
    }

    private IEnumerator FadeLight(bool fadeIn)
    {
        float elapsedTime = 0f;
        // Starting from the live intensity lets an interrupted fade continue without a jump.
        // Example: with maxBrightness 100 and fadeOutTime 1, a fade-out stopped after 0.4 s leaves
        // 60, and the new fade-in goes from 60 to 100 over the full fadeInTime.
        float startIntensity = lightComponent.intensity;
        float targetIntensity = fadeIn ? maxBrightness : 0f;
        float fadeDuration = fadeIn ? fadeInTime : fadeOutTime;

        // A duration of 0 skips the loop and sets the target at once.
        while (elapsedTime < fadeDuration)
        {
            elapsedTime += Time.deltaTime;
            float t = Mathf.Clamp01(elapsedTime / fadeDuration);
            lightComponent.intensity = Mathf.Lerp(startIntensity, targetIntensity, t);
            yield return null;
        }

        // Ensure final values are set
        lightComponent.intensity = targetIntensity;
        // Clearing the handle tells UpdateLightState and OnDestroy that no fade is left to stop.
        fadeCoroutine = null;
    }

    private void OnDestroy()
    {
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }

        if (lightObserver != null)
        {
            lightObserver.Dispose();
        }

        if (engStartObserver != null)
        {
            engStartObserver.Dispose();
        }
    }
}
