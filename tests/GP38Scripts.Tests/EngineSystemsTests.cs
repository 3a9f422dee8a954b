/*
 * Exercises the GP38 engine systems on bare diesel locomotives: temperature and its throttle cap,
 * the overheat bell, cooling fans, the generator field, the compressor and cylinder with the
 * engine stopped, the ammeter, smoke and exhaust, the layshaft, MU hoses, couplers and trucks.
 * Diesel builds each locomotive inactive with its key store, prime mover, air system and
 * DieselLocomotive, lets the test add parts, then activates it so the parts wake on a complete
 * car. Tests then couple cars, write keys or engine values and advance time with Engine.Step
 * before asserting. Playing finds the source playing a given clip.
 */
using System;
using System.Linq;
using Audio;
using GP38Scripts.AnimationControl;
using GP38Scripts.Diesel;
using GP38Scripts.MUHose;
using GP38Scripts.Trucks;
using KeyValue.Runtime;
using Model;
using Model.Database;
using Model.Physics;
using RollingStock;
using RollingStock.Steam;
using UnityEngine;
using UnityEngine.VFX;
using Xunit;

namespace GP38Scripts.Tests
{
    public class EngineSystemsTests : World
    {
        /// <summary>A diesel built as its prefab is; parts adds the mod's components before it goes live.</summary>
        private static DieselLocomotive Diesel(string name, out KeyValueObject keys, Action<GameObject> parts = null)
        {
            var go = new GameObject(name);
            // The object stays inactive while parts runs, so the added parts and the locomotive
            // all wake together when it is activated.
            go.SetActive(false);
            keys = go.AddComponent<KeyValueObject>();
            go.AddComponent<PrimeMover>();
            go.AddComponent<LocomotiveAirSystem>();
            var loco = go.AddComponent<DieselLocomotive>();
            // parts may be null for a plain locomotive.
            parts?.Invoke(go);
            go.SetActive(true);
            return loco;
        }

        /// <summary>
        /// Five-second mono clips at 44100 Hz, long enough to still be playing after the short runs
        /// of steps here.
        /// </summary>
        private static AudioClip Clip(string name) => AudioClip.Create(name, 5 * 44100, 1, 44100, false);

        /// <summary>
        /// SingleOrDefault gives null when no source is playing the clip and throws if more than
        /// one is.
        /// </summary>
        private static AudioSource Playing(AudioClip clip) =>
            UnityEngine.Object.FindObjectsOfType<AudioSource>().SingleOrDefault(s => s.clip == clip && s.isPlaying);

        [Fact]
        public void EngineTemperature_HeatsUnderLoadCapsTheThrottleWhenOverheatedAndResyncsWithTheLeadOnceCool()
        {
            var lead = Diesel("Lead", out _);
            var unit = Diesel("Unit", out var keys, go => Part<EngineTemperatureSimulation>(go, "Engine"));
            // The saved temperature is written before the first step, for the simulation to
            // restore.
            keys["EngTempSim"] = 207f;
            ((LocomotiveAirSystem)unit.air).IsMuEnabled = true;
            Car.Couple(lead, Car.LogicalEnd.B, unit, Car.LogicalEnd.A);
            lead.primeMover.notch = unit.primeMover.notch = 8;
            // Notch 8 with 1500 amps on the unit is the full load that heats it.
            unit.primeMover.amps = 1500f;

            // The saved temperature is restored and climbs under full load until 208 caps the throttle.
            Engine.Step(1f);
            // The first second adds between 0.01 and 0.1 degrees to the saved 207.
            Assert.InRange(keys["EngTempSim"].FloatValue, 207.01f, 207.1f);
            // Thirty more seconds take it past 208, and the unit's notch is capped at 4 while the
            // lead stays at 8.
            Engine.Step(1f, 30);
            Assert.InRange(keys["EngTempSim"].FloatValue, 208f, 209f);
            Assert.Equal(4, unit.primeMover.notch);

            // Unloaded it cools; at 200 the unit takes the lead's notch again.
            unit.primeMover.amps = 0f;
            // Six hundred one-second steps with no amps.
            Engine.Step(1f, 600);
            Assert.True(keys["EngTempSim"].FloatValue <= 200f);
            Assert.Equal(8, unit.primeMover.notch);
        }

