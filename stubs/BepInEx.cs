// Stand-in for the BepInEx 5 mod loader: the plug-in attribute, its base class, the config file and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // Kept where the mod loader keeps it, below the game's folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}
namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public ConfigFile(string path)
        {
            // The stub only reads an existing file and never writes one, unlike BepInEx, whose
            // Bind saves missing entries with their defaults to the config file.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim(); int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0 && !line.StartsWith("#")) values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(section, key, defaultValue, new ConfigDescription(description)); }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            string text;
            T value = values.TryGetValue(section + "." + key, out text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            return new ConfigEntry<T>(value, description.AcceptableValues as AcceptableValueRange<T>);
        }
    }
    public sealed class ConfigEntry<T>
    {
        readonly AcceptableValueRange<T> range; T value;
        internal ConfigEntry(T value, AcceptableValueRange<T> range) { this.range = range; Value = value; }
        public T Value { get { return value; } set { this.value = range == null ? value : range.Clamp(value); } }
    }
    public sealed class ConfigDescription
    {
        internal readonly object AcceptableValues;
        public ConfigDescription(string description, object acceptableValues = null) { AcceptableValues = acceptableValues; }
    }
    public sealed class AcceptableValueRange<T>
    {
        readonly T min, max;
        public AcceptableValueRange(T min, T max) { this.min = min; this.max = max; }
        internal T Clamp(T value) { var order = Comparer<T>.Default; return order.Compare(value, min) < 0 ? min : order.Compare(value, max) > 0 ? max : value; }
    }
}
namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        /// <summary>
        /// Writes straight to the console, which the tests capture; BepInEx instead passes the
        /// message to its log listeners.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + name + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + name + "] " + data); }
    }
}
