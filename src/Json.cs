/*
 * Turns objects into JSON text and JSON text back into string-keyed dictionaries through
 * JavaScriptSerializer, then reads single keys with typed accessors. Parse and Obj produce the
 * dictionaries; Get is the one lookup under Str, Long, Int, Bool, Map and Strings. None of them
 * throws: a JSON null or a value of the wrong kind also gives the default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Brivaza
{
    /// <summary>Reads and writes the JSON of every message and file; each accessor takes a null dictionary or a missing key and returns its default.</summary>
    static class Json
    {
        /// <summary>
        /// A new serializer per call, with the length limit lifted to int.MaxValue and nesting
        /// allowed to 1000 levels.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 }; }

        public static string Write(object o) { return Serializer().Serialize(o); }

        // null when the text is not a JSON object.
        public static Dictionary<string, object> Parse(string text)
        {
            // Arrays and scalars fail the cast and give null; any exception from the serializer,
            // such as one for malformed text, is caught and also gives null.
            try { return Serializer().DeserializeObject(text) as Dictionary<string, object>; }
            catch { return null; }
        }

        // Pairs of key and value: Obj("t", "hello", "v", 1).
        public static Dictionary<string, object> Obj(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // A trailing odd item is ignored, so Obj("a", 1, "b") gives {a: 1}; a repeated key
            // keeps its last value, and a key that is not a string throws.
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            // A key present with a JSON null value also gives null, so callers fall back to their
            // default.
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static string Str(Dictionary<string, object> d, string key, string def = null)
        {
            var v = Get(d, key);
            if (v == null) return def;
            // Non-text values use invariant formatting, so 1.5 gives "1.5" and not "1,5".
            return v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static long Long(Dictionary<string, object> d, string key, long def = 0)
        {
            var v = Get(d, key);
            // Booleans are refused because Convert would turn true into 1.
            if (v == null || v is bool) return def;
            // "42" gives 42, while "4.2", out-of-range numbers and maps throw and give def; a
            // fractional number is rounded by Convert, 2.5 to 2 and 3.5 to 4.
            try { return v is string ? long.Parse((string)v, CultureInfo.InvariantCulture) : Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        public static int Int(Dictionary<string, object> d, string key, int def = 0)
        {
            long v = Long(d, key, def);
            // Out of range gives def rather than a clamped value: 3000000000 gives def.
            return v < int.MinValue || v > int.MaxValue ? def : (int)v;
        }

        public static bool Bool(Dictionary<string, object> d, string key, bool def = false)
        {
            var v = Get(d, key);
            // Only a real boolean counts; the text "true" gives def.
            return v is bool ? (bool)v : def;
        }

        public static Dictionary<string, object> Map(Dictionary<string, object> d, string key)
        {
            return Get(d, key) as Dictionary<string, object>;
        }

        // Never null; items that are not text are left out.
        public static List<string> Strings(Dictionary<string, object> d, string key)
        {
            var list = new List<string>();
            var a = Get(d, key) as System.Collections.IEnumerable;
            // Text is itself enumerable, as characters, so it is refused here instead of being
            // split.
            if (a == null || a is string) return list;
            foreach (var x in a) if (x is string) list.Add((string)x);
            return list;
        }
    }
}
