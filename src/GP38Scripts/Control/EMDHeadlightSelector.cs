using System;
using System.Collections.Generic;
using System.Linq;
using Game.Messages;
using HarmonyLib;
using KeyValue.Runtime;
using Model;
using Model.Physics;
using RollingStock.Controls;
using Serilog;
using UnityEngine;

namespace GP38Scripts.Control
{
    /// <summary>
    /// Per-unit headlight selector. It stores the mode and two wing switches in the unit's key
    /// store. In lead modes, one switch lights this unit and the other is sent to the controlled
    /// units in that direction.
    /// </summary>
    public class EMDHeadlightSelector : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<EMDHeadlightSelector>();
        
        public enum SelectorPosition 
        { 
            SingleOrIntermediate = 0, 
            ControllingLongHoodEnd = 1, 
            ControllingShortHoodEnd = 2, 
            ControlledFromAnotherUnit = 3 
        }

        private BaseLocomotive _locomotive;
        private KeyValueObject _keyValueObject;
        private List<IDisposable> _observers = new List<IDisposable>();
        /// <summary>
        /// Remotes last sent a command. Used only to spot units that have dropped out of the
        /// consist.
        /// </summary>
        private List<BaseLocomotive> _lastKnownControlledLocomotives = new List<BaseLocomotive>();
        
        private const string SELECTOR_KEY = "MUHLCS";
        private const string FRONT_HEADLIGHT_KEY = "HLCS_F";
        private const string REAR_HEADLIGHT_KEY = "HLCS_R";
        private const float CONNECTION_CHECK_INTERVAL = 1f; // Check every second
        
        private SelectorPosition _currentSelectorPosition = SelectorPosition.SingleOrIntermediate;
        private int _frontHeadlightSetting = 0;
        private int _rearHeadlightSetting = 0;
        private float _connectionCheckTimer = 0f;
        
        private void Start()
        {
            _locomotive = GetComponentInParent<BaseLocomotive>();
            _keyValueObject = GetComponentInParent<KeyValueObject>();
            
            if (_locomotive == null || _keyValueObject == null)
            {
                _logger.Error("EMDHeadlightSelector: Missing required components on {CarId}", _locomotive?.id ?? "unknown car");
                enabled = false;
                return;
            }
            
            _logger.Information("EMDHeadlightSelector initialized for locomotive {CarId}", _locomotive.id);
            
            InitializeKeyValues();
            SetupObservers();
        }
        
        private void OnDestroy()
        {
            foreach (var observer in _observers)
            {
                observer?.Dispose();
            }
            _observers.Clear();
        }

        private void Update()
        {
            // Adds up frame time. The timer resets to 0, not by subtracting the interval, so
            // leftover time is lost and checks come a little more than 1 s apart.
            _connectionCheckTimer += Time.deltaTime;
            if (_connectionCheckTimer >= CONNECTION_CHECK_INTERVAL)
            {
                _connectionCheckTimer = 0f;
                CheckForDisconnectedLocomotives();
            }
        }

        private void InitializeKeyValues()
        {
            // Seeds the keys only when absent, so values that already exist are kept.
            if (_keyValueObject.Get(SELECTOR_KEY).IsNull)
                _keyValueObject.Set(SELECTOR_KEY, Value.Int(0));
            if (_keyValueObject.Get(FRONT_HEADLIGHT_KEY).IsNull)
                _keyValueObject.Set(FRONT_HEADLIGHT_KEY, Value.Int(0));
            if (_keyValueObject.Get(REAR_HEADLIGHT_KEY).IsNull)
                _keyValueObject.Set(REAR_HEADLIGHT_KEY, Value.Int(0));
        }
        
