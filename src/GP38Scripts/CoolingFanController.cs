using System.Collections;
using KeyValue.Runtime;
using Serilog;
using UnityEngine;
using Model.Physics;
using Model;

namespace GP38Scripts
{
    /// <summary>
    /// Turns a radiator fan on and off with engine temperature, ramps its speed and sound, and
    /// shares RPM and on state through a KeyValueObject.
    /// </summary>
    public class CoolingFanController : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<CoolingFanController>();
    
        public bool IsFanOn { get; private set; } = false;
        public float spinUpTime = 5f;
        public float spinDownTime = 5f;
        public float minPlaybackSpeed = 0.15f;
        public float maxPlaybackSpeed = 1f;

        [Header("Temperature Thresholds")]
        public float fanUpperLimit = 170f;  // Temperature at which the fan turns on
        public float fanLowerLimit = 160f;  // Temperature at which the fan turns off

        [Header("Cooling Properties")]
        public float coolingContribution = 0.06666667f;

        private const float MAX_RPM = 250f;
        /// <summary>
        /// Fan speed is engine RPM divided by 3.8; an engine at 950 RPM gives a fan target of 250
        /// RPM.
        /// </summary>
        private const float RPM_DIVISOR = 3.8f;
    
        private float currentSpeedRPM = 0f;
        private float targetRPM = 0f;
        private PrimeMover primeMover;
        private Coroutine currentCoroutine = null;
        private bool isEngineRunning = false;
    
        public Transform fanTransform;
        public AudioSource audioSource;

        private EngineTemperatureSimulation engineTemperatureSimulation;

        private KeyValueObject keyValueObject;
        private string rpmKeyBase;
        private string fanStatusKeyBase;
        private System.IDisposable _stateObserverRPM;
        private System.IDisposable _stateObserverFanStatus;
        private System.IDisposable _stateObserverEngRun;

        public float CurrentRPM { get { return currentSpeedRPM; } }

        void Start()
        {
            // Find the PrimeMover in the parent hierarchy
            primeMover = GetComponentInParent<PrimeMover>();
            if (primeMover == null)
            {
                _logger.Error("CoolingFanController: PrimeMover not found in parent hierarchy");
                return;
            }

            // Find the KeyValueObject in the parent hierarchy
            keyValueObject = GetComponentInParent<KeyValueObject>();
            // The KeyValueObject is looked up in parents, then children, then on this object
            // itself.
            if (keyValueObject == null)
                keyValueObject = GetComponentInChildren<KeyValueObject>();
            if (keyValueObject == null)
                keyValueObject = GetComponent<KeyValueObject>();

            rpmKeyBase = "CoolingFanRPM_" + gameObject.name;
            fanStatusKeyBase = "CoolingFanStatus_" + gameObject.name;

            if (keyValueObject != null)
            {
                // State is loaded before observing, and the observers are registered with a flag
                // that may call them at once, which can restart the ramp from the loaded values.
                LoadState();
                _stateObserverRPM = keyValueObject.Observe(rpmKeyBase, OnRPMChange, true);
                _stateObserverFanStatus = keyValueObject.Observe(fanStatusKeyBase, OnFanStatusChange, true);
                _stateObserverEngRun = keyValueObject.Observe("EngRun", OnEngRunChange, true); // Observe EngRun changes
            }
            else
            {
                _logger.Error("CoolingFanController: KeyValueObject not found");
            }

            // Find the EngineTemperatureSimulation in the parent hierarchy
            engineTemperatureSimulation = GetComponentInParent<EngineTemperatureSimulation>();
            if (engineTemperatureSimulation == null)
            {
                _logger.Error("CoolingFanController: EngineTemperatureSimulation component not found");
                // Without the temperature simulation Update returns early, so the fan never turns
                // or plays.
                return;
            }

            // Register the CoolingFanController with the EngineTemperatureSimulation
            engineTemperatureSimulation.RegisterCoolingFan(this);

            if (audioSource != null)
            {
                audioSource.loop = true;
            }

            if (fanTransform == null)
            {
                _logger.Error("CoolingFanController: Fan transform is not assigned");
            }

            if (audioSource == null)
            {
                _logger.Error("CoolingFanController: Audio source is not assigned");
            }

            InitializeAudio();
            UpdateFanState(); // Ensure the fan state is set correctly based on the loaded RPM
        }

