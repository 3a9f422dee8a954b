/*
 * Routes one integer input to one of two integer outputs depending on a boolean. When the boolean
 * is true, output 1 is set to 0 and output 2 carries the integer; when it is false, output 1
 * carries the integer and output 2 is 0. Both inputs are observed from OnEnable until OnDisable.
 * Each callback caches its own value and then rewrites both outputs.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class KeyValueStateConverter : MonoBehaviour
    {
        [Header("Input Settings")]
        [Tooltip("The KeyValue boolean property that determines the direction (e.g., Light_Direction)")]
        public string inputBoolKey;
        
        [Tooltip("The KeyValue integer property that determines the intensity (0-2) (e.g., Light_Intensity)")]
        public string inputIntKey;

        [Header("Output Settings")]
        [Tooltip("The KeyValue integer property for the first output (e.g., Light_Front)")]
        public string outputInt1Key;
        
        [Tooltip("The KeyValue integer property for the second output (e.g., Light_Rear)")]
        public string outputInt2Key;

        private KeyValueObject _keyValueObject;
        private System.IDisposable _inputBoolObserver;
        private System.IDisposable _inputIntObserver;

        /// <summary>
        /// These hold the last value seen for each input, since each callback receives only its own
        /// key's value.
        /// </summary>
        private bool _currentBoolState;
        private int _currentIntValue;

        private void Awake()
        {
            _keyValueObject = GetComponentInParent<KeyValueObject>();
            if (_keyValueObject == null)
            {
                Debug.LogError("KeyValueStateConverter requires a KeyValueObject component on the same GameObject.");
                // Disabling here keeps OnEnable from subscribing through a null KeyValueObject.
                enabled = false;
                return;
            }
        }

        private void OnEnable()
        {
            _inputBoolObserver = _keyValueObject.Observe(inputBoolKey, OnInputBoolChanged, initialUpdate: true);
            _inputIntObserver = _keyValueObject.Observe(inputIntKey, OnInputIntChanged, initialUpdate: true);
        }

        private void OnDisable()
        {
            if (_inputBoolObserver != null)
            {
                // Both observers are released and set to null, so a later OnEnable subscribes
                // afresh without keeping the old ones.
                _inputBoolObserver.Dispose();
                _inputBoolObserver = null;
            }
            if (_inputIntObserver != null)
            {
                _inputIntObserver.Dispose();
                _inputIntObserver = null;
            }
        }

        private void OnInputBoolChanged(Value value)
        {
            _currentBoolState = value.BoolValue;
            UpdateOutputs();
        }

        private void OnInputIntChanged(Value value)
        {
            _currentIntValue = value.IntValue;
            UpdateOutputs();
        }

        private void UpdateOutputs()
        {
            // Example: an input int of 2 with the boolean true writes output 1 = 0 and output 2 =
            // 2; with the boolean false it writes output 1 = 2 and output 2 = 0. Until the int
            // callback has run, the cached int is 0, so both outputs are written as 0.
            if (_currentBoolState)
            {
                _keyValueObject[outputInt1Key] = Value.Int(0);
                _keyValueObject[outputInt2Key] = Value.Int(_currentIntValue);
            }
            else
            {
                _keyValueObject[outputInt1Key] = Value.Int(_currentIntValue);
                _keyValueObject[outputInt2Key] = Value.Int(0);
            }
        }
    }
}
