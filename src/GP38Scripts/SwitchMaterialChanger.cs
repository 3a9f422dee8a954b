/*
 * Checks its own local z position every frame and, when the position crosses switchThreshold,
 * switches every gauge panel in gaugePanels between lit and unlit. isLit holds the last state
 * sent, so the panels are updated only on a crossing and not every frame. A z exactly at the
 * threshold counts as unlit.
 */
using UnityEngine;
using RollingStock;
using Serilog;

namespace GP38Scripts
{
    public class SwitchMaterialChanger : MonoBehaviour
    {
        public GaugePanelChanger[] gaugePanels;  
        public float switchThreshold;  
        private bool isLit = false; 

        private static readonly Serilog.ILogger _logger = Log.ForContext<SwitchMaterialChanger>();

        void Update()
        {
            CheckPosition();
        }

        private void CheckPosition()
        {
            float currentZ = transform.localPosition.z;

            if (currentZ > switchThreshold && !isLit)
            {
                isLit = true;
                ApplyMaterial();
                _logger.Verbose("SwitchMaterialChanger: Switch toggled - Now lit at position {LocalZPosition}", currentZ);
            }
            else if (currentZ <= switchThreshold && isLit)
            {
                isLit = false;
                ApplyMaterial();
                _logger.Verbose("SwitchMaterialChanger: Switch toggled - Now unlit at position {LocalZPosition}", currentZ);
            }
        }


        private void ApplyMaterial()
        {
            foreach (var gauge in gaugePanels)
            {
                if (gauge == null)
                {
                    _logger.Warning("SwitchMaterialChanger: One of the gauge panels is not assigned in the inspector");
                    continue;
                }
                // Unassigned entries in gaugePanels are skipped with a warning.
                gauge.SetLit(isLit);
            }
        }
    }
}
