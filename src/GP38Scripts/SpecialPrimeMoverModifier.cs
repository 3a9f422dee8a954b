/*
 * Empty marker component whose presence among a player's parents switches on the patched audio.
 */
using UnityEngine;

namespace GP38Scripts
{
    public class SpecialPrimeMoverModifier : MonoBehaviour
    {

    }
}
