/*
 * Entry point and settings screen for the mod under Unity Mod Manager. Load sets up the logger and
 * settings and registers the toggle, GUI and update callbacks. Enabling applies every Harmony
 * patch in this assembly, creates the persistent scene objects and pushes the saved AI headlight
 * modes; disabling removes the patches under this mod's id. OnGUI edits the shared Settings
 * instance live and pushes headlight mode changes as they happen. The settings are written out
 * only when Save Settings is pressed.
 */
using HarmonyLib;
using Serilog;
using System;
using System.Reflection;
using Game.Messages;
using Model;
using Track;
using Game.State;
using System.Reflection.Emit;
using UnityModManagerNet;
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public static class ModLoader
    {
        /// <summary>
        /// Shared with OnGUI and ApplyAIHeadlightSettings; it stays null until Load runs.
        /// </summary>
        public static Settings settings;
        private static Harmony harmony;
        
        private static Serilog.ILogger _logger;
        
        private static GameObject logBridgeObject;

        public static void Load(UnityModManager.ModEntry modEntry)
        {
            _logger = Serilog.Log.ForContext(typeof(ModLoader));
            settings = Settings.Load<Settings>(modEntry);
            modEntry.OnToggle = OnToggle;
            modEntry.OnGUI = OnGUI;
            modEntry.OnUpdate = OnUpdate;

            
            // Patches are applied only when the mod is enabled; the mod id is the owner that
            // UnpatchAll later removes, so other mods' patches are left alone.
            harmony = new Harmony(modEntry.Info.Id);
            _logger.Information("GP38Scripts ModLoader initialized");
        }

        static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
        {
            if (value)
            {
                harmony.PatchAll(Assembly.GetExecutingAssembly());
                CreatePersistentObjects();
                
                // Initialize the headlight controller settings
                ApplyAIHeadlightSettings();
                
                _logger.Information("GP38 Scripts Mod Enabled");

            }
            else
            {
                // Only the patches are removed; the persistent objects created on enable stay in
                // the scene.
                harmony.UnpatchAll(harmony.Id);
                _logger.Information("GP38 Scripts Mod Disabled");
            }
            // Returning true accepts the change of state.
            return true;
        }

        static void OnGUI(UnityModManager.ModEntry modEntry)
        {
            // Both styles are built anew on each GUI pass from the current label skin.
            GUIStyle headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                richText = true
            };

            GUIStyle subheadStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Italic,
                alignment = TextAnchor.MiddleCenter,
                richText = true
            };

            GUILayout.Label("Sound Volume and Settings", headerStyle);

            settings.showSoundSettings = GUILayout.Toggle(settings.showSoundSettings, "Air Dryer Settings");
            if (settings.showSoundSettings)
            {
                IndentedBlock(() =>
                {
                    GUILayout.Label("Volume Control:");
                    // Slider range 0 to 1 is shown as a percent, e.g. 0.75 displays as 75%.
                    settings.volume = GUILayout.HorizontalSlider(settings.volume, 0f, 1f);
                    GUILayout.Label($"Current Volume: {settings.volume * 100f:F0}%");

                    GUILayout.Space(10f);
                    GUILayout.Label("Minimum Interval (seconds):");
                    // Each interval slider is bounded by the other, so min stays at or below max:
                    // with 15 and 45, min moves within 3 to 45 and max within 15 to 300.
                    settings.minInterval = GUILayout.HorizontalSlider(settings.minInterval, 3f, settings.maxInterval);
                    GUILayout.Label($"Current Minimum Interval: {settings.minInterval:F1} seconds");

                    GUILayout.Label("Maximum Interval (seconds):");
                    settings.maxInterval = GUILayout.HorizontalSlider(settings.maxInterval, settings.minInterval, 300f);
                    GUILayout.Label($"Current Maximum Interval: {settings.maxInterval:F1} seconds");
                });
            }

            GUILayout.Space(20f);
            // An empty box one pixel high serves as a divider line.
            GUILayout.Box("", GUILayout.ExpandWidth(true), GUILayout.Height(1));
            GUILayout.Space(10f);

            GUILayout.Label("Quality of Life Features", headerStyle);
            GUILayout.Space(20f);
            
            // Locomotive Initializer Settings
            GUILayout.Label("Auto-Initialize Locomotives to Running Condition", subheadStyle);
            GUILayout.Space(5f);
            
            IndentedBlock(() =>
            {
                settings.enableLocomotiveInitializer = GUILayout.Toggle(
                    settings.enableLocomotiveInitializer, 
                    "Enable Auto-Initialize"
                );
            });

            if (settings.enableLocomotiveInitializer)
            {
                IndentedBlock(() =>
                {
                    GUILayout.BeginVertical("box");
                    GUILayout.Label("Locomotives will now start on initial spawn (i.e. when first placed, or purchased)");
                    GUILayout.Space(10f);
                    GUILayout.Label("<color=#FFD700><i>NOTE: IF THIS IS THE FIRST TIME WITH THIS RUNNING ON YOUR SAVE ALL LOCOMOTIVES WILL AUTOMATICALLY START</i></color>");
                    GUILayout.EndVertical();
                });
            }
            // Then the AI headlight modes controls
            IndentedBlock(() =>
            {
                GUILayout.Label("AI Controlled Ditch/Gyra Light Options:", subheadStyle);
                GUILayout.Space(5f);
                
                bool newRoadMode = GUILayout.Toggle(
                    settings.enableAIRoadMode, 
                    "Road Mode"
                );
                
                // Pushed to the controller only when the toggle changes, not on every GUI pass;
                // the new value sits in settings until Save Settings writes it out.
                if (newRoadMode != settings.enableAIRoadMode)
                {
                    settings.enableAIRoadMode = newRoadMode;
                    GP38Scripts.QOL.AIHeadlightAccessoryController.SetRoadModeEnabled(newRoadMode);
                    _logger.Debug("Road mode setting changed: {Enabled}", newRoadMode);
                }

                bool newYardMode = GUILayout.Toggle(
                    settings.enableAIYardMode, 
                    "Yard Mode"
                );

                if (newYardMode != settings.enableAIYardMode)
                {
                    settings.enableAIYardMode = newYardMode;
                    GP38Scripts.QOL.AIHeadlightAccessoryController.SetYardModeEnabled(newYardMode);
                    _logger.Debug("Yard mode setting changed: {Enabled}", newYardMode);
                }
                
                bool newWaypointMode = GUILayout.Toggle(
                    settings.enableAIWaypointMode, 
                    "Waypoint Mode"
                );
                
                if (newWaypointMode != settings.enableAIWaypointMode)
                {
                    settings.enableAIWaypointMode = newWaypointMode;
                    GP38Scripts.QOL.AIHeadlightAccessoryController.SetWaypointModeEnabled(newWaypointMode);
                    _logger.Debug("Waypoint mode setting changed: {Enabled}", newWaypointMode);
                }

                GUILayout.Space(10f);
                settings.showAIDebugInfo = GUILayout.Toggle(settings.showAIDebugInfo, "Advanced:");

                if (settings.showAIDebugInfo)
                {
                    GUILayout.Label("Use this if you experience issues with ditch/ gyra lighting not working");
                    if (GUILayout.Button("Force Update"))
                    {
                        // Finds the controllers in the loaded scenes, active ones by default, and
                        // asks each to refresh its accessories.
                        var controllers = UnityEngine.Object.FindObjectsOfType<GP38Scripts.QOL.AIHeadlightAccessoryController>();
                        foreach (var controller in controllers)
                        {
                            controller.ForceUpdateAccessories();
                        }
                        _logger.Information("Force updated {Count} AI headlight controllers", controllers.Length);
                    }
                }
            });

            GUILayout.Space(15f);
            if (GUILayout.Button("Save Settings"))
            {
                // Settings edited above reach disk only through this button.
                settings.Save(modEntry);
                _logger.Debug("Settings saved");
            }
        }

        /// <summary>
        /// Puts the content in a horizontal group with a 20-pixel lead space and a nested vertical
        /// group; the Begin and End calls must stay paired, and a null action just draws the empty
        /// indent.
        /// </summary>
        private static void IndentedBlock(Action content)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(20f);
            GUILayout.BeginVertical();
            content?.Invoke();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Creates the persistent UI objects; the name checks keep a second enable from adding
        /// duplicate UI and menu objects.
        /// </summary>
        private static void CreatePersistentObjects()
        {
            
            // Initialize our single component
            if (GameObject.Find("{[GP38UI]}") == null)
            {
                var gameObject = new GameObject("{[GP38UI]}");
                // DontDestroyOnLoad keeps the object across scene loads, which lets the name check
                // find it on a later enable.
                GameObject.DontDestroyOnLoad(gameObject);

                // Add our single controller component
                gameObject.AddComponent<GP38Scripts.GameUI.BasicWindow>();
            }
            
            _logger.Information("ModLoader: TestInterface initialized");

            // Create new GameObject
            if (GameObject.Find("F11Menu") == null)
            {
                var go = new GameObject("F11Menu");
                go.AddComponent<GP38Scripts.F11GUI.F11MenuMain>();
                GameObject.DontDestroyOnLoad(go);
            }

            // Create new GameObject
            if (GameObject.Find("PrintPrefabs") == null)
            {
                var gameObjectPrefabDebugger = new GameObject("PrintPrefabs");
                gameObjectPrefabDebugger.AddComponent<PrefabDebugger>();
                GameObject.DontDestroyOnLoad(gameObjectPrefabDebugger);
            }

            // Streams log lines to a viewer connected to its pipe.
            if (logBridgeObject == null)
            {
                // Tracked through a static field rather than a name search; a destroyed object
                // compares equal to null in Unity, so in that case it is created again.
                logBridgeObject = new GameObject("LogBridge");
                logBridgeObject.AddComponent<GP38Scripts.Logger.LogBridge>();
                GameObject.DontDestroyOnLoad(logBridgeObject);
            }

        }
        
        /// <summary>
        /// On enable, copies the saved modes into the controller's static setters, because OnGUI
        /// pushes only changes.
        /// </summary>
        private static void ApplyAIHeadlightSettings()
        {
            GP38Scripts.QOL.AIHeadlightAccessoryController.SetRoadModeEnabled(settings.enableAIRoadMode);
            GP38Scripts.QOL.AIHeadlightAccessoryController.SetYardModeEnabled(settings.enableAIYardMode);
            GP38Scripts.QOL.AIHeadlightAccessoryController.SetWaypointModeEnabled(settings.enableAIWaypointMode);
            _logger.Debug("Applied AI headlight settings: Road={Road}, Yard={Yard}, Waypoint={Waypoint}",
                 settings.enableAIRoadMode,
                 settings.enableAIYardMode,
                 settings.enableAIWaypointMode);
        }

        static void OnUpdate(UnityModManager.ModEntry modEntry, float deltaTime)
        {
            // Not used
        }
    }

    /// <summary>
    /// Public fields are the saved state that OnGUI edits; the sliders there keep minInterval at or
    /// below maxInterval, with 3 and 300 as the outer bounds.
    /// </summary>
    public class Settings : UnityModManager.ModSettings
    {
        public float volume = 1.0f; 
        public float minInterval = 15f;
        public float maxInterval = 45f;

        public bool showSoundSettings = false;

        public bool enableLocomotiveInitializer = true;

        // AI Locomotive Headlight settings
        public bool showAIHeadlightSettings = false;
        public bool enableAIRoadMode = true;     // Enable road mode (ditch/Gyra lights)
        public bool enableAIYardMode = false;    // Enable yard mode (front headlights)
        public bool enableAIWaypointMode = true; // Enable waypoint mode
        public bool showAIDebugInfo = false;     // Show debug information

        /// <summary>
        /// Passing the concrete type makes the generic save write this class's fields.
        /// </summary>
        public override void Save(UnityModManager.ModEntry modEntry)
        {
            Save<Settings>(this, modEntry);
        }
    }
    
    // MonoBehaviour helper class that will be attached to game objects
    public class ModLoaderHelper : MonoBehaviour
    {
        private static ModLoaderHelper _instance;
        /// <summary>
        /// Created on first access and kept across scene loads; since a destroyed Unity object
        /// compares equal to null, an access after destruction builds a new one.
        /// </summary>
        public static ModLoaderHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("ModLoaderHelper");
                    _instance = go.AddComponent<ModLoaderHelper>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }
    }
}
