// Stand-in for the game: a locomotive cab's controls and gauges as the cab model wires them up
// (LocomotiveCabControlsHookup), the gauge contract and the rotary throttle control.
using System;
using UnityEngine;

namespace RollingStock
{
    /// <summary>A cab gauge's reading, in its own unit (psi, mph).</summary>
    public interface IGauge
    {
        float Value { get; }
    }

    /// <summary>The controls and gauges of one cab, set on the cab model by the game.</summary>
    public class LocomotiveCabControlsHookup : MonoBehaviour
    {
        public MonoBehaviour throttle;

        public IGauge boilerPressure;
        public IGauge brakeCylinder;
        public IGauge brakePipe;
        public IGauge equalizingReservoir;
        public IGauge mainReservoir;
        public IGauge speedometer;
    }
}

namespace RollingStock.ContinuousControls
{
    /// <summary>A cab control the player turns by dragging it, as long as CheckAuthorized allows.</summary>
    public class RadialAnimatedControl : MonoBehaviour
    {
        public Func<bool> CheckAuthorized = () => true;
    }
}
