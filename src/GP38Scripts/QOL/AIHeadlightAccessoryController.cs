/*
 * Mirrors a locomotive's headlight state onto configurable keys of the parent KeyValueObject, but
 * only while AutoEngineerStatus reports an active mode that is enabled here. A headlight observer
 * set up in Start and a per-frame Update both lead into UpdateAccessoryStates. That method reads
 * the mode, decides whether the front and rear ends are bright, and computes a boolean state and
 * an integer value for each end. UpdateAccessoryStates writes keys only when a computed value
 * differs from its cached one, so frontAccessoryActive, rearAccessoryActive and the two cached
 * integers must track what was last written. Static setters change the mode switches on every
 * controller found in the scene. The other public methods edit the key lists or write keys
 * directly for testing.
 */
using System;
using System.Collections.Generic;
using KeyValue.Runtime;
using Serilog;
using UnityEngine;
using Game.Messages;
using RollingStock.Controls;
using ILogger = Serilog.ILogger;

namespace GP38Scripts.QOL
{
	public class AIHeadlightAccessoryController : MonoBehaviour
	{
		/// <summary>
		/// The setters skip null or empty entries, so blank inspector slots write nothing.
		/// </summary>
		[Header("Boolean Accessory KeyValues")]
		[SerializeField] private string[] frontAccessoryKeys = new string[0];
		[SerializeField] private string[] rearAccessoryKeys = new string[0];

		[Header("Integer Accessory KeyValues")]
		[SerializeField] private string[] frontIntegerKeys = new string[0];
		[SerializeField] private string[] rearIntegerKeys = new string[0];

		/// <summary>
		/// The AI values are used only while an enabled mode is active and that end is bright. The
		/// non-AI values are written only after the engineer turns off, and only to ends that were
		/// written before.
		/// </summary>
		[Header("Integer Values")]
		[SerializeField] private int frontIntegerValueNonAI = 0;
		[SerializeField] private int frontIntegerValueAI = 1;
		[SerializeField] private int rearIntegerValueNonAI = 0;
		[SerializeField] private int rearIntegerValueAI = 1;

		/// <summary>
		/// ShouldControlAccessories picks one of these by mode number: 1 reads the road switch, 2
		/// the yard switch and 3 the waypoint switch.
		/// </summary>
		[Header("AI Mode Settings")]
		[SerializeField] private bool enableInRoadMode = true;
		[SerializeField] private bool enableInYardMode = false;
		[SerializeField] private bool enableInWaypointMode = true;

		/// <summary>
		/// These are serialized only for display. The headlight callback and every update overwrite
		/// them, so values set in the inspector are never used.
		/// </summary>
		[SerializeField] private HeadlightToggleLogic.State currentHeadlightState;
		[SerializeField] private int currentAIMode;

		[Header("Debug Info")]
		[SerializeField] private bool showDebugInfo = false;

		/// <summary>
		/// These hold the boolean last written to each end's keys. Each new state is compared
		/// against them, so unchanged keys are not rewritten.
		/// </summary>
		[SerializeField] private bool frontAccessoryActive;
		[SerializeField] private bool rearAccessoryActive;

		private KeyValueObject _keyValueObject;
		private AutoEngineerStatus _autoEngineerStatus;
		private IDisposable _headlightObserver;
		private ILogger _logger;

		/// <summary>
		/// _lastHeadlightState and _lastAIMode exist only to log changes. They are not updated
		/// while showDebugInfo is off.
		/// </summary>
		private HeadlightToggleLogic.State _lastHeadlightState = HeadlightToggleLogic.State.Off;
		private int _lastAIMode = 0;
		private bool _lastFrontAccessoryState = false;
		private bool _lastRearAccessoryState = false;

		/// <summary>
		/// Starts at -1 so the first evaluation with the engineer on always writes the integer
		/// keys, even when the new value is 0.
		/// </summary>
		private int _currentFrontIntegerValue = -1;
		private int _currentRearIntegerValue = -1;

