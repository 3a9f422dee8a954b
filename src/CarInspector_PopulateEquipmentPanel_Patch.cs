using HarmonyLib;
using Model;
using System.Linq;
using System.Reflection;
using UI.Builder;
using UI.CarInspector;
using UnityEngine;
using GP38Scripts.GameUI;

// Add Build button to equipment panel
[HarmonyPatch(typeof(UI.CarInspector.CarInspector), "PopulateEquipmentPanel")]
public static class CarInspector_PopulateEquipmentPanel_Patch
{
    /// <summary>
    /// Runs after the inspector has built its equipment panel, so the button lands at the bottom.
    /// </summary>
    static void Postfix(UI.CarInspector.CarInspector __instance, UIPanelBuilder builder)
    {
        // Get the _car field from the CarInspector instance
        FieldInfo carField = typeof(UI.CarInspector.CarInspector).GetField("_car",
            BindingFlags.NonPublic | BindingFlags.Instance);

        if (carField == null) return;

        Car car = carField.GetValue(__instance) as Car;
        if (car == null) return;

        // Check if the car has CustomizableGP38Base component
        if (car.GetComponentInChildren<CustomizableGP38Base>() != null)
        {
            // Add the Build button at the bottom of the equipment panel
            builder.Spacer(4); // Add some space before the button

            // The lambda captures this car, so the shop opens for the car that was inspected when
            // the panel was built.
            builder.AddButton("Build", () => {
                GP38Scripts.GameUI.BasicWindow.Show(car);
            }).Tooltip("Build Shop", "Open the Build Shop to customize locomotive parts, paint, and presets");
        }

        // Each locomotive customization on the car that accepts it adds its parts UI.
        foreach (var customization in car.GetComponentsInChildren<ILocomotiveCustomization>())
        {
            if (customization.CanCustomize(car))
            {
                customization.BuildCustomPartsUI(builder, car);
            }
        }
    }
}
