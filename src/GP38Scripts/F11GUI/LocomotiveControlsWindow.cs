using UnityEngine;

namespace GP38Scripts.F11GUI
{
    /// <summary>
    /// Manages the locomotive controls window display and rendering.
    /// Handles UI for locomotives including startup controls and feed valve regulation.
    /// </summary>
    public class LocomotiveControlsWindow
    {
        /// <summary>
        /// Reference to the root manager component.
        /// </summary>
        private F11MenuManager manager;

        // UI Elements - Locomotive Controls
        
        /// <summary>
        /// Rectangle defining the locomotive controls window position and size.
        /// </summary>
        private Rect windowRect = new Rect(10, 30, 0, 0);

        // UI Colors
        
        /// <summary>
        /// Amber color used for window titles.
        /// </summary>
        private readonly Color amberTitleColor = new Color32(255, 191, 0, 255);

        /// <summary>
        /// Initializes a new instance of the LocomotiveControlsWindow class.
        /// </summary>
        /// <param name="menuManager">The root manager component.</param>
        public LocomotiveControlsWindow(F11MenuManager menuManager)
        {
            // The manager is held for the lifetime of this window and is read on every GUI pass
            // for visibility, the selected locomotive and its air system.
            manager = menuManager;
        }

        /// <summary>
        /// Renders locomotive controls window if visible.
        /// Called by the manager's OnGUI.
        /// </summary>
        public void OnGUI()
        {
            // Both checks are needed because every button passes KeyValueObject through, so the
            // window is skipped while it is null. Unity's overloaded equality also treats a
            // destroyed object as null.
            if (!manager.ShowLocoControls || manager.KeyValueObject == null)
                return;

            // The window ID 2 must stay unique among the GUILayout.Window calls made in the same
            // OnGUI pass, or Unity will mix up the state of the two windows. Passing a zero width
            // and height lets the layout size the window to its contents.
            windowRect = GUILayout.Window(2, windowRect, DoLocoControlsWindow, "Locomotive Controls");
        }

        /// <summary>
        /// Resets the locomotive controls window position to default.
        /// </summary>
        public void ResetWindowRect()
        {
            // These values must match the field initializer so that a reset gives the same
            // auto-sized placement the window had at start.
            windowRect = new Rect(10, 30, 0, 0);
        }

        /// <summary>
        /// Renders the contents of the locomotive controls window.
        /// </summary>
        /// <param name="windowID">The window identifier provided by Unity's GUI system.</param>
        private void DoLocoControlsWindow(int windowID)
        {
            // Each Begin call in this window is paired with a matching End call. An unbalanced
            // pair makes Unity's layout throw errors during the repaint pass.
            GUILayout.BeginVertical();

            // Locomotive Name Header
            RenderLocomotiveNameHeader();

            // Conditional controls based on locomotive type
            if (manager.HasCustomizableGP38Base)
            {
                // GP38 Locomotive Controls
                RenderGP38EngineControls();
                RenderGP38CrossoverControls();
                RenderGP38CutleverControls();
                RenderGP38WiperControls();
            }
            else
            {
                // Standard Locomotive Controls
                RenderStandardLocomotiveControls();
            }

            // Common: Feed Valve Pressure Control
            RenderFeedValveControls();

            // Common: Close Button
            RenderCloseButton();

            GUILayout.EndVertical();
            // This call comes last so that buttons placed inside the window get the first chance
            // at mouse clicks. With no rectangle given, the whole window body can be dragged, and
            // the resulting position is kept in windowRect through the return value of
            // GUILayout.Window.
            GUI.DragWindow();
        }

        /// <summary>
        /// Renders locomotive name header with amber color.
        /// </summary>
        private void RenderLocomotiveNameHeader()
        {
            // Apply amber title color
            GUI.color = amberTitleColor;

            if (manager.SelectedLocomotive != null)
            {
                GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                // A null DisplayName becomes an empty label, so the header row keeps its layout
                // slot.
                GUILayout.Label(manager.SelectedLocomotive.DisplayName ?? "", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                });
                GUILayout.EndVertical();
            }
            else
            {
                // This branch is reached only when no locomotive is selected while a
                // KeyValueObject exists, so the window still draws. The message tells the player
                // that the selection is missing instead of leaving the header blank.
                GUILayout.Label("MAP NOT LOADED OR SOMETHING IS BROKEN!", new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                });
            }

