/*
 * Drives the mod's build-shop, inspector and lettering UI through recorded controls against prefab
 * locomotives, then checks the key values, part visibility and colours that result. Each test
 * builds its cars and steps the engine once before opening any UI. Controls are reached through
 * Inspect, OpenBuildShop and ShowTab, which select a tab and then a list section. Part keys and
 * toggles take effect as soon as a control changes. Colours from sync buttons and preset loads are
 * asserted only after further engine steps.
 */
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using Game.Events;
using KeyValue.Runtime;
using Model;
using RollingStock;
using UI.Builder;
using UI.CarCustomizeWindow;
using UI.CarInspector;
using UI.Common;
using UnityEngine;
using Xunit;

namespace GP38Scripts.Tests
{
    /// <summary>
    /// Derives from World, whose Exceptions list is checked to be empty after preset loads and
    /// syncs.
    /// </summary>
    public class BuildShopTests : World
    {
        public BuildShopTests()
        {
            // xUnit creates a new instance for each test method, so the mod is enabled afresh
            // before every test.
            EnableMod();
        }

        private static UIPanel Inspect(Car car)
        {
            // A new inspector object is made on each call, so each call returns a newly shown
            // panel.
            var inspector = new GameObject("Inspector").AddComponent<CarInspector>();
            inspector.Show(car);
            return inspector.GetComponent<Window>().Panel;
        }

        /// <summary>Opens the Build Shop through the inspector's Build button and returns its window.</summary>
        private static Window OpenBuildShop(Car car)
        {
            // Find returns null when the car has no Build button, as the boxcar check shows, so
            // calling this on a non-customisable car throws on Click.
            Inspect(car).Find("Build", UIControlKind.Button).Click();
            // Single throws unless exactly one window title ends with "Build Shop".
            return Object.FindObjectsOfType<Window>().Single(w => w.Title.EndsWith("Build Shop"));
        }

        /// <summary>The input field a field holds, directly or in a row.</summary>
        private static UIControl Input(UIControl field) => field.Kind == UIControlKind.InputField ? field : field.Children.First(c => c.Kind == UIControlKind.InputField);

        /// <summary>
        /// First throws when the panel has no control of that kind; otherwise the earliest one the
        /// builder lists is returned.
        /// </summary>
        private static UIControl Kind(UIPanel panel, UIControlKind kind) => panel.Builder.AllControls().First(c => c.Kind == kind);

        private static UIPanel ShowTab(Window shop, string tab, string section)
        {
            // The tab is selected before the section, and shop.Panel is read only after both
            // selections, so callers get the panel as it stands then.
            Kind(shop.Panel, UIControlKind.TabbedPanels).Select(tab);
            Kind(shop.Panel, UIControlKind.ListDetail).Select(section);
            return shop.Panel;
        }

        [Fact]
        public void BuildButton_OpensTheBuildShopOnlyForCustomisableCars()
        {
            var gp38 = new Gp38Prefab();
            var boxcar = new GameObject("Boxcar").AddComponent<Car>();
            // One 0.02 s step runs after the cars are built and before any UI opens; every test
            // repeats this pattern.
            Engine.Step(0.02f);

            Assert.Null(Inspect(boxcar).Find("Build", UIControlKind.Button));
            var shop = OpenBuildShop(gp38.Loco);
            Assert.True(shop.IsShown);
            // The title is built from the locomotive's ident; the paint test shows it following a
            // road-number edit.
            Assert.Equal("BCR 3000 Build Shop", shop.Title);
        }

        [Fact]
        public void PartsTab_ControlsWriteKeysAndHandlersSwitchTheParts()
        {
            var gp38 = new Gp38Prefab();
            Engine.Step(0.02f);
            var shop = OpenBuildShop(gp38.Loco);
            // The parts tab lists exactly these two sections, in this order.
            Assert.Equal(new[] { "Roof", "Pilot" }, Kind(shop.Panel, UIControlKind.ListDetail).Options);

            // One toggle both writes the plowfkv key and activates the plow object.
            ShowTab(shop, "parts", "Pilot").Find("Front Plow").SetToggle(true);
            Assert.True(gp38.Keys["plowfkv"].BoolValue);
            Assert.True(gp38.Plow.activeSelf);

            var roof = ShowTab(shop, "parts", "Roof");
            var horn = roof.Find("Horn");
            Assert.Equal(new[] { "Leslie S3L", "Nathan K5LA" }, horn.Options);
            horn.SelectIndex(1);
            // The dropdown's second entry is option slot 2.
            Assert.Equal(2, gp38.Keys["horntype"].IntValue);
            // Only the chosen horn object is active; the other is hidden.
            Assert.True(gp38.HornB.activeSelf);
            Assert.False(gp38.HornA.activeSelf);

            // Left/Right drives x and Rear/Front drives z of the bell's local position, with y
            // left at 0: sliders 0.5 and -0.25 give (0.5, 0, -0.25).
            roof.Find("Left/Right").SetSlider(0.5f);
            roof.Find("Rear/Front").SetSlider(-0.25f);
            Assert.Equal(new Vector3(0.5f, 0f, -0.25f), gp38.Bell.transform.localPosition);
        }

