using HarmonyLib;
using Model.Physics;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Serilog;

namespace GP38Scripts.RealisticPrimeMover
{
    /// <summary>
    /// Enhances the PrimeMover calculations with realistic GP38-2 behavior
    /// based on the actual 2500 HP diesel electric locomotive specifications.
    /// </summary>
    public static class PrimeMoverEnhancer
    {
        #region Constants

        private const float RPM_CHANGE_RATE = 50f;
        private const float ENGINE_LOAD_FEEDBACK_DIVISOR = 4000f;
        private const float ENGINE_LOAD_FEEDBACK_MULTIPLIER = 15f;
        private const float LOAD_REGULATOR_RESPONSE_RATE = 0.5f;

        private const float MIN_RPM_FOR_ENGINE_OPERATION = 300f;
        private const float ALTERNATOR_MIN_VOLTAGE = 200f;
        private const float ALTERNATOR_MAX_VOLTAGE = 215f;
        private const float RPM_RANGE_FOR_ALTERNATOR = 600f;
        private const float AUXILIARY_VOLTAGE = 74f;
        private const float RATE_CONTROL_VOLTAGE_SCALING = 68f;
        private const float RATE_CONTROL_TIME_CONSTANT = 2f;
        private const float MAX_GENERATOR_EXCITATION_CURRENT = 108f;
        private const float EXCITATION_CURRENT_SCALE = 3f;
        private const float EXCITATION_CHANGE_RATE = 20f;
        private const float FULL_SPEED_RPM = 900f;
        private const float MAX_GENERATOR_VOLTAGE = 1250f;

        private const float FEEDBACK_SCALING_FACTOR = 50f;
        private const float POWER_CONTROL_VOLTAGE_REFERENCE = 2000f;
        private const float POWER_CONTROL_CURRENT_REFERENCE = 5000f;
        private const float PERFORMANCE_CONTROL_VOLTAGE_REF = 525f;
        private const float PERFORMANCE_CONTROL_CURRENT_REF = 7600f;
        private const float PERFORMANCE_CURRENT_WEIGHT = 0.65f;

        private const float FEET_PER_MILE = 5280f;
        private const float WHEEL_SPEED_RADIUS = 100f;
        private const float BACK_EMF_CONSTANT = 0.08f;
        private const float MOTORS_PER_AXLE = 2f;
        private const float MIN_NET_VOLTAGE_THRESHOLD = 1f;
        private const float MOTOR_RESISTANCE = 0.028f;
        private const float MAX_THEORETICAL_MOTOR_CURRENT = 1075f;
        private const float SERIES_PARALLEL_MOTOR_DIVISOR = 3f;
        private const float PARALLEL_MOTOR_MULTIPLIER = 6f;
        private const float MAX_GENERATOR_CURRENT = 4000f;
        private const float TRACTIVE_EFFORT_SCALING_FACTOR = 6f;

        private const float MIN_SERIES_PARALLEL_TRANSITION_SPEED = 10f;
        private const float PARALLEL_TRANSITION_SPEED_MPH = 15f;

        private const float DEFAULT_FUEL_TANK_CAPACITY_GALLONS = 3200f;
        private const float STARTING_TE_TOLERANCE = 5000f;
        private const int DEFAULT_GEAR_RATIO_INDEX = 0;
        private const int MIN_ACTIVE_NOTCH_INDEX = 1;
        private const float MIN_FUEL_CONSUMPTION_THRESHOLD = 0f;
        private const float SECONDS_PER_HOUR = 3600f;
        private const float CONTINUOUS_POWER_CONSTANT = 1125000f;
        private const float INSTANCE_DATA_TIMEOUT_SECONDS = 120f;

        #endregion

        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext(typeof(PrimeMoverEnhancer));

        private static Dictionary<int, EnhancedLocomotiveData> instanceData = new Dictionary<int, EnhancedLocomotiveData>();
        private static Dictionary<int, float> lastUpdateTime = new Dictionary<int, float>();

