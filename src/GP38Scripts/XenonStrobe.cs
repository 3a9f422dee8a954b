/*
 * Drives a double-flash strobe from a boolean in a key-value object, using the key named in
 * strobeKeyValue. While the value is true a looping coroutine repeats dark for chargeTime, lit for
 * flash1Time, dark for pauseTime and lit for flash2Time; with the defaults that is 1.3 seconds per
 * cycle. Lit and dark each set the light and swap the renderer's material together. A false value
 * stops the loop and leaves the strobe dark.
 */
using System;
using System.Collections;
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts
{
    public class XenonStrobe : MonoBehaviour
    {
        [Header("Light Settings")]
        public Light strobeLight;
        public Material defaultMaterial;
        public Material flashMaterial;

        [Header("Strobe Timers")]
        public float chargeTime = 1.0f;
        public float flash1Time = 0.1f;
        public float pauseTime = 0.1f;
        public float flash2Time = 0.1f;

        [Header("KeyValue Settings")]
        public string strobeKeyValue;

        private KeyValueObject keyValueObject;
        private IDisposable strobeObserver;
        private Coroutine strobeCoroutine;

        private void Start()
        {
            // Looks on this object first, then children, then parents.
            keyValueObject = GetComponent<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject != null)
            {
                strobeObserver = keyValueObject.Observe(strobeKeyValue, OnStrobeKeyValueChanged, true);
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        private void OnEnable()
        {
            // Deactivating the object stops the loop but leaves its handle set; with the strobe
            // still on, the loop starts again here (stopped first, so a loop that kept running
            // while only this component was disabled is not doubled).
            if (strobeCoroutine != null)
            {
                StopCoroutine(strobeCoroutine);
                strobeCoroutine = StartCoroutine(StrobeLoop());
            }
        }

        private void OnStrobeKeyValueChanged(Value value)
        {
            var isStrobeOn = value.BoolValueOrDefault(false);

            if (isStrobeOn)
            {
                // Only one loop may run; a repeated true while it runs is ignored, since a second
                // loop would interleave its flashes with the first.
                if (strobeCoroutine == null)
                {
                    strobeCoroutine = StartCoroutine(StrobeLoop());
                }
            }
            else
            {
                if (strobeCoroutine != null)
                {
                    StopCoroutine(strobeCoroutine);
                    strobeCoroutine = null;
                }
                // The loop can be stopped mid-flash, so the strobe is forced dark here.
                SetStrobeState(false);
            }
        }

        private IEnumerator StrobeLoop()
        {
            // Never ends by itself; only StopCoroutine on strobeCoroutine halts it.
            while (true)
            {
                yield return StartCoroutine(StrobeCharge());
                yield return StartCoroutine(StrobeFlash(flash1Time));
                yield return StartCoroutine(StrobePause());
                yield return StartCoroutine(StrobeFlash(flash2Time));
            }
        }

        private IEnumerator StrobeCharge()
        {
            SetStrobeState(false);
            yield return new WaitForSeconds(chargeTime);
        }

        private IEnumerator StrobeFlash(float flashTime)
        {
            SetStrobeState(true);
            yield return new WaitForSeconds(flashTime);
        }

        private IEnumerator StrobePause()
        {
            SetStrobeState(false);
            yield return new WaitForSeconds(pauseTime);
        }

        private void SetStrobeState(bool isFlashing)
        {
            if (strobeLight != null)
            {
                strobeLight.enabled = isFlashing;
            }

            // A missing light or renderer is skipped, so either one alone can show the strobe.
            var renderer = GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.material = isFlashing ? flashMaterial : defaultMaterial;
            }
        }

        private void OnDestroy()
        {
            // Ends the key subscription so no change is delivered to a destroyed component.
            strobeObserver?.Dispose();
        }
    }
}
