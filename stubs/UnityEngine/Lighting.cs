// Stand-in for the Unity engine: lights (Light, LightShadows) and lens flares. Nothing is lit; the values the mod
// sets are held so a test can read them back.
namespace UnityEngine
{
    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public class Light : Behaviour
    {
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A lens flare drawn around a light; only whether it is enabled is held.</summary>
    public class LensFlareComponentSRP : Behaviour
    {
    }
}