		/// <summary>
		/// The component disables itself when no KeyValueObject is above it, so Update never runs.
		/// An AutoEngineerStatus is added if one is missing, because every update reads the mode
		/// from it.
		/// </summary>
		private void Start()
		{
			_logger = Log.ForContext<AIHeadlightAccessoryController>();

			_keyValueObject = GetComponentInParent<KeyValueObject>();
			if (_keyValueObject == null)
			{
				_logger.Error("AIHeadlightAccessoryController: No KeyValueObject found in parent!");
				enabled = false;
				return;
			}

			_autoEngineerStatus = GetComponent<AutoEngineerStatus>();
			if (_autoEngineerStatus == null)
			{
				_autoEngineerStatus = gameObject.AddComponent<AutoEngineerStatus>();
				_logger.Information("AIHeadlightAccessoryController: Added AutoEngineerStatus component");
			}

			// Observing last means the initial callback runs with both components in place. If
			// AutoEngineerStatus has not read a mode yet, that first call sees mode 0 and treats
			// the engineer as off: the booleans stay false and the integers stay -1, so nothing is
			// written.
			StartObservingHeadlights();

			_logger.Information("AIHeadlightAccessoryController: Initialized successfully");
		}

		private void OnDestroy()
		{
			if (_headlightObserver != null)
			{
				_headlightObserver.Dispose();
				_headlightObserver = null;
			}
		}

		/// <summary>
		/// Mode changes are seen only by polling AutoEngineerStatus here, since only the headlight
		/// key raises a callback.
		/// </summary>
		private void Update()
		{
			if (_keyValueObject == null || _autoEngineerStatus == null) return;

			UpdateAccessoryStates();
		}

		private void StartObservingHeadlights()
		{
			string headlightKey = PropertyChange.KeyForControl(PropertyChange.Control.Headlights);

			// initialUpdate makes the callback fire once at subscription, so the headlight state
			// is set before the first accessory update.
			_headlightObserver = _keyValueObject.Observe(headlightKey, OnHeadlightStateChanged, initialUpdate: true);

			_logger.Debug("Started observing headlight key: {HeadlightKey}", headlightKey);
		}

		/// <summary>
		/// The passed value is ignored; the state is read again through
		/// HeadlightToggleLogic.GetHeadlightState.
		/// </summary>
		private void OnHeadlightStateChanged(Value value)
		{
			currentHeadlightState = HeadlightToggleLogic.GetHeadlightState(_keyValueObject);

			if (showDebugInfo && currentHeadlightState != _lastHeadlightState)
			{
				_logger.Debug("Headlight state changed: {OldState} -> {NewState}", _lastHeadlightState, currentHeadlightState);
				_lastHeadlightState = currentHeadlightState;
			}

			UpdateAccessoryStates();
		}