        [Fact]
        public void EngineTemperature_ConditionMultiplierIsLowestForANewEngine()
        {
            var fresh = Diesel("New", out var freshKeys, go => Part<EngineTemperatureSimulation>(go, "Engine"));
            var worn = Diesel("Worn", out var wornKeys, go => Part<EngineTemperatureSimulation>(go, "Engine"));
            // fresh keeps the default condition; worn is set to 0.3.
            worn.Condition = 0.3f;
            Engine.Step(0.1f);
            // The new engine's multiplier is 0.75 against 1 for the worn one.
            Assert.Equal(0.75f, freshKeys["EngTempSim_CondMult"].FloatValue, 3);
            Assert.Equal(1f, wornKeys["EngTempSim_CondMult"].FloatValue, 3);
        }

        [Fact]
        public void AlarmBell_AUnitCutFromTheConsistStopsRingingTheBellOnRefresh()
        {
            EngineOverheatAlarm alarm = null;
            var lead = Diesel("Lead", out _, go =>
            {
                alarm = Part<EngineOverheatAlarm>(go, "AlarmBell");
                // Only the lead's alarm has a bell clip, so the bell that rings is the lead's.
                Serialized(alarm, "overheatAudioClip", Clip("bell"));
            });
            var unit = Diesel("Unit", out var unitKeys, go => Part<EngineOverheatAlarm>(go, "AlarmBell"));
            Car.Couple(lead, Car.LogicalEnd.B, unit, Car.LogicalEnd.A);
            // CSER and MILGSD on the trailing unit make the lead's bell ring within 1.1 s.
            unitKeys["CSER"] = true;
            unitKeys["MILGSD"] = true;
            Engine.Step(0.1f, 11);
            var bell = alarm.GetComponent<AudioSource>();
            Assert.True(bell.isPlaying);

            // The faulty unit is cut off and a boxcar takes its place.
            Car.Couple(lead, Car.LogicalEnd.B, new GameObject("Boxcar").AddComponent<Car>(), Car.LogicalEnd.A);
            // The refresh is called directly, and the bell stops with no step.
            alarm.RefreshTrainlineConnections();
            Assert.False(bell.isPlaying);
        }

        [Fact]
        public void CoolingFans_SpinAndSoundWithEngineRpmAndCoolTheEngine()
        {
            CoolingFanController fan = null;
            CoolingFanController2 fan2 = null;
            (AudioSource, Transform) SoundAndBlades(Component f)
            {
                // Each fan gets a source that does not play on awake and a Blades child to turn.
                var source = f.gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.clip = Clip("fan");
                return (source, Child(f.gameObject, "Blades").transform);
            }
            var loco = Diesel("GP38", out var keys, go =>
            {
                // A temperature simulation whose EngTempSim the fans lower.
                go.AddComponent<EngineTemperatureSimulation>();
                fan = Part<CoolingFanController>(go, "Fan1");
                (fan.audioSource, fan.fanTransform) = SoundAndBlades(fan);
                fan2 = Part<CoolingFanController2>(go, "Fan2");
                (fan2.audioSource, fan2.fanTransform) = SoundAndBlades(fan2);
            });
            keys["EngRun"] = true;
            // At 171 fan 1 runs; it cools the engine to 160 and then turns off.
            keys["EngTempSim"] = 171f;
            // Fan 2's status is written directly rather than decided by temperature.
            keys["CoolingFanStatus_Fan2"] = true;
            loco.primeMover.rpms = 900f;

            // Both fans reach the engine's 900 / 3.8 rpm in their five-second spin-up.
            Engine.Step(0.1f, 55);
            Assert.Equal(900f / 3.8f, keys["CoolingFanRPM_Fan1"].FloatValue, 2);
            Assert.Equal(900f / 3.8f, fan2.CurrentSpeedFan2RPM, 2);
            // A further 24.5 s, 30 s in all.
            Engine.Step(0.1f, 245);
            Assert.True(keys["CoolingFanStatus_Fan1"].BoolValue);
            foreach (var source in new[] { fan.audioSource, fan2.audioSource })
            {
                Assert.True(source.isPlaying && source.loop);
                // Both looping sounds play at a pitch between 0.92 and 0.95.
                Assert.InRange(source.pitch, 0.92f, 0.95f);
            }
            Assert.NotEqual(Quaternion.identity, fan.fanTransform.localRotation);
            Assert.True(keys["EngTempSim"].FloatValue < 170f);

            // The fan cools the engine to 160, turns off and winds down; the second fan keeps its state.
            Engine.Step(1f, 250);
            Assert.True(keys["EngTempSim"].FloatValue <= 160f);
            Assert.False(keys["CoolingFanStatus_Fan1"].BoolValue);
            Assert.False(fan.audioSource.isPlaying);
            // Fan 2 keeps playing because its status key is never cleared.
            Assert.True(fan2.audioSource.isPlaying);
        }

