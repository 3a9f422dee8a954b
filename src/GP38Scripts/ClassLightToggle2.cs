using KeyValue.Runtime;
using Serilog;
using UnityEngine;

namespace GP38Scripts
{
    /// <summary>
    /// A clickable class light that cycles through textures and shares the chosen index with other
    /// players through a KeyValueObject.
    /// </summary>
    public class ClassLightToggle2 : MonoBehaviour, IPickable
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<ClassLightToggle2>();
        public Texture[] textures; // Array to hold the textures
        public Material offMaterial; // Material for the "Off" state
        public Material coloredMaterial; // Material for the colored state
        /// <summary>
        /// Index 0 means off and uses offMaterial; every other index uses coloredMaterial.
        /// </summary>
        private int currentTextureIndex = 0; // Track current texture index
        private KeyValueObject keyValueObject; // Reference to KeyValueObject for multiplayer synchronization
        private string keyBase; // Base key for state saving
        private System.IDisposable _stateObserver; // Observer for KeyValueObject state
        private Material _displayMaterial; // This renderer's copy made for the shown texture


        public float MaxPickDistance => 100;

        public int Priority => 1;
        
        public TooltipInfo TooltipInfo
        {
            get
            {
                string textureName = "Off";
                // Index 0 is always shown as "Off" whatever texture is stored there.
                if (currentTextureIndex > 0 && currentTextureIndex < textures.Length)
                {
                    textureName = textures[currentTextureIndex].name;
                }

                return new TooltipInfo(
                    "Class Light",
                    "Current Color: " + textureName
                );
            }
        }

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.Default;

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
            int newTextureIndex;
            
            if (evt.IsShiftDown)
            {
                // Adding textures.Length before the modulo keeps the result non-negative, so Shift
                // from index 0 wraps to the last texture.
                newTextureIndex = (currentTextureIndex - 1 + textures.Length) % textures.Length;
                _logger.Information("ClassLightToggle2: Activated with Shift - Now showing {TextureName}", textures[newTextureIndex].name);
            }
            else if (evt.IsControlDown)
            {
                newTextureIndex = 0;
                _logger.Information("ClassLightToggle2: Activated with Control - Set to Off");
            }
            else
            {
                // Plain clicks step forward and wrap from the last texture back to 0, which is
                // off.
                newTextureIndex = (currentTextureIndex + 1) % textures.Length;
                _logger.Information("ClassLightToggle2: Activated - Now showing {TextureName}", textures[newTextureIndex].name);
            }
            
            ApplyState(newTextureIndex);
        }

        public void Deactivate()
        {
            // No deactivate action needed for this implementation
        }

        private void Start()
        {
            // Initialize KeyValueObject for multiplayer synchronization
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                _logger.Error("ClassLightToggle2: No KeyValueObject found in parent hierarchy - Multiplayer synchronization will not work");
                // Without a KeyValueObject, clicks still change this light but nothing is saved or
                // shared.
                return;
            }

            // Initialize state keys for multiplayer synchronization
            keyBase = "ClassLight_" + gameObject.name;

            // Load saved state
            LoadState();

            // Observe state changes from other clients
            _stateObserver = keyValueObject.Observe(keyBase, OnStateChange, true);
            _logger.Information("ClassLightToggle2: Initialized for {ObjectName} - Click to change textures", gameObject.name);
        }

        private void OnDestroy()
        {
            // Stop observing on destroy
            if (_stateObserver != null)
            {
                _stateObserver.Dispose();
            }
        }

        private void ApplyState(int newTextureIndex)
        {
            // This early return stops a value written by SaveState and echoed by the observer from
            // being applied and saved again in a loop.
            if (newTextureIndex == currentTextureIndex)
            {
                // State already matches the provided index, no need to apply again
                return;
            }

            // Update local state
            currentTextureIndex = newTextureIndex;
            ApplyTextureAndMaterial();

            // Save state after changes are made
            SaveState();

            _logger.Verbose("ClassLightToggle2: State applied - Texture changed to index {Index}: {TextureName}", currentTextureIndex, textures[currentTextureIndex].name);
        }

        private void ApplyTextureAndMaterial()
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer == null)
            {
                _logger.Error("ClassLightToggle2: No Renderer component found on this GameObject");
                return;
            }

            // Reading material below copies it each time, so the last copy is destroyed first.
            if (_displayMaterial != null) Destroy(_displayMaterial);

            // Apply the correct texture and material based on the current texture index
            if (currentTextureIndex == 0)
            {
                renderer.material = offMaterial;
            }
            else
            {
                renderer.material = coloredMaterial;
            }
            // The texture is set after the material is swapped so it lands on the new material
            // instance.
            renderer.material.mainTexture = textures[currentTextureIndex];
            _displayMaterial = renderer.sharedMaterial;
        }

        private void SaveState()
        {
            // Save the current texture index to KeyValueObject for multiplayer synchronization
            if (keyValueObject == null) return;
            keyValueObject.Set(keyBase, Value.Int(currentTextureIndex));
            _logger.Verbose("ClassLightToggle2: State saved - {KeyBase} = {TextureIndex}", keyBase, currentTextureIndex);
        }

        private void LoadState()
        {
            // Load saved texture index from KeyValueObject
            Value value = keyValueObject.Get(keyBase);
            if (!value.IsNull)
            {
                int loadedIndex = value.IntValue;
                // A stored index outside the current texture array is replaced with off, so a
                // shorter array after a change cannot break loading.
                if (loadedIndex >= 0 && loadedIndex < textures.Length)
                {
                    ApplyState(loadedIndex);
                    _logger.Verbose("ClassLightToggle2: State loaded - {KeyBase} = {LoadedIndex}", keyBase, loadedIndex);
                }
                else
                {
                    _logger.Warning("ClassLightToggle2: Loaded invalid texture index: {LoadedIndex} - Resetting to 0", loadedIndex);
                    ApplyState(0);
                }
            }
            else
            {
                _logger.Information("ClassLightToggle2: No saved state found - Starting with default state (Off)");
                ApplyState(0);
            }
        }

        private void OnStateChange(Value value)
        {
            // Observer callback for KeyValueObject state changes
            int receivedTextureIndex = value.IntValue; // Extract int value from KeyValue.Runtime.Value

            // As in LoadState, an index outside the texture array is taken as off.
            if (receivedTextureIndex < 0 || receivedTextureIndex >= textures.Length) receivedTextureIndex = 0;
            if (receivedTextureIndex != currentTextureIndex)
            {
                ApplyState(receivedTextureIndex);
                _logger.Information("ClassLightToggle2: Remote change detected - Texture changed to index {Index}: {TextureName}", receivedTextureIndex, textures[receivedTextureIndex].name);
            }
        }
    }
}
