/*
 * Every frame, reads one local Euler angle and writes a pair of flags to a key-value object. When
 * the angle lies outside the configured range, it writes int 1 and bool true; inside the range,
 * int 0 and bool false. All angles are normalized to [0, 360) before comparing. A range whose
 * start exceeds its end is treated as wrapping through 0. Nothing is written unless both key names
 * are set.
 */
using UnityEngine;

namespace GP38Scripts
{
    public class RotationMaterialChangerTrigger : MonoBehaviour
    {
        public enum RotationAxis { X, Y, Z }

        public RotationAxis axisToMonitor = RotationAxis.Y;

        /// <summary>
        /// Degrees, inclusive bound. Negative or large values are allowed, since they are
        /// normalized before comparing.
        /// </summary>
        public float rotationStart;

        /// <summary>
        /// Degrees, inclusive bound. If it normalizes below the start, the range wraps through 0.
        /// </summary>
        public float rotationEnd;

        public string keyValueNameInt; // Needs to be set per trigger

        public string keyValueNameBool; // Needs to be set per trigger

        private KeyValue.Runtime.KeyValueObject keyValueObject;

        private void Start()
        {
            // Searches this object, then its children, then its parents.
            keyValueObject = GetComponent<KeyValue.Runtime.KeyValueObject>() ??
                             GetComponentInChildren<KeyValue.Runtime.KeyValueObject>() ??
                             GetComponentInParent<KeyValue.Runtime.KeyValueObject>();

            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        private void Update()
        {
            float currentRotation = GetCurrentRotation();

            if (IsRotationOutsideRange(currentRotation))
            {
                // Both flags are written every frame, not only when the result changes.
                if (keyValueObject != null && !string.IsNullOrEmpty(keyValueNameInt) && !string.IsNullOrEmpty(keyValueNameBool))
                {
                    keyValueObject.Set(keyValueNameInt, KeyValue.Runtime.Value.Int(1));
                    keyValueObject.Set(keyValueNameBool, KeyValue.Runtime.Value.Bool(true));
                }
            }
            else
            {
                if (keyValueObject != null && !string.IsNullOrEmpty(keyValueNameInt) && !string.IsNullOrEmpty(keyValueNameBool))
                {
                    keyValueObject.Set(keyValueNameInt, KeyValue.Runtime.Value.Int(0));
                    keyValueObject.Set(keyValueNameBool, KeyValue.Runtime.Value.Bool(false));
                }
            }
        }

        private float GetCurrentRotation()
        {
            switch (axisToMonitor)
            {
                case RotationAxis.X:
                    return transform.localEulerAngles.x;
                case RotationAxis.Y:
                    return transform.localEulerAngles.y;
                case RotationAxis.Z:
                    return transform.localEulerAngles.z;
                default:
                    // Unreachable with the three enum values, but keeps the method returning a
                    // value.
                    return transform.localEulerAngles.y; // Default to Y axis if something goes wrong
            }
        }

        private bool IsRotationOutsideRange(float currentRotation)
        {
            // Unity reports localEulerAngles within 0–360, so normalizing mainly affects the
            // configured bounds.
            float normalizedCurrent = NormalizeAngle(currentRotation);
            float normalizedStart = NormalizeAngle(rotationStart);
            float normalizedEnd = NormalizeAngle(rotationEnd);

            // Plain range example: start 10, end 80, current 90 is outside. Wrapped example: start
            // 300, end 30 covers 300–360 and 0–30, so 100 is outside and 10 is inside.
            if (normalizedStart <= normalizedEnd)
            {
                // Outside range if current rotation is less than start or greater than end
                return normalizedCurrent < normalizedStart || normalizedCurrent > normalizedEnd;
            }
            else
            {
                // Outside range if current rotation is greater than end and less than start
                return normalizedCurrent > normalizedEnd && normalizedCurrent < normalizedStart;
            }
        }

        private float NormalizeAngle(float angle)
        {
            // C# % keeps the sign of the dividend: -30 % 360 is -30, which the next step turns
            // into 330.
            angle %= 360;
            if (angle < 0)
            {
                angle += 360;
            }
            return angle;
        }
    }
}