		/// <summary>
		/// This runs from both Update and the headlight callback, so it can run twice in one frame.
		/// The change checks make a repeat call with the same inputs write nothing.
		/// </summary>
		private void UpdateAccessoryStates()
		{
			currentAIMode = _autoEngineerStatus.GetMode();

			if (showDebugInfo && currentAIMode != _lastAIMode)
			{
				_logger.Debug("AI Mode changed: {OldMode} -> {NewMode}", _lastAIMode, currentAIMode);
				_lastAIMode = currentAIMode;
			}

			// The engineer-off case is tested first, so the second branch below covers only an
			// active engineer whose mode is disabled or outside 1 to 3.
			bool isAIActive = _autoEngineerStatus.IsActive();

			bool shouldControlAccessories = ShouldControlAccessories();

			bool frontHeadlightBright = IsFrontHeadlightBright();

			bool rearHeadlightBright = IsRearHeadlightBright();

			bool newFrontAccessoryState;
			bool newRearAccessoryState;
			int newFrontIntegerValue;
			int newRearIntegerValue;

			// When the engineer is off, what it switched on goes off and the integer keys it wrote
			// take their non-AI values; keys it never wrote (still -1) are left as they are.
			if (!isAIActive)
			{
				newFrontAccessoryState = false;
				newRearAccessoryState = false;
				newFrontIntegerValue = _currentFrontIntegerValue == -1 ? -1 : frontIntegerValueNonAI;
				newRearIntegerValue = _currentRearIntegerValue == -1 ? -1 : rearIntegerValueNonAI;
			}
			else if (!shouldControlAccessories)
			{
				// Unlike the engineer-off branch, this one writes 0 instead of the non-AI values,
				// and writes it even to ends still at -1. Example: with yard mode disabled and
				// mode 2, both integer key sets get 0 on the first pass.
				newFrontAccessoryState = false;
				newRearAccessoryState = false;
				newFrontIntegerValue = 0;
				newRearIntegerValue = 0;

				if (showDebugInfo && (frontAccessoryActive || rearAccessoryActive))
				{
					_logger.Debug("AI mode {Mode} active but accessories disabled - forcing accessories off", currentAIMode);
				}
			}
			else
			{
				// Each end follows its own headlight: RFFR turns both ends on, FF only the front
				// and RR only the rear.
				newFrontAccessoryState = frontHeadlightBright;
				newRearAccessoryState = rearHeadlightBright;
				// An integer key gets the AI value while its headlight is bright and 0 otherwise;
				// for example frontIntegerValueAI 1 gives 1 with FF and 0 with
				// RR.
				newFrontIntegerValue = frontHeadlightBright ? frontIntegerValueAI : 0;
				newRearIntegerValue = rearHeadlightBright ? rearIntegerValueAI : 0;
			}

			// Each of the four writes below depends on a difference from its cache, and the cache
			// is updated right after writing. A value written to these keys by anything else is
			// therefore not put back until the computed value changes again.
			if (newFrontAccessoryState != frontAccessoryActive)
			{
				SetAccessoryKeyValues(frontAccessoryKeys, newFrontAccessoryState);
				frontAccessoryActive = newFrontAccessoryState;

				if (showDebugInfo)
				{
					_logger.Debug("Front accessory state changed to: {State} (AI Mode: {Mode})", newFrontAccessoryState, currentAIMode);
				}
			}

			if (newRearAccessoryState != rearAccessoryActive)
			{
				SetAccessoryKeyValues(rearAccessoryKeys, newRearAccessoryState);
				rearAccessoryActive = newRearAccessoryState;

				if (showDebugInfo)
				{
					_logger.Debug("Rear accessory state changed to: {State} (AI Mode: {Mode})", newRearAccessoryState, currentAIMode);
				}
			}

			if (newFrontIntegerValue != _currentFrontIntegerValue)
			{
				SetAccessoryIntegerValues(frontIntegerKeys, newFrontIntegerValue);
				_currentFrontIntegerValue = newFrontIntegerValue;

				if (showDebugInfo)
				{
					_logger.Debug("Front integer accessory changed to: {Value} (AI Mode: {Mode})", newFrontIntegerValue, currentAIMode);
				}
			}

			if (newRearIntegerValue != _currentRearIntegerValue)
			{
				SetAccessoryIntegerValues(rearIntegerKeys, newRearIntegerValue);
				_currentRearIntegerValue = newRearIntegerValue;

				if (showDebugInfo)
				{
					_logger.Debug("Rear integer accessory changed to: {Value} (AI Mode: {Mode})", newRearIntegerValue, currentAIMode);
				}
			}
		}

		/// <summary>
		/// This returns false when the engineer is off. Any active mode other than 1, 2 or 3 also
		/// returns false.
		/// </summary>
		private bool ShouldControlAccessories()
		{
			if (!_autoEngineerStatus.IsActive()) return false;

			int mode = _autoEngineerStatus.GetMode();

			return mode switch
			{
				1 => enableInRoadMode,
				2 => enableInYardMode,
				3 => enableInWaypointMode,
				_ => false
			};
		}

