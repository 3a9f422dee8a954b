/*
 * Simulates a locomotive engine's coolant temperature once per frame. Heat comes from throttle
 * notch and traction current, scaled by a multiplier derived from car condition, and cooling comes
 * from registered fans or from a small fixed rate when no fan runs. Update runs a fixed sequence:
 * heating rate, fan status, temperature step, overheat hysteresis, notch cap, save. Temperature
 * persists in the KeyValueObject under KeyBase, and observers on that key and on car condition
 * feed changes back in. Overheat is published as ETSOH, limits the notch to 4 while set, and on
 * clearing can copy the notch from the MU lead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using Serilog;
using UnityEngine;
using Math = System.Math;
using Logger = Serilog.Log;
using Game.Messages;

namespace GP38Scripts;

public class EngineTemperatureSimulation : MonoBehaviour
{
    // References
    private PrimeMover primeMover;
    /// <summary>
    /// Taken from locomotive.air by an `as` cast, so it is null when the air system is another
    /// type; it is used only to check whether MU is enabled.
    /// </summary>
    private LocomotiveAirSystem locomotiveAirSystem;
    private BaseLocomotive locomotive;

    // Constants
    private const float InitialTemperature = 130f;
    /// <summary>
    /// Overheat uses hysteresis: it turns on at 208 and turns off only at 200 or below. Between the
    /// two it keeps its previous state, so a reading of 205 stays overheated after reaching 208.
    /// </summary>
    private const float OverheatOff = 200f;
    private const float OverheatOn = 208f;
    /// <summary>
    /// Together with InitialTemperature this bounds the clamp in SimulateTemperature, so the engine
    /// never reads below 130 even after long cooling.
    /// </summary>
    private const float MaxTemperature = 240f;
    /// <summary>
    /// Temperature rises by heatingRate times Time.deltaTime, so rates are per second. At notch 8
    /// and 1500 A the rate is 0.055 * (1 + 1) = 0.11 per second before the condition multiplier.
    /// </summary>
    private const float BaseHeatingFactor = 0.055f; // Base heating factor when running
    /// <summary>
    /// This rate applies only when no fan is on. Idle heating is at most 0.055 * 0.41 * 1.5 ≈
    /// 0.034, and about 0.021 at multiplier 1. So with fans off at idle, temperature drifts down
    /// toward 130 except when the engine is in its poorest condition.
    /// </summary>
    private const float FanOffCoolingRate = 0.0333333343f;

    // State tracking
    private float idleheatrate;
    private float calculatedheatrate;

    // Condition thresholds
    private const float ConditionThresholdGood = 0.3f;
    /// <summary>
    /// Condition at or above 0.3 maps from 1.0 down to 0.75 at full condition. Between 0.1 and 0.3
    /// it maps from 1.5 down to 1.0. Below 0.1 the multiplier is fixed at 1.5.
    /// </summary>
    private const float ConditionThresholdPoor = 0.1f;
    private const float MaxConditionMultiplier = 1.5f;

    /// <summary>
    /// While Overheat is set, any notch above this value is forced back to it every frame.
    /// </summary>
    private const int MAX_NOTCH_DURING_OVERHEAT = 4;

    // State
    public float engineTemperature;
    /// <summary>
    /// Not persisted itself; after a reload it is rebuilt from the saved temperature on the first
    /// Update.
    /// </summary>
    public bool Overheat { get; private set; } = false;
    [Header("Cooling Fans")]
    public List<CoolingFanController> coolingFans = new List<CoolingFanController>();

    // Dynamic properties that combine multiple factors
    private float heatingRate = 0f;
    /// <summary>
    /// Starts at 1.0, may be replaced by the saved value in LoadState, and is then recomputed in
    /// Start when a locomotive is found.
    /// </summary>
    private float conditionMultiplier = 1.0f;
    /// <summary>
    /// Remembers that overheat throttle limiting happened, so the MU resync runs once on the first
    /// frame after Overheat clears. It is distinct from the local of the same name in
    /// CheckOverheatStatus.
    /// </summary>
    private bool wasOverheated = false;

    // KeyValue management
    private KeyValueObject keyValueObject;
    /// <summary>
    /// Holds the engine temperature float, written every frame by SaveState and read by LoadState
    /// and OnStateChange.
    /// </summary>
    private const string KeyBase = "EngTempSim";
    private const string KeyConditionMultiplier = "EngTempSim_CondMult";
    /// <summary>
    /// Both subscriptions are released in OnDestroy.
    /// </summary>
    private IDisposable _stateObserver;
    private IDisposable _conditionObserver;

    // Serilog logger with class context
    private static readonly Serilog.ILogger Logger = Log.ForContext<EngineTemperatureSimulation>();

    #region Unity Lifecycle Methods
    void Start()
    {
        Logger.Debug("EngineTemperatureSimulation starting initialization");

        // Find KeyValueObject
        keyValueObject = GetComponentInParent<KeyValueObject>();
        if (keyValueObject == null)
            keyValueObject = GetComponentInChildren<KeyValueObject>();
        if (keyValueObject == null)
            keyValueObject = GetComponent<KeyValueObject>();

        if (keyValueObject != null)
        {
            // Load saved state first
            LoadState();

            // Setup observers for automatic save/load synchronization
            _stateObserver = keyValueObject.Observe(KeyBase, OnStateChange, true);
            _conditionObserver = keyValueObject.Observe(PropertyChange.KeyForControl(PropertyChange.Control.carCondition), OnConditionChange, true);

            Logger.Debug("KeyValueObject observers established");
        }
        else
        {
            Logger.Error("KeyValueObject not found - state persistence will not work");
        }

        // Find the prime mover component
        primeMover = GetComponentInParent<PrimeMover>();
        if (primeMover == null)
        {
            Logger.Error("PrimeMover component not found");
            // Returning here leaves primeMover null, so Update skips every frame. The locomotive,
            // the random idle rate and the condition multiplier are also never set up.
            return;
        }

        // Find the locomotive component
        locomotive = GetComponentInParent<Model.BaseLocomotive>();

        if (locomotive != null)
        {
            locomotiveAirSystem = locomotive.air as LocomotiveAirSystem;
            Logger.Debug("Found locomotive: {RoadNumber}, Condition: {Condition:P1}",
                        locomotive.Ident.RoadNumber ?? "Unknown", locomotive.Condition);
        }

        if (locomotiveAirSystem == null)
        {
            Logger.Error("LocomotiveAirSystem not found");
        }

        // Initialize heating and cooling rate variation
        idleheatrate = UnityEngine.Random.Range(0.35f, 0.41f);
        calculatedheatrate = UnityEngine.Random.Range(0.08f, 0.12f);

        // Calculate initial condition multiplier
        UpdateConditionMultiplier();

        Logger.Information("Engine temperature simulation initialized - Initial temp: {Temperature:F1}°F, Condition multiplier: {Multiplier:F2}",
                         engineTemperature, conditionMultiplier);
    }

    void Update()
    {
        if (primeMover == null)
            return;

        // Calculate heating and cooling rates
        UpdateHeatingRate();
        // Fans decide on or off from the temperature left by the previous frame, before this
        // frame's heating and cooling is applied.
        UpdateCoolingFans();

        // Calculate temperature change
        SimulateTemperature(Time.deltaTime);

        // Update overheat status
        CheckOverheatStatus();

        // Handle throttle control during overheat
        HandleOverheatThrottleControl();

        // Save state
        SaveState();
    }

    private void UpdateHeatingRate()
    {
        // Base heating calculations
        float currentLoad = primeMover.amps / 1500f; // Normalized load factor (0-1)
        // Load is amps over 1500 and is not clamped, so 750 A gives 0.5 and 3000 A gives 2. Notch
        // over 8 gives 0.5 at notch 4.
        float throttleLoad = primeMover.notch / 8f; // Normalized throttle (0-1)

        // The running formula is used only when both notch and current are above zero. For
        // example, notch 3 with 0 A falls back to the idle rate, while notch 4 at 600 A gives
        // 0.055 * (0.5 + 0.4) = 0.0495.
        float newHeatingRate;

        // Calculate heating rate based on operating mode
        if (throttleLoad > 0 && currentLoad > 0)
        {
            // When running - heating proportional to throttle + load
            newHeatingRate = BaseHeatingFactor * (throttleLoad + currentLoad);
        }
        else
        {
            // When idle - minimal heating
            newHeatingRate = BaseHeatingFactor * idleheatrate;
        }

        // Apply locomotive condition modifier
        heatingRate = newHeatingRate * conditionMultiplier;

        // Logging (less frequent)
        if (Time.frameCount % 300 == 0)
        {
            // Logged only on frames whose count is a multiple of 300, to limit log volume.
            Logger.Debug("Heating rate update - Load: {LoadFactor:F2}, Throttle: {ThrottleFactor:F2}, " +
                        "Base rate: {BaseRate:F4}, Condition mult: {ConditionMult:F2}, Final rate: {HeatingRate:F4}",
                        currentLoad, throttleLoad, newHeatingRate, conditionMultiplier, heatingRate);
        }
    }

    private void UpdateConditionMultiplier()
    {
        // Without a locomotive the multiplier stays at its loaded or default value and is not
        // persisted.
        if (locomotive == null)
            return;

        // Create a multiplier based on condition
        // 1.5x below 0.1, falling to 1.0x at 0.3
        // Base multiplier is 0.75x at full condition and increases to 1.0x at 0.3
        float condition = locomotive.Condition;

        // For example, condition 0.65 gives InverseLerp(0.3, 1, 0.65) = 0.5 and so a multiplier of
        // 0.875. Condition 0.2 gives InverseLerp(0.1, 0.3, 0.2) = 0.5 and so a multiplier of 1.25.
        if (condition >= ConditionThresholdGood)
        {
            conditionMultiplier = Mathf.Lerp(1.0f, 0.75f,
                                          Mathf.InverseLerp(ConditionThresholdGood, 1.0f, condition));
        }
        else if (condition >= ConditionThresholdPoor)
        {
            conditionMultiplier = Mathf.Lerp(MaxConditionMultiplier, 1.0f,
                                          Mathf.InverseLerp(ConditionThresholdPoor, ConditionThresholdGood, condition));
        }
        else
        {
            conditionMultiplier = MaxConditionMultiplier;
        }

        // Save condition multiplier for persistence
        if (keyValueObject != null)
        {
            keyValueObject[KeyConditionMultiplier] = Value.Float(conditionMultiplier);
        }
    }

    private void OnConditionChange(KeyValue.Runtime.Value value)
    {
        // The observed value is used only for logging; the multiplier is recomputed from
        // locomotive.Condition.
        float newCondition = value.FloatValue;
        // Captured before the recompute so the log can show old and new multipliers.
        float oldMultiplier = conditionMultiplier;

        UpdateConditionMultiplier();

        if (locomotive != null)
        {
            Logger.Information("Locomotive condition changed: {OldCondition:P1} -> {NewCondition:P1}, " +
                             "Heating multiplier: {OldMult:F2} -> {NewMult:F2}",
                             locomotive.Condition, newCondition, oldMultiplier, conditionMultiplier);
        }
        else
        {
            Logger.Warning("Condition change received but locomotive reference is null - " +
                         "New condition: {NewCondition:P1}, Heating multiplier: {OldMult:F2} -> {NewMult:F2}",
                         newCondition, oldMultiplier, conditionMultiplier);
        }
    }

    private void UpdateCoolingFans()
    {
        foreach (var fan in coolingFans)
        {
            if (fan != null)
            {
                // Each fan applies its own on/off rule to the current temperature; null entries in
                // the list are skipped.
                fan.UpdateFanStatus(engineTemperature);
            }
        }
    }

    private void SimulateTemperature(float deltaTime)
    {
        float oldTemp = engineTemperature;

        // Apply heating
        engineTemperature += heatingRate * deltaTime;

        // Apply cooling from fans
        float totalCooling = 0f;
        // Counts only fans that are on. Any running fan replaces the fan-off rate rather than
        // adding to it.
        int activeFans = 0;

        foreach (var fan in coolingFans)
        {
            if (fan != null && fan.IsFanOn)
            {
                totalCooling += fan.coolingContribution;
                activeFans++;
            }
        }

        // If any fans are on, apply fan cooling, otherwise apply minimal natural cooling
        if (activeFans > 0)
        {
            // For example, with heating at 0.05 per second, two fans contributing 0.1 each, and
            // deltaTime 0.02, the temperature gains 0.001 and loses 0.004, a net drop of 0.003
            // before clamping to 130–240.
            engineTemperature -= totalCooling * deltaTime;
        }
        else
        {
            // Minimal cooling when fans are off
            engineTemperature -= FanOffCoolingRate * deltaTime;
        }

        // Clamp temperature between initial temp and max
        engineTemperature = Mathf.Clamp(engineTemperature, InitialTemperature, MaxTemperature);

        // Log significant temperature changes
        float tempChange = engineTemperature - oldTemp;
        // Logs when one frame moves the temperature by more than half a degree, or on every frame
        // above 200.
        if (Math.Abs(tempChange) > 0.5f || engineTemperature > OverheatOff)
        {
            Logger.Debug("Temperature: {Temp:F1}°F (Δ{Change:+F2}), Active fans: {FanCount}, " +
                        "Total cooling: {Cooling:F3}, Heating: {Heating:F3}",
                        engineTemperature, tempChange, activeFans, totalCooling, heatingRate);
        }
    }

    private void CheckOverheatStatus()
    {
        bool wasOverheated = Overheat;

        // If neither test matches, the previous state is kept. OverheatOff is below OverheatOn, so
        // the two assignments can never both apply.
        if (engineTemperature >= OverheatOn)
            Overheat = true;
        if (engineTemperature <= OverheatOff)
            Overheat = false;

        // Log status changes
        if (Overheat != wasOverheated)
        {
            Logger.Warning("Overheat status changed: {Status} at {Temperature:F1}°F (Condition: {Condition:P1})",
                          Overheat ? "OVERHEATED" : "Normal", engineTemperature, locomotive?.Condition ?? 0f);
        }

        // Handed on as ETSOH, the key the overheat alarm bell observes, whenever the two differ:
        // ETSOH is saved with the car and Overheat is not.
        if (keyValueObject != null && keyValueObject["ETSOH"].BoolValueOrDefault(false) != Overheat)
            keyValueObject["ETSOH"] = Value.Bool(Overheat);
    }

    /// <summary>
    /// Runs after CheckOverheatStatus so it acts on this frame's Overheat. A notch raised above 4
    /// during overheat is cut back on the next frame.
    /// </summary>
    private void HandleOverheatThrottleControl()
    {
        // If overheated, set throttle to MAX_NOTCH_DURING_OVERHEAT if it's higher
        if (Overheat)
        {
            wasOverheated = true;
            if (primeMover.notch > MAX_NOTCH_DURING_OVERHEAT)
            {
                Logger.Warning("Reducing throttle due to overheat: Notch {OldNotch} -> {NewNotch}",
                              primeMover.notch, MAX_NOTCH_DURING_OVERHEAT);
                primeMover.notch = MAX_NOTCH_DURING_OVERHEAT;
            }
        }
        // If overheat was cleared, sync with lead locomotive if this is a multiple unit
        else if (wasOverheated)
        {
            // Cleared before the sync, so the resync happens once per overheat episode.
            wasOverheated = false;
            Logger.Information("Overheat cleared, syncing with lead locomotive if MU enabled");
            SyncWithLeadLocomotiveIfMU();
        }
    }

    private void SyncWithLeadLocomotiveIfMU()
    {
        // Runs only when MU is enabled on a LocomotiveAirSystem. If the private method is missing,
        // returns null, or the lead has no PrimeMover up its hierarchy, the notch stays at its
        // capped value.
        if (locomotive != null && locomotiveAirSystem != null && locomotiveAirSystem.IsMuEnabled)
        {
            // Find the lead locomotive using reflection to access private method
            MethodInfo findMuSourceMethod = locomotive.GetType().GetMethod("FindMuSourceLocomotive",
                                                                         BindingFlags.NonPublic | BindingFlags.Instance);

            if (findMuSourceMethod != null)
            {
                BaseLocomotive leadLocomotive = (BaseLocomotive)findMuSourceMethod.Invoke(locomotive, null);

                if (leadLocomotive != null)
                {
                    PrimeMover leadPrimeMover = leadLocomotive.GetComponentInParent<PrimeMover>();

                    if (leadPrimeMover != null)
                    {
                        Logger.Debug("Syncing throttle with MU lead: Notch {OldNotch} -> {NewNotch}",
                                    primeMover.notch, leadPrimeMover.notch);
                        // Copying the lead's notch releases this unit from the overheat cap back
                        // to the consist's current throttle.
                        primeMover.notch = leadPrimeMover.notch;
                    }
                }
            }
        }
    }

    private void SaveState()
    {
        if (keyValueObject != null)
        {
            // Written every frame, so the stored value always matches the temperature after this
            // frame's clamp.
            keyValueObject[KeyBase] = Value.Float(engineTemperature);
        }
    }

    private void LoadState()
    {
        Value value;
        if (keyValueObject != null && keyValueObject.Dictionary.TryGetValue(KeyBase, out value))
        {
            engineTemperature = value.FloatValue;
            Logger.Debug("Loaded saved engine temperature: {Temperature:F1}°F", engineTemperature);
        }
        else
        {
            // With no saved value the engine starts at the lower clamp bound.
            engineTemperature = InitialTemperature;
            Logger.Debug("No saved temperature found, using initial: {Temperature:F1}°F", engineTemperature);
        }

        // Load condition multiplier if available
        Value conditionMulValue;
        if (keyValueObject != null && keyValueObject.Dictionary.TryGetValue(KeyConditionMultiplier, out conditionMulValue))
        {
            // Restored only when the key exists; Start may recompute it right after if a
            // locomotive is found.
            conditionMultiplier = conditionMulValue.FloatValue;
            Logger.Debug("Loaded saved condition multiplier: {Multiplier:F2}", conditionMultiplier);
        }
    }

    private void OnStateChange(Value value)
    {
        // Takes any externally written temperature directly. It is not clamped until the next
        // SimulateTemperature call.
        engineTemperature = value.FloatValue;
    }
    #endregion

    #region Public API methods

    /// <summary>
    /// Register a cooling fan with this engine temperature simulation.
    /// </summary>
    public void RegisterCoolingFan(CoolingFanController fan)
    {
        // Null and already-registered fans are ignored, so each fan appears once in the list.
        if (fan != null && !coolingFans.Contains(fan))
        {
            coolingFans.Add(fan);
            Logger.Debug("Registered cooling fan: {FanName}, Total fans: {Count}", fan.name, coolingFans.Count);
        }
    }

    /// <summary>
    /// Unregister a cooling fan from this engine temperature simulation.
    /// </summary>
    public void UnregisterCoolingFan(CoolingFanController fan)
    {
        // Does nothing for null or unregistered fans.
        if (fan != null && coolingFans.Contains(fan))
        {
            coolingFans.Remove(fan);
            Logger.Debug("Unregistered cooling fan: {FanName}, Remaining fans: {Count}", fan.name, coolingFans.Count);
        }
    }
    #endregion

    private void OnDestroy()
    {
        // Clean up observers when the component is destroyed
        _stateObserver?.Dispose();
        // The null-conditional calls cover the case where no KeyValueObject was found and the
        // observers were never created.
        _conditionObserver?.Dispose();
        Logger.Debug("EngineTemperatureSimulation destroyed and observers disposed");
    }
}
