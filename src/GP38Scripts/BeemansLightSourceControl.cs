/*
 * Keeps the shadow mode of a list of lights in step with an integer stored under shadowControlKey
 * on a parent KeyValueObject. Writes go through SetShadowMode into the store, and the observer
 * opened in OnEnable applies each stored value to every non-null light in the list. Start writes
 * defaultShadowMode only when the key still holds null, so a saved mode survives a reload. Adding
 * a light applies the current mode to it, while removing or clearing lights leaves their shadows
 * as they were.
 */
using System.Collections.Generic;
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts{
public class BeemansLightSourceControl : MonoBehaviour
{
    [SerializeField] private List<Light> controlledLights = new List<Light>();
    [SerializeField] public string shadowControlKey = "lightShadowMode";
    [SerializeField] private int defaultShadowMode = 0; // 0: None

    private KeyValueObject keyValueObject;
    private System.IDisposable shadowObserver;

    private void Awake()
    {
        // Get KeyValueObject from parent
        keyValueObject = GetComponentInParent<KeyValueObject>();
        if (keyValueObject == null)
        {
            Debug.LogError($"[BeemansLightSourceControl] Missing required KeyValueObject component on {gameObject.name}", this);
            enabled = false;
        }
    }

    private void Start()
    {
        // Only set default if value isn't already set
        if (keyValueObject[shadowControlKey].IsNull)
        {
            SetShadowMode(defaultShadowMode);
        }
    }

    void OnEnable()
    {
        // initialUpdate applies the current value right away, so the lights match the stored
        // mode before any change arrives.
        shadowObserver = keyValueObject.Observe(shadowControlKey, OnShadowModeChanged, initialUpdate: true);
    }

    void OnDisable()
    {
        // Ends the subscription OnEnable made, so enabling again or destroying leaves none behind.
        shadowObserver?.Dispose();
    }

    private void OnShadowModeChanged(Value value)
    {
        int shadowMode = value.IntValueOrDefault(0);
        ApplyShadowMode(shadowMode);
    }

    private void ApplyShadowMode(int shadowMode)
    {
        // Values outside 0..2 are clamped before mapping, so 5 becomes 2 (Soft) and -1 becomes 0
        // (None).
        shadowMode = Mathf.Clamp(shadowMode, 0, 2);

        LightShadows unityShadowMode = LightShadows.None;
        switch (shadowMode)
        {
            case 0: unityShadowMode = LightShadows.None; break;
            case 1: unityShadowMode = LightShadows.Hard; break;
            case 2: unityShadowMode = LightShadows.Soft; break;
        }

        foreach (Light controlledLight in controlledLights)
        {
            if (controlledLight != null)
            {
                controlledLight.shadows = unityShadowMode;
            }
        }
    }

    public int GetShadowMode()
    {
        // Reads the stored value rather than the lights, falling back to defaultShadowMode when
        // the key gives no int.
        return keyValueObject[shadowControlKey].IntValueOrDefault(defaultShadowMode);
    }

    public void SetShadowMode(int shadowMode)
    {
        // Only writes the store; the lights change when the observer from OnEnable receives the
        // new value.
        keyValueObject[shadowControlKey] = shadowMode;
    }

    public void AddLight(Light light)
    {
        if (light != null && !controlledLights.Contains(light))
        {
            controlledLights.Add(light);
            // A newly added light takes the stored mode right away instead of waiting for the next
            // change.
            ApplyShadowMode(GetShadowMode());
        }
    }

    public void RemoveLight(Light light)
    {
        if (light != null)
        {
            controlledLights.Remove(light);
        }
    }

    public void ClearLights()
    {
        controlledLights.Clear();
    }
}
}
