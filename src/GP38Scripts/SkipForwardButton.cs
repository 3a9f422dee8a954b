/*
 * A pickable button that sets the SkipForward key to true on the nearest KeyValueObject at or
 * above it when pressed, and back to false on release. Its tooltip shows the stored NextTrackName.
 * If Start finds no KeyValueObject, presses do nothing and the tooltip shows a fallback text.
 */
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts
{
    public class SkipForwardButton : MonoBehaviour, IPickable
    {
        private KeyValueObject keyValueObject;

        public float MaxPickDistance => 100f;
        public int Priority => 1;
        public TooltipInfo TooltipInfo
        {
            get
            {
                // Read each time the tooltip is built, so it follows the current stored value. The
                // fallback appears only when no KeyValueObject was found.
                var trackName = keyValueObject != null ? keyValueObject.Get("NextTrackName").StringValue : "No next track available";
                return new TooltipInfo("Skip Forward Button", "Next Track: " + trackName);
            }
        }

        public PickableActivationFilter ActivationFilter => PickableActivationFilter.Primary;

        private void Start()
        {
            // GetComponentInParent checks this object first, then its parents, but never its
            // children.
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found.");
            }
        }

        public void Activate(PickableActivateEvent evt)
        {
            if (keyValueObject != null)
            {
                keyValueObject.Set("SkipForward", Value.Bool(true));
            }
        }

        public void Deactivate()
        {
            if (keyValueObject != null)
            {
                keyValueObject.Set("SkipForward", Value.Bool(false));
            }
        }
    }
}
