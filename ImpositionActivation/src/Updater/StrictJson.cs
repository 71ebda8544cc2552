using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Updater;

// Strict JSON parsing helpers for the Updater.
// Uses JavaScriptSerializer but wraps it with explicit field validation
// since the serializer does not enforce strict schemas.
internal static class StrictJson {
    // Parses a JSON string into a Dictionary<string, object>.
    // Throws on malformed input or when the root is not an object.
    internal static Dictionary<string, object> Parse(string json) {
        var serializer = new JavaScriptSerializer();
        object obj;
        try {
            // The serializer's own exception is rewrapped with its message, and its type and stack
            // are dropped.
            obj = serializer.DeserializeObject(json);
        } catch (Exception ex) {
            throw new Exception("invalid JSON: " + ex.Message);
        }

        var dict = obj as Dictionary<string, object>;
        // A root that is an array, string or number is rejected here, because every caller indexes
        // the result by key.
        if (dict == null) throw new Exception("JSON root must be an object");
        return dict;
    }

    // Validates that the object contains exactly the expected keys
    // and no unexpected keys.
    internal static void RequireKeys(Dictionary<string, object> obj, ICollection<string> expected) {
        var expectedSet = new HashSet<string>(expected);
        var unknown = new List<string>();
        var missing = new List<string>();

        foreach (string key in obj.Keys) {
            if (!expectedSet.Contains(key)) unknown.Add(key);
        }
        foreach (string key in expectedSet) {
            if (!obj.ContainsKey(key)) missing.Add(key);
        }

        if (unknown.Count > 0 || missing.Count > 0) {
            var parts = new List<string>();
            if (unknown.Count > 0) parts.Add("unknown: " + string.Join(", ", unknown.ToArray()));
            if (missing.Count > 0) parts.Add("missing: " + string.Join(", ", missing.ToArray()));
            // The message lists both the unknown and the missing keys at once, so a single error
            // shows every field problem.
            throw new Exception("field mismatch - " + string.Join("; ", parts.ToArray()));
        }
    }

    // Parses an integer from a JSON object field.
    // Rejects non-integer numbers, floats, and strings.
    internal static int RequireInt(object value, string name) {
        if (value is int) return (int)value;
        // A long outside int range is refused rather than cast, which would wrap it.
        if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue) return (int)(long)value;
        if (value is decimal) {
            decimal d = (decimal)value;
            if (d == Math.Truncate(d) && d >= int.MinValue && d <= int.MaxValue) return (int)d;
        }
        throw new Exception(name + " must be an integer");
    }

    // Parses a file size, which the serializer returns as a long from 2 GB on.
    internal static long RequireLong(object value, string name) {
        if (value is long) return (long)value;
        return RequireInt(value, name);
    }

    // Parses a string from a JSON object field.
    // Rejects nulls and non-strings.
    internal static string RequireString(object value, string name) {
        if (value == null || !(value is string)) throw new Exception(name + " must be a string");
        return (string)value;
    }

    // Parses an object (dictionary) from a JSON object field.
    internal static Dictionary<string, object> RequireObject(object value, string name) {
        var dict = value as Dictionary<string, object>;
        if (dict == null) throw new Exception(name + " must be an object");
        return dict;
    }
}
