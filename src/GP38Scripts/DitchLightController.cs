/*
 * Drives a locomotive's right and left ditch lights through entries on a KeyValueObject found in a
 * parent. Each frame, Update reads the active flag, horn toggle, horn level and flash button. It
 * starts a flash sequence from the button, or from the horn while the toggle and lights are on,
 * and otherwise copies the active flag onto both lights. While flashing, a coroutine alternates
 * the lights and UpdateFlashing ends the sequence once flashDuration passes without a new trigger.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class DitchLightController : MonoBehaviour
    {
        private float flashTimer = 0f;
        /// <summary>
        /// Each light stays lit this long per half-cycle, so one right-then-left cycle takes 1 s.
        /// </summary>
        private float flashInterval = 0.5f;  // Flash each second

        [Header("Ditch Light Settings")]
        public string ditchLightsActiveKey = "DitchLightsActive";
        public string ditchLightRKey = "DitchLightR";
        public string ditchLightLKey = "DitchLightL";

        /// <summary>
        /// Counted from the last trigger: a horn held until 10 s keeps the lights flashing until
        /// about 40 s.
        /// </summary>
        private float flashDuration = 30f;  // Flash lasts 30 seconds
        private bool isFlashing = false;
        private KeyValueObject keyValueObject;
        private Coroutine flashingCoroutine;

        /// <summary>
        /// If Set calls back into the same setter synchronously, the nested call returns without
        /// writing.
        /// </summary>
        private bool isSettingDitchLightR = false;
        private bool isSettingDitchLightL = false;
        /// <summary>
        /// Last written values; both start false, so a first request for false writes nothing.
        /// </summary>
        private bool previousDitchLightRState = false;
        private bool previousDitchLightLState = false;

        void Awake()
        {
            // If this is missing, Awake returns before observing anything and Update exits every
            // frame.
            keyValueObject = GetComponentInParent<KeyValueObject>();

            if (keyValueObject == null)
            {
                Debug.LogError("DitchLightController: KeyValueObject not found in parent. This script will not function correctly.");
                return;
            }

            // Observe the DitchLightsActive key
            keyValueObject.Observe(ditchLightsActiveKey, OnDitchLightsActiveChanged, true);
            keyValueObject.Observe("horn", OnHornChanged, true);
            keyValueObject.Observe("DitchLightHornToggle", OnDitchLightHornToggleChanged, true);
            keyValueObject.Observe("DitchLightFlashButton", OnDitchLightFlashButtonChanged, true);
        }

        void Update()
        {
            if (keyValueObject == null)
            {
                return;
            }

            bool ditchLightsActive = GetDitchLightsActive();
            bool ditchLightHornToggle = GetDitchLightHornToggle();
            float hornValue = GetHorn();
            bool ditchLightFlashButton = GetDitchLightFlashButton();

            // Start flashing if flash button is pressed
            if (ditchLightFlashButton)
            {
                // The button path does not need DitchLightsActive, unlike the horn path below.
                StartFlashing();
                // Reset the flash button to prevent repeated flashing
                keyValueObject.Set("DitchLightFlashButton", Value.Bool(false));
            }
            // Start flashing if conditions are met
            else if (ditchLightsActive && ditchLightHornToggle && hornValue > 0f)
            {
                // Runs on every frame the horn is above zero, so the duration count keeps
                // restarting.
                StartFlashing();
            }

            // Handle flashing or static state
            if (isFlashing)
            {
                // The coroutine owns the lights while flashing; skipping the static branch keeps
                // it from overwriting the alternation.
                UpdateFlashing();
            }
            else
            {
                // Set the ditch lights based on DitchLightsActive
                if (ditchLightsActive)
                {
                    SetBothLights(true);
                }
                else
                {
                    SetBothLights(false);
                }
            }
        }

        private void StartFlashing()
        {
            if (!isFlashing)
            {
                isFlashing = true;
                flashTimer = 0f;
                // A trigger that comes during a running sequence only zeroes the timer, so just
                // one coroutine runs at a time.
                flashingCoroutine = StartCoroutine(FlashingCoroutine());
            }

            // Reset flash timer each time to start the flash duration
            flashTimer = 0f;
        }

        private void StopFlashing()
        {
            if (isFlashing)
            {
                isFlashing = false;
                // StopCoroutine can halt the alternation mid-cycle, so the lights are set back
                // explicitly below.
                if (flashingCoroutine != null)
                {
                    StopCoroutine(flashingCoroutine);
                    flashingCoroutine = null;
                }

                // Restore the lights to their state based on DitchLightsActive
                SetBothLights(GetDitchLightsActive());
            }
        }

        private void UpdateFlashing()
        {
            flashTimer += Time.deltaTime;

            // StartFlashing may have zeroed the timer earlier in the same frame, so this check
            // passes only after a full flashDuration with no trigger.
            if (flashTimer >= flashDuration)
            {
                StopFlashing();
            }
        }

        private System.Collections.IEnumerator FlashingCoroutine()
        {
            // isFlashing is tested only after a full cycle; StopFlashing ends the loop sooner by
            // stopping the coroutine.
            while (isFlashing)
            {
                // Flash right ditch light
                SetDitchLightR(true);
                SetDitchLightL(false);
                yield return new WaitForSeconds(flashInterval);

                // Flash left ditch light
                SetDitchLightR(false);
                SetDitchLightL(true);
                yield return new WaitForSeconds(flashInterval);
            }
        }

        private void SetBothLights(bool state)
        {
            SetDitchLightR(state);
            SetDitchLightL(state);
        }

        private bool GetDitchLightsActive()
        {
            // Defaults to false here; GetHorn defaults to 0, which never passes the horn check in
            // Update.
            return keyValueObject.Get(ditchLightsActiveKey).BoolValueOrDefault(false);
        }

        private float GetHorn()
        {
            return keyValueObject.Get("horn").FloatValueOrDefault(0f);
        }

        private bool GetDitchLightHornToggle()
        {
            return keyValueObject.Get("DitchLightHornToggle").BoolValueOrDefault(false);
        }

        private bool GetDitchLightFlashButton()
        {
            return keyValueObject.Get("DitchLightFlashButton").BoolValueOrDefault(false);
        }

        private void SetDitchLightR(bool value)
        {
            if (isSettingDitchLightR) return;
            isSettingDitchLightR = true;

            // Writes only on change, so the per-frame SetBothLights call in Update sends nothing
            // while the state holds.
            if (value != previousDitchLightRState)
            {
                keyValueObject.Set(ditchLightRKey, Value.Bool(value));
                previousDitchLightRState = value;
            }

            isSettingDitchLightR = false;
        }

        private void SetDitchLightL(bool value)
        {
            if (isSettingDitchLightL) return;
            isSettingDitchLightL = true;

            if (value != previousDitchLightLState)
            {
                keyValueObject.Set(ditchLightLKey, Value.Bool(value));
                previousDitchLightLState = value;
            }

            isSettingDitchLightL = false;
        }

        private void OnDitchLightsActiveChanged(Value value)
        {
            bool isActive = value.BoolValueOrDefault(false);

            // If the lights are turned off during flashing, stop flashing
            if (!isActive && isFlashing)
            {
                // Ends a sequence from either trigger as soon as the lights are switched off.
                StopFlashing();
            }
        }

        private void OnHornChanged(Value value)
        {
        }

        private void OnDitchLightHornToggleChanged(Value value)
        {
        }

        private void OnDitchLightFlashButtonChanged(Value value)
        {
        }
    }
}