        /// <summary>
        /// Main method that calculates enhanced tractive effort for the GP38-2 locomotive.
        /// This method integrates realistic diesel electric locomotive physics including:
        /// - Proper EMD 645F3B engine simulation with notch-based RPM
        /// - Realistic DC generator and excitation system behavior
        /// - Control system feedback loops (Rate Control, Load Regulator)
        /// - Motor performance with series-parallel/parallel switching
        /// - Authentic fuel consumption tied to engine power output
        /// </summary>
        public static float CalculateEnhancedTractiveEffort(
            PrimeMover original,
            float absMph)
        {
            int instanceId = original.GetInstanceID();
            
            if (!instanceData.ContainsKey(instanceId))
            {
                // Entries are keyed by Unity instance ID and live until CleanupOldInstances,
                // CleanupInstance or CleanupAll removes them; a new entry starts with full fuel
                // and the field defaults of EnhancedLocomotiveData.
                instanceData[instanceId] = new EnhancedLocomotiveData();
                _logger.Information("PrimeMoverEnhancer: [SD40-2] Initialized locomotive {Name}", original.name);
            }

            var locoData = instanceData[instanceId];
            
            // Update timing and cleanup
            lastUpdateTime[instanceId] = Time.time;
            // This sweep runs only when Time.time lands in the first 0.1 s of a 60 s window, so it
            // can fire on several frames in a row or be missed in a window whose frames skip that
            // slice. Timing of removal is therefore approximate.
            if (Time.time % 60f < 0.1f) CleanupOldInstances();

            // Handle engine off state
            if (!original.running || !original.HasFuel)
            {
                // The reset zeroes rpms, amps and tractive effort on the PrimeMover itself, so a
                // restart ramps the engine up from 0 RPM at RPM_CHANGE_RATE rather than starting
                // at idle.
                ResetElectricalSystem(original, locoData);
                return 0f;
            }

            // Update locomotive state
            locoData.currentSpeed = absMph;
            // The gear is re-matched every call, so a change to startingTractiveEffort takes
            // effect on the next update without reinitializing the entry.
            locoData.currentGear = GetGearRatioFromStartingTE(original.startingTractiveEffort);
            
            // Core physics simulation sequence
            UpdateEngineGovernor(original, locoData);          // Primary engine control
            // Order matters: excitation reads the RPM set just above, and its feedback uses the
            // generator current from the previous call, because CalculateMotorPerformance only
            // writes the new current after it.
            UpdateExcitationSystem(original, locoData);       // Electrical generation
            CalculateMotorPerformance(original, locoData);    // Propulsion calculation
            // Fuel is debited after traction is computed, so the call that drains the tank still
            // returns this call's tractive effort.
            UpdateEngineState(original, locoData);            // Visual/fuel updates

            // Return calculated tractive effort for game physics
            return original.tractiveEffort;
        }

        #region Core Physics Systems

        /// <summary>
        /// Updates the engine RPM governor system with realistic load feedback.
        /// This method simulates the EMD 645F3B engine governor behavior where:
        /// - Target RPM is set by throttle notch position
        /// - Load feedback from generator current modifies actual RPM
        /// - The load regulator moves according to the RPM deviation from target
        /// </summary>
        private static void UpdateEngineGovernor(PrimeMover original, EnhancedLocomotiveData loco)
        {
            // notch indexes the table directly, so it must lie in 0..8; any other value throws
            // IndexOutOfRangeException. The same holds for the other notch tables.
            float targetRPM = notchToRPM[original.notch];
            float rpmChangeRate = RPM_CHANGE_RATE * Time.deltaTime;
            
            // Calculate load feedback - higher generator current creates engine load
            // This simulates the real EMD governor that compensates for electrical load
            float loadFeedback = loco.mainGeneratorCurrent / ENGINE_LOAD_FEEDBACK_DIVISOR * ENGINE_LOAD_FEEDBACK_MULTIPLIER;
            // Example: 4000 A gives 4000 / 4000 * 15 = 15 RPM of droop, so notch 8 settles near
            // 885 RPM instead of 900.
            float effectiveTargetRPM = targetRPM - loadFeedback;
            
            // Apply RPM change with realistic engine acceleration constraints
            original.rpms = Mathf.MoveTowards(
                original.rpms, 
                effectiveTargetRPM, 
                rpmChangeRate);
                
            // Update load regulator based on RPM deviation from target
            // This simulates the governor's automatic throttle adjustment
            float rpmDeviation = (targetRPM - original.rpms) / targetRPM;
            // Deviation is taken against the undrooped target, so the steady droop itself keeps
            // nudging the regulator upward; Clamp01 bounds the integration to 0..1. Example: 885
            // vs 900 gives 0.0167, times 0.5, about 0.0083 per second.
            loco.loadRegulatorPosition = Mathf.Clamp01(
                loco.loadRegulatorPosition + rpmDeviation * LOAD_REGULATOR_RESPONSE_RATE * Time.deltaTime
            );
        }

