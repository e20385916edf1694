// Stand-in of Unity's engine (UnityEngine): time, the application, logging, the screen, the
// Resources folder, PlayerPrefs and JsonUtility.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// Unlike Unity, which scales deltaTime and time by Time.timeScale, this stub has no time
        /// scale: the scaled and unscaled values always move by the same step.
        /// </summary>
        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            deltaTime = step;
            unscaledTime += step;
            time += step;
        }
    }

    public static class Application
    {
        public static string productName => "The Last Reliquary";

        /// <summary>A folder named after productName under the user's local application data.</summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                    Environment.SpecialFolderOption.Create), productName);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => AppContext.BaseDirectory;

        public static event Func<bool> wantsToQuit;

        /// <summary>
        /// This stub only prints the address; Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) { Console.Out.WriteLine("open URL: " + url); Console.Out.Flush(); }

        public static void Quit()
        {
            if (wantsToQuit != null)
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                    if (!ask()) return;
            Engine.Broadcast("OnApplicationQuit");
            Engine.QuitRequested = true;
        }
    }

    public static class SystemInfo
    {
        public static string deviceName => Environment.MachineName;
    }

    public static class Debug
    {
        /// <summary>
        /// Always true in this stub; in Unity it is true only in the Editor and in development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("error: " + message);
        internal static void LogException(Exception e) => Console.Error.WriteLine("exception: " + e);
    }

    public static class Screen
    {
        /// <summary>
        /// Settable in this stub, unlike Unity, where Screen.width and Screen.height are read-only.
        /// </summary>
        public static int width { get; set; } = 960;
        public static int height { get; set; } = 540;
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        /// <summary>The Resources folder beside the game's assembly.</summary>
        private static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            var key = typeof(T).Name + ":" + path;
            if (loaded.TryGetValue(key, out var hit) && hit != null) return hit as T;
            var obj = Read(typeof(T), Path.Combine(Root, path));
            if (obj == null) return null;
            obj.name = Path.GetFileName(path);
            loaded[key] = obj;
            return obj as T;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            var found = new List<T>();
            if (!Directory.Exists(dir)) return found.ToArray();
            var files = Directory.GetFiles(dir);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
            {
                var rel = Path.GetRelativePath(Root, file);
                var asset = Load<T>(Path.Combine(Path.GetDirectoryName(rel), Path.GetFileNameWithoutExtension(rel)));
                if (asset != null && !found.Contains(asset)) found.Add(asset);
            }
            return found.ToArray();
        }

        private static Object Read(Type type, string pathWithoutExtension)
        {
            if ((type == typeof(Texture2D) || type == typeof(Texture)) && File.Exists(pathWithoutExtension + ".png"))
                return Texture2D.FromPng(File.ReadAllBytes(pathWithoutExtension + ".png"));
            if (type == typeof(TextAsset))
                foreach (var ext in new[] { ".txt", ".json", ".csv", ".bytes" })
                    if (File.Exists(pathWithoutExtension + ext)) return new TextAsset(File.ReadAllText(pathWithoutExtension + ext));
            return null;
        }
    }

    /// <summary>Kept in a file in persistentDataPath, so settings outlive a restart.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                    : new Dictionary<string, string>();
                return values;
            }
        }

        public static float GetFloat(string key, float fallback = 0f) =>
            Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : fallback;
        public static int GetInt(string key, int fallback = 0) =>
            Values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : fallback;
        /// <summary>
        /// This stub writes the file on every set; Unity keeps changes in memory until
        /// PlayerPrefs.Save or quit.
        /// </summary>
        public static void SetFloat(string key, float value)
        {
            Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
    }

    /// <summary>
    /// Unity's rules: public fields of [Serializable] types; no properties, no [NonSerialized]. The text itself is handed on to System.Text.Json.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return ToNode(obj, obj.GetType()).ToJsonString(new JsonSerializerOptions { WriteIndented = prettyPrint });
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            var node = JsonNode.Parse(json);
            if (!(node is JsonObject)) throw new ArgumentException("JSON parse error: not an object.");
            return (T)FromNode(node, typeof(T));
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute))) yield return f;
        }

        private static bool IsList(Type t) => t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        private static Type ElementOf(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        private static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || IsList(t)
            || t.IsValueType || t.GetCustomAttribute<SerializableAttribute>() != null;

        private static JsonNode ToNode(object value, Type type)
        {
            if (value == null)
                return type == typeof(string) ? JsonValue.Create("") : IsList(type) ? new JsonArray() : ToNode(Activator.CreateInstance(type), type);
            if (type.IsEnum) return JsonValue.Create(Convert.ToInt32(value));
            if (type == typeof(string)) return JsonValue.Create((string)value);
            if (type == typeof(bool)) return JsonValue.Create((bool)value);
            if (type == typeof(float)) return JsonValue.Create((float)value);
            if (type == typeof(double)) return JsonValue.Create((double)value);
            if (type.IsPrimitive) return JsonValue.Create(Convert.ToInt64(value));
            if (IsList(type))
            {
                var arr = new JsonArray();
                foreach (var item in (System.Collections.IEnumerable)value) arr.Add(ToNode(item, ElementOf(type)));
                return arr;
            }
            var obj = new JsonObject();
            foreach (var f in Fields(type))
                if (Serializable(f.FieldType)) obj[f.Name] = ToNode(f.GetValue(value), f.FieldType);
            return obj;
        }

        private static object FromNode(JsonNode node, Type type)
        {
            if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return node is JsonValue ? node.ToString() : null;
            if (type.IsEnum) return Enum.ToObject(type, node.GetValue<long>());
            if (type == typeof(bool)) return node.GetValue<bool>();
            if (type.IsPrimitive) return Convert.ChangeType(node.GetValue<double>(), type, CultureInfo.InvariantCulture);
            if (IsList(type))
            {
                var element = ElementOf(type);
                var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                if (node is JsonArray arr) foreach (var item in arr) list.Add(FromNode(item, element));
                if (!type.IsArray) return list;
                var array = Array.CreateInstance(element, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            var target = Activator.CreateInstance(type, true);
            if (node is JsonObject obj) Fill(obj, target);
            return target;
        }

        private static void Fill(JsonObject obj, object target)
        {
            foreach (var f in Fields(target.GetType()))
                if (obj.TryGetPropertyValue(f.Name, out var v) && Serializable(f.FieldType)) f.SetValue(target, FromNode(v, f.FieldType));
        }
    }
}
