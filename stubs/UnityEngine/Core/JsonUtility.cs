// A stand-in for the Unity engine's API (UnityEngine.JsonUtility), with Unity's rules: the public (non-readonly,
// non-[NonSerialized]) fields of [Serializable] classes and structs, base class first; keys absent from the JSON keep
// the values the constructor gave; nested serialisable objects always come back non-null; enums as numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly JsonDocumentOptions ReadOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            object target = Create(typeof(T), 0);
            FromJsonOverwrite(json, target);
            return (T)target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            using (var doc = JsonDocument.Parse(json, ReadOptions))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                Fill(objectToOverwrite, doc.RootElement, 0);
            }
        }

        public static string ToJson(object obj) { return ToJson(obj, false); }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var w = new Utf8JsonWriter(stream, options)) WriteObject(w, obj, 0);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            // Only public fields are read and written here, while Unity also serialises private
            // fields marked [SerializeField].
            return chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Supported(f.FieldType));
        }

        static bool IsComposite(Type t)
        {
            return !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !t.IsArray && !IsList(t)
                && t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract;
        }

        static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

        static Type ElementType(Type t) { return t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0]; }

        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || IsComposite(t)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if ((t.IsArray && t.GetArrayRank() == 1) || IsList(t))
            {
                var e = ElementType(t);
                return !e.IsArray && !IsList(e) && Supported(e);
            }
            return false;
        }

        static object Create(Type t, int depth)
        {
            object o = Activator.CreateInstance(t, true);
            if (depth < MaxDepth)
                foreach (var f in Fields(t))
                    if (IsComposite(f.FieldType) && f.GetValue(o) == null) f.SetValue(o, Create(f.FieldType, depth + 1));
            return o;
        }

        static void Fill(object target, JsonElement json, int depth)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (json.TryGetProperty(f.Name, out var v)) f.SetValue(target, Read(v, f.FieldType, f.GetValue(target), depth));
                else if (IsComposite(f.FieldType) && f.GetValue(target) == null && depth < MaxDepth) f.SetValue(target, Create(f.FieldType, depth + 1));
            }
        }

        static object Read(JsonElement v, Type t, object current, int depth)
        {
            if (t == typeof(string))
                return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();
            if (t == typeof(bool))
                return v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.False && current != null && (bool)current);
            if (t.IsPrimitive || t.IsEnum)
            {
                if (v.ValueKind != JsonValueKind.Number) return current;
                Type n = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object value;
                if (n == typeof(float)) value = (float)v.GetDouble();
                else if (n == typeof(double)) value = v.GetDouble();
                else if (n == typeof(ulong)) value = v.TryGetUInt64(out ulong u) ? u : (ulong)v.GetDouble();
                else if (n == typeof(char)) value = (char)v.GetInt32();
                else value = Convert.ChangeType(v.TryGetInt64(out long l) ? l : (long)v.GetDouble(), n);
                return t.IsEnum ? Enum.ToObject(t, value) : value;
            }
            if (t.IsArray || IsList(t))
            {
                if (v.ValueKind != JsonValueKind.Array) return current;
                var e = ElementType(t);
                var items = v.EnumerateArray().Select(x => Read(x, e, IsComposite(e) ? null : Default(e), depth + 1)).ToList();
                if (IsList(t))
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var x in items) list.Add(x);
                    return list;
                }
                var array = Array.CreateInstance(e, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            // A nested serialisable object: filled in place, created when missing.
            object target = current ?? Create(t, depth + 1);
            if (v.ValueKind == JsonValueKind.Object && depth < MaxDepth) Fill(target, v, depth + 1);
            return target;
        }

        static object Default(Type t) { return t.IsValueType ? Activator.CreateInstance(t) : null; }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (var f in Fields(obj.GetType()))
            {
                if (depth >= MaxDepth && IsComposite(f.FieldType)) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, f.FieldType, f.GetValue(obj), depth);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type t, object value, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)value ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)value);
            else if (t == typeof(float)) w.WriteNumberValue((float)value);
            else if (t == typeof(double)) w.WriteNumberValue((double)value);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)value);
            else if (t.IsEnum || t.IsPrimitive) w.WriteNumberValue(Convert.ToInt64(value));
            else if (t.IsArray || IsList(t))
            {
                w.WriteStartArray();
                if (value != null) foreach (var x in (IEnumerable)value) WriteValue(w, ElementType(t), x, depth + 1);
                w.WriteEndArray();
            }
            else WriteObject(w, value ?? Create(t, depth + 1), depth + 1);
        }
    }
}
