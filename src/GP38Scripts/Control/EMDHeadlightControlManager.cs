/*
 * Stops the game's stock headlight hotkey from changing lights on locomotives that carry an
 * EMDHeadlightSelector, and replaces it with J and Shift+J input that steps that selector's front
 * and rear settings. The Harmony prefix looks for the selector among the locomotive's children
 * and, if it finds one, hands back the current state unchanged. Otherwise the original method
 * runs. The input handler finds the locomotive and selector among its own parents in Start and
 * disables itself if either is missing. Each frame it reacts only while its locomotive is the one
 * selected by TrainController.Shared.
 */
using HarmonyLib; using RollingStock; using RollingStock.Controls; using KeyValue.Runtime; using Model; using System; using UnityEngine; using Serilog; using System.Linq; using System.Reflection;

namespace GP38Scripts.Control {
    [HarmonyPatch(typeof(HeadlightToggleLogic), "SetHeadlightStateOffset")]
    public class EMDHeadlightHarmonyPatch {
        private static readonly Serilog.ILogger _logger = Log.ForContext<EMDHeadlightHarmonyPatch>();
        /// <summary>
        /// Under Harmony's prefix convention, returning true runs the original method and returning
        /// false skips it, with __result used as its return value.
        /// </summary>
        public static bool Prefix(KeyValueObject keyValueObject, int direction, ref HeadlightToggleLogic.State __result) {
            try {
                var locomotive = keyValueObject.GetComponentInParent<BaseLocomotive>(); if (locomotive == null) return true;
                var emdSelector = locomotive.GetComponentInChildren<EMDHeadlightSelector>(); if (emdSelector == null) return true;
                _logger.Debug("Blocking original headlight hotkey for locomotive {CarId} - using EMD J/Shift+J controls instead", locomotive.id);
                // Handing back the state the object already has means the caller sees no change
                // from the stock hotkey.
                __result = HeadlightToggleLogic.GetHeadlightState(keyValueObject); return false;
            } catch (Exception ex) { _logger.Error(ex, $"Error in EMD headlight selector patch"); return true; }
        }
    }
    public class EMDHeadlightInputHandler : MonoBehaviour {
        private static readonly Serilog.ILogger _logger = Log.ForContext<EMDHeadlightInputHandler>();
        private BaseLocomotive _locomotive; private EMDHeadlightSelector _emdSelector;
        private bool _lastJState = false; private bool _lastShiftJState = false;
        private void Start() {
            _locomotive = GetComponentInParent<BaseLocomotive>(); _emdSelector = GetComponentInParent<EMDHeadlightSelector>();
            // Disabling the component stops Update from running, so the later methods never touch
            // a null locomotive or selector.
            if (_locomotive == null || _emdSelector == null) { _logger.Error("EMDHeadlightInputHandler: Missing required components on {CarId}", _locomotive?.id ?? "unknown car"); enabled = false; }
            else _logger.Information("EMD headlight input handler initialized for locomotive {CarId}", _locomotive.id);
        }
        /// <summary>
        /// Every locomotive carrying this handler reads the same keys, so only the selected one may
        /// act on them.
        /// </summary>
        private void Update() { if (!IsPlayerControlledLocomotive()) return; HandleHeadlightInput(); }
        private bool IsPlayerControlledLocomotive() {
            var ctrl = TrainController.Shared; if (ctrl == null) return false;
            return ctrl.SelectedLocomotive == _locomotive;
        }
        private void HandleHeadlightInput() {
            // GetKeyDown is true only on the frame the key goes down, so holding J cycles once
            // rather than every frame.
            bool jPressed = Input.GetKeyDown(KeyCode.J); bool jHeld = Input.GetKey(KeyCode.J);
            bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool shiftJPressed = jPressed && shiftHeld;
            // Excluding Shift here keeps Shift+J from cycling the front light as well as the rear.
            if (jPressed && !shiftHeld) CycleFrontHeadlight();
            if (shiftJPressed) CycleRearHeadlight();
        }
        private void CycleFrontHeadlight() {
            // While the selector is in the ControlledFromAnotherUnit position, key input changes
            // nothing.
            if (_emdSelector.GetSelectorPosition() == EMDHeadlightSelector.SelectorPosition.ControlledFromAnotherUnit) { _logger.Debug($"Ignoring front headlight input - locomotive is in controlled mode"); return; }
            int curr = _emdSelector.GetFrontHeadlightSetting(); int next = CycleSetting(curr); _emdSelector.SetFrontHeadlight(next);
            string name = GetSettingText(next); _logger.Information("Front headlight: {Setting}", name); ShowToastMessage($"Front Headlight: {name}");
        }
        private void CycleRearHeadlight() {
            if (_emdSelector.GetSelectorPosition() == EMDHeadlightSelector.SelectorPosition.ControlledFromAnotherUnit) { _logger.Debug($"Ignoring rear headlight input - locomotive is in controlled mode"); return; }
            int curr = _emdSelector.GetRearHeadlightSetting(); int next = CycleSetting(curr); _emdSelector.SetRearHeadlight(next);
            string name = GetSettingText(next); _logger.Information("Rear headlight: {Setting}", name); ShowToastMessage($"Rear Headlight: {name}");
        }
        /// <summary>
        /// The setting wraps through three values: 0 gives 1, 1 gives 2, and 2 gives 0.
        /// </summary>
        private int CycleSetting(int currentSetting) => (currentSetting + 1) % 3;
        /// <summary>
        /// Any value outside 0 to 2 is shown as "Unknown".
        /// </summary>
        private string GetSettingText(int setting) { switch (setting) { case 0: return "Off"; case 1: return "Dim"; case 2: return "Full"; default: return "Unknown"; } }
        /// <summary>
        /// A failed toast is only logged, and the headlight change already made stays in place.
        /// </summary>
        private void ShowToastMessage(string message) { try { UI.Common.Toast.Present(message, UI.Common.ToastPosition.Bottom); } catch (Exception ex) { _logger.Warning(ex, "Could not show toast message: {Message}", message); } }
    }
}