        [Fact]
        public void GeneratorField_SwitchRunsThePrimeMoverAcrossTheMuConsist()
        {
            var lead = Diesel("Lead", out var leadKeys, go => Part<GeneratorField>(go, "GF"));
            var unit = Diesel("Unit", out var unitKeys, go => Part<GeneratorField>(go, "GF"));
            // The trailing unit's own switch starts off.
            unitKeys["CSGFSwitch"] = false;
            ((LocomotiveAirSystem)unit.air).IsMuEnabled = true;
            Car.Couple(lead, Car.LogicalEnd.B, unit, Car.LogicalEnd.A);

            // After one step the lead's switch and CSGF are on and it runs, while the unit stays
            // stopped.
            Engine.Step(0.1f);
            Assert.True(leadKeys["CSGFSwitch"].BoolValue && leadKeys["CSGF"].BoolValue && lead.primeMover.running);
            Assert.False(unit.primeMover.running);

            // Once the consist is set up the trailing unit follows the lead.
            Engine.Step(0.1f, 15);
            Assert.True(unitKeys["CSGF"].BoolValue && unit.primeMover.running);
            // Turning the trailing unit's own switch off is undone by the lead.
            unitKeys["CSGFSwitch"] = true;
            // True, then false, with no step between or after; the unit stays on.
            unitKeys["CSGFSwitch"] = false;
            Assert.True(unitKeys["CSGF"].BoolValue && unit.primeMover.running);
            // Turning the lead's switch off stops both units at once, with no step.
            leadKeys["CSGFSwitch"] = false;
            Assert.False(lead.primeMover.running);
            Assert.False(unit.primeMover.running);
        }

        [Fact]
        public void DeadAir_CompressorFollowsTheEngineAndTheCylinderDrainsWithTheReservoir()
        {
            var loco = Diesel("GP38", out var keys, go => go.AddComponent<DeadAirControl>());
            var air = (LocomotiveAirSystem)loco.air;
            Engine.Step(1f, 2);

            // These asserts follow the key writes without a step, so the limits change as the keys
            // are written.
            keys["EngStart"] = true;
            keys["EngRun"] = true;
            // Running gives compressor limits of 128 to 140.
            Assert.Equal((128f, 140f), (air.compressorLimitLower, air.compressorLimitUpper));
            keys["EngStop"] = true;
            // Stopped gives limits of zero.
            Assert.Equal((0f, 0f), (air.compressorLimitLower, air.compressorLimitUpper));

            // Both start at 60 and settle for one step.
            air.MainReservoir.Pressure = air.BrakeCylinder.Pressure = 60f;
            Engine.Step(0.1f);
            // Each drop in the reservoir, to 50 and then 40, pulls the cylinder to the same value
            // in one step.
            foreach (var pressure in new[] { 50f, 40f })
            {
                air.MainReservoir.Pressure = pressure;
                Engine.Step(0.1f);
                Assert.Equal(pressure, air.BrakeCylinder.Pressure);
            }
        }

