/*
 * Drives the F11 menu through simulated key presses, car selections and recorded GUI draws, and
 * checks which toolbar tabs, window lines and key-value writes result. SpawnDiesel builds a diesel
 * with a running prime mover. OpenMenu enables the mod, creates the TrainController and selects
 * the car before pressing F11. Draw queues button clicks by label and then draws the GUI once.
 * Selections go through the shared train field, so a test must create its TrainController, through
 * OpenMenu or directly, before it calls Select. A clicked button acts during the draw that takes
 * the click, while relabelled buttons and newly opened window contents are checked on the
 * following Draw.
 */
using System.Linq;
using GP38Scripts.RealisticPrimeMover;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace GP38Scripts.Tests
{
    public class F11MenuTests : World
    {
        /// <summary>
        /// Set by OpenMenu, or by a test directly; Select writes SelectedCar through it and throws
        /// if it is still null.
        /// </summary>
        private TrainController train;

        /// <summary>A diesel built as the prefab would be; gp38 adds the CustomizableGP38Base child.</summary>
        private static DieselLocomotive SpawnDiesel(string name, bool gp38, out KeyValueObject keyValues, bool air = true)
        {
            // Components are added while the object is inactive, so the optional air system and
            // base child are all present before activation at the end wakes any of them.
            var go = new GameObject(name);
            go.SetActive(false);
            keyValues = go.AddComponent<KeyValueObject>();
            var primeMover = go.AddComponent<PrimeMover>();
            // Notch 4, reverser 1 and tractive effort 1000 are what the stats checks later read
            // back as "Notch: 4", "Reverser: Forward" and "Tractive Effort: 1000".
            primeMover.running = true;
            primeMover.reverser = 1;
            primeMover.notch = 4;
            primeMover.tractiveEffort = 1000f;
            // Leaving the air system out gives a locomotive for which F11 opens no menu.
            if (air) go.AddComponent<LocomotiveAirSystem>();
            var loco = go.AddComponent<DieselLocomotive>();
            if (gp38)
            {
                var part = new GameObject("Base");
                part.transform.SetParent(go.transform);
                part.AddComponent<CustomizableGP38Base>();
            }
            go.SetActive(true);
            return loco;
        }

        /// <summary>Enables the mod, selects the car and presses F11.</summary>
        private void OpenMenu(Car car)
        {
            EnableMod();
            // A fresh TrainController for each open, kept in the train field that Select uses.
            train = new GameObject("TrainController").AddComponent<TrainController>();
            Select(car);
            InputSystem.Press("<Keyboard>/f11");
        }

        private void Select(Car car)
        {
            train.SelectedCar = car;
            // One short engine step lets the new selection take effect before the next key press
            // or draw.
            Engine.Step(0.02f);
        }

        private static void Draw(params string[] clicks)
        {
            // Clicks are queued by button text before the single DrawGUI call that takes them;
            // identical labels are taken one per matching button in drawing order, as the shadow
            // test relies on.
            foreach (var text in clicks) GUIRecorder.Click(text);
            Engine.DrawGUI();
        }

        /// <summary>
        /// Exact text match; the closing checks depend on GUIRecorder.Drawn holding only the latest
        /// draw, since a closed menu must show no toolbar.
        /// </summary>
        private static bool Drawn(string text) => GUIRecorder.Drawn.Any(e => e.Text == text);

        private static bool ToolbarDrawn => GUIRecorder.Drawn.Any(e => e.Kind == GUIEntry.Toolbar);

        [Fact]
        public void OpenAndClose_F11TogglesTheToolbarForTheSelectedLocomotive()
        {
            var loco = SpawnDiesel("GP38", false, out _);
            OpenMenu(loco);
            // The tab click and the toolbar check happen in the same draw; the tab's contents
            // appear only on the following Draw().
            Draw("Locomotive Stats");
            // The three tabs are expected in exactly this order.
            Assert.Equal(new[] { "Light Controls", "Locomotive Controls", "Locomotive Stats" },
                GUIRecorder.Drawn.First(e => e.Kind == GUIEntry.Toolbar).Options);
            Draw();
            Assert.True(Drawn("Notch: 4"));

            // F11 again closes everything; the next open starts with no tab.
            InputSystem.Press("<Keyboard>/f11");
            Draw();
            Assert.False(ToolbarDrawn);
            InputSystem.Press("<Keyboard>/f11");
            Draw();
            Assert.True(ToolbarDrawn);
            Assert.False(Drawn("Notch: 4"));

            // A selection that is not a locomotive closes the menu.
            var wagon = new GameObject("Boxcar");
            // The boxcar has key values but no prime mover or air system, so it is a plain Car.
            wagon.AddComponent<KeyValueObject>();
            Select(wagon.AddComponent<Car>());
            Draw();
            Assert.False(ToolbarDrawn);

            // A locomotive without an air system gets no menu.
            Select(SpawnDiesel("No air", false, out _, air: false));
            // F11 is pressed after this selection, and still no toolbar appears.
            InputSystem.Press("<Keyboard>/f11");
            Draw();
            Assert.False(ToolbarDrawn);
        }

        [Fact]
        public void EarlierMenu_PicksUpKeyValuesAddedAfterTheSelection()
        {
            // The menu is created directly, without EnableMod, and the locomotive is built with no
            // KeyValueObject, so at selection time there are no key values to find.
            new GameObject("F11MENU").AddComponent<F11MENU>();
            train = new GameObject("TrainController").AddComponent<TrainController>();
            var go = new GameObject("GP38");
            go.SetActive(false);
            go.AddComponent<PrimeMover>();
            go.AddComponent<LocomotiveAirSystem>();
            var loco = go.AddComponent<DieselLocomotive>();
            go.SetActive(true);
            Select(loco);

            // The menu looks for the key values again every half second.
            go.AddComponent<KeyValueObject>();
            // Two 0.5 s steps, one second in all, cover at least one of the half-second rechecks.
            Engine.Step(0.5f, 2);
            InputSystem.Press("<Keyboard>/f11");
            Draw();
            Assert.True(ToolbarDrawn);
        }

        [Fact]
        public void LightControls_ButtonsWriteTheirKeysAndOnlyFittedOptionsAreDrawn()
        {
            var loco = SpawnDiesel("GP38", true, out var keyValues);
            // These option keys decide which light buttons are drawn: every clicked button below
            // must be drawn for its key to change, while rear ditch, strobe and flash buttons stay
            // hidden.
            keyValues["ditch_lightf"] = true;
            keyValues["classlightkv"] = 3;
            keyValues["fendopts"] = 3;
            keyValues["headlight"] = 9;
            OpenMenu(loco);
            Draw("Light Controls");
            // Nine clicks in one draw, each acting on the button bearing its label; the integer
            // keys ClassLight_CLFR, GyraState and MUHLCS each end at 1.
            Draw("Front: Dim", "Rear: On", "Front Ditch", "Engine Room", "Cab", "F Class Pwr", "FL: Off",
                "Lights: Off", "MU Headlight: Single/Int");

            // Front Dim -> On keeps the rear (10), then rear On -> Off keeps the front (2).
            Assert.Equal(2, keyValues["headlight"].IntValue);
            foreach (var key in new[] { "DitchLightsFActive", "engrmltkv", "cablighteng", "classlightf" })
            {
                Assert.True(keyValues[key].BoolValue, key);
            }
            Assert.Equal(1, keyValues["ClassLight_CLFR"].IntValue);
            Assert.Equal(1, keyValues["GyraState"].IntValue);
            Assert.Equal(1, keyValues["MUHLCS"].IntValue);

            // A redraw is needed before the relabelled buttons can be seen.
            Draw();
            Assert.True(Drawn("Front: On"));
            Assert.True(Drawn("Rear: Off"));
            // MUHLCS 1 is EMDHeadlightSelector's ControllingLongHoodEnd.
            Assert.True(Drawn("MU Headlight: LH Leading"));
            Assert.False(Drawn("Rear Ditch"));
            Assert.False(Drawn("Strobes"));
            Assert.False(Drawn("DL Flash Toggle"));

            // Closing the window keeps the toolbar open; the next draw records nothing inside the
            // Light Controls window.
            Draw("Close Window");
            Draw();
            Assert.True(ToolbarDrawn);
            Assert.DoesNotContain(GUIRecorder.Drawn, e => e.InWindow == "Light Controls");
        }

        [Fact]
        public void LocomotiveControls_ButtonsWriteTheirKeysAndTheSliderSetsTheFeedValve()
        {
            var loco = SpawnDiesel("GP38", true, out var keyValues);
            var air = loco.GetComponent<LocomotiveAirSystem>();
            OpenMenu(loco);
            Draw("Locomotive Controls");
            // The six buttons match, in order, the six keys checked below.
            Draw("Engine Start", "Iso Switch", "Gen Field", "Rear Crossover", "Front Cutlever", "ConRear");
            foreach (var key in new[] { "EngStart", "isoswitchkv", "CSGFSwitch", "rearcross", "f.cutLever", "wipercondr" })
            {
                Assert.True(keyValues[key].BoolValue, key);
            }

            // The slider is found by its label; 87.46 is expected to be stored as 87.5.
            GUIRecorder.SetValue("Feed Valve Pressure:", 87.46f);
            Draw();
            Assert.Equal(87.5f, air.brakeFeedValvePressure);
            // 130 is more than the readout allows, so it shows 110.0 PSI.
            GUIRecorder.SetValue("Feed Valve Pressure:", 130f);
            Draw();
            Assert.True(Drawn("Current Pressure: 110.0 PSI"));
            Draw("Reset to 90");
            Assert.Equal(90f, air.brakeFeedValvePressure);
        }

        [Fact]
        public void AdvancedLightOptions_WriteTheShadowKeysThatSetTheLightsShadows()
        {
            var loco = SpawnDiesel("GP38", true, out var keyValues);
            // The lamp's control is keyed to ditchgyrashadow, the first of the four shadow groups,
            // so the light's shadows follow that group's row.
            var lamp = new GameObject("Ditch lamp");
            lamp.SetActive(false);
            lamp.transform.SetParent(loco.transform);
            var light = lamp.AddComponent<Light>();
            var control = lamp.AddComponent<BeemansLightSourceControl>();
            control.shadowControlKey = "ditchgyrashadow";
            lamp.SetActive(true);
            control.AddLight(light);
            OpenMenu(loco);
            Draw("Light Controls");
            Draw("Advanced Light Options");

            // Each group's None / Hard / Soft row takes one queued click, in drawing order.
            Draw("Soft", "Soft", "Soft", "Soft");
            // Soft writes 2 into each group's key, and the keyed lamp turns soft.
            foreach (var key in new[] { "ditchgyrashadow", "gndstepplatshadow", "intlights", "stblightshadow" })
            {
                Assert.Equal(2, keyValues[key].IntValue);
            }
            Assert.Equal(LightShadows.Soft, light.shadows);
            // A single click lands on the first row drawn, the ditch group's, so the lamp changes
            // to hard shadows and then to none.
            Draw("Hard");
            Assert.Equal(LightShadows.Hard, light.shadows);
            Draw("None");
            Assert.Equal(LightShadows.None, light.shadows);
        }

        [Fact]
        public void LocomotiveStats_ShowsTheDieselsFiguresAndTheSteamLocomotives()
        {
            // Lead is coupled ahead of the tested locomotive below, which makes its MU status read
            // "Controlled by Lead".
            var lead = SpawnDiesel("Lead", false, out _);
            var loco = SpawnDiesel("GP38", true, out var keyValues);
            // 10 is expected to read 22.4 MPH: 10 × 2.237 = 22.37, shown to one decimal.
            loco.velocity = 10f;
            loco.WheelState = CarWheelState.Slip;
            var primeMover = loco.GetComponent<PrimeMover>();
            // 812.7 amps reads "Amps: 812" and the 140.6 reservoir reads "140 PSI", so both
            // figures are cut rather than rounded.
            primeMover.amps = 812.7f;
            primeMover.rpms = 675f;
            var air = loco.GetComponent<LocomotiveAirSystem>();
            air.IsMuEnabled = true;
            air.compressorRunning = true;
            air.MainReservoir.Pressure = 140.6f;
            air.BrakeLine.Pressure = 90f;
            Car.Couple(lead, Car.LogicalEnd.B, loco, Car.LogicalEnd.A);
            var effort = new GameObject("TractiveEffort");
            effort.transform.SetParent(loco.transform);
            // With this override child present, tractive effort reads 25000 instead of the prime
            // mover's 1000; turning enableOverride off, with the child left in place, brings back
            // 1000.
            var tractiveEffortOverride = effort.AddComponent<TractiveEffortOverride>();
            // At 180 degrees the fan with limit 170 is expected ON and the one with limit 190 OFF.
            keyValues["EngTempSim"] = 180f;
            keyValues["EngRun"] = true;
            // The temperature simulation and fans hang under the Base child that SpawnDiesel added
            // because gp38 was true.
            var engine = loco.transform.Find("Base").gameObject;
            engine.AddComponent<EngineTemperatureSimulation>();
            foreach (var (name, upper) in new[] { ("Fan1", 170f), ("Fan2", 190f) })
            {
                var fan = new GameObject(name);
                fan.transform.SetParent(engine.transform);
                fan.AddComponent<CoolingFanController>().fanUpperLimit = upper;
            }

            OpenMenu(loco);
            Engine.Step(0.02f);
            Draw("Locomotive Stats");
            Draw();
            foreach (var text in new[] { "Speed: 22.4 MPH", "Amps: 812", "RPM: 675", "Tractive Effort: 25000",
                "Wheelslip: SLIPPING", "Notch: 4", "Reverser: Forward", "Compressor: On",
                "Main Reservoir Pressure: 140 PSI", "MU Status: Controlled by Lead", "Brake Pipe: 90 PSI",
                "Feed Valve: 90 PSI", "Cooling Fans: 1(ON) 2(OFF)" })
            {
                Assert.True(Drawn(text), text);
            }
            Assert.Contains(GUIRecorder.Drawn, e => e.Text.StartsWith("Engine Temperature: 180."));

            tractiveEffortOverride.enableOverride = false;
            Draw();
            Assert.True(Drawn("Tractive Effort: 1000"));

            var go = new GameObject("Mogul");
            // Built inactive like the diesels, with key values and an air system; selecting it
            // switches the open stats window to steam figures.
            go.SetActive(false);
            go.AddComponent<KeyValueObject>();
            var steam = go.AddComponent<SteamEngine>();
            steam.pressure = 195.5f;
            // Regulator 0.5 and reverser -0.75 read as 50% and -75%; the 63 inch drivers print
            // with two decimals.
            steam.regulator = 0.5f;
            steam.reverser = -0.75f;
            steam.driverDiameterInches = 63f;
            go.AddComponent<LocomotiveAirSystem>();
            // Alone, uncoupled and without MU enabled, it reads "MU Status: Controlling".
            var mogul = go.AddComponent<SteamLocomotive>();
            go.SetActive(true);
            Select(mogul);
            Draw();
            foreach (var text in new[] { "Mogul", "Boiler Pressure: 195.5 PSI", "Regulator 50%", "Reverser: -75%",
                "Driver Diameter : 63.00 Inches", "MU Status: Controlling" })
            {
                Assert.True(Drawn(text), text);
            }
        }
    }
}
