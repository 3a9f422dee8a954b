using Game.Events;
using Game.Messages;
using Game.State;
using HarmonyLib;
using Model;
using Model.Definition;
using RollingStock;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UI.Builder;
using UnityEngine;

namespace GP38Scripts.RealisticPrimeMover {
    /// <summary>
    /// Speed Transition Audio component for SD40 Enhanced Prime Mover
    /// Handles transition sound effects
    /// Place on the SD40EnhancedPrimeMover GameObject or one of its children
    /// </summary>
    [Serializable]
    public class SD40SpeedTransitionAudio : MonoBehaviour {
        /// <summary>
        /// Plays a one-shot clip each time the prime mover enters a speed transition. The direction
        /// is chosen from the car's speed at that moment.
        /// </summary>
        [Header("Speed Transition Audio Settings")]
        [SerializeField, Tooltip("Audio clip to play when transitioning UP (Series-Parallel to Parallel)")]
        private AudioClip speedTransitionUpClip;
        
        [SerializeField, Tooltip("Audio clip to play when transitioning DOWN (Parallel to Series-Parallel)")]
        private AudioClip speedTransitionDownClip;
        
        [Header("Audio Configuration")]
        [SerializeField, Tooltip("Volume level for transition audio (0.0 to 1.0)")]
        private float audioVolume = 1.0f;
        
        [SerializeField, Tooltip("Enable debug logging for audio events")]
        private bool enableDebugLogging = false;

        private SD40EnhancedPrimeMover primeMover;
        private AudioSource audioSource;
        private bool wasInSpeedTransition = false;
        private bool lastTransitionWasUp = false;
        private SD40EnhancedPrimeMover.SpeedTransitionPhase lastTransitionPhase = SD40EnhancedPrimeMover.SpeedTransitionPhase.None;

        
        private static readonly Serilog.ILogger _logger = Log.ForContext<SD40SpeedTransitionAudio>();

        #region Unity Lifecycle

        /// <summary>
        /// Setup is deferred to a coroutine. Until it finishes, primeMover and audioSource stay
        /// null and Update returns immediately.
        /// </summary>
        private void Start() {
            StartCoroutine(InitializeAudioSystem());
        }

        private IEnumerator InitializeAudioSystem() {
            // Wait for locomotive to fully initialize
            yield return new WaitForSeconds(0.5f);
            
            // Find SD40EnhancedPrimeMover on this GameObject or a parent
            primeMover = GetComponentInParent<SD40EnhancedPrimeMover>();
            if (primeMover == null) {
                // The lookup searches parents as well as this object, so the component may sit on
                // any child of the prime mover.
                _logger.Error("SD40SpeedTransitionAudio: No SD40EnhancedPrimeMover found on {ObjectName}. This script must be on the same GameObject as the prime mover script", gameObject.name);
                enabled = false;
                yield break;
            }

            // Get or create AudioSource component
            audioSource = GetComponent<AudioSource>();
            // 3D settings are applied only to a source created here. An existing AudioSource keeps
            // its own settings, and only its volume is overridden below.
            if (audioSource == null) {
                audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.playOnAwake = false;
                audioSource.loop = false;
                audioSource.spatialBlend = 1.0f; // 3D audio
                audioSource.rolloffMode = AudioRolloffMode.Logarithmic;
                audioSource.minDistance = 10f;
                audioSource.maxDistance = 500f;
                
                if (enableDebugLogging)
                    _logger.Information("SD40SpeedTransitionAudio: Created new AudioSource component with 3D settings");
            }

            // Configure audio source
            audioSource.volume = audioVolume;

            
            if (enableDebugLogging) {
                _logger.Information("SD40SpeedTransitionAudio: Audio system initialized on {ObjectName}", gameObject.name);
                _logger.Information("SD40SpeedTransitionAudio: Transition UP clip: {ClipName}", 
                    speedTransitionUpClip != null ? speedTransitionUpClip.name : "Not assigned");
                _logger.Information("SD40SpeedTransitionAudio: Transition DOWN clip: {ClipName}", 
                    speedTransitionDownClip != null ? speedTransitionDownClip.name : "Not assigned");
            }
        }

        private void Update() {
            // This guard also covers the time before initialization finishes and the case where
            // initialization disabled the component.
            if (primeMover == null || audioSource == null) return;

            // Check for speed transition state changes
            bool currentlyInTransition = primeMover.IsInSpeedTransition();
            var currentPhase = primeMover.GetSpeedTransitionPhase();

            // Detect transition start
            if (currentlyInTransition && !wasInSpeedTransition) {
                HandleTransitionStart(currentPhase);
            }
            // Detect phase changes during transition
            else if (currentlyInTransition && currentPhase != lastTransitionPhase) {
                if (enableDebugLogging)
                    _logger.Verbose("SD40SpeedTransitionAudio: Transition phase changed to: {Phase}", currentPhase);
            }

            // Update state tracking
            wasInSpeedTransition = currentlyInTransition;
            // Both trackers are updated every frame, including frames outside a transition, so the
            // next entry is detected as a fresh start.
            lastTransitionPhase = currentPhase;
        }

