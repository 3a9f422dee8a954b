/*
 * Holds a player's base pitch and eases its current pitch whenever a speed transition phase
 * changes. The Pitch setter, called right after AddComponent, sets both values. Start caches the
 * PrimeMoverAudioPlayer on the same object and searches the parent chain for a component whose
 * type name is SD40EnhancedPrimeMover and which has a public GetSpeedTransitionPhase method.
 * Update polls that method each frame. On a new phase, HandlePhaseChange picks a target and a
 * coroutine moves CurrentPitch to it over 0.75 s, writing it to the loop sources and AudioSources
 * every frame. Without that method, Update does nothing.
 */
using Audio;
using Serilog;
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace GP38Scripts
{
    public class RandomPitchHolder : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<RandomPitchHolder>();
        private PrimeMoverAudioPlayer audioPlayer;
        private object sd40EnhancedPrimeMover;
        private MethodInfo getSpeedTransitionPhaseMethod;
        private Coroutine pitchTransitionCoroutine;

        public float BasePitch { get; set; }
        public float CurrentPitch { get; private set; }
        private const float PITCH_CHANGE_PERCENT = 0.05f;
        private const float TRANSITION_DURATION = 0.75f;

        /// <summary>
        /// Starts null, so the first non-null phase that is read counts as a change and sets the
        /// pitch once.
        /// </summary>
        private object lastTransitionPhase = null;

        private void Start()
        {
            audioPlayer = GetComponent<PrimeMoverAudioPlayer>();
            // Pitch is set right after AddComponent, before Start runs, so this line keeps that
            // value.
            CurrentPitch = BasePitch;
            FindSD40Component();
        }

        private void Update()
        {
            if (sd40EnhancedPrimeMover != null && getSpeedTransitionPhaseMethod != null)
            {
                var currentPhase = getSpeedTransitionPhaseMethod.Invoke(sd40EnhancedPrimeMover, null);

                // object.Equals compares boxed values by value, so the same phase returned in a
                // new box does not count as a change.
                if (!object.Equals(currentPhase, lastTransitionPhase))
                {
                    HandlePhaseChange(currentPhase);
                    lastTransitionPhase = currentPhase;
                }
            }
        }

        private void FindSD40Component()
        {
            try
            {
                // The search begins at the parent, so a matching component on this object itself
                // is not found. The first match whose method exists ends the search.
                var parent = transform.parent;
                while (parent != null)
                {
                    var components = parent.GetComponents<Component>();
                    foreach (var component in components)
                    {
                        // Matching by simple type name needs no compile-time reference to that
                        // type.
                        if (component != null && component.GetType().Name == "SD40EnhancedPrimeMover")
                        {
                            sd40EnhancedPrimeMover = component;
                            _logger.Information("SpecialPrimeMoverModifier: Found SD40EnhancedPrimeMover component: {ComponentType}", component.GetType().FullName);

                            var componentType = component.GetType();
                            getSpeedTransitionPhaseMethod = componentType.GetMethod("GetSpeedTransitionPhase", BindingFlags.Public | BindingFlags.Instance);

                            if (getSpeedTransitionPhaseMethod != null)
                            {
                                _logger.Information("SpecialPrimeMoverModifier: Successfully found GetSpeedTransitionPhase method");

                                try
                                {
                                    // The test call only logs the returned phase and its type. Its
                                    // value is not stored.
                                    var testPhase = getSpeedTransitionPhaseMethod.Invoke(sd40EnhancedPrimeMover, null);
                                    _logger.Information("SpecialPrimeMoverModifier: Test call returned: {TestPhase} (Type: {PhaseType})", testPhase, testPhase?.GetType());
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex, "SpecialPrimeMoverModifier: Error calling GetSpeedTransitionPhase");
                                }
                                return;
                            }
                            else
                            {
                                // Without the method, the search goes on up the chain.
                                // sd40EnhancedPrimeMover stays set, but Update still skips because
                                // the method is null.
                                _logger.Warning("SpecialPrimeMoverModifier: Found SD40EnhancedPrimeMover but couldn't find GetSpeedTransitionPhase method");

                                _logger.Information("SpecialPrimeMoverModifier: === All Public Methods ===");
                                var methods = componentType.GetMethods(BindingFlags.Public | BindingFlags.Instance);
                                foreach (var method in methods)
                                {
                                    _logger.Information("SpecialPrimeMoverModifier: Method: {MethodName} (Return Type: {ReturnType})", method.Name, method.ReturnType);
                                }
                            }
                        }
                    }
                    parent = parent.parent;
                }

                _logger.Information("SpecialPrimeMoverModifier: SD40EnhancedPrimeMover component not found in parent hierarchy");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SpecialPrimeMoverModifier: Error finding SD40EnhancedPrimeMover");
            }
        }

        private void HandlePhaseChange(object newPhase)
        {
            // Phases are matched by their ToString text, and only Dropping raises the pitch. With
            // BasePitch 1.01 the target is 1.01 × 1.05 = 1.0605. Every other phase returns to
            // BasePitch.
            string phaseName = newPhase.ToString();
            float targetPitch = BasePitch;

            switch (phaseName)
            {
                case "Dropping":
                    targetPitch = BasePitch * (1f + PITCH_CHANGE_PERCENT);
                    break;
                case "Waiting":
                    targetPitch = BasePitch;
                    break;
                case "Rebuilding":
                    targetPitch = BasePitch;
                    break;
                case "None":
                default:
                    targetPitch = BasePitch;
                    break;
            }

            StartPitchTransition(targetPitch);
        }

        private void StartPitchTransition(float targetPitch)
        {
            // Stopping the running transition keeps two coroutines from writing the pitch at once.
            // The new one starts from the mid-fade CurrentPitch, so there is no jump.
            if (pitchTransitionCoroutine != null)
            {
                StopCoroutine(pitchTransitionCoroutine);
            }
            pitchTransitionCoroutine = StartCoroutine(TransitionPitch(CurrentPitch, targetPitch, TRANSITION_DURATION));
        }

        private IEnumerator TransitionPitch(float startPitch, float endPitch, float duration)
        {
            float elapsedTime = 0f;
            _logger.Information("SpecialPrimeMoverModifier: Starting pitch transition from {StartPitch:F3} to {EndPitch:F3} over {Duration} seconds", startPitch, endPitch, duration);

            while (elapsedTime < duration)
            {
                elapsedTime += Time.deltaTime;
                float t = elapsedTime / duration;
                // This is smoothstep easing: t 0.5 stays 0.5, and t 0.25 becomes 0.15625. On the
                // last frame t can pass 1; for example 0.8 / 0.75 ≈ 1.067 gives ≈ 0.986, so the
                // exact end value is set after the loop.
                t = t * t * (3f - 2f * t);
                CurrentPitch = Mathf.Lerp(startPitch, endPitch, t);
                ApplyCurrentPitch();

                yield return null;
            }

            CurrentPitch = endPitch;
            ApplyCurrentPitch();
            _logger.Information("SpecialPrimeMoverModifier: Pitch transition completed. Final pitch: {CurrentPitch:F3}", CurrentPitch);
            pitchTransitionCoroutine = null;
        }

        /// <summary>
        /// Does nothing when Start found no PrimeMoverAudioPlayer on this object, although
        /// CurrentPitch still moves.
        /// </summary>
        private void ApplyCurrentPitch()
        {
            if (audioPlayer != null)
            {
                var loopSourceA = GetPrivateField<IAudioSource>(audioPlayer, "_loopSourceA");
                var loopSourceB = GetPrivateField<IAudioSource>(audioPlayer, "_loopSourceB");

                if (loopSourceA != null) loopSourceA.pitch = CurrentPitch;
                if (loopSourceB != null) loopSourceB.pitch = CurrentPitch;

                var audioSources = audioPlayer.GetComponentsInChildren<AudioSource>();
                foreach (var audioSource in audioSources)
                {
                    audioSource.pitch = CurrentPitch;
                }
            }
        }

        /// <summary>
        /// Same lookup as the patch class's helper, but it logs nothing on a miss, since it runs
        /// every frame during a transition.
        /// </summary>
        private T GetPrivateField<T>(object obj, string fieldName)
        {
            var field = obj.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null) return (T)field.GetValue(obj);
            return default(T);
        }

        /// <summary>
        /// The getter returns CurrentPitch, which can differ from BasePitch mid-transition. Setting
        /// it moves both values, so later transitions start from and return to the new value.
        /// </summary>
        public float Pitch
        {
            get { return CurrentPitch; }
            set
            {
                BasePitch = value;
                CurrentPitch = value;
            }
        }
    }
}
