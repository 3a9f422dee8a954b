/*
 * Polls the parent KeyValueObject every frame for the mode stored in its aiOrders dictionary and
 * exposes it as an integer, with 0 when the object or dictionary is absent.
 */
using KeyValue.Runtime;
using UnityEngine;
using ValueType = KeyValue.Runtime.ValueType;

namespace GP38Scripts.QOL
{
	public class AutoEngineerStatus : MonoBehaviour
	{
		[Header("AutoEngineer Mode")]
		public int currentMode = 0;
		private KeyValueObject _keyValueObject;

		private void Start()
		{
			_keyValueObject = GetComponentInParent<KeyValueObject>();
			if (_keyValueObject == null)
			{
				Debug.LogError("AutoEngineerModeReader: No KeyValueObject found on this GameObject!");
			}
		}

		private void Update()
		{
			ReadAutoEngineerMode();
		}

		private void ReadAutoEngineerMode()
		{
			if (_keyValueObject == null)
			{
				currentMode = 0;
				return;
			}

			Value aiOrders = _keyValueObject["aiOrders"];

			// Any value other than a dictionary resets the mode to 0, so IsActive reports off.
			if (aiOrders.Type != ValueType.Dictionary)
			{
				currentMode = 0;
				return;
			}

			Value mode = aiOrders["mode"];
			currentMode = mode.IntValue;
		}

		public int GetMode()
		{
			return currentMode;
		}

		public bool IsActive()
		{
			return currentMode > 0; // 0 = Off, 1+ = Any active mode
		}
	}
}
