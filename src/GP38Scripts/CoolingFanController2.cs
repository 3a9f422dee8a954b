/*
 * Spins a cooling fan model and plays its looping sound at a speed that follows the parent prime
 * mover's RPM, and switches the fan on or off from a status value in a key-value store. Update
 * divides the prime mover's rpm by 3.8 to get a target. Whenever that target or the on/off status
 * changes, UpdateFanState replaces the running coroutine with a new one. That coroutine ramps the
 * current speed linearly to the target when the fan is on, or to zero when it is off. The current
 * speed sets the rotation and the audio pitch. Every frame the speed and status are written to the
 * store under keys built from the GameObject name, and observers on those keys feed outside
 * changes back in.
 */
using UnityEngine;
using System;
using System.Collections;
using RollingStock;
using Model.Physics;
using Model;
using KeyValue.Runtime;
namespace GP38Scripts
{
    public class CoolingFanController2 : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<CoolingFanController2>();
        public Transform fanTransform;
        /// <summary>
        /// Seconds for a whole ramp, whatever its size: a ramp from 100 to 200 RPM and one from 0
        /// to 250 RPM both take 5 s.
        /// </summary>
        public float spinUpTime = 5.0f;
        public float spinDownTime = 5.0f;
        public float minPlaybackSpeed = 0.15f;
        public float maxPlaybackSpeed = 1f;
        public AudioSource audioSource;
        /// <summary>
        /// Fan speed in RPM that the coroutines move. Update turns it into rotation and pitch, and
        /// SaveState stores it.
        /// </summary>
        private float _currentSpeedFan2RPM = 0f;
        public float CurrentSpeedFan2RPM => _currentSpeedFan2RPM;
        /// <summary>
        /// Prime mover rpm divided by RPM_DIVISOR; for example 950 / 3.8 = 250, which is MAX_RPM.
        /// </summary>
        private float targetRPM = 0f;
        /// <summary>
        /// Pitch divisor: a fan at 250 RPM plays at pitch 1, and one at 125 RPM plays at 0.5.
        /// </summary>
        private const float MAX_RPM = 250f;
        private const float RPM_DIVISOR = 3.8f;

        /// <summary>
        /// Holds the one ramp that may run at a time; UpdateFanState stops it before starting
        /// another, and the ramp clears it when it finishes.
        /// </summary>
        private Coroutine currentCoroutine = null;
        private PrimeMover primeMover;
        private EngineTemperatureSimulation engineTemperatureSimulation;
        private bool isCoolingFan2On = false;
        
        private KeyValue.Runtime.KeyValueObject keyValueObject;
        private string rpmKeyBase;
        private string fanStatusKeyBase;
        private IDisposable _stateObserverRPM;
        private IDisposable _stateObserverFanStatus;
        /// <summary>
        /// Last status delivered by OnFanStatusChange. Update compares it with isCoolingFan2On to
        /// notice a change.
        /// </summary>
        private bool _receivedFanStatus;

        void Start()
        {
            primeMover = GetComponentInParent<PrimeMover>();
            if (primeMover == null)
            {
                _logger.Error("CoolingFanController2: PrimeMover not found in parent hierarchy");
                return;
            }

            // The store is looked up in the parents first, then the children, then this object.
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                keyValueObject = GetComponentInChildren<KeyValueObject>();
            }
            if (keyValueObject == null)
            {
                keyValueObject = GetComponent<KeyValueObject>();
            }

            // Both keys carry the GameObject name, so fans with different names keep separate
            // entries and fans with the same name share one.
            rpmKeyBase = "CoolingFanRPM_" + gameObject.name;
            fanStatusKeyBase = "CoolingFanStatus_" + gameObject.name;

            if (keyValueObject != null)
            {
                // Restores the saved speed and status before the observers are attached, so the
                // first ramp starts from the saved speed rather than zero.
                LoadState();
                _stateObserverRPM = keyValueObject.Observe(rpmKeyBase, OnRPMChange, true);
                _stateObserverFanStatus = keyValueObject.Observe(fanStatusKeyBase, OnFanStatusChange, true);
            }
            else
            {
                _logger.Error("CoolingFanController2: KeyValueObject not found");
            }

