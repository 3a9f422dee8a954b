/*
 * Base component for locomotive-specific customization: subclasses supply a name, decide per car
 * whether they apply, and build their own parts UI from the protected helpers. Initialize stores
 * the car whose KeyValueObject every Add*Option helper reads and writes. It must run before those
 * helpers, or they dereference a null car. Each helper binds one control to one key on that
 * object. Dropdown and toggle changes rebuild the panel after storing, and slider changes only
 * store. The nested option classes carry the label, key, default, tooltip and, where needed, value
 * lists or range for each control.
 */
using System;
using System.Collections.Generic;
using KeyValue.Runtime;
using Model;
using UI.Builder;
using UnityEngine;
using static UnityEngine.RectTransform;

public abstract partial class AbstractLocomotiveCustomization : MonoBehaviour, ILocomotiveCustomization
{
    public abstract string LocomotiveName { get; }
    /// <summary>
    /// Set only by Initialize; shared by all helper callbacks, including ones that fire long after
    /// the panel is built.
    /// </summary>
    protected Car targetCar;

    public abstract bool CanCustomize(Car car);
    public abstract void BuildCustomPartsUI(UIPanelBuilder builder, Car car);

    public virtual void Initialize(Car car)
    {
        this.targetCar = car;
    }

    public virtual void ValidateCustomizations(Car car)
    {
        // Default implementation does nothing
    }

    #region UI Helper Methods

    protected void AddSection(UIPanelBuilder builder, string title, float spacerHeight = 15f)
    {
        builder.Spacer(spacerHeight);
        builder.AddSection(title);
    }

    protected void AddDropdownOption<T>(UIPanelBuilder builder, DropdownOption<T> option)
    {
        var currentValue = targetCar.KeyValueObject.Get(option.Key);
        var currentTypedValue = currentValue.GetValue(option.DefaultValue);
        // IndexOf uses default equality. With Values [1, 2, 3] and a stored 5 the result is -1, so
        // the default's index is used instead; if the default is also missing, -1 is passed on.
        var currentIndex = option.Values.IndexOf(currentTypedValue);

        if (currentIndex == -1)
            currentIndex = option.Values.IndexOf(option.DefaultValue);

        var dropdown = builder.AddDropdown(option.Options, currentIndex, index =>
        {
            // The dropdown index maps straight into Values, so Options and Values must have the
            // same length and order.
            var value = ConvertToKeyValue(option.Values[index]);
            targetCar.KeyValueObject.Set(option.Key, value);
            // Rebuilding redraws the whole panel so fields that depend on this key show the new
            // value.
            builder.Rebuild();
        });

        builder.AddField(option.Label, dropdown.Tooltip(option.Label, option.Tooltip));
    }

    protected void AddToggleOption(UIPanelBuilder builder, ToggleOption option)
    {
        var toggle = builder.AddToggle(
            () => targetCar.KeyValueObject.GetBool(option.Key, option.DefaultValue),
            value =>
            {
                targetCar.KeyValueObject.SetBool(option.Key, value);
                builder.Rebuild();
            }
        );

        builder.AddField(option.Label, toggle.Tooltip(option.Label, option.Tooltip));
    }

    protected void AddSliderOption(UIPanelBuilder builder, SliderOption option)
    {
        // The label reformats the stored float to two decimals, e.g. 0.5 shows as "0.50"; the
        // setter stores without rebuilding the panel.
        var slider = builder.AddSlider(
            () => targetCar.KeyValueObject.GetFloat(option.Key, option.DefaultValue),
            () => targetCar.KeyValueObject.GetFloat(option.Key, option.DefaultValue).ToString("F2"),
            value => targetCar.KeyValueObject.SetFloat(option.Key, value),
            option.MinValue,
            option.MaxValue
        );

        builder.AddField(option.Label, slider.Tooltip(option.Label, option.Tooltip));
    }

    protected void AddSpacer(UIPanelBuilder builder, float height = 10f)
    {
        builder.Spacer(height);
    }
    #endregion
    #region Helper Classes

    protected class DropdownOption<T>
    {
        public string Label { get; set; }
        public string Key { get; set; }
        public List<string> Options { get; set; }
        public List<T> Values { get; set; }
        public T DefaultValue { get; set; }
        public string Tooltip { get; set; }
    }

    protected class ToggleOption
    {
        public string Label { get; set; }
        public string Key { get; set; }
        public bool DefaultValue { get; set; }
        public string Tooltip { get; set; }
    }

    protected class SliderOption
    {
        public string Label { get; set; }
        public string Key { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public float DefaultValue { get; set; }
        public string Tooltip { get; set; }
    }

    #endregion
}
