using Model.Physics;
using System.Collections;
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts {

    /// <summary>
    /// Bleeds the main reservoir slowly at a per-engine rate kept in the car's key-value store so
    /// it survives saving.
    /// </summary>
    public class AirLeakageController : MonoBehaviour {
        private LocomotiveAirSystem locomotiveAirSystem;
        private Reservoir mainReservoir;
        private float leakageRate;
        private KeyValueObject keyValueObject;
        private const string AirLeakageRateKey = "airleakagerate";
        private const float StartDelay = 3f;

        private void Start() {
            StartCoroutine(DelayedStart());
        }

        private IEnumerator DelayedStart() {
            // Wait for a few seconds before starting
            yield return new WaitForSeconds(StartDelay);

            locomotiveAirSystem = GetComponentInParent<LocomotiveAirSystem>();
            if (locomotiveAirSystem != null) {
                mainReservoir = locomotiveAirSystem.MainReservoir;
                keyValueObject = GetComponentInParent<KeyValueObject>();

                if (keyValueObject != null) {
                    InitializeLeakageRate();
                    StartCoroutine(ApplyAirLeakage());
                } else {
                    Debug.LogError("AirLeakageController cannot find KeyValueObject (Is this attached to the engine GameObject on the prefab?");
                }
            } else {
                Debug.LogError("AirLeakageController cannot find LocomotiveAirSystem (Is this attached to the engine GameObject on the prefab? Did the game update?)");
            }
        }

        private void InitializeLeakageRate() {
            var leakageRateValue = keyValueObject[AirLeakageRateKey];
            // The first time an engine is seen it gets a random rate from 0.1 to 1 and stores it,
            // so the same engine keeps that rate afterwards.
            if (leakageRateValue.IsNull) {
                // Assign a random value to the air leakage rate if it's null (lb/min)
                leakageRate = Random.Range(0.1f, 1f);
                keyValueObject[AirLeakageRateKey] = Value.Float(leakageRate);
            } else {
                // Use the existing air leakage rate
                leakageRate = leakageRateValue.FloatValue;
            }
        }

        private IEnumerator ApplyAirLeakage() {
            while (true) {
                if (mainReservoir != null && mainReservoir.Pressure > 0) {
                    // Experiment value for now. 
                    // Use 0.15 seconds to grab the most frequent, consistent, and smallest "tick up" value from the main reservoir
                    // This time interval will likely be variable with updates as those values change
                    // Also interesting to note that each "tick down" seems to be decreasing by a consistently smaller amount as the PSI decreases
                    // This could just be a floating point precision error
                    float leakPerSecond = leakageRate / 60f;
                    // Clamped so the leak never drives the pressure below zero.
                    mainReservoir.Pressure = Mathf.Max(0f, mainReservoir.Pressure - leakPerSecond * 0.15f);
                }

                yield return new WaitForSeconds(0.15f);
            }
        }
    }
}
