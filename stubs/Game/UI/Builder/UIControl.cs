// Stand-in for the game's UI: UIControl, the record of one control a UIPanelBuilder was asked to
// build. The game's builder makes Unity UI objects; this stand-in draws nothing and keeps each
// control as a UIControl, with its label, its current value and the callback the mod gave it, so a
// test or the example can find a control by its label and use it the way a player would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UI.Builder
{
    /// <summary>What kind of control a <see cref="UIControl"/> records.</summary>
    public enum UIControlKind
    {
        Title,
        Section,
        Field,
        Label,
        Button,
        Toggle,
        Dropdown,
        Slider,
        InputField,
        ColorPicker,
        Spacer,
        HStack,
        ScrollView,
        TabbedPanels,
        ListDetail
    }

    /// <summary>
    /// One recorded control.
    /// <para>Reading: <see cref="Kind"/>, <see cref="Label"/> (title, button text, label text, field
    /// label), <see cref="Text"/> and <see cref="Value"/> (read live from the mod's getters where it
    /// gave some), <see cref="Options"/>, <see cref="Children"/>.</para>
    /// <para>Using: <see cref="Click"/> (buttons), <see cref="SetToggle"/>, <see cref="SelectIndex"/>
    /// (dropdowns), <see cref="SetSlider"/>, <see cref="SetText"/> (input fields and colour pickers),
    /// <see cref="Select"/> (tabs and list items, by identifier or title). Each calls the mod's
    /// callback as the real control would; using a control of another kind throws.</para>
    /// <para>Finding: <see cref="Find(string)"/> searches this control's children. A control inside a
    /// field (<c>AddField(label, control)</c>, also through an HStack) is found by the field's label;
    /// other controls by their own label, or else by their tooltip title.</para>
    /// </summary>
    public class UIControl
    {
        private static readonly IReadOnlyList<UIControl> NoChildren = Array.Empty<UIControl>();

        internal Func<object> ValueGetter;
        internal Func<string> TextGetter;
        internal Func<IReadOnlyList<string>> OptionsGetter;
        internal Action ClickAction;
        internal Action<bool> ToggleAction;
        internal Action<int> IndexAction;
        internal Action<float> SliderAction;
        internal Action<string> TextAction;
        internal Action<string> SelectAction;
        internal UIControl Wrapped;

        internal UIControl(UIControlKind kind, string label)
        {
            Kind = kind;
            Label = label;
        }

        public UIControlKind Kind { get; }

        /// <summary>The control's own label: title, section title, field label, button text or fixed
        /// label text; null for toggles, dropdowns, sliders and the like.</summary>
        public string Label { get; }

        /// <summary>Current text: a label's text (live for dynamic labels), a title's subtitle, a
        /// slider's value text, an input field's or colour picker's value, a dropdown's selected
        /// option, the selected tab's or list item's title.</summary>
        public string Text => TextGetter?.Invoke();

        /// <summary>Current value: bool for toggles, int index for dropdowns, float for sliders and
        /// spacers, string for input fields, colour pickers, tabs and lists (the selected identifier).</summary>
        public object Value => ValueGetter?.Invoke();

        /// <summary>Dropdown options, tab titles or list item titles.</summary>
        public IReadOnlyList<string> Options => OptionsGetter?.Invoke() ?? Array.Empty<string>();

        public float Min { get; internal set; }

        public float Max { get; internal set; }

        public bool WholeNumbers { get; internal set; }

        /// <summary>False for a toggle built as not interactable; using it then throws.</summary>
        public bool Interactable { get; internal set; } = true;

        public string Placeholder { get; internal set; }

        public int CharacterLimit { get; internal set; }

        public string TooltipTitle { get; private set; }

        public string TooltipText { get; private set; }

        public float? FlexibleWidthWeight { get; private set; }

        /// <summary>The builder of a section, stack, scroll view, tab content or list detail.</summary>
        public UIPanelBuilder Builder { get; internal set; }

        /// <summary>A field's wrapped control, or the controls of <see cref="Builder"/>.</summary>
        public IReadOnlyList<UIControl> Children =>
            Wrapped != null ? new[] { Wrapped } : (Builder != null ? Builder.Controls : NoChildren);

        public UIControl Tooltip(string title, string text)
        {
            TooltipTitle = title;
            TooltipText = text;
            return this;
        }

        public UIControl FlexibleWidth(float weight)
        {
            FlexibleWidthWeight = weight;
            return this;
        }

        /// <summary>Clicks a button.</summary>
        public void Click() => Use(ClickAction, "clicked")();

        /// <summary>Switches a toggle to <paramref name="value"/>.</summary>
        public void SetToggle(bool value) => Use(ToggleAction, "toggled")(value);

        /// <summary>Picks a dropdown's option by index.</summary>
        public void SelectIndex(int index) => Use(IndexAction, "picked from")(index);

        /// <summary>Moves a slider to <paramref name="value"/>.</summary>
        public void SetSlider(float value) => Use(SliderAction, "slid")(value);

        /// <summary>Submits text to an input field, or picks a colour (hex string) in a colour picker.</summary>
        public void SetText(string text) => Use(TextAction, "given text")(text);

        /// <summary>Selects a tab by id or title, or a list item by identifier or title.</summary>
        public void Select(string identifierOrTitle) => Use(SelectAction, "selected from")(identifierOrTitle);

        public UIControl Find(string label) => Find(Children, label);

        public UIControl Find(string label, UIControlKind kind) => Find(Children, label, kind);

        public List<UIControl> FindAll(string label) => FindAll(Children, label);

        public override string ToString() => $"{Kind} '{Label}'" + (Text != null ? $" = {Text}" : "");

        private T Use<T>(T action, string use) where T : Delegate
        {
            if (action == null)
            {
                throw new InvalidOperationException($"{this} cannot be {use}");
            }
            if (!Interactable)
            {
                throw new InvalidOperationException($"{this} is not interactable");
            }
            return action;
        }

        /// <summary>Every control under <paramref name="controls"/>, depth first, with the label it is
        /// found by: a field's label for what the field holds, else its own label, else its tooltip
        /// title.</summary>
        internal static IEnumerable<(UIControl control, string label)> Walk(IEnumerable<UIControl> controls, string fieldLabel)
        {
            foreach (var control in controls.ToList())
            {
                bool isField = control.Kind == UIControlKind.Field;
                string label = isField ? control.Label : fieldLabel ?? control.Label ?? control.TooltipTitle;
                yield return (control, label);
                foreach (var inner in Walk(control.Children, isField ? control.Label : fieldLabel))
                {
                    yield return inner;
                }
            }
        }

        internal static UIControl Find(IEnumerable<UIControl> controls, string label) =>
            Walk(controls, null).FirstOrDefault(c => c.label == label && c.control.Kind != UIControlKind.Field).control;

        internal static UIControl Find(IEnumerable<UIControl> controls, string label, UIControlKind kind) =>
            Walk(controls, null).FirstOrDefault(c => c.label == label && c.control.Kind == kind).control;

        internal static List<UIControl> FindAll(IEnumerable<UIControl> controls, string label) =>
            Walk(controls, null).Where(c => c.label == label && c.control.Kind != UIControlKind.Field).Select(c => c.control).ToList();
    }
}
