using System;
using System.Collections.Generic;
using System.Linq;
using KeyValue.Runtime;
using Model;
using Serilog;
using UnityEngine;

namespace GP38Scripts;

/// <summary>
/// Rings one looping bell for local overheat or fault keys gated by CSER, and for the same keys on
/// coupled locomotives.
/// </summary>
public class EngineOverheatAlarm : MonoBehaviour
{
    // Observers for cleanup
    private readonly HashSet<IDisposable> observers = new HashSet<IDisposable>();
    [SerializeField] private AudioClip overheatAudioClip;

    /// <summary>
    /// Kept apart from observers so a refresh can dispose and rebuild only the trainline set.
    /// </summary>
    private readonly HashSet<IDisposable> trainlineObservers = new HashSet<IDisposable>();

    private static readonly Serilog.ILogger Logger =
        Log.ForContext<EngineOverheatAlarm>();

    // Key value paths for this locomotive
    private const string ALARM_ENABLE_KEY = "CSER";
    private const string OVERHEAT_STATUS_KEY = "ETSOH";
    private readonly string[] malfunctionKeys = { "MILHVGD", "MILTMF", "MILNP", "MILGSD" };


    // Alarm state
    private bool alarmEnabled = true;
    /// <summary>
    /// Keys rather than a count, so a repeated true for the same key does not add a second entry.
    /// </summary>
    private HashSet<string> activeLocalAlarms = new HashSet<string>();
    /// <summary>
    /// Entries are "displayName:key", so the same fault on two coupled locomotives counts twice.
    /// </summary>
    private HashSet<string> activeTrainlineAlarms = new HashSet<string>();
    private AudioSource audioSource;
    private Car car;
    private List<BaseLocomotive> coupledLocomotives = new List<BaseLocomotive>();
    private KeyValueObject keyValueObject;
    private BaseLocomotive locomotive;

    private void Start()
    {
        // Attach directly to the locomotive car object
        car = GetComponentInParent<Car>();
        locomotive = car as BaseLocomotive;

        if (locomotive == null)
        {
            Logger.Error("EngineOverheatAlarm must be attached to a locomotive - Car: {CarName}",
                car?.DisplayName ?? "Unknown");
            // Disabling here stops any later method from running against a missing locomotive.
            enabled = false;
            return;
        }

        Logger.Debug("Engine Alarm System Active - Car: {CarName}",
            locomotive.DisplayName);

        keyValueObject = GetComponentInParent<KeyValueObject>();

        if (keyValueObject == null)
        {
            Logger.Error("No KeyValueObject found for EngineOverheatAlarm - Car: {CarName}",
                locomotive.DisplayName);
            enabled = false;
            return;
        }

        SetupObservers();
        SetupAudioSource();
        // The observers fired before the audio source existed; an alarm already on rings now.
        UpdateAlarmAudio();
        InitializeKeyValues();

        // Find coupled locomotives for trainline alarms
        Invoke(nameof(SetupTrainlineObservers), 1f); // Delayed to ensure all locomotives are loaded
    }

    private void SetupObservers()
    {
        // Local alarm enable/disable
        observers.Add(keyValueObject.Observe(ALARM_ENABLE_KEY, OnAlarmEnabledChanged, true));

        // Overheat condition
        observers.Add(
            keyValueObject.Observe(OVERHEAT_STATUS_KEY, OnOverheatStatusChanged, true));

        // Individual malfunction conditions
        foreach (var malfunctionKey in malfunctionKeys)
            observers.Add(keyValueObject.Observe(malfunctionKey,
                value => OnMalfunctionChanged(malfunctionKey, value), true));
    }

    private void SetupTrainlineObservers()
    {
        FindCoupledLocomotives();
        SetupTrainlineAlarmObservers();
    }

    private void FindCoupledLocomotives()
    {
        coupledLocomotives.Clear();

        // Get all coupled locomotives using Car.EnumerateCoupled
        var coupledCars = locomotive.EnumerateCoupled(Car.LogicalEnd.A).ToList();

        foreach (var coupledCar in coupledCars)
        {
            if (coupledCar.IsLocomotive && coupledCar != locomotive)
            {
                var coupledLoco = coupledCar as BaseLocomotive;
                if (coupledLoco != null)
                {
                    coupledLocomotives.Add(coupledLoco);
                    Logger.Debug("Found coupled locomotive for trainline alarms: {LocoName} to {ThisLoco}",
                        coupledLoco.DisplayName, locomotive.DisplayName);
                }
            }
        }

        Logger.Debug("Found {Count} coupled locomotives for trainline alarms - This locomotive: {ThisLoco}",
            coupledLocomotives.Count, locomotive.DisplayName);
    }