            engineTemperatureSimulation = GetComponentInParent<EngineTemperatureSimulation>();
            if (engineTemperatureSimulation == null)
            {
                _logger.Error("CoolingFanController2: EngineTemperatureSimulation component not found");
                // Returning here skips the audio setup and the first UpdateFanState.
                return;
            }

            if (audioSource != null)
            {
                audioSource.loop = true;
            }

            if (fanTransform == null)
            {
                _logger.Error("CoolingFanController2: Fan transform is not assigned");
            }

            if (audioSource == null)
            {
                _logger.Error("CoolingFanController2: Audio source is not assigned");
            }

            InitializeAudio();
            UpdateFanState();
        }

        void Update()
        {
            // The 0.1 threshold keeps small rpm jitter from restarting the ramp every frame. Each
            // restart begins a full-length ramp again, so constant restarts would keep the fan
            // short of its target.
            float newTargetRPM = primeMover.rpms / RPM_DIVISOR;
            if (Mathf.Abs(targetRPM - newTargetRPM) > 0.1f)
            {
                targetRPM = newTargetRPM;
                UpdateFanState();
            }

            // The status changes only through the observer. Update just turns that change into a
            // new ramp.
            bool newIsCoolingFan2On = _receivedFanStatus;
            if (newIsCoolingFan2On != isCoolingFan2On)
            {
                isCoolingFan2On = newIsCoolingFan2On;
                UpdateFanState();
            }

            if (fanTransform != null)
            {
                // Converts RPM to degrees per second. For example, 250 RPM / 60 × 360 = 1500°/s,
                // and that is scaled by the frame time around the fan's local forward axis.
                float rotationSpeed = (_currentSpeedFan2RPM / 60f) * 360f;
                fanTransform.Rotate(rotationSpeed * Time.deltaTime * Vector3.forward);
            }

            if (audioSource != null)
            {
                // Sound plays only above 0.1 RPM, and its pitch follows the speed every frame.
                if (_currentSpeedFan2RPM > 0.1f)
                {
                    if (!audioSource.isPlaying)
                    {
                        audioSource.Play();
                    }
                    audioSource.pitch = _currentSpeedFan2RPM / MAX_RPM;
                }
                else if (audioSource.isPlaying)
                {
                    audioSource.Stop();
                }
            }

            // Writes every frame. OnRPMChange ignores a stored speed equal to the current one, so
            // these writes do not restart the ramp.
            SaveState();
        }

        /// <summary>
        /// The new ramp always starts from the current speed, so a change in the middle of a ramp
        /// carries on from where the fan is, over a full spinUpTime or spinDownTime.
        /// </summary>
        private void UpdateFanState()
        {
            if (currentCoroutine != null)
            {
                StopCoroutine(currentCoroutine);
            }

            if (isCoolingFan2On)
            {
                currentCoroutine = StartCoroutine(SpinUp(_currentSpeedFan2RPM, targetRPM, spinUpTime));
            }
            else
            {
                currentCoroutine = StartCoroutine(SpinDown(_currentSpeedFan2RPM, 0f, spinDownTime));
            }
        }

        /// <summary>
        /// Linear ramp from initialSpeed to targetSpeed. For example, from 0 to 250 over 5 s the
        /// speed is 125 at 2.5 s. It also lowers the speed when the target is below the start, as
        /// when the prime mover slows while the fan is on. If duration is zero or less, the loop is
        /// skipped and the speed jumps straight to the target.
        /// </summary>
        private IEnumerator SpinUp(float initialSpeed, float targetSpeed, float duration)
        {
            float elapsedTime = 0f;

            if (audioSource != null && !audioSource.isPlaying)
            {
                audioSource.Play();
            }

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;

                // Mathf.Lerp clamps t to 1, so the last frame, whose elapsed time passes the
                // duration, does not overshoot.
                _currentSpeedFan2RPM = Mathf.Lerp(initialSpeed, targetSpeed, elapsedTime / duration);

                yield return null;
            }

            _currentSpeedFan2RPM = targetSpeed;
            currentCoroutine = null;
        }

        /// <summary>
        /// Same ramp shape as SpinUp but leaves the audio alone; Update stops the sound once the
        /// speed falls to 0.1 RPM or below.
        /// </summary>
        private IEnumerator SpinDown(float initialSpeed, float targetSpeed, float duration)
        {
            float elapsedTime = 0f;

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;

                _currentSpeedFan2RPM = Mathf.Lerp(initialSpeed, targetSpeed, elapsedTime / duration);

                yield return null;
            }

            _currentSpeedFan2RPM = targetSpeed;
            currentCoroutine = null;
        }

        private void SaveState()
        {
            if (keyValueObject != null)
            {
                keyValueObject[rpmKeyBase] = Value.Float(_currentSpeedFan2RPM);
                keyValueObject[fanStatusKeyBase] = Value.Bool(isCoolingFan2On);
            }
        }

        /// <summary>
        /// A key missing from the store resets that value to 0 RPM or to off, rather than keeping
        /// what was there.
        /// </summary>
        private void LoadState()
        {
            if (keyValueObject != null)
            {
                if (keyValueObject.Dictionary.TryGetValue(rpmKeyBase, out Value rpmValue))
                {
                    _currentSpeedFan2RPM = rpmValue.FloatValueOrDefault(0f);
                    _logger.Verbose("CoolingFanController2: Loaded RPM for {GameObjectName}: {CurrentSpeedFan2RPM}", gameObject.name, _currentSpeedFan2RPM);
                }
                else
                {
                    _currentSpeedFan2RPM = 0f;
                }

                if (keyValueObject.Dictionary.TryGetValue(fanStatusKeyBase, out Value statusValue))
                {
                    isCoolingFan2On = statusValue.BoolValueOrDefault(false);
                    _logger.Verbose("CoolingFanController2: Loaded fan status for {GameObjectName}: {IsCoolingFan2On}", gameObject.name, isCoolingFan2On);
                }
                else
                {
                    isCoolingFan2On = false;
                }
            }
        }

        /// <summary>
        /// Pitch is set from the current speed in both branches, but the sound starts only when the
        /// fan is on.
        /// </summary>
        private void InitializeAudio()
        {
            if (audioSource != null)
            {
                if (isCoolingFan2On)
                {
                    audioSource.pitch = _currentSpeedFan2RPM / MAX_RPM;
                    audioSource.Play();
                }
                else
                {
                    audioSource.pitch = _currentSpeedFan2RPM / MAX_RPM;
                }
            }
        }

        private void OnRPMChange(KeyValue.Runtime.Value value)
        {
            // Stored RPM becomes the new starting point for a fresh ramp, unless it is the fan's
            // own current speed written back by SaveState.
            if (value.FloatValueOrDefault(0f) == _currentSpeedFan2RPM) return;
            _currentSpeedFan2RPM = value.FloatValueOrDefault(0f);
            UpdateFanState();
        }

        private void OnFanStatusChange(KeyValue.Runtime.Value value)
        {
            // Sets both flags together, so Update sees no difference and does not start a second
            // ramp for the same change.
            isCoolingFan2On = _receivedFanStatus = value.BoolValueOrDefault(false);
            InitializeAudio();
            UpdateFanState();
        }

        /// <summary>
        /// The observers are null when no KeyValueObject was found or Start returned early, hence
        /// the checks.
        /// </summary>
        private void OnDestroy()
        {
            if (_stateObserverRPM != null)
            {
                _stateObserverRPM.Dispose();
            }
            if (_stateObserverFanStatus != null)
            {
                _stateObserverFanStatus.Dispose();
            }
        }
    }
}
