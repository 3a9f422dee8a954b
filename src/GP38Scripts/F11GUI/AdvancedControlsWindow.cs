/*
 * Draws a draggable window of shadow settings for the locomotive selected in F11MenuManager. It
 * appears only while the manager's advanced flag is set and a KeyValueObject is cached.
 * F11MenuMain calls OnGUI on every GUI pass, and OnGUI hands the body to DoAdvancedControlsWindow.
 * That method draws a name header, then either four shadow rows or a message, then a Close button
 * that clears the manager's flag. Each shadow row passes the manager's KeyValueObject and a fixed
 * key to GUIButtonHelpers.DrawLightShadowControl. The window rectangle is the only state kept
 * here; everything else is read from the manager.
 */
using UnityEngine;

namespace GP38Scripts.F11GUI
{
    public class AdvancedControlsWindow
    {
        private F11MenuManager manager;
        /// <summary>
        /// Zero width and height let GUILayout.Window size the window to its contents. The returned
        /// rect is stored back here each pass, which keeps the position after a drag.
        /// </summary>
        private Rect windowRect = new Rect(500, 30, 0, 0);
        private readonly Color amberTitleColor = new Color32(255, 191, 0, 255); // FFBF00

        public AdvancedControlsWindow(F11MenuManager menuManager)
        {
            manager = menuManager;
        }

        public void OnGUI()
        {
            // Returning before GUILayout.Window hides the window completely, and the
            // KeyValueObject check keeps the shadow rows from being handed a null object.
            if (!manager.ShowAdvancedLightControls || manager.KeyValueObject == null)
                return;

            // IMGUI uses id 3 to identify this window from frame to frame, so no other window
            // drawn in the same pass may use it.
            windowRect = GUILayout.Window(3, windowRect, DoAdvancedControlsWindow,
                "Advanced Light Controls");
        }

        /// <summary>
        /// Puts the window back at its starting point with zero size. F11MenuMain calls this when
        /// the selected locomotive changes, so the window fits the new content.
        /// </summary>
        public void ResetWindowRect()
        {
            windowRect = new Rect(500, 30, 0, 0);
        }

        private void DoAdvancedControlsWindow(int windowID)
        {
            // Every Begin here and in the row helpers has a matching End in the same call. An
            // unbalanced pair makes GUILayout report a layout error.
            GUILayout.BeginVertical();
            RenderLocomotiveNameHeader();

            if (manager.HasCustomizableGP38Base)
            {
                RenderShadowControls();
            }
            else
            {
                RenderNoAdvancedControlsMessage();
            }

            RenderCloseButton();
            GUILayout.EndVertical();
            // Called last and with no rect, so the whole window works as a drag handle while
            // controls drawn earlier still get their clicks.
            GUI.DragWindow();
        }

        private void RenderLocomotiveNameHeader()
        {
            // GUI.color is global, so it is set back to white at the end of this method. Without
            // that, every later control would be tinted amber.
            GUI.color = amberTitleColor;
            if (manager.SelectedLocomotive != null)
            {
                GUILayout.BeginVertical("box", GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
                // A new GUIStyle is built on every pass, copying the skin's label style with
                // centred bold text.
                GUILayout.Label(
                    $"{manager.SelectedLocomotive.DisplayName}",
                    new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold }
                );
                GUILayout.EndVertical();
            }
            else
            {
                GUILayout.Label(
                    "MAP NOT LOADED OR SOMETHING IS BROKEN!",
                    new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold }
                );
            }
            GUI.color = Color.white;
        }

        private void RenderShadowControls()
        {
            GUILayout.BeginVertical("box");

            // Ditch Gyra
            RenderDitchAndGyraLightShadows();

            // Ground Step Platform
            RenderGroundStepPlatformShadows();

            // Interior lights
            RenderInteriorLightShadows();

            // Strobe lights
            RenderStrobeLightShadows();

            GUILayout.EndVertical();
        }

        private void RenderDitchAndGyraLightShadows()
        {
            // FlexibleSpace on both sides centres the title. The yellow tint is cleared straight
            // away so the control row below is drawn untinted.
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.color = Color.yellow;
            GUILayout.Label("Ditch Light and Gyra Light Shadows");
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // The helper receives the manager's KeyValueObject and this key. The other three rows
            // differ from this one only in title and key.
            GUIButtonHelpers.DrawLightShadowControl(manager.KeyValueObject, "ditchgyrashadow");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
        }

        private void RenderGroundStepPlatformShadows()
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.color = Color.yellow;
            GUILayout.Label("Ground, Step and Platform Light Shadows");
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.DrawLightShadowControl(manager.KeyValueObject, "gndstepplatshadow");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
        }

        private void RenderInteriorLightShadows()
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.color = Color.yellow;
            GUILayout.Label("Interior Light Shadows");
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.DrawLightShadowControl(manager.KeyValueObject, "intlights");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
        }

        private void RenderStrobeLightShadows()
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.color = Color.yellow;
            GUILayout.Label("Strobe Light Shadows");
            GUI.color = Color.white;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUIButtonHelpers.DrawLightShadowControl(manager.KeyValueObject, "stblightshadow");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(10);
        }

        /// <summary>
        /// Shown instead of all four rows when the selected locomotive has no CustomizableGP38Base
        /// child.
        /// </summary>
        private void RenderNoAdvancedControlsMessage()
        {
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("No Advanced Controls Available");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.Label("Advanced controls are only available for GP38 equipped units");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        private void RenderCloseButton()
        {
            if (GUILayout.Button("Close Window"))
            {
                // Once the manager's flag is cleared, the next OnGUI returns early and the window
                // disappears.
                manager.CloseAdvancedLightControls();
            }
        }
    }
}
