/*
 * Colours every material on this object's renderer from a hex string stored under colorizerName,
 * and lets the part follow the car's base colour. Start takes the materials, finds the store,
 * applies the starting colour, observes the key and subscribes to colour-scheme changes.
 * ApplyColor sets "_BaseColor" on each material and writes the hex back to the store. A scheme
 * change recolours the part only when its stored colour is empty or still equals the base colour
 * it last took, so a part given its own colour keeps it.
 */
using UnityEngine;
using System;
using RollingStock;
using KeyValue.Runtime;
using Object = UnityEngine.Object;

namespace GP38Scripts
{
    public class CustomColorizer : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<CustomColorizer>();

        [Header("Colorizer Settings")]
        public string colorizerName;
        public bool isLinkedToCarColor = true;
        private string previousBaseColorHex;
        private Material[] targetMaterials;
        private Color? currentColor;
        private KeyValue.Runtime.KeyValueObject keyValueObject;
        private IDisposable colorObserver;

        void Start()
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer != null)
            {
                // Reading renderer.materials gives this renderer its own material instances, so
                // recolouring does not touch other objects that share the same materials.
                targetMaterials = renderer.materials;
            }
            else
            {
                _logger.Warning("CustomColorizer: {ColorizerName} No Renderer found on {GameObjectName}. CustomColorizer will not function", colorizerName, gameObject.name);
            }

            // The store is looked up on this object first, then in its children, then in its
            // parents.
            keyValueObject = GetComponent<KeyValue.Runtime.KeyValueObject>() ?? GetComponentInChildren<KeyValue.Runtime.KeyValueObject>() ?? GetComponentInParent<KeyValue.Runtime.KeyValueObject>();
            if (keyValueObject == null)
            {
                _logger.Error("CustomColorizer: {ColorizerName} No KeyValue found for {GameObjectName}. CustomColorizer will not function", colorizerName, gameObject.name);
                return;
            }

            ApplyInitialColor();
            // Observing starts only after the starting colour is applied and stored.
            colorObserver = keyValueObject.Observe(colorizerName, OnColorValueChanged, true);

            CarColorController carColorController = GetComponentInParent<CarColorController>();
            if (carColorController != null)
            {
                carColorController.ColorSchemeChanged += OnBaseColorChanged;
            }
        }

        void OnDestroy()
        {
            colorObserver?.Dispose();
        }

        private void ApplyInitialColor()
        {
            string initialColorHex = keyValueObject.GetString(colorizerName);
            if (string.IsNullOrEmpty(initialColorHex))
            {
                // An empty or missing value takes the car's base colour, so the part goes on
                // following it; mid grey stands in when the car has no readable base colour.
                if (!ColorUtility.TryParseHtmlString(CarColorScheme.From(keyValueObject["_colorScheme"]).BaseHex, out Color defaultColor))
                {
                    defaultColor = new Color(0.5f, 0.5f, 0.5f);
                }
                ApplyColor(defaultColor);
                // The colour is also written back to the store.
                keyValueObject.SetString(colorizerName, $"#{ColorUtility.ToHtmlStringRGB(defaultColor)}");
            }
            else
            {
                // A stored string that is not a valid colour leaves the materials as they were.
                if (ColorUtility.TryParseHtmlString(initialColorHex, out Color color))
                {
                    ApplyColor(color);
                }
            }

            CarColorScheme initialColorScheme = CarColorScheme.From(keyValueObject["_colorScheme"]);
            // Remembers the base colour so a later scheme change can tell whether this part still
            // follows it; an unset part remembers the colour it took, grey included.
            previousBaseColorHex = string.IsNullOrEmpty(initialColorHex) ? keyValueObject.GetString(colorizerName) : initialColorScheme.BaseHex;
        }

        private void OnColorValueChanged(Value value)
        {
            string hexColor = value.StringValue;
            if (ColorUtility.TryParseHtmlString(hexColor, out Color color))
            {
                ApplyColor(color);
            }
            else
            {
                // Invalid values are logged and ignored, so the last good colour stays on screen.
                _logger.Warning("CustomColorizer: {ColorizerName} Invalid color value received: {HexColor}", colorizerName, hexColor);
            }
        }

        /// <summary>
        /// For example, if the remembered base and the stored colour are both "#FF0000", a new base
        /// of "#0000FF" turns the part blue and is remembered. If the stored colour is "#00FF00",
        /// the part keeps that colour.
        /// </summary>
        private void OnBaseColorChanged(CarColorScheme newScheme)
        {
            string newBaseColorHex = newScheme.BaseHex;
            string currentColorHex = keyValueObject.GetString(colorizerName);

            if (string.IsNullOrEmpty(currentColorHex) || currentColorHex == previousBaseColorHex)
            {
                if (ColorUtility.TryParseHtmlString(newBaseColorHex, out Color color))
                {
                    ApplyColor(color);
                    previousBaseColorHex = newBaseColorHex;
                }
            }
        }

        /// <summary>
        /// When there are no materials, nothing is recoloured and the store is not written either.
        /// </summary>
        public void ApplyColor(Color color)
        {
            currentColor = color;
            if (targetMaterials != null)
            {
                foreach (Material mat in targetMaterials)
                {
                    mat.SetColor("_BaseColor", color);
                }
                
                keyValueObject.SetString(colorizerName, $"#{ColorUtility.ToHtmlStringRGB(color)}");
            }
            else
            {
                _logger.Warning("CustomColorizer: {ColorizerName} No target materials found on {GameObjectName}. Could not apply color", colorizerName, gameObject.name);
            }
        }

        public void LinkToCarColor()
        {
            isLinkedToCarColor = true;
            // The car's base colour replaces the stored one, so it is what ApplyInitialColor applies.
            keyValueObject.SetString(colorizerName, CarColorScheme.From(keyValueObject["_colorScheme"]).BaseHex);
            // The store now holds a non-empty value, so ApplyInitialColor takes its stored-value
            // branch and remembers the scheme's base hex, and later scheme changes are followed.
            ApplyInitialColor();
        }
    }
}
