/*
 * Flattens JSON text into two dictionaries keyed by dotted paths: one for numbers (booleans become
 * 1 or 0, and arrays add a .length entry) and one for strings. LoadDirectory parses each *.json
 * file in name order into the same instance, so a key seen again overwrites the earlier value.
 * Parsing is recursive descent over one shared index passed by ref, with the key prefix growing as
 * objects and arrays nest. The typed readers then look keys up and throw KeyNotFoundException when
 * one is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CitySim.Simulation.Core
{
    /// <summary>
    /// Minimal JSON loader. The engine core is a PLAIN data bag: numbers and strings keyed by
    /// dotted path ("transport.lanes.classes.car.access_speed.terrain.water"). Arrays become
    /// index-keyed entries with a .length key; keys starting with '_' are skipped.
    /// </summary>
    public sealed class GameData
    {
        /// <summary>
        /// Holds plain numbers, booleans as 1 or 0, and array lengths; a JSON null stores nothing
        /// in either dictionary.
        /// </summary>
        private readonly Dictionary<string, double> _numbers = new Dictionary<string, double>();
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        /// <summary>Load one JSON document, merging its values into the bag.</summary>
        public void Load(string json)
        {
            // Starts at the first character with an empty prefix, so top-level keys become root
            // paths with no leading dot.
            int i = 0;
            ParseValue(json, ref i, "");
        }

        public static GameData LoadDirectory(string dir)
        {
            var d = new GameData();
            var gos = Directory.GetFiles(dir, "*.json");
            // Ordinal sorting fixes the merge order, so on a duplicate key the later name wins:
            // "b.json" overrides "a.json".
            Array.Sort(gos, StringComparer.Ordinal);
            foreach (var f in gos) d.Load(File.ReadAllText(f));
            return d;
        }

        public bool Has(string key)
        {
            // A key counts if it is in either dictionary, but Number only answers for numeric
            // ones.
            return _numbers.ContainsKey(key) || _strings.ContainsKey(key);
        }

        public double Number(string key)
        {
            if (_numbers.TryGetValue(key, out double v)) return v;
            throw new KeyNotFoundException("Data key missing: " + key);
        }

        public int Int(string key)
        {
            // Math.Round defaults to round-half-to-even, so 2.5 gives 2 and 3.5 gives 4; checked
            // throws OverflowException outside int range.
            return checked((int)Math.Round(Number(key)));
        }

        public long Long(string key)
        {
            return checked((long)Math.Round(Number(key)));
        }

        public bool Bool(string key)
        {
            // Any nonzero value is true, so 0.5 reads as true; a string value throws because
            // Number searches only the number dictionary.
            return Number(key) != 0.0;
        }

        public string String(string key)
        {
            if (_strings.TryGetValue(key, out string v)) return v;
            throw new KeyNotFoundException("Data key missing: " + key);
        }

        /// <summary>Read an array stored as key.length plus key.0 .. key.(n-1)</summary>
        public int[] IntArray(string key)
        {
            // Elements live under "key.0", "key.1" and so on; a missing length or element throws.
            int n = Int(key + ".length");
            var arr = new int[n];
            for (int i = 0; i < n; i++) arr[i] = Int(key + "." + i);
            return arr;
        }

        /// <summary>Overlay a runtime value. Values may be changed afterwards.</summary>
        public void Set(string key, double value)
        {
            // Writes only the number dictionary, replacing any loaded value under the same key.
            _numbers[key] = value;
        }

        /// <summary>All number keys under a prefix</summary>
        public IEnumerable<string> KeysWithPrefix(string prefix)
        {
            foreach (var k in _numbers.Keys)
                if (k.StartsWith(prefix, StringComparison.Ordinal)) yield return k;
        }

        // --------------------------- recursive descent ---------------------------

        private void ParseValue(string s, ref int i, string prefix)
        {
            Skip(s, ref i);
            char c = s[i];
            if (c == '{')
            {
                i++;
                Skip(s, ref i);
                if (s[i] == '}') { i++; return; }
                while (true)
                {
                    Skip(s, ref i);
                    string key = ReadString(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    // For prefix "power" and key "coal" the path is "power.coal"; keys starting
                    // with '_' get no path and their value is consumed and dropped.
                    string sub = key.StartsWith("_") ? null : (prefix.Length == 0 ? key : prefix + "." + key);
                    // skip _comment values
                    if (sub == null) SkipValue(s, ref i);
                    else ParseValue(s, ref i, sub);
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    break;
                }
                Expect(s, ref i, '}');
            }
            else if (c == '[')
            {
                i++;
                int n = 0;
                Skip(s, ref i);
                // An empty array still records length 0, so IntArray returns an empty array rather
                // than throwing.
                if (s[i] == ']') { i++; _numbers[prefix + ".length"] = 0; return; }
                while (true)
                {
                    // Each element's path is its index, e.g. "speeds.2"; objects inside arrays
                    // keep nesting from there.
                    ParseValue(s, ref i, prefix + "." + n);
                    n++;
                    Skip(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    break;
                }
                Expect(s, ref i, ']');
                _numbers[prefix + ".length"] = n;
            }
            else if (c == '"')
            {
                _strings[prefix] = ReadString(s, ref i);
            }
            else if (s.Substring(i).StartsWith("true"))
            {
                i += 4;
                _numbers[prefix] = 1;
            }
            else if (s.Substring(i).StartsWith("false"))
            {
                i += 5;
                _numbers[prefix] = 0;
            }
            else if (s.Substring(i).StartsWith("null"))
            {
                // Null only advances past the literal, so Has stays false for that key.
                i += 4;
            }
            else
            {
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                // No numeric characters at all means an unexpected token here.
                if (i == start) throw new FormatException("Bad JSON at " + i + " for key " + prefix);
                // InvariantCulture keeps '.' as the decimal point under any locale; double.Parse
                // rejects runs like "1-2" that the character scan let through.
                _numbers[prefix] = double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
            }
        }

        private void SkipValue(string s, ref int i)
        {
            // cheap skip: re-use ParseValue into a throwaway bag
            var d = new GameData();
            // Parsing into a separate instance keeps the skipped value's keys out of this one
            // while still advancing i past it.
            d.ParseValue(s, ref i, "_");
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            // Also throws when input ends before the expected character.
            if (i >= s.Length || s[i] != c) throw new FormatException("Expected '" + c + "' at " + i);
            i++;
        }

        private static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (s[i] != '"')
            {
                // A backslash is dropped and the next character is appended as is, so an escaped
                // quote does not end the string.
                if (s[i] == '\\') i++;
                sb.Append(s[i++]);
            }
            i++;
            return sb.ToString();
        }
    }
}