        /// <summary>
        /// Updates the electrical excitation system with control feedback loops.
        /// This simulates the control system that includes:
        /// - Rate Control Power Controller (RCPC) for systematic power application
        /// - Main generator voltage and current feedback loops
        /// - Load Regulator position feedback for load balancing
        /// </summary>
        private static void UpdateExcitationSystem(PrimeMover original, EnhancedLocomotiveData loco)
        {
            // D-14 Alternator produces 200-215V, only above 300 RPM
            float alternatorVoltage = (original.rpms > MIN_RPM_FOR_ENGINE_OPERATION) ? 
                Mathf.Lerp(ALTERNATOR_MIN_VOLTAGE, ALTERNATOR_MAX_VOLTAGE, (original.rpms - MIN_RPM_FOR_ENGINE_OPERATION) / RPM_RANGE_FOR_ALTERNATOR) : 0f;

            // The alternator voltage is not clamped, so RPM above 900 extrapolates beyond 215 V;
            // at 900 RPM the fraction is exactly 1.
            loco.d14AlternatorVoltage = alternatorVoltage;
            loco.auxiliaryVoltage = (original.rpms > MIN_RPM_FOR_ENGINE_OPERATION) ? AUXILIARY_VOLTAGE : 0f;

            // Rate Control Power Controller (RCPC) system - simulates systematic power application
            float targetRateControlVoltage = notchToPowerPercent[original.notch] * RATE_CONTROL_VOLTAGE_SCALING;
            // Rate control voltage changes gradually, reaching full scale over 2 seconds
            float rateChangeRate = RATE_CONTROL_VOLTAGE_SCALING / RATE_CONTROL_TIME_CONSTANT;
            // At 68 / 2 = 34 V per second, a swing from 0 to full notch 8 (68 V) takes 2 s;
            // stepping down ramps back at the same rate.
            loco.rateControlVoltage = Mathf.MoveTowards(loco.rateControlVoltage, targetRateControlVoltage, rateChangeRate * Time.deltaTime);
            
            // Load Regulator acts as primary control with proper feedback loop
            float loadRegulatorVoltage = loco.rateControlVoltage * loco.loadRegulatorPosition;
            
            // Calculate feedback from generator performance using amplidyne control system
            // The amplidyne patch circuit regulates generator excitation based on voltage/current feedback
            float generatorVoltageFeedback = CalculatePowerControlFeedback(loco);
            // The denominators here are 525 V and 7600 A versus 2000 V and 5000 A in the power
            // signal, so this signal usually dominates. Example: 1000 V and 3000 A give 95.2 +
            // 12.8 = 108 here versus 25 + 30 = 55 there.
            float generatorCurrentFeedback = CalculatePerformanceControlFeedback(loco);
            
            // Use the higher of the two feedback signals for control (as per real amplidyne operation)
            float totalFeedback = Mathf.Max(generatorVoltageFeedback, generatorCurrentFeedback);
            
            // Generator excitation control - Load Regulator voltage vs feedback determines excitation
            bool excitationRequired = loadRegulatorVoltage > totalFeedback;
            
            // This excitation cap is also the divisor used below, so full excitation of 108 A maps
            // to the full RPM-scaled generator voltage.
            const float maxGeneratorCurrent = MAX_GENERATOR_EXCITATION_CURRENT;
            float excitationCurrentTarget = excitationRequired ? 
                Mathf.Clamp((loadRegulatorVoltage - totalFeedback) * EXCITATION_CURRENT_SCALE, 0f, maxGeneratorCurrent) : 0f;

            // Generator excitation has realistic time constants
            float excitationChangeRate = EXCITATION_CHANGE_RATE * Time.deltaTime;
            // At 20 A per second, excitation needs 5.4 s to go from 0 to the 108 A cap, which sets
            // the slowest part of the power build-up.
            loco.generatorExcitationCurrent = Mathf.MoveTowards(
                loco.generatorExcitationCurrent, 
                excitationCurrentTarget, 
                excitationChangeRate);

            // GP38-2 generator voltage scales linearly with RPM, up to 1250V at full RPM
            float maxGeneratorVoltage = original.rpms / FULL_SPEED_RPM * MAX_GENERATOR_VOLTAGE;
            // Example: at 900 RPM with 54 A excitation, 1250 * 0.5 = 625 V. The clamp only matters
            // if RPM exceeds 900.
            loco.mainGeneratorVoltage = maxGeneratorVoltage * (loco.generatorExcitationCurrent / maxGeneratorCurrent);
            loco.mainGeneratorVoltage = Mathf.Clamp(loco.mainGeneratorVoltage, 0f, MAX_GENERATOR_VOLTAGE);
        }

