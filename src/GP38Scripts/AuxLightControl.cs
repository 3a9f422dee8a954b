using UnityEngine;
using KeyValue.Runtime;
using System;
using System.Collections;

namespace GP38Scripts{
/// <summary>
/// Fades a Light between two intensities following a bool key on the nearest KeyValueObject.
/// </summary>
public class AuxLightControl : MonoBehaviour
{
    [Header("KeyValue Settings")]
    public string lightKeyValue; // The "Light Key" to listen for

    private Light lightObject; // The Light component to control
    private KeyValueObject keyValueObject; // KeyValueObject for observing states
    private IDisposable lightObserver; // Observer for lightKeyValue
    private bool isInitialCall = true;

    [Header("Light Settings")]
    public float onIntensity = 1.0f;      // Intensity when light is on
    public float offIntensity = 0.0f;     // Intensity when light is off
    public float fadeInTime = 1f;         // Time to fade from off to on
    public float fadeOutTime = 1f;        // Time to fade from on to off

    private Coroutine fadeCoroutine;

    private void Start()
    {
        
        // Get the Light component on this object
        lightObject = GetComponent<Light>();
        if (lightObject == null)
        {
            Serilog.Log.Error("Light component not found on {GameObject}", gameObject.name);
            return;
        }

        // The own object is searched first, then children, then parents; the first KeyValueObject
        // found wins.
        keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
        if (keyValueObject != null)
        {
            lightObserver = keyValueObject.Observe(lightKeyValue, OnLightKeyValueChanged, true);
        }
        else
        {
            Serilog.Log.Error("KeyValueObject not found on {GameObject} or its hierarchy", gameObject.name);
        }
    }

    private void OnLightKeyValueChanged(Value value)
    {
        bool isOn = value.BoolValueOrDefault(false);

        // The first callback comes from the immediate invoke in Start, so the saved state is
        // applied without a visible fade on load.
        if (isInitialCall)
        {
            // Set light to the initial state immediately
            lightObject.intensity = isOn ? onIntensity : offIntensity;
            isInitialCall = false;
        }
        else
        {
            // Update light state smoothly
            UpdateLightState(isOn);
        }
    }


    private void UpdateLightState(bool isOn)
    {
        // Stopping the running fade first keeps two coroutines from fighting over the intensity;
        // the new fade starts from wherever the old one stopped.
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }

        if (isOn)
        {
            fadeCoroutine = StartCoroutine(FadeLight(onIntensity, fadeInTime));
        }
        else
        {
            fadeCoroutine = StartCoroutine(FadeLight(offIntensity, fadeOutTime));
        }
    }

    private IEnumerator FadeLight(float targetIntensity, float duration)
    {
        float startIntensity = lightObject.intensity;
        float elapsed = 0f;

        // A duration of zero or less skips the loop and sets the target at once, so a zero fade
        // time never divides by zero.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            lightObject.intensity = Mathf.Lerp(startIntensity, targetIntensity, elapsed / duration);
            yield return null;
        }

        // The last frame can overshoot elapsed past duration, so the exact target is set once the
        // loop ends.
        lightObject.intensity = targetIntensity;
    }
    void OnDestroy()
    {
        // Clean up observers
        lightObserver?.Dispose();
    }

}
}
