/*
 * Pushes a tractive effort value into a TractiveEffortOverride found on this object or a parent.
 * While dynamic control is on, each frame sends base effort plus a sine swing of up to 10000
 * driven by game time. Other scripts can also set the value or toggle the override through the
 * same component.
 */
using UnityEngine;

namespace GP38Scripts.RealisticPrimeMover
{
    public class TractiveEffortController : MonoBehaviour
    {
        [Header("Control Settings")]
        [Tooltip("The TractiveEffortOverride component to control")]
        public TractiveEffortOverride overrideComponent;
        
        [Tooltip("Base tractive effort value")]
        public float baseTractiveEffort = 0f;
        
        [Tooltip("Enable dynamic updates")]
        public bool enableDynamicControl = true;
        
        void Start()
        {
            if (overrideComponent == null)
            {
                // Try to find the component on the same GameObject or parents
                overrideComponent = GetComponentInParent<TractiveEffortOverride>();
            }
            
            // Disabling here stops Update once no target is found.
            if (overrideComponent == null)
            {
                Debug.LogWarning("[TractiveEffortController] No TractiveEffortOverride component found on " + gameObject.name);
                enabled = false;
            }
        }
        
        // Update tractive effort every frame
        void Update()
        {
            // While dynamic control is on, this overwrites any value passed through
            // SetTractiveEffort on the next frame.
            if (overrideComponent != null && enableDynamicControl)
            {
                float calculatedTractiveEffort = CalculateMyTractiveEffort();
                
                overrideComponent.SetTractiveEffort(calculatedTractiveEffort);
            }
        }
        
        // Tractive effort oscillating around the base value over time
        float CalculateMyTractiveEffort()
        {
            // At Time.time of about 1.571 s the sine is 1, giving base plus 10000. With base 0 and
            // a sine of -0.5, the -5000 result is stored as 5000, because the override keeps only
            // the magnitude.
            float timeBasedEffort = Mathf.Sin(Time.time) * 10000f;
            
            return baseTractiveEffort + timeBasedEffort;
        }
        
        // Public methods to control from other scripts
        public void EnableOverride()
        {
            if (overrideComponent != null)
            {
                overrideComponent.SetOverrideEnabled(true);
            }
        }
        
        public void DisableOverride()
        {
            if (overrideComponent != null)
            {
                overrideComponent.SetOverrideEnabled(false);
            }
        }
        
        public void SetTractiveEffort(float value)
        {
            if (overrideComponent != null)
            {
                overrideComponent.SetTractiveEffort(value);
            }
        }
    }
}
