/*
 * Three-position rotary switch (0 off, 1 dim, 2 full) operated by picks or mouse clicks. A plain
 * click steps forward and Shift steps backward. Each change starts an animation toward that
 * state's angle and writes the state int under the configured key. An observer on the same key
 * pulls outside changes back in, keeping state, angle and stored value in step. The subscription
 * is disposed when the object is destroyed.
 */
using KeyValue.Runtime;
using UnityEngine;
using System;

namespace GP38Scripts
{
    [RequireComponent(typeof(BoxCollider))]
    public class RotarySwitchController : MonoBehaviour, IPickable
    {
        private KeyValueObject keyValueObject;
        public Vector3 rotationAxis = Vector3.right; // Assigned a default value in the inspector
        public float offAngle = 0f;  // Assigned a default value in the inspector
        public float dimAngle = 45f;  // Assigned a default value in the inspector
        public float fullAngle = 90f;  // Assigned a default value in the inspector
        public float rotationSpeed = 5f; // Assigned a default value in the inspector
        public string switchName = "Switch"; // Default value; assigned in the inspector
        public string offName = "Off"; // Default value; assigned in the inspector
        public string dimName = "Dim"; // Default value; assigned in the inspector
        public string fullName = "Full"; // Default value; assigned in the inspector
        /// <summary>
        /// Current position. The tooltip text and the next cycling step both read it.
        /// </summary>
        private int switchState = 0; // Initial state is off

        /// <summary>
        /// Key name used both to observe and to store the state. It must be set in the inspector.
        /// </summary>
        public string keyValue;

        /// <summary>
        /// Kept so OnDestroy can end the subscription.
        /// </summary>
        private IDisposable keyValueObserver;

        public float MaxPickDistance => 100f;
        public int Priority => 1;

        public TooltipInfo TooltipInfo
        {
            get
            {
                string state = GetStateText(switchState);
                return new TooltipInfo(switchName, state);
            }
        }
        public PickableActivationFilter ActivationFilter => PickableActivationFilter.All;

        private void Start()
        {
            // Ensure there is a BoxCollider attached
            var collider = GetComponent<BoxCollider>();
            if (collider == null)
            {
                collider = gameObject.AddComponent<BoxCollider>();
            }
            // Made a trigger so the collider does not act as a physical obstacle.
            collider.isTrigger = true;

            // Searches this object, then its children, then its parents; the first match wins.
            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();

            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy");
                return;
            }

            keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);
        }

        private void OnMouseDown()
        {
            // Mouse clicks take the same path as picks, with either Shift key counting as Shift
            // down.
            Activate(new PickableActivateEvent { IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) });
        }

        public void Activate(PickableActivateEvent evt)
        {
            if (evt.IsShiftDown)
            {
                // Backward cycle, e.g. 0 goes to 2 and 2 goes to 1.
                switchState = ToggleStateBackward(switchState);
            }
            else
            {
                // Forward cycle, e.g. 2 wraps to 0.
                switchState = ToggleState(switchState);
            }
            ToggleSwitch(switchState);
        }

        private void ToggleSwitch(int state)
        {
            float targetAngle = GetAngleForState(state);

            // Cancels any rotation still heading to an earlier target before the new one starts.
            StopAllCoroutines();
            StartCoroutine(RotateSwitch(targetAngle));

            keyValueObject.Set(keyValue, Value.Int(state));
        }

        private System.Collections.IEnumerator RotateSwitch(float targetAngle)
        {
            Quaternion initialRotation = transform.localRotation;
            // Builds an absolute local rotation about rotationAxis; it replaces the current
            // rotation rather than adding to it.
            Quaternion targetRotation = Quaternion.AngleAxis(targetAngle, rotationAxis) * Quaternion.identity;

            while (Quaternion.Angle(transform.localRotation, targetRotation) > 0.1f)
            {
                // Each frame moves a fraction of the remaining angle, so the motion slows near the
                // target. At 60 fps with speed 5, that fraction is about 0.083.
                transform.localRotation = Quaternion.Lerp(transform.localRotation, targetRotation, Time.deltaTime * rotationSpeed);
                yield return null;
            }

            // Snaps exactly onto the target once within 0.1 degrees.
            transform.localRotation = targetRotation;
        }

        private void OnKeyValueChanged(Value value)
        {
            // A missing or non-int value falls back to 0 (off).
            switchState = value.IntValueOrDefault(0);  // Add a default value

            ToggleSwitch(switchState);
        }

        private int ToggleState(int currentState)
        {
            switch (currentState)
            {
                case 0: // Off
                    return 1; // Dim
                case 1: // Dim
                    return 2; // Full
                case 2: // Full
                    return 0; // Off
                default:
                    // Any out-of-range state restarts at off.
                    return 0;
            }
        }

        private int ToggleStateBackward(int currentState)
        {
            switch (currentState)
            {
                case 0: // Off
                    return 2; // Full
                case 1: // Dim
                    return 0; // Off
                case 2: // Full
                    return 1; // Dim
                default:
                    // Any out-of-range state restarts at off.
                    return 0;
            }
        }

        private float GetAngleForState(int state)
        {
            switch (state)
            {
                case 0:
                    return offAngle;
                case 1:
                    return dimAngle;
                case 2:
                    return fullAngle;
                default:
                    // An unknown state uses the off angle, while the tooltip shows "Unknown
                    // State".
                    return offAngle;
            }
        }

        private string GetStateText(int state)
        {
            switch (state)
            {
                case 0:
                    return offName; // Off
                case 1:
                    return dimName; // Dim
                case 2:
                    return fullName; // Full
                default:
                    return "Unknown State";
            }
        }

        private void OnDestroy()
        {
            keyValueObserver?.Dispose();
        }

        public void Deactivate()
        {
        }
    }
}
