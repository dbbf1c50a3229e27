/*
 * Recursive-descent reader that turns JSON text into nested dictionaries, lists, doubles, strings,
 * bools and nulls. Parse walks the text with one shared index passed by ref through Value and Str,
 * each of which leaves the index just past what it read. Errors are raised as FormatException with
 * the index where parsing stopped. The accessors read the parsed tree and give null or a fallback
 * when a value has another type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CitySim.Buildings
{
    /// <summary>A deliberately small JSON reader.
    /// Numbers parse as double, objects as Dictionary, arrays as List, strings as string.</summary>
    public static class MiniJson
    {
        /// <summary>
        /// The whole text must hold exactly one value, with only whitespace after it.
        /// </summary>
        public static object Parse(string text)
        {
            int i = 0;
            var value = Value(text, ref i);
            Skip(text, ref i);
            if (i != text.Length) throw new FormatException("JSON: trailing text at " + i);
            return value;
        }

        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        public static List<object> Arr(object o) { return o as List<object>; }
        /// <summary>
        /// Every JSON number is parsed as a double, so anything else, including null, a bool or a
        /// string, gives the fallback.
        /// </summary>
        public static float F(object o, float fallback = 0f) { return o is double d ? (float)d : fallback; }
        public static bool B(object o, bool fallback = false) { return o is bool b ? b : fallback; }
        public static string S(object o) { return o as string; }
        /// <summary>
        /// A missing key, a non-object and a JSON null all give null, and callers cannot tell them
        /// apart.
        /// </summary>
        public static object Get(object o, string key)
        {
            return o is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v : null;
        }
        /// <summary>
        /// Elements that are not numbers become 0, so the array keeps its length.
        /// </summary>
        public static float[] Floats(object o)
        {
            if (!(o is List<object> a)) return null;
            var r = new float[a.Count];
            for (int k = 0; k < r.Length; k++) r[k] = F(a[k]);
            return r;
        }

        static void Skip(string t, ref int i) { while (i < t.Length && char.IsWhiteSpace(t[i])) i++; }

        static object Value(string t, ref int i)
        {
            Skip(t, ref i);
            if (i >= t.Length) throw new FormatException("JSON: unexpected end");
            char c = t[i];
            if (c == '{')
            {
                i++;
                var d = new Dictionary<string, object>();
                Skip(t, ref i);
                // An empty object is handled here because the loop below expects a key right away.
                if (t[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip(t, ref i);
                    string key = Str(t, ref i);
                    Skip(t, ref i);
                    if (t[i++] != ':') throw new FormatException("JSON: ':' expected at " + i);
                    // If a key appears twice, the later value replaces the earlier one.
                    d[key] = Value(t, ref i);
                    Skip(t, ref i);
                    char sep = t[i++];
                    if (sep == '}') return d;
                    if (sep != ',') throw new FormatException("JSON: ',' or '}' expected at " + i);
                }
            }
            if (c == '[')
            {
                i++;
                var a = new List<object>();
                Skip(t, ref i);
                if (t[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(t, ref i));
                    Skip(t, ref i);
                    char sep = t[i++];
                    if (sep == ']') return a;
                    if (sep != ',') throw new FormatException("JSON: ',' or ']' expected at " + i);
                }
            }
            if (c == '"') return Str(t, ref i);
            // Literals are matched by ordinal comparison at the current index; a word starting
            // with them, such as "trueish", stops parsing at the trailing text.
            if (string.CompareOrdinal(t, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(t, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(t, i, "null", 0, 4) == 0) { i += 4; return null; }
            int start = i;
            while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
            if (i == start) throw new FormatException("JSON: unexpected character '" + c + "' at " + i);
            return double.Parse(t.Substring(start, i - start), CultureInfo.InvariantCulture);
        }

        static string Str(string t, ref int i)
        {
            if (t[i] != '"') throw new FormatException("JSON: string expected at " + i);
            i++;
            var sb = new System.Text.StringBuilder();
            while (t[i] != '"')
            {
                char ch = t[i++];
                if (ch != '\\') { sb.Append(ch); continue; }
                char e = t[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    // Four hex digits give one UTF-16 code unit, so a surrogate pair needs two
                    // escapes.
                    case 'u': sb.Append((char)Convert.ToInt32(t.Substring(i, 4), 16)); i += 4; break;
                    // Covers \", \\ and \/, and keeps any other escaped character as it is.
                    default: sb.Append(e); break;
                }
            }
            i++;
            return sb.ToString();
        }
    }
}
