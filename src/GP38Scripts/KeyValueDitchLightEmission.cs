/*
 * Drives a lamp's filament emission from a boolean key value. It fades the emission in and out
 * and, while the lamp is lit, scales brightness by the camera's viewing angle and distance. Start
 * resolves the renderer, material and KeyValueObject, then subscribes OnEmissionStateChanged,
 * which only records the target state. Update moves fadeLevel toward that target each frame and
 * calls UpdateEmission, which writes colours through a MaterialPropertyBlock and can rescale the
 * reflector. Lit rendering reads Camera.main, so nothing is updated per frame until a main camera
 * exists.
 */
using KeyValue.Runtime;
using UnityEngine;
using Serilog;
using System;

namespace GP38Scripts;

public class KeyValueDitchLightEmission : MonoBehaviour
{
    [Tooltip("The KeyValue to monitor")]
    public string keyValueName = "EmissionControl";

    [Tooltip("Time in seconds to fade in")]
    public float fadeInDuration = 0.5f;

    [Tooltip("Time in seconds to fade out")]
    public float fadeOutDuration = 1f;

    [Tooltip("Enable dynamic reflector scaling")]
    public bool enableReflectorScaling = true;

    [Tooltip("The filament/bulb renderer (leave empty to use this object's renderer)")]
    public Renderer filamentRenderer;

    [Tooltip("Optional reflector transform for scaling effects")]
    public Transform reflector;

    [Header("Light Profile Settings")]
    [Tooltip("Emission color when fully on")]
    public Color emissionColor = Color.white;

    [Tooltip("Emission intensity multiplier")]
    [Range(1f, 200f)]
    public float intensity = 57f;

    [Tooltip("Minimum intensity when viewed from side")]
    [Range(0f, 1f)]
    public float minimumMultiplier = 0.1f;

    [Tooltip("Full beam angle in degrees")]
    [Range(0f, 90f)]
    public float fullBeamAngle = 2f;

    [Tooltip("Minimum beam angle in degrees")]
    [Range(0f, 90f)]
    public float minimumBeamAngle = 8f;

    [Tooltip("Distance falloff curve")]
    public AnimationCurve intensityCurve = AnimationCurve.Constant(0f, 1000f, 1f);

    [Tooltip("Scale curve for reflector bloom")]
    public AnimationCurve scaleCurve = AnimationCurve.Constant(0f, 1000f, 1f);

    [Tooltip("Angle-based scale curve")]
    public AnimationCurve angleScaleCurve = AnimationCurve.Constant(0f, 1000f, 1f);

    /// <summary>
    /// targetState is set by the key value observer. fadeLevel runs from 0 (dark) to 1 (fully lit)
    /// and is the only value Update animates.
    /// </summary>
    private bool targetState = false;
    private float fadeLevel = 0f;
    private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly string EmissionKeyword = "_EMISSION";

    private KeyValueObject keyValueObject;
    private Renderer rendererComponent;
    private Material filamentMaterial;
    private MaterialPropertyBlock materialPropertyBlock;
    private Camera mainCamera;
    /// <summary>
    /// Only the X component of the reflector's starting scale is kept, and every rescale writes it
    /// to all three axes alike.
    /// </summary>
    private float baseReflectorScale;
    private IDisposable emissionObserver;

    private void Start()
    {
        rendererComponent = filamentRenderer != null ? filamentRenderer : GetComponent<Renderer>();
        if (rendererComponent == null) { Debug.LogError("No Renderer component found."); return; }

        filamentMaterial = Helpers.MaterialInstancesExtensions.CreateUniqueMaterial(rendererComponent);
        materialPropertyBlock = new MaterialPropertyBlock();

        if (reflector != null) { baseReflectorScale = reflector.localScale.x; }

        keyValueObject = GetComponent<KeyValueObject>();
        // Lookup order is this object, then parents, then children, and the first match wins.
        if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();
        if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();
        if (keyValueObject == null) { Debug.LogError("KeyValueObject not found."); return; }

        // Later changes only flip targetState; the visible change happens gradually in Update.
        emissionObserver = keyValueObject.Observe(keyValueName, OnEmissionStateChanged, true);

        // The current value is read directly so the lamp starts at full on or full off, with no
        // fade on spawn. A lit lamp needs the camera; without one yet, Update lights it later.
        bool initial = GetKeyValueState();
        targetState = initial;
        fadeLevel = initial ? 1f : 0f;
        mainCamera = Camera.main;
        if (mainCamera != null || !initial) UpdateEmission();
    }

    private void Update()
    {
        if (filamentMaterial == null) return;
        // Until a main camera is found, nothing is faded or redrawn, including a fade-out.
        if (mainCamera == null) { mainCamera = Camera.main; if (mainCamera == null) return; }

        float target = targetState ? 1f : 0f;
        if (Mathf.Abs(fadeLevel - target) > 0.001f)
        {
            // A duration of 0 gives an infinite speed, and MoveTowards then lands on the target in
            // one frame. Example: fadeOutDuration 1 at 60 fps lowers fadeLevel by about 0.0167 per
            // frame.
            float speed = targetState ? (1f / fadeInDuration) : (1f / fadeOutDuration);
            fadeLevel = Mathf.MoveTowards(fadeLevel, target, speed * Time.deltaTime);
        }
        UpdateEmission();
    }

