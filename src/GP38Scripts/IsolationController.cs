/*
 * Reads two integer flags from the locomotive's key-value store, isolation and engine-run, and
 * turns their changes into the prime mover's running state and an override of the diesel engine's
 * audio notch. Start finds the components among this object's parents, applies the stored flags,
 * and reaches the diesel locomotive's private audio player through reflection. Update polls both
 * keys each frame and calls the matching activate or deactivate method only when a value differs
 * from the last one seen. The prime mover runs only with engine-run up and isolation off. While
 * isolated or shut down, the audio notch is pinned to 0 every frame. Leaving isolation with the
 * engine running resyncs the audio and, in a multiple-unit consist, copies the lead unit's notch.
 */
using KeyValue.Runtime;
using Model;
using Model.Physics;
using System;
using System.Reflection;
using UnityEngine;
using Serilog;

namespace GP38Scripts;

public class IsolationController : MonoBehaviour
{
    /// <summary>
    /// Static, so one logger tagged with this class serves every instance.
    /// </summary>
    private static readonly Serilog.ILogger _logger = Log.ForContext<IsolationController>();

    /// <summary>
    /// The components below may each be null when absent, and the methods check the ones they use
    /// before touching them.
    /// </summary>
    private PrimeMover primeMover;
    private KeyValueObject keyValueObject;
    private BaseLocomotive locomotive;
    private LocomotiveAirSystem locomotiveAirSystem;
    private DieselLocomotive dieselLocomotive;

    // Audio player reflection
    private object primeMoverAudioPlayer;
    /// <summary>
    /// Cached once in Start and left null if any lookup fails, which turns both the notch override
    /// and the throttle sync into no-ops.
    /// </summary>
    private FieldInfo audioPlayerField;
    private PropertyInfo audioPlayerNotchProperty;

    // KeyValue keys
    private const string IsoSwitchKey = "isoswitchkv";
    /// <summary>
    /// Only the value 1 counts as on; any other value read from either key takes the deactivate
    /// branch.
    /// </summary>
    private const string EngRunKey = "CSER";

    // State tracking
    private bool isIsolationActive = false;
    /// <summary>
    /// Starts false, so until engine-run reads 1, Update keeps forcing the audio notch to 0.
    /// </summary>
    private bool isEngRunActive = false;
    /// <summary>
    /// Load methods seed these with the stored values, so the first Update does not fire the same
    /// transition again.
    /// </summary>
    private int lastKnownIsoState = 0;
    private int lastKnownEngRunState = 0;

    void Start()
    {
        _logger.Information("IsolationController: Active");

        primeMover = GetComponentInParent<PrimeMover>();
        if (primeMover == null)
        {
            _logger.Error("IsolationController: PrimeMover component not found");
        }

        keyValueObject = GetComponentInParent<KeyValueObject>();
        if (keyValueObject == null)
        {
            _logger.Error("IsolationController: KeyValueObject not found");
        }
        else
        {
            // Isolation is loaded before engine run. With both stored as 1, the engine-run step
            // leaves running false while isolation stays active.
            LoadIsolationState();
            // A stored engine-run of 0 calls DeactivateEngineRun, which does nothing here because
            // isEngRunActive is still false.
            LoadEngineRunState();
        }

        locomotive = GetComponentInParent<BaseLocomotive>();
        dieselLocomotive = GetComponentInParent<DieselLocomotive>();
        if (locomotive != null)
        {
            // The as-cast yields null for any other air-system type, which logs the error below
            // and turns off the lead-locomotive sync.
            locomotiveAirSystem = locomotive.air as LocomotiveAirSystem;
        }
        if (locomotiveAirSystem == null)
        {
            _logger.Error("IsolationController: LocomotiveAirSystem not found");
        }

        // Setup audio player reflection
        if (dieselLocomotive != null)
        {
            // Runs after the stored flags are loaded, so load-time activation leaves the audio
            // alone and Update applies the idle override from the first frame.
            SetupAudioPlayerReflection();
        }
    }