		/// <summary>
		/// Bright front means FF or RFFR (front bright); every other state counts as
		/// not bright.
		/// </summary>
		private bool IsFrontHeadlightBright()
		{
			return currentHeadlightState == HeadlightToggleLogic.State.FF ||
				   currentHeadlightState == HeadlightToggleLogic.State.RFFR;
		}

		/// <summary>
		/// This mirrors IsFrontHeadlightBright with RR in place of FF.
		/// </summary>
		private bool IsRearHeadlightBright()
		{
			return currentHeadlightState == HeadlightToggleLogic.State.RR ||
				   currentHeadlightState == HeadlightToggleLogic.State.RFFR;
		}

		/// <summary>
		/// The same boolean goes to every non-empty key, and an empty array writes nothing. No
		/// cache is touched, so callers must update frontAccessoryActive or rearAccessoryActive
		/// themselves.
		/// </summary>
		private void SetAccessoryKeyValues(string[] keys, bool value)
		{
			foreach (string key in keys)
			{
				if (!string.IsNullOrEmpty(key))
				{
					_keyValueObject.Set(key, Value.Bool(value));

					if (showDebugInfo)
					{
						_logger.Debug("Set accessory key {Key} to {Value}", key, value);
					}
				}
			}
		}

		/// <summary>
		/// This is the integer counterpart of SetAccessoryKeyValues; it does not touch
		/// _currentFrontIntegerValue or _currentRearIntegerValue.
		/// </summary>
		private void SetAccessoryIntegerValues(string[] keys, int value)
		{
			foreach (string key in keys)
			{
				if (!string.IsNullOrEmpty(key))
				{
					_keyValueObject.Set(key, Value.Int(value));

					if (showDebugInfo)
					{
						_logger.Debug("Set integer key {Key} to {Value}", key, value);
					}
				}
			}
		}

		/// <summary>
		/// The new setting takes effect on each controller's next update. _logger is still null on
		/// controllers whose Start has not run, so the null-conditional is needed. Controllers on
		/// inactive objects are not found and keep their old setting.
		/// </summary>
		public static void SetRoadModeEnabled(bool enabled)
		{
			var controllers = FindObjectsOfType<AIHeadlightAccessoryController>();
			foreach (var controller in controllers)
			{
				controller.enableInRoadMode = enabled;
				controller._logger?.Debug("Road mode enabled set to: {Enabled}", enabled);
			}
		}

		/// <summary>
		/// Same pattern as SetRoadModeEnabled, for mode 2.
		/// </summary>
		public static void SetYardModeEnabled(bool enabled)
		{
			var controllers = FindObjectsOfType<AIHeadlightAccessoryController>();
			foreach (var controller in controllers)
			{
				controller.enableInYardMode = enabled;
				controller._logger?.Debug("Yard mode enabled set to: {Enabled}", enabled);
			}
		}

		/// <summary>
		/// Same pattern as SetRoadModeEnabled, for mode 3.
		/// </summary>
		public static void SetWaypointModeEnabled(bool enabled)
		{
			var controllers = FindObjectsOfType<AIHeadlightAccessoryController>();
			foreach (var controller in controllers)
			{
				controller.enableInWaypointMode = enabled;
				controller._logger?.Debug("Waypoint mode enabled set to: {Enabled}", enabled);
			}
		}

		/// <summary>
		/// Duplicates are not checked. The new key is first written only when the front state next
		/// changes, because writes depend on the cached state.
		/// </summary>
		public void AddFrontAccessoryKey(string key)
		{
			if (string.IsNullOrEmpty(key)) return;

			var newKeys = new List<string>(frontAccessoryKeys) { key };
			frontAccessoryKeys = newKeys.ToArray();
			_logger?.Debug("Added front accessory key: {Key}", key);
		}

		public void AddRearAccessoryKey(string key)
		{
			if (string.IsNullOrEmpty(key)) return;

			var newKeys = new List<string>(rearAccessoryKeys) { key };
			rearAccessoryKeys = newKeys.ToArray();
			_logger?.Debug("Added rear accessory key: {Key}", key);
		}

