// Stand-in for BepInEx 5, the plug-in host: plug-in base class, config file, logging, and the
// loader that puts a built plug-in DLL on a GameObject as the host's chain loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Loads the DLL and adds its first BepInPlugin-marked BaseUnityPlugin type to a new
    /// GameObject. The DLL path and config folder reach the constructor through a thread-static
    /// value that is set only around AddComponent. The constructor then builds Info, a GUID-named
    /// config file and a logger.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        [ThreadStatic] internal static (string location, string configFolder) pending;
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = pending.location ?? GetType().Assembly.Location };
            string folder = pending.configFolder ?? Path.GetDirectoryName(Info.Location);
            Config = new ConfigFile(Path.Combine(folder, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
    }

    public static class Chainloader
    {
        /// <summary>Loads the DLL and adds its BepInPlugin class to a new GameObject; the config
        /// file lives in configFolder, or beside the DLL.</summary>
        public static BaseUnityPlugin LoadPlugin(string dllPath, string configFolder = null)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(dllPath));
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var host = new GameObject("BepInEx_Manager");
            BaseUnityPlugin.pending = (Path.GetFullPath(dllPath), configFolder);
            try { return (BaseUnityPlugin)host.AddComponent(type); }
            finally { BaseUnityPlugin.pending = default; }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>An ini-style file: [Section] headers, "Key = Value" lines, "#" comments.</summary>
    public sealed class ConfigFile
    {
        readonly string path;
        public ConfigFile(string path) { this.path = path; }
        /// <summary>
        /// Each call rereads the file and returns a fresh entry whose Value setter saves nothing,
        /// unlike BepInEx, which reuses an entry already bound and saves the file when a value is
        /// set.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            string current = null;
            foreach (string line in lines)
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]")) current = text.Substring(1, text.Length - 2);
                else if (current == section && text.Contains("=") && text.Substring(0, text.IndexOf('=')).Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text.Substring(text.IndexOf('=') + 1).Trim(), typeof(T)) };
            }
            if (!lines.Contains("[" + section + "]")) lines.AddRange(new[] { "", "[" + section + "]" });
            lines.InsertRange(lines.IndexOf("[" + section + "]") + 1, new[] { "", "## " + description, "# Setting type: " + typeof(T).Name, "# Default value: " + defaultValue, key + " = " + defaultValue.ToString().ToLowerInvariant() });
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source,10}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>The host's Harmony build has UnpatchSelf; Lib.Harmony's equivalent is UnpatchAll(Id).</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
