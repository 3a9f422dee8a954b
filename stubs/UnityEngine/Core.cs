// Stand-in for the Unity engine: Debug logging, Application (log event, data folders) and the
// serialization/inspector attributes the mod's fields carry.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    /// <summary>Writes to the console and raises Application.logMessageReceived.</summary>
    public static class Debug
    {
        private static readonly object _lock = new object();

        public static void Log(object message) => Write(message, LogType.Log);

        public static void LogWarning(object message) => Write(message, LogType.Warning);

        public static void LogError(object message) => Write(message, LogType.Error);

        /// <summary>
        /// The context argument is ignored in this stub, while Unity uses it to highlight that
        /// object in the editor when the console entry is selected.
        /// </summary>
        public static void LogError(object message, Object context) => Write(message, LogType.Error);

        public static void LogException(Exception exception) =>
            Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);

        private static void Write(object message, LogType type) =>
            Emit(message?.ToString() ?? "Null", Application.HasLogListeners ? Environment.StackTrace : string.Empty, type);

        private static void Emit(string condition, string stackTrace, LogType type)
        {
            lock (_lock)
            {
                TextWriter writer = type == LogType.Log ? Console.Out : Console.Error;
                writer.WriteLine(type == LogType.Log ? condition : $"[{type}] {condition}");
                if (type == LogType.Exception) writer.WriteLine(stackTrace);
            }
            Application.RaiseLog(condition, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every Debug.Log/LogWarning/LogError/LogException.</summary>
        public static event LogCallback logMessageReceived;

        internal static bool HasLogListeners => logMessageReceived != null;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);

        /// <summary>$UNITY_PERSISTENT_DATA_PATH, else &lt;temp&gt;/UnityStandIn/PersistentData; created on first use.</summary>
        public static string persistentDataPath => Folder("UNITY_PERSISTENT_DATA_PATH", "PersistentData");

        /// <summary>$UNITY_STREAMING_ASSETS_PATH, else &lt;temp&gt;/UnityStandIn/StreamingAssets; created on first use.</summary>
        public static string streamingAssetsPath => Folder("UNITY_STREAMING_ASSETS_PATH", "StreamingAssets");

        /// <summary>Always true: the stand-in only runs in play mode.</summary>
        public static bool isPlaying => true;

        private static string Folder(string variable, string fallback)
        {
            string path = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetTempPath(), "UnityStandIn", fallback);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header) => this.header = header;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip) => this.tooltip = tooltip;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    /// <summary>Names a component the editor adds alongside this one; nothing is added at run time.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type requiredComponent;

        public RequireComponent(Type requiredComponent) => this.requiredComponent = requiredComponent;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TextAreaAttribute : Attribute
    {
        public readonly int minLines;
        public readonly int maxLines;

        public TextAreaAttribute(int minLines, int maxLines)
        {
            this.minLines = minLines;
            this.maxLines = maxLines;
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public readonly string menuItem;

        public ContextMenu(string itemName) => menuItem = itemName;
    }
}