        /// <summary>
        /// Calculates amplidyne power control feedback signal for generator voltage regulation.
        /// Voltage and current feedback are added directly, so heavy current
        /// raises the feedback and reduces excitation.
        /// </summary>
        private static float CalculatePowerControlFeedback(EnhancedLocomotiveData loco)
        {
            // Voltage feedback for voltage regulation
            float voltageFeedback = loco.mainGeneratorVoltage / POWER_CONTROL_VOLTAGE_REFERENCE * FEEDBACK_SCALING_FACTOR;
            
            // Current feedback prevents the generator from overloading under heavy current demand
            float currentFeedback = loco.mainGeneratorCurrent / POWER_CONTROL_CURRENT_REFERENCE * FEEDBACK_SCALING_FACTOR;
            // Both terms are summed unweighted, so 2000 V alone or 5000 A alone each contribute
            // 50.
            return voltageFeedback + currentFeedback;
        }

        /// <summary>
        /// Calculates performance control feedback signal for generator efficiency optimization.
        /// Current feedback is weighted at 65% in this signal.
        /// </summary>
        private static float CalculatePerformanceControlFeedback(EnhancedLocomotiveData loco)
        {
            float voltageFeedback = loco.mainGeneratorVoltage / PERFORMANCE_CONTROL_VOLTAGE_REF * FEEDBACK_SCALING_FACTOR;
            float currentFeedback = loco.mainGeneratorCurrent / PERFORMANCE_CONTROL_CURRENT_REF * FEEDBACK_SCALING_FACTOR;
            // Only the current term is scaled by 0.65, so 7600 A contributes 32.5 while 525 V
            // contributes the full 50.
            return voltageFeedback + currentFeedback * PERFORMANCE_CURRENT_WEIGHT;
        }

