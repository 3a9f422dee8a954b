/*
 * A push button that holds a boolean key true only while it is pressed. A mouse press or a pick
 * activation calls UpdateButtonPosition(true), and a release or deactivation calls it with false.
 * Each call plays the matching clip, slides the local position toward pressedPosition or
 * releasedPosition, and writes the key. Start runs the released path once, so the key is set to
 * false and the released clip plays at startup. The tooltip reads the key back rather than a local
 * flag.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class KeyValueMomentaryButton : MonoBehaviour, IPickable
    {
        [Header("KeyValue Settings")]
        public string keyValue;

        [Header("Audio Settings")]
        public AudioClip pressedClip;
        public AudioClip releasedClip;

        [Header("Button Positions")]
        public Vector3 pressedPosition = new Vector3(0, -0.1f, 0);
        public Vector3 releasedPosition = new Vector3(0, 0f, 0);
        

        [Header("Tooltip Settings")]
        public string objname = "Button Name";
        public string pressedTooltip = "Button Pressed";
        public string releasedTooltip = "Button Released";


        public float moveDuration = 0.1f;
        private KeyValueObject keyValueObject;
        private Coroutine currentMoveCoroutine;
        private AudioSource audioSource;

        private void Start()
        {
            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
            audioSource = GetComponent<AudioSource>();

            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
            else
            {
                InitializeState();
            }
        }

        private void InitializeState()
        {
            // Initialize the momentary button in the unpressed state
            UpdateButtonPosition(false);
        }

        private void UpdateButtonPosition(bool isPressed)
        {
            PlayAudioClip(isPressed ? pressedClip : releasedClip);
            
            // Stopping the running slide keeps two coroutines from fighting over the position. The
            // new slide starts from the current localPosition, so a release halfway down (y -0.05
            // with the defaults) returns from there over the full moveDuration.
            if (currentMoveCoroutine != null)
            {
                StopCoroutine(currentMoveCoroutine);
            }
            var targetPosition = isPressed ? pressedPosition : releasedPosition;
            currentMoveCoroutine = StartCoroutine(SmoothMove(transform.localPosition, targetPosition, moveDuration));
            
            keyValueObject.Set(keyValue, isPressed);
        }

        private void PlayAudioClip(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                audioSource.clip = clip;
                audioSource.Play();
            }
        }

        private System.Collections.IEnumerator SmoothMove(Vector3 fromPosition, Vector3 toPosition, float duration)
        {
            float elapsed = 0f;
            // t runs from 0 toward 1 as elapsed/duration. With a duration of 0 or less the loop is
            // skipped and the last line snaps straight to the target.
            while (elapsed < duration)
            {
                transform.localPosition = Vector3.Lerp(fromPosition, toPosition, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }
            // Sets the exact target, since the last lerp step stops short of t = 1.
            transform.localPosition = toPosition;
        }

        public float MaxPickDistance => 100;
        public int Priority => 1;

        public TooltipInfo TooltipInfo
        {
            get
            {
                // Reads the stored key, so the text also follows writes made by other components.
                var tooltipText = keyValueObject.Get(keyValue).BoolValueOrDefault(false) ? pressedTooltip : releasedTooltip;
                return new TooltipInfo(objname, tooltipText);
            }
        }

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.PlayArea;

        public void Activate(PickableActivateEvent evt)
        {
            UpdateButtonPosition(true);
        }

        public void Deactivate()
        {
            UpdateButtonPosition(false);
        }

        /// <summary>
        /// Unity only sends the mouse callbacks when the object has a collider. The modifier flags
        /// are passed along, but Activate does not read them.
        /// </summary>
        void OnMouseDown()
        {
            Activate(new PickableActivateEvent
            {
                IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                IsControlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            });
        }
        void OnMouseUp()
        {
            Deactivate();
        }
    }
}
