/*
 * Checks a locomotive's light, lamp, strobe and alarm parts against its key store, the clock and
 * the camera. Each test builds a diesel inactive with prime mover, air system, keys and a BCR
 * ident, hangs light parts on it, then activates it so all parts wake together. The tests then
 * write keys, brake pipe pressure, time of day or camera position, step the engine in fixed
 * increments and read intensities, colours, emission, materials, rotations and audio. Where an
 * assert follows a write with no step between, the part has reacted to the key change at once
 * rather than on its next update.
 */
using Effects;
using Game;
using GP38Scripts.Lights;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using RollingStock.Controls;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GP38Scripts.Tests
{
    public class LightsTests : World
    {
        /// <summary>A locomotive as its prefab is built: inactive until its parts are placed.</summary>
        private static KeyValueObject Loco(string roadNumber)
        {
            var go = new GameObject("GP38-" + roadNumber);
            // Left inactive here; Spawn activates it after the test has added and set its parts,
            // the way a prefab instance wakes.
            go.SetActive(false);
            go.AddComponent<PrimeMover>();
            go.AddComponent<LocomotiveAirSystem>();
            var keys = go.AddComponent<KeyValueObject>();
            go.AddComponent<DieselLocomotive>().Ident = new CarIdent("BCR", roadNumber);
            return keys;
        }

        private static T Part<T>(Component loco, string name) where T : Component => Part<T>(loco.gameObject, name);

        /// <summary>
        /// Activating the locomotive wakes every part added beneath it in the same step.
        /// </summary>
        private static void Spawn(Component loco) => loco.gameObject.SetActive(true);

        /// <summary>Sets a private [SerializeField] as the prefab's saved value would.</summary>
        private static Material Mat(string name) => new Material(Shader.Find("Standard")) { name = name };

        /// <summary>
        /// One second of silent audio, named so the asserts can tell the clips apart.
        /// </summary>
        private static AudioClip Clip(string name) => AudioClip.Create(name, 44100, 1, 44100, false);

        private static float Emission(Renderer renderer)
        {
            // Reads the renderer's own property block rather than its shared material, so only a
            // per-renderer emission override shows; the red channel stands for the level.
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block.GetColor("_EmissionColor").r;
        }

        [Fact]
        public void TimedLightShow_FlashesFromSixPmForSixHoursWithTurbineFollowingBrakePipe()
        {
            // A clock driver lets the show read the time of day; 17:00 is before the six o'clock
            // start.
            new GameObject("Clock").AddComponent<ClockDriver>();
            TimeWeather.Now = new GameDateTime(17f);
            var keys = Loco("3000");
            // 65 psi keeps the turbine running; 0.25 + 0.5 × 0.75 gives the pitch 0.625 read
            // below.
            keys.GetComponent<LocomotiveAirSystem>().BrakeLine.Pressure = 65f;
            var light = Part<Light>(keys, "Beacon");
            light.intensity = 0f;
            var turbine = light.gameObject.AddComponent<AudioSource>();
            turbine.clip = Clip("turbine");
            turbine.loop = true;
            turbine.volume = 0f;
            turbine.playOnAwake = false;
            var flare = light.gameObject.AddComponent<LensFlareComponentSRP>();
            var show = light.gameObject.AddComponent<AutoLightController>();
            show.controlledLights = new[] { light };
            show.lensFlares = new[] { flare };
            show.turbineAudio = turbine;
            show.onIntensity = 3f;
            Spawn(keys);

            // 65 psi is half way from 40 to 90: pitch half way from 0.25 to 1.
            Engine.Step(0.1f, 6);
            // At 17:00 the light is dark, yet the turbine already plays at full volume.
            Assert.Equal(0f, light.intensity);
            Assert.True(turbine.isPlaying);
            Assert.Equal(1f, turbine.volume);
            Assert.Equal(0.625f, turbine.pitch, 3);

            // 18:30 is inside the window: 1.2 s in, the light is at onIntensity 3 with its flare
            // on, and the pitch is dipped 5 %, 0.625 × 0.95 ≈ 0.594.
            TimeWeather.Now = new GameDateTime(18.5f);
            Engine.Step(0.1f, 12);
            Assert.Equal(3f, light.intensity);
            Assert.True(flare.enabled);
            Assert.Equal(0.625f * 0.95f, turbine.pitch, 3);
            // 1.5 s later the flash is over, with intensity back at 0 and pitch back at 0.625.
            Engine.Step(0.1f, 15);
            Assert.Equal(0f, light.intensity);
            Assert.Equal(0.625f, turbine.pitch, 3);

            // Past midnight the six hours are over: the light stays dark.
            TimeWeather.Now = new GameDateTime(0.5f);
            // Checked after each of forty steps, four seconds, so a single flash cannot fall
            // between checks.
            for (int i = 0; i < 40; i++)
            {
                Engine.Step(0.1f);
                Assert.Equal(0f, light.intensity);
            }

            // 30 psi is below the low end of the 40–90 range, and within 0.8 s the turbine stops.
            keys.GetComponent<LocomotiveAirSystem>().BrakeLine.Pressure = 30f;
            Engine.Step(0.1f, 8);
            Assert.False(turbine.isPlaying);
        }

        [Fact]
        public void BoolKeyLights_FadeWithTheirKey_AndTheDitchBulbFollowsViewAngleDistanceAndZoom()
        {
            var keys = Loco("3000");
            var aux = Part<Light>(keys, "Aux");
            var auxControl = aux.gameObject.AddComponent<AuxLightControl>();
            auxControl.lightKeyValue = "lights";
            auxControl.onIntensity = 2f;
            var cab = Part<Light>(keys, "Cab");
            // The cab light is full at 10; the engine start below dips it.
            var cabControl = cab.gameObject.AddComponent<KeyValueLightController>();
            cabControl.keyValueName = "lights";
            cabControl.maxBrightness = 10f;
            var lamp = Part<MeshRenderer>(keys, "Numberboard");
            // This shared-material colour is what the controller shows when lit, and it turns
            // black when off.
            lamp.sharedMaterial = Mat("Lamp");
            lamp.sharedMaterial.SetColor("_EmissionColor", new Color(1f, 0.5f, 0f));
            lamp.gameObject.AddComponent<KeyValueEmissionController>().keyValueName = "lights";
            var bulb = Part<MeshRenderer>(keys, "DitchBulb");
            bulb.sharedMaterial = Mat("Bulb");
            var ditch = bulb.gameObject.AddComponent<KeyValueDitchLightEmission>();
            ditch.keyValueName = "lights";
            // Linear from 1 at 0 m to 0 at 100 m, so 50 m gives 0.5.
            ditch.intensityCurve = AnimationCurve.Linear(0f, 1f, 100f, 0f);
            var camera = new GameObject("Camera").AddComponent<Camera>();
            // Camera 50 m out along Z, the straight-on view the ditch bulb is checked from.
            camera.transform.position = new Vector3(0f, 0f, 50f);
            Spawn(keys);

            Engine.Step(0.1f);
            Assert.Equal(0f, cab.intensity);
            Assert.Equal(0f, Emission(bulb));
            keys["lights"] = true;
            // 1.1 s of fading brings each light to its full value.
            Engine.Step(0.1f, 11);
            Assert.Equal(2f, aux.intensity);
            Assert.Equal(10f, cab.intensity);
            Assert.Equal(new Color(1f, 0.5f, 0f), lamp.sharedMaterial.GetColor("_EmissionColor"));
            // Straight on at 50 m: the distance curve gives 0.5, so 1 + 57 * 0.5.
            Assert.Equal(29.5f, Emission(bulb), 3);

            // A bulb that starts with its key already on lights from its start, with no error.
            var lateBulb = Part<MeshRenderer>(keys, "DitchBulb2");
            lateBulb.sharedMaterial = Mat("Bulb");
            var late = lateBulb.gameObject.AddComponent<KeyValueDitchLightEmission>();
            late.keyValueName = "lights";
            late.intensityCurve = ditch.intensityCurve;
            Engine.Step(0.1f);
            Assert.Empty(Exceptions);
            Assert.Equal(29.5f, Emission(lateBulb), 3);

            // Zooming in (field of view 20) halves the distance; from 45 degrees off the beam only
            // the minimum multiplier 0.1 is left.
            camera.fieldOfView = 20f;
            Engine.Step(0.1f);
            Assert.Equal(1f + 57f * 0.75f, Emission(bulb), 3);
            camera.fieldOfView = 60f;
            // At (50, 0, 50) the camera is 70.71 m away and 45 degrees off the beam: the curve
            // gives 1 − 70.71/100 ≈ 0.293, which times the 0.1 minimum gives 1 + 57 × 0.1 × 0.293
            // ≈ 2.67.
            camera.transform.position = new Vector3(50f, 0f, 50f);
            Engine.Step(0.1f);
            Assert.Equal(1f + 57f * 0.1f * (1f - 70.71f / 100f), Emission(bulb), 2);

            // The engine start dips the cab light to 2 % and brings it back.
            keys["EngStart"] = true;
            Engine.Step(0.1f, 2);
            // 0.2 s in, the light lies between 0.2, which is 2 % of 10, and 1.5.
            Assert.InRange(cab.intensity, 0.2f, 1.5f);
            // 2.8 s after the start it is back at 10.
            Engine.Step(0.1f, 26);
            Assert.Equal(10f, cab.intensity);

            // Switched off during the dip of a second start, it still fades to dark.
            keys["EngStart"] = false;
            keys["EngStart"] = true;
            Engine.Step(0.1f);
            // Switched off 0.1 s into the dip; 1.1 s later every light is dark and the
            // numberboard's emission is black.
            keys["lights"] = false;
            Engine.Step(0.1f, 11);
            Assert.Equal(0f, aux.intensity);
            Assert.Equal(0f, cab.intensity);
            Assert.Equal(Color.black, lamp.sharedMaterial.GetColor("_EmissionColor"));
            Assert.Equal(0f, Emission(bulb));
        }

        [Fact]
        public void IntKeyLights_TakeTheColourAndLevelOfTheirKey()
        {
            var keys = Loco("3000");
            var colour = Part<Light>(keys, "Colour");
            var colourControl = colour.gameObject.AddComponent<KeyValueIntLightController>();
            colourControl.keyValueName = "level";
            colourControl.maxIntensity = 4f;
            var dimmable = Part<Light>(keys, "Dimmable");
            dimmable.gameObject.AddComponent<AuxDimmableLightControl>().lightKeyValue = "level";
            dimmable.intensity = 0f;
            Spawn(keys);

            // Level 1 shows the colour light red at 4 and the dimmable light at half, 0.5.
            keys["level"] = 1;
            Engine.Step(0.1f, 12);
            Assert.Equal(Color.red, colour.color);
            Assert.Equal(4f, colour.intensity);
            Assert.Equal(0.5f, dimmable.intensity);

            // Between two lit colours the change is at once.
            keys["level"] = 2;
            Engine.Step(0.1f);
            Assert.Equal(Color.green, colour.color);
            // The dimmable light still fades, reaching 1 for level 2 after 1.2 s in all.
            Engine.Step(0.1f, 11);
            Assert.Equal(1f, dimmable.intensity);

            // Level 0 fades both lights out within 1.2 s.
            keys["level"] = 0;
            Engine.Step(0.1f, 12);
            Assert.Equal(0f, colour.intensity);
            Assert.Equal(0f, dimmable.intensity);
        }

        [Fact]
        public void DitchLights_ActiveLightsBoth_FlashButtonAndHornAlternateThemFor30Seconds()
        {
            var keys = Loco("3000");
            Part<DitchLightController>(keys, "DitchLights");
            Spawn(keys);
            // Active with no flash: both lamps lit steadily.
            keys["DitchLightsActive"] = true;
            Engine.Step(0.1f);
            Assert.True(keys["DitchLightR"].BoolValue && keys["DitchLightL"].BoolValue);

            // The button acts once: the controller clears it within a step and starts alternating
            // with the right lamp lit.
            keys["DitchLightFlashButton"] = true;
            Engine.Step(0.1f);
            Assert.False(keys["DitchLightFlashButton"].BoolValue);
            Assert.True(keys["DitchLightR"].BoolValue && !keys["DitchLightL"].BoolValue);
            // Six steps later, 0.6 s, the lamps have swapped.
            Engine.Step(0.1f, 6);
            Assert.True(!keys["DitchLightR"].BoolValue && keys["DitchLightL"].BoolValue);
            // After 30 s more the alternation ends and both lamps are steady again.
            Engine.Step(0.1f, 300);
            Assert.True(keys["DitchLightR"].BoolValue && keys["DitchLightL"].BoolValue);

            // With the horn toggle on, a blow of the horn flashes them again.
            keys["DitchLightHornToggle"] = true;
            // The horn is blown for one step only; with the toggle on that starts a flash, which
            // after the same 0.6 s shows the swapped pair.
            keys["horn"] = 1f;
            Engine.Step(0.1f);
            keys["horn"] = 0f;
            Engine.Step(0.1f, 6);
            Assert.True(!keys["DitchLightR"].BoolValue && keys["DitchLightL"].BoolValue);
        }

        [Fact]
        public void ClassLights_ClicksAndKeysChooseTheLensColour()
        {
            var keys = Loco("3000");
            // The texture order gives the key its meaning: 0 Off, 1 White, 2 Green, 3 Red.
            var textures = new[] { "Off", "White", "Green", "Red" };
            var off = Mat("Lens off");
            var lit = Mat("Lens lit");
            var marker = Part<MeshRenderer>(keys, "CLFR");
            marker.sharedMaterial = off;
            var toggle = marker.gameObject.AddComponent<ClassLightToggle2>();
            var advanced = Part<MeshRenderer>(keys, "CLA");
            var advancedLight = advanced.gameObject.AddComponent<ClassLightAdvanced>();
            toggle.textures = advancedLight.textures = System.Array.ConvertAll(textures, n => new Texture { name = n });
            toggle.offMaterial = advancedLight.offMaterial = off;
            toggle.coloredMaterial = advancedLight.coloredMaterial = lit;
            Spawn(keys);
            Engine.Step(0.1f);

            // A plain click steps the key from 0 to 1, and the marker takes White on the lit
            // material at once.
            toggle.Activate(new PickableActivateEvent());
            Assert.Equal(1, keys["ClassLight_CLFR"].IntValue);
            Assert.Equal("White", marker.sharedMaterial.mainTexture.name);
            Assert.StartsWith("Lens lit", marker.sharedMaterial.name);
            // The F11 menu's marker button writes the same key.
            keys["ClassLight_CLFR"] = 3;
            // No step follows: the lens changes as soon as the key does.
            Assert.Equal("Red", marker.sharedMaterial.mainTexture.name);
            // A control-click sets the key back to 0 and restores the off material.
            toggle.Activate(new PickableActivateEvent { IsControlDown = true });
            Assert.Equal(0, keys["ClassLight_CLFR"].IntValue);
            Assert.StartsWith("Lens off", marker.sharedMaterial.name);

            // The advanced light shows its colour only while its switch is on.
            Assert.Equal("Off", advanced.sharedMaterial.mainTexture.name);
            // With the switch on and no colour key written, the advanced light shows White.
            keys["ClassLightSwitch"] = true;
            Assert.Equal("White", advanced.sharedMaterial.mainTexture.name);
            // A click writes its own colour key, ClassLightColor_CLA, moving it to 2, Green.
            advancedLight.Activate(new PickableActivateEvent());
            Assert.Equal(2, keys["ClassLightColor_CLA"].IntValue);
            Assert.Equal("Green", advanced.sharedMaterial.mainTexture.name);
            Assert.StartsWith("Lens lit", advanced.sharedMaterial.name);
            keys["ClassLightSwitch"] = false;
            Assert.Equal("Off", advanced.sharedMaterial.mainTexture.name);
        }

        [Fact]
        public void Gyralights_SweepACircleWhileTheirKeysAndHeadlightAllowIt()
        {
            var keys = Loco("3000");
            var gyra = Part<GyralightController>(keys, "Gyralight");
            // The gyralight is driven by GyraM and the packed headlight key; the motor below by
            // GyraM and GyraState.
            gyra.keyValueName = "GyraM";
            gyra.headlightKeyValue = "headlight";
            gyra.amplitude = 10f;
            var motor = Part<GyralightMotorControl>(keys, "GyraMotor");
            motor.firstKeyValueName = "GyraM";
            motor.secondKeyValueName = "GyraState";
            Spawn(keys);
            // GyraM is on, but state R leaves the front wing dark and GyraState is still unset, so
            // neither part moves in 0.5 s.
            keys["GyraM"] = true;
            HeadlightToggleLogic.SetHeadlightState(keys, HeadlightToggleLogic.State.R);
            Engine.Step(0.1f, 5);
            Assert.Equal(Quaternion.identity, gyra.transform.localRotation);
            Assert.Equal(Quaternion.identity, motor.transform.localRotation);

            HeadlightToggleLogic.SetHeadlightState(keys, HeadlightToggleLogic.State.F);
            // Front lit and GyraState 1 now let both parts turn.
            keys["GyraState"] = 1;
            // For each part, two successive steps must give different rotations at the same
            // 10-degree tilt, the circle that amplitude sets.
            foreach (var part in new Component[] { gyra, motor })
            {
                Engine.Step(0.1f);
                var before = part.transform.localRotation;
                Engine.Step(0.1f);
                Assert.NotEqual(before, part.transform.localRotation);
                Assert.Equal(10f, Quaternion.Angle(Quaternion.identity, part.transform.localRotation), 0);
            }

            // With GyraM off the gyralight stops where it is rather than returning to rest.
            keys["GyraM"] = false;
            var held = gyra.transform.localRotation;
            Engine.Step(0.1f, 5);
            Assert.Equal(held, gyra.transform.localRotation);
        }

        [Fact]
        public void Strobes_RotatorSpinsXenonDoubleFlashesAndMarsLightTracesAFigureEight()
        {
            var keys = Loco("3000");
            var rotator = Part<StrobeLightRotator>(keys, "Rotator");
            var xenon = Part<Light>(keys, "Xenon");
            var lens = xenon.gameObject.AddComponent<MeshRenderer>();
            var strobe = xenon.gameObject.AddComponent<XenonStrobe>();
            strobe.strobeLight = xenon;
            strobe.strobeKeyValue = "strobe";
            strobe.defaultMaterial = Mat("Lens");
            strobe.flashMaterial = Mat("Flash");
            var mars = Part<MarsLightController>(keys, "Mars");
            Spawn(keys);

            // 60 RPM is a quarter turn in a quarter second; the Mars light swings about X at half
            // the rate it swings about Z.
            Engine.Step(0.05f, 5);
            Assert.Equal(90f, Quaternion.Angle(Quaternion.identity, rotator.transform.localRotation), 1);
            // At 0.25 s the Z swing is at its 30-degree peak while X, at half the rate, is at 30 ×
            // sin 45° ≈ 21.213.
            Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(21.213f, 0f, 30f), mars.transform.localRotation), 1);
            Engine.Step(0.05f, 5);
            // At 0.5 s Z is back at 0 and X reaches its 30-degree peak.
            Assert.Equal(0f, Quaternion.Angle(Quaternion.Euler(30f, 0f, 0f), mars.transform.localRotation), 1);

            keys["strobe"] = true;
            // Counts off-to-on edges over 34 steps, 1.7 s, and checks that the lens shows the
            // flash material at each.
            int Flashes()
            {
                int flashes = 0;
                bool wasLit = false;
                for (int i = 0; i < 34; i++)
                {
                    Engine.Step(0.05f);
                    if (xenon.enabled && !wasLit)
                    {
                        flashes++;
                        Assert.Equal("Flash", lens.sharedMaterial.name);
                    }
                    wasLit = xenon.enabled;
                }
                return flashes;
            }
            // Two rising edges in the window make the double flash.
            Assert.Equal(2, Flashes());

            // Deactivated and activated again while on, it goes on flashing.
            xenon.gameObject.SetActive(false);
            xenon.gameObject.SetActive(true);
            Assert.Equal(2, Flashes());

            // Turning the key off disables the light and restores the lens material without a
            // step.
            keys["strobe"] = false;
            Assert.False(xenon.enabled);
            Assert.Equal("Lens", lens.sharedMaterial.name);
        }

        [Fact]
        public void AlarmLamps_OverheatLampAndMilnpFollowTheEngine()
        {
            var keys = Loco("3000");
            // 230 °F is written before the simulation and lamp wake, so they start overheated.
            keys["EngTempSim"] = 230f;
            keys.gameObject.AddComponent<EngineTemperatureSimulation>();
            var lamp = Part<MeshRenderer>(keys, "OverheatLamp");
            var indicator = lamp.gameObject.AddComponent<OverheatIndicatorLight>();
            Serialized(indicator, "normalMaterial", Mat("Dark"));
            Serialized(indicator, "overheatMaterial", Mat("Red"));
            Part<MILController>(keys, "MIL");
            Spawn(keys);

            // Stopped with the isolation switch off: the no-power lamp is lit.
            Engine.Step(0.1f, 2);
            Assert.Equal("Red", lamp.sharedMaterial.name);
            Assert.True(keys["ETSOH"].BoolValue);
            Assert.True(keys["MILNP"].BoolValue);

            // At 150 °F with the isolation switch on, the overheat and no-power lamps both clear
            // within 0.2 s.
            keys["EngTempSim"] = 150f;
            keys["isoswitchkv"] = true;
            Engine.Step(0.1f, 2);
            Assert.Equal("Dark", lamp.sharedMaterial.name);
            Assert.False(keys["ETSOH"].BoolValue);
            Assert.False(keys["MILNP"].BoolValue);

            // Running, the lamp stays off whatever the switch says.
            keys["EngRun"] = true;
            keys["isoswitchkv"] = false;
            // No step follows: MILNP reacts to EngRun and isoswitchkv at once.
            Assert.False(keys["MILNP"].BoolValue);
            keys["EngRun"] = false;
            Assert.True(keys["MILNP"].BoolValue);
        }

        [Fact]
        public void AlarmBell_RingsForLocalAlarmsWithCserAndForCoupledLocomotives()
        {
            // Gives a locomotive its alarm bell part with a bell clip and a temperature
            // simulation, then spawns it.
            void Bell(KeyValueObject loco)
            {
                var alarm = Part<EngineOverheatAlarm>(loco, "AlarmBell");
                Serialized(alarm, "overheatAudioClip", Clip("bell"));
                loco.gameObject.AddComponent<EngineTemperatureSimulation>();
                Spawn(loco);
            }

            var a = Loco("3000");
            var b = Loco("3001");
            // A and B are coupled so a fault on B can ring A's bell.
            Car.Couple(a.GetComponent<Car>(), Car.LogicalEnd.B, b.GetComponent<Car>(), Car.LogicalEnd.A);
            // CSER and MILNP are set before spawning, so A wakes with an alarm already on.
            a["CSER"] = true;
            a["MILNP"] = true;
            b["CSER"] = true;
            Bell(a);
            Bell(b);

            // An alarm already on at load rings at once.
            Engine.Step(0.1f);
            var bell = a.GetComponentInChildren<AudioSource>();
            Assert.True(bell.isPlaying && bell.loop);
            Assert.Equal("bell", bell.clip.name);
            // The bell stops as soon as the alarm clears, with no step between.
            a["MILNP"] = false;
            Assert.False(bell.isPlaying);

            // An overheat rings it through ETSOH.
            a["EngTempSim"] = 230f;
            Engine.Step(0.1f);
            Assert.True(bell.isPlaying);
            a["EngTempSim"] = 150f;
            Engine.Step(0.1f);
            Assert.False(bell.isPlaying);

            // A fault on the coupled unit rings this one too, even with this one's CSER off.
            a["CSER"] = false;
            // MILGSD on B rings A's bell within a second even with A's CSER off, and clearing it
            // stops the bell at once.
            b["MILGSD"] = true;
            Engine.Step(0.1f, 10);
            Assert.True(bell.isPlaying);
            b["MILGSD"] = false;
            Assert.False(bell.isPlaying);

            // Reloaded with ETSOH saved on at 204 °F, between the thresholds: cooled, the bell is silent.
            var c = Loco("3002");
            c["CSER"] = true;
            c["ETSOH"] = true;
            c["EngTempSim"] = 204f;
            Bell(c);
            Engine.Step(0.1f);
            // Cooling to 160 °F clears the saved ETSOH within a step and keeps the bell silent.
            c["EngTempSim"] = 160f;
            Engine.Step(0.1f);
            Assert.False(c["ETSOH"].BoolValue);
            Assert.False(c.GetComponentInChildren<AudioSource>().isPlaying);
        }
    }
}
