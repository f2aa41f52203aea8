// Stand-in for UnityEngine.PlayerPrefs: a JSON file (playerprefs.json) in Application.persistentDataPath, written on every change.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        class Store { public Dictionary<string, int> Ints { get; set; } = new(); public Dictionary<string, float> Floats { get; set; } = new(); public Dictionary<string, string> Strings { get; set; } = new(); }
        static Store _store;
        static string _path;
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

        static Store Data()
        {
            string path = Path.Combine(Application.persistentDataPath, "playerprefs.json");
            if (_store == null || path != _path)
            {
                _path = path;
                _store = File.Exists(path) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(path), Options) ?? new Store() : new Store();
            }
            return _store;
        }

        static void Set<T>(Dictionary<string, T> into, string key, T value)
        {
            Store s = Data();
            s.Ints.Remove(key); s.Floats.Remove(key); s.Strings.Remove(key);
            into[key] = value;
            // Every Set writes the whole file straight away. Unity instead keeps changes in memory
            // until Save is called or the application quits normally.
            Save();
        }

        public static void SetInt(string key, int value) => Set(Data().Ints, key, value);
        public static void SetFloat(string key, float value) => Set(Data().Floats, key, value);
        public static void SetString(string key, string value) => Set(Data().Strings, key, value);
        public static int GetInt(string key, int defaultValue = 0) => Data().Ints.TryGetValue(key, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data().Floats.TryGetValue(key, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Data().Strings.TryGetValue(key, out string v) ? v : defaultValue;

        public static void Save()
        {
            Store s = Data();
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Options));
            File.Move(tmp, _path, true);
        }
    }
}
