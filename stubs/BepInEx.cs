// Stand-in for BepInEx: the plugin attribute, the plugin base class with its log and its config
// file (BepInEx/config/<GUID>.cfg under the working folder), read as BepInEx writes it.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        /// <summary>
        /// Writes straight to the console, where BepInEx passes messages to its log listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level + ":" + source + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }
        /// <summary>
        /// Never writes the file and ignores the description, where BepInEx's Bind also saves the
        /// config file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key, raw;
            object e;
            if (entries.TryGetValue(id, out e)) return (ConfigEntry<T>)e;
            ConfigEntry<T> entry = new ConfigEntry<T>(saved.TryGetValue(id, out raw)
                ? (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
            entries[id] = entry;
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        T value;
        internal ConfigEntry(T value) { this.value = value; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get { return value; }
            // Raises SettingChanged even when the value is unchanged; BepInEx skips an equal value
            // and saves the file on a change.
            set { this.value = value; if (SettingChanged != null) SettingChanged(this, EventArgs.Empty); }
        }
    }
}

namespace HarmonyLib
{
    // The Harmony that BepInEx ships has UnpatchSelf; over Lib.Harmony it unpatches this instance's id.
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
