/*
 * Offsets this object's local position along up to three axes, each driven by its own float key.
 * The local position captured in Start is the baseline, and every key value is an offset added to
 * it. An axis whose key name is empty is not observed and starts with offset 0. Each change
 * callback rebuilds the other two offsets from the current position minus the baseline, so
 * changing one axis leaves the other two where they are.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class KeyValuePositionHandler : MonoBehaviour
    {
        [Header("KeyValue Settings")]
        public string keyXValue;
        public string keyYValue;
        public string keyZValue;

        [Header("UI Display Settings")]
        public bool showInUI = true;
        public int displayOrder = 0;
        public string sectionHeader = "";
        public string tooltipText = "";

        [Header("Slider Titles")]
        public string xSliderTitle = "Left/Right";
        public string ySliderTitle = "Up/Down";
        public string zSliderTitle = "Rear/Front";

        [Header("Slider Ranges")]
        public float xMinValue = -1.0f;
        public float xMaxValue = 1.0f;
        public float yMinValue = -1.0f;
        public float yMaxValue = 1.0f;
        public float zMinValue = -1.0f;
        public float zMaxValue = 1.0f;

        [Header("Precision")]
        public int decimalPlaces = 2;

        private KeyValueObject keyValueObject;
        private System.IDisposable keyXObserver;
        private System.IDisposable keyYObserver;
        private System.IDisposable keyZObserver;
        /// <summary>
        /// This is the local position at Start. All offsets are relative to it, and it is never
        /// updated afterwards.
        /// </summary>
        private Vector3 initialPosition;

        private void Start()
        {
            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
            // Captured before any key is observed, since every callback measures its offsets
            // against it.
            initialPosition = transform.localPosition;
            
            if (keyValueObject != null)
            {
                if (!string.IsNullOrEmpty(keyXValue))
                {
                    keyXObserver = keyValueObject.Observe(keyXValue, OnKeyXChanged, initialUpdate: true);
                }
                if (!string.IsNullOrEmpty(keyYValue))
                {
                    keyYObserver = keyValueObject.Observe(keyYValue, OnKeyYChanged, initialUpdate: true);
                }
                if (!string.IsNullOrEmpty(keyZValue))
                {
                    keyZObserver = keyValueObject.Observe(keyZValue, OnKeyZChanged, initialUpdate: true);
                }
                InitializeState();
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        private void InitializeState()
        {
            // Axes without a key keep offset 0, as do keys whose value is missing or not a float.
            float xValue = 0f, yValue = 0f, zValue = 0f;
            if (!string.IsNullOrEmpty(keyXValue))
            {
                xValue = keyValueObject.Get(keyXValue).FloatValueOrDefault(0f);
            }
            if (!string.IsNullOrEmpty(keyYValue))
            {
                yValue = keyValueObject.Get(keyYValue).FloatValueOrDefault(0f);
            }
            if (!string.IsNullOrEmpty(keyZValue))
            {
                zValue = keyValueObject.Get(keyZValue).FloatValueOrDefault(0f);
            }
            SetObjectPosition(xValue, yValue, zValue);
        }

        private void OnKeyXChanged(Value value)
        {
            float xValue = value.FloatValueOrDefault(0f);
            Vector3 currentPosition = transform.localPosition;
            // Example: baseline (1, 2, 3), current (1.5, 2.2, 3) and a new X value of 0.3 give
            // offsets (0.3, 0.2, 0) and a position of (1.3, 2.2, 3).
            SetObjectPosition(xValue, currentPosition.y - initialPosition.y, currentPosition.z - initialPosition.z);
        }

        private void OnKeyYChanged(Value value)
        {
            float yValue = value.FloatValueOrDefault(0f);
            Vector3 currentPosition = transform.localPosition;
            SetObjectPosition(currentPosition.x - initialPosition.x, yValue, currentPosition.z - initialPosition.z);
        }

        private void OnKeyZChanged(Value value)
        {
            float zValue = value.FloatValueOrDefault(0f);
            Vector3 currentPosition = transform.localPosition;
            SetObjectPosition(currentPosition.x - initialPosition.x, currentPosition.y - initialPosition.y, zValue);
        }

        private void SetObjectPosition(float xOffset, float yOffset, float zOffset)
        {
            // Offsets are in the parent's space, because localPosition is used for both the
            // baseline and the result.
            transform.localPosition = initialPosition + new Vector3(xOffset, yOffset, zOffset);
        }

        private void OnDestroy()
        {
            // Observers stay null for axes with no key, hence the null-conditional calls.
            keyXObserver?.Dispose();
            keyYObserver?.Dispose();
            keyZObserver?.Dispose();
        }
    }
}
