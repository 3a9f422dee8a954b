using HarmonyLib;
using Model.Physics;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Members are looked up once at type load; a null entry means the name no longer exists and each
/// patch logs an error and leaves the game's result untouched.
/// </summary>
[HarmonyPatch(typeof(PrimeMover))]
public class PrimeMoverPatches
{
    // Cache reflection lookups for performance (and to respect HarmonyX best practices)
    private static FieldInfo actualPowerPercentField =
        AccessTools.Field(typeof(PrimeMover), "actualPowerPercent");

    private static MethodInfo calculateTractiveEffortMethod =
        AccessTools.Method(typeof(PrimeMover), "CalculateTractiveEffort", new[] { typeof(float), typeof(float) });

    private static FieldInfo notchToPowerPercentField =
        AccessTools.Field(typeof(PrimeMover), "_notchToPowerPercent");

    private static FieldInfo notchToRpmField =
        AccessTools.Field(typeof(PrimeMover), "_notchToRpm");

    // Patch for the constructor to override _notchToPowerPercent
    [HarmonyPatch(typeof(PrimeMover), MethodType.Constructor)]
    public static class PrimeMoverConstructorPatch
    {
        [HarmonyPostfix]
        public static void Postfix(PrimeMover __instance)
        {
            // If either table field is missing, the game's own notch tables are kept.
            if (notchToPowerPercentField == null || notchToRpmField == null)
            {
                Debug.LogError("Failed to find _notchToPowerPercent or _notchToRpm field in PrimeMover class.");
                return;
            }

            // Override with your D34-specific values
            float[] newPowerPercents = { 0f, 0.1f, 0.25f, 0.4f, 0.55f, 0.7f, 0.8f, 0.9f, 1.0f };
            // Both tables have nine entries, one per notch 0 through 8, and must stay the same
            // length; notch 0 and 1 share idle RPM.
            int[] newRpms = { 318, 318, 388, 497, 570, 636, 726, 829, 904 };

            notchToPowerPercentField.SetValue(__instance, newPowerPercents);
            notchToRpmField.SetValue(__instance, newRpms);
        }
    }

    // Patch for the CalculateAmps method
    [HarmonyPatch("CalculateAmps")]
    [HarmonyPostfix]
    public static void CalculateAmpsPostfix(ref float __result, float absMph, PrimeMover __instance)
    {
        // Ensure the reflection members were found
        if (actualPowerPercentField == null || calculateTractiveEffortMethod == null)
        {
            Debug.LogError("Failed to find required members in PrimeMover class.");
            return;
        }

        // Use the game’s own method to get effort
        int startingEffort = __instance.startingTractiveEffort;
        // The power percent is read after the original method has run, so it is the value from
        // that same call.
        float powerPercent = (float) actualPowerPercentField.GetValue(__instance);
        float calculatedTractiveEffort =
            (float) calculateTractiveEffortMethod.Invoke(null, new object[] { absMph, (float) startingEffort });

        // Apply your adjustments to the result
        __result = (powerPercent * calculatedTractiveEffort / startingEffort) * 1500;
    }
}
