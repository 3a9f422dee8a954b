/*
 * Unity entry point for the F11 menu. On Start it adds an F11MenuManager to the same GameObject
 * and builds the three windows and the info display around that one manager. Each OnGUI draws the
 * toolbar, then each window. Each Update resets the window positions when the selected locomotive
 * changes.
 */
using Model;
using UnityEngine;

namespace GP38Scripts.F11GUI
{
    public class F11MenuMain : MonoBehaviour
    {
        private F11MenuManager menuManager;
        private LightControlsWindow lightControlsWindow;
        private LocomotiveControlsWindow locomotiveControlsWindow;
        private AdvancedControlsWindow advancedControlsWindow;
        private LocomotiveInfoDisplay locomotiveInfoDisplay;
        /// <summary>
        /// Starts as null, so no reset happens while nothing has been selected.
        /// </summary>
        private BaseLocomotive lastSelectedLocomotive;

        private void Start()
        {
            menuManager = gameObject.AddComponent<F11MenuManager>();
            lightControlsWindow = new LightControlsWindow(menuManager);
            locomotiveControlsWindow = new LocomotiveControlsWindow(menuManager);
            advancedControlsWindow = new AdvancedControlsWindow(menuManager);
            locomotiveInfoDisplay = new LocomotiveInfoDisplay(menuManager);
        }

        private void Update()
        {
            if (menuManager.SelectedLocomotive != lastSelectedLocomotive)
            {
                // Resets the windows before the new selection is stored, so the reset runs once
                // per change and not every frame.
                ResetAllWindowRects();
                lastSelectedLocomotive = menuManager.SelectedLocomotive;
            }
        }

        private void OnGUI()
        {
            menuManager.DrawToolbar();
            lightControlsWindow.OnGUI();
            locomotiveControlsWindow.OnGUI();
            advancedControlsWindow.OnGUI();
            locomotiveInfoDisplay.OnGUI();
        }

        private void ResetAllWindowRects()
        {

            // Only the three windows are reset here; the info display is left as it is.
            lightControlsWindow?.ResetWindowRect();
            locomotiveControlsWindow?.ResetWindowRect();
            advancedControlsWindow?.ResetWindowRect();

        }
    }
}
