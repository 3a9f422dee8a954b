/*
 * Exercises the GP38 cab parts in a running scene. Each test builds a Gp38Prefab and hangs parts
 * under its locomotive with Part. It then drives them with key writes, click events and
 * Engine.Step, and asserts on keys, transforms, renderers, audio sources, the console and the
 * toast. Part keeps each new object inactive until its fields are set, so every part wakes with
 * the configuration a prefab would give it. Digit displays are read back by texture name through
 * Digits and Shown, and switch positions through Angle to within a tenth of a degree.
 */
using System;
using System.Linq;
using Audio;
using GP38Scripts.VersionChecker;
using Model;
using Model.Physics;
using RollingStock;
using RollingStock.ContinuousControls;
using UI.Common;
using UnityEngine;
using Xunit;
using GameConsole = UI.Console.Console;

namespace GP38Scripts.Tests
{
    public class CabControlsTests : World
    {
        /// <summary>
        /// IGauge whose Value a test writes directly, so a hookup reads a chosen speed or pressure
        /// with no physics behind it.
        /// </summary>
        private sealed class Gauge : IGauge
        {
            public float Value { get; set; }
        }

        /// <summary>A part built as the prefab holds it: a child of parent carrying T, set up before it wakes.</summary>
        private static T Part<T>(Component parent, Action<T> setup = null) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            // The object starts inactive so the component added below does not wake until setup
            // has filled its fields; Unity runs Awake and OnEnable for it only when the object is
            // activated.
            go.SetActive(false);
            // Passing false keeps the local zero position and rotation, so the part sits at the
            // parent's origin rather than at the world origin.
            go.transform.SetParent(parent.transform, false);
            var part = go.AddComponent<T>();
            setup?.Invoke(part);
            // Activation is where the part wakes and reads whatever setup wrote; a part given no
            // setup wakes with its defaults.
            go.SetActive(true);
            return part;
        }

        /// <summary>
        /// A plain named child with no component, active at once; it serves as a needle, anchor or
        /// animation target that a part is handed or finds by name.
        /// </summary>
        private static GameObject Child(Component parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>
        /// Each call adds a new MeshRenderer child with its own material named "Mesh", so no two
        /// digit or plow meshes share a material.
        /// </summary>
        private static MeshRenderer Mesh(Component parent) => Part<MeshRenderer>(parent, r => r.sharedMaterial = Material("Mesh"));

        private static Material Material(string name) => new Material(Shader.Find("Standard")) { name = name };

        /// <summary>
        /// The clip is mono at 44100 Hz, so seconds sets the length: Clip("set", 5f) has 220500
        /// samples and is still playing after the one-second runs of steps below.
        /// </summary>
        private static AudioClip Clip(string name, float seconds = 1f) => AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);

        /// <summary>
        /// Ten 1x1 textures named "0" to "9", so a display's digit can be read back by the name of
        /// the texture it shows.
        /// </summary>
        private static Texture[] Digits() => Enumerable.Range(0, 10).Select(i => (Texture)new Texture2D(1, 1) { name = i.ToString() }).ToArray();

        /// <summary>
        /// Reads the renderer's own material and gives null when it has no main texture, so a blank
        /// digit matches no digit name.
        /// </summary>
        private static string Shown(GameObject digit) => digit.GetComponent<Renderer>().material.mainTexture?.name;

        /// <summary>
        /// Gives the angle in degrees between the local rotation and the expected Euler angles; the
        /// asserts accept anything under 0.1.
        /// </summary>
        private static float Angle(Transform t, Vector3 euler) => Quaternion.Angle(t.localRotation, Quaternion.Euler(euler));

        /// <summary>
        /// An event with no modifier keys; ShiftClick differs only in IsShiftDown.
        /// </summary>
        private static readonly PickableActivateEvent Click = new PickableActivateEvent();
        private static readonly PickableActivateEvent ShiftClick = new PickableActivateEvent { IsShiftDown = true };

