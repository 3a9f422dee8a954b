using UnityEngine;
using Serilog;

namespace GP38Scripts
{
    /// <summary>
    /// Plays audioSource when the object returns within rotationThreshold of the target rotation,
    /// and stops it when it leaves.
    /// </summary>
    public class RotationBasedSoundPlayer : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<RotationBasedSoundPlayer>();

        public AudioSource audioSource; // The AudioSource component
        public Vector3 targetLocalEulerAngles; // The target local Euler angles
        public float rotationThreshold = 5f; // The threshold angle in degrees

        private Quaternion targetLocalRotation;
        private bool isPlaying = false; // Track if the sound is playing
        private bool hasLeftTargetRotation = false; // Track if the object has left the target rotation

        private void Start()
        {
            // Convert the target local Euler angles to a quaternion
            targetLocalRotation = Quaternion.Euler(targetLocalEulerAngles);
        }

        private void Update()
        {
            // Calculate the angle between the target and current local rotation
            float angle = Quaternion.Angle(transform.localRotation, targetLocalRotation);

            // Check if the angle is within the threshold
            if (angle < rotationThreshold)
            {
                // Play the sound if not already playing and the object has left the target rotation before
                if (hasLeftTargetRotation && !isPlaying)
                {
                    audioSource.Play();
                    isPlaying = true;
                    _logger.Verbose("RotationBasedSoundPlayer: Playing sound");
                }
            }
            else
            {
                // Mark that the object has left the target rotation
                hasLeftTargetRotation = true;

                // Stop the sound if it is playing and the object is out of the target rotation
                if (isPlaying)
                {
                    audioSource.Stop();
                    isPlaying = false;
                    _logger.Verbose("RotationBasedSoundPlayer: Stopping sound");
                }
            }
        }
    }
}
