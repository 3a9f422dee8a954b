/*
 * Adds a parts shop to the car customization window's lettering tab for cars that carry a
 * CustomizableGP38Base. A Harmony postfix runs after the original tab is built and appends part
 * toggles, option dropdowns, position sliders, per-part color pickers, color sync buttons,
 * copy-to-coupled buttons and a preset area. Each control reads and writes the car's
 * KeyValueObject or its CustomColorizer components directly, and a change that alters the car's
 * colorizers makes ColorSyncManager rebuild the whole window. GP38UIUpdateHandler offers a delayed
 * rebuild that calls BuildLetteringTab again through reflection, which runs the postfix again. The
 * copy helpers push the source car's part keys or colorizer colors onto each player-owned coupled
 * car that has the same base component, and the paint copy is spread over several frames.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GP38Scripts;
using HarmonyLib;
using Model;
using RollingStock;
using UI.Builder;
using UI.CarCustomizeWindow;
using UI.Common;
using UnityEngine;
using Value = KeyValue.Runtime.Value;

/// <summary>
/// Runs after CarCustomizeWindow's private BuildLetteringTab, so the custom section is added below
/// whatever the game already put into the builder.
/// </summary>
[HarmonyPatch(typeof(CarCustomizeWindow), "BuildLetteringTab")]
    public static class CarCustomizeWindow_BuildLetteringTab_Patch
    {
        /// <summary>
        /// Index into the preset list of the model chosen in the presets area. It is static, so it
        /// survives each rebuild of the panel and is shared by every car whose window is opened; it
        /// falls back to 0 when it is past the end of the current list.
        /// </summary>
        static int selectedPresetIndex = 0;
        /// <summary>
        /// Index into the model list built in the presets area, where position 0 is always the
        /// car's own model. It is static like the preset index and resets to 0 when it is out of
        /// range.
        /// </summary>
        static int selectedLocomotiveModelIndex = 0;

        /// <summary>
        /// Works with the same builder BuildLetteringTab received, so everything added here lands
        /// in the same tab.
        /// </summary>
        static void Postfix(CarCustomizeWindow __instance, UIPanelBuilder builder)
        {
            // _car is a private field, so it is read by reflection. A non-Car value ends the
            // postfix and leaves the original tab untouched, and the extra == null check goes
            // through Unity's overloaded equality, which also rejects a destroyed car object.
            if (HarmonyLib.AccessTools.Field(typeof(CarCustomizeWindow), "_car").GetValue(__instance) is not Car car || car == null) return;

            CustomizableGP38Base customizableGP38Base = car.GetComponentInChildren<CustomizableGP38Base>();
            
            // Cars without a CustomizableGP38Base anywhere in their hierarchy get no parts shop.
            if (customizableGP38Base == null) return; 

            // One update handler per car GameObject is reused across openings of the window.
            // Initialize runs on every build, so the handler always holds the builder of the most
            // recent panel.
            GP38UIUpdateHandler updateHandler = car.gameObject.GetComponent<GP38UIUpdateHandler>();
            if (updateHandler == null)
            {
                updateHandler = car.gameObject.AddComponent<GP38UIUpdateHandler>();
            }
            updateHandler.Initialize(car, builder);
            
            // Maps each colorizer name to the first component found with that name, so a part
            // split over several components gets a single row. The color handler later reaches
            // every component that shares the name.
            Dictionary<string, CustomColorizer> uniqueColorizers = new Dictionary<string, CustomColorizer>();

            Dictionary<CustomColorizer, bool> syncedColorizers = new Dictionary<CustomColorizer, bool>();
            CustomColorizer[] allColorizers = car.GetComponentsInChildren<CustomColorizer>();

            foreach (CustomColorizer colorizer in allColorizers)
            {
                if (!uniqueColorizers.ContainsKey(colorizer.colorizerName))
                {
                    uniqueColorizers.Add(colorizer.colorizerName, colorizer);
                }
            }
            
            builder.AddSection("", partsBuilder =>
            {
                partsBuilder.Spacer(10);
                partsBuilder.AddSection("BEEMANS CUSTOM PARTS SHOP");
                partsBuilder.Spacer(5);                
                partsBuilder.AddLabel("Use these options below to customize this locomotive.");
                partsBuilder.Spacer(5);
                partsBuilder.AddLabel("Please note that you may have to close this menu and reopen it for colorizers to appear for different parts");
                partsBuilder.Spacer(5);
                partsBuilder.AddLabel("Hover over buttons, dropdowns and toggles to see tooltips about each part");
                partsBuilder.Spacer(20);

                // Merges three handler kinds into one list, each tagged with a control type.
                // Integer handlers always appear as dropdowns, while object and position handlers
                // appear only when showInUI is set. The list is sorted by displayOrder, and equal
                // orders are broken alphabetically by GameObject name.
                var allGP38Handlers =
                car.GetComponentsInChildren<KeyValueIntObjectHandler>()
                .Select(h => new { Order = h.displayOrder, Section = h.sectionHeader, Handler = (MonoBehaviour)h, Type = "dropdown" })
                .Concat(car.GetComponentsInChildren<KeyValueObjectHandler>()
                .Where(h => h.showInUI)
                .Select(h => new { Order = h.displayOrder, Section = h.sectionHeader, Handler = (MonoBehaviour)h, Type = "toggle" }))
                .Concat(car.GetComponentsInChildren<KeyValuePositionHandler>()
                .Where(h => h.showInUI)
                .Select(h => new { Order = h.displayOrder, Section = h.sectionHeader, Handler = (MonoBehaviour)h, Type = "position" }))
                .OrderBy(h => h.Order)
                .ThenBy(h => h.Handler.name)
                .ToList();

                // Holds the last header written. A header is added only when an entry's section is
                // non-empty and differs from this one, so entries with an empty section stay under
                // the previous header, and a section that comes back after another section gets a
                // second header.
                string currentSection = null;
                // The sync manager is added once per car, and Initialize runs only on that first
                // add. Later rebuilds reuse the existing manager together with the builder it was
                // first given.
                var colorSyncManager = car.gameObject.GetComponent<ColorSyncManager>();
                if (colorSyncManager == null)
                {
                    colorSyncManager = car.gameObject.AddComponent<ColorSyncManager>();
                    colorSyncManager.Initialize(car, partsBuilder);
                }

                foreach (var handlerInfo in allGP38Handlers)
                {
                    if (!string.IsNullOrEmpty(handlerInfo.Section) && handlerInfo.Section != currentSection)
                    {
                        partsBuilder.Spacer(15);
                        partsBuilder.AddSection(handlerInfo.Section);                    
                        partsBuilder.Spacer(10);
                        currentSection = handlerInfo.Section;
                    }

                    if (handlerInfo.Type == "toggle")
                    {
                        var toggleHandler = handlerInfo.Handler as KeyValueObjectHandler;
                        // Falls back to the raw key name when no title is set, and that name is
                        // used for both the field label and the tooltip heading.
                        var displayName = !string.IsNullOrEmpty(toggleHandler.toggleTitle) ? toggleHandler.toggleTitle : toggleHandler.keyValue;
                        
                        partsBuilder.AddField(displayName,
                            partsBuilder.AddToggle(
                                () => car.KeyValueObject.GetBool(toggleHandler.keyValue),
                                value =>
                                {
                                    // After writing the key, asks the manager whether the car's
                                    // colorizers changed. Only then is the entire window rebuilt,
                                    // so the Paintable Parts rows are regenerated to match.
                                    car.KeyValueObject.SetBool(toggleHandler.keyValue, value);
                                    if (colorSyncManager.HasColorizersChanged())
                                    {
                                        ColorSyncManager.RebuildEntireCustomizeWindow();
                                    }
                                }
                            ).Tooltip(displayName,
                            !string.IsNullOrEmpty(toggleHandler.tooltipText) ? toggleHandler.tooltipText : $"Toggle {displayName}")
                        );
                    }
                    else if (handlerInfo.Type == "dropdown")
                    {
                        var intHandler = handlerInfo.Handler as KeyValueIntObjectHandler;
                        var dropDownOptions = new List<string>();
                        var values = new List<int>();
                        
                        // optionNames is read as 20 fixed slots, so it must hold at least 20
                        // entries. Empty slots are skipped, and values keeps the slot number
                        // behind each visible option; for example, names "None", "", "Tall"
                        // followed by empty slots give the options None and Tall with the values 0
                        // and 2.
                        for (int i = 0; i < 20; i++)
                        {
                            if (!string.IsNullOrEmpty(intHandler.optionNames[i]))
                            {
                                dropDownOptions.Add(intHandler.optionNames[i]);
                                values.Add(i);
                            }
                        }

                        // A handler with no named options gets no row at all.
                        if (dropDownOptions.Count > 0)
                        {
                            var displayName = !string.IsNullOrEmpty(intHandler.dropdownTitle) ? intHandler.dropdownTitle : intHandler.keyValue;
                            
                            // The stored int is turned back into a dropdown position through
                            // values. In the example above, a stored 2 selects index 1, and a
                            // stored value with no named slot gives IndexOf's -1.
                            partsBuilder.AddField(displayName,
                                partsBuilder.AddDropdown(
                                    dropDownOptions,
                                    values.IndexOf(car.KeyValueObject.GetInt(intHandler.keyValue)),
                                    (index) => 
                                    {
                                        // Stores the slot number, not the dropdown index, so
                                        // skipped empty slots don't shift the saved values.
                                        car.KeyValueObject.Set(intHandler.keyValue, values[index]);
                                        if (colorSyncManager.HasColorizersChanged())
                                        {
                                            ColorSyncManager.RebuildEntireCustomizeWindow();
                                        }
                                    }
                                ).Tooltip(displayName,
                                !string.IsNullOrEmpty(intHandler.tooltipText) ? intHandler.tooltipText : $"Select an option for {displayName}")
                            );
                        }
                    }
                    else if (handlerInfo.Type == "position")
                    {
                        var positionHandler = handlerInfo.Handler as KeyValuePositionHandler;

                        // Each axis gets a slider only when its key is set, so a handler can
                        // expose any subset of X, Y and Z, and all three share decimalPlaces and
                        // tooltipText. The text uses the standard F format; with decimalPlaces 2,
                        // a value of 0.5 shows as 0.50.
                        if (!string.IsNullOrEmpty(positionHandler.keyXValue))
                        {
                            partsBuilder.AddField(positionHandler.xSliderTitle,
                                partsBuilder.AddSlider(
                                    () => car.KeyValueObject.GetFloat(positionHandler.keyXValue),
                                    () => car.KeyValueObject.GetFloat(positionHandler.keyXValue).ToString($"F{positionHandler.decimalPlaces}"),
                                    xValue => car.KeyValueObject.SetFloat(positionHandler.keyXValue, xValue),
                                    positionHandler.xMinValue,
                                    positionHandler.xMaxValue
                                ).Tooltip(positionHandler.xSliderTitle,
                                !string.IsNullOrEmpty(positionHandler.tooltipText) ? positionHandler.tooltipText : positionHandler.xSliderTitle)
                            );
                        }

                        // Same pattern for the Y axis, with its own title and min/max range.
                        if (!string.IsNullOrEmpty(positionHandler.keyYValue))
                        {
                            partsBuilder.AddField(positionHandler.ySliderTitle,
                                partsBuilder.AddSlider(
                                    () => car.KeyValueObject.GetFloat(positionHandler.keyYValue),
                                    () => car.KeyValueObject.GetFloat(positionHandler.keyYValue).ToString($"F{positionHandler.decimalPlaces}"),
                                    yValue => car.KeyValueObject.SetFloat(positionHandler.keyYValue, yValue),
                                    positionHandler.yMinValue,
                                    positionHandler.yMaxValue
                                ).Tooltip(positionHandler.ySliderTitle,
                                !string.IsNullOrEmpty(positionHandler.tooltipText) ? positionHandler.tooltipText : positionHandler.ySliderTitle)
                            );
                        }

                        if (!string.IsNullOrEmpty(positionHandler.keyZValue))
                        {
                            partsBuilder.AddField(positionHandler.zSliderTitle,
                                partsBuilder.AddSlider(
                                    () => car.KeyValueObject.GetFloat(positionHandler.keyZValue),
                                    () => car.KeyValueObject.GetFloat(positionHandler.keyZValue).ToString($"F{positionHandler.decimalPlaces}"),
                                    zValue => car.KeyValueObject.SetFloat(positionHandler.keyZValue, zValue),
                                    positionHandler.zMinValue,
                                    positionHandler.zMaxValue
                                ).Tooltip(positionHandler.zSliderTitle,
                                !string.IsNullOrEmpty(positionHandler.tooltipText) ? positionHandler.tooltipText : positionHandler.zSliderTitle)
                            );
                        }
                    }

                    partsBuilder.Spacer(5);
                }
                partsBuilder.AddSection("Paintable Parts");
                partsBuilder.Spacer(5);
                // Groups parts by the first word of their colorizer name, sorted by that word, and
                // the rest of the name becomes the row label. For "Cab Roof" the group is Cab and
                // the label is Roof; a single-word name such as "Hood" serves as both group and
                // label.
                var groupedByPrefix = uniqueColorizers.Values
                    .GroupBy(c => c.colorizerName.Split(' ')[0])
                    .OrderBy(g => g.Key);

                foreach (var group in groupedByPrefix)
                {
                    partsBuilder.AddLabel(group.Key);

                    foreach (var colorizer in group)
                    {
                        // An empty stored color falls back to the base hex of the car's color
                        // scheme, so parts without their own color show the car color.
                        var currentColor = colorizer.GetCurrentColorString(car);
                        
                        if (string.IsNullOrEmpty(currentColor))
                        {
                            currentColor = RollingStock.CarColorScheme.From(car.KeyValueObject["_colorScheme"]).BaseHex;
                        }
                        
                        var nameParts = colorizer.colorizerName.Split(' ');
                        var displayName = nameParts.Length > 1 
                            ? string.Join(" ", nameParts.Skip(1)) 
                            : colorizer.colorizerName;

                        partsBuilder.HStack(hBuilder =>
                        {
                            string value;
                            // The color dropdown is given the hex without its leading #, so the #
                            // is stripped here and added back when a pick comes in.
                            if (currentColor.StartsWith("#"))
                            {
                                value = currentColor.Substring(1);
                            }
                            else
                            {
                                value = currentColor;
                            }
                            
                            hBuilder.AddField(displayName,
                                hBuilder.AddColorDropdown(value, (string selectedColor) =>
                                {
                                    // Paints every colorizer on the car with this name, not only
                                    // the row's representative, and a string that
                                    // TryParseHtmlString rejects changes nothing. Each painted
                                    // component has isLinkedToCarColor cleared, so a manual color
                                    // detaches it from base-color syncing.
                                    foreach (CustomColorizer comp in car.GetComponentsInChildren<CustomColorizer>())
                                    {
                                        if (comp.colorizerName == colorizer.colorizerName)
                                        {
                                            if (ColorUtility.TryParseHtmlString(selectedColor.StartsWith("#") ? selectedColor : $"#{selectedColor}", out var color))
                                            {
                                                comp.ApplyColor(color);
                                                comp.SetColor(car, selectedColor.StartsWith("#") ? selectedColor : $"#{selectedColor}");
                                                comp.isLinkedToCarColor = false;
                                            }
                                        }
                                    }
                                }).Tooltip(colorizer.colorizerName, $"Change color for {colorizer.colorizerName}")
                            );

                            hBuilder.Spacer(5);
                            
                            // The link toggle reads and writes only the representative colorizer,
                            // the first one found with this name, while a color pick clears the
                            // flag on every match.
                            hBuilder.AddToggle(
                                () => colorizer.isLinkedToCarColor,
                                value => { colorizer.isLinkedToCarColor = value; }
                            ).Tooltip("Sync with Base", "Automatically sync this part's color with the car's base color when 'Sync Selected' is clicked.");
                        });
                        partsBuilder.Spacer(5);
                    }                
                    partsBuilder.Spacer(10);                    
                }
                
                partsBuilder.Spacer(15);
                
                partsBuilder.AddLabel("Selected Locomotive Only");
                partsBuilder.Spacer(5);

                // These sync buttons hand the work to the car's ColorSyncManager and, unlike the
                // copy and preset buttons further down, do not rebuild the panel themselves.
                partsBuilder.AddButtonCompact($"Sync Selected Parts to Base Color", () =>
                {
                    colorSyncManager.SyncSelectedPartsToBaseColor();
                });
                partsBuilder.Spacer(10);

                partsBuilder.AddButtonCompact($"Sync All Parts to Base Color", () =>
                {
                    colorSyncManager.SyncAllPartsToBaseColor();
                });
                partsBuilder.Spacer(10);

                // A local captured by the button and the dropdown below. The dropdown overwrites
                // it on a valid pick, the button reads it at click time, and it starts as gray
                // again on each rebuild.
                Color selectedSyncColor = Color.gray;
                partsBuilder.AddButtonCompact($"Sync Selected Parts to This Color", () =>
                {
                    colorSyncManager.SyncSelectedPartsToColor(selectedSyncColor);
                });

                partsBuilder.AddField("Choose Color",
                    partsBuilder.AddColorDropdown($"#{ColorUtility.ToHtmlStringRGB(selectedSyncColor)}", (string color) =>
                    {
                        if (ColorUtility.TryParseHtmlString(color, out var parsedColor))
                        {
                            selectedSyncColor = parsedColor;
                        }
                    }).Tooltip("Choose Color", "Select a color to apply to all selected parts")
                );

                partsBuilder.Spacer(15);

                partsBuilder.AddLabel("Apply to All Coupled Locomotives");
                partsBuilder.Spacer(10);

                partsBuilder.AddButtonCompact("Parts",
                () => 
                {
                    // Copies the fixed list of part keys to the coupled cars, then rebuilds this
                    // section so the controls show the new values.
                    CopyPartsSchemeToConnected(car);
                    partsBuilder.Rebuild();
                });
                partsBuilder.Spacer(10);

                partsBuilder.AddButtonCompact("Paint Scheme",
                () => 
                {
                    // Paint copying runs as a coroutine hosted on the window itself. This rebuild
                    // is therefore issued right after the coroutine starts, while later frames are
                    // still copying colors.
                    CopyPaintSchemeToConnected(car, __instance);
                    partsBuilder.Rebuild();
                });
                partsBuilder.Spacer(10);

                partsBuilder.AddSection("Note: To Sync the Base Color, use Copy To Coupled");

                partsBuilder.Spacer(20);

                partsBuilder.AddSection("Presets");
                partsBuilder.Spacer(10);

                partsBuilder.AddField("Save New Preset",
                partsBuilder.AddInputField("", (presetName) =>
                {
                    // Blank or whitespace names are ignored. A saved preset shows up in the list
                    // after the rebuild fetches the presets again.
                    if (!string.IsNullOrWhiteSpace(presetName))
                    {
                        GP38PresetManager.SavePreset(car, presetName);
                        partsBuilder.Rebuild();
                    }
                }, "Enter preset name", 50)
                );
                partsBuilder.Spacer(10);

                var availableModels = GP38PresetManager.GetAvailableLocomotiveModels().ToList();
                var currentCarModel = car.DefinitionInfo.Definition.ModelIdentifier;

                // Moves the car's own model to the front of the list, inserting it if the manager
                // has no presets for it, so index 0 always means this car's model.
                if (!availableModels.Contains(currentCarModel))
                {
                    availableModels.Insert(0, currentCarModel);
                }
                else
                {
                    availableModels.Remove(currentCarModel);
                    availableModels.Insert(0, currentCarModel);
                }

                // The static index may come from another car or from a longer list; an index past
                // the end falls back to this car's model.
                if (selectedLocomotiveModelIndex >= availableModels.Count)
                {
                    selectedLocomotiveModelIndex = 0;
                }
                
                var selectedModel = availableModels.Count > 0 ? availableModels[selectedLocomotiveModelIndex] : currentCarModel;
                if (availableModels.Count > 0)
                {
                    partsBuilder.AddField("Load Presets From",
                        partsBuilder.AddDropdown(availableModels, selectedLocomotiveModelIndex, (index) =>
                        {
                            // Choosing a model resets the preset index, because an index from one
                            // model's list means nothing in another, and rebuilds to fetch that
                            // model's presets.
                            selectedLocomotiveModelIndex = index;
                            selectedPresetIndex = 0;
                            partsBuilder.Rebuild();
                        }).Tooltip("Load Presets From", "Select which locomotive model to load presets from. Default is current locomotive.")
                    );
                    partsBuilder.Spacer(10);
                }
                
                var presets = GP38PresetManager.GetAvailablePresetsForModel(selectedModel);
                if (presets.Length > 0)
                {
                    // Clamped for the same reason as the model index.
                    if (selectedPresetIndex >= presets.Length)
                    {
                        selectedPresetIndex = 0;
                    }

                    partsBuilder.AddField("Select Preset",
                    partsBuilder.AddDropdown(presets.ToList(), selectedPresetIndex, (index) =>
                    {
                        // Picking a preset only updates the static index, with no rebuild. The
                        // Fast-refresh labels below re-read the index continuously, so the shown
                        // name still follows the pick.
                        selectedPresetIndex = index;
                    }).Tooltip("Select Preset", "Choose a preset to load")
                    );
                    partsBuilder.Spacer(10);

                    var loadOptions = new List<string> { "Load Both", "Load Parts Only", "Load Colors Only" };
                    // Local state that goes back to Load Both on every rebuild: 0 loads parts and
                    // colors, 1 loads parts only, and 2 loads colors only.
                    int selectedLoadOption = 0;

                    partsBuilder.AddField("Load Options",
                    partsBuilder.AddDropdown(loadOptions, selectedLoadOption, (index) =>
                    {
                        selectedLoadOption = index;
                    }).Tooltip("Load Options", "Choose what to load")
                    );
                    partsBuilder.Spacer(5);

                    partsBuilder.HStack(hBuilder =>
                    {
                        hBuilder.AddButtonCompact("Apply Selection", () =>
                        {
                            // The index is read at click time and checked against the preset array
                            // captured when the panel was built.
                            if (presets.Length > selectedPresetIndex)
                            {
                                string selectedPreset = presets[selectedPresetIndex];
                                bool loadParts = selectedLoadOption == 0 || selectedLoadOption == 1;
                                bool loadColors = selectedLoadOption == 0 || selectedLoadOption == 2;
                                
                                GP38PresetManager.LoadPresetFromModel(car, selectedModel, selectedPreset, loadParts, loadColors);
                                partsBuilder.Rebuild();
                            }
                        });
                        hBuilder.Spacer(5);
                        
                        hBuilder.AddButtonCompact("Delete Selected", () =>
                        {
                            // Deletion is allowed only while the car's own model is selected, and
                            // it passes the car rather than the model name. Afterwards the index
                            // returns to 0.
                            if (selectedModel == currentCarModel && presets.Length > selectedPresetIndex)
                            {
                                string selectedPreset = presets[selectedPresetIndex]; 
                                GP38PresetManager.DeletePreset(car, selectedPreset); 
                                selectedPresetIndex = 0;
                                partsBuilder.Rebuild();
                            }
                        });
                    });
                    
                    if (presets.Length > selectedPresetIndex)
                    {
                        partsBuilder.Spacer(5);
                        if (selectedModel != currentCarModel)
                        {
                            partsBuilder.AddLabel(() => $"Selected: {presets[selectedPresetIndex]} (from {selectedModel})", UIPanelBuilder.Frequency.Fast);
                        }
                        else
                        {
                            partsBuilder.AddLabel(() => $"Selected: {presets[selectedPresetIndex]}", UIPanelBuilder.Frequency.Fast);
                        }
                    }
                    
                    if (selectedModel != currentCarModel)
                    {
                        partsBuilder.Spacer(5);
                        partsBuilder.AddLabel("Note: Can only delete presets from current locomotive model");
                    }
                }
                else
                {
                    if (selectedModel == currentCarModel)
                    {
                        partsBuilder.AddLabel("No saved presets found");
                    }
                    else
                    {
                        partsBuilder.AddLabel($"No presets found for {selectedModel}");
                    }
                }
            });
        }

    /// <summary>
    /// Delays full rebuilds of the lettering tab for one car. Each QueueUIUpdate call cancels any
    /// pending run and starts a fresh 0.1-second wait, so a burst of calls yields a single rebuild
    /// after the last call.
    /// </summary>
    public class GP38UIUpdateHandler : MonoBehaviour
    {
        private Car car;
        private UIPanelBuilder builder;
        private Coroutine updateCoroutine;
        /// <summary>
        /// Seconds to wait after the most recent QueueUIUpdate call before rebuilding.
        /// </summary>
        private const float UPDATE_DELAY = 0.1f;

        public void Initialize(Car car, UIPanelBuilder builder)
        {
            this.car = car;
            this.builder = builder;
        }

        public void QueueUIUpdate()
        {
            if (updateCoroutine != null)
            {
                StopCoroutine(updateCoroutine);
            }
            updateCoroutine = StartCoroutine(DelayedUIUpdate());
        }

        private IEnumerator DelayedUIUpdate()
        {
            yield return new WaitForSeconds(UPDATE_DELAY);
            
            // Takes the first CarCustomizeWindow found in the scene; when none exists, the wait
            // ends without a rebuild.
            CarCustomizeWindow customizeWindow = UnityEngine.Object.FindObjectOfType<CarCustomizeWindow>();
            if (customizeWindow != null)
            {
                MethodInfo rebuildMethod = typeof(CarCustomizeWindow).GetMethod("BuildLetteringTab", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                
                if (rebuildMethod != null)
                {
                    // Reuses the container and assets of the builder given to Initialize. The
                    // container's children are destroyed first, so the new panel replaces the old
                    // content instead of stacking on it. Calling BuildLetteringTab through
                    // reflection still runs the Harmony postfix, so the custom section is rebuilt
                    // as well.
                    RectTransform container = builder.Container();
                    UIBuilderAssets assets = builder.Assets();
                    
                    RectTransformSetRect.DestroyChildren(container);
                    UIPanel.Create(container, assets, (newBuilder) => 
                    {
                        rebuildMethod.Invoke(customizeWindow, new object[] { newBuilder });
                    });
                }
            }
            
            // Cleared once the run finishes, so the next queue call has nothing to stop.
            updateCoroutine = null;
        }
    }

    /// <summary>
    /// Extension entry point for paint copying. The coroutine is hosted on the supplied behaviour,
    /// so Unity stops it if that behaviour's GameObject is deactivated or destroyed.
    /// </summary>
    public static void CopyPaintSchemeToConnected(this Car car, MonoBehaviour behaviour)
    {
        if (car == null)
        {
            UnityEngine.Debug.LogWarning("No car selected. Cannot copy paint scheme.");
            return;
        }

        behaviour.StartCoroutine(CopyPaintSchemeCoroutine(car));
    }

    /// <summary>
    /// For each player-owned coupled car with a CustomizableGP38Base, indexes the target's
    /// colorizers by name. Every target that shares a name with a source colorizer then gets that
    /// source's color, applied visually through ApplyColor and stored through SetColor, and a
    /// source hex that fails to parse is skipped. Yields one frame per source colorizer and one
    /// more per coupled car.
    /// </summary>
    private static IEnumerator CopyPaintSchemeCoroutine(Car car)
    {
        var sourceColorizers = car.GetComponentsInChildren<CustomColorizer>().ToList();
        
        CarColorScheme carColorScheme = CarColorScheme.From(car.KeyValueObject["_colorScheme"]);

        foreach (Car coupledCar in car.EnumerateCoupled(Car.LogicalEnd.A))
        {
            if (coupledCar.IsOwnedByPlayer && coupledCar.GetComponentInChildren<CustomizableGP38Base>() != null)
            {
                // Keeps a list per name because one name can cover several components on the
                // target car.
                var targetColorizers = new Dictionary<string, List<CustomColorizer>>();
                var allColorizersInCoupledCar = coupledCar.GetComponentsInChildren<CustomColorizer>();

                foreach (var colorizer in allColorizersInCoupledCar)
                {
                    if (!targetColorizers.ContainsKey(colorizer.colorizerName))
                    {
                        targetColorizers[colorizer.colorizerName] = new List<CustomColorizer>();
                    }
                    targetColorizers[colorizer.colorizerName].Add(colorizer);
                }

                foreach (var sourceColorizer in sourceColorizers)
                {
                    if (targetColorizers.TryGetValue(sourceColorizer.colorizerName, out var targetColorizerList))
                    {
                        string colorHex = CustomColorizerExtensions.GetCurrentColorString(sourceColorizer, car);

                        if (ColorUtility.TryParseHtmlString(colorHex, out Color color))
                        {                            
                            foreach (var targetColorizer in targetColorizerList)
                            {
                                targetColorizer.ApplyColor(color);
                                targetColorizer.SetColor(coupledCar, colorHex);
                            }
                        }
                    }
                    yield return null;
                }
            }
            yield return null;
        }
    }

    /// <summary>
    /// Copies each listed key's raw Value from the source car to every player-owned coupled car
    /// that carries a CustomizableGP38Base. Keys outside this list, including colors, stay as they
    /// are on the targets.
    /// </summary>
    private static void CopyPartsSchemeToConnected(Car car)
    {
        if (car == null)
        {
            UnityEngine.Debug.LogWarning("No car selected. Cannot copy parts scheme.");
            return;
        }    

        string[] keysToCopy = new string[] { "fendopts", "horntype", "hornrisekv", "bellkv", "plowfkv", "plowrkv", "dynbrkkv", "spakv", "airconkv", "ditch_lightf", "ditch_lightr", "strobecenter", "strobee", "strobec", "classlightkv", "stbcx", "stbcy", "stbcz", "stbz", "hornoffX", "hornoffY", "hornoffZ", "antselectkv", "sidesillstripekv", "speedokv", "revsraudio", "awwcon", "awweng", "blomtrkkv", "hotdev" };

        foreach (Car coupledCar in car.EnumerateCoupled(Car.LogicalEnd.A))
        {
            if (coupledCar.IsOwnedByPlayer && coupledCar.GetComponentInChildren<CustomizableGP38Base>() != null)
            {
                int i = 0;
                while (i < keysToCopy.Length)
                {
                    string key = keysToCopy[i];
                    var value = car.KeyValueObject.Get(key);
                                        
                    coupledCar.KeyValueObject.Set(key, value);
                    i++;
                }
            }
        }
    }
    }
