// GP38-2 - Simplified PrimeMover with Speed-Based Transitions and Enhanced Wheelslip Control
using System;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Model;
using Model.Physics;
using Game.Events;
using Game.Messages;
using Serilog;
using KeyValue.Runtime;
using Game.State;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// Replaces a locomotive's engine outputs (RPM, tractive effort, amps) with notch and
    /// speed-table values. Each frame it applies a horsepower cap, smooth notch and speed
    /// transitions, and a wheelslip state machine. While dynamic braking is active it instead
    /// passes through values pushed in by the dynamic brake module.
    /// </summary>
    [Serializable]
    public class SD40EnhancedPrimeMover : MonoBehaviour
    {
        #region Fields
        /// <summary>
        /// Phases of the power dip when speed crosses the transition band: Dropping for 0.5 s,
        /// Waiting at zero for 1 s, then Rebuilding over 3 s. That is 4.5 s in all.
        /// </summary>
        public enum SpeedTransitionPhase
        {
            None,
            Dropping,
            Waiting,
            Rebuilding
        }

        // Enhanced wheelslip control states
        public enum WheelslipControlState
        {
            Normal,
            InitialReduction,
            Controlled,
            Recovery
        }

        private PrimeMover originalPrimeMover;
        private Car trainCar;
        private BaseLocomotive locomotive;
        private TractiveEffortOverride tractiveEffortOverride;
        private WheelStateToKey wheelStateMonitor;
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<SD40EnhancedPrimeMover>();

        [Header("Enhanced Prime Mover")]
        [SerializeField] private bool enableEnhancement = true;
        [SerializeField] private bool showDebugInfo = false;
        [SerializeField] private float debugUpdateInterval = 2f;

        [Header("Horsepower Settings")]
        [SerializeField] private float maxHorsepower = 3000f;
        [SerializeField] private bool enforceHorsepowerLimit = true;
        [SerializeField] private float minimumSpeedForHPLimit = 5f;
        [SerializeField] private bool showHorsepowerDebug = false;

        [Header("Dynamic Braking")]
        [SerializeField] private bool dynBrakeActive = false;
        [SerializeField] private bool showDynBrakeDebug = false;

        [Header("Enhanced Wheelslip Control")]
        [SerializeField] private bool enableWheelslipControl = true;
        /// <summary>
        /// Scales the adhesion-based TE ceiling. At 0 mph, 368000 * 0.25 * 0.75 = 69000 lbs.
        /// </summary>
        [SerializeField] private float adhesionSafetyFactor = 0.75f;
        [SerializeField] private float slipRecoveryTime = 8.0f;
        /// <summary>
        /// Seconds the wheels must track again, after the game reports slip has ended, before
        /// Recovery may start.
        /// </summary>
        [SerializeField] private float hysteresisDelay = 5.0f;
        /// <summary>
        /// Minimum seconds sanding stays on once started. It is never turned off while still in
        /// InitialReduction.
        /// </summary>
        [SerializeField] private float sandingDuration = 15.0f;
        [SerializeField] private bool showWheelslipDebug = false;

        /// <summary>
        /// Starts at the notch-0 RPM. It is reset from the real notch once initialisation finishes.
        /// </summary>
        private float engineRPM = 315f;
        private float currentTractiveEffort = 0f;
        private float currentAmps = 0f;
        private float lastDebugTime = 0f;

        // Horsepower tracking
        private float currentHorsepower = 0f;
        private float horsepowerLimitedTE = 0f;
        private float tableLimitedTE = 0f;

        // Transition system for notch changes
        private bool inNotchTransition = false;
        private float notchTransitionStartTime = 0f;
        private float notchTransitionDuration = 0f;
        private float notchStartTractiveEffort = 0f;
        private float notchStartAmps = 0f;

        // Speed-based transition system
        private bool inSpeedTransition = false;
        private float speedTransitionStartTime = 0f;
        private SpeedTransitionPhase speedTransitionPhase = SpeedTransitionPhase.None;
        private float lastSpeed = 0f;
        /// <summary>
        /// 23 and 20 mph form a hysteresis band. Each edge fires once until speed leaves the band
        /// past 24 or 19 mph.
        /// </summary>
        private const float TRANSITION_UP_SPEED = 23f;       // Speed for upward transition (DISENGAGE)
        /// <summary>
        /// Also used as the 20 mph column in both speed tables, so changing it moves a table point
        /// too.
        /// </summary>
        private const float TRANSITION_DOWN_SPEED = 20f;     // Speed for downward transition (REENGAGE)
        private const float TRANSITION_HYSTERESIS = 1f;      // Prevent multiple triggers
        
        // Prevent cascading transitions during wheelslip
        private bool hasTransitionedUp = false;
        private bool hasTransitionedDown = false;

        private float targetTractiveEffort = 0f;
        private float targetAmps = 0f;
        private int lastNotch = 0;
        private bool notchChanged = false;

        // Enhanced wheelslip control state with progressive recovery
        private WheelslipControlState wheelslipState = WheelslipControlState.Normal;
        private bool gameSlipDetected = false;
        private bool wasGameSlipping = false;
        private float slipStartTime = 0f;
        private float slipEndTime = 0f;
        private float recoveryStartTime = 0f;
        private float sandingStartTime = 0f;
        private float adhesionEstimate = 1.0f;
        /// <summary>
        /// Recomputed every frame from the adhesion estimate while wheelslip control runs.
        /// </summary>
        private float maxSafeTE = float.MaxValue;
        /// <summary>
        /// TE at the moment slip began. Every reduced level below is a fraction of it.
        /// </summary>
        private float preSlipTE = 0f;
        private bool isSanding = false;

        // Reflection field for wheel velocity
        private FieldInfo wheelVelocityField;

        // KeyValue change observers
        private KeyValueObject keyValueObject;
        
        // Variables for AET
        private bool CSGF = false;
        private bool CSER = false;
        private bool CSCFP = false;
        private bool isoswitchkv = false;
        private bool sandwheelslipcontrol = false;
        
        // References for cleanup
        private readonly List<IDisposable> observers = new List<IDisposable>();

        #endregion

        #region Public Properties

        public bool IsSanding => isSanding;
        public WheelslipControlState CurrentWheelslipState => wheelslipState;
        public float AdhesionEstimate => adhesionEstimate;

        #endregion

        #region Unity Lifecycle

        private void Start()
        {
            StartCoroutine(InitializeDelayed());
        }

        /// <summary>
        /// References are looked up one second after Start. Until then originalPrimeMover is null
        /// and Update returns at once. If a required part is missing, the component disables
        /// itself.
        /// </summary>
        private IEnumerator InitializeDelayed()
        {
            yield return new WaitForSeconds(1.0f);

            // Find all references
            originalPrimeMover = GetComponentInParent<PrimeMover>() ?? GetComponent<PrimeMover>();
            trainCar = GetComponentInParent<Car>() ?? GetComponent<Car>();
            locomotive = trainCar as BaseLocomotive;
            tractiveEffortOverride = GetComponentInParent<TractiveEffortOverride>() ?? GetComponent<TractiveEffortOverride>();
            keyValueObject = GetComponentInParent<KeyValueObject>();

            if (enableWheelslipControl)
            {
                wheelStateMonitor = GetComponentInParent<WheelStateToKey>() ?? GetComponent<WheelStateToKey>();
                if (wheelStateMonitor == null)
                {
                    _logger.Warning("WheelStateToKey component not found - wheelslip control will use direct locomotive access");
                }
            }

            // locomotive is trainCar cast to BaseLocomotive, so it is null whenever the car is not
            // a locomotive.
            if (originalPrimeMover == null || trainCar == null || locomotive == null)
            {
                _logger.Error("SD40EnhancedPrimeMover: Missing required components on {GameObjectName}",
                    gameObject.name);
                enabled = false;
                yield break;
            }
            
            // Setup KeyValue observers
            if (keyValueObject != null)
            {
                SetupKeyValueObservers();
            }
            else
            {
                _logger.Error("SD40EnhancedPrimeMover: KeyValueObject not found!");
            }

            // Get wheel velocity field
            wheelVelocityField = typeof(BaseLocomotive).GetField("_wheelVelocity",
                BindingFlags.NonPublic | BindingFlags.Instance);

            // Apply EMD specifications when the override is present
            if (tractiveEffortOverride != null)
            {
                ApplyEMDSpecifications();
            }

            // Initialize
            lastNotch = originalPrimeMover.notch;
            // The notch is taken as the baseline so the first frame does not register a notch
            // change and start a transition.
            engineRPM = GetTargetRPM(originalPrimeMover.notch);
        }

        /// <summary>
        /// The order matters. Speed transitions are checked before targets are computed. Targets
        /// must exist before the wheelslip machine reads targetTractiveEffort. Transitions run
        /// after wheelslip, so they can skip TE while slip control owns it.
        /// </summary>
        private void Update()
        {
            if (!enableEnhancement || originalPrimeMover == null)
                return;

            float deltaTime = Time.deltaTime;

            // In dynamic braking, TE and amps are whatever SetTractiveEffort and SetAmps last
            // supplied. Only RPM still ramps here.
            if (dynBrakeActive)
            {
                // CRITICAL: Keep updating engine RPM during dynamic braking
                UpdateEngineRPM(deltaTime);

                // DYNAMIC BRAKING MODE - Skip all normal throttle processing
                ApplyDynamicBrakeOutputs();

                // Debug logging for dynamic braking
                if (showDynBrakeDebug && Time.time - lastDebugTime > debugUpdateInterval)
                {
                    _logger.Verbose("SD40EnhancedPrimeMover: DYNAMIC BRAKE ACTIVE - TE: {TractiveEffort} lbs, Amps: {Amps}",
                        currentTractiveEffort, currentAmps);
                    lastDebugTime = Time.time;
                }
            }
            else
            {
                // NORMAL THROTTLE MODE - Execute all throttle processing

                // Check for notch changes
                if (originalPrimeMover.notch != lastNotch)
                {
                    notchChanged = true;
                }

                // Check for speed transitions
                float currentSpeed = GetWheelVelocity();
                // Wheel velocity is taken as metres per second. For example, 10 m/s * 2.23694 =
                // 22.37 mph. The absolute value makes reverse running use the same tables.
                float currentSpeedMPH = Mathf.Abs(currentSpeed * 2.23694f);
                CheckSpeedTransitions(currentSpeedMPH);

                // Update engine RPM first for Amps calculation
                UpdateEngineRPM(deltaTime);

                // Calculate target values based on current state
                CalculateTargetValues(originalPrimeMover.notch, currentSpeedMPH);

                if (enableWheelslipControl)
                {
                    // Handle wheelslip control with progressive recovery
                    UpdateEnhancedWheelslipControl(deltaTime, currentSpeedMPH);
                }

                // Update transitions (respects wheelslip state)
                UpdateSmoothTransitions(deltaTime);

                // Apply all outputs
                ApplyOutputs();

                // Debug logging
                if (showDebugInfo && Time.time - lastDebugTime > debugUpdateInterval)
                {
                    LogDebugInfo(currentSpeedMPH);
                    lastDebugTime = Time.time;
                }

                // Update state
                lastSpeed = currentSpeedMPH;
            }
        }

        #endregion
        
        #region Enhanced Wheelslip Control
        /// <summary>
        /// The order is detection, then the adhesion limit, then the state machine, then sanding.
        /// This lets the state machine see this frame's slip flag and ceiling.
        /// </summary>
        private void UpdateEnhancedWheelslipControl(float deltaTime, float currentSpeed)
        {
            // Detect game slipping state
            DetectGameSlipState();

            // Update adhesion estimation
            UpdateAdhesionEstimate(currentSpeed);

            // Update enhanced wheelslip state machine
            UpdateWheelslipStateMachine(deltaTime);

            // Update sanding state
            UpdateSandingState(deltaTime);
        }
        
        private void DetectGameSlipState()
        {
            bool currentlyGameSlipping = false;

            // Method 1: Use WheelStateToKey component if available (preferred)
            if (wheelStateMonitor != null)
            {
                currentlyGameSlipping = wheelStateMonitor.IsSlipping();
            }
            // Method 2: Direct wheel state access (fallback)
            else if (locomotive != null)
            {
                currentlyGameSlipping = locomotive.WheelState == CarWheelState.LocalSkid;
            }

            // Detect sustained slip state, not just initial slip
            // This ensures we catch ongoing wheelslip even after initial detection
            if (currentlyGameSlipping && !gameSlipDetected)
            {
                // New slip detected (or continuing after recovery)
                gameSlipDetected = true;
                slipStartTime = Time.time;
                // A slip edge while already in Controlled or Recovery also refreshes the start
                // time and preSlipTE. Controlled then holds TE under 15% of the new value.
                preSlipTE = currentTractiveEffort;

                // Start aggressive response if not already in progress
                if (wheelslipState == WheelslipControlState.Normal)
                {
                    wheelslipState = WheelslipControlState.InitialReduction;
                    if (showWheelslipDebug)
                        _logger.Warning("SD40EnhancedPrimeMover: Wheelslip detected - starting aggressive reduction from {PreSlipTE} lbs to ~{ReducedTE} lbs",
                            preSlipTE, Mathf.Min(maxSafeTE * 0.25f, preSlipTE * 0.15f));
                }
            }
            else if (!currentlyGameSlipping && gameSlipDetected)
            {
                gameSlipDetected = false;
                slipEndTime = Time.time;

                // Only set wasGameSlipping true if we were actually doing slip control
                wasGameSlipping = true;
                
                if (showWheelslipDebug)
                    _logger.Information("SD40EnhancedPrimeMover: Game slip ended - waiting {HysteresisDelay}s before recovery", hysteresisDelay);
            }
        }
            //Inputs from AET
        private void SetupKeyValueObservers()
        {
            // Observe throttle state changes - fires only when value actually changes!
            observers.Add(keyValueObject.Observe("CSGF", (KeyValue.Runtime.Value value) => {
                CSGF = value.BoolValue;
            }, initialUpdate: true));
            
            observers.Add(keyValueObject.Observe("CSER", (KeyValue.Runtime.Value value) => {
                CSER = value.BoolValue;
            }, initialUpdate: true));
            observers.Add(keyValueObject.Observe("CSCFP", (KeyValue.Runtime.Value value) => {
                CSCFP = value.BoolValue;
            }, initialUpdate: true));
            observers.Add(keyValueObject.Observe("isoswitchkv", (KeyValue.Runtime.Value value) => {
                isoswitchkv = value.BoolValue;
            }, initialUpdate: true));
            observers.Add(keyValueObject.Observe("sandwheelslipcontrol", (KeyValue.Runtime.Value value) => {
                sandwheelslipcontrol = value.BoolValue;
            }, initialUpdate: true));
        }
        
        #endregion
        
        #region Private Methods
        
        // Progressive wheelslip recovery for EMD locomotives
        private void UpdateAdhesionEstimate(float currentSpeed)
        {
            float baseAdhesion = 0.25f;
            float speedFactor = Mathf.Lerp(1.0f, 0.9f, currentSpeed / 60.0f);

            adhesionEstimate = baseAdhesion * speedFactor;
            maxSafeTE = 368000f * adhesionEstimate * adhesionSafetyFactor;
        }
        
        private void UpdateWheelslipStateMachine(float deltaTime)
        {
            switch (wheelslipState)
            {
                case WheelslipControlState.Normal:
                    // Don't interfere with normal transitions unless actually needed
                    break;

                case WheelslipControlState.InitialReduction:
                    // Very aggressive initial reduction for strict gauge EMD locomotives
                    float reductionTime = Time.time - slipStartTime;
                    float reductionProgress = Mathf.Clamp01(reductionTime / 1.5f);

                    // Gentler reduction that prevents lurching - from 25% TE to 15% TE for smoother response
                    float reducedTE = Mathf.Min(maxSafeTE * 0.25f, preSlipTE * 0.15f);

                    // Apply reduction
                    currentTractiveEffort = Mathf.Lerp(preSlipTE, reducedTE, reductionProgress);

                    // Start sanding immediately and persistently
                    if (!isSanding)
                    {
                        StartSanding();
                    }

                    if (reductionProgress >= 1.0f)
                    {
                        wheelslipState = WheelslipControlState.Controlled;
                    }
                    break;

                case WheelslipControlState.Controlled:
                    // Stay in controlled slip state until game confirms recovery
                    // No arbitrary time limits - prevent cascading issues on long trains

                    // Check if we should start recovery (both game and mod agree slip has ended)
                    float timeSinceSlipEnd = Time.time - slipEndTime;
                    
                    if (!gameSlipDetected && wasGameSlipping && timeSinceSlipEnd >= hysteresisDelay)
                    {
                        wheelslipState = WheelslipControlState.Recovery;
                        recoveryStartTime = Time.time;
                        wasGameSlipping = false;
                        
                        if (showWheelslipDebug)
                            _logger.Information("SD40EnhancedPrimeMover: Wheels confirmed tracking - starting wheelslip recovery from {TractiveEffort} lbs", currentTractiveEffort);
                    }
                    else
                    {
                        // Maintain very aggressive reduction while slipping continues
                        float maintainedReduction = Mathf.Min(maxSafeTE * 0.25f, preSlipTE * 0.15f);
                        // The ceiling only lowers TE, never raises it. A TE already below it is
                        // left where it is.
                        currentTractiveEffort = Mathf.Min(currentTractiveEffort, maintainedReduction);
                    }
                    break;

                case WheelslipControlState.Recovery:
                    // Progressive recovery designed for strict gauge EMD wheel dynamics
                    float recoveryTime = Time.time - recoveryStartTime;
                    float recoveryProgress = Mathf.Clamp01(recoveryTime / slipRecoveryTime);

                    // PROGRESSIVE: Start from low TE and gradually build back up
                    float recoveryStartTE = Mathf.Min(maxSafeTE * 0.25f, preSlipTE * 0.15f);
                    
                    // 3-stage recovery curve for better wheel grip restoration
                    float recoveryTargetTE;
                    // Recovery ends at 85% of target. On returning to Normal, the notch logic next
                    // frame sets TE to the full target directly.
                    if (recoveryProgress < 0.5f)
                    {
                        // Stage 1: Very gradual initial recovery (0% to 50%) - keep TE at 50% of target
                        recoveryTargetTE = targetTractiveEffort * 0.5f;
                    }
                    else
                    {
                        // Stage 2: Accelerated recovery (50% to 85%) - ramp from 50% to 85% of target
                        float stage2Progress = (recoveryProgress - 0.5f) * 2f; // Scale to 0-1
                        recoveryTargetTE = Mathf.Lerp(targetTractiveEffort * 0.5f, targetTractiveEffort * 0.85f, stage2Progress);
                    }
                    
                    // Normal stage 3 (85% to 100%) is handled by the normal game throttle system
                    
                    // Apply recovery with progressive smooth step
                    currentTractiveEffort = Mathf.Lerp(recoveryStartTE, recoveryTargetTE, SmoothStep(recoveryProgress));

                    // Check for immediate re-slip during recovery
                    if (gameSlipDetected)
                    {
                        // Immediate re-assessment if wheels start slipping during recovery
                        wheelslipState = WheelslipControlState.InitialReduction;
                        slipStartTime = Time.time;
                        preSlipTE = currentTractiveEffort;
                    }
                    else if (recoveryProgress >= 1.0f)
                    {
                        wheelslipState = WheelslipControlState.Normal;
                        if (showWheelslipDebug)
                            _logger.Information("SD40EnhancedPrimeMover: Wheelslip recovery complete - returning to normal operation");
                    }
                    break;
            }
        }
        
        private void StartSanding()
        {
            isSanding = true;
            sandingStartTime = Time.time;
            
            // Counts as another input to AET so it can progress along. 
            locomotive.KeyValueObject["sandwheelslipcontrol"] = Value.Bool(true);

            if (showWheelslipDebug)
                _logger.Information("SD40EnhancedPrimeMover: Sanding activated");
        }
        
        private void UpdateSandingState(float deltaTime)
        {
            if (isSanding)
            {
                float sandingTime = Time.time - sandingStartTime;
                
                // Stop sanding after duration OR when recovery begins after reduction phase
                if (sandingTime >= sandingDuration && wheelslipState != WheelslipControlState.InitialReduction)
                {
                    isSanding = false;
                    locomotive.KeyValueObject["sandwheelslipcontrol"] = Value.Bool(false);

                    if (showWheelslipDebug)
                        _logger.Information("SD40EnhancedPrimeMover: Sanding deactivated");
                }
            }
        }
        
        private void CalculateTargetValues(int notch, float speed)
        {
            // Idle notch or a stopped engine zeroes every target and the HP figures, so later
            // transitions ramp toward zero.
            if (notch == 0 || !originalPrimeMover.running)
            {
                targetTractiveEffort = 0f;
                targetAmps = 0f;
                tableLimitedTE = 0f;
                horsepowerLimitedTE = 0f;
                currentHorsepower = 0f;
            }
            else
            {
                // Get TE from chart
                tableLimitedTE = CalculateTractiveEffortFromChart(notch, speed);

                // Calculate available horsepower for this notch
                float availableHP = GetAvailableHorsepower(notch);

                // Apply horsepower limitation for all speeds above minimum
                if (enforceHorsepowerLimit && speed > minimumSpeedForHPLimit)
                {
                    // At any speed: HP = (TE_lbs × MPH) / 375
                    // Therefore: TE = HP × 375 / MPH
                    horsepowerLimitedTE = (availableHP * 375f) / speed;
                }
                else
                {
                    horsepowerLimitedTE = tableLimitedTE;
                }

                // Use the more restrictive of table or horsepower limits
                targetTractiveEffort = Mathf.Min(tableLimitedTE, horsepowerLimitedTE);

                // Calculate amps from TE (NOT from RPM)
                targetAmps = CalculateAmpsFromChart(notch, speed);

                // Track current horsepower usage (avoid division by zero at very low speeds)
                if (speed > 0.1f)
                {
                    currentHorsepower = (targetTractiveEffort * speed) / 375f;
                }
                else
                {
                    currentHorsepower = 0f;
                }

                // Debug logging for HP limitation
                if (showHorsepowerDebug && Time.time - lastDebugTime > debugUpdateInterval)
                {
                    bool hpLimited = horsepowerLimitedTE < tableLimitedTE;
                    _logger.Verbose("SD40EnhancedPrimeMover: HP Debug - Notch: {Notch}, Speed: {Speed} mph, Table TE: {TableTE} lbs, HP-Limited TE: {HPLimitedTE} lbs, Final TE: {FinalTE} lbs, Available HP: {AvailableHP}, Actual HP: {ActualHP}, HP Limited: {HPLimited}",
                        notch, speed,
                        tableLimitedTE, horsepowerLimitedTE, targetTractiveEffort,
                        availableHP, currentHorsepower, hpLimited ? "YES" : "NO");
                }
            }
        }
        
        // Get available horsepower for each throttle notch
        private float GetAvailableHorsepower(int notch)
        {
            // EMD GP38-2 horsepower by notch (adjust physics_chart.csv to match these)
            // Notch: 0=Idle   1=N1    2=N2     3=N3     4=N4     5=N5     6=N6     7=N7     8=N8
            float[] horsepowerByNotch = { 0f, 135f, 375f, 675f, 1020f, 1440f, 1920f, 2460f, 3000f };

            if (notch < 0 || notch >= horsepowerByNotch.Length)
                return 0f;

            return horsepowerByNotch[notch];
        }
        
        // DYNAMIC BRAKING: Called by dynamic brake AET module
        public void SetDynamicBraking(bool active)
        {
            if (dynBrakeActive == active)
                return; // No change needed

            dynBrakeActive = active;

            if (active)
            {
                Log.Information("[SD40-2] Dynamic braking activated on " + gameObject.name);
                // Values will be set by the AET module
            }
            else
            {
                Log.Information("[SD40-2] Dynamic braking deactivated on " + gameObject.name + " - returning to normal operation");

                // Clear dynamic brake specific flags
                inNotchTransition = false;
                inSpeedTransition = false;
                speedTransitionPhase = SpeedTransitionPhase.None;

                // Reset outputs to 0 - normal processing will resume in next Update() cycle
                currentTractiveEffort = 0f;
                currentAmps = 0f;
            }
        }

        // Public API for dynamic brake - check if dynamic braking is active
        public bool IsDynamicBrakingActive()
        {
            return dynBrakeActive;
        }
        
        // Public API for dynamic braking module
        public void SetTractiveEffort(float tractiveEffort)
        {
            currentTractiveEffort = tractiveEffort;
        }
        
        public void SetAmps(float amps)
        {
            currentAmps = amps;
        }
        
        public float GetCurrentTractiveEffort()
        {
            return currentTractiveEffort;
        }
        
        public float GetCurrentAmps()
        {
            return currentAmps;
        }

        public bool IsWheelslipping()
        {
            return gameSlipDetected;
        }
        
        public float GetCurrentHorsepower()
        {
            return currentHorsepower;
        }

        public float GetAvailableHorsepowerForNotch()
        {
            return GetAvailableHorsepower(originalPrimeMover.notch);
        }

        /// <summary>
        /// True only when the HP limit is enforced, actually below the table, and the table gives
        /// positive TE.
        /// </summary>
        public bool IsHorsepowerLimited()
        {
            return enforceHorsepowerLimit && horsepowerLimitedTE < tableLimitedTE && tableLimitedTE > 0f;
        }
        
        // Get wheel velocity for current load calculation
        private float GetWheelVelocity()
        {
            try
            {
                return (float)wheelVelocityField.GetValue(locomotive);
            }
            catch (Exception ex)
            {
                _logger.Error("SD40EnhancedPrimeMover: Error accessing wheel velocity: {ErrorMessage}", ex.Message);
                return 0f;
            }
        }
        
        // Update engine RPM based on notch setting with ramping
        private void UpdateEngineRPM(float deltaTime)
        {
            // Ramps RPM at 585 / 25 = 23.4 RPM per second. Idle 315 to notch-8 900 is 585 RPM and
            // takes 25 s.
            float targetRPM = GetTargetRPM(originalPrimeMover.notch);
            float rpmRampRate = 585f; // RPM per second
            float maxRPMChange = rpmRampRate / 25f * deltaTime;
            
            // Update actual RPM
            engineRPM = Mathf.MoveTowards(engineRPM, targetRPM, maxRPMChange);
        }
        
        // Check for speed transitions without cascading
        private void CheckSpeedTransitions(float currentSpeed)
        {
            // Only check for speed transitions (no wheelslip interference)
            if (inSpeedTransition || inNotchTransition || wheelslipState != WheelslipControlState.Normal)
                return;

            // Prevent cascading transitions with state tracking
            // Detect upward hysteresis crossing through 23 mph boundary (once only)
            if (!hasTransitionedUp && lastSpeed < TRANSITION_UP_SPEED && currentSpeed >= TRANSITION_UP_SPEED)
            {
                StartSpeedTransition(true); // true = transitioning up
                hasTransitionedUp = true;
                hasTransitionedDown = false; // Reset down flag
            }
            // Detect downward hysteresis crossing through 20 mph boundary (once only)
            else if (!hasTransitionedDown && lastSpeed > TRANSITION_DOWN_SPEED && currentSpeed <= TRANSITION_DOWN_SPEED)
            {
                StartSpeedTransition(false); // false = transitioning down
                hasTransitionedDown = true;
                hasTransitionedUp = false; // Reset up flag
            }
            // Reset flags when clearly outside operational range
            else if (currentSpeed > 24f)
            {
                hasTransitionedDown = false; // Allow future down transitions
            }
            else if (currentSpeed < 19f)
            {
                hasTransitionedUp = false; // Allow future up transitions
            }
        }
        
        // Start speed-based transition
        private void StartSpeedTransition(bool transitioningUp)
        {
            inSpeedTransition = true;
            speedTransitionStartTime = Time.time;
            speedTransitionPhase = SpeedTransitionPhase.Dropping;
        }
        
        // Update transitions with speed-based timing and wheelslip conflict prevention
        private void UpdateSmoothTransitions(float deltaTime)
        {
            // Check for speed transitions first (highest priority)
            if (inSpeedTransition)
            {
                UpdateSpeedTransition();
            }
            else
            {
                UpdateNotchTransitions(deltaTime);
            }
        }
        
        // Update speed-based transition with wheelslip conflict awareness
        private void UpdateSpeedTransition()
        {
            float transitionTime = Time.time - speedTransitionStartTime;

            switch (speedTransitionPhase)
            {
                case SpeedTransitionPhase.Dropping:
                    // Smooth 0.5 second drop - prevents jarring transitions
                    float dropProgress = Mathf.Clamp01(transitionTime / 0.5f);
                    currentAmps = Mathf.Lerp(currentAmps, 0f, dropProgress);
                    // While slip control is active, TE is left to the wheelslip machine and only
                    // amps follow the transition.
                    if (wheelslipState == WheelslipControlState.Normal)
                    {
                        currentTractiveEffort = Mathf.Lerp(currentTractiveEffort, 0f, dropProgress);
                    }

                    if (dropProgress >= 1.0f)
                    {
                        speedTransitionPhase = SpeedTransitionPhase.Waiting;
                        // The timer restarts at each phase change, so each phase's duration is
                        // measured from its own start.
                        speedTransitionStartTime = Time.time;
                    }
                    break;

                case SpeedTransitionPhase.Waiting:
                    // Wait 1 second at zero
                    currentAmps = 0f;
                    if (wheelslipState == WheelslipControlState.Normal)
                    {
                        currentTractiveEffort = 0f;
                    }

                    if (transitionTime >= 1.0f)
                    {
                        speedTransitionPhase = SpeedTransitionPhase.Rebuilding;
                        speedTransitionStartTime = Time.time;
                    }
                    break;

                case SpeedTransitionPhase.Rebuilding:
                    // Rebuild over 3 seconds
                    float rebuildProgress = Mathf.Clamp01(transitionTime / 3.0f);
                    float smoothProgress = SmoothStep(rebuildProgress);

                    // Always allow amps to rebuild for proper HP calculation
                    currentAmps = Mathf.Lerp(0f, targetAmps, smoothProgress);

                    // Only rebuild TE if not in wheelslip control (CRITICAL WHEELSLIP PROTECTION)
                    if (wheelslipState == WheelslipControlState.Normal)
                    {
                        currentTractiveEffort = Mathf.Lerp(0f, targetTractiveEffort, smoothProgress);
                    }

                    if (rebuildProgress >= 1.0f)
                    {
                        inSpeedTransition = false;
                        speedTransitionPhase = SpeedTransitionPhase.None;

                        // Always complete amps to target
                        currentAmps = targetAmps;

                        // Only complete TE if not in wheelslip control
                        if (wheelslipState == WheelslipControlState.Normal)
                        {
                            currentTractiveEffort = targetTractiveEffort;
                        }
                    }
                    break;
            }
        }
        
        private void UpdateNotchTransitions(float deltaTime)
        {
            // Check for new notch transition
            if (notchChanged)
            {
                // lastNotch is the notch before the change. It is updated only here, once the
                // change is consumed.
                int currentNotch = lastNotch;
                int newNotch = originalPrimeMover.notch;

                // Calculate transition duration
                int notchDistance = Mathf.Abs(newNotch - currentNotch);
                // Notching up takes 7 s per notch and notching down 0.5 s per notch. For example,
                // 2 -> 5 takes 21 s and 5 -> 2 takes 1.5 s. A new change restarts the ramp from
                // the current values.
                float timePerNotch = newNotch > currentNotch ? 7.0f : 0.5f;
                notchTransitionDuration = notchDistance * timePerNotch;

                // Start notch transition
                inNotchTransition = true;
                notchTransitionStartTime = Time.time;
                notchStartTractiveEffort = currentTractiveEffort;
                notchStartAmps = currentAmps;

                lastNotch = newNotch;
                notchChanged = false;
            }

            // Update notch transition if active
            if (inNotchTransition)
            {
                float transitionTime = Time.time - notchTransitionStartTime;
                float progress = Mathf.Clamp01(transitionTime / notchTransitionDuration);
                float smoothProgress = SmoothStep(progress);

                // Always update amps to target - never affected by wheelslip
                // Only update TE if not in wheelslip control
                if (wheelslipState == WheelslipControlState.Normal)
                {
                    // Start values are captured at the change. Targets are read live, so the ramp
                    // follows speed-driven target changes.
                    currentTractiveEffort = Mathf.Lerp(notchStartTractiveEffort, targetTractiveEffort, smoothProgress);
                }
                // ALWAYS update amps for proper HP calculation
                currentAmps = Mathf.Lerp(notchStartAmps, targetAmps, smoothProgress);

                if (progress >= 1.0f)
                {
                    inNotchTransition = false;
                    // Set final values appropriately
                    if (wheelslipState == WheelslipControlState.Normal)
                    {
                        currentTractiveEffort = targetTractiveEffort;
                    }
                    currentAmps = targetAmps;
                }
            }
            else if (!notchChanged && wheelslipState == WheelslipControlState.Normal)
            {
                currentTractiveEffort = targetTractiveEffort;
                currentAmps = targetAmps;
            }
        }
        
        /// <summary>
        /// Cubic ease with zero slope at both ends. For t in 0..1 it stays in 0..1, and 0.5 maps to
        /// 0.5.
        /// </summary>
        private float SmoothStep(float t)
        {
            return t * t * (3f - 2f * t);
        }
        
        private float GetTargetRPM(int notch)
        {
            // Target RPM values for GP38-2 EMD 16-567 engine
            int[] targetRPMs = { 315, 362, 425, 487, 550, 613, 675, 738, 900 };
            return targetRPMs[notch];
        }
        
        private float CalculateTractiveEffortFromChart(int notch, float speed)
        {
            // TE Table - EXACT GP38-2 VALUES
            // Notch: 0=Idle,        1=N1,      2=N2,      3=N3,      4=N4,      5=N5,      6=N6,      7=N7,      8=N8
            float[,] teTable = {
                { 0f, 0f, 0f, 0f, 0f, 0f, 0f },                             // Idle
                { 40000f, 25000f, 18000f, 15000f, 13000f, 12500f, 12000f }, // N1
                { 55000f, 38000f, 28000f, 23000f, 20000f, 18000f, 16000f }, // N2
                { 70000f, 50000f, 38000f, 31000f, 26000f, 23000f, 20000f }, // N3
                { 85000f, 62000f, 47000f, 38000f, 32000f, 27000f, 24000f }, // N4
                { 100000f, 73000f, 55000f, 44000f, 37000f, 32000f, 28000f }, // N5
                { 115000f, 84000f, 63000f, 50000f, 42000f, 36000f, 31000f }, // N6
                { 125000f, 91000f, 68000f, 54000f, 45000f, 39000f, 34000f }, // N7
                { 135000f, 95000f, 70000f, 55000f, 46000f, 40000f, 35000f } // N8
            };
            
            // EXACT GP38-2 SPEED POINTS
            float[] speedPoints = { 0f, 10f, TRANSITION_DOWN_SPEED, 30f, 40f, 50f, 60f };
            
            float[] teValues = new float[7];
            for (int i = 0; i < 7; i++)
                teValues[i] = teTable[notch, i];
            
            return InterpolateSmooth(speed, speedPoints, teValues);
        }
        
        private float CalculateAmpsFromChart(int notch, float speed)
        {
            // Same zeroing rule as CalculateTargetValues, so amps never come from the table at
            // idle.
            if (notch == 0 || !originalPrimeMover.running) return 0f;

            // Amps TABLE - EXACT GP38-2 VALUES
            // Notch: 0=Idle, 1=N1, 2=N2, 3=N3, 4=N4, 5=N5, 6=N6, 7=N7, 8=N8
            // Speed (mph): 0, 10, 15, 20, 25, 30, 35, 40, 50, 60
            float[,] ampsTable = {
                // Speed:    0    10   15   20    25   30   35   40   50   60   (mph)
                { 0f,    0f,    0f,   0f,   0f,   0f,  0f,   0f,   0f,   0f },  // Idle
                { 186f,  130f, 105f,  88f,  75f,  65f, 60f,  54f,  46f,  39f },  // N1
                { 373f,  262f, 213f, 175f, 150f, 140f, 120f, 110f,  91f,  78f },  // N2
                { 561f,  393f, 320f, 262f, 225f, 205f, 180f, 165f, 137f, 118f },  // N3
                { 748f,  525f, 420f, 350f, 300f, 275f, 240f, 220f, 182f, 156f },  // N4
                { 936f,  660f, 532f, 440f, 375f, 343f, 300f, 270f, 230f, 195f },  // N5
                { 1123f, 790f, 635f, 525f, 450f, 413f, 360f, 327f, 273f, 235f },  // N6
                { 1300f, 920f, 744f, 610f, 510f, 478f, 420f, 381f, 319f, 275f },  // N7
                { 1500f, 1050f, 850f, 700f, 600f, 550f, 480f, 435f, 365f, 312f }  // N8
            };

            // Ten points against ten columns. TRANSITION_DOWN_SPEED fills the 20 mph slot.
            float[] speedPoints = { 0f, 10f, 15f, TRANSITION_DOWN_SPEED, 25f, 30f, 35f, 40f, 50f, 60f };

            float[] ampsValues = new float[10];
            for (int i = 0; i < 10; i++)
                ampsValues[i] = ampsTable[notch, i];

            return InterpolateSmooth(speed, speedPoints, ampsValues);
        }

        // Enhanced wheelslip current reporting for SSB relay wheelslip decisions
        private float GetWheelslipAdjustedAmps()
        {
            if (wheelslipState == WheelslipControlState.Normal)
            {
                return currentAmps;
            }

            // During wheelslip, report reduced current to prevent relay trips
            // Scale amps proportionally with tractive effort reduction
            if (targetTractiveEffort > 0f)
            {
                float teRatio = currentTractiveEffort / targetTractiveEffort;
                float wheelslipAmps = currentAmps * teRatio;

                if (showWheelslipDebug)
                {
                    _logger.Verbose("SD40EnhancedPrimeMover: Wheelslip amp adjustment - TE Ratio: {Ratio}, Base Amps: {BaseAmps}, Adjusted Amps: {AdjustedAmps}",
                        teRatio, currentAmps, wheelslipAmps);
                }

                return wheelslipAmps;
            }

            return currentAmps;
        }
        
        // Handles speeds beyond the last table point as well
        private float InterpolateSmooth(float speed, float[] speedPoints, float[] values)
        {
            // Handle edge cases
            if (speed <= speedPoints[0])
                return values[0];

            if (speed >= speedPoints[speedPoints.Length - 1])
            {
                float lastValue = values[values.Length - 1];

                // Scaling for smooth 60+ mph curves
                float lastSpeedPoint = speedPoints[speedPoints.Length - 1]; // 60 mph
                // Above 60 mph the 60 mph value is scaled by 60 / speed, floored at 0.3. For
                // example, 80 mph gives 0.75x, and 200 mph or more gives 0.3x.
                float scalingFactor = Mathf.Max(0.3f, lastSpeedPoint / speed); // Prevent excessive scaling

                return lastValue * scalingFactor; // Scale down AND smooth at high speeds
            }

            // Find the two points to interpolate between
            for (int i = 0; i < speedPoints.Length - 1; i++)
            {
                // The range is inclusive on both ends, so a speed exactly on a point uses the
                // segment ending there, which gives the same value.
                if (speed >= speedPoints[i] && speed <= speedPoints[i + 1])
                {
                    // Calculate interpolation factor
                    float t = (speed - speedPoints[i]) / (speedPoints[i + 1] - speedPoints[i]);

                    // Use direct Lerp to preserve table values
                    float linearResult = Mathf.Lerp(values[i], values[i + 1], t);

                    return linearResult;
                }
            }

            return values[values.Length - 1];
        }
        
        private void ApplyOutputs()
        {
            // Output needs all three switch flags and a running engine with fuel. Otherwise the
            // shutoff branch zeroes everything.
            bool isThrottleEnabled = (!isoswitchkv && CSER && CSGF);
            bool engineRunning = originalPrimeMover.running && originalPrimeMover.HasFuel;
            
            if (isThrottleEnabled && engineRunning)
            {
                // Apply amps with enhanced wheelslip feedback (prevents SSB relay trips)
                originalPrimeMover.amps = GetWheelslipAdjustedAmps();

                // Apply RPM
                originalPrimeMover.rpms = engineRPM;

                // Apply tractive effort using override system or fallback
                if (tractiveEffortOverride != null)
                {
                    // When the override exists, TE is written through it and the override is
                    // switched on if off. PrimeMover.tractiveEffort is written only as the
                    // fallback. The override's patch scales by notch / 8, which the table TE
                    // already holds, so it is divided out here.
                    tractiveEffortOverride.SetTractiveEffort(currentTractiveEffort * 8f / Mathf.Max(1, originalPrimeMover.notch));
                    if (!tractiveEffortOverride.enableOverride)
                    {
                        tractiveEffortOverride.SetOverrideEnabled(true);
                    }
                    // In the Override script we intercept the getter and pass our modified valu instead.
                    //So we check the getter of values in the other places we modify and ignore them.
                }
                else
                {
                    // Fallback to direct assignment if override is not available
                    originalPrimeMover.tractiveEffort = currentTractiveEffort;
                }
            }
            else
            {
                // Complete shutoff
                originalPrimeMover.amps = 0f;
                // Fixed at the notch-0 value, while engineRPM keeps ramping internally. Output
                // then jumps back to engineRPM when throttle is re-enabled.
                originalPrimeMover.rpms = 315f; // Idle RPM
                if (tractiveEffortOverride != null)
                {
                    tractiveEffortOverride.SetTractiveEffort(0f);
                }
                else
                {
                    originalPrimeMover.tractiveEffort = 0f;
                }
                
                // Reset tracking values
                currentTractiveEffort = 0f;
                currentAmps = 0f;
                targetTractiveEffort = 0f;
                targetAmps = 0f;
            }
        }
        
        // DYNAMIC BRAKING: Apply dynamic brake outputs
        private void ApplyDynamicBrakeOutputs()
        {
            // Always update RPM (engine continues running even with throttle at 0)
            originalPrimeMover.rpms = engineRPM;

            // Apply dynamic brake tractive effort and amps from AET module
            if (tractiveEffortOverride != null)
            {
                tractiveEffortOverride.SetTractiveEffort(currentTractiveEffort);
                if (!tractiveEffortOverride.enableOverride)
                {
                    tractiveEffortOverride.SetOverrideEnabled(true);
                }
                // In the Override script we intercept the getter and pass our modified valu instead.
                //So we check the getter of values in the other places we modify and ignore them.
            }
            else
            {
                originalPrimeMover.tractiveEffort = currentTractiveEffort;
            }

            originalPrimeMover.amps = currentAmps;
        }
        
        /// <summary>
        /// Overwrites PrimeMover's private notch tables by reflection. A missing field is skipped,
        /// and any other failure is logged without stopping initialisation.
        /// </summary>
        private void ApplyEMDSpecifications()
        {
            try
            {
                // Apply EMD 645E3 RPM values
                FieldInfo rpmField = typeof(PrimeMover).GetField("_notchToRpm",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (rpmField != null)
                {
                    // Same values as GetTargetRPM, so the base component and this one agree on RPM
                    // per notch.
                    int[] emdRPMs = { 315, 362, 425, 487, 550, 613, 675, 738, 900 };
                    rpmField.SetValue(originalPrimeMover, emdRPMs);
                    Log.Information("[SD40-2] Applied EMD 645E3 RPM specifications");
                }

                // Apply EMD power percent values
                FieldInfo powerField = typeof(PrimeMover).GetField("_notchToPowerPercent",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (powerField != null)
                {
                    // These fractions times 3000 give the horsepowerByNotch values. For example,
                    // notch 4: 0.34 * 3000 = 1020 HP.
                    float[] emdPowerPercent = { 0f, 0.045f, 0.125f, 0.225f, 0.34f, 0.48f, 0.64f, 0.82f, 1f };
                    powerField.SetValue(originalPrimeMover, emdPowerPercent);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("SD40EnhancedPrimeMover: Error applying EMD specifications: {ErrorMessage}", ex.Message);
            }
        }
        
        private void LogDebugInfo(float currentSpeed)
        {
            string transitionInfo = "";
            if (inSpeedTransition)
            {
                transitionInfo = $" | Speed Transition: {speedTransitionPhase}";
            }
            else if (inNotchTransition)
            {
                transitionInfo = " | Notch Transition: Active";
            }
            
            string dynBrakeInfo = dynBrakeActive ? " | Dynamic Brake: ACTIVE" : "";
            
            string wheelslipInfo = "";
            if (enableWheelslipControl)
            {
                if (wheelslipState != WheelslipControlState.Normal)
                    wheelslipInfo = $" | Wheelslip: {wheelslipState}";
                if (isSanding)
                    wheelslipInfo += " | SANDING";
            }
            
            string overrideInfo = "";
            if (tractiveEffortOverride != null)
            {
                overrideInfo = $" | Override: {(tractiveEffortOverride.enableOverride ? "Active" : "Disabled")}";
            }

            string horsepowerInfo = "";
            if (enforceHorsepowerLimit)
            {
                bool hpLimited = IsHorsepowerLimited();
                // Shown as HP in use over the HP available at the current notch.
                horsepowerInfo = $" | HP: {currentHorsepower:F0}/{GetAvailableHorsepowerForNotch():F0} ({(hpLimited ? "LIMITED" : "OK")})";
            }

            _logger.Verbose("SD40EnhancedPrimeMover: {GameObjectName} - Engine: {EngineState}, Notch: {Notch}, RPM: {RPM}, Speed: {Speed} mph, TE: {TractiveEffort} lbs, Amps: {Amps}{DynBrakeInfo}{WheelslipInfo}{TransitionInfo}{OverrideInfo}{HorsepowerInfo}",
                gameObject.name,
                originalPrimeMover.running ? "Running" : "Stopped",
                originalPrimeMover.notch,
                engineRPM,
                currentSpeed,
                currentTractiveEffort,
                currentAmps,
                dynBrakeInfo,
                wheelslipInfo,
                transitionInfo,
                overrideInfo,
                horsepowerInfo);
        }
        
        #endregion
        
        #region Public API
        
        public float GetTractiveEffort()
        {
            return currentTractiveEffort;
        }
        
        public float GetEstimatedAmps()
        {
            return currentAmps;
        }
        
        public float GetEngineRPM()
        {
            return engineRPM;
        }
        
        public bool IsEnhancementActive()
        {
            return enableEnhancement && originalPrimeMover != null;
        }
        
        public bool IsInSpeedTransition()
        {
            return inSpeedTransition;
        }
        
        public bool IsInNotchTransition()
        {
            return inNotchTransition;
        }
        
        public SpeedTransitionPhase GetSpeedTransitionPhase()
        {
            return speedTransitionPhase;
        }
        
        public bool HasTractiveEffortOverride()
        {
            return tractiveEffortOverride != null;
        }
        
        /// <summary>
        /// Same content as the debug log line, but speed comes from trainCar.VelocityMphAbs instead
        /// of the reflected wheel velocity.
        /// </summary>
        public string GetDiagnosticString()
        {
            if (!IsEnhancementActive())
                return "Enhancement not active";
            
            string transitionInfo = "";
            if (inSpeedTransition)
            {
                transitionInfo = $" | Speed Transition: {speedTransitionPhase}";
            }
            else if (inNotchTransition)
            {
                transitionInfo = " | Notch Transition";
            }
            
            string dynBrakeInfo = dynBrakeActive ? " | Dynamic Brake: ACTIVE" : "";
            
            string wheelslipInfo = "";
            if (wheelslipState != WheelslipControlState.Normal)
                wheelslipInfo = $" | Wheelslip: {wheelslipState}";
            if (isSanding)
                wheelslipInfo += " | SANDING";
            
            string overrideInfo = "";
            if (tractiveEffortOverride != null)
            {
                overrideInfo = $" | Override: {(tractiveEffortOverride.enableOverride ? "Active" : "Disabled")}";
            }

            string horsepowerInfo = "";
            if (enforceHorsepowerLimit)
            {
                bool hpLimited = IsHorsepowerLimited();
                horsepowerInfo = $" | HP: {currentHorsepower:F0}/{GetAvailableHorsepowerForNotch():F0} ({(hpLimited ? "LIMITED" : "OK")})";
            }

            return $"Engine: {(originalPrimeMover.running ? "Running" : "Stopped")} | Notch: {originalPrimeMover.notch} | " +
                   $"RPM: {engineRPM:F0} | TE: {currentTractiveEffort:F0} lbs | Amps: {currentAmps:F0} | " +
                   $"Speed: {trainCar.VelocityMphAbs:F1} mph" + dynBrakeInfo + wheelslipInfo + transitionInfo + overrideInfo + horsepowerInfo;
        }
        
        #endregion
        
        #region Cleanup
        
        private void OnDestroy()
        {
            foreach (var observer in observers) observer?.Dispose();
            observers.Clear();
            _logger.Information("Simplified PrimeMover component destroyed");
        }
        
        #endregion
    }
}