    private void SetupTrainlineAlarmObservers()
    {
        // Clear existing trainline observers, and the alarms only they could clear; the new
        // observers report the alarms still on at once.
        foreach (var observer in trainlineObservers)
            observer.Dispose();
        trainlineObservers.Clear();
        activeTrainlineAlarms.Clear();

        // Set up observers for coupled locomotive alarms
        foreach (var coupledLoco in coupledLocomotives)
        {
            var coupledAlarm = coupledLoco.GetComponentInChildren<EngineOverheatAlarm>();
            // Coupled locomotives whose alarm has no KeyValueObject are skipped without a retry.
            if (coupledAlarm != null && coupledAlarm.keyValueObject != null)
            {
                // Watch for overheat and malfunction alarms from coupled locomotives
                var coupledAlarmKeys = new List<string>(malfunctionKeys) { OVERHEAT_STATUS_KEY };

                foreach (var alarmKey in coupledAlarmKeys)
                {
                    // Captured per key so each lambda keeps its own source name.
                    var sourceLocoName = coupledLoco.DisplayName; // Capture the loco name

                    trainlineObservers.Add(
                        coupledAlarm.keyValueObject.Observe(alarmKey,
                            value => OnTrainlineAlarmChanged(sourceLocoName, alarmKey, value), true));
                }

                Logger.Debug("Setup trainline observers for locomotive: {LocoName}", coupledLoco.DisplayName);
            }
        }

        UpdateAlarmAudio();
    }

    private void SetupAudioSource()
    {
        // Create audio source for alarm bells
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null) audioSource = gameObject.AddComponent<AudioSource>();

        audioSource.clip = overheatAudioClip;
        // Looping, so the bell rings until UpdateAlarmAudio stops it.
        audioSource.loop = true;

