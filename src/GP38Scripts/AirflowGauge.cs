/*
 * Shows air flowing through the locomotive's angle cocks on a needle and with a looping hiss. Half
 * a second after start, a coroutine finds the car and its air system, which must be a
 * LocomotiveAirSystem; until then Update does nothing. The absolute flows at ends A and B feed two
 * rolling windows, and the larger of the two window averages drives both the needle angle and the
 * volume. The needle moves only while train brake pressure matches brake feed valve pressure
 * within 0.05 and that average is above 0.1. In every other case, or with the system cut out,
 * needle and volume go back to rest.
 */
using Model;
using Model.Physics;
using Serilog;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GP38Scripts {
    public class AirflowGauge : MonoBehaviour {
        public GameObject rotationObject;
        public AudioSource audioSource;  // Add an AudioSource component for the sizzling sound

        private Car car;
        private CarAirSystem carAirSystem;
        private LocomotiveAirSystem locomotiveAirSystem;

        /// <summary>
        /// Rolling windows of absolute flow readings, one per end, each at most smoothingLength
        /// long. An end gets a new reading only while its own flow is above ignoreThreshold.
        /// </summary>
        private List<float> airflowAValues = new List<float>();
        private List<float> airflowBValues = new List<float>();

        private float maxGaugeValue = 100f;
        public int smoothingLength = 30;

        private float currentAirflowA = 0f;
        private float currentAirflowB = 0f;
        private float smoothedMaxAirflow = 0f;
        private float ignoreThreshold = 0.01f;

        private float pressureEqualityThreshold = 0.05f;

        /// <summary>
        /// The needle rests at Euler (0, -90, -58) and reaches a Z angle of 46.42 at maxGaugeValue.
        /// </summary>
        private Quaternion initialRotation = Quaternion.Euler(0f, -90f, -58f);
        private Quaternion maxAirflowRotation = Quaternion.Euler(0f, -90f, 46.42f);

        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<AirflowGauge>();

        private void Start() {
            StartCoroutine(FindAirSystems());

            if (audioSource == null) {
                _logger.Error("AirflowGauge: AudioSource not assigned");
            } else {
                audioSource.loop = true;
                // The clip loops from here on and is never stopped in this class; silence comes
                // from setting the volume to 0.
                audioSource.Play();  // Start the sizzling sound (volume will be adjusted in Update)
            }
        }

        private IEnumerator FindAirSystems() {
            yield return new WaitForSeconds(0.5f);

            car = GetComponentInParent<Car>();
            if (car == null) {
                _logger.Error("AirflowGauge: Car component not found");
                yield break;
            }

            carAirSystem = car.air;
            if (carAirSystem == null) {
                _logger.Error("AirflowGauge: CarAirSystem not found on car");
                yield break;
            }

            // The as cast gives null when the car's air system is not a LocomotiveAirSystem, which
            // leaves Update idle.
            locomotiveAirSystem = carAirSystem as LocomotiveAirSystem;
            if (locomotiveAirSystem == null) {
                _logger.Error("AirflowGauge: Car is not a locomotive or LocomotiveAirSystem not found");
            } else {
                _logger.Information("AirflowGauge: Found air systems on car {CarName}", car.name);
            }
        }

        private void Update() {
            if (carAirSystem != null && locomotiveAirSystem != null) {
                if (locomotiveAirSystem.IsCutOut) {
                    // Expected state. Pointer doesn't move and audio's off while it's pulled out / no brake line connected
                    ResetGaugeAndAudio();
                    return;
                }

                currentAirflowA = carAirSystem.anglecockFlowA;
                currentAirflowB = carAirSystem.anglecockFlowB;

                bool arePressuresEqual = Mathf.Abs(locomotiveAirSystem.trainBrakePressure - locomotiveAirSystem.brakeFeedValvePressure) <= pressureEqualityThreshold;

                // When both ends are quiet, both windows are emptied, so the next flow starts a
                // fresh average instead of mixing in older readings.
                if (Mathf.Abs(currentAirflowA) < ignoreThreshold && Mathf.Abs(currentAirflowB) < ignoreThreshold) {
                    airflowAValues.Clear();
                    airflowBValues.Clear();
                    smoothedMaxAirflow = 0f;
                    ResetGaugeAndAudio();
                } else {
                    UpdateAirflowValues(currentAirflowA, currentAirflowB);

                    smoothedMaxAirflow = GetSmoothedMaxAirflow();

                    float airflowThreshold = 0.1f;

                    if (arePressuresEqual) {
                        if (smoothedMaxAirflow <= airflowThreshold) {
                            ResetGaugeAndAudio();
                        } else {
                            // Example: a smoothed flow of 25 gives 25 / 100 = 0.25, a quarter of
                            // the way from rest to the max rotation. Anything over 100 pins the
                            // needle at the max.
                            float clampedAirflow = Mathf.Clamp(smoothedMaxAirflow, 0f, maxGaugeValue);
                            float airflowPercentage = clampedAirflow / maxGaugeValue;

                            Quaternion targetRotation = Quaternion.Lerp(initialRotation, maxAirflowRotation, airflowPercentage);
                            rotationObject.transform.localRotation = targetRotation;

                            UpdateAudioVolume(smoothedMaxAirflow);
                        }
                    } else {
                        ResetGaugeAndAudio();
                    }
                }
            }
        }

        /// <summary>
        /// When only one end is active, the other end's window keeps its older readings. Those
        /// still count in the maximum until both ends go quiet.
        /// </summary>
        private void UpdateAirflowValues(float airflowA, float airflowB) {
            if (Mathf.Abs(airflowA) > ignoreThreshold) {
                airflowAValues.Add(Mathf.Abs(airflowA));

                if (airflowAValues.Count > smoothingLength) {
                    airflowAValues.RemoveAt(0);
                }
            }

            if (Mathf.Abs(airflowB) > ignoreThreshold) {
                airflowBValues.Add(Mathf.Abs(airflowB));

                if (airflowBValues.Count > smoothingLength) {
                    airflowBValues.RemoveAt(0);
                }
            }
        }

        private float GetSmoothedMaxAirflow() {
            float smoothedAirflowA = GetSmoothedValue(airflowAValues);
            float smoothedAirflowB = GetSmoothedValue(airflowBValues);

            return Mathf.Max(smoothedAirflowA, smoothedAirflowB);
        }

        /// <summary>
        /// Plain mean of the window; an empty window counts as 0.
        /// </summary>
        private float GetSmoothedValue(List<float> values) {
            if (values.Count == 0) {
                return 0f;
            }
            float sum = 0f;
            foreach (var value in values) {
                sum += value;
            }
            return sum / values.Count;
        }

        private void UpdateAudioVolume(float smoothedMaxAirflow) {
            if (audioSource != null) {
                // Adjust volume based on smoothedMaxAirflow
                float volume = Mathf.Clamp((smoothedMaxAirflow - 5f) / (200f - 5f), 0f, 1f);  // Ensures volume only increases above 5
                audioSource.volume = volume;
            }
        }

        /// <summary>
        /// Used for every rest state; the audio keeps looping at zero volume.
        /// </summary>
        private void ResetGaugeAndAudio() {
            rotationObject.transform.localRotation = initialRotation;
            UpdateAudioVolume(0f);
        }
    }
}
