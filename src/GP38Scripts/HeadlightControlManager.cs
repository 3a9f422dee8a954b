/*
 * Drives a three-position headlight switch for one end of the locomotive from a shared bit-packed
 * key value. The key holds both ends: 0x01 is front dim, 0x02 front full, 0x04 rear dim and 0x08
 * rear full. A click advances this end through Off, Dim, Full and back to Off and rewrites only
 * this end's two bits. The observer on the key decodes this end's state, plays the matching clip
 * and turns the switch toward its preset angle with a short coroutine.
 */
using System;
using System.Collections;
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts;


public class HeadlightControlManager : MonoBehaviour, IPickable
    {
        [Header("KeyValue Settings")]
        public string headlightKey = "headlight"; // Combined key for both headlights

        [Header("Rotation Settings")]
        public Vector3 offRotation = new(0f, 0f, 0f);
        public Vector3 dimRotation = new(0f, 45f, 0f);
        public Vector3 fullRotation = new(0f, 90f, 0f);
        public float rotationDuration = 0.1f;
        
        [Header("Audio Settings")]
        public AudioClip offClip;
        public AudioClip dimClip;
        public AudioClip fullClip;

        private AudioSource audioSource;
        private KeyValueObject keyValueObject;
        private IDisposable headlightObserver;
        private Coroutine currentRotationCoroutine;
        /// <summary>
        /// Decoded state of this end only: 0 off, 1 dim, 2 full.
        /// </summary>
        private int currentState = 0;
        public bool isFrontHeadlight;

        void Start()
        {
            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
            audioSource = GetComponent<AudioSource>();

            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
                return;
            }
            headlightObserver = keyValueObject.Observe(headlightKey, OnHeadlightStateChanged, true);
            InitializeState();
        }

        private void OnDestroy()
        {
            headlightObserver?.Dispose();
        }

        void InitializeState()
        {
            // Applies the key's present value without comparing it against currentState, so the
            // starting rotation is set even when the key already decodes to 0.
            currentState = DecodeHeadlightState(keyValueObject.Get(headlightKey).IntValueOrDefault());
            UpdateSwitchRotation(currentState);
        }

        void OnHeadlightStateChanged(Value value)
        {
            var combinedState = value.IntValueOrDefault();
            var newState = DecodeHeadlightState(combinedState);
            // Notifications that leave this end's bits unchanged, such as a change to the other
            // end only, play no sound and start no rotation.
            if (newState == currentState) return;
            currentState = newState;
            UpdateSwitchRotation(newState);
        }

        private int DecodeHeadlightState(int combinedState)
        {
            if (isFrontHeadlight)
            {
                // Only codes whose other-end bits are 0, 1 or 2 decode here; for example 6 (0x04 |
                // 0x02) gives front full, while any code outside both lists decodes as off.
                if (combinedState == 2 || combinedState == 6 || combinedState == 10)
                    return 2; // Full
                if (combinedState == 1 || combinedState == 5 || combinedState == 9)
                    return 1; // Dim
            }
            else // Rear
            {
                if (combinedState == 8 || combinedState == 9 || combinedState == 10)
                    return 2; // Full
                if (combinedState == 4 || combinedState == 5 || combinedState == 6)
                    return 1; // Dim
            }

            return 0; // Off
        }

        void UpdateSwitchRotation(int state)
        {
            Vector3 targetRotation = offRotation;
            AudioClip targetClip = offClip;

            if (state == 0)
            {
                targetRotation = offRotation;
                targetClip = offClip;
            }
            else if (state == 1)
            {
                targetRotation = dimRotation;
                targetClip = dimClip;
            }
            else if (state == 2)
            {
                targetRotation = fullRotation;
                targetClip = fullClip;
            }
            else
            {
                // After logging, an unknown state keeps the off rotation and clip chosen above.
                Debug.LogError("Unknown headlight state");
            }

            PlayAudioClip(targetClip);

            // Stopping the running rotation before starting another lets a quick second click take
            // over; the new one starts from the current, possibly half-turned, rotation, so the
            // switch does not jump.
            if (currentRotationCoroutine != null)
            {
                StopCoroutine(currentRotationCoroutine);
            }

            currentRotationCoroutine = StartCoroutine(SmoothRotate(transform.localRotation, Quaternion.Euler(targetRotation), rotationDuration));
        }

        void PlayAudioClip(AudioClip clip)
        {
            if (audioSource != null && clip != null)
            {
                audioSource.clip = clip;
                audioSource.Play();
            }
        }

        IEnumerator SmoothRotate(Quaternion fromRotation, Quaternion toRotation, float duration)
        {
            float elapsed = 0f;

            // Elapsed is added after the rotation is set, so the first frame uses t = 0, and the
            // final assignment lands exactly on the target. A duration of zero or less skips the
            // loop and snaps.
            while (elapsed < duration)
            {
                transform.localRotation = Quaternion.Lerp(fromRotation, toRotation, elapsed / duration);
                elapsed += Time.deltaTime;
                yield return null;
            }

            transform.localRotation = toRotation;
        }
        public float MaxPickDistance => 100f;
        public int Priority => 1;
        public TooltipInfo TooltipInfo
        { 
            get {
                var title = "Unknown";
                if (currentState == 0) title = "Off";
                else if (currentState == 1) title = "Dim";
                else if (currentState == 2) title = "Full";
                return new TooltipInfo(isFrontHeadlight ? "Front Headlight" : "Rear Headlight", title);
            }
        }
        public PickableActivationFilter ActivationFilter => PickableActivationFilter.LeftClick;

        public void Activate(PickableActivateEvent evt)
        {
            // Cycles 0 to 1 to 2 to 0. Activate itself leaves currentState and the switch
            // untouched; they follow when OnHeadlightStateChanged sees the new key value.
            var nextState = (currentState + 1) % 3;
            var combinedState = keyValueObject.Get(headlightKey).IntValueOrDefault();
            if (isFrontHeadlight)
            {
                combinedState = UpdateFrontHeadlightState(combinedState, nextState);
            }
            else
            {
                combinedState = UpdateRearHeadlightState(combinedState, nextState);
            }
            keyValueObject.Set(headlightKey, combinedState);
        }

        private int UpdateFrontHeadlightState(int combinedState, int frontState)
        {
            if (frontState == 0)
                return combinedState & ~0x03; // Clear front bits (1,2)
            if (frontState == 1)
                return (combinedState & ~0x03) | 0x01; // Set dim front
            if (frontState == 2)
                return (combinedState & ~0x03) | 0x02; // Set full front

            return combinedState;
        }

        private int UpdateRearHeadlightState(int combinedState, int rearState)
        {
            // Rear example: combined 6 with rearState 2 gives (6 & ~0x0C) | 0x08 = 2 | 8 = 10,
            // keeping the front-full bit.
            if (rearState == 0)
                return combinedState & ~0x0C; // Clear rear bits (4,8)
            if (rearState == 1)
                return (combinedState & ~0x0C) | 0x04; // Set dim rear
            if (rearState == 2)
                return (combinedState & ~0x0C) | 0x08; // Set full rear

            return combinedState;
        }

        public void Deactivate()
        {
        }
        
        void OnMouseDown()
        {
            // Modifier keys are packed into the event, but Activate uses only currentState and the
            // key.
            Activate(new PickableActivateEvent
            {
                IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                IsControlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            });
        }
    }