        /// <summary>
        /// Calculates traction motor performance with speed-dependent motor connection:
        /// - Series-parallel connection below 10 mph, full parallel above 15 mph
        /// - Back EMF calculations reduce motor current at higher speeds
        /// - Generator current is limited to 4000A, which caps the motor current
        /// </summary>
        private static void CalculateMotorPerformance(PrimeMover original, EnhancedLocomotiveData loco)
        {
            // Determine motor connection based on speed
            bool motorsInSeriesParallel = DetermineMotorConnection(loco);
            loco.motorsInSeriesParallel = motorsInSeriesParallel;
            
            // Calculate back EMF (counter electromotive force) based on motor speed
            // Simplified calculation using approximate wheel speed from mph
            float motorSpeedRPM = (float)((loco.currentSpeed * loco.currentGear.ratio * FEET_PER_MILE) / (WHEEL_SPEED_RADIUS * 2 * Math.PI));
            float backEMF = motorSpeedRPM * BACK_EMF_CONSTANT;
            
            // Apply Ohm's law: Current = (Applied Voltage - Back EMF) / Resistance
            // This ensures motor current decreases as motors spin faster
            float netVoltage;
            if (motorsInSeriesParallel) {
                // Series-parallel: generator voltage is split across 2 motors
                netVoltage = loco.mainGeneratorVoltage / MOTORS_PER_AXLE - backEMF;
            } else {
                // Parallel: each motor receives the full generator voltage
                netVoltage = loco.mainGeneratorVoltage - backEMF;
            }
            // The 1 V floor keeps the current positive even when back EMF exceeds the applied
            // voltage, so traction never reverses through this path and is at least 1 / 0.028 =
            // 35.7 A per motor.
            netVoltage = Mathf.Max(netVoltage, MIN_NET_VOLTAGE_THRESHOLD);
            
            // Calculate base motor current
            float baseMotorCurrent = netVoltage / MOTOR_RESISTANCE;
            // Because of the 0.028 ohm resistance, any net voltage above about 30.1 V already
            // saturates at 1075 A, so the speed effect only shows near that margin.
            baseMotorCurrent = Mathf.Clamp(baseMotorCurrent, 0f, MAX_THEORETICAL_MOTOR_CURRENT);

            // Calculate total generator current 
            if (motorsInSeriesParallel) {
                // Series-parallel: 3 parallel paths, so total current = baseMotorCurrent × 3
                loco.mainGeneratorCurrent = baseMotorCurrent * SERIES_PARALLEL_MOTOR_DIVISOR;
            } else {
                // Parallel: 6 parallel paths, so total current = baseMotorCurrent × 6
                loco.mainGeneratorCurrent = baseMotorCurrent * PARALLEL_MOTOR_MULTIPLIER;
            }

            // Series-parallel tops out at 1075 * 3 = 3225 A and can never reach this cap; only
            // parallel (1075 * 6 = 6450 A) is cut back, to 4000 / 6, about 666.7 A per motor.
            if (loco.mainGeneratorCurrent > MAX_GENERATOR_CURRENT)
            {
                loco.mainGeneratorCurrent = MAX_GENERATOR_CURRENT;
                // Recalculate motor current based on the 4000A generator maximum
                baseMotorCurrent = motorsInSeriesParallel ? MAX_GENERATOR_CURRENT / SERIES_PARALLEL_MOTOR_DIVISOR : MAX_GENERATOR_CURRENT / PARALLEL_MOTOR_MULTIPLIER; // limited by generator
            }

            // Total for 6 motors = motorCurrent * 6
            float totalMotorCurrent = baseMotorCurrent * PARALLEL_MOTOR_MULTIPLIER; // 6 motors total
            // amps reports per-motor current, not the generator total kept in
            // mainGeneratorCurrent.
            original.amps = baseMotorCurrent;
            // Example: 1075 A per motor gives 1075 * 6 * 6 = 38700; with the parallel cap, 666.7 *
            // 6 * 6 = 24000.
            float maxTractiveEffort = totalMotorCurrent * TRACTIVE_EFFORT_SCALING_FACTOR;
            // The reverser multiplies the result, so its sign sets direction and a neutral value
            // of zero yields no effort while current is still computed.
            original.tractiveEffort = maxTractiveEffort * original.reverser;
            
            loco.motorCurrent = baseMotorCurrent;
        }

        /// <summary>
        /// Determines whether motors are connected in series-parallel or full parallel based on speed.
        /// Series-parallel below 10 mph, parallel above 15 mph; in between,
        /// the generator current decides the connection.
        /// </summary>
        private static bool DetermineMotorConnection(EnhancedLocomotiveData loco)
        {
            // Boundaries: exactly 10 mph and exactly 15 mph both fall into the current-based band.
            if (loco.currentSpeed < MIN_SERIES_PARALLEL_TRANSITION_SPEED) {
                return true; // Series-parallel at low speed (below 10 mph)
            } else if (loco.currentSpeed > PARALLEL_TRANSITION_SPEED_MPH) {
                // Within 10 to 15 mph the choice depends on last call's generator current, which
                // itself depends on the connection, so the mode can flip between calls near 800 A.
                return false; // Parallel at higher speed (above 15 mph)
            } else {
                // Transition band (10-15 mph) - series-parallel while generator current is above 800A
                return loco.mainGeneratorCurrent > 800f;
            }
        }

        /// <summary>
        /// Updates engine state including fuel consumption.
        /// Fuel consumption is tied directly to engine power output (notch setting),
        /// simulating the real relationship between throttle position and fuel usage.
        /// </summary>
        private static void UpdateEngineState(PrimeMover original, EnhancedLocomotiveData loco)
        {
            // The caller already returns early when not running, so through the main path this
            // branch is always taken and the else never runs from there.
            if (original.running)
            {
                // Calculate realistic fuel consumption based on throttle notch
                if (original.notch > 0)
                {
                    // Fuel consumption directly proportional to notch setting
                    float fuelConsumptionRate = notchToFuelGPH[original.notch] * Time.deltaTime / SECONDS_PER_HOUR; // Convert from GPH to fuel per second
                    // Example: notch 8 at 285 GPH is 0.0792 gallons per second, about 0.00247 % of
                    // a 3200 gallon tank per second, so a full tank lasts roughly 11.2 hours.
                    loco.fuelLevel -= (fuelConsumptionRate / DEFAULT_FUEL_TANK_CAPACITY_GALLONS) * 100f; // Convert to percentage
                    // This percentage is kept only in the local data; it is not written back to
                    // the PrimeMover, so HasFuel is not driven by it here.
                    loco.fuelLevel = Mathf.Max(0f, loco.fuelLevel);
                }
            }
            else
            {
                // Engine off - reset controls
                loco.loadRegulatorPosition = 0f;
            }
        }

