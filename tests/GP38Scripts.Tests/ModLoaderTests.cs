/*
 * Tests for how the mod loads, enables and disables: settings come from Settings.xml in the mod
 * folder, or from defaults for any field the file leaves out. Enabling patches the diesel
 * tractive-effort calculation and creates the UI, F11 menu, prefab debugger and log bridge
 * objects, and disabling removes the patch. AI headlight settings reach controllers that already
 * exist, and the settings page draws, applies and saves its values. Each test builds scene
 * objects, steps the engine and checks the results it can observe.
 */
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GP38Scripts.F11GUI;
using GP38Scripts.GameUI;
using GP38Scripts.QOL;
using GP38Scripts.RealisticPrimeMover;
using HarmonyLib;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using UnityEngine;
using UnityModManagerNet;
using Xunit;

namespace GP38Scripts.Tests
{
    public class ModLoaderTests : World
    {
        [Fact]
        public void Load_ReadsSettingsXmlOrTakesTheDefaults()
        {
            // With no settings file the defaults apply: AI road mode on and a minimum interval of
            // 15.
            LoadMod();
            Assert.Equal("GP38Scripts", Mod.Info.Id);
            Assert.NotNull(Mod.OnToggle);
            Assert.True(ModLoader.settings.enableAIRoadMode);
            Assert.Equal(15f, ModLoader.settings.minInterval);

            // This file sets only volume and road mode, so maxInterval keeps its default of 45,
            // which shows that missing fields fall back one by one.
            var folder = NewModFolder();
            File.WriteAllText(Path.Combine(folder, "Settings.xml"),
                "<Settings><volume>0.25</volume><enableAIRoadMode>false</enableAIRoadMode></Settings>");
            LoadMod(folder);
            Assert.Equal(0.25f, ModLoader.settings.volume);
            Assert.False(ModLoader.settings.enableAIRoadMode);
            Assert.Equal(45f, ModLoader.settings.maxInterval);
        }

        /// <summary>
        /// The object stays inactive while its components are added, so Unity runs their
        /// Awake/OnEnable only on activation, after the prime mover is set to running, forward,
        /// notch 4 and 1000 lb. keyValues gives the test direct access to the locomotive's keys.
        /// </summary>
        private static DieselLocomotive SpawnDiesel(out KeyValueObject keyValues)
        {
            var go = new GameObject("GP38");
            go.SetActive(false);
            var primeMover = go.AddComponent<PrimeMover>();
            primeMover.running = true;
            primeMover.reverser = 1;
            primeMover.notch = 4;
            primeMover.tractiveEffort = 1000f;
            keyValues = go.AddComponent<KeyValueObject>();
            var loco = go.AddComponent<DieselLocomotive>();
            go.SetActive(true);
            return loco;
        }

        [Fact]
        public void EnableAndDisable_PatchCreatePersistentObjectsAndUnpatch()
        {
            var loco = SpawnDiesel(out var keyValues);
            var child = new GameObject("TractiveEffort");
            child.transform.SetParent(loco.transform);
            child.AddComponent<TractiveEffortOverride>();
            // Before the mod is enabled the override child has no effect, so the prime mover's own
            // 1000 lb comes through.
            Assert.Equal(1000f, loco.CalculateTractiveEffort(10f));

            EnableMod();
            // The engine is stepped once after enabling, and the checks that follow read the
            // patched effort and the objects that enabling creates.
            Engine.Step(0.02f);
            // 50000 lb at notch 4 of 8.
            Assert.Equal(25000f, loco.CalculateTractiveEffort(10f));
            // The patched value also shows up in appliedTractiveEffort, not only in the direct
            // call.
            Assert.Equal(25000f, loco.appliedTractiveEffort);
            Assert.NotNull(GameObject.Find("{[GP38UI]}").GetComponent<BasicWindow>());
            Assert.NotNull(GameObject.Find("F11Menu").GetComponent<F11MenuMain>());
            Assert.NotNull(GameObject.Find("PrintPrefabs").GetComponent<PrefabDebugger>());
            Assert.NotNull(GameObject.Find("LogBridge").GetComponent<GP38Scripts.Logger.LogBridge>());

            // Disabling removes the patch, so the effort goes back to the game's 1000.
            UnityModManager.SetEnabled(Mod, false);
            Assert.Equal(1000f, loco.CalculateTractiveEffort(10f));

            // The second enable gives exactly one postfix and one instance of each UI object,
            // which shows that enabling again neither stacks patches nor duplicates objects.
            UnityModManager.SetEnabled(Mod, true);
            Assert.Equal(25000f, loco.CalculateTractiveEffort(10f));
            var method = AccessTools.Method(typeof(DieselLocomotive), "CalculateTractiveEffort");
            Assert.Single(Harmony.GetPatchInfo(method).Postfixes);
            Assert.Single(Object.FindObjectsOfType<BasicWindow>());
            Assert.Single(Object.FindObjectsOfType<F11MenuMain>());
            Assert.Single(Object.FindObjectsOfType<PrefabDebugger>());
        }

