/*
 * Shows or hides meshes from a boolean key: true enables the MeshRenderers of objectsWhenTrue and
 * disables those of objectsWhenFalse, and false does the reverse. Start finds the KeyValueObject
 * and subscribes to the key with an initial update. It then applies the current value once more
 * directly. OnDestroy disposes the subscription.
 */
using UnityEngine;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class KeyValueMeshHandler : MonoBehaviour
    {
        [Header("KeyValue Settings")]
        public string keyValue;

        [Header("Game Objects")]
        public GameObject[] objectsWhenFalse;
        public GameObject[] objectsWhenTrue;

        private KeyValueObject keyValueObject;
        private System.IDisposable keyValueObserver;

        private void Start()
        {
            keyValueObject = GetComponent<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInChildren<KeyValueObject>();
            if (keyValueObject == null) keyValueObject = GetComponentInParent<KeyValueObject>();
            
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
            // A missing or non-boolean value counts as false, so the false set is shown.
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
            SetMeshRendererState(objectsWhenFalse, !state);
            SetMeshRendererState(objectsWhenTrue, state);
        }

        private void SetMeshRendererState(GameObject[] objects, bool state)
        {
            foreach (var obj in objects)
            {
                // Null slots and objects without a MeshRenderer are skipped. Only the renderer is
                // toggled, so the objects stay active and their colliders and scripts keep
                // running.
                if (obj != null)
                {
                    var meshRenderer = obj.GetComponent<MeshRenderer>();
                    if (meshRenderer != null)
                    {
                        meshRenderer.enabled = state;
                    }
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
