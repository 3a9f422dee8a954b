/*
 * Builds, in one constructor call, a locomotive laid out like its customisable prefab for the
 * Build Shop tests: prime mover, air system, key values with a colour scheme, identity and
 * definition components, plow, horn and bell handlers, and two colorizers. Everything is added
 * while the root is inactive and is activated once at the end, so every handler and colorizer
 * exists before any component wakes. The public fields give the tests the parts they toggle or
 * inspect.
 */
using KeyValue.Runtime;
using Model;
using Model.Definition.Components;
using Model.Physics;
using RollingStock;
using UnityEngine;

namespace GP38Scripts.Tests
{
    /// <summary>A customisable GP38 built as its prefab carries the Build Shop's parts.</summary>
    public class Gp38Prefab
    {
        public DieselLocomotive Loco;
        public KeyValueObject Keys;
        public GameObject Plow, HornA, HornB, Bell;
        public CustomColorizer Cab, Hood;
        public Audio.PrimeMoverAudioPlayer EngineSound;

        /// <summary>
        /// customizable false leaves out the Base child; engineSound true adds a prime-mover audio
        /// player, and otherwise EngineSound stays null.
        /// </summary>
        public Gp38Prefab(string roadNumber = "3000", bool customizable = true, bool engineSound = false)
        {
            var go = new GameObject("GP38-" + roadNumber);
            go.SetActive(false);
            go.AddComponent<PrimeMover>();
            go.AddComponent<LocomotiveAirSystem>();
            Keys = go.AddComponent<KeyValueObject>();
            Keys["_colorScheme"] = new CarColorScheme("#808080", "#FFFFFF").ToValue();
            go.AddComponent<CarColorController>();
            Loco = go.AddComponent<DieselLocomotive>();
            Loco.Ident = new CarIdent("BCR", roadNumber);
            Loco.DefinitionInfo.Definition.ModelIdentifier = "GP38-2";
            Loco.DefinitionInfo.Definition.Components.Add(new ColorizerComponent());
            Loco.DefinitionInfo.Definition.Components.Add(new DecalComponent { Content = DecalContent.Reportingmark });
            if (customizable) World.Child(go, "Base").AddComponent<CustomizableGP38Base>();

            // The plow is shown only when plowfkv is true; nothing is listed for false.
            var plowHandler = World.Child(go, "PlowHandler").AddComponent<KeyValueObjectHandler>();
            Plow = World.Child(plowHandler.gameObject, "Plow");
            plowHandler.keyValue = "plowfkv";
            plowHandler.objectsWhenFalse = new GameObject[0];
            plowHandler.objectsWhenTrue = new[] { Plow };
            plowHandler.toggleTitle = "Front Plow";
            plowHandler.sectionHeader = "Pilot";

            // Only options 0 and 2 are given names and objects: HornA for 0 and HornB for 2.
            var hornHandler = World.Child(go, "HornHandler").AddComponent<KeyValueIntObjectHandler>();
            HornA = World.Child(hornHandler.gameObject, "HornA");
            HornB = World.Child(hornHandler.gameObject, "HornB");
            hornHandler.keyValue = "horntype";
            hornHandler.dropdownTitle = "Horn";
            hornHandler.sectionHeader = "Roof";
            hornHandler.optionNames[0] = "Leslie S3L";
            hornHandler.optionNames[2] = "Nathan K5LA";
            hornHandler.objectsForZero = new[] { HornA };
            hornHandler.objectsForTwo = new[] { HornB };

            Bell = World.Child(go, "Bell");
            // The bell's position comes from the stbcx and stbcz keys; it is listed under Roof
            // with display order 1.
            var bell = Bell.AddComponent<KeyValuePositionHandler>();
            bell.keyXValue = "stbcx";
            bell.keyZValue = "stbcz";
            bell.sectionHeader = "Roof";
            bell.displayOrder = 1;

            Cab = Colorizer(go, "a1 Cab");
            Hood = Colorizer(go, "a2 Hood");
            if (engineSound) EngineSound = World.Child(go, "EngineSound").AddComponent<Audio.PrimeMoverAudioPlayer>();
            go.SetActive(true);
        }

        /// <summary>
        /// Each colorizer gets its own Standard material and takes its object's name, so Cab and
        /// Hood are told apart as "a1 Cab" and "a2 Hood".
        /// </summary>
        private static CustomColorizer Colorizer(GameObject parent, string name)
        {
            var part = World.Child(parent, name);
            part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            var colorizer = part.AddComponent<CustomColorizer>();
            colorizer.colorizerName = name;
            return colorizer;
        }

        /// <summary>
        /// Reads _BaseColor from the renderer's first material, the value the colour checks
        /// compare.
        /// </summary>
        public static Color BaseColor(CustomColorizer colorizer) =>
            colorizer.GetComponent<Renderer>().materials[0].GetColor("_BaseColor");
    }
}
