/*
 * Declares data holders for named sections, and a Car extension that copies a car's
 * CustomColorizer colours to coupled cars. It copies only to cars that are player-owned and have a
 * CustomizableGP38Base. The copy runs as a coroutine on a MonoBehaviour the caller supplies.
 * Colorizers are matched by colorizerName, and the coroutine yields after each source colorizer
 * and after each coupled car.
 */
using UnityEngine;
using System.Collections;
using Model;
using System.Collections.Generic;
using System.Linq;
using RollingStock;
using Serilog;

namespace GP38Scripts.GameUI
{
    public class PartsSection
    {
        public string Name { get; set; }
        /// <summary>
        /// Lists start empty and stay non-null unless a caller assigns null.
        /// </summary>
        public List<HandlerInfo> Handlers { get; set; } = new List<HandlerInfo>();
    }

    public class PaintSection
    {
        public string Name { get; set; }
        public List<CustomColorizer> Colorizers { get; set; } = new List<CustomColorizer>();
    }

    public class PresetSection
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class HandlerInfo
    {
        public int Order { get; set; }
        public string Section { get; set; }
        public Component Handler { get; set; }
        public string Type { get; set; }
    }

    public static class CarExtensions
    {
        public static void CopyPaintSchemeToConnected(this Car car, MonoBehaviour behaviour)
        {
            if (car == null) return;
            // The coroutine runs on behaviour, so it stops if that GameObject is destroyed or
            // deactivated.
            behaviour.StartCoroutine(CopyPaintSchemeCoroutine(car));
        }

        private static IEnumerator CopyPaintSchemeCoroutine(Car car)
        {
            // Source colorizers are collected once, but their colours are read again for each
            // coupled car.
            var sourceColorizers = car.GetComponentsInChildren<CustomColorizer>().ToList();
            var carColorScheme = CarColorScheme.From(car.KeyValueObject["_colorScheme"]);

            foreach (var coupledCar in car.EnumerateCoupled(Car.LogicalEnd.A))
            {
                if (coupledCar.IsOwnedByPlayer &&
                    coupledCar.GetComponentInChildren<CustomizableGP38Base>() != null)
                {
                    // Targets are grouped by name, so one source colour reaches every target that
                    // shares that name. Sources with no matching name are skipped. If two sources
                    // share a name, the later one's colour is the one that stays.
                    var targetColorizers = new Dictionary<string, List<CustomColorizer>>();
                    foreach (var colorizer in coupledCar.GetComponentsInChildren<CustomColorizer>())
                    {
                        if (!targetColorizers.ContainsKey(colorizer.colorizerName))
                        {
                            targetColorizers[colorizer.colorizerName] = new List<CustomColorizer>();
                        }
                        targetColorizers[colorizer.colorizerName].Add(colorizer);
                    }

                    foreach (var sourceColorizer in sourceColorizers)
                    {
                        if (targetColorizers.TryGetValue(sourceColorizer.colorizerName, out var targetList))
                        {
                            var colorHex = sourceColorizer.GetCurrentColorString(car);
                            // A colour string that does not parse leaves the targets unchanged.
                            if (ColorUtility.TryParseHtmlString(colorHex, out var color))
                            {
                                foreach (var targetColorizer in targetList)
                                {
                                    targetColorizer.ApplyColor(color);
                                    targetColorizer.SetColor(coupledCar, colorHex);
                                }
                            }
                        }
                        // These yields spread the copy over frames. For example, two matching cars
                        // with five source colorizers take twelve yields: five plus one for each
                        // car.
                        yield return null;
                    }
                }
                yield return null;
            }
        }
    }
}