        [Fact]
        public void KeyDrivenParts_ShowMoveRouteAndLightFromTheirKeys()
        {
            var gp38 = new Gp38Prefab(customizable: false);
            var plowOff = Mesh(gp38.Loco);
            var plowOn = Mesh(gp38.Loco);
            // With the key unset, only objectsWhenFalse is shown, as the first asserts after one
            // step confirm.
            Part<KeyValueMeshHandler>(gp38.Loco, h => { h.keyValue = "plowkv"; h.objectsWhenFalse = new[] { plowOff.gameObject }; h.objectsWhenTrue = new[] { plowOn.gameObject }; });
            var spots = new[] { Child(gp38.Loco, "Stowed").transform, Child(gp38.Loco, "Deployed").transform };
            // Deployed is raised and moved forward, so matching its position cannot happen by
            // chance.
            spots[1].localPosition = new Vector3(0f, 1f, 2f);
            var mirror = Part<KeyValueObjectMover>(gp38.Loco, m => { m.keyValue = "mirrorpos"; m.positionsAndRotations = spots; });
            // Routes the level key to front or rear according to dir; the other output gets 0.
            Part<KeyValueStateConverter>(gp38.Loco, c => { c.inputBoolKey = "dir"; c.inputIntKey = "level"; c.outputInt1Key = "front"; c.outputInt2Key = "rear"; });
            Texture2D lit = new Texture2D(1, 1), dark = new Texture2D(1, 1);
            var boards = Part<KeyValueTextureSwapper>(gp38.Loco, s => { s.gameObject.AddComponent<MeshRenderer>(); s.keyToObserve = "numberboards"; s.trueTexture = lit; s.falseTexture = dark; });
            // rotationEnd is 30 degrees: turning the part to 90 passes it and 10 falls short,
            // which flips fanbool from true to false.
            var fan = Part<RotationMaterialChangerTrigger>(gp38.Loco, t => { t.rotationEnd = 30f; t.keyValueNameInt = "fanint"; t.keyValueNameBool = "fanbool"; });
            var panel = Part<GaugePanelChanger>(gp38.Loco, p => { p.gameObject.AddComponent<MeshRenderer>(); p.litMaterial = Material("Lit"); p.defaultMaterial = Material("Dark"); });
            // Moving the switch 0.02 along z passes the 0.01 threshold and lights the panel; back
            // at zero it goes dark.
            var gaugeSwitch = Part<SwitchMaterialChanger>(gp38.Loco, s => { s.gaugePanels = new[] { panel }; s.switchThreshold = 0.01f; });
            // One step lets every part wake and apply the starting keys before any key changes.
            Engine.Step(0.02f);
            Assert.True(plowOff.enabled);
            Assert.False(plowOn.enabled);

            gp38.Keys["plowkv"] = true;
            gp38.Keys["mirrorpos"] = 1;
            gp38.Keys["level"] = 2;
            gp38.Keys["numberboards"] = true;
            fan.transform.localEulerAngles = new Vector3(0f, 90f, 0f);
            gaugeSwitch.transform.localPosition = new Vector3(0f, 0f, 0.02f);
            Engine.Step(0.02f);

            Assert.False(plowOff.enabled);
            Assert.True(plowOn.enabled);
            Assert.Equal(spots[1].position, mirror.transform.position);
            // Level 2 with dir unset lands on front, giving (2, 0).
            Assert.Equal((2, 0), (gp38.Keys["front"].IntValue, gp38.Keys["rear"].IntValue));
            // No step follows this write, so the converter must react to the key change itself;
            // with dir true, level 2 moves to rear.
            gp38.Keys["dir"] = true;
            Assert.Equal((0, 2), (gp38.Keys["front"].IntValue, gp38.Keys["rear"].IntValue));
            // The swapper's texture is read from a property block, not from the shared material.
            var block = new MaterialPropertyBlock();
            boards.GetComponent<Renderer>().GetPropertyBlock(block);
            Assert.Same(lit, block.GetTexture("_MainTex"));
            Assert.Equal(1, gp38.Keys["fanint"].IntValue);
            Assert.True(gp38.Keys["fanbool"].BoolValue);
            // Only the prefix is compared, so any suffix on the renderer's material name does not
            // matter.
            Assert.StartsWith("Lit", panel.GetComponent<Renderer>().sharedMaterial.name);

            // At 10 degrees the fan part is back under rotationEnd.
            fan.transform.localEulerAngles = new Vector3(0f, 10f, 0f);
            gaugeSwitch.transform.localPosition = Vector3.zero;
            Engine.Step(0.02f);
            Assert.False(gp38.Keys["fanbool"].BoolValue);
            Assert.StartsWith("Dark", panel.GetComponent<Renderer>().sharedMaterial.name);
        }

