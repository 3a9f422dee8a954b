/*
 * Plays a looping brake squeal on a locomotive car while its brake cylinder holds pressure and the
 * car is moving slowly. Start finds the parent car and keeps its id, then scans the scene's
 * cab-control hookups for the one on the same car to borrow its speedometer and brake-cylinder
 * gauges. Each frame, Update reads both gauges and decides whether the sound should play, sets
 * volume from pressure, and raises pitch near a stop. Starts and stops go through
 * PlayPressureSound and StopPressureSound, which keep isAudioPlaying and the single fadeCoroutine
 * in step so that only one fade runs at a time.
 */
using System.Collections;
using Audio;
using Game.Events;
using RollingStock;
using UnityEngine;

namespace GP38Scripts
{
    public class BrakeSquealController : MonoBehaviour
    {
        public AudioClip squealClip;
        public float fadeInDuration = 1f;
        public float fadeOutDuration = 1f;
        public float brakeSoundMaxSpeed = 20f;
        public float brakeSoundMinSpeed = 0.15f;
        public float brakeSoundPitchSpeed = 3f;

        private AudioSource audioSource;
        private IGauge speedometer;
        private IGauge brakeCylinder;

        private float lastBrakePressure;
        private string carId;

        private bool isAudioPlaying = false;
        private bool isAboveMinSpeed = false;
        private Coroutine fadeCoroutine;

        void Start()
        {
            InitializeComponents();
        }

        void InitializeComponents()
        {
            var car = GetComponentInParent<Model.Car>();
            if (car == null)
            {
                Debug.LogError("BrakeSquealController is not attached to a Car!");
                return;
            }

            // carId must be set before the gauge lookups below, because
            // FindGaugeForCurrentLocomotive matches hookups against it.
            carId = car.id;

            audioSource = GetComponent<AudioSource>();
            // An AudioSource already on this object is reused, and one is added only if none
            // exists, so the clip settings below apply to whichever is found.
            if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();

            speedometer = FindGaugeForCurrentLocomotive("speedometer");
            brakeCylinder = FindGaugeForCurrentLocomotive("brakeCylinder");

            // On this early return the gauges stay null, so Update does nothing.
            if (speedometer == null || brakeCylinder == null || audioSource == null)
            {
                Debug.LogError("Necessary components are missing from the GameObject.");
                return;

            }
            audioSource.clip = squealClip;
            audioSource.loop = true;
            audioSource.playOnAwake = false;
            lastBrakePressure = 0f;
        }

        void Update()
        {
            if (speedometer == null || brakeCylinder == null) return;

            float currentSpeed = speedometer.Value;
            float currentBrakePressure = brakeCylinder.Value;

            if (currentSpeed > brakeSoundMinSpeed)
            {
                isAboveMinSpeed = true;
            }
            else if (currentSpeed <= brakeSoundMinSpeed)
            {
                isAboveMinSpeed = false;
                if (isAudioPlaying)
                {
                    StopPressureSound();
                }
            }

            // The sound needs all three conditions: speed above brakeSoundMinSpeed, speed below
            // brakeSoundMaxSpeed, and more than 1 unit of cylinder pressure. If any fails, a
            // playing sound fades out.
            if (isAboveMinSpeed && currentSpeed < brakeSoundMaxSpeed && currentBrakePressure > 1f)
            {
                if (!isAudioPlaying)
                {
                    PlayPressureSound();
                }
                UpdateVolumeBasedOnPressure(currentBrakePressure);

                if (currentSpeed <= brakeSoundPitchSpeed)
                {
                    // Pitch rises linearly as the car slows below brakeSoundPitchSpeed. With the
                    // default of 3, a speed of 1.5 gives t = 0.5 and a pitch of 1.05. Speeds at or
                    // below brakeSoundMinSpeed never reach this line, so with the defaults the
                    // pitch tops out near 1.095.
                    audioSource.pitch = Mathf.Lerp(1.0f, 1.1f, (brakeSoundPitchSpeed - currentSpeed) / brakeSoundPitchSpeed);
                }
                else
                {
                    audioSource.pitch = 1f;
                }
            }
            else if (isAudioPlaying)
            {
                StopPressureSound();
            }

            lastBrakePressure = currentBrakePressure;
        }

        void PlayPressureSound()
        {
            if (!isAudioPlaying)
            {
                // Starting at zero volume lets the fade-in ramp up from silence.
                audioSource.volume = 0;
                audioSource.Play();
                isAudioPlaying = true;
                if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
                fadeCoroutine = StartCoroutine(FadeAudioSource(audioSource, fadeInDuration, 1f));
            }
        }

        void StopPressureSound()
        {
            if (isAudioPlaying)
            {
                if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
                fadeCoroutine = StartCoroutine(FadeAudioSource(audioSource, fadeOutDuration, 0f));
                // The flag clears at once, so a new PlayPressureSound can start during the fade-out;
                // each new fade cancels the one still running.
                isAudioPlaying = false;
            }
        }

        void UpdateVolumeBasedOnPressure(float currentPressure)
        {
            // Volume scales linearly with pressure up to 72: a pressure of 36 gives 0.5, and
            // anything at or above 72 gives full volume.
            float volume = Mathf.Clamp01(currentPressure / 72f);
            audioSource.volume = volume;
        }

        IEnumerator FadeAudioSource(AudioSource source, float duration, float targetVolume, bool maintainPitch = false)
        {
            float currentTime = 0;
            float startVolume = source.volume;

            // Volume moves from its value at the first step toward the target over duration
            // seconds. A duration of zero skips the loop and sets the target at once.
            while (currentTime < duration)
            {
                currentTime += Time.deltaTime;
                source.volume = Mathf.Lerp(startVolume, targetVolume, currentTime / duration);
                yield return null;
            }

            source.volume = targetVolume;
            // Only a fade to silence stops the source; it then resets pitch to 1 unless
            // maintainPitch is set.
            if (targetVolume == 0f)
            {
                source.Stop();
                if (!maintainPitch)
                {
                    source.pitch = 1f;
                }
            }
        }

        IGauge FindGaugeForCurrentLocomotive(string gaugeName)
        {
            // Every cab-control hookup in the scene is checked, and only the one whose parent car
            // has this car's id is used. A matching hookup asked for an unrecognised gauge name
            // falls through, the search goes on, and it ends in null.
            LocomotiveCabControlsHookup[] locomotiveHookups = FindObjectsOfType<LocomotiveCabControlsHookup>();

            foreach (var locoHookup in locomotiveHookups)
            {
                var car = locoHookup.GetComponentInParent<Model.Car>();
                if (car?.id != carId) continue;

                switch (gaugeName)
                {
                    case "brakeCylinder":
                        return locoHookup.brakeCylinder;
                    case "speedometer":
                        return locoHookup.speedometer;
                    default:
                        break;
                }
            }

            return null;
        }
        
    }
}
