/*
 * Swaps the locomotive horn's two sound layers for clips chosen by a numeric key value, and puts
 * the original horn back when asked. Start runs a polling chain: GetBasicComponents finds the car
 * and its KeyValueObject, and the enabled key is read. Unless that key reads true,
 * InitializeComponentsCoroutine finds the LocomotiveAudio horn, saves its profile, builds a
 * two-layer custom profile and applies the current horn type. Observers on both keys then drive
 * later changes, and the enable, disable and destroy hooks restore the original profile, drop
 * subscriptions and re-run setup. isInitialized gates every path that changes the horn player's
 * profile.
 */
using System;
using UnityEngine;
using KeyValue.Runtime;
using Audio;
using Model;
using RollingStock;
using System.Collections;
using System.Reflection;

namespace GP38Scripts;

public class HornAudioManager : MonoBehaviour
{
    [Header("KeyValue Settings")]
    public string keyValue = "horntype";
    public string enabledKeyValue = "customhornenabled";
    
    [Header("Horn Audio Clips")]
    public AudioClip[] lowHornClips = new AudioClip[20];
    public AudioClip[] highHornClips = new AudioClip[20];
    
    [Header("Custom Horn Profile")]
    public string customProfileName = "GP38CustomHornProfile";
    
    private KeyValueObject keyValueObject;
    private int currentHornType = -1;
    private Car parentCar;
    private LocomotiveAudio locomotiveAudio;
    private HornPlayer hornPlayer;
    private HornProfile originalProfile;
    private HornProfile customProfile;
    /// <summary>
    /// Holds the boolean read from enabledKeyValue: when that key is true, the custom clips stay
    /// off and the original profile is left in place.
    /// </summary>
    private bool customHornDisabled = false;
    private bool isInitialized = false;
    private bool hasStarted = false;
    private IDisposable hornTypeObserver;
    private IDisposable enabledObserver;
    
    private const float COMPONENT_SEARCH_TIMEOUT = 5f;
    /// <summary>
    /// Both polling loops try every 0.5 s until 5 s have been counted, which gives ten attempts
    /// before giving up.
    /// </summary>
    private const float COMPONENT_SEARCH_INTERVAL = 0.5f;

    void Start()
    {
        hasStarted = true;
        StartCoroutine(CheckEnabledStateAndInitialize());
    }
    
    void OnEnable()
    {
        if (isInitialized)
        {
            StartCoroutine(ReinitializeAudio());
        }
        else if (hasStarted)
        {
            // The first enable runs before Start, which does the first initialisation.
            StartCoroutine(CheckEnabledStateAndInitialize());
        }
    }
    
    private IEnumerator CheckEnabledStateAndInitialize()
    {
        yield return StartCoroutine(GetBasicComponents());
        
        if (keyValueObject == null)
        {
            Debug.LogError("HornAudioManager: Could not find KeyValueObject, component disabled");
            yield break;
        }
        
        // A missing enabled key is written as false so the value exists for later observers, and
        // setup of the custom horn proceeds.
        var enabledValue = keyValueObject.Get(enabledKeyValue);
        if (enabledValue.IsNull)
        {
            keyValueObject[enabledKeyValue] = KeyValue.Runtime.Value.Bool(false);
            customHornDisabled = false;
        }
        else
        {
            customHornDisabled = enabledValue.BoolValueOrDefault(false);
        }
        
        if (customHornDisabled)
        {
            Debug.Log("HornAudioManager: Custom horn disabled for " + (parentCar != null ? parentCar.DisplayName : "unknown car") + ", leaving default horn untouched");
            // Only the enabled key is watched while disabled, so setting it false later starts
            // setup from OnEnabledKeyValueChanged.
            enabledObserver = keyValueObject.Observe(enabledKeyValue, OnEnabledKeyValueChanged, true);
            yield break;
        }
        
        yield return StartCoroutine(InitializeComponentsCoroutine());
    }
    
    private IEnumerator GetBasicComponents()
    {
        float elapsedTime = 0f;
        
        while (elapsedTime < COMPONENT_SEARCH_TIMEOUT)
        {
            if (parentCar == null)
            {
                parentCar = GetComponentInParent<Car>();
            }
            
            // The KeyValueObject is taken from the car rather than searched in the hierarchy; the
            // loop stops as soon as it is found.
            if (parentCar != null && keyValueObject == null)
            {
                keyValueObject = parentCar.KeyValueObject;
            }
            
            if (keyValueObject != null) break;
            
            yield return new WaitForSeconds(COMPONENT_SEARCH_INTERVAL);
            elapsedTime += COMPONENT_SEARCH_INTERVAL;
        }
    }
    
