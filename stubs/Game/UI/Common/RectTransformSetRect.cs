// Stand-in for the game's UI: RectTransformSetRect, helpers on the RectTransforms panels are built into.
using UnityEngine;

namespace UI.Common
{
    public static class RectTransformSetRect
    {
        /// <summary>
        /// Destroys every child GameObject of <paramref name="rectTransform"/>. The panel a window shows
        /// in that container is its content too, so it is disposed.
        /// </summary>
        public static void DestroyChildren(RectTransform rectTransform)
        {
            if (rectTransform == null) return;
            var window = rectTransform.GetComponentInParent<Window>();
            if (window != null && window.Panel != null && window.Panel.Container == rectTransform)
            {
                window.Panel.Dispose();
            }
            var transform = rectTransform.transform;
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(transform.GetChild(i).gameObject);
            }
        }
    }
}
