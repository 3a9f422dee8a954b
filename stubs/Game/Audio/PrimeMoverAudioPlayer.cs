// Stand-in for the game: the prime mover's sound player (Audio.PrimeMoverAudioPlayer). It sounds
// while its GameObject is active; the mod mutes it by deactivating that GameObject.
using UnityEngine;

namespace Audio
{
    /// <summary>Whatever plays a prime mover's sound.</summary>
    public interface IPrimeMoverAudioPlayer
    {
    }

    /// <summary>The game's prime mover sound player, on its own GameObject under the locomotive.</summary>
    public class PrimeMoverAudioPlayer : MonoBehaviour, IPrimeMoverAudioPlayer
    {
    }
}
