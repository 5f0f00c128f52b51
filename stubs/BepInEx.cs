// BepInEx.cs — STAND-IN for BepInEx, not BepInEx itself: only the members that TextureToolbox and
// the example call, written from those calls. Logs go to the console in BepInEx's line format;
// settings live in BepInEx/config/<GUID>.cfg as "Key = value" lines under [Section] headers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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

        /// <summary>
        /// The Version argument is ignored in this stub; BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public static class Paths
    {
        // Set by the loader (here: the example or the tests) to the game's folder.
        public static string GameRootPath { get; set; }
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// In this stub, lines go straight to the console; BepInEx hands them to its log listeners
        /// instead.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_sourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither raises an event nor saves the file, unlike BepInEx, which
        /// saves on change by default.
        /// </summary>
        public T Value { get; set; }

        internal ConfigEntry(T value) => Value = value;
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }

        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public bool IsDown() => Input.GetKeyDown(MainKey);
        public string Serialize() => MainKey.ToString();
        public static KeyboardShortcut Deserialize(string str) => new KeyboardShortcut(Enum.Parse<KeyCode>(str, true));
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        // The section the file ends in, so entries appended to it need no new header.
        private string _section;

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) _section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _values[_section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        // The file's value when it holds the entry; otherwise the entry is written there with its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes a new entry, and a key missing from the file is appended again on
            // every call; BepInEx returns the entry already bound.
            if (_values.TryGetValue(section + "." + key, out string text))
                return new ConfigEntry<T>((T)Parse(text, typeof(T)));

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            string header = section == _section ? "" : $"[{section}]\n\n";
            File.AppendAllText(_path, $"{header}## {description}\n{key} = {Format(defaultValue)}\n\n");
            _section = section;
            return new ConfigEntry<T>(defaultValue);
        }

        private static object Parse(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
            : type.IsEnum ? Enum.Parse(type, text, true)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        private static string Format(object value) =>
            value is KeyboardShortcut k ? k.Serialize()
            : value is bool b ? (b ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
