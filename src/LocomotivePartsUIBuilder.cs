/*
 * Builds car-inspector controls from data set on the component: a list of sections, each holding
 * dropdown, toggle or slider elements bound to a key. CanCustomize accepts a car only when
 * locomotiveScriptTypeName resolves to a type that one of the car's child components has.
 * BuildCustomPartsUI calls Initialize, then walks the sections in order, adding the title, the
 * description, each visible element and a trailing spacer through the base-class helpers. An
 * element with a dependentKey is shown only when that key's bool on the car equals dependentValue.
 */
using System.Collections.Generic;
using UnityEngine;
using UI.Builder;
using Model;
using KeyValue.Runtime;

/// <summary>
/// Adds a configurable UI for locomotive physics parts in the car inspector
/// </summary>
public class LocomotivePartsUIBuilder : AbstractLocomotiveCustomization
{
    /// <summary>
    /// Settings for one control. Which fields are read depends on type: Dropdown uses the option
    /// lists and defaultDropdownValue, Toggle uses defaultToggleValue, and Slider uses minValue,
    /// maxValue and defaultSliderValue.
    /// </summary>
    [System.Serializable]
    public class UIElement
    {
        public string label;
        public string keyName;
        public ElementType type;
        [TextArea(1, 2)]
        public string tooltip;

        [SerializeField]
        public List<string> dropdownOptions = new List<string>();
        [SerializeField]
        public List<int> dropdownValues = new List<int>();
        public int defaultDropdownValue = 0;
        public bool defaultToggleValue = false;
        public float minValue = 0f;
        public float maxValue = 1f;
        public float defaultSliderValue = 0f;
        /// <summary>
        /// When this is non-empty, the element is built only if the car's bool at this key equals
        /// dependentValue. A missing key reads as false, so with the default dependentValue of
        /// false the element still appears.
        /// </summary>
        public string dependentKey;
        public bool dependentValue = false;

        public enum ElementType
        {
            Dropdown,
            Toggle,
            Slider
        }
    }

    [System.Serializable]
    public class UISection
    {
        public string sectionTitle;
        [TextArea(2, 3)]
        public string sectionDescription;
        [SerializeField]
        public List<UIElement> elements = new List<UIElement>();
    }

    /// <summary>
    /// Type name that CanCustomize resolves; if it is empty, no car is customised.
    /// </summary>
    public string locomotiveScriptTypeName;

    /// <summary>
    /// Name of the locomotive model this customization is for
    /// </summary>
    public override string LocomotiveName => locomotiveTypeName;

    /// <summary>
    /// This is what LocomotiveName reports.
    /// </summary>
    public string locomotiveTypeName = "Default";

    public List<UISection> uiSections = new List<UISection>();

    /// <summary>
    /// Determines if this customization can be applied to the given car
    /// </summary>
    public override bool CanCustomize(Car car)
    {
        if (string.IsNullOrEmpty(locomotiveScriptTypeName))
            return false;

        // The type name must resolve through Type.GetType from this assembly's context, or be
        // assembly-qualified; if it doesn't resolve, the car cannot be customised.
        var scriptType = System.Type.GetType(locomotiveScriptTypeName);
        return scriptType != null && car.GetComponentInChildren(scriptType) != null;
    }

    /// <summary>
    /// Builds the custom UI for a locomotive
    /// </summary>
    public override void BuildCustomPartsUI(UIPanelBuilder builder, Car car)
    {
        // Called before the loop, because the dependency check below reads targetCar.
        Initialize(car);

        foreach (var section in uiSections)
        {
            if (!string.IsNullOrEmpty(section.sectionTitle))
            {
                // A section with an empty title gets no header, but its description, elements and
                // closing spacer are still added.
                AddSection(builder, section.sectionTitle, 15f);
            }

            if (!string.IsNullOrEmpty(section.sectionDescription))
            {
                builder.AddLabel(section.sectionDescription);
                AddSpacer(builder, 5f);
            }

            foreach (var element in section.elements)
            {
                if (!string.IsNullOrEmpty(element.dependentKey))
                {
                    // Checked once per build, so visibility reflects the dependent key's value at
                    // the moment the panel is built.
                    bool dependentValue = targetCar.KeyValueObject.GetBool(element.dependentKey, false);
                    if (dependentValue != element.dependentValue)
                        continue;
                }

                // An element type outside these three cases adds nothing.
                switch (element.type)
                {
                    case UIElement.ElementType.Dropdown:
                        AddDropdownOption(builder, new DropdownOption<int>
                        {
                            Label = element.label,
                            Key = element.keyName,
                            Options = element.dropdownOptions,
                            Values = element.dropdownValues,
                            DefaultValue = element.defaultDropdownValue,
                            Tooltip = element.tooltip
                        });
                        break;

                    case UIElement.ElementType.Toggle:
                        AddToggleOption(builder, new ToggleOption
                        {
                            Label = element.label,
                            Key = element.keyName,
                            DefaultValue = element.defaultToggleValue,
                            Tooltip = element.tooltip
                        });
                        break;

                    case UIElement.ElementType.Slider:
                        AddSliderOption(builder, new SliderOption
                        {
                            Label = element.label,
                            Key = element.keyName,
                            MinValue = element.minValue,
                            MaxValue = element.maxValue,
                            DefaultValue = element.defaultSliderValue,
                            Tooltip = element.tooltip
                        });
                        break;
                }
            }

            // Every section gets this 10f gap, even one with no title and no visible elements.
            AddSpacer(builder, 10f);
        }
    }
}
