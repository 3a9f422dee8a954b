/*
 * Drives a locomotive's headlight parts through its key store and checks the results. Each test
 * builds diesel units inactive, hangs parts on them as prefab children, writes keys such as
 * MUHLCS, HLCS_F and HLCS_R, steps the engine and reads the packed headlight key. In that key the
 * front wing sits in the two low bits and the rear wing from bit 2, with 0 off, 1 dim and 2 full,
 * so 2 | 1 << 2 means front full and rear dim. Units are linked with Car.Couple, and the tests
 * allow time for refreshes to find them. The last test covers the auto-start initializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GP38Scripts.Control;
using GP38Scripts.QOL;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using RollingStock.Controls;
using UI.Common;
using UnityEngine;
using Xunit;

namespace GP38Scripts.Tests
{
    public class HeadlightControlTests : World
    {
        /// <summary>A diesel with its key store and air system, as the prefab carries them.</summary>
        private static DieselLocomotive Loco(string name, out KeyValueObject keys)
        {
            var go = new GameObject(name);
            // Kept inactive while components are added, so the diesel component wakes only once
            // the key store and air system already sit beside it; activating at the end wakes all
            // three together.
            go.SetActive(false);
            keys = go.AddComponent<KeyValueObject>();
            go.AddComponent<LocomotiveAirSystem>();
            var loco = go.AddComponent<DieselLocomotive>();
            go.SetActive(true);
            return loco;
        }

        /// <summary>A child part carrying T, its fields set before it wakes, as in the prefab.</summary>
        private static T Part<T>(Car loco, Action<T> setup = null, params Type[] siblings) where T : Component
        {
            var child = new GameObject(typeof(T).Name);
            // Inactive until setup has run, so when the part wakes it already sees the fields the
            // caller set and the listed sibling components.
            child.SetActive(false);
            // Placed under the locomotive, where a prefab part sits.
            child.transform.SetParent(loco.transform);
            foreach (var type in siblings) child.AddComponent(type);
            var part = child.AddComponent<T>();
            setup?.Invoke(part);
            child.SetActive(true);
            return part;
        }

        private static DieselLocomotive EmdLoco(string name, int selector, out KeyValueObject keys)
        {
            var loco = Loco(name, out keys);
            // Set before the selector part exists; the tests use 1 for the lead, 3 for a
            // controlled unit and 0 for a single unit.
            keys["MUHLCS"] = selector;
            Part<EMDHeadlightSelector>(loco, null, typeof(EMDHeadlightInputHandler));
            return loco;
        }

        /// <summary>
        /// Bits 0–1 hold the front wing and bits 2–3 the rear wing.
        /// </summary>
        private static int Headlight(KeyValueObject keys) => keys["headlight"].IntValue;

        [Fact]
        public void EmdSelector_LightsThisUnitAndControlledUnitsAndDarkensUnitsThatDropOut()
        {
            var lead = EmdLoco("Lead", 1, out var leadKeys);
            var b = EmdLoco("B", 3, out var bKeys);
            var c = EmdLoco("C", 0, out var cKeys);
            // Lead, B and C in a row, each end B coupled to the next end A, so B is next to the
            // lead and C beyond it.
            Car.Couple(lead, Car.LogicalEnd.B, b, Car.LogicalEnd.A);
            Car.Couple(b, Car.LogicalEnd.B, c, Car.LogicalEnd.A);
            leadKeys["HLCS_F"] = 2;
            leadKeys["HLCS_R"] = 1;
            Engine.Step(0.25f);

            // Long-hood lead: its front wing lights itself, its rear wing lights the controlled unit.
            Assert.Equal(2, Headlight(leadKeys));
            // HLCS_R = 1 on the lead reaches B as rear dim, 1 << 2 = 4; C is still single with no
            // switch set, so it stays 0.
            Assert.Equal(1 << 2, Headlight(bKeys));
            Assert.Equal(0, Headlight(cKeys));

            // A unit switched to controlled is picked up within a second.
            cKeys["MUHLCS"] = 3;
            // Four quarter-second steps make one second, the span within which a newly controlled
            // unit must be picked up.
            Engine.Step(0.25f, 4);
            Assert.Equal(1 << 2, Headlight(cKeys));

            // Its air cut, it drops out and goes dark within a second.
            Car.Couple(b, Car.LogicalEnd.B, c, Car.LogicalEnd.A, airConnected: false);
            Engine.Step(0.25f, 4);
            Assert.Equal(0, Headlight(cKeys));
            Assert.Equal(1 << 2, Headlight(bKeys));

            // Turned to single, a unit lights from its own switches and keeps them.
            bKeys["HLCS_F"] = 1;
            // HLCS_F is set first so that, once the mode drops to single (0), the unit shows front
            // dim (1) from its own switch in place of its controlled value.
            bKeys["MUHLCS"] = 0;
            Engine.Step(0.25f, 4);
            Assert.Equal(1, Headlight(bKeys));
        }

        [Fact]
        public void GameHeadlightRequests_BecomeWingSettingsAndTheHotkeyDoesNotStepAnEmdUnit()
        {
            EnableMod();
            EmdLoco("EMD", 0, out var keys);
            Loco("Other", out var otherKeys);
            Engine.Step(0.02f);

            // RFFR sets both wings full: HLCS_F = HLCS_R = 2, packed as 2 | 2 << 2 = 10.
            HeadlightToggleLogic.SetHeadlightState(keys, HeadlightToggleLogic.State.RFFR);
            Assert.Equal(2, keys["HLCS_F"].IntValue);
            Assert.Equal(2, keys["HLCS_R"].IntValue);
            Assert.Equal(2 | 2 << 2, Headlight(keys));

            // On an EMD unit a one-step offset returns the current state and leaves the key at 10;
            // the unit without a selector steps to F, which packs as 1.
            Assert.Equal(HeadlightToggleLogic.State.RFFR, HeadlightToggleLogic.SetHeadlightStateOffset(keys, 1));
            Assert.Equal(2 | 2 << 2, Headlight(keys));
            Assert.Equal(HeadlightToggleLogic.State.F, HeadlightToggleLogic.SetHeadlightStateOffset(otherKeys, 1));
            Assert.Equal(1, Headlight(otherKeys));
        }

        private static void Press(params KeyCode[] keys)
        {
            // Held for one step and released in the next, so the press and the release arrive in
            // separate frames.
            foreach (var key in keys) Input.SetKey(key, true);
            Engine.Step(0.02f);
            foreach (var key in keys) Input.SetKey(key, false);
            Engine.Step(0.02f);
        }

        [Fact]
        public void JAndShiftJ_CycleTheSelectedUnitsWingsAndShowAToast()
        {
            // J acts on the selected car, so the second unit is left unselected to show it is not
            // touched.
            var train = new GameObject("TrainController").AddComponent<TrainController>();
            var emd = EmdLoco("EMD", 0, out var keys);
            EmdLoco("Unselected", 0, out var otherKeys);
            train.SelectedCar = emd;

            // Two presses step the front wing 0 → 1 → 2, and the newest toast names the level just
            // set.
            Press(KeyCode.J);
            Press(KeyCode.J);
            Assert.Equal(2, Headlight(keys));
            Assert.Equal("Front Headlight: Full", UnityEngine.Object.FindObjectsOfType<Toast>().Last().message);
            // Shift moves the rear wing instead: one press gives dim, 2 | 1 << 2 = 6.
            Press(KeyCode.LeftShift, KeyCode.J);
            Assert.Equal(2 | 1 << 2, Headlight(keys));
            Assert.Equal("Rear Headlight: Dim", UnityEngine.Object.FindObjectsOfType<Toast>().Last().message);
            Assert.Equal(0, otherKeys["HLCS_F"].IntValue);

            // Once switched to controlled (3), a J press leaves HLCS_F at its earlier 2.
            keys["MUHLCS"] = 3;
            Press(KeyCode.J);
            Assert.Equal(2, keys["HLCS_F"].IntValue);
        }

        [Fact]
        public void CabRotarySwitch_ShowsItsWingAndAClickCyclesOnlyThatWing()
        {
            var loco = Loco("GP38", out var keys);
            // One-second silent clips, named so the asserts can tell which one the switch loaded.
            AudioClip Clip(string name) => AudioClip.Create(name, 44100, 1, 44100, false);
            var rotary = Part<HeadlightControlManager>(loco, s =>
            {
                s.isFrontHeadlight = true;
                s.offClip = Clip("off");
                s.dimClip = Clip("dim");
                s.fullClip = Clip("full");
            }, typeof(AudioSource));
            var audio = rotary.GetComponent<AudioSource>();
            Engine.Step(0.02f);

            // Front dim, rear full, packed as 9; the front rotary shows only the low bits.
            keys["headlight"] = 1 | 2 << 2;
            Engine.Step(0.05f, 3);
            // Dim stands at 45 degrees and full at 90 below, one 45-degree step per level.
            Assert.Equal(45f, rotary.transform.localRotation.eulerAngles.y, 2);
            Assert.Equal("dim", audio.clip.name);
            Assert.True(audio.isPlaying);

            // A click moves only the front, from dim to full, while rear stays full: 2 | 2 << 2 =
            // 10.
            rotary.Activate(new PickableActivateEvent());
            Engine.Step(0.05f, 3);
            Assert.Equal(2 | 2 << 2, Headlight(keys));
            Assert.Equal(90f, rotary.transform.localRotation.eulerAngles.y, 2);
            Assert.Equal("full", audio.clip.name);
        }

        [Fact]
        public void AlternativeMuHeadlights_SetThisUnitAndMuEnabledControlledUnits()
        {
            var lead = Loco("Lead", out var leadKeys);
            var controller = Part<MUHeadlightController>(lead);
            var b = Loco("B", out var bKeys);
            var c = Loco("C", out var cKeys);
            // Only B is MU-enabled; C also carries MUHLS 3, yet its headlight key stays null
            // below.
            b.GetComponent<LocomotiveAirSystem>().IsMuEnabled = true;
            bKeys["MUHLS"] = cKeys["MUHLS"] = 3;
            controller.SetFrontHeadlightState(2);
            controller.SetRearHeadlightState(1);
            // Nothing is coupled yet, so only the lead's own key changes: front full gives 2.
            controller.SetMUHLSState(1);
            Assert.Equal(2, Headlight(leadKeys));

            // Coupling changes no key; the half-second refresh finds the controlled units.
            Car.Couple(lead, Car.LogicalEnd.B, b, Car.LogicalEnd.A);
            Car.Couple(b, Car.LogicalEnd.B, c, Car.LogicalEnd.A);
            // 0.75 s covers at least one half-second refresh, after which B shows the lead's rear
            // dim as 1 << 2.
            Engine.Step(0.25f, 3);
            Assert.Equal(1 << 2, Headlight(bKeys));
            Assert.True(cKeys["headlight"].IsNull);
        }

        [Fact]
        public void SecondaryLamp_FadesToOffDimOrFullFromTheHeadlightAndDimmerKeys()
        {
            var loco = Loco("GP38", out var keys);
            var lamp = Part<SecondaryHeadlightControl>(loco, s =>
            {
                s.headlightKeyValue = "headlight";
                s.intensityKeyValue = "HLDim";
            }, typeof(Light)).GetComponent<Light>();
            // With neither key set, 1.25 s leaves the lamp at 0.
            Engine.Step(0.25f, 5);
            Assert.Equal(0f, lamp.intensity);

            // HLDim 1 means half intensity and 2 full, provided the front wing is lit (2).
            keys["HLDim"] = 1;
            keys["headlight"] = 2;
            Engine.Step(0.25f, 2);
            // Half a second in the lamp is still fading, between 0.1 and 0.4; after 1.25 s in all
            // it settles at 0.5.
            Assert.InRange(lamp.intensity, 0.1f, 0.4f);
            Engine.Step(0.25f, 3);
            Assert.Equal(0.5f, lamp.intensity);
            keys["HLDim"] = 2;
            Engine.Step(0.25f, 5);
            Assert.Equal(1f, lamp.intensity);

            // A rear-only state is off for a front lamp.
            keys["headlight"] = 2 << 2;
            Engine.Step(0.25f, 5);
            Assert.Equal(0f, lamp.intensity);
        }

        /// <summary>
        /// Builds an AI orders value as a dictionary holding just its mode.
        /// </summary>
        private static Value Orders(int mode) => Value.Dictionary(new Dictionary<string, Value> { ["mode"] = mode });

        [Fact]
        public void AiAccessories_FollowABrightHeadlightInEnabledModesAndAreForcedOffInOthers()
        {
            var loco = Loco("GP38", out var keys);
            // ditchf goes with the front wing and ditchr with the rear; GyraState is an integer
            // key that reads 1 while the front wing is bright.
            var controller = Part<AIHeadlightAccessoryController>(loco, a =>
            {
                a.AddFrontAccessoryKey("ditchf");
                a.AddRearAccessoryKey("ditchr");
                a.AddFrontIntegerKey("GyraState");
            }, typeof(AutoEngineerStatus));
            // Mode 1 (road) with front full: the front accessories come on.
            keys["aiOrders"] = Orders(1);
            keys["headlight"] = 2;
            Engine.Step(0.02f, 2);
            Assert.True(keys["ditchf"].BoolValue);
            Assert.Equal(1, keys["GyraState"].IntValue);
            Assert.False(keys["ditchr"].BoolValue);

            // No step follows, so the accessories switch to the rear set as soon as the headlight
            // key changes.
            keys["headlight"] = 2 << 2;
            Assert.False(keys["ditchf"].BoolValue);
            Assert.Equal(0, keys["GyraState"].IntValue);
            Assert.True(keys["ditchr"].BoolValue);

            // Yard mode is off by default: everything is forced off.
            keys["aiOrders"] = Orders(2);
            Engine.Step(0.02f, 2);
            Assert.False(keys["ditchr"].BoolValue);

            // Back in road mode, then the engineer switched off: what it lit goes off again and the
            // integer key takes its non-AI value.
            keys["aiOrders"] = Orders(1);
            keys["headlight"] = 2;
            Engine.Step(0.02f, 2);
            Assert.True(keys["ditchf"].BoolValue);
            // Mode 0 turns off what the AI lit and returns GyraState to 0.
            keys["aiOrders"] = Orders(0);
            Engine.Step(0.02f, 2);
            Assert.False(keys["ditchf"].BoolValue);
            Assert.Equal(0, keys["GyraState"].IntValue);
        }

        [Fact]
        public void AutoStart_SetsTheStartUpKeysWaitsForEngRunAndMarksTheUnitInitialized()
        {
            LoadMod();
            var loco = Loco("GP38", out var keys);
            // A one-second delay; three 0.5 s steps make 1.5 s, past the delay but before EngRun
            // is set.
            Part<LocomotiveInitializer>(loco, i => i.initializationDelay = 1f);
            Engine.Step(0.5f, 3);
            // The start-up keys are written, but HasInitialized stays unset until the engine
            // reports running.
            Assert.True(keys["EngStart"].BoolValue);
            Assert.True(keys["isoswitchkv"].BoolValue);
            Assert.False(keys["CSGFSwitch"].BoolValue);
            Assert.True(keys["HasInitialized"].IsNull);

            // EngRun finishes the sequence within a second: isolation off, CSGFSwitch on, the unit
            // marked initialized.
            keys["EngRun"] = true;
            Engine.Step(0.5f, 2);
            Assert.False(keys["isoswitchkv"].BoolValue);
            Assert.True(keys["CSGFSwitch"].BoolValue);
            Assert.True(keys["HasInitialized"].BoolValue);

            // Already initialized, or the setting off: nothing is written.
            var done = Loco("Done", out var doneKeys);
            doneKeys["HasInitialized"] = true;
            Part<LocomotiveInitializer>(done);
            // Switched off after Done is built but before New is, and before any step runs.
            ModLoader.settings.enableLocomotiveInitializer = false;
            var fresh = Loco("New", out var newKeys);
            Part<LocomotiveInitializer>(fresh);
            Engine.Step(1f, 5);
            // After five one-second steps, neither unit has had EngStart written.
            Assert.True(doneKeys["EngStart"].IsNull);
            Assert.True(newKeys["EngStart"].IsNull);
        }
    }
}
