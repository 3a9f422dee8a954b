// Stand-in for the game: its logger set-up (Logging.LogManager). The game makes a Serilog
// configuration that passes Information and above to the Unity log, and builds the shared logger
// from it.
using System.Runtime.CompilerServices;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using UnityEngine;

namespace Logging
{
    public static class LogManager
    {
        /// <summary>The game's start-up: makes the configuration and sets the shared logger from it.</summary>
        public static void Configure()
        {
            Log.Logger = MakeConfiguration().CreateLogger();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static LoggerConfiguration MakeConfiguration()
        {
            return new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Sink(new UnityLogSink());
        }

        private sealed class UnityLogSink : ILogEventSink
        {
            public void Emit(LogEvent logEvent)
            {
                string text = $"[{logEvent.Level}] {logEvent.RenderMessage()}";
                if (logEvent.Exception != null) text += " " + logEvent.Exception;
                if (logEvent.Level >= LogEventLevel.Error) Debug.LogError(text);
                else if (logEvent.Level == LogEventLevel.Warning) Debug.LogWarning(text);
                else Debug.Log(text);
            }
        }
    }
}