    void Update()
    {
        CheckAndUpdateIsolationState();
        CheckAndUpdateEngineRunState();
        
        // If isolation is active or engine is off, keep audio player at idle position
        if ((isIsolationActive || !isEngRunActive) && primeMoverAudioPlayer != null)
        {
            // Repeats every frame while the condition holds, not just on the transition.
            OverrideAudioPlayerNotch();
        }
    }

    private void SetupAudioPlayerReflection()
    {
        try
        {
            // Get the audio player via reflection
            audioPlayerField = typeof(DieselLocomotive).GetField("_primeMoverAudioPlayer", BindingFlags.NonPublic | BindingFlags.Instance);
            if (audioPlayerField != null)
            {
                primeMoverAudioPlayer = audioPlayerField.GetValue(dieselLocomotive);
                
                if (primeMoverAudioPlayer != null)
                {
                    // Looked up on the runtime type of the player, as a public instance property.
                    audioPlayerNotchProperty = primeMoverAudioPlayer.GetType().GetProperty("Notch");
                    if (audioPlayerNotchProperty != null)
                    {
                        _logger.Information("IsolationController: Successfully set up audio player reflection");
                    }
                    else
                    {
                        _logger.Error("IsolationController: Could not find Notch property on audio player");
                    }
                }
            }
            else
            {
                _logger.Error("IsolationController: Could not find _primeMoverAudioPlayer field");
            }
        }
        catch (Exception e)
        {
            _logger.Error("IsolationController: Error setting up audio player reflection: {ErrorMessage}", e.Message);
        }
    }

    private void OverrideAudioPlayerNotch()
    {
        try
        {
            if (audioPlayerNotchProperty != null && primeMoverAudioPlayer != null)
            {
                // Keep audio player at idle (notch 0)
                audioPlayerNotchProperty.SetValue(primeMoverAudioPlayer, 0);
            }
        }
        catch (Exception e)
        {
            _logger.Error("IsolationController: Error overriding audio player notch: {ErrorMessage}", e.Message);
        }
    }

    private void CheckAndUpdateIsolationState()
    {
        if (keyValueObject != null)
        {
            int currentIsoState = GetIsolationState();
            
            // Comparing against the last value makes each transition run once rather than once per
            // frame.
            if (currentIsoState != lastKnownIsoState)
            {
                if (currentIsoState == 1)
                {
                    ActivateIsolation();
                }
                else
                {
                    DeactivateIsolation();
                }
                
                lastKnownIsoState = currentIsoState;
            }
        }
    }

    private void CheckAndUpdateEngineRunState()
    {
        if (keyValueObject != null)
        {
            int currentEngRunState = GetEngineRunState();
            
            if (currentEngRunState != lastKnownEngRunState)
            {
                if (currentEngRunState == 1)
                {
                    ActivateEngineRun();
                }
                else
                {
                    DeactivateEngineRun();
                }
                
                lastKnownEngRunState = currentEngRunState;
            }
        }
    }

    private int GetIsolationState()
    {
        if (keyValueObject != null)
        {
            return keyValueObject[IsoSwitchKey].IntValueOrDefault();
        }
        return 0;
    }

    private int GetEngineRunState()
    {
        if (keyValueObject != null)
        {
            return keyValueObject[EngRunKey].IntValueOrDefault();
        }

        return 0;
    }

    private void ActivateIsolation()
    {
        // The guard makes repeated calls harmless, since load and polling can both reach this
        // method.
        if (!isIsolationActive)
        {
            isIsolationActive = true;
            
            // Disable tractive effort by disabling the PrimeMover
            if (primeMover != null)
            {
                // Isolation and engine-run both write primeMover.running. The engine runs only
                // with the engine-run switch up and isolation off, whichever changes last.
                primeMover.running = false;
            }
            
            // Audio will be controlled by the Update() method, which checks isIsolationActive flag
            _logger.Information("IsolationController: Isolation Activated - Audio will stay at idle, tractive effort disabled");
        }
    }

    private void ActivateEngineRun()
    {
        if (!isEngRunActive)
        {
            // Example: stored isolation 1 and engine-run 1 leave running false, and a later
            // isolation change to 0 makes DeactivateIsolation set it true.
            isEngRunActive = true;
            // Enable tractive effort by enabling the PrimeMover, unless the unit is isolated
            if (primeMover != null && !isIsolationActive)
            {
                primeMover.running = true;
            }
            _logger.Information("IsolationController: Engine Run switch is up. Locomotive will respond to throttle.");
        }
    }