        [Fact]
        public void ClickableSwitches_ClicksWriteKeysTurnTheSwitchesAndPlayTheirSounds()
        {
            var gp38 = new Gp38Prefab(customizable: false);
            // set lasts five seconds, so the handbrake source is still playing it after the one
            // second of steps below.
            AudioClip click = Clip("click"), set = Clip("set", 5f), release = Clip("release");
            var wipers = Part<KeyValueSwitchRotator>(gp38.Loco, r =>
            {
                r.gameObject.AddComponent<AudioSource>();
                r.keyValue = "wipers";
                // There are four positions: off, 30, 60, and a fourth at zero that has no sound or
                // tooltip.
                r.rotations = new[] { Vector3.zero, new Vector3(0f, 30f, 0f), new Vector3(0f, 60f, 0f), Vector3.zero };
                r.sounds = new[] { click, click, click, null };
                r.loops = new bool[4];
                r.tooltips = new[] { "Off", "Slow", "Fast", null };
                // Only index 2 carries a toast message, and two clicks from 0 reach it.
                r.toastmsg = new[] { null, null, "Wipers on fast", null };
            });
            var cabLight = Part<KeyValueBoolSwitchRotator>(gp38.Loco, r => { r.gameObject.AddComponent<AudioSource>(); r.keyValue = "cablight"; r.onClip = click; });
            var mu = Part<KeyValueSwitchSlider>(gp38.Loco, s => s.keyValue = "muswitch");
            var horn = Part<KeyValueMomentaryButton>(gp38.Loco, b => b.keyValue = "hornbutton");
            var handbrake = Part<KeyValueAnimationToggler>(gp38.Loco, h =>
            {
                h.gameObject.AddComponent<AudioSource>();
                Child(h, "Wheel");
                h.keyValue = "handbrake";
                // The set and release animations both target the single child named Wheel.
                h.setHandbrakeChildName = h.releaseHandbrakeChildName = "Wheel";
                h.setHandbrakeAnimation = new AnimationClip { name = "Set" };
                h.setHandbrakeClip = set;
                h.releaseHandbrakeClip = release;
            });
            var dimmer = Part<RotarySwitchController>(gp38.Loco, d => d.keyValue = "dimmer");
            var fuelPump = Part<SwitchControlManager>(gp38.Loco, s => s.keyValues = new[] { "fuelpump", "fuelpumplight" });
            Engine.Step(0.02f);

            wipers.Activate(Click);
            wipers.Activate(Click);
            cabLight.Activate(Click);
            mu.Activate(Click);
            horn.Activate(Click);
            // The momentary button writes true on Activate, with no step needed; Deactivate clears
            // it again.
            Assert.True(gp38.Keys["hornbutton"].BoolValue);
            handbrake.Activate(Click);
            dimmer.Activate(Click);
            // Two Shift-clicks after one plain click.
            dimmer.Activate(ShiftClick);
            dimmer.Activate(ShiftClick);
            fuelPump.Activate(Click);
            // Twenty steps of 0.05 s give the switches one second to turn to their new positions
            // and the sounds time to start.
            Engine.Step(0.05f, 20);

            Assert.Equal(2, gp38.Keys["wipers"].IntValue);
            Assert.True(Angle(wipers.transform, new Vector3(0f, 60f, 0f)) < 0.1f);
            // FindObjectOfType expects the Toast that the wipers' third position raised.
            Assert.Equal("Wipers on fast", UnityEngine.Object.FindObjectOfType<Toast>().message);
            // Position 3 is unused, so the next click wraps round to off.
            wipers.Activate(Click);
            Assert.Equal(0, gp38.Keys["wipers"].IntValue);
            Assert.True(gp38.Keys["cablight"].BoolValue);
            Assert.True(Angle(cabLight.transform, new Vector3(0f, 90f, 0f)) < 0.1f);
            Assert.Same(click, cabLight.GetComponent<AudioSource>().clip);
            Assert.True(gp38.Keys["muswitch"].BoolValue);
            // Once on, the MU slider rests at exactly Vector3.right; the comparison uses no
            // tolerance.
            Assert.Equal(Vector3.right, mu.transform.localPosition);
            horn.Deactivate();
            Assert.False(gp38.Keys["hornbutton"].BoolValue);
            Assert.True(gp38.Keys["handbrake"].BoolValue);
            Assert.True(handbrake.transform.Find("Wheel").GetComponent<Animation>().IsPlaying("Set"));
            // The handbrake plays its set clip on its own AudioSource, and the Set animation runs
            // on the Wheel child.
            Assert.True(handbrake.GetComponent<AudioSource>().isPlaying);
            Assert.Same(set, handbrake.GetComponent<AudioSource>().clip);
            // Off, dim, then Shift steps back to off and on round to full.
            Assert.Equal(2, gp38.Keys["dimmer"].IntValue);
            Assert.Equal("Full", dimmer.TooltipInfo.Text);
            // The fuel pump switch writes both of its keyValues together.
            Assert.True(gp38.Keys["fuelpump"].BoolValue && gp38.Keys["fuelpumplight"].BoolValue);

            // A second plain click turns both keys off at once, with no step.
            fuelPump.Activate(Click);
            Assert.False(gp38.Keys["fuelpump"].BoolValue || gp38.Keys["fuelpumplight"].BoolValue);
            // A Shift-click throws the switch to momentary, which springs back to off.
            fuelPump.Activate(ShiftClick);
            Assert.True(gp38.Keys["fuelpump"].BoolValue);
            Assert.Equal("Momentary", fuelPump.TooltipInfo.Text);
            // One second later both keys are off again and the switch has turned back to zero.
            Engine.Step(0.05f, 20);
            Assert.False(gp38.Keys["fuelpump"].BoolValue || gp38.Keys["fuelpumplight"].BoolValue);
            Assert.True(Angle(fuelPump.transform, Vector3.zero) < 0.1f);
        }

