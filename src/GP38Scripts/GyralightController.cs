/*
 * Sweeps this object's local rotation in a circle around its starting angles while two key-value
 * conditions hold. Start records the starting Euler angles and subscribes to the keys on the
 * nearest KeyValueObject it finds. The headlight key's callback sets isActive from the combined
 * headlight code, and Update animates only while isActive is true and the keyValueName key reads
 * true. The sweep phase in time is kept between runs, so stopping and restarting resumes from the
 * same point rather than from zero.
 */
using System;
using KeyValue.Runtime;
using UnityEngine;
using Serilog;

namespace GP38Scripts;

public class GyralightController : MonoBehaviour
{
    private static readonly Serilog.ILogger _logger = Log.ForContext<GyralightController>();
    public string keyValueName;
    public string headlightKeyValue;
    public float speed = 1f;
    public float amplitude = 30f;
    public bool observeForwardHeadlight = true;
    public Vector3 upDownAxis = Vector3.up;
    public Vector3 leftRightAxis = Vector3.right;

    /// <summary>
    /// Sweep phase in radians, advanced by speed per second and never reset.
    /// </summary>
    private float time;
    private Vector3 initialRotation;
    private bool isActive = false;
    private IDisposable keyValueObserver;
    private IDisposable headlightObserver;
    private KeyValueObject keyValueObject;

    private void Start()
    {
        // Baseline for every frame's rotation; the offsets are added to these angles, not to the
        // current rotation.
        initialRotation = transform.localEulerAngles;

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
            if (!string.IsNullOrEmpty(keyValueName))
            {
                keyValueObserver = keyValueObject.Observe(keyValueName, OnKeyValueChanged, true);
            }

            if (!string.IsNullOrEmpty(headlightKeyValue))
            {
                headlightObserver = keyValueObject.Observe(headlightKeyValue, OnHeadlightValueChanged, true);
            }
        }
        else
        {
            _logger.Error("GyralightController: KeyValueObject not found or keyValueName/headlightKeyValue is empty");
        }
    }

    private void Update()
    {
        if (isActive && keyValueObject != null && keyValueObject.Get(keyValueName).BoolValue)
        {
            // Sine on one axis and cosine on the other trace a circle: with amplitude 30 and time
            // π/2, upDown is 30 and leftRight about 0, so the object sits 30 degrees along
            // upDownAxis from its start.
            time += Time.deltaTime * speed;
            var upDown = Mathf.Sin(time) * amplitude;
            var leftRight = Mathf.Cos(time) * amplitude;

            var newRotation = initialRotation;
            newRotation += upDownAxis * upDown;
            newRotation += leftRightAxis * leftRight;

            transform.localRotation = Quaternion.Euler(newRotation);
        }
    }

    private void OnDestroy()
    {
        keyValueObserver?.Dispose();
        headlightObserver?.Dispose();
    }

    void OnHeadlightValueChanged(Value value)
    {
        var headlightValue = value.IntValueOrDefault();

        // Zero and any code outside the lookup both switch the sweep off; once it stops, the
        // object keeps its last rotation.
        if (headlightValue == 0 || !IsValidHeadlightState(headlightValue))
        {
            isActive = false;
        }
        else if (IsValidHeadlightState(headlightValue))
        {
            isActive = true;
        }
    }

    void OnKeyValueChanged(Value value)
    {
    }

    /// <summary>
    /// The forward lookup accepts 1, 2, 5, 6, 9 and 10, the codes whose low two bits are 1 or 2;
    /// the other lookup accepts 4, 5, 6, 8, 9, 10 and 12.
    /// </summary>
    private bool IsValidHeadlightState(int state)
    {
        if (observeForwardHeadlight)
            switch (state)
            {
                case 1:
                case 2:
                case 5:
                case 6:
                case 9:
                case 10:
                    return true;
            }
        else
            switch (state)
            {
                case 4:
                case 5:
                case 6:
                case 8:
                case 9:
                case 10:
                case 12:
                    return true;
            }

        return false;
    }
}
