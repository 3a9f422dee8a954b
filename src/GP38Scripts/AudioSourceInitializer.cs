/*
 * Once, at Start, routes every AudioSource on this object and its children, inactive ones
 * included, to the Locomotive mixer group from AudioController. Sources added after Start keep
 * their own output.
 */
using Serilog;
using UnityEngine;
using UnityEngine.Audio;
using Audio;

namespace GP38Scripts {
    public class AudioSourceInitializer : MonoBehaviour {
        private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<AudioSourceInitializer>();

        private void Start() {
            SetAllChildAudioSourcesToLocomotiveGroup();
        }
        
        private void SetAllChildAudioSourcesToLocomotiveGroup() {
            // The ?. treats a missing AudioController.Shared the same as a missing mixer. Either
            // one ends the method before anything is changed.
            if (AudioController.Shared?.mixer == null) {
                Log.Error("AudioController or mixer not available");
                return;
            }
            
            AudioSource[] audioSources = GetComponentsInChildren<AudioSource>(true);
            if (audioSources.Length == 0) {
                Log.Debug("No AudioSource components found in children");
                return;
            }

            foreach (AudioSource audioSource in audioSources) {
                audioSource.outputAudioMixerGroup = AudioController.Group.Locomotive;
            }
            
            Log.Debug("Set {count} AudioSource components to Locomotive mixer group", audioSources.Length);
        }
    }
}
