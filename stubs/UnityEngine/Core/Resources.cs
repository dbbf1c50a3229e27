// A stand-in for the Unity engine's API: Resources reads real files under Application.dataPath/Resources (a path
// names a file without its extension, as in the engine; null when absent), TextAsset, and PlayerPrefs kept in a file
// under persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class TextAsset : Object
    {
        readonly byte[] _bytes;

        public TextAsset(string text) { _bytes = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { _bytes = bytes; }

        public string text
        {
            get
            {
                using (var reader = new StreamReader(new MemoryStream(_bytes), System.Text.Encoding.UTF8, true)) return reader.ReadToEnd();
            }
        }

        public byte[] bytes { get { return _bytes; } }
    }

    public static partial class Resources
    {
        static readonly string[] TextExtensions = { ".txt", ".html", ".htm", ".xml", ".bytes", ".json", ".csv", ".yaml", ".fnt" };

        /// <summary>How a file becomes an asset of a type other than TextAsset: (resource path, file) to the object, or null.
        /// The graphics part of the stand-in adds its art types (textures, materials, shaders, ...) in RegisterLoaders.</summary>
        internal static readonly Dictionary<Type, Func<string, string, Object>> Loaders = new Dictionary<Type, Func<string, string, Object>>
        {
            { typeof(TextAsset), (path, file) => new TextAsset(File.ReadAllBytes(file)) },
            { typeof(Font), (path, file) => new Font() }
        };

        static readonly Dictionary<string, Object> _cache = new Dictionary<string, Object>();

        static partial void RegisterLoaders(Dictionary<Type, Func<string, string, Object>> loaders);

        static Resources() { RegisterLoaders(Loaders); }

        internal static void Reset() { _cache.Clear(); }

        static string Root { get { return Path.Combine(Application.dataPath, "Resources"); } }

        static bool IsText(string file) { return TextExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()); }

        /// <summary>The file a path names: the file whose name less its extension is the path's last part
        /// (text files for TextAsset; for other types a non-text file first).</summary>
        static string Find(string path, bool text)
        {
            string full = Path.Combine(Root, path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(full), stem = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            var matches = Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta"))
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
            return text ? matches.FirstOrDefault(IsText) : matches.FirstOrDefault(f => !IsText(f)) ?? matches.FirstOrDefault();
        }

        static Object LoadFile(Type type, string path, string file)
        {
            string key = type.FullName + "|" + file;
            if (_cache.TryGetValue(key, out var hit) && hit != null) return hit;
            Func<string, string, Object> loader = null;
            for (var t = type; t != null && loader == null; t = t.BaseType) Loaders.TryGetValue(t, out loader);
            var asset = loader?.Invoke(path, file);
            if (asset == null) return null;
            if (string.IsNullOrEmpty(asset.name)) asset.name = Path.GetFileNameWithoutExtension(file);
            _cache[key] = asset;
            return asset;
        }

        public static T Load<T>(string path) where T : Object
        {
            string file = Find(path, typeof(T) == typeof(TextAsset));
            return file == null ? null : LoadFile(typeof(T), path, file) as T;
        }

        /// <summary>Every asset of type T in the folder and its subfolders, in file-name order.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            bool text = typeof(T) == typeof(TextAsset);
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(".meta") && (!text || IsText(f)))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => LoadFile(typeof(T), Path.Combine(path, Path.GetRelativePath(dir, f)), f) as T)
                .Where(a => a != null).ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.FindAll<T>(true).ToArray(); }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var key in _cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList()) _cache.Remove(key);
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, int> _values;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Dictionary<string, int> Values
        {
            get
            {
                if (_values == null)
                    _values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, int>();
                return _values;
            }
        }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { return Values.TryGetValue(key, out int v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { Values[key] = value; }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void Save() { File.WriteAllText(FilePath, JsonSerializer.Serialize(Values)); }

        internal static void SaveIfLoaded() { if (_values != null) Save(); }
        internal static void Reset() { _values = null; }
    }
}
