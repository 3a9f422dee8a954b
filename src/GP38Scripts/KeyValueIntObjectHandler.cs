/*
 * Shows one of twenty groups of GameObjects, chosen by an integer key value from 0 to 19, and
 * hides all other groups. Start finds a KeyValueObject, hides every group, subscribes
 * OnKeyValueChanged and applies the current value. Both that first read and later changes go
 * through SetObjectState, which deactivates every group and then activates the selected one.
 * GetObjectsForIndex exposes the same index-to-array mapping as a public method.
 */
using KeyValue.Runtime;
using UnityEngine;
using System.Collections.Generic;
using Serilog;
using System;

namespace GP38Scripts;

public class KeyValueIntObjectHandler : MonoBehaviour
{
    /// <summary>
    /// Name of the integer key value that selects which group is shown.
    /// </summary>
    [Header("KeyValue Settings")]
    public string keyValue;

    /// <summary>
    /// Index 0 is also the group shown when IntValueOrDefault falls back to 0.
    /// </summary>
    [Header("Objects for Key Value 0")]
    public GameObject[] objectsForZero;

    [Header("Objects for Key Value 1")]
    public GameObject[] objectsForOne;

    [Header("Objects for Key Value 2")]
    public GameObject[] objectsForTwo;

    [Header("Objects for Key Value 3")]
    public GameObject[] objectsForThree;

    [Header("Objects for Key Value 4")]
    public GameObject[] objectsForFour;

    [Header("Objects for Key Value 5")]
    public GameObject[] objectsForFive;

    [Header("Objects for Key Value 6")]
    public GameObject[] objectsForSix;

    [Header("Objects for Key Value 7")]
    public GameObject[] objectsForSeven;

    [Header("Objects for Key Value 8")]
    public GameObject[] objectsForEight;

    [Header("Objects for Key Value 9")]
    public GameObject[] objectsForNine;

    [Header("Objects for Key Value 10")]
    public GameObject[] objectsForTen;

    [Header("Objects for Key Value 11")]
    public GameObject[] objectsForEleven;

    [Header("Objects for Key Value 12")]
    public GameObject[] objectsForTwelve;

    [Header("Objects for Key Value 13")]
    public GameObject[] objectsForThirteen;

    [Header("Objects for Key Value 14")]
    public GameObject[] objectsForFourteen;

    [Header("Objects for Key Value 15")]
    public GameObject[] objectsForFifteen;

    [Header("Objects for Key Value 16")]
    public GameObject[] objectsForSixteen;

    [Header("Objects for Key Value 17")]
    public GameObject[] objectsForSeventeen;

    [Header("Objects for Key Value 18")]
    public GameObject[] objectsForEighteen;

    [Header("Objects for Key Value 19")]
    public GameObject[] objectsForNineteen;

    // Display Settings
    [Header("Display Settings")]
    public int displayOrder = 0;
    public string sectionHeader = "";
    public string dropdownTitle = "Untitled Option";
    public string tooltipText = "";

    /// <summary>
    /// Sized for the twenty indices 0 to 19, matching the object arrays.
    /// </summary>
    [Header("Option Names")]
    public string[] optionNames = new string[20];

    private KeyValueObject keyValueObject;
    /// <summary>
    /// Tracks the objects this component has active: each enable adds and each disable removes.
    /// After SetObjectState it holds only the selected group's non-null objects, or nothing for an
    /// out-of-range state.
    /// </summary>
    private HashSet<GameObject> allManagedObjects = new HashSet<GameObject>();
    private IDisposable keyValueObserver;

