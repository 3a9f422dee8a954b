using System;
using System.Collections;
using System.Reflection;
using Model;
using Model.Physics;
using Serilog;
using UnityEngine;

namespace Audio
{
    // Custom controller for merging loop sounds for "notch" values and transitions between them,
    // giving a feeling of progression and variation.

    public class ExhaustAudioController : MonoBehaviour
    {
        /// <summary>
        /// Crossfades between two sources so one can play the current loop or transition while the
        /// other fades in the next clip.
        /// </summary>
        private static readonly Serilog.ILogger _logger = Log.ForContext<ExhaustAudioController>();

        // Exposed audio assets for each notch
        [Header("Exhaust Audio Clips")] public AudioClip[] notchLoops;

        /// <summary>
        /// transitionsUp[n] is the clip for going from notch n to n+1 and transitionsDown[n] for
        /// n+1 to n, so each needs one entry fewer than notchLoops.
        /// </summary>
        public AudioClip[] transitionsUp;
        public AudioClip[] transitionsDown;

        // Volume settings
        [Header("Volume Settings")] public bool useAmpsForVolume = true;
        [SerializeField] private float minAmps = 0.0f;
        /// <summary>
        /// Matches the 1500 scale the PrimeMover patch puts on amps, so full power reaches
        /// maxVolumePercent.
        /// </summary>
        [SerializeField] private float maxAmps = 1500.0f;
        [SerializeField] private float minVolumePercent = 0.0f; // Minimum percentage of baseVolume (0-1)
        [SerializeField] private float maxVolumePercent = 0.75f; // Maximum percentage of baseVolume (0-1)
        [SerializeField] private float baseVolume = 1.0f;

        // Non-Amps mode
        [SerializeField] private float staticVolume = 1.0f;

        private PrimeMover _primeMover;
        private float volume = 1.0f;
        public AnimationCurve rolloffCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 0f);

        /// <summary>
        /// With no prime mover, notch and amps read as zero and the idle loop plays quietly.
        /// </summary>
        private int Notch => _primeMover != null ? _primeMover.notch : 0;
        private float Amps => _primeMover != null ? _primeMover.amps : 0.0f;

        [Header("Audio Sources")]
        [SerializeField] private AudioSource sourceA;

        [SerializeField] private AudioSource sourceB;

        private Coroutine _coroutine;
        private DieselLocomotive _dieselLocomotive;

        private AudioSource _currentSource;
        private AudioSource _nextSource;

        // This will hold the reference to the PrimeMoverAudioPlayer object
        private object _primeMoverAudioPlayer;

        private void OnEnable()
        {
            // Reference the DieselLocomotive component
            _dieselLocomotive = GetComponentInParent<DieselLocomotive>();
            if (_dieselLocomotive == null)
            {
                _logger.Error(
                    "ExhaustAudioController: DieselLocomotive component not found in parent hierarchy");
                return;
            }

            // If the locomotive is missing, the method returns before this point and the sources
            // are never assigned, so StopPlaying would then fail on OnDisable.
            _primeMover = _dieselLocomotive.primeMover;

            // Subscribe to fuel state changes
            _dieselLocomotive.OnHasFuelDidChange += UpdatePlayStop;

            // Access the _primeMoverAudioPlayer field
            FindPrimeMoverAudioPlayer();

            // Set up audio sources with proper configuration
            SetupAudioSources();

            // Source A starts as current; the roles swap after every crossfade.
            _currentSource = sourceA;
            _nextSource = sourceB;

            // Start playing if fuel is available
            UpdatePlayStop();
        }

        private void OnDisable()
        {
            StopPlaying();
            // Unsubscribing in OnDisable pairs with subscribing in OnEnable, so toggling the
            // component does not stack handlers.
            if (_dieselLocomotive != null) _dieselLocomotive.OnHasFuelDidChange -= UpdatePlayStop;
        }

        private void FindPrimeMoverAudioPlayer()
        {
            var primeMoverAudioPlayerField =
                typeof(DieselLocomotive).GetField("_primeMoverAudioPlayer",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            if (primeMoverAudioPlayerField != null)
            {
                _primeMoverAudioPlayer = primeMoverAudioPlayerField.GetValue(_dieselLocomotive);
                if (_primeMoverAudioPlayer == null)
                {
                    _logger.Warning(
                        "ExhaustAudioController: Engine is stopped or PrimeMoverAudioPlayer is null");
                }
            }
            else
            {
                _logger.Error(
                    "ExhaustAudioController: _primeMoverAudioPlayer field not found in DieselLocomotive");
            }
        }

        // Configure audio sources with proper pitch and playback settings
        private void SetupAudioSources()
        {
            ConfigureAudioSource(sourceA);
            ConfigureAudioSource(sourceB);
        }

        // Configure an audio source with optimal settings for the merging system
        private void ConfigureAudioSource(AudioSource source)
        {
            if (source != null)
            {
                // Set initial volume to 0
                source.volume = 0f;

                // Set other audio source properties repeated also in PlayNext
                source.loop = true;
                source.playOnAwake = false;
                source.rolloffMode = AudioRolloffMode.Custom;
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, rolloffCurve);
                source.minDistance = 50f;
                source.maxDistance = 500f;

                // Default pitch matching
                source.pitch = GetPitchFromPrimeMoverAudioPlayer();
            }
            else
            {
                _logger.Error("ExhaustAudioController: Audio source not assigned in the inspector!");
            }
        }

