// Stand-in for the game: material helpers (Helpers.MaterialInstancesExtensions).
using UnityEngine;

namespace Helpers
{
    public static class MaterialInstancesExtensions
    {
        /// <summary>Gives the renderer its own copy of its first material and returns that copy.</summary>
        public static Material CreateUniqueMaterial(Renderer renderer)
        {
            var instance = new Material(renderer.sharedMaterial) { name = renderer.sharedMaterial.name + " (Unique)" };
            renderer.sharedMaterial = instance;
            return instance;
        }
    }
}
