using System;
using System.Collections.Generic;
using System.Reflection;
using Model;
using Model.Database;
using Newtonsoft.Json;
using RollingStock;
using KeyValue.Runtime;
using Serilog;
using UnityEngine;

namespace GP38Scripts.Trucks
{
    /// <summary>
    /// Swaps the locomotive's two trucks for prefabs looked up by identifier once the car is
    /// loaded, and stores the identifiers on the car's KeyValueObject.
    /// </summary>
    public class DualTruckLoader : MonoBehaviour
    {
        [Header("Truck Configuration")]
        public string truckAIdentifier = "truck.htc-a";  // Front truck
        public string truckBIdentifier = "truck.htc-b";  // Rear truck
        
        private BaseLocomotive _locomotive;
        private bool _trucksReplaced = false;

        private void Start()
        {
            _locomotive = GetComponentInParent<BaseLocomotive>();
            if (_locomotive == null)
            {
                var logger = Log.ForContext<DualTruckLoader>();
                logger.Error("DualTruckLoader requires BaseLocomotive component");
                return;
            }

            // Load saved truck identifiers from KeyValue
            LoadTruckIdentifiersFromKeyValue();
            
            // Start the asynchronous process
            StartCoroutine(WaitAndReplaceTrucks());
        }

        private void LoadTruckIdentifiersFromKeyValue()
        {
            var keyValue = _locomotive.KeyValueObject;
            
            // Try to load saved truck identifiers
            var truckAValue = keyValue["truckA.identifier"];
            // Saved identifiers override the inspector defaults, but SetTruckIdentifiers can
            // overwrite them later.
            if (!truckAValue.IsNull)
                truckAIdentifier = truckAValue.StringValue;
                
            var truckBValue = keyValue["truckB.identifier"];
            if (!truckBValue.IsNull)
                truckBIdentifier = truckBValue.StringValue;
        }

        private void SaveTruckIdentifiersToKeyValue()
        {
            var keyValue = _locomotive.KeyValueObject;
            
            // Save truck identifiers
            keyValue["truckA.identifier"] = truckAIdentifier;
            keyValue["truckB.identifier"] = truckBIdentifier;
        }

        private System.Collections.IEnumerator WaitAndReplaceTrucks()
        {
            // Wait for the locomotive to fully load
            yield return _locomotive.WaitForLoaded();

            // Now replace trucks if we haven't already
            if (!_trucksReplaced && !string.IsNullOrEmpty(truckAIdentifier) && !string.IsNullOrEmpty(truckBIdentifier))
            {
                yield return StartCoroutine(ReplaceTrucks());
            }
        }

        private System.Collections.IEnumerator ReplaceTrucks()
        {
            var log = Log.ForContext<DualTruckLoader>();
            var prefabStore = TrainController.Shared.PrefabStore;
            
            // Load both truck prefabs asynchronously
            var truckATask = prefabStore.TruckPrefabForId(truckAIdentifier);
            var truckBTask = prefabStore.TruckPrefabForId(truckBIdentifier);
            
            // Wait for both to complete
            yield return new UnityEngine.WaitUntil(() => truckATask.IsCompleted && truckBTask.IsCompleted);
            
            // Check for exceptions
            if (truckATask.Exception != null || truckBTask.Exception != null)
            {
                log.Error("Failed to load truck prefabs: A={TruckAId}, B={TruckBId}", truckAIdentifier, truckBIdentifier);
                yield break;
            }
            
            var truckAPrefab = truckATask.Result;
            var truckBPrefab = truckBTask.Result;
            
            if (truckAPrefab == null || truckBPrefab == null)
            {
                log.Error("Null truck prefabs returned");
                yield break;
            }

            try
            {
                // Replace the default trucks with our custom ones
                ReplaceExistingTrucks(truckAPrefab, truckBPrefab);
                _trucksReplaced = true;
                
                // Save the truck identifiers to KeyValue for persistence
                SaveTruckIdentifiersToKeyValue();
                
                log.Information("Successfully replaced trucks: A={TruckAId}, B={TruckBId}", truckAIdentifier, truckBIdentifier);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error replacing trucks");
            }
        }

