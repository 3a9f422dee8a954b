/*
 * Plays a one-shot sound each time the throttle notch of the PrimeMover on the parent Car changes.
 * Awake finds the PrimeMover, copies the sixteen inspector clips into an up array and a down
 * array, and adds a new AudioSource set up from the inspector settings. Update compares the
 * current notch with the one seen on the previous frame and passes any change to PlayNotchSound,
 * which picks the clip by the lower of the two notches.
 */
using UnityEngine;
using Model.Physics;
using Model;

namespace GP38Scripts
{
    public class ThrottleNotchSoundEmitter : MonoBehaviour
    {
        [Header("Notch Up Clips (0->1 through 7->8)")]
        public AudioClip notchUp_0_1;
        public AudioClip notchUp_1_2;
        public AudioClip notchUp_2_3;
        public AudioClip notchUp_3_4;
        public AudioClip notchUp_4_5;
        public AudioClip notchUp_5_6;
        public AudioClip notchUp_6_7;
        public AudioClip notchUp_7_8;

        [Header("Notch Down Clips (1->0 through 8->7)")]
        public AudioClip notchDown_1_0;
        public AudioClip notchDown_2_1;
        public AudioClip notchDown_3_2;
        public AudioClip notchDown_4_3;
        public AudioClip notchDown_5_4;
        public AudioClip notchDown_6_5;
        public AudioClip notchDown_7_6;
        public AudioClip notchDown_8_7;

        [Header("Audio Source Settings")]
        public float volume = 1.0f;
        public float spatialBlend = 1.0f;
        public float minDistance = 1.0f;
        public float maxDistance = 3.0f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;

        private Car parentCar;
        private PrimeMover primeMover;
        private AudioSource audioSource;
        /// <summary>
        /// -1 means no notch has been read yet, so the notch present on the first frame plays
        /// nothing.
        /// </summary>
        private int lastNotch = -1;

        /// <summary>
        /// Index n of notchUpClips holds the n to n+1 clip and index n of notchDownClips holds the
        /// n+1 to n clip, so both arrays are indexed by the lower notch.
        /// </summary>
        private readonly AudioClip[] notchUpClips = new AudioClip[8];
        private readonly AudioClip[] notchDownClips = new AudioClip[8];

        private void Awake()
        {
            parentCar = GetComponentInParent<Car>();
            if (parentCar == null)
            {
                Debug.LogError("ThrottleNotchSounds: Unable to find parent Car component!");
                return;
            }

            // The PrimeMover is looked up on the Car's own GameObject, not in its children.
            primeMover = parentCar.GetComponent<PrimeMover>();
            if (primeMover == null)
            {
                Debug.LogError($"ThrottleNotchSounds: Unable to find PrimeMover on Car {parentCar.id}!");
                return;
            }

            InitializeClipArrays();

            // When Awake returns early no source is added, and Update never reaches it because
            // primeMover is also null in that case.
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = spatialBlend;
            audioSource.minDistance = minDistance;
            audioSource.maxDistance = maxDistance;
            audioSource.volume = volume;
            audioSource.rolloffMode = rolloffMode;
        }

        private void InitializeClipArrays()
        {
            notchUpClips[0] = notchUp_0_1;
            notchUpClips[1] = notchUp_1_2;
            notchUpClips[2] = notchUp_2_3;
            notchUpClips[3] = notchUp_3_4;
            notchUpClips[4] = notchUp_4_5;
            notchUpClips[5] = notchUp_5_6;
            notchUpClips[6] = notchUp_6_7;
            notchUpClips[7] = notchUp_7_8;

            notchDownClips[0] = notchDown_1_0;
            notchDownClips[1] = notchDown_2_1;
            notchDownClips[2] = notchDown_3_2;
            notchDownClips[3] = notchDown_4_3;
            notchDownClips[4] = notchDown_5_4;
            notchDownClips[5] = notchDown_6_5;
            notchDownClips[6] = notchDown_7_6;
            notchDownClips[7] = notchDown_8_7;

            ValidateClips();
        }

        private void ValidateClips()
        {
            for (int i = 0; i < 8; i++)
            {
                if (notchUpClips[i] == null)
                {
                }
                if (notchDownClips[i] == null)
                {
                }
            }
        }

        private void Update()
        {
            if (primeMover == null) return;

            int currentNotch = primeMover.notch;

            if (currentNotch != lastNotch && lastNotch != -1)
            {
                PlayNotchSound(lastNotch, currentNotch);
            }
            // lastNotch is updated every frame, so each change is reported only once.
            lastNotch = currentNotch;
        }

        private void PlayNotchSound(int fromNotch, int toNotch)
        {
            AudioClip clipToPlay = null;

            if (toNotch > fromNotch)
            {
                // A jump of several notches plays only one clip: 2 to 5 plays the 2-3 clip and 6
                // to 3 plays the 4-3 clip. A step that would need an index outside 0 to 7 plays
                // nothing.
                int clipIndex = fromNotch;
                if (clipIndex >= 0 && clipIndex < 8)
                {
                    clipToPlay = notchUpClips[clipIndex];
                }
            }
            else
            {
                int clipIndex = toNotch;
                if (clipIndex >= 0 && clipIndex < 8)
                {
                    clipToPlay = notchDownClips[clipIndex];
                }
            }

            if (clipToPlay != null)
            {
                // Inspector values are applied again before each play, so changes made at runtime
                // take effect on the next sound. PlayOneShot lets a new sound overlap one still
                // playing.
                SyncSettings();
                audioSource.PlayOneShot(clipToPlay);
            }
        }

        private void SyncSettings()
        {
            audioSource.spatialBlend = spatialBlend;
            audioSource.minDistance = minDistance;
            audioSource.maxDistance = maxDistance;
            audioSource.volume = volume;
            audioSource.rolloffMode = rolloffMode;
        }
    }
}
