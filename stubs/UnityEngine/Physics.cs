// Stand-in for the Unity engine: colliders, the shapes the game's pick system hits. Nothing collides
// here; a disabled collider cannot be picked.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>A trigger is picked and reports overlaps but does not collide.</summary>
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
    }
}
