/*
 * Harmony postfixes on PrimeMoverAudioPlayer give every player a random pitch and swap in a
 * CustomPrimeMoverAudioProfile for players whose parents carry a SpecialPrimeMoverModifier. After
 * OnEnable, a pitch is stored in a RandomPitchHolder on the player. Marked players are then
 * silenced, given the custom profile, loaded with the current notch clip on both private loop
 * sources and restarted through the private StartPlaying, and their locomotive gets one
 * FuelStateManager. After each Notch change, marked players get the holder's pitch back. Private
 * members are reached by reflection by name, and a missing field yields null, which callers check.
 */
using Audio;
using HarmonyLib;
using Model;
using Serilog;
using System;
using System.Reflection;
using UnityEngine;

namespace GP38Scripts
{
    [HarmonyPatch(typeof(PrimeMoverAudioPlayer))]
    public class PrimeMoverAudioPlayerPatches
    {
        private static readonly System.Random random = new System.Random();
        private static readonly Serilog.ILogger _logger = Log.ForContext<PrimeMoverAudioPlayerPatches>();

        [HarmonyPatch("OnEnable")]
        [HarmonyPostfix]
        public static void PostfixOnEnable(PrimeMoverAudioPlayer __instance)
        {
            // The pitch is uniform in [0.98, 1.02): NextDouble is in [0, 1) and is scaled by 0.04,
            // so 0.5 gives 1.00 and 0.25 gives 0.99.
            var randomPitch = (float)(0.98 + (random.NextDouble() * 0.04));
            // An existing holder is reused, so a player that is enabled again keeps a single
            // holder. The Pitch setter resets both its base and current pitch to the new roll.
            var pitchHolder = __instance.gameObject.GetComponent<RandomPitchHolder>();
            if (pitchHolder == null)
            {
                pitchHolder = __instance.gameObject.AddComponent<RandomPitchHolder>();
            }
            pitchHolder.Pitch = randomPitch;

            var specialModifier = __instance.GetComponentInParent<SpecialPrimeMoverModifier>();
            if (specialModifier != null)
            {
                // Stops whatever the player is already playing before its profile and clips are
                // replaced.
                StopAllAudioSources(__instance);

                var specialProfile = __instance.GetComponentInParent<CustomPrimeMoverAudioProfile>();
                if (specialProfile != null)
                {
                    __instance.profile = specialProfile;
                    // This must run after the holder is set up above, because it reads the
                    // holder's pitch without a null check. The clip index is the player's current
                    // Notch.
                    SetupInitialAudioState(__instance, specialProfile);
                    StartPlaying(__instance);
                }
                else
                {
                    _logger.Error("SpecialPrimeMoverModifier: CustomPrimeMoverAudioProfile component is missing on the GameObject");
                }

                // The check is made on the locomotive's own GameObject, where the manager is
                // added, so each locomotive gets one FuelStateManager however many players are
                // enabled.
                var baseLocomotive = __instance.GetComponentInParent<BaseLocomotive>();
                if (baseLocomotive != null && baseLocomotive.GetComponent<FuelStateManager>() == null)
                {
                    var fuelStateManager = baseLocomotive.gameObject.AddComponent<FuelStateManager>();
                    fuelStateManager.Initialize(baseLocomotive);
                }
            }

            LogCurrentState(__instance);
        }

        /// <summary>
        /// Runs after the original setter, so the holder's pitch is what the sources keep after a
        /// notch change. Unmarked players are left alone.
        /// </summary>
        [HarmonyPatch("Notch", MethodType.Setter)]
        [HarmonyPostfix]
        public static void PostfixNotchSetter(PrimeMoverAudioPlayer __instance)
        {
            var specialModifier = __instance.GetComponentInParent<SpecialPrimeMoverModifier>();
            if (specialModifier != null)
            {
                ApplyStoredPitch(__instance);
            }
        }

