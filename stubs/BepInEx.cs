/*
 * Stand-in for BepInEx, the loader that hosts this plug-in: the plug-in base class with its
 * config file and log source, the plug-in attribute, the config folder and the loaded plug-in
 * table. ConfigFile saves every setting to its .cfg file and reads it back on the next start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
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

    /// <summary>
    /// Settable here, so the host can point it at any folder. In BepInEx, ConfigPath has no public
    /// setter and BepInEx sets it to its own config folder.
    /// </summary>
    public static class Paths
    {
        // Set by the host to a folder on this machine.
        public static string ConfigPath { get; set; }
    }

    /// <summary>
    /// Empty here; BepInEx's PluginInfo carries the plug-in's metadata, location and instance.
    /// </summary>
    public class PluginInfo { }

    // The plug-in's config is <config folder>/<GUID>.cfg and its log source carries its name.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = new PluginInfo();
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Here every line goes to Debug.Lines. BepInEx instead hands each log event to its
        /// registered listeners, such as the console and the log file.
        /// </summary>
        private void Log(string level, object data) { UnityEngine.Debug.Lines.Add("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        public T Value
        {
            get { return value; }
            set { this.value = value; file.Save(); }
        }

        public override string Serialized { get { return Convert.ToString(value, CultureInfo.InvariantCulture); } }
    }

    // Lines of "Key = value" under "[Section]" headers, each preceded by its description.
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (stored.TryGetValue(section + "\n" + key, out var text))
            {
                try { value = Parse<T>(text); } catch (FormatException) { } catch (ArgumentException) { }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            entries.Add(entry);
            Save();
            return entry;
        }

        private static T Parse<T>(string text)
        {
            if (typeof(T) == typeof(string)) return (T)(object)text;
            if (typeof(T) == typeof(bool)) return (T)(object)bool.Parse(text);
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text);
            if (typeof(T) == typeof(KeyboardShortcut)) return (T)(object)KeyboardShortcut.Deserialize(text);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        // Settings read from the file but not bound (yet) are written back as they were.
        public void Save()
        {
            foreach (var e in entries) stored[e.Section + "\n" + e.Key] = e.Serialized;
            var lines = new List<string>();
            foreach (var group in stored.GroupBy(kv => kv.Key.Split('\n')[0]).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var kv in group)
                {
                    var key = kv.Key.Split('\n')[1];
                    var entry = entries.FirstOrDefault(e => e.Section == group.Key && e.Key == key);
                    lines.Add("");
                    // Only the "##" description line is written here; BepInEx also writes each
                    // setting's type and default value as comment lines.
                    if (entry?.Description != null) lines.Add("## " + entry.Description.Replace("\n", " "));
                    lines.Add(key + " = " + kv.Value);
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    // A main key and modifier keys; down in the frame its main key goes down with every modifier held.
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }

        public bool IsDown() { return Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey); }

        public override string ToString() { return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0])); }

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
