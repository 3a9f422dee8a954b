/*
 * Draws an immediate-mode Unity GUILayout panel of live readings for the locomotive selected in
 * F11MenuManager. OnGUI first refreshes four per-locomotive caches of components found under the
 * locomotive. It then draws either a diesel layout or a steam layout from values read through the
 * manager. The optional components are held as plain objects and read by reflection on member
 * names, so each reader checks for missing members and falls back to the manager's own prime mover
 * values or to a basic wheel-state readout. The lastLocomotive reference is what makes the update
 * methods drop their caches when the selection changes, so it is written only after they have run.
 */
using System;
using System.Linq;
using System.Reflection;
using Model;
using UI;
using GP38Scripts.RealisticPrimeMover;
using UnityEngine;

namespace GP38Scripts.F11GUI
{
    public class LocomotiveInfoDisplay
    {
        /// <summary>
        /// Source of every value drawn: the visibility and type flags, the selected locomotive, its
        /// car, prime mover, air system and steam engine. Most of these are read here without a
        /// null check.
        /// </summary>
        private F11MenuManager manager;
        
        // Engine temperature simulation
        private bool hasEngTempSim = false;
        /// <summary>
        /// Held as object and read only through reflection. Filled from
        /// GetComponentInChildren&lt;EngineTemperatureSimulation&gt; while the manager reports a
        /// CustomizableGP38Base.
        /// </summary>
        private object engineTempSim;
        /// <summary>
        /// True once a lookup has run for the current locomotive, even if it found nothing, so the
        /// child search is not repeated on every GUI event. It is cleared on a locomotive change,
        /// when the base flag is off, or after a reflection error.
        /// </summary>
        private bool engineTempInitialized = false;
        /// <summary>
        /// Locomotive drawn by the previous OnGUI call, compared by reference in each update
        /// method. It starts null, so the first call with a selection counts as a change.
        /// </summary>
        private Model.BaseLocomotive lastLocomotive;
        
        // Tractive effort override
        private bool hasTractiveEffortOverride = false;
        /// <summary>
        /// Component whose type name is TractiveEffortOverride. Its ShouldOverrideBeActive and
        /// GetCurrentAppliedTractiveEffort methods are invoked by reflection.
        /// </summary>
        private object tractiveEffortOverride;
        /// <summary>
        /// Same once-per-selection rule as engineTempInitialized. It is only set once a locomotive
        /// is present.
        /// </summary>
        private bool tractiveEffortOverrideInitialized = false;
        
        // Wheelslip detection
        private bool hasWheelStateToKey = false;
        /// <summary>
        /// Component whose type name is WheelStateToKey, located by UpdateWheelslipData with the
        /// same two-step search as the other components.
        /// </summary>
        private object wheelStateToKey;
        private bool wheelslipInitialized = false;
        
        // Realistic prime mover
        private bool hasRealisticPrimeMover = false;
        /// <summary>
        /// When present, DisplayWheelslipInfo uses the advanced readout, which reads
        /// CurrentWheelslipState, IsSanding and IsWheelslipping from this object.
        /// </summary>
        private object realisticPrimeMover;
        private bool realisticPrimeMoverInitialized = false;

        /// <summary>
        /// Only stores the manager. All component lookups wait for the first OnGUI call that has a
        /// selection.
        /// </summary>
        public LocomotiveInfoDisplay(F11MenuManager menuManager)
        {
            manager = menuManager;
        }

        /// <summary>
        /// Unity can call this several times per frame, once for each GUI event. Each call re-reads
        /// every value, while the component lookups run only once per selection.
        /// </summary>
        public void OnGUI()
        {
            // Returns before touching any cache or lastLocomotive. Hiding the panel and showing it
            // again with the same locomotive therefore keeps the cached components.
            if (!manager.ShowLocoStats || manager.SelectedLocomotive == null) return;

            // The caches are brought up to date before drawing, so the layout and repaint events
            // of one frame draw the same controls, all for the selected locomotive.
            // Update engine temperature data
            UpdateEngineTemperatureData();
            
            // Update tractive effort override data
            UpdateTractiveEffortOverrideData();
            
            // Update wheelslip data
            UpdateWheelslipData();
            
            // Update realistic prime mover data
            UpdateRealisticPrimeMoverData();
            
            // IsSteamEngine picks the layout. Each layout reads only its own engine object:
            // PrimeMover for the diesel layout, SteamEngine for the steam layout.
            if (manager.IsSteamEngine)
            {
                DisplaySteamLocoInfo();
            }
            else
            {
                DisplayLocoInfo();
            }
            
            // Written after the update methods so that their change checks compare against the
            // previous call's locomotive. If it were set before them, every check would see no
            // change and the caches would keep components from the old locomotive.
            lastLocomotive = manager.SelectedLocomotive;
        }

