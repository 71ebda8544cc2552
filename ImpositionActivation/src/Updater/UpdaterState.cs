/*
 * Reads and writes the install root's JSON version pointers and derives the paths of the install
 * layout. VersionPointer.Parse accepts only the exact keys schema_version, version and
 * tree_sha256, with schema 1, a plain three-part version and a lowercase 64-character hex hash;
 * ToCanonicalJson writes the same three fields back through CanonicalJson. InstallLayout.Open
 * normalises and checks the root once, and every path helper builds on that stored root.
 * ReadCurrent joins the two by reading current.json through AtomicJsonFile.ReadOrBackup and
 * parsing it as a pointer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Updater;

// Models for the updater state layer.

// VersionPointer represents the current, previous, and pending pointer files.
// Each pointer is a JSON file with schema_version, version, and tree_sha256.
internal sealed class VersionPointer {
    /// <summary>
    /// Used with RequireKeys, so a pointer with any extra or missing key is rejected.
    /// </summary>
    private static readonly HashSet<string> ValidKeys = new HashSet<string> {
        "schema_version", "version", "tree_sha256"
    };

    /// <summary>
    /// Three decimal parts without leading zeros: "1.2.3" and "0.10.0" pass, while "1.02.3", "1.2"
    /// and "1.2.3-beta" fail.
    /// </summary>
    private static readonly Regex SemverRe = new Regex(
        @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Only lowercase hex is accepted, so a hash written in uppercase is rejected here.
    /// </summary>
    private static readonly Regex Sha256Re = new Regex(
        @"^[0-9a-f]{64}$",
        RegexOptions.Compiled);

    internal int SchemaVersion;
    internal string Version;
    internal string TreeSha256;

    // Parses a version pointer from a JSON string.
    // Validates schema_version==1, stable version matching /^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$/,
    // and tree_sha256 matching /^[0-9a-f]{64}$/.
    internal static VersionPointer Parse(string json) {
        var obj = StrictJson.Parse(json);
        StrictJson.RequireKeys(obj, ValidKeys);

        var ptr = new VersionPointer();
        ptr.SchemaVersion = StrictJson.RequireInt(obj["schema_version"], "schema_version");
        if (ptr.SchemaVersion != 1) throw new Exception("unsupported schema_version " + ptr.SchemaVersion);

        ptr.Version = StrictJson.RequireString(obj["version"], "version");
        if (!SemverRe.IsMatch(ptr.Version)) throw new Exception("invalid stable SemVer: " + ptr.Version);

        ptr.TreeSha256 = StrictJson.RequireString(obj["tree_sha256"], "tree_sha256");
        if (!Sha256Re.IsMatch(ptr.TreeSha256)) throw new Exception("invalid tree_sha256: must be 64 lowercase hex chars");

        return ptr;
    }

    /// <summary>
    /// Fields are written as they stand without being checked again, so a hand-built pointer is
    /// only validated when it is parsed back.
    /// </summary>
    internal string ToCanonicalJson() {
        var dict = new Dictionary<string, object>();
        dict["schema_version"] = SchemaVersion;
        dict["version"] = Version;
        dict["tree_sha256"] = TreeSha256;
        return Encoding.UTF8.GetString(CanonicalJson.Serialize(dict));
    }
}

// InstallLayout validates shallow root layout and provides path helpers.
internal sealed class InstallLayout {
    private readonly string _root;

    internal static InstallLayout Open(string root) {
        if (string.IsNullOrEmpty(root)) throw new ArgumentException("root is required");
        // Trailing separators are trimmed so that appending one separator at 445 gives exactly one
        // between the root and the rest of the path.
        string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(r)) throw new Exception("install root does not exist: " + r);
        return new InstallLayout(r);
    }

    private InstallLayout(string root) {
        _root = root;
    }

    internal string Root { get { return _root; } }

    internal string VersionDir(string version) {
        if (string.IsNullOrEmpty(version)) throw new ArgumentException("version is required");
        if (!IsValidVersion(version)) throw new Exception("invalid version: " + version);
        // IsValidVersion already limits the name to digits and dots; the prefix check below also
        // requires the resolved path to lie under the root, so "1.2.3" resolves to
        // root\versions\1.2.3.
        string candidate = Path.Combine(_root, "versions", version);
        string full = Path.GetFullPath(candidate);
        string rootPrefix = Path.GetFullPath(_root) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new Exception("version directory escapes install root: " + full);
        return full;
    }

    internal string CurrentPath { get { return Path.Combine(_root, "current.json"); } }
    internal string PreviousPath { get { return Path.Combine(_root, "previous.json"); } }
    internal string PendingPath { get { return Path.Combine(_root, "pending.json"); } }
    internal string DataDir { get { return Path.Combine(_root, "data"); } }
    internal string UpdatesDir { get { return Path.Combine(_root, "updates"); } }

    // Reads current.json. Uses main-backup fallback.
    internal VersionPointer ReadCurrent() {
        string json = AtomicJsonFile.ReadOrBackup(CurrentPath);
        return VersionPointer.Parse(json);
    }

    /// <summary>
    /// Applies the same three-part rule as SemverRe without a regex.
    /// </summary>
    private static bool IsValidVersion(string version) {
        // Must match ^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$
        string[] parts = version.Split(new char[] { '.' });
        if (parts.Length != 3) return false;
        foreach (string part in parts) {
            if (part.Length == 0) return false;
            // Rejects leading zeros, so "0" passes but "01" fails.
            if (part.Length > 1 && part[0] == '0') return false;
            foreach (char c in part) {
                if (!char.IsDigit(c)) return false;
            }
        }
        return true;
    }
}
