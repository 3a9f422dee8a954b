/*
 * Plays a looping traction motor sound whose pitch follows the locomotive's speedometer and whose
 * volume follows the PrimeMover's current. Start records the id of the parent Car and then
 * searches the whole scene for the cab controls hookup and the PrimeMover whose own parent Car has
 * the same id. If any piece is missing, the loop never starts and Update does nothing.
 */
using UnityEngine;
using RollingStock;
using Model.Physics;

namespace GP38Scripts
{
    public class TractionMotorAudio : MonoBehaviour
    {
        public AudioClip motorLoopClip;

        private AudioSource audioSource;
        private IGauge speedometer;
        private PrimeMover primeMover;
        private string carId;

        private const float minVolume = 0.0f;
        private const int maxAmps = 1500;

        void Start()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Determine which locomotive this is attached to
            var parentCar = GetComponentInParent<Model.Car>();
            if (parentCar == null)
            {
                Debug.LogError("TractionMotorAudio is not attached to a Car!");
                return;
            }
            // carId has to be set before the two searches, because both match against it.
            carId = parentCar.id;

            audioSource = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
            
            // Find the correct speedometer for this locomotive
            speedometer = FindSpeedometerForCurrentLocomotive();
            
            // Find the correct prime mover for this locomotive
            primeMover = FindPrimeMoverForCurrentLocomotive();

            if (speedometer == null || primeMover == null || audioSource == null)
            {
                Debug.LogError("Necessary components are missing from the GameObject.");
                return;
            }

            audioSource.clip = motorLoopClip;
            audioSource.loop = true;
            audioSource.playOnAwake = false;
            audioSource.Play();
        }

        void Update()
        {
            if (speedometer == null || primeMover == null || audioSource == null) return;

            float speedMph = speedometer.Value;
            UpdateAudioProperties(speedMph);
        }

        private void UpdateAudioProperties(float speedMph)
        {
            // Update pitch based on speed
            float pitch = Mathf.Lerp(0.4f, 2.5f, speedMph / 80f);
            // Lerp clamps its fraction, so 0 mph gives a pitch of 0.4, 40 mph gives 1.45, and 80
            // mph or more gives 2.5.
            audioSource.pitch = pitch;

            // Update volume based on throttle/amperage
            float normalizedAmps = Mathf.Clamp(primeMover.amps / maxAmps, 0f, 1f);
            // With minVolume at 0, the volume is the current divided by 1500 and clamped: 750 A
            // gives 0.5, and no current means silence.
            float newVolume = Mathf.Lerp(minVolume, 1.0f, normalizedAmps);
            audioSource.volume = newVolume;
        }

        private IGauge FindSpeedometerForCurrentLocomotive()
        {
            // Find all speedometers and check which one belongs to this locomotive
            var allSpeedometers = FindObjectsOfType<LocomotiveCabControlsHookup>();
            // FindObjectsOfType scans only active objects, and the first hookup on this car that
            // has a speedometer is used.
            foreach (var hookup in allSpeedometers)
            {
                var hookupCar = hookup.GetComponentInParent<Model.Car>();
                if (hookupCar?.id == carId)
                {
                    // Check if this hookup has a speedometer
                    if (hookup.speedometer != null)
                    {
                        return hookup.speedometer;
                    }
                }
            }
            return null;
        }

        private PrimeMover FindPrimeMoverForCurrentLocomotive()
        {
            // Find all prime movers and check which one belongs to this locomotive
            var allPrimeMovers = FindObjectsOfType<PrimeMover>();
            // Returns the first PrimeMover found under a Car with this id, so a car with more than
            // one uses whichever is found first.
            foreach (var pm in allPrimeMovers)
            {
                var pmCar = pm.GetComponentInParent<Model.Car>();
                if (pmCar?.id == carId)
                {
                    return pm;
                }
            }
            return null;
        }
    }
}
