/*
 * A multi-position rotary switch driven by an integer key. Each index pairs entries in rotations,
 * sounds, loops, tooltips and toastmsg, so those arrays need at least as many entries as
 * rotations. A click or pick activation only writes the next index into the key. The key observer
 * then rotates the switch smoothly, plays the state's sound and shows its toast. States whose
 * rotation is zero and that lack a sound or a tooltip are skipped on both paths.
 */
using UI.Common;
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class KeyValueSwitchRotator : MonoBehaviour, IPickable
    {
        [Header("KeyValue Settings")]
        public string keyValue;

        [Header("Rotation Settings")]
        public Vector3[] rotations = new Vector3[6];

        [Header("Audio Settings")]
        public AudioClip[] sounds = new AudioClip[6];
        public bool[] loops = new bool[6];

        [Header("Tooltip Settings")]
        public string objname = "Object Name";
        public string[] tooltips = new string[6];
        public string[] toastmsg = new string[6];
        public float rotationDuration = 0.1f;

        private KeyValueObject keyValueObject;
        private System.IDisposable keyValueObserver;
        private Coroutine currentRotationCoroutine;
        private AudioSource audioSource;
        /// <summary>
        /// Starts at 0, so a key value of 0 at startup counts as no change and leaves the authored
        /// rotation untouched.
        /// </summary>
        private int currentState = 0;

        private void Start()
        {
            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
            audioSource = GetComponent<AudioSource>();
            if (keyValueObject != null)
            {
                keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, initialUpdate: true);
                InitializeState();
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        private void OnDestroy()
        {
            if (keyValueObserver != null)
            {
                keyValueObserver.Dispose();
            }
        }


        private void InitializeState()
        {
            // Initialize the switch rotator to the current KeyValue state
            Value intValue = keyValueObject.Get(keyValue);
            int intValueState = intValue.IntValueOrDefault(0);
            UpdateSwitchRotation(intValueState);
        }

        private void OnKeyValueChanged(Value value)
        {
            int intValue = value.IntValueOrDefault(0);
            UpdateSwitchRotation(intValue);
        }


        private void UpdateSwitchRotation(int state)
        {
            // Out-of-range values are treated as state 0.
            if (state < 0 || state >= rotations.Length)
            {
                state = 0;
            }

            // Example: if state 2 has a zero rotation and no sound, a value of 2 moves on to 3.
            // The scan wraps around and stops once it reaches currentState again.
            while (rotations[state] == Vector3.zero && (sounds[state] == null || string.IsNullOrEmpty(tooltips[state])))
            {
                state = (state + 1) % rotations.Length;
                if (state == currentState)
                {
                    break; // Prevent infinite loop if all states are zero/null
                }
            }

            // Only a real change rotates the switch, plays audio and shows a toast, so repeated
            // writes of the same index do nothing.
            if (state != currentState)
            {
                currentState = state;
                PlayAudioClip(sounds[state], loops[state]);

                if (currentRotationCoroutine != null)
                {
                    StopCoroutine(currentRotationCoroutine);
                }
                currentRotationCoroutine = StartCoroutine(SmoothRotate(transform.localRotation, Quaternion.Euler(rotations[state]), rotationDuration));
                // Writes the chosen index back, which replaces a skipped or out-of-range value in
                // the key. Any callback this write triggers carries an index that now equals
                // currentState, so it returns at the check above.
                keyValueObject.Set(keyValue, state);
                if (!string.IsNullOrEmpty(toastmsg[state]))
                {
                Toast.Present(toastmsg[state], ToastPosition.Middle);
                }
            }
        }

        private void PlayAudioClip(AudioClip clip, bool loop)
        {
            if (audioSource != null && clip != null)
            {
                // A state without a clip leaves the previous sound playing, including a looping
                // one.
                audioSource.loop = loop;
                audioSource.clip = clip;
                audioSource.Play();
            }
        }

        private System.Collections.IEnumerator SmoothRotate(Quaternion fromRotation, Quaternion toRotation, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                // Quaternion.Lerp runs with t = elapsed/duration. A duration of 0 or less skips
                // the loop and snaps to the target.
                transform.localRotation = Quaternion.Lerp(fromRotation, toRotation, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }
            transform.localRotation = toRotation;
        }

        public void Interact()
        {
            // Example with six states: from state 5, (5 + 1) % 6 gives 0, and empty states are
            // then skipped as in UpdateSwitchRotation.
            int newState = (currentState + 1) % rotations.Length;
            while (rotations[newState] == Vector3.zero && (sounds[newState] == null || string.IsNullOrEmpty(tooltips[newState])))
            {
                newState = (newState + 1) % rotations.Length;
                if (newState == currentState)
                {
                    break; // Prevent infinite loop if all states are zero/null
                }
            }
            // The visual change happens in OnKeyValueChanged, not here.
            keyValueObject.Set(keyValue, newState);
        }

        public float MaxPickDistance => 100;
        public int Priority => 1;

        public TooltipInfo TooltipInfo
        {
            get
            {
                // Falls back to objname only when the entry is null.
                string tooltipText = tooltips[currentState] ?? objname;
                return new TooltipInfo(objname, tooltipText);
            }
        }

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.PlayArea;

        public void Activate(PickableActivateEvent evt)
        {
            Interact();
        }

        public void Deactivate()
        {
            // No specific action needed for deactivation in this implementation
        }
                /// <summary>
                /// Unity only sends this callback when the object has a collider. There is no
                /// mouse-up handler, and Deactivate does nothing.
                /// </summary>
                void OnMouseDown()
        {
            Activate(new PickableActivateEvent
            {
                IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                IsControlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            });
        }
    }
}
