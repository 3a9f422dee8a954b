/*
 * Tests the cab audio components of a diesel locomotive. Each test builds a locomotive the way its
 * prefab is laid out, drives it through key values, gauges, the prime mover, the air system or
 * pick events, and then steps the engine in fixed time slices. It then checks which clip each
 * AudioSource plays, at what volume or pitch, and what got written back to the keys. Spawn is the
 * shared builder, and the other helpers make clips, sources and music folders for it. MusicFolder
 * sets a process-wide environment variable, so every boombox spawned after a call reads the newest
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Audio;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using RollingStock;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

namespace GP38Scripts.Tests
{
    /// <summary>
    /// Engine.Step, Child, Serialized, Exceptions, LoadMod and Input come from the World base
    /// class. The assertions depend on how far each Step call advances time, so the step counts
    /// below are worked in seconds.
    /// </summary>
    public class CabAudioTests : World
    {
        /// <summary>
        /// A gauge whose Value the test can set, so speedometer and brake-cylinder readings can
        /// change partway through a test.
        /// </summary>
        private sealed class Gauge : IGauge
        {
            /// <summary>
            /// Read by the audio components through LocomotiveCabControlsHookup, and written freely
            /// by the tests.
            /// </summary>
            public float Value { get; set; }
        }

        /// <summary>
        /// One channel at 1000 samples a second, so the sample count equals the milliseconds asked
        /// for. For example, Clip("fan", 2f) gives 2000 samples, a clip 2 s long.
        /// </summary>
        private static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);

        /// <summary>A diesel built as its prefab: keys, prime mover and air on the root, the parts
        /// build adds, then activated.</summary>
        private static DieselLocomotive Spawn(out KeyValueObject keys, Action<GameObject> build, Action<KeyValueObject> saved = null)
        {
            // The new object is inactive while components are added, so Unity defers Awake and
            // OnEnable until activation, when every part the build callback adds is already
            // present.
            var go = new GameObject("GP38");
            go.SetActive(false);
            keys = go.AddComponent<KeyValueObject>();
            // Saved keys go in before any other component exists, so state such as a key that is
            // already on at spawn is visible when the components first wake.
            saved?.Invoke(keys);
            go.AddComponent<PrimeMover>();
            go.AddComponent<LocomotiveAirSystem>();
            var loco = go.AddComponent<DieselLocomotive>();
            // Parts are usually added on child objects through Child; some tests also put
            // controllers on the root itself.
            build(go);
            // Activating wakes all the components at once, in the hierarchy the prefab would have.
            go.SetActive(true);
            return loco;
        }

        /// <summary>
        /// Adds a source to the object given; a part with several calls gets several sources, found
        /// later in the order they were added.
        /// </summary>
        private static AudioSource Source(GameObject go, AudioClip clip = null, bool loop = false)
        {
            var source = go.AddComponent<AudioSource>();
            // With play-on-awake off, a playing source in any assertion can only have been started
            // by the component under test.
            source.playOnAwake = false;
            source.clip = clip;
            source.loop = loop;
            return source;
        }

        /// <summary>Sets a serialized field as the prefab holds it.</summary>
        private static bool Plays(AudioSource source, AudioClip clip) => source.isPlaying && source.clip == clip;

        /// <summary>A Music folder under a fresh streaming-assets folder with 3-second mp3 files
        /// (16000 bytes a second); returns the files in the order the folder lists them.</summary>
        private static string[] MusicFolder(params string[] names)
        {
            // A new Guid per call gives each test its own folder, so files from an earlier call
            // never show up in a later listing.
            var assets = Path.Combine(Path.GetTempPath(), "GP38Scripts.Tests", Guid.NewGuid().ToString("N"));
            // Process-wide, it stays in force after the call returns; the stale-order test depends
            // on this when it points at a second folder.
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
            Directory.CreateDirectory(Path.Combine(assets, "Music"));
            // 48000 bytes at 16000 bytes a second is a 3-second track, which the end-of-track
            // assertion in the first test relies on.
            foreach (var name in names) File.WriteAllBytes(Path.Combine(assets, "Music", name), new byte[48000]);
            // Tests index into this array to tell which file a saved index should resolve to.
            return Directory.GetFiles(Path.Combine(assets, "Music"), "*.mp3");
        }

        /// <summary>
        /// Spawn returns the locomotive, so the boombox is captured from the build callback
        /// instead. The optional cab callback adds the cab controls to the locomotive root.
        /// </summary>
        private static Boombox SpawnBoombox(out KeyValueObject keys, Action<KeyValueObject> saved = null, Action<GameObject> cab = null)
        {
            Boombox boombox = null;
            Spawn(out keys, go =>
            {
                var part = Child(go, "Boombox");
                var source = Source(part);
                // The boombox and its AudioSource share the child object; audioSource is wired by
                // hand the way the prefab references it.
                boombox = part.AddComponent<Boombox>();
                boombox.audioSource = source;
                cab?.Invoke(go);
            }, saved);
            return boombox;
        }

        [Fact]
        public void Boombox_CabButtonsPlaySkipAndPauseTheShuffledMusicAndTheKnobSetsItsVolume()
        {
            MusicFolder("a.mp3", "b.mp3", "c.mp3");
            PlayButton play = null;
            PauseButton pause = null;
            SkipForwardButton forward = null;
            SkipBackwardButton backward = null;
            VolumeKnob knob = null;
            var boombox = SpawnBoombox(out var keys, cab: go =>
            {
                play = Child(go, "Play").AddComponent<PlayButton>();
                pause = Child(go, "Pause").AddComponent<PauseButton>();
                forward = Child(go, "Forward").AddComponent<SkipForwardButton>();
                backward = Child(go, "Backward").AddComponent<SkipBackwardButton>();
                knob = Child(go, "Knob").AddComponent<VolumeKnob>();
            });
            knob.boombox = boombox;
            var source = boombox.audioSource;
            // Three 0.1 s steps: nothing plays on its own, but a shuffled order with one entry per
            // file has already been stored in the keys.
            Engine.Step(0.1f, 3);
            Assert.False(source.isPlaying);
            Assert.Equal(3, keys["ShuffledTrackOrder"].ArrayValue.Count);

            // A default event means no modifier keys, as a plain click.
            play.Activate(default);
            Engine.Step(0.1f);
            var first = keys["CurrentTrackName"].StringValue;
            Assert.True(source.isPlaying);
            Assert.Equal(first, source.clip.name);
            Assert.Equal("Current Track: " + first, play.TooltipInfo.Text);

            // A skip keeps the music playing: the next track, then back again. The clip it
            // replaces is freed.
            var next = forward.TooltipInfo.Text.Replace("Next Track: ", "");
            // The clip is held here because a skip is expected to destroy the clip it replaces.
            var firstClip = source.clip;
            forward.Activate(default);
            Engine.Step(0.1f);
            forward.Deactivate();
            // After the button is released, two more steps are allowed for the next clip to load
            // and start.
            Engine.Step(0.1f, 2);
            Assert.True(source.isPlaying);
            Assert.Equal(next, source.clip.name);
            // Unity's overloaded == reports a destroyed object as equal to null even though the
            // reference is still held.
            Assert.True(firstClip == null);
            Assert.Equal("Previous Track: " + first, backward.TooltipInfo.Text);
            // After one skip forward, backward returns to the first track, which the tooltip above
            // already names.
            backward.Activate(default);
            Engine.Step(0.1f, 3);
            Assert.True(source.isPlaying);
            Assert.Equal(first, source.clip.name);

            // The track runs out after 3 s and the next one plays.
            Engine.Step(0.1f, 32);
            Assert.Equal(next, keys["CurrentTrackName"].StringValue);
            Assert.True(source.isPlaying);
            Assert.Equal(next, source.clip.name);

            pause.Activate(default);
            Engine.Step(0.1f);
            Assert.False(source.isPlaying);

            // Shift sets full volume; the saved key shows it even though playback is paused.
            knob.Activate(new PickableActivateEvent { IsShiftDown = true });
            Assert.Equal(1f, keys["BoomboxVolume"].FloatValue);
            // Control sets volume to zero, which gives the drag below a known starting point.
            knob.Activate(new PickableActivateEvent { IsControlDown = true });
            Assert.Equal(0f, source.volume);
            // The knob is pressed at y = 100 and the mouse moves to y = 370 before a step. A
            // 270-pixel drag up from zero volume is expected to give 0.25.
            Input.SetMousePosition(new Vector3(0f, 100f, 0f));
            knob.Activate(default);
            Input.SetMousePosition(new Vector3(0f, 370f, 0f));
            Engine.Step(0.1f);
            knob.Deactivate();
            // Three decimal places allow for float rounding in the pixel-to-volume conversion; the
            // saved key and the tooltip must agree with the source.
            Assert.Equal(0.25f, source.volume, 3);
            Assert.Equal(0.25f, keys["BoomboxVolume"].FloatValue, 3);
            Assert.Equal("Volume: 25%", knob.TooltipInfo.Text);
        }

        [Fact]
        public void Boombox_SavedStateResumesOnSpawn_AndABadIndexOrNoMusicPlaysSafely()
        {
            var files = MusicFolder("a.mp3", "b.mp3", "c.mp3");
            // Builds a saved state that names index entries of a fixed order, so each spawn below
            // can resume from a different index.
            Action<KeyValueObject> Saved(int index) => keys =>
            {
                // The order lists file indices: entry 0 is file 2, entry 1 is file 0, entry 2 is
                // file 1.
                keys["ShuffledTrackOrder"] = Value.Array(new Value[] { 2, 0, 1 });
                keys["CurrentTrackIndex"] = index;
                // Resuming should seek 1.5 s into the track, not restart it.
                keys["PlaybackTime"] = 1.5f;
                keys["BoomboxState"] = true;
            };
            // Index 1 resolves to order[1] = 0, which is files[0]. After three 0.1 s steps,
            // playback time lies between 1.5 and 1.8 s.
            var resumed = SpawnBoombox(out var keys, Saved(1));
            // An index past the order is logged and playback starts at the order's first track.
            var reset = SpawnBoombox(out var resetKeys, Saved(7));
            // Only the playing state is saved, and the folder name points at a folder that does
            // not exist.
            var silent = SpawnBoombox(out var silentKeys, keys => keys["BoomboxState"] = true);
            silent.musicFolder = "NoSuchFolder";
            Engine.Step(0.1f, 3);

            Assert.True(resumed.audioSource.isPlaying);
            Assert.Equal(Path.GetFileName(files[0]), resumed.audioSource.clip.name);
            Assert.InRange(resumed.audioSource.time, 1.5f, 1.8f);
            Assert.Equal(1, keys["CurrentTrackIndex"].IntValue);

            // The bad index is expected to be logged, not thrown.
            Assert.Empty(Exceptions);
            Assert.True(reset.audioSource.isPlaying);
            Assert.Equal(Path.GetFileName(files[2]), reset.audioSource.clip.name);
            Assert.Equal(reset.audioSource.clip.name, resetKeys["CurrentTrackName"].StringValue);

            Assert.Null(silent.audioSource.clip);
            // With no files found, the track name key holds a fixed text instead of staying empty.
            Assert.Equal("No track available", silentKeys["CurrentTrackName"].StringValue);

            // A file removed since the order was saved: the files left play in a new order.
            MusicFolder("a.mp3", "b.mp3");
            // The saved order still has three entries, one of them pointing at a file that no
            // longer exists. The boombox must rebuild the order from the two files that remain.
            var stale = SpawnBoombox(out var staleKeys, Saved(0));
            Engine.Step(0.1f, 3);
            Assert.Empty(Exceptions);
            Assert.True(stale.audioSource.isPlaying);
            Assert.Equal(2, staleKeys["ShuffledTrackOrder"].ArrayValue.Count);
        }

        [Fact]
        public void Horn_HornTypePutsItsClipPairIntoTheHornPlayer_AndCustomHornEnabledKeepsTheStockHorn()
        {
            HornPlayer horn = null;
            HornAudioManager manager = null;
            // The stock clips make up the horn's own profile; the manager's arrays are the chosen
            // horn types.
            AudioClip stockLow = Clip("stock low", 2f), stockHigh = Clip("stock high", 2f);
            var low = new[] { Clip("low 0", 2f), Clip("low 1", 2f), Clip("low 2", 2f) };
            var high = new[] { Clip("high 0", 2f), Clip("high 1", 2f), Clip("high 2", 2f) };
            Spawn(out var keys, go =>
            {
                horn = Child(go, "Horn").AddComponent<HornPlayer>();
                horn.profile = ScriptableObject.CreateInstance<HornProfile>();
                // The second layer's volume curve reaches 0.8 at a horn value of 1, which is where
                // the 0.8 volume asserted below comes from.
                horn.profile.layers = new[]
                {
                    new HornProfile.Layer { clip = stockLow, volumeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f) },
                    new HornProfile.Layer { clip = stockHigh, volumeCurve = AnimationCurve.Linear(0f, 0f, 1f, 0.8f) }
                };
                go.AddComponent<LocomotiveAudio>().horn = horn;
                manager = Child(go, "Horn Audio").AddComponent<HornAudioManager>();
                manager.lowHornClips = low;
                manager.highHornClips = high;
            });
            // One step lets the manager take hold of the horn before the horn type changes.
            Engine.Step(0.1f);
            // Horn type 2 selects index 2 of both the low and the high arrays.
            keys["horntype"] = 2;
            // The horn value is set before every step that checks clips, so a playing source shows
            // the current pair.
            horn.value = 1f;
            Engine.Step(0.1f);
            // One source per profile layer, taken in layer order: index 0 is the low clip, index 1
            // the high clip.
            var sources = horn.GetComponentsInChildren<AudioSource>();
            Assert.True(Plays(sources[0], low[2]));
            Assert.True(Plays(sources[1], high[2]));
            Assert.Equal(0.8f, sources[1].volume, 3);

            // Custom horn enabled overrides the horn type, which also changes here, and brings the
            // stock pair back.
            keys["customhornenabled"] = true;
            keys["horntype"] = 1;
            horn.value = 1f;
            Engine.Step(0.1f);
            Assert.True(Plays(sources[0], stockLow));
            Assert.True(Plays(sources[1], stockHigh));

            // Turned back off, the chosen horn returns.
            keys["customhornenabled"] = false;
            horn.value = 1f;
            Engine.Step(0.1f);
            Assert.True(Plays(sources[0], low[1]));
            Assert.True(Plays(sources[1], high[1]));

            // Disabled, the manager gives the horn back its own profile and no longer follows
            // the horn type.
            manager.enabled = false;
            keys["horntype"] = 2;
            Engine.Step(0.1f);
            // After disabling, the horn type change is ignored and layer 0 holds the stock clip
            // again.
            Assert.Equal(stockLow, horn.profile.layers[0].clip);
        }

        [Fact]
        public void KeyDrivenSounds_FadeWithTheirKeyAndPlayStartLoopAndEndClips()
        {
            AudioClip fan = Clip("fan", 2f), start = Clip("start", 2f), loop = Clip("loop", 1f), end = Clip("end", 2f);
            AudioSource fans = null, blowerStart = null, blowerLoop = null;
            KeyValueAudioEmitterEnhanced dynamic = null;
            KeyValueLoopingPlayer player = null;
            Spawn(out var keys, go =>
            {
                var fanPart = Child(go, "Fans");
                fans = Source(fanPart, fan);
                var emitter = fanPart.AddComponent<KeyValueAudioEmitter>();
                // A plain emitter, tied to the fans key, that loops one clip on the part's own
                // source.
                emitter.keyValue = "fans";
                emitter.loopAudio = true;

                dynamic = Child(go, "Dynamic Brake").AddComponent<KeyValueAudioEmitterEnhanced>();
                dynamic.keyValue = "dynbrake";
                dynamic.startClip = start;
                dynamic.loopClip = loop;
                dynamic.endClip = end;
                // Both fades take 0.5 s; the fans emitter has no fade set, and its volume reaches
                // 1 by the later check.
                dynamic.fadeInDuration = dynamic.fadeOutDuration = 0.5f;

                var blower = Child(go, "Blower");
                blowerStart = Source(blower);
                blowerLoop = Source(blower);
                player = blower.AddComponent<KeyValueLoopingPlayer>();
                // LoopingPlayer keeps its settings in serialized fields, so they are set the way
                // the prefab stores them.
                Serialized(player, "keyValueBoolKey", "blower");
                Serialized(player, "startClip", start);
                Serialized(player, "loopClip", loop);
                Serialized(player, "endClip", end);
            }, saved: keys => keys["dynbrake"] = true);

            keys["fans"] = true;
            keys["blower"] = true;
            // 0.3 s in, both start clips play; the fans and blower keys were only set after spawn.
            Engine.Step(0.1f, 3);
            // A key already on at spawn starts the sound.
            Assert.True(Plays(dynamic.primaryAudioSource, start));
            Assert.True(Plays(blowerStart, start));
            // 2.5 s in all, the 2 s start clips have finished. Each player has moved to its
            // looping clip, on the secondary source or the second blower source.
            Engine.Step(0.1f, 22);
            Assert.True(Plays(fans, fan));
            Assert.Equal(1f, fans.volume);
            Assert.True(Plays(dynamic.secondaryAudioSource, loop) && dynamic.secondaryAudioSource.loop);
            Assert.False(dynamic.primaryAudioSource.isPlaying);
            Assert.True(Plays(blowerLoop, loop));
            Assert.False(blowerStart.isPlaying);

            keys["fans"] = false;
            keys["dynbrake"] = false;
            keys["blower"] = false;
            // With the keys off, the end clips start within 0.3 s on the primary source and the
            // first blower source.
            Engine.Step(0.1f, 3);
            Assert.True(Plays(dynamic.primaryAudioSource, end));
            Assert.True(Plays(blowerStart, end));
            // 3 s more covers the 2 s end clips and the fans' fade, so every source is silent.
            Engine.Step(0.1f, 30);
            Assert.DoesNotContain(new[] { fans, dynamic.primaryAudioSource, dynamic.secondaryAudioSource, blowerStart, blowerLoop },
                s => s.isPlaying);

            // Turned off during the crossfade into the loop: the end clip plays out.
            keys["dynbrake"] = true;
            // 1.7 s on is inside the 2 s start clip and the 0.5 s crossfade. Turning off 0.6 s
            // later must still give the end clip.
            Engine.Step(0.1f, 17);
            keys["dynbrake"] = false;
            Engine.Step(0.1f, 6);
            Assert.True(Plays(dynamic.primaryAudioSource, end));

            // Disabled during its end clip and enabled again with the key on: the blower starts
            // over with its start clip.
            keys["blower"] = true;
            // 2.5 s on reaches the loop. The key then goes off for 0.2 s, enough to start the end
            // clip before the player is disabled.
            Engine.Step(0.1f, 25);
            keys["blower"] = false;
            Engine.Step(0.1f, 2);
            player.enabled = false;
            keys["blower"] = true;
            // Re-enabling with the key on must restart from the start clip, not resume the end
            // clip.
            player.enabled = true;
            Engine.Step(0.1f);
            Assert.True(Plays(blowerStart, start));
        }

        [Fact]
        public void RandomAndRotationSounds_AirDryerFollowsTheModSettings_AndPartsSoundTurningIntoOrOutOfTheirAngle()
        {
            // Mod settings feed the random player: the dryer volume and its random interval range
            // of 3 to 4 s.
            LoadMod();
            ModLoader.settings.volume = 0.3f;
            ModLoader.settings.minInterval = 3f;
            ModLoader.settings.maxInterval = 4f;
            var dryerClips = new[] { Clip("dryer 1", 2f), Clip("dryer 2", 2f) };
            AudioSource dryer = null, handleSound = null, enter = null, exit = null;
            Transform handle = null, lever = null;
            Spawn(out _, go =>
            {
                var dryerPart = Child(go, "Air Dryer");
                dryer = Source(dryerPart);
                dryerPart.AddComponent<RandomSoundPlayer>().clips = dryerClips;

                handle = Child(go, "Handle").transform;
                handleSound = Source(handle.gameObject, Clip("click", 0.5f));
                handle.gameObject.AddComponent<RotationBasedSoundPlayer>().audioSource = handleSound;

                lever = Child(go, "Lever").transform;
                // The lever starts at 45°, outside the angle that triggers its enter sound.
                lever.localRotation = Quaternion.Euler(0f, 45f, 0f);
                var doubleActing = lever.gameObject.AddComponent<DoubleActingRotationBasedAudio>();
                doubleActing.audioSourceEnter = enter = Source(lever.gameObject, Clip("enter", 0.5f));
                doubleActing.audioSourceExit = exit = Source(lever.gameObject, Clip("exit", 0.5f));
            });
            // 2.9 s is under the 3 s minimum interval, so the dryer stays quiet. Then 4.2 s in all
            // passes the 4 s maximum.
            Engine.Step(0.1f, 29);
            Assert.False(dryer.isPlaying);
            Engine.Step(0.1f, 13);
            Assert.True(dryer.isPlaying);
            Assert.Contains(dryer.clip, dryerClips);
            // Volume comes straight from the mod settings, not from the source.
            Assert.Equal(0.3f, dryer.volume);

            // The handle sounds only on coming back into its angle, after having left it.
            Assert.False(handleSound.isPlaying);
            // Leaving the start angle by 30° arms the handle without sounding it.
            handle.localRotation = Quaternion.Euler(0f, 30f, 0f);
            Engine.Step(0.1f);
            // Back at the start angle, the 0.5 s click plays.
            handle.localRotation = Quaternion.identity;
            Engine.Step(0.1f);
            Assert.True(handleSound.isPlaying);
            // Leaving again within the 0.5 s click silences it, so the sound stops on leaving
            // instead of running out.
            handle.localRotation = Quaternion.Euler(0f, 30f, 0f);
            Engine.Step(0.1f);
            Assert.False(handleSound.isPlaying);

            Assert.False(enter.isPlaying || exit.isPlaying);
            // Moving to 2° counts as entering, and the enter source plays.
            lever.localRotation = Quaternion.Euler(0f, 2f, 0f);
            Engine.Step(0.1f);
            Assert.True(enter.isPlaying);
            // Returning to 45° counts as leaving, and the exit source plays.
            lever.localRotation = Quaternion.Euler(0f, 45f, 0f);
            Engine.Step(0.1f);
            Assert.True(exit.isPlaying);
        }

        [Fact]
        public void StartupAndShutdown_EngStartPlaysTheStartSequenceAndRunsTheEngine_EngStopPlaysTheStopSequence()
        {
            AudioClip startup = Clip("startup", 3f), shutdown = Clip("shutdown", 2f), fromRun5 = Clip("run 5 to stop", 1f);
            StartupAudioPlayer starter = null;
            GameObject primeMoverSound = null;
            var loco = Spawn(out var keys, go =>
            {
                var engine = Child(go, "Engine");
                starter = engine.AddComponent<StartupAudioPlayer>();
                starter.audioSource = Source(engine);
                starter.startupClip = startup;
                starter.shutdownClip = shutdown;
                // The test expects stopping from notch 5 to pick the clip at index 3 of this
                // array.
                starter.throttleToShutdownClips[3] = fromRun5;
                primeMoverSound = Child(engine, "Prime Mover Sound");
                primeMoverSound.AddComponent<PrimeMoverAudioPlayer>();
            });
            var primeMover = loco.primeMover;
            // 1.2 s without the start key: the engine neither runs nor sounds.
            Engine.Step(0.1f, 12);
            Assert.False(primeMover.running);
            Assert.False(primeMoverSound.activeSelf);

            keys["EngStart"] = true;
            // 2.1 s after the start key, the 3 s startup clip plays and the engine is not yet
            // running.
            Engine.Step(0.1f, 21);
            Assert.True(Plays(starter.audioSource, startup));
            Assert.False(primeMover.running);
            // 4.1 s after the start key, the prime-mover sound object has been switched on.
            Engine.Step(0.1f, 20);
            Assert.True(primeMoverSound.activeSelf);
            // 6.1 s after the start key, the engine runs, EngRun is set and EngStart has been
            // cleared.
            Engine.Step(0.1f, 20);
            Assert.True(primeMover.running);
            Assert.True(keys["EngRun"].BoolValue);
            Assert.False(keys["EngStart"].BoolValue);

            // The engine is at notch 5 when the stop key is set, which chooses the clip from the
            // shutdown array.
            primeMover.notch = 5;
            keys["EngStop"] = true;
            Engine.Step(0.1f, 2);
            Assert.True(Plays(starter.audioSource, fromRun5));
            // Stopping pulls the throttle back to 0 and switches the prime-mover sound object off.
            Assert.Equal(0, primeMover.notch);
            Assert.False(primeMoverSound.activeSelf);
            // 1.2 s after stop, the 1 s notch clip has ended and the main shutdown clip follows.
            Engine.Step(0.1f, 10);
            Assert.True(Plays(starter.audioSource, shutdown));
            // 3.3 s after stop, past the 2 s shutdown clip, the engine has stopped and EngRun is
            // cleared.
            Engine.Step(0.1f, 21);
            Assert.False(primeMover.running);
            Assert.False(keys["EngRun"].BoolValue);
        }

        [Fact]
        public void ThrottleAndMotors_NotchStepsClickMotorsWhineWithSpeedAndAmps_AndLongHighAmpsSetMILTMF()
        {
            var up = Enumerable.Range(0, 8).Select(n => Clip($"up {n}", 0.5f)).ToArray();
            var down = Enumerable.Range(0, 8).Select(n => Clip($"down {n}", 0.5f)).ToArray();
            var whine = Clip("whine", 2f);
            // A speed of 40 together with 750 A is expected to give the motor pitch of 1.45 and
            // volume of 0.5 asserted below.
            var speedometer = new Gauge { Value = 40f };
            AudioSource motors = null;
            ThrottleNotchSoundEmitter emitter = null;
            var loco = Spawn(out var keys, go =>
            {
                go.AddComponent<LocomotiveCabControlsHookup>().speedometer = speedometer;
                var notchPart = Child(go, "Notch Sounds");
                emitter = notchPart.AddComponent<ThrottleNotchSoundEmitter>();
                // Only the three clips the notch steps below use are assigned.
                emitter.notchUp_0_1 = up[0];
                emitter.notchUp_1_2 = up[1];
                emitter.notchDown_3_2 = down[2];
                var motorPart = Child(go, "Traction Motors");
                motors = Source(motorPart);
                motorPart.AddComponent<TractionMotorAudio>().motorLoopClip = whine;
                go.AddComponent<TractionMotorAlarm>();
            });
            // The notch emitter plays one-shots on the source of its own object, read back through
            // PlayingOneShots.
            var notches = emitter.GetComponent<AudioSource>();
            var primeMover = loco.primeMover;
            // The motors only whine while the prime mover runs.
            primeMover.running = true;
            primeMover.amps = 750f;
            Engine.Step(0.1f);
            Assert.True(Plays(motors, whine) && motors.loop);
            Assert.Equal(1.45f, motors.pitch, 3);
            Assert.Equal(0.5f, motors.volume, 3);

            // One clip per step: 0 to 1, a jump from 1 to 3 (one clip), then 3 down to 2.
            foreach (var (notch, clip) in new[] { (1, up[0]), (3, up[1]), (2, down[2]) })
            {
                primeMover.notch = notch;
                Engine.Step(0.1f);
                // The latest one-shot shows the clip for this step; the jump from 1 to 3 still
                // plays only up[1].
                Assert.Equal(clip, notches.PlayingOneShots.Last());
            }

            // 1325 A lies halfway between the 1150 A and 1500 A bands: 600 s allowed.
            primeMover.amps = 1325f;
            // 590 s at 1325 A is under the 600 s allowed, so the alarm key stays off.
            Engine.Step(1f, 590);
            Assert.False(keys["MILTMF"].BoolValue);
            // 605 s in all passes 600 s, and MILTMF is set.
            Engine.Step(1f, 15);
            Assert.True(keys["MILTMF"].BoolValue);
            // Dropping to 900 A clears the alarm within 6 s.
            primeMover.amps = 900f;
            Engine.Step(1f, 6);
            Assert.False(keys["MILTMF"].BoolValue);
        }

        [Fact]
        public void Air_CompressorBrakesAndLeakageFollowTheAirSystem()
        {
            // Nine compressor loops, chosen by notch.
            var loops = Enumerable.Range(0, 9).Select(n => Clip($"compressor {n}", 2f)).ToArray();
            AudioClip compressorEnd = Clip("compressor end", 1f), release = Clip("release", 2f), squeal = Clip("squeal", 2f), brake = Clip("brake", 2f);
            var speedometer = new Gauge { Value = 10f };
            var brakeCylinder = new Gauge { Value = 36f };
            AudioSource compressor = null, automatic = null, squealing = null, independent = null;
            var loco = Spawn(out var keys, go =>
            {
                var hookup = go.AddComponent<LocomotiveCabControlsHookup>();
                hookup.speedometer = speedometer;
                hookup.brakeCylinder = brakeCylinder;
                var compressorPart = Child(go, "Compressor");
                compressor = Source(compressorPart);
                var controller = compressorPart.AddComponent<CompressorAudioController>();
                controller.loopClips = loops;
                controller.endClip = compressorEnd;
                var automaticPart = Child(go, "Automatic Brake");
                automatic = Source(automaticPart);
                automaticPart.AddComponent<AutomaticBrakeSoundController>().automaticAirBrakeLoop = release;
                var squealPart = Child(go, "Squeal");
                squealing = Source(squealPart);
                squealPart.AddComponent<BrakeSquealController>().squealClip = squeal;
                var independentPart = Child(go, "Independent Brake");
                independent = Source(independentPart, loop: true);
                independentPart.AddComponent<LocomotiveBrakeSound>().brakeSoundClip = brake;
                go.AddComponent<AirLeakageController>();
            }, saved: keys => keys["airleakagerate"] = 0.6f);
            var air = (LocomotiveAirSystem)loco.air;
            // Notch 2 is expected to select loops[2] and a compressor rate of 0.8.
            loco.primeMover.notch = 2;
            air.BrakeLine.Pressure = 70f;
            air.anglecockFlowA = -75f;
            air.locomotiveBrakePressure = -1f;
            air.MainReservoir.Pressure = 140f;
            keys["compressor"] = true;
            // 1.3 s lets each sound start: compressor loop, automatic-brake release at 0.5 volume,
            // squeal at 0.5, and the independent brake.
            Engine.Step(0.1f, 13);
            Assert.True(Plays(compressor, loops[2]) && compressor.loop);
            Assert.Equal(0.8f, air.compressorRate);
            Assert.True(Plays(automatic, release));
            Assert.Equal(0.5f, automatic.volume, 3);
            Assert.True(Plays(squealing, squeal));
            Assert.Equal(0.5f, squealing.volume, 3);
            Assert.True(Plays(independent, brake));

            // Brakes released and set again within the squeal's fade-out: it sounds on.
            brakeCylinder.Value = 0f;
            // 0.3 s with the cylinder empty, then set again: the squeal must still be playing 1.2
            // s later.
            Engine.Step(0.1f, 3);
            brakeCylinder.Value = 36f;
            Engine.Step(0.1f, 12);
            Assert.True(Plays(squealing, squeal));

            // Notch 5 is expected to give loops[5] and a rate of 1.4. A speed of 1.5 gives a
            // squeal pitch of 1.05, and the independent brake reaches full volume.
            loco.primeMover.notch = 5;
            speedometer.Value = 1.5f;
            Engine.Step(0.1f, 20);
            Assert.True(Plays(compressor, loops[5]));
            Assert.Equal(1.4f, air.compressorRate);
            Assert.Equal(1.05f, squealing.pitch, 3);
            Assert.Equal(1f, independent.volume);

            // Everything is turned off at once: compressor key, brake line back at feed-valve
            // pressure, speed zero, and locomotive brake pressure at 5.
            keys["compressor"] = false;
            air.BrakeLine.Pressure = air.brakeFeedValvePressure;
            speedometer.Value = 0f;
            air.locomotiveBrakePressure = 5f;
            Engine.Step(0.1f);
            // The compressor switches to its end clip and stops looping.
            Assert.True(Plays(compressor, compressorEnd) && !compressor.loop);
            // The brake's fade-out from half volume takes half a second.
            Engine.Step(0.1f, 2);
            Assert.True(Plays(automatic, release));
            // Fading from 0.5 to 0 over 0.5 s is 1 volume a second; three 0.1 s steps leave 0.5 -
            // 0.3 = 0.2.
            Assert.Equal(0.2f, automatic.volume, 3);
            // 4 s more silences every source, and the squeal pitch returns to 1.
            Engine.Step(0.1f, 40);
            Assert.DoesNotContain(new[] { compressor, automatic, squealing, independent }, s => s.isPlaying);
            Assert.Equal(1f, squealing.pitch);

            // The stored rate is per minute: 0.6 psi over a minute, taken off in 0.15 s ticks.
            var leakStart = air.MainReservoir.Pressure;
            // 6000 steps of 0.01 s is 60 s, so about 0.6 psi should be lost. The 0.15 s ticks, 400
            // in a minute, explain the tolerance.
            Engine.Step(0.01f, 6000);
            Assert.InRange(leakStart - air.MainReservoir.Pressure, 0.55f, 0.61f);
            // A car without cab gauges: the squeal stays quiet and nothing throws.
            Spawn(out var unsaved, go =>
            {
                go.AddComponent<AirLeakageController>();
                Part<BrakeSquealController>(go, "Squeal");
            });
            Engine.Step(0.5f, 8);
            // With no saved rate, the controller writes a rate between 0.1 and 1 into the keys.
            Assert.InRange(unsaved["airleakagerate"].FloatValue, 0.1f, 1f);
            Assert.Empty(Exceptions);
        }

        [Fact]
        public void ReverserAndMixer_ReverserMovesClickTheirClip_AndLocomotiveSourcesGoToTheLocomotiveGroup()
        {
            // A mixer with Master, Locomotive and Environment groups, registered through the
            // AudioController.
            var mixer = new AudioMixer("Master", "Locomotive", "Environment");
            new GameObject("Audio").AddComponent<AudioController>().mixer = mixer;
            // Each clip is keyed by the name of the serialized field it fills on the reverser.
            var clips = new[] { "RevF", "RevR", "FortoC", "RevtoC", "CtoFor", "CtoRev" }.ToDictionary(n => n, n => Clip(n, 0.5f));
            LocomotiveReverserAudio reverser = null;
            AudioSource bell = null, hidden = null;
            Spawn(out var keys, go =>
            {
                go.AddComponent<AudioSourceInitializer>();
                bell = Source(Child(go, "Bell"));
                var hiddenPart = Child(go, "Hidden");
                // The hidden part is inactive before its source is added, yet the test expects it
                // to be routed too.
                hiddenPart.SetActive(false);
                hidden = Source(hiddenPart);
                reverser = Child(go, "Reverser").AddComponent<LocomotiveReverserAudio>();
                foreach (var clip in clips) Serialized(reverser, clip.Key, clip.Value);
            });
            Engine.Step(0.1f);
            // The initializer must route every locomotive source to this group.
            var locomotiveGroup = mixer.FindMatchingGroups("Locomotive")[0];
            Assert.Equal(locomotiveGroup, bell.outputAudioMixerGroup);
            Assert.Equal(locomotiveGroup, hidden.outputAudioMixerGroup);

            // No source was added for the reverser part, so this is the one on its object after
            // the first step; it must also go to the Locomotive group.
            var reverserSource = reverser.GetComponent<AudioSource>();
            Assert.Equal(locomotiveGroup, reverserSource.outputAudioMixerGroup);
            // Each clip is chosen from the position left: forward, to centre, reverse, to centre.
            foreach (var (position, clip) in new[] { (1f, "RevF"), (0f, "FortoC"), (-1f, "RevR"), (0f, "RevtoC") })
            {
                // The reverser key starts unset, so 1 gives RevF. Going to 0 after forward gives
                // FortoC, and going to 0 after reverse gives RevtoC.
                keys["reverser"] = position;
                Engine.Step(0.1f);
                Assert.True(Plays(reverserSource, clips[clip]), clip);
            }
        }
    }
}
