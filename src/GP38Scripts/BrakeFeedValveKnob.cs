/*
 * Makes a pickable knob control the brake feed valve pressure of the parent locomotive air system,
 * within 70 to 110 PSI. Start waits one frame, finds the air system, KeyValueObject and car,
 * restores the pressure from the store and subscribes to the pressure key. While the knob is held,
 * Update moves the pressure at a fixed rate up or down, turning the knob and refreshing the
 * tooltip; releasing it saves pressure and angle back to the store. Unless warnMesDis is set,
 * Start also compares a version string found on the parent hierarchy with its own constant and
 * warns on a mismatch.
 */
using UnityEngine;
using KeyValue.Runtime;
using System.Collections;

namespace GP38Scripts{
    public class BrakeFeedValveKnob : MonoBehaviour, IPickable
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<BrakeFeedValveKnob>();
        private Model.Physics.LocomotiveAirSystem locomotiveAirSystem;
        private float defaultPressure = 90f;
        private float minPressure = 70f;
        private float maxPressure = 110f;
        private float pressureChangeRate = 10f; // PSI per second
        private Vector3 rotationAxis = Vector3.up; // Rotation around the Y-axis

        private TooltipInfo tooltipInfo;
        private Model.Car parentCar;

        private const string SCRIPT_VERSION = "3.06.1";
        private const string BETA_SCRIPT_VERSION = "3.05.10";
        private const string BETA_MODEL_VERSION = "3.05.9";
        /// <summary>
        /// When true at Start the version check is skipped; ValidateVersion sets it after it warns.
        /// </summary>
        public bool warnMesDis = false;

        // Current rotation angle and activation state
        private float currentRotationAngle = 0f;
        private bool isActivated = false;
        private bool isIncreasing = false;
        // Pressure while the knob is held, before rounding, so small per-frame changes add up
        private float heldPressure;

        // Initial rotation as set in the editor
        private Quaternion initialEditorRotation;

        // KeyValue integration
        private KeyValueObject keyValueObject;
        private const string KeyBase = "FeedValvePSI";

        // Observer reference
        private System.IDisposable _stateObserver;

        public float MaxPickDistance => 2.0f;
        public int Priority => 1;

        IEnumerator Start()
        {
            // Wait for one frame to ensure all components are ready
            yield return null;

            locomotiveAirSystem = GetComponentInParent<Model.Physics.LocomotiveAirSystem>();
            if (locomotiveAirSystem == null)
            {
                _logger.Error("BrakeFeedValveKnob: LocomotiveAirSystem component not found in parent objects");
                yield break;
            }

            // Get the KeyValueObject from parent or children
            keyValueObject = GetComponentInParent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponent<KeyValueObject>();
            if (keyValueObject == null)
            {
                _logger.Error("BrakeFeedValveKnob: KeyValueObject not found");
                yield break;
            }

            parentCar = GetComponentInParent<Model.Car>();
            if (parentCar == null)
            {
                _logger.Error("BrakeFeedValveKnob: Cannot find the Car component");
                yield break;
            }

            // Store the initial rotation as set in the editor
            initialEditorRotation = transform.localRotation;

            LoadState();

            // Initialize observer
            _stateObserver = keyValueObject.Observe(KeyBase, OnStateChange, initialUpdate: true);

            UpdateTooltip();
            if (!warnMesDis)
            {
                ValidateVersion();
            }
        }
        private void ValidateVersion()
        {
            Model.Car parentCar = GetComponentInParent<Model.Car>();
            if (parentCar == null) return;

            string modelIdentifier = parentCar.DefinitionInfo.Definition.ModelIdentifier;
            GP38Scripts.VersionChecker.LocomotiveVersionInfo versionInfo = GetComponentInParent<GP38Scripts.VersionChecker.LocomotiveVersionInfo>();
            if (versionInfo == null)
            {
                string scriptNotFoundError = $"Outdated model using GP38Scripts:\n\nAssetPack name is {modelIdentifier}\nThis error message is not critical, but more for your information\nIf this is a GP38 your model is outdated, update it on Nexus, If this is not a GP38, ask the mod author to update their mod\nErr GP-S-VV:1.";
                _logger.Warning("BrakeFeedValveKnob: {ErrorMessage}", scriptNotFoundError);
                warnMesDis = true;
                return;
            }

            // Only an exact string match passes; any difference posts the message to the console
            // and shows a toast.
            if (versionInfo.version != SCRIPT_VERSION)
            {
                string mismatchMessage = $"INSTALL ERROR DETECTION SYSTEM:\n\n{modelIdentifier} was built for script version {versionInfo.version}\nCurrent Beta Model is {BETA_MODEL_VERSION}\n\nCurrent detected script version is {SCRIPT_VERSION}\nCurrent Beta Build is {BETA_SCRIPT_VERSION}\n\nYou may need to Delete and reinstall this mod.\nIf this is not a GP38, ask the mod author to update their mod\nError Code: GP-S-VV-2.";
                UI.Console.Console.shared.AddLine(mismatchMessage);
                UI.Common.Toast.Present($"Err GP-S-VV2 on {modelIdentifier}! Check the console for more details ");
                _logger.Warning("BrakeFeedValveKnob: {MismatchMessage}", mismatchMessage);
                warnMesDis = true;
            }
            if (string.IsNullOrEmpty(modelIdentifier) || versionInfo == null || string.IsNullOrEmpty(SCRIPT_VERSION))
            {
                _logger.Error("BrakeFeedValveKnob: FATAL ERROR HAS OCCURRED - CONTACT THEBEEMAN FOR HELP");
            }
        }