        if (overheatAudioClip == null)
            Logger.Error("Engine Overheat Alarm - Audio clip not assigned! Car: {CarName}",
                locomotive.DisplayName);
    }

    private void InitializeKeyValues()
    {
    }

    private void OnDestroy()
    {
        foreach (var observer in observers)
            observer.Dispose();
        observers.Clear();

        foreach (var observer in trainlineObservers)
            observer.Dispose();
        trainlineObservers.Clear();
    }

    private void OnOverheatStatusChanged(Value value)
    {
        var isOverheating = value.BoolValue;

        if (isOverheating)
        {
            activeLocalAlarms.Add(OVERHEAT_STATUS_KEY);
            Logger.Information("Overheat alarm activated - Car: {CarName}", locomotive.DisplayName);
        }
        else
        {
            activeLocalAlarms.Remove(OVERHEAT_STATUS_KEY);
            Logger.Information("Overheat condition cleared - Car: {CarName}", locomotive.DisplayName);
        }

        UpdateAlarmAudio();
    }

    private void OnMalfunctionChanged(string malfunctionKey, Value value)
    {
        var hasMalfunction = value.BoolValue;

        if (hasMalfunction)
        {
            activeLocalAlarms.Add(malfunctionKey);
            Logger.Information("Malfunction alarm added: {MalfunctionKey} - Car: {CarName}",
                malfunctionKey, locomotive.DisplayName);
        }
        else
        {
            activeLocalAlarms.Remove(malfunctionKey);
            Logger.Information("Malfunction cleared: {MalfunctionKey} - Car: {CarName}",
                malfunctionKey, locomotive.DisplayName);
        }

        UpdateAlarmAudio();
    }

    private void OnAlarmEnabledChanged(Value value)
    {
        alarmEnabled = value.BoolValue;
        var statusText = alarmEnabled ? "enabled" : "disabled";
        Logger.Information("Alarm bells {Status} (CSER = {AlarmEnabled}) - Car: {CarName}",
            statusText, alarmEnabled, locomotive.DisplayName);
        UpdateAlarmAudio();
    }

    /// <summary>
    /// Matches the source locomotive by display name; the first match is used if two share a name.
    /// </summary>
    private void OnTrainlineAlarmChanged(string sourceLocoName, string alarmKey, Value value)
    {
        var hasAlarm = value.BoolValue;
        var trainlineAlarmKey = $"{sourceLocoName}:{alarmKey}";

        // Check if the alarm enable switch on the OTHER locomotive is ON before including it
        var sourceLoco = coupledLocomotives.FirstOrDefault(l => l.DisplayName == sourceLocoName);
        if (sourceLoco != null)
        {
            var sourceLocoAlarm = sourceLoco.GetComponentInChildren<EngineOverheatAlarm>();
            // The source's CSER is read only when an alarm turns on; a clear is always processed
            // so no entry is left behind.
            if (hasAlarm && sourceLocoAlarm != null && !sourceLocoAlarm.IsAlarmEnabled())
                // Don't process this alarm if the other locomotive's alarm switch is off
                return;
        }

        if (hasAlarm)
        {
            activeTrainlineAlarms.Add(trainlineAlarmKey);
            Logger.Information(
                "Trainline alarm received: {AlarmKey} from {SourceLoco} - This Car: {CarName}",
                alarmKey, sourceLocoName, locomotive.DisplayName);
        }
        else
        {
            activeTrainlineAlarms.Remove(trainlineAlarmKey);
            Logger.Information(
                "Trainline alarm cleared: {AlarmKey} from {SourceLoco} - This Car: {CarName}",
                alarmKey, sourceLocoName, locomotive.DisplayName);
        }

        UpdateAlarmAudio();
    }

    /// <summary>
    /// Local alarms need this unit's CSER on, while trainline alarms ring regardless of it.
    /// </summary>
    private void UpdateAlarmAudio()
    {
        if (audioSource == null) return;

        // Check local alarms: switch must be ON AND there must be active local alarms
        var shouldPlayLocalAlarm = alarmEnabled && activeLocalAlarms.Count > 0;

        // Check trainline alarms: ANY trainline alarm should play bells (regardless of local switch)
        var shouldPlayTrainlineAlarm = activeTrainlineAlarms.Count > 0;

        // Play alarm if either condition is met
        var shouldPlayAnyAlarm = shouldPlayLocalAlarm || shouldPlayTrainlineAlarm;

        if (shouldPlayAnyAlarm)
        {
            // Starts only when silent, so a new reason during ringing does not restart the clip.
            if (!audioSource.isPlaying)
            {
                var alarmReasons = new List<string>();
                if (shouldPlayLocalAlarm)
                    alarmReasons.Add("Local: " + string.Join(", ", activeLocalAlarms));
                if (shouldPlayTrainlineAlarm)
                    alarmReasons.Add("Trainline: " + string.Join(", ", activeTrainlineAlarms));

                Logger.Information("Alarm bells started - Reasons: {Reasons} - Car: {CarName}",
                    string.Join(" | ", alarmReasons), locomotive.DisplayName);
                audioSource.Play();
            }
        }
        else
        {
            if (audioSource.isPlaying)
            {
                audioSource.Stop();
                // Reports CSER off whenever it is false, even if no local alarms are active
                // either.
                var reason = !alarmEnabled
                    ? "local alarm bells disabled (CSER = false) and no trainline alarms"
                    : "no active alarm conditions";
                Logger.Information("Alarm bells stopped - Reason: {Reason} - Car: {CarName}",
                    reason, locomotive.DisplayName);
            }
        }
    }

    // Public method to check if the alarm switch is enabled
    public bool IsAlarmEnabled()
    {
        return keyValueObject != null && keyValueObject[ALARM_ENABLE_KEY].BoolValue;
    }

    public bool IsOverheating()
    {
        return keyValueObject != null && keyValueObject[OVERHEAT_STATUS_KEY].BoolValue;
    }

    // Public method to check for active local alarm conditions
    public bool HasActiveLocalAlarms()
    {
        return activeLocalAlarms.Count > 0;
    }

    // Public method to check for active trainline alarm conditions
    public bool HasActiveTrainlineAlarms()
    {
        return activeTrainlineAlarms.Count > 0;
    }

    // Public method to check if ANY alarms are active (local or trainline)
    public bool HasAnyActiveAlarms()
    {
        return HasActiveLocalAlarms() || HasActiveTrainlineAlarms();
    }

    // Public method to get all active local alarm conditions
    public string[] GetActiveLocalAlarms()
    {
        // Copies the set so callers cannot change the internal state.
        return new List<string>(activeLocalAlarms).ToArray();
    }

    // Public method to get all active trainline alarm conditions
    public string[] GetActiveTrainlineAlarms()
    {
        return new List<string>(activeTrainlineAlarms).ToArray();
    }

    // Public method to get coupled locomotive names for debugging
    public string[] GetCoupledLocomotiveNames()
    {
        return coupledLocomotives.Select(l => l.DisplayName).ToArray();
    }

    // Public method to manually refresh trainline connections (useful for debugging)
    public void RefreshTrainlineConnections()
    {
        Logger.Debug("Refreshing trainline connections - Car: {CarName}", locomotive.DisplayName);
        SetupTrainlineObservers();
    }
}
