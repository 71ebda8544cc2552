using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Canonical JSON: compact, object keys in ordinal order, arrays in their order, UTF-8 without a
/// byte-order mark, and only quotes, backslashes and control characters escaped. A manifest
/// written in this form hashes to the SHA-256 of its own file.
/// </summary>
internal static class CanonicalJson
{
    internal static string EscapeJson(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20)
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    internal static string EscapePath(string path)
    {
        return EscapeJson(path);
    }

    internal static byte[] Serialize(Dictionary<string, object> root)
    {
        var sb = new StringBuilder();
        WriteValue(sb, root);
        return new UTF8Encoding(false).GetBytes(sb.ToString());
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the canonical bytes.
    /// </summary>
    internal static string HashSHA256(Dictionary<string, object> root)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Serialize(root));
            var sb = new StringBuilder(64);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    private static void WriteValue(StringBuilder sb, object value)
    {
        if (value == null)
        {
            sb.Append("null");
        }
        else if (value is string)
        {
            sb.Append('"').Append(EscapeJson((string)value)).Append('"');
        }
        else if (value is bool)
        {
            sb.Append((bool)value ? "true" : "false");
        }
        else if (value is double)
        {
            sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
        }
        else if (value is int || value is long || value is decimal)
        {
            sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        else if (value is Dictionary<string, object>)
        {
            var obj = (Dictionary<string, object>)value;
            var keys = new List<string>(obj.Keys);
            keys.Sort(StringComparer.Ordinal);
            sb.Append('{');
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0)
                    sb.Append(',');
                sb.Append('"').Append(EscapeJson(keys[i])).Append("\":");
                WriteValue(sb, obj[keys[i]]);
            }
            sb.Append('}');
        }
        else if (value is IList)
        {
            var list = (IList)value;
            sb.Append('[');
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0)
                    sb.Append(',');
                WriteValue(sb, list[i]);
            }
            sb.Append(']');
        }
        else
        {
            throw new InvalidDataException("unsupported JSON value: " + value.GetType().Name);
        }
    }
}

/// <summary>
/// JSON files that are swapped in whole, keeping the previous content as a backup.
/// </summary>
internal static class AtomicJsonFile
{
    /// <summary>
    /// Returns the file's text, or the text of its .bak when the file is missing or is not a JSON
    /// object; throws when neither is there.
    /// </summary>
    internal static string ReadOrBackup(string path)
    {
        if (File.Exists(path))
        {
            string text = File.ReadAllText(path, Encoding.UTF8);
            try
            {
                StrictJson.Parse(text);
                return text;
            }
            catch
            {
                // Fall back to the backup below.
            }
        }
        string backupPath = path + ".bak";
        if (File.Exists(backupPath))
            return File.ReadAllText(backupPath, Encoding.UTF8);
        throw new FileNotFoundException("neither " + path + " nor its backup is readable", path);
    }

    /// <summary>
    /// Writes a temporary file beside path and swaps it in, keeping the old content at backupPath.
    /// </summary>
    internal static void Replace(string path, string content, string backupPath)
    {
        string tmpPath = path + ".tmp." + Guid.NewGuid().ToString("N").Substring(0, 8);
        File.WriteAllText(tmpPath, content, new UTF8Encoding(false));
        try
        {
            if (File.Exists(path))
                File.Replace(tmpPath, path, backupPath, false);
            else
                File.Move(tmpPath, path);
        }
        finally
        {
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); }
            catch { }
        }
    }
}
