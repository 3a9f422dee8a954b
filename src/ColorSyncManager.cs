/*
 * Keeps the car's colourable parts in step with a target colour, which is either the base colour
 * of the car's colour scheme or a colour passed in. Initialize must run first: it stores the car
 * and the parts panel builder, creates the shared property block and records the part names. A
 * sync coroutine then recolours parts one per frame, writes each colour to the car's key-value
 * store, refreshes the car's colour controller and rebuilds the parts panel. A separate coroutine
 * reads stored part colours back and ends by rebuilding the whole customize window through
 * reflection while keeping its scroll position.
 */
using UnityEngine;
using UnityEngine.UI;
using Model;
using RollingStock;
using UI.Builder;
using UI.CarCustomizeWindow;
using KeyValue.Runtime;
using GP38Scripts;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

public class ColorSyncManager : MonoBehaviour
{
    private Car car;
    private UIPanelBuilder partsBuilder;
    /// <summary>
    /// Names of the car's CustomColorizer parts as of the last check; as a set, parts that share a
    /// name count once.
    /// </summary>
    private HashSet<string> lastKnownColorizers = new HashSet<string>();
    private bool _isRestoringPreset = false;
    private MaterialPropertyBlock _propertyBlock;
    private const float COLOR_UPDATE_DELAY = 0.25f;
    private const int MAX_RETRY_ATTEMPTS = 3;

    public void Initialize(Car car, UIPanelBuilder partsBuilder)
    {
        this.car = car;
        this.partsBuilder = partsBuilder;
        // The one property block made here is reused by every SyncColorsCoroutine run, so syncing
        // before Initialize finds no car and no block.
        _propertyBlock = new MaterialPropertyBlock();
        UpdateKnownColorizers();
    }

    private void UpdateKnownColorizers()
    {
        lastKnownColorizers.Clear();
        var currentColorizers = car.GetComponentsInChildren<CustomColorizer>();
        foreach (var colorizer in currentColorizers)
        {
            lastKnownColorizers.Add(colorizer.colorizerName);
        }
    }

    /// <summary>
    /// Rescans the car's parts and compares the name sets, ignoring order and duplicates. When they
    /// differ it adopts the new set, so a second call with no further change returns false.
    /// </summary>
    public bool HasColorizersChanged()
    {
        var currentColorizers = new HashSet<string>();
        var components = car.GetComponentsInChildren<CustomColorizer>();

        foreach (var colorizer in components)
        {
            currentColorizers.Add(colorizer.colorizerName);
        }

        bool hasChanged = !currentColorizers.SetEquals(lastKnownColorizers);

        if (hasChanged)
        {
            lastKnownColorizers = currentColorizers;
        }

        return hasChanged;
    }

    /// <summary>
    /// Finds the customize window in the scene, reads its private _panel field and calls the
    /// panel's non-public Rebuild through reflection. If the window, the field, the panel or the
    /// method is missing, nothing happens. The vertical scroll position (1 is top, 0 is bottom) is
    /// read first and written back by a coroutine started on the window.
    /// </summary>
    public static void RebuildEntireCustomizeWindow()
    {
        var customizeWindow = GameObject.FindObjectOfType<CarCustomizeWindow>();
        if (customizeWindow != null)
        {
            float savedScrollPosition = 0f;
            var scrollRect = customizeWindow.GetComponentInChildren<ScrollRect>();
            if (scrollRect != null)
            {
                savedScrollPosition = scrollRect.verticalNormalizedPosition;
            }

            var panelField = typeof(CarCustomizeWindow)
                .GetField("_panel", BindingFlags.NonPublic | BindingFlags.Instance);

            if (panelField != null)
            {
                var panel = panelField.GetValue(customizeWindow) as UI.Builder.UIPanel;

                if (panel != null)
                {
                    var internalRebuildMethod = typeof(UIPanel)
                        .GetMethod("Rebuild", BindingFlags.NonPublic | BindingFlags.Instance);

                    if (internalRebuildMethod != null)
                    {
                        internalRebuildMethod.Invoke(panel, null);
                        customizeWindow.StartCoroutine(RestoreScrollPositionCoroutine(savedScrollPosition));
                    }
                }
            }
        }
    }

    private static IEnumerator RestoreScrollPositionCoroutine(float savedPosition)
    {
        // Waits one frame so the position is written after the rebuild's frame, and looks the
        // window and scroll view up again instead of keeping the old references.
        yield return null;

        var customizeWindow = GameObject.FindObjectOfType<CarCustomizeWindow>();
        if (customizeWindow != null)
        {
            var scrollRect = customizeWindow.GetComponentInChildren<ScrollRect>();
            if (scrollRect != null)
            {
                scrollRect.verticalNormalizedPosition = savedPosition;
            }
        }
    }

