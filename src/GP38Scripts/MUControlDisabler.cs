/*
 * Disables the cab throttle while the locomotive's air system reports MU enabled, and restores it
 * when MU turns off. Start finds the cab controls and the air system in the parent hierarchy. It
 * saves the throttle's original CheckAuthorized delegate and its collider, then applies the
 * current MU state. Update polls IsMuEnabled every frame and reapplies only when the flag changes.
 * While MU is on, three things block the throttle: the component is disabled, authorization always
 * fails, and the collider is off.
 */
using Model;
using Model.Physics;
using RollingStock;
using RollingStock.ContinuousControls;
using UnityEngine;
using Serilog;

namespace GP38Scripts
{
    public class MUControlDisabler : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<MUControlDisabler>();

        private LocomotiveCabControlsHookup cabControls;
        private LocomotiveAirSystem locomotiveAirSystem;
        private RadialAnimatedControl throttleControl;
        private Collider throttleCollider;
        /// <summary>
        /// Captured once in Start so the throttle's own authorization check can be put back after
        /// MU mode ends.
        /// </summary>
        private System.Func<bool> originalCheckAuthorized;
        /// <summary>
        /// Last MU flag seen. Update compares against it so the throttle is only touched on a
        /// change.
        /// </summary>
        private bool wasLastMUEnabled = false;
        private Car car;

        private void Start()
        {
            cabControls = GetComponentInParent<LocomotiveCabControlsHookup>();

            if (cabControls == null)
            {
                _logger.Error("MUControlDisabler: LocomotiveCabControlsHookup not found in parent hierarchy for {CarDisplayName}", car?.DisplayName ?? "Unknown");
                // Without cab controls there is no throttle to manage, so every field stays null
                // and Update skips its work.
                return;
            }

            if (cabControls.throttle != null)
            {
                // The `as` cast yields null for any other control type, which leaves the throttle
                // unmanaged.
                throttleControl = cabControls.throttle as RadialAnimatedControl;
                if (throttleControl != null)
                {
                    // Must be read before UpdateThrottleControl can replace it, or the original
                    // check would be lost.
                    originalCheckAuthorized = throttleControl.CheckAuthorized;
                    throttleCollider = throttleControl.GetComponent<Collider>();
                    if (throttleCollider == null)
                    {
                        _logger.Error("MUControlDisabler: No collider found on throttle control for {CarDisplayName}", car?.DisplayName ?? "Unknown");
                    }
                }
                else
                {
                    _logger.Error("MUControlDisabler: Throttle control is not a RadialAnimatedControl for {CarDisplayName}", car?.DisplayName ?? "Unknown");
                }
            }

            // Get LocomotiveAirSystem from the parent locomotive
            var locomotive = GetComponentInParent<BaseLocomotive>();
            if (locomotive != null)
            {
                locomotiveAirSystem = locomotive.air as LocomotiveAirSystem;
            }

            if (locomotiveAirSystem == null)
            {
                _logger.Error("MUControlDisabler: LocomotiveAirSystem not found");
                return;
            }

            // Seeded before the first apply so Update does not see a false change on its first
            // frame.
            wasLastMUEnabled = locomotiveAirSystem.IsMuEnabled;
            UpdateThrottleControl();
        }

        private void Update()
        {
            // If Start returned early, one of these is null and polling is skipped.
            if (locomotiveAirSystem != null && throttleControl != null)
            {
                bool isMUEnabled = locomotiveAirSystem.IsMuEnabled;
                if (wasLastMUEnabled != isMUEnabled)
                {
                    wasLastMUEnabled = isMUEnabled;
                    UpdateThrottleControl();
                }
            }
        }

        private void UpdateThrottleControl()
        {
            // Both the control and its collider are required. If the collider lookup failed, MU
            // changes leave the throttle untouched.
            if (throttleControl != null && throttleCollider != null)
            {
                if (locomotiveAirSystem.IsMuEnabled)
                {
                    // Disable both control and collider
                    throttleControl.enabled = false;
                    // Replaces the check with one that always refuses, so picks cannot authorize
                    // throttle changes while MU is on.
                    throttleControl.CheckAuthorized = () => false;
                    throttleCollider.enabled = false;
                    _logger.Information("MUControlDisabler: Throttle control and collider disabled due to MU mode for {CarDisplayName}", car?.DisplayName ?? "Unknown");
                }
                else
                {
                    // Enable both control and collider
                    throttleControl.enabled = true;
                    // Restores the delegate saved in Start.
                    throttleControl.CheckAuthorized = originalCheckAuthorized;
                    throttleCollider.enabled = true;
                }
            }
        }
    }
}