        /// <summary>
        /// Resets electrical system to shutdown state when engine is off.
        /// This simulates the complete shutdown of all electrical systems when
        /// the diesel engine stops running or fuel runs out.
        /// </summary>
        private static void ResetElectricalSystem(PrimeMover original, EnhancedLocomotiveData loco)
        {
            // Load regulator position and fuel level are deliberately left as they are, so they
            // carry over into the next start.
            original.amps = 0;
            original.rpms = 0;
            original.tractiveEffort = 0;
            loco.mainGeneratorCurrent = 0;
            loco.mainGeneratorVoltage = 0;
            loco.generatorExcitationCurrent = 0;
            loco.rateControlVoltage = 0;
        }

        /// <summary>
        /// Maps starting tractive effort values to the appropriate GP38-2 gear ratio.
        /// Different TSW locomotive types use different starting TE values, and this
        /// method automatically matches them to the corresponding gear configuration
        /// for authentic speed/torque characteristics.
        /// </summary>
        private static GearRatio GetGearRatioFromStartingTE(int startingTE)
        {
            // Map starting tractive effort values to GP38-2 gear ratios
            foreach (var gear in gearRatios)
            {
                // The first gear within 5000 of the input wins. Tabled values are 5200 to 6400
                // apart, so each input matches at most one gear.
                if (Mathf.Abs(gear.tractiveEffortAtMinSpeed - startingTE) < STARTING_TE_TOLERANCE)
                {
                    // Returns a shared table entry; changing its fields alters the gear for every
                    // locomotive.
                    return gear;
                }
            }
            
            // Default to Low gear if no match found
            return gearRatios[DEFAULT_GEAR_RATIO_INDEX]; // Low
        }

        #endregion

        #region Configuration Arrays

        /// <summary>
        /// Index is the throttle notch 0..8; the three notch tables must keep the same length.
        /// </summary>
        private static readonly float[] notchToRPM = new float[] { 315f, 362f, 425f, 487f, 550f, 613f, 675f, 738f, 900f };
        private static readonly float[] notchToPowerPercent = new float[] { 0f, 0.045f, 0.125f, 0.225f, 0.34f, 0.48f, 0.64f, 0.82f, 1f };
        private static readonly float[] notchToFuelGPH = new float[] { 6f, 18f, 32f, 58f, 89f, 132f, 183f, 248f, 285f };

        /// <summary>
        /// Order matters: index 0 is the fallback when no starting TE matches.
        /// </summary>
        private static readonly GearRatio[] gearRatios = new GearRatio[]
        {
            new GearRatio { ratio = 4.133333f, maxSpeed = 65f, minContinuousSpeed = 11.1f, tractiveEffortAtMinSpeed = 83100f },
            new GearRatio { ratio = 3.8125f, maxSpeed = 70f, minContinuousSpeed = 12f, tractiveEffortAtMinSpeed = 76700f },
            new GearRatio { ratio = 3.5294118f, maxSpeed = 76f, minContinuousSpeed = 13f, tractiveEffortAtMinSpeed = 70900f },
            new GearRatio { ratio = 3.2777777f, maxSpeed = 82f, minContinuousSpeed = 14f, tractiveEffortAtMinSpeed = 65900f }
        };

        /// <summary>
        /// Engine RPM values for each throttle notch position.
        /// Based on EMD 645F3B characteristics with a 315-900 RPM range.
        /// Values determine the target engine speed that the governor maintains.
        /// </summary>
        public static float[] NotchToPowerPercent => notchToPowerPercent;
        /// <summary>
        /// These expose the live arrays, so a caller that writes to an element changes the
        /// simulation for every locomotive.
        /// </summary>
        public static float[] NotchToRPM => notchToRPM;
        public static float[] NotchToFuelGPH => notchToFuelGPH;
        
        #endregion

        #region Public Utility Methods

        public static bool HasInstanceData(int instanceId)
        {
            return instanceData.ContainsKey(instanceId);
        }

