/*
 * Declares an empty MonoBehaviour that holds only a Serilog logger bound to its type.
 */
using Audio;
using Model.Physics;
using RollingStock;
using Serilog;
using UnityEngine;

namespace GP38Scripts
{
    public class CustomPrimeMoverAudioSetup : MonoBehaviour
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<CustomPrimeMoverAudioSetup>();
    }
}
