/*
 * Makes a pickable toggle switch that rotates its object between on, off and a spring-back
 * momentary angle, and mirrors that state into every key named in keyValues. A plain click toggles
 * between on and off. A shift-click moves the switch to the momentary angle, and it returns to off
 * when the left mouse button is released or 0.1 s after the rotation ends. Observers on the same
 * keys bring the switch into line with outside changes. The first value for the first key sets the
 * starting pose without writing anything back.
 */
using UnityEngine;
using Serilog;
using KeyValue.Runtime;
using System;

namespace GP38Scripts
{
    [RequireComponent(typeof(BoxCollider))]
    public class SwitchControlManager : MonoBehaviour, IPickable
    {
        public Vector3 rotationAxis = Vector3.right;
        public float onAngle = 45f;
        public float momentaryAngle = -45f;
        public float offAngle = 0f;
        /// <summary>
        /// Each rotation lasts 1 / rotationSpeed seconds, so the default of 5 gives 0.2 s.
        /// </summary>
        public float rotationSpeed = 5f;

        public string[] keyValues;
        public string switchName = "Switch";
        public string offName = "Off";
        public string momentaryName = "Momentary";
        public string onName = "On";
        public float MaxPickDistance => 10f;
        public int Priority => 1;

        public TooltipInfo TooltipInfo
        {
            get
            {
                // On takes precedence over momentary, and off is shown when neither flag is set.
                var stateName = isSwitchOn ? onName : (isMomentary ? momentaryName : offName);
                return new TooltipInfo(switchName, stateName);
            }
        }

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.LocalOnly;

        private KeyValueObject keyValueObject;
        private bool isSwitchOn = false;
        private bool isMomentary = false;
        private IDisposable[] keyValueObservers;
        /// <summary>
        /// Stays false until the first callback for keyValues[0]; until then ToggleSwitch moves the
        /// switch but writes no keys.
        /// </summary>
        private bool initialStateSet = false;

        private static readonly Serilog.ILogger _logger = Log.ForContext<SwitchControlManager>();

        void Start()
        {
            var collider = GetComponent<BoxCollider>();
            if (collider == null)
            {
                collider = gameObject.AddComponent<BoxCollider>();
            }
            collider.isTrigger = true;
            
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                _logger.Error("SwitchControlManager: KeyValueObject not found on the GameObject or its hierarchy");
                return;
            }

            keyValueObservers = new IDisposable[keyValues.Length];
            for (int i = 0; i < keyValues.Length; i++)
            {
                string keyValue = keyValues[i];
                // index is copied on each pass so that each callback reports its own key position.
                int index = i;
                keyValueObservers[i] = keyValueObject.Observe(keyValue, (Value value) => 
                {
                    OnKeyValueChanged(value, index);
                }, true);
            }
        }


        void OnMouseDown()
        {
            Activate(new PickableActivateEvent
            {
                IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
            });
        }


        public void Activate(PickableActivateEvent evt)
        {
            if (evt.IsShiftDown)
            {
                // A shift-click while the switch is already momentary is ignored, so the
                // spring-back is not restarted.
                if (!isMomentary)
                {
                    isMomentary = true;
                    isSwitchOn = false;
                    ToggleSwitch(momentaryAngle);
                }
            }
            else
            {
                isSwitchOn = !isSwitchOn;
                isMomentary = false;
                ToggleSwitch(isSwitchOn ? onAngle : offAngle);
            }
        }

        private void ToggleSwitch(float targetAngle)
        {

            // Stopping coroutines cancels any unfinished rotation and any pending momentary return
            // before the new rotation starts.
            StopAllCoroutines();
            StartCoroutine(RotateSwitch(targetAngle));
            // Any angle other than the off angle counts as true, so the momentary position also
            // writes true to the keys.
            bool val = targetAngle != offAngle;

            if (initialStateSet)
            {
                foreach (string keyValue in keyValues)
                {
                    keyValueObject.Set(keyValue, Value.Bool(val), SetValueOrigin.UI);
                }
            }
        }

        private System.Collections.IEnumerator RotateSwitch(float targetAngle)
        {
            // Interpolates from the pose the switch holds now, so an interrupted rotation carries
            // on smoothly from where it stopped.
            Quaternion initialRotation = transform.localRotation;
            Quaternion targetRotation = Quaternion.AngleAxis(targetAngle, rotationAxis);
            float rotationTime = 0f;
            float duration = 1f / rotationSpeed;

            while (rotationTime < duration)
            {
                rotationTime += Time.deltaTime;
                float t = Mathf.Clamp01(rotationTime / duration);
                transform.localRotation = Quaternion.Slerp(initialRotation, targetRotation, t);
                yield return null;
            }
            transform.localRotation = targetRotation;

            // Reaching the momentary angle schedules the return to off, and that return writes
            // false to the keys.
            if (isMomentary && targetAngle == momentaryAngle)
            {
                yield return new WaitForSeconds(0.1f);
                ToggleSwitch(offAngle);
                isMomentary = false;
            }
        }

        private void OnKeyValueChanged(Value value, int keyIndex)
        {
            bool newValue = value.BoolValue;

            // The first value for key 0 snaps the switch straight to its pose; values for other
            // keys that arrive before it are only logged.
            if (!initialStateSet && keyIndex == 0)
            {
                initialStateSet = true;
                isSwitchOn = newValue;
                isMomentary = false;
                transform.localRotation = Quaternion.AngleAxis(newValue ? onAngle : offAngle, rotationAxis);
            }
            else if (initialStateSet)
            {
                // The shown state counts as true when the switch is on or momentary, so a value
                // that matches it, such as one the switch itself just wrote, starts no rotation.
                if ((isSwitchOn || isMomentary) != newValue)
                {
                    isSwitchOn = newValue;
                    isMomentary = false;
                    // An inactive object cannot start coroutines, so in that case only the flags
                    // change.
                    if (!isActiveAndEnabled) return;
                    StopAllCoroutines();
                    StartCoroutine(RotateSwitch(newValue ? onAngle : offAngle));
                }
            }

            _logger.Verbose("SwitchControlManager: Key value {KeyValue} changed: {BoolValue}", keyValues[keyIndex], value.BoolValue);
        }


        void Update()
        {

            // Releasing the mouse anywhere ends a momentary press, which can cut the 0.1 s hold
            // short.
            if (isMomentary && Input.GetMouseButtonUp(0))
            {
                ToggleSwitch(offAngle);
                isMomentary = false;
            }
        }

        void OnDestroy()
        {
            if (keyValueObservers != null)
            {
                foreach (var observer in keyValueObservers)
                {
                    observer?.Dispose();
                }
            }
        }

        public void Deactivate() { }
    }
}
