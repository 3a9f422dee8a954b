/*
 * Turns the prime mover's current into the rotation of a gauge needle. Each frame the amps, zeroed
 * while the reverser is at 0, are divided by 1500 and clamped to -1..1. The object's local
 * rotation is then interpolated from the neutral pose towards the positive or the negative limit.
 * The reverser position arrives through an observer on the "reverser" key.
 */
using System;
using UnityEngine;
using Model.Physics;

namespace GP38Scripts
{
    public class DieselStats : MonoBehaviour
    {
        public PrimeMover primeMover;
        private float reverserPosition = 0f;
        private KeyValue.Runtime.KeyValueObject keyValueObject;

        /// <summary>
        /// Local poses for zero current, for +1500 A or more, and for -1500 A or less.
        /// </summary>
        private Quaternion neutralRotation = Quaternion.Euler(0, -90, -25.477f);
        private Quaternion maxPositiveRotation = Quaternion.Euler(0, -90, 136.488f);
        private Quaternion maxNegativeRotation = Quaternion.Euler(0, -90, -118f);

        private IDisposable reverserObserver;

        void Start()
        {
            // Overwrites any value set in the Inspector. It looks on this object first, then in
            // the children, then in the parents.
            primeMover = GetComponent<PrimeMover>() ?? GetComponentInChildren<PrimeMover>() ?? GetComponentInParent<PrimeMover>();
            if (primeMover == null)
            {
                Debug.LogError("PrimeMover component not found.");
                return;
            }

            keyValueObject = GetComponent<KeyValue.Runtime.KeyValueObject>() ?? GetComponentInChildren<KeyValue.Runtime.KeyValueObject>() ?? GetComponentInParent<KeyValue.Runtime.KeyValueObject>();
            if (keyValueObject != null)
            {
                reverserObserver = keyValueObject.Observe("reverser", OnReverserValueChanged, true);
            }
            else
            {
                Debug.LogError("KeyValueObject not found on the GameObject or its hierarchy.");
            }
        }

        private void OnReverserValueChanged(KeyValue.Runtime.Value value)
        {
            reverserPosition = value.FloatValueOrDefault(0f);
        }

        void Update()
        {
            if (primeMover == null) return;

            // A reverser at neutral reads zero whatever the prime mover reports.
            float amps = Mathf.Approximately(reverserPosition, 0f) ? 0f : primeMover.amps;
            // For example, 750 A gives 0.5, which puts the needle halfway from neutral to the
            // positive limit; 3000 A is clamped to 1.
            float ampRatio = amps / 1500f;

            ampRatio = Mathf.Clamp(ampRatio, -1f, 1f);

            Quaternion targetRotation;
            if (ampRatio < 0)
            {
                // The ratio is negated here so the Lerp factor is between 0 and 1.
                targetRotation = Quaternion.Lerp(neutralRotation, maxNegativeRotation, -ampRatio);
            }
            else
            {
                targetRotation = Quaternion.Lerp(neutralRotation, maxPositiveRotation, ampRatio);
            }

            transform.localRotation = targetRotation;
        }

        void OnDestroy()
        {
            reverserObserver?.Dispose();
        }
    }
}
