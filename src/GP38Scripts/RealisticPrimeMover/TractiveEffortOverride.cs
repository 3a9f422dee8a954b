using UnityEngine;
using HarmonyLib;
using Model;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System;
using Game.Messages;
using Game.State;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// Complete tractive effort override component with built-in monitoring
    /// Sends real-world tractive effort data to be scaled by the game's physics system
    /// </summary>
    public class TractiveEffortOverride : MonoBehaviour
    {
        /// <summary>
        /// Holds a fixed tractive-effort magnitude and registers it with TractiveEffortPatches for
        /// this locomotive. The value is suppressed while Auto Engineer runs anywhere in the
        /// consist.
        /// </summary>
        [Header("Tractive Effort Override")]
        [Tooltip("Custom tractive effort magnitude in pounds (raw real-world data, always positive)")]
        public float customTractiveEffort = 50000f; // Real-world locomotive TE (50k lbs)
        
        [Tooltip("Enable the override (uncheck to use game's calculation)")]
        public bool enableOverride = true;
        
        [Header("Auto Engineer Integration")]
        [Tooltip("Automatically disable this override when Auto Engineer is active on ANY locomotive in this consist")]
        public bool disableWithAutoEngineer = true;
        
        [Header("Scaling Options")]
        [Tooltip("Apply basic physics scaling for game (recommended: 0.5-0.8 for real-world data, 0.7 is a good starting point)")]
        public float physicsScaling = 1.0f;
        
        [Tooltip("Additional scaling factor (1.0 = no change, 0.5 = half power, 2.0 = double power)")]
        public float additionalScaling = 1.0f;

        [Header("Debug")]
        [Tooltip("Enable debug logging to see reverser state and tractive effort values")]
        public bool debugMode = false;

        // Reference to the locomotive this component is attached to
        private BaseLocomotive targetLocomotive;
        
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("SourceContext", "TractiveEffortOverride");

        /// <summary>
        /// The locomotive is found in Awake so that OnEnable, which runs right after it, can
        /// register. If no locomotive is found, the component disables itself and later callbacks
        /// skip registration.
        /// </summary>
        void Awake()
        {
            // Auto-detect the locomotive this component is attached to
            targetLocomotive = GetComponentInParent<BaseLocomotive>();

            if (targetLocomotive == null)
            {
                Log.Warning("No BaseLocomotive found in parent hierarchy of {GameObjectName}", gameObject.name);
                enabled = false;
            }
            else
            {
                Log.Information("TractiveEffortOverride attached to locomotive: {LocomotiveName}", targetLocomotive.name);
            }
        }

        /// <summary>
        /// Registration follows the enabled state. Toggling the component adds and removes the
        /// entry, and OnDestroy unregisters again in case OnDisable did not run.
        /// </summary>
        void OnEnable()
        {
            if (targetLocomotive != null)
            {
                TractiveEffortPatches.RegisterOverride(targetLocomotive, this);
            }
        }

        void OnDisable()
        {
            if (targetLocomotive != null)
            {
                TractiveEffortPatches.UnregisterOverride(targetLocomotive);
            }
        }

        void OnDestroy()
        {
            if (targetLocomotive != null)
            {
                TractiveEffortPatches.UnregisterOverride(targetLocomotive);
            }
        }

        /// <summary>
        /// Check if any locomotive in the consist has Auto Engineer enabled
        /// </summary>
        /// <returns>False if tractive effort override should be disabled due to Auto Engineer</returns>
        public bool ShouldOverrideBeActive()
        {
            // Auto Engineer on any coupled locomotive turns the override off, not just on this
            // one. The consist is enumerated on every call.
            if (!enableOverride) return false;
            
            // Check Auto Engineer integration for all locomotives in consist
            if (disableWithAutoEngineer && targetLocomotive != null)
            {
                var allLocomotives = GetAllLocomotivesInConsist();
                
                foreach (var locomotive in allLocomotives)
                {
                    if (IsAutoEngineerActiveOnLocomotive(locomotive))
                    {
                        if (debugMode)
                        {
                            // The mode is read a second time here, only for the log message.
                            int mode = GetAutoEngineerModeFromLocomotive(locomotive);
                            string relationship = (locomotive == targetLocomotive) ? "this locomotive" : $"locomotive {locomotive.name} in consist";
                            Log.Debug("Auto Engineer active on {Relationship} (mode {Mode}), disabling tractive effort override", relationship, mode);
                        }
                        return false;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Get all locomotives in the consist this locomotive is part of
        /// </summary>
        /// <returns>List of all locomotives in the consist</returns>
        private List<BaseLocomotive> GetAllLocomotivesInConsist()
        {
            var locomotives = new List<BaseLocomotive>();
            
            if (targetLocomotive == null) return locomotives;
            
            try
            {
                // Get all cars in both logical directions (forward and backward)
                var frontCars = targetLocomotive.EnumerateCoupled(Car.LogicalEnd.A);
                var rearCars = targetLocomotive.EnumerateCoupled(Car.LogicalEnd.B);
                
                // Combine and filter for locomotives only
                var allCars = frontCars.Concat(rearCars).Distinct();
                
                foreach (var car in allCars)
                {
                    if (car.IsLocomotive && car is BaseLocomotive locomotive)
                    {
                        locomotives.Add(locomotive);
                    }
                }
                
                if (debugMode && locomotives.Count > 1)
                {
                    string locomotiveNames = string.Join(", ", locomotives.Select(l => l.name));
                    Log.Debug("Found {Count} locomotives in consist: {LocomotiveNames}", locomotives.Count, locomotiveNames);
                }
            }
            catch (Exception ex)
            {
                // If enumeration fails, the list keeps the locomotives added before the exception,
                // and this locomotive is appended. A duplicate entry is possible.
                Log.Error(ex, "Error enumerating consist");
                // Fallback to just this locomotive
                locomotives.Add(targetLocomotive);
            }
            
            return locomotives;
        }

        /// <summary>
        /// Check if a locomotive has its Multiple Unit Link control ON
        /// This determines if locomotives are actually connected via MU cables vs just coupled
        /// </summary>
        /// <param name="locomotive">The locomotive to check</param>
        /// <returns>True if MU Link is enabled (ready for MU connection)</returns>
        private bool IsLocomotiveMuEnabled(BaseLocomotive locomotive)
        {
            if (locomotive == null || locomotive.KeyValueObject == null)
                return false;
                
            try
            {
                // Check the actual Multiple Unit Link control (control index 15)
                // This is the real-time control state that determines MU connections
                bool muLinkState = locomotive.KeyValueObject[PropertyChange.KeyForControl(PropertyChange.Control.MultipleUnit)].BoolValue;
                
                return muLinkState;
            }
            catch (Exception ex)
            {
                if (debugMode)
                {
                    Log.Warning(ex, "Error reading MU status from {LocomotiveName}", locomotive.name);
                }
                return false;
            }
        }

        /// <summary>
        /// Check which locomotives in the consist are potentially MU connected
        /// This is a simplified approach to determine MU connections
        /// </summary>
        /// <returns>List of locomotives that could be MU connected</returns>
        private List<BaseLocomotive> GetPotentialMuConnectedLocomotives()
        {
            var muConnected = new List<BaseLocomotive>();
            
            if (targetLocomotive == null) return muConnected;
            
            try
            {
                var allLocomotives = GetAllLocomotivesInConsist();
                
                // Check if any locomotive has MU Link enabled
                bool anyMuLinkActive = allLocomotives.Any(loco => IsLocomotiveMuEnabled(loco));
                
                if (anyMuLinkActive)
                {
                    // If any locomotive has MU Link on, assume all locomotives in consist are MU connected
                    // This is a reasonable assumption for most realistic scenarios
                    muConnected.AddRange(allLocomotives);
                }
                else
                {
                    // If no MU Link is active, only this locomotive is considered
                    muConnected.Add(targetLocomotive);
                }
                
                if (debugMode && muConnected.Count > 1)
                {
                    string muNames = string.Join(", ", muConnected.Select(l => l.name));
                    Log.Debug("Found {Count} potentially MU connected locomotives: {MuNames}", muConnected.Count, muNames);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error finding MU connected locomotives");
                // Fallback to just this locomotive
                muConnected.Add(targetLocomotive);
            }
            
            return muConnected;
        }

        /// <summary>
        /// Get current tractive effort magnitude (sent to game physics)
        /// This is called by the patch instead of calculating automatically
        /// </summary>
        /// <param name="currentSpeedMph">Current locomotive speed (unused, kept for compatibility)</param>
        /// <returns>Tractive effort value to send to game</returns>
        public float GetTractiveEffortMagnitude(float currentSpeedMph)
        {
            // The result is customTractiveEffort × physicsScaling × additionalScaling in absolute
            // value. For example, 50000 × 0.7 × 1.0 = 35000. The speed argument does not affect
            // it.
            float finalValue = customTractiveEffort;
            
            // Apply basic physics scaling
            finalValue *= physicsScaling;

            // Apply additional scaling for fine-tuning
            finalValue *= additionalScaling;

            // Always return positive values (magnitude)
            return Mathf.Abs(finalValue);
        }

        /// <summary>
        /// Get tractive effort magnitude with throttle factoring (for telemetry display)
        /// </summary>
        /// <param name="currentSpeedMph">Current locomotive speed</param>
        /// <param name="throttleFactor">Current throttle position (0.0 to 1.0)</param>
        /// <param name="loadFactor">Current electrical load (0.0 to 1.0, unused)</param>
        /// <returns>Tractive effort value adjusted for current throttle</returns>
        public float GetTractiveEffortMagnitudeWithThrottle(float currentSpeedMph, float throttleFactor, float loadFactor)
        {
            // Get base tractive effort
            float baseTractiveEffort = GetTractiveEffortMagnitude(currentSpeedMph);
            
            // Apply throttle factoring for telemetry display
            float throttleEffect = Mathf.Clamp01(throttleFactor);
            
            // Combine factors for telemetry display only
            float displayTractiveEffort = baseTractiveEffort * throttleEffect;
            
            return displayTractiveEffort;
        }

        /// <summary>
        /// Update tractive effort value in real-time
        /// </summary>
        /// <param name="newValue">New tractive effort value</param>
        public void SetTractiveEffort(float newValue)
        {
            // Only the magnitude is stored. A sign passed in here is lost, and direction comes
            // from the reverser when reading.
            customTractiveEffort = Mathf.Abs(newValue); // Always positive
        }

        /// <summary>
        /// Toggle the override on/off
        /// </summary>
        /// <param name="enabled">Enable or disable the override</param>
        public void SetOverrideEnabled(bool enabled)
        {
            enableOverride = enabled;
        }

        /// <summary>
        /// Enable or disable Auto Engineer integration
        /// </summary>
        /// <param name="enabled">True to disable tractive effort override when Auto Engineer is active</param>
        public void SetAutoEngineerIntegration(bool enabled)
        {
            disableWithAutoEngineer = enabled;
        }

        /// <summary>
        /// Adjust scaling factors for fine-tuning
        /// </summary>
        /// <param name="physicsScaling">Basic physics scaling</param>
        /// <param name="additionalScaling">Additional fine-tuning scaling</param>
        public void SetScaling(float physicsScaling, float additionalScaling = 1.0f)
        {
            this.physicsScaling = physicsScaling;
            this.additionalScaling = additionalScaling;
        }

        /// <summary>
        /// Get the current applied tractive effort value (for monitoring/telemetry)
        /// </summary>
        /// <returns>Current tractive effort value (signed for reverser direction)</returns>
        public float GetCurrentAppliedTractiveEffort()
        {
            // Check if override should be active (no direction needed for TE calculation)
            if (!ShouldOverrideBeActive() || targetLocomotive == null)
                return 0f;
            
            // Get current speed from the locomotive
            float currentSpeedMph = Mathf.Abs(targetLocomotive.velocity * 2.23694f);
            
            // Handle different locomotive types with their specific control models
            if (targetLocomotive is DieselLocomotive dieselLoco)
            {
                // Diesel locomotive: Factor in throttle
                int reverser = dieselLoco.primeMover.reverser;
                if (reverser == 0) return 0f; // Neutral
                
                // Notch 8 maps to a factor of 1.0. For example, notch 4 with 50000 lbs and scaling
                // of 1 shows 25000, and with the reverser negative it shows −25000.
                float throttleFactor = dieselLoco.primeMover.notch / 8f; // 0.0 to 1.0 throttle
                float loadFactor = dieselLoco.primeMover.amps / 1500f; // Simplified load factor for display
                
                // Factor in throttle for telemetry display
                float adjustedTractiveEffort = GetTractiveEffortMagnitudeWithThrottle(currentSpeedMph, throttleFactor, loadFactor);
                
                return adjustedTractiveEffort * Mathf.Sign(reverser);
            }
            else if (targetLocomotive is SteamLocomotive steamLoco)
            {
                // Steam locomotive: Sign comes from reverser, magnitude scales with regulator
                float reverser = steamLoco.engine.reverser;
                // A steam reverser within ±0.1 of center is treated as neutral. The regulator is
                // used directly as the throttle factor.
                if (Mathf.Abs(reverser) < 0.1f) return 0f; // Neutral
                
                float regulatorFactor = steamLoco.engine.regulator; // Throttle
                float cutoffFactor = steamLoco.engine.NormalizedTractiveEffort;
                
                float adjustedTractiveEffort = GetTractiveEffortMagnitudeWithThrottle(currentSpeedMph, regulatorFactor, cutoffFactor);
                
                return adjustedTractiveEffort * Mathf.Sign(reverser);
            }
            else
            {
                // Fallback for other locomotive types
                float rawValue = GetTractiveEffortMagnitude(currentSpeedMph);
                // Other locomotive types get the full unsigned magnitude, ignoring throttle and
                // direction.
                return rawValue;
            }
        }

        /// <summary>
        /// Get current Auto Engineer mode from this locomotive
        /// </summary>
        /// <returns>0 = inactive, 1 = hold, 2 = follow, 3 = lead</returns>
        public int GetAutoEngineerMode()
        {
            return GetAutoEngineerModeFromLocomotive(targetLocomotive);
        }

        /// <summary>
        /// Check if Auto Engineer is active on this locomotive
        /// </summary>
        /// <returns>True if Auto Engineer is controlling this locomotive</returns>
        public bool IsAutoEngineerActive()
        {
            return IsAutoEngineerActiveOnLocomotive(targetLocomotive);
        }

        /// <summary>
        /// Check if Auto Engineer is active on any locomotive in the same consist
        /// </summary>
        /// <returns>True if any locomotive in the consist has Auto Engineer active</returns>
        public bool IsAnyLocomotiveInConsistAutoEngineerActive()
        {
            var allLocomotives = GetAllLocomotivesInConsist();
            return allLocomotives.Any(locomotive => IsAutoEngineerActiveOnLocomotive(locomotive));
        }

        /// <summary>
        /// Get Auto Engineer status for all locomotives in the consist
        /// </summary>
        /// <returns>Dictionary mapping locomotives to their Auto Engineer modes (0=inactive, 1=hold, 2=follow, 3=lead)</returns>
        public Dictionary<BaseLocomotive, int> GetConsistAutoEngineerStatus()
        {
            var status = new Dictionary<BaseLocomotive, int>();
            var allLocomotives = GetAllLocomotivesInConsist();
            
            foreach (var locomotive in allLocomotives)
            {
                status[locomotive] = GetAutoEngineerModeFromLocomotive(locomotive);
            }
            
            return status;
        }

        /// <summary>
        /// Get Auto Engineer mode from a specific locomotive
        /// </summary>
        /// <param name="locomotive">The locomotive to check</param>
        /// <returns>0 = inactive, 1 = hold, 2 = follow, 3 = lead</returns>
        private int GetAutoEngineerModeFromLocomotive(BaseLocomotive locomotive)
        {
            if (locomotive == null || locomotive.KeyValueObject == null)
                return 0;

            try
            {
                var aiOrdersValue = locomotive.KeyValueObject["aiOrders"];
                
                // Only a dictionary-typed "aiOrders" is read. Any other type, or an exception,
                // counts as mode 0 (inactive).
                if (aiOrdersValue.Type == KeyValue.Runtime.ValueType.Dictionary)
                {
                    var modeValue = aiOrdersValue["mode"];
                    return modeValue.IntValue;
                }
                
                return 0; // Inactive
            }
            catch (System.Exception ex)
            {
                if (debugMode)
                {
                    Log.Warning(ex, "Error reading Auto Engineer mode from {LocomotiveName}", locomotive.name);
                }
                return 0;
            }
        }

        /// <summary>
        /// Check if Auto Engineer is active on a specific locomotive
        /// </summary>
        /// <param name="locomotive">The locomotive to check</param>
        /// <returns>True if Auto Engineer is controlling this locomotive</returns>
        private bool IsAutoEngineerActiveOnLocomotive(BaseLocomotive locomotive)
        {
            // Any mode above zero counts as active, including hold.
            return GetAutoEngineerModeFromLocomotive(locomotive) > 0;
        }
    }
}
