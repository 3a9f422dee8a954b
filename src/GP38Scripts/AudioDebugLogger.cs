/*
 * Every five seconds, for the life of the object, logs at Verbose level each playing AudioSource
 * on this object's parent or any active descendant of it. Each entry gives the clip, volume, loop,
 * pitch, spatial blend and GameObject name, and nothing is changed.
 */
using Serilog;
using System.Collections;
using UnityEngine;

namespace GP38Scripts {
    public class AudioDebugLogger : MonoBehaviour {
        private static readonly Serilog.ILogger _logger = Log.ForContext<AudioDebugLogger>();

        private void Start() {
            StartCoroutine(LogAudioSources());
        }

        private IEnumerator LogAudioSources() {
            while (true) {
                if (transform.parent != null) {
                    // Searching from the parent also covers this object's siblings. Inactive
                    // objects are skipped because includeInactive is not passed.
                    var audioSources = transform.parent.GetComponentsInChildren<AudioSource>();

                    foreach (var audio in audioSources) {
                        if (audio.isPlaying) {
                            _logger.Verbose("AudioDebugLogger: Audio Source Playing: {ClipName}, Volume: {Volume}, Loop: {Loop}, Pitch: {Pitch}, Spatial Blend: {SpatialBlend}, Attached GameObject: {GameObjectName}",
                                            audio.clip.name,
                                            audio.volume,
                                            audio.loop,
                                            audio.pitch,
                                            audio.spatialBlend,
                                            audio.gameObject.name);
                        }
                    }
                } else {
                    // With no parent, this warning repeats every five seconds.
                    _logger.Warning("AudioDebugLogger: No parent found for this GameObject.");
                }

                yield return new WaitForSeconds(5f);
            }
        }
    }
}
