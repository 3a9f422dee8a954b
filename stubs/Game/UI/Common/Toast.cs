// Stand-in for the game: the short on-screen message (UI.Common.Toast). Each toast is an object in
// the world holding its text until it is dismissed a few seconds later.
using UnityEngine;

namespace UI.Common
{
    public enum ToastPosition
    {
        Middle,
        Bottom
    }

    public class Toast : MonoBehaviour
    {
        public string message;
        public ToastPosition position;

        /// <summary>Shows message at position for three seconds.</summary>
        public static void Present(string message, ToastPosition position = ToastPosition.Middle)
        {
            var toast = new GameObject("Toast").AddComponent<Toast>();
            toast.message = message;
            toast.position = position;
            toast.Invoke(nameof(Dismiss), 3f);
        }

        private void Dismiss() => Destroy(gameObject);
    }
}