        [Fact]
        public void FeedValveKnob_HoldSetsAndSavesThePressureAndAnOldModelIsReported()
        {
            var gp38 = new Gp38Prefab(customizable: false);
            var console = new GameObject("Console").AddComponent<GameConsole>();
            // Marks the locomotive as built for script version 3.05.9; the first steps must report
            // it once in the console and once as a toast.
            gp38.Loco.gameObject.AddComponent<LocomotiveVersionInfo>().version = "3.05.9";
            var air = (LocomotiveAirSystem)gp38.Loco.air;
            var knob = Part<BrakeFeedValveKnob>(gp38.Loco);
            Engine.Step(0.1f, 2);
            Assert.Contains("GP38-2 was built for script version 3.05.9", console.Lines.Single());
            Assert.StartsWith("Err GP-S-VV2 on GP38-2!", UnityEngine.Object.FindObjectOfType<Toast>().message);

            // Shift held for one second, ten steps of 0.1 s, brings the pressure to 100, and the
            // key written for saving matches it.
            knob.Activate(ShiftClick);
            Engine.Step(0.1f, 10);
            knob.Deactivate();
            Assert.Equal(100f, air.brakeFeedValvePressure, 3);
            Assert.Equal(100f, gp38.Keys["FeedValvePSI"].FloatValue, 3);
            // At 100 PSI the knob has turned to 270 degrees about y.
            Assert.True(Angle(knob.transform, new Vector3(0f, 270f, 0f)) < 0.1f);

            // A plain click held for four seconds brings the pressure down to 70.
            knob.Activate(Click);
            Engine.Step(0.1f, 40);
            knob.Deactivate();
            Assert.Equal(70f, air.brakeFeedValvePressure, 3);
            // A Control-click writes 90 to the saved key at once, with no step.
            knob.Activate(new PickableActivateEvent { IsControlDown = true });
            Assert.Equal(90f, gp38.Keys["FeedValvePSI"].FloatValue, 3);

            // At 250 frames a second the knob still moves 10 PSI a second.
            knob.Activate(ShiftClick);
            // 250 steps of 0.004 s make one second, which at 10 PSI a second is the 10 PSI from 90
            // up to 100.
            Engine.Step(0.004f, 250);
            knob.Deactivate();
            Assert.Equal(100f, air.brakeFeedValvePressure, 3);
        }

