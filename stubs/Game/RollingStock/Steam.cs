// Stand-in for the game: the steam locomotive's smoke parts (RollingStock.Steam): the chuff emitter, the
// wrapper that feeds a smoke visual effect, and the interface of the parts a steam engine drives.
using UnityEngine;
using UnityEngine.VFX;

namespace RollingStock.Steam
{
    /// <summary>The chuff smoke emitter: it smokes while its object is active, continuously while continuous
    /// and not stopped, by the tractive effort it is given. Nothing is drawn here; it holds those settings.</summary>
    public class SteamChuffParticleController : MonoBehaviour
    {
        public bool continuous;
        public bool isStopped;

        private float _targetTractiveEffort;
    }

    /// <summary>Sets a smoke effect's parameters.</summary>
    public class SmokeEffectWrapper
    {
        private readonly VisualEffect _effect;

        public SmokeEffectWrapper(VisualEffect effect) => _effect = effect;

        public float Rate { set => _effect.SetFloat("Rate", value); }
        public float Velocity { set => _effect.SetFloat("Velocity", value); }
        public Color Color { set => _effect.SetVector4("Color", value); }
        public float Lifetime { set => _effect.SetFloat("Lifetime", value); }
        public float Size0 { set => _effect.SetFloat("Size0", value); }
        public float Size1 { set => _effect.SetFloat("Size1", value); }
        public float TurbulenceIntensity { set => _effect.SetFloat("TurbulenceIntensity", value); }
    }

    /// <summary>How far the locomotive moved in a physics step.</summary>
    public struct MovementInfo
    {
        public float Distance;
    }

    /// <summary>A part of a steam locomotive moved by its running gear.</summary>
    public interface ISteamLocomotiveSubcomponent
    {
        void ApplyDistanceMoved(MovementInfo info, float wheelVelocity, float cutoff, float regulator, float driverPhase);
    }
}
