/*
 * Plays a reverser movement sound whenever the "reverser" key on a nearby KeyValueObject changes.
 * Start adds a 3D AudioSource routed to the mixer's Locomotive group and subscribes with an
 * initial update. OnReverserValueChanged records the previous position and passes the new one to
 * PlaySoundBasedOnMovement. That method picks one of six clips from the pair of old and new
 * positions.
 */
using UnityEngine;
using KeyValue.Runtime;
using Audio;
using Serilog;
using System;
using UnityEngine.Audio;

namespace GP38Scripts
{
    public class LocomotiveReverserAudio : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<LocomotiveReverserAudio>();

        [SerializeField] private AudioClip RevF;
        [SerializeField] private AudioClip RevR;
        [SerializeField] private AudioClip FortoC;
        [SerializeField] private AudioClip RevtoC;
        [SerializeField] private AudioClip CtoFor;
        [SerializeField] private AudioClip CtoRev;

        private AudioSource audioSource;
        private KeyValueObject keyValueObject;
        private IDisposable keyValueObserver;
        /// <summary>
        /// Both start at 0, so an initial update of 0 plays nothing, while an initial 1 counts as a
        /// move from 0 and plays RevF.
        /// </summary>
        private float currentPosition = 0f;
        private float lastPosition = 0f;

        void Start()
        {
            // A new AudioSource is added on each Start rather than reusing one already on the
            // object.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 1f; // Set to 3D sound
            
            if (!SetOutputToLocomotiveGroup())
            {
                _logger.Error("LocomotiveReverserAudio: Failed to set the audio source output mixer group");
            }

            currentPosition = lastPosition = 0f;

            // Find KeyValueObject
            keyValueObject = GetComponent<KeyValueObject>() ?? 
                             GetComponentInChildren<KeyValueObject>() ?? 
                             GetComponentInParent<KeyValueObject>();

            if (keyValueObject != null)
            {
                keyValueObserver = keyValueObject.Observe("reverser", OnReverserValueChanged, initialUpdate: true);
            }
            else
            {
                _logger.Error("LocomotiveReverserAudio: KeyValueObject not found on the GameObject or its hierarchy");
            }
        }

        private void OnReverserValueChanged(Value value)
        {
            float newPosition = value.FloatValueOrDefault(0f);
            // Near-equal values count as no movement, so repeated reports of the same position
            // stay silent.
            if (!Mathf.Approximately(newPosition, currentPosition))
            {
                // lastPosition has to be set before the call, since PlaySoundBasedOnMovement reads
                // it; currentPosition changes only afterwards.
                lastPosition = currentPosition;
                PlaySoundBasedOnMovement(newPosition);
                currentPosition = newPosition;
            }
        }

        /// <summary>
        /// Matches on exact values. A new 1 plays RevF after 0, RevR after -1 and CtoFor otherwise;
        /// a new -1 plays RevR after 0, RevF after 1 and CtoRev otherwise. Any other new value,
        /// such as 0.5, takes the last branch: FortoC after 1, RevtoC otherwise. An unassigned clip
        /// plays nothing.
        /// </summary>
        private void PlaySoundBasedOnMovement(float newPosition)
        {
            AudioClip clipToPlay = null;

            if (newPosition == 1f)
            {
                if (lastPosition == 0f) clipToPlay = RevF;
                else if (lastPosition == -1f) clipToPlay = RevR;
                else clipToPlay = CtoFor;
            }
            else if (newPosition == -1f)
            {
                if (lastPosition == 0f) clipToPlay = RevR;
                else if (lastPosition == 1f) clipToPlay = RevF;
                else clipToPlay = CtoRev;
            }
            else // newPosition == 0
            {
                if (lastPosition == 1f) clipToPlay = FortoC;
                else clipToPlay = RevtoC;
            }

            if (clipToPlay != null)
            {
                audioSource.clip = clipToPlay;
                audioSource.Play();
                _logger.Information("LocomotiveReverserAudio: Playing {ClipName}", clipToPlay.name);
            }
        }

        private bool SetOutputToLocomotiveGroup()
        {
            if (AudioController.Shared != null)
            {
                // Takes the first group whose path matches "Locomotive"; false is returned only
                // when there is no shared AudioController.
                AudioMixerGroup locomotiveGroup = AudioController.Shared.mixer.FindMatchingGroups("Locomotive")[0];
                audioSource.outputAudioMixerGroup = locomotiveGroup;
                return true;
            }
            return false;
        }

        private void OnDestroy()
        {
            keyValueObserver?.Dispose();
        }
    }
}
