/*
 * Runs a set of lights and lens flares from a clock schedule, and a turbine sound from brake pipe
 * pressure. If the Car or turbineAudio is missing, Start sets none of this up. Otherwise it turns
 * the flares off, registers OnScheduledLightToggle with ClockDriver, and starts a 0.1 s loop that
 * reads brake pipe pressure. The schedule callback sets isLightActive and restarts either a single
 * fade or an endless flash cycle. The light and sound paths meet in isFlashOn and
 * turbineAudio.pitch: while the lights are fading in or lit, the pitch drops by
 * flashSpeedReduction.
 */
using Effects;
using Model;
using Serilog;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace GP38Scripts {
    public class AutoLightController : MonoBehaviour {
        [Header("Light Settings")]
        [Tooltip("Array of lights to control")]
        public Light[] controlledLights;
        public float onIntensity = 1f;
        public float offIntensity = 0f;
        public float fadeInTime = 1f;
        public float fadeOutTime = 1f;

        [Header("Lens Flare Settings")]
        [Tooltip("Array of lens flare components to control")]
        public LensFlareComponentSRP[] lensFlares;

        [Header("Flash Settings")]
        public float flashOnTime = 0.5f;
        public float flashOffTime = 0.5f;
        public bool enableFlash = true;

        [Header("Audio Settings")]
        public AudioSource turbineAudio;
        /// <summary>
        /// Brake pipe pressures between which the turbine pitch rises from minPlaybackSpeed to 1.
        /// The sound runs only above minPressureThreshold.
        /// </summary>
        public float minPressureThreshold = 40f;
        public float maxPressureThreshold = 90f;
        public float minPlaybackSpeed = 0.25f;
        /// <summary>
        /// Fraction of the pitch removed while the lights are lit; 0.05 turns 1.0 into 0.95.
        /// </summary>
        public float flashSpeedReduction = 0.05f;
        public float audioFadeTime = 0.5f;
        public float flashSpeedTransitionTime = 0.2f;

        /// <summary>
        /// Handles to running coroutines, kept so a new fade, flash or audio fade can stop the old
        /// one first.
        /// </summary>
        private Coroutine fadeCoroutine;
        private Coroutine flashCoroutine;
        private Coroutine audioCoroutine;
        private bool isLightActive = false;
        private float basePlaybackSpeed = 1f;
        private float currentPlaybackSpeed = 1f;
        private bool isAudioPlaying = false;
        /// <summary>
        /// FadeLight sets this at the start of each fade, so it follows the light's target state
        /// rather than its current brightness.
        /// </summary>
        private bool isFlashOn = false;

        /// <summary>
        /// Handle returned by Schedule, disposed in OnDestroy.
        /// </summary>
        private IDisposable _scheduleHandle;
        private Car parentCar;

        private void Start() {
            if (controlledLights == null || controlledLights.Length == 0) {
                Debug.LogWarning("No lights assigned to AutoLightController. Please assign lights in the inspector.");
            }

            // Find parent Car component
            parentCar = GetComponentInParent<Car>();
            if (parentCar == null) {
                Debug.LogError("Parent Car component not found.");
                return;
            }

            if (turbineAudio == null) {
                Debug.LogError("Turbine AudioSource not assigned.");
                return;
            }

            // Initialize the lens flares to off state
            UpdateLensFlareState(false);

            SetupSchedule();
            // Reached only after every check above passes; from then on the loop runs for the life
            // of the object.
            StartCoroutine(MonitorBrakePressure());
        }
        
        private void UpdateLensFlareState(bool active) {
            if (lensFlares != null) {
                foreach (var lensFlare in lensFlares) {
                    if (lensFlare != null) {
                        lensFlare.enabled = active;
                    }
                }
            }
        }

        private void SetupSchedule() {
            // Start at 6PM (18) with a 6-hour active duration
            _scheduleHandle = ClockDriver.Instance.Schedule(18, 6, OnScheduledLightToggle);
        }

        /// <summary>
        /// Stores the scheduled on/off state and rebuilds the light coroutines from it.
        /// </summary>
        private void OnScheduledLightToggle(bool on) {
            isLightActive = on;
            UpdateLightState();
        }

        private IEnumerator MonitorBrakePressure() {
            while (true) {
                // Monitor brake line pressure
                if (parentCar != null && parentCar.air != null) {
                    float brakePipePressure = parentCar.air.BrakeLine.Pressure;

                    // Always update audio state regardless of light state
                    UpdateBaseSpeed(brakePipePressure);
                    ApplyCurrentSpeed();
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Only a crossing of minPressureThreshold starts an audio fade. While pressure stays on
        /// one side, only the base pitch changes.
        /// </summary>
        private void UpdateBaseSpeed(float pressure) {
            bool shouldBeOn = pressure > minPressureThreshold;
            basePlaybackSpeed = CalculatePlaybackSpeed(pressure);

            if (shouldBeOn != isAudioPlaying) {
                if (shouldBeOn) {
                    StartAudioFade(true);
                } else {
                    StartAudioFade(false);
                }
                isAudioPlaying = shouldBeOn;
            }
        }

        private void ApplyCurrentSpeed() {
            // With the sound off, the pitch is left where the last fade put it.
            if (!isAudioPlaying || turbineAudio == null) return;

            // Example at a pressure of 65: the base is 0.625, and with the lights lit it becomes
            // 0.625 - 0.03125 = 0.59375.
            float targetSpeed = isFlashOn ?
                basePlaybackSpeed - (basePlaybackSpeed * flashSpeedReduction) :
                basePlaybackSpeed;

            turbineAudio.pitch = targetSpeed;
        }

        private void UpdateLightState() {
            // Stop any existing coroutines
            if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
            if (flashCoroutine != null) StopCoroutine(flashCoroutine);

            // Flash mode fades in and out in a loop. Steady mode fades once and shows the flares
            // at once, before that fade ends.
            if (isLightActive) {
                if (enableFlash) {
                    flashCoroutine = StartCoroutine(FlashLight());
                } else {
                    fadeCoroutine = StartCoroutine(FadeLight(onIntensity, fadeInTime, true));
                    UpdateLensFlareState(true);
                }
            } else {
                fadeCoroutine = StartCoroutine(FadeLight(offIntensity, fadeOutTime, false));
                UpdateLensFlareState(false);
            }
        }

        /// <summary>
        /// One cycle lasts fadeInTime + flashOnTime + fadeOutTime + flashOffTime, which is 3 s with
        /// the defaults. isLightActive is checked only between cycles, and the flares switch only
        /// after each fade completes.
        /// </summary>
        private IEnumerator FlashLight() {
            while (isLightActive) {
                yield return StartCoroutine(FadeLight(onIntensity, fadeInTime, true));
                UpdateLensFlareState(true);
                yield return new WaitForSeconds(flashOnTime);

                yield return StartCoroutine(FadeLight(offIntensity, fadeOutTime, false));
                UpdateLensFlareState(false);
                yield return new WaitForSeconds(flashOffTime);
            }
        }

        /// <summary>
        /// Fades each assigned light from its own current intensity to targetIntensity over
        /// duration. Alongside, it moves the turbine pitch toward either the base speed or the
        /// reduced flash speed. Null entries are skipped but keep their index, so startIntensities
        /// lines up with controlledLights.
        /// </summary>
        private IEnumerator FadeLight(float targetIntensity, float duration, bool lightOn) {
            if (controlledLights == null) yield break;

            float[] startIntensities = new float[controlledLights.Length];
            for (int i = 0; i < controlledLights.Length; i++) {
                if (controlledLights[i] != null) {
                    startIntensities[i] = controlledLights[i].intensity;
                }
            }

            float startSpeed = turbineAudio.pitch;
            isFlashOn = lightOn;
            float targetSpeed = lightOn ?
                basePlaybackSpeed - (basePlaybackSpeed * flashSpeedReduction) :
                basePlaybackSpeed;

            float elapsed = 0;
            // A duration of 0 skips this loop, and the final values below are then set directly.
            // Mathf.Lerp clamps t, so a last frame that passes duration still lands on the target.
            while (elapsed < duration) {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;

                // Fade lights
                for (int i = 0; i < controlledLights.Length; i++) {
                    if (controlledLights[i] != null) {
                        controlledLights[i].intensity = Mathf.Lerp(startIntensities[i], targetIntensity, t);
                    }
                }

                // Update flash audio speed if running
                if (isAudioPlaying && turbineAudio != null) {
                    turbineAudio.pitch = Mathf.Lerp(startSpeed, targetSpeed, t);
                }

                yield return null;
            }

            // Ensure final values are set
            for (int i = 0; i < controlledLights.Length; i++) {
                if (controlledLights[i] != null) {
                    controlledLights[i].intensity = targetIntensity;
                }
            }

            if (isAudioPlaying && turbineAudio != null) {
                turbineAudio.pitch = targetSpeed;
            }
        }

        private void UpdateAudioState(float pressure) {
            bool shouldBeOn = pressure > minPressureThreshold;
            basePlaybackSpeed = CalculatePlaybackSpeed(pressure);

            if (shouldBeOn != isAudioPlaying) {
                if (shouldBeOn) {
                    StartAudioFade(true);
                } else {
                    StartAudioFade(false);
                }
                isAudioPlaying = shouldBeOn;
            }
        }

        /// <summary>
        /// Example with the defaults: a pressure of 65 gives (65 - 40) / 50 = 0.5 and a pitch of
        /// 0.625. A pressure of 40 or less gives 0.25, and 90 or more gives 1.
        /// </summary>
        private float CalculatePlaybackSpeed(float pressure) {
            float normalizedPressure = Mathf.Clamp01((pressure - minPressureThreshold) /
                (maxPressureThreshold - minPressureThreshold));
            return Mathf.Lerp(minPlaybackSpeed, 1f, normalizedPressure);
        }

        private void UpdateCurrentPlaybackSpeed() {
            float targetSpeed = basePlaybackSpeed;
            if (isLightActive && enableFlash) {
                targetSpeed *= (1f - flashSpeedReduction);
            }

            if (turbineAudio != null) {
                turbineAudio.pitch = targetSpeed;
            }
        }

        private void StartAudioFade(bool fadeIn) {
            // Stopping the running fade first means a reversal starts from the volume reached so
            // far, not from 0 or 1.
            if (audioCoroutine != null) {
                StopCoroutine(audioCoroutine);
            }
            audioCoroutine = StartCoroutine(FadeAudio(fadeIn));
        }

        private IEnumerator FadeAudio(bool fadeIn) {
            float startVolume = turbineAudio.volume;
            float targetVolume = fadeIn ? 1f : 0f;
            float elapsed = 0f;

            // Playback starts before the volume rises. A fade-out ends by stopping the source, so
            // a later fade-in starts it again.
            if (fadeIn && !turbineAudio.isPlaying) {
                turbineAudio.Play();
            }

            while (elapsed < audioFadeTime) {
                elapsed += Time.deltaTime;
                turbineAudio.volume = Mathf.Lerp(startVolume, targetVolume, elapsed / audioFadeTime);
                yield return null;
            }

            if (!fadeIn) {
                turbineAudio.Stop();
            }
        }

        // Clean up
        private void OnDestroy() {
            // Disposing and then nulling the handle makes a second call do nothing.
            if (_scheduleHandle != null) {
                _scheduleHandle.Dispose();
                _scheduleHandle = null;
            }
        }
    }
}
