/*
 * Keeps a locomotive's prime mover audio in step with its fuel state. Initialize must run once
 * after the component is added: it caches the prime mover and its first audio player, then
 * subscribes to OnHasFuelDidChange. Running out of fuel stops every playing AudioSource under the
 * cached player. Regaining fuel reruns the OnEnable postfix on the first player, which rolls a new
 * random pitch and restarts its loops, and silences any other players.
 */
using Audio;
using Model;
using Model.Physics;
using Serilog;
using UnityEngine;

namespace GP38Scripts
{
    public class FuelStateManager : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Log.ForContext<FuelStateManager>();
        private BaseLocomotive locomotive;
        private PrimeMover primeMover;
        private PrimeMoverAudioPlayer activePrimeMoverAudioPlayer;

        public void Initialize(BaseLocomotive loco)
        {
            locomotive = loco;
            primeMover = loco.GetComponentInChildren<PrimeMover>();
            // Null when the locomotive has no PrimeMover child, in which case a fuel loss stops
            // nothing.
            activePrimeMoverAudioPlayer = primeMover?.GetComponentInChildren<PrimeMoverAudioPlayer>();
            locomotive.OnHasFuelDidChange += HandleFuelStateChange;
        }

        private void HandleFuelStateChange()
        {
            if (locomotive.HasFuel)
            {
                ReapplyPrimeMoverAudioPlayerBehavior();
            }
            else
            {
                StopActivePrimeMoverAudioPlayer();
            }
        }

        private void ReapplyPrimeMoverAudioPlayerBehavior()
        {
            if (primeMover != null)
            {
                var audioPlayers = primeMover.GetComponentsInChildren<PrimeMoverAudioPlayer>();
                if (audioPlayers.Length > 0)
                {
                    // Only the first player is restarted and the rest are stopped, so a single
                    // loop sounds. The first player also becomes the one a later fuel loss stops.
                    activePrimeMoverAudioPlayer = audioPlayers[0];
                    PrimeMoverAudioPlayerPatches.PostfixOnEnable(activePrimeMoverAudioPlayer);

                    for (int i = 1; i < audioPlayers.Length; i++)
                    {
                        PrimeMoverAudioPlayerPatches.StopAllAudioSources(audioPlayers[i]);
                    }
                }
                else
                {
                    _logger.Error("SpecialPrimeMoverModifier: PrimeMoverAudioPlayer component is missing on the PrimeMover GameObject");
                }
            }
        }

        private void StopActivePrimeMoverAudioPlayer()
        {
            if (activePrimeMoverAudioPlayer != null)
            {
                PrimeMoverAudioPlayerPatches.StopAllAudioSources(activePrimeMoverAudioPlayer);
            }
        }
    }
}
