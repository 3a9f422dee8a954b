/*
 * Follows the car selected in TrainController, caches the locomotive's components and exposes
 * them, together with the menu's visibility state, to the window classes. F11 toggles the menu
 * only when the required components are present. Losing the selection clears the cache and closes
 * everything. The toolbar index and the advanced flag pick which window shows. A coroutine
 * re-reads the KeyValueObject every half second.
 */
using Model;
using UnityEngine;
using System.Collections;
using KeyValue.Runtime;
using UnityEngine.InputSystem;
using Model.Physics;
using Serilog;

namespace GP38Scripts.F11GUI
{
    public class F11MenuManager : MonoBehaviour
    {
        private bool hasValidLocomotiveType = false;

        private BaseLocomotive selectedLocomotive;
        private KeyValueObject keyValueObject;
        private PrimeMover primeMover;
        private SteamEngine steamEngine;
        private LocomotiveAirSystem locomotiveAirSystem;
        private Car car;
        private InputAction toggleMenuAction;
        private Coroutine updateKeyValuesCoroutine;
        private bool hasCustomizableGP38Base = false;
        private bool isSteamEngine = false;

        private bool showMenu = false;
        private string[] toolbarOptions = { "Light Controls", "Locomotive Controls", "Locomotive Stats" };
        /// <summary>
        /// A value of -1 means no tab is chosen, and GUILayout.Toolbar then draws no button
        /// pressed. The values 0, 1 and 2 index toolbarOptions.
        /// </summary>
        private int toolbarSelectedIndex = -1;
        private bool showAdvancedLightControls = false;

        public bool ShowMenu => showMenu;
        /// <summary>
        /// Every Show property also needs showMenu, so closing the menu hides all windows even
        /// before the index is cleared.
        /// </summary>
        public bool ShowLightControls => toolbarSelectedIndex == 0 && showMenu;
        public bool ShowLocoControls => toolbarSelectedIndex == 1 && showMenu;
        public bool ShowLocoStats => toolbarSelectedIndex == 2 && showMenu;
        public bool ShowAdvancedLightControls => showAdvancedLightControls && showMenu;

        public int ToolbarSelectedIndex => toolbarSelectedIndex;
        public BaseLocomotive SelectedLocomotive => selectedLocomotive;
        public KeyValueObject KeyValueObject => keyValueObject;
        public PrimeMover PrimeMover => primeMover;
        public SteamEngine SteamEngine => steamEngine;
        public LocomotiveAirSystem LocomotiveAirSystem => locomotiveAirSystem;
        public Car Car => car;
        public bool HasCustomizableGP38Base => hasCustomizableGP38Base;
        public bool IsSteamEngine => isSteamEngine;
        public bool HasValidLocomotiveType => hasValidLocomotiveType;

        private void OnEnable()
        {
            toggleMenuAction = new InputAction(binding: "<Keyboard>/f11");
            // This lambda is never removed; it goes away with the action when OnDisable disposes
            // it.
            toggleMenuAction.performed += context => ToggleMenu();
            toggleMenuAction.Enable();
            // The coroutine handle is kept so OnDisable can stop it.
            updateKeyValuesCoroutine = StartCoroutine(UpdateKeyValuesPeriodically());
        }

        private void OnDisable()
        {
            toggleMenuAction.Disable();
            // OnEnable makes a new action each time, so this one is released.
            toggleMenuAction.Dispose();
            if (updateKeyValuesCoroutine != null)
            {
                StopCoroutine(updateKeyValuesCoroutine);
                updateKeyValuesCoroutine = null;
            }
        }

