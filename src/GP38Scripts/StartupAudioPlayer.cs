/*
 * Runs a locomotive's engine start and stop as timed sound sequences, driven by the "EngStart" and
 * "EngStop" keys of the parent KeyValueObject and recorded in its "EngRun" key. Start reads
 * "EngRun" and puts the PrimeMover and its audio player into a matching state before it subscribes
 * to the two request keys. A request starts a coroutine that mutes the prime mover's own audio by
 * deactivating its GameObject and plays a one-shot clip on audioSource. It then sets
 * PrimeMover.running, engineRunning and "EngRun" together. While the engine is off, a polling
 * coroutine keeps forcing running to false until engineRunning becomes true.
 */
using Model.Physics;
using Audio;
using UnityEngine;
using Serilog;
using KeyValue.Runtime;

namespace GP38Scripts
{
    public class StartupAudioPlayer : MonoBehaviour
    {
        public float delayBeforeStart = 2f;
        public float fadeDuration = 2f;
        /// <summary>
        /// Added to the startup clip's length to decide when the prime mover audio comes back, so a
        /// negative value brings it back that many seconds before the clip ends.
        /// </summary>
        public float engineAudioDelay = -1.5f;
        public AudioClip startupClip;
        public AudioClip shutdownClip;
        /// <summary>
        /// Entry i is played when shutting down from notch i + 2, so the seven slots cover notches
        /// 2 through 8.
        /// </summary>
        public AudioClip[] throttleToShutdownClips = new AudioClip[7];
        public AudioSource audioSource;
        
        private PrimeMover primeMover;
        private IPrimeMoverAudioPlayer primeMoverAudioPlayer;
        private KeyValueObject keyValueObject;
        private bool isStarting = false;
        private bool isStopping = false;
        /// <summary>
        /// Mirrors the "EngRun" key and is also the exit condition of MaintainShutdownState, so
        /// setting it true is what ends that loop.
        /// </summary>
        private bool engineRunning = false;
        private const string ENGINE_RUN_KEY = "EngRun";
        private const string ENGINE_START_KEY = "EngStart";
        private const string ENGINE_STOP_KEY = "EngStop";
        private const string THROTTLE_KEY = "throttle";
        private static readonly Serilog.ILogger _logger = Log.ForContext<StartupAudioPlayer>();

        void Start()
        {
            primeMover = GetComponent<PrimeMover>() ?? 
                       GetComponentInChildren<PrimeMover>() ?? 
                       GetComponentInParent<PrimeMover>();
            keyValueObject = GetComponentInParent<KeyValueObject>();
            
            if (primeMover == null || keyValueObject == null)
            {
                _logger.Error("StartupAudioPlayer: Required components not found");
                return;
            }

            engineRunning = keyValueObject[ENGINE_RUN_KEY].BoolValueOrDefault(false);
            HandleInitialState();
            
            keyValueObject.Observe(ENGINE_START_KEY, OnEngineStartRequested, true);
            keyValueObject.Observe(ENGINE_STOP_KEY, OnEngineStopRequested, true);
        }

        private void HandleInitialState()
        {
            // The audio player must be found before UnmutePrimeMoverAudio or
            // InitializeAndDisableAudio runs, because both do nothing while this field is null.
            primeMoverAudioPlayer = GetComponent<IPrimeMoverAudioPlayer>() ?? 
                                  GetComponentInChildren<IPrimeMoverAudioPlayer>() ?? 
                                  GetComponentInParent<IPrimeMoverAudioPlayer>();

            if (engineRunning)
            {
                UnmutePrimeMoverAudio();
                primeMover.running = true;
                
                // A running engine restored at notch 0 gets a brief notch 1 pulse from
                // RestoreIdleState, while any other saved notch is left as it is.
                if (primeMover.notch == 0)
                {
                    StartCoroutine(RestoreIdleState());
                }
                else
                {
                    _logger.Information("StartupAudioPlayer: Locomotive restored at notch {Notch}, maintaining state", primeMover.notch);
                }
            }
            else
            {
                StartCoroutine(InitializeAndDisableAudio());
                primeMover.running = false;
                StartCoroutine(MaintainShutdownState());
            }
        }

        private System.Collections.IEnumerator PlayShutdownTransition(int startNotch)
        {
            // Notch 0 or 1 plays no transition clip; notch 5 picks index 3 and notch 8 picks index
            // 6. A missing clip or audioSource skips the wait as well.
            if (startNotch > 1)
            {
                int clipIndex = startNotch - 2;
                if (clipIndex >= 0 && clipIndex < throttleToShutdownClips.Length && 
                    throttleToShutdownClips[clipIndex] != null && audioSource != null)
                {
                    audioSource.clip = throttleToShutdownClips[clipIndex];
                    audioSource.Play();
                    
                    yield return new WaitForSeconds(throttleToShutdownClips[clipIndex].length);
                }
            }
        }

        private System.Collections.IEnumerator InitializeAndDisableAudio()
        {
            UnmutePrimeMoverAudio();
            yield return new WaitForSeconds(1f);
            MutePrimeMoverAudio();
            _logger.Information("StartupAudioPlayer: Prime mover audio player initialized and disabled");
        }

        private System.Collections.IEnumerator RestoreIdleState()
        {
            _logger.Information("StartupAudioPlayer: Restoring idle state");
            primeMover.notch = 1;
            yield return new WaitForSeconds(0.25f);
            primeMover.notch = 0;
            _logger.Information("StartupAudioPlayer: Idle state restored");
        }

        /// <summary>
        /// Polls every 0.1 s instead of setting running once, so running is reset even if something
        /// else switches it on while the engine is off.
        /// </summary>
        private System.Collections.IEnumerator MaintainShutdownState()
        {
            while (!engineRunning)
            {
                primeMover.running = false;
                yield return new WaitForSeconds(0.1f);
            }
        }

