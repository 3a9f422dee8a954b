// Stand-in for the game's UI: Window, a movable in-game window (a component on its own GameObject)
// that shows one panel.
using UI.Builder;
using UnityEngine;

namespace UI.Common
{
    /// <summary>
    /// A window: a title, shown or closed, and the panel built into it. Windows start closed.
    /// <para>For tests: <see cref="Panel"/> is the panel the window shows now, the last one built into
    /// its content (UIHelper.PopulateWindow or UIPanel.Create), null once that panel is disposed.</para>
    /// </summary>
    public class Window : MonoBehaviour
    {
        public enum Position
        {
            Center
        }

        private RectTransform _content;

        public string Title { get; set; }

        public bool IsShown { get; private set; }

        public UIPanel Panel { get; internal set; }

        /// <summary>The RectTransform panels are built into: a child of the window's GameObject.</summary>
        internal RectTransform Content
        {
            get
            {
                if (_content == null)
                {
                    var content = new GameObject("Content", typeof(RectTransform));
                    content.transform.SetParent(transform, false);
                    _content = (RectTransform)content.transform;
                }
                return _content;
            }
        }

        public void ShowWindow()
        {
            IsShown = true;
        }

        public void CloseWindow()
        {
            IsShown = false;
        }
    }
}
