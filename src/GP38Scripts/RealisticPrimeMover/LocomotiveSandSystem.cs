using Game.Events;
using Game.State;
using HarmonyLib;
using KeyValue.Runtime;
using Model;
using Model.Definition;
using Serilog;
using System;
using System.Linq;
using UI.Builder;
using UI.CarInspector;
using UI.Common;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GP38Scripts.RealisticPrimeMover {
    /// <summary>
    /// Reads a sanding flag from the locomotive's key-value store and turns it into a traction
    /// multiplier that fades as speed rises. The sand level is kept in the "sandLevel" key so every
    /// observer sees the same value.
    /// </summary>
    public class LocomotiveSandSystem : MonoBehaviour {
     
        [Header("Sand System Configuration")]
        public float tractionBoostMultiplier = 1.4f;
        public float effectiveSpeedLimit = 25f; // mph - speed below which sanding is effective
        /// <summary>
        /// At the default of zero, ConsumeSand writes back an unchanged level every frame while
        /// sanding, so the sand never runs out.
        /// </summary>
        public float sandConsumptionRate = 0.0f; // units per second when sanding - 0 for infinite sand
        public float maxSandCapacity = 100f;

        private float currentSandLevel;
        private BaseLocomotive locomotive;
        private KeyValueObject keyValueObject;
        
        // Observer references
        private IDisposable sandObserver;
        private IDisposable sandLevelObserver;
        
        private static readonly Serilog.ILogger _logger = Log.ForContext<LocomotiveSandSystem>();
        
        public bool IsSanding { get; private set; } = false;

        /// <summary>
        /// Start runs in this order because both observers are registered with the initial-call
        /// flag, and their callbacks dereference keyValueObject and locomotive. If either is
        /// missing, the component disables itself before anything subscribes.
        /// </summary>
        private void Start() {
            locomotive = GetComponentInParent<BaseLocomotive>();
            if (locomotive == null) {
                _logger.Error("LocomotiveSandSystem: No BaseLocomotive found in parent!");
                enabled = false;
                return;
            }

            keyValueObject = locomotive.KeyValueObject;
            if (keyValueObject == null) {
                _logger.Error("LocomotiveSandSystem: No KeyValueObject found on locomotive!");
                enabled = false;
                return;
            }

            // Initialize sand level and set up observers
            currentSandLevel = keyValueObject.Get("sandLevel").FloatValueOrDefault(maxSandCapacity);
            
            // Observer for sanding state
            sandObserver = keyValueObject.Observe("sand", OnSandingChanged, true);
            
            // Observer for sand level changes
            sandLevelObserver = keyValueObject.Observe("sandLevel", OnSandLevelChanged, true);
            
            _logger.Information("LocomotiveSandSystem: Initialized on {LocomotiveName}", locomotive.DisplayName);
        }

        private void OnDestroy() {
            // Clean up observers
            sandObserver?.Dispose();
            // Both observers capture this component, so they are disposed here. If Start returned
            // early, both are still null and the null-conditional calls do nothing.
            sandLevelObserver?.Dispose();
        }

        private void Update() {
            // When sanding is on and the level is above zero, consumption runs every frame.
            // ConsumeSand then writes "sandLevel", which fires OnSandLevelChanged on this same
            // component.
            if (IsSanding && currentSandLevel > 0) {
                ConsumeSand(Time.deltaTime);
            }
        }

        /// <summary>
        /// Observer callback for sanding state changes
        /// </summary>
        private void OnSandingChanged(Value value) {
            bool newSandingState = value.BoolValue;
            
            // Check if we have sand before allowing sanding to activate
            if (newSandingState && currentSandLevel <= 0.1f) {
                // Prevent sanding activation when out of sand using KeyValueObject indexer
                keyValueObject["sand"] = Value.Bool(false);
                newSandingState = false;
            }
            
            // The state is only logged on an actual change, so repeated or echoed writes of the
            // same value stay quiet.
            if (newSandingState != IsSanding) {
                IsSanding = newSandingState;
                _logger.Information("LocomotiveSandSystem: {LocomotiveName} Sanding {SandingState} - Sand level: {SandLevel:F1}", 
                       locomotive.DisplayName, IsSanding ? "ON" : "OFF", currentSandLevel);
            }
        }

        /// <summary>
        /// Observer callback for sand level changes
        /// </summary>
        private void OnSandLevelChanged(Value value) {
            // A non-float value resets the level to full capacity, and it is not clamped. An
            // external write above the maximum is kept as written.
            currentSandLevel = value.FloatValueOrDefault(maxSandCapacity);
        }

        private void ConsumeSand(float deltaTime) {
            if (currentSandLevel > 0) {
                // Clamping at zero stops a long frame from driving the level negative. For
                // example, 0.5 left at a rate of 2 over 0.3 s gives max(0, 0.5 − 0.6) = 0.
                currentSandLevel = Mathf.Max(0, currentSandLevel - (sandConsumptionRate * deltaTime));
                // Update sand level using KeyValueObject indexer
                keyValueObject["sandLevel"] = Value.Float(currentSandLevel);
                
                // Automatically disable sanding when sand runs out
                if (currentSandLevel <= 0) {
                    // This clears the sand flag. OnSandingChanged then sets IsSanding to false,
                    // which stops further consumption in Update.
                    keyValueObject["sand"] = Value.Bool(false);
                    _logger.Information("LocomotiveSandSystem: {LocomotiveName} Out of sand! Sanding disabled", locomotive.DisplayName);
                }
            }
        }


        /// <summary>
        /// Gets the current traction multiplier based on sanding state and speed
        /// </summary>
        /// <returns>Multiplier for traction effect (1.0 = no effect, 1.4 = 40% boost)</returns>
        public float GetTractionMultiplier() {
            if (!IsSanding || currentSandLevel <= 0) 
                return 1f;

            // Calculate speed-based effectiveness (higher speed = less sand effect)
            float currentSpeedMph = Mathf.Abs(locomotive.velocity * 2.23694f); // Convert m/s to mph
            // Effectiveness runs from 1 when stopped down to 0 at effectiveSpeedLimit or above. At
            // 12.5 mph with a 25 mph limit it is 0.5, giving Lerp(1, 1.4, 0.5) = 1.2.
            float speedEffectiveness = Mathf.InverseLerp(effectiveSpeedLimit, 0f, currentSpeedMph);
            
            // Apply traction boost: 1.0 (no boost) to tractionBoostMultiplier (max boost)
            return Mathf.Lerp(1f, tractionBoostMultiplier, speedEffectiveness);
        }

        /// <summary>
        /// Adds sand to the locomotive's sand reserves
        /// </summary>
        /// <param name="amount">Amount of sand to add</param>
        public void AddSand(float amount) {
            // Negative amounts are not rejected and can lower the level below zero. Only the upper
            // bound is clamped.
            currentSandLevel = Mathf.Min(maxSandCapacity, currentSandLevel + amount);
            keyValueObject["sandLevel"] = Value.Float(currentSandLevel);
            _logger.Information("LocomotiveSandSystem: {LocomotiveName} Added {SandAmount} sand. Total: {TotalSand:F1}", 
                   locomotive.DisplayName, amount, currentSandLevel);
        }

        /// <summary>
        /// Gets the current sand level as a percentage (0.0 to 1.0)
        /// </summary>
        public float GetSandPercentage() {
            // If maxSandCapacity is zero, this divides by zero.
            return currentSandLevel / maxSandCapacity;
        }

        /// <summary>
        /// Gets the current sand level in actual sand units
        /// </summary>
        public float GetSandLevel() {
            return currentSandLevel;
        }


        private void OnGUI() {
            // The status readout is drawn only for the player's selected locomotive, so several
            // sanded units never overlap on screen.
            if (locomotive == TrainController.Shared.SelectedLocomotive) {
                // Show sand status on screen
                GUI.Label(new Rect(10, 200, 300, 20), $"Sand System: {(IsSanding ? "ACTIVE" : "inactive")}");
                GUI.Label(new Rect(10, 220, 300, 20), $"Sand Level: {currentSandLevel:F1} / {maxSandCapacity} ({GetSandPercentage():P0})");
                GUI.Label(new Rect(10, 240, 300, 20), $"Traction Multiplier: {GetTractionMultiplier():F2}x");
            }
        }
    }
}
