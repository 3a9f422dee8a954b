/*
 * Drives a cab gauge needle from a live value that belongs to the car this object sits under.
 * Start records the car's id. Half a second later a coroutine resolves selectedGauge to one of two
 * sources: a gauge on that same car's cab controls hookup, or, for "trainBrakePressure", that
 * car's locomotive air system. Update reads whichever source was found each frame and maps it onto
 * the needle through a two-segment linear scale. Until the lookup finishes, or if it fails, the
 * needle stays where it is.
 */
using Model;
using Model.Physics;
using RollingStock;
using Serilog;
using System.Collections;
using UnityEngine;

namespace GP38Scripts {
    public class AirBrakeGaugeController : MonoBehaviour {
        public Transform needle;
        public float minRotation;
        /// <summary>
        /// Needle angle at the reading scaleDifferenceGaugeValue. The scale bends here, so the low
        /// end and the rest of the dial can have different degrees per unit.
        /// </summary>
        public float scaleDifferenceRotation;
        public float maxRotation;
        public string selectedGauge;
        /// <summary>
        /// selectedGauge decides which of these two sources gets set. Update prefers gaugeBehaviour
        /// when it is present.
        /// </summary>
        private IGauge gaugeBehaviour;
        private LocomotiveAirSystem locomotiveAirSystem;
        /// <summary>
        /// Id of the enclosing Car, used to pick this car's own hookup and air system out of every
        /// one in the scene.
        /// </summary>
        private string carId;
        public float minGaugeValue = 0f;                // Minimum value on the gauge scale
        public float scaleDifferenceGaugeValue = 10f;  // Gauge value where the scale difference occurs (optional)
        public float maxGaugeValue = 160f;             // Maximum value on the gauge scale
        
        public RotationAxis rotationAxis = RotationAxis.X;
        
        private static readonly Serilog.ILogger _logger = Log.ForContext<AirBrakeGaugeController>();

        private void Start() {
            if (needle == null) {
                _logger.Error("AirBrakeGaugeController: Needle is not assigned");
                return;
            }

            Car carComponent = this.GetComponentInParent<Car>();
            if (carComponent == null) {
                _logger.Error("AirBrakeGaugeController: Is not attached to a Car!");
                return;
            }
            carId = carComponent.id;

            StartCoroutine(FindGaugeOrAirSystem());
        }

        private IEnumerator FindGaugeOrAirSystem() {
            // Until this wait ends, both sources are null and Update moves nothing.
            yield return new WaitForSeconds(0.5f);

            // The six names map to the same-named field on the hookup, and "trainBrakePressure" is
            // read straight from the air system. Any other name leaves both sources null for good,
            // so the needle never moves.
            switch (selectedGauge) {
                case "boilerPressure":
                case "brakeCylinder":
                case "brakePipe":
                case "equalizingReservoir":
                case "mainReservoir":
                case "speedometer":
                    gaugeBehaviour = FindGaugeForCurrentLocomotive(selectedGauge);
                    break;
                case "trainBrakePressure":
                    locomotiveAirSystem = FindLocomotiveAirSystem();
                    break;
                default:
                    _logger.Error("AirBrakeGaugeController: Gauge {GaugeName} not recognized", selectedGauge);
                    break;
            }

            if (gaugeBehaviour == null && selectedGauge != "trainBrakePressure") {
                _logger.Error("AirBrakeGaugeController: GaugeBehaviour for {GaugeName} not found", selectedGauge);
            }

            if (locomotiveAirSystem == null && selectedGauge == "trainBrakePressure") {
                _logger.Error("AirBrakeGaugeController: LocomotiveAirSystem not found");
            }
        }

        private void Update() {
            if (needle != null) {
                if (gaugeBehaviour != null) {
                    UpdateNeedleRotation(gaugeBehaviour.Value);
                } else if (locomotiveAirSystem != null && selectedGauge == "trainBrakePressure") {
                    UpdateNeedleRotation(locomotiveAirSystem.trainBrakePressure);
                }
            }
        }

