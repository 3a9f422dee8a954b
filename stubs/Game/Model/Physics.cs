// Stand-in for the game: the locomotive's physics parts (Model.Physics): prime mover, steam engine
// and air system, holding plain values that tests and the example set as the game would.
using UnityEngine;

namespace Model.Physics
{
    public class PrimeMover : MonoBehaviour
    {
        public bool running;
        public int notch;
        public int reverser;
        public float rpms;
        public float amps;
        public float tractiveEffort;
        public bool HasFuel = true;

        private int[] _notchToRpm = { 315, 362, 425, 487, 550, 613, 675, 738, 900 };
        private float[] _notchToPowerPercent = { 0f, 0.05f, 0.13f, 0.23f, 0.35f, 0.48f, 0.64f, 0.82f, 1f };
    }

    public class SteamEngine : MonoBehaviour
    {
        public float pressure;
        public float regulator;
        public float reverser;
        public float tractiveEffort;
        public float MaximumTractiveEffort;
        public float NormalizedTractiveEffort;
        public float CoalConsumptionRate;
        public float WaterConsumptionRate;
        public float totalHeatingSurface;
        public float weightOnDrivers;
        public float driverDiameterInches;
        public float pistonStrokeInches;
        public float pistonDiameterInches;
    }

    /// <summary>A volume of air at a pressure in psi.</summary>
    public class Reservoir
    {
        public float Pressure;
    }

    public class CarAirSystem : MonoBehaviour
    {
        public Reservoir BrakeLine = new Reservoir();
        public Reservoir BrakeCylinder = new Reservoir();
    }

    public class LocomotiveAirSystem : CarAirSystem
    {
        public Reservoir MainReservoir = new Reservoir();
        public float brakeFeedValvePressure = 90f;
        public float locomotiveBrakePressure;
        public bool compressorRunning;
        /// <summary>Main reservoir pressures at which the compressor starts and stops.</summary>
        public float compressorLimitLower;
        public float compressorLimitUpper;
        public bool IsCutOut;
        public bool IsMuEnabled;

        public float trainBrakePressure => BrakeLine.Pressure;
    }
}
