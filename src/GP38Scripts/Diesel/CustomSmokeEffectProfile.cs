using UnityEngine;

namespace GP38Scripts.Diesel
{
    /// <summary>
    /// How a diesel exhaust plume looks across normalized exhaust output from 0 to 1: spawn rate,
    /// velocity, lifetime, size, turbulence and colour.
    /// </summary>
    public class CustomSmokeEffectProfile : ScriptableObject
    {
        public AnimationCurve rateCurve;
        public AnimationCurve velocityCurve;
        public AnimationCurve lifetimeCurve;
        public AnimationCurve sizeCurve;
        public AnimationCurve turbulenceCurve;
        public Gradient colorGradient;
    }
}
