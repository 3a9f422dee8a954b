// Stand-in for the game: the cab's controls hookup (RollingStock.LocomotiveCabControlsHookup), which
// holds the locomotive's cab gauges. A gauge shows a value the game's physics gives it.
using UnityEngine;

namespace RollingStock
{
    /// <summary>A cab gauge: the value its needle shows (mph for a speedometer, psi for air).</summary>
    public interface IGauge
    {
        float Value { get; }
    }

    /// <summary>Joins a locomotive's cab model to its gauges.</summary>
    public class LocomotiveCabControlsHookup : MonoBehaviour
    {
        public IGauge speedometer;
        public IGauge brakeCylinder;
    }
}
