// Stand-in for the game's UI: UIPanelBuilder, what the game hands to code that fills a panel
// (windows, the car inspector, the customize window). The game's builder makes Unity UI objects;
// this one records each control it is asked for as a UIControl (see UIControl.cs), with the mod's
// callbacks, so a test can find a control by its label and use it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UI.Builder
{
    /// <summary>
    /// Records the controls it is asked to build, in order, in <see cref="Controls"/>. Sections,
    /// stacks, scroll views, tab contents and list details get a builder of their own
    /// (<see cref="UIControl.Builder"/>), built at once through the closure they were given.
    /// <para><see cref="Rebuild"/> clears this builder's controls and runs its closure again; a
    /// builder whose parent was rebuilt since, or whose panel was disposed, no longer shows anything
    /// and its Rebuild does nothing.</para>
    /// <para>Tabbed panels build the tab whose id is the state's value (the first tab when none
    /// matches); list-detail views build the detail of the item whose identifier is the state's value
    /// (default(T) when none). Both observe their state, so setting it (or <see cref="UIControl.Select"/>)
    /// rebuilds what they show.</para>
    /// <para>Every builder of a panel draws into the panel's container (<c>_container</c>); the stand-in
    /// makes no Unity objects per control.</para>
    /// </summary>
    public class UIPanelBuilder
    {
        private readonly RectTransform _container;
        private readonly UIBuilderAssets _assets;
        private readonly UIPanel _panel;
        private readonly Action<UIPanelBuilder> _closure;
        private readonly List<UIControl> _controls = new List<UIControl>();
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private bool _building;
        private bool _rebuildPending;
        private bool _detached;

        internal UIPanelBuilder(RectTransform container, UIBuilderAssets assets, UIPanel panel, Action<UIPanelBuilder> closure)
        {
            _container = container;
            _assets = assets;
            _panel = panel;
            _closure = closure;
        }

        /// <summary>How often a dynamic label's text is read again.</summary>
        public enum Frequency
        {
            Fast
        }

        /// <summary>One entry of a list-detail view: the identifier the selection state holds, the value
        /// handed to the detail closure, the list section it is shown under and its title.</summary>
        public class ListItem<T>
        {
            public ListItem(string identifier, T value, string section, string title)
            {
                Identifier = identifier;
                Value = value;
                Section = section;
                Title = title;
            }

            public string Identifier { get; }

            public T Value { get; }

            public string Section { get; }

            public string Title { get; }
        }

        /// <summary>The controls recorded by this builder, in the order they were built.</summary>
        public IReadOnlyList<UIControl> Controls => _controls;

        /// <summary>The first control found by <paramref name="label"/> (see <see cref="UIControl"/>),
        /// searching this builder and all nested ones depth first; null when none.</summary>
        public UIControl Find(string label) => UIControl.Find(_controls, label);

        /// <summary>The first control of <paramref name="kind"/> found by <paramref name="label"/>.</summary>
        public UIControl Find(string label, UIControlKind kind) => UIControl.Find(_controls, label, kind);

        /// <summary>Every control found by <paramref name="label"/>.</summary>
        public List<UIControl> FindAll(string label) => UIControl.FindAll(_controls, label);

        /// <summary>Every control of this builder and the nested ones, depth first.</summary>
        public List<UIControl> AllControls() => UIControl.Walk(_controls, null).Select(c => c.control).ToList();

        public void Rebuild()
        {
            if (_detached || (_panel != null && _panel.IsDisposed))
            {
                return;
            }
            if (_building)
            {
                // Asked while its closure runs: rebuilt once more when the closure is done.
                _rebuildPending = true;
                return;
            }
            do
            {
                _rebuildPending = false;
                Clear();
                Build();
            }
            while (_rebuildPending && !_detached);
        }

        internal void Build()
        {
            _building = true;
            try
            {
                _closure?.Invoke(this);
            }
            finally
            {
                _building = false;
            }
        }

        /// <summary>Drops this builder's controls and subscriptions; nested builders are detached.</summary>
        internal void Clear()
        {
            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }
            _subscriptions.Clear();
            foreach (var control in _controls)
            {
                DetachNested(control);
            }
            _controls.Clear();
        }

        internal void Detach()
        {
            Clear();
            _detached = true;
        }

        private static void DetachNested(UIControl control)
        {
            control.Builder?.Detach();
            if (control.Wrapped != null)
            {
                DetachNested(control.Wrapped);
            }
        }

        private UIControl Add(UIControl control)
        {
            _controls.Add(control);
            return control;
        }

        private UIPanelBuilder Nested(Action<UIPanelBuilder> closure) =>
            new UIPanelBuilder(_container, _assets, _panel, closure);

        private UIControl AddNested(UIControlKind kind, string label, Action<UIPanelBuilder> closure)
        {
            var builder = Nested(closure);
            var control = Add(new UIControl(kind, label) { Builder = builder });
            builder.Build();
            return control;
        }

        public UIControl AddTitle(string title, string subtitle)
        {
            return Add(new UIControl(UIControlKind.Title, title) { TextGetter = () => subtitle });
        }

        /// <summary>A section header with nothing under it.</summary>
        public UIControl AddSection(string title)
        {
            return Add(new UIControl(UIControlKind.Section, title));
        }

        /// <summary>A section whose content <paramref name="closure"/> builds; <paramref name="spacing"/>
        /// is the gap between its rows, which the stand-in does not lay out.</summary>
        public UIControl AddSection(string title, Action<UIPanelBuilder> closure, float spacing = 0f)
        {
            return AddNested(UIControlKind.Section, title, closure);
        }

        public UIControl AddLabel(string text)
        {
            return Add(new UIControl(UIControlKind.Label, text) { TextGetter = () => text });
        }

        /// <summary>A label whose text is read from <paramref name="text"/> each time it is shown.</summary>
        public UIControl AddLabel(Func<string> text, Frequency frequency)
        {
            return Add(new UIControl(UIControlKind.Label, null) { TextGetter = text });
        }

        /// <summary>A labelled row holding <paramref name="control"/>. The control, built by this builder
        /// just before, moves into the field, which takes its place.</summary>
        public UIControl AddField(string label, UIControl control)
        {
            var field = new UIControl(UIControlKind.Field, label) { Wrapped = control };
            field.TextGetter = () => control?.Text;
            field.ValueGetter = () => control?.Value;
            int index = _controls.IndexOf(control);
            if (index >= 0)
            {
                _controls[index] = field;
            }
            else
            {
                _controls.Add(field);
            }
            return field;
        }

        public UIControl AddField(string label, string value)
        {
            return AddField(label, AddLabel(value));
        }

        public UIControl AddField(string label, Func<string> value)
        {
            return AddField(label, Add(new UIControl(UIControlKind.Label, null) { TextGetter = value }));
        }

        public UIControl AddButton(string text, Action action)
        {
            return Add(new UIControl(UIControlKind.Button, text) { ClickAction = action });
        }

        public UIControl AddButtonCompact(string text, Action action)
        {
            return AddButton(text, action);
        }

        /// <summary>A toggle showing <paramref name="isOn"/>; switching it calls <paramref name="onChange"/>.</summary>
        public UIControl AddToggle(Func<bool> isOn, Action<bool> onChange, bool interactable = true)
        {
            return Add(new UIControl(UIControlKind.Toggle, null)
            {
                Interactable = interactable,
                ValueGetter = () => isOn(),
                ToggleAction = value => onChange?.Invoke(value)
            });
        }

        /// <summary>A dropdown showing <paramref name="options"/>[<paramref name="selectedIndex"/>] (none
        /// when the index is out of range); picking an option calls <paramref name="onSelect"/> with its index.</summary>
        public UIControl AddDropdown(List<string> options, int selectedIndex, Action<int> onSelect)
        {
            var shown = options?.ToList() ?? new List<string>();
            int current = selectedIndex;
            return Add(new UIControl(UIControlKind.Dropdown, null)
            {
                OptionsGetter = () => shown,
                ValueGetter = () => current,
                TextGetter = () => current >= 0 && current < shown.Count ? shown[current] : null,
                IndexAction = index =>
                {
                    if (index < 0 || index >= shown.Count)
                    {
                        throw new ArgumentOutOfRangeException(nameof(index), index, $"the dropdown has {shown.Count} options");
                    }
                    current = index;
                    onSelect?.Invoke(index);
                }
            });
        }

        /// <summary>A slider from <paramref name="min"/> to <paramref name="max"/> showing
        /// <paramref name="value"/> and <paramref name="text"/>; moving it calls <paramref name="onChange"/>
        /// with the new value, kept in range and rounded when <paramref name="wholeNumbers"/>.</summary>
        public UIControl AddSlider(Func<float> value, Func<string> text, Action<float> onChange, float min, float max, bool wholeNumbers = false)
        {
            return Add(new UIControl(UIControlKind.Slider, null)
            {
                Min = min,
                Max = max,
                WholeNumbers = wholeNumbers,
                ValueGetter = () => value(),
                TextGetter = text,
                SliderAction = v =>
                {
                    v = Mathf.Clamp(v, min, max);
                    if (wholeNumbers)
                    {
                        v = Mathf.Round(v);
                    }
                    onChange?.Invoke(v);
                }
            });
        }

        /// <summary>A text field starting at <paramref name="value"/>; submitting text (cut to
        /// <paramref name="characterLimit"/> when above 0) calls <paramref name="onSubmit"/>.</summary>
        public UIControl AddInputField(string value, Action<string> onSubmit, string placeholder = null, int characterLimit = 0)
        {
            string current = value;
            return Add(new UIControl(UIControlKind.InputField, null)
            {
                Placeholder = placeholder,
                CharacterLimit = characterLimit,
                ValueGetter = () => current,
                TextGetter = () => current,
                TextAction = text =>
                {
                    if (text != null && characterLimit > 0 && text.Length > characterLimit)
                    {
                        text = text.Substring(0, characterLimit);
                    }
                    current = text;
                    onSubmit?.Invoke(text);
                }
            });
        }

        /// <summary>A colour picker showing <paramref name="color"/> (a hex string); picking a colour
        /// calls <paramref name="onPick"/> with the string picked.</summary>
        public UIControl AddColorDropdown(string color, Action<string> onPick)
        {
            string current = color;
            return Add(new UIControl(UIControlKind.ColorPicker, null)
            {
                ValueGetter = () => current,
                TextGetter = () => current,
                TextAction = picked =>
                {
                    current = picked;
                    onPick?.Invoke(picked);
                }
            });
        }

        public UIControl Spacer(float height)
        {
            return Add(new UIControl(UIControlKind.Spacer, null) { ValueGetter = () => height });
        }

        /// <summary>A spacer taking whatever height is left; its value is null.</summary>
        public UIControl AddExpandingVerticalSpacer()
        {
            return Add(new UIControl(UIControlKind.Spacer, null));
        }

        public UIControl HStack(Action<UIPanelBuilder> closure)
        {
            return AddNested(UIControlKind.HStack, null, closure);
        }

        public UIControl VScrollView(Action<UIPanelBuilder> closure)
        {
            return AddNested(UIControlKind.ScrollView, null, closure);
        }

        /// <summary>Tabs declared by <paramref name="closure"/>; the content shows the tab whose id is
        /// <paramref name="selectedTab"/>'s value, or the first tab when none matches.</summary>
        public UIControl AddTabbedPanels(UIState<string> selectedTab, Action<UITabbedPanelBuilder> closure)
        {
            var tabs = new UITabbedPanelBuilder();
            closure?.Invoke(tabs);

            UITabbedPanelBuilder.Tab Selected() =>
                tabs.Tabs.FirstOrDefault(t => t.Id == selectedTab.Value) ?? tabs.Tabs.FirstOrDefault();

            var content = Nested(b => Selected()?.Closure?.Invoke(b));
            var control = Add(new UIControl(UIControlKind.TabbedPanels, null)
            {
                Builder = content,
                OptionsGetter = () => tabs.Tabs.Select(t => t.Title).ToList(),
                ValueGetter = () => Selected()?.Id,
                TextGetter = () => Selected()?.Title,
                SelectAction = idOrTitle =>
                {
                    var tab = tabs.Tabs.FirstOrDefault(t => t.Id == idOrTitle) ?? tabs.Tabs.FirstOrDefault(t => t.Title == idOrTitle);
                    if (tab == null)
                    {
                        throw new ArgumentException($"no tab '{idOrTitle}'", nameof(idOrTitle));
                    }
                    selectedTab.Value = tab.Id;
                }
            });
            _subscriptions.Add(selectedTab.Observe(_ => content.Rebuild()));
            content.Build();
            return control;
        }

        /// <summary>A list of <paramref name="items"/> and the detail of the one whose identifier is
        /// <paramref name="selectedItem"/>'s value, built by <paramref name="detail"/> (given default(T)
        /// when none is selected). <paramref name="listWidth"/> is the list's width, not laid out here.</summary>
        public UIControl AddListDetail<T>(IEnumerable<ListItem<T>> items, UIState<string> selectedItem, Action<UIPanelBuilder, T> detail, float listWidth)
        {
            var list = items?.ToList() ?? new List<ListItem<T>>();

            ListItem<T> Selected() => list.FirstOrDefault(i => i.Identifier == selectedItem.Value);

            var detailBuilder = Nested(b =>
            {
                var item = Selected();
                detail?.Invoke(b, item != null ? item.Value : default);
            });
            var control = Add(new UIControl(UIControlKind.ListDetail, null)
            {
                Builder = detailBuilder,
                OptionsGetter = () => list.Select(i => i.Title).ToList(),
                ValueGetter = () => selectedItem.Value,
                TextGetter = () => Selected()?.Title,
                SelectAction = idOrTitle =>
                {
                    var item = list.FirstOrDefault(i => i.Identifier == idOrTitle) ?? list.FirstOrDefault(i => i.Title == idOrTitle);
                    if (item == null)
                    {
                        throw new ArgumentException($"no list item '{idOrTitle}'", nameof(idOrTitle));
                    }
                    selectedItem.Value = item.Identifier;
                }
            });
            _subscriptions.Add(selectedItem.Observe(_ => detailBuilder.Rebuild()));
            detailBuilder.Build();
            return control;
        }
    }
}
