using UnityEngine;

namespace GP38Scripts.Trucks
{
    // Attach this to your locomotive prefab to automatically setup dual trucks
    public class LocomotiveTruckSetup : MonoBehaviour
    {
        [Header("Truck Identifiers")]
        [Tooltip("Identifier for the A-side truck (typically front)")]
        public string truckAId = "truck_blomberg_a";
        
        [Tooltip("Identifier for the B-side truck (typically rear)")]
        public string truckBId = "truck_blomberg_b";
        
        private void Start()
        {
            // Add our dual truck loader component
            var truckLoader = GetComponent<DualTruckLoader>();
            if (truckLoader == null)
            {
                truckLoader = gameObject.AddComponent<DualTruckLoader>();
            }
            
            // Set the truck identifiers
            truckLoader.SetTruckIdentifiers(truckAId, truckBId);
        }
    }
}