    private void UpdateEmission()
    {
        // At or below this threshold the lamp is treated as off, a branch that reads no camera
        // data, and the reflector returns to its base scale.
        if (fadeLevel <= 0.001f)
        {
            filamentMaterial.DisableKeyword(EmissionKeyword);
            filamentMaterial.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

            // Filament completely black when off
            materialPropertyBlock.SetColor(EmissionColorProperty, Color.black);
            // _Color gets the unscaled emissionColor in both branches, so only the emission
            // channel changes with state.
            materialPropertyBlock.SetColor(ColorProperty, emissionColor);
            rendererComponent.SetPropertyBlock(materialPropertyBlock);

            if (reflector != null) { reflector.localScale = Vector3.one * baseReflectorScale; }
            return;
        }

        filamentMaterial.EnableKeyword(EmissionKeyword);
        filamentMaterial.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;

        // Camera-based calculations
        Vector3 delta = mainCamera.transform.position - transform.position;
        // The view direction is taken into local space, where +Z is the beam axis; a camera behind
        // the lamp (negative local z) gives angles over 90 degrees.
        Vector3 viewDir = delta.normalized;

        // Calculate angle for beam inclination falloff
        // Transform camera direction to the filament's local X/Z plane
        Vector3 localDir = transform.InverseTransformDirection(viewDir);
        
        // Calculate angle in degrees from the center (local +Z axis)
        float horizontalAngle = Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg;
        float verticalAngle = Mathf.Atan2(localDir.y, localDir.z) * Mathf.Rad2Deg;
        
        // Use whichever angle is larger (worst case viewing angle)
        float maxAngle = Mathf.Max(Mathf.Abs(horizontalAngle), Mathf.Abs(verticalAngle));
        // minimumBeamAngle is the lower end of this InverseLerp, so the result falls as the angle
        // grows. With the defaults 8 and 2, an angle of 2 or less gives 1, 8 or more gives 0, and
        // 5 gives 0.5.
        float normalizedAngle = Mathf.InverseLerp(minimumBeamAngle, fullBeamAngle, maxAngle);

        // Beam Inclination Multiplier
        float beamMultiplier = Mathf.SmoothStep(minimumMultiplier, 1f, normalizedAngle);
        // The SmoothStep above keeps off-axis views at no less than minimumMultiplier before fade
        // and distance apply. Example: normalizedAngle 0.5 with a minimum of 0.1 gives 0.55.
        beamMultiplier *= fadeLevel; // BIND TO FADE

        // Distance falloff
        float dist = delta.magnitude;
        // The field of view scales the distance fed to the curves: 30 degrees or wider keeps it,
        // 20 halves it, and 10 or narrower makes it 0. Example: 100 m at a 20 degree FOV is
        // evaluated as 50.
        dist *= Mathf.InverseLerp(10f, 30f, mainCamera.fieldOfView);
        float distanceFalloff = intensityCurve.Evaluate(dist);
        beamMultiplier *= distanceFalloff;

        // fadeLevel scales the colour here and also sits inside beamMultiplier, so the intensity
        // term is weighted by fadeLevel twice.
        Color finalEmissionColor = emissionColor * fadeLevel; // SCALABLE RGB
        float finalIntensityMultiplier = intensity * beamMultiplier;

        // The 1 + keeps the base colour visible when the multiplier is 0. Example: intensity 57
        // and beamMultiplier 0.5 give a colour × fadeLevel × 29.5.
        materialPropertyBlock.SetColor(EmissionColorProperty, finalEmissionColor * (1 + finalIntensityMultiplier));
        materialPropertyBlock.SetColor(ColorProperty, emissionColor);
        rendererComponent.SetPropertyBlock(materialPropertyBlock);

        // Reflector bloom
        if (reflector != null && enableReflectorScaling)
        {
            // Bloom uses the same FOV-adjusted distance and normalizedAngle as the emission. The
            // default curves are a constant 1 over 0 to 1000, which leaves the base scale
            // unchanged.
            float bloomScale = scaleCurve.Evaluate(dist) * angleScaleCurve.Evaluate(normalizedAngle);
            reflector.localScale = Vector3.one * (baseReflectorScale * bloomScale);
        }
    }

    private void OnEmissionStateChanged(Value value)
    {
        // Falls back to false through BoolValueOrDefault, which turns the lamp off.
        targetState = value.BoolValueOrDefault(false);
    }

    private bool GetKeyValueState()
    {
        if (keyValueObject != null)
            return keyValueObject[keyValueName].BoolValueOrDefault(false);
        return false;
    }

    private void OnDestroy() 
    { 
        if (emissionObserver != null)
        {
            emissionObserver.Dispose();
        }

        // The material from CreateUniqueMaterial in Start is destroyed only in play mode.
        if (filamentMaterial != null && Application.isPlaying) Destroy(filamentMaterial); 
    }
}