        [Fact]
        public void Gauges_NeedlesAndHissFollowTheAirSystem()
        {
            var gp38 = new Gp38Prefab(customizable: false);
            var air = (LocomotiveAirSystem)gp38.Loco.air;
            // The brake pipe is held at 90, which the trainBrakePressure needle must show as 90
            // degrees about Z.
            air.BrakeLine.Pressure = 90f;
            // The hookup's brake cylinder gauge reads 50, the angle the brakeCylinder needle must
            // reach.
            Part<LocomotiveCabControlsHookup>(gp38.Loco, h => h.brakeCylinder = new Gauge { Value = 50f });
            // Every needle turns about Z with the same scale settings; selectedGauge picks which
            // reading it follows.
            AirBrakeGaugeController Needle(string gauge) => Part<AirBrakeGaugeController>(gp38.Loco, g =>
            {
                g.needle = Child(g, "Needle").transform;
                g.selectedGauge = gauge;
                g.scaleDifferenceRotation = 10f;
                g.maxRotation = 160f;
                g.rotationAxis = RotationAxis.Z;
            });
            var cylinder = Needle("brakeCylinder");
            var trainLine = Needle("trainBrakePressure");
            var flow = Part<AirflowGauge>(gp38.Loco, g =>
            {
                g.rotationObject = Child(g, "Needle");
                g.audioSource = g.gameObject.AddComponent<AudioSource>();
                g.audioSource.clip = Clip("hiss");
            });
            // With this flow at angle cock A set, the airflow gauge's hiss must be playing after
            // the steps.
            air.anglecockFlowA = 50f;
            var release = Part<IndBrakeRel>(gp38.Loco, r => r.pressureSoundClip = Clip("release", 5f));
            gp38.Keys["locoBrake"] = 50f;
            // Eight steps of 0.1 s give 0.8 s for the needles to settle.
            Engine.Step(0.1f, 8);

            Assert.True(Angle(cylinder.needle, new Vector3(0f, 0f, 50f)) < 0.1f);
            Assert.True(Angle(trainLine.needle, new Vector3(0f, 0f, 90f)) < 0.1f);
            Assert.True(flow.audioSource.isPlaying);
            // The expected volume is written as the ratio 45/195.
            Assert.Equal(45f / 195f, flow.audioSource.volume, 3);
            // The flow needle must sit halfway, by quaternion interpolation, between its two end
            // rotations.
            var halfway = Quaternion.Lerp(Quaternion.Euler(0f, -90f, -58f), Quaternion.Euler(0f, -90f, 46.42f), 0.5f);
            Assert.True(Quaternion.Angle(halfway, flow.rotationObject.transform.localRotation) < 0.1f);

            // Applying fades the release hiss out; releasing again plays it up to full volume.
            var hiss = release.GetComponent<AudioSource>();
            // Raising locoBrake from 50 to 60 is an application; after 1.1 s the release hiss must
            // be silent.
            gp38.Keys["locoBrake"] = 60f;
            Engine.Step(0.1f, 11);
            Assert.False(hiss.isPlaying);
            // Dropping locoBrake to 20 is a release; within 1.1 s the hiss plays at full volume,
            // 1.
            gp38.Keys["locoBrake"] = 20f;
            Engine.Step(0.1f, 11);
            Assert.True(hiss.isPlaying);
            Assert.Equal(1f, hiss.volume);
        }