        private void SetupObservers()
        {
            // initialUpdate replays the stored selector at start-up. That sets lamps and resyncs
            // remotes before any switch moves.
            _observers.Add(
                _keyValueObject.Observe(SELECTOR_KEY, value =>
                {
                    // The int is cast without a range check. A value outside 0..3 falls through
                    // every switch in ProcessHeadlightLogic and does nothing.
                    var newPosition = (SelectorPosition)value.IntValue;
                    _logger.Debug("Locomotive {CarId} selector changed from {OldPosition} to {NewPosition}", 
                                _locomotive.id, _currentSelectorPosition, newPosition);
                    
                    var oldPosition = _currentSelectorPosition;
                    _currentSelectorPosition = newPosition;
                    
                    // Leaving controlled mode clears the lamps the remote unit was given. Without
                    // this they would stay lit under the old command until a local switch moved.
                    // The clear runs before ProcessHeadlightLogic, which may then relight from the
                    // local switches.
                    if (oldPosition == SelectorPosition.ControlledFromAnotherUnit && 
                        newPosition != SelectorPosition.ControlledFromAnotherUnit)
                    {
                        SetHeadlightStateDirectInternal(0);
                        _logger.Information("Locomotive {CarId} left controlled mode, turning off headlights", _locomotive.id);
                    }
                    
                    ProcessHeadlightLogic();
                    // Runs after the local lamps are set so remotes pick up the new mode at once,
                    // rather than waiting for the next switch change. It also refreshes the list
                    // that disconnect checks compare against.
                    ResyncAllControlledLocomotives();
                }, initialUpdate: true)
            );
            
            _observers.Add(
                _keyValueObject.Observe(FRONT_HEADLIGHT_KEY, value =>
                {
                    _frontHeadlightSetting = value.IntValue;
                    // The setting is stored even in controlled mode. Leaving that mode then works
                    // from the current switch position, not a stale one.
                    if (_currentSelectorPosition != SelectorPosition.ControlledFromAnotherUnit)
                    {
                        _logger.Debug("Locomotive {CarId} front headlight changed to {Setting}", _locomotive.id, _frontHeadlightSetting);
                        ProcessHeadlightLogic();
                    }
                    else
                    {
                        _logger.Debug("Locomotive {CarId} ignoring front headlight switch change (controlled mode)", _locomotive.id);
                    }
                }, initialUpdate: true)
            );
            
            _observers.Add(
                _keyValueObject.Observe(REAR_HEADLIGHT_KEY, value =>
                {
                    _rearHeadlightSetting = value.IntValue;
                    if (_currentSelectorPosition != SelectorPosition.ControlledFromAnotherUnit)
                    {
                        _logger.Debug("Locomotive {CarId} rear headlight changed to {Setting}", _locomotive.id, _rearHeadlightSetting);
                        ProcessHeadlightLogic();
                    }
                    else
                    {
                        _logger.Debug("Locomotive {CarId} ignoring rear headlight switch change (controlled mode)", _locomotive.id);
                    }
                }, initialUpdate: true)
            );
        }
        
        private void ProcessHeadlightLogic()
        {
            // Lamp keys are written only on the host. Clients still record switch settings through
            // the observers, but they never drive lamps themselves.
            if (!Game.State.StateManager.IsHost) return; // Only process on host
            
            switch (_currentSelectorPosition)
            {
                case SelectorPosition.SingleOrIntermediate:
                    HandleSingleOrIntermediateMode();
                    break;
                    
                case SelectorPosition.ControllingLongHoodEnd:
                    HandleControllingLongHoodMode();
                    break;
                    
                case SelectorPosition.ControllingShortHoodEnd:
                    HandleControllingShortHoodMode();
                    break;
                    
                case SelectorPosition.ControlledFromAnotherUnit:
                    HandleControlledMode();
                    break;
            }
        }
        
        private void HandleSingleOrIntermediateMode()
        {
            // In single/intermediate mode, pass through positions 0,1,2 to real EMD states
            // No rear/front transformations needed - just use the switch positions directly
            int combinedState = CombineEMDSettingsToBitShift(_frontHeadlightSetting, _rearHeadlightSetting);
            SetHeadlightStateDirectInternal(combinedState);
            
            // Also pass through commands to controlled units
            PassThroughHeadlightCommands();
        }
        
