// Stand-in for the game's UI: Toast, the short message shown over the game for a moment.
namespace UI.Common
{
    public enum ToastPosition
    {
        Bottom
    }

    public static class Toast
    {
        /// <summary>For tests: the last message presented, and where.</summary>
        public static string Message { get; private set; }
        public static ToastPosition Position { get; private set; }

        public static void Present(string message, ToastPosition position)
        {
            Message = message;
            Position = position;
        }
    }
}
