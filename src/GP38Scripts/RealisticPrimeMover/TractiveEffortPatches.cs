using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Model;
using Serilog;
using UnityEngine;

namespace GP38Scripts.RealisticPrimeMover;

/// <summary>
/// Harmony patches for tractive effort override system.
/// </summary>
[HarmonyPatch]
public static class TractiveEffortPatches
{
    #region Static Registration

    /// <summary>
    /// Logger is tagged with a fixed SourceContext string so entries group under this name rather
    /// than the full type name.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("SourceContext", "TractiveEffortPatches", false);

    // Static dictionary to track which locomotives have override components attached
    private static Dictionary<BaseLocomotive, TractiveEffortOverride> overrideComponents = 
        new Dictionary<BaseLocomotive, TractiveEffortOverride>();

    // Registration method for TractiveEffortOverride to register itself
    public static void RegisterOverride(BaseLocomotive locomotive, TractiveEffortOverride overrideComponent)
    {
        if (locomotive != null && overrideComponent != null)
        {
            // Indexer assignment, not Add, so registering the same locomotive again replaces the
            // old component instead of throwing.
            overrideComponents[locomotive] = overrideComponent;
            Log.Information("Registered tractive effort override for {LocomotiveName}", locomotive.name);
        }
    }

    // Unregistration method
    public static void UnregisterOverride(BaseLocomotive locomotive)
    {
        // Removing an unregistered or null locomotive is a silent no-op, so callers may unregister
        // unconditionally.
        if (locomotive != null && overrideComponents.ContainsKey(locomotive))
        {
            overrideComponents.Remove(locomotive);
            Log.Information("Unregistered tractive effort override for {LocomotiveName}", locomotive.name);
        }
    }

    #endregion

    #region Harmony Patches

    /// <summary>
    /// Harmony patch for DieselLocomotive.CalculateTractiveEffort method
    /// Applies custom tractive effort curves when override component is active
    /// </summary>
    [HarmonyPatch(typeof(DieselLocomotive))]
    [HarmonyPatch("CalculateTractiveEffort")]
    [HarmonyPostfix]
    public static void DieselCalculateTractiveEffortPostfix(DieselLocomotive __instance, float signedVelocityMph, ref float __result)
    {
        // The null check also covers entries whose Unity component was destroyed without
        // unregistering, since Unity's null comparison reports destroyed objects as null.
        if (overrideComponents.TryGetValue(__instance, out TractiveEffortOverride overrideComponent) && overrideComponent != null)
        {
            // Check if override should be active
            if (!overrideComponent.ShouldOverrideBeActive())
            {
                // Override inactive - use game's calculation
                if (overrideComponent.debugMode)
                {
                    // Show which locomotives in the consist have AutoEngineer active for debugging
                    var aeStatus = overrideComponent.GetConsistAutoEngineerStatus();
                    // Only locomotives with a mode above zero count as running AutoEngineer; mode
                    // 0 is treated as off.
                    var activeAeList = aeStatus.Where(kvp => kvp.Value > 0).Select(kvp => $"{kvp.Key.name}(mode {kvp.Value})").ToList();
                    var aeInfo = activeAeList.Any() ? 
                        "AutoEngineer active on: " + string.Join(", ", activeAeList) : 
                        "AutoEngineer inactive on all locomotives";
                    
                    Log.Debug("Diesel {LocomotiveName}: Override inactive, using game calculation = {Result:F0}, {AeInfo}", 
                        __instance.name, __result, aeInfo);
                }
                // Leaving __result untouched keeps the game's own value whenever the override is
                // inactive.
                return; // Use original result from game
            }

            // Override is active - calculate custom tractive effort with throttle-position awareness
            int reverser = __instance.primeMover.reverser;
            // Divides the notch by 8, so notch 4 gives 0.5 and notch 8 gives 1.0; a notch above 8
            // would give more than 1.
            float throttlePosition = __instance.primeMover.notch / 8f; // Normalize throttle (0-1)
            
            // The curve takes unsigned speed and returns a magnitude; direction is applied
            // afterwards from the reverser. The last argument is amps divided by 1500, so 750 A
            // passes 0.5.
            float overrideTractiveEffort = overrideComponent.GetTractiveEffortMagnitudeWithThrottle(
                Mathf.Abs(signedVelocityMph), 
                throttlePosition,
                __instance.primeMover.amps / 1500f);
            
            // Store original for debugging
            float originalResult = __result;
            
            // Apply sign based on reverser position
            if (reverser > 0) // Forward
            {
                // Diesel reverser is an integer, so only its sign matters here.
                __result = overrideTractiveEffort;
            }
            else if (reverser < 0) // Reverse
            {
                __result = -overrideTractiveEffort;
            }
            else // Neutral is always 0
            {
                // Neutral forces zero even when the curve returns a nonzero magnitude.
                __result = 0f;
            }
            
            if (overrideComponent.debugMode)
            {
                Log.Debug("Diesel {LocomotiveName}: Override active, changed from {Original:F0} to {New:F0} (reverser: {Reverser})", 
                    __instance.name, originalResult, __result, reverser);
            }
        }
    }