        [Fact]
        public void Ammeter_NeedleFollowsAmpsAndRestsAtZeroInNeutral()
        {
            DieselStats needle = null;
            var loco = Diesel("GP38", out var keys, go => needle = Part<DieselStats>(go, "Ammeter"));
            // The needle's rest rotation.
            var zero = Quaternion.Euler(0f, -90f, -25.477f);
            loco.primeMover.amps = 750f;

            // With the reverser unset, 750 amps still leave the needle at rest.
            Engine.Step(0.1f);
            Assert.Equal(0f, Quaternion.Angle(zero, needle.transform.localRotation), 1);
            keys["reverser"] = 1;
            Engine.Step(0.1f);
            // With the reverser at 1, the needle turns half of 25.477 + 136.488 = 161.965 degrees,
            // about 80.98, checked to the whole degree.
            Assert.Equal((136.488f + 25.477f) / 2f, Quaternion.Angle(zero, needle.transform.localRotation), 0);
        }

        [Fact]
        public void SmokeAndExhaust_StartupSmokeAndPlumeFollowTheEngine()
        {
            // Before the smoke asset is loaded an exhaust has nothing to drive, and raises nothing.
            Diesel("Bare", out _, go => Part<CustomDieselExhaustController>(go, "Exhaust"));
            // Exceptions stays empty through the step.
            Engine.Step(0.1f);
            Assert.Empty(Exceptions);

            // An asset with the name "Smoke VFX Graph" exists from here on, for the locomotive
            // built below.
            new VisualEffectAsset { name = "Smoke VFX Graph" };
            var profile = ScriptableObject.CreateInstance<CustomSmokeEffectProfile>();
            // Rate runs 0 to 100 over output 0 to 1; the other curves run 1 to 2.
            profile.rateCurve = AnimationCurve.Linear(0f, 0f, 1f, 100f);
            profile.velocityCurve = profile.lifetimeCurve = profile.sizeCurve = profile.turbulenceCurve = AnimationCurve.Linear(0f, 1f, 1f, 2f);
            profile.colorGradient = new Gradient();
            SteamChuffParticleController chuff = null;
            CustomDieselExhaustController exhaust = null;
            PrimeMoverAudioPlayer clonedPlayer = null;
            var loco = Diesel("GP38", out var keys, go =>
            {
                var smoke = Part<GP38SmokeController>(go, "Smoke");
                chuff = Part<SteamChuffParticleController>(smoke.gameObject, "Chuff");
                exhaust = Part<CustomDieselExhaustController>(go, "Exhaust");
                exhaust.profile = profile;
                // The PrimeMoverAudioPlayer under the Exhaust(Clone) part must be disabled after
                // the first step.
                var clone = Part<ExhaustParticleCloner>(go, "Exhaust(Clone)");
                clonedPlayer = Part<PrimeMoverAudioPlayer>(clone.gameObject, "PrimeMover");
            });
            var plume = exhaust.GetComponentInChildren<VisualEffect>();

            Engine.Step(0.1f);
            Assert.False(clonedPlayer.enabled);
            // Before start-up there is no chuff and no plume.
            Assert.False(chuff.gameObject.activeSelf || plume.isPlaying);

            // Start-up smoke puffs after five seconds; the plume plays once off idle and grows with output.
            keys["EngStart"] = true;
            loco.IsIdle = false;
            exhaust.NormalizedExhaustOutput = 1f;
            // Sixty steps of 0.1 s make six seconds, past the five-second delay; with output 1 the
            // rate lies between 60 and 80.
            Engine.Step(0.1f, 60);
            Assert.True(chuff.gameObject.activeSelf && chuff.continuous && !chuff.isStopped);
            Assert.True(plume.isPlaying);
            Assert.InRange(plume.GetFloat("Rate"), 60f, 80f);

            // EngStop with no fuel stops both the chuff and the plume in one step.
            keys["EngStop"] = true;
            loco.primeMover.HasFuel = false;
            Engine.Step(0.1f);
            Assert.False(chuff.gameObject.activeSelf || plume.isPlaying);
            // With the particle level at None the plume stays off even with fuel back; finally
            // restores High for the tests that follow.
            Game.Preferences.GraphicsParticleLevel = Game.Preferences.ParticleLevel.None;
            try
            {
                loco.primeMover.HasFuel = true;
                Engine.Step(0.1f);
                Assert.False(plume.isPlaying);
            }
            finally
            {
                Game.Preferences.GraphicsParticleLevel = Game.Preferences.ParticleLevel.High;
            }
        }

