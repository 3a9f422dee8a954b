/*
 * Switches this object's material between a normal and an overheat material every frame, following
 * the Overheat flag of an EngineTemperatureSimulation found in a parent.
 */
using UnityEngine;

namespace GP38Scripts
{
    public class OverheatIndicatorLight : MonoBehaviour
    {
        [SerializeField] private Material normalMaterial;
        [SerializeField] private Material overheatMaterial;

        private Renderer objectRenderer;
        private EngineTemperatureSimulation engineTemperatureSimulation;

        private void Start()
        {
            objectRenderer = GetComponent<Renderer>();
            engineTemperatureSimulation = GetComponentInParent<EngineTemperatureSimulation>();

            if (engineTemperatureSimulation == null)
            {
                Debug.LogError("EngineTemperatureSimulation component not found in parent!");
            }

            if (objectRenderer == null)
            {
                Debug.LogError("Renderer component not found on this GameObject!");
            }

            // Both materials must be assigned for the normal material to be applied at start.
            if (normalMaterial != null && overheatMaterial != null)
            {
                objectRenderer.material = normalMaterial;
            }
            else
            {
                Debug.LogError("Materials not assigned in the Inspector!");
            }
        }

        private void Update()
        {
            // If either lookup failed in Start, the material never changes.
            if (engineTemperatureSimulation != null && objectRenderer != null)
            {
                if (engineTemperatureSimulation.Overheat)
                {
                    // Assigned every frame while the flag holds, not only when it changes.
                    objectRenderer.material = overheatMaterial;
                }
                else
                {
                    objectRenderer.material = normalMaterial;
                }
            }
        }
    }
}