        private void DisplayLocoInfo()
        {
            // Fixed 300 by 800 pixel area at (10, 30) from the screen's top-left. Rows beyond 800
            // pixels are clipped by the area, not scrolled.
            GUILayout.BeginArea(new Rect(10, 30, 300, 800));
            // A null display name becomes an empty bold label, so the header row still takes its
            // place.
            GUILayout.Label(manager.SelectedLocomotive.DisplayName ?? "", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold });
            
            // Locomotive info
            float speed = manager.Car.VelocityMphAbs;
            // F1 gives one decimal, for example 12.345 MPH prints as 12.3.
            GUILayout.Label($"Speed: {speed:F1} MPH");
            DisplayAmpsInfo();
            DisplayRPMInfo();
            DisplayTractiveEffortInfo();
            DisplayWheelslipInfo();
            // This row shows the prime mover's running flag, labelled as the generator field.
            GUILayout.Label($"Generator Field: {(manager.PrimeMover.running ? "Active" : "Deactive")}");
            GUILayout.Label($"Notch: {manager.PrimeMover.notch}");
            // Maps the integer reverser to a name; see GetReverserState.
            string reverserState = GetReverserState(manager.PrimeMover.reverser);
            GUILayout.Label($"Reverser: {reverserState}");
            
            // Air brake info
            GUILayout.Label($"Compressor: {(manager.LocomotiveAirSystem.compressorRunning ? "On" : "Off")}");
            // Pressures are floored, not rounded: 89.9 PSI shows as 89.
            GUILayout.Label($"Main Reservoir Pressure: {Mathf.FloorToInt(manager.LocomotiveAirSystem.MainReservoir.Pressure)} PSI");
            // IsCutOut true prints "Cut Out", false prints "Cut In".
            GUILayout.Label($"Cut {(manager.LocomotiveAirSystem.IsCutOut ? "Out" : "In")}");
            
            // MU information
            DisplayMUStatus();
            // The brake cylinder, brake pipe and feed valve rows follow the MU row. The steam
            // layout repeats them in the same order.
            GUILayout.Label($"Brake Cylinder: {Mathf.FloorToInt(manager.LocomotiveAirSystem.locomotiveBrakePressure)} PSI");
            GUILayout.Label($"Brake Pipe: {Mathf.FloorToInt(manager.LocomotiveAirSystem.trainBrakePressure)} PSI");
            GUILayout.Label($"Feed Valve: {Mathf.FloorToInt(manager.LocomotiveAirSystem.brakeFeedValvePressure)} PSI");
            
            // Engine temperature simulation info
            DisplayEngineTemperatureInfo();
            
            // Must pair with the BeginArea above. The temperature, tractive effort and wheelslip
            // readers catch their own exceptions, so those do not skip this call.
            GUILayout.EndArea();
        }

        /// <summary>
        /// Uses the same area and bold header as the diesel layout. Its rows come from SteamEngine,
        /// and the MU and brake rows are followed by fixed engine dimensions.
        /// </summary>
        private void DisplaySteamLocoInfo()
        {
            GUILayout.BeginArea(new Rect(10, 30, 300, 800));
            GUILayout.Label(manager.SelectedLocomotive.DisplayName ?? "", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold });
    
