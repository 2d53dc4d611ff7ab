// Stand-in of the Unity engine: PlayerPrefs (kept in prefs.json in Application.persistentDataPath).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object sync = new object();
        // One value per key, an int, float or string: a Get of another type gives the default, as in Unity.
        static Dictionary<string, object> values;

        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        /// <summary>
        /// Unity keeps preferences in a platform store (the registry on Windows, a plist on macOS).
        /// Here Save writes the whole table to a temporary file that then replaces prefs.json, and
        /// a write failure only logs a warning.
        /// </summary>
        public static void Save()
        {
            lock (sync)
            {
                string folder = Application.persistentDataPath, path = Path.Combine(folder, "prefs.json");
                try
                {
                    Directory.CreateDirectory(folder);
                    using (var stream = new MemoryStream())
                    {
                        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                        {
                            writer.WriteStartObject();
                            WriteSection<int>(writer, "int", (w, v) => w.WriteNumberValue(v));
                            WriteSection<float>(writer, "float", (w, v) =>
                            {
                                if (float.IsFinite(v)) w.WriteNumberValue(v);
                                else w.WriteStringValue(v.ToString(CultureInfo.InvariantCulture));
                            });
                            WriteSection<string>(writer, "string", (w, v) => w.WriteStringValue(v));
                            writer.WriteEndObject();
                        }
                        File.WriteAllBytes(path + ".tmp", stream.ToArray());
                    }
                    File.Move(path + ".tmp", path, true);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Debug.LogWarning("PlayerPrefs could not be saved to " + path + ": " + e.Message);
                }
            }
        }

        internal static void Reload()
        {
            lock (sync) values = null;
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (sync) return Values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;
        }

        static void Set(string key, object value)
        {
            lock (sync) Values[key] = value;
        }

        static void WriteSection<T>(Utf8JsonWriter writer, string name, Action<Utf8JsonWriter, T> write)
        {
            writer.WriteStartObject(name);
            foreach (KeyValuePair<string, object> pair in values.Where(p => p.Value is T).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(pair.Key);
                write(writer, (T)pair.Value);
            }
            writer.WriteEndObject();
        }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>(StringComparer.Ordinal);
                string path = Path.Combine(Application.persistentDataPath, "prefs.json");
                if (!File.Exists(path)) return values;
                try
                {
                    using (JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path)))
                        foreach (JsonProperty section in document.RootElement.EnumerateObject())
                            foreach (JsonProperty entry in section.Value.EnumerateObject())
                            {
                                JsonElement v = entry.Value;
                                if (section.Name == "int" && v.TryGetInt32(out int i)) values[entry.Name] = i;
                                else if (section.Name == "string" && v.ValueKind == JsonValueKind.String) values[entry.Name] = v.GetString();
                                else if (section.Name == "float" && (v.ValueKind == JsonValueKind.Number ? v.TryGetSingle(out float f)
                                    : v.ValueKind == JsonValueKind.String && float.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out f)))
                                    values[entry.Name] = f;
                            }
                }
                catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is IOException || e is UnauthorizedAccessException)
                {
                    values.Clear();
                    Debug.LogWarning("PlayerPrefs could not read " + path + ": " + e.Message);
                }
                return values;
            }
        }
    }
}