        void Update()
        {
            if (primeMover == null || engineTemperatureSimulation == null) return;

            // Convert the PrimeMover's RPM to the fan's RPM and follow it when it changes noticeably
            float newTargetRPM = primeMover.rpms / RPM_DIVISOR;

            // The 0.1 RPM threshold keeps tiny engine RPM changes from restarting the ramp
            // coroutine every frame.
            if (Mathf.Abs(targetRPM - newTargetRPM) > 0.1f)
            {
                targetRPM = newTargetRPM;
                // Each restart begins from the current speed, so while the engine RPM keeps
                // changing the fan chases it over a fresh spinUpTime.
                UpdateFanState();
            }

            // Check if the engine is running and if the fan should spin up/spin down
            UpdateFanStatus(engineTemperatureSimulation.engineTemperature);

            if (fanTransform != null)
            {
                    // RPM to degrees per second: 250 RPM is 4.17 revolutions, or 1500 degrees per
                    // second.
                    float degreesPerSecond = currentSpeedRPM / 60f * 360f;
                    fanTransform.Rotate(degreesPerSecond * Time.deltaTime * Vector3.forward);
            }

            if (audioSource != null)
            {
                if (currentSpeedRPM > 0.1f)
                {
                    if (!audioSource.isPlaying)
                    {
                        audioSource.Play();
                    }
                    // Pitch is fan speed as a share of MAX_RPM, so 125 RPM plays at 0.5;
                    // minPlaybackSpeed and maxPlaybackSpeed do not limit it here.
                    audioSource.pitch = currentSpeedRPM / MAX_RPM;
                }
                else if (audioSource.isPlaying)
                {
                    audioSource.Stop();
                }
            }

            // Every frame writes RPM and status to the shared store, and those writes can come
            // back through the observers; the RPM observer ignores the fan's own speed.
            SaveState(); // Save state every frame
        }

        public void UpdateFanStatus(float temperature)
        {
            // Check if the fan should turn on or off based on temperature thresholds and engine running state
            bool shouldFanBeOn = IsFanOn;  // Initialize with current fan state

            // Only turn the fan on if the engine is running
            if (isEngineRunning)
            {
                // Reaching the upper limit turns the fan on and reaching the lower limit turns it
                // off; temperatures in between keep the current state.
                if (temperature >= fanUpperLimit)
                {
                    shouldFanBeOn = true;
                }
                else if (temperature <= fanLowerLimit)
                {
                    shouldFanBeOn = false;
                }
            }
            else
            {
                // While the engine is stopped the fan is forced off whatever the temperature.
                shouldFanBeOn = false;  // Always turn fan off if engine is not running
            }

            if (shouldFanBeOn != IsFanOn)
            {
                IsFanOn = shouldFanBeOn;
                UpdateFanState();  // This will handle the smooth spin-up and spin-down
            }
        }

        /// <summary>
        /// Only one ramp runs at a time: any running ramp is stopped, then a new one starts from
        /// the current speed toward targetRPM when on or toward 0 when off.
        /// </summary>
        private void UpdateFanState()
        {
            if (currentCoroutine != null)
            {
                StopCoroutine(currentCoroutine);  // Stop any active coroutine
            }

            if (IsFanOn)
            {
                currentCoroutine = StartCoroutine(SpinUp(currentSpeedRPM, targetRPM, spinUpTime)); // Smooth ramp-up
            }
            else
            {
                currentCoroutine = StartCoroutine(SpinDown(currentSpeedRPM, 0f, spinDownTime)); // Coast to zero
            }
        }

        IEnumerator SpinUp(float initialSpeed, float targetSpeed, float duration)
        {
            float elapsedTime = 0f;

                if (audioSource != null && !audioSource.isPlaying)
                {
                    audioSource.Play();
                }

                // Elapsed time can overshoot the duration on the last frame, so the speed is set
                // to the target exactly after the loop.
                while (elapsedTime < duration)
                {
                    elapsedTime += Time.deltaTime;
                    currentSpeedRPM = Mathf.Lerp(initialSpeed, targetSpeed, elapsedTime / duration);
                    yield return null; // Smoothly update over multiple frames
                }

                currentSpeedRPM = targetSpeed; // Set directly to target speed after rampup
                // The reference is cleared so UpdateFanState does not try to stop a coroutine that
                // has already finished.
                currentCoroutine = null; // Reset coroutine reference
        }

