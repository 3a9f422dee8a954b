/*
 * Fades a Light's intensity based on two key-value entries: a headlight state code and an
 * intensity level. Start finds the Light on this object and a KeyValueObject on it, its children
 * or its parents, then observes both keys. A change to either key recomputes the target. StartFade
 * then replaces any running fade with a linear one over fadeDuration. Both observers are disposed
 * on destroy.
 */
using System;
using System.Collections;
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts
{
    public class SecondaryHeadlightControl : MonoBehaviour
    {
        private KeyValueObject keyValueObject;
        public string headlightKeyValue;
        public string intensityKeyValue;
        public float offIntensity = 0f;
        public float dimIntensity = 0.5f;
        public float fullIntensity = 1f;
        public float fadeDuration = 1f;
        public bool observeForwardHeadlight = true;
        private Light headlight;
        private IDisposable headlightObserver;
        private IDisposable intensityObserver;
        private Coroutine fadeCoroutine;

        private void Start()
        {
            headlight = GetComponent<Light>();
            if (headlight == null)
            {
                Debug.LogError("Light component not found on the GameObject.");
                return;
            }

            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
                return;
            }

            headlightObserver = keyValueObject.Observe(headlightKeyValue, OnHeadlightValueChanged, true);
            intensityObserver = keyValueObject.Observe(intensityKeyValue, OnIntensityValueChanged, true);
        }

        private void OnHeadlightValueChanged(Value value)
        {
            var lightState = value.IntValueOrDefault();
            // Any code outside the set for this light turns it off, e.g. 4 when observing the
            // forward headlight. The else branch is reached only for valid codes.
            if (lightState == 0 || !IsValidHeadlightState(lightState))
            {
                StartFade(offIntensity);
            }
            else if (IsValidHeadlightState(lightState))
            {
                // The state event carries no intensity, so the current intensity key is read here.
                var intensityState = keyValueObject.Get(intensityKeyValue).IntValueOrDefault();
                StartFade(GetIntensityForState(intensityState));
            }
        }

        private void OnIntensityValueChanged(Value value)
        {
            var intensityState = value.IntValueOrDefault();
            // Intensity changes are ignored while this light's state is off, so they cannot turn
            // it on.
            if (IsHeadlightActive())
            {
                StartFade(GetIntensityForState(intensityState));
            }
        }

        private bool IsHeadlightActive()
        {
            var lightState = keyValueObject.Get(headlightKeyValue).IntValueOrDefault();
            return IsValidHeadlightState(lightState);
        }

        private bool IsValidHeadlightState(int state)
        {
            // Codes 5, 6, 9 and 10 appear in both sets, so both lights count as on for them.
            if (observeForwardHeadlight)
            {
                return state == 1 || state == 2 || state == 5 || state == 6 || state == 9 || state == 10;
            }
            else
            {
                return state == 4 || state == 5 || state == 6 || state == 8 || state == 9 || state == 10 || state == 12;
            }
        }

        private float GetIntensityForState(int state)
        {
            // 0 is off, 1 is dim and 2 is full. Any other level falls back to off.
            switch (state)
            {
                case 0:
                    return offIntensity;
                case 1:
                    return dimIntensity;
                case 2:
                    return fullIntensity;
                default:
                    return offIntensity;
            }
        }

        private void StartFade(float targetIntensity)
        {
            // The new fade starts from the light's current intensity, so replacing a half-done
            // fade causes no jump.
            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
            }
            fadeCoroutine = StartCoroutine(FadeTo(targetIntensity, fadeDuration));
        }

        private IEnumerator FadeTo(float targetIntensity, float duration)
        {
            float startIntensity = headlight.intensity;
            float time = 0f;

            while (time < duration)
            {
                // The fade is linear from the intensity at fade start: with duration 1, going from
                // 0 to 0.5 gives 0.25 at time 0.5. The first frame writes the start value, and
                // after the loop the target is set exactly.
                headlight.intensity = Mathf.Lerp(startIntensity, targetIntensity, time / duration);
                time += Time.deltaTime;
                yield return null; 
            }

            headlight.intensity = targetIntensity;
            headlight.enabled = true;
        }

        private void OnDestroy()
        {
            // These are null when Start returned early, and the null-conditional calls allow for
            // that.
            headlightObserver?.Dispose();
            intensityObserver?.Dispose();
        }
    }
}
