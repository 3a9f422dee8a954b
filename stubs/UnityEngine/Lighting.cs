// Stand-in for the Unity engine: lights (Light, LightShadows). Nothing is lit; the values the mod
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
    }
}