        /// <summary>
        /// Writes the holder's CurrentPitch onto both loop sources and onto every active
        /// AudioSource on the player and its children. Without a holder it only logs a warning.
        /// </summary>
        private static void ApplyStoredPitch(PrimeMoverAudioPlayer player)
        {
            var pitchHolder = player.gameObject.GetComponent<RandomPitchHolder>();
            if (pitchHolder == null)
            {
                _logger.Warning("SpecialPrimeMoverModifier: RandomPitchHolder not found, cannot apply stored pitch");
                return;
            }

            float storedPitch = pitchHolder.CurrentPitch;

            var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
            var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");

            if (loopSourceA != null)
            {
                loopSourceA.pitch = storedPitch;
            }
            if (loopSourceB != null)
            {
                loopSourceB.pitch = storedPitch;
            }

            var audioSources = player.GetComponentsInChildren<AudioSource>();
            foreach (var audioSource in audioSources)
            {
                audioSource.pitch = storedPitch;
            }
        }

        /// <summary>
        /// Loads the same notch clip into both loop sources and sets their pitch without starting
        /// them. profile.notchLoops must have an entry at index Notch.
        /// </summary>
        private static void SetupInitialAudioState(PrimeMoverAudioPlayer player, CustomPrimeMoverAudioProfile profile)
        {
            var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
            var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");
            var pitch = player.gameObject.GetComponent<RandomPitchHolder>().CurrentPitch;

            if (loopSourceA != null)
            {
                loopSourceA.clip = profile.notchLoops[player.Notch];
                loopSourceA.pitch = pitch;
            }

            if (loopSourceB != null)
            {
                loopSourceB.clip = profile.notchLoops[player.Notch];
                loopSourceB.pitch = pitch;
            }
        }

        private static bool IsAnyAudioSourcePlaying(PrimeMoverAudioPlayer player)
        {
            var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
            var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");

            return (loopSourceA != null && loopSourceA.isPlaying) ||
                   (loopSourceB != null && loopSourceB.isPlaying);
        }

        private static void ChangeAudioClips(PrimeMoverAudioPlayer player, CustomPrimeMoverAudioProfile profile)
        {
            var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
            var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");
            var pitch = player.gameObject.GetComponent<RandomPitchHolder>().CurrentPitch;

            if (loopSourceA != null)
            {
                loopSourceA.clip = profile.notchLoops[player.Notch];
                loopSourceA.pitch = pitch;
                loopSourceA.Play();
            }

            if (loopSourceB != null)
            {
                loopSourceB.clip = profile.notchLoops[player.Notch];
                loopSourceB.pitch = pitch;
                loopSourceB.Play();
            }
        }

        /// <summary>
        /// Calls the player's non-public parameterless StartPlaying. If no such method exists, only
        /// an error is logged and nothing starts.
        /// </summary>
        private static void StartPlaying(PrimeMoverAudioPlayer player)
        {
            var methodInfo = typeof(PrimeMoverAudioPlayer).GetMethod("StartPlaying", BindingFlags.Instance | BindingFlags.NonPublic);
            if (methodInfo != null)
            {
                methodInfo.Invoke(player, null);
            }
            else
            {
                _logger.Error("SpecialPrimeMoverModifier: Failed to access the StartPlaying method");
            }
        }

        /// <summary>
        /// Looks up a non-public instance field on the object's runtime type. On a miss it logs and
        /// returns default(T), which is null for IAudioSource.
        /// </summary>
        private static T GetPrivateField<T>(object obj, string fieldName)
        {
            var field = obj.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                return (T)field.GetValue(obj);
            }
            else
            {
                _logger.Error("SpecialPrimeMoverModifier: Field '{FieldName}' not found in object of type {ObjectType}", fieldName, obj.GetType());
                return default(T);
            }
        }

        /// <summary>
        /// Stops every active AudioSource on the player and its children that is playing. It is
        /// public so FuelStateManager can silence players on fuel loss.
        /// </summary>
        public static void StopAllAudioSources(PrimeMoverAudioPlayer player)
        {
            var audioSources = player.GetComponentsInChildren<AudioSource>();
            foreach (var audioSource in audioSources)
            {
                if (audioSource.isPlaying)
                {
                    audioSource.Stop();
                }
            }
        }

        private static void LogCurrentState(PrimeMoverAudioPlayer player)
        {
            var loopSourceA = GetPrivateField<IAudioSource>(player, "_loopSourceA");
            var loopSourceB = GetPrivateField<IAudioSource>(player, "_loopSourceB");

        }
    }
}
