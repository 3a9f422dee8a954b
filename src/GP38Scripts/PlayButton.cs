/*
 * Pickable button that sets "BoomboxState" to true on a parent key-value object when activated.
 * Its tooltip reads "CurrentTrackName" from that object each time it is queried.
 */
using KeyValue.Runtime;
using UnityEngine;

namespace GP38Scripts
{
    public class PlayButton : MonoBehaviour, IPickable
    {
        private KeyValueObject keyValueObject;

        public float MaxPickDistance => 100f;
        public int Priority => 1;
        public TooltipInfo TooltipInfo
        {
            get
            {
                // Rebuilt on every read, so it shows the current track. The fallback text is used
                // when Start found no key-value object.
                string currentTrackName = keyValueObject != null ? keyValueObject.Get("CurrentTrackName").StringValue : "No track available";
                return new TooltipInfo("Play Button", "Current Track: " + currentTrackName);
            }
        }
        public PickableActivationFilter ActivationFilter => PickableActivationFilter.All;

        private void Start()
        {
            keyValueObject = GetComponentInParent<KeyValueObject>();
            if (keyValueObject == null)
            {
                Debug.LogError("KeyValueObject not found.");
            }
        }

        public void Activate(PickableActivateEvent evt)
        {
            // Activation does nothing if the lookup in Start failed.
            if (keyValueObject != null)
            {
                keyValueObject.Set("BoomboxState", Value.Bool(true));
                UpdateTooltip();
            }
        }

        public void Deactivate()
        {
        }

        private void UpdateTooltip()
        {
            string currentTrackName = keyValueObject != null ? keyValueObject.Get("CurrentTrackName").StringValue : "No track available";
            // The displayed tooltip comes from the TooltipInfo property, which rebuilds itself on
            // each read.
            TooltipInfo tooltipInfo = new TooltipInfo("Play Button", "Current Track: " + currentTrackName);
        }
    }
}