        private void ReplaceExistingTrucks(Wheelset truckAPrefab, Wheelset truckBPrefab)
        {
            // Use reflection to access the private truck fields
            var truckAField = typeof(Car).GetField("_truckA", BindingFlags.NonPublic | BindingFlags.Instance);
            var truckBField = typeof(Car).GetField("_truckB", BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (truckAField == null || truckBField == null)
            {
                var logger = Log.ForContext<DualTruckLoader>();
                logger.Error("Could not find truck fields via reflection");
                return;
            }

            var existingTruckA = (Wheelset)truckAField.GetValue(_locomotive);
            var existingTruckB = (Wheelset)truckBField.GetValue(_locomotive);
            
            // Replace truck A (front)
            if (existingTruckA != null)
            {
                var originalPosition = existingTruckA.transform.localPosition;
                var originalRotation = existingTruckA.transform.localRotation;
                
                // Remove from brake animators before destroying
                RemoveTruckFromBrakeAnimators(existingTruckA);
                
                // DestroyImmediate removes the old truck before the new one is parented under the
                // same body.
                UnityEngine.Object.DestroyImmediate(existingTruckA.gameObject);
                
                var newTruckA = UnityEngine.Object.Instantiate(truckAPrefab, _locomotive.BodyTransform, false);
                newTruckA.name = "Truck A";
                // The new truck takes the old one's local pose, so placement depends on the trucks
                // being replaced, not on the prefab.
                newTruckA.transform.localPosition = originalPosition;
                newTruckA.transform.localRotation = originalRotation;
                
                // Configure the new truck using the wheelset's Configure method
                ConfigureTruck(newTruckA);
                
                truckAField.SetValue(_locomotive, newTruckA);
            }
            
            // Replace truck B (rear)
            if (existingTruckB != null)
            {
                var originalPosition = existingTruckB.transform.localPosition;
                var originalRotation = existingTruckB.transform.localRotation;
                
                // Remove from brake animators before destroying
                RemoveTruckFromBrakeAnimators(existingTruckB);
                
                UnityEngine.Object.DestroyImmediate(existingTruckB.gameObject);
                
                var newTruckB = UnityEngine.Object.Instantiate(truckBPrefab, _locomotive.BodyTransform, false);
                newTruckB.name = "Truck B";
                newTruckB.transform.localPosition = originalPosition;
                newTruckB.transform.localRotation = originalRotation;
                
                // Configure the new truck using the wheelset's Configure method
                ConfigureTruck(newTruckB);
                
                truckBField.SetValue(_locomotive, newTruckB);
            }
        }

        private void ConfigureTruck(Wheelset truck)
        {
            // Use the wheelset's Configure method just like the normal car system does
            var wheelClackProfile = TrainController.Shared.wheelClackProfile;
            truck.Configure(wheelClackProfile, _locomotive);
            
            // Add the truck to the car's brake animators list - this is crucial for proper brake functionality
            var brakeAnimatorsProperty = typeof(Car).GetProperty("BrakeAnimators", 
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            if (brakeAnimatorsProperty != null)
            {
                // The truck is added to the brake animator list so it receives brake updates like
                // the trucks it replaces.
                var brakeAnimators = (List<IBrakeAnimator>)brakeAnimatorsProperty.GetValue(_locomotive);
                brakeAnimators.Add(truck);
            }
            
            // Handle renderers and materials - required for proper shader functionality
            var renderers = GetRenderers(truck.gameObject);
            MakeMaterialsUnique(truck.gameObject, renderers);
            
            // Add renderers to the car's renderer list if we can access it
            var rendererField = typeof(Car).GetField("_truckRenderers", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (rendererField != null)
            {
                var truckRenderers = (List<Renderer>)rendererField.GetValue(_locomotive);
                // Renderers of the old truck are never removed from this list.
                truckRenderers.AddRange(renderers);
            }
        }
        
        private void RemoveTruckFromBrakeAnimators(Wheelset truck)
        {
            var brakeAnimatorsProperty = typeof(Car).GetProperty("BrakeAnimators", 
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            if (brakeAnimatorsProperty != null)
            {
                var brakeAnimators = (List<IBrakeAnimator>)brakeAnimatorsProperty.GetValue(_locomotive);
                brakeAnimators.Remove(truck);
            }
        }
        
        private Renderer[] GetRenderers(GameObject obj)
        {
            // Collect all renderers below the given object
            return obj.GetComponentsInChildren<Renderer>();
        }
        
        private void MakeMaterialsUnique(GameObject obj, Renderer[] renderers)
        {
            // Try to use the existing MakeMaterialsUnique method from Car
            var makeUniqueMethod = typeof(Car).GetMethod("MakeMaterialsUnique", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (makeUniqueMethod != null)
            {
                makeUniqueMethod.Invoke(_locomotive, new object[] { obj, renderers });
            }
        }

        // Public method to change truck identifiers if needed later
        public void SetTruckIdentifiers(string truckA, string truckB)
        {
            truckAIdentifier = truckA;
            truckBIdentifier = truckB;
            // Clearing the flag lets the new identifiers trigger another swap.
            _trucksReplaced = false; // Allow re-replacement with new trucks
            
            // Before Start has run, _locomotive is null, so only the fields change and Start picks
            // them up.
            if (_locomotive != null)
            {
                SaveTruckIdentifiersToKeyValue();
                StartCoroutine(WaitAndReplaceTrucks());
            }
        }
    }
}