        [Fact]
        public void PaintTab_IdentColoursLetteringAndPartColours()
        {
            var gp38 = new Gp38Prefab();
            Engine.Step(0.02f);
            // This is the only test that sends MapDidLoadEvent, and it is sent before the shop
            // opens.
            Messenger.Default.Send(new MapDidLoadEvent());
            var shop = OpenBuildShop(gp38.Loco);

            var options = ShowTab(shop, "paint", "DefaultOptions");
            // The road number changes the ident and the window title at once, with no engine step.
            Input(options.Find("Road Number")).SetText("3012");
            Assert.Equal("3012", gp38.Loco.Ident.RoadNumber);
            Assert.Equal("BCR 3012 Build Shop", shop.Title);
            // The panel is read again after each ident edit instead of reusing the earlier
            // reference.
            options = shop.Panel;
            Input(options.Find("Reporting Mark")).SetText("CP");
            Assert.Equal(new CarIdent("CP", "3012"), gp38.Loco.Ident);
            options = shop.Panel;
            options.Find("Base Color").SetText("#112233");
            options.Find("Lettering Color").SetText("#FFFFFF");
            // The two colour fields together make the scheme stored under _colorScheme.
            Assert.Equal(new CarColorScheme("#112233", "#FFFFFF"), CarColorScheme.From(gp38.Keys["_colorScheme"]));
            options.Find("Text").SetText("CANADIAN PACIFIC");
            Assert.Equal("CANADIAN PACIFIC", gp38.Keys["lettering.basic"].StringValue);

            // A part colour typed without '#' is stored with it: "FF0000" becomes "#FF0000", and
            // the part then stops following the car colour.
            ShowTab(shop, "paint", "a1").Find("Cab").SetText("FF0000");
            Assert.Equal("#FF0000", gp38.Keys["a1 Cab"].StringValue);
            Assert.Equal(Color.red, Gp38Prefab.BaseColor(gp38.Cab));
            Assert.False(gp38.Cab.isLinkedToCarColor);
        }

        [Fact]
        public void SyncButtons_PaintSelectedOrAllPartsAndKeepTheirLinks()
        {
            var gp38 = new Gp38Prefab();
            Engine.Step(0.02f);
            // Cab red, hood yellow and unlinked, base blue: the selected-parts sync below repaints
            // the cab and leaves the hood's key alone.
            gp38.Keys["a1 Cab"] = Value.String("#FF0000");
            gp38.Keys["a2 Hood"] = Value.String("#FFFF00");
            gp38.Hood.isLinkedToCarColor = false;
            gp38.Keys["_colorScheme"] = new CarColorScheme("#0000FF", "#FFFFFF").ToValue();
            var shop = OpenBuildShop(gp38.Loco);

            ShowTab(shop, "paint", "SyncOptions").Find("Sync Selected Parts to Base Color").Click();
            // Sync results are checked only after stepping the engine.
            Engine.Step(0.1f, 10);
            Assert.Equal(Color.blue, Gp38Prefab.BaseColor(gp38.Cab));
            Assert.Equal("#FFFF00", gp38.Keys["a2 Hood"].StringValue);

            // The synced part stays selected, so a second sync paints it again.
            gp38.Keys["_colorScheme"] = new CarColorScheme("#00FF00", "#FFFFFF").ToValue();
            shop.Panel.Find("Sync Selected Parts to Base Color").Click();
            Engine.Step(0.1f, 10);
            Assert.Equal(Color.green, Gp38Prefab.BaseColor(gp38.Cab));

            shop.Panel.Find("Choose Color").SetText("#FF0000");
            // This sync writes the chosen colour into the cab's key rather than the base colour.
            shop.Panel.Find("Sync Selected Parts to This Color").Click();
            Engine.Step(0.1f, 10);
            Assert.Equal("#FF0000", gp38.Keys["a1 Cab"].StringValue);
            shop.Panel.Find("Sync All Parts to Base Color").Click();
            Engine.Step(0.1f, 10);
            // Syncing all parts reaches the unlinked hood too and uses the current base colour,
            // #00FF00.
            Assert.Equal("#00FF00", gp38.Keys["a2 Hood"].StringValue);
        }

