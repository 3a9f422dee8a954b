/*
 * Tests for the diesel and steam effort overrides, the SD40 enhanced prime mover, wheel slip and
 * sand, the notch tables and amps, the engine and exhaust sounds, and the prime mover enhancer.
 * Diesel builds each locomotive inactive, lets the test add its parts, then activates it. The
 * tests step the engine and check effort, amps, rpm, keys and audio sources. Helpers make short
 * silent clips and an engine sound player with a one-clip profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using GP38Scripts.Control;
using GP38Scripts.RealisticPrimeMover;
using HarmonyLib;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using UnityEngine;
using Xunit;

namespace GP38Scripts.Tests
{
    public class PrimeMoverTests : World
    {
        /// <summary>A running diesel in forward at notch, built inactive as its prefab; build adds the parts.</summary>
        private static DieselLocomotive Diesel(string name, int notch, Action<GameObject> build = null)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<KeyValueObject>();
            var primeMover = go.AddComponent<PrimeMover>();
            primeMover.running = true;
            primeMover.reverser = 1;
            primeMover.notch = notch;
            go.AddComponent<LocomotiveAirSystem>();
            var loco = go.AddComponent<DieselLocomotive>();
            // build runs while the object is still inactive, so the added parts start up together
            // with the locomotive when it is activated.
            build?.Invoke(go);
            go.SetActive(true);
            return loco;
        }

        /// <summary>The game's engine sound on a child, with its own one-clip profile.</summary>
        private static PrimeMoverAudioPlayer Player(GameObject loco)
        {
            var player = Part<PrimeMoverAudioPlayer>(loco, "Engine");
            // The profile sits on the player's own object, and its one loop clip stands in for the
            // game's engine loop.
            player.profile = player.gameObject.AddComponent<PrimeMoverAudioProfile>();
            player.profile.loop = Clip("GameLoop");
            return player;
        }

        /// <summary>
        /// The first AudioSource in the player's hierarchy, which the tests read as the running
        /// loop.
        /// </summary>
        private static AudioSource LoopA(PrimeMoverAudioPlayer player) => player.GetComponentsInChildren<AudioSource>()[0];

        /// <summary>
        /// 1000 samples, one channel, at 1000 Hz: a one-second clip that is not streamed.
        /// </summary>
        private static AudioClip Clip(string name) => AudioClip.Create(name, 1000, 1, 1000, false);

        /// <summary>
        /// Makes count clips named name0 to name(count-1), one for each notch or transition.
        /// </summary>
        private static AudioClip[] Clips(string name, int count) => Enumerable.Range(0, count).Select(n => Clip(name + n)).ToArray();

        [Fact]
        public void TractiveEffortOverride_ScalesByNotchAndReverser_StandsAsideForTheAI_ControllerSwingsIt()
        {
            EnableMod();
            var loco = Diesel("GP38", 4, go =>
                Part<TractiveEffortOverride>(go, "TractiveEffort").gameObject.AddComponent<TractiveEffortController>().baseTractiveEffort = 40000f);
            loco.primeMover.tractiveEffort = 1000f;
            Engine.Step(0.5f);
            // The controller swings the effort by 10000 lb around its base; notch 4 of 8 gives half.
            float effort = (40000f + Mathf.Sin(Time.time) * 10000f) * 0.5f;
            Assert.Equal(effort, loco.CalculateTractiveEffort(0f), 1);
            // A reverser of -1 negates the effort and 0 zeroes it, so direction comes from the
            // reverser alone.
            loco.primeMover.reverser = -1;
            Assert.Equal(-effort, loco.CalculateTractiveEffort(0f), 1);
            loco.primeMover.reverser = 0;
            Assert.Equal(0f, loco.CalculateTractiveEffort(0f));

            // The AI engineer on any locomotive of the consist leaves the game's own effort.
            loco.primeMover.reverser = 1;
            // Only the coupled second locomotive carries the AI orders (mode 2), yet the lead's
            // override steps aside and returns the prime mover's 1000 lb.
            var other = Diesel("Other", 0);
            Car.Couple(loco, Car.LogicalEnd.B, other, Car.LogicalEnd.A);
            other.KeyValueObject["aiOrders"] = Value.Dictionary(new Dictionary<string, Value> { ["mode"] = 2 });
            Assert.Equal(1000f, loco.CalculateTractiveEffort(0f));

            var go = new GameObject("Mogul");
            go.SetActive(false);
            go.AddComponent<KeyValueObject>();
            var engine = go.AddComponent<SteamEngine>();
            engine.regulator = 0.5f;
            engine.reverser = -0.8f;
            var steam = go.AddComponent<SteamLocomotive>();
            go.AddComponent<TractiveEffortOverride>().customTractiveEffort = 30000f;
            go.SetActive(true);
            // The expected values follow the reverser's sign, not its size: 30000 × 0.5 regulator
            // = 15000, negative for -0.8. A reverser of 0.05 counts as neutral and gives 0.
            Assert.Equal(-15000f, steam.CalculateTractiveEffort(0f));
            engine.reverser = 0.05f;
            Assert.Equal(0f, steam.CalculateTractiveEffort(0f));
        }

        [Fact]
        public void SD40EnhancedPrimeMover_TablesHorsepowerCapSpeedTransitionsWheelSlipAndSwitches()
        {
            EnableMod();
            // The two transition clips go into the audio part's serialized private fields, so the
            // one-shots can be checked by identity.
            AudioClip up = Clip("TransitionUp"), down = Clip("TransitionDown");
            SD40SpeedTransitionAudio transitionAudio = null;
            PrimeMoverAudioPlayer player = null;
            var loco = Diesel("SD40", 4, go =>
            {
                go.AddComponent<TractiveEffortOverride>();
                go.AddComponent<WheelStateToKey>();
                go.AddComponent<SD40EnhancedPrimeMover>();
                transitionAudio = Part<SD40SpeedTransitionAudio>(go, "TransitionAudio");
                Serialized(transitionAudio, "speedTransitionUpClip", up);
                Serialized(transitionAudio, "speedTransitionDownClip", down);
                player = Player(go);
            });
            var keys = loco.KeyValueObject;
            var primeMover = loco.primeMover;
            keys["CSGF"] = true;
            // With only CSGF on, effort stays 0 through 1.2 s. Once CSER is also on, one step
            // gives the table's notch-4 values.
            Engine.Step(0.1f, 12);
            Assert.Equal(0f, loco.CalculateTractiveEffort(0f));
            keys["CSER"] = true;
            Engine.Step(0.1f);
            // Notch 4 at a standstill: the table's effort and amps, at the notch's rpm.
            Assert.Equal(85000f, loco.CalculateTractiveEffort(0f));
            Assert.Equal(748f, primeMover.amps);
            Assert.Equal(550f, primeMover.rpms);
            // isoswitchkv on cuts the effort to 0. It is switched off again before the speed
            // checks.
            keys["isoswitchkv"] = true;
            Engine.Step(0.1f);
            Assert.Equal(0f, loco.CalculateTractiveEffort(0f));
            keys["isoswitchkv"] = false;

            // Up through 23 mph: the power dips and builds again, capped by horsepower (1020 hp at 30 mph).
            loco.velocity = 30f / 2.23694f;
            Engine.Step(0.1f, 3);
            var transitionSource = transitionAudio.GetComponent<AudioSource>();
            // Crossing 23 mph upward plays the up clip once and lifts the loop pitch above the
            // holder's base pitch.
            Assert.Equal(new[] { up }, transitionSource.PlayingOneShots);
            Assert.True(LoopA(player).pitch > player.GetComponent<RandomPitchHolder>().BasePitch);
            // Effort is 0 during the dip, 0.8 s after the crossing.
            Engine.Step(0.1f, 5);
            Assert.Equal(0f, loco.CalculateTractiveEffort(0f));
            Engine.Step(0.1f, 40);
            // Horsepower cap: 1020 × 375 / 30 = 12750 lb, with 275 A to match.
            Assert.Equal(1020f * 375f / 30f, loco.CalculateTractiveEffort(0f), 0);
            Assert.Equal(275f, primeMover.amps, 1);
            // Falling back to 15 mph crosses 23 mph downward and plays only the down clip.
            loco.velocity = 15f / 2.23694f;
            Engine.Step(0.1f);
            Assert.Equal(new[] { down }, transitionSource.PlayingOneShots);
            // The run waits 4.6 s for power to rebuild, then takes the effort as the baseline for
            // the slip checks.
            Engine.Step(0.1f, 46);
            float tractiveEffort = loco.CalculateTractiveEffort(0f);

            // Slip: effort cut to 15 % and sand asked for, until the wheels hold again and it recovers.
            loco.WheelState = CarWheelState.Slip;
            // After 2 s of slip both keys are set and the effort is 15 % of the baseline.
            Engine.Step(0.1f, 20);
            Assert.True(keys["wheelSlip"].BoolValue);
            Assert.True(keys["sandwheelslipcontrol"].BoolValue);
            Assert.Equal(tractiveEffort * 0.15f, loco.CalculateTractiveEffort(0f), 0);
            loco.WheelState = CarWheelState.Tracking;
            // After 15 s of tracking the sand request clears and the full baseline effort is back.
            Engine.Step(0.1f, 150);
            Assert.False(keys["sandwheelslipcontrol"].BoolValue);
            Assert.Equal(tractiveEffort, loco.CalculateTractiveEffort(0f), 0);
        }

        [Fact]
        public void WheelStateAndSand_SlipInKeys_SandRaisesFrictionAndReachesFollowers_RunsOut()
        {
            EnableMod();
            var lead = Diesel("Lead", 8, go =>
            {
                go.AddComponent<WheelStateToKey>();
                go.AddComponent<SandLogic>();
                go.AddComponent<LocomotiveSandSystem>().sandConsumptionRate = 50f;
            });
            // 27000 lb is more than dry rail holds on 100000 lb (0.25), less than sanded rail.
            lead.weightOnDrivers = 100000f;
            lead.primeMover.tractiveEffort = 27000f;
            var trailing = Diesel("Trailing", 8);
            // The trailing unit is in MU with its air cut out, and the sand key still reaches it.
            trailing.KeyValueObject["mu"] = true;
            trailing.GetComponent<LocomotiveAirSystem>().IsCutOut = true;
            trailing.GetComponent<LocomotiveAirSystem>().IsMuEnabled = true;
            Car.Couple(lead, Car.LogicalEnd.B, trailing, Car.LogicalEnd.A);
            new GameObject("TrainController").AddComponent<TrainController>().SelectedCar = lead;
            var keys = lead.KeyValueObject;
            Engine.Step(0.1f, 2);
            Assert.True(keys["wheelSlip"].BoolValue);
            Assert.False(keys["wheelLock"].BoolValue);

            // Setting sandswitch turns on sand for the lead and the trailing unit at once, with no
            // step needed.
            keys["sandswitch"] = true;
            Assert.True(keys["sand"].BoolValue);
            Assert.True(trailing.KeyValueObject["sand"].BoolValue);
            Engine.Step(0.1f);
            Assert.False(keys["wheelSlip"].BoolValue);
            Engine.DrawGUI();
            Assert.NotNull(GUIRecorder.Find("Sand System: ACTIVE"));

            // 2.1 s more at a consumption rate of 50 brings sandLevel to 0, and the sand key drops
            // with it.
            Engine.Step(0.1f, 21);
            Assert.Equal(0f, keys["sandLevel"].FloatValue);
            Assert.False(keys["sand"].BoolValue);
            Engine.DrawGUI();
            Assert.NotNull(GUIRecorder.Find("Sand System: inactive"));
            // An empty box gives dry rail again, and the wheels slip.
            Engine.Step(0.1f);
            Assert.True(keys["wheelSlip"].BoolValue);
        }

        [Fact]
        public void PrimeMoverTablesAndAmps_NewPrimeMoversGetTheTables_AmpsScaleTo1500()
        {
            // This prime mover is made before the mod is enabled, so it keeps the game's notch
            // table while after gets the new one.
            var before = Diesel("Before", 4).primeMover;
            EnableMod();
            var after = Diesel("After", 4).primeMover;
            before.startingTractiveEffort = after.startingTractiveEffort = 60000;
            Engine.Step(0.1f, 20);
            // Nine rpm entries, notch 0 to 8; idle and notch 1 share 318.
            Assert.Equal(new[] { 318, 318, 388, 497, 570, 636, 726, 829, 904 },
                (int[])AccessTools.Field(typeof(PrimeMover), "_notchToRpm").GetValue(after));
            // Notch 4 is 55 % power in the new table, 35 % in the game's; full effort below 10 mph.
            Assert.Equal(825f, after.CalculateAmps(5f), 1);
            Assert.Equal(412.5f, after.CalculateAmps(20f), 1);
            Assert.Equal(525f, before.CalculateAmps(5f), 1);
        }

        [Fact]
        public void EngineSound_RandomPitch_SpecialEnginesGetTheirClips_FuelStopsAndRestoresIt()
        {
            EnableMod();
            // Nine loops, one for each notch from 0 to 8.
            var loops = Clips("Notch", 9);
            PrimeMoverAudioPlayer special = null, plain = null;
            var loco = Diesel("Special", 0, go =>
            {
                go.AddComponent<SpecialPrimeMoverModifier>();
                go.AddComponent<CustomPrimeMoverAudioProfile>().notchLoops = loops;
                special = Player(go);
            });
            Diesel("Plain", 0, go => plain = Player(go));
            var holder = special.GetComponent<RandomPitchHolder>();
            // Each engine gets its own random pitch within ±2 %, whether or not it has the special
            // modifier.
            Assert.InRange(holder.Pitch, 0.98f, 1.02f);
            Assert.True(LoopA(special).isPlaying);
            // At notch 0 the special engine plays loops[0] at exactly the holder's pitch.
            Assert.Same(loops[0], LoopA(special).clip);
            Assert.Equal(holder.Pitch, LoopA(special).pitch);
            Assert.InRange(plain.GetComponent<RandomPitchHolder>().Pitch, 0.98f, 1.02f);
            Assert.True(LoopA(plain).isPlaying);

            loco.primeMover.notch = 1;
            Engine.Step(0.1f);
            // A notch change keeps the loop at the random pitch.
            Assert.Equal(holder.Pitch, LoopA(special).pitch);

            // Running out of fuel stops the loop. Refuelling restarts it with the current notch's
            // clip, loops[1].
            loco.primeMover.HasFuel = false;
            Engine.Step(0.1f);
            Assert.False(LoopA(special).isPlaying);
            loco.primeMover.HasFuel = true;
            Engine.Step(0.1f);
            Assert.True(LoopA(special).isPlaying);
            Assert.Same(loops[1], LoopA(special).clip);
            // Only one FuelStateManager is present after the fuel cycle.
            Assert.Single(loco.GetComponents<FuelStateManager>());
        }

        [Fact]
        public void ExhaustSound_LoopPerNotchWithTransitions_VolumeFromAmps_PitchFromTheEngine_WhileFuelLasts()
        {
            EnableMod();
            var loops = Clips("Loop", 9);
            // Eight transitions link the nine notch loops, in each direction.
            var ups = Clips("Up", 8);
            AudioSource a = null, b = null;
            PrimeMoverAudioPlayer player = null;
            var loco = Diesel("GP38", 0, go =>
            {
                go.AddComponent<SpecialPrimeMoverModifier>();
                go.AddComponent<CustomPrimeMoverAudioProfile>().notchLoops = Clips("Engine", 9);
                player = Player(go);
                var exhaust = Part<ExhaustAudioController>(go, "Exhaust");
                exhaust.notchLoops = loops;
                exhaust.transitionsUp = ups;
                exhaust.transitionsDown = Clips("Down", 8);
                Serialized(exhaust, "sourceA", a = Part<AudioSource>(exhaust.gameObject, "A"));
                Serialized(exhaust, "sourceB", b = Part<AudioSource>(exhaust.gameObject, "B"));
            });
            // Single throws unless exactly one of A and B is playing and audible, so each use also
            // checks that no crossfade is left half done.
            AudioSource Audible() => new[] { a, b }.Single(s => s.isPlaying && s.volume > 0f);
            // 750 of 1500 A is half way to the top volume of 0.75.
            loco.primeMover.amps = 750f;
            Engine.Step(0.1f, 5);
            Assert.Same(loops[0], Audible().clip);
            // 0.75 × 750 / 1500 = 0.375.
            Assert.Equal(0.375f, Audible().volume, 3);
            Assert.Equal(player.GetComponent<RandomPitchHolder>().Pitch, Audible().pitch);

            loco.primeMover.notch = 1;
            // Moving from notch 0 to 1 plays ups[0] within 0.4 s. After 1 s more loops[1] plays
            // and loops.
            Engine.Step(0.1f, 4);
            Assert.Same(ups[0], Audible().clip);
            Engine.Step(0.1f, 10);
            Assert.Same(loops[1], Audible().clip);
            Assert.True(Audible().loop);

            loco.primeMover.HasFuel = false;
            Engine.Step(0.1f);
            // Without fuel both sources stop.
            Assert.False(a.isPlaying || b.isPlaying);
        }

        [Fact]
        public void PrimeMoverEnhancer_RunsItsStagesAndWritesRpmAmpsAndEffort()
        {
            // The mod is not enabled here; the enhancer is called directly.
            var primeMover = Diesel("GP38", 8).primeMover;
            primeMover.startingTractiveEffort = 83100;
            float effort = 0f;
            // 300 steps of 0.1 s (30 s) give rpm time to settle at notch 8.
            for (int i = 0; i < 300; i++)
            {
                Engine.Step(0.1f);
                effort = PrimeMoverEnhancer.CalculateEnhancedTractiveEffort(primeMover, 5f);
            }
            Assert.InRange(primeMover.rpms, 850f, 900f);
            Assert.True(primeMover.amps > 0f);
            Assert.True(effort > 0f);
            // The returned effort matches the prime mover's tractiveEffort, so the call writes its
            // result back.
            Assert.Equal(primeMover.tractiveEffort, effort);
            // Once the engine stops, the effort and rpm both go to 0.
            primeMover.running = false;
            Assert.Equal(0f, PrimeMoverEnhancer.CalculateEnhancedTractiveEffort(primeMover, 5f));
            Assert.Equal(0f, primeMover.rpms);
            // Full starting effort at 0 mph. At 20 mph the expected 56250 equals 3000 × 375 / 20,
            // the same horsepower-to-effort form as the SD40 cap.
            Assert.Equal(83100f, PrimeMoverEnhancer.CalculateMaxTractiveEffort(0f, 83100));
            Assert.Equal(56250f, PrimeMoverEnhancer.CalculateMaxTractiveEffort(20f, 83100));
        }
    }
}