        private void HandleControllingLongHoodMode()
        {
            // When controlling from long hood, front switch controls this loco normally (0,1,2)
            int localState = CombineEMDSettingsToBitShift(_frontHeadlightSetting, 0);
            SetHeadlightStateDirectInternal(localState);
            
            // Rear switch controls controlled locomotives
            _logger.Debug("Locomotive {CarId} in controlling long hood mode: front={FrontSetting}, rear switch controls remotes", 
                        _locomotive.id, _frontHeadlightSetting);
            SendHeadlightCommandToControlledUnits(_rearHeadlightSetting, Car.End.R);
        }
        
        private void HandleControllingShortHoodMode()
        {
            // When controlling from short hood, rear switch controls this loco normally
            int localState = CombineEMDSettingsToBitShift(0, _rearHeadlightSetting);
            SetHeadlightStateDirectInternal(localState);
            
            // Front switch controls controlled locomotives
            _logger.Debug("Locomotive {CarId} in controlling short hood mode: rear={RearSetting}, front switch controls remotes", 
                        _locomotive.id, _rearHeadlightSetting);
            SendHeadlightCommandToControlledUnits(_frontHeadlightSetting, Car.End.F);
        }
        
        private void HandleControlledMode()
        {
            // In controlled mode, this locomotive should not control its own switches
            // It receives commands from controlling locomotive
            _logger.Debug("Locomotive {CarId} in controlled mode, local switches ignored, waiting for remote commands", _locomotive.id);
        }
        
        private int CombineEMDSettingsToBitShift(int frontSetting, int rearSetting)
        {
            // Packs two 0..2 wing settings into one int: front in bits 0-1, rear in bits 2-3.
            // Example: front 2, rear 1 gives (1<<2)|2 = 6. Values above 3 would spill into the
            // other field, so callers pass 0..2.
            return ((rearSetting) << 2) | ((frontSetting) << 0);
        }
    
        /// <summary>
        /// Writes the same headlight key that HeadlightToggleLogic uses, so lamp rendering reads
        /// the packed value.
        /// </summary>
        private void SetHeadlightStateDirectInternal(int combinedState)
        {
            // Bypass HeadlightToggleLogic and set the combined bit state directly
            _keyValueObject.Set(
                PropertyChange.KeyForControl(PropertyChange.Control.Headlights),
                Value.Int(combinedState)
            );
        }
        
        private void PassThroughHeadlightCommands()
        {
            // Find any controlling locomotives that might be sending commands to us
            var controllingLocos = FindControllingLocomotives();
            
            foreach (var controllingLoco in controllingLocos)
            {
                var controllingKvObject = controllingLoco.GetComponent<KeyValueObject>();
                if (controllingKvObject == null) continue;
                
                // Reads the other unit's stored switches straight from its key store, not from its
                // component.
                var theirSelector = (SelectorPosition)controllingKvObject.Get(SELECTOR_KEY).IntValue;
                // The command goes on out of the end away from the lead.
                var passthroughEnd = DetermineConnectionEnd(controllingLoco) == Car.End.F ? Car.End.R : Car.End.F;
                
                // Only pass through if the controlling locomotive is actually in control mode
                if (theirSelector == SelectorPosition.ControllingLongHoodEnd)
                {
                    // Their rear switch should control us
                    var theirRearSetting = controllingKvObject.Get(REAR_HEADLIGHT_KEY).IntValue;
                    PassThroughCommand(theirRearSetting, passthroughEnd);
                }
                else if (theirSelector == SelectorPosition.ControllingShortHoodEnd)
                {
                    // Their front switch should control us
                    var theirFrontSetting = controllingKvObject.Get(FRONT_HEADLIGHT_KEY).IntValue;
                    PassThroughCommand(theirFrontSetting, passthroughEnd);
                }
                // If they're SingleOrIntermediate or ControlledFromAnotherUnit, don't pass through
            }
        }
        