        public static EnhancedLocomotiveData GetInstanceData(int instanceId)
        {
            // Returns null for an unknown ID rather than creating an entry.
            return instanceData.ContainsKey(instanceId) ? instanceData[instanceId] : null;
        }
        
        /// <summary>
        /// Maintains compatibility with TSW physics system expectations.
        /// This method allows TSW's physics to query current expected amperage,
        /// though the enhanced system automatically manages actual current draw.
        /// </summary>
        public static float CalculateEnhancedAmps(PrimeMover original, float actualPowerPercent, float speedMPH)
        {
            // This method can be called by TSW's physics system
            // NOTE: Our enhanced system already handles amp/power calculations,
            // so this is mainly for compatibility with other systems that might
            // expect specific amperage values for their own calculations.
            return original.amps;
        }

        /// <summary>
        /// Provides fuel consumption rate for external systems that need fuel data.
        /// Returns fuel usage in gallons per second based on current engine load,
        /// allowing integration with TSW's fuel management systems.
        /// </summary>
        public static float CalculateEnhancedFuelConsumption(PrimeMover original)
        {
            // Calculate fuel consumption for external systems that may need it
            if (original.notch < MIN_ACTIVE_NOTCH_INDEX || !original.running) return MIN_FUEL_CONSUMPTION_THRESHOLD;
            
            // Unlike UpdateEngineState this does not use Time.deltaTime, so the result is a rate,
            // not an amount per frame.
            float gph = notchToFuelGPH[original.notch];
            return gph / SECONDS_PER_HOUR; // Convert GPH to GPS
        }

        /// <summary>
        /// Calculates maximum tractive effort based on speed and gear ratio.
        /// At standstill the starting tractive effort of the matched gear ratio is returned;
        /// up to the minimum continuous speed it blends towards the continuous value,
        /// above that the continuous (constant power) curve applies.
        /// </summary>
        public static float CalculateMaxTractiveEffort(float speedMPH, int startingTractiveEffort)
        {
            // An unmatched input falls back to the index 0 gear.
            GearRatio gear = GetGearRatioFromStartingTE(startingTractiveEffort);

            if (speedMPH <= gear.minContinuousSpeed)
            {
                // The 0.1 mph cutoff returns the full starting effort and avoids blending from a
                // near-zero speed.
                if (speedMPH < 0.1f) return gear.tractiveEffortAtMinSpeed;
                float t = Mathf.Clamp01(speedMPH / gear.minContinuousSpeed);
                float continuousTEAtMinSpeed = CalculateContinuousTractiveEffort(gear.minContinuousSpeed);
                // Example for the first gear: 1125000 / 11.1 is about 101351, so at 5.55 mph the
                // blend gives about 92226. This is higher than the starting value, so the curve
                // rises with speed up to the continuous point.
                return Mathf.Lerp(gear.tractiveEffortAtMinSpeed, continuousTEAtMinSpeed, t);
            }

            return CalculateContinuousTractiveEffort(speedMPH);
        }

        /// <summary>
        /// Continuous tractive effort follows a constant power curve (TE × speed is constant).
        /// </summary>
        private static float CalculateContinuousTractiveEffort(float speedMPH)
        {
            if (speedMPH < 0.1f) speedMPH = 0.1f;
            // The 0.1 floor caps the result at 11.25 million. Example: 20 mph gives 56250.
            return CONTINUOUS_POWER_CONSTANT / speedMPH;
        }

        /// <summary>
        /// Provides comprehensive diagnostic information about all electrical systems.
        /// This method returns a detailed status string showing all major system states,
        /// useful for monitoring real locomotive behavior and debugging electrical issues.
        /// </summary>
        public static string GetDiagnosticInfo(PrimeMover original)
        {
            int instanceId = original.GetInstanceID();
            // No entry is created here, so this can be called before the first physics update
            // without side effects.
            if (!instanceData.ContainsKey(instanceId)) return "Enhanced data not initialized";
            
            var loco = instanceData[instanceId];
            return $"Engine: {(original.running ? "Running" : "Stopped")} | " +
                   $"RPM: {original.rpms:F0} | " +
                   $"Notch: {original.notch} | " +
                   $"TE: {original.tractiveEffort:F0} lbs | " +
                   $"TM: {original.amps:F0}A | " +
                   $"MG: {loco.mainGeneratorCurrent:F0}A @ {loco.mainGeneratorVoltage:F0}V | " +
                   $"Excite: {loco.generatorExcitationCurrent:F0}A | " +
                   $"Connection: {(loco.motorsInSeriesParallel ? "S-P" : "P")} | " +
                   $"LR: {loco.loadRegulatorPosition:P0} | " +
                   $"Fuel: {loco.fuelLevel:F1}%";
        }

