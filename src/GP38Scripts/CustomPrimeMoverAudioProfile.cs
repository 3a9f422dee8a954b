/*
 * Extends PrimeMoverAudioProfile with nine notch loop clips, eight up and eight down transition
 * clips, a rolloff curve that falls linearly from 1 to 0, and a volume from 0 to 1.
 */
using System;
using Audio;
using Model.Physics;
using Serilog;
using UnityEngine;

namespace GP38Scripts
{
    public class CustomPrimeMoverAudioProfile : PrimeMoverAudioProfile
    {
        public AudioClip[] notchLoops = new AudioClip[9];
        public AudioClip[] transitionsUp = new AudioClip[8];
        public AudioClip[] transitionsDown = new AudioClip[8];
        public AnimationCurve rolloffCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        [Range(0f, 1f)]
        public float volume = 1f;
    }
}