    private IEnumerator InitializeComponentsCoroutine()
    {
        float elapsedTime = 0f;
        
        while (elapsedTime < COMPONENT_SEARCH_TIMEOUT)
        {
            if (TryInitializeComponents())
            {
                CreateCustomProfile();
                // isInitialized must be set before InitializeKeyValues, because UpdateHornAudio
                // returns early while it is false and the first horn type would not be applied.
                isInitialized = true;
                InitializeKeyValues();
                
                yield break;
            }
            
            yield return new WaitForSeconds(COMPONENT_SEARCH_INTERVAL);
            elapsedTime += COMPONENT_SEARCH_INTERVAL;
        }
        
        Debug.LogError("HornAudioManager: Failed to initialize components within the timeout period");
    }
    
    private void InitializeKeyValues()
    {
        if (keyValueObject != null)
        {
            Value hornTypeValue = keyValueObject.Get(keyValue);
            if (hornTypeValue.IsNull)
            {
                keyValueObject[keyValue] = KeyValue.Runtime.Value.Int(0);
            }
            
            currentHornType = hornTypeValue.IntValueOrDefault(0);
            UpdateHornAudio();
        }
    }
    
    private bool TryInitializeComponents()
    {
        if (locomotiveAudio == null)
        {
            locomotiveAudio = FindLocomotiveAudio();
            if (locomotiveAudio == null) return false;
        }
        
        if (hornPlayer == null)
        {
            hornPlayer = locomotiveAudio.horn;
            if (hornPlayer == null) return false;
                
            // The horn's profile is saved only when the horn player is first found, so later runs
            // keep the original even after the custom profile has been assigned.
            originalProfile = hornPlayer.profile;
        }
        
        // Subscribed on every successful call; each path that runs this again has disposed the
        // earlier subscription first.
        hornTypeObserver = keyValueObject.Observe(keyValue, OnHornTypeChanged, true);
        
        if (enabledObserver == null)
        {
            enabledObserver = keyValueObject.Observe(enabledKeyValue, OnEnabledKeyValueChanged, true);
        }
        
        return true;
    }
    
    private void CreateCustomProfile()
    {
        customProfile = ScriptableObject.CreateInstance<HornProfile>();
        customProfile.name = customProfileName;
        
        customProfile.layers = new HornProfile.Layer[2];
        // Each layer reuses the original layer's volume curve and starts on slot 0's clip; the
        // original profile needs at least two layers for these reads.
        customProfile.layers[0] = new HornProfile.Layer
        {
            clip = lowHornClips[0],
            volumeCurve = originalProfile.layers[0].volumeCurve
        };
        
        customProfile.layers[1] = new HornProfile.Layer
        {
            clip = highHornClips[0],
            volumeCurve = originalProfile.layers[1].volumeCurve
        };
    }
    
    private LocomotiveAudio FindLocomotiveAudio()
    {
        // Search order is this object, its parents, its children, then its siblings under the
        // direct parent; the first match wins.
        LocomotiveAudio audio = GetComponent<LocomotiveAudio>();
        if (audio != null) return audio;
        
        audio = GetComponentInParent<LocomotiveAudio>();
        if (audio != null) return audio;
        
        audio = GetComponentInChildren<LocomotiveAudio>();
        if (audio != null) return audio;
        
        if (transform.parent != null)
        {
            foreach (Transform child in transform.parent)
            {
                if (child == transform) continue;
                
                audio = child.GetComponent<LocomotiveAudio>();
                if (audio != null) return audio;
            }
        }
        
        return null;
    }
    
    private IEnumerator ReinitializeAudio()
    {
        // Running setup again on re-enable re-subscribes the observers that OnDisable disposed and
        // builds a fresh custom profile before the horn type is reapplied.
        if (customHornDisabled || !isInitialized)
        {
            yield break;
        }
        
        yield return StartCoroutine(InitializeComponentsCoroutine());
        
        if (keyValueObject != null)
        {
            var hornTypeValue = keyValueObject.Get(keyValue);
            currentHornType = hornTypeValue.IntValueOrDefault(0);
            UpdateHornAudio();
        }
    }
    