        private void OnEngineStartRequested(Value value)
        {
            // Only a true value acts, and only while the engine is off and no startup is in
            // progress.
            if (value.BoolValue && !engineRunning && !isStarting)
            {
                StartCoroutine(StartupSequence());
                StartCoroutine(ResetMomentarySwitch(ENGINE_START_KEY));
            }
        }

        private void OnEngineStopRequested(Value value)
        {
            if (value.BoolValue && engineRunning && !isStopping)
            {
                StartCoroutine(ShutdownSequence());
                StartCoroutine(ResetMomentarySwitch(ENGINE_STOP_KEY));
            }
        }

        /// <summary>
        /// Writes false back one second later, so the start or stop key behaves as a push button
        /// that can be pressed again.
        /// </summary>
        private System.Collections.IEnumerator ResetMomentarySwitch(string key)
        {
            yield return new WaitForSeconds(1f);
            keyValueObject[key] = Value.Bool(false);
        }

        private System.Collections.IEnumerator StartupSequence()
        {
            if (isStarting) yield break;
            isStarting = true;
            
            MutePrimeMoverAudio();
            yield return new WaitForSeconds(delayBeforeStart);

            if (primeMoverAudioPlayer == null)
            {
                // Searched again in case the component was not there when HandleInitialState ran;
                // if it is still missing, the sequence gives up and clears isStarting so a later
                // request can retry.
                primeMoverAudioPlayer = GetComponent<IPrimeMoverAudioPlayer>() ?? 
                                      GetComponentInChildren<IPrimeMoverAudioPlayer>() ?? 
                                      GetComponentInParent<IPrimeMoverAudioPlayer>();
            }

            if (primeMoverAudioPlayer == null)
            {
                _logger.Error("StartupAudioPlayer: IPrimeMoverAudioPlayer component not found");
                isStarting = false;
                yield break;
            }

            if (startupClip != null && audioSource != null)
            {
                audioSource.clip = startupClip;
                audioSource.volume = 1f;
                audioSource.Play();
                _logger.Information("StartupAudioPlayer: Playing startup audio");

                // With a 10 s clip and the default -1.5 s delay, the prime mover audio returns at
                // 8.5 s, and the remaining 1.5 s is waited out before the engine is marked
                // running.
                float waitTime = startupClip.length + engineAudioDelay;
                if (waitTime > 0)
                {
                    yield return new WaitForSeconds(waitTime);
                    UnmutePrimeMoverAudio();
                }
                else
                {
                    UnmutePrimeMoverAudio();
                }

                float remainingTime = startupClip.length - waitTime;
                if (remainingTime > 0)
                {
                    yield return new WaitForSeconds(remainingTime);
                }
            }

            primeMover.notch = 1;
            yield return new WaitForSeconds(0.25f);
            primeMover.notch = 0;
            // Setting engineRunning ends the MaintainShutdownState loop, and "EngRun" is written
            // last so observers see the engine running only after the PrimeMover already is.
            primeMover.running = true;
            engineRunning = true;
            keyValueObject[ENGINE_RUN_KEY] = Value.Bool(true);
            
            isStarting = false;
        }

        private System.Collections.IEnumerator ShutdownSequence()
        {
            if (isStopping) yield break;
            isStopping = true;

            // The notch is captured before it is zeroed because it selects the
            // throttle-to-shutdown clip.
            int startingNotch = primeMover.notch;
            _logger.Information("StartupAudioPlayer: Starting shutdown sequence from notch {StartingNotch}", startingNotch);

            primeMover.notch = 0;
            MutePrimeMoverAudio();

            // Yielding on the nested coroutine makes the shutdown clip wait until the transition
            // clip has finished.
            yield return StartCoroutine(PlayShutdownTransition(startingNotch));

            if (shutdownClip != null && audioSource != null)
            {
                audioSource.clip = shutdownClip;
                audioSource.volume = 1f;
                audioSource.Play();
                _logger.Information("StartupAudioPlayer: Playing shutdown audio");
                yield return new WaitForSeconds(shutdownClip.length);
            }

            primeMover.running = false;
            engineRunning = false;
            keyValueObject[ENGINE_RUN_KEY] = Value.Bool(false);
            // A new MaintainShutdownState loop is needed because the previous one exited when the
            // engine started.
            StartCoroutine(MaintainShutdownState());
            
            isStopping = false;
        }

        private void MutePrimeMoverAudio()
        {
            // Only the concrete PrimeMoverAudioPlayer type can be muted, and any other
            // IPrimeMoverAudioPlayer is left as it is. Muting deactivates its whole GameObject.
            var audioPlayer = primeMoverAudioPlayer as PrimeMoverAudioPlayer;
            if (audioPlayer != null)
            {
                audioPlayer.gameObject.SetActive(false);
                _logger.Verbose("StartupAudioPlayer: PrimeMoverAudioPlayer deactivated");
            }
        }

        private void UnmutePrimeMoverAudio()
        {
            var audioPlayer = primeMoverAudioPlayer as PrimeMoverAudioPlayer;
            if (audioPlayer != null)
            {
                audioPlayer.gameObject.SetActive(true);
                _logger.Verbose("StartupAudioPlayer: PrimeMoverAudioPlayer reactivated");
            }
        }

        private System.Collections.IEnumerator FadeOutAudio()
        {
            float startVolume = audioSource.volume;
            while (audioSource.volume > 0)
            {
                audioSource.volume -= startVolume * Time.deltaTime / fadeDuration;
                yield return null;
            }
            audioSource.Stop();
            audioSource.volume = startVolume;
        }
    }
}
