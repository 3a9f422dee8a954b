/*
 * Plays mp3 files from a folder under StreamingAssets in a shuffled order and mirrors its playback
 * state through keys on a KeyValueObject. Start loads the file paths, builds or restores the
 * shuffle, subscribes to the track-index and time keys, then plays or pauses according to the
 * play-state key. Each frame Update polls the skip and play-state keys and moves on when a clip
 * has ended. Track changes go through PlayCurrentTrack, which loads the file in a coroutine, and
 * SaveState writes order, index, time and the three track names back to the store, while a
 * one-second coroutine keeps the time key current during playback.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.IO;
using KeyValue.Runtime;

namespace GP38Scripts{
    public class Boombox : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<Boombox>();
        public AudioSource audioSource;
        public string musicFolder = "Music"; // Name of the folder where the music files are stored

        private string[] musicFiles; // Local list to store music file paths
        /// <summary>
        /// Position within shuffledPlaylist, not an index into musicFiles; the file played is
        /// musicFiles[shuffledPlaylist[currentTrackIndex]].
        /// </summary>
        private int currentTrackIndex = 0;
        /// <summary>
        /// Starts true so the first HandlePlayPause sees a change when the play-state key already
        /// says play.
        /// </summary>
        private bool isPaused = true;
        private Coroutine timeUpdateCoroutine;
        /// <summary>
        /// Holds each musicFiles index exactly once, in play order, and is saved to the store so a
        /// restored session plays the same sequence.
        /// </summary>
        private List<int> shuffledPlaylist; // Shuffled list of track indices

        // KeyValue integration
        private KeyValueObject keyValueObject;

        // Keys for KeyValueObject
        private const string TrackOrderKey = "ShuffledTrackOrder";
        private const string TrackIndexKey = "CurrentTrackIndex";
        private const string TimeKey = "PlaybackTime";
        private const string PlayStateKey = "BoomboxState";
        private const string SkipForwardKey = "SkipForward";
        private const string SkipBackwardKey = "SkipBackward";
        private const string NextTrackNameKey = "NextTrackName";
        private const string PreviousTrackNameKey = "PreviousTrackName";
        private const string CurrentTrackNameKey = "CurrentTrackName";

        // Observer references
        private IDisposable _trackObserver;
        private IDisposable _timeObserver;

        void Start()
        {
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
                audioSource.playOnAwake = false;
                audioSource.loop = false;
                audioSource.spatialBlend = 1.0f; // Optional: Make the sound 3D if needed
            }

            // Obtain a reference to the KeyValueObject
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
                keyValueObject = GetComponentInChildren<KeyValueObject>();
            if (keyValueObject == null)
                keyValueObject = GetComponent<KeyValueObject>();

            // Must run before ShuffleMusicFiles, which reads musicFiles.Length to size the
            // shuffle.
            LoadMusicFiles(); // Preload music file paths
            ShuffleMusicFiles();

            if (keyValueObject != null)
            {
                LoadState();

                // Initialize observers
                _trackObserver = keyValueObject.Observe(TrackIndexKey, OnTrackIndexChange, initialUpdate: true);
                _timeObserver = keyValueObject.Observe(TimeKey, OnTimeChange, initialUpdate: true);

                // Update track names in KeyValue
                UpdateTrackNamesInKeyValue();

                bool isPlaying = keyValueObject.Get(PlayStateKey).BoolValueOrDefault(false);
                if (isPlaying)
                {
                    // If the clip has not loaded yet, Play does nothing; the load coroutine starts
                    // playback itself, and HandlePlayPause on later frames brings it in line with
                    // the key.
                    Play();
                }
                else
                {
                    Pause();
                }
            }
            else
            {
                _logger.Error("Boombox: KeyValueObject not found.");
            }
        }

        private void LoadMusicFiles()
        {
            string musicPath = Path.Combine(Application.streamingAssetsPath, musicFolder);

            if (Directory.Exists(musicPath))
            {
                // Only .mp3 files directly in the folder are listed; a saved track order refers to
                // positions in this array.
                musicFiles = Directory.GetFiles(musicPath, "*.mp3");

                if (musicFiles.Length == 0)
                {
                    _logger.Warning("Boombox: No mp3 files found in the Music folder.");
                }
            }
            else
            {
                // An empty array rather than null, so the Length checks elsewhere still work with
                // no folder.
                musicFiles = new string[0];
                _logger.Warning("Boombox: Music folder not found: {MusicPath}", musicPath);
            }
        }

        void Update()
        {
            if (keyValueObject != null)
            {
                HandleSkipActions();
                HandlePlayPause();

                // Automatically skip to the next track if the current one has finished
                if (audioSource.clip != null && !audioSource.isPlaying && !isPaused)
                {
                    // A clip that is neither playing nor marked paused, with its time at 0 or at
                    // its full length, is treated as finished.
                    if (Mathf.Approximately(audioSource.time, 0f) || Mathf.Approximately(audioSource.time, audioSource.clip.length))
                    {
                        // SkipForward reaches PlayCurrentTrack, which sets isPaused at once, so
                        // this check does not start another skip on the next frame while the new
                        // track loads.
                        StartCoroutine(SkipAndPlayNextTrack());
                    }
                }
            }
        }

        /// <summary>
        /// The skip keys act as one-shot triggers: any writer sets them true, and this method acts
        /// once per flag and writes it back to false.
        /// </summary>
        private void HandleSkipActions()
        {
            // Handle skip forward
            if (keyValueObject.Get(SkipForwardKey).BoolValueOrDefault(false))
            {
                SkipForward();
                keyValueObject.Set(SkipForwardKey, Value.Bool(false));
            }

            // Handle skip backward
            if (keyValueObject.Get(SkipBackwardKey).BoolValueOrDefault(false))
            {
                SkipBackward();
                keyValueObject.Set(SkipBackwardKey, Value.Bool(false));
            }
        }

        private void HandlePlayPause()
        {
            // Only a difference between the key and isPaused causes a call, so a steady key costs
            // nothing per frame.
            bool shouldPlay = keyValueObject.Get(PlayStateKey).BoolValueOrDefault(false);
            if (shouldPlay && isPaused)
            {
                Play();
            }
            else if (!shouldPlay && !isPaused)
            {
                Pause();
            }
        }

        public void Play()
        {
            if (audioSource != null && audioSource.clip != null)
            {
                audioSource.Play();
                isPaused = false;
                StartTimeUpdateCoroutine();
            }
        }

        public void Pause()
        {
            if (audioSource.isPlaying)
            {
                audioSource.Pause();
                isPaused = true;

                // Save the current position
                SaveState();

                // Stop the time update coroutine
                StopTimeUpdateCoroutine();
            }
        }

        public void SkipForward()
        {
            if (shuffledPlaylist != null && shuffledPlaylist.Count > 0)
            {
                // Wraps past the end: with 5 tracks, position 4 goes to 0.
                currentTrackIndex = (currentTrackIndex + 1) % shuffledPlaylist.Count;
                PlayCurrentTrack();
                SaveState();
                UpdateTrackNamesInKeyValue(); // Update names after changing the track
            }
        }

        public void SkipBackward()
        {
            if (shuffledPlaylist != null && shuffledPlaylist.Count > 0)
            {
                currentTrackIndex--;
                if (currentTrackIndex < 0)
                {
                    // Wraps before the start: from position 0 with 5 tracks it goes to 4.
                    currentTrackIndex = shuffledPlaylist.Count - 1;
                }
                PlayCurrentTrack();
                SaveState();
                UpdateTrackNamesInKeyValue(); // Update names after changing the track
            }
        }

        private void PlayCurrentTrack(float startTime = 0f)
        {
            if (musicFiles != null && musicFiles.Length > 0 && currentTrackIndex >= 0 && currentTrackIndex < musicFiles.Length)
            {
                // Marking paused while loading keeps Update's end-of-track check and the time
                // coroutine from acting on the outgoing clip; LoadAndPlayAudio clears the flag
                // once playback starts.
                isPaused = true; // Pause playback while setting up the new track
                StartCoroutine(LoadAndPlayAudio(musicFiles[shuffledPlaylist[currentTrackIndex]], startTime));
                SaveState();
            }
        }

        private void ShuffleMusicFiles()
        {
            // Rebuilt only when missing or of the wrong size, so a restored order that matches the
            // file count is kept; with 8 files a saved list of 8 stays, a list of 7 is reshuffled.
            if (shuffledPlaylist == null || shuffledPlaylist.Count != musicFiles.Length)
            {
                // Create a list of indices and shuffle them
                shuffledPlaylist = Enumerable.Range(0, musicFiles.Length).ToList();

                // Shuffle by ordering on random keys
                System.Random rng = new System.Random();
                // Sorting by a fresh random key per index gives a new order on each rebuild.
                shuffledPlaylist = shuffledPlaylist.OrderBy(x => rng.Next()).ToList();
            }
        }

        IEnumerator LoadAndPlayAudio(string filePath, float startTime)
        {
            string url = "file://" + filePath;

            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                yield return www.SendWebRequest();

                // On failure only the error is logged; the old clip stays and isPaused stays true
                // from PlayCurrentTrack, so nothing plays.
                if (www.result == UnityWebRequest.Result.ConnectionError || www.result == UnityWebRequest.Result.ProtocolError)
                {
                    _logger.Error("Boombox: Error loading audio file: {Error}", www.error);
                }
                else
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    // The clip it replaces was loaded here too; destroying it frees its audio data.
                    if (audioSource.clip != null) Destroy(audioSource.clip);
                    audioSource.clip = clip;

                    // The start position is set before the audio data is loaded, so a restored
                    // session resumes mid-track.
                    audioSource.time = startTime;

                    // Ensure audio is fully loaded before playing it
                    audioSource.clip.LoadAudioData();

                    // Wait until the audio clip is fully loaded
                    yield return new WaitUntil(() => audioSource.clip.loadState == AudioDataLoadState.Loaded);

                    isPaused = false;
                    audioSource.Play();

                    // Restart the time update coroutine
                    StartTimeUpdateCoroutine();
                }
            }
        }

        private IEnumerator SkipAndPlayNextTrack()
        {
            SkipForward();
            // The delay gives the load coroutine time to finish; Play then acts only if a clip is
            // assigned.
            yield return new WaitForSeconds(1.5f);
            Play();
        }

        // Retrieve current track name
        public string GetCurrentTrackName()
        {
            if (shuffledPlaylist != null && shuffledPlaylist.Count > 0)
            {
                return Path.GetFileName(musicFiles[shuffledPlaylist[currentTrackIndex]]);
            }
            else
            {
                return "No track available";
            }
        }

        // Retrieve next track name
        public string GetNextTrackName()
        {
            if (shuffledPlaylist != null && shuffledPlaylist.Count > 0)
            {
                // Same wrap as SkipForward, without changing the current position.
                int nextIndex = (currentTrackIndex + 1) % shuffledPlaylist.Count;
                return Path.GetFileName(musicFiles[shuffledPlaylist[nextIndex]]);
            }
            else
            {
                return "No next track available";
            }
        }

        // Retrieve previous track name
        public string GetPreviousTrackName()
        {
            if (shuffledPlaylist != null && shuffledPlaylist.Count > 0)
            {
                int prevIndex = currentTrackIndex - 1;
                if (prevIndex < 0)
                {
                    prevIndex = shuffledPlaylist.Count - 1;
                }
                return Path.GetFileName(musicFiles[shuffledPlaylist[prevIndex]]);
            }
            else
            {
                return "No previous track available";
            }
        }

        public float GetVolume()
        {
            return audioSource.volume;
        }

        public void SetVolume(float volume)
        {
            audioSource.volume = Mathf.Clamp01(volume);
            UpdateMaxDistance();
        }

        public string GetVolumePercentage()
        {
            // For example a volume of 0.456 shows as 46%.
            return Mathf.RoundToInt(audioSource.volume * 100f) + "%";
        }

        private void UpdateMaxDistance()
        {
            // Audible range grows linearly with volume: 0.5 gives a max distance of 125, 1.0 gives
            // 250.
            audioSource.maxDistance = audioSource.volume * 250f;
        }

        // Save state to KeyValueObject
        private void SaveState()
        {
            if (keyValueObject != null)
            {
                // The whole order is written on every save, so the stored order, index and time
                // always describe one state.
                keyValueObject[TrackOrderKey] = Value.Array(shuffledPlaylist.Select(i => Value.Int(i)).ToArray());
                keyValueObject[TrackIndexKey] = Value.Int(currentTrackIndex);
                keyValueObject[TimeKey] = Value.Float(audioSource.time);

                // Update track names
                UpdateTrackNamesInKeyValue();
            }
        }

        // Load state from KeyValueObject
        private void LoadState()
        {
            if (keyValueObject == null)
                return;

            // The non-short-circuit & runs all three lookups; the branch is taken only when all
            // three keys exist.
            if (keyValueObject.Dictionary.TryGetValue(TrackOrderKey, out Value trackOrderValue) &
                keyValueObject.Dictionary.TryGetValue(TrackIndexKey, out Value trackIndexValue) &
                keyValueObject.Dictionary.TryGetValue(TimeKey, out Value timeValue))
            {
                shuffledPlaylist = trackOrderValue.ArrayValue.Select(v => v.IntValue).ToList();
                currentTrackIndex = trackIndexValue.IntValueOrDefault(0);
                float savedTime = timeValue.FloatValueOrDefault(0f);

                // Verify that the current track index is within the correct range
                if (shuffledPlaylist.Count == musicFiles.Length && currentTrackIndex >= 0 && currentTrackIndex < shuffledPlaylist.Count)
                {
                    PlayCurrentTrack(savedTime);
                }
                else
                {
                    _logger.Warning("Boombox: Saved track order or index does not match the music files. Playback will start from the beginning.");
                    currentTrackIndex = 0;
                    ShuffleMusicFiles();
                    PlayCurrentTrack(0f); // If index is invalid, start from the beginning
                }
            }
            else
            {
                ShuffleMusicFiles(); // If no saved state, initialize a new shuffle
                PlayCurrentTrack(0f); // Start from the beginning
            }
        }
        private void UpdateTrackNamesInKeyValue()
        {
            if (keyValueObject != null)
            {
                keyValueObject.Set(CurrentTrackNameKey, Value.String(GetCurrentTrackName()));
                keyValueObject.Set(NextTrackNameKey, Value.String(GetNextTrackName()));
                keyValueObject.Set(PreviousTrackNameKey, Value.String(GetPreviousTrackName()));
            }
        }
        // Handle KeyValue changes
        private void OnTrackIndexChange(Value value)
        {
            // Ensure `currentTrackIndex` is within bounds
            int index = value.IntValueOrDefault(0);
            // Out-of-range indices are ignored, and so is the echo of this object's own SaveState
            // write, which carries the index already playing.
            if (index >= 0 && index < musicFiles.Length && index != currentTrackIndex)
            {
                currentTrackIndex = index;
                PlayCurrentTrack();
            }
        }

        private void OnTimeChange(Value value)
        {
            float time = value.FloatValueOrDefault(0f);
            // The 2-second threshold lets the coroutine's own once-per-second writes pass without
            // a seek; a stored 65.0 while playing at 65.4 is ignored, a stored 120 jumps there.
            if (currentTrackIndex >= 0 && currentTrackIndex < musicFiles.Length && audioSource.clip != null && Mathf.Abs(time - audioSource.time) >= 2f) // Update only if difference >= 2 seconds
            {
                audioSource.time = time;
            }
        }
        // Clean up observers on destroy
        void OnDestroy()
        {
            // Dispose observers
            if (_trackObserver != null)
            {
                _trackObserver.Dispose();
            }
            if (_timeObserver != null)
            {
                _timeObserver.Dispose();
            }

            // Stop the time update coroutine if it's running
            StopTimeUpdateCoroutine();
        }

        // Start the time update coroutine
        private void StartTimeUpdateCoroutine()
        {
            if (timeUpdateCoroutine == null)
            {
                timeUpdateCoroutine = StartCoroutine(UpdateTimeCoroutine());
            }
        }

        // Stop the time update coroutine
        private void StopTimeUpdateCoroutine()
        {
            if (timeUpdateCoroutine != null)
            {
                StopCoroutine(timeUpdateCoroutine);
                // Cleared so StartTimeUpdateCoroutine can start a new one later.
                timeUpdateCoroutine = null;
            }
        }

        // Coroutine to update the playback time every second
        private IEnumerator UpdateTimeCoroutine()
        {
            while (true)
            {
                // Loops until stopped, but writes only while audio is actually playing, so a
                // paused position stays as SaveState left it.
                if (!isPaused && audioSource.isPlaying)
                {
                    keyValueObject[TimeKey] = Value.Float(audioSource.time);
                }
                yield return new WaitForSeconds(1f);
            }
        }
    }
}