    void Start()
    {
        // Find the KeyValueObject component
        keyValueObject = GetComponent<KeyValueObject>() ??
                         GetComponentInChildren<KeyValueObject>() ??
                         GetComponentInParent<KeyValueObject>();

        // The lookup above tries this object, then children, then the parent, unlike the other
        // controllers. When one is found, groups left active in the scene are hidden first, and
        // the observer then delivers later changes to OnKeyValueChanged.
        if (keyValueObject != null)
        {
            // Disable all objects initially
            DisableAllObjects();

            // Register for KeyValue change events
            keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, true);

            // Initialize based on current value
            InitializeState();
        }
        else
        {
            Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
        }
    }

    private void InitializeState()
    {
        // Applies the value present at start, so the matching group shows before any change
        // arrives.
        Value value = keyValueObject.Get(keyValue);
        int state = value.IntValueOrDefault(0); // Default to 0 if not found or invalid
        SetObjectState(state);
    }

    /// <summary>
    /// Runs for each change of the observed key value after Start and uses the same fallback and
    /// switch as the initial read.
    /// </summary>
    private void OnKeyValueChanged(Value value)
    {
        int state = value.IntValueOrDefault(0); // Default to 0 if not found or invalid
        SetObjectState(state);
    }

    /// <summary>
    /// Disabling before enabling means an object listed in several arrays ends active whenever the
    /// selected array contains it. Example: an object in both objectsForOne and objectsForTwo is
    /// hidden, then shown again for state 2.
    /// </summary>
    private void SetObjectState(int state)
    {
        // First disable all objects
        DisableAllObjects();

        // Then enable the specific objects for the current state
        switch (state)
        {
            case 0:
                SetObjectsState(objectsForZero, true);
                break;
            case 1:
                SetObjectsState(objectsForOne, true);
                break;
            case 2:
                SetObjectsState(objectsForTwo, true);
                break;
            case 3:
                SetObjectsState(objectsForThree, true);
                break;
            case 4:
                SetObjectsState(objectsForFour, true);
                break;
            case 5:
                SetObjectsState(objectsForFive, true);
                break;
            case 6:
                SetObjectsState(objectsForSix, true);
                break;
            case 7:
                SetObjectsState(objectsForSeven, true);
                break;
            case 8:
                SetObjectsState(objectsForEight, true);
                break;
            case 9:
                SetObjectsState(objectsForNine, true);
                break;
            case 10:
                SetObjectsState(objectsForTen, true);
                break;
            case 11:
                SetObjectsState(objectsForEleven, true);
                break;
            case 12:
                SetObjectsState(objectsForTwelve, true);
                break;
            case 13:
                SetObjectsState(objectsForThirteen, true);
                break;
            case 14:
                SetObjectsState(objectsForFourteen, true);
                break;
            case 15:
                SetObjectsState(objectsForFifteen, true);
                break;
            case 16:
                SetObjectsState(objectsForSixteen, true);
                break;
            case 17:
                SetObjectsState(objectsForSeventeen, true);
                break;
            case 18:
                SetObjectsState(objectsForEighteen, true);
                break;
            case 19:
                SetObjectsState(objectsForNineteen, true);
                break;
            default:
                // An out-of-range state such as -1 or 20 leaves every group hidden.
                Debug.LogWarning("State index out of range: " + state);
                break;
        }
    }

    private void DisableAllObjects()
    {
        // Disable all objects in each state array
        SetObjectsState(objectsForZero, false);
        SetObjectsState(objectsForOne, false);
        SetObjectsState(objectsForTwo, false);
        SetObjectsState(objectsForThree, false);
        SetObjectsState(objectsForFour, false);
        SetObjectsState(objectsForFive, false);
        SetObjectsState(objectsForSix, false);
        SetObjectsState(objectsForSeven, false);
        SetObjectsState(objectsForEight, false);
        SetObjectsState(objectsForNine, false);
        SetObjectsState(objectsForTen, false);
        SetObjectsState(objectsForEleven, false);
        SetObjectsState(objectsForTwelve, false);
        SetObjectsState(objectsForThirteen, false);
        SetObjectsState(objectsForFourteen, false);
        SetObjectsState(objectsForFifteen, false);
        SetObjectsState(objectsForSixteen, false);
        SetObjectsState(objectsForSeventeen, false);
        SetObjectsState(objectsForEighteen, false);
        SetObjectsState(objectsForNineteen, false);
    }

    private void SetObjectsState(GameObject[] objects, bool state)
    {
        // Null entries are skipped, so empty slots in an array are left alone.
        foreach (GameObject obj in objects)
        {
            if (obj != null)
            {
                obj.SetActive(state);
                if (state)
                {
                    allManagedObjects.Add(obj);
                }
                else
                {
                    allManagedObjects.Remove(obj);
                }
            }
        }
    }

    /// <summary>
    /// Uses the same 0–19 mapping as SetObjectState and returns null for any other index, so
    /// callers must check before iterating.
    /// </summary>
    public GameObject[] GetObjectsForIndex(int index)
    {
        switch (index)
        {
            case 0:
                return objectsForZero;
            case 1:
                return objectsForOne;
            case 2:
                return objectsForTwo;
            case 3:
                return objectsForThree;
            case 4:
                return objectsForFour;
            case 5:
                return objectsForFive;
            case 6:
                return objectsForSix;
            case 7:
                return objectsForSeven;
            case 8:
                return objectsForEight;
            case 9:
                return objectsForNine;
            case 10:
                return objectsForTen;
            case 11:
                return objectsForEleven;
            case 12:
                return objectsForTwelve;
            case 13:
                return objectsForThirteen;
            case 14:
                return objectsForFourteen;
            case 15:
                return objectsForFifteen;
            case 16:
                return objectsForSixteen;
            case 17:
                return objectsForSeventeen;
            case 18:
                return objectsForEighteen;
            case 19:
                return objectsForNineteen;
            default:
                return null;
        }
    }

    void OnDestroy()
    {
        // Unregister from events to prevent memory leaks
        if (keyValueObserver != null)
        {
            // Releases the subscription made in Start; it stays null when no KeyValueObject was
            // found.
            keyValueObserver.Dispose();
        }
    }
}
