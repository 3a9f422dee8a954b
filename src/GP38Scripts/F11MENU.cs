/*
 * Shows an F11-toggled overlay for the locomotive selected in TrainController.Shared, with tabs
 * for light controls, locomotive controls and a stats panel. Update caches the locomotive's
 * components whenever the selection changes, and it clears them and closes the menu when no
 * locomotive is selected. ToggleMenu opens the menu only when CheckRequiredComponents finds all
 * required parts. OnGUI then draws the toolbar, whose index sets the window flags, and each
 * window's buttons read and write named bool and int keys on the cached KeyValueObject through the
 * Render helpers. A coroutine started in OnEnable and stopped in OnDisable refreshes that
 * KeyValueObject every half second, while the stats panel reads the prime mover or steam engine,
 * the car and the air system directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using UnityEngine.InputSystem;
using ILogger = Serilog.ILogger;

namespace GP38Scripts
{
    public class F11MENU : MonoBehaviour
    {
        /// <summary>
        /// Static Serilog logger with this class as its source context; used when the menu is
        /// refused and when the selected locomotive has no KeyValueObject.
        /// </summary>
        static readonly ILogger _logger = Serilog.Log.ForContext<F11MENU>();
        /// <summary>
        /// Window rects start with zero width and height, and GUILayout.Window grows them to fit
        /// their content. OnGUI stores the returned rect, so a dragged window keeps its place
        /// between passes. ResetWindowRect puts the light and locomotive windows back here on each
        /// new selection.
        /// </summary>
        private Rect lightControlsRect = new Rect(10, 30, 0, 0);
        private Rect locoControlsRect = new Rect(10, 30, 0, 0);
        /// <summary>
        /// The advanced window starts to the right at x=500 so it can sit beside the other windows.
        /// ResetWindowRect leaves it wherever it was last dragged.
        /// </summary>
        private Rect advancedControlsRect = new Rect(500, 30, 0, 0);
        private Color windowBackgroundColor = new Color(0f, 0f, 0f, 0.90f);
        /// <summary>
        /// Half-alpha amber marks a dim state and full-alpha amber a bright one, in both the
        /// headlight buttons and the three-state Gyralight button.
        /// </summary>
        private Color dimAmberColor = new Color(1.0f, 0.75f, 0.0f, 0.50f);
        private Color brightAmberColor = new Color(1.0f, 0.75f, 0.0f, 1.0f);
        
        // Locomotive type flags
        private bool hasValidLocomotiveType = false;
        /// <summary>
        /// Set in Update on a selection change and again in ToggleMenu, true when any child object
        /// carries CustomizableGP38Base. It gates the GP38 aux lights, the GP38 locomotive
        /// controls, the shadow settings and the engine-temperature readout.
        /// </summary>
        private bool hasCustomizableGP38Base = false;
        /// <summary>
        /// True when the selected locomotive has a SteamEngine component; OnGUI then draws the
        /// steam stats instead of the diesel ones.
        /// </summary>
        private bool isSteamEngine = false;
        /// <summary>
        /// hasEngTempSim and engineTempInitialized are cleared on every selection change and set
        /// only by the stats branch of OnGUI. DisplayLocoInfo shows temperature only when both are
        /// true.
        /// </summary>
        private bool hasEngTempSim = false;
        private bool engineTempInitialized = false;
        
        /// <summary>
        /// showMenu gates all drawing in OnGUI. The three show flags pick which windows are drawn
        /// and are set together from the toolbar index, though the advanced flag can also be turned
        /// on from the light window.
        /// </summary>
        private bool showMenu = false;
        private bool showLightControls = false;
        private bool showLocoControls = false;
        private bool showAdvancedControls = false;
        /// <summary>
        /// Tab order matters: index 0 opens the light window and 1 the locomotive window. Index 2
        /// both opens the advanced window and draws the stats panel.
        /// </summary>
        private string[] toolbarOptions = { "Light Controls", "Locomotive Controls", "Locomotive Stats" };
        /// <summary>
        /// -1 means no tab is selected, so GUILayout.Toolbar highlights nothing. Every close path
        /// sets it back to -1 except the advanced window's own Close button.
        /// </summary>
        private int toolbarSelectedIndex = -1;
        /// <summary>
        /// Last locomotive seen by Update. Comparing against it lets Update re-cache components
        /// only when the selection changes, not every frame.
        /// </summary>
        private Model.BaseLocomotive selectedLocomotive;
        /// <summary>
        /// Background for active toggle buttons: opaque and slightly more orange than the two amber
        /// shades above.
        /// </summary>
        private Color amberColor = new Color(1.0f, 0.65f, 0.0f);
        /// <summary>
        /// Holds the named bool and int keys that every button reads and writes. It is fetched in
        /// Update on a selection change and again by the half-second coroutine.
        /// </summary>
        private KeyValueObject keyValueObject;
        private GUIStyle windowStyle;
        private GUIStyle markerLightButtonStyle;
        private PrimeMover primeMover;
        private SteamEngine steamEngine;
        private LocomotiveAirSystem locomotiveAirSystem;
        private Model.Car car;
        private EngineTemperatureSimulation engineTempSim;
        
        // Used Onenable & OnDisable for the new input system
        private InputAction toggleMenuAction;
        private Coroutine updateKeyValuesCoroutine;

        void OnEnable()
        {
            // A fresh action is made on each enable, bound to the F11 key; its performed callback
            // is the only caller of ToggleMenu here.
            toggleMenuAction = new InputAction(binding: "<Keyboard>/f11");
            toggleMenuAction.performed += context => ToggleMenu();
            toggleMenuAction.Enable();
            
            
            // The handle is kept so OnDisable stops exactly this loop.
            updateKeyValuesCoroutine = StartCoroutine(UpdateKeyValuesPeriodically());
        }

        void OnDisable()
        {
            toggleMenuAction.Disable();
            // OnEnable makes a new action each time, so this one is released.
            toggleMenuAction.Dispose();
            // Stopping the loop here means a later re-enable runs a single new loop from OnEnable
            // instead of adding a second one beside it.
            StopCoroutine(updateKeyValuesCoroutine);
        }

        void Update()
        {
            // With no train controller or no selected car, the caches are cleared every frame and
            // the menu is forced shut, so the menu cannot stay open with nothing selected.
            if (TrainController.Shared != null && TrainController.Shared.SelectedCar != null)
            {
                // A selected car that is not a locomotive yields null here. That counts as a
                // change and takes the reset branch below.
                var newSelectedLocomotive = TrainController.Shared.SelectedCar as BaseLocomotive;
                if (newSelectedLocomotive != selectedLocomotive)
                {
                    selectedLocomotive = newSelectedLocomotive;
                    if (selectedLocomotive != null)
                    {
                        // Each component is looked up on the locomotive's own object; only the
                        // GP38 marker and the temperature simulation are searched among children.
                        keyValueObject = selectedLocomotive.GetComponent<KeyValueObject>();
                        primeMover = selectedLocomotive.GetComponent<PrimeMover>();
                        steamEngine = selectedLocomotive.GetComponent<Model.Physics.SteamEngine>();
                        isSteamEngine = steamEngine != null;
                        locomotiveAirSystem = selectedLocomotive.GetComponent<Model.Physics.LocomotiveAirSystem>();
                        car = selectedLocomotive.GetComponent<Model.Car>();
                        hasCustomizableGP38Base = selectedLocomotive.GetComponentInChildren<CustomizableGP38Base>() != null;
                        // Clearing the temperature fields makes the stats branch of OnGUI look the
                        // simulation up again on the new locomotive before any temperature is
                        // shown.
                        engineTempInitialized = false;
                        hasEngTempSim = false;
                        engineTempSim = null;
                        
                        // CheckRequiredComponents needs this to be true. It also means primeMover
                        // is set whenever isSteamEngine is false, which DisplayLocoInfo relies on.
                        hasValidLocomotiveType = (primeMover != null || steamEngine != null);
                        // Only the light and locomotive windows jump back to their start
                        // positions. Show flags are left as they were, so open windows stay open
                        // and now show the new locomotive.
                        ResetWindowRect();
                    }
                    else
                    {
                        ResetLocomotiveComponents();
                        CloseMenuAndWindows();
                    }
                }
            }
            else
            {
                ResetLocomotiveComponents();
                CloseMenuAndWindows();
            }
        }

        private void ToggleMenu()
        {
            // Relies on the fields Update has cached, not on fresh lookups, so the result reflects
            // the last selection Update processed.
            bool componentsValid = CheckRequiredComponents();

            if (!componentsValid)
            {
                // Forced to false rather than left alone, so F11 also closes a menu whose
                // locomotive has lost a required component.
                showMenu = false;
                _logger.Information("F11MENU: Cannot open menu - One or more required components are missing");
            }
            else
            {
                // Flips visibility, then re-reads the GP38 marker and the temperature simulation
                // from child objects on every press, whether opening or closing.
                showMenu = !showMenu;
                // Refresh component checks
                hasCustomizableGP38Base = selectedLocomotive.GetComponentInChildren<CustomizableGP38Base>() != null;
                engineTempSim = selectedLocomotive.GetComponentInChildren<EngineTemperatureSimulation>();
                
                // If we're closing the menu, make sure to close all the sub-windows
                if (!showMenu)
                {
                    // Clearing the index too makes the toolbar show no tab selected when the menu
                    // next opens, so each opening starts with no window shown.
                    showLightControls = false;
                    showLocoControls = false;
                    showAdvancedControls = false;
                    toolbarSelectedIndex = -1;
                }
            }
        }

        private bool CheckRequiredComponents()
        {
            // All four checks run without stopping at the first failure, so every missing
            // component gets its own log line. The result is false if any check fails.
            bool componentsValid = true;

            if (keyValueObject == null)
            {
                _logger.Information("F11MENU: Toolbar Disabled - No KeyValue Found");
                componentsValid = false;
            }

            // Tests the flag cached by Update rather than looking up PrimeMover or SteamEngine
            // again.
            if (!hasValidLocomotiveType)
            {
                _logger.Information("F11MENU: Toolbar Disabled - No PrimeMover or SteamLocomotive Found");
                componentsValid = false;
            }

            if (locomotiveAirSystem == null)
            {
                _logger.Information("F11MENU: Toolbar Disabled - No Locomotive Air Found");
                componentsValid = false;
            }

            if (car == null)
            {
                _logger.Information("F11MENU: Toolbar Disabled - No Car Component Found");
                componentsValid = false;
            }

            return componentsValid;
        }
        
        /// <summary>
        /// Clears every per-locomotive cache and flag but leaves the show flags alone, which is why
        /// Update always pairs it with CloseMenuAndWindows.
        /// </summary>
        private void ResetLocomotiveComponents()
        {
            selectedLocomotive = null;
            keyValueObject = null;
            primeMover = null;
            steamEngine = null;
            locomotiveAirSystem = null;
            car = null;
            hasCustomizableGP38Base = false;
            hasValidLocomotiveType = false;
            isSteamEngine = false;
            engineTempSim = null;
            hasEngTempSim = false;
            engineTempInitialized = false;
        }

        /// <summary>
        /// Hides the menu and every window and deselects the toolbar; Update calls it whenever
        /// there is no selected locomotive.
        /// </summary>
        private void CloseMenuAndWindows()
        {
            showMenu = false;
            showLightControls = false;
            showLocoControls = false;
            showAdvancedControls = false;
            toolbarSelectedIndex = -1;
        }

        /// <summary>
        /// Resets only the light and locomotive window positions; the advanced window keeps its
        /// current rect.
        /// </summary>
        public void ResetWindowRect()
        {
            lightControlsRect = new Rect(10, 30, 0, 0);
            locoControlsRect = new Rect(10, 30, 0, 0);
        }
        
        
        /// <summary>
        /// Runs for as long as the component is enabled. Each half second it replaces the cached
        /// KeyValueObject with a fresh lookup on the selected locomotive. It logs a warning on
        /// every pass where the component is missing, so the warning repeats twice a second.
        /// </summary>
        private IEnumerator UpdateKeyValuesPeriodically()
        {
            while (true) 
            {
                if (selectedLocomotive != null)
                {
                    keyValueObject = selectedLocomotive.GetComponent<KeyValueObject>();
                    if (keyValueObject == null) 
                    {
                        _logger.Warning("F11MENU: Selected locomotive does not have a KeyValueObject component");
                    }
                }
                // WaitForSeconds uses scaled time, so with Time.timeScale at zero the refresh
                // pauses until time resumes.
                yield return new WaitForSeconds(0.5f);
            }
        }

        void OnGUI()
        {
            // GUI.skin can be read only inside OnGUI, so the style is made on the first pass.
            if (markerLightButtonStyle == null)
            {
                // Copies the skin's button style, so changing its text color and size here leaves
                // the shared skin untouched.
                markerLightButtonStyle = new GUIStyle(GUI.skin.button);
                markerLightButtonStyle.normal.textColor = Color.white;
                markerLightButtonStyle.fontSize = 12;
            }

            // OnGUI runs once per GUI event, often several times a frame. Everything below,
            // including the key writes inside the Render helpers, therefore happens on each of
            // those passes.
            if (!showMenu) return;

            // Only the toolbar needs a locomotive; the windows below are gated separately on
            // keyValueObject.
            if (selectedLocomotive != null)
            {
                
                // The area gives 200 px per tab, so three tabs make a 600 by 50 strip at the top
                // left.
                GUILayout.BeginArea(new Rect(10, 10, toolbarOptions.Length * 200, 50));
                GUILayout.BeginHorizontal();
                int newSelectedIndex = GUILayout.Toolbar(toolbarSelectedIndex, toolbarOptions, GUILayout.Width(toolbarOptions.Length * 200));
                // Toolbar returns the clicked index, and clicking the tab already selected returns
                // the same value and changes nothing. A change sets exactly one show flag for 0, 1
                // or 2 and clears the other two.
                if (newSelectedIndex != toolbarSelectedIndex)
                {
                    toolbarSelectedIndex = newSelectedIndex;
                    showLightControls = toolbarSelectedIndex == 0;
                    showLocoControls = toolbarSelectedIndex == 1;
                    showAdvancedControls = toolbarSelectedIndex == 2;
                }
                GUILayout.EndHorizontal();
                GUILayout.EndArea();
            }

            if (showLightControls && keyValueObject != null)
            {
                // Each window has its own ID (1, 2, 3), and storing the returned rect keeps any
                // dragged position for the next pass.
                lightControlsRect = GUILayout.Window(1, lightControlsRect, DoLightControlsWindow, "Light Controls");

            }
            if (showLocoControls && keyValueObject != null)
            {
                locoControlsRect = GUILayout.Window(2, locoControlsRect, DoLocoControlsWindow, "Locomotive Controls");

            }
            if (showAdvancedControls && keyValueObject != null)
            {
                advancedControlsRect = GUILayout.Window(3, advancedControlsRect, DoAdvancedControlsWindow, "Advanced Controls");

            }
            // The stats panel follows the tab index, not showAdvancedControls, so closing the
            // advanced window leaves the stats on screen while tab 2 stays selected.
            if (toolbarSelectedIndex == 2)
            {
                // Steam stats read steamEngine and diesel stats read primeMover;
                // hasValidLocomotiveType, checked before the menu opens, means one of the two is
                // set.
                if (isSteamEngine)
                {
                    DisplaySteamLocoInfo();
                }
                else
                {
                    DisplayLocoInfo();
                }

                // Runs after the stats are drawn, so on the first pass with tab 2 the temperature
                // lines are skipped and appear from the next pass once these flags are set. The
                // lookup repeats on every pass, which also undoes the reset done by the catch in
                // DisplayLocoInfo.
                if (hasCustomizableGP38Base)
                {
                    engineTempSim = selectedLocomotive?.GetComponentInChildren<EngineTemperatureSimulation>();
                    hasEngTempSim = engineTempSim != null;
                    engineTempInitialized = true;
                }
            }
        }
        
        /// <summary>
        /// Builds the light window: a header with the locomotive name, front and rear headlight
        /// buttons, and the GP38 aux grid when present. Then come marker and Gyralight sections
        /// that appear only for certain key values, and finally buttons that open the advanced
        /// window or close this one.
        /// </summary>
        void DoLightControlsWindow(int windowID)
        {
            GUILayout.BeginVertical();
            // Tints only the name header amber; GUI.color goes back to white right after, so the
            // rest of the window is untinted.
            GUI.color = new Color32(255, 191, 0, 255); // Amber Block

            if (selectedLocomotive != null)
            {
                GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                // Locomotive Name
                GUILayout.Label($"{selectedLocomotive.DisplayName ?? ""}", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                });
                // End of Box for Locomotive Name
                GUILayout.EndVertical();
            }
            else
            {
                GUILayout.Label("You should not see this. There is something very wrong here....",
                    new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Bold
                    });
            }

            GUI.color = Color.white; // End of Amber Block
            
            GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            // Headlight controls (Not GP38 Style)
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();    
            GUILayout.Label("Headlight Control", new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            });
            GUILayout.FlexibleSpace();
            
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
            
            // Spacing
            GUILayout.BeginHorizontal();
            // Both buttons read and write the single "headlight" key: Front changes its low part
            // and Rear its high part.
            RenderHeadlightButton("Front", true);
            GUILayout.FlexibleSpace();
            RenderHeadlightButton("Rear", false);
            GUILayout.EndHorizontal();
            
            GUILayout.EndVertical();
            
            // Many Lights controls for GP38-Style Lighting
            if (hasCustomizableGP38Base)
            {
                GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                GUILayout.Label("GP38 Aux Lighting", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                });
                GUILayout.Space(10);

                // Four rows of three slots each. The switch fills one row per pass of the loop, so
                // rows appear in case order.
                for (int count = 0; count < 4; count++)
                {
                    GUILayout.BeginHorizontal();
                   
                    switch (count)
                    {
                        case 0:
                            // The key read here only decides whether to draw the button; the
                            // button itself toggles a different key, DitchLightsFActive. When the
                            // gate is false, a blank 150 by 20 box holds the slot so the columns
                            // stay aligned with the rows below.
                            if (keyValueObject.GetBool("ditch_lightf"))
                            {
                                RenderColoredButton("Front Ditch", "DitchLightsFActive",
                            keyValueObject.GetBool("ditch_lightf"), amberColor, 150, 20);
                            }
                            else
                            {
                                GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
                            }
                             // Wtrite The Button, If The Key-Value Exists, or Write a Blank Box

                            GUILayout.FlexibleSpace();

                            if (keyValueObject.GetBool("ditch_lightr"))
                            {
                                RenderColoredButton("Rear Ditch", "DitchLightsRActive",
                            keyValueObject.GetBool("ditch_lightr"), amberColor, 150, 20);
                            }
                            else
                            {
                                GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
                            }
                             // Wtrite The Button, If The Key-Value Exists, or Write a Blank Box

                            GUILayout.FlexibleSpace();

                            // Any one of the three strobe keys being true shows a single button,
                            // which toggles the strobelight key.
                            if (keyValueObject.GetBool("strobecenter") ||
                                keyValueObject.GetBool("strobec") ||
                                keyValueObject.GetBool("strobee"))
                            {
                                RenderColoredButton("Strobes", "strobelight",
                                    keyValueObject.GetBool("strobecenter") ||
                                    keyValueObject.GetBool("strobec") ||
                                    keyValueObject.GetBool("strobee"), amberColor, 150, 20);

                            }
                            else
                            {
                                GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
                            }     
                            break;

                        case 1:
                            // Both the toggle and the momentary button depend on flashingditch.
                            // When it is false, two blank boxes with the same spacing keep the row
                            // aligned.
                            if (keyValueObject.GetBool("flashingditch") )
                            {
                                bool state = keyValueObject.GetBool("flashingditch");
                                RenderColoredButton("DL Flash /W Horn", "DitchLightHornToggle",state, amberColor,150, 20);
                                GUILayout.FlexibleSpace();
                                // While held, this writes true to its key on each GUI pass; once
                                // released, it writes false, so it behaves like a push button.
                                RenderMomentaryButton("DL Flash Toggle", "DitchLightFlashButton",state, amberColor);
                            }
                            else
                            {
                                GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
                                GUILayout.FlexibleSpace();
                                GUILayout.Box("", GUILayout.Width(150), GUILayout.Height(20));
                            }
                            GUILayout.FlexibleSpace();

                            // Always drawn, with no gate key.
                            RenderColoredButton("Engine Room", "engrmltkv", true,  amberColor, 150, 20);
                            break;
                        
                        // The GP38 Number Boards are Compliant with most keyValues not having bools, and are able to
                        // just write them as normal.
                        case 2:
                            // These two rows have no gate key, so each button is always drawn and
                            // enabled.
                            RenderColoredButton("NumBoards Front", "nbdlfkv", true, amberColor, 150, 20);
                            GUILayout.FlexibleSpace();
                            RenderColoredButton("NumBoards Rear", "nbdlrkv", true, amberColor, 150, 20);
                            GUILayout.FlexibleSpace();
                            RenderColoredButton("Platform", "platformlightskv", true, amberColor, 150, 20);
                            break;
                        
                        // Second Half of the GP38 Button Section.
                        case 3:
                            RenderColoredButton("Step", "steplightskv", true, amberColor, 150, 20);
                            GUILayout.FlexibleSpace();
                            RenderColoredButton("Ground/Gauge", "csgl", true, amberColor, 150, 20);
                            GUILayout.FlexibleSpace();
                            RenderColoredButton("Cab", "cablighteng", true, amberColor, 150, 20);
                            break;
                    }
                    
                    GUILayout.EndHorizontal();
                }

                GUILayout.EndVertical();
                
            }
            
            // Marker Controls do not require much, and are simple, so just slap them in here under certain circumstances.
            if (keyValueObject.GetInt("classlightkv") == 3)
            {
                // Reached only when classlightkv reads exactly 3. Each marker button cycles its
                // own int key through Off, White, Green and Red.
                GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                // Marker Lights
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                GUILayout.Label("Marker Light Control", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                });
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
        
                GUILayout.Space(10);
        
                // Spacing
                GUILayout.BeginHorizontal();
                RenderMarkerLightButton("FL", "ClassLight_CLFR", true);
                GUILayout.FlexibleSpace();
                RenderMarkerLightButton("FR", "ClassLight_CLFL", true);
                GUILayout.FlexibleSpace();
                RenderMarkerLightButton("RL", "ClassLight_CLRR", true);
                GUILayout.FlexibleSpace();
                RenderMarkerLightButton("RR", "ClassLight_CLRL", true);
                GUILayout.EndHorizontal();
                
                GUILayout.EndVertical();
                // End of Box for Marker Controls
            }
            
            // Controls the Gyralights.
            GUILayout.FlexibleSpace();
            GUILayout.Space(10);
           // The pattern accepts 1, 3 or 5 for fendopts; any other value, including 0, hides the
           // Gyralight box.
           if (keyValueObject.GetInt("fendopts") is 1 or 3 or 5)
            {
                GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                // Gyralights
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                GUILayout.Label("Gyralight Control", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                });
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
        
                GUILayout.Space(10);
        
                // Spacing
                GUILayout.BeginHorizontal();
                // Lights cycles GyraState through 0, 1, 2 and back to 0, while Run is a plain
                // on/off toggle of GyraM.
                Render3ColorButton("Lights", "GyraState", true, 210, 20);
                GUILayout.FlexibleSpace();
                RenderColoredButton("Run", "GyraM", true, amberColor, 210, 20);
                GUILayout.EndHorizontal();
                
                GUILayout.EndVertical();
                // End of Box for Gyra Lights
            }

            GUILayout.FlexibleSpace();
            GUILayout.Space(10);

            // The Render helpers restore backgroundColor themselves, but all three colors are set
            // white here so the bottom buttons never pick up a tint left from above.
            GUI.backgroundColor = Color.white;
            GUI.contentColor = Color.white;
            GUI.color = Color.white;
            // Opens the advanced window without touching the toolbar index, so it appears
            // alongside this window.
            if (GUILayout.Button("Advanced Light Options", GUILayout.ExpandWidth(true)))
            {
                showAdvancedControls = true;
            }
            // Clearing the index deselects the tab, so the toolbar matches the hidden window.
            if (GUILayout.Button("Close Window", GUILayout.ExpandWidth(true)))
            {
                showLightControls = false;
                toolbarSelectedIndex = -1;
            }
            GUILayout.EndVertical();
            // Called last so the buttons above get their clicks first; the rest of the window then
            // acts as the drag handle.
            GUI.DragWindow();
        }
        
        /// <summary>
        /// Builds the locomotive window. The GP38 path offers engine, isolation, generator-field,
        /// crossover, cut-lever and wiper toggles, while other locomotives get only cut levers and
        /// start/stop. Both end with the feed-valve slider, which writes straight to the air
        /// system.
        /// </summary>
        void DoLocoControlsWindow(int windowID)
            {
                GUILayout.BeginVertical();
        
                GUI.color = new Color32(255, 191, 0, 255); // Amber Block
                if (selectedLocomotive != null)
                {
                    GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                    //Locomotive Name
                    GUILayout.Label($"{selectedLocomotive.DisplayName ?? ""}", new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Bold
                    });
                    // End of Box for Locomotive Name
                    GUILayout.EndVertical();
                }
                else
                {
                    GUILayout.Label("MAP NOT LOADED OR SOMETHING IS BROKEN!",
                        new GUIStyle(GUI.skin.label)
                        {
                            alignment = TextAnchor.MiddleCenter,
                            fontStyle = FontStyle.Bold
                        });
                }
                GUI.color = Color.white; // End of Amber Block
        
                GUILayout.BeginVertical("box");
                if (hasCustomizableGP38Base)
                {
                    // Engine Start/Stop and sets brake pipe pressure
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    GUILayout.Label("Engine Controls");
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
        
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    // Start and Stop are separate bool keys, each toggled on its own; neither
                    // button clears the other.
                    RenderColoredButton("Engine Start", "EngStart", true, Color.green, 150, 20);
                    GUILayout.FlexibleSpace();
                    RenderColoredButton("Engine Stop", "EngStop", true, Color.red, 150, 20);
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
        
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    // Green while isoswitchkv is false and red while it is true.
                    RenderInvertedColoredButton("Iso Switch", "isoswitchkv", true, Color.green, Color.red);
                    GUILayout.FlexibleSpace();

                    // Red while GeneratorFieldSwitch is false and green while it is true.
                    RenderTwoColorButton("Gen Field", "GeneratorFieldSwitch", true, Color.red, Color.green);
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    // Closes the box opened before the if. The crossover and cut-lever boxes open
                    // and close in pairs, and the wiper box stays open until the EndVertical after
                    // the if/else, so both paths balance Begin and End.
                    GUILayout.EndVertical();

                    GUILayout.Space(10);

                    // Cross-overs
                    GUILayout.BeginVertical("box");
                    GUILayout.BeginHorizontal();
                    RenderColoredButton("Front Crossover", "frontcross", true, Color.green, 210, 20);
                    GUILayout.FlexibleSpace();
                    RenderColoredButton("Rear Crossover", "rearcross", true, Color.green, 210, 20);
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
                    // Cutlevers
                    GUILayout.BeginVertical("box");
                    GUILayout.BeginHorizontal();
                    RenderColoredButton("Front Cutlever", "f.cutLever", true, Color.red, 210, 20);
                    GUILayout.FlexibleSpace();
                    RenderColoredButton("Rear Cutlever", "r.cutLever", true, Color.red, 210, 20);
                    GUILayout.EndHorizontal();
                    GUILayout.EndVertical();
        
                    //WindShield Wiper Controls
                    GUILayout.BeginVertical("box");
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    GUILayout.Label("Windsheild Wiper Controls");
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    RenderColoredButton("EngFront", "wiperengf", true, Color.blue, 100, 20);
                    RenderColoredButton("Center", "wipercenter", true, Color.blue, 100, 20);
                    RenderColoredButton("ConFront", "wipercondf", true, Color.blue, 100, 20);
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    RenderColoredButton("EngRear", "wiperengr", true, Color.blue, 100, 20);
                    // A 100 px gap in place of Center keeps the two rear wiper buttons lined up
                    // under the front ones.
                    GUILayout.Space(100);
                    RenderColoredButton("ConRear","wipercondr",true, Color.blue, 100,20);
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                else
                {
                    //Cutlevers
                    GUILayout.BeginHorizontal();
                    RenderColoredButton("Front Cutlever", "f.cutLever", true, Color.red, 210, 20);
                    GUILayout.FlexibleSpace();
                    RenderColoredButton("Rear Cutlever", "r.cutLever", true, Color.red, 210, 20);
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    GUILayout.Label("Start/Stop only for GP38Script equipped units");
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    // Start Stop
                    GUILayout.BeginHorizontal();
                    RenderColoredButton("Engine Start", "EngStart", true, Color.green, 210, 20);
                    GUILayout.FlexibleSpace();
                    RenderColoredButton("Engine Stop", "EngStop", true, Color.red, 210, 20);
                    GUILayout.EndHorizontal();
                }

                GUILayout.EndVertical();
                
                //Air Pressure Box
                GUILayout.Space(10);
                GUILayout.BeginVertical("box");
                GUILayout.Label("Feed Valve Pressure:", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                });
                // The slider spans 70 to 110 PSI, and its result is rounded to one decimal: 92.347
                // becomes 923.47, rounds to 923 and is stored as 92.3. The value is written back
                // to the air system on every pass, even when the slider did not move.
                locomotiveAirSystem.brakeFeedValvePressure = Mathf.Round(GUILayout
                    .HorizontalSlider(locomotiveAirSystem.brakeFeedValvePressure, 70.0f, 110.0f) * 10.0f) / 10.0f;
                GUILayout.Label("Current Pressure: " + locomotiveAirSystem.brakeFeedValvePressure.ToString("F1") + " PSI",
                    new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                    });
                GUILayout.Space(10);
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                // Sets the air system directly; the slider and label show 90 from the next pass.
                if (GUILayout.Button("Reset to 90", GUILayout.Width(150)))
                {
                    locomotiveAirSystem.brakeFeedValvePressure = 90.0f;
                }

                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                
                if (GUILayout.Button("Close Window"))
                {
                    showLocoControls = false;
                    toolbarSelectedIndex = -1;
                }
                GUILayout.EndVertical();
                GUI.DragWindow();
            }
        
        /// <summary>
        /// Builds the advanced window. Only a GP38 locomotive gets content: four shadow-mode
        /// pickers, each bound to its own int key. Any other locomotive sees an empty box and the
        /// close button.
        /// </summary>
        void DoAdvancedControlsWindow(int windowID)
        {
            GUILayout.BeginVertical();
        
            GUI.color = new Color32(255, 191, 0, 255); // Amber Block
            if (selectedLocomotive != null)
            {
                GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                //Locomotive Name
                GUILayout.Label($"{selectedLocomotive.DisplayName ?? ""}", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                });
                // End of Box for Locomotive Name
                GUILayout.EndVertical();
            }
            else
            {
                GUILayout.Label("MAP NOT LOADED OR SOMETHING IS BROKEN!",
                    new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Bold
                    });
            }
            GUI.color = Color.white; // End of Amber Block
    
            GUILayout.BeginVertical("box");
            if (hasCustomizableGP38Base)
            {
                #region Light Shadow Settings
                //Light Shadow Section
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                GUI.color = Color.yellow;
                GUILayout.Label("Ditch Light and Gyra Light Shadows");
                GUI.color = Color.white;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                // Writes "ditchgyrashadow" as 0, 1 or 2 for None, Hard or Soft; the three pickers
                // below work the same way on their own keys.
                DrawLightShadowControl(keyValueObject, "ditchgyrashadow");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(10);


                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                GUI.color = Color.yellow;
                GUILayout.Label("Ground, Step and Platform Light Shadows");
                GUI.color = Color.white;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                DrawLightShadowControl(keyValueObject, "gndstepplatshadow");
                GUI.color = Color.white;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(10);

                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                GUI.color = Color.yellow;
                GUILayout.Label("Interior Light Shadows");
                GUI.color = Color.white;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                DrawLightShadowControl(keyValueObject, "intlights");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(10);

                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                GUI.color = Color.yellow;
                GUILayout.Label("Strobe Light Shadows");
                GUI.color = Color.white;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                DrawLightShadowControl(keyValueObject, "stblightshadow");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Space(10);
                #endregion
            }
            GUILayout.EndVertical();

            if (GUILayout.Button("Close Window"))
            {
                // Leaves toolbarSelectedIndex alone, so with tab 2 selected the stats panel stays
                // on screen after this window closes.
                showAdvancedControls = false;
            }
            GUILayout.EndVertical();
            GUI.DragWindow();
        }
        
        /// <summary>
        /// Draws the diesel stats panel onto the screen itself, not in a window, inside a fixed 300
        /// by 800 area below the toolbar. It dereferences primeMover, car and locomotiveAirSystem,
        /// which CheckRequiredComponents checks when the menu opens.
        /// </summary>
        void DisplayLocoInfo()
        {
            // Set up the Locomotive Display GUI
            GUILayout.BeginArea(new Rect(10, 30, 300, 800));
            GUILayout.Label($"{selectedLocomotive.DisplayName ?? ""}", new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Bold
            });
    
            float speed = car.VelocityMphAbs;
            GUILayout.Label("Speed: " + speed.ToString("F1") + " MPH");
    
            // Amps, RPM and tractive effort are passed through FloorToInt, so 412.9 shows as 412.
            GUILayout.Label("Amps: " + Mathf.FloorToInt(primeMover.amps));
    
            GUILayout.Label("RPM: " + Mathf.FloorToInt(primeMover.rpms));
    
            GUILayout.Label("Tractive Effort: " + Mathf.FloorToInt(primeMover.tractiveEffort));
    
            GUILayout.Label("Generator Field: " + (primeMover.running ? "Active" : "Deactive"));

            GUILayout.Label("Notch: " + primeMover.notch);

            // The diesel reverser is an int: -1, 0 and 1 map to names, and anything else reads
            // Unknown.
            string reverserState = GetReverserState(primeMover.reverser);
            GUILayout.Label("Reverser: " + reverserState);

            GUILayout.Label("Compressor: " + (locomotiveAirSystem.compressorRunning ? "On" : "Off"));
    
            GUILayout.Label("Main Reservoir Pressure: " + Mathf.FloorToInt(locomotiveAirSystem.MainReservoir.Pressure) + " PSI");
            
            GUILayout.Label("Cut " + (locomotiveAirSystem.IsCutOut ? "Out" : "In"));
            
            
            if (locomotiveAirSystem != null)
            {
                // With MU enabled, the controlling unit is found by calling the non-public
                // FindMuSourceLocomotive through reflection on the runtime type. If no such method
                // is found, no MU line is drawn at all.
                if (locomotiveAirSystem.IsMuEnabled)
                {
                    // Controlled by MU - find which locomotive is in control
                    MethodInfo findMuSourceMethod = selectedLocomotive.GetType().GetMethod("FindMuSourceLocomotive",
                        BindingFlags.NonPublic | BindingFlags.Instance);

                    if (findMuSourceMethod != null)
                    {
                        // Invoked with no arguments; a null result draws "No Controlling Loco".
                        BaseLocomotive controllingLoco =
                            (BaseLocomotive)findMuSourceMethod.Invoke(selectedLocomotive, null);

                        if (controllingLoco != null)
                        {
                            GUILayout.Label($"MU Status: Controlled by {controllingLoco.DisplayName}");
                        }
                        else
                        {
                            GUILayout.Label("MU Status: No Controlling Loco");
                        }
                    }
                }
                else
                {
                    // This is the master locomotive
                    GUILayout.Label("MU Status: Controlling");
                }
            }
            else
            {
                GUILayout.Label("MU Status: Information not available");
            }

            GUILayout.Label("Brake Cylinder: " + Mathf.FloorToInt(locomotiveAirSystem.locomotiveBrakePressure) + " PSI");
    
            GUILayout.Label("Brake Pipe: " + Mathf.FloorToInt(locomotiveAirSystem.trainBrakePressure) + " PSI");
    
            GUILayout.Label("Feed Valve: " + Mathf.FloorToInt(locomotiveAirSystem.brakeFeedValvePressure) + " PSI");
            
            // All four conditions must hold. The two flags are set only by the stats branch of
            // OnGUI, so the temperature lines first appear one pass after tab 2 is chosen.
            if (hasCustomizableGP38Base && engineTempInitialized && hasEngTempSim && engineTempSim != null)
            {
                try
                {
                    GUILayout.Label("Engine Temperature: " + engineTempSim.engineTemperature.ToString("F1") + " °F");
                    GUILayout.Label("Cooling Fan 1 Status: depreciated");
                    GUILayout.Label("Cooling Fan 2 Status: depreciated ");
                    GUILayout.Label("Overheat State: " + (engineTempSim.Overheat
                        ? "<color=red>Overheat! Throttle Limited to Notch 4!</color>"
                        : "Ok"));
            
                    GUILayout.Label("--- Enhanced SD40-2 Data ---",
                        new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
                }
                catch (Exception ex)
                {
                    // If we get an exception, we'll disable this for future frames
                    Debug.LogWarning("Error accessing engine temperature data: " + ex.Message);
                    // These resets last only until the stats branch of OnGUI runs again. It looks
                    // the simulation up once more and sets the flags back, so a failing read is
                    // retried on each pass.
                    engineTempInitialized = false;
                    hasEngTempSim = false;
                    engineTempSim = null;
                }
            }
    
            GUILayout.EndArea();
        }


        /// <summary>
        /// Draws the steam stats panel in the same area as the diesel one, reading the SteamEngine,
        /// the Car and the air system; steamEngine is set whenever isSteamEngine is true.
        /// </summary>
        void DisplaySteamLocoInfo()
        {
            // Set up the GUI for Steam Locomotive
            GUILayout.BeginArea(new Rect(10, 30, 300, 800));

            GUILayout.Label($"{selectedLocomotive.DisplayName ?? ""}", new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Bold
            });

            float speed = car.VelocityMphAbs;
            GUILayout.Label("Speed: " + speed.ToString("F1") + " MPH");

            GUILayout.Label("Boiler Pressure: " + steamEngine.pressure.ToString("F1") + " PSI");

            GUILayout.Label("Max Tractive Effort: " + steamEngine.MaximumTractiveEffort.ToString("F1"));

            GUILayout.Label("Current Tractive Effort: " + steamEngine.tractiveEffort.ToString("F1"));

            // Normalized tractive effort is shown as a whole percent: 0.734 becomes 73.4 and
            // prints as 73%.
            string efficiencyString = (steamEngine.NormalizedTractiveEffort * 100f).ToString("F0") + "%";
            GUILayout.Label("Efficiency: " + efficiencyString);

            // Both consumption rates are multiplied by 60 before being labelled per minute, so a
            // coal rate of 0.5 prints as 30.00.
            GUILayout.Label("Coal Usage: " + (steamEngine.CoalConsumptionRate * 60).ToString("F2") + " Lbs/Min");

            GUILayout.Label("Water Usage: " + (steamEngine.WaterConsumptionRate * 60).ToString("F2") + " Gal/Min");

            string regulatorString = (steamEngine.regulator * 100f).ToString("F0") + "%";
            GUILayout.Label("Regulator " + regulatorString);

            // The steam reverser is a fraction, unlike the diesel int, so -0.25 prints as -25%.
            string reverserString = (steamEngine.reverser * 100f).ToString("F0") + "%";
            GUILayout.Label("Reverser: " + reverserString);


            GUILayout.Label("Compressor: " + (locomotiveAirSystem.compressorRunning ? "On" : "Off"));
            GUILayout.Label("Main Reservoir Pressure: " + Mathf.FloorToInt(locomotiveAirSystem.MainReservoir.Pressure) +
                            " PSI");
            GUILayout.Label("Cut " + (locomotiveAirSystem.IsCutOut ? "Out" : "In"));


            // Same MU lookup as the diesel panel, including drawing no MU line when the reflected
            // method is absent.
            if (locomotiveAirSystem != null)
            {
                if (locomotiveAirSystem.IsMuEnabled)
                {
                    // Controlled by MU - find which locomotive is in control
                    MethodInfo findMuSourceMethod = selectedLocomotive.GetType().GetMethod("FindMuSourceLocomotive",
                        BindingFlags.NonPublic | BindingFlags.Instance);

                    if (findMuSourceMethod != null)
                    {
                        BaseLocomotive controllingLoco =
                            (BaseLocomotive)findMuSourceMethod.Invoke(selectedLocomotive, null);

                        if (controllingLoco != null)
                        {
                            GUILayout.Label($"MU Status: Controlled by {controllingLoco.DisplayName}");
                        }
                        else
                        {
                            GUILayout.Label("MU Status: No Controlling Loco");
                        }
                    }
                }
                else
                {
                    // This is the master locomotive
                    GUILayout.Label("MU Status: Controlling");
                }
            }
            else
            {
                GUILayout.Label("MU Status: Information not available");
            }

            GUILayout.Label("Brake Cylinder: " + Mathf.FloorToInt(locomotiveAirSystem.locomotiveBrakePressure) +
                            " PSI");
            GUILayout.Label("Brake Pipe: " + Mathf.FloorToInt(locomotiveAirSystem.trainBrakePressure) + " PSI");
            GUILayout.Label("Feed Valve: " + Mathf.FloorToInt(locomotiveAirSystem.brakeFeedValvePressure) + " PSI");
            GUILayout.Label("Heating Surface: " + steamEngine.totalHeatingSurface.ToString("F2") + " Sq Ft");
            GUILayout.Label("Weight on Drivers: " + Mathf.FloorToInt(steamEngine.weightOnDrivers) + " Lbs");
            GUILayout.Label("Driver Diameter : " + steamEngine.driverDiameterInches.ToString("F2") + " Inches");
            GUILayout.Label("Piston Stroke : " + steamEngine.pistonStrokeInches.ToString("F2") + " Inches");
            GUILayout.Label("Piston Diameter : " + steamEngine.pistonDiameterInches.ToString("F2") + " Inches");

            GUILayout.EndArea();
        }

        /// <summary>
        /// Maps the diesel reverser int to a label; values other than -1, 0 and 1 give Unknown
        /// rather than throwing.
        /// </summary>
        string GetReverserState(int reverserValue)
        {
            switch (reverserValue)
            {
                case -1:
                    return "Reverse";
                case 0:
                    return "Neutral";
                case 1:
                    return "Forward";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// RepeatButton returns true on each GUI pass while pressed, so the key is true only while
        /// the button is held and is rewritten to false on every other pass. The tint shows the
        /// key's value as of the previous pass.
        /// </summary>
        void RenderMomentaryButton(string label, string keyValue, bool isEnabled, Color activeColor)
        {
            GUI.enabled = isEnabled;

            Color originalColor = GUI.backgroundColor;
            GUI.backgroundColor = keyValueObject.GetBool(keyValue) ? activeColor : originalColor;

            if (GUILayout.RepeatButton(label, GUILayout.Width(150), GUILayout.Height(20)))
            {
                keyValueObject.SetBool(keyValue, true);
            }
            else
            {
                keyValueObject.SetBool(keyValue, false);
            }

            GUI.backgroundColor = originalColor;
            // GUI.enabled is set to true on exit rather than restored, so this helper leaves
            // controls enabled whatever the caller had set; the other toggle helpers do the same.
            GUI.enabled = true;
        }

        /// <summary>
        /// Two-state toggle: the background takes activeColor while the bool key is true and the
        /// skin color while false, and a click flips the value and writes it back. For example, a
        /// key reading false draws untinted; one click stores true, and from the next pass the
        /// button is tinted.
        /// </summary>
        void RenderColoredButton(string label, string keyValue, bool isEnabled, Color activeColor, float width = 150,
            float height = 20)
        {
            GUI.enabled = isEnabled;
            bool currentState = keyValueObject.GetBool(keyValue);
            Color originalColor = GUI.backgroundColor;
            GUI.backgroundColor = currentState ? activeColor : originalColor;

            if (GUILayout.Button(label, GUILayout.Width(width), GUILayout.Height(height)))
            {
                currentState = !currentState;
                keyValueObject.SetBool(keyValue, currentState);
            }

            GUI.backgroundColor = originalColor;
            GUI.enabled = true;
        }

        /// <summary>
        /// Same toggle as RenderColoredButton, but both states are colored: inactiveColor while the
        /// key is false and activeColor while true, always at 150 by 20.
        /// </summary>
        void RenderInvertedColoredButton(string label, string keyValue, bool isEnabled, Color inactiveColor,
            Color activeColor)
        {
            GUI.enabled = isEnabled;
            bool currentState = keyValueObject.GetBool(keyValue);
            Color originalColor = GUI.backgroundColor;
            GUI.backgroundColor = currentState ? activeColor : inactiveColor;

            if (GUILayout.Button(label, GUILayout.Width(150), GUILayout.Height(20)))
            {
                currentState = !currentState;
                keyValueObject.SetBool(keyValue, currentState);
            }

            GUI.backgroundColor = originalColor;
            GUI.enabled = true;
        }

        /// <summary>
        /// Behaves like RenderInvertedColoredButton; the parameter names state which color goes
        /// with which value.
        /// </summary>
        void RenderTwoColorButton(string label, string keyValue, bool isEnabled, Color colorWhenFalse,
            Color colorWhenTrue)
        {
            GUI.enabled = isEnabled;
            bool currentState = keyValueObject.GetBool(keyValue);
            Color originalColor = GUI.backgroundColor;
            GUI.backgroundColor = currentState ? colorWhenTrue : colorWhenFalse;

            if (GUILayout.Button(label, GUILayout.Width(150), GUILayout.Height(20)))
            {
                currentState = !currentState;
                keyValueObject.SetBool(keyValue, currentState);
            }

            GUI.backgroundColor = originalColor;
            GUI.enabled = true;
        }

        /// <summary>
        /// Cycles an int key through 0 Off, 1 White, 2 Green and 3 Red; a click stores (state + 1)
        /// % 4, so 3 wraps to 0. An out-of-range value such as 7 shows ERROR in gray, and a click
        /// stores 0, since (7 + 1) % 4 is 0.
        /// </summary>
        void RenderMarkerLightButton(string label, string keyValue, bool isEnabled)
        {
            GUI.enabled = isEnabled;
            int currentState = keyValueObject.GetInt(keyValue);
            string stateText;
            Color stateColor;
            switch (currentState)
            {
                case 0:
                    stateText = "Off";
                    // Off takes the current background color, so an Off button looks untinted.
                    stateColor = GUI.backgroundColor;
                    break;
                case 1:
                    stateText = "White";
                    stateColor = Color.white;
                    break;
                case 2:
                    stateText = "Green";
                    stateColor = Color.green;
                    break;
                case 3:
                    stateText = "Red";
                    stateColor = Color.red;
                    break;
                default:
                    stateColor = Color.gray;
                    stateText = "ERROR";
                    break;
            }

            Color originalColor = GUI.backgroundColor;
            GUI.backgroundColor = stateColor;

            if (GUILayout.Button(label + ": " + stateText, GUILayout.Width(110), GUILayout.Height(20)))
            {
                int newState = (currentState + 1) % 4;
                keyValueObject.SetInt(keyValue, newState);
            }

            GUI.backgroundColor = originalColor;
            GUI.enabled = true;
        }

        /// <summary>
        /// The headlight key packs both ends into one int: front state plus four times rear state,
        /// each being 0 off, 1 dim or 2 on. For 6, the front reads 2 (On) and the rear reads 1
        /// (Dim). Values outside the nine valid ones show Unknown.
        /// </summary>
        void RenderHeadlightButton(string label, bool isForward)
        {
            // Returns without drawing when no KeyValueObject is cached, leaving the row with only
            // its spacer.
            if (keyValueObject == null) return;
        
            int currentState = keyValueObject.GetInt("headlight");
            string stateText;
            Color stateColor;
        
            // Determine state text and color based on current state
            if (isForward)
            {
                // Front looks only at the low part: 0, 4 and 8 all have the front off.
                switch (currentState)
                {
                    case 0: case 4: case 8:
                        stateText = "Off";
                        stateColor = GUI.backgroundColor;
                        break;
                    case 1: case 5: case 9:
                        stateText = "Dim";
                        stateColor = dimAmberColor;
                        break;
                    case 2: case 6: case 10:
                        stateText = "On";
                        stateColor = brightAmberColor;
                        break;
                    default:
                        stateText = "Unknown";
                        stateColor = GUI.backgroundColor;
                        break;
                }
            }
            else // Backward
            {
                // Rear groups by the high part: 0 to 2 means rear off, 4 to 6 dim and 8 to 10 on.
                switch (currentState)
                {
                    case 0: case 1: case 2:
                        stateText = "Off";
                        stateColor = GUI.backgroundColor;
                        break;
                    case 4: case 5: case 6:
                        stateText = "Dim";
                        stateColor = dimAmberColor;
                        break;
                    case 8: case 9: case 10:
                        stateText = "On";
                        stateColor = brightAmberColor;
                        break;
                    default:
                        stateText = "Unknown";
                        stateColor = GUI.backgroundColor;
                        break;
                }
            }
        
            Color originalColor = GUI.backgroundColor;
            GUI.backgroundColor = stateColor;
        
            // Unlike the other Render helpers, this one never sets GUI.enabled.
            if (GUILayout.Button(label + ": " + stateText, GUILayout.Width(150), GUILayout.Height(20)))
            {
                ChangeHeadlightState(isForward);
            }
        
            GUI.backgroundColor = originalColor;
        }
        /// <summary>
        /// Advances one end through off, dim, on and back to off while keeping the other end. The
        /// front adds 1 until bright and then subtracts 2; the rear adds 4 until bright and then
        /// subtracts 8. Any unlisted value, such as 3 or 7, resets both ends to 0.
        /// </summary>
        void ChangeHeadlightState(bool isForward)
        {
            int currentState = keyValueObject.GetInt("headlight");
            int newState;
        
            if (isForward)
            {
                switch (currentState)
                {
                    case 0: newState = 1; break;     // Off -> Forward Dim
                    case 4: newState = 5; break;     // Back Dim -> Back Dim + Forward Dim
                    case 8: newState = 9; break;     // Back Bright -> Back Bright + Forward Dim
                    case 1: newState = 2; break;     // Forward Dim -> Forward Bright
                    case 5: newState = 6; break;     // Back Dim + Forward Dim -> Back Dim + Forward Bright
                    case 9: newState = 10; break;    // Back Bright + Forward Dim -> Back Bright + Forward Bright
                    case 2: newState = 0; break;     // Forward Bright -> Off
                    case 6: newState = 4; break;     // Back Dim + Forward Bright -> Back Dim
                    case 10: newState = 8; break;    // Back Bright + Forward Bright -> Back Bright
                    default: newState = 0; break;
                }
            }
            else // Backward
            {
                switch (currentState)
                {
                    case 0: newState = 4; break;     // Off -> Back Dim
                    case 1: newState = 5; break;     // Forward Dim -> Back Dim + Forward Dim
                    case 2: newState = 6; break;     // Forward Bright -> Back Dim + Forward Bright
                    case 4: newState = 8; break;     // Back Dim -> Back Bright
                    case 5: newState = 9; break;     // Back Dim + Forward Dim -> Back Bright + Forward Dim
                    case 6: newState = 10; break;    // Back Dim + Forward Bright -> Back Bright + Forward Bright
                    case 8: newState = 0; break;     // Back Bright -> Off
                    case 9: newState = 1; break;     // Back Bright + Forward Dim -> Forward Dim
                    case 10: newState = 2; break;    // Back Bright + Forward Bright -> Forward Bright
                    default: newState = 0; break;
                }
            }
        
            // Written once, after the switch, so each click moves exactly one step.
            keyValueObject.SetInt("headlight", newState);
        }
        
        /// <summary>
        /// Three-step int cycle of 0 Off, 1 Dim and 2 Bright; a click stores (state + 1) % 3, so 2
        /// wraps to 0 and an unknown 5 becomes 0, since 6 % 3 is 0.
        /// </summary>
        void Render3ColorButton(string label, string keyValue, bool isEnabled, float width = 110, float height = 20)
        {
            GUI.enabled = isEnabled;
            int currentState = keyValueObject.GetInt(keyValue);
            string stateText;
            Color stateColor;
        
            // Determine state text and color
            switch (currentState)
            {
                case 0:
                    stateText = "Off";
                    stateColor = GUI.backgroundColor;
                    break;
                case 1:
                    stateText = "Dim";
                    stateColor = dimAmberColor;
                    break;
                case 2:
                    stateText = "Bright";
                    stateColor = brightAmberColor;
                    break;
                default:
                    stateText = "Unknown";
                    stateColor = GUI.backgroundColor;
                    break;
            }
        
            Color originalColor = GUI.backgroundColor;
            GUI.backgroundColor = stateColor;
        
            if (GUILayout.Button(label + ": " + stateText, GUILayout.Width(width), GUILayout.Height(height)))
            {
                int newState = (currentState + 1) % 3;
                keyValueObject.SetInt(keyValue, newState);
            }
        
            GUI.backgroundColor = originalColor;
            GUI.enabled = true;
        }
        
        /// <summary>
        /// Static, so the KeyValueObject comes in as a parameter. Draws a None/Hard/Soft picker for
        /// an int key, read through IntValueOrDefault with 0 (None) as the fallback.
        /// </summary>
        public static void DrawLightShadowControl(KeyValueObject keyValueObject, string key = "lightShadowMode")
        {
            GUILayout.BeginHorizontal();
        
            // Define light mode names
            string[] optionNames = new string[] { "None", "Hard", "Soft" };
        
            // Get current value
            int selected = keyValueObject[key].IntValueOrDefault(0);
        
            // Three columns put all options in one row. The key is written only when the choice
            // changes, so merely showing the picker never alters it.
            int newSelection = GUILayout.SelectionGrid(selected, optionNames, 3, GUI.skin.button);
            if (newSelection != selected)
            {
                // Assigned through the indexer rather than SetInt, unlike the Render helpers.
                keyValueObject[key] = newSelection;
            }
        
            GUILayout.EndHorizontal();
        }
    }
}
