/*
 * Drives a two-position slider switch from a boolean stored in a KeyValueObject, and lets the
 * player flip it by clicking. A click never moves the slider directly. Interact writes the negated
 * state to the key, and the observer callback OnKeyValueChanged then calls UpdateSwitchPosition.
 * That method either snaps the transform, or plays a clip and animates it with the SmoothMove
 * coroutine. Positions are offsets from the local position captured in Start, and currentState
 * holds the last state applied, which both Interact and the tooltip read.
 */
using UnityEngine;
using KeyValue.Runtime;
using System;
using System.Collections;

namespace GP38Scripts
{
    public class KeyValueSwitchSlider : MonoBehaviour, IPickable
    {
        [Header("Max Pick Distance (Meters)")]
        public float pickDistance = 100f;

        [Header("KeyValue Settings")]
        public string keyValue;

        [Header("Position Offsets")]
        public Vector3 offPositionOffset = Vector3.zero;
        /// <summary>
        /// Both offsets are added to the local position captured in Start, so with the defaults the
        /// switch rests where it started when off and one unit further along x, in parent space,
        /// when on.
        /// </summary>
        public Vector3 onPositionOffset = Vector3.right;

        [Header("Tooltip Settings")]
        public string objname = "Switch Name";
        public string offTooltip = "Switch Off";
        public string onTooltip = "Switch On";

        [Header("Audio Settings")]
        public AudioClip offClip;
        public AudioClip onClip;

        // Duration in seconds for the slider to move
        public float moveDuration = 0.1f;

        private KeyValueObject keyValueObject;
        private IDisposable keyValueObserver;
        /// <summary>
        /// Last state passed to UpdateSwitchPosition, not read back from the store; Interact
        /// negates this value, so it has to follow what the observer last delivered.
        /// </summary>
        private bool currentState = false;
        /// <summary>
        /// While false, every position change snaps without sound; InitializeState sets it once,
        /// and after that changes animate and play a clip.
        /// </summary>
        private bool hasInitialized = false;
        /// <summary>
        /// Handle to the running slide, kept so that a new change can stop it before starting
        /// another.
        /// </summary>
        private Coroutine currentMoveCoroutine;
        private AudioSource audioSource;
        /// <summary>
        /// Captured once in Start before any move, so the offsets stay relative to the resting
        /// position instead of adding up.
        /// </summary>
        private Vector3 initialPosition;

        void Start()
        {
            // Check for KeyValueObject on this object, children, and then parents
            keyValueObject = GetComponent<KeyValueObject>() ??
                           GetComponentInChildren<KeyValueObject>() ??
                           GetComponentInParent<KeyValueObject>();

            // Optional; without an AudioSource, PlayAudioClip does nothing and moves stay silent.
            audioSource = GetComponent<AudioSource>();
            // Taken before Observe below, because an initial callback already offsets the
            // transform and a later capture would bake that offset in.
            initialPosition = transform.localPosition;

            if (keyValueObject != null)
            {
                // Observing with initial true may already fire OnKeyValueChanged here; until
                // InitializeState has run it only snaps the position, silently.
                keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);
                // Runs after Observe, so any initial callback has already snapped; it then reads
                // the stored value itself and marks the switch initialized.
                InitializeState();
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        void OnDestroy()
        {
            if (keyValueObserver != null)
            {
                keyValueObserver.Dispose();
            }
        }

        /// <summary>
        /// A missing value, or an empty key, is written back as false so the store holds an
        /// explicit off; any other value is read as a bool, with non-bools counting as off. Either
        /// way the switch snaps and hasInitialized becomes true. If Set notifies observers during
        /// the call, the flag is still false at that moment, so that callback snaps too.
        /// </summary>
        void InitializeState()
        {
            Value currentValue = keyValueObject.Get(keyValue);
            if (currentValue.IsNull || string.IsNullOrEmpty(keyValue))
            {
                if (!hasInitialized)
                {
                    keyValueObject.Set(keyValue, false);
                    hasInitialized = true;
                    UpdateSwitchPosition(false, true);
                }
            }
            else
            {
                bool state = currentValue.BoolValueOrDefault(false);
                if (!hasInitialized)
                {
                    hasInitialized = true;
                    UpdateSwitchPosition(state, true);
                }
            }
        }

        /// <summary>
        /// Non-boolean or null values read as off. Before InitializeState the move is immediate.
        /// </summary>
        void OnKeyValueChanged(Value value)
        {
            bool state = value.BoolValueOrDefault(false);
            UpdateSwitchPosition(state, !hasInitialized);
        }

        /// <summary>
        /// Example: initial (0,0,0) and on offset (1,0,0) give a target of (1,0,0) for true. The
        /// animated branch starts from the current localPosition, so a reversal mid-slide continues
        /// from where the slider is instead of jumping to an end.
        /// </summary>
        void UpdateSwitchPosition(bool state, bool immediate)
        {
            currentState = state;
            Vector3 targetPosition = initialPosition + (state ? onPositionOffset : offPositionOffset);

            if (immediate)
            {
                transform.localPosition = targetPosition;
            }
            else
            {
                PlayAudioClip(state ? onClip : offClip);

                if (currentMoveCoroutine != null)
                {
                    StopCoroutine(currentMoveCoroutine);
                }
                currentMoveCoroutine = StartCoroutine(SmoothMove(transform.localPosition, targetPosition, moveDuration));
            }
        }

        void PlayAudioClip(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                // Replacing the clip on the shared source cuts off any clip still playing.
                audioSource.clip = clip;
                audioSource.Play();
            }
        }

        /// <summary>
        /// t = elapsed/duration runs from 0 toward 1. For example, 0.1 s at 50 fps gives t = 0,
        /// 0.2, 0.4, 0.6, 0.8 over five frames. The final assignment lands exactly on the target,
        /// which is also the only step when duration is zero or less.
        /// </summary>
        private IEnumerator SmoothMove(Vector3 fromPosition, Vector3 toPosition, float duration)
        {
            float elapsed = 0;
            while (elapsed < duration)
            {
                transform.localPosition = Vector3.Lerp(fromPosition, toPosition, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            transform.localPosition = toPosition;
        }

        /// <summary>
        /// Only writes the negated state to the store; the slider moves when the observer reports
        /// the new value.
        /// </summary>
        public void Interact()
        {
            bool newState = !currentState;
            keyValueObject.Set(keyValue, newState);
        }

        public float MaxPickDistance => pickDistance;
        public int Priority => 1;
        /// <summary>
        /// Built anew on each read, so the text follows currentState.
        /// </summary>
        public TooltipInfo TooltipInfo => new TooltipInfo(objname, currentState ? onTooltip : offTooltip);

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.Mouse;

        public void Activate(PickableActivateEvent evt)
        {
            Interact();
        }

        public void Deactivate()
        {
        }

        /// <summary>
        /// A direct mouse click on this object's collider toggles through the same Activate path;
        /// the Shift and Control flags gathered here are not read by Activate.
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
