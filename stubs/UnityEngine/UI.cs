// Stand-in for the Unity engine: the uGUI pieces the mod and the game's UI touch (RectTransform,
// UnityEngine.UI.ScrollRect). Nothing is laid out or drawn.
namespace UnityEngine
{
    /// <summary>The transform of a UI element; create it with new GameObject(name, typeof(RectTransform)).</summary>
    public class RectTransform : Transform
    {
        protected RectTransform()
        {
        }
    }
}

namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour
    {
        private float _verticalNormalizedPosition = 1f;

        /// <summary>Vertical scroll position from 0 (bottom) to 1 (top).</summary>
        public float verticalNormalizedPosition
        {
            get => _verticalNormalizedPosition;
            set => _verticalNormalizedPosition = Mathf.Clamp01(value);
        }
    }
}