        private void PassThroughCommand(int headlightSetting, Car.End passthroughEnd)
        {
            // Find controlled units in the given direction and send the position directly
            var controlledLocos = FindControlledLocomotives(passthroughEnd);
            
            foreach (var controlledLoco in controlledLocos)
            {
                if (IsLocomotiveInControlledMode(controlledLoco))
                {
                    SetControlledLocomotiveHeadlight(controlledLoco, headlightSetting, passthroughEnd);
                    _logger.Debug("Passed through headlight command {Setting} from {ThisLoco} to {NextLoco}", 
                                headlightSetting, _locomotive.id, controlledLoco.id);
                    // Relays to one neighbour only. Units farther along get the command through
                    // their own handling.
                    break; // Stop at first controlled locomotive in this direction
                }
            }
        }
        
        private void SendHeadlightCommandToControlledUnits(int headlightSetting, Car.End controllingEnd)
        {
            var controlledLocos = FindAllControlledLocomotivesInDirection(controllingEnd);
            _logger.Debug("Locomotive {CarId} sending headlight command {Setting} to {Count} controlled units via {End} end", 
                        _locomotive.id, headlightSetting, controlledLocos.Count, controllingEnd);
            
            foreach (var controlledLoco in controlledLocos)
            {
                SetControlledLocomotiveHeadlight(controlledLoco, headlightSetting, controllingEnd);
            }
            
            // Update our tracking of controlled locomotives for disconnect detection
            _lastKnownControlledLocomotives = controlledLocos;
        }
        