        private void Update()
        {
            if (TrainController.Shared != null && TrainController.Shared.SelectedCar != null)
            {
                // The as cast gives null when the selected car is not a BaseLocomotive. If a
                // locomotive was held before, that counts as a change and takes the reset path.
                var newSelectedLocomotive = TrainController.Shared.SelectedCar as BaseLocomotive;
                // Components and flags are read only when the selection changes, so selecting the
                // same locomotive again does nothing.
                if (newSelectedLocomotive != selectedLocomotive)
                {
                    selectedLocomotive = newSelectedLocomotive;

                    if (selectedLocomotive != null)
                    {
                        UpdateLocomotiveComponents();
                        // Either a PrimeMover or a SteamEngine makes the locomotive valid. For
                        // example, a SteamEngine-only unit sets both this flag and isSteamEngine
                        // to true.
                        hasValidLocomotiveType = primeMover != null || steamEngine != null;
                        hasCustomizableGP38Base = selectedLocomotive.GetComponentInChildren<CustomizableGP38Base>() != null;
                        isSteamEngine = steamEngine != null;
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
                // With no TrainController or no selected car, this runs every frame.
                ResetLocomotiveComponents();
                CloseMenuAndWindows();
            }
        }

        private void UpdateLocomotiveComponents()
        {
            keyValueObject = selectedLocomotive.GetComponent<KeyValueObject>();
            primeMover = selectedLocomotive.GetComponent<PrimeMover>();
            steamEngine = selectedLocomotive.GetComponent<SteamEngine>();
            locomotiveAirSystem = selectedLocomotive.GetComponent<LocomotiveAirSystem>();
            car = selectedLocomotive.GetComponent<Car>();
        }

        private void ToggleMenu()
        {
            // If anything is missing, the menu is forced shut instead of toggled, even when it was
            // open.
            bool canToggleMenu = CheckRequiredComponents();
            if (!canToggleMenu)
            {
                showMenu = false;
                Log.Debug("Cannot open menu: One or more required components are missing.");
                return;
            }
            showMenu = !showMenu;

            // A selection must exist here, because hasValidLocomotiveType is true only after a
            // non-null selection. The GP38 check is repeated on every toggle.
            hasCustomizableGP38Base = selectedLocomotive.GetComponentInChildren<CustomizableGP38Base>() != null;

            if (!showMenu)
            {
                ResetToolbarAndWindows();
            }
        }

        private bool CheckRequiredComponents()
        {
            // No check returns early, so each missing component logs its own debug line.
            bool canToggleMenu = true;
            if (keyValueObject == null)
            {
                Log.Debug("Toolbar Disabled: No KeyValue Found.");
                canToggleMenu = false;
            }
            if (!hasValidLocomotiveType)
            {
                Log.Debug("Toolbar Disabled: No PrimeMover or SteamLocomotive Found.");
                canToggleMenu = false;
            }
            if (locomotiveAirSystem == null)
            {
                Log.Debug("Toolbar Disabled: No Locomotive Air Found.");
                canToggleMenu = false;
            }
            if (car == null)
            {
                Log.Debug("Toolbar Disabled: No Car Component Found.");
                canToggleMenu = false;
            }
            return canToggleMenu;
        }

        private void ResetLocomotiveComponents()
        {
            // Nulling the selection means that picking a locomotive again later counts as a change
            // in Update, so its components are read again.
            selectedLocomotive = null;
            keyValueObject = null;
            primeMover = null;
            steamEngine = null;
            locomotiveAirSystem = null;
            car = null;
            hasCustomizableGP38Base = false;
            hasValidLocomotiveType = false;
            isSteamEngine = false;
        }

        private void CloseMenuAndWindows()
        {
            showMenu = false;
            ResetToolbarAndWindows();
        }

        private void ResetToolbarAndWindows()
        {
            toolbarSelectedIndex = -1;
            showAdvancedLightControls = false;
        }

        private IEnumerator UpdateKeyValuesPeriodically()
        {
            while (true)
            {
                if (selectedLocomotive != null)
                {
                    // Only keyValueObject is refreshed here; the other components and flags change
                    // only through Update. While a locomotive without the component stays
                    // selected, the warning repeats every half second.
                    keyValueObject = selectedLocomotive.GetComponent<KeyValueObject>();

                    if (keyValueObject == null)
                    {
                        Log.Warning("Selected locomotive does not have a KeyValueObject component");
                    }
                }
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Drawn from F11MenuMain's OnGUI, before the windows; not named OnGUI, which Unity would
        /// call as well and so lay the toolbar out twice.
        /// </summary>
        public void DrawToolbar()
        {
            if (!showMenu || selectedLocomotive == null) return;

            // Both the area and the toolbar are 200 pixels wide per option, so three options give
            // a 600 by 50 area at (10, 10).
            GUILayout.BeginArea(new Rect(10, 10, toolbarOptions.Length * 200, 50));
            GUILayout.BeginHorizontal();
            int newSelectedIndex = GUILayout.Toolbar(toolbarSelectedIndex, toolbarOptions, GUILayout.Width(toolbarOptions.Length * 200));
            if (newSelectedIndex != toolbarSelectedIndex)
            {
                toolbarSelectedIndex = newSelectedIndex;
                // Leaving tab 0 also hides the advanced window, so that window stays open only
                // next to the Light Controls tab.
                if (toolbarSelectedIndex != 0)
                    showAdvancedLightControls = false;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        public void SetToolbarSelection(int index)
        {
            // Accepts -1 to deselect, up to the last tab index. Any other index, such as 3, is
            // ignored and changes nothing.
            if (index >= -1 && index < toolbarOptions.Length)
            {
                toolbarSelectedIndex = index;
                if (toolbarSelectedIndex != 0)
                    showAdvancedLightControls = false;
            }
        }

        public void ToggleAdvancedLightControls()
        {
            // Flips only the flag. The window stays hidden while showMenu is false.
            showAdvancedLightControls = !showAdvancedLightControls;
        }

        public void CloseAdvancedLightControls()
        {
            showAdvancedLightControls = false;
        }
    }
}
