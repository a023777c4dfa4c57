/*
 * Stand-in for the plugin loader: the plugin attributes and base class, its log and its settings
 * file BepInEx/config/<guid>.cfg ([Section], "Key = Value" and # lines; none gives the defaults).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        /// <summary>
        /// Only the GUID is kept here; BepInEx's attribute also exposes Name and Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) {
            GUID = guid;
        }

        public string GUID { get; }
    }

    // The game's process that the plugin is meant for; the stand-in loads it in any.
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInProcess : Attribute {
        public BepInProcess(string processName) {
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        protected BaseUnityPlugin() {
            var guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.Combine("BepInEx", "config", guid + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; } = new ManualLogSource();
    }

    public class ManualLogSource {
        public void LogError(object data) {
            // Writes straight to standard error; BepInEx passes the message to its log listeners
            // instead.
            Console.Error.WriteLine(data);
        }
    }
}

namespace BepInEx.Configuration {
    public class ConfigFile {
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigFile(string path) {
            if (!File.Exists(path)) {
                return;
            }
            var section = "";
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2).Trim();
                } else if (!line.StartsWith("#") && equals > 0) {
                    read[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // One entry for a section and key. An enum is read by name, an int by digits, else the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) {
            var id = section + "\n" + key;
            if (!entries.TryGetValue(id, out var entry)) {
                var value = defaultValue;
                if (read.TryGetValue(id, out var text)) {
                    // Only enum names and int digits are read from the file here; BepInEx also
                    // converts bool, float, string and other types, which keep their defaults in
                    // this stub.
                    if (typeof(T).IsEnum && Enum.IsDefined(typeof(T), text)) {
                        value = (T)Enum.Parse(typeof(T), text);
                    } else if (typeof(T) == typeof(int) && int.TryParse(text, out var number)) {
                        value = (T)(object)number;
                    }
                }
                entries[id] = entry = new ConfigEntry<T>(value, description.AcceptableValues);
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T> {
        private readonly object acceptable;
        private T value;

        internal ConfigEntry(T value, object acceptable) {
            this.acceptable = acceptable;
            Value = value;
        }

        public T Value {
            get { return value; }
            set { this.value = acceptable is AcceptableValueRange<T> range ? range.Clamp(value) : value; }
        }
    }

    public class ConfigDescription {
        public ConfigDescription(string description, object acceptableValues = null) {
            AcceptableValues = acceptableValues;
        }

        public object AcceptableValues { get; }
    }

    public class AcceptableValueRange<T> {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue) {
            min = minValue;
            max = maxValue;
        }

        public T Clamp(T value) {
            var order = Comparer<T>.Default;
            return order.Compare(value, min) < 0 ? min : order.Compare(value, max) > 0 ? max : value;
        }
    }
}
