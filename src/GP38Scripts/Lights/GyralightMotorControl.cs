/*
 * Wobbles a gyralight around its starting local rotation while two key-values on a KeyValueObject
 * are both active. Start records the start rotation and looks for the KeyValueObject in parents,
 * then children, then this object. It then observes each named key. Every callback stores that
 * key's flag and recomputes isActive as the AND of both flags. Update advances a phase and writes
 * the rotation each frame, but only while isActive is true.
 */
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts.Lights
{
    public class GyralightMotorControl : MonoBehaviour
    {
        public float speed = 5.0f;
        public float amplitude = 10.0f;
        public Vector3 upDownAxis = Vector3.up;
        public Vector3 leftRightAxis = Vector3.right;

        [Tooltip("First key-value to observe. Motor will rotate if both this and secondKeyValueName are true or have integer value > 0")]
        public string firstKeyValueName;

        [Tooltip("Second key-value to observe. Motor will rotate if both this and firstKeyValueName are true or have integer value > 0")]
        public string secondKeyValueName;

        /// <summary>
        /// Phase in radians. It only advances while active and is never reset, so the motion
        /// resumes where it stopped.
        /// </summary>
        private float time;
        private Vector3 initialRotation;
        private bool isActive = false;
        private bool firstKeyValueActive = false;
        private bool secondKeyValueActive = false;
        private System.IDisposable firstKeyValueObserver;
        private System.IDisposable secondKeyValueObserver;
        private KeyValueObject keyValueObject;

        void Start()
        {
            initialRotation = transform.localEulerAngles;

            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                keyValueObject = GetComponentInChildren<KeyValueObject>();
            }

            if (keyValueObject == null)
            {
                keyValueObject = GetComponent<KeyValueObject>();
            }

            if (keyValueObject != null)
            {
                // A key with an empty name is never observed, so its flag stays false and the
                // motor cannot run.
                if (!string.IsNullOrEmpty(firstKeyValueName))
                {
                    firstKeyValueObserver = keyValueObject.Observe(firstKeyValueName, OnFirstKeyValueChanged, initialUpdate: true);
                }

                if (!string.IsNullOrEmpty(secondKeyValueName))
                {
                    secondKeyValueObserver = keyValueObject.Observe(secondKeyValueName, OnSecondKeyValueChanged, initialUpdate: true);
                }
            }
            else
            {
                Debug.LogError("KeyValueObject not found or key value names are empty.");
            }

            // Sets isActive from the flags the initial updates already wrote, or false when no key
            // was observed.
            UpdateActiveState();
        }

        void Update()
        {
            if (isActive)
            {
                // Example: speed 5 and amplitude 10. After π/10 s the phase is π/2, which gives an
                // up-down offset of 10 degrees and a left-right offset of 0. Over one cycle the
                // two offsets trace a loop of size amplitude along the two axes.
                time += Time.deltaTime * speed;

                float upDownOffset = Mathf.Sin(time) * amplitude;
                float leftRightOffset = Mathf.Cos(time) * amplitude;

                Vector3 euler = initialRotation;
                euler += upDownAxis * upDownOffset;
                euler += leftRightAxis * leftRightOffset;

                // When isActive turns false nothing is written, so the light stays at its last
                // pose instead of returning to initialRotation.
                transform.localRotation = Quaternion.Euler(euler);
            }
        }

        private void OnDestroy()
        {
            firstKeyValueObserver?.Dispose();
            secondKeyValueObserver?.Dispose();
        }

        private void OnFirstKeyValueChanged(Value value)
        {
            firstKeyValueActive = IsValueActive(value);
            UpdateActiveState();
        }

        private void OnSecondKeyValueChanged(Value value)
        {
            secondKeyValueActive = IsValueActive(value);
            UpdateActiveState();
        }

        /// <summary>
        /// Bool is used as is, and Int and Float count when above 0. A String counts when it parses
        /// as an integer above 0, so "2" is active while "0", "1.5" and "on" are not. Any other
        /// type is inactive.
        /// </summary>
        private bool IsValueActive(Value value)
        {
            if (value.Type == ValueType.Bool)
            {
                return value.BoolValue;
            }
            else if (value.Type == ValueType.Int)
            {
                return value.IntValue > 0;
            }
            else if (value.Type == ValueType.Float)
            {
                return value.FloatValue > 0;
            }
            else if (value.Type == ValueType.String)
            {
                if (int.TryParse(value.StringValue, out int intValue))
                {
                    return intValue > 0;
                }
            }
            return false;
        }

        private void UpdateActiveState()
        {
            isActive = firstKeyValueActive && secondKeyValueActive;
        }
    }
}
