// Stand-in for BepInEx, the plug-in loader: the plug-in attribute, the plug-in base class and its
// config file under BepInEx/config, read and written as plain `[section]` / `key = value` text.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it: no SettingChanged event and no save, unlike BepInEx,
        /// which saves the file when a value is set.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, Func<string> value)> bound =
            new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (text.StartsWith("[") && text.EndsWith("]"))
                    section = text.Substring(1, text.Length - 2).Trim();
                else if (equals > 0 && !text.StartsWith("#"))
                    stored[(section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
            }
        }

        /// <summary>The entry holds the file's value under [section] key, else the default; the file is then written back.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            if (stored.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            bound.Add((section, key, description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture).ToLowerInvariant()));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, bound.GroupBy(b => b.section).SelectMany(g =>
                g.SelectMany(b => new[] { "", "## " + b.description, b.key + " = " + b.value() }).Prepend("[" + g.Key + "]").Append("")));
        }
    }
}
