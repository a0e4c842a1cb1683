// Stand-in for Unity's PlayerPrefs: int, float and string values by key, kept in
// PlayerPrefs.json in Application.persistentDataPath, read on first use and written by Save.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new();
            public Dictionary<string, float> floats { get; set; } = new();
            public Dictionary<string, string> strings { get; set; } = new();
        }

        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        private static Store _store;
        private static string _file;

        // The store follows the current persistent-data folder, so a new folder is read afresh.
        private static Store Current
        {
            get
            {
                // Values live in a JSON file under persistentDataPath in this stub, while Unity
                // keeps PlayerPrefs in platform storage such as the registry on Windows.
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (_store == null || file != _file)
                {
                    _file = file;
                    _store = File.Exists(file) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(file), Options) ?? new Store() : new Store();
                }
                return _store;
            }
        }

        public static bool HasKey(string key) =>
            Current.ints.ContainsKey(key) || Current.floats.ContainsKey(key) || Current.strings.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            Current.ints.Remove(key);
            Current.floats.Remove(key);
            Current.strings.Remove(key);
        }

        public static int GetInt(string key, int defaultValue = 0) => Current.ints.TryGetValue(key, out int v) ? v : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) => Current.floats.TryGetValue(key, out float v) ? v : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Current.strings.TryGetValue(key, out string v) ? v : defaultValue;

        public static void SetInt(string key, int value)
        {
            DeleteKey(key);
            Current.ints[key] = value;
        }

        public static void SetFloat(string key, float value)
        {
            DeleteKey(key);
            Current.floats[key] = value;
        }

        public static void SetString(string key, string value)
        {
            DeleteKey(key);
            Current.strings[key] = value ?? "";
        }

        /// <summary>
        /// Only this call writes the file here; Unity also writes preferences to disk by itself
        /// when the application quits.
        /// </summary>
        public static void Save()
        {
            Store store = Current;
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonSerializer.Serialize(store, Options));
        }
    }
}
