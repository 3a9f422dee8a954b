// Stand-in for the game: asset-pack stores (AssetPack.Runtime, AssetPack.Common). A store is a
// folder under the persistent data path; its catalog lists the files in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace AssetPack.Common
{
    public class AssetInfo
    {
        public string name;
    }

    public class Catalog
    {
        public Dictionary<string, AssetInfo> assets = new Dictionary<string, AssetInfo>();
    }

    public class ContainerItem
    {
        public string Identifier;
    }

    public class Container
    {
        public List<ContainerItem> Objects = new List<ContainerItem>();
    }
}

namespace AssetPack.Runtime
{
    using AssetPack.Common;

    public class AssetPackRuntimeStore : IDisposable
    {
        public enum StoreLocation
        {
            Internal,
            External
        }

        private readonly string _path;

        public static string BasePathForLocation(StoreLocation location)
        {
            return Path.Combine(Application.persistentDataPath, "AssetPacks", location.ToString());
        }

        /// <summary>Opens the store folder; throws when it does not exist.</summary>
        public AssetPackRuntimeStore(string identifier, StoreLocation location)
        {
            _path = Path.Combine(BasePathForLocation(location), identifier);
            if (!Directory.Exists(_path)) throw new DirectoryNotFoundException($"No asset pack store at {_path}");
        }

        public Catalog Catalog()
        {
            var catalog = new Catalog();
            foreach (var file in Directory.GetFiles(_path))
            {
                catalog.assets[Path.GetFileNameWithoutExtension(file)] = new AssetInfo { name = Path.GetFileName(file) };
            }
            return catalog;
        }

        public Container Container()
        {
            return new Container
            {
                Objects = Directory.GetDirectories(_path).Select(d => new ContainerItem { Identifier = Path.GetFileName(d) }).ToList()
            };
        }

        public void Dispose()
        {
        }
    }
}
