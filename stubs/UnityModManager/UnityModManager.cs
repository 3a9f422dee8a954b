// Stand-in for the mod manager (UnityModManager): reads a mod's Info.json, loads its assembly,
// calls its entry method, toggles it, draws its settings page, calls its update, and keeps its
// settings as XML in the mod's folder.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using System.Xml.Serialization;

namespace UnityModManagerNet
{
    public class UnityModManager
    {
        /// <summary>The manifest fields of Info.json.</summary>
        public class ModInfo
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public string Version { get; set; }
            public string AssemblyName { get; set; }
            public string EntryMethod { get; set; }
        }

        public class ModEntry
        {
            public readonly ModInfo Info;
            /// <summary>The mod's folder, ending with a directory separator.</summary>
            public readonly string Path;
            public Assembly Assembly { get; internal set; }
            public bool Enabled { get; internal set; }

            public Func<ModEntry, bool, bool> OnToggle;
            public Action<ModEntry> OnGUI;
            public Action<ModEntry, float> OnUpdate;

            public ModEntry(ModInfo info, string path)
            {
                Info = info;
                Path = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path)) + System.IO.Path.DirectorySeparatorChar;
            }
        }

        /// <summary>Base of a mod's settings, saved as Settings.xml in the mod's folder.</summary>
        public class ModSettings
        {
            public virtual void Save(ModEntry modEntry)
            {
                Save(this, modEntry);
            }

            public virtual string GetPath(ModEntry modEntry)
            {
                return System.IO.Path.Combine(modEntry.Path, "Settings.xml");
            }

            public static void Save<T>(T data, ModEntry modEntry) where T : ModSettings, new()
            {
                using var writer = new StreamWriter(data.GetPath(modEntry));
                new XmlSerializer(typeof(T)).Serialize(writer, data);
            }

            /// <summary>The saved settings, or a new T with its defaults when none are saved.</summary>
            public static T Load<T>(ModEntry modEntry) where T : ModSettings, new()
            {
                var t = new T();
                var path = t.GetPath(modEntry);
                if (!File.Exists(path)) return t;
                using var reader = new StreamReader(path);
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static readonly System.Collections.Generic.List<ModEntry> modEntries = new System.Collections.Generic.List<ModEntry>();

        /// <summary>
        /// Reads folder/Info.json, loads the assembly it names from the folder (or the one of that
        /// name already loaded) and calls its entry method with the new entry.
        /// </summary>
        public static ModEntry LoadMod(string folder)
        {
            var info = JsonSerializer.Deserialize<ModInfo>(File.ReadAllText(System.IO.Path.Combine(folder, "Info.json")));
            var entry = new ModEntry(info, folder);
            entry.Assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == info.AssemblyName)
                ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(System.IO.Path.Combine(entry.Path, info.AssemblyName + ".dll"));
            int dot = info.EntryMethod.LastIndexOf('.');
            var type = entry.Assembly.GetType(info.EntryMethod.Substring(0, dot), true);
            var method = type.GetMethod(info.EntryMethod.Substring(dot + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            method.Invoke(null, new object[] { entry });
            modEntries.Add(entry);
            return entry;
        }

        /// <summary>Enables or disables a mod through its OnToggle; false when the mod refuses.</summary>
        public static bool SetEnabled(ModEntry modEntry, bool value)
        {
            if (modEntry.OnToggle != null && !modEntry.OnToggle(modEntry, value)) return false;
            modEntry.Enabled = value;
            return true;
        }

        /// <summary>Draws the mod's settings page once; what it draws is in UnityEngine.GUIRecorder.</summary>
        public static void DrawGUI(ModEntry modEntry)
        {
            UnityEngine.GUIRecorder.BeginPass();
            modEntry.OnGUI?.Invoke(modEntry);
        }

        /// <summary>Calls OnUpdate of every enabled mod; the host calls this once a frame.</summary>
        public static void Update(float deltaTime)
        {
            foreach (var entry in modEntries.Where(e => e.Enabled))
            {
                entry.OnUpdate?.Invoke(entry, deltaTime);
            }
        }
    }
}
