/*
 * Tests the head-of-train device, its dot-matrix display and several debugging helpers by building
 * their prefab layouts in code and stepping the engine in 0.125 s frames. Matrix, Screen and Text
 * turn the 50 by 7 display into rows of '#' and '.', so an expected message is computed from
 * DotMatrixPatterns and compared row by row. Train couples a locomotive, a boxcar and a rear car
 * with brake pipes of 90, 80 and 72.5. Device adds the device under the locomotive and stores it
 * in the hotd and matrix fields, and Press drives its key-value buttons. The constructor hooks
 * Unity's log so that Logged can search everything written, and Dispose unhooks it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AssetPack.Runtime;
using Effects;
using Game;
using GP38Scripts.DotMatrix;
using KeyValue.Runtime;
using Logging;
using Model;
using Model.Physics;
using RollingStock.Controls;
using Track;
using UnityEngine;
using Xunit;

namespace GP38Scripts.Tests
{
    public class HeadOfTrainTests : World
    {
        /// <summary>
        /// Cached property ID that Screen reads from each dot's property block.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Every Unity log message since construction, as type and text; Logged searches it by
        /// substring.
        /// </summary>
        private readonly List<(LogType Type, string Text)> log = new List<(LogType, string)>();
        /// <summary>
        /// Set by Device; Digits and the screen checks read the most recently built device.
        /// </summary>
        private HOTDLogic hotd;
        private DotMatrixDisplay matrix;

        public HeadOfTrainTests()
        {
            Application.logMessageReceived += Record;
        }

        public override void Dispose()
        {
            // The log event is static, so without unhooking it this instance would go on recording
            // after its test.
            Application.logMessageReceived -= Record;
            Serilog.Log.CloseAndFlush();
            base.Dispose();
        }

        private void Record(string text, string trace, LogType type) => log.Add((type, text));

        private bool Logged(string text) => log.Any(l => l.Text.Contains(text));

        /// <summary>A dot-matrix display as its prefab has it: dots Dot.000 to Dot.349 under it.</summary>
        private static DotMatrixDisplay Matrix(Transform parent)
        {
            var go = new GameObject("DotMatrix");
            // Inactive until the dots and display are in place, so the display wakes with all 350
            // children present.
            go.SetActive(false);
            go.transform.SetParent(parent);
            var material = new Material(Shader.Find("Dot"));
            // 350 dots make 50 columns of 7 rows, created in name order Dot.000 to Dot.349, which
            // Screen's index x * 7 + y relies on.
            for (int i = 0; i < 350; i++)
            {
                var dot = new GameObject($"Dot.{i:000}");
                dot.transform.SetParent(go.transform);
                dot.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            var display = go.AddComponent<DotMatrixDisplay>();
            // A 1×1 texture that Screen compares against to tell a lit dot.
            display.onTexture = new Texture2D(1, 1);
            go.SetActive(true);
            return display;
        }

        /// <summary>The display's rows as seen, '#' for a lit dot (child i is Dot.i, at column i / 7, row i % 7).</summary>
        private static string[] Screen(DotMatrixDisplay display)
        {
            var block = new MaterialPropertyBlock();
            // For row y, column x reads child x * 7 + y; column 10 of row 3, for example, is child
            // 73.
            return Enumerable.Range(0, 7).Select(y => string.Concat(Enumerable.Range(0, 50).Select(x =>
            {
                display.transform.GetChild(x * 7 + y).GetComponent<Renderer>().GetPropertyBlock(block);
                return block.GetTexture(MainTex) == display.onTexture ? '#' : '.';
            }))).ToArray();
        }

        /// <summary>The rows text lights with its first column at x.</summary>
        private static string[] Text(string text, int x)
        {
            // Seven rows of 50 dots, all unlit to start with.
            var rows = Enumerable.Range(0, 7).Select(_ => Enumerable.Repeat('.', 50).ToArray()).ToArray();
            for (int i = 0; i < text.Length; i++)
            {
                // A character with no pattern leaves its cell dark but still moves the next
                // character along by 6.
                if (!DotMatrixPatterns.Characters.TryGetValue(text[i], out var pattern)) continue;
                for (int r = 0; r < 7; r++)
                for (int c = 0; c < 5; c++)
                {
                    // Each character is 5 columns wide on a 6-column pitch, so character i starts
                    // at x + 6i; columns outside 0 to 49 are dropped, which lets a negative x
                    // model text scrolled off the left.
                    int column = x + i * 6 + c;
                    if (column >= 0 && column < 50 && pattern[r, c]) rows[r][column] = '#';
                }
            }
            return rows.Select(r => new string(r)).ToArray();
        }

        /// <summary>
        /// Cells are 6 columns, so "EMERG" takes 30 and starts at (50 - 30) / 2 = 10, and "N/A"
        /// takes 18 and starts at 16.
        /// </summary>
        private static string[] Centred(string text) => Text(text, (50 - text.Length * 6) / 2);

        /// <summary>
        /// Text of an empty string, so every dot is unlit.
        /// </summary>
        private static string[] Blank => Text("", 0);

        /// <summary>What the display shows over the next second, frame by frame.</summary>
        private static List<string[]> Watch(DotMatrixDisplay display) =>
            Enumerable.Range(0, 8).Select(_ => { Engine.Step(0.125f); return Screen(display); }).ToList();

        private static T Car<T>(string roadNumber, float brakePipe) where T : Car
        {
            var go = new GameObject(roadNumber);
            go.SetActive(false);
            go.AddComponent<KeyValueObject>();
            // Locomotives get LocomotiveAirSystem and other cars CarAirSystem; the pipe pressure
            // is set before the car component is added.
            var air = typeof(T) == typeof(DieselLocomotive) ? go.AddComponent<LocomotiveAirSystem>() : go.AddComponent<CarAirSystem>();
            air.BrakeLine.Pressure = brakePipe;
            var car = go.AddComponent<T>();
            car.Ident = new CarIdent("BCR", roadNumber);
            go.SetActive(true);
            return car;
        }

        /// <summary>The scene's clock and scenery assets, and a train: the locomotive, a boxcar and the rear car.</summary>
        private static Car Train(out DieselLocomotive loco, float hour = 12f)
        {
            // The game clock is set to the given hour; 19.5 later reads as 19:30.
            TimeWeather.Now = new GameDateTime(hour);
            new GameObject("ClockDriver").AddComponent<ClockDriver>();
            // The device places a copy of the eotdevice scenery asset, which Eot finds by its
            // clone name.
            new GameObject("Scenery").AddComponent<SceneryAssetManager>().scenery["eotdevice"] = new GameObject("eotdevice");
            loco = Car<DieselLocomotive>("3000", 90f);
            var boxcar = Car<Car>("3001", 80f);
            var rear = Car<Car>("3002", 72.5f);
            // Locomotive B end to boxcar A, and boxcar B to rear A, so the locomotive is one end
            // of the train and the returned rear car the other.
            Model.Car.Couple(loco, Model.Car.LogicalEnd.B, boxcar, Model.Car.LogicalEnd.A);
            Model.Car.Couple(boxcar, Model.Car.LogicalEnd.B, rear, Model.Car.LogicalEnd.A);
            return rear;
        }

        /// <summary>The head-of-train device as the locomotive prefab carries it: three digit quads, a
        /// decimal point and the dot-matrix display.</summary>
        private KeyValueObject Device(Car loco)
        {
            var go = new GameObject("HOTD");
            go.SetActive(false);
            go.transform.SetParent(loco.transform);
            // The hotd and matrix fields are overwritten on each call.
            hotd = go.AddComponent<HOTDLogic>();
            GameObject Quad(string name)
            {
                var quad = new GameObject(name);
                quad.transform.SetParent(go.transform);
                quad.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Digit"));
                return quad;
            }
            hotd.digit1 = Quad("Digit1");
            hotd.digit2 = Quad("Digit2");
            hotd.digit3 = Quad("Digit3");
            hotd.decimalPoint = Quad("Decimal");
            // Digit textures are named 0 to 9 and the decimal one "." so that Digits can read the
            // shown number from texture names.
            hotd.numberTextures = Enumerable.Range(0, 10).Select(n => (Texture)new Texture2D(1, 1) { name = n.ToString() }).ToArray();
            hotd.decimalTexture = new Texture2D(1, 1) { name = "." };
            matrix = Matrix(go.transform);
            go.SetActive(true);
            // The device's keys are read and written on the locomotive's own KeyValueObject.
            return loco.KeyValueObject;
        }

        /// <summary>
        /// Three digits with no decimal point: 90.0 PSI reads "900" and 72.5 reads "725".
        /// </summary>
        private string Digits() => string.Concat(new[] { hotd.digit1, hotd.digit2, hotd.digit3 }
            .Select(d => d.GetComponent<Renderer>().material.mainTexture.name));

        private static void Press(KeyValueObject keys, string key)
        {
            // Writing false before true makes each call a change from false to true, even when the
            // key already holds true.
            keys[key] = false;
            keys[key] = true;
        }

        /// <summary>The end-of-train device placed on the rear car, if any.</summary>
        private static Transform Eot() => GameObject.Find("eotdevice(Clone)")?.transform;

        [Fact]
        public void DotMatrixDisplay_ShowsQueuedTextAndResumesWhatAnUrgentMessageInterrupted()
        {
            // A display with no parent, driven only through its queue.
            var display = Matrix(null);
            display.EnqueueMessage("-");
            display.EnqueueMessage("ready");
            // After one step only the dash shows; "ready" waits behind it.
            Engine.Step(0.125f);
            // One dash, centred: row 3, columns 22 to 26, dot index column * 7 + row.
            var dash = Blank;
            dash[3] = new string('.', 22) + "#####" + new string('.', 23);
            Assert.Equal(dash, Screen(display));

            display.EnqueueMessage("emerg", isUrgent: true);
            Engine.Step(0.125f);
            Assert.Equal(Centred("EMERG"), Screen(display));
            // Skipping the urgent message brings back the interrupted dash rather than the next
            // queued message.
            display.SkipMessage();
            Engine.Step(0.125f);
            Assert.Equal(dash, Screen(display));
            display.SkipMessage();
            Engine.Step(0.125f);
            Assert.Equal(Centred("READY"), Screen(display));

            // An urgent message with a time ends on its own, and the interrupted one comes back.
            display.EnqueueMessage("no comms", isUrgent: true, displayTime: 1f);
            // Four steps are 0.5 s of its 1 s; after five more, 1.125 s in all, it has ended and
            // READY is back.
            Engine.Step(0.125f, 4);
            Assert.Equal(Centred("NO COMMS"), Screen(display));
            Engine.Step(0.125f, 5);
            Assert.Equal(Centred("READY"), Screen(display));

            // An urgent message that clears the queue drops the interrupted one as well.
            display.EnqueueMessage("emerg", isUrgent: true);
            display.EnqueueMessage("linked", isUrgent: true, clearsQueue: true, displayTime: 0.5f, clearBeforeNext: true, clearTime: 0.25f);
            // Eight steps are one second: "linked" shows for 0.5 s and clears for 0.25 s, and with
            // EMERG and READY dropped nothing follows, so the screen is blank.
            Engine.Step(0.125f, 8);
            Assert.Equal(Blank, Screen(display));
        }

        [Fact]
        public void DotMatrixDisplay_ScrollsPausesLongTextBlanksAndFlashes()
        {
            var display = Matrix(null);
            // A scrolling message starts at the left edge, moves 40 columns a second, and comes back in
            // from the right edge for its second pass.
            display.EnqueueMessage("ab", isScrolling: true, scrollRepeatCount: 2);
            Engine.Step(0.125f);
            // 40 columns a second is 5 per step, so after one step the text sits at x = -5; three
            // steps later the second pass has entered to x = 45.
            Assert.Equal(Text("AB", -5), Screen(display));
            Engine.Step(0.125f, 3);
            Assert.Equal(Text("AB", 45), Screen(display));
            Engine.Step(0.125f, 13);
            // Thirteen more steps end both passes, and nothing else is queued.
            Assert.Equal(Blank, Screen(display));

            // Static text too long to fit pauses a second, scrolls to its end, pauses, and starts over.
            display.EnqueueMessage("0123456789");
            // Ten characters need 60 columns, more than the 50 available; for the first eight
            // steps, one second, it holds at x = 0.
            Engine.Step(0.125f, 8);
            Assert.Equal(Text("0123456789", 0), Screen(display));
            // Two steps at 5 columns each bring it to x = -10, where it stops; eight steps later
            // it is back at 0.
            Engine.Step(0.125f, 2);
            Assert.Equal(Text("0123456789", -10), Screen(display));
            Engine.Step(0.125f, 8);
            Assert.Equal(Text("0123456789", 0), Screen(display));

            // A timed message that clears before the next goes blank for its clear time.
            display.EnqueueMessage("one", clearsQueue: true, displayTime: 0.5f, clearBeforeNext: true, clearTime: 0.5f);
            display.EnqueueMessage("two");
            // ONE shows for its 0.5 s, four steps; the screen is blank for the next 0.5 s, and TWO
            // appears by the ninth step.
            Engine.Step(0.125f, 4);
            Assert.Equal(Centred("ONE"), Screen(display));
            Engine.Step(0.125f, 2);
            Assert.Equal(Blank, Screen(display));
            Engine.Step(0.125f, 3);
            Assert.Equal(Centred("TWO"), Screen(display));

            // With flash frequency 2, a second of frames holds both lit and dark states.
            display.EnqueueMessage("emerg", isFlashing: true, flashFrequency: 2f, isUrgent: true);
            var frames = Watch(display);
            Assert.Contains(Centred("EMERG"), frames);
            Assert.Contains(Blank, frames);
        }

        [Fact]
        public void HeadOfTrainDevice_LinksTheRearCarShowsItsBrakePipeAndDumpsItInEmergency()
        {
            var rear = Train(out var loco);
            var keys = Device(loco);
            // Before linking, the digits show the locomotive's own 90 PSI pipe and HVM is off.
            Engine.Step(0.125f);
            Assert.Equal("900", Digits());
            Assert.False(keys["HVM"].BoolValue);

            Press(keys, "connect");
            Engine.Step(0.125f);
            // The 17-character confirmation needs 102 columns, too wide to centre, so it starts at
            // x = 0.
            Assert.Equal(Text("REAR CAR BCR 3002", 0), Screen(matrix));
            Assert.True(keys["HOTCON"].BoolValue);
            Assert.Equal("BCR 3002", keys["hotrearcar"].StringValue);
            Assert.Equal("725", Digits());
            // The end-of-train device is parented to the rear car's B-end coupler.
            Assert.Equal(rear.EndGearB.Coupler.transform, Eot().parent);
            // 84 steps are 10.5 s, after which ARMED is shown.
            Engine.Step(0.125f, 84);
            Assert.Equal(Centred("ARMED"), Screen(matrix));

            // With the rear car moving and the clock at 19:00, the device sets EOTMOV and HVM.
            rear.velocity = 1f;
            TimeWeather.Now = new GameDateTime(19f);
            Engine.Step(0.125f);
            Assert.True(keys["EOTMOV"].BoolValue);
            Assert.True(keys["HVM"].BoolValue);

            // Emergency empties the rear car's pipe, so the digits fall to 000.
            keys["hotdemergsw"] = true;
            Assert.Contains(Centred("EMERG"), Watch(matrix));
            Assert.Equal(0f, rear.air.BrakeLine.Pressure);
            Assert.Equal("000", Digits());

            // A second press unlinks: the device comes off and the locomotive's own pipe is shown.
            Press(keys, "connect");
            Assert.Contains(Centred("NO COMMS"), Watch(matrix));
            Assert.False(keys["HOTCON"].BoolValue);
            Assert.True(keys["hotrearcar"].IsNull);
            Assert.Null(Eot());
            Assert.Equal("900", Digits());
        }

        [Fact]
        public void HeadOfTrainDevice_RestoresTheLinkOnLoadWithItsOverrideEmergencyAndFollowsCulling()
        {
            var rear = Train(out var loco);
            var keys = loco.KeyValueObject;
            // The keys are written before Device exists, so the device finds the link already in
            // place; hotdemergOR true takes effect even though hotdemergsw is false.
            keys["hotrearcar"] = "BCR 3002";
            keys["HOTCON"] = true;
            keys["hotdemergsw"] = false;
            keys["hotdemergOR"] = true;
            Device(loco);
            var frames = Watch(matrix);
            Assert.Contains(Centred("EMERG"), frames);
            // ARMED never appears because the restored link starts in emergency.
            Assert.DoesNotContain(Centred("ARMED"), frames);
            Assert.Equal(0f, rear.air.BrakeLine.Pressure);
            Assert.Equal(rear.EndGearB.Coupler.transform, Eot().parent);

            // Hiding the rear car removes the end-of-train device; showing it again puts the
            // device back on the same coupler.
            rear.SetVisible(false);
            Engine.Step(0.125f);
            Assert.Null(Eot());
            rear.SetVisible(true);
            Engine.Step(0.125f);
            Assert.Equal(rear.EndGearB.Coupler.transform, Eot().parent);
        }

        [Fact]
        public void HeadOfTrainDevice_RefusesToLinkWhenTheRearCarIsAmbiguous()
        {
            Train(out var loco);
            var front = Car<Car>("2999", 80f);
            // A car coupled ahead of the locomotive leaves it mid-train, so no rear car can be
            // chosen.
            Model.Car.Couple(front, Model.Car.LogicalEnd.B, loco, Model.Car.LogicalEnd.A);
            var keys = Device(loco);
            Press(keys, "connect");
            Engine.Step(0.125f);
            // The error text has already moved 5 columns after one step, and HOTCON is never
            // written.
            Assert.Equal(Text("#ERROR# CANNOT", -5), Screen(matrix));
            Assert.True(keys["HOTCON"].IsNull);
        }

        [Fact]
        public void HeadOfTrainDevice_DispTestShowsDisTestThenStepsThroughTheReadouts()
        {
            // Hour 19.5 makes the clock readout 19:30.
            Train(out var loco, 19.5f);
            var keys = Device(loco);
            Engine.Step(0.125f);
            Press(keys, "DispTest");
            // One second in, DIS TEST is shown; 40 more steps, 5 s, bring up the first readout,
            // the clock.
            Engine.Step(0.125f, 8);
            Assert.Equal(Centred("DIS TEST"), Screen(matrix));
            Engine.Step(0.125f, 40);
            Assert.Equal(Centred("19:30"), Screen(matrix));

            // Each further press moves to the next readout; the second one is the locomotive's own
            // identity.
            Press(keys, "DispTest");
            Engine.Step(0.125f, 32);
            Assert.Equal(Centred("BCR 3000"), Screen(matrix));

            // The rear-car readouts show N/A with no rear car linked, its '/' lit between N and A.
            for (int i = 0; i < 7; i++) Press(keys, "DispTest");
            // 80 steps, 10 s, before the readout is checked.
            Engine.Step(0.125f, 80);
            Assert.Equal(Centred("N/A"), Screen(matrix));
            // Centred "N/A" starts at 16, so the '/' occupies its second cell, columns 22 to 26,
            // drawn as a diagonal.
            Assert.Equal(new[] { ".....", "....#", "...#.", "..#..", ".#...", "#....", "....." }, Screen(matrix).Select(row => row.Substring(22, 5)));
        }

        [Fact]
        public void SkinnedMeshShaderHelper_GivesSkinnedMeshesTheSharedCarShaderAndWearTextures()
        {
            // The helper supplies the replacement shader and the two wear-noise textures.
            var helper = new GameObject("CarShaderHelper").AddComponent<CarShaderHelper>();
            helper.shader = Shader.Find("Railroader/Car");
            helper.noiseDirtTexture = new Texture2D(1, 1);
            helper.noiseNormalTexture = new Texture2D(1, 1);
            var body = new Material(Shader.Find("Railroader/Standard Car Shader (Shared)"));
            var glass = new Material(Shader.Find("Standard"));
            var hoses = new GameObject("Hoses");
            // Three slots: a material on the shared car shader, a null, and a Standard material
            // that must be left unchanged.
            hoses.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { body, null, glass };
            hoses.AddComponent<SkinnedMeshShaderHelper>();
            Engine.Step(0.125f);
            Assert.Same(helper.shader, body.shader);
            Assert.Same(helper.noiseDirtTexture, body.GetTexture("_WearNoise"));
            Assert.Same(helper.noiseNormalTexture, body.GetTexture("_WearNormalNoise"));
            Assert.Equal("Standard", glass.shader.name);
            // The null slot is logged with its index and object name, and the other slots are
            // still processed.
            Assert.True(Logged("Found null material at index 1 on Hoses"));
        }

        [Fact]
        public void DebugLoggers_LogTheSetTheSceneTheChildrenThePlayingAudioAndThePrefabs()
        {
            // The mod is enabled before LogManager.Configure so that Verbose lines reach the log.
            EnableMod();
            LogManager.Configure();
            Train(out var loco);
            foreach (var car in loco.set.Cars)
            {
                // Each car gets segment "S" plus its road number at distance 2.5, end B; the third
                // car, index 2, logs as S3002.
                car.LocationF = new Location { segment = new TrackSegment { id = "S" + car.Ident.RoadNumber }, Distance = 2.5f, end = TrackSegment.End.B };
            }
            new GameObject("World").AddComponent<GlobalKeyValueObject>().globalObjectId = "world";
            new GameObject("SceneLogger").AddComponent<RRDebug.SceneKeyValueLogger>();
            loco.gameObject.AddComponent<ParentHierarchyLogger>();
            var debug = new GameObject("Debug");
            debug.transform.SetParent(loco.transform);
            debug.AddComponent<LocomotiveIntegrationSetInfo>();
            debug.AddComponent<AudioDebugLogger>();
            var horn = new GameObject("Horn");
            horn.transform.SetParent(loco.transform);
            var source = horn.AddComponent<AudioSource>();
            source.clip = AudioClip.Create("horn", 441000, 1, 44100, false);
            source.Play();
            new GameObject("TrainController").AddComponent<TrainController>().couplerPrefab = new GameObject("Coupler");
            var graph = new GameObject("Graph").AddComponent<Graph>();
            graph.Nodes.AddRange(new[] { new TrackNode(), new TrackNode() });
            graph.Segments.Add(new TrackSegment());
            // Only the internal store gets a pack folder with eot.json, so that entry is listed
            // and the external store is reported as inaccessible.
            var store = Path.Combine(AssetPackRuntimeStore.BasePathForLocation(AssetPackRuntimeStore.StoreLocation.Internal), "test1");
            Directory.CreateDirectory(store);
            File.WriteAllText(Path.Combine(store, "eot.json"), "{}");

            // Six one-second steps run before the log is checked.
            Engine.Step(1f, 6);
            new GameObject("PrintPrefabs").AddComponent<PrefabDebugger>().PrintPrefabInfo();

            foreach (var line in new[]
            {
                "Locomotives in the IntegrationSet (1):", "Display Name: \"BCR 3000\"",
                "[2] Segment: \"S3002\", Distance: 2.50, End: B",
                "Object Name: World, Global Object ID: world",
                "Child: \"Horn\" - Components:", "\"UnityEngine.AudioSource\"",
                "[Verbose] AudioDebugLogger: Audio Source Playing: \"horn\"",
                "[Verbose] PrefabDebugger: Coupler Prefab: \"Coupler\"", "Track Nodes: 2", "Track Segments: 1",
                "Identifier: \"eot\", Name: \"eot.json\"", "[Warning] PrefabDebugger: Could not access External store",
            })
            {
                Assert.True(Logged(line), line);
            }
        }

        [Fact]
        public void LogLevel_WithTheModEnabledTheGamesLoggerLetsVerboseThrough()
        {
            // Configured before the mod is enabled, Verbose is dropped while Information passes;
            // configuring again after EnableMod lets Verbose through.
            LogManager.Configure();
            Serilog.Log.Verbose("before the mod");
            Serilog.Log.Information("information");
            EnableMod();
            LogManager.Configure();
            Serilog.Log.Verbose("with the mod");
            Assert.False(Logged("before the mod"));
            Assert.True(Logged("[Information] information"));
            Assert.True(Logged("[Verbose] with the mod"));
        }

        [Fact]
        public void F11Menu_TheEarlierCopyIsNotCreated()
        {
            EnableMod();
            Engine.Step(0.125f);
            // With the mod enabled, the object named F11Menu carries F11MenuMain and no F11MENU
            // component exists anywhere.
            Assert.NotNull(GameObject.Find("F11Menu").GetComponent<F11GUI.F11MenuMain>());
            Assert.Empty(Object.FindObjectsOfType<F11MENU>());
        }
    }
}
