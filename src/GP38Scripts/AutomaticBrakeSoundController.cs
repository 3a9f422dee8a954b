/*
 * Plays a looping automatic brake sound while train brake pressure and brake feed valve pressure
 * differ by more than 0.05. Start sets up the AudioSource, and after half a second a coroutine
 * looks up the car and locomotive air systems; Update stays idle until both are found. The volume
 * comes from an average of the last 30 readings of the larger angle cock flow. isPlaying and
 * isFadingOut together keep at most one fade-out running, and FadeVolume clears both once the
 * volume reaches zero.
 */
using Model;
using Model.Physics;
using RollingStock;
using Serilog;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GP38Scripts {
    public class AutomaticBrakeSoundController : MonoBehaviour {
        private CarAirSystem carAirSystem;
        private LocomotiveAirSystem locomotiveAirSystem;

        public AudioClip automaticAirBrakeLoop;
        private AudioSource audioSource;
        /// <summary>
        /// Holds the last smoothingLength flow readings. It is not cleared while pressures match,
        /// so old readings carry into the next brake change.
        /// </summary>
        private Queue<float> flowReadings;
        private int smoothingLength = 30;
        private bool isPlaying = false;
        private bool isFadingOut = false;

        private float pressureEqualityThreshold = 0.05f;
        
        private static readonly Serilog.ILogger _logger = Log.ForContext<AutomaticBrakeSoundController>();

        void Start() {
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null) {
                _logger.Error("AutomaticBrakeSoundController: AudioSource component is missing");
                return;
            }

            audioSource.clip = automaticAirBrakeLoop;
            audioSource.loop = true;
            flowReadings = new Queue<float>();

            StartCoroutine(FindAirSystems());
        }

        private IEnumerator FindAirSystems() {
            yield return new WaitForSeconds(0.5f);

            // Tries the parent chain, then children, then this object; the first non-null result
            // wins.
            carAirSystem = GetComponentInParent<CarAirSystem>() ??
                           GetComponentInChildren<CarAirSystem>() ??
                           GetComponent<CarAirSystem>();

            locomotiveAirSystem = GetComponentInParent<LocomotiveAirSystem>();

            if (carAirSystem == null) {
                _logger.Error("AutomaticBrakeSoundController: CarAirSystem component not found");
            } else {
                _logger.Information("AutomaticBrakeSoundController: CarAirSystem successfully found");
            }

            if (locomotiveAirSystem == null) {
                _logger.Error("AutomaticBrakeSoundController: LocomotiveAirSystem component not found");
            } else {
                _logger.Information("AutomaticBrakeSoundController: LocomotiveAirSystem successfully found");
            }
        }

        void Update() {
            if (carAirSystem == null || locomotiveAirSystem == null) return;

            if (locomotiveAirSystem.IsCutOut) {
                StopAudio();
                return;
            }
            
            bool pressuresDiffer = Mathf.Abs(locomotiveAirSystem.trainBrakePressure - locomotiveAirSystem.brakeFeedValvePressure) > pressureEqualityThreshold;

            if (pressuresDiffer) {
                float absCurrentFlowRateA = Mathf.Abs(carAirSystem.anglecockFlowA);
                float absCurrentFlowRateB = Mathf.Abs(carAirSystem.anglecockFlowB);
                float maxFlowRate = Mathf.Max(absCurrentFlowRateA, absCurrentFlowRateB);

                AddToFlowReadings(maxFlowRate);
                float avgFlowRate = CalculateAverageFlow();

                // Example: an average flow of 75 gives a volume of 0.5, and 150 or more gives full
                // volume.
                float volume = Mathf.Clamp01(avgFlowRate / 150f);
                audioSource.volume = volume;
                
                // Playback starts once the average exceeds 0.1.
                if (avgFlowRate > 0.1f && !isPlaying) {
                    audioSource.Play();
                    isPlaying = true;
                    StartCoroutine(FadeVolume(volume, true));
                } else if (avgFlowRate <= 0.1f && isPlaying) {
                    // One fade-out runs while flow stays low, until it finishes and clears
                    // isPlaying.
                    StopAudio();
                }
            } else {
                StopAudio();
            }
        }

        private void AddToFlowReadings(float newFlow) {
            if (flowReadings.Count >= smoothingLength) flowReadings.Dequeue();
            flowReadings.Enqueue(newFlow);
        }

        private float CalculateAverageFlow() {
            if (flowReadings.Count == 0) return 0f;

            float sum = 0f;
            foreach (float flow in flowReadings) sum += flow;
            return sum / flowReadings.Count;
        }

        private IEnumerator FadeVolume(float newVolume, bool fadeIn) {
            // A fade-in climbs 2 volume units per second (deltaTime / 0.5) and a fade-out falls 1
            // per second, so fading out from 0.6 takes about 0.6 s.
            float fadeSpeed = fadeIn ? 0.5f : 1f;

            while (fadeIn ? audioSource.volume < newVolume : audioSource.volume > newVolume) {
                audioSource.volume += fadeIn ? (Time.deltaTime / fadeSpeed) : (-Time.deltaTime / fadeSpeed);
                yield return null;
            }

            audioSource.volume = newVolume;

            // Only a fade that ends at exactly zero stops the source and resets both flags, which
            // is what lets playback start again later.
            if (newVolume == 0f) {
                audioSource.Stop();
                isPlaying = false;
                isFadingOut = false;
            }
        }

        private void StopAudio() {
            // isFadingOut blocks a second fade-out coroutine while one is still running.
            if (isPlaying && !isFadingOut) {
                isFadingOut = true;
                StartCoroutine(FadeVolume(0f, false));
            }
        }
    }
}
