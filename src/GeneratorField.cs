using Model;
using Model.Definition;
using Model.Physics;
using System.Collections.Generic;
using UnityEngine;
using KeyValue.Runtime;
using Serilog;

using System;
using System.Reflection;
using System.Collections;

    /// <summary>
    /// Manages generator field switches for locomotive consists with MU (Multiple Unit) support
    /// Handles synchronization between locomotives coupled together via MU cables
    /// Includes startup synchronization to ensure proper state across all MU-connected locomotives
    /// </summary>
    public class GeneratorField : MonoBehaviour
    {
        private PrimeMover primeMover;
        private KeyValueObject keyValueObject;
        private BaseLocomotive locomotive;
        private LocomotiveAirSystem locomotiveAirSystem;
        
        // MU synchronization tracking - uses KeyValue system for multiplayer persistence
        private Dictionary<BaseLocomotive, IDisposable> muObservers = new Dictionary<BaseLocomotive, IDisposable>();
        private bool isInitialized = false;
        
        /// <summary>
        /// These key names are stored per car and read from other locomotives, so renaming them
        /// breaks saved state and consist sync.
        /// </summary>
        private const string GeneratorFieldKey = "CSGF";
        private const string GeneratorFieldSwitchKey = "CSGFSwitch";
        
        // Startup synchronization with retry logic
        private Coroutine initializationCoroutine;
        private IDisposable switchObserver;
        private IDisposable fieldObserver;

        private static readonly Serilog.ILogger _logger = Log.ForContext<GeneratorField>();

        /// <summary>
        /// Reads every component before writing any keys; if one is missing it logs and returns, so
        /// no observers or coroutine are started.
        /// </summary>
        private void Start()
        {
            primeMover = GetComponentInParent<PrimeMover>();
            keyValueObject = GetComponentInParent<KeyValueObject>();
            locomotive = GetComponentInParent<BaseLocomotive>();
            locomotiveAirSystem = GetComponentInParent<LocomotiveAirSystem>();

            if (primeMover == null || keyValueObject == null || locomotive == null || locomotiveAirSystem == null)
            {
                _logger.Error("{Locomotive} GeneratorField requires PrimeMover, KeyValueObject, BaseLocomotive, and LocomotiveAirSystem components in parent", 
                    locomotive?.name ?? "Unknown");
                return;
            }

            // Keys are filled in before the observers are added, so seeding them does not fire the
            // change handlers.
            InitializeKeys();
            switchObserver = keyValueObject.Observe(GeneratorFieldSwitchKey, OnGeneratorFieldSwitchChanged);
            fieldObserver = keyValueObject.Observe(GeneratorFieldKey, OnGeneratorFieldChanged);
            
            // Start initialization coroutine with retry logic
            initializationCoroutine = StartCoroutine(InitializationLoop());
        }

        /// <summary>
        /// Disposes the observers on this and other locomotives, or they would keep calling into
        /// this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            switchObserver?.Dispose();
            fieldObserver?.Dispose();
            if (initializationCoroutine != null)
            {
                StopCoroutine(initializationCoroutine);
            }
            
            CleanupMuObservers();
        }

        /// <summary>
        /// A new car gets switch on and field matching the switch; a saved car only restores the
        /// prime mover from its stored field.
        /// </summary>
        private void InitializeKeys()
        {
            if (!keyValueObject.Dictionary.ContainsKey(GeneratorFieldSwitchKey))
            {
                SetGeneratorFieldSwitch(true);
            }

            // Initialize generator field state
            if (!keyValueObject.Dictionary.ContainsKey(GeneratorFieldKey))
            {
                SetGeneratorField(keyValueObject[GeneratorFieldSwitchKey].BoolValue);
            }
            else
            {
                // Restore saved state
                primeMover.running = keyValueObject[GeneratorFieldKey].BoolValue;
            }
        }
        
        /// <summary>
        /// Initialization loop with retry logic for robust MU synchronization
        /// </summary>
        private IEnumerator InitializationLoop()
        {
            // Wait a moment for all locomotives to fully initialize
            yield return new WaitForSeconds(0.5f);
            
            int maxAttempts = 10;
            int attempt = 0;
            
            while (attempt < maxAttempts && !isInitialized)
            {
                attempt++;
                _logger.Debug("{Locomotive} Initialization attempt {Attempt}", locomotive.name, attempt);
                
                yield return new WaitForSeconds(0.5f);
                
                if (TryInitializeSystem())
                {
                    isInitialized = true;
                    _logger.Information("{Locomotive} GeneratorField system initialized successfully on attempt {Attempt}", 
                        locomotive.name, attempt);
                    break;
                }
            }
            
            if (!isInitialized)
            {
                _logger.Warning("{Locomotive} GeneratorField failed to initialize after {MaxAttempts} attempts", 
                    locomotive.name, maxAttempts);
            }
        }
        
        /// <summary>
        /// Attempts to initialize the MU synchronization system
        /// Returns true if successful, false if needs retry
        /// </summary>
        private bool TryInitializeSystem()
        {
            try
            {
                // Find controlling locomotive
                var controllingLocomotive = FindControllingLocomotive();
                
                // Get all locomotives in consist
                var locomotivesInConsist = GetAllLocomotivesInConsist();
                
                // An empty list also comes back when the consist lookup throws.
                if (locomotivesInConsist.Count == 0)
                {
                    _logger.Debug("{Locomotive} No locomotives found in consist yet", locomotive.name);
                    return false;
                }
                
                // Check if all locomotives have their keys initialized
                bool allHaveKeys = CheckAllLocomotivesHaveKeys(locomotivesInConsist);
                if (!allHaveKeys)
                {
                    _logger.Debug("{Locomotive} Not all locomotives have keys initialized yet", locomotive.name);
                    return false;
                }
                
                // Set up MU observers using KeyValue system (for multiplayer sync)
                SetupMuObservers(locomotivesInConsist);
                
                // Perform startup synchronization
                if (controllingLocomotive != null && controllingLocomotive != locomotive)
                {
                    // This is not the controlling locomotive, sync with the controlling one
                    SyncWithControllingLocomotive(controllingLocomotive);
                }
                else
                {
                    // This is the controlling locomotive, ensure consist is synced
                    SyncConsistOnStartup(locomotivesInConsist);
                }
                
                return true;
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "{Locomotive} Error during initialization", locomotive.name);
                return false;
            }
        }
        
        /// <summary>
        /// Checks if all locomotives in the consist have their GeneratorField keys initialized
        /// </summary>
        private bool CheckAllLocomotivesHaveKeys(List<BaseLocomotive> locomotives)
        {
            foreach (var loco in locomotives)
            {
                var keyValueObject = loco.GetComponent<KeyValueObject>();
                if (keyValueObject == null || 
                    !keyValueObject.Dictionary.ContainsKey(GeneratorFieldSwitchKey) ||
                    !keyValueObject.Dictionary.ContainsKey(GeneratorFieldKey))
                {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Sets up KeyValue observers for MU synchronization across the consist
        /// </summary>
        private void SetupMuObservers(List<BaseLocomotive> locomotives)
        {
            // Clears earlier observers first so a repeat call does not register a second one on
            // the same locomotive.
            CleanupMuObservers();
            
            foreach (var loco in locomotives)
            {
                if (loco == this.locomotive) continue; // No observer needed for self
                
                var keyValueObject = loco.GetComponent<KeyValueObject>();
                if (keyValueObject != null)
                {
                    // Create observer for this locomotive's switch state
                    var observer = keyValueObject.Observe(GeneratorFieldSwitchKey, (value) => {
                        OnOtherLocomotiveSwitchChanged(loco, value);
                    }, false);
                    
                    muObservers[loco] = observer;
                }
            }
            
            _logger.Debug("{Locomotive} Set up observers for {Count} other locomotives", 
                locomotive.name, muObservers.Count);
        }
        
        /// <summary>
        /// Cleans up all MU observers
        /// </summary>
        private void CleanupMuObservers()
        {
            foreach (var observer in muObservers.Values)
            {
                observer?.Dispose();
            }
            muObservers.Clear();
        }
        
        /// <summary>
        /// Called when another locomotive's switch state changes
        /// </summary>
        private void OnOtherLocomotiveSwitchChanged(BaseLocomotive otherLocomotive, Value value)
        {
            if (!isInitialized || value.Type != KeyValue.Runtime.ValueType.Bool) return;
            
            bool newState = value.BoolValue;
            _logger.Debug("{Locomotive} detected {OtherLocomotive} switch changed to {State}", 
                locomotive.name, otherLocomotive.name, newState);
                
            // Check if this locomotive is the controlling locomotive
            var controllingLoco = FindControllingLocomotive();
            
            // If this is the controlling locomotive, propagate to consist
            if (controllingLoco == this.locomotive)
            {
                PropagateToConsist();
            }
        }

        // MU Cable Logic methods
        private System.Collections.Generic.List<BaseLocomotive> GetAllLocomotivesInConsist()
        {
            var locomotives = new System.Collections.Generic.List<BaseLocomotive>();
            
            try
            {
                var dieselLoco = this.locomotive as DieselLocomotive;
                
                // First try the simple approach - get all locomotives from the set
                if (dieselLoco?.set != null)
                {
                    foreach (var car in dieselLoco.set.Cars)
                    {
                        if (car is BaseLocomotive locomotiveCar)
                        {
                            locomotives.Add(locomotiveCar);
                        }
                    }
                }
                else
                {
                    // Fallback: trace coupled cars manually
                    locomotives.Add(this.locomotive);
                    
                    // Trace A-end coupling
                    locomotives.AddRange(GetCoupledLocomotives(Car.LogicalEnd.A));
                    
                    // Trace B-end coupling
                    locomotives.AddRange(GetCoupledLocomotives(Car.LogicalEnd.B));
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "{Locomotive} Error getting locomotives in consist", locomotive.name);
            }
            
            return locomotives;
        }

        /// <summary>
        /// Stops at the first coupled car that is not a locomotive, so locomotives past a
        /// non-locomotive car are not found.
        /// </summary>
        private System.Collections.Generic.List<BaseLocomotive> GetCoupledLocomotives(Car.LogicalEnd direction)
        {
            var coupledLocomotives = new System.Collections.Generic.List<BaseLocomotive>();
            var currentCar = this.locomotive as Car;
            
            // Follow the coupling chain in the specified direction
            while (currentCar.CoupledTo(direction) != null && currentCar.CoupledTo(direction).IsLocomotive)
            {
                currentCar = currentCar.CoupledTo(direction);
                
                // Cast to BaseLocomotive (not just DieselLocomotive)
                if (currentCar is BaseLocomotive locomotiveCar && locomotiveCar != this.locomotive)
                {
                    coupledLocomotives.Add(locomotiveCar);
                }
            }
            
            return coupledLocomotives;
        }

        private void OnGeneratorFieldSwitchChanged(Value value)
        {
            if (value.Type == KeyValue.Runtime.ValueType.Bool)
            {
                bool state = value.BoolValue;
                _logger.Debug("{Locomotive} switch changed to {State}", locomotive.name, state);
                SetGeneratorFieldState(state);
            }
        }

        private void OnGeneratorFieldChanged(Value value)
        {
            if (value.Type == KeyValue.Runtime.ValueType.Bool)
            {
                // Update the PrimeMover running state directly
                primeMover.running = value.BoolValue;
                _logger.Debug("{Locomotive} generator field changed to {State}", 
                    locomotive.name, value.BoolValue);
            }
        }

        public void SetGeneratorFieldSwitch(bool isOn)
        {
            keyValueObject[GeneratorFieldSwitchKey] = Value.Bool(isOn);
        }

        /// <summary>
        /// Propagates only when MU is off on this locomotive's air system.
        /// </summary>
        private void SetGeneratorFieldState(bool switchState)
        {
            // Always update the local generator field state
            SetGeneratorField(switchState);
            
            if (!locomotiveAirSystem.IsMuEnabled)
            {
                PropagateToConsist();
            }
        }
        
        /// <summary>
        /// Propagates this locomotive's current state to all other non-controlling locomotives in the consist
        /// Only propagates to locomotives that have MU enabled
        /// </summary>
        private void PropagateToConsist()
        {
            // Does nothing before initialization so startup changes cannot overwrite other
            // locomotives before they have their keys.
            if (!isInitialized) return;
            
            bool currentState = keyValueObject[GeneratorFieldKey].BoolValue;
            var locomotivesInConsist = GetAllLocomotivesInConsist();
            
            foreach (var otherLocomotive in locomotivesInConsist)
            {
                if (otherLocomotive == this.locomotive) continue;
                
                var otherKeyValueObject = otherLocomotive.GetComponent<KeyValueObject>();
                var otherAirSystem = otherLocomotive.GetComponent<LocomotiveAirSystem>();
                
                if (otherKeyValueObject != null && otherAirSystem != null && otherAirSystem.IsMuEnabled)
                {
                    // Only sync if the other locomotive is not controlling and has MU enabled
                    bool otherIsNotControlling = !otherKeyValueObject[GeneratorFieldSwitchKey].BoolValue;
                    if (otherIsNotControlling)
                    {
                        otherKeyValueObject[GeneratorFieldKey] = Value.Bool(currentState);
                        _logger.Debug("{Locomotive} synced {OtherLocomotive} to {State}", 
                            locomotive.name, otherLocomotive.name, currentState);
                    }
                }
            }
        }

        /// <summary>
        /// Writing the key fires OnGeneratorFieldChanged, which sets the prime mover, so this key
        /// is the only source of the running state.
        /// </summary>
        private void SetGeneratorField(bool isOn)
        {
            keyValueObject[GeneratorFieldKey] = Value.Bool(isOn);
            // Note: PrimeMover.running will be updated automatically by OnGeneratorFieldChanged
        }
        
        /// <summary>
        /// Synchronizes all non-controlling locomotives in the consist to match the controlling locomotive's state
        /// </summary>
        private void SyncConsistOnStartup(System.Collections.Generic.List<BaseLocomotive> locomotivesInConsist)
        {
            bool controllingState = keyValueObject[GeneratorFieldKey].BoolValue;
            
            _logger.Debug("{Locomotive} syncing consist on startup to {State}", 
                locomotive.name, controllingState);
            
            foreach (var otherLocomotive in locomotivesInConsist)
            {
                if (otherLocomotive == this.locomotive) continue;
                
                var otherKeyValueObject = otherLocomotive.GetComponent<KeyValueObject>();
                if (otherKeyValueObject != null)
                {
                    bool otherIsNotControlling = !otherKeyValueObject[GeneratorFieldSwitchKey].BoolValue;
                    if (otherIsNotControlling)
                    {
                        otherKeyValueObject[GeneratorFieldKey] = Value.Bool(controllingState);
                        _logger.Debug("{Locomotive} startup synced {OtherLocomotive} to {State}", 
                            locomotive.name, otherLocomotive.name, controllingState);
                    }
                }
            }
        }

        public void ToggleGeneratorFieldSwitch()
        {
            SetGeneratorFieldSwitch(!keyValueObject[GeneratorFieldSwitchKey].BoolValue);
        }
        
        /// <summary>
        /// Synchronizes this locomotive's state with the controlling locomotive (for joining an existing MU consist)
        /// </summary>
        private void SyncWithControllingLocomotive(BaseLocomotive controllingLoco)
        {
            var controllingKeyValueObject = controllingLoco.GetComponent<KeyValueObject>();
            if (controllingKeyValueObject != null)
            {
                bool thisIsNotControlling = !keyValueObject[GeneratorFieldSwitchKey].BoolValue;
                if (thisIsNotControlling)
                {
                    bool controllingState = controllingKeyValueObject[GeneratorFieldKey].BoolValue;
                    bool currentState = keyValueObject[GeneratorFieldKey].BoolValue;
                    
                    if (currentState != controllingState)
                    {
                        SetGeneratorField(controllingState);
                        _logger.Information("{Locomotive} synced with controller {Controller} to {State}", 
                            locomotive.name, controllingLoco.DisplayName, controllingState);
                    }
                }
            }
        }

        /// <summary>
        /// Calls a private method found by name through reflection; if it is not found or throws,
        /// null is returned and this locomotive acts as the controller.
        /// </summary>
        private BaseLocomotive FindControllingLocomotive()
        {
            try
            {
                // Use the same logic as PrimeMover to find the controlling locomotive
                var findControllerMethod = locomotive.GetType().GetMethod("FindMuSourceLocomotive", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                
                if (findControllerMethod != null)
                {
                    return findControllerMethod.Invoke(locomotive, null) as BaseLocomotive;
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "{Locomotive} Error finding controlling locomotive", locomotive.name);
            }

            return null;
        }
    }