        [Fact]
        public void Displays_ShowSpeedMphPerMinuteFeetAndTheRunningNumber()
        {
            var gp38 = new Gp38Prefab(customizable: false);
            var digits = Digits();
            // A shared gauge that reads 20, then 20.5 one second later; the mph-change display
            // works from this change.
            var speedometer = new Gauge { Value = 20f };
            Part<LocomotiveCabControlsHookup>(gp38.Loco, h => h.speedometer = speedometer);
            // Three digits and a decimal point: 22.37 mph reads 2, 2, 3.
            var readout = Part<CarGaugeDisplay>(gp38.Loco, d =>
            {
                (d.digit1, d.digit2, d.digit3, d.decimalPoint) = (Mesh(d).gameObject, Mesh(d).gameObject, Mesh(d).gameObject, Mesh(d).gameObject);
                d.numberTextures = digits;
            });
            var speed = Part<DigitalSpeedometer>(gp38.Loco, d =>
            {
                (d.digit1, d.digit2, d.decimalPoint) = (Mesh(d).gameObject, Mesh(d).gameObject, Mesh(d).gameObject);
                d.numberTextures = digits;
            });
            var mph = Part<MPHChangeDisplay>(gp38.Loco, d =>
            {
                (d.digitTens, d.digitOnes, d.digitTenths, d.digitHundreds, d.negativeSign, d.decimalPoint) =
                    (Mesh(d).gameObject, Mesh(d).gameObject, Mesh(d).gameObject, Mesh(d).gameObject, Mesh(d).gameObject, Mesh(d).gameObject);
                d.numberTextures = digits;
            });
            var number = Part<RunningNumberRenderer>(gp38.Loco, r =>
            {
                r.digitParents = Enumerable.Range(0, 4).Select(i => Child(r, "Position" + i).transform).ToArray();
                r.digitMeshes = digits.Select(d => Child(r, d.name)).ToArray();
            });
            // EngRun keeps the displays lit; turning it off later blanks them.
            gp38.Keys["EngRun"] = true;
            gp38.Keys["RunningNumber"] = 3012;
            // The readout and the speedometer digits follow this 10 m/s, not the gauge's 20.
            gp38.Loco.velocity = 10f;
            Engine.Step(0.5f, 2);
            speedometer.Value = 20.5f;
            // The gauge rises by 0.5 over one second of steps (2 × 0.5 s).
            Engine.Step(0.5f, 2);

            // 10 m/s is 22.37 mph.
            Assert.Equal(new[] { "2", "2", "3" }, new[] { readout.digit1, readout.digit2, readout.digit3 }.Select(Shown));
            Assert.Equal(new[] { "2", "2" }, new[] { speed.digit1, speed.digit2 }.Select(Shown));
            Assert.False(speed.decimalPoint.activeSelf);
            // 0.5 mph in one second is 30.0 mph per minute.
            Assert.Equal(new[] { "3", "0", "0" }, new[] { mph.digitTens, mph.digitOnes, mph.digitTenths }.Select(Shown));
            Assert.True(mph.decimalPoint.activeSelf);
            // For each position, takes the name of its first active child with "(Clone)" removed,
            // or a space where no child is active.
            string RunningNumber() => string.Concat(number.digitParents.Select(p => p.Cast<Transform>().FirstOrDefault(d => d.gameObject.activeSelf)?.name.Replace("(Clone)", "") ?? " "));
            Assert.Equal("3012", RunningNumber());
            gp38.Keys["RunningNumber"] = 42;
            // 42 on four positions leaves the two leading places blank, with no step needed after
            // the key change.
            Assert.Equal("  42", RunningNumber());

            // The button cycles to live feet (30 mph is 44 ft a second), then to the frozen count.
            speedometer.Value = 30f;
            // Mode 1: at 30 mph, or 44 ft a second, four steps of 0.5 s count 88 ft.
            gp38.Keys["digitalsbutton"] = true;
            Engine.Step(0.5f, 4);
            var feet = new[] { mph.digitTens, mph.digitOnes, mph.digitTenths, mph.digitHundreds };
            Assert.Equal(new[] { "0", "0", "8", "8" }, feet.Select(Shown));
            // Mode 2 freezes the count: two more seconds at 30 mph still show 88, and both the
            // mode and the count are kept in keys.
            gp38.Keys["digitalsbutton"] = true;
            Engine.Step(0.5f, 4);
            Assert.Equal(new[] { "0", "0", "8", "8" }, feet.Select(Shown));
            Assert.Equal((2, 88), (gp38.Keys["digitalsMode"].IntValue, gp38.Keys["digitalsFeet"].IntValue));

            gp38.Keys["EngRun"] = false;
            Engine.Step(0.5f, 2);
            // With the engine off, neither display shows any digit texture.
            Assert.DoesNotContain(Shown(speed.digit1), digits.Select(d => d.name));
            Assert.DoesNotContain(Shown(mph.digitTens), digits.Select(d => d.name));
            Assert.False(mph.decimalPoint.activeSelf);
        }