        private List<BaseLocomotive> FindAllControlledLocomotivesInDirection(Car.End controllingEnd)
        {
            var controlledLocos = new List<BaseLocomotive>();
            
            try {
                // The physical end is turned into a logical end so the walk follows this unit's
                // orientation within the consist.
                var logicalEnd = _locomotive.EndToLogical(controllingEnd);
                bool isEnd = false;
                int startIndex = _locomotive.set.StartIndexForConnected(_locomotive, logicalEnd, IntegrationSet.EnumerationCondition.CheckAir);
                
                Car connectedCar;
                // Walks only cars that have air connected (CheckAir), so a unit with its air open
                // or uncoupled is not found. That is how a lost connection becomes a disconnect.
                while (!isEnd && (connectedCar = _locomotive.set.NextCarConnected(ref startIndex, logicalEnd, IntegrationSet.EnumerationCondition.CheckAir, ref isEnd)) != null)
                {
                    if (connectedCar != _locomotive && connectedCar is BaseLocomotive baseLoco)
                    {
                        var kvObject = baseLoco.GetComponent<KeyValueObject>();
                        if (kvObject != null)
                        {
                            var baseLocoSelector = (SelectorPosition)kvObject.Get(SELECTOR_KEY).IntValue;
                            
                            if (baseLocoSelector == SelectorPosition.ControlledFromAnotherUnit)
                            {
                                // This is a controlled locomotive - add to our controlled list
                                controlledLocos.Add(baseLoco);
                                _logger.Debug("Found controlled locomotive {CarId} in direction {End}", baseLoco.id, controllingEnd);
                            }
                            else if (baseLocoSelector == SelectorPosition.SingleOrIntermediate)
                            {
                                // This is intermediate - continue searching through it
                                _logger.Debug("Passing through intermediate locomotive {CarId}", baseLoco.id);
                                // Continue loop to next car
                            }
                            else
                            {
                                // This is another controlling locomotive - stop the search
                                _logger.Debug("Hit controlling locomotive {CarId}, stopping search", baseLoco.id);
                                // Stops at another controlling unit so two leads never command the
                                // same remotes from opposite sides.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                _logger.Error(ex, "Error finding controlled locomotives from {CarId} in direction {End}", _locomotive.id, controllingEnd);
            }
            
            return controlledLocos;
        }
        
        private List<BaseLocomotive> FindControllingLocomotives()
        {
            var controllingLocos = new List<BaseLocomotive>();
            
            // Look in both directions for controlling locomotives
            try {
                // Looks both ways and keeps at most one controlling unit per direction. It can
                // therefore return 0, 1 or 2 leads.
                foreach (Car.End end in new[] { Car.End.F, Car.End.R })
                {
                    var logicalEnd = _locomotive.EndToLogical(end);
                    bool isEnd = false;
                    int startIndex = _locomotive.set.StartIndexForConnected(_locomotive, logicalEnd, IntegrationSet.EnumerationCondition.CheckAir);
                    
                    Car connectedCar;
                    while (!isEnd && (connectedCar = _locomotive.set.NextCarConnected(ref startIndex, logicalEnd, IntegrationSet.EnumerationCondition.CheckAir, ref isEnd)) != null)
                    {
                        if (connectedCar != _locomotive && connectedCar is BaseLocomotive baseLoco)
                        {
                            var kvObject = baseLoco.GetComponent<KeyValueObject>();
                            if (kvObject != null)
                            {
                                var selector = (SelectorPosition)kvObject.Get(SELECTOR_KEY).IntValue;
                                if (selector == SelectorPosition.ControllingLongHoodEnd || 
                                    selector == SelectorPosition.ControllingShortHoodEnd)
                                {
                                    controllingLocos.Add(baseLoco);
                                    break;
                                }
                                else if (selector != SelectorPosition.SingleOrIntermediate)
                                {
                                    // Hit a non-intermediate locomotive, stop search
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                _logger.Error(ex, "Error finding controlling locomotives from {CarId}", _locomotive.id);
            }
            
            return controllingLocos;
        }
        
        private List<BaseLocomotive> FindControlledLocomotives(Car.End controllingEnd)
        {
            var controlledLocos = new List<BaseLocomotive>();
            
            // Picks the first locomotive in that direction whatever its mode. PassThroughCommand
            // then relays only when that neighbour is in controlled mode.
            var allConnectedCars = _locomotive.EnumerateAirOpen(_locomotive.EndToLogical(controllingEnd)).ToList();
            
            // Take only the first locomotive we find (immediate neighbor)
            foreach (var car in allConnectedCars)
            {
                if (car != _locomotive && car is BaseLocomotive baseLoco)
                {
                    controlledLocos.Add(baseLoco);
                    break; // Stop at first locomotive - only control immediate neighbor
                }
            }
            
            return controlledLocos;
        }
        
        private Car.End DetermineConnectionEnd(BaseLocomotive controllingLoco)
        {
            // Determine which end of this locomotive connects to the controlling locomotive
            try {
                Car connectedCar;
                if (_locomotive.set.TryGetCoupledCar(_locomotive, Car.End.F, out connectedCar) && connectedCar == controllingLoco)
                    return Car.End.F;
                
                // The lead may be several units away, so the rear side is walked as far as air
                // reaches.
                if (_locomotive.EnumerateAirOpen(_locomotive.EndToLogical(Car.End.R)).Contains(controllingLoco))
                    return Car.End.R;
            }
            catch (Exception ex) {
                _logger.Error(ex, "Error determining connection end between {ThisLoco} and {ControllingLoco}", _locomotive.id, controllingLoco.id);
            }
            
            // Returned when the unit is not on the rear side, or when the lookup throws.
            return Car.End.F; // Default fallback
        }
        
        private bool IsLocomotiveInControlledMode(BaseLocomotive locomotive)
        {
            var kvObject = locomotive.GetComponent<KeyValueObject>();
            if (kvObject == null) return false;
            
            var selector = (SelectorPosition)kvObject.Get(SELECTOR_KEY).IntValue;
            return selector == SelectorPosition.ControlledFromAnotherUnit;
        }
        
        private void SetControlledLocomotiveHeadlight(BaseLocomotive controlledLoco, int headlightSetting, Car.End controllingEnd)
        {
            try {
                // Check if controlled loco is same or opposite direction as controlling loco
                bool sameDirection = _locomotive.FrontIsA == controlledLoco.FrontIsA;
                
                // Determine which switch is being controlled
                bool isControllingFromLongHood;
                if (sameDirection)
                {
                    // Same direction: long hood = front, short hood = rear
                    isControllingFromLongHood = (controllingEnd == Car.End.F);
                }
                else
                {
                    // Opposite direction: long hood = rear, short hood = front
                    isControllingFromLongHood = (controllingEnd == Car.End.R);
                }
                
                // Set controlled loco headlight directly (no transformations)
                var kvObject = controlledLoco.GetComponent<KeyValueObject>();
                if (kvObject != null)
                {
                    // Convert our switch setting directly to EMD bit format - no transformations!
                    int newState;
                    // Only one wing of the remote is lit. The other is forced to 0, so any earlier
                    // setting on that wing is cleared by every command.
                    if (isControllingFromLongHood)
                    {
                        // Front headlight gets our setting, rear gets off
                        newState = CombineEMDSettingsToBitShift(headlightSetting, 0);
                    }
                    else
                    {
                        // Rear headlight gets our setting, front gets off  
                        newState = CombineEMDSettingsToBitShift(0, headlightSetting);
                    }
                    
                    kvObject.Set(PropertyChange.KeyForControl(PropertyChange.Control.Headlights), Value.Int(newState));
                    
                    _logger.Information("Controlled locomotive {CarId} {LightEnd} headlight set to {Setting} by {ControllingCarId} (same direction: {SameDir}, controlling from {ControllingEnd})", 
                                      controlledLoco.id, isControllingFromLongHood ? "front" : "rear", headlightSetting, _locomotive.id, 
                                      sameDirection, controllingEnd);
                }
            }
            catch (Exception ex) {
                _logger.Error(ex, "Error setting headlight on controlled locomotive {CarId}", controlledLoco.id);
            }
        }
        
        /// <summary>
        /// The State conversion helpers work from the same 0..2 wing scale. Anything outside that
        /// range is treated as off.
        /// </summary>
        private HeadlightToggleLogic.State GetHeadlightStateFromSetting(int setting, bool isFront)
        {
            switch (setting)
            {
                case 0: return HeadlightToggleLogic.State.Off;
                case 1: return isFront ? HeadlightToggleLogic.State.F : HeadlightToggleLogic.State.R;
                case 2: return isFront ? HeadlightToggleLogic.State.FF : HeadlightToggleLogic.State.RR;
                default: return HeadlightToggleLogic.State.Off;
            }
        }
        
        private HeadlightToggleLogic.State CombineHeadlightStates(int frontSetting, int rearSetting)
        {
            bool hasFrontLights = frontSetting > 0;
            bool hasRearLights = rearSetting > 0;
            bool frontBright = frontSetting == 1;
            bool rearBright = rearSetting == 1;
            
            // Mixed brightness collapses to the lit front or rear single state, so one wing's
            // value is lost.
            if (hasFrontLights && hasRearLights)
            {
                // Both wings lit
                if (frontBright && rearBright) return HeadlightToggleLogic.State.FRRF;
                if (!frontBright && !rearBright) return HeadlightToggleLogic.State.RFFR;
                if (frontBright) return HeadlightToggleLogic.State.F;
                return HeadlightToggleLogic.State.R;
            }
            else if (hasFrontLights)
            {
                return frontBright ? HeadlightToggleLogic.State.F : HeadlightToggleLogic.State.FF;
            }
            else if (hasRearLights)
            {
                return rearBright ? HeadlightToggleLogic.State.R : HeadlightToggleLogic.State.RR;
            }
            
            return HeadlightToggleLogic.State.Off;
        }
        
        // Public methods for external control
        public void SetSelectorPosition(SelectorPosition position)
        {
            _keyValueObject.Set(SELECTOR_KEY, Value.Int((int)position));
        }
        
        public void SetFrontHeadlight(int setting)
        {
            // Front wing can be 0,1,2 (off, dim, bright)
            _keyValueObject.Set(FRONT_HEADLIGHT_KEY, Value.Int(Mathf.Clamp(setting, 0, 2)));
        }
        
        public void SetRearHeadlight(int setting)
        {
            // Rear wing can be 0,1,2 (off, dim, bright)
            _keyValueObject.Set(REAR_HEADLIGHT_KEY, Value.Int(Mathf.Clamp(setting, 0, 2)));
        }
        
        public SelectorPosition GetSelectorPosition() => _currentSelectorPosition;
        public int GetFrontHeadlightSetting() => _frontHeadlightSetting;
        public int GetRearHeadlightSetting() => _rearHeadlightSetting;
        
        private void ResyncAllControlledLocomotives()
        {
            // Re-send the current headlight state to all controlled locomotives
            // This ensures they stay in sync when control mode or connections change
            if (_currentSelectorPosition == SelectorPosition.ControllingLongHoodEnd)
            {
                SendHeadlightCommandToControlledUnits(_rearHeadlightSetting, Car.End.R);
                _logger.Debug("Re-synced controlled locomotives for long hood controlling mode");
            }
            else if (_currentSelectorPosition == SelectorPosition.ControllingShortHoodEnd)
            {
                SendHeadlightCommandToControlledUnits(_frontHeadlightSetting, Car.End.F);
                _logger.Debug("Re-synced controlled locomotives for short hood controlling mode");
            }
        }
        
        /// <summary>
        /// Runs about once a second from Update. Any unit in the last known list that no longer
        /// shows up as a controlled unit, and is still in controlled mode, has its lamps set to 0.
        /// This includes every remote when this unit stops leading, since the current list is then
        /// empty. A unit whose selector was turned away from controlled mode is left alone: it now
        /// sets its own lamps.
        /// </summary>
        private void CheckForDisconnectedLocomotives()
        {
            if (!Game.State.StateManager.IsHost) return; // Only check connections on host
            
            try {
                var currentControlledLocomotives = new List<BaseLocomotive>();
                
                // Get current controlled locomotives based on our control direction
                if (_currentSelectorPosition == SelectorPosition.ControllingLongHoodEnd)
                {
                    // The direction must match the one ResyncAllControlledLocomotives uses for
                    // each mode. Otherwise every remote would look disconnected and be switched
                    // off.
                    currentControlledLocomotives = FindAllControlledLocomotivesInDirection(Car.End.R);
                }
                else if (_currentSelectorPosition == SelectorPosition.ControllingShortHoodEnd)
                {
                    currentControlledLocomotives = FindAllControlledLocomotivesInDirection(Car.End.F);
                }
                
                // Find locomotives that were previously controlled but are no longer connected
                var disconnectedLocomotives = _lastKnownControlledLocomotives
                    .Where(loco => loco != null && !currentControlledLocomotives.Contains(loco) && IsLocomotiveInControlledMode(loco))
                    .ToList();
                
                // Turn off headlights on disconnected locomotives
                foreach (var disconnectedLoco in disconnectedLocomotives)
                {
                    var kvObject = disconnectedLoco.GetComponent<KeyValueObject>();
                    if (kvObject != null)
                    {
                        kvObject.Set(PropertyChange.KeyForControl(PropertyChange.Control.Headlights), Value.Int(0));
                        _logger.Warning("Turned off headlights on disconnected locomotive {CarId} (air/coupler connection lost)", disconnectedLoco.id);
                    }
                }
                
                // Find newly connected locomotives
                var newlyConnectedLocomotives = currentControlledLocomotives
                    .Where(loco => !_lastKnownControlledLocomotives.Contains(loco))
                    .ToList();
                
                foreach (var newLoco in newlyConnectedLocomotives)
                {
                    _logger.Information("New controlled locomotive connection established: {CarId}", newLoco.id);
                }
                if (newlyConnectedLocomotives.Count > 0) ResyncAllControlledLocomotives();
                
                // Update our tracking
                _lastKnownControlledLocomotives = currentControlledLocomotives;
            }
            catch (Exception ex) {
                _logger.Error(ex, "Error checking for disconnected locomotives from {CarId}", _locomotive.id);
            }
        }
    }
    
    // Patch to intercept HeadlightToggleLogic.SetHeadlightState and convert to EMD logic
    [HarmonyPatch(typeof(RollingStock.Controls.HeadlightToggleLogic), "SetHeadlightState")]
    public class EMDHeadlightSetStatePatch
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<EMDHeadlightSetStatePatch>();
        
        /// <summary>
        /// Returning false skips the original SetHeadlightState. The request becomes wing settings,
        /// and the observers then apply the selector mode. Units without the selector, or any
        /// exception, fall back to the original.
        /// </summary>
        public static bool Prefix(KeyValueObject kvObject, RollingStock.Controls.HeadlightToggleLogic.State state)
        {
            try
            {
                // Find the locomotive that owns this KeyValueObject
                var locomotive = kvObject.GetComponentInParent<BaseLocomotive>();
                if (locomotive == null)
                {
                    return true; // Not a locomotive, allow normal processing
                }
                
                // Check if this locomotive has our EMD selector component
                var emdSelector = locomotive.GetComponentInChildren<EMDHeadlightSelector>();
                if (emdSelector == null)
                {
                    return true; // Not an EMD locomotive, allow normal processing
                }
                
                _logger.Debug("Intercepting HeadlightToggleLogic.SetHeadlightState for locomotive {CarId} with state {State}", 
                            locomotive.id, state);
                
                // Convert HeadlightToggleLogic.State to EMD switch settings
                var (frontSetting, rearSetting) = ConvertStateToEMDSettings(state);
                
                // Update the EMD selector switches directly (this drives our logic)
                emdSelector.SetFrontHeadlight(frontSetting);
                emdSelector.SetRearHeadlight(rearSetting);
                
                _logger.Debug("Converted state {State} to EMD settings: Front={Front}, Rear={Rear}", 
                            state, frontSetting, rearSetting);
                
                // Prevent vanilla HeadlightToggleLogic from running
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in EMD SetHeadlightState patch");
                // On error, allow normal processing
                return true;
            }
        }
        
        /// <summary>
        /// Maps each single State onto a front/rear pair on the 0..2 scale. Unknown states map to
        /// (0, 0), which turns both wings off.
        /// </summary>
        private static (int frontSetting, int rearSetting) ConvertStateToEMDSettings(RollingStock.Controls.HeadlightToggleLogic.State state)
        {
            switch (state)
            {
                case RollingStock.Controls.HeadlightToggleLogic.State.Off:
                    return (0, 0);
                    
                case RollingStock.Controls.HeadlightToggleLogic.State.F:
                    return (1, 0); // Front dim, rear off
                    
                case RollingStock.Controls.HeadlightToggleLogic.State.FF:
                    return (2, 0); // Front bright, rear off
                    
                case RollingStock.Controls.HeadlightToggleLogic.State.R:
                    return (0, 1); // Front off, rear dim
                    
                case RollingStock.Controls.HeadlightToggleLogic.State.RR:
                    return (0, 2); // Front off, rear bright
                    
                case RollingStock.Controls.HeadlightToggleLogic.State.FRRF:
                    return (1, 1); // Both dim
                    
                case RollingStock.Controls.HeadlightToggleLogic.State.RFFR:
                    return (2, 2); // Both bright
                    
                default:
                    _logger.Warning("Unknown HeadlightToggleLogic.State: {State}", state);
                    return (0, 0); // Default to off
            }
        }
    }
    
}
