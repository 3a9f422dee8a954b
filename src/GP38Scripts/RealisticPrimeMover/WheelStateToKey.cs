using UnityEngine;
using Model; // BaseLocomotive, CarWheelState
using Serilog;
using KeyValue.Runtime;

namespace GP38Scripts.RealisticPrimeMover;

/// <summary>
/// Monitors wheel states (slip, lock, tracking) of locomotive and sets KeyValues accordingly.
/// </summary>
public class WheelStateToKey : MonoBehaviour
{
    private static readonly Serilog.ILogger _logger = Log.ForContext<WheelStateToKey>();

    /// <summary>
    /// The key names are serialized so each prefab can publish its own KeyValue names.
    /// </summary>
    [Header("KeyValue Keys Configuration")]
    [Tooltip("KeyValue key name for the wheel slip state")]
    [SerializeField] private string slipKeyName = "wheelSlip";
    
    [Tooltip("KeyValue key name for the wheel lock state")]
    [SerializeField] private string lockKeyName = "wheelLock";
    
    [Tooltip("KeyValue key name for the wheel tracking state (optional)")]
    [SerializeField] private string trackingKeyName = "wheelTracking";
    
    /// <summary>
    /// Off by default, so the tracking key is never written unless this is enabled.
    /// </summary>
    [Tooltip("Enable tracking state monitoring (optional, adds wheelTracking KeyValue)")]
    [SerializeField] private bool enableTrackingMonitoring = false;
    
    /// <summary>
    /// Mirrors the state seen each frame so it shows in the inspector; it is never read back.
    /// </summary>
    [Header("Debug Information")]
    [Tooltip("Show current wheel state in inspector for debugging")]
    [SerializeField] private CarWheelState currentWheelState;
    
    // References
    private BaseLocomotive locomotive;
    
    // State tracking
    private CarWheelState previousWheelState = CarWheelState.Tracking;
    /// <summary>
    /// Guards Update and RefreshKeyValueStates until Start has pushed the first values.
    /// </summary>
    private bool isInitialized = false;

    private void Awake()
    {
        // Get components in Awake (earlier lifecycle phase)
        locomotive = GetComponentInParent<BaseLocomotive>();
        
        if (locomotive == null)
        {
            _logger.Warning("WheelStateToKey: No BaseLocomotive found in parent objects of " + 
                           gameObject.name + ". This script must be attached to a child of a BaseLocomotive.");
            // Disabling stops Update from running; Start also checks for a null locomotive.
            enabled = false;
            return;
        }
        
        _logger.Verbose($"WheelStateToKey: Successfully found BaseLocomotive: {locomotive.DisplayName}");
    }

    private void Start()
    {
        // Final setup in Start (after all Awake calls complete)
        if (locomotive == null) return;
        
        // Initialize with current state
        previousWheelState = locomotive.WheelState;
        // Start writes the keys once unconditionally, because Update only writes on a change and
        // the keys would otherwise stay unset until the first one.
        currentWheelState = previousWheelState; // Set current state immediately
        UpdateKeyValues(previousWheelState);
        
        isInitialized = true;
        _logger.Verbose($"WheelStateToKey: Initialized with wheel state: {previousWheelState}");
    }

    private void Update()
    {
        // Bails out until Start has finished, so the initial write always comes before any
        // change-driven write.
        if (locomotive == null || !isInitialized) return;
        
        // Check for wheel state changes
        var newWheelState = locomotive.WheelState;
        // The inspector mirror is refreshed every frame, even when no key is written.
        currentWheelState = newWheelState;
        
        if (newWheelState != previousWheelState)
        {
            _logger.Verbose($"WheelStateToKey: Wheel state changed from {previousWheelState} to {newWheelState}");
            // Keys are written before previousWheelState is updated, so the next frame compares
            // against the state just published.
            UpdateKeyValues(newWheelState);
            previousWheelState = newWheelState;
        }
    }

    /// <summary>
    /// Updates KeyValues based on current wheel state.
    /// </summary>
    /// <param name="wheelState">The current wheel state</param>
    private void UpdateKeyValues(CarWheelState wheelState)
    {
        // A missing KeyValueObject skips the whole write; previousWheelState still advances, so
        // that change is not retried.
        if (locomotive?.KeyValueObject == null) return;

        // Set wheel slip state
        bool isSlipping = wheelState == CarWheelState.Slip;
        // Slip and lock are written together each time, so at most one of them is ever true.
        locomotive.KeyValueObject[slipKeyName] = Value.Bool(isSlipping);
        
        // Set wheel lock state
        bool isLocked = wheelState == CarWheelState.Lock;
        locomotive.KeyValueObject[lockKeyName] = Value.Bool(isLocked);
        
        // Optionally set tracking state
        if (enableTrackingMonitoring)
        {
            bool isTracking = wheelState == CarWheelState.Tracking;
            locomotive.KeyValueObject[trackingKeyName] = Value.Bool(isTracking);
        }
        
        _logger.Verbose($"WheelStateToKey: Updated KeyValues - Slip: {isSlipping}, Lock: {isLocked}" + 
                       (enableTrackingMonitoring ? $", Tracking: {wheelState == CarWheelState.Tracking}" : ""));
    }

    /// <summary>
    /// Manually refresh the KeyValue states. Useful for testing or external calls.
    /// </summary>
    [ContextMenu("Refresh KeyValue States")]
    public void RefreshKeyValueStates()
    {
        if (locomotive != null && isInitialized)
        {
            UpdateKeyValues(locomotive.WheelState);
            _logger.Verbose("WheelStateToKey: Manually refreshed KeyValue states");
        }
    }

    /// <summary>
    /// Gets the current wheel state.
    /// </summary>
    /// <returns>Current wheel state, or Tracking if locomotive not available</returns>
    public CarWheelState GetCurrentWheelState()
    {
        // A missing locomotive is reported as Tracking, the same as the default of
        // previousWheelState.
        return locomotive?.WheelState ?? CarWheelState.Tracking;
    }

    /// <summary>
    /// Checks if the wheels are currently slipping.
    /// </summary>
    /// <returns>True if wheels are slipping, false otherwise</returns>
    public bool IsSlipping()
    {
        // A lifted comparison against null gives false, so a missing locomotive reads as not
        // slipping.
        return locomotive?.WheelState == CarWheelState.Slip;
    }

    /// <summary>
    /// Checks if the wheels are currently locked.
    /// </summary>
    /// <returns>True if wheels are locked, false otherwise</returns>
    public bool IsLocked()
    {
        return locomotive?.WheelState == CarWheelState.Lock;
    }

    /// <summary>
    /// Checks if the wheels are currently tracking normally.
    /// </summary>
    /// <returns>True if wheels are tracking normally, false otherwise</returns>
    public bool IsTracking()
    {
        // Unlike GetCurrentWheelState, this returns false when there is no locomotive.
        return locomotive?.WheelState == CarWheelState.Tracking;
    }
}