    private void DeactivateIsolation()
    {
        if (isIsolationActive)
        {
            // Enable PrimeMover power generation, if the engine-run switch is up
            if (primeMover != null && isEngRunActive)
            {
                // Done while isIsolationActive is still true; the flag is cleared only after the
                // audio sync.
                primeMover.running = true;
            }
            
            // Sync audio player with current throttle position before disabling isolation
            if (isEngRunActive)
            {
                // The audio takes the prime mover's notch as it stands here, before any
                // lead-locomotive copy below changes it.
                SyncAudioPlayerWithThrottle();
            }
            
            isIsolationActive = false;
            
            _logger.Information("IsolationController: Isolation Deactivated - Tractive effort re-enabled");
            
            // If this is a mu follower and engine is running, sync with lead locomotive
            if (ShouldSyncWithLeadLocomotive() && isEngRunActive)
            {
                SyncWithLeadLocomotive();
            }
        }
    }

    private void DeactivateEngineRun()
    {
        if (isEngRunActive)
        {
            // Sets running false whatever the isolation state is.
            isEngRunActive = false;
            // Disable power generation
            if (primeMover != null)
            {
                primeMover.running = false;
            }
            _logger.Information("IsolationController: Engine Run Switch Down. Locomotive will not respond to throttle changes");
        }
    }

    private void SyncAudioPlayerWithThrottle()
    {
        try
        {
            // Needs the reflected player, its Notch property and the prime mover all present, or
            // nothing is written.
            if (audioPlayerNotchProperty != null && primeMoverAudioPlayer != null && primeMover != null)
            {
                // Set the audio player notch to match the current throttle position
                audioPlayerNotchProperty.SetValue(primeMoverAudioPlayer, primeMover.notch);
                _logger.Information("IsolationController: Audio player synced to throttle position: notch {Notch}", primeMover.notch);
            }
        }
        catch (Exception e)
        {
            _logger.Error("IsolationController: Error syncing audio player with throttle: {ErrorMessage}", e.Message);
        }
    }

    private bool ShouldSyncWithLeadLocomotive()
    {
        // Check if this locomotive has mu enabled
        return locomotive != null && 
               locomotiveAirSystem != null && 
               locomotiveAirSystem.IsMuEnabled;
    }

    private void SyncWithLeadLocomotive()
    {
        // Use reflection to access the private FindMuSourceLocomotive method
        var method = locomotive.GetType().GetMethod("FindMuSourceLocomotive", BindingFlags.NonPublic | BindingFlags.Instance);
        if (method != null)
        {
            var muSourceLocomotive = (BaseLocomotive)method.Invoke(locomotive, null);
            if (muSourceLocomotive != null)
            {
                // Copy the lead locomotive's notch
                var leadPrimeMover = muSourceLocomotive.GetComponentInParent<PrimeMover>();
                if (leadPrimeMover != null && primeMover != null)
                {
                    // Overwrites this unit's notch with the lead unit's value.
                    primeMover.notch = leadPrimeMover.notch;
                    _logger.Information("IsolationController: Synced notch with lead locomotive: {Notch}", leadPrimeMover.notch);
                }
            }
        }
    }

    private void LoadIsolationState()
    {
        if (keyValueObject != null)
        {
            int savedState = GetIsolationState();
            // Set before activating, so the polling comparison starts from the stored value.
            lastKnownIsoState = savedState;
            
            if (savedState == 1)
            {
                ActivateIsolation();
            }
        }
    }

    private void LoadEngineRunState()
    {
        if (keyValueObject != null)
        {
            int savedState = GetEngineRunState();
            lastKnownEngRunState = savedState;
            
            // Engine Run switch is up when value = 1
            if (savedState == 1)
            {
                // Any stored value other than 1 goes to DeactivateEngineRun.
                ActivateEngineRun();
            }
            else
            {
                DeactivateEngineRun();
            }
        }
    }
}
