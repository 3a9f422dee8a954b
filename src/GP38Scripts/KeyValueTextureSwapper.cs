/*
 * Swaps the main texture on this object's renderer between two textures according to a boolean key
 * on the Car found among its parents. Start sets up the renderer and a property block, then
 * subscribes with an initial update. OnValueChanged stores the state and reapplies it through
 * UpdateTexture. The texture goes through a MaterialPropertyBlock, so the shared material itself
 * is left unchanged.
 */
using UnityEngine;
using KeyValue.Runtime;
using System;
using Model;

namespace GP38Scripts
{
    public class KeyValueTextureSwapper : MonoBehaviour
    {
        [Tooltip("The Key to observe in the KeyValue system")]
        public string keyToObserve = "";

        [Tooltip("Texture to use when the value is true")]
        public Texture2D trueTexture;

        [Tooltip("Texture to use when the value is false")]
        public Texture2D falseTexture;

        private IDisposable observer;
        private bool currentState = false;
        private Renderer targetRenderer;
        private MaterialPropertyBlock propertyBlock;

        /// <summary>
        /// Property ID looked up once for all instances instead of hashing the name on every
        /// update.
        /// </summary>
        private static readonly int MainTexProperty = Shader.PropertyToID("_MainTex");

        void Start()
        {
            targetRenderer = GetComponent<Renderer>();
            if (targetRenderer == null)
            {
                Debug.LogError("No Renderer found on GameObject");
                return;
            }

            propertyBlock = new MaterialPropertyBlock();

            var car = gameObject.GetComponentInParent<Car>();
            if (car == null || car.KeyValueObject == null)
            {
                Debug.LogError("No Car with KeyValueObject found in parents");
                return;
            }

            observer = car.KeyValueObject.Observe(keyToObserve, OnValueChanged, initialUpdate: true);
            UpdateTexture();
        }

        void OnDestroy()
        {
            if (observer != null)
            {
                observer.Dispose();
                observer = null;
            }
        }

        private void OnValueChanged(Value value)
        {
            currentState = value.BoolValue;
            UpdateTexture();
        }

        private void UpdateTexture()
        {
            if (targetRenderer == null) return;

            Texture2D textureToUse = currentState ? trueTexture : falseTexture;
            if (textureToUse != null)
            {
                // Reads the existing block first so other overrides on the renderer survive; only
                // _MainTex is replaced.
                targetRenderer.GetPropertyBlock(propertyBlock);
                propertyBlock.SetTexture(MainTexProperty, textureToUse);
                targetRenderer.SetPropertyBlock(propertyBlock);
            }
            else
            {
                // With no texture for the current state the whole block is dropped, so every
                // override on this renderer reverts to the material's values, not just the
                // texture.
                targetRenderer.SetPropertyBlock(null);
            }
        }
    }
}