    /// <summary>
    /// Harmony patch for SteamLocomotive.CalculateTractiveEffort method
    /// Applies custom tractive effort curves when override component is active
    /// </summary>
    [HarmonyPatch(typeof(SteamLocomotive))]
    [HarmonyPatch("CalculateTractiveEffort")]
    [HarmonyPostfix]
    public static void SteamCalculateTractiveEffortPostfix(SteamLocomotive __instance, float signedVelocityMph, ref float __result)
    {
        // Same lookup and destroyed-component rule as the diesel patch.
        if (overrideComponents.TryGetValue(__instance, out TractiveEffortOverride overrideComponent) && overrideComponent != null)
        {
            // Check if override should be active
            if (!overrideComponent.ShouldOverrideBeActive())
            {
                // Override inactive - use game's calculation
                if (overrideComponent.debugMode)
                {
                    // Show which locomotives in the consist have AutoEngineer active for debugging
                    var aeStatus = overrideComponent.GetConsistAutoEngineerStatus();
                    var activeAeList = aeStatus.Where(kvp => kvp.Value > 0).Select(kvp => $"{kvp.Key.name}(mode {kvp.Value})").ToList();
                    var aeInfo = activeAeList.Any() ? 
                        "AutoEngineer active on: " + string.Join(", ", activeAeList) : 
                        "AutoEngineer inactive on all locomotives";
                    
                    Log.Debug("Steam {LocomotiveName}: Override inactive, using game calculation = {Result:F0}, {AeInfo}", 
                        __instance.name, __result, aeInfo);
                }
                return; // Use original result from game
            }

            // Override is active - calculate custom tractive effort magnitude and apply sign based on reverser
            float reverser = __instance.engine.reverser;
            // The regulator is passed as the throttle input as it stands, with no scaling, unlike
            // the diesel notch.
            float regulator = __instance.engine.regulator;
            
            float overrideTractiveEffort = overrideComponent.GetTractiveEffortMagnitudeWithThrottle(
                Mathf.Abs(signedVelocityMph), 
                regulator,
                __instance.engine.NormalizedTractiveEffort);
            
            // Store original for debugging
            float originalResult = __result;
            
            // Apply sign based on reverser position
            __result = overrideTractiveEffort * Mathf.Sign(reverser);
            
            // Neutral (reverser near 0) always gives 0
            if (Mathf.Abs(reverser) < 0.1f)
            {
                // Applied after the sign so that a small reverser setting, which Mathf.Sign would
                // still turn into ±1, gives no force; for example 0.05 becomes 0 instead of the
                // full magnitude.
                __result = 0f;
            }
            
            if (overrideComponent.debugMode)
            {
                Log.Debug("Steam {LocomotiveName}: Override active, changed from {Original:F0} to {New:F0} (reverser: {Reverser:F2})", 
                    __instance.name, originalResult, __result, reverser);
            }
        }
    }

    #endregion

    #region Helper Methods

    // Helper methods for debugging
    public static bool HasOverride(BaseLocomotive locomotive)
    {
        // Returns false for null instead of letting the dictionary lookup throw.
        return locomotive != null && overrideComponents.ContainsKey(locomotive);
    }

    public static TractiveEffortOverride GetOverrideComponent(BaseLocomotive locomotive)
    {
        if (locomotive != null && overrideComponents.TryGetValue(locomotive, out TractiveEffortOverride component))
        {
            return component;
        }
        // Null here means no registration, not a destroyed component; an entry whose component was
        // destroyed can still be returned.
        return null;
    }

    #endregion
}
