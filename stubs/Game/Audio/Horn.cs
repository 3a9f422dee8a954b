// Stand-in for the game: a locomotive's audio parts (LocomotiveAudio) and its horn (HornPlayer, played
// through two sources from a HornProfile's two layers).
using UnityEngine;

namespace Audio
{
    /// <summary>The sound parts of a locomotive.</summary>
    public class LocomotiveAudio : MonoBehaviour
    {
        public HornPlayer horn;
    }

    /// <summary>A horn sound: layers played together, each with its volume over the horn's pull.</summary>
    public class HornProfile : ScriptableObject
    {
        public class Layer
        {
            public AudioClip clip;
            public AnimationCurve volumeCurve;
        }

        public Layer[] layers;
    }

    /// <summary>
    /// Sounds the horn while value (how far the horn cord is pulled, 0 to 1, as the game's horn
    /// control sets it) is above 0: source A plays the profile's first layer and source B its second,
    /// each at its layer's volume for the pull. The sources take the profile's clips when they are
    /// checked out, on Awake.
    /// </summary>
    public class HornPlayer : MonoBehaviour
    {
        public HornProfile profile;
        public float value;

        private IAudioSource _sourceA;
        private IAudioSource _sourceB;

        private void Awake()
        {
            _sourceA = VirtualAudioSourcePool.Checkout("Horn A", profile.layers[0].clip, true, AudioController.Group.Locomotive, 0, transform, AudioDistance.Far);
            _sourceB = VirtualAudioSourcePool.Checkout("Horn B", profile.layers[1].clip, true, AudioController.Group.Locomotive, 0, transform, AudioDistance.Far);
        }

        private void Update()
        {
            Sound(_sourceA, profile.layers[0]);
            Sound(_sourceB, profile.layers[1]);
        }

        private void Sound(IAudioSource source, HornProfile.Layer layer)
        {
            if (value <= 0f)
            {
                if (source.isPlaying) source.Stop();
                return;
            }
            source.volume = layer.volumeCurve.Evaluate(value);
            if (!source.isPlaying) source.Play();
        }
    }
}