            // Locomotive info
            float speed = manager.Car.VelocityMphAbs;
            GUILayout.Label($"Speed: {speed:F1} MPH");
            // Boiler pressure is printed with one decimal, unlike the floored brake pressures.
            GUILayout.Label($"Boiler Pressure: {manager.SteamEngine.pressure:F1} PSI");
            GUILayout.Label($"Max Tractive Effort: {manager.SteamEngine.MaximumTractiveEffort:F1}");
            GUILayout.Label($"Current Tractive Effort: {manager.SteamEngine.tractiveEffort:F1}");
            // Multiplied by 100 and rounded by F0: 0.456 prints as 46%.
            float efficiencyPercent = manager.SteamEngine.NormalizedTractiveEffort * 100f;
            string efficiency = $"{efficiencyPercent:F0}%";
            GUILayout.Label($"Efficiency: {efficiency}");
            // The rate is multiplied by 60 to give the per-minute figure printed. A rate of 0.5
            // shows 30.00 Lbs/Min, and water works the same way.
            GUILayout.Label($"Coal Usage: {(manager.SteamEngine.CoalConsumptionRate * 60f):F2} Lbs/Min");
            GUILayout.Label($"Water Usage: {(manager.SteamEngine.WaterConsumptionRate * 60f):F2} Gal/Min");
            // Scaled like efficiency: 0.75 prints as "Regulator 75%".
            float regulatorSetting = manager.SteamEngine.regulator * 100f;
            string regulatorString = $"{regulatorSetting:F0}%";
            GUILayout.Label($"Regulator {regulatorString}");
            // Shown as a scaled percentage, for example 0.5 prints 50%. Unlike the diesel reverser
            // it is not mapped to named positions.
            float reverserSetting = manager.SteamEngine.reverser * 100f;
            string reverserString = $"{reverserSetting:F0}%";
            GUILayout.Label($"Reverser: {reverserString}");
    
            // Air brake info
            GUILayout.Label($"Compressor: {(manager.LocomotiveAirSystem.compressorRunning ? "On" : "Off")}");
            GUILayout.Label($"Main Reservoir Pressure: {Mathf.FloorToInt(manager.LocomotiveAirSystem.MainReservoir.Pressure)} PSI");
            GUILayout.Label($"Cut {(manager.LocomotiveAirSystem.IsCutOut ? "Out" : "In")}");
    
            // MU information
            DisplayMUStatus();
            GUILayout.Label($"Brake Cylinder: {Mathf.FloorToInt(manager.LocomotiveAirSystem.locomotiveBrakePressure)} PSI");
            GUILayout.Label($"Brake Pipe: {Mathf.FloorToInt(manager.LocomotiveAirSystem.trainBrakePressure)} PSI");
            GUILayout.Label($"Feed Valve: {Mathf.FloorToInt(manager.LocomotiveAirSystem.brakeFeedValvePressure)} PSI");
            
            // Display steam engine specific data
            DisplaySteamEngineSpecs();

