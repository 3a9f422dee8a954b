using KeyValue.Runtime;
using System;
using UnityEngine;

namespace GP38Scripts;

/// <summary>
/// Clickable handbrake. A click only writes the toggled value to the key-value store, and the
/// animation and sound play from the observer when that value changes.
/// </summary>
public class KeyValueAnimationToggler : MonoBehaviour, IPickable
{
    [Header("KeyValue Settings")]
    public string keyValue;        // Assign your KV-Key in the Inspector

    [Header("Set Handbrake Settings")]
    public string setHandbrakeChildName;  // Assign the child transform name in the Inspector
    public AnimationClip setHandbrakeAnimation;    // Assign the animation to play when the handbrake is set
    public AudioClip setHandbrakeClip;    // Assign the audio to play when the handbrake is set

    [Header("Release Handbrake Settings")]
    public string releaseHandbrakeChildName;  // Assign the child transform name in the Inspector
    public AnimationClip releaseHandbrakeAnimation;    // Assign the animation to play when the handbrake is released
    public AudioClip releaseHandbrakeClip;    // Assign the audio to play when the handbrake is released

    private AudioSource audioSource;
    private KeyValueObject keyValueObject;  // Reference to the KeyValueObject component
    private IDisposable keyValueObserver;   // Observer to subscribe to KeyValue events
    private bool currentState;               // Tracks the current state (true/false)

    void Start()
    {
        // Try to get the KeyValueObject component, first on the current GameObject, then on any child, then on a parent
        keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
        audioSource = GetComponent<AudioSource>();
        
        // Check if the KeyValueObject is found
        if (keyValueObject != null)
        {
            // Subscribe to changes in the specified key-value
            keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);  // Observe the key-value

            // Initialize the animation based on the current state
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

    // Initializes the animation state based on the current value of the key-value
    private void InitializeState()
    {
        var currentValue = keyValueObject.Get(keyValue);
        currentState = currentValue.BoolValueOrDefault();
    }

    // This method is called whenever the key-value changes
    private void OnKeyValueChanged(Value value)
    {
        bool newState = value.BoolValueOrDefault();

        if (newState != currentState)  // Only update if the value has changed
        {
            currentState = newState;
            if (newState)
            {
                PlayAnimation(setHandbrakeChildName, setHandbrakeAnimation);
                PlayAudioClip(setHandbrakeClip);
            }
            else
            {
                PlayAnimation(releaseHandbrakeChildName, releaseHandbrakeAnimation);
                PlayAudioClip(releaseHandbrakeClip);
            }
        }
    }

    // Plays the animation on the specified child object
    private void PlayAnimation(string childName, AnimationClip clip)
    {
        if (!string.IsNullOrEmpty(childName) && clip != null)
        {
            Transform childTransform = transform.Find(childName);

            if (childTransform != null)
            {
                Animation animation = childTransform.GetComponent<Animation>();
                if (animation == null)
                {
                    // Adds an Animation component on first use, so the child needs no prior setup.
                    animation = childTransform.gameObject.AddComponent<Animation>();
                }

                // Add the clip if not already added
                if (!animation.GetClip(clip.name))
                {
                    animation.AddClip(clip, clip.name);
                }

                animation.clip = clip;
                animation.Play(clip.name);
            }
            else
            {
                Debug.LogError("Child object with name '" + childName + "' not found.");
            }
        }
        else
        {
            Debug.LogError("Child name or animation clip is missing.");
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

    public float MaxPickDistance => 5f; // Maximum interact-able distance in Meters

    public int Priority => 1;

    public TooltipInfo TooltipInfo
    {
        get
        {
            // The label shows the action a click will perform: set when the value is false,
            // release when it is true.
            return new TooltipInfo("Handbrake", currentState ? "Release Handbrake" : "Set Handbrake");
        }
    }

    public PickableActivationFilter ActivationFilter => PickableActivationFilter.AnyIndependent;

    public void Activate(PickableActivateEvent evt)
    {
        bool newState = !currentState;
        // Throws if no KeyValueObject was found in Start, because this line does not check for
        // null.
        keyValueObject.Set(keyValue, newState);  // Toggle the state when clicked
    }

    public void Deactivate()
    {
    }

    /// <summary>
    /// Lets mouse clicks work alongside the game's picking system. Both paths end in the same
    /// toggle.
    /// </summary>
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