        IEnumerator SpinDown(float initialSpeed, float targetSpeed, float duration)
        {
            float elapsedTime = 0f;

                while (elapsedTime < duration)
                {
                    elapsedTime += Time.deltaTime;
                    currentSpeedRPM = Mathf.Lerp(initialSpeed, targetSpeed, elapsedTime / duration);
                    yield return null; // Smoothly update over multiple frames
                }

                currentSpeedRPM = targetSpeed; // Ensure the final speed is exactly 0
                currentCoroutine = null; // Reset coroutine reference
        }

        void SaveState()
        {
            if (keyValueObject != null)
            {
                keyValueObject[rpmKeyBase] = Value.Float(currentSpeedRPM);
                keyValueObject[fanStatusKeyBase] = Value.Bool(IsFanOn);
            }
        }

        void LoadState()
        {
            if (keyValueObject != null)
            {
                // Load saved RPM
                if (keyValueObject.Dictionary.TryGetValue(rpmKeyBase, out var rpmValue))
                {
                    currentSpeedRPM = rpmValue.FloatValueOrDefault(0f);
                    _logger.Verbose("CoolingFanController: Loaded RPM for {GameObjectName}: {CurrentSpeedRPM}", gameObject.name, currentSpeedRPM);
                }
                else
                {
                    currentSpeedRPM = 0f;
                }

                // Load saved Fan status
                if (keyValueObject.Dictionary.TryGetValue(fanStatusKeyBase, out var fanStatusValue))
                {
                    IsFanOn = fanStatusValue.BoolValueOrDefault(false);
                    _logger.Verbose("CoolingFanController: Loaded fan status for {GameObjectName}: {IsFanOn}", gameObject.name, IsFanOn);
                }
                else
                {
                    IsFanOn = false;
                }

                // Load saved EngRun status
                if (keyValueObject.Dictionary.TryGetValue("EngRun", out var engRunValue))
                {
                    isEngineRunning = engRunValue.BoolValueOrDefault(false);
                }
                else
                {
                    isEngineRunning = false;
                }
            }
        }

        void InitializeAudio()
        {
            if (audioSource != null)
            {
                if (IsFanOn)
                {
                    audioSource.pitch = currentSpeedRPM / MAX_RPM;
                    audioSource.Play();
                }
                else
                {
                    audioSource.pitch = currentSpeedRPM / MAX_RPM;
                }
            }
        }

        private void OnRPMChange(Value value)
        {
            // A received RPM replaces the local speed and restarts the ramp from that value; the
            // fan's own write of its current speed is not news and leaves the ramp running.
            if (value.FloatValueOrDefault(0f) == currentSpeedRPM) return;
            currentSpeedRPM = value.FloatValueOrDefault(0f);
            UpdateFanState();
        }

        private void OnFanStatusChange(Value value)
        {
            IsFanOn = value.BoolValueOrDefault(false);
            InitializeAudio();
            UpdateFanState();
        }

        private void OnEngRunChange(Value value)
        {
            // A missing or non-bool EngRun counts as stopped, which turns the fan off at the next
            // status check.
            isEngineRunning = value.BoolValueOrDefault(false);
            // Recheck fan state based on EngRun status
            if (engineTemperatureSimulation != null)
            {
                UpdateFanStatus(engineTemperatureSimulation.engineTemperature);
            }
        }

        void OnDestroy()
        {
            // Unregister from EngineTemperatureSimulation when the fan is destroyed
            if (engineTemperatureSimulation != null)
            {
                engineTemperatureSimulation.UnregisterCoolingFan(this);
            }

            // Clean up observers
            if (_stateObserverRPM != null) _stateObserverRPM.Dispose();
            if (_stateObserverFanStatus != null) _stateObserverFanStatus.Dispose();
            if (_stateObserverEngRun != null) _stateObserverEngRun.Dispose(); // Clean up the EngRun observer
        }
    }
}