            GUILayout.EndArea();
        }

        /// <summary>
        /// Draws one MU row in three of its four paths. When MU is enabled and the non-public
        /// instance method FindMuSourceLocomotive is not found on the runtime type, no MU row is
        /// drawn at all.
        /// </summary>
        private void DisplayMUStatus()
        {
            if (manager.LocomotiveAirSystem != null)
            {
                // Following the labels drawn, an enabled flag means another unit is looked up as
                // the source, and a disabled flag is reported as Controlling.
                if (manager.LocomotiveAirSystem.IsMuEnabled)
                {
                    // Look for MU data source
                    MethodInfo findMuSourceLocomotive = manager.SelectedLocomotive.GetType().GetMethod("FindMuSourceLocomotive", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (findMuSourceLocomotive != null)
                    {
                        // A null result and a result that is not a BaseLocomotive both lead to the
                        // "No Controlling Loco" row.
                        BaseLocomotive muSourceLoco = findMuSourceLocomotive.Invoke(manager.SelectedLocomotive, null) as BaseLocomotive;
                        if (muSourceLoco != null)
                        {
                            GUILayout.Label($"MU Status: Controlled by {muSourceLoco.DisplayName}");
                        }
                        else
                        {
                            GUILayout.Label($"MU Status: No Controlling Loco");
                        }
                    }
                }
                else
                {
                    GUILayout.Label($"MU Status: Controlling");
                }
            }
            else
            {
                // Reached only when the air system reference is null. The brake rows after this
                // call still read it directly.
                GUILayout.Label($"MU Status: Information not available");
            }
        }
        
        /// <summary>
        /// Weight on drivers is floored to whole pounds. The other dimensions print two decimals.
        /// </summary>
        private void DisplaySteamEngineSpecs()
        {
            GUILayout.Label($"Heating Surface: {manager.SteamEngine.totalHeatingSurface:F2} Sq Ft");
            GUILayout.Label($"Weight on Drivers: {Mathf.FloorToInt(manager.SteamEngine.weightOnDrivers)} Lbs");
            GUILayout.Label($"Driver Diameter : {manager.SteamEngine.driverDiameterInches:F2} Inches");
            GUILayout.Label($"Piston Stroke : {manager.SteamEngine.pistonStrokeInches:F2} Inches");
            GUILayout.Label($"Piston Diameter : {manager.SteamEngine.pistonDiameterInches:F2} Inches");
        }

        // Display engine temperature simulation information
        private void DisplayEngineTemperatureInfo()
        {
                // Debug info
                if (manager.HasCustomizableGP38Base && (!(engineTempInitialized && hasEngTempSim) || engineTempSim == null))
                {
                    // These diagnostic rows appear only for a detected base whose simulation is
                    // not ready. That means no lookup has run, the lookup found nothing, or a
                    // reflection error cleared the cache.
                    GUILayout.Label("CustomizableGP38Base: Detected", new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold });
                    GUILayout.Label($"Engine Temp Init: {engineTempInitialized}");
                    GUILayout.Label($"Has Engine Temp Sim: {hasEngTempSim}");
                    GUILayout.Label($"Engine Temp Object: {(engineTempSim != null ? "Found" : "None")}");
                }
            
            // These conditions are the inverse of the diagnostic block's, so for a detected base
            // exactly one of the two blocks draws.
            if (manager.HasCustomizableGP38Base && engineTempInitialized && hasEngTempSim && engineTempSim != null)
            {
                try
                {
                    // Use reflection to access EngineTemperatureSimulation members
                    var engTempType = engineTempSim.GetType();
                    // GetField and GetProperty with no binding flags find only public members. If
                    // either member is missing, the whole temperature section is skipped without a
                    // row.
                    var engineTemperatureField = engTempType.GetField("engineTemperature");
                    var overheatProp = engTempType.GetProperty("Overheat");
                    
                    if (engineTemperatureField != null && overheatProp != null)
                    {
                        // The casts unbox directly, so the field must hold a float and the
                        // property a bool. Any other type throws InvalidCastException into the
                        // catch below.
                        float engineTemperature = (float)engineTemperatureField.GetValue(engineTempSim);
                        bool overheat = (bool)overheatProp.GetValue(engineTempSim);
                        
                        GUILayout.Label($"Engine Temperature: {engineTemperature:F1} °F");
                        
                        // The field's value is treated as any collection exposing Count and an
                        // indexer, as a List does.
                        var coolingFansField = engTempType.GetField("coolingFans");
                        if (coolingFansField != null)
                        {
                            object coolingFans = coolingFansField.GetValue(engineTempSim);
                            if (coolingFans != null)
                            {
                                var coolingFansType = coolingFans.GetType();
                                var countProp = coolingFansType.GetProperty("Count");
                                if (countProp != null)
                                {
                                    int fanCount = (int)countProp.GetValue(coolingFans);
                                    if (fanCount > 0)
                                    {
                                        string fanStates = "Cooling Fans: ";
                                        // Item is the name C# gives the default indexer, so the
                                        // collection must expose one for the loop below to read
                                        // fans.
                                        var itemProp = coolingFansType.GetProperty("Item");
                                        // At most three fans are listed: with five fans the row
                                        // reads like "1(ON) 2(OFF) 3(ON)". Null fans and fans
                                        // without IsFanOn are left out, but numbering still
                                        // follows the index, so a skipped second fan gives "1(ON)
                                        // 3(OFF)".
                                        for (int i = 0; i < fanCount && i < 3; i++)
                                        {
                                            object fan = itemProp.GetValue(coolingFans, new object[] { i });
                                            if (fan != null)
                                            {
                                                var isFanOnProp = fan.GetType().GetProperty("IsFanOn");
                                                if (isFanOnProp != null)
                                                {
                                                    string fanState = (bool)isFanOnProp.GetValue(fan) ? "ON" : "OFF";
                                                    fanStates += $"{i+1}({fanState}) ";
                                                }
                                            }
                                        }
                                        // Trim drops the trailing space. If every listed fan was
                                        // skipped, the row shows just "Cooling Fans:".
                                        GUILayout.Label(fanStates.Trim());
                                    }
                                    else
                                    {
                                        GUILayout.Label("Cooling Fans: None Configured");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When the simulation type has no coolingFans field, a fixed two-fan
                            // all-OFF row is drawn instead of live states.
                            GUILayout.Label("Cooling Fans: 1(OFF) 2(OFF) [deprecated]");
                        }
                        
                        // The warning text uses Unity rich-text color markup around the notch 4
                        // message.
                        GUILayout.Label($"Overheat State: {(overheat ? "<color=red>Overheat! Throttle Limited to Notch 4!</color>" : "Ok")}");
                    }
                }
                catch (Exception ex)
                {
                    // On any reflection or cast failure the warning is logged and the cache is
                    // cleared. The next OnGUI call then repeats the component search, and the
                    // diagnostic rows show for the rest of this draw.
                    Serilog.Log.Warning($"Error accessing engine temperature data: {ex.Message}");
                    engineTempInitialized = false;
                    hasEngTempSim = false;
                    engineTempSim = null;
                }
            }
        }
        
        // Update engine temperature data periodically
        private void UpdateEngineTemperatureData()
        {
            // Reset initialization if locomotive changed
            if (manager.SelectedLocomotive != lastLocomotive)
            {
                // A changed selection, including a change from or to null, drops the cached
                // component so the lookup below runs for the new locomotive.
                engineTempInitialized = false;
                hasEngTempSim = false;
                engineTempSim = null;
            }
            
            // The lookup is gated on HasCustomizableGP38Base. Without it the cache is kept empty,
            // so the display method's conditions fail.
            if (manager.HasCustomizableGP38Base)
            {
                if (!engineTempInitialized)
                {
                    // Stored in an object field, so later null checks on it are plain reference
                    // checks. The ?. keeps a null selection from throwing.
                    engineTempSim = manager.SelectedLocomotive?.GetComponentInChildren<EngineTemperatureSimulation>();
                    hasEngTempSim = engineTempSim != null;
                    // Set even when nothing was found, so a locomotive without the simulation is
                    // searched only once per selection.
                    engineTempInitialized = true;
                }
            }
            else
            {
                engineTempInitialized = false;
                hasEngTempSim = false;
                engineTempSim = null;
            }
        }

        // Display amps information
        private void DisplayAmpsInfo()
        {
            // Floored to a whole number: 512.8 shows 512, and -3.2 shows -4.
            GUILayout.Label($"Amps: {Mathf.FloorToInt(manager.PrimeMover.amps)}");
        }
        
        // Display RPM information
        private void DisplayRPMInfo()
        {
            // Floored like amps: 744.9 shows 744.
            GUILayout.Label($"RPM: {Mathf.FloorToInt(manager.PrimeMover.rpms)}");
        }
        
        // Display tractive effort information with override detection
        private void DisplayTractiveEffortInfo()
        {
            // Draws one Tractive Effort row. If no override is cached, or its methods are missing
            // or throw, the row falls back to PrimeMover.tractiveEffort.
            if (hasTractiveEffortOverride && tractiveEffortOverride != null)
            {
                try
                {
                    // Use reflection to access TractiveEffortOverride methods
                    var overrideType = tractiveEffortOverride.GetType();
                    // A lookup by name alone finds public methods only. An overloaded name would
                    // throw AmbiguousMatchException into the catch below.
                    var shouldApplyMethod = overrideType.GetMethod("ShouldOverrideBeActive");
                    var getAppliedTEMethod = overrideType.GetMethod("GetCurrentAppliedTractiveEffort");
                    
                    if (shouldApplyMethod != null && getAppliedTEMethod != null)
                    {
                        // ShouldOverrideBeActive picks the source shown. Its result is unboxed as
                        // bool, so another return type throws into the catch.
                        bool shouldOverride = (bool)shouldApplyMethod.Invoke(tractiveEffortOverride, null);
                        
                        if (shouldOverride)
                        {
                            // The applied value is floored the same way: 41250.7 shows 41250.
                            float appliedTE = (float)getAppliedTEMethod.Invoke(tractiveEffortOverride, null);
                            GUILayout.Label($"Tractive Effort: {Mathf.FloorToInt(appliedTE)}");
                        }
                        else
                        {
                            GUILayout.Label($"Tractive Effort: {Mathf.FloorToInt(manager.PrimeMover.tractiveEffort)}");
                        }
                    }
                    else
                    {
                        GUILayout.Label($"Tractive Effort: {Mathf.FloorToInt(manager.PrimeMover.tractiveEffort)}");
                    }
                }
                catch (Exception ex)
                {
                    // Fallback to default display
                    GUILayout.Label($"Tractive Effort: {Mathf.FloorToInt(manager.PrimeMover.tractiveEffort)}");
                    // The fallback row is drawn before logging, so the layout keeps its row even
                    // when the override fails.
                    Serilog.Log.Warning($"Error accessing tractive effort override data: {ex.Message}");
                }
            }
            else
            {
                GUILayout.Label($"Tractive Effort: {Mathf.FloorToInt(manager.PrimeMover.tractiveEffort)}");
            }
        }
        
        // Update tractive effort override data periodically
        private void UpdateTractiveEffortOverrideData()
        {
            // Reset initialization if locomotive changed
            if (manager.SelectedLocomotive != lastLocomotive)
            {
                // Same change rule as the engine temperature cache: a new selection discards the
                // old component.
                tractiveEffortOverrideInitialized = false;
                hasTractiveEffortOverride = false;
                tractiveEffortOverride = null;
            }
            
            // Check for TractiveEffortOverride component
            if (!tractiveEffortOverrideInitialized)
            {
                if (manager.SelectedLocomotive != null)
                {
                    // Try to find custom tractive effort override component
                    tractiveEffortOverride = manager.SelectedLocomotive.GetComponentInChildren(Type.GetType("GP38Scripts.RealisticPrimeMover.TractiveEffortOverride"));
                    if (tractiveEffortOverride == null)
                    {
                        // Try alternative method - search by type name
                        var components = manager.SelectedLocomotive.GetComponentsInChildren<MonoBehaviour>();
                        foreach (var component in components)
                        {
                            if (component.GetType().Name == "TractiveEffortOverride")
                            {
                                tractiveEffortOverride = component;
                                break;
                            }
                        }
                    }
                    hasTractiveEffortOverride = tractiveEffortOverride != null;
                    // Marked initialized only inside the locomotive check, so with no selection
                    // the search is tried again on the next call.
                    tractiveEffortOverrideInitialized = true;
                }
            }
        }
        
        /// <summary>
        /// Picks the advanced readout when an SD40EnhancedPrimeMover is cached, otherwise the basic
        /// one. The catch draws an Error row for anything that escapes either path, such as a
        /// failure in the basic readout.
        /// </summary>
        private void DisplayWheelslipInfo()
        {
            if (manager.SelectedLocomotive == null) return;
            
            try
            {
                // First try to use the more advanced wheelslip system from RealisticPrimeMover
                if (hasRealisticPrimeMover && realisticPrimeMover != null)
                {
                    DisplayAdvancedWheelslipInfo();
                }
                else
                {
                    // Fallback to basic wheelslip detection
                    DisplayBasicWheelslipInfo();
                }
            }
            catch (Exception ex)
            {
                GUILayout.Label("Wheelslip: Error");
                Serilog.Log.Warning($"Error accessing wheelslip data: {ex.Message}");
            }
        }
        
        // Display advanced wheelslip information from RealisticPrimeMover
        private void DisplayAdvancedWheelslipInfo()
        {
            try
            {
                // Use reflection to access SD40EnhancedPrimeMover properties
                var primeMoverType = realisticPrimeMover.GetType();
                // All three members must exist by name. If any is missing, the basic readout is
                // drawn instead, so a Wheelslip row appears either way.
                var wheelslipStateProp = primeMoverType.GetProperty("CurrentWheelslipState");
                var isSandingProp = primeMoverType.GetProperty("IsSanding");
                var isWheelslippingMethod = primeMoverType.GetMethod("IsWheelslipping");
                
                if (wheelslipStateProp != null && isSandingProp != null && isWheelslippingMethod != null)
                {
                    object wheelslipState = wheelslipStateProp.GetValue(realisticPrimeMover);
                    bool isSanding = (bool)isSandingProp.GetValue(realisticPrimeMover);
                    bool isWheelslipping = (bool)isWheelslippingMethod.Invoke(realisticPrimeMover, null);
                    // The state is matched by its ToString text, so any enum or object whose text
                    // equals a case name works. A null state becomes "Unknown" and lands in the
                    // default row.
                    string wheelslipStateName = wheelslipState?.ToString() ?? "Unknown";
                    
                    // Display wheelslip state with more detailed information
                    switch (wheelslipStateName)
                    {
                        // Only the Normal state consults IsWheelslipping and the anticipation
                        // check. A detected slip takes priority over anticipation.
                        case "Normal":
                            if (isWheelslipping)
                            {
                                GUILayout.Label("Wheelslip: DETECTED", new GUIStyle(GUI.skin.label) { normal = { textColor = Color.red } });
                            }
                            else if (IsWheelslipAnticipated())
                            {
                                GUILayout.Label("Wheelslip: Anticipated", new GUIStyle(GUI.skin.label) { normal = { textColor = Color.yellow } });
                            }
                            else
                            {
                                GUILayout.Label("Wheelslip: Normal");
                            }
                            break;
                        case "InitialReduction":
                            GUILayout.Label("Wheelslip: REDUCING POWER", new GUIStyle(GUI.skin.label) { normal = { textColor = Color.red } });
                            break;
                        case "Controlled":
                            GUILayout.Label("Wheelslip: CONTROLLED", new GUIStyle(GUI.skin.label) { normal = { textColor = Color.yellow } });
                            break;
                        case "Recovery":
                            GUILayout.Label("Wheelslip: RECOVERY", new GUIStyle(GUI.skin.label) { normal = { textColor = Color.cyan } });
                            break;
                        // Any other state name is printed as it stands, without color.
                        default:
                            GUILayout.Label($"Wheelslip: {wheelslipStateName}");
                            break;
                    }
                    
                    // Display sanding status
                    if (isSanding)
                    {
                        // The sanding row is drawn only while sanding is active, so the panel
                        // grows by one row at those times.
                        GUILayout.Label("Sanding: ACTIVE", new GUIStyle(GUI.skin.label) { normal = { textColor = Color.green } });
                    }
                }
                else
                {
                    // Fallback to basic wheelslip
                    DisplayBasicWheelslipInfo();
                }
            }
            catch (Exception ex)
            {
                // Any reflection or cast failure falls back to the basic readout and then logs the
                // message.
                DisplayBasicWheelslipInfo();
                Serilog.Log.Warning($"Error accessing RealisticPrimeMover wheelslip data: {ex.Message}");
            }
        }
        
        // Display basic wheelslip information from car's wheel state
        private void DisplayBasicWheelslipInfo()
        {
            Model.CarWheelState wheelState = manager.SelectedLocomotive.WheelState;
            // Computed up front even though only the Tracking case uses it.
            bool anticipated = IsWheelslipAnticipated();
            
            // Slip shows red and Lock shows yellow whatever the anticipation result. Only Tracking
            // uses it.
            switch (wheelState)
            {
                case Model.CarWheelState.Slip:
                    GUILayout.Label("Wheelslip: SLIPPING", new GUIStyle(GUI.skin.label) { normal = { textColor = Color.red } });
                    break;
                case Model.CarWheelState.Lock:
                    GUILayout.Label("Wheelslip: LOCKED", new GUIStyle(GUI.skin.label) { normal = { textColor = Color.yellow } });
                    break;
                case Model.CarWheelState.Tracking:
                    if (anticipated)
                    {
                        GUILayout.Label("Wheelslip: Anticipated", new GUIStyle(GUI.skin.label) { normal = { textColor = Color.yellow } });
                    }
                    else
                    {
                        GUILayout.Label("Wheelslip: Normal");
                    }
                    break;
                default:
                    // Any other enum value prints Unknown.
                    GUILayout.Label($"Wheelslip: Unknown");
                    break;
            }
        }
        
        // Check if wheelslip is anticipated based on conditions
        private bool IsWheelslipAnticipated()
        {
            // Returns false and never throws. A null selection or null prime mover short-circuits,
            // and any exception while reading values is swallowed.
            if (manager.SelectedLocomotive == null || manager.PrimeMover == null) return false;
            
            try
            {
                float tractiveEffort = manager.PrimeMover.tractiveEffort;
                int notch = manager.PrimeMover.notch;
                float speed = manager.Car.VelocityMphAbs;
                
                // Check if high tractive effort + low speed + mid/high notch
                bool highTE = Mathf.Abs(tractiveEffort) > 30000f;
                // Thresholds: absolute tractive effort above 30000, speed below 15 MPH, notch 6 or
                // higher. For example, 32000 at 10 MPH in notch 7 gives true, while the same at
                // notch 5 gives false.
                bool lowSpeed = speed < 15f;
                bool midHighNotch = notch >= 6;
                
                // Also check the override if available
                if (hasTractiveEffortOverride && tractiveEffortOverride != null)
                {
                    // When the method exists, the override's applied value replaces the prime
                    // mover figure for this test; ShouldOverrideBeActive is not consulted here.
                    // For example, a prime mover value of 35000 with an applied value of 25000
                    // gives false.
                    try
                    {
                        var overrideType = tractiveEffortOverride.GetType();
                        var getAppliedTEMethod = overrideType.GetMethod("GetCurrentAppliedTractiveEffort");
                        
                        if (getAppliedTEMethod != null)
                        {
                            float appliedTE = (float)getAppliedTEMethod.Invoke(tractiveEffortOverride, null);
                            highTE = Mathf.Abs(appliedTE) > 30000f;
                        }
                    }
                    catch { }
                }
                
                // All three conditions must hold. A failure inside the override block leaves the
                // prime mover value in use.
                return highTE && lowSpeed && midHighNotch;
            }
            catch
            {
                return false;
            }
        }
        
        // Update wheelslip data periodically
        private void UpdateWheelslipData()
        {
            // Reset initialization if locomotive changed
            if (manager.SelectedLocomotive != lastLocomotive)
            {
                // A changed selection clears the cached WheelStateToKey so it is searched again.
                wheelslipInitialized = false;
                hasWheelStateToKey = false;
                wheelStateToKey = null;
            }
            
            // Check for WheelStateToKey component
            if (!wheelslipInitialized)
            {
                if (manager.SelectedLocomotive != null)
                {
                    // Try to find WheelStateToKey component
                    wheelStateToKey = manager.SelectedLocomotive.GetComponentInChildren(Type.GetType("GP38Scripts.RealisticPrimeMover.WheelStateToKey"));
                    if (wheelStateToKey == null)
                    {
                        // Try alternative method - search by type name
                        var components = manager.SelectedLocomotive.GetComponentsInChildren<MonoBehaviour>();
                        foreach (var component in components)
                        {
                            if (component.GetType().Name == "WheelStateToKey")
                            {
                                wheelStateToKey = component;
                                break;
                            }
                        }
                    }
                    hasWheelStateToKey = wheelStateToKey != null;
                    // Marked initialized only when a locomotive exists, found or not.
                    wheelslipInitialized = true;
                }
            }
        }
        
        // Update realistic prime mover data periodically
        private void UpdateRealisticPrimeMoverData()
        {
            // Reset initialization if locomotive changed
            if (manager.SelectedLocomotive != lastLocomotive)
            {
                // A changed selection clears the cached prime mover, which sends the wheelslip
                // readout back to the basic path until a new one is found.
                realisticPrimeMoverInitialized = false;
                hasRealisticPrimeMover = false;
                realisticPrimeMover = null;
            }
            
            // Check for SD40EnhancedPrimeMover component
            if (!realisticPrimeMoverInitialized)
            {
                if (manager.SelectedLocomotive != null)
                {
                    // Try to find SD40EnhancedPrimeMover component
                    realisticPrimeMover = manager.SelectedLocomotive.GetComponentInChildren(Type.GetType("GP38Scripts.RealisticPrimeMover.SD40EnhancedPrimeMover"));
                    if (realisticPrimeMover == null)
                    {
                        // Try alternative method - search by type name
                        var components = manager.SelectedLocomotive.GetComponentsInChildren<MonoBehaviour>();
                        foreach (var component in components)
                        {
                            if (component.GetType().Name == "SD40EnhancedPrimeMover")
                            {
                                realisticPrimeMover = component;
                                break;
                            }
                        }
                    }
                    hasRealisticPrimeMover = realisticPrimeMover != null;
                    // From here until the next selection change, hasRealisticPrimeMover decides
                    // which wheelslip readout is drawn.
                    realisticPrimeMoverInitialized = true;
                }
            }
        }
        
        // Get formatted reverser state
        private string GetReverserState(int reverserValue)
        {
            // Only -1, 0 and 1 are named; any other value, for example 2, shows Unknown.
            return reverserValue switch
            {
                -1 => "Reverse",
                0 => "Neutral",
                1 => "Forward",
                _ => "Unknown"
            };
        }
    }
}
