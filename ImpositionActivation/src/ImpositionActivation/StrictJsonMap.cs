using System;
using System.Collections.Generic;
using System.IO;

namespace ImpositionActivation;

/// <summary>
/// Parses protocol JSON for the host. Nested objects are flattened into dotted keys, so
/// {"source":{"version":"1.0.0"}} is read as "source.version"; arrays stay values.
/// </summary>
internal static class StrictJson
{
    internal static StrictJsonMap Parse(string json)
    {
        Dictionary<string, object> root;
        try
        {
            root = global::StrictJson.Parse(json);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
        return new StrictJsonMap(root);
    }
}

/// <summary>
/// Typed, fail-closed access to one flattened JSON object. A JSON null stays as a key whose value
/// is null.
/// </summary>
internal sealed class StrictJsonMap
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

    internal StrictJsonMap(Dictionary<string, object> root)
    {
        Flatten(root, "");
    }

    internal IEnumerable<string> Keys
    {
        get { return _values.Keys; }
    }

    internal bool HasKey(string key)
    {
        return _values.ContainsKey(key);
    }

    internal bool IsNull(string key)
    {
        return Get(key) == null;
    }

    internal string GetString(string key)
    {
        string value = Get(key) as string;
        if (value == null)
            throw new InvalidDataException(key + " must be a string");
        return value;
    }

    /// <summary>
    /// The key must exist; only its value may be null.
    /// </summary>
    internal string GetStringOrNull(string key)
    {
        object value = Get(key);
        if (value == null)
            return null;
        if (!(value is string))
            throw new InvalidDataException(key + " must be a string or null");
        return (string)value;
    }

    internal int GetInt(string key)
    {
        long value = GetLong(key);
        if (value < int.MinValue || value > int.MaxValue)
            throw new InvalidDataException(key + " is out of range");
        return (int)value;
    }

    /// <summary>
    /// The serializer returns an integral number as int, long or decimal; a decimal must have no
    /// fractional part.
    /// </summary>
    internal long GetLong(string key)
    {
        object value = Get(key);
        if (value is int)
            return (int)value;
        if (value is long)
            return (long)value;
        if (value is decimal)
        {
            decimal d = (decimal)value;
            if (d == Math.Truncate(d) && d >= long.MinValue && d <= long.MaxValue)
                return (long)d;
        }
        throw new InvalidDataException(key + " must be an integer");
    }

    internal double GetDouble(string key)
    {
        object value = Get(key);
        if (value is int || value is long || value is decimal || value is double)
            return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        throw new InvalidDataException(key + " must be a number");
    }

    internal bool GetBool(string key)
    {
        object value = Get(key);
        if (!(value is bool))
            throw new InvalidDataException(key + " must be a boolean");
        return (bool)value;
    }

    internal string[] GetStringArray(string key)
    {
        object[] items = GetArray(key);
        var result = new string[items.Length];
        for (int i = 0; i < items.Length; i++)
        {
            result[i] = items[i] as string;
            if (result[i] == null)
                throw new InvalidDataException(key + " must contain only strings");
        }
        return result;
    }

    internal StrictJsonMap[] GetObjectArray(string key)
    {
        object[] items = GetArray(key);
        var result = new StrictJsonMap[items.Length];
        for (int i = 0; i < items.Length; i++)
        {
            var item = items[i] as Dictionary<string, object>;
            if (item == null)
                throw new InvalidDataException(key + " must contain only objects");
            result[i] = new StrictJsonMap(item);
        }
        return result;
    }

    private object[] GetArray(string key)
    {
        object[] items = Get(key) as object[];
        if (items == null)
            throw new InvalidDataException(key + " must be an array");
        return items;
    }

    private object Get(string key)
    {
        object value;
        if (!_values.TryGetValue(key, out value))
            throw new InvalidDataException("missing field: " + key);
        return value;
    }

    private void Flatten(Dictionary<string, object> obj, string prefix)
    {
        foreach (var pair in obj)
        {
            var nested = pair.Value as Dictionary<string, object>;
            if (nested != null)
                Flatten(nested, prefix + pair.Key + ".");
            else
                _values[prefix + pair.Key] = pair.Value;
        }
    }
}
