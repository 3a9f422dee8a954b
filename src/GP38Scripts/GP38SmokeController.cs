using RollingStock.Steam;
using UnityEngine;
using Model;
using System.Collections;
using System.Reflection;
using KeyValue.Runtime;

namespace GP38Scripts;

public class GP38SmokeController : MonoBehaviour
{
    [Header("Timing Configuration")]
    [Tooltip("Time to wait after engine start before ramping up smoke")]
    public float initialDelay = 5f;
    [Tooltip("Time to maintain maximum smoke output")]
    public float maxOutputDuration = 10f;
    
    private SteamChuffParticleController smokeController;
    private GameObject smokeEmitterObject;
    private KeyValueObject keyValueObject;
    private Coroutine smokeSequenceCoroutine;
    private FieldInfo targetTractiveEffortField;
    private Car parentCar;
    
    private const string ENGINE_START_KEY = "EngStart";
    private const string ENGINE_STOP_KEY = "EngStop";
    
    private bool hasPlayedStartupSmoke = false;

    private void Start()
    {
        parentCar = GetComponentInParent<Car>();
        smokeController = GetComponentInChildren<SteamChuffParticleController>();
        if (smokeController == null)
        {
            Debug.LogWarning("SmokeController-No SteamChuffParticleController found in children on " + parentCar.DisplayName);
            return;
        }
        smokeEmitterObject = smokeController.gameObject;

        // Get the private field info for _targetTractiveEffort
        targetTractiveEffortField = typeof(SteamChuffParticleController).GetField("_targetTractiveEffort", 
            BindingFlags.NonPublic | BindingFlags.Instance);
        
        if (targetTractiveEffortField == null)
        {
            Debug.LogWarning("SmokeController-Could not find _targetTractiveEffort field " + parentCar.DisplayName);
            return;
        }

        // Find KeyValue components in parent hierarchy
        keyValueObject = GetComponentInParent<KeyValueObject>();
        if (keyValueObject == null)
        {
            Debug.LogWarning("SmokeController-No KeyValueObject found for " + parentCar.DisplayName);
            return;
        }

        // Observe the engine start and stop keys
        keyValueObject.Observe(ENGINE_START_KEY, OnEngineStartChanged, true);
        keyValueObject.Observe(ENGINE_STOP_KEY, OnEngineStopChanged, true);
        
        // Initialize with smoke completely off
        StopSmoke();
    }

    private void OnEngineStartChanged(Value value)
    {
        // Only a true start value with no smoke played yet since the last stop begins the
        // sequence.
        if (value.BoolValue && !hasPlayedStartupSmoke)
        {
            StartSmokeSequence();
        }
    }
    
    private void OnEngineStopChanged(Value value)
    {
        if (value.BoolValue)
        {
            StopSmoke();
            // Clearing the flag after a stop lets the next engine start play the startup smoke
            // again.
            hasPlayedStartupSmoke = false;
        }
    }

    private void SetTargetTractiveEffort(float value)
    {
        if (smokeController != null && targetTractiveEffortField != null)
        {
            // Just set the private field directly and let the controller handle the rest
            targetTractiveEffortField.SetValue(smokeController, value);
        }
    }

    private void StartSmokeSequence()
    {
        if (hasPlayedStartupSmoke)
            return;
            
        // Stop any existing sequence
        if (smokeSequenceCoroutine != null)
        {
            StopCoroutine(smokeSequenceCoroutine);
        }
        // Enable the GameObject before starting the coroutine
        if (smokeEmitterObject != null)
        { 
            // The emitter must be active before the coroutine runs because StopSmoke deactivates
            // it.
            smokeEmitterObject.SetActive(true);
        }

        // Start new sequence
        smokeSequenceCoroutine = StartCoroutine(SmokeSequence());
    }

    private void StopSmoke()
    {
        if (smokeController != null)
        {
            // Turn off smoke production
            smokeController.continuous = false;
            smokeController.isStopped = true;
            // Tractive effort is zeroed as well as the flags so no leftover effort drives smoke
            // when the emitter is re-enabled.
            SetTargetTractiveEffort(0f);
            if (smokeEmitterObject != null)
            {
                // Disable the GameObject after stopping the smoke production
                smokeEmitterObject.SetActive(false);
            }
        }

        // Stop any running sequence
        if (smokeSequenceCoroutine != null)
        {
            StopCoroutine(smokeSequenceCoroutine);
            smokeSequenceCoroutine = null;
        }
    }

    /// <summary>
    /// Flag is set before the first wait so repeated start events during the delay cannot launch a
    /// second sequence.
    /// </summary>
    private IEnumerator SmokeSequence()
    {
        hasPlayedStartupSmoke = true;
        // Wait for initial delay (let diesels warm up)
        yield return new WaitForSeconds(initialDelay);

        // Enable continuous smoke production
        smokeController.continuous = true;
        smokeController.isStopped = false;
        // The same value is the starting point of the ramp-down below; keep the two in step.
        SetTargetTractiveEffort(0.05f);

        // Maintain maximum output for a period
        yield return new WaitForSeconds(maxOutputDuration);

        // Ramp down smoke output while keeping continuous flag true
        float elapsedTime = 0f;
        float rampDownDuration = 2f;
        float startingEffort = 0.05f; // Current tractive effort
        
        // Ramps over about two seconds at frame rate; t can pass 1 on the last frame, which Lerp
        // clamps to zero effort.
        while (elapsedTime < rampDownDuration)
        {
            elapsedTime += Time.deltaTime;
            float t = elapsedTime / rampDownDuration;
            
            // Smoothly interpolate between starting effort and 0
            SetTargetTractiveEffort(Mathf.Lerp(startingEffort, 0f, t));
            yield return null;
        }
        
        // Wait for any remaining particles to fade out
        yield return new WaitForSeconds(5f);
        // StopSmoke also deactivates the emitter, so the five-second wait lets live particles
        // finish first.
        StopSmoke();

        smokeSequenceCoroutine = null;
    }

    // Clean up when destroyed
    private void OnDisable()
    {
        StopSmoke();
    }
}