        [Fact]
        public void CoupledTools_CopyPartsAndPaintToPlayerOwnedCoupledGp38s()
        {
            var gp38 = new Gp38Prefab();
            var trailing = new Gp38Prefab("3001");
            var foreign = new Gp38Prefab("3002");
            // An unowned car coupled in the same consist is used to check that the copy tools skip
            // it.
            foreign.Loco.IsOwnedByPlayer = false;
            Car.Couple(gp38.Loco, Car.LogicalEnd.B, trailing.Loco, Car.LogicalEnd.A);
            // The chain runs gp38, then trailing, then foreign, each B end coupled to the next
            // car's A end.
            Car.Couple(trailing.Loco, Car.LogicalEnd.B, foreign.Loco, Car.LogicalEnd.A);
            Engine.Step(0.02f);
            gp38.Keys["plowfkv"] = Value.Bool(true);
            gp38.Keys["a1 Cab"] = Value.String("#FF0000");
            var shop = OpenBuildShop(gp38.Loco);

            var coupled = ShowTab(shop, "paint", "CoupledOptions");
            coupled.Find("Copy Parts Scheme").Click();
            shop.Panel.Find("Copy Paint Scheme").Click();
            // Both copy buttons are pressed before the engine steps, and the results are checked
            // together.
            Engine.Step(0.02f, 10);

            Assert.True(trailing.Keys["plowfkv"].BoolValue);
            Assert.True(trailing.Plow.activeSelf);
            Assert.Equal(Color.red, Gp38Prefab.BaseColor(trailing.Cab));
            // The unowned car keeps no plowfkv value and its cab key stays "#808080".
            Assert.True(foreign.Keys["plowfkv"].IsNull);
            Assert.Equal("#808080", foreign.Keys["a1 Cab"].StringValue);
        }

        [Fact]
        public void PresetsTab_SavesListsLoadsAndDeletesPresets()
        {
            var gp38 = new Gp38Prefab();
            Engine.Step(0.02f);
            gp38.Keys["plowfkv"] = Value.Bool(true);
            gp38.Keys["horntype"] = Value.Int(2);
            gp38.Keys["a1 Cab"] = Value.String("#FF0000");
            var shop = OpenBuildShop(gp38.Loco);

            // Entering "Pilot/Red" saves PilotRed.preset under LocoPresets/GP38-2 in the
            // persistent data path, without the slash.
            ShowTab(shop, "presets", "SavePreset").Find("Save New Preset", UIControlKind.InputField).SetText("Pilot/Red");
            var file = Path.Combine(Application.persistentDataPath, "LocoPresets", "GP38-2", "PilotRed.preset");
            var lines = File.ReadAllLines(file);
            // Part keys are saved as key=Type:Value, while part colours are saved with a
            // colorizer_ prefix and no type.
            Assert.Contains("plowfkv=Bool:True", lines);
            Assert.Contains("horntype=Int:2", lines);
            Assert.Contains("colorizer_a1 Cab=#FF0000", lines);

            gp38.Keys["plowfkv"] = Value.Bool(false);
            gp38.Keys["horntype"] = Value.Int(0);
            gp38.Keys["a1 Cab"] = Value.String("#00FF00");
            var load = ShowTab(shop, "presets", "LoadPreset");
            // The load section opens on the GP38-2 folder with the one saved preset selected.
            Assert.Equal("GP38-2", load.Find("Load Presets From").Text);
            Assert.Equal("PilotRed", load.Find("Select Preset").Text);
            load.Find("Load Options").SelectIndex(1);
            load.Find("Apply Selection").Click();
            // Parts load at once and colours are left alone with "Load Parts Only".
            Assert.True(gp38.Keys["plowfkv"].BoolValue);
            // The parts are restored at once, before any engine step.
            Assert.Equal(2, gp38.Keys["horntype"].IntValue);
            Engine.Step(0.1f, 10);
            Assert.Equal("#00FF00", gp38.Keys["a1 Cab"].StringValue);

            shop.Panel.Find("Apply Selection").Click();
            // This time the colour is restored only after the engine steps.
            Assert.Equal("#00FF00", gp38.Keys["a1 Cab"].StringValue);
            Engine.Step(0.1f, 10);
            Assert.Equal("#FF0000", gp38.Keys["a1 Cab"].StringValue);
            Assert.Equal(Color.red, Gp38Prefab.BaseColor(gp38.Cab));

            shop.Panel.Find("Delete Selected").Click();
            Assert.False(File.Exists(file));
            // With the last preset deleted, the final label of the panel reports that none are
            // left.
            Assert.Equal("No saved presets found", shop.Panel.Builder.AllControls().Last(c => c.Kind == UIControlKind.Label).Label);
        }

