/*
 * Sets the compressor limits of the parent locomotive's air system from engine key-value events.
 * On each physics step, once the two pressures have met, it also keeps the brake cylinder from
 * holding more pressure than the main reservoir. The EngStart, EngStop and EngRun callbacks share
 * two flags, _engineShuttingDown and _hasReceivedEngStart, which decide whether a running engine
 * gets the 128–140 limits. Otherwise both limits are set to zero. FixedUpdate runs a small state
 * machine over _isEqualizing, _isWaiting and _waitTimer.
 */
using Model;
using UnityEngine;
using KeyValue.Runtime;

namespace Model.Physics
{
    public class DeadAirControl : MonoBehaviour
    {
        private LocomotiveAirSystem _airSystem;
        private KeyValueObject _keyValueObject;

        // Configuration constants
        private const float ENGINE_ON_COMPRESSOR_LOWER = 128f;
        private const float ENGINE_ON_COMPRESSOR_UPPER = 140f;
        private const float ENGINE_OFF_COMPRESSOR_LIMIT = 0f;
        /// <summary>
        /// This tolerance serves two purposes: pressures this close count as equal, and the
        /// reservoir must fall this far below the cylinder before the cylinder is pulled down to
        /// it.
        /// </summary>
        private const float PRESSURE_THRESHOLD = 0.25f;
        /// <summary>
        /// Seconds FixedUpdate pauses, counted down by fixedDeltaTime, after equalizing ends
        /// because the cylinder dropped below the reservoir.
        /// </summary>
        private const float WAIT_TIME = 2f;

        // State variables
        private bool _isEqualizing = false;
        private float _waitTimer = 0f;
        private bool _isWaiting = false;
        private bool _engineShuttingDown = false;
        private bool _hasReceivedEngStart = false;

        private void Awake()
        {
            _airSystem = GetComponentInParent<LocomotiveAirSystem>();
            _keyValueObject = GetComponentInParent<KeyValueObject>();

            // Without both components the behaviour disables itself, so no observer is registered
            // and FixedUpdate never runs against a null air system.
            if (_airSystem == null || _keyValueObject == null)
            {
                Debug.LogError("DeadAirControl requires LocomotiveAirSystem and KeyValueObject components in parent hierarchy");
                enabled = false;
                return;
            }

            // Observe engine state changes
            _keyValueObject.Observe("EngRun", OnEngineRunningChanged);
            _keyValueObject.Observe("EngStart", OnEngineStartChanged);
            _keyValueObject.Observe("EngStop", OnEngineStopChanged);

            // Initialize compressor limits based on current state
            // Only set engine-on limits if not already shutting down
            if (_keyValueObject["EngRun"].BoolValue && !_engineShuttingDown)
            {
                // _engineShuttingDown is still false at this point, so an engine already running
                // at load gets the engine-on limits straight away.
                SetCompressorLimits(true);
            }
        }

        private void OnEngineStartChanged(KeyValue.Runtime.Value value)
        {
            if (value.BoolValue)
            {
                _hasReceivedEngStart = true;
                _engineShuttingDown = false;
            }
        }

        private void OnEngineStopChanged(KeyValue.Runtime.Value value)
        {
            if (value.BoolValue)
            {
                // A pending stop makes later EngRun true values be ignored until EngRun goes false
                // or EngStart true arrives.
                _engineShuttingDown = true;
                _hasReceivedEngStart = false;
                // Immediately disable compressor when stopping
                SetCompressorLimits(false);
            }
        }

        private void OnEngineRunningChanged(KeyValue.Runtime.Value value)
        {
            var engineRunning = value.BoolValue;

            // EngRun true turns the compressor on only if no stop is pending and either EngStart
            // was seen or the level loaded less than a second ago; the inner test reduces to that
            // time check. Any other true value leaves the limits unchanged.
            if (engineRunning && !_engineShuttingDown && (_hasReceivedEngStart ||
                (!_hasReceivedEngStart && Time.timeSinceLevelLoad < 1f)))
            {
                SetCompressorLimits(true);
            }
            else if (!engineRunning)
            {
                SetCompressorLimits(false);
                _engineShuttingDown = false; // Reset for next start
            }
        }

        private void SetCompressorLimits(bool engineRunning)
        {
            if (engineRunning)
            {
                _airSystem.compressorLimitLower = ENGINE_ON_COMPRESSOR_LOWER;
                _airSystem.compressorLimitUpper = ENGINE_ON_COMPRESSOR_UPPER;
            }
            else
            {
                _airSystem.compressorLimitLower = ENGINE_OFF_COMPRESSOR_LIMIT;
                _airSystem.compressorLimitUpper = ENGINE_OFF_COMPRESSOR_LIMIT;
            }
        }

        private bool ArePressuresEqual()
        {
            var mainPressure = _airSystem.MainReservoir.Pressure;
            var brakePressure = _airSystem.BrakeCylinder.Pressure;

            // The test is inclusive, so pressures exactly 0.25 apart still count as equal.
            return Mathf.Abs(mainPressure - brakePressure) <= PRESSURE_THRESHOLD;
        }

        private void FixedUpdate()
        {
            var mainPressure = _airSystem.MainReservoir.Pressure;
            var brakePressure = _airSystem.BrakeCylinder.Pressure;

            // Handle waiting state (2-second delay)
            if (_isWaiting)
            {
                // While waiting, no pressure comparison happens; when the timer runs out the state
                // is non-equalizing again, so equality must be found anew before the cylinder is
                // touched.
                _waitTimer -= Time.fixedDeltaTime;
                if (_waitTimer <= 0f)
                {
                    _isWaiting = false;
                }
                return;
            }

            if (!_isEqualizing)
            {
                // Check if pressures have equalized naturally
                if (ArePressuresEqual())
                {
                    _isEqualizing = true;
                }
            }
            else
            {
                // Check if pressures are no longer equal (vacuum depletion)
                if (!ArePressuresEqual() && brakePressure < mainPressure)
                {
                    // The cylinder is more than 0.25 below the reservoir, so equalizing ends and
                    // the two-second wait begins.
                    _isEqualizing = false;
                    _isWaiting = true;
                    _waitTimer = WAIT_TIME;
                }
                // Check if main reservoir is lower than brake cylinder
                else if (_isEqualizing && mainPressure < brakePressure - PRESSURE_THRESHOLD)
                {
                    // Example: main 90, cylinder 100 while equalizing gives not equal, cylinder
                    // not below main, and 90 < 99.75, so the cylinder is set to 90 on this step.
                    _airSystem.BrakeCylinder.Pressure = mainPressure;
                }
            }
        }
    }
}
