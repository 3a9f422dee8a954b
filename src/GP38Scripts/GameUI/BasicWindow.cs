/*
 * Builds and runs a Build Shop window for cars that carry a CustomizableGP38Base component, with
 * Parts, Paint and Presets tabs. Map-load messages set a flag, and Update turns that flag into a
 * single CreateWindow call per load. Show and Toggle then pick a car, rebuild the panel through
 * Populate and open the window. Each tab builds a list of sections from components found on the
 * car, renders the chosen section, and writes edits straight into the car's KeyValueObject.
 * Section choices are kept in UIState fields, and preset choices and the custom sync color in
 * static fields, so they survive panel rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Core.Shared;
using Game.Events;
using Game.Messages;
using Game.State;
using GalaSoft.MvvmLight.Messaging;
using Helpers;
using KeyValue.Runtime;
using Model;
using Model.Definition;
using RollingStock;
using Serilog;
using UI;
using UI.Builder;
using UI.CarInspector;
using UI.Common;

namespace GP38Scripts.GameUI
{
    /// <summary>
    /// Awake marks the GameObject with DontDestroyOnLoad, so this instance and its window, panel
    /// and selected car outlive scene changes and are reached through Shared.
    /// </summary>
    public class BasicWindow : MonoBehaviour
    {
        /// <summary>
        /// Set by OnMapLoaded and cleared by OnMapUnloaded; Update compares it with isLoaded to act
        /// once on each change.
        /// </summary>
        private bool isMapLoaded = false;
        /// <summary>
        /// True once Update has handled the current map load, and reset when the map flag goes
        /// false, so the next load is handled again.
        /// </summary>
        private bool isLoaded = false;
        /// <summary>
        /// Taken from a Window on the same GameObject in Awake; CreateWindow only fills it while it
        /// is still null.
        /// </summary>
        private Window _window;
        /// <summary>
        /// Panel built by the last Populate call; it is disposed before each rebuild and in
        /// OnDisable, so at most one built panel is alive.
        /// </summary>
        private UIPanel _panel;
        /// <summary>
        /// Cache for Shared, filled on first access by a scene search.
        /// </summary>
        private static BasicWindow _instance;
        /// <summary>
        /// Car whose data every tab reads and writes; Show changes it and OnCarIdentChanged
        /// compares incoming car ids against it.
        /// </summary>
        private Car _selectedCar;

        /// <summary>
        /// Searches the scene on first use and caches the result. If no BasicWindow exists the
        /// getter returns null, and the static Show and Toggle then dereference it, so one must be
        /// present before they are called.
        /// </summary>
        public static BasicWindow Shared
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<BasicWindow>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Takes the Window on this GameObject. CreateWindow builds one through UIHelper only if
        /// none was found here.
        /// </summary>
        void Awake()
        {
            _window = GetComponent<Window>();
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Every registration uses this as the recipient, which lets OnDisable remove all three
        /// with a single Unregister call.
        /// </summary>
        void OnEnable()
        {
            Messenger.Default.Register<MapDidLoadEvent>(this, OnMapLoaded);
            Messenger.Default.Register<MapDidUnloadEvent>(this, OnMapUnloaded);
            Messenger.Default.Register<Game.Events.CarIdentChanged>(this, OnCarIdentChanged);
        }

        /// <summary>
        /// Drops the message handlers and releases the built panel. The next Show then repopulates,
        /// because it rebuilds whenever _panel is null.
        /// </summary>
        void OnDisable()
        {
            Messenger.Default.Unregister(this);
            if (_panel != null)
            {
                _panel.Dispose();
                _panel = null;
            }
        }

        /// <summary>
        /// Edge detection on the map flag. After a load, the first frame calls CreateWindow and
        /// sets isLoaded; after an unload, the first frame only clears isLoaded. A later load calls
        /// CreateWindow again, which returns at once if the window survived.
        /// </summary>
        void Update()
        {
            if (isMapLoaded && !isLoaded)
            {
                Log.Information("Map Has Loaded");
                CreateWindow();
                isLoaded = true;
            }
            if(!isMapLoaded && isLoaded)
            {
                Log.Information("Map Is Not Loaded");
                isLoaded = false;
            }
        }

        /// <summary>
        /// Only sets the flag; the window is created later in Update, not inside the message
        /// callback.
        /// </summary>
        void OnMapLoaded(MapDidLoadEvent evt)
        {
            this.isMapLoaded = true;
        }

        /// <summary>
        /// Closes the window if there is one but keeps it and its panel, so Update's later
        /// CreateWindow call leaves the same window in place.
        /// </summary>
        void OnMapUnloaded(MapDidUnloadEvent evt)
        {
            this.isMapLoaded = false;
            _window?.CloseWindow();
        }

        /// <summary>
        /// Rebuilds only when the message concerns the car shown, so the title and identity fields
        /// are built again from that car's current data.
        /// </summary>
        void OnCarIdentChanged(Game.Events.CarIdentChanged evt)
        {
            if (_selectedCar != null && _selectedCar.id == evt.CarId)
            {
                Populate();
            }
        }

        /// <summary>
        /// Opens the window for car. changed is computed before the assignment, so a repeat call
        /// for the same car with a panel already built skips the rebuild and just shows the window.
        /// A null car, or one with no CustomizableGP38Base below it, closes the window instead, yet
        /// still stays stored as the selection.
        /// </summary>
        public static void Show(Car car)
        {
            if (Shared._window == null)
            {
                Shared.CreateWindow();
                // Still null while the UI cannot create windows; nothing is shown then.
                if (Shared._window == null) return;
            }
            bool changed = Shared._selectedCar != car;
            Shared._selectedCar = car;
            if (Shared._selectedCar == null || Shared._selectedCar.GetComponentInChildren<CustomizableGP38Base>() == null)
            {
                Shared._window?.CloseWindow();
                return;
            }
            // A missing panel also forces a build; this covers the first Show and any Show after
            // OnDisable disposed the panel.
            if (changed || Shared._panel == null)
            {
                Shared.Populate();
            }
            Shared._window.ShowWindow();
        }

        /// <summary>
        /// An open window is closed whatever car is passed; otherwise Show runs, which may switch
        /// the selection to a different car before opening.
        /// </summary>
        public static void Toggle(Car car)
        {
            // With no window yet, Show creates it first.
            if (Shared._window != null && Shared._window.IsShown)
            {
                Shared._window.CloseWindow();
            }
            else
            {
                Show(car);
            }
        }

        /// <summary>
        /// Reopens for the current selection; if nothing is selected, Show closes the window.
        /// </summary>
        public void Show()
        {
            Show(_selectedCar);
        }

        /// <summary>
        /// Replaces the whole window content. The old panel is disposed first, then three tabs are
        /// built whose callbacks read _selectedCar when they run. Tab and section choices survive
        /// the rebuild because they live in the UIState fields rather than in the panel.
        /// </summary>
        void Populate()
        {
            if (_selectedCar == null) return;
            _window.Title = $"{_selectedCar.DisplayName} Build Shop";
            _panel?.Dispose();
            // The tab callbacks run during this build and again on any builder.Rebuild, so each of
            // them must tolerate being called many times for the same car.
            _panel = UIHelper.Shared.PopulateWindow(_window, builder =>
            {
                builder.AddTitle(_selectedCar.DisplayName, "BEEMANS CUSTOM PARTS SHOP");
                builder.AddTabbedPanels(_selectedTabState, tabBuilder =>
                {
                    tabBuilder.AddTab("Parts", "parts", this.PopulatePartsTab);
                    tabBuilder.AddTab("Paint", "paint", this.PopulatePaintTab);
                    tabBuilder.AddTab("Presets", "presets", this.PopulatePresetsTab);
                });
            });
        }
// Tab state management
        private readonly UIState<string> _selectedTabState = new UIState<string>("parts");
        /// <summary>
        /// Section choices start as null, which makes each list-detail view show its hint label;
        /// the Paint tab replaces its null with "DefaultOptions" before building.
        /// </summary>
        private readonly UIState<string> _selectedPartsSectionState = new UIState<string>(null);
        private readonly UIState<string> _selectedPaintSectionState = new UIState<string>(null);
        private readonly UIState<string> _selectedPresetsSectionState = new UIState<string>(null);

        /// <summary>
        /// The update handler is fetched or added and then initialized again on every build with
        /// the current builder. The ColorSyncManager is initialized only when first added, so it
        /// keeps the builder of the first build. The manager is passed down so part controls can
        /// ask whether colorizers changed after an edit.
        /// </summary>
        void PopulatePartsTab(UIPanelBuilder builder)
        {
            // Initialize the handler system if not already done
            var handler = _selectedCar.gameObject.GetComponent<CarCustomizeWindow_BuildLetteringTab_Patch.GP38UIUpdateHandler>();
            if (handler == null)
            {
                handler = _selectedCar.gameObject.AddComponent<CarCustomizeWindow_BuildLetteringTab_Patch.GP38UIUpdateHandler>();
            }
            handler.Initialize(_selectedCar, builder);

            // Initialize the color sync manager
            var colorSyncManager = _selectedCar.gameObject.GetComponent<ColorSyncManager>();
            if (colorSyncManager == null)
            {
                colorSyncManager = _selectedCar.gameObject.AddComponent<ColorSyncManager>();
                colorSyncManager.Initialize(_selectedCar, builder);
            }

            // Group handlers by section
            var handlerGroups = CreatePartsSectionList();

            // Add list detail view with navigable sections
            builder.AddListDetail(handlerGroups, _selectedPartsSectionState, (detailBuilder, selectedSection) =>
            {
                detailBuilder.VScrollView(scrollBuilder =>
                {
                    if (selectedSection != null)
                    {
                        PopulatePartsSection(scrollBuilder, selectedSection, colorSyncManager);
                    }
                    else
                    {
                        scrollBuilder.AddLabel("Select a section from the list to configure parts");
                    }
                    scrollBuilder.AddExpandingVerticalSpacer();
                });
            }, 200);
        }

        // Create parts section list from component handlers
        List<UIPanelBuilder.ListItem<PartsSection>> CreatePartsSectionList()
        {
            // Dropdown handlers are collected without a filter; toggle and position handlers only
            // when showInUI is true. All are sorted by displayOrder, then by GameObject name,
            // before grouping, and the Type string set here picks the control type in
            // PopulatePartsSection.
            var sections = new List<UIPanelBuilder.ListItem<PartsSection>>();

            // Collect all handlers with display info
            var allHandlers = _selectedCar.GetComponentsInChildren<KeyValueIntObjectHandler>()
                .Select(h => new HandlerInfo { 
                    Order = h.displayOrder, 
                    Section = h.sectionHeader, 
                    Handler = h,
                    Type = "dropdown"
                })
                .Concat(_selectedCar.GetComponentsInChildren<KeyValueObjectHandler>()
                    .Where(h => h.showInUI)
                    .Select(h => new HandlerInfo { 
                        Order = h.displayOrder, 
                        Section = h.sectionHeader, 
                        Handler = h,
                        Type = "toggle"
                    }))
                .Concat(_selectedCar.GetComponentsInChildren<KeyValuePositionHandler>()
                    .Where(h => h.showInUI)
                    .Select(h => new HandlerInfo { 
                        Order = h.displayOrder, 
                        Section = h.sectionHeader, 
                        Handler = h,
                        Type = "position"
                    }))
                .OrderBy(h => h.Order)
                .ThenBy(h => h.Handler.name)
                .ToList();

            // Group by section name
            var sectionGroups = allHandlers.GroupBy(h => string.IsNullOrEmpty(h.Section) ? "General" : h.Section).ToList();

            // Create the list items directly
            foreach (var sectionGroup in sectionGroups)
            {
                // Each section keeps the sorted handler list, so controls inside a section appear
                // in displayOrder.
                var section = new PartsSection
                {
                    Name = sectionGroup.Key,
                    Handlers = sectionGroup.ToList()
                };
                // The section name serves as both the identifier and the title, so two handlers
                // with the same header always share one list entry.
                sections.Add(new UIPanelBuilder.ListItem<PartsSection>(
                    section.Name, 
                    section, 
                    "Parts", 
                    section.Name));
            }

            return sections;
        }

        // Populate a specific parts section
        void PopulatePartsSection(UIPanelBuilder builder, PartsSection section, ColorSyncManager colorSyncManager)
        {
            // The Type string written by CreatePartsSectionList always matches the handler's
            // class, so the as casts below do not yield null. Each handler becomes one toggle, one
            // dropdown or up to three sliders.
            builder.AddSection(section.Name, partsBuilder =>
            {
                foreach (var handlerInfo in section.Handlers)
                {
                    if (handlerInfo.Type == "toggle")
                    {
                        var toggleHandler = handlerInfo.Handler as KeyValueObjectHandler;
                        // An empty toggleTitle falls back to the raw key name, which also names
                        // the tooltip and its default text.
                        var toggleLabel = !string.IsNullOrEmpty(toggleHandler.toggleTitle) ? toggleHandler.toggleTitle : toggleHandler.keyValue;
                        partsBuilder.AddField(toggleLabel, 
                            partsBuilder.AddToggle(() => _selectedCar.KeyValueObject.GetBool(toggleHandler.keyValue, false),
                                value =>
                                {
                                    // The value is written to the car first. The section is
                                    // rebuilt only when the sync manager reports that the
                                    // colorizers changed, so new or removed colorizer entries show
                                    // up without rebuilding on every click.
                                    _selectedCar.KeyValueObject.SetBool(toggleHandler.keyValue, value);
                                    
                                    // Rebuild UI if colorizers have changed
                                    if (colorSyncManager.HasColorizersChanged())
                                    {
                                        builder.Rebuild();
                                    }
                                },
                                true).Tooltip(toggleLabel, !string.IsNullOrEmpty(toggleHandler.tooltipText) ? toggleHandler.tooltipText : "Toggle " + toggleLabel));
                    }
                    else if (handlerInfo.Type == "dropdown")
                    {
                        var intHandler = handlerInfo.Handler as KeyValueIntObjectHandler;
                        // Build options list
                        var options = new List<string>();
                        var values = new List<int>();
                        // Options are read from fixed slots 0 to 19 of optionNames, so that array
                        // needs at least 20 entries. Empty slots are skipped, and values remembers
                        // the slot of each kept option. Example: names in slots 0, 2 and 5 give
                        // three options with values [0, 2, 5].
                        for (int i = 0; i < 20; i++) // MaxOptions = 20
                        {
                            if (!string.IsNullOrEmpty(intHandler.optionNames[i]))
                            {
                                options.Add(intHandler.optionNames[i]);
                                values.Add(i);
                            }
                        }
                        // A handler with no named options gets no control at all.
                        if (options.Count > 0)
                        {
                            var dropdownLabel = !string.IsNullOrEmpty(intHandler.dropdownTitle) ? intHandler.dropdownTitle : intHandler.keyValue;
                            // The stored int is mapped back to a dropdown position. With values
                            // [0, 2, 5], a stored 5 selects position 2, and a stored value with no
                            // named slot yields IndexOf −1.
                            partsBuilder.AddField(dropdownLabel, partsBuilder.AddDropdown(options, values.IndexOf(
                                _selectedCar.KeyValueObject.GetInt(intHandler.keyValue, 0)),
                                    index =>
                                    {
                                        // The stored int is the original slot, not the dropdown
                                        // position: picking position 1 in the example above stores
                                        // 2.
                                        _selectedCar.KeyValueObject.Set(intHandler.keyValue, Value.Int(values[index]));
                                        
                                        // Rebuild UI if colorizers have changed
                                        if (colorSyncManager.HasColorizersChanged())
                                        {
                                            builder.Rebuild();
                                        }
                                    })
                                .Tooltip(dropdownLabel, !string.IsNullOrEmpty(intHandler.tooltipText) ? intHandler.tooltipText : "Select an option for " + dropdownLabel));
                        }
                    }
                    else if (handlerInfo.Type == "position")
                    {
                        // Each axis control appears only when its key name is set, so a handler
                        // can expose one, two or three sliders. The value text uses the
                        // decimalPlaces format string; with decimalPlaces 2, a value of 1.5 shows
                        // as "1.50".
                        var positionHandler = handlerInfo.Handler as KeyValuePositionHandler;
                        // X Value Control
                        if (!string.IsNullOrEmpty(positionHandler.keyXValue))
                        {
                            // Both the getter and the text getter read the key live, so the slider
                            // follows changes made elsewhere, such as a preset load.
                            partsBuilder.AddField(positionHandler.xSliderTitle, partsBuilder.AddSlider(
                                () => _selectedCar.KeyValueObject.GetFloat(positionHandler.keyXValue, 0),
                                () => _selectedCar.KeyValueObject.GetFloat(positionHandler.keyXValue, 0).ToString($"F{positionHandler.decimalPlaces}"),
                                xValue => _selectedCar.KeyValueObject.SetFloat(positionHandler.keyXValue, xValue),
                                positionHandler.xMinValue,
                                positionHandler.xMaxValue,
                                false).Tooltip(positionHandler.xSliderTitle, !string.IsNullOrEmpty(positionHandler.tooltipText) ? positionHandler.tooltipText : positionHandler.xSliderTitle));
                        }
                        
                        // Y Value Control
                        if (!string.IsNullOrEmpty(positionHandler.keyYValue))
                        {
                            partsBuilder.AddField(positionHandler.ySliderTitle, partsBuilder.AddSlider(
                                () => _selectedCar.KeyValueObject.GetFloat(positionHandler.keyYValue, 0),
                                () => _selectedCar.KeyValueObject.GetFloat(positionHandler.keyYValue, 0).ToString($"F{positionHandler.decimalPlaces}"),
                                yValue => _selectedCar.KeyValueObject.SetFloat(positionHandler.keyYValue, yValue),
                                positionHandler.yMinValue,
                                positionHandler.yMaxValue,
                                false).Tooltip(positionHandler.ySliderTitle, !string.IsNullOrEmpty(positionHandler.tooltipText) ? positionHandler.tooltipText : positionHandler.ySliderTitle));
                        }
                        
                        // Z Value Control
                        if (!string.IsNullOrEmpty(positionHandler.keyZValue))
                        {
                            partsBuilder.AddField(positionHandler.zSliderTitle, partsBuilder.AddSlider(
                                () => _selectedCar.KeyValueObject.GetFloat(positionHandler.keyZValue, 0),
                                () => _selectedCar.KeyValueObject.GetFloat(positionHandler.keyZValue, 0).ToString($"F{positionHandler.decimalPlaces}"),
                                zValue => _selectedCar.KeyValueObject.SetFloat(positionHandler.keyZValue, zValue),
                                positionHandler.zMinValue,
                                positionHandler.zMaxValue,
                                false).Tooltip(positionHandler.zSliderTitle, !string.IsNullOrEmpty(positionHandler.tooltipText) ? positionHandler.tooltipText : positionHandler.zSliderTitle));
                        }
                    }
                }
            }, 0f);
        }

        /// <summary>
        /// Gets or adds the same ColorSyncManager as the Parts tab, so both tabs share one manager
        /// per car, initialized only by whichever tab adds it first.
        /// </summary>
        void PopulatePaintTab(UIPanelBuilder builder)
        {
            // Initialize the color sync manager
            var colorSyncManager = _selectedCar.gameObject.GetComponent<ColorSyncManager>();
            if (colorSyncManager == null)
            {
                colorSyncManager = _selectedCar.gameObject.AddComponent<ColorSyncManager>();
                colorSyncManager.Initialize(_selectedCar, builder);
            }

            // The list is rebuilt from the car's colorizers on every tab build, so its sections
            // follow the current set of parts.
            var sections = CreatePaintSectionList();

            // Ensure a default selection is always set for Paint tab
            if (string.IsNullOrEmpty(_selectedPaintSectionState.Value))
            {
                // "DefaultOptions" is the same string used as the first argument of the first list
                // item in CreatePaintSectionList, so an empty choice falls back to that section.
                _selectedPaintSectionState.Value = "DefaultOptions";
            }

            // The detail callback receives the chosen PaintSection; PopulatePaintSection tells the
            // fixed sections from the letter groups by their Name.
            builder.AddListDetail(sections, _selectedPaintSectionState, (detailBuilder, selectedSection) =>
            {
                detailBuilder.VScrollView(scrollBuilder =>
                {
                    if (selectedSection != null)
                    {
                        PopulatePaintSection(scrollBuilder, selectedSection, colorSyncManager);
                    }
                    else
                    {
                        scrollBuilder.AddLabel("Select a section from the list to configure colors");
                    }
                    scrollBuilder.AddExpandingVerticalSpacer();
                });
            }, 200);
        }

        // Create paint section list with categories
        List<UIPanelBuilder.ListItem<PaintSection>> CreatePaintSectionList()
        {
            // Fixed order: Default Options first, then one section per colorizer-name prefix
            // sorted by prefix, then Sync Options and Coupled Options last. The three fixed
            // sections carry empty colorizer lists and are told apart by name alone.
            var sections = new List<UIPanelBuilder.ListItem<PaintSection>>();

            // Add Default Options section
            sections.Add(new UIPanelBuilder.ListItem<PaintSection>(
                "DefaultOptions",
                new PaintSection { 
                    Name = "Default Options", 
                    Colorizers = new List<CustomColorizer>() // Empty for special sections
                },
                "Paint", "Default Options"));

            // Collect all colorizers and group by their base name (avoiding duplicates and numbered variants)
            var uniqueColorizers = new Dictionary<string, CustomColorizer>();
            // Only the first colorizer found for each colorizerName is listed. The color callback
            // in PopulatePaintSection later looks up every colorizer with that name, so duplicates
            // are still recolored together.
            var allColorizers = _selectedCar.GetComponentsInChildren<CustomColorizer>();
        
            foreach (var colorizer in allColorizers)
            {
                // Use the generic name as the key to avoid duplicates
                if (!uniqueColorizers.ContainsKey(colorizer.colorizerName))
                {
                    uniqueColorizers[colorizer.colorizerName] = colorizer;
                }
            }

            // Group by the first part of the name (e.g., a1, a2, b1, c1, etc.)
            var colorizerGroups = uniqueColorizers.Values
                .GroupBy(c => c.colorizerName.Split(' ')[0])
                .OrderBy(g => g.Key);

            // Groups by the text before the first space. Example: "b2 Cab Roof" falls under "b2";
            // a name with no space forms a group under its full name.
            foreach (var group in colorizerGroups)
            {
                var section = new PaintSection
                {
                    Name = group.Key,
                    Colorizers = group.ToList()
                };
                sections.Add(new UIPanelBuilder.ListItem<PaintSection>(
                    section.Name,
                    section,
                    "Paint",
                    section.Name));
            }

            // Add Sync Options section
            sections.Add(new UIPanelBuilder.ListItem<PaintSection>(
                "SyncOptions",
                new PaintSection { Name = "Sync Options", Colorizers = new List<CustomColorizer>() },
                "Paint", "Sync Options"));

            // Add Coupled Options section
            sections.Add(new UIPanelBuilder.ListItem<PaintSection>(
                "CoupledOptions",
                new PaintSection { Name = "Coupled Options", Colorizers = new List<CustomColorizer>() },
                "Paint", "Coupled Options"));

            // The list always holds at least the three fixed sections, even on a car with no
            // colorizers.
            return sections;
        }

        // Populate a specific paint section
        void PopulatePaintSection(UIPanelBuilder builder, PaintSection section, ColorSyncManager colorSyncManager)
        {
            // Dispatches by section Name. Prefix groups come from text before the first space and
            // so never contain a space, which stops them from matching these three names.
            if (section.Name == "Default Options")
            {
                // Identity section
                builder.AddSection("Identity", identityBuilder =>
                {
                    // The reporting mark is editable only when CanChangeReportingMark passes;
                    // otherwise it is shown as plain text. Edits go through ChangeReportingMark as
                    // a state request, not a direct write.
                    identityBuilder.AddField("Reporting Mark",
                        identityBuilder.HStack(@field =>
                        {
                            if (CanChangeReportingMark())
                            {
                                @field.AddInputField(_selectedCar.Ident.ReportingMark, ChangeReportingMark, null, 6).FlexibleWidth(10_000);
                            }
                            else
                            {
                                @field.AddLabel(_selectedCar.Ident.ReportingMark);
                            }
                        }));
                    // Renumbering depends only on the car not being a tender. Edits go through
                    // ChangeRoadNumber.
                    identityBuilder.AddField("Road Number",
                        identityBuilder.HStack(@field =>
                        {
                            if (CanRenumber())
                            {
                                @field.AddInputField(_selectedCar.Ident.RoadNumber, ChangeRoadNumber, null, 6).FlexibleWidth(10_000);
                            }
                            else
                            {
                                @field.AddLabel(_selectedCar.Ident.RoadNumber);
                            }
                        }));
                });

                // Color section
                if (HasColorComponents(_selectedCar))
                {
                    builder.AddSection("Color", colorBuilder =>
                    {
                        // Read once at build time for the initial dropdown values; each callback
                        // reads the scheme again so it keeps the half it does not change.
                        var currentScheme = GetCurrentScheme();
                        colorBuilder.AddField("Base Color",
                            colorBuilder.AddColorDropdown(currentScheme.BaseHex, newValue =>
                            {
                                // Example: with base A and lettering B stored, choosing base C
                                // writes the scheme (C, B); the lettering color is kept.
                                var oldValue = GetCurrentScheme();
                                var newScheme = new CarColorScheme(newValue, oldValue.DecalHex);
                                
                                // Set color for the current selected car
                                SetColorScheme(_selectedCar, newScheme);
                            }));
                        colorBuilder.AddField("Lettering Color",
                            colorBuilder.AddColorDropdown(currentScheme.DecalHex, newValue =>
                            {
                                // The mirror case: choosing lettering D with base A stored writes
                                // (A, D).
                                var oldValue = GetCurrentScheme();
                                var newScheme = new CarColorScheme(oldValue.BaseHex, newValue);
                                
                                // Set color for the current selected car
                                SetColorScheme(_selectedCar, newScheme);
                            }));
                    });
                }

                // Lettering section
                if (GetDecalComponents(_selectedCar).Count > 0)
                {
                    // Shown only if the definition has a reporting-mark decal, so a car without
                    // such a decal never gets a lettering field.
                    builder.AddSection("Lettering", letteringBuilder =>
                    {
                        // An unset key reads as an empty string here, and SetLettering stores an
                        // empty entry as a null value.
                        var currentLettering = GetLettering(_selectedCar);
                        letteringBuilder.AddField("Text",
                            letteringBuilder.AddInputField(currentLettering, newValue =>
                            {
                                // Set lettering for the current selected car
                                SetLettering(_selectedCar, newValue);
                            }));
                    });
                }

                // Tools section
                builder.AddSection("Tools", toolsBuilder =>
                {
                    // Inline row with Copy to Coupled
                    toolsBuilder.AddButtonCompact("Copy to Coupled", () => {
                        // The rebuild refreshes the section after the coupled cars have been
                        // written.
                        CopyToCoupled();
                        builder.Rebuild();
                    }).Tooltip("Copy Style", "Copy color scheme and lettering to all coupled cars");
                });
            }
            else if (section.Name == "Sync Options")
            {
                // Color Sync section
                builder.AddSection("Color Sync Options", syncBuilder =>
                {
                    // Show sync status
                    var allParts = _selectedCar.GetComponentsInChildren<CustomColorizer>();
                    // Counts are taken when the section is built, so both the summary and the
                    // button tooltips below keep those numbers until the next rebuild.
                    var selectedParts = allParts.Where(c => c.isLinkedToCarColor).ToList();
                    
                    syncBuilder.AddField("Selected for Sync", $"{selectedParts.Count} of {allParts.Length} parts");
                    
                    // Show which parts are selected
                    if (selectedParts.Any())
                    {
                        // Selected parts are listed per prefix, with the prefix stripped from each
                        // name. Example: "b1 Hood" and "b1 Cab" give the label "b1: Cab, Hood".
                        var selectedGroups = selectedParts.GroupBy(c => c.colorizerName.Split(' ')[0]).OrderBy(g => g.Key);
                        foreach (var group in selectedGroups)
                        {
                            var partsInGroup = group.Select(c => {
                                var name = c.colorizerName.Split(' ');
                                return name.Length > 1 ? string.Join(" ", name.Skip(1)) : c.colorizerName;
                            }).OrderBy(name => name);
                            syncBuilder.AddLabel($"{group.Key}: {string.Join(", ", partsInGroup)}");
                        }
                    }
                    else
                    {
                        syncBuilder.AddLabel("Use the checkboxes in part sections to select parts for syncing");
                    }
                    
                    // Sync buttons
                    syncBuilder.AddButtonCompact("Sync Selected Parts to Base Color", () => {
                        // Uses the parts' isLinkedToCarColor flags as they are at click time, not
                        // the count shown in the tooltip.
                        colorSyncManager.SyncSelectedPartsToBaseColor();
                    }).Tooltip("Sync Selected", $"Apply base color to {selectedParts.Count} selected parts");
                    
                    syncBuilder.AddButtonCompact("Sync All Parts to Base Color", () => {
                        colorSyncManager.SyncAllPartsToBaseColor();
                    }).Tooltip("Sync All", $"Apply base color to all {allParts.Length} parts");
                    
                    syncBuilder.AddButtonCompact("Sync Selected Parts to This Color", () => {
                        // customSyncColor is read when the button is clicked, so it uses the last
                        // color picked in the dropdown below, even from an earlier window build.
                        colorSyncManager.SyncSelectedPartsToColor(customSyncColor);
                    }).Tooltip("Sync to Custom Color", $"Apply chosen color to {selectedParts.Count} selected parts");
                    
                    // The dropdown starts from the stored color in "#RRGGBB" form; a string that
                    // fails to parse leaves the stored color unchanged.
                    syncBuilder.AddField("Choose Color",
                        syncBuilder.AddColorDropdown("#" + ColorUtility.ToHtmlStringRGB(customSyncColor), color =>
                        {
                            if (ColorUtility.TryParseHtmlString(color, out Color parsedColor))
                            {
                                customSyncColor = parsedColor;
                            }
                        })
                        .Tooltip("Choose Color", "Select a color to apply to all selected parts"));
                });
            }
            else if (section.Name == "Coupled Options")
            {
                // Coupled options section
                builder.AddSection("Apply to Coupled Locomotives", coupledBuilder =>
                {
                    coupledBuilder.AddButtonCompact("Copy Parts Scheme", () =>
                    {
                        // Copies the fixed key list to owned, coupled cars that carry
                        // CustomizableGP38Base; the rebuild follows the copy.
                        CopyPartsSchemeToConnected(_selectedCar);
                        builder.Rebuild();
                    });
                    
                    coupledBuilder.AddButtonCompact("Copy Paint Scheme", () =>
                    {
                        // Passes this window along with the selected car to the shared extension,
                        // then rebuilds the section.
                        CarExtensions.CopyPaintSchemeToConnected(_selectedCar, this);
                        builder.Rebuild();
                    });
                });
            }
            else
            {
                // Regular paint section
                builder.AddSection($"{section.Name} Parts", paintBuilder =>
                {
                    // One row per listed colorizer, each with a color dropdown and a sync toggle.
                    foreach (var colorizer in section.Colorizers)
                    {
                        paintBuilder.HStack(hBuilder =>
                        {
                            // A colorizer with no stored color shows the car scheme's base color.
                            // A leading "#" is stripped, so "#336699" is shown as "336699".
                            var currentColor = colorizer.GetCurrentColorString(_selectedCar);
                            if (string.IsNullOrEmpty(currentColor))
                            {
                                currentColor = _selectedCar.KeyValueObject["_colorScheme"].ToColorScheme().BaseHex;
                            }
                            if (currentColor != null && currentColor.StartsWith("#"))
                            {
                                currentColor = currentColor.Substring(1);
                            }
                        
                            // Show only the suffix as the display name since the section already shows the letter prefix
                            var nameParts = colorizer.colorizerName.Split(' ');
                            // The prefix is already the section title, so "b2 Cab Roof" shows as
                            // "Cab Roof"; a name without a space is shown whole.
                            var displayName = nameParts.Length > 1 ? string.Join(" ", nameParts.Skip(1)) : colorizer.colorizerName;
                        
                            hBuilder.AddField(displayName, 
                                hBuilder.AddColorDropdown(currentColor, selectedColor =>
                                {
                                    // Recolors every colorizer on the car with this name, not just
                                    // the one listed, because the list holds one entry per name.
                                    foreach (var currentColorizer in _selectedCar.GetComponentsInChildren<CustomColorizer>())
                                    {
                                        if (currentColorizer.colorizerName == colorizer.colorizerName)
                                        {
                                            // Try to parse the color and apply it
                                            if (ColorUtility.TryParseHtmlString(selectedColor.StartsWith("#") ? selectedColor : "#" + selectedColor, out Color color))
                                            {
                                                // The picked string is given a leading "#" if it
                                                // lacks one before parsing and storing: "ff0000"
                                                // becomes "#ff0000". A string that does not parse
                                                // changes nothing.
                                                currentColorizer.ApplyColor(color);
                                                currentColorizer.SetColor(_selectedCar, selectedColor.StartsWith("#") ? selectedColor : "#" + selectedColor);
                                                // Disable car color binding since user chose a specific color
                                                currentColorizer.isLinkedToCarColor = false;
                                            }
                                        }
                                    }
                                }).Tooltip(colorizer.colorizerName, $"Change color for {colorizer.colorizerName}"));
                            
                            // Sets the flag on the listed colorizer, the first one found with this
                            // name; the Sync Options counts and buttons read this flag.
                            hBuilder.AddToggle(
                                () => colorizer.isLinkedToCarColor,
                                value => {
                                    colorizer.isLinkedToCarColor = value;
                                },
                                true).Tooltip("Sync with Base", "Automatically sync this part's color with the car's base color when 'Sync Selected' is clicked.");
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Two fixed entries whose Type, "save" or "load", picks the content built in
        /// PopulatePresetSection.
        /// </summary>
        void PopulatePresetsTab(UIPanelBuilder builder)
        {
            // Create presets section items
            var presetsItems = new List<UIPanelBuilder.ListItem<PresetSection>>
            {
                new UIPanelBuilder.ListItem<PresetSection>(
                    "SavePreset",
                    new PresetSection { Name = "Save Preset", Type = "save" },
                    "Presets", "Save Preset"),
                new UIPanelBuilder.ListItem<PresetSection>(
                    "LoadPreset",
                    new PresetSection { Name = "Load Preset", Type = "load" },
                    "Presets", "Load Preset")
            };

            builder.AddListDetail(presetsItems, _selectedPresetsSectionState, (detailBuilder, selectedSection) =>
            {
                detailBuilder.VScrollView(scrollBuilder =>
                {
                    if (selectedSection != null)
                    {
                        PopulatePresetSection(scrollBuilder, selectedSection);
                    }
                    else
                    {
                        scrollBuilder.AddLabel("Select an option from the list");
                    }
                    scrollBuilder.AddExpandingVerticalSpacer();
                });
            }, 200);
        }

        /// <summary>
        /// Switches on Type, not Name. Save and delete act on the selected car's own model; load
        /// can read presets from any model the manager reports.
        /// </summary>
        void PopulatePresetSection(UIPanelBuilder builder, PresetSection section)
        {
            if (section.Type == "save")
            {
                // Save Preset section
                builder.AddSection("Save New Preset", saveBuilder =>
                {
                    saveBuilder.AddField("Save New Preset",
                        saveBuilder.AddInputField("", (string presetName) => {
                            // Blank or whitespace-only names are ignored. After a save the section
                            // is rebuilt so the new preset can appear in the load list.
                            if (!string.IsNullOrWhiteSpace(presetName))
                            {
                                GP38PresetManager.SavePreset(_selectedCar, presetName);
                                builder.Rebuild();
                            }
                        }, "Enter preset name", 50));
                });
            }
            else if (section.Type == "load")
            {
                // Load Preset section
                builder.AddSection("Load Presets", loadBuilder =>
                {
                    // Get available locomotive models
                    var availableModels = GP38PresetManager.GetAvailableLocomotiveModels().ToList();
                    var currentCarModel = _selectedCar.DefinitionInfo.Definition.ModelIdentifier;
                    
                    // Ensure current model is first in the list
                    if (!availableModels.Contains(currentCarModel))
                    {
                        availableModels.Insert(0, currentCarModel);
                    }
                    else
                    {
                        // Move current model to first position
                        availableModels.Remove(currentCarModel);
                        availableModels.Insert(0, currentCarModel);
                    }
                    
                    // Ensure selected index is within bounds
                    if (selectedLocomotiveModelIndex >= availableModels.Count)
                    {
                        selectedLocomotiveModelIndex = 0;
                    }

                    var selectedModel = availableModels.Count > 0 ? availableModels[selectedLocomotiveModelIndex] : currentCarModel;
                    
                    // Model selection dropdown
                    if (availableModels.Count > 0)
                    {
                        loadBuilder.AddField("Load Presets From",
                            loadBuilder.AddDropdown(availableModels, selectedLocomotiveModelIndex, index => {
                                selectedLocomotiveModelIndex = index;
                                selectedPresetIndex = 0; // Reset preset selection when model changes
                                loadBuilder.Rebuild();
                            }).Tooltip("Load Presets From", "Select which locomotive model to load presets from. Default is current locomotive."));
                    }
                    
                    // Fetched once per build; the Apply and Delete callbacks use this array, so it
                    // changes only on a rebuild.
                    var presets = GP38PresetManager.GetAvailablePresetsForModel(selectedModel);
                    if (presets.Length > 0)
                    {
                        // Ensure selected index is within bounds
                        if (selectedPresetIndex >= presets.Length)
                        {
                            selectedPresetIndex = 0;
                        }
                        
                        loadBuilder.AddField("Select Preset",
                            loadBuilder.AddDropdown(presets.ToList(), selectedPresetIndex, (int index) => {
                                selectedPresetIndex = index;
                            }).Tooltip("Select Preset", "Choose a preset to load"));
                        
                        // Combined load options and action buttons
                        var loadOptions = new List<string> { "Load Both", "Load Parts Only", "Load Colors Only" };
                        // This local lives in the lambdas built during this build only, so every
                        // rebuild, including the one after Apply, resets the choice to "Load
                        // Both". Index 2 gives loadParts false and loadColors true.
                        int selectedLoadOption = 0;
                        
                        loadBuilder.AddField("Load Options",
                            loadBuilder.AddDropdown(loadOptions, selectedLoadOption, (int index) => {
                                selectedLoadOption = index;
                            }).Tooltip("Load Options", "Choose what to load"));
                        
                        // Apply and Delete buttons on same row
                        loadBuilder.HStack(hBuilder => {
                            hBuilder.AddButtonCompact("Apply Selection", () => {
                                // The index is read at click time, and the bounds check guards
                                // against it pointing past this build's preset array.
                                if (presets.Length > selectedPresetIndex)
                                {
                                    bool loadParts = selectedLoadOption == 0 || selectedLoadOption == 1; // Both or Parts only
                                    bool loadColors = selectedLoadOption == 0 || selectedLoadOption == 2; // Both or Colors only
                                    
                                    GP38PresetManager.LoadPresetFromModel(_selectedCar, selectedModel, presets[selectedPresetIndex], loadParts, loadColors);
                                    loadBuilder.Rebuild();
                                }
                            });
                            
                            hBuilder.AddButtonCompact("Delete Selected", () => {
                                // Deleting is allowed only while the list shows the current car's
                                // model; with another model selected the button does nothing, as
                                // the note below explains.
                                if (selectedModel == currentCarModel && presets.Length > selectedPresetIndex)
                                {
                                    var presetName = presets[selectedPresetIndex];
                                    GP38PresetManager.DeletePreset(_selectedCar, presetName);
                                    selectedPresetIndex = 0;
                                    loadBuilder.Rebuild();
                                }
                            });
                        });
                        
                        // Add preview if we have selections
                        if (presets.Length > selectedPresetIndex)
                        {
                            if (selectedModel != currentCarModel)
                            {
                                // The text is given as a lambda, so it reads selectedPresetIndex
                                // live and follows the preset dropdown without a rebuild.
                                loadBuilder.AddField("Selected", () => $"{presets[selectedPresetIndex]} (from {selectedModel})");
                            }
                            else
                            {
                                loadBuilder.AddField("Selected", () => $"{presets[selectedPresetIndex]}");
                            }
                        }
                        
                        // Add note about deletion limitation
                        if (selectedModel != currentCarModel)
                        {
                            loadBuilder.AddLabel("Note: Can only delete presets from current locomotive model");
                        }
                    }
                    else
                    {
                        if (selectedModel == currentCarModel)
                        {
                            loadBuilder.AddLabel("No saved presets found");
                        }
                        else
                        {
                            loadBuilder.AddLabel($"No presets found for {selectedModel}");
                        }
                    }
                });
            }
        }


        /// <summary>
        /// Static, and acting only on coupled cars that are owned by the player and carry
        /// CustomizableGP38Base. It copies each listed key by name from the source car's
        /// KeyValueObject; other keys on the target are left as they are.
        /// </summary>
        static void CopyPartsSchemeToConnected(Car car)
        {
            if (car == null)
            {
                return;
            }

            // List of KeyValue objects to copy (only what affects visuals)
            var keyValuesToCopy = new[]
            {
                "fendopts",
                "horntype",
                "hornrisekv",
                "bellkv",
                "plowfkv",
                "plowrkv",
                "dynbrkkv",
                "spakv",
                "airconkv",
                "ditch_lightf",
                "ditch_lightr",
                "strobecenter",
                "strobee",
                "strobec",
                "classlightkv",
                "stbcx",
                "stbcy",
                "stbcz",
                "stbz",
                "hornoffX",
                "hornoffY",
                "hornoffZ",
                "antselectkv",
                "sidesillstripekv",
                "speedokv",
                "revsraudio",
                "awwcon",
                "awweng",
                "blomtrkkv",
                "hotdev"
        };

            // Get connected/coupled cars
            var connectedCars = car.EnumerateCoupled();

            // Only ownership and the component are checked; the permission test in CanCustomize is
            // not applied here.
            foreach (var connectedCar in connectedCars)
            {
                if (!connectedCar.IsOwnedByPlayer)
                {
                    continue;
                }

                // Check if the connected car is the same model as the source car
                if (connectedCar.GetComponentInChildren<CustomizableGP38Base>() == null)
                {
                    continue;
                }


                // Copy the key settings to the connected car
                foreach (var key in keyValuesToCopy)
                {
                    // Each value is copied as read from the source car, so a key the source never
                    // set is copied as whatever Get returns for it.
                    var sourceValue = car.KeyValueObject.Get(key);
                    connectedCar.KeyValueObject.Set(key, sourceValue);
                }
            }
        }

        /// <summary>
        /// Sends a set-ident request that keeps the current reporting mark; the name and number
        /// update through state handling, not by writing the car here.
        /// </summary>
        private void ChangeRoadNumber(string newRoadNumber)
        {
            StateManager.ApplyLocal(new RequestCarSetIdent(_selectedCar.id, _selectedCar.Ident.ReportingMark, newRoadNumber));
        }

        /// <summary>
        /// Same request as ChangeRoadNumber with the roles swapped: the new mark is sent and the
        /// current road number is kept.
        /// </summary>
        private void ChangeReportingMark(string newReportingMark)
        {
            StateManager.ApplyLocal(new RequestCarSetIdent(_selectedCar.id, newReportingMark, _selectedCar.Ident.RoadNumber));
        }

        /// <summary>
        /// Needs both the customize permission and a non-tender car; the reason text from
        /// CanCustomize is discarded.
        /// </summary>
        private bool CanChangeReportingMark()
        {
            return CanCustomize(_selectedCar, out _) && CanRenumber();
        }

        private bool CanRenumber()
        {
            return _selectedCar.Archetype != CarArchetype.Tender;
        }

        /// <summary>
        /// Checks run in order. Lacking Trainmaster access fails first; sandbox mode then allows
        /// any car; otherwise the car must be owned by the player. reason stays null on success.
        /// </summary>
        private static bool CanCustomize(Car car, out string reason)
        {
            reason = null;

            if (!Game.State.StateManager.HasTrainmasterAccess)
            {
                reason = "Must be Trainmaster or higher";
                return false;
            }

            if (Game.State.StateManager.IsSandbox)
            {
                return true;
            }

            if (!car.IsOwnedByPlayer)
            {
                reason = "Must be owned by your railroad";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The scheme is stored in the car's key-value entry "_colorScheme"; SetColorScheme writes
        /// the same key.
        /// </summary>
        RollingStock.CarColorScheme GetCurrentScheme()
        {
            return RollingStock.CarColorScheme.From(_selectedCar.KeyValueObject["_colorScheme"]);
        }

        private static void SetColorScheme(Car car, RollingStock.CarColorScheme colorScheme)
        {
            car.KeyValueObject["_colorScheme"] = colorScheme.ToValue();
        }

        /// <summary>
        /// Only decals whose content is a reporting mark count, both for showing the Lettering
        /// section and for CopyToCoupled.
        /// </summary>
        private static List<Model.Definition.Components.DecalComponent> GetDecalComponents(Car car)
        {
            return car.Definition.Components
                .OfType<Model.Definition.Components.DecalComponent>()
                .Where(dc => dc.Content == Model.Definition.Components.DecalContent.Reportingmark)
                .ToList();
        }

        /// <summary>
        /// Empty input clears the entry with a null value; other text is passed through
        /// Truncate(100) before being stored under "lettering.basic".
        /// </summary>
        private static void SetLettering(Car car, string newValue)
        {
            car.KeyValueObject["lettering.basic"] = string.IsNullOrEmpty(newValue) ? Value.Null() : Value.String(newValue.Truncate(100));
        }

        private static string GetLettering(Car car)
        {
            return car.KeyValueObject["lettering.basic"].StringValueOrDefault("");
        }

        /// <summary>
        /// Checks the car definition, not the scene objects, so it agrees across every car of the
        /// same definition.
        /// </summary>
        private static bool HasColorComponents(Car car)
        {
            return car.Definition.Components.OfType<Model.Definition.Components.ColorizerComponent>().Any();
        }

        /// <summary>
        /// Scheme and lettering are read once from the selected car and then written only to owned,
        /// coupled cars that have the matching components; each of the two checks is made
        /// separately for each car.
        /// </summary>
        void CopyToCoupled()
        {
            var scheme = GetCurrentScheme();
            var lettering = GetLettering(_selectedCar);
            foreach (var car in _selectedCar.EnumerateCoupled())
            {
                if (!car.IsOwnedByPlayer)
                {
                    continue;
                }
                if (HasColorComponents(car))
                {
                    SetColorScheme(car, scheme);
                }
                if (GetDecalComponents(car).Any())
                {
                    SetLettering(car, lettering);
                }
            }
        }

        /// <summary>
        /// Called by Update after each map load and by Show. A window that already exists is kept,
        /// so repeated calls reuse one window.
        /// </summary>
        public void CreateWindow()
        {
            // Returns without doing anything while the UI cannot create windows; Show then returns
            // without showing anything.
            if (!UIHelper.CanCreateWindow) return;
            if (_window != null) return;
            // The title set here is replaced by the car-specific title on the next Populate.
            _window = UIHelper.Shared.CreateWindow(800, 600, Window.Position.Center);
            _window.Title = "Build Shop";
        }

        /// <summary>
        /// Static, so these choices are shared by every instance and kept across panel rebuilds and
        /// car changes; each preset section clamps the indexes to the current list before use.
        /// </summary>
        static int selectedPresetIndex = 0;
        static int selectedLocomotiveModelIndex = 0;
        static Color customSyncColor = Color.gray;
    }
}