        [Fact]
        public void PresetLoad_RestoresThePresetColoursOverAnEarlierSync()
        {
            var gp38 = new Gp38Prefab();
            Engine.Step(0.02f);
            gp38.Keys["a1 Cab"] = Value.String("#FF0000");
            // The preset is saved directly through GP38PresetManager, with no shop open.
            GP38PresetManager.SavePreset(gp38.Loco, "Red");
            gp38.Keys["_colorScheme"] = new CarColorScheme("#0000FF", "#FFFFFF").ToValue();
            var shop = OpenBuildShop(gp38.Loco);
            ShowTab(shop, "paint", "SyncOptions").Find("Sync All Parts to Base Color").Click();
            Engine.Step(0.1f, 10);
            Assert.Equal("#0000FF", gp38.Keys["a1 Cab"].StringValue);

            GP38PresetManager.LoadPreset(gp38.Loco, "Red", false, true);
            // After fifteen steps the preset colour has replaced the colour written by the earlier
            // sync-all.
            Engine.Step(0.1f, 15);
            Assert.Equal("#FF0000", gp38.Keys["a1 Cab"].StringValue);
            Assert.Equal(Color.red, Gp38Prefab.BaseColor(gp38.Cab));
        }

        [Fact]
        public void PresetLoad_WithoutTheShopOpenStillRestoresColours_AndALaterSyncPaints()
        {
            var gp38 = new Gp38Prefab();
            Engine.Step(0.02f);
            gp38.Keys["a1 Cab"] = Value.String("#FF0000");
            GP38PresetManager.SavePreset(gp38.Loco, "Red");
            gp38.Keys["a1 Cab"] = Value.String("#00FF00");
            GP38PresetManager.LoadPreset(gp38.Loco, "Red");
            Engine.Step(0.1f, 15);
            // Loading a preset with no shop open raises no exception during the steps.
            Assert.Empty(Exceptions);
            Assert.Equal("#FF0000", gp38.Keys["a1 Cab"].StringValue);

            // The shop keeps the sync manager the preset load added.
            gp38.Keys["_colorScheme"] = new CarColorScheme("#0000FF", "#FFFFFF").ToValue();
            ShowTab(OpenBuildShop(gp38.Loco), "paint", "SyncOptions").Find("Sync All Parts to Base Color").Click();
            Engine.Step(0.1f, 10);
            Assert.Empty(Exceptions);
            // A sync from a shop opened after that load still paints, again without exceptions.
            Assert.Equal(Color.blue, Gp38Prefab.BaseColor(gp38.Cab));
        }

        [Fact]
        public void LetteringTab_AddsThePartsShopBelowTheGamesLettering()
        {
            var gp38 = new Gp38Prefab();
            // A second prefab built with customizable: false stands for a car the mod does not
            // customise.
            var boxcar = new Gp38Prefab("3003", customizable: false);
            Engine.Step(0.02f);
            var window = new GameObject("Customize").AddComponent<CarCustomizeWindow>();

            window.Show(boxcar.Loco);
            // The lettering window for the non-customisable car gets no parts-shop section.
            Assert.Null(window.GetComponent<Window>().Panel.Find("BEEMANS CUSTOM PARTS SHOP"));

            window.Show(gp38.Loco);
            var panel = window.GetComponent<Window>().Panel;
            // The game's Lettering control stays, and the parts shop is added to the same panel.
            Assert.NotNull(panel.Find("Lettering"));
            Assert.NotNull(panel.Find("BEEMANS CUSTOM PARTS SHOP"));
            panel.Find("Front Plow").SetToggle(true);
            Assert.True(gp38.Plow.activeSelf);
            // The panel is fetched again from the window before each later lookup.
            window.GetComponent<Window>().Panel.Find("Cab").SetText("#FF0000");
            Assert.Equal(Color.red, Gp38Prefab.BaseColor(gp38.Cab));
            Assert.NotNull(window.GetComponent<Window>().Panel.Find("Sync Selected Parts to Base Color"));
            Assert.NotNull(window.GetComponent<Window>().Panel.Find("Paint Scheme"));
        }