        // Get the pitch from PrimeMoverAudioPlayer
        private float GetPitchFromPrimeMoverAudioPlayer()
        {
            // Falls back to pitch 1 when the player is null, its fields are missing, neither
            // source is set, or reflection throws.
            if (_primeMoverAudioPlayer != null)
                try
                {
                    // The PrimeMoverAudioPlayer typically has fields like _loopSourceA and _loopSourceB
                    // Let's try to access these fields
                    var type = _primeMoverAudioPlayer.GetType();
                    var loopSourceAField = type.GetField("_loopSourceA",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    var loopSourceBField = type.GetField("_loopSourceB",
                        BindingFlags.Instance | BindingFlags.NonPublic);

                    if (loopSourceAField != null && loopSourceBField != null)
                    {
                        // Get the IAudioSource objects
                        var loopSourceA = loopSourceAField.GetValue(_primeMoverAudioPlayer) as IAudioSource;
                        var loopSourceB = loopSourceBField.GetValue(_primeMoverAudioPlayer) as IAudioSource;

                        // Return the pitch of the primary source
                        if (loopSourceA != null) return loopSourceA.pitch;
                        if (loopSourceB != null) return loopSourceB.pitch;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("ExhaustAudioController: Error accessing PrimeMoverAudioPlayer fields: {Message}",
                        ex.Message);
                }

            // Default fallback if we can't access the pitch
            return 1.0f;
        }

        // Update play/stop state based on fuel availability
        private void UpdatePlayStop()
        {
            // The coroutine handle is the playing flag, so StopPlaying must null it for a later
            // start to happen.
            var isPlaying = _dieselLocomotive.HasFuel;
            var isExhaustActive = _coroutine != null;

            // Only update if there's a change in state
            if (isPlaying == isExhaustActive)
                return;

            if (isPlaying)
                StartPlaying();
            else
                StopPlaying();
        }

        // Start the exhaust audio system
        private void StartPlaying()
        {
            // Start the audio merging coroutine
            _coroutine = StartCoroutine(ExhaustCoroutine());
        }

        private void StopPlaying()
        {
            // Stop the coroutine if it's running
            if (_coroutine != null) StopCoroutine(_coroutine);
            // Cleared even when no coroutine ran, so the state always reads as stopped afterwards.
            _coroutine = null;

            // Stop both sources
            sourceA.Stop();
            sourceB.Stop();
        }

        private IEnumerator ExhaustCoroutine()
        {
            /*
             * Source playback layering sketch (not timeline-accurate):
             *
             * Interleaved means both are playing, but only one of them audible at full volume.
             * S1: Start playing the notch loop
             * S1 => S1 Constant notch sound
             *
             * while (notch is the same):
             *   S1 => S1 Constant notch sound 
             *
             * newNotch, transition sound is required because notch changed
             * S1 => S1 Notch Exhaust
             * = => S2 Transition [newNotch-transition-up/down]
             * S1 => S1 Notch Exhaust Fadeout
             * S2 => S2 Transition
             * = = S1 New notch start playing loop [newNotch] interleaved with S2 
             * S2 => S2 Notch Exhaust
             * = => S1 Notch Exhaust
             * S2 => S2 Notch Exhaust Fadeout
             * S1 => S1 Constant notch sound
             *
             * while (...):
             *   S1 => S1 Constant notch sound 
            */
            PlayNext(notchLoops[Notch], true, 0f);
            yield return CrossfadeThenSwap(0.25f);

            var lastNotch = Notch;
            while (true)
            {
                // Update volume continuously
                UpdateVolume();
                if (lastNotch != Notch)
                {
                    var nextNotch = Notch;
                    var delta = nextNotch - lastNotch;

                    // 0.25s when a transition clip exists; raised to 1s when it is missing, so the
                    // direct loop-to-loop fade is slower.
                    var crossfadeDuration = 0.25f;

                    if (Mathf.Abs(delta) == 1)
                    {
                        // Up from notch n uses transitionsUp[n]; down from n uses
                        // transitionsDown[n-1]; both name the step next to the old notch.
                        var transition = delta > 0
                            ? transitionsUp[lastNotch]
                            : transitionsDown[lastNotch - 1];
                        if (transition != null)
                        {
                            // Start playing transition sound on other source
                            PlayNext(transition, false);

                            // Wait both the duration of the crossfade and the transition sound length, minus the crossfade duration
                            // which are both fixed at 0.25s.
                            yield return CrossfadeThenSwap(crossfadeDuration);
                            // Example: a 3s transition waits 3 - 0.5 = 2.5s after the 0.25s fade,
                            // ending early if the notch moves again.
                            yield return WaitForSecondsOrUntilNotchChanges(transition.length - 0.5f, nextNotch);
                        }
                        else
                        {
                            crossfadeDuration = 1.0f;
                        }

                        // Recorded only after the waits, so a notch change during the transition
                        // is handled on the next loop pass.
                        lastNotch = nextNotch;
                    }
                    else
                    {
                        // For multi-notch jumps, the first step's transition is played only in its
                        // first quarter before jumping ahead.
                        var transition = delta > 0
                            ? transitionsUp[lastNotch]
                            : transitionsDown[lastNotch - 1];
                        if (transition != null)
                        {
                            // Start playing transition sound on other source
                            PlayNext(transition, false);

                            // Wait both the duration of the crossfade and the start of the transition sound length.
                            yield return CrossfadeThenSwap(crossfadeDuration);
                            // A negative duration ends the wait at once, as with clips shorter
                            // than 2s here.
                            yield return WaitForSecondsOrUntilNotchChanges(transition.length * 0.25f - 0.5f,
                                nextNotch);
                        }

                        lastNotch = nextNotch;

                        // Then the clip for the step arriving at the target notch is started at
                        // 25%, skipping its beginning.
                        var nextClip = delta > 0 ? transitionsUp[nextNotch - 1] : transitionsDown[nextNotch];
                        if (nextClip != null)
                        {
                            // Start playing the next goal transition clip at 25%
                            PlayNext(nextClip, false, 0.25f);

                            yield return CrossfadeThenSwap(1.0f);
                            yield return WaitForSecondsOrUntilNotchChanges(nextClip.length * 0.75f - 1.25f,
                                nextNotch);
                        }
                        else
                        {
                            crossfadeDuration = 1.0f;
                        }
                    }

                    // Every notch change ends on the target loop, whatever transitions were
                    // played.
                    PlayNext(notchLoops[nextNotch], true);

                    // We should crossfade here since loop start points might not align even after our
                    // merging based on time.
                    yield return CrossfadeThenSwap(crossfadeDuration);
                }
                else
                {
                    yield return null; // Wait for the next frame
                }
            }
        }

        private void PlayNext(AudioClip clip, bool loop, float normalizedTime = 0.0f)
        {
            // Set up the source
            _nextSource.clip = clip;
            _nextSource.loop = loop;
            // normalizedTime is a fraction of the clip; 0.25 starts a quarter of the way in.
            _nextSource.time = clip.length * normalizedTime;
            _nextSource.pitch = GetPitchFromPrimeMoverAudioPlayer();
            _nextSource.Play();
            // Starts silent so the following crossfade is the only thing that brings it up.
            ApplyVolume(_nextSource, 0.0f);
        }

        private IEnumerator WaitForSecondsOrUntilNotchChanges(float duration, int currentNotch)
        {
            // Uses the audio clock, while crossfades use Time.time, so the two can drift apart
            // under frame stalls.
            var stopAfter = AudioSettings.dspTime + duration;
            while (Notch == currentNotch && AudioSettings.dspTime < stopAfter)
            {
                // Update volume continuously
                UpdateVolume();
                yield return null; // Wait for the next frame
            }
        }

        private void SwapSources()
        {
            (_currentSource, _nextSource) = (_nextSource, _currentSource);
        }

        // Fade the current source out and the next source in, then swap them
        private IEnumerator CrossfadeThenSwap(float duration)
        {
            // The loop runs on frame time; with zero duration it skips straight to the final
            // volumes.
            var startTime = Time.time;
            var endTime = startTime + duration;

            while (Time.time < endTime)
            {
                var t = (Time.time - startTime) / duration;
                ApplyVolume(_currentSource, Mathf.Lerp(1.0f, 0.0f, t));
                ApplyVolume(_nextSource, Mathf.Lerp(0.0f, 1.0f, t));
                yield return null;
            }

            // Sets the end volumes exactly, since the last frame's t is usually below 1.
            ApplyVolume(_currentSource, 0f);
            ApplyVolume(_nextSource, 1f);

            // After the swap the faded-in source is current, which is what UpdateVolume drives.
            SwapSources();
        }

        // Update audio source volume based on amps or static volume
        private void UpdateVolume()
        {
            // Only the current source is driven here; the next source gets its level from
            // crossfades.
            if (useAmpsForVolume)
            {
                // Calculate volume based on amps within min/max range
                // Calculate a normalized volume value based on amps
                var normalizedVolume = Mathf.InverseLerp(minAmps, maxAmps, Amps);
                var targetVolume = Mathf.Lerp(minVolumePercent, maxVolumePercent, normalizedVolume);
                volume = targetVolume * baseVolume;
            }
            else
            {
                // Use static volume
                volume = staticVolume * baseVolume;
            }

            // Apply to current active audio source
            ApplyVolume(_currentSource, 1.0f);
        }

        private void ApplyVolume(AudioSource source, float multiplier)
        {
            // Unity's bool conversion treats destroyed sources as null, so missing sources are
            // skipped.
            if (source)
                source.volume = volume * multiplier;
        }

        // Update is called once per frame
        private void Update()
        {
            // Update volume every frame to respond to amps changes
            UpdateVolume();
        }
    }
}
