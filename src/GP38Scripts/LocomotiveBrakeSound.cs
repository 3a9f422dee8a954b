/*
 * Fades a brake sound in and out according to the locomotive brake pressure, read every frame from
 * a LocomotiveAirSystem. Start prepares an AudioSource and starts a coroutine that looks for the
 * air system after half a second; until it is found, Update does nothing. Starting and stopping
 * both run through FadeAudioSource. The flags _isAudioPlaying and _isFadingOut keep the sound from
 * starting twice and a fade-out from restarting.
 */
using UnityEngine;
using Model.Physics;
using System.Collections;
using Serilog;

namespace GP38Scripts
{
    public class LocomotiveBrakeSound : MonoBehaviour
    {
        public AudioClip brakeSoundClip;
        public float fadeInDuration = 2f; // Fade-in duration
        public float fadeOutDuration = 4f; // Fade-out duration
        private AudioSource _audioSource;
        private LocomotiveAirSystem _locomotiveAirSystem;
        private bool _isAudioPlaying = false;
        private Coroutine fadeCoroutine;
        private bool _isFadingOut = false;
        void Start()
        {
            _audioSource = GetComponent<AudioSource>();
            if (_audioSource == null)
            {
                _audioSource = gameObject.AddComponent<AudioSource>();
            }

            _audioSource.clip = brakeSoundClip;
            _audioSource.playOnAwake = false;

            StartCoroutine(FindLocomotiveAirSystem());
        }

        IEnumerator FindLocomotiveAirSystem()
        {
            // Until this search runs, _locomotiveAirSystem stays null and UpdateBrakePressure
            // skips its checks.
            yield return new WaitForSeconds(0.5f);

            _locomotiveAirSystem = GetComponentInParent<LocomotiveAirSystem>() ??
                                    GetComponentInChildren<LocomotiveAirSystem>() ??
                                    GetComponentInParent<LocomotiveAirSystem>();

            if (_locomotiveAirSystem == null)
            {
                Debug.LogError("LocomotiveAirSystem component not found.");
            }
        }

        public void PlayBrakeSound()
        {
            if (_audioSource != null && _audioSource.clip != null && !_isAudioPlaying)
            {
                _audioSource.volume = 0f; // Start at 0 volume
                _audioSource.Play();
                _isAudioPlaying = true;
                // Volume rises from 0 to 1 over fadeInDuration; the handle is kept so a stop can
                // cancel this fade.
                fadeCoroutine = StartCoroutine(FadeAudioSource(_audioSource, fadeInDuration, 1f));
            }
        }

        public void StopBrakeSound()
        {
            if (_audioSource != null && _isAudioPlaying && !_isFadingOut)
            {
                // Cancelling a fade-in still in progress makes the fade-out start from the volume
                // reached so far.
                if (fadeCoroutine != null) StopCoroutine(fadeCoroutine);
                _isFadingOut = true;
                fadeCoroutine = StartCoroutine(FadeAudioSource(_audioSource, fadeOutDuration, 0f));
            }
        }

        /// <summary>
        /// Interpolates from the volume at the start toward the target. Example: starting at 0.4
        /// with target 0 and duration 4 s, the volume is 0.2 after 2 s. Only a fade that ends at
        /// zero stops the source and clears both flags; a finished fade-in leaves _isAudioPlaying
        /// set.
        /// </summary>
        private IEnumerator FadeAudioSource(AudioSource audioSource, float duration, float targetVolume)
        {
            float currentTime = 0;
            float start = audioSource.volume;

            while (currentTime < duration)
            {
                currentTime += Time.deltaTime;
                audioSource.volume = Mathf.Lerp(start, targetVolume, currentTime / duration);
                yield return null;
            }

            audioSource.volume = targetVolume;
            if (targetVolume == 0f)
            {
                audioSource.Stop();
                _isAudioPlaying = false;
                _isFadingOut = false;
            }
        }

        void Update()
        {
            UpdateBrakePressure();
        }

        private void UpdateBrakePressure()
        {
            if (_locomotiveAirSystem != null)
            {
                float locomotiveBrakePressure = _locomotiveAirSystem.locomotiveBrakePressure;

                // Pressure below -0.1 starts the sound and pressure above 1 stops it; between the
                // two nothing changes, so small swings near one threshold do not toggle it every
                // frame. A start is ignored until a running fade-out has finished.
                if (locomotiveBrakePressure < -0.1 && !_isAudioPlaying)
                {
                    PlayBrakeSound();
                }
                else if (locomotiveBrakePressure > 1 && _isAudioPlaying)
                {
                    StopBrakeSound();
                }
            }
        }
    }
}
