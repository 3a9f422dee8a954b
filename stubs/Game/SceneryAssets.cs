// Stand-in for the game: the scenery asset manager (AssetPack.Runtime.SceneryAssetManager), which
// hands out the scenery prefabs of the loaded asset packs by identifier, and the reference that
// holds a loaded asset until it is disposed.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace AssetPack.Runtime
{
    public class SceneryAssetManager : MonoBehaviour
    {
        private static SceneryAssetManager _shared;

        public static SceneryAssetManager Shared => _shared;

        /// <summary>The scenery prefabs of the loaded asset packs, by identifier.</summary>
        public Dictionary<string, GameObject> scenery = new Dictionary<string, GameObject>();

        private void Awake()
        {
            _shared = this;
        }

        /// <summary>The prefab with that identifier; the load fails when no pack holds it.</summary>
        public Task<LoadedAssetReference<GameObject>> LoadScenery(string identifier)
        {
            return scenery.TryGetValue(identifier, out var prefab) && prefab != null
                ? Task.FromResult(new LoadedAssetReference<GameObject>(prefab))
                : Task.FromException<LoadedAssetReference<GameObject>>(new KeyNotFoundException($"No scenery asset {identifier}"));
        }
    }

    public sealed class LoadedAssetReference<T> : IDisposable where T : UnityEngine.Object
    {
        public T Asset { get; private set; }

        public LoadedAssetReference(T asset)
        {
            Asset = asset;
        }

        /// <summary>Releases the asset; the reference holds nothing after.</summary>
        public void Dispose()
        {
            Asset = null;
        }
    }
}
