/*
 * Drives a Light's intensity from an integer key-value on a parent KeyValueObject, mapping 0, 1
 * and 2 to the off, dim and bright intensities. Start subscribes with an initial update. Each
 * change of state stops any running fade and starts a new one from the light's current intensity,
 * so a quick 0, 2, 1 sequence never has two fades fighting over the light. The observer is
 * disposed in OnDestroy.
 */
using System;
using System.Collections;
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts.Lights
{
    public class AuxDimmableLightControl : MonoBehaviour
    {
        [Header("KeyValue Settings")]
        public string lightKeyValue;

        [Header("Light State Intensities")]
        [Tooltip("Intensity when the light is OFF (State 0)")]
        public float offIntensity = 0f;

        [Tooltip("Intensity when the light is DIM (State 1)")]
        public float dimIntensity = 0.5f;

        [Tooltip("Intensity when the light is BRIGHT (State 2)")]
        public float brightIntensity = 1f;

        [Header("Transition Settings")]
        [Tooltip("Time to fade between states")]
        public float fadeTime = 1f;

        private Light lightObject;
        private KeyValueObject keyValueObject;
        private IDisposable lightObserver;
        private Coroutine fadeCoroutine;
        /// <summary>
        /// Starts at 0, so an initial value of 0 starts no fade and the light keeps whatever
        /// intensity it already had in the scene.
        /// </summary>
        private int currentState = 0; // 0 = off, 1 = dim, 2 = bright

        private void Start()
        {
            lightObject = GetComponent<Light>();
            if (lightObject == null)
            {
                Debug.LogError("Light component not found on the GameObject.");
                return;
            }

            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject != null)
            {
                lightObserver = keyValueObject.Observe(lightKeyValue, OnLightKeyValueChanged, initialUpdate: true);
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the parent.");
            }
        }

        private void OnLightKeyValueChanged(Value value)
        {
            // A value that yields the default reads as 0, the off state. An integer outside 0 to 2
            // is still kept as the state and shown at the off intensity by GetIntensityForState.
            int newState = value.IntValueOrDefault(0);

            if (newState != currentState)
            {
                currentState = newState;
                UpdateLightState();
            }
        }

        private void UpdateLightState()
        {
            float targetIntensity = GetIntensityForState(currentState);

            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
            }

            fadeCoroutine = StartCoroutine(FadeLight(targetIntensity, fadeTime));
        }

        private float GetIntensityForState(int state)
        {
            switch (state)
            {
                case 0:
                    return offIntensity;
                case 1:
                    return dimIntensity;
                case 2:
                    return brightIntensity;
                default:
                    Debug.LogWarning($"Unknown light state: {state}. Using OFF state.");
                    return offIntensity;
            }
        }

        private IEnumerator FadeLight(float targetIntensity, float duration)
        {
            float startIntensity = lightObject.intensity;
            float elapsed = 0f;

            // Example: start 0, target 0.5, duration 1. After 0.25 s of frames the light is at
            // 0.125. Lerp clamps its fraction, so the frame that passes the duration lands exactly
            // on the target.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                lightObject.intensity = Mathf.Lerp(startIntensity, targetIntensity, elapsed / duration);
                yield return null;
            }

            // Matters when duration is 0 or less and the loop never runs. Otherwise the last loop
            // step has already reached the target.
            lightObject.intensity = targetIntensity;
        }

        private void OnDestroy()
        {
            lightObserver?.Dispose();
        }
    }
}