        void Update()
        {
            if (isActivated)
            {
                UpdatePressure();
            }
        }

        public void Activate(PickableActivateEvent evt)
        {
            // Ctrl-click sets the default and saves at once; any other click starts a hold that
            // lasts until Deactivate.
            if (evt.IsControlDown) // Control click to set default
            {
                SetPressureToDefault();
                _logger.Information("BrakeFeedValveKnob: Set pressure to 90 on {CarDisplayName}", parentCar.DisplayName);
            }
            else
            {
                isActivated = true;
                isIncreasing = evt.IsShiftDown; // Shift click to increase, regular click to decrease
                // Accumulating from the current pressure keeps small per-frame steps from being
                // lost to rounding; at 60 fps, 10 PSI/s adds about 0.17 per frame.
                heldPressure = locomotiveAirSystem.brakeFeedValvePressure;
            }
        }

        public void Deactivate()
        {
            isActivated = false;
            // Pressure changes made while holding reach the store only here, on release.
            SaveState(); // Save state on deactivation
        }

        private void UpdatePressure()
        {
            // The sign comes from the click: a 0.02 s frame changes the pressure by 0.2 PSI up
            // with Shift, down without.
            float changeAmount = (isIncreasing ? 1 : -1) * pressureChangeRate * Time.deltaTime;
            heldPressure = Mathf.Clamp(heldPressure + changeAmount, minPressure, maxPressure);

            // Round to nearest increment
            float newPressure = Mathf.Round(heldPressure * 10f) / 10f;

            // Snap to default if close
            if (Mathf.Abs(newPressure - defaultPressure) < 0.05f)
            {
                newPressure = defaultPressure;
            }

            // The air system, knob and tooltip are updated only when the rounded value changes.
            if (newPressure != locomotiveAirSystem.brakeFeedValvePressure)
            {
                SetPressure(newPressure);
            }
        }

        private void SetPressure(float newPressure)
        {
            locomotiveAirSystem.brakeFeedValvePressure = newPressure;
            UpdateKnobRotation();
            UpdateTooltip();
        }

        private void SetPressureToDefault()
        {
            SetPressure(defaultPressure);
            SaveState();
        }

        private void UpdateKnobRotation()
        {
            float pressureRange = maxPressure - minPressure;
            // Maps the range onto one full turn: 70 PSI gives 0°, 90 PSI gives 180°, 110 PSI gives
            // 360°.
            float normalizedPressure = (locomotiveAirSystem.brakeFeedValvePressure - minPressure) / pressureRange;

            // Calculate the rotation angle based on the pressure
            currentRotationAngle = normalizedPressure * 360f;

            // Create a new rotation quaternion
            Quaternion newRotation = Quaternion.AngleAxis(currentRotationAngle, rotationAxis);

            // Apply the rotation relative to the initial editor rotation
            transform.localRotation = initialEditorRotation * newRotation;
        }

        private void UpdateTooltip()
        {
            tooltipInfo = new TooltipInfo("Brake Feed Valve",
                $"Click To Decrease<br>Shift+ Click To Increase<br>Ctrl+ Click To Reset<br>" +
                $"Feed Valve Pressure: {locomotiveAirSystem.brakeFeedValvePressure:F1} PSI");
        }

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.None;

        public TooltipInfo TooltipInfo => tooltipInfo;

        // Save feed valve state
        private void SaveState()
        {
            if (keyValueObject != null)
            {
                keyValueObject[KeyBase] = Value.Float(locomotiveAirSystem.brakeFeedValvePressure);
                // The angle is stored next to the pressure under a key made from the same base
                // name.
                keyValueObject[$"{KeyBase}_Rotation"] = Value.Float(currentRotationAngle);
            }
        }

        // Load feed valve state
        private void LoadState()
        {
            if (keyValueObject != null)
            {
                float savedPressure = keyValueObject[KeyBase].FloatValueOrDefault(defaultPressure);
                SetPressure(savedPressure);

                currentRotationAngle = keyValueObject[$"{KeyBase}_Rotation"].FloatValueOrDefault(0f);
                UpdateKnobRotation();
            }
            else
            {
                SetPressure(defaultPressure);
            }
        }

        // Handle state change from KeyValueObject
        private void OnStateChange(Value value)
        {
            // A missing or non-float value falls back to the 90 PSI default.
            float pressure = value.FloatValueOrDefault(defaultPressure);
            SetPressure(pressure);
        }

        void OnDestroy()
        {
            // Dispose of observer
            _stateObserver?.Dispose();
        }
    }
}