            // Restore default GUI color
            GUI.color = Color.white;
        }

        /// <summary>
        /// Renders GP38 locomotive engine controls (start, stop, iso switch, gen field).
        /// </summary>
        private void RenderGP38EngineControls()
        {
            GUILayout.BeginVertical("box");
            
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("Engine Controls");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Engine Start", "EngStart", 
                true, Color.green, 150f, 20f);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Engine Stop", "EngStop", 
                true, Color.red, 150f, 20f);
            
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            
            // Iso Switch and Gen Field pass their colour pairs in opposite order, green/red
            // against red/green, and each uses a different helper. Keep the pairings as they are
            // so that each colour continues to show the same switch state.
            GUIButtonHelpers.RenderInvertedColoredButton(manager.KeyValueObject, "Iso Switch", "isoswitchkv",
                true, Color.green, Color.red);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderTwoColorButton(manager.KeyValueObject, "Gen Field", "CSGFSwitch",
                true, Color.red, Color.green);
            
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            
            GUILayout.EndVertical();
            GUILayout.Space(10);
        }

        /// <summary>
        /// Renders GP38 crossover control buttons.
        /// </summary>
        private void RenderGP38CrossoverControls()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Front Crossover", "frontcross",
                true, Color.green, 210f, 20f);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Rear Crossover", "rearcross",
                true, Color.green, 210f, 20f);
            
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Renders GP38 cutlever control buttons.
        /// </summary>
        private void RenderGP38CutleverControls()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Front Cutlever", "f.cutLever",
                true, Color.red, 210f, 20f);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Rear Cutlever", "r.cutLever",
                true, Color.red, 210f, 20f);
            
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Renders GP38 wiper control buttons.
        /// </summary>
        private void RenderGP38WiperControls()
        {
            GUILayout.BeginVertical("box");
            
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("Windshield Wiper Controls");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "EngFront", "wiperengf",
                true, Color.blue, 100f, 20f);
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Center", "wipercenter",
                true, Color.blue, 100f, 20f);
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "ConFront", "wipercondf",
                true, Color.blue, 100f, 20f);
            
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "EngRear", "wiperengr",
                true, Color.blue, 100f, 20f);
            
            // The 100-pixel gap matches the width of the Center button in the row above, so
            // EngRear and ConRear line up under EngFront and ConFront.
            GUILayout.Space(100f);
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "ConRear", "wipercondr",
                true, Color.blue, 100f, 20f);
            GUILayout.FlexibleSpace();
            
            GUILayout.EndHorizontal();
            
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Renders standard (non-GP38) locomotive controls.
        /// </summary>
        private void RenderStandardLocomotiveControls()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Front Cutlever", "f.cutLever",
                true, Color.red, 210f, 20f);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Rear Cutlever", "r.cutLever",
                true, Color.red, 210f, 20f);
            
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            
            GUILayout.FlexibleSpace();
            GUILayout.Label("Start/Stop only for GP38Script equipped units");
            GUILayout.FlexibleSpace();
            
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Engine Start", "EngStart",
                true, Color.green, 210f, 20f);
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.RenderColoredButton(manager.KeyValueObject, "Engine Stop", "EngStop",
                true, Color.red, 210f, 20f);
            
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Renders feed valve pressure control slider.
        /// </summary>
        private void RenderFeedValveControls()
        {
            GUILayout.Space(10);
            GUILayout.BeginVertical("box");
            
            GUILayout.Label("Feed Valve Pressure:", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter });
            // The slider is clamped to 70–110 PSI and the result is rounded to one decimal place,
            // so a drag to 87.46 is stored as 87.5. The "F1" label below then always shows exactly
            // the stored value.
            manager.LocomotiveAirSystem.brakeFeedValvePressure = 
                Mathf.Round(GUILayout.HorizontalSlider(manager.LocomotiveAirSystem.brakeFeedValvePressure, 70f, 110f) * 10f) / 10f;
            GUILayout.Label("Current Pressure: " + manager.LocomotiveAirSystem.brakeFeedValvePressure.ToString("F1") + " PSI", 
                new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter });
            
            GUILayout.Space(10);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Reset to 90", GUILayout.Width(150)))
            {
                // The reset value of 90 lies inside the 70–110 slider range and already has one
                // decimal place, so the rounding step leaves it unchanged.
                manager.LocomotiveAirSystem.brakeFeedValvePressure = 90f;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Renders the close window button.
        /// </summary>
        private void RenderCloseButton()
        {
            if (GUILayout.Button("Close Window"))
            {
                // Closing works through the manager's toolbar selection rather than a local flag,
                // and -1 means no toolbar entry is selected.
                manager.SetToolbarSelection(-1);
            }
        }
    }
}
