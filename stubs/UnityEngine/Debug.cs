// Stand-in for the Unity engine (UnityEngine.Debug and UnityEngine.PlayerPrefs): the log goes to the
// console; the preferences are kept in a file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Debug
    {
        static void Write(string prefix, object message)
        {
            Console.Out.WriteLine(prefix + (message == null ? "Null" : message.ToString()));
            Console.Out.Flush();
        }
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static bool dirty;
        /// <summary>
        /// Preferences go to one JSON file on every platform here, while Unity keeps them in the
        /// registry on Windows and in its own preference files elsewhere.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                try { values = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : null; }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs could not be read: " + e.Message); }
                return values ??= new Dictionary<string, string>();
            }
        }

        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v.StartsWith("i:") && int.TryParse(v.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v.StartsWith("f:") && float.TryParse(v.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public static void SetInt(string key, int value) { Values[key] = "i:" + value.ToString(CultureInfo.InvariantCulture); dirty = true; }
        public static void SetFloat(string key, float value) { Values[key] = "f:" + value.ToString("R", CultureInfo.InvariantCulture); dirty = true; }

        /// <summary>Writes changed preferences to disk (the loop also does so on quit).</summary>
        public static void Save()
        {
            if (!dirty) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                dirty = false;
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs could not be saved: " + e.Message); }
        }
    }
}
