// Stand-in for the game: the locomotive's physics parts (Model.Physics): prime mover, steam engine
// and air system, holding plain values that tests and the example set as the game would.
using System.Runtime.CompilerServices;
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
        /// <summary>The effort at a standstill, in pounds, from the locomotive's definition.</summary>
        public int startingTractiveEffort;

        private int[] _notchToRpm = { 315, 362, 425, 487, 550, 613, 675, 738, 900 };
        private float[] _notchToPowerPercent = { 0f, 0.05f, 0.13f, 0.23f, 0.35f, 0.48f, 0.64f, 0.82f, 1f };
        /// <summary>The power the engine gives now, as a share of full power; follows the notch's table entry.</summary>
        private float actualPowerPercent;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PrimeMover()
        {
        }

        /// <summary>The game's physics step: the power moves towards the notch's share at half of full power a second.</summary>
        private void FixedUpdate()
        {
            float target = running ? _notchToPowerPercent[notch] : 0f;
            actualPowerPercent = Mathf.MoveTowards(actualPowerPercent, target, 0.5f * Time.fixedDeltaTime);
        }

        /// <summary>Generator amps at this speed: the present power share of the effort curve, 1000 A at full.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateAmps(float absMph)
        {
            if (startingTractiveEffort <= 0) return 0f;
            return actualPowerPercent * CalculateTractiveEffort(absMph, startingTractiveEffort) / startingTractiveEffort * 1000f;
        }

        /// <summary>Full-power effort at a speed: the starting effort up to 10 mph, then falling as 1 / speed.</summary>
        private static float CalculateTractiveEffort(float absMph, float startingTractiveEffort) =>
            startingTractiveEffort * Mathf.Min(1f, 10f / Mathf.Max(absMph, 0.1f));
    }

    /// <summary>The game's rail adhesion figures.</summary>
    public static class TrainMath
    {
        /// <summary>Dry rail's coefficient of friction, 0.25 at a standstill, falling slowly with speed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float TrackCoefficientOfFriction(float velocityMph) => 0.25f / (1f + 0.01f * velocityMph);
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
        /// <summary>Air flowing through the anglecock at each end (A, B), as the physics sets it.</summary>
        public float anglecockFlowA;
        public float anglecockFlowB;
    }

    public class LocomotiveAirSystem : CarAirSystem
    {
        public Reservoir MainReservoir = new Reservoir();
        public float brakeFeedValvePressure = 90f;
        public float locomotiveBrakePressure;
        public bool compressorRunning;
        /// <summary>How fast the compressor fills the main reservoir, as a factor of its base rate.</summary>
        public float compressorRate = 1f;
        /// <summary>Main reservoir pressures at which the compressor starts and stops.</summary>
        public float compressorLimitLower;
        public float compressorLimitUpper;
        public bool IsCutOut;
        public bool IsMuEnabled;

        public float trainBrakePressure => BrakeLine.Pressure;
    }
}