    public void SyncSelectedPartsToBaseColor()
    {
        var carColorScheme = CarColorScheme.From(car.KeyValueObject["_colorScheme"]);
        Color targetColor;

        // If BaseHex does not parse as an HTML colour, no coroutine starts and nothing changes.
        if (ColorUtility.TryParseHtmlString(carColorScheme.BaseHex, out targetColor))
        {
            StartCoroutine(SyncColorsCoroutine(true, targetColor));
        }
    }

    public void SyncAllPartsToBaseColor()
    {
        var carColorScheme = CarColorScheme.From(car.KeyValueObject["_colorScheme"]);
        Color targetColor;

        if (ColorUtility.TryParseHtmlString(carColorScheme.BaseHex, out targetColor))
        {
            StartCoroutine(SyncColorsCoroutine(false, targetColor));
        }
    }

    public void SyncSelectedPartsToColor(Color color)
    {
        StartCoroutine(SyncColorsCoroutine(true, color));
    }

    /// <summary>
    /// With selectedOnly set, only parts whose isLinkedToCarColor is true are recoloured; otherwise
    /// every part is. After a COLOR_UPDATE_DELAY wait, each part gets the colour on its renderer,
    /// through its own ApplyColor and SetColor, and in the car's key-value store, handling one part
    /// per frame.
    /// </summary>
    private IEnumerator SyncColorsCoroutine(bool selectedOnly, Color targetColor)
    {
        yield return new WaitForSeconds(COLOR_UPDATE_DELAY);

        var colorizers = car.GetComponentsInChildren<CustomColorizer>();
        foreach (var colorizer in colorizers)
        {
            if (!selectedOnly || colorizer.isLinkedToCarColor)
            {
                var renderer = colorizer.GetComponent<Renderer>();
                if (renderer != null)
                {
                    // Reading the renderer's current block first keeps its other overrides, so
                    // only _Color changes.
                    renderer.GetPropertyBlock(_propertyBlock);
                    _propertyBlock.SetColor("_Color", targetColor);
                    renderer.SetPropertyBlock(_propertyBlock);
                }

                // Alpha is dropped, so red at half opacity is stored as "#FF0000".
                string colorHex = "#" + ColorUtility.ToHtmlStringRGB(targetColor);
                string colorKey = $"colorizer_{colorizer.colorizerName}";

                colorizer.ApplyColor(targetColor);
                colorizer.SetColor(car, colorHex);

                // Colour and link flag are also saved per part name under these keys.
                car.KeyValueObject.Set(colorKey, Value.String(colorHex));
                car.KeyValueObject.Set(colorKey + "_sync", Value.Bool(colorizer.isLinkedToCarColor));

                yield return null;
            }
        }

        // Once every part is done, the colour controller's non-public UpdateForColorScheme runs
        // with the stored _colorScheme value. This step is skipped if the controller or the method
        // is absent.
        var carColorController = car.GetComponentInChildren<CarColorController>();
        if (carColorController != null)
        {
            var updateMethod = typeof(CarColorController)
                .GetMethod("UpdateForColorScheme",
                    BindingFlags.NonPublic | BindingFlags.Instance);
            if (updateMethod != null)
            {
                updateMethod.Invoke(carColorController,
                    new object[] { car.KeyValueObject["_colorScheme"] });
            }
        }

        foreach (var renderer in car.GetComponentsInChildren<Renderer>())
        {
            renderer.enabled = false;
            renderer.enabled = true;
        }

        // When partsBuilder is null, the parts panel is not rebuilt.
        partsBuilder?.Rebuild();
    }

    public void RestoreFromPreset()
    {
        StartCoroutine(RestoreColorsFromPresetCoroutine());
    }

    /// <summary>
    /// Waits the same delay, then reads each part's stored colour and skips any part with no value
    /// or a string that does not parse, handling one part per frame.
    /// </summary>
    private IEnumerator RestoreColorsFromPresetCoroutine()
    {
        yield return new WaitForSeconds(COLOR_UPDATE_DELAY);

        var colorizers = car.GetComponentsInChildren<CustomColorizer>();
        foreach (var colorizer in colorizers)
        {
            // The preset loader stores each part's colour under the part's own name, and sets its
            // link flag on the part itself.
            string colorKey = colorizer.colorizerName;

            var colorValue = car.KeyValueObject.Get(colorKey);
            if (!colorValue.IsNull)
            {
                if (ColorUtility.TryParseHtmlString(colorValue.StringValue, out Color color))
                {
                    colorizer.ApplyColor(color);
                    colorizer.SetColor(car, colorValue.StringValue);
                }
            }

            yield return null;
        }

        yield return null;
        // Runs one frame after the last part, so the window is rebuilt after every restored colour
        // has been applied.
        RebuildEntireCustomizeWindow();
    }
}
