/*
 * Drives a diesel exhaust plume from a smoothed exhaust-output value. When enabled, it builds a
 * child VisualEffect, binds the loaded graph named "Smoke VFX Graph", and wraps it in a
 * SmokeEffectWrapper. Each frame it eases _value toward NormalizedExhaustOutput and measures how
 * fast that value changes. It then feeds both through the profile's curves and gradient into the
 * wrapper. Whether the effect plays or stops is re-evaluated on the locomotive's idle and fuel
 * change events. Disabling unsubscribes from those events and destroys the child, so every enable
 * builds a fresh one.
 */
using UnityEngine; using System.Linq; using Serilog;
using UnityEngine.VFX;
namespace GP38Scripts.Diesel {
    public class CustomDieselExhaustController : MonoBehaviour {
        private static readonly Serilog.ILogger _logger = Log.ForContext<CustomDieselExhaustController>();
        /// <summary>
        /// This preference is read only in UpdatePlayStop, so a change takes effect at the next
        /// idle or fuel event or the next re-enable.
        /// </summary>
        private static bool ParticlesEnabled => Game.Preferences.GraphicsParticleLevel > Game.Preferences.ParticleLevel.None;
        /// <summary>
        /// _value is the smoothed output. _accel is its change per second and tints the smoke
        /// colour.
        /// </summary>
        public CustomSmokeEffectProfile profile; private float _value, _accel;
        public float NormalizedExhaustOutput { get; set; } = 0f;
        private RollingStock.Steam.SmokeEffectWrapper _smoke; private Model.BaseLocomotive _locomotive; private GameObject _vfxGameObject;
        /// <summary>
        /// The asset is looked up by name, not by this path; the path appears only in the failure
        /// log.
        /// </summary>
        private VisualEffect _visualEffect; private const string VFX_ASSET_PATH = "Assets/VisualEffectAsset/Smoke VFX Graph.asset";
        private void OnEnable() {
            SetupVisualEffect(); _locomotive = GetComponentInParent<Model.BaseLocomotive>();
            _locomotive.OnIdleDidChange += UpdatePlayStop; _locomotive.OnHasFuelDidChange += UpdatePlayStop;
            // The rate starts at zero until the first Update drives it from the curves.
            UpdatePlayStop(); if (_smoke != null) _smoke.Rate = 0f;
        }
        private void SetupVisualEffect() {
            _vfxGameObject = new GameObject("DieselExhaustVFX"); _vfxGameObject.transform.SetParent(transform, false);
            // The emitter sits 4.5 units above this object, rotated 270 degrees about X.
            _vfxGameObject.transform.localPosition = new Vector3(0, 4.5f, 0); _vfxGameObject.transform.localRotation = Quaternion.Euler(270, 0, 0);
            _visualEffect = _vfxGameObject.AddComponent<VisualEffect>();
            // FindObjectsOfTypeAll searches only objects already loaded, so the graph must be in
            // memory by now; the first one with a matching name wins.
            var vfxAsset = Resources.FindObjectsOfTypeAll<VisualEffectAsset>().FirstOrDefault(x => x.name == "Smoke VFX Graph");
            if (vfxAsset != null) { _visualEffect.visualEffectAsset = vfxAsset; _logger.Information($"CustomDieselExhaustController: Successfully loaded VFX asset"); }
            else { _logger.Error("CustomDieselExhaustController: Failed to load VFX asset from {AssetPath}", VFX_ASSET_PATH); return; }
            // On failure the method has already returned, leaving _smoke null so UpdateSmoke does
            // nothing. UpdatePlayStop still calls Play and Stop on the empty VisualEffect.
            _smoke = new RollingStock.Steam.SmokeEffectWrapper(_visualEffect); ConfigureVFXParameters();
        }
        private void ConfigureVFXParameters() {
            if (_visualEffect == null) return;
            try {
                // Initial values come from each curve at zero output, matching the rate of zero.
                SetVFXParameter("SpawnRate", 0f); SetVFXParameter("Lifetime", profile.lifetimeCurve.Evaluate(0f));
                SetVFXParameter("ParticleSize", profile.sizeCurve.Evaluate(0f)); SetVFXParameter("Color", profile.colorGradient.Evaluate(0f));
                SetVFXParameter("Velocity", profile.velocityCurve.Evaluate(0f)); SetVFXParameter("Turbulence", profile.turbulenceCurve.Evaluate(0f));
                SetVFXParameter("Capacity", 1000f); SetVFXParameter("StartVelocity", new Vector3(0f, 1f, 0f));
                SetVFXParameter("VelocityScale", 1f); SetVFXParameter("NoiseScale", 1f); SetVFXParameter("NoiseSpeed", 0.5f);
            } catch (System.Exception ex) { _logger.Error(ex, "CustomDieselExhaustController: Error configuring VFX parameters"); }
        }
        /// <summary>
        /// A graph missing a parameter is only warned about, so the remaining parameters still get
        /// set.
        /// </summary>
        private void SetVFXParameter(string name, float value) { try { if (_visualEffect.HasFloat(name)) _visualEffect.SetFloat(name, value); else _logger.Warning("CustomDieselExhaustController: VFX float parameter not found: {ParameterName}", name); } catch (System.Exception ex) { _logger.Error(ex, "CustomDieselExhaustController: Error setting VFX float parameter {ParameterName}", name); } }
        private void SetVFXParameter(string name, Vector3 value) { try { if (_visualEffect.HasVector3(name)) _visualEffect.SetVector3(name, value); else _logger.Warning("CustomDieselExhaustController: VFX vector parameter not found: {ParameterName}", name); } catch (System.Exception ex) { _logger.Error(ex, "CustomDieselExhaustController: Error setting VFX vector parameter {ParameterName}", name); } }
        private void SetVFXParameter(string name, Color value) { try { if (_visualEffect.HasVector4(name)) _visualEffect.SetVector4(name, value); else _logger.Warning("CustomDieselExhaustController: VFX color parameter not found: {ParameterName}", name); } catch (System.Exception ex) { _logger.Error(ex, "CustomDieselExhaustController: Error setting VFX color parameter {ParameterName}", name); } }
        private void OnDisable() {
            if (_locomotive != null) { _locomotive.OnIdleDidChange -= UpdatePlayStop; _locomotive.OnHasFuelDidChange -= UpdatePlayStop; }
            if (_vfxGameObject != null) Destroy(_vfxGameObject);
        }
        public float accelInfluenceLow = 0f, accelInfluenceHigh = 0.1f;
        private void Update() {
            // A zero deltaTime, such as while paused, returns before the division by t.
            float t = Time.deltaTime; if (t == 0f) return;
            // The blend factor t*0.2 gives exponential easing. At 60 fps it moves about 0.33% of
            // the gap per frame, so going from 0 toward 1 reaches roughly 0.18 after one second.
            float prev = _value; _value = Mathf.Lerp(_value, NormalizedExhaustOutput, t * 0.2f); _accel = (_value - prev) / t;
            UpdateSmoke();
        }
        private void UpdateSmoke() {
            // Without the smoke asset there is no wrapper to drive.
            if (_smoke == null) return;
            _smoke.Rate = profile.rateCurve.Evaluate(_value); _smoke.Velocity = profile.velocityCurve.Evaluate(_value);
            _smoke.Color = SmokeStartColor(); _smoke.Lifetime = profile.lifetimeCurve.Evaluate(_value);
            // Size1 is always ten times Size0 from the same curve sample.
            _smoke.Size0 = profile.sizeCurve.Evaluate(_value); _smoke.Size1 = profile.sizeCurve.Evaluate(_value) * 10f;
            _smoke.TurbulenceIntensity = profile.turbulenceCurve.Evaluate(_value);
        }
        /// <summary>
        /// InverseLerp clamps to 0..1, so with the defaults an _accel of 0.05 adds 0.5, and a
        /// falling output adds nothing. This pushes the colour further along the gradient while
        /// output is rising.
        /// </summary>
        private Color SmokeStartColor() { var v = Mathf.InverseLerp(accelInfluenceLow, accelInfluenceHigh, _accel); return profile.colorGradient.Evaluate(_value + v); }
        private void UpdatePlayStop() {
            if (_visualEffect == null) return;
            // Smoke plays only when the locomotive is not idle, has fuel, and the particle level
            // is above None.
            bool shouldPlay = !_locomotive.IsIdle && _locomotive.HasFuel;
            if (ParticlesEnabled && shouldPlay) _visualEffect.Play(); else _visualEffect.Stop();
        }
    }
}