        [Fact]
        public void Layshaft_PosedFromTheNotchWithOvershootAndSettle()
        {
            var clip = new AnimationClip { name = "Layshaft" };
            // The clip turns z from 0 to 100 over one second.
            clip.SetCurve("", typeof(Transform), "localEulerAngles.z", AnimationCurve.Linear(0f, 0f, 1f, 100f));
            DieselLayshaftAnimator layshaft = null;
            var loco = Diesel("GP38", out _, go => layshaft = Part<DieselLayshaftAnimator>(go, "Layshaft"));
            // The clip is assigned after the part has woken and before the first step.
            layshaft.animationClip = clip;
            float Angle() => layshaft.transform.localEulerAngles.z;

            Engine.Step(0.02f);
            // At idle the layshaft is posed at 25 degrees.
            Assert.Equal(25f, Angle(), 1);

            loco.primeMover.notch = 8;
            float peak = 0f;
            // 150 steps of 0.02 s make three seconds; the peak reaches 100 and the angle settles
            // back to 50.
            for (int i = 0; i < 150; i++)
            {
                Engine.Step(0.02f);
                peak = Math.Max(peak, Angle());
            }
            Assert.Equal(100f, peak, 1);
            Assert.Equal(50f, Angle(), 1);
        }

        [Fact]
        public void MuHoses_HangLinkToTheCoupledUnitAndSoundByLinePressure()
        {
            var profile = ScriptableObject.CreateInstance<HoseProfile>();
            AudioClip pop = Clip("pop"), disconnect = Clip("disconnect"), connect = Clip("connect");
            profile.popClips.Add(pop);
            profile.disconnectClips.Add(disconnect);
            profile.connectClips.Add(connect);
            var hoseMesh = new GameObject("Hose").AddComponent<MeshRenderer>();
            Transform anchorA = null;

            DieselLocomotive Gp38(string name) => Diesel(name, out _, go =>
            {
                var anchor = Child(go, "MR Left").transform;
                anchor.localPosition = new Vector3(0.6f, 1f, -9f);
                // anchorA keeps the first locomotive's anchor, where the hose is looked for.
                anchorA ??= anchor;
                go.AddComponent<MUHoseManager>();
                var setup = go.AddComponent<GP38MUHoseSetup>();
                (setup.mainHoseProfile, setup.hoseMeshPrefab, setup.mainReservoirLeft) = (profile, hoseMesh, anchor);
            });
            var a = Gp38("A");
            var b = Gp38("B");
            // Both main reservoirs are at 45 PSI, the pressure the pop volume is measured at.
            foreach (var loco in new[] { a, b }) ((LocomotiveAirSystem)loco.air).MainReservoir.Pressure = 45f;
            Car.Couple(a, Car.LogicalEnd.B, b, Car.LogicalEnd.B);

            // 500 steps of 0.02 s give ten seconds for the hose to link and hang.
            Engine.Step(0.02f, 500);
            var hose = anchorA.Find("MU_MainReservoir_Left");
            var mesh = hose.GetComponentInChildren<MeshFilter>().sharedMesh;
            // The hose mesh has 54 vertices.
            Assert.Equal(9 * 6, mesh.vertices.Length);
            // The hose sags below -0.3 in y.
            Assert.True(mesh.vertices.Min(v => v.y) < -0.3f);

            // Parting the air hoses pops at the main reservoir's pressure; joining them again sounds the connect.
            Car.Couple(a, Car.LogicalEnd.B, b, Car.LogicalEnd.B, false);
            Engine.Step(0.02f, 60);
            // At 45 PSI the pop plays at 0.5 and the disconnect at 0.875.
            Assert.Equal(0.5f, Playing(pop).volume, 2);
            Assert.Equal(0.875f, Playing(disconnect).volume, 2);
            Car.Couple(a, Car.LogicalEnd.B, b, Car.LogicalEnd.B);
            Engine.Step(0.02f, 60);
            // Joining again plays the connect clip at full volume.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.clip == connect && s.isPlaying && s.volume == 1f);
        }

