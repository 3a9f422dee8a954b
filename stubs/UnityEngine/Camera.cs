// Stand-in for the Unity engine: cameras (Camera). Nothing is rendered; a camera is a transform and a
// field of view, and Camera.main is the one the player looks through.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera on an active object (the stand-in has no tags), or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (camera.enabled) return camera;
                }
                return null;
            }
        }
    }
}
