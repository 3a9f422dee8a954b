using Serilog;
using UnityEngine;

namespace GP38Scripts
{
    public class DoubleActingRotationBasedAudio : MonoBehaviour
    {

        /// <summary>
        /// Played once each time the rotation comes within the threshold of the target.
        /// </summary>
        public AudioSource audioSourceEnter;

        /// <summary>
        /// Played once each time the rotation leaves the threshold after having entered it.
        /// </summary>
        public AudioSource audioSourceExit;

        public Vector3 targetLocalEulerAngles;

        /// <summary>
        /// Degrees of angle between current and target local rotation, as Quaternion.Angle measures
        /// it.
        /// </summary>
        public float rotationThreshold = 5f;

        private Quaternion targetLocalRotation;

        /// <summary>
        /// Holds the last side of the threshold, so each sound plays on the crossing and not every
        /// frame.
        /// </summary>
        private bool isInTargetRotation = false;

        /// <summary>
        /// The target is fixed here; changing targetLocalEulerAngles later has no effect.
        /// </summary>
        private void Start()
        {
            // Convert target euler angles to quaternion for more reliable comparison
            targetLocalRotation = Quaternion.Euler(targetLocalEulerAngles);  // Local rotation comparison
        }

        private void Update()
        {
            // Check angle difference between current and target rotations
            Quaternion currentRotation = transform.localRotation;
            float angleDifference = Quaternion.Angle(currentRotation, targetLocalRotation);

            // Check if we're entering the target rotation
            if (angleDifference < rotationThreshold)
            {
                if (!isInTargetRotation)
                {
                    // Just entered target rotation - play enter sound
                    audioSourceEnter.Play();
                    isInTargetRotation = true;
                    _logger.Verbose("DoubleActingRotationBasedAudio: Playing enter sound");
                }
            }
            else
            {
                if (isInTargetRotation)
                {
                    // Just exited target rotation - play exit sound
                    audioSourceExit.Play();
                    isInTargetRotation = false;
                    _logger.Verbose("DoubleActingRotationBasedAudio: Playing exit sound");
                }
            }
        }

        private static readonly Serilog.ILogger _logger = Log.ForContext<DoubleActingRotationBasedAudio>();
    }

}
