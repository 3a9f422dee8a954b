/*
 * Turns a pickable knob into a volume control for an assigned Boombox and keeps the level in a
 * key-value object under BoomboxVolume. Shift-click sets full volume, Control-click sets zero, and
 * a plain click starts a drag that Update turns into a volume change each frame until Deactivate
 * ends it. Every change is written back to the key, and an observer on that same key feeds stored
 * values, including ones written elsewhere, back into the Boombox, so the knob and the stored
 * value stay in step.
 */
using UnityEngine;
using KeyValue.Runtime;
using System;
using UI;

namespace GP38Scripts
{
    public class VolumeKnob : MonoBehaviour , IPickable
    {
        public PickableActivationFilter ActivationFilter => PickableActivationFilter.Directed;
        public float MaxPickDistance => 100f;
        public int Priority => 1;
        public TooltipInfo TooltipInfo
        {
            get
            {
                // Shows N/A when no Boombox is assigned instead of failing on a null reference.
                var volumePercentage = boombox != null ? boombox.GetVolumePercentage() : "N/A";
                return new TooltipInfo("Volume Knob", $"Volume: {volumePercentage}");
            }
        }

        public Boombox boombox;
        private bool isAdjustingVolume = false;
        private float initialVolume;
        private Vector3 initialMousePosition;
        private KeyValueObject keyValueObject;
        private const string VolumeKey = "BoomboxVolume";
        private IDisposable volumeObserver;

        private void Start()
        {
            // Try to find the KeyValueObject in parent or children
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
                LoadVolumeSetting();
                volumeObserver = keyValueObject.Observe(VolumeKey, OnVolumeChange, true); // Observe changes
            }
            else
            {
                Debug.LogError("KeyValueObject not found.");
            }
        }

        private void Update()
        {
            if (isAdjustingVolume && boombox != null)
            {
                // Only vertical mouse movement since the click counts, as a fraction of screen
                // height added to the volume at the click: starting at 0.4, moving up 270 pixels
                // on a 1080-pixel screen gives 0.4 + 0.25 = 0.65.
                Vector3 mouseDelta = Input.mousePosition - initialMousePosition;
                float normalizedDelta = mouseDelta.y / Screen.height;
                boombox.SetVolume(initialVolume + normalizedDelta);
                // Saving on each frame of a drag writes the key, which the observer then reports
                // back to OnVolumeChange.
                SaveVolumeSetting();
            }
        }

        private void OnMouseDown()
        {
            Activate(new PickableActivateEvent
            {
                IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                IsControlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            });
        }

        public void Activate(PickableActivateEvent evt)
        {
            if (boombox != null)
            {
                // If both Shift and Control are held, Shift wins and the volume goes to full.
                if (evt.IsShiftDown)
                {
                    boombox.SetVolume(1.0f); // Set to 100%
                    Debug.Log("Volume set to full");
                }
                else if (evt.IsControlDown)
                {
                    boombox.SetVolume(0.0f); // Set to 0%
                    Debug.Log("Volume set to minimum");
                }
                else
                {
                    isAdjustingVolume = true;
                    initialVolume = boombox.GetVolume();
                    initialMousePosition = Input.mousePosition;
                }
                SaveVolumeSetting();
            }
        }

        public void Deactivate()
        {
            isAdjustingVolume = false;
        }

        private void SaveVolumeSetting()
        {
            if (keyValueObject != null && boombox != null)
            {
                keyValueObject[VolumeKey] = Value.Float(boombox.GetVolume());
            }
        }

        private void LoadVolumeSetting()
        {
            if (keyValueObject != null)
            {
                // When the key is absent the Boombox keeps its current volume; a stored value that
                // is not a float falls back to full volume (1).
                if (keyValueObject.Dictionary.TryGetValue(VolumeKey, out var volume))
                {
                    var volumeValue = volume.FloatValueOrDefault(1f);
                    if (boombox != null)
                    {
                        boombox.SetVolume(volumeValue);
                    }
                }
            }
        }

        private void OnVolumeChange(Value value)
        {
            var volumeValue = value.FloatValueOrDefault(1f);
            if (boombox != null)
            {
                boombox.SetVolume(volumeValue);
            }
        }

        private void OnDestroy()
        {
            // Dispose of the observer to prevent memory leaks
            if (volumeObserver != null)
            {
                volumeObserver.Dispose();
            }
        }
    }
}