        /// <summary>
        /// Removes stale instance data to prevent memory leaks during gameplay.
        /// Called periodically to clean up references to destroyed locomotives
        /// and ensure optimal performance over long gameplay sessions.
        /// </summary>
        private static void CleanupOldInstances()
        {
            float currentTime = Time.time;
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws InvalidOperationException.
            List<int> toRemove = new List<int>();
            
            foreach (var kvp in lastUpdateTime)
            {
                // An entry is dropped after 120 s without a CalculateEnhancedTractiveEffort call,
                // so a locomotive paused that long loses its fuel level and control state and
                // restarts from defaults.
                if (currentTime - kvp.Value > INSTANCE_DATA_TIMEOUT_SECONDS) // Remove after 2 minutes of inactivity
                {
                    toRemove.Add(kvp.Key);
                }
            }
            
            foreach (int id in toRemove)
            {
                instanceData.Remove(id);
                lastUpdateTime.Remove(id);
            }
        }
        
        public static void CleanupInstance(int instanceId)
        {
            // Both dictionaries must be cleared together so that the timestamp sweep and the data
            // lookup stay in step.
            instanceData.Remove(instanceId);
            lastUpdateTime.Remove(instanceId);
        }
        
        public static void CleanupAll()
        {
            instanceData.Clear();
            lastUpdateTime.Clear();
        }

        #endregion
    }

    /// <summary>
    /// GP38-2 specific gear ratio configuration.
    /// Each ratio defines different speed/tractive effort trade-offs for various
    /// operating conditions including initial acceleration, high-speed cruise,
    /// and maximum starting capability.
    /// </summary>
    public class GearRatio
    {
        public float ratio;                      // Numerical ratio value
        public float maxSpeed;                   // Maximum recommended speed in MPH
        public float minContinuousSpeed;         // Minimum speed for continuous operation
        /// <summary>
        /// Matched against the PrimeMover starting tractive effort with a 5000 tolerance, and
        /// returned as the standstill effort.
        /// </summary>
        public float tractiveEffortAtMinSpeed;  // Maximum tractive effort available
    }
    
    /// <summary>
    /// Enhanced data structure storing real-time state for each GP38-2 locomotive instance.
    /// Tracks all major electrical systems, engine parameters, and control positions
    /// that are too complex for TSW's PrimeMover class to handle natively.
    /// Each property is organized by logical system groupings for easier understanding.
    /// </summary>
    public class EnhancedLocomotiveData
    {
        [Header("Engine State")]
        public float engineRPM = 315f;             // Current engine RPM
        public float fuelLevel = 100f;             // Fuel tank percentage (0-100%)
        public float horsepower = 0f;              // Current horsepower output
        
        [Header("Electrical System")]
        public float mainGeneratorVoltage = 0f;    // Main generator output voltage (0-1250V)
        public float mainGeneratorCurrent = 0f;    // Main generator output current (0-4000A)
        public float generatorExcitationCurrent = 0f; // Field current being applied
        public float motorCurrent = 0f;            // Traction motor current
        public float tractiveEffort = 0f;          // Calculated tractive effort
        
        [Header("Control Systems")]
        public float rateControlVoltage = 0f;      // RCPC reference voltage
        public float loadRegulatorPosition = 0f;   // LR position (0.0 to 1.0)
        /// <summary>
        /// True means series-parallel; it starts true to match the low-speed connection before the
        /// first update.
        /// </summary>
        public bool motorsInSeriesParallel = true; // Motor connection mode
        
        [Header("Auxiliary Systems")]
        public float d14AlternatorVoltage = 0f;    // D-14 alternator output
        public float auxiliaryVoltage = 0f;        // 74V auxiliary system
        
        [Header("Train Data")]
        public float currentSpeed = 0f;            // Current locomotive speed (MPH)
        
        /// <summary>
        /// Null until the first running update, so readers must handle a missing gear on a fresh or
        /// stopped entry.
        /// </summary>
        public GearRatio currentGear;              // Active gear ratio configuration
    }
}
