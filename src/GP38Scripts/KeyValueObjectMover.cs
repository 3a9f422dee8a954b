/*
 * Snaps this object to one of several marker transforms chosen by an integer key. The key's value
 * indexes positionsAndRotations, and both the world position and the world rotation are copied
 * from that marker. The key is observed with an initial update and also applied once in Start.
 * OnDestroy disposes the subscription.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class KeyValueObjectMover : MonoBehaviour
    {
        [Header("KeyValue Settings")]
        public string keyValue;

        [Header("Positions and Rotations")]
        public Transform[] positionsAndRotations;

        private KeyValueObject keyValueObject;
        private System.IDisposable keyValueObserver;

        private void Start()
        {
            keyValueObject = GetComponent<KeyValueObject>() ?? GetComponentInChildren<KeyValueObject>() ?? GetComponentInParent<KeyValueObject>();
            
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
            Value intValue = keyValueObject.Get(keyValue);
            // A missing or non-integer value reads as 0, which selects the first marker.
            int intValueState = intValue.IntValueOrDefault(0);
            MoveObjectToState(intValueState);
        }

        private void OnKeyValueChanged(Value value)
        {
            int intValue = value.IntValueOrDefault(0);
            MoveObjectToState(intValue);
        }

        private void MoveObjectToState(int state)
        {
            // Out-of-range indices log a warning and fall back to marker 0. For example, a value
            // of 5 with three markers lands on element 0, so the array needs at least one entry.
            if (state >= 0 && state < positionsAndRotations.Length)
            {
                transform.position = positionsAndRotations[state].position;
                transform.rotation = positionsAndRotations[state].rotation;
            }
            else
            {
                Debug.LogWarning("State index out of range: " + state);
                transform.position = positionsAndRotations[0].position;
                transform.rotation = positionsAndRotations[0].rotation;
            }
        }

        private void OnDestroy()
        {
            keyValueObserver?.Dispose();
        }
    }
}
