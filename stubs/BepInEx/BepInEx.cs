// Stand-in for the BepInEx plugin loader (BaseUnityPlugin, the config file, logging, the chainloader)
// and HarmonyX's Harmony.UnpatchSelf(). Not the real BepInEx: written from the mod's own calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        private static string _root;
        /// <summary>The game folder (the working directory unless the host sets another).</summary>
        public static string GameRootPath { get { return _root ?? Directory.GetCurrentDirectory(); } set { _root = value; } }
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public BepInPlugin Info { get; }

        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads the plugins of an assembly as BepInEx does: each [BepInPlugin] class is added to the manager object.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly asm)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var res = new List<BaseUnityPlugin>();
            // Adds every [BepInPlugin] type of this one assembly in GetTypes order. It makes none
            // of the dependency, process or incompatibility checks that BepInEx's chainloader
            // makes while scanning the plugins folder.
            foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                res.Add((BaseUnityPlugin)manager.AddComponent(t));
            return res;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        /// <summary>Every line any log source writes, formatted as BepInEx's console shows it.</summary>
        public static event Action<string> Listeners;
        internal static void Write(LogLevel level, string source, object data)
        {
            // Hands listeners the finished text line, unlike BepInEx, whose Logger.Listeners is a
            // collection of ILogListener objects that receive log events carrying level, source
            // and data.
            Listeners?.Invoke("[" + level.ToString().PadRight(7) + ":" + source + "] " + data);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data) { Logging.Logger.Write(level, SourceName, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray(); }
        public KeyCode MainKey { get { return _keys == null || _keys.Length == 0 ? KeyCode.None : _keys[0]; } }
        public IEnumerable<KeyCode> Modifiers { get { return (_keys ?? new KeyCode[0]).Skip(1); } }
        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        }
        public override string ToString() { return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _keys); }
        public static KeyboardShortcut Deserialize(string s)
        {
            try
            {
                var keys = s.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch { return new KeyboardShortcut(KeyCode.None); }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
        internal ConfigFile File;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public T Value
        {
            get { return _value; }
            // Saves on every set, even when the value is unchanged, and raises no SettingChanged
            // event. In BepInEx an equal value is ignored, and a change raises SettingChanged and
            // saves only when SaveOnConfigSet is on.
            set { _value = value; File?.Save(); }
        }
        public override object BoxedValue { get { return _value; } set { Value = (T)value; } }
        public override Type SettingType { get { return typeof(T); } }
    }

    /// <summary>A settings file in BepInEx's layout: [Section], a "## description" line, then "Key = Value".</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Reload();
        }

        public IEnumerable<ConfigEntryBase> Entries { get { return _entries; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var old = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return old;
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            T v = defaultValue;
            if (_orphans.TryGetValue((section, key), out var text))
            {
                try { v = (T)Parse(text, typeof(T)); } catch { }
                _orphans.Remove((section, key));
            }
            e.BoxedValue = v;
            e.File = this;
            _entries.Add(e);
            Save();
            return e;
        }

        /// <summary>Reads the file again: bound entries take the values written there.</summary>
        public void Reload()
        {
            _orphans.Clear();
            if (!System.IO.File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var e in _entries)
                if (_orphans.TryGetValue((e.Section, e.Key), out var text))
                {
                    var file = e.File; e.File = null;
                    try { e.BoxedValue = Parse(text, e.SettingType); } catch { }
                    e.File = file;
                    _orphans.Remove((e.Section, e.Key));
                }
        }

        public void Save()
        {
            // Writes no header with the plugin's name, version and GUID, which BepInEx puts at the
            // top of a plugin's config file.
            var sb = new StringBuilder();
            foreach (var grp in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(grp.Key).Append("]\n\n");
                foreach (var e in grp)
                {
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                    if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }
            foreach (var o in _orphans) sb.Append('[').Append(o.Key.Item1).Append("]\n").Append(o.Key.Item2).Append(" = ").Append(o.Value).Append("\n\n");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Format(object v)
        {
            if (v is float f) return f.ToString(CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static object Parse(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's instance method, which BepInEx ships: removes only the patches made under this instance's id.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
