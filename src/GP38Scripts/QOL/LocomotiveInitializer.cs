/*
 * Runs a one-time, three-phase startup sequence on the parent locomotive's KeyValueObject. After a
 * delay it writes a set of switch keys and EngStart, waits for EngRun to turn true, then writes
 * the running values and marks HasInitialized. Start launches the sequence only when the component
 * switch and mod settings allow it and HasInitialized is not already true. The two context-menu
 * methods rerun the sequence or clear the stored flag by hand.
 */
using System;
using System.Collections;
using KeyValue.Runtime;
using Serilog;
using UnityEngine;
using ILogger = Serilog.ILogger;

namespace GP38Scripts.QOL
{
	public class LocomotiveInitializer : MonoBehaviour
	{
		private static readonly ILogger _logger = Log.ForContext<LocomotiveInitializer>();

		[Header("Initialization Settings")]
		[Tooltip("Delay in seconds before starting initialization")]
		public float initializationDelay = 3f;

		[Tooltip("Enable/disable this initializer")]
		public bool enableInitializer = true;

		/// <summary>
		/// This is set once in Start. If it is null, the component stays idle, since
		/// ForceInitialize also checks it.
		/// </summary>
		private KeyValueObject locomotiveKeyValueObject;
		private bool hasRunInitialization = false;

		private void Start()
		{
			locomotiveKeyValueObject = GetComponentInParent<KeyValueObject>();

			if (locomotiveKeyValueObject == null)
			{
				_logger.Error("LocomotiveInitializer: Could not find KeyValueObject on parent locomotive");
				return;
			}

			if (enableInitializer && ShouldInitialize())
			{
				StartCoroutine(InitializeLocomotive());
			}
		}

		/// <summary>
		/// hasRunInitialization is checked first, so this instance never starts a second run on its
		/// own. When ModLoader.settings is null, the settings check is skipped. A missing or false
		/// HasInitialized means a run is needed.
		/// </summary>
		private bool ShouldInitialize()
		{
			if (hasRunInitialization) return false;

			if (ModLoader.settings != null && !ModLoader.settings.enableLocomotiveInitializer)
			{
				_logger.Information("LocomotiveInitializer: Locomotive initialization disabled in mod settings");
				return false;
			}

			Value hasInitializedValue = locomotiveKeyValueObject.Get("HasInitialized");

			bool shouldInit = (hasInitializedValue.IsNull || !hasInitializedValue.BoolValue);

			_logger.Verbose("LocomotiveInitializer: Locomotive initialization check - HasInitialized: {HasInitialized}, ShouldInit: {ShouldInit}", hasInitializedValue.BoolValue, shouldInit);

			return shouldInit;
		}

		private IEnumerator InitializeLocomotive()
		{
			// The flag is set before the delay, so ShouldInitialize returns false from then on.
			hasRunInitialization = true;
			_logger.Information("LocomotiveInitializer: Starting locomotive initialization for {LocomotiveName}", gameObject.name);

			yield return new WaitForSeconds(initializationDelay);

			if (locomotiveKeyValueObject == null)
			{
				_logger.Warning("LocomotiveInitializer: KeyValueObject became null during initialization wait");
				yield break;
			}

			// If phase 1 throws, the run stops here and HasInitialized stays unset, so a later
			// instance's Start still qualifies.
			bool phase1Success = SetInitialStartupValues();
			if (!phase1Success)
			{
				yield break;
			}

			_logger.Information("LocomotiveInitializer: Phase 2 - Waiting for EngRun to become true");

			// Phase 3 runs after this returns, whether EngRun was seen, the wait timed out or the
			// KeyValueObject went null.
			yield return StartCoroutine(WaitForEngRun());

			bool phase3Success = SetFinalRunningValues();
			if (phase3Success)
			{
				_logger.Information("LocomotiveInitializer: Locomotive initialization complete for {LocomotiveName}", gameObject.name);
			}
		}

		private bool SetInitialStartupValues()
		{
			try
			{
				_logger.Information("LocomotiveInitializer: Phase 1 - Setting initial startup values");

				// Phase 1 and phase 3 differ in isoswitchkv (true, then false) and CSGFSwitch
				// (false, then true). EngStart is written only here.
				locomotiveKeyValueObject["isoswitchkv"] = Value.Bool(true);
				locomotiveKeyValueObject["CSER"] = Value.Bool(true);
				locomotiveKeyValueObject["CSGFSwitch"] = Value.Bool(false);
				locomotiveKeyValueObject["CSCFP"] = Value.Bool(true);
				locomotiveKeyValueObject["EngStart"] = Value.Bool(true);

				_logger.Information("LocomotiveInitializer: Phase 1 complete - Initial startup values set");
				return true;
			}
			catch (Exception e)
			{
				_logger.Error("LocomotiveInitializer: Error in Phase 1 initialization: {ErrorMessage}", e.Message);
				return false;
			}
		}

		private bool SetFinalRunningValues()
		{
			try
			{
				_logger.Information("LocomotiveInitializer: Phase 3 - Setting final running values");

				locomotiveKeyValueObject["isoswitchkv"] = Value.Bool(false);
				locomotiveKeyValueObject["CSER"] = Value.Bool(true);
				locomotiveKeyValueObject["CSGFSwitch"] = Value.Bool(true);
				locomotiveKeyValueObject["CSCFP"] = Value.Bool(true);
				// HasInitialized is written last, so an exception in any earlier write leaves the
				// locomotive eligible for another run, while the earlier writes remain.
				locomotiveKeyValueObject["HasInitialized"] = Value.Bool(true);

				return true;
			}
			catch (Exception e)
			{
				_logger.Error("LocomotiveInitializer: Error in Phase 3 initialization: {ErrorMessage}", e.Message);
				return false;
			}
		}

		private IEnumerator WaitForEngRun()
		{
			// elapsed adds the nominal 0.5 seconds per poll, not measured time, so the 30-second
			// timeout allows 60 checks.
			float timeout = 30f;
			float elapsed = 0f;

			while (elapsed < timeout)
			{
				if (locomotiveKeyValueObject == null)
				{
					_logger.Warning("LocomotiveInitializer: KeyValueObject became null while waiting for EngRun");
					yield break;
				}

				Value engRunValue = locomotiveKeyValueObject.Get("EngRun");
				if (!engRunValue.IsNull && engRunValue.BoolValue)
				{
					_logger.Information("LocomotiveInitializer: EngRun detected as true, proceeding to final phase");
					yield break;
				}

				elapsed += 0.5f;
				yield return new WaitForSeconds(0.5f);
			}

			_logger.Warning("LocomotiveInitializer: Timeout waiting for EngRun after {Timeout} seconds, proceeding anyway", timeout);
		}

		[ContextMenu("Force Initialize")]
		public void ForceInitialize()
		{
			if (locomotiveKeyValueObject != null)
			{
				hasRunInitialization = false;
				StartCoroutine(InitializeLocomotive());
			}
		}

		[ContextMenu("Reset Initialization Flag")]
		public void ResetInitializationFlag()
		{
			if (locomotiveKeyValueObject != null)
			{
				locomotiveKeyValueObject["HasInitialized"] = Value.Bool(false);
				hasRunInitialization = false;
				_logger.Information("LocomotiveInitializer: Reset HasInitialized flag");
			}
		}
	}
}
