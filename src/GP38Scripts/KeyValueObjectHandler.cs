/*
 * Activates or deactivates whole GameObjects from a boolean key: true activates objectsWhenTrue
 * and deactivates objectsWhenFalse, and false does the opposite. The KeyValueObject is looked up
 * on this object or its parents. The key is observed with an initial update and applied once more
 * in InitializeState. OnDestroy disposes the subscription.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class KeyValueObjectHandler : MonoBehaviour
    {
        [Header("KeyValue Settings")]
        public string keyValue;

        [Header("Game Objects")]
        public GameObject[] objectsWhenFalse;
        public GameObject[] objectsWhenTrue;

        [Header("Display Settings")]
        public bool showInUI = true;
        public int displayOrder = 0;
        public string sectionHeader = "";
        public string toggleTitle = "Undefined";
        public string tooltipText = "";

        private KeyValueObject keyValueObject;
        private System.IDisposable keyValueObserver;

        private void Start()
        {
            keyValueObject = GetComponentInParent<KeyValueObject>();
            
            if (keyValueObject != null)
            {
                keyValueObserver = keyValueObject.Observe(keyValue, OnKeyValueChanged, initialUpdate: true);
                InitializeState();
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        private void InitializeState()
        {
            Value boolValue = keyValueObject.Get(keyValue);

            // Missing or non-boolean values count as false.
            bool boolValueState = boolValue.BoolValueOrDefault(false);
            SetObjectState(boolValueState);
        }

        private void OnKeyValueChanged(Value value)
        {
            bool boolValue = value.BoolValueOrDefault(false);
            SetObjectState(boolValue);
        }

        private void SetObjectState(bool state)
        {
            SetObjectsState(objectsWhenFalse, !state);
            SetObjectsState(objectsWhenTrue, state);
        }

        private void SetObjectsState(GameObject[] objects, bool state)
        {
            foreach (var obj in objects)
            {
                if (obj != null)
                {
                    // SetActive switches the whole object, children included, so its scripts and
                    // renderers stop along with it. Null slots are skipped.
                    obj.SetActive(state);
                }
            }
        }

        private void OnDestroy()
        {
            // The subscription is null when Start found no KeyValueObject.
            keyValueObserver?.Dispose();
        }
    }
}
