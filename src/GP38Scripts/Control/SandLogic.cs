/*
 * Combines three key-value sand switches into one "sand" key per locomotive and raises track
 * friction while that key is on. Each instance registers in a static table keyed by locomotive id
 * and observes its switches. Every change recomputes state in UpdateSandState. A change to the
 * sand switch is also pushed to multiple-unit followers: through their own SandLogic, or by
 * writing "sand" directly on units without one. A trailing unit that is mulled with air cut out
 * uses its lead's switch, found through a private BaseLocomotive method reached by reflection. Two
 * Harmony patches link this to physics. One brackets UpdateTractiveEffortWheelState with the
 * locomotive's id in a static field. The other multiplies TrackCoefficientOfFriction's result by
 * that locomotive's sand multiplier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Serilog;
using Model;
using Model.Physics;
using KeyValue.Runtime;

namespace GP38Scripts.Control
{
    public class SandLogic : MonoBehaviour
    {
        private BaseLocomotive locomotive;
        
        /// <summary>
        /// This is the unit's own switch, kept even while it follows a lead. GetEffectiveSandSwitch
        /// decides which switch counts.
        /// </summary>
        private bool sandSwitch = false;
        private bool sandLeadAxle = false;
        private bool sandWheelslipControl = false;
        /// <summary>
        /// This holds the last computed result, so UpdateSandState can detect off-to-on and
        /// on-to-off transitions.
        /// </summary>
        private bool isSandActive = false;
        
        private bool wasSlippingWhenSandApplied = false;
        /// <summary>
        /// This counts down in Update from SLIP_BOOST_DURATION. The boost applies only while it
        /// stays above zero.
        /// </summary>
        private float slipBoostTimer = 0f;
        
        /// <summary>
        /// The table is shared by all instances and by the static friction path. Assigning an id
        /// replaces any earlier entry for it, and OnDestroy removes the entry.
        /// </summary>
        private static readonly Dictionary<string, SandLogic> sandSystems = new Dictionary<string, SandLogic>();
        /// <summary>
        /// This is non-null only between the prefix and postfix around
        /// UpdateTractiveEffortWheelState. Friction computed anywhere else is left unchanged.
        /// </summary>
        private static string currentLocomotiveId;
        private static MethodInfo findMuSourceLocomotiveMethod;
        
        private const float SAND_COEFFICIENT_MULTIPLIER = 1.2f;
        /// <summary>
        /// Sand alone gives ×1.2. With the slip boost, 1.2 × 1.15 gives ×1.38.
        /// </summary>
        private const float SLIP_BOOST_MULTIPLIER = 1.15f;
        private const float SLIP_BOOST_DURATION = 3f; // Seconds
        
        static SandLogic()
        {
            // The method is looked up once per type load. If it is missing, FindMuSourceLocomotive
            // returns null: trailing units then use their own switch and leads find no followers.
            findMuSourceLocomotiveMethod = typeof(BaseLocomotive).GetMethod("FindMuSourceLocomotive", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (findMuSourceLocomotiveMethod == null)
            {
                Log.Warning("SandLogic: Could not find FindMuSourceLocomotive method via reflection");
            }
        }
        
        private void Start()
        {
            locomotive = GetComponentInParent<BaseLocomotive>();
            if (locomotive == null)
            {
                Log.Error("SandLogic: No BaseLocomotive component found in parent objects");
                // Only this component is destroyed. OnDestroy then sees a null locomotive and
                // skips the table removal.
                Destroy(this);
                return;
            }
            
            sandSystems[locomotive.id] = this;
            
            locomotive.KeyValueObject.Observe("sandswitch", OnSandSwitchChanged, true);
            locomotive.KeyValueObject.Observe("sandleadaxle", OnSandLeadAxleChanged, true);
            locomotive.KeyValueObject.Observe("sandwheelslipcontrol", OnSandWheelslipControlChanged, true);
            // Joining or leaving MU changes which switch this unit follows.
            locomotive.KeyValueObject.Observe("mu", _ => UpdateSandState(), false);
            
            Log.Debug("SandLogic: Initialized for locomotive {LocomotiveId}", locomotive.id);
        }
        
        private void Update()
        {
            if (slipBoostTimer > 0f)
            {
                slipBoostTimer -= Time.deltaTime;
                if (slipBoostTimer <= 0f)
                {
                    // When the timer runs out the flag is cleared as well, ending the boost.
                    wasSlippingWhenSandApplied = false;
                }
            }
        }
        
        private void OnDestroy()
        {
            if (locomotive != null && sandSystems.ContainsKey(locomotive.id))
            {
                sandSystems.Remove(locomotive.id);
            }
        }
        
        private void OnSandSwitchChanged(Value value)
        {
            bool newSandSwitch = value.BoolValueOrDefault(false);
            // This must be stored before propagation, because followers read it through
            // GetEffectiveSandSwitch when they recompute.
            sandSwitch = newSandSwitch;
            Log.Debug("SandLogic: Sand switch changed to {Value} for locomotive {LocomotiveId}", sandSwitch, locomotive.id);
            
            HandleMuSandPropagation(newSandSwitch);
            UpdateSandState();
        }
        
        private void OnSandLeadAxleChanged(Value value)
        {
            sandLeadAxle = value.BoolValueOrDefault(false);
            Log.Debug("SandLogic: Sand lead axle changed to {Value} for locomotive {LocomotiveId}", sandLeadAxle, locomotive.id);
            
            UpdateSandState();
        }
        
        private void OnSandWheelslipControlChanged(Value value)
        {
            sandWheelslipControl = value.BoolValueOrDefault(false);
            Log.Debug("SandLogic: Sand wheelslip control changed to {Value} for locomotive {LocomotiveId}", sandWheelslipControl, locomotive.id);
            
            UpdateSandState();
        }
        
        private void HandleMuSandPropagation(bool sandSwitchState)
        {
            var muFollowers = GetMuFollowerLocomotives();
            Log.Debug("SandLogic: HandleMuSandPropagation called for {LocomotiveId} with state {State}, found {Count} followers", 
                locomotive.id, sandSwitchState, muFollowers.Count());
            
            if (muFollowers.Any())
            {
                Log.Debug("SandLogic: Propagating sand switch {State} from lead locomotive {LeadId} to {Count} MU followers", 
                    sandSwitchState, locomotive.id, muFollowers.Count());
                
                foreach (var muFollower in muFollowers)
                {
                    Log.Debug("SandLogic: Propagating to follower {FollowerId}", muFollower.id);
                    
                    // A follower with SandLogic recomputes and picks up this switch. A follower
                    // without one has only this switch state written to its "sand" key, with no
                    // lead-axle or wheelslip inputs.
                    if (sandSystems.TryGetValue(muFollower.id, out var followerSandLogic))
                    {
                        followerSandLogic.SetMuSandSwitch(sandSwitchState);
                    }
                    else
                    {
                        Log.Debug("SandLogic: Follower {FollowerId} has no SandLogic, setting keyvalue directly", muFollower.id);
                        SetTrailingUnitSandKeyValue(muFollower, sandSwitchState);
                    }
                }
            }
            else
            {
                Log.Debug("SandLogic: No MU followers found for locomotive {LocomotiveId}", locomotive.id);
            }
        }
        
        private IEnumerable<BaseLocomotive> GetMuFollowerLocomotives()
        {
            // A locomotive with no set has no followers.
            if (locomotive.set == null) return Enumerable.Empty<BaseLocomotive>();
            
            var followers = new List<BaseLocomotive>();
            
            foreach (var coupledCar in locomotive.EnumerateCoupled(Car.LogicalEnd.A))
            {
                // The enumeration is from end A, and this locomotive is skipped if it appears.
                if (coupledCar is BaseLocomotive otherLoco && otherLoco != locomotive)
                {
                    bool otherIsMulled = otherLoco.KeyValueObject["mu"].BoolValueOrDefault(false);
                    bool otherAirCutOut = otherLoco.locomotiveControl.air.IsCutOut;
                    
                    Log.Debug("SandLogic: Checking locomotive {LocomotiveId} - MU: {MU}, CutOut: {CutOut}", 
                        otherLoco.id, otherIsMulled, otherAirCutOut);
                    
                    // This uses the same mulled-and-cut-out test as GetEffectiveSandSwitch. A
                    // lead's follower list and a trailer's choice of switch therefore agree on who
                    // follows whom.
                    if (otherIsMulled && otherAirCutOut)
                    {
                        var muSource = FindMuSourceLocomotive(otherLoco);
                        Log.Debug("SandLogic: Locomotive {LocomotiveId} MU source is {SourceId}", otherLoco.id, muSource?.id ?? "null");
                        
                        if (muSource == locomotive)
                        {
                            followers.Add(otherLoco);
                            Log.Debug("SandLogic: Added locomotive {LocomotiveId} as MU follower", otherLoco.id);
                        }
                    }
                }
            }
            
            Log.Debug("SandLogic: Found {Count} MU followers for locomotive {LocomotiveId}", followers.Count, locomotive.id);
            return followers;
        }
        
        private BaseLocomotive FindMuSourceLocomotive(BaseLocomotive loco)
        {
            if (findMuSourceLocomotiveMethod != null)
            {
                try
                {
                    // Errors from the invocation or the cast are caught below, and the method
                    // falls through to return null.
                    var result = (BaseLocomotive)findMuSourceLocomotiveMethod.Invoke(loco, null);
                    Log.Debug("SandLogic: FindMuSourceLocomotive for {LocomotiveId} returned {SourceId}", loco.id, result?.id ?? "null");
                    return result;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "SandLogic: Failed to call FindMuSourceLocomotive via reflection for {LocomotiveId}", loco.id);
                }
            }
            else
            {
                Log.Warning("SandLogic: FindMuSourceLocomotive method not found via reflection");
            }
            
            return null;
        }
        
        /// <summary>
        /// Recomputes the follower's sand, which takes the lead's switch, without writing
        /// "sandswitch", so the follower's own observer does not fire and propagation does not
        /// cascade. The follower's own switch is kept for when it leaves MU.
        /// </summary>
        private void SetMuSandSwitch(bool muSandSwitchState)
        {
            Log.Debug("SandLogic: Locomotive {LocomotiveId} received MU sand switch command: {State}", locomotive.id, muSandSwitchState);
            UpdateSandState();
        }
        
        private void SetTrailingUnitSandKeyValue(BaseLocomotive targetLocomotive, bool sandState)
        {
            var keyValueObject = targetLocomotive.KeyValueObject;
            // This overwrites the target's "sand" key directly, whatever its own sand controls are
            // set to.
            keyValueObject.Set("sand", Value.Bool(sandState), SetValueOrigin.ValueChange);
            Log.Debug("SandLogic: Set sand keyvalue to {State} on trailing locomotive {LocomotiveId} (no SandLogic script)", sandState, targetLocomotive.id);
        }
        
        private bool GetEffectiveSandSwitch()
        {
            bool isMulled = locomotive.KeyValueObject["mu"].BoolValueOrDefault(false);
            bool airCutOut = locomotive.locomotiveControl.air.IsCutOut;
            
            Log.Debug("SandLogic: GetEffectiveSandSwitch for {LocomotiveId} - MU: {MU}, CutOut: {CutOut}", 
                locomotive.id, isMulled, airCutOut);
            
            // Example: the lead's switch is on and this unit's is off. If this unit is mulled with
            // air cut out and the lead is registered, the result is true. If any condition fails,
            // the local switch is used.
            if (isMulled && airCutOut)
            {
                var muSource = FindMuSourceLocomotive(locomotive);
                if (muSource != null && muSource != locomotive)
                {
                    Log.Debug("SandLogic: Trailing locomotive {LocomotiveId} getting sand switch from lead {LeadId}", 
                        locomotive.id, muSource.id);
                    if (sandSystems.TryGetValue(muSource.id, out var sourceSandLogic))
                    {
                        return sourceSandLogic.sandSwitch;
                    }
                }
            }
            
            Log.Debug("SandLogic: Using local sand switch for locomotive {LocomotiveId}: {SandSwitch}", locomotive.id, sandSwitch);
            return sandSwitch;
        }
        
        private void UpdateSandState()
        {
            bool effectiveSandSwitch = GetEffectiveSandSwitch();
            // Sand is on if any of the three inputs is on.
            bool newSandActive = effectiveSandSwitch || sandLeadAxle || sandWheelslipControl;
            
            Log.Debug("SandLogic: UpdateSandState for {LocomotiveId} - effective switch: {EffectiveSwitch}, leadaxle: {LeadAxle}, wheelslip: {Wheelslip}, final: {Final}", 
                locomotive.id, effectiveSandSwitch, sandLeadAxle, sandWheelslipControl, newSandActive);
            
            if (newSandActive && !isSandActive)
            {
                // The boost is armed only on the off-to-on transition while WheelState is Slip.
                // Slip that starts after sand is already on never arms it.
                if (locomotive.WheelState == CarWheelState.Slip)
                {
                    wasSlippingWhenSandApplied = true;
                    slipBoostTimer = SLIP_BOOST_DURATION;
                    Log.Debug("SandLogic: Sand applied during wheelslip - applying slip boost for {LocomotiveId}", locomotive.id);
                }
                Log.Debug("SandLogic: Sand activated for {LocomotiveId} (switch: {Switch}, leadaxle: {LeadAxle}, wheelslip: {Wheelslip})", 
                    locomotive.id, effectiveSandSwitch, sandLeadAxle, sandWheelslipControl);
            }
            else if (!newSandActive && isSandActive)
            {
                // Turning sand off cancels any boost still running.
                wasSlippingWhenSandApplied = false;
                slipBoostTimer = 0f;
                Log.Debug("SandLogic: Sand deactivated for {LocomotiveId}", locomotive.id);
            }
            
            isSandActive = newSandActive;
            
            // Update the sand keyvalue
            var keyValueObject = locomotive.KeyValueObject;
            // The key is written on every call, even when the value has not changed.
            keyValueObject.Set("sand", Value.Bool(isSandActive), SetValueOrigin.ValueChange);
            Log.Debug("SandLogic: Set sand keyvalue to {Value} for locomotive {LocomotiveId}", isSandActive, locomotive.id);
        }
        
        /// <summary>
        /// Returns 1.0, meaning no change, for an unknown or empty id, when sand is off or when the
        /// box has run empty.
        /// </summary>
        public static float GetSandMultiplier(string locomotiveId)
        {
            // Example: an active unit with no boost returns 1.2. The same unit within 3 s of
            // applying sand during slip returns 1.38.
            if (string.IsNullOrEmpty(locomotiveId) || !sandSystems.TryGetValue(locomotiveId, out var sandLogic))
                return 1.0f;
            
            // The sand system cuts the "sand" key when the box runs empty.
            if (!sandLogic.isSandActive || !sandLogic.locomotive.KeyValueObject["sand"].BoolValueOrDefault(false))
                return 1.0f;
            
            float multiplier = SAND_COEFFICIENT_MULTIPLIER;
            
            // Both the flag and a positive timer are required. A boost cannot be granted just by
            // the timer or just by the flag.
            if (sandLogic.wasSlippingWhenSandApplied && sandLogic.slipBoostTimer > 0f)
            {
                multiplier *= SLIP_BOOST_MULTIPLIER;
            }
            
            return multiplier;
        }
        
        public static void SetCurrentLocomotiveId(string locomotiveId)
        {
            // A single static slot is shared by every locomotive. Only one id is current at a
            // time.
            currentLocomotiveId = locomotiveId;
        }
        
        public static string GetCurrentLocomotiveId()
        {
            return currentLocomotiveId;
        }
    }
    
    [HarmonyLib.HarmonyPatch(typeof(BaseLocomotive), "UpdateTractiveEffortWheelState")]
    public static class BaseLocomotive_UpdateTractiveEffortWheelState_Patch
    {
        /// <summary>
        /// The id is set before the original method runs, so any friction lookups inside it can
        /// find this locomotive's multiplier.
        /// </summary>
        static void Prefix(BaseLocomotive __instance)
        {
            SandLogic.SetCurrentLocomotiveId(__instance.id);
        }
        
        static void Postfix()
        {
            // Clearing the id afterwards stops later friction calls from picking up this
            // locomotive's sand.
            SandLogic.SetCurrentLocomotiveId(null);
        }
    }
    
    [HarmonyLib.HarmonyPatch(typeof(TrainMath), "TrackCoefficientOfFriction")]
    public static class TrainMath_TrackCoefficientOfFriction_Patch
    {
        static void Postfix(ref float __result)
        {
            // Example: a base friction of 0.25 becomes 0.3 with sand and 0.345 with the slip
            // boost. With no current id it stays 0.25.
            string locomotiveId = SandLogic.GetCurrentLocomotiveId();
            if (!string.IsNullOrEmpty(locomotiveId))
            {
                float sandMultiplier = SandLogic.GetSandMultiplier(locomotiveId);
                __result *= sandMultiplier;
            }
        }
    }
}
