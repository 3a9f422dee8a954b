// Stand-in for the game: a diesel's engine sound (Audio.PrimeMoverAudioPlayer) and the profile it plays
// from. The player checks out two looping sources under itself and plays its profile's loop while enabled;
// the locomotive hands it the notch.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Audio
{
    public class PrimeMoverAudioProfile : MonoBehaviour
    {
        /// <summary>The engine's running loop.</summary>
        public AudioClip loop;
    }

    /// <summary>Whatever plays a prime mover's sound.</summary>
    public interface IPrimeMoverAudioPlayer
    {
    }

    public class PrimeMoverAudioPlayer : MonoBehaviour, IPrimeMoverAudioPlayer
    {
        public PrimeMoverAudioProfile profile;

        private IAudioSource _loopSourceA;
        private IAudioSource _loopSourceB;
        private int _notch;

        /// <summary>The notch the engine sound follows; a new notch restarts the loops at their recorded pitch.</summary>
        public int Notch
        {
            get => _notch;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _notch = value;
                if (_loopSourceA != null) _loopSourceA.pitch = 1f;
                if (_loopSourceB != null) _loopSourceB.pitch = 1f;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            if (_loopSourceA == null)
            {
                var clip = profile != null ? profile.loop : null;
                _loopSourceA = VirtualAudioSourcePool.Checkout("PrimeMoverLoopA", clip, true, AudioController.Group.Locomotive, 0, transform, AudioDistance.Near);
                _loopSourceB = VirtualAudioSourcePool.Checkout("PrimeMoverLoopB", clip, true, AudioController.Group.Locomotive, 0, transform, AudioDistance.Near);
            }
            StartPlaying();
        }

        private void OnDisable()
        {
            _loopSourceA?.Stop();
            _loopSourceB?.Stop();
        }

        /// <summary>Plays the loop on the first source; the second stands by.</summary>
        private void StartPlaying()
        {
            _loopSourceA.Play();
        }
    }
}
