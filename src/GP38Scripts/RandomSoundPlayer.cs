using Audio;
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;
using Serilog;

namespace GP38Scripts
{
    /// <summary>
    /// Plays a random clip from clips after each random wait. The wait range and the volume come
    /// from the mod settings.
    /// </summary>
    public class RandomSoundPlayer : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<RandomSoundPlayer>();

        public AudioClip[] clips; // Array of audio clips to choose from
        private AudioSource audioSource;
        public AudioMixerGroup locomotiveMixerGroup;

        private void Start()
        {
            _logger.Information("RandomSoundPlayer: BSP Random Sound Player Active");

            // Get the AudioSource component
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
            {
                _logger.Error("RandomSoundPlayer: RSP No AudioSource found on the GameObject");
                return;
            }

            if (AudioController.Shared != null)
            {
                // Routes output to the game's first mixer group matching "Locomotive". This throws
                // if no such group exists.
                locomotiveMixerGroup = AudioController.Shared.mixer.FindMatchingGroups("Locomotive")[0];
                audioSource.outputAudioMixerGroup = locomotiveMixerGroup;
            }

            // Set the audio source's volume to match the mod loader's volume
            audioSource.volume = ModLoader.settings.volume;

            // Start the coroutine to play sounds randomly
            StartCoroutine(PlaySoundRandomly());
        }

        private IEnumerator PlaySoundRandomly()
        {
            while (true)
            {
                // Wait for a random time between min and max interval
                yield return new WaitForSeconds(Random.Range(ModLoader.settings.minInterval, ModLoader.settings.maxInterval));

                // An empty clips array keeps the loop waiting without ever playing.
                if (clips.Length > 0)
                {
                    // Select a random sound clip
                    audioSource.clip = clips[Random.Range(0, clips.Length)];

                    // Play the sound
                    audioSource.Play();
                }
            }
        }

        private void Update()
        {
            // Continuously update the audio source's volume to match the mod loader's volume
            if (audioSource != null)
            {
                // The volume is reapplied on every frame, so settings changes take effect at once.
                audioSource.volume = ModLoader.settings.volume;
            }
        }
    }
}
