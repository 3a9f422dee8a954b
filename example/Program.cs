// The host's part, played by the stand-ins: the mod manager loads and enables the mod, draws its
// settings page, and the engine runs a locomotive carrying some of the mod's components.
using System;
using System.Linq;
using GP38Scripts;
using GP38Scripts.RealisticPrimeMover;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using UnityEngine;
using UnityModManagerNet;

// The mod folder is this program's output folder, which holds GP38Scripts.dll and Info.json.
var mod = UnityModManager.LoadMod(AppContext.BaseDirectory);
Console.WriteLine($"Loaded {mod.Info.DisplayName} {mod.Info.Version}");
UnityModManager.SetEnabled(mod, true);
Console.WriteLine($"Enabled: {mod.Enabled}");

UnityModManager.DrawGUI(mod);
Console.WriteLine("Settings page:");
foreach (var entry in GUIRecorder.Drawn.Where(e => !string.IsNullOrEmpty(e.Text)))
{
    Console.WriteLine($"  {entry}");
}

// One locomotive, as its prefab would carry it.
var go = new GameObject("GP38-2");
go.SetActive(false);
var primeMover = go.AddComponent<PrimeMover>();
primeMover.running = true;
primeMover.reverser = 1;
primeMover.notch = 8;
primeMover.tractiveEffort = 30000f;
var keyValues = go.AddComponent<KeyValueObject>();
var loco = go.AddComponent<DieselLocomotive>();
var plow = new GameObject("Plow");
plow.transform.SetParent(go.transform);
var plowHandler = go.AddComponent<KeyValueObjectHandler>();
plowHandler.keyValue = "plowfkv";
plowHandler.objectsWhenFalse = new GameObject[0];
plowHandler.objectsWhenTrue = new[] { plow };
go.AddComponent<TractiveEffortOverride>();
go.SetActive(true);

for (int i = 0; i < 5; i++)
{
    Engine.Step(0.02f);
    UnityModManager.Update(0.02f);
}
Console.WriteLine($"Tractive effort with the override: {loco.appliedTractiveEffort:F0} lb (game's own: {primeMover.tractiveEffort:F0} lb)");
Console.WriteLine($"Plow shown: {plow.activeSelf}");
keyValues["plowfkv"] = Value.Bool(true);
Engine.Step(0.02f);
Console.WriteLine($"Set plowfkv = true -> plow shown: {plow.activeSelf}");

UnityModManager.SetEnabled(mod, false);
Engine.Step(0.02f);
Console.WriteLine($"Disabled: tractive effort {loco.appliedTractiveEffort:F0} lb");
Engine.Reset();
