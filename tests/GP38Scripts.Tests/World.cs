using System;
using System.Collections.Generic;
using System.IO;
using GP38Scripts;
using HarmonyLib;
using UnityEngine;
using UnityModManagerNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GP38Scripts.Tests
{
    /// <summary>
    /// Base of every test: starts from an empty engine world, and loads the mod from a fresh mod
    /// folder (Info.json and the built assembly) through the mod-manager stand-in when asked.
    /// </summary>
    public abstract class World : IDisposable
    {
        protected UnityModManager.ModEntry Mod;

        /// <summary>The exceptions the engine logged during this test.</summary>
        protected readonly List<string> Exceptions = new List<string>();

        static World()
        {
            // Runs and tests write their game data to a folder of their own.
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH",
                Path.Combine(Path.GetTempPath(), "GP38Scripts.Tests", Guid.NewGuid().ToString("N"), "PersistentData"));
        }

        protected World()
        {
            Engine.Reset();
            Application.logMessageReceived += RecordException;
        }

        private void RecordException(string text, string trace, LogType type)
        {
            if (type == LogType.Exception) Exceptions.Add(text);
        }

        protected static string NewModFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "GP38Scripts.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in new[] { "Info.json", "GP38Scripts.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            }
            return folder;
        }

        protected UnityModManager.ModEntry LoadMod(string folder = null)
        {
            Mod = UnityModManager.LoadMod(folder ?? NewModFolder());
            return Mod;
        }

        protected UnityModManager.ModEntry EnableMod(string folder = null)
        {
            LoadMod(folder);
            Assert.True(UnityModManager.SetEnabled(Mod, true));
            return Mod;
        }

        /// <summary>A new empty object under parent, as a prefab's child.</summary>
        protected internal static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        /// <summary>A T on a new child of parent.</summary>
        protected static T Part<T>(GameObject parent, string name) where T : Component => Child(parent, name).AddComponent<T>();

        /// <summary>Sets a serialized field, public or private, as the prefab would.</summary>
        protected static void Serialized(object target, string field, object value) =>
            AccessTools.Field(target.GetType(), field).SetValue(target, value);

        public virtual void Dispose()
        {
            if (Mod != null && Mod.Enabled) UnityModManager.SetEnabled(Mod, false);
            Application.logMessageReceived -= RecordException;
            Engine.Reset();
        }
    }
}
