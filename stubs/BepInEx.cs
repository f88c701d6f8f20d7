// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class, its
// console log and its config file, with only the members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            // The loader keeps each plug-in's config in BepInEx/config under its working folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    /// <summary>
    /// A config file of "[Section]" lines, each followed by its "Key = value" lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly string configPath;

        public ConfigFile(string configPath)
        {
            this.configPath = configPath;
        }

        /// <summary>
        /// Gives the value saved in the file, or, when the file lacks the key, the default, which
        /// is then written under its section, keeping what the file already holds.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            var lines = File.Exists(configPath) ? new List<string>(File.ReadAllLines(configPath)) : new List<string>();
            var headerLine = -1;
            var inSection = false;
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = line == $"[{section}]";
                    if (inSection)
                        headerLine = i;
                }
                else if (inSection && line.Split('=', 2) is [var lineKey, var value] && lineKey.Trim() == key)
                    return new ConfigEntry<T>((T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture));
            }

            var entryLine = $"{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}";
            if (headerLine >= 0)
                lines.Insert(headerLine + 1, entryLine);
            else
                lines.AddRange(new[] { $"[{section}]", entryLine, "" });
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            File.WriteAllLines(configPath, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
