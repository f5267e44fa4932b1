// Stand-in for the BepInEx mod loader: plug-in metadata, the plug-in base class with its log and
// its config file at BepInEx/config/<GUID>.cfg under the working directory (the game's folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub; BepInEx keeps it, parsed, as the plug-in's
        /// version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The loader would load that plug-in first; the example host has it in place already.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public sealed class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads "[Section]" and "Key = Value" lines, with "## description" lines above a key. A key
    /// that is bound and missing is written to the file with its default and description, so the
    /// user changes a setting by editing the file.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<Setting> settings = new List<Setting>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "", description = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("## ")) description = line.Substring(3);
                else if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                {
                    settings.Add(new Setting { Section = section, Key = line.Substring(0, equals).Trim(), Value = line.Substring(equals + 1).Trim(), Description = description });
                    description = null;
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var setting = settings.Find(s => s.Section == section && s.Key == key);
            if (setting == null)
            {
                settings.Add(setting = new Setting { Section = section, Key = key, Value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture), Description = description });
                Save();
            }
            // A stored value that does not convert throws here, where BepInEx logs a warning and
            // keeps the default; binding the same key twice also gives a new entry here, where
            // BepInEx returns the entry it already holds.
            return new ConfigEntry<T> { Value = (T)Convert.ChangeType(setting.Value, typeof(T), CultureInfo.InvariantCulture) };
        }

        void Save()
        {
            var text = new StringBuilder();
            foreach (string section in settings.Select(s => s.Section).Distinct())
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (var setting in settings.Where(s => s.Section == section))
                {
                    if (setting.Description != null) text.AppendLine("## " + setting.Description);
                    text.AppendLine(setting.Key + " = " + setting.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        sealed class Setting
        {
            public string Section, Key, Value, Description;
        }
    }

    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Plain data in this stub: setting Value neither writes the file nor raises
        /// SettingChanged, as it does in BepInEx.
        /// </summary>
        public T Value { get; set; }
    }
}
