/*
 * Fades a renderer's existing emission colour in and out from a boolean key value. Start copies
 * the renderer's shared material into a per-object instance and records its emission colour as the
 * full-on colour. It then subscribes OnEmissionStateChanged and applies the current value without
 * a fade. The observer only sets targetState. While a fade is in progress, Update steps
 * currentIntensity toward it and calls UpdateEmission, which scales the recorded colour by
 * currentIntensity.
 */
using KeyValue.Runtime;
using UnityEngine;
using Serilog;
using System;

namespace GP38Scripts;

public class KeyValueEmissionController : MonoBehaviour
{
    [Tooltip("The KeyValue to monitor")]
    public string keyValueName = "EmissionControl";

    [Tooltip("Time in seconds to fade in")]
    public float fadeInDuration = 0.15f;

    [Tooltip("Time in seconds to fade out")]
    public float fadeOutDuration = 0.15f;

    [Tooltip("The renderer to control emission on (leave empty to use this object's renderer)")]
    public Renderer targetRenderer;

    private bool targetState = false;
    /// <summary>
    /// Runs from 0 to 1 and multiplies originalEmissionColor; at 1 the colour shows as authored on
    /// the material.
    /// </summary>
    private float currentIntensity = 0f;
    private static readonly string EmissionKeyword = "_EMISSION";
    private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");

    private KeyValueObject keyValueObject;
    private Renderer rendererComponent;
    private Material materialInstance;
    private Color originalEmissionColor;
    private IDisposable emissionObserver;

    private void Start()
    {
        // Get the renderer (use assigned one, or find on this GameObject)
        rendererComponent = targetRenderer != null ? targetRenderer : GetComponent<Renderer>();

        if (rendererComponent == null)
        {
            Debug.LogError("No Renderer component found.");
            return;
        }

        // Create a material instance and store original emission color
        materialInstance = new Material(rendererComponent.sharedMaterial);
        // Assigning the copy keeps emission changes on this renderer, leaving the shared material
        // untouched.
        rendererComponent.material = materialInstance;
        // Read once, so later edits to the material's emission are overwritten by the scaled
        // stored colour.
        originalEmissionColor = materialInstance.GetColor(EmissionColorProperty);

        // Get the KeyValueObject component (attached, parent, or child)
        keyValueObject = GetComponent<KeyValueObject>();
        if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();
        if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();

        if (keyValueObject == null)
        {
            Debug.LogError("KeyValueObject not found.");
            return;
        }

        emissionObserver = keyValueObject.Observe(keyValueName, OnEmissionStateChanged, true);

        bool initialState = GetKeyValueState();
        targetState = initialState;
        // Starting at exactly 0 or 1 shows the current state at once instead of fading from dark.
        currentIntensity = initialState ? 1f : 0f;
        UpdateEmission();
    }

    private void Update()
    {
        if (materialInstance == null) return;

        // Smoothly fade emission intensity
        float targetIntensity = targetState ? 1f : 0f;
        // UpdateEmission runs only while the intensity is more than 0.001 from the target, so a
        // settled lamp causes no material writes. Example: fadeInDuration 0.15 gives a speed of
        // about 6.7 per second, reaching full in about nine frames at 60 fps.
        if (Mathf.Abs(currentIntensity - targetIntensity) > 0.001f)
        {
            float fadeSpeed = targetState ? (1f / fadeInDuration) : (1f / fadeOutDuration);
            currentIntensity = Mathf.MoveTowards(currentIntensity, targetIntensity, fadeSpeed * Time.deltaTime);
            UpdateEmission();
        }
    }

    private void OnEmissionStateChanged(KeyValue.Runtime.Value value)
    {
        targetState = value.BoolValueOrDefault(false);
    }

    private bool GetKeyValueState()
    {
        if (keyValueObject != null)
        {
            return keyValueObject[keyValueName].BoolValueOrDefault(false);
        }
        return false;
    }

    private void UpdateEmission()
    {
        if (materialInstance == null) return;

        // This uses the same 0.001 threshold as Update. The last call of a fade-out therefore
        // takes the off branch, disabling the keyword.
        if (currentIntensity > 0.001f)
        {
            // Emission is visible - enable keyword and show emission
            materialInstance.EnableKeyword(EmissionKeyword);
            materialInstance.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            materialInstance.SetColor(EmissionColorProperty, originalEmissionColor * currentIntensity);
        }
        else
        {
            // Emission is off - disable keyword and force emission to zero
            materialInstance.DisableKeyword(EmissionKeyword);
            materialInstance.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            materialInstance.SetColor(EmissionColorProperty, Color.black);
        }
    }

    private void OnDestroy()
    {
        // Dispose the observer and clean up the material instance
        if (emissionObserver != null)
        {
            emissionObserver.Dispose();
        }

        // The instance is destroyed only in play mode.
        if (materialInstance != null && Application.isPlaying)
        {
            Destroy(materialInstance);
        }
    }
}
