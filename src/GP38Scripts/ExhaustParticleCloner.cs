using Audio;
using Model;
using Serilog;
using UnityEngine;
using Logger = Serilog.Log;

namespace GP38Scripts;

/// <summary>
/// Placed on cloned exhaust objects; it disables the clone's engine audio so only the original
/// locomotive plays it.
/// </summary>
public class ExhaustParticleCloner : MonoBehaviour
{
    // Logger
    private static readonly Serilog.ILogger _logger = Log.ForContext<ExhaustParticleCloner>();

    // Parent car reference
    private Car parentCar;

    void Start()
    {
        // Disable the audio player on this clone to avoid conflicts with the parent locomotive's audio
        PrimeMoverAudioPlayer audioPlayer = GetComponentInChildren<PrimeMoverAudioPlayer>();
        if (audioPlayer != null)
        {
            audioPlayer.enabled = false;
        }
        else
        {
            // parentCar is never assigned here, so the object name is logged.
            _logger.Warning("ExhaustParticleCloner: No PrimeMoverAudioPlayer found in children on {CarName}",
                parentCar != null ? parentCar.DisplayName : name);
        }
    }
}
