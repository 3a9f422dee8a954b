/*
 * Sets the MILNP key from two other keys. While EngRun is true, MILNP is forced false; while
 * EngRun is false, MILNP is the inverse of isoswitchkv. Start subscribes to EngRun with an initial
 * update, and each EngRun change subscribes to or drops isoswitchkv. As a result, the iso switch
 * drives MILNP only while the engine is off.
 */
using UnityEngine;
using KeyValue.Runtime;
using Serilog;
using System;

namespace GP38Scripts
{
    public class MILController : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<MILController>();
        private KeyValueObject keyValueObject;

        private const string ENG_RUN_KEY = "EngRun";
        private const string ISO_SWITCH_KEY = "isoswitchkv";
        private const string MIL_NP_KEY = "MILNP";

        // Observer storage
        private IDisposable engRunObserver;
        private IDisposable isoSwitchObserver;

        void Start()
        {
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                _logger.Error("MILController: KeyValueObject not found in parent");
                return;
            }

            // Start observing EngRun
            engRunObserver = keyValueObject.Observe(ENG_RUN_KEY, OnEngRunChanged, initialUpdate: true);
        }

        private void OnEngRunChanged(Value engRunValue)
        {
            // Non-bool or missing values count as the engine being off.
            bool engRun = engRunValue.BoolValueOrDefault(false);
            if (engRun)
            {
                // Engine running - force MILNP off and unsubscribe isoswitchkv
                StopMonitoringIsoSwitch();
                SetMILNP(false);
            }
            else
            {
                // Engine off - continuously monitor isoswitchkv
                StartMonitoringIsoSwitch();
            }
        }

        private void StartMonitoringIsoSwitch()
        {
            if (isoSwitchObserver != null) return; // Already monitoring

            // The initial update lets OnIsoSwitchChanged set MILNP to true or false straight away.
            isoSwitchObserver = keyValueObject.Observe(ISO_SWITCH_KEY, OnIsoSwitchChanged, initialUpdate: true);

            // Check current state immediately
            bool isoSwitchOn = keyValueObject[ISO_SWITCH_KEY].BoolValueOrDefault(false);
            if (!isoSwitchOn)
            {
                SetMILNP(true);
            }
        }

        private void StopMonitoringIsoSwitch()
        {
            if (isoSwitchObserver != null)
            {
                isoSwitchObserver.Dispose();
                // Cleared so that the next engine stop can get past the guard in
                // StartMonitoringIsoSwitch and subscribe again.
                isoSwitchObserver = null;
            }
        }

        /// <summary>
        /// Example: with the engine off, an iso switch that is false or missing gives MILNP true,
        /// and a switch that is true gives MILNP false.
        /// </summary>
        private void OnIsoSwitchChanged(Value isoSwitchValue)
        {
            bool isoSwitchOn = isoSwitchValue.BoolValueOrDefault(false);
            if (!isoSwitchOn)
            {
                SetMILNP(true);
            }
            else
            {
                SetMILNP(false);
            }
        }

        private void SetMILNP(bool state)
        {
            // Writes on every call, even when MILNP already holds that value.
            keyValueObject[MIL_NP_KEY] = Value.Bool(state);
            _logger.Verbose("MILController: MILNP set to {State}", state);
        }

        private void OnDestroy()
        {
            engRunObserver?.Dispose();
            isoSwitchObserver?.Dispose();
        }
    }
}