    private void OnEnabledKeyValueChanged(KeyValue.Runtime.Value value)
    {
        var newDisabled = value.BoolValueOrDefault(false);
        
        // Only a real change acts. Turning the custom horn back on either runs full setup or, if
        // already set up, reapplies the current type; turning it off restores the original profile
        // and drops the horn-type observer but keeps this one, so the custom horn can be turned on
        // again.
        if (newDisabled != customHornDisabled)
        {
            customHornDisabled = newDisabled;
            
            if (!customHornDisabled)
            {
                if (!isInitialized)
                {
                    StartCoroutine(InitializeComponentsCoroutine());
                }
                else
                {
                    var hornTypeValue = keyValueObject.Get(keyValue);
                    currentHornType = hornTypeValue.IntValueOrDefault(0);
                    UpdateHornAudio();
                }
            }
            else
            {
                RevertToOriginalHorn();
                CleanupWhenDisabled();
            }
        }
    }
    
    private void CleanupWhenDisabled()
    {
        if (hornTypeObserver != null)
        {
            hornTypeObserver.Dispose();
            hornTypeObserver = null;
        }
        
        isInitialized = false;
    }

    void OnHornTypeChanged(KeyValue.Runtime.Value value)
    {
        // Values arriving before setup finishes are dropped here; InitializeKeyValues reads the
        // key again once setup completes, so the value still takes effect.
        if (customHornDisabled || !isInitialized)
        {
            return;
        }

        int newHornType = value.IntValueOrDefault(0);

        if (newHornType != currentHornType)
        {
            currentHornType = newHornType;
            UpdateHornAudio();
        }
    }

    public void UpdateHornAudio()
    {
        if (customHornDisabled || !isInitialized || hornPlayer == null)
        {
            return;
        }
        
        // The index must fit both arrays: with 20 clips in each, types 0 to 19 select a pair, and
        // any other value, such as -1 or 20, restores the original profile.
        if (currentHornType >= 0 && currentHornType < lowHornClips.Length && currentHornType < highHornClips.Length)
        {
            // The custom profile's layers are edited in place, then assigned to the player.
            customProfile.layers[0].clip = lowHornClips[currentHornType];
            customProfile.layers[1].clip = highHornClips[currentHornType];
            
            hornPlayer.profile = customProfile;
            
            RefreshHornPlayerSources();
        }
        else
        {
            RevertToOriginalHorn();
        }
    }
    
    private void RevertToOriginalHorn()
    {
        if (hornPlayer != null && originalProfile != null)
        {
            hornPlayer.profile = originalProfile;
            RefreshHornPlayerSources();
        }
    }
    
    private void RefreshHornPlayerSources()
    {
        if (hornPlayer == null) return;

        // The player's value is reset to 0, and its two private sources, found by field name, are
        // given the current layer clips; if either field or source is missing, only the reset and
        // the profile assignment take effect.
        hornPlayer.value = 0f;
        
        var sourceAField = typeof(HornPlayer).GetField("_sourceA", 
            BindingFlags.NonPublic | BindingFlags.Instance);
        var sourceBField = typeof(HornPlayer).GetField("_sourceB", 
            BindingFlags.NonPublic | BindingFlags.Instance);
        
        if (sourceAField != null && sourceBField != null)
        {
            var sourceA = sourceAField.GetValue(hornPlayer) as IAudioSource;
            var sourceB = sourceBField.GetValue(hornPlayer) as IAudioSource;
            
            if (sourceA != null && sourceB != null)
            {
                sourceA.clip = hornPlayer.profile.layers[0].clip;
                sourceB.clip = hornPlayer.profile.layers[1].clip;
            }
        }
    }

    void OnDisable()
    {
        // The original profile is restored only when setup had completed; the observers are nulled
        // so OnDestroy does not dispose them twice and setup can subscribe again.
        if (hornPlayer != null && originalProfile != null && isInitialized)
        {
            hornPlayer.profile = originalProfile;
        }
        
        if (hornTypeObserver != null)
        {
            hornTypeObserver.Dispose();
            hornTypeObserver = null;
        }
        
        if (enabledObserver != null)
        {
            enabledObserver.Dispose();
            enabledObserver = null;
        }
    }
    
    void OnDestroy()
    {
        if (hornTypeObserver != null) 
        {
            hornTypeObserver.Dispose();
        }
        
        if (enabledObserver != null)
        {
            enabledObserver.Dispose();
        }
        
        // The custom profile was made with ScriptableObject.CreateInstance, so it is destroyed
        // here with this component.
        if (customProfile != null)
        {
            Destroy(customProfile);
        }
    }
}