        #endregion

        #region Transition Audio Handling

        private void HandleTransitionStart(SD40EnhancedPrimeMover.SpeedTransitionPhase phase) {
            // Access the car's velocity to determine transition direction and current speed
            var car = primeMover.GetComponentInParent<Model.Car>();
            if (car == null) {
                // Try to find Car component through different paths
                car = primeMover.GetComponent<Model.Car>();
            }
            
            if (car == null) {
                _logger.Warning("SD40SpeedTransitionAudio: Could not find Car component to determine transition direction");
                return;
            }

            float currentSpeedMph = car.VelocityMphAbs;

            // Determine transition direction based on current speed
            // UP transition: Speed increasing from Series-Parallel (RPM) to Parallel (MPH)
            // DOWN transition: Speed decreasing from Parallel (MPH) to Series-Parallel (RPM)
            bool isTransitionUp = currentSpeedMph >= 22.0f; // at or above 22 mph counts as an UP transition
            
            PlayTransitionAudio(isTransitionUp);
            lastTransitionWasUp = isTransitionUp;
        }

        private void PlayTransitionAudio(bool isTransitionUp) {
            AudioClip clipToPlay = isTransitionUp ? speedTransitionUpClip : speedTransitionDownClip;
            string direction = isTransitionUp ? "UP" : "DOWN";

            if (clipToPlay == null) {
                if (enableDebugLogging)
                    _logger.Warning("SD40SpeedTransitionAudio: No audio clip assigned for transition {Direction}", direction);
                return;
            }

            // Play the audio clip
            // The source's volume already carries audioVolume.
            audioSource.PlayOneShot(clipToPlay);

            if (enableDebugLogging)
                _logger.Information("SD40SpeedTransitionAudio: Playing transition {Direction} audio: {ClipName}", 
                    direction, clipToPlay.name);
        }

        #endregion

        #region Manual Audio Testing

        /// <summary>
        /// Manually trigger UP transition audio for testing
        /// </summary>
        public void TestTransitionUpAudio() {
            // If this is called before the coroutine has assigned audioSource, PlayTransitionAudio
            // dereferences null.
            if (speedTransitionUpClip != null) {
                PlayTransitionAudio(true);
                _logger.Information("SD40SpeedTransitionAudio: Manual test - Transition UP audio");
            } else {
                _logger.Warning("SD40SpeedTransitionAudio: Cannot test - No transition UP clip assigned");
            }
        }

        /// <summary>
        /// Manually trigger DOWN transition audio for testing
        /// </summary>
        public void TestTransitionDownAudio() {
            if (speedTransitionDownClip != null) {
                PlayTransitionAudio(false);
                _logger.Information("SD40SpeedTransitionAudio: Manual test - Transition DOWN audio");
            } else {
                _logger.Warning("SD40SpeedTransitionAudio: Cannot test - No transition DOWN clip assigned");
            }
        }

        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// Check if the audio system is properly initialized and ready
        /// </summary>
        public bool IsAudioSystemReady => primeMover != null && audioSource != null;

        /// <summary>
        /// Update the volume level for transition audio
        /// </summary>
        public void SetVolume(float newVolume) {
            // The volume is clamped to 0–1. It is also stored when no source exists yet, and
            // initialization applies it later.
            audioVolume = Mathf.Clamp01(newVolume);
            if (audioSource != null)
                audioSource.volume = audioVolume;
        }

        /// <summary>
        /// Get current audio system status
        /// </summary>
        public string GetAudioStatus() {
            if (!IsAudioSystemReady) return "Audio system not ready";

            return $"Audio System Ready | " +
                   $"UP Clip: {(speedTransitionUpClip != null ? speedTransitionUpClip.name : "None")} | " +
                   $"DOWN Clip: {(speedTransitionDownClip != null ? speedTransitionDownClip.name : "None")} | " +
                   $"Volume: {audioVolume:F1} | " +
                   $"Currently Playing: {audioSource.isPlaying}";
        }

        #endregion

        #region Cleanup
        private void OnDestroy() {
            if (enableDebugLogging) _logger.Information("SD40SpeedTransitionAudio: Speed transition audio component destroyed");
        }
        #endregion
    }
}
