/*
 * Extension methods that keep a colorizer's color string on a car's KeyValueObject, keyed by the
 * colorizer's name.
 */
using Model;
using UnityEngine;
using KeyValue.Runtime;
using GP38Scripts;

public static class CustomColorizerExtensions 
    {
        public static string GetCurrentColorString(this CustomColorizer colorizer, Car car)
        {
            // Get the KeyValueObject from the current car
            KeyValueObject keyValueObject = car?.KeyValueObject;

            if (keyValueObject != null)
            {
                Value keyValue = keyValueObject.Get(colorizer.colorizerName);

                // A null car, missing object or null value all fall through to the gray default.
                if (!keyValue.IsNull)
                {
                    return keyValue.StringValue;
                }
            }

            // Default gray
            return "#808080"; 
        }

        public static void SetColor(this CustomColorizer colorizer, Car car, string colorString)
        {
            KeyValueObject keyValueObject = car?.KeyValueObject;
            if (keyValueObject != null)
            {
                // Writes under the same key GetCurrentColorString reads, so a later read returns
                // this string.
                keyValueObject.Set(colorizer.colorizerName, colorString);
            }
            else
            {

                Debug.LogWarning($"KeyValueObject not found. Could not set color.");
            }
        }
    

}
