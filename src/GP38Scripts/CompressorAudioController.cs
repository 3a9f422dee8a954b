/*
 * Plays the compressor sound for a locomotive and sets its air system's compressor rate from the
 * engine's throttle notch. Start gathers the audio source, prime mover, locomotive air system and
 * key-value store, then observes the "compressor" key. When that key turns on, a coroutine waits
 * startDelay seconds and then starts the loop clip for the current notch. While the compressor is
 * on, Update switches clip and rate whenever the notch changes. When the key turns off, any
 * pending start is cancelled and the end clip plays once. A non-null startCoroutine means a start
 * is still pending.
 */
using UnityEngine;
using System.Collections;
using Audio;
using KeyValue.Runtime;
using Serilog;
using Model.Physics;
using Model;

namespace GP38Scripts
{
    public class CompressorAudioController : MonoBehaviour
    {
        public AudioClip[] loopClips;
        public AudioClip endClip;
        public float startDelay = 1.0f;

        [Header("Compressor Rate Settings")]
        public float[] compressorRatesByNotch = new float[] { 
            0.5f, 0.5f, 0.8f, 1.0f, 1.2f, 1.4f, 1.45f, 1.48f, 1.485f 
        }; // Rates for notches 0-8
        public float baseCompressorRate = 0.5f;

        private AudioSource audioSource;
        private KeyValueObject keyValueObject;
        private System.IDisposable compressorObserver;
        private PrimeMover primeMover;
        private LocomotiveAirSystem locomotiveAirSystem;

        private bool isCompressorOn = false;
        /// <summary>
        /// Starting at -1 makes the first notch read in Update count as a change.
        /// </summary>
        private int lastNotch = -1;

        private Coroutine startCoroutine;

        private static readonly Serilog.ILogger _logger = Log.ForContext<CompressorAudioController>();

        void Start()
        {
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
            {
                _logger.Error("CompressorAudioController: UnityEngine.AudioSource component not found on the GameObject");
                return;
            }

            primeMover = GetComponentInParent<PrimeMover>();
            if (primeMover == null)
            {
                _logger.Error("CompressorAudioController: PrimeMover component not found in parent hierarchy");
                // Returning here skips the key-value lookup, so the compressor key is never
                // observed and this component stays silent.
                return;
            }

            // Get the LocomotiveAirSystem
            BaseLocomotive loco = GetComponentInParent<BaseLocomotive>();
            if (loco != null)
            {
                locomotiveAirSystem = loco.air as LocomotiveAirSystem;
                if (locomotiveAirSystem == null)
                {
                    _logger.Error("CompressorAudioController: LocomotiveAirSystem not found on locomotive");
                }
            }
            else
            {
                _logger.Error("CompressorAudioController: BaseLocomotive component not found in parent hierarchy");
            }

            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject != null)
            {
                compressorObserver = keyValueObject.Observe("compressor", OnCompressorValueChanged, true);
            }
            else
            {
                _logger.Error("CompressorAudioController: KeyValueObject not found on the GameObject or its hierarchy");
            }
        }

        void Update()
        {
            if (isCompressorOn && primeMover != null)
            {
                int currentNotch = primeMover.notch;
                // Notch changes are ignored while the start delay is pending, because
                // DelayedLoopStart reads the notch itself when the delay ends.
                if (currentNotch != lastNotch && startCoroutine == null)
                {
                    lastNotch = currentNotch;
                    ChangeNotch(lastNotch);
                    UpdateCompressorRate(lastNotch);
                }
            }
        }

        void UpdateCompressorRate(int notch)
        {
            if (locomotiveAirSystem == null) return;

            if (notch >= 0 && notch < compressorRatesByNotch.Length)
            {
                locomotiveAirSystem.compressorRate = compressorRatesByNotch[notch];
            }
            else
            {
                locomotiveAirSystem.compressorRate = baseCompressorRate;
            }

            _logger.Verbose("CompressorAudioController: Compressor rate set to {CompressorRate} for notch {Notch}", 
                locomotiveAirSystem.compressorRate, notch);
        }

        void OnCompressorValueChanged(KeyValue.Runtime.Value value)
        {
            bool isCompressorActive = value.BoolValueOrDefault(false);

            // Only transitions act; a repeated on or off value changes nothing.
            if (isCompressorActive && !isCompressorOn)
            {
                // Stop...
                audioSource.Stop();
                if (startCoroutine != null)
                {
                    StopCoroutine(startCoroutine);
                }
                // ...start
                startCoroutine = StartCoroutine(DelayedLoopStart());
            }
            else if (!isCompressorActive && isCompressorOn)
            {
                if (startCoroutine != null)
                {
                    StopCoroutine(startCoroutine);
                    startCoroutine = null;
                }
                StopCompressor();
            }

            // isCompressorOn is set after the coroutine starts. The coroutine reads it only after
            // its delay, by which time it is true unless an off value has arrived and cancelled
            // the coroutine.
            isCompressorOn = isCompressorActive;
        }

        IEnumerator DelayedLoopStart()
        {
            // Ensuring everything is properly stopped
            audioSource.Stop();

            yield return new WaitForSeconds(startDelay);

            if (isCompressorOn)
            {
                if (primeMover != null)
                {
                    lastNotch = primeMover.notch;
                    ChangeNotch(lastNotch);
                    UpdateCompressorRate(lastNotch);
                }
                else
                {
                    // Without a prime mover, lastNotch keeps its current value, and PlayLoop falls
                    // back to the first clip when that value is out of range, as -1 is.
                    PlayLoop();
                }
            }

            startCoroutine = null;
        }

        void PlayLoop()
        {
            if (!isCompressorOn)
                return;

            if (lastNotch >= 0 && lastNotch < loopClips.Length)
            {
                audioSource.clip = loopClips[lastNotch];
                audioSource.loop = true;
                audioSource.Play();
            }
            else
            {
                // default to Idle clip
                audioSource.clip = loopClips[0];
                audioSource.loop = true;
                audioSource.Play();
            }
        }

        void StopCompressor()
        {
            // Transition to finishing clip
            audioSource.loop = false;
            // Because loop is cleared first, the end clip plays once and then stops.
            audioSource.clip = endClip;
            audioSource.Play();
        }

        public void ChangeNotch(int newNotch)
        {
            // An out-of-range notch logs an error and leaves the current clip playing unchanged.
            if (newNotch < 0 || newNotch >= loopClips.Length)
            {
                _logger.Error("CompressorAudioController: Invalid notch index: {NotchIndex}. Clip array length: {ClipArrayLength}", newNotch, loopClips.Length);
                return;
            }
            
            
            audioSource.clip = loopClips[newNotch];
            audioSource.loop = true;
            audioSource.Play();
        }

        void OnDestroy()
        {
            // Disposing the observer ends value callbacks once this component is gone.
            compressorObserver?.Dispose();
        }
    }
}
