using HarmonyLib;
using Logging;
using Serilog;

namespace GP38Scripts.Logger
{
    [HarmonyPatch(typeof(LogManager), "MakeConfiguration")]
    public static class LogManagerPatch
    {
        /// <summary>
        /// Lowers the minimum level of the produced configuration to Verbose so every level is
        /// emitted.
        /// </summary>
        static void Postfix(ref LoggerConfiguration __result)
        {
            // Allow all log levels (Verbose and above)
            __result = __result.MinimumLevel.Verbose();
        }
    }
}