        /// <summary>
        /// Maps a reading onto a needle angle. The first segment divides by
        /// scaleDifferenceGaugeValue alone, so it runs from a reading of zero up to that value. The
        /// second segment runs from there to maxGaugeValue.
        /// </summary>
        private void UpdateNeedleRotation(float gaugeValue) {
            float rotation;

            // Apply two-segment rotation mapping
            if (gaugeValue <= scaleDifferenceGaugeValue) {
                // Example with rotations 0, 30 and 270 and the default values 10 and 160: a
                // reading of 5 is 0.5 of the first segment, giving 15 degrees. A reading of 85 is
                // (85 - 10) / 150 = 0.5 of the second, giving 150 degrees. Mathf.Lerp clamps its
                // fraction, so readings past either end pin at minRotation or maxRotation.
                rotation = Mathf.Lerp(minRotation, scaleDifferenceRotation, gaugeValue / scaleDifferenceGaugeValue);
            } else {
                rotation = Mathf.Lerp(scaleDifferenceRotation, maxRotation, 
                    (gaugeValue - scaleDifferenceGaugeValue) / (maxGaugeValue - scaleDifferenceGaugeValue));
            }

            // Only the chosen axis gets the angle and the other two are zero. The whole local
            // rotation is replaced, so any rest tilt set on the needle is overwritten.
            Vector3 targetRotation = Vector3.zero;
            switch (rotationAxis) {
                case RotationAxis.X:
                    targetRotation = new Vector3(rotation, 0f, 0f);
                    break;
                case RotationAxis.Y:
                    targetRotation = new Vector3(0f, rotation, 0f);
                    break;
                case RotationAxis.Z:
                    targetRotation = new Vector3(0f, 0f, rotation);
                    break;
            }

            needle.localRotation = Quaternion.Euler(targetRotation);
        }

        /// <summary>
        /// Scans every LocomotiveCabControlsHookup in the scene. It returns the named gauge from
        /// the first hookup whose parent Car has this car's id and a non-null gauge. A hookup with
        /// no Car gives a null id and does not match.
        /// </summary>
        private IGauge FindGaugeForCurrentLocomotive(string gaugeName) {
            var hookups = FindObjectsOfType<LocomotiveCabControlsHookup>();
            bool foundValidHookup = false;

            foreach (var hookup in hookups) {
                var hookupCarId = hookup.GetComponentInParent<Car>()?.id;
                if (hookupCarId != carId) {
                    continue;
                }

                foundValidHookup = true;

                IGauge gauge = null;
                switch (gaugeName) {
                    case "boilerPressure":
                        gauge = hookup.boilerPressure;
                        break;
                    case "brakeCylinder":
                        gauge = hookup.brakeCylinder;
                        break;
                    case "brakePipe":
                        gauge = hookup.brakePipe;
                        break;
                    case "equalizingReservoir":
                        gauge = hookup.equalizingReservoir;
                        break;
                    case "mainReservoir":
                        gauge = hookup.mainReservoir;
                        break;
                    case "speedometer":
                        gauge = hookup.speedometer;
                        break;
                    default:
                        continue;
                }

                if (gauge != null) {
                    return gauge;
                }
            }

            // The two warnings tell apart two cases: no hookup on this car, or a hookup whose
            // matching gauge field is empty.
            if (!foundValidHookup) {
                _logger.Warning("AirBrakeGaugeController: No Valid Hookups Found for carId: {CarId}", carId);
            } else {
                _logger.Warning("AirBrakeGaugeController: Gauge '{GaugeName}' not found for carId: {CarId}", gaugeName, carId);
            }

            return null;
        }

        /// <summary>
        /// Uses the same id match as the gauge search and returns the first LocomotiveAirSystem
        /// under this car, or null with a warning.
        /// </summary>
        private LocomotiveAirSystem FindLocomotiveAirSystem() {
            var airSystems = FindObjectsOfType<LocomotiveAirSystem>();

            foreach (var airSystem in airSystems) {
                var airSystemCarId = airSystem.GetComponentInParent<Car>()?.id;

                if (airSystemCarId == carId) {
                    return airSystem;
                }
            }

            _logger.Warning("AirBrakeGaugeController: No LocomotiveAirSystem found for carId: {CarId}", carId);
            return null;
        }
    }
}
