using UnityEngine;
using System.Collections;
using KeyValue.Runtime;
using System;

namespace GP38Scripts;

/// <summary>
/// Rotating switch. Its own rotation, sound and key-value write all follow from the observed value.
/// </summary>
public class KeyValueBoolSwitchRotator : MonoBehaviour, IPickable
{
    [Header("KeyValue Settings")]
    public string keyValue;                      // Assign the key for the KeyValueObject

    [Header("Rotation Settings")]
    public Vector3 offRotation = Vector3.zero;   // Rotation when the switch is off
    public Vector3 onRotation = new Vector3(0, 90, 0);  // Rotation when the switch is on

    [Header("Audio Settings")]
    public AudioClip offClip;                    // Audio clip to play when switching off
    public AudioClip onClip;                     // Audio clip to play when switching on

    [Header("Tooltip Settings")]
    public string objName = "Object Name";
    public string offTooltip = "Switch Off";     // Text to display when the switch is off
    public string onTooltip = "Switch On";       // Text to display when the switch is on

    public float rotationDuration = 0.1f; // Duration of the smooth rotation in seconds

    private KeyValueObject keyValueObject;             // Reference to the KeyValueObject component
    private IDisposable keyValueObserver;              // Observer to subscribe to KeyValue events
    /// <summary>
    /// Starts false, so a stored false at startup causes no rotation or sound. A stored true
    /// rotates and plays onClip.
    /// </summary>
    private bool currentState = false;                 // Tracks the current state (true/false)
    private Coroutine currentRotationCoroutine;       // To manage multiple rotation coroutines
    private AudioSource audioSource;

    void Start()
    {
        // Try to get the KeyValueObject component, first on the current GameObject, then on any child, then on a parent
        keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
        audioSource = GetComponent<AudioSource>();

        // Check if the KeyValueObject is found
        if (keyValueObject != null)
        {
            // Subscribe to changes in the specified key-value
            keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);

            // Initialize the rotation state based on the current value
            InitializeState();
        }
        else
        {
            Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
        }
    }

    void OnDestroy()
    {
        // Unsubscribe from the observer to avoid memory leaks
        if (keyValueObserver != null)
        {
            keyValueObserver.Dispose();
        }
    }

    // Initializes the switch to the appropriate rotation based on the current value
    private void InitializeState()
    {
        var currentValue = keyValueObject.Get(keyValue);
        bool state = currentValue.BoolValueOrDefault();
        UpdateSwitchRotation(state);
    }

    // This method is called whenever the key-value changes
    private void OnKeyValueChanged(Value value)
    {
        bool state = value.BoolValueOrDefault();
        UpdateSwitchRotation(state);
    }

    // Updates the rotation of the switch with a smooth animation
    private void UpdateSwitchRotation(bool state)
    {
        if (state != currentState)  // Only update if the value has changed
        {
            currentState = state;

            // Play the appropriate audio clip
            PlayAudioClip(state ? onClip : offClip);

            // Stop any ongoing rotation coroutine
            if (currentRotationCoroutine != null)
            {
                StopCoroutine(currentRotationCoroutine);
            }

            // Calculate the target rotation based on the state
            Quaternion targetRotation = Quaternion.Euler(state ? onRotation : offRotation);

            // Start a coroutine to smoothly rotate the GameObject to the target rotation
            currentRotationCoroutine = StartCoroutine(SmoothRotate(transform.localRotation, targetRotation, rotationDuration));
            
            // Set the value
            keyValueObject.Set(keyValue, state);
        }
    }
    
    // Plays the assigned audio clip using the AudioSource
    private void PlayAudioClip(AudioClip clip)
    {
        if (audioSource != null && clip != null)
        {
            audioSource.clip = clip;
            audioSource.Play();
        }
    }

    // Coroutine for smooth rotation
    private IEnumerator SmoothRotate(Quaternion fromRotation, Quaternion toRotation, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            // The lerp starts from the rotation captured when the coroutine began. An interrupted
            // turn restarts from wherever it stopped, so the switch never snaps.
            transform.localRotation = Quaternion.Lerp(fromRotation, toRotation, elapsed / duration);
            elapsed += Time.deltaTime;
            yield return null;
        }

        transform.localRotation = toRotation; // Ensure exact final rotation
    }

    // Toggles the state (true/false)
    public void Interact()
    {
        // Toggle the state (true/false)
        bool newState = !currentState;

        // Send the new state to the KeyValueObject
        keyValueObject.Set(keyValue, newState);
    }

    /// <summary>
    /// Much farther than the handbrake's 5 m, so this switch can be picked from a distance.
    /// </summary>
    public float MaxPickDistance => 100f; // Maximum interact-able distance in Meters

    public int Priority => 1;

    public TooltipInfo TooltipInfo
    {
        get
        {
            string tooltipText = currentState ? onTooltip : offTooltip;
            return new TooltipInfo(objName, tooltipText);
        }
    }

    public PickableActivationFilter ActivationFilter => PickableActivationFilter.AnyIndependent;
        
    public void Activate(PickableActivateEvent evt)
    {
        Interact();
    }

    public void Deactivate()
    {
    }
    
    void OnMouseDown()
    {
        // Call the Activate method
        Activate(new PickableActivateEvent
        {
            IsShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
            IsControlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
        });
    }
}