		/// <summary>
		/// Indexes out of range are ignored. The removed key keeps whatever value it was last
		/// given.
		/// </summary>
		public void RemoveFrontAccessoryKey(int index)
		{
			if (index >= 0 && index < frontAccessoryKeys.Length)
			{
				var keysList = new List<string>(frontAccessoryKeys);
				string removedKey = keysList[index];
				keysList.RemoveAt(index);
				frontAccessoryKeys = keysList.ToArray();
				_logger?.Debug("Removed front accessory key: {Key}", removedKey);
			}
		}

		public void RemoveRearAccessoryKey(int index)
		{
			if (index >= 0 && index < rearAccessoryKeys.Length)
			{
				var keysList = new List<string>(rearAccessoryKeys);
				string removedKey = keysList[index];
				keysList.RemoveAt(index);
				rearAccessoryKeys = keysList.ToArray();
				_logger?.Debug("Removed rear accessory key: {Key}", removedKey);
			}
		}

		/// <summary>
		/// As with the boolean lists, duplicates are allowed, and the key is first written on the
		/// next change of the front integer value.
		/// </summary>
		public void AddFrontIntegerKey(string key)
		{
			if (string.IsNullOrEmpty(key)) return;

			var newKeys = new List<string>(frontIntegerKeys) { key };
			frontIntegerKeys = newKeys.ToArray();
			_logger?.Debug("Added front integer key: {Key}", key);
		}

		public void AddRearIntegerKey(string key)
		{
			if (string.IsNullOrEmpty(key)) return;

			var newKeys = new List<string>(rearIntegerKeys) { key };
			rearIntegerKeys = newKeys.ToArray();
			_logger?.Debug("Added rear integer key: {Key}", key);
		}

		public void RemoveFrontIntegerKey(int index)
		{
			if (index >= 0 && index < frontIntegerKeys.Length)
			{
				var keysList = new List<string>(frontIntegerKeys);
				string removedKey = keysList[index];
				keysList.RemoveAt(index);
				frontIntegerKeys = keysList.ToArray();
				_logger?.Debug("Removed front integer key: {Key}", removedKey);
			}
		}

		public void RemoveRearIntegerKey(int index)
		{
			if (index >= 0 && index < rearIntegerKeys.Length)
			{
				var keysList = new List<string>(rearIntegerKeys);
				string removedKey = keysList[index];
				keysList.RemoveAt(index);
				rearIntegerKeys = keysList.ToArray();
				_logger?.Debug("Removed rear integer key: {Key}", removedKey);
			}
		}

		/// <summary>
		/// This needs Start to have succeeded, because it uses _logger and the cached components
		/// without null checks. It writes only the keys whose computed value differs from the
		/// cache.
		/// </summary>
		public void ForceUpdateAccessories()
		{
			_logger.Debug("Force updating accessories");
			UpdateAccessoryStates();
		}

		/// <summary>
		/// frontAccessoryActive is left unchanged. If the cache is false and this writes true, the
		/// next update also computes false, finds no change and leaves the test value in place.
		/// </summary>
		public void TestFrontAccessories(bool state)
		{
			_logger.Debug("Testing front accessories: {State}", state);
			SetAccessoryKeyValues(frontAccessoryKeys, state);
		}

		public void TestRearAccessories(bool state)
		{
			_logger.Debug("Testing rear accessories: {State}", state);
			SetAccessoryKeyValues(rearAccessoryKeys, state);
		}

		/// <summary>
		/// _currentFrontIntegerValue is not updated, so the test value stays until the computed
		/// front integer changes.
		/// </summary>
		public void TestFrontIntegerAccessories(int value)
		{
			_logger.Debug("Testing front integer accessories: {Value}", value);
			SetAccessoryIntegerValues(frontIntegerKeys, value);
		}

		public void TestRearIntegerAccessories(int value)
		{
			_logger.Debug("Testing rear integer accessories: {Value}", value);
			SetAccessoryIntegerValues(rearIntegerKeys, value);
		}
	}
}