        [Fact]
        public void CouplersAndTrucks_AttachmentFollowsItsCouplerAndTrucksAreSwappedByIdentifier()
        {
            var train = new GameObject("TrainController").AddComponent<TrainController>();
            train.PrefabStore = new PrefabStore();
            var blomberg = new GameObject("Blomberg").AddComponent<Wheelset>();
            Part<MeshRenderer>(blomberg.gameObject, "Blomberg frame");
            // Both identifiers map to the Blomberg wheelset, whose frame mesh is its child.
            train.PrefabStore.Trucks["truck_blomberg_a"] = train.PrefabStore.Trucks["truck_blomberg_b"] = blomberg;
            Coupler coupler = null;
            CouplerAttachment lever = null;
            var loco = Diesel("GP38", out var keys, go =>
            {
                Part<Coupler>(go, "Coupler R").end = Car.End.R;
                coupler = Part<Coupler>(go, "Coupler F");
                coupler.end = Car.End.F;
                lever = Part<CouplerAttachment>(go, "Cut lever");
                (lever.attachToEnd, lever.positionOffset, lever.rotationOffset) = (Car.End.F, new Vector3(0.5f, 0f, 0f), new Vector3(0f, 90f, 0f));
                Part<Wheelset>(go, "Truck A").transform.localPosition = new Vector3(0f, 0f, 5f);
                Part<Wheelset>(go, "Truck B").transform.localPosition = new Vector3(0f, 0f, -5f);
                go.AddComponent<LocomotiveTruckSetup>();
            });

            coupler.transform.localPosition = new Vector3(0f, 1f, 10f);
            Engine.Step(0.1f, 5);
            // With the locomotive at the origin and the coupler unrotated, the lever sits at the
            // coupler plus (0.5, 0, 0), which is (0.5, 1, 10).
            Assert.Equal(new Vector3(0.5f, 1f, 10f), lever.transform.position);
            coupler.transform.localRotation = Quaternion.Euler(0f, 10f, 0f);
            Engine.Step(0.1f);
            // Turning the coupler 10 degrees about y turns the offset with it, and the lever's
            // rotation is 10 + 90 = 100 degrees.
            Assert.Equal(coupler.transform.position + coupler.transform.rotation * new Vector3(0.5f, 0f, 0f), lever.transform.position);
            Assert.Equal(Quaternion.Euler(0f, 100f, 0f), lever.transform.rotation);

            // The chosen identifiers are written to keys.
            Assert.Equal("truck_blomberg_a", keys["truckA.identifier"].StringValue);
            Assert.Equal("truck_blomberg_b", keys["truckB.identifier"].StringValue);
            var trucks = loco.GetComponentsInChildren<Wheelset>();
            Assert.Equal(new[] { "Truck A", "Truck B" }, trucks.Select(t => t.name));
            // The trucks keep their names and local positions, and each gains a Blomberg frame
            // child.
            Assert.All(trucks, t => Assert.NotNull(t.transform.Find("Blomberg frame")));
            Assert.Equal(new Vector3(0f, 0f, -5f), trucks[1].transform.localPosition);
        }
    }
}