        [Fact]
        public void Emergency_UDEBHoldsTheThrottleAtIdleAndTellsTheConsole()
        {
            var gp38 = new Gp38Prefab(customizable: false);
            var console = new GameObject("Console").AddComponent<GameConsole>();
            var primeMover = gp38.Loco.primeMover;
            // Notch 6 is set before the controller wakes.
            primeMover.notch = 6;
            Part<UDEBController>(gp38.Loco);
            Engine.Step(0.05f);

            // One step after UDEB is set, the notch is 0 and the console holds exactly one line.
            gp38.Keys["UDEB"] = true;
            Engine.Step(0.05f);
            Assert.Equal(0, primeMover.notch);
            Assert.StartsWith("BCR 3000 is in Emergency: ", console.Lines.Single());
            // A notch of 4 set while UDEB holds is pulled back to 0 within 0.2 s.
            primeMover.notch = 4;
            Engine.Step(0.05f, 4);
            Assert.Equal(0, primeMover.notch);

            // Once UDEB is cleared, a notch of 4 set a step later is left alone.
            gp38.Keys["UDEB"] = false;
            Engine.Step(0.05f);
            primeMover.notch = 4;
            Engine.Step(0.05f, 4);
            Assert.Equal(4, primeMover.notch);
        }

        [Fact]
        public void Emergency_ASavedEmergencyIsAppliedOnLoad()
        {
            var gp38 = new Gp38Prefab(customizable: false);
            var console = new GameObject("Console").AddComponent<GameConsole>();
            // UDEB is already true before the controller is created, as a loaded save would have
            // it.
            gp38.Keys["UDEB"] = true;
            gp38.Loco.primeMover.notch = 6;
            Part<UDEBController>(gp38.Loco);
            Engine.Step(0.05f);
            gp38.Loco.primeMover.notch = 3;
            Engine.Step(0.05f, 4);

            Assert.Equal(0, gp38.Loco.primeMover.notch);
            // The emergency is reported once and not again on later steps.
            Assert.Single(console.Lines);
        }

