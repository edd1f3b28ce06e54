// Stand-in for the BepInEx loader: the plug-in attribute, the plug-in base class with its config
// file, and the loader's manager object. It holds only what PriteTix, its example and its tests call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;
        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Config =
            new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads "[Section]" lines, then "Key = Value" lines; a line starting with '#' is a comment.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_fileValues = new();
        private readonly Dictionary<string, object> m_entries = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (equals > 0 && !line.StartsWith('#'))
                    m_fileValues[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        /// <summary>Binding a key again gives the entry it already has.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (m_entries.TryGetValue(id, out object bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new()
            {
                Value = m_fileValues.TryGetValue(id, out string text)
                    ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                    : defaultValue
            };
            m_entries[id] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; } = new("BepInEx_Manager");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
