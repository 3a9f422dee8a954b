/*
 * Sets a Light's colour and intensity from an integer key value clamped to 0–3. Value 0 is off,
 * and 1 to 3 each pick a configured colour at maxIntensity. Update polls the value every frame,
 * and when it differs from currentValue, UpdateLightState replaces any running fade with a
 * FadeLight coroutine. Only changes to or from 0 fade over time; switching between two on values
 * is applied at once.
 */
using KeyValue.Runtime;
using UnityEngine;
using Serilog;
using System;
using System.Collections;

namespace GP38Scripts;

public class KeyValueIntLightController : MonoBehaviour
{
    [Tooltip("The KeyValue to monitor")]
    public string keyValueName = "LightControl";

    [Tooltip("Time in seconds for the light to fade in")]
    public float fadeInTime = 1f;

    [Tooltip("Time in seconds for the light to fade out")]
    public float fadeOutTime = 1f;

    [Tooltip("Maximum intensity of the light")]
    [Range(0f, 8f)]
    public float maxIntensity = 1f;

    [Tooltip("Color for value 1")]
    public Color color1 = Color.red;

    [Tooltip("Color for value 2")]
    public Color color2 = Color.green;

    [Tooltip("Color for value 3")]
    public Color color3 = Color.blue;

    private Light lightComponent;
    private KeyValueObject keyValueObject;
    /// <summary>
    /// The value the last fade was started for; it changes as soon as a fade starts, not when it
    /// ends.
    /// </summary>
    private int currentValue = 0;
    private Coroutine fadeCoroutine;

    private void Start()
    {
        // Get the Light component on this GameObject
        lightComponent = GetComponent<Light>();

        if (lightComponent == null)
        {
            Debug.LogError("Light component not found on this object.");
            return;
        }

        // Get KeyValueObject
        keyValueObject = GetComponent<KeyValueObject>();
        if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();
        if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();

        if (keyValueObject == null)
        {
            Debug.LogError("KeyValueObject not found.");
            return;
        }

        // Since currentValue starts at 0, a non-zero starting value fades in over fadeInTime
        // rather than appearing at once.
        UpdateLightState(GetKeyValueState());
    }

    private void Update()
    {
        int newValue = GetKeyValueState();
        // Polled each frame; the clamp in GetKeyValueState reads 7 as 3 and -2 as 0.
        if (newValue != currentValue)
        {
            UpdateLightState(newValue);
        }
    }

    private int GetKeyValueState()
    {
        if (keyValueObject != null)
        {
            return Mathf.Clamp(keyValueObject[keyValueName].IntValueOrDefault(0), 0, 3);
        }

        return 0;
    }

    private void UpdateLightState(int newValue)
    {
        // Stop any ongoing fade coroutine
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }

        // Start a new fade coroutine
        fadeCoroutine = StartCoroutine(FadeLight(currentValue, newValue));
        currentValue = newValue;
    }

    private IEnumerator FadeLight(int oldValue, int newValue)
    {
        // Get start and target colors
        Color startColor = GetColorForValue(oldValue);
        Color targetColor = GetColorForValue(newValue);

        // Determine fade direction and time
        float startIntensity = oldValue == 0 ? 0f : lightComponent.intensity;
        float targetIntensity = newValue == 0 ? 0f : maxIntensity;

        // If switching between on states, switch immediately
        float fadeDuration = (oldValue != 0 && newValue != 0) ? 0f : (newValue == 0 ? fadeOutTime : fadeInTime);

        // Example: 0 to 2 fades in over fadeInTime, 2 to 0 fades out over fadeOutTime, and 1 to 3
        // has duration 0, so the loop is skipped and the final values apply in the same frame.
        float elapsedTime = 0f;

        while (elapsedTime < fadeDuration)
        {
            elapsedTime += Time.deltaTime;
            float t = Mathf.Clamp01(elapsedTime / fadeDuration);

            // Lerp the color and intensity
            lightComponent.color = Color.Lerp(startColor, targetColor, t);
            lightComponent.intensity = Mathf.Lerp(startIntensity, targetIntensity, t);

            yield return null;
        }

        // Ensure final values are set
        lightComponent.color = targetColor;
        lightComponent.intensity = targetIntensity;

        fadeCoroutine = null;
    }

    private Color GetColorForValue(int value)
    {
        switch (value)
        {
            case 1:
                return color1;
            case 2:
                return color2;
            case 3:
                return color3;
            default:
                // Value 0, and any value outside 1–3, gives black, so fades to or from off also
                // blend the colour through black.
                return Color.black;
        }
    }

    private void OnDestroy()
    {
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }
    }
}