        [Fact]
        public void Enable_PushesTheAIHeadlightModesToLiveControllers()
        {
            var loco = SpawnDiesel(out var keyValues);
            // The controller exists before the mod loads. The first step comes before aiOrders and
            // headlight are written.
            var controller = loco.gameObject.AddComponent<AIHeadlightAccessoryController>();
            controller.AddFrontAccessoryKey("ditchf");
            Engine.Step(0.02f);
            keyValues["aiOrders"] = Value.Dictionary(new System.Collections.Generic.Dictionary<string, Value> { ["mode"] = Value.Int(2) });
            keyValues["headlight"] = Value.Int(2);

            LoadMod();
            // Yard mode is switched on between load and enable, so enabling is what pushes it to
            // the controller.
            ModLoader.settings.enableAIYardMode = true;
            UnityModManager.SetEnabled(Mod, true);
            Engine.Step(0.02f, 2);

            // Yard mode (2) with the front headlight bright lights the front accessories.
            Assert.True(keyValues["ditchf"].BoolValue);
        }

        [Fact]
        public void SettingsPage_DrawsItsControlsAndAppliesAndSavesThem()
        {
            // A fresh folder gives Save Settings a place to write Settings.xml, which is reloaded
            // at the end.
            var folder = NewModFolder();
            EnableMod(folder);
            var loco = SpawnDiesel(out var keyValues);
            var controller = loco.gameObject.AddComponent<AIHeadlightAccessoryController>();
            controller.AddFrontAccessoryKey("ditchf");
            // Mode 1 with headlight 2 lights ditchf after two steps, because road mode is on by
            // default.
            keyValues["aiOrders"] = Value.Dictionary(new System.Collections.Generic.Dictionary<string, Value> { ["mode"] = Value.Int(1) });
            keyValues["headlight"] = Value.Int(2);
            Engine.Step(0.02f);
            Engine.Step(0.02f);
            Assert.True(keyValues["ditchf"].BoolValue);

            // Both foldouts are opened before the first draw so the advanced controls get drawn.
            // The values set next are applied by the second draw.
            GUIRecorder.SetValue("Air Dryer Settings", true);
            GUIRecorder.SetValue("Advanced:", true);
            UnityModManager.DrawGUI(Mod);
            GUIRecorder.SetValue("Volume Control:", 0.4f);
            GUIRecorder.SetValue("Road Mode", false);
            GUIRecorder.Click("Force Update");
            UnityModManager.DrawGUI(Mod);

            // Drawn holds the entries of the latest draw: three sliders, the volume label at 40 %,
            // the four toggles and the save button.
            var drawn = GUIRecorder.Drawn;
            Assert.Equal(3, drawn.Count(e => e.Kind == GUIEntry.Slider));
            Assert.Contains(drawn, e => e.Kind == GUIEntry.Label && e.Text == "Current Volume: 40%");
            foreach (var text in new[] { "Enable Auto-Initialize", "Road Mode", "Yard Mode", "Waypoint Mode" })
            {
                Assert.Contains(drawn, e => e.Kind == GUIEntry.Toggle && e.Text == text);
            }
            Assert.Contains(drawn, e => e.Kind == GUIEntry.Button && e.Text == "Save Settings");
            // Road mode switched off reaches the controller, and Force Update applies it at once.
            Assert.False(keyValues["ditchf"].BoolValue);

            // The click takes effect on the next draw. Reloading from the same folder then shows
            // that road mode off and volume 0.4 were written to disk.
            GUIRecorder.Click("Save Settings");
            UnityModManager.DrawGUI(Mod);
            Assert.True(File.Exists(Path.Combine(folder, "Settings.xml")));
            LoadMod(folder);
            Assert.False(ModLoader.settings.enableAIRoadMode);
            Assert.Equal(0.4f, ModLoader.settings.volume);
        }

        [Fact]
        public async Task LogBridge_SendsLogLinesToAConnectedViewer()
        {
            EnableMod();
            Engine.Step(0.02f);
            // The test reads as a client of the named pipe that the log bridge serves.
            using var client = new NamedPipeClientStream(".", "RailroaderLogPipe", PipeDirection.In);
            await client.ConnectAsync(5000);
            using var reader = new StreamReader(client);
            var line = reader.ReadLineAsync();
            // Logging repeats until a line arrives, up to 100 tries of 50 ms (about 5 s), so a
            // message sent before the bridge starts forwarding does not hang the test.
            for (int i = 0; i < 100 && !line.IsCompleted; i++)
            {
                Debug.Log("GP38 bridge check");
                await Task.WhenAny(line, Task.Delay(50));
            }
            // Each forwarded line is a time with milliseconds, a bar, the log type, a bar and the
            // message.
            Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d\.\d{3}\|Log\|GP38 bridge check$"), await line);
        }
    }
}
