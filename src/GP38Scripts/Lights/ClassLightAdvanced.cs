/*
 * Lets the player cycle a class light through a list of textures by clicking it, and keeps the
 * chosen colour and a shared on/off switch in a parent KeyValueObject so every client shows the
 * same thing. Texture 0 is reserved for the off look, so the colour index runs from 1 to
 * textures.Length - 1. Start first reads both keys directly through LoadState, then observes them.
 * Clicks change the index locally, redraw and write the key, while observer callbacks redraw only
 * when the incoming value differs from what is already shown.
 */
namespace GP38Scripts.Lights
{
    using System;
    using KeyValue.Runtime;
    using UnityEngine;

    public class ClassLightAdvanced : MonoBehaviour, IPickable
    {
        [Header("Class Light Switch")]
        public string switchKeyValueName = "ClassLightSwitch";

        public Texture[] textures;
        public Material offMaterial;
        public Material coloredMaterial;

        /// <summary>
        /// Index into textures. It is kept at 1 or above, and 0 is only the display index used
        /// while the switch is off.
        /// </summary>
        private int selectedColorIndex = 1;
        private bool switchState = false;
        private KeyValueObject keyValueObject;
        private string colorKeyBase;

        private IDisposable _colorStateObserver;
        private IDisposable _switchStateObserver;
        private Material _displayMaterial;

        public float MaxPickDistance => 100;
        public int Priority => 1;

        /// <summary>
        /// Both branches use the same lookup. An index outside 1 to Length - 1 shows the name "Red"
        /// instead of a texture name.
        /// </summary>
        public TooltipInfo TooltipInfo
        {
            get
            {
                if (!switchState)
                {
                    string colorNameOff = "Red";
                    if (selectedColorIndex > 0 && selectedColorIndex < textures.Length)
                    {
                        colorNameOff = textures[selectedColorIndex].name;
                    }

                    return new TooltipInfo(
                        "Class Light",
                        $"Class Light Switch is off, toggle switch on\nColor to be displayed when toggled on: {colorNameOff}"
                    );
                }

                string colorName = "Red";
                if (selectedColorIndex > 0 && selectedColorIndex < textures.Length)
                {
                    colorName = textures[selectedColorIndex].name;
                }

                return new TooltipInfo(
                    "Class Light",
                    $"Current Color: {colorName}"
                );
            }
        }

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.Default;

        void OnMouseDown()
        {
            Activate(new PickableActivateEvent
            {
                IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                IsControlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
            });
        }

        /// <summary>
        /// Example with four textures: from index 1, Shift gives 0, which wraps to 3. From 3, a
        /// plain click gives 4, which wraps back to 1. Ctrl always returns to 1.
        /// </summary>
        public void Activate(PickableActivateEvent evt)
        {
            int newIndex;
            if (evt.IsShiftDown)
            {
                // Shift+click: Previous texture
                newIndex = selectedColorIndex - 1;
                if (newIndex < 1) newIndex = textures.Length - 1;
            }
            else if (evt.IsControlDown)
            {
                // Ctrl+click: Reset texture to index 1
                newIndex = 1;
            }
            else
            {
                // Regular click: Next texture
                newIndex = selectedColorIndex + 1;
                if (newIndex >= textures.Length) newIndex = 1;
            }

            SetSelectedColor(newIndex);
        }

        public void Deactivate()
        {
            // Nothing specific needed for deactivation
        }

        void Start()
        {
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Debug.LogError("No KeyValueObject found in parent hierarchy. Multiplayer synchronization will not work.");
                return;
            }

            // The key includes the GameObject name, so each light keeps its own colour. Lights
            // with the same name under the same KeyValueObject share one key.
            colorKeyBase = "ClassLightColor_" + gameObject.name;

            // Load the saved state from KeyValueObject
            LoadState();

            // Set up observers for key-value state changes
            _colorStateObserver = keyValueObject.Observe(
                colorKeyBase,
                OnColorStateChange,
                initialUpdate: true
            );

            // With initialUpdate the observers call back at once, but after LoadState the values
            // already match, so the callbacks return without redrawing.
            _switchStateObserver = keyValueObject.Observe(
                switchKeyValueName,
                OnSwitchStateChange,
                initialUpdate: true
            );
        }

        private void OnDestroy()
        {
            _colorStateObserver?.Dispose();
            _switchStateObserver?.Dispose();
        }

        private void SetSelectedColor(int newColorIndex)
        {
            // Redraws and writes only on a real change. If the write is echoed back to
            // OnColorStateChange, the equal index makes that handler do nothing.
            if (newColorIndex != selectedColorIndex)
            {
                selectedColorIndex = newColorIndex;
                UpdateDisplay();
                SaveColorState();
            }
        }

        private void UpdateDisplay()
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer == null)
            {
                Debug.LogError("No Renderer component found on this GameObject.");
                return;
            }

            // While the switch is off the renderer shows texture 0 with offMaterial, whatever
            // colour is selected. The selection is kept for when the switch turns on.
            int displayIndex = switchState ? selectedColorIndex : 0;

            // Reading material below copies it each time, so the last copy is destroyed first.
            if (_displayMaterial != null) Destroy(_displayMaterial);

            // First set the material based on state
            renderer.material = (displayIndex == 0) ? offMaterial : coloredMaterial;

            // Then set the texture
            renderer.material.mainTexture = textures[displayIndex];
            // The texture was set on the renderer's own copy, so the offMaterial and
            // coloredMaterial assets themselves stay unchanged.
            _displayMaterial = renderer.sharedMaterial;
        }

        private void SaveColorState()
        {
            // Only the colour is written here. The switch key is read and observed by this class
            // but never set by it.
            keyValueObject.Set(
                colorKeyBase,
                Value.Int(selectedColorIndex),
                SetValueOrigin.Unknown
            );
        }

        private void LoadState()
        {
            // Load color selection
            Value colorValue = keyValueObject.Get(colorKeyBase);
            if (!colorValue.IsNull)
            {
                int loadedIndex = colorValue.IntValue;
                // A stored index outside 1 to Length - 1 falls back to 1, as does a missing key.
                if (loadedIndex >= 1 && loadedIndex < textures.Length)
                {
                    selectedColorIndex = loadedIndex;
                }
                else
                {
                    selectedColorIndex = 1;
                }
            }
            else
            {
                // Initialize with default value
                selectedColorIndex = 1;
            }

            // Check the main switch state
            Value switchValue = keyValueObject.Get(switchKeyValueName);
            if (!switchValue.IsNull)
            {
                switchState = switchValue.BoolValue;
            }
            else
            {
                // Default to off if not set
                switchState = false;
            }

            // Draws once from the loaded values, so the light is right before any observer fires.
            UpdateDisplay();
        }

        private void OnColorStateChange(Value value)
        {
            int newColorIndex = value.IntValue;
            // An out-of-range incoming index is ignored and the current colour stays. LoadState,
            // by contrast, resets such an index to 1.
            if (newColorIndex != selectedColorIndex && newColorIndex >= 1 && newColorIndex < textures.Length)
            {
                selectedColorIndex = newColorIndex;
                UpdateDisplay();
            }
        }

        private void OnSwitchStateChange(Value value)
        {
            // The switch is read as a bool. A change in either direction swaps between offMaterial
            // with texture 0 and coloredMaterial with the chosen texture.
            bool newState = value.BoolValue;
            if (newState != switchState)
            {
                switchState = newState;
                UpdateDisplay();
            }
        }
    }
}