        [Fact]
        public void PartColour_FollowsTheBaseColourUntilGivenItsOwn()
        {
            var gp38 = new Gp38Prefab();
            // Parts with no colour of their own start on the car's base colour.
            gp38.Keys["_colorScheme"] = new CarColorScheme("#00FF00", "#FFFFFF").ToValue();
            Engine.Step(0.02f);
            Assert.Equal(Color.green, Gp38Prefab.BaseColor(gp38.Cab));
            gp38.Keys["a2 Hood"] = Value.String("#FF0000");

            gp38.Keys["_colorScheme"] = new CarColorScheme("#0000FF", "#FFFFFF").ToValue();
            Assert.Equal(Color.blue, Gp38Prefab.BaseColor(gp38.Cab));
            Assert.Equal(Color.red, Gp38Prefab.BaseColor(gp38.Hood));

            // Linked to the car colour again, it takes the base colour.
            gp38.Hood.LinkToCarColor();
            Assert.Equal(Color.blue, Gp38Prefab.BaseColor(gp38.Hood));

            // A part started on a car with no colour scheme is grey until the car is painted.
            var unpainted = new Gp38Prefab("3001");
            unpainted.Keys["_colorScheme"] = Value.Null();
            Engine.Step(0.02f);
            unpainted.Keys["_colorScheme"] = new CarColorScheme("#00FF00", "#FFFFFF").ToValue();
            Assert.Equal(Color.green, Gp38Prefab.BaseColor(unpainted.Cab));
        }

        [Fact]
        public void ConfigurablePartsUI_BuildsItsListedControlsInTheInspector()
        {
            var gp38 = new Gp38Prefab();
            var parts = gp38.Loco.gameObject.AddComponent<LocomotivePartsUIBuilder>();
            parts.locomotiveScriptTypeName = "CustomizableGP38Base";
            // One section with a dropdown, a toggle and a slider that appears only while dynbrk is
            // true.
            parts.uiSections.Add(new LocomotivePartsUIBuilder.UISection
            {
                sectionTitle = "Physics",
                elements =
                {
                    new LocomotivePartsUIBuilder.UIElement { label = "Gearing", keyName = "gear", type = LocomotivePartsUIBuilder.UIElement.ElementType.Dropdown,
                        dropdownOptions = { "62:15", "61:16" }, dropdownValues = { 62, 61 }, defaultDropdownValue = 62 },
                    new LocomotivePartsUIBuilder.UIElement { label = "Dynamic Brake", keyName = "dynbrk", type = LocomotivePartsUIBuilder.UIElement.ElementType.Toggle },
                    new LocomotivePartsUIBuilder.UIElement { label = "Sand Rate", keyName = "sandrate", type = LocomotivePartsUIBuilder.UIElement.ElementType.Slider, maxValue = 2f,
                        dependentKey = "dynbrk", dependentValue = true }
                }
            });
            Engine.Step(0.02f);

            var panel = Inspect(gp38.Loco);
            // The dropdown starts on the entry whose value equals defaultDropdownValue: 62 shows
            // "62:15".
            Assert.Equal("62:15", panel.Find("Gearing").Text);
            // Sand Rate is absent while dynbrk is not yet true.
            Assert.Null(panel.Find("Sand Rate"));
            panel.Find("Gearing").SelectIndex(1);
            // Index 1 writes dropdownValues[1], 61, as an int under gear.
            Assert.Equal(61, gp38.Keys["gear"].IntValue);
            panel.Find("Dynamic Brake").SetToggle(true);
            Assert.True(gp38.Keys["dynbrk"].BoolValue);
            // After the toggle, Sand Rate is found in the same panel reference and writes its
            // float under sandrate.
            panel.Find("Sand Rate").SetSlider(1.5f);
            Assert.Equal(1.5f, gp38.Keys["sandrate"].FloatValue);
        }
    }
}