        [Fact]
        public void Isolation_SwitchesDecideThePowerAndATrailingUnitRejoinsAtTheLeadsNotch()
        {
            var lead = new Gp38Prefab("3000", false);
            // engineSound: true gives trail an EngineSound, whose Notch is checked alongside the
            // prime mover.
            var trail = new Gp38Prefab("3001", false, engineSound: true);
            Car.Couple(lead.Loco, Car.LogicalEnd.B, trail.Loco, Car.LogicalEnd.A);
            ((LocomotiveAirSystem)trail.Loco.air).IsMuEnabled = true;
            // The lead runs at notch 6 and the trailing unit at its own 3.
            lead.Loco.primeMover.notch = 6;
            var engine = trail.Loco.primeMover;
            engine.notch = 3;
            var sound = trail.EngineSound;
            // The keys as the F11 window and the LocomotiveInitializer write them.
            trail.Keys["CSER"] = true;
            trail.Keys["isoswitchkv"] = false;
            // The controller wakes with CSER on and isolation off, so the engine keeps running at
            // notch 3.
            Part<IsolationController>(trail.Loco);
            Engine.Step(0.05f);
            Assert.True(engine.running);
            Assert.Equal(3, sound.Notch);

            // Isolating stops the engine and drops the sound to notch 0.
            trail.Keys["isoswitchkv"] = true;
            Engine.Step(0.05f, 2);
            Assert.False(engine.running);
            Assert.Equal(0, sound.Notch);

            // On rejoining, the unit takes the lead's notch 6, not its earlier 3.
            trail.Keys["isoswitchkv"] = false;
            Engine.Step(0.05f, 2);
            Assert.True(engine.running);
            Assert.Equal(6, engine.notch);
            Assert.Equal(6, sound.Notch);

            // CSER off stops the engine even with isolation cleared.
            trail.Keys["CSER"] = false;
            Engine.Step(0.05f);
            Assert.False(engine.running);

            // Each switch alone does not start it: isolation cleared with the engine-run switch
            // down, then the engine-run switch raised while isolated.
            trail.Keys["isoswitchkv"] = true;
            Engine.Step(0.05f);
            trail.Keys["isoswitchkv"] = false;
            Engine.Step(0.05f);
            Assert.False(engine.running);
            trail.Keys["isoswitchkv"] = true;
            Engine.Step(0.05f);
            trail.Keys["CSER"] = true;
            Engine.Step(0.05f);
            Assert.False(engine.running);
            // Only clearing isolation while CSER is already on starts the engine again.
            trail.Keys["isoswitchkv"] = false;
            Engine.Step(0.05f);
            Assert.True(engine.running);
        }

        [Fact]
        public void MUControlDisabler_LocksTheThrottleWhileMUIsOn()
        {
            var gp38 = new Gp38Prefab(customizable: false);
            var air = (LocomotiveAirSystem)gp38.Loco.air;
            // The BoxCollider gives the disabler a collider to switch off along with the control.
            var throttle = Part<RadialAnimatedControl>(gp38.Loco, t => t.gameObject.AddComponent<BoxCollider>());
            // The game's own check: this player may not drive until authorized.
            bool authorized = false;
            throttle.CheckAuthorized = () => authorized;
            var cab = Part<LocomotiveCabControlsHookup>(gp38.Loco, h => h.throttle = throttle);
            // The disabler is placed on the hookup's own object.
            Part<MUControlDisabler>(cab);
            Engine.Step(0.05f);
            Assert.True(throttle.enabled);
            Assert.False(throttle.CheckAuthorized());
            authorized = true;
            // Before MU is on, the throttle's check is the one set here and follows authorized.
            Assert.True(throttle.CheckAuthorized());

            air.IsMuEnabled = true;
            Engine.Step(0.05f);
            // With MU on, the control, its collider and its check are all off, even though
            // authorized is true.
            Assert.False(throttle.enabled || throttle.CheckAuthorized() || throttle.GetComponent<Collider>().enabled);

            air.IsMuEnabled = false;
            Engine.Step(0.05f);
            // Clearing MU restores all three.
            Assert.True(throttle.enabled && throttle.CheckAuthorized() && throttle.GetComponent<Collider>().enabled);
            // The restored check still reads authorized, so it is the delegate set above and not a
            // constant.
            authorized = false;
            Assert.False(throttle.CheckAuthorized());
        }
    }
}
