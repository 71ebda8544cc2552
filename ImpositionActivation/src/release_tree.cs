/*
 * Checks an installed release directory against its manifest, release-files.json, and reads small
 * strict JSON files describing the install. ReleaseTreeVerifier first matches the hash of the
 * parsed manifest to an expected tree hash. Verify then hashes every file, while VerifyWithCache
 * trusts a cache of last-write times, hashing only named critical files, and falls back to Verify
 * and rewrites the cache on any miss. StrictJson enforces exact key sets and value types for every
 * JSON document read here. VersionPointer and InstallLayout validate version pointers and
 * per-version directories under an install root, and WindowsProcessIdentity confirms a PID is a
 * running process, optionally at a given executable path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal static class ReleaseTreeVerifier
{
    /// <summary>
    /// LoadCache treats a cache with any other schema_version as absent, which forces a full
    /// verification.
    /// </summary>
    internal const int CacheSchemaVersion = 1;
    internal const string CacheFileName = "tree-verify-cache.json";
    /// <summary>
    /// Setting this variable to 1, true or yes (surrounding spaces trimmed, the words
    /// case-insensitive) skips the metadata path entirely.
    /// </summary>
    internal const string ForceFullVerifyEnv = "IMPOSITION_FORCE_TREE_VERIFY";

    /// <summary>
    /// Reports which path VerifyWithCache took: Full means every file was hashed, Metadata means
    /// sizes and cached last-write times matched and only the critical files were hashed.
    /// </summary>
    internal enum VerifyMode
    {
        Full = 0,
        Metadata = 1,
    }

    /// <summary>
    /// Exact key set for the cache root; RequireKeys rejects any extra or absent key.
    /// </summary>
    private static readonly HashSet<string> CacheRootKeys = new HashSet<string>
    {
        "schema_version", "tree_sha256", "files"
    };

    private static readonly HashSet<string> CacheFileKeys = new HashSet<string>
    {
        "path", "mtime"
    };

    /// <summary>
    /// Verify a release version directory against its expected tree SHA-256.
    /// </summary>
    internal static void Verify(string versionDir, string expectedTreeSha256)
    {
        // Every failure throws; the method returns normally only when the manifest hash matches
        // and the directory holds exactly the listed files with the listed sizes and hashes.
        if (string.IsNullOrEmpty(versionDir))
            throw new ArgumentException("versionDir is required");
        if (!Directory.Exists(versionDir))
            throw new Exception("version directory does not exist: " + versionDir);

        // 1. Read and parse release-files.json
        string releaseFilesPath = Path.Combine(versionDir, "release-files.json");
        if (!File.Exists(releaseFilesPath))
            throw new Exception("release-files.json not found in " + versionDir);

        string json = File.ReadAllText(releaseFilesPath, Encoding.UTF8);
        var manifest = StrictJson.Parse(json);

        // 2. Verify tree SHA-256
        string computedTreeSha = CanonicalJson.HashSHA256(manifest);
        // The whole manifest is checked before any file, so a substituted release-files.json fails
        // here without reading file contents; hex case is ignored.
        if (!string.Equals(computedTreeSha, expectedTreeSha256, StringComparison.OrdinalIgnoreCase))
            throw new Exception("tree sha256 mismatch: expected " + expectedTreeSha256
                + ", got " + computedTreeSha);

        // 3. Index files
        object filesObj;
        if (!manifest.TryGetValue("files", out filesObj))
            throw new Exception("release-files.json missing files array");

        var filesList = GetFileList(filesObj);

        // 4. Build lookup
        var manifestEntries = new Dictionary<string, FileEntry>();
        // If the manifest lists a path twice, the later entry replaces the earlier one in this
        // lookup.
        foreach (var entry in filesList)
            manifestEntries[entry.Path] = entry;

        // 5. Enumerate files on disk
        var diskFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string[] allFiles = Directory.GetFiles(versionDir, "*", SearchOption.AllDirectories);
        foreach (string filePath in allFiles)
        {
            string rel = MakeRelativePath(versionDir, filePath);
            // The manifest is not listed in its own files array, so it is skipped rather than
            // reported as an extra file.
            if (string.Equals(rel, "release-files.json", StringComparison.OrdinalIgnoreCase))
                continue;
            // Manifest paths use forward slashes, so bin\a.dll on disk becomes bin/a.dll before
            // the lookup.
            rel = rel.Replace('\\', '/');
            diskFiles.Add(rel);

            FileEntry entry;
            if (!manifestEntries.TryGetValue(rel, out entry))
                throw new Exception("unexpected extra file: " + rel);

            var info = new FileInfo(filePath);
            long size = info.Length;
            // Size is compared before hashing, so a truncated or grown file is rejected without
            // reading it.
            if (size != entry.Size)
                throw new Exception("size mismatch for " + rel + ": expected " + entry.Size
                    + ", got " + size);

            string computedHash = ComputeSha256(filePath);
            if (!string.Equals(computedHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new Exception("sha256 mismatch for " + rel);
        }

        // 6. Missing files
        foreach (var entry in filesList)
        {
            // The disk loop only proves that every file on disk is listed; this pass proves that
            // every listed file is on disk.
            if (!diskFiles.Contains(entry.Path))
                throw new Exception("missing file: " + entry.Path);
        }
    }

    /// <summary>
    /// Verify using the metadata cache when possible; fall back to a full
    /// verification and refresh the cache afterwards.
    /// </summary>
    internal static VerifyMode VerifyWithCache(string versionDir, string expectedTreeSha256,
        string cachePath, string[] criticalRelativePaths)
    {
        // Any exception from the metadata check, such as an unreadable or malformed cache or
        // manifest, counts as a miss and falls through to a full verification.
        if (!ForceFullVerify())
        {
            bool verified;
            try
            {
                verified = TryVerifyByMetadata(versionDir, expectedTreeSha256,
                    cachePath, criticalRelativePaths);
            }
            catch
            {
                verified = false;
            }
            if (verified)
                return VerifyMode.Metadata;
        }

        // Verify throws on mismatch, so the cache is only written after a full verification has
        // passed.
        Verify(versionDir, expectedTreeSha256);
        // Failures while writing the cache are swallowed, so an unwritable cache location still
        // lets verification succeed, just fully each time.
        TryWriteCache(versionDir, expectedTreeSha256, cachePath);
        return VerifyMode.Full;
    }

    /// <summary>
    /// For example, " TRUE " trims to TRUE and matches; 2, on or an unset variable return false.
    /// </summary>
    private static bool ForceFullVerify()
    {
        string value = Environment.GetEnvironmentVariable(ForceFullVerifyEnv);
        if (string.IsNullOrEmpty(value))
            return false;
        value = value.Trim();
        return string.Equals(value, "1", StringComparison.Ordinal)
            || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryVerifyByMetadata(string versionDir, string expectedTreeSha256,
        string cachePath, string[] criticalRelativePaths)
    {
        // Each failed precondition returns false, so the caller falls back to Verify instead of
        // failing.
        if (string.IsNullOrEmpty(versionDir) || string.IsNullOrEmpty(cachePath))
            return false;
        if (!Directory.Exists(versionDir))
            return false;

        string releaseFilesPath = Path.Combine(versionDir, "release-files.json");
        if (!File.Exists(releaseFilesPath) || !File.Exists(cachePath))
            return false;

        var manifest = StrictJson.Parse(File.ReadAllText(releaseFilesPath, Encoding.UTF8));
        // The manifest hash is still checked in metadata mode; only per-file content hashing is
        // skipped.
        if (!string.Equals(CanonicalJson.HashSHA256(manifest), expectedTreeSha256,
                StringComparison.OrdinalIgnoreCase))
            return false;

        object filesObj;
        if (!manifest.TryGetValue("files", out filesObj))
            return false;

        var manifestEntries = new Dictionary<string, FileEntry>(StringComparer.Ordinal);
        foreach (var entry in GetFileList(filesObj))
            manifestEntries[entry.Path] = entry;

        var cachedMtimes = LoadCache(cachePath, expectedTreeSha256);
        // The cache must hold exactly as many paths as the manifest; with the per-file lookups
        // below, this rejects a cache written for a different file set.
        if (cachedMtimes == null || cachedMtimes.Count != manifestEntries.Count)
            return false;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (FileInfo info in new DirectoryInfo(versionDir).GetFiles("*", SearchOption.AllDirectories))
        {
            string rel = MakeRelativePath(versionDir, info.FullName).Replace('\\', '/');
            if (string.Equals(rel, "release-files.json", StringComparison.OrdinalIgnoreCase))
                continue;

            FileEntry entry;
            if (!manifestEntries.TryGetValue(rel, out entry))
                return false;
            if (info.Length != entry.Size)
                return false;

            string mtime;
            // Both sides come from FormatMtime, so an ordinal string comparison detects any change
            // in last-write time.
            if (!cachedMtimes.TryGetValue(rel, out mtime))
                return false;
            if (!string.Equals(mtime, FormatMtime(info), StringComparison.Ordinal))
                return false;
            // A path seen twice fails here rather than being counted once.
            if (!seen.Add(rel))
                return false;
        }

        // Every seen path is already a manifest key, so equal counts mean no listed file is
        // missing from disk.
        if (seen.Count != manifestEntries.Count)
            return false;

        // Critical files are hashed even when metadata matches, so a content change that kept size
        // and last-write time is still caught for them. Each must appear in the manifest spelled
        // exactly, in forward-slash form.
        if (criticalRelativePaths != null)
        {
            foreach (string critical in criticalRelativePaths)
            {
                if (string.IsNullOrEmpty(critical))
                    continue;

                FileEntry entry;
                if (!manifestEntries.TryGetValue(critical, out entry))
                    return false;

                string criticalPath = Path.Combine(versionDir, critical);
                if (!File.Exists(criticalPath))
                    return false;
                if (!string.Equals(ComputeSha256(criticalPath), entry.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }

        return true;
    }

    private static Dictionary<string, string> LoadCache(string cachePath, string expectedTreeSha256)
    {
        // Key or type errors throw through StrictJson. A different schema, a different tree hash,
        // a non-array files value, an empty path or a repeated path return null instead. Both
        // outcomes end as a cache miss in VerifyWithCache.
        var root = StrictJson.Parse(AtomicJsonFile.ReadOrBackup(cachePath));
        StrictJson.RequireKeys(root, CacheRootKeys);

        if (StrictJson.RequireInt(root["schema_version"], "schema_version") != CacheSchemaVersion)
            return null;

        string treeSha = StrictJson.RequireString(root["tree_sha256"], "tree_sha256");
        // Tying the cache to the tree hash means a cache left from another release is never used
        // for this one.
        if (!string.Equals(treeSha, expectedTreeSha256, StringComparison.OrdinalIgnoreCase))
            return null;

        object[] files = root["files"] as object[];
        if (files == null)
            return null;

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (object item in files)
        {
            var obj = StrictJson.RequireObject(item, "cache entry");
            StrictJson.RequireKeys(obj, CacheFileKeys);
            string path = StrictJson.RequireString(obj["path"], "path");
            string mtime = StrictJson.RequireString(obj["mtime"], "mtime");
            if (path.Length == 0 || result.ContainsKey(path))
                return null;
            result[path] = mtime;
        }
        return result;
    }

    private static void TryWriteCache(string versionDir, string expectedTreeSha256, string cachePath)
    {
        if (string.IsNullOrEmpty(cachePath))
            return;

        try
        {
            // The directory is enumerated again rather than reusing Verify's listing, recording
            // each file's current last-write time.
            FileInfo[] infos = new DirectoryInfo(versionDir).GetFiles("*", SearchOption.AllDirectories);
            var entries = new List<object>(infos.Length);
            foreach (FileInfo info in infos)
            {
                string rel = MakeRelativePath(versionDir, info.FullName).Replace('\\', '/');
                // Skipped as in both checks, so the cache lists the same paths that the manifest
                // does.
                if (string.Equals(rel, "release-files.json", StringComparison.OrdinalIgnoreCase))
                    continue;

                var entry = new Dictionary<string, object>();
                entry["path"] = rel;
                entry["mtime"] = FormatMtime(info);
                entries.Add(entry);
            }
            // Sorting by ordinal path makes the written file independent of directory enumeration
            // order.
            entries.Sort(CompareCacheEntriesByPath);

            var root = new Dictionary<string, object>();
            root["schema_version"] = CacheSchemaVersion;
            root["tree_sha256"] = expectedTreeSha256;
            root["files"] = entries.ToArray();

            // The serialized UTF-8 bytes are decoded back to a string for AtomicJsonFile.Replace,
            // which is also given a .bak path beside the cache.
            AtomicJsonFile.Replace(cachePath,
                Encoding.UTF8.GetString(CanonicalJson.Serialize(root)),
                cachePath + ".bak");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Orders the entries built by TryWriteCache, each a dictionary whose path value is a string.
    /// </summary>
    private static int CompareCacheEntriesByPath(object left, object right)
    {
        var l = (Dictionary<string, object>)left;
        var r = (Dictionary<string, object>)right;
        return string.CompareOrdinal((string)l["path"], (string)r["path"]);
    }

    /// <summary>
    /// The round-trip "o" format keeps all seven fractional-second digits and the UTC marker, so
    /// equal strings mean equal ticks.
    /// </summary>
    private static string FormatMtime(FileInfo info)
    {
        return info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One manifest record; Sha256 is compared case-insensitively against the lowercase hex that
    /// ComputeSha256 returns.
    /// </summary>
    private struct FileEntry
    {
        internal string Path;
        internal long Size;
        internal string Sha256;
    }

    /// <summary>
    /// Each entry must have exactly path, size and sha256, typed string, integer and string. The
    /// first bad entry throws, which fails Verify outright and becomes a metadata miss through the
    /// caller's catch.
    /// </summary>
    private static List<FileEntry> GetFileList(object filesObj)
    {
        var result = new List<FileEntry>();
        object[] arr = filesObj as object[];
        if (arr == null)
            throw new Exception("files must be an array");
        foreach (var item in arr)
        {
            var obj = StrictJson.RequireObject(item, "file entry");
            StrictJson.RequireKeys(obj, new[] { "path", "size", "sha256" });
            result.Add(new FileEntry
            {
                Path = StrictJson.RequireString(obj["path"], "path"),
                Size = StrictJson.RequireLong(obj["size"], "size"),
                Sha256 = StrictJson.RequireString(obj["sha256"], "sha256")
            });
        }
        return result;
    }

    /// <summary>
    /// Example: base C:\inst\versions\1.2.3\ trims to 22 characters, so for
    /// C:\inst\versions\1.2.3\bin\a.dll the substring from index 23 skips the separator and yields
    /// bin\a.dll.
    /// </summary>
    private static string MakeRelativePath(string baseDir, string fullPath)
    {
        string normalizedBase = Path.GetFullPath(baseDir).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string normalizedFull = Path.GetFullPath(fullPath);
        return normalizedFull.Substring(normalizedBase.Length + 1);
    }

    private static string ComputeSha256(string filePath)
    {
        // Streams the file through SHA-256 and returns 64 lowercase hex characters, two for each
        // hash byte.
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(filePath))
        {
            byte[] hash = sha.ComputeHash(fs);
            var sb = new StringBuilder(64);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}

/// <summary>
/// JavaScriptSerializer.DeserializeObject yields Dictionary&lt;string, object&gt; for objects,
/// object[] for arrays, and int, long or decimal for numbers. These helpers turn those values into
/// typed ones or throw an error naming the field.
/// </summary>
internal static class StrictJson
{
    internal static Dictionary<string, object> Parse(string json)
    {
        var serializer = new JavaScriptSerializer();
        object result;
        try
        {
            result = serializer.DeserializeObject(json);
        }
        catch (Exception e)
        {
            // Serializer errors are rethrown with an invalid JSON prefix, so callers see one
            // message shape.
            throw new Exception("invalid JSON: " + e.Message);
        }
        // A top-level array or scalar parses successfully but is rejected here.
        var dict = result as Dictionary<string, object>;
        if (dict == null)
            throw new Exception("JSON root must be an object");
        return dict;
    }

    internal static void RequireKeys(Dictionary<string, object> obj,
        ICollection<string> expectedKeys)
    {
        // Unknown and missing keys are reported together, e.g. "field mismatch - unknown: size;
        // missing: mtime".
        var expected = new HashSet<string>(expectedKeys);
        var unknown = new List<string>();
        var missing = new List<string>();
        foreach (var key in obj.Keys)
        {
            if (!expected.Contains(key))
                unknown.Add(key);
        }
        foreach (var key in expected)
        {
            if (!obj.ContainsKey(key))
                missing.Add(key);
        }
        if (unknown.Count > 0 || missing.Count > 0)
        {
            var parts = new List<string>();
            if (unknown.Count > 0)
                parts.Add("unknown: " + string.Join(", ", unknown.ToArray()));
            if (missing.Count > 0)
                parts.Add("missing: " + string.Join(", ", missing.ToArray()));
            throw new Exception("field mismatch - " + string.Join("; ", parts.ToArray()));
        }
    }

    internal static int RequireInt(object value, string name)
    {
        if (value is int)
            return (int)value;
        // A long is accepted only if it fits in an int, so a larger value throws instead of
        // wrapping.
        if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
            return (int)(long)value;
        // A whole decimal such as 3.0 returns 3, while 3.5 or 5000000000.0 falls through and
        // throws.
        if (value is decimal)
        {
            decimal d = (decimal)value;
            if (d == Math.Truncate(d)
                && d >= int.MinValue && d <= int.MaxValue)
                return (int)d;
        }
        throw new Exception(name + " must be an integer");
    }

    internal static long RequireLong(object value, string name)
    {
        // A file size of 2 GB or more comes back from the serializer as a long.
        if (value is long)
            return (long)value;
        // Anything else, including a whole decimal, goes through RequireInt, so a size is only
        // accepted beyond int range when the serializer returned a long.
        return RequireInt(value, name);
    }

    internal static string RequireString(object value, string name)
    {
        if (value == null || !(value is string))
            throw new Exception(name + " must be a string");
        return (string)value;
    }

    internal static Dictionary<string, object> RequireObject(object value, string name)
    {
        var dict = value as Dictionary<string, object>;
        if (dict == null)
            throw new Exception(name + " must be an object");
        return dict;
    }
}

/// <summary>
/// Parsed form of a version pointer file such as current.json, holding a schema number, a version
/// string and a tree hash.
/// </summary>
internal sealed class VersionPointer
{
    internal int SchemaVersion;
    internal string Version;
    internal string TreeSha256;

    /// <summary>
    /// Checks run in order: exact keys, schema 1, stable version, then tree hash, and the first
    /// failure throws.
    /// </summary>
    internal static VersionPointer Parse(string json)
    {
        var obj = StrictJson.Parse(json);
        StrictJson.RequireKeys(obj, ValidKeys);

        var ptr = new VersionPointer();

        ptr.SchemaVersion = StrictJson.RequireInt(
            obj["schema_version"], "schema_version");
        if (ptr.SchemaVersion != 1)
            throw new Exception("unsupported schema_version " + ptr.SchemaVersion);

        ptr.Version = StrictJson.RequireString(obj["version"], "version");
        // Accepts 10.0.3; rejects 01.0.0 (leading zero), 1.0 (two parts) and 1.0.0-rc1 (suffix).
        if (!SemverRe.IsMatch(ptr.Version))
            throw new Exception("invalid stable SemVer: " + ptr.Version);

        ptr.TreeSha256 = StrictJson.RequireString(obj["tree_sha256"], "tree_sha256");
        // Uppercase hex is rejected here.
        if (!Sha256Re.IsMatch(ptr.TreeSha256))
            throw new Exception(
                "invalid tree_sha256: must be 64 lowercase hex chars");

        return ptr;
    }

    /// <summary>
    /// Serializes the three fields through CanonicalJson.Serialize and decodes its UTF-8 bytes into
    /// the returned string.
    /// </summary>
    internal string ToCanonicalJson()
    {
        var dict = new Dictionary<string, object>();
        dict["schema_version"] = SchemaVersion;
        dict["version"] = Version;
        dict["tree_sha256"] = TreeSha256;
        return Encoding.UTF8.GetString(CanonicalJson.Serialize(dict));
    }

    private static readonly HashSet<string> ValidKeys = new HashSet<string>
    {
        "schema_version", "version", "tree_sha256"
    };

    private static readonly Regex SemverRe = new Regex(
        @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$",
        RegexOptions.Compiled);

    private static readonly Regex Sha256Re = new Regex(
        @"^[0-9a-f]{64}$",
        RegexOptions.Compiled);
}

/// <summary>
/// Fixes one install root, held as a full path with no trailing separator, and derives every other
/// location from it; the path properties do not check that anything exists.
/// </summary>
internal sealed class InstallLayout
{
    private readonly string _root;

    internal static InstallLayout Open(string root)
    {
        if (string.IsNullOrEmpty(root))
            throw new ArgumentException("root is required");
        // Trimming the trailing separator keeps Root free of one, so paths combined from it have a
        // single separator.
        string normalized = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(normalized))
            throw new Exception(
                "install root does not exist: " + normalized);
        return new InstallLayout(normalized);
    }

    private InstallLayout(string root)
    {
        _root = root;
    }

    internal string Root { get { return _root; } }

    internal string VersionDir(string version)
    {
        if (string.IsNullOrEmpty(version))
            throw new ArgumentException("version is required");

        // Simple re-check of structure.
        if (!IsValidVersion(version))
            throw new Exception("invalid version: " + version);

        // IsValidVersion admits only three dot-separated groups of digits, so the version cannot
        // add separators or .. segments to this path.
        string candidate = Path.Combine(_root, "versions", version);
        string resolved = Path.GetFullPath(candidate);

        // Ensure we're still under root
        string rootPrefix = Path.GetFullPath(_root) + Path.DirectorySeparatorChar;
        // With root C:\inst, the prefix is C:\inst\ and C:\inst\versions\1.2.3 passes; the
        // appended separator stops a sibling such as C:\inst2 from matching.
        if (!resolved.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new Exception("version directory escapes install root: " + resolved);

        return resolved;
    }

    internal string CurrentPath { get { return Path.Combine(_root, "current.json"); } }
    internal string PreviousPath { get { return Path.Combine(_root, "previous.json"); } }
    internal string PendingPath { get { return Path.Combine(_root, "pending.json"); } }
    internal string DataDir { get { return Path.Combine(_root, "data"); } }
    internal string UpdatesDir { get { return Path.Combine(_root, "updates"); } }

    internal VersionPointer ReadCurrent()
    {
        // Parse applies full pointer validation to whatever ReadOrBackup returns, so any key,
        // schema or format problem throws.
        string json = AtomicJsonFile.ReadOrBackup(CurrentPath);
        return VersionPointer.Parse(json);
    }

    /// <summary>
    /// Example: 1.2.3 passes; 1.02.3 fails on the leading zero, 1.2 on the part count and 1..3 on
    /// the empty part.
    /// </summary>
    private static bool IsValidVersion(string version)
    {
        string[] parts = version.Split(new[] { '.' });
        if (parts.Length != 3) return false;
        foreach (string p in parts)
        {
            if (p.Length == 0) return false;
            if (p.Length > 1 && p[0] == '0') return false;
            foreach (char c in p)
            {
                if (!char.IsDigit(c)) return false;
            }
        }
        return true;
    }
}

/// <summary>
/// Checks a PID through kernel32 calls: the process must open for limited query, have no exit time
/// and, when a path is given, run from that executable.
/// </summary>
internal static class WindowsProcessIdentity
{
    // Minimal P/Invoke for OpenProcess + GetProcessTimes + CloseHandle.

    private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;

    /// <summary>
    /// SetLastError = true lets Marshal.GetLastWin32Error report OpenProcess's error code below.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int access, bool inheritHandle, int pid);

    /// <summary>
    /// Each out value is a FILETIME read as a 64-bit count of 100-nanosecond intervals.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(IntPtr h,
        out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Verify that a given PID exists and (optionally) belongs to the expected
    /// EXE path.  Throws on any mismatch.
    /// </summary>
    internal static void Verify(int pid, string expectedExePath)
    {
        // Zero and negative IDs are rejected before any system call.
        if (pid <= 0) throw new ArgumentException("PID must be positive");

        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero)
            throw new Exception("cannot open process " + pid + " (err=" + Marshal.GetLastWin32Error() + ")");

        try
        {
            // GetProcessTimes confirms the handle refers to a queryable process; a process that
            // has exited while another handle keeps its object open has a nonzero exit time.
            long creationTime, exitTime, kernelTime, userTime;
            if (!GetProcessTimes(h, out creationTime, out exitTime, out kernelTime, out userTime))
                throw new Exception("cannot get process times for PID " + pid);
            if (exitTime != 0)
                throw new Exception("process " + pid + " has exited");

            // Also verify the EXE path if expected.
            try
            {
                // GetProcessById throws if no process has that ID. Every failure in this block,
                // including the path mismatch, is rethrown with a "cannot verify process EXE for
                // PID" prefix.
                using var proc = Process.GetProcessById(pid);
                string actualPath = GetMainModuleFileName(proc);
                // With no expected path, only the open and exit-time checks apply.
                if (!string.IsNullOrEmpty(expectedExePath))
                {
                    // Both paths are normalized with GetFullPath and compared case-insensitively,
                    // following Windows path rules.
                    string expected = Path.GetFullPath(expectedExePath);
                    string actual = Path.GetFullPath(actualPath);
                    if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("EXE path mismatch: expected "
                            + expected + ", got " + actual);
                }
            }
            catch (Exception e)
            {
                throw new Exception("cannot verify process EXE for PID " + pid
                    + ": " + e.Message);
            }
        }
        finally
        {
            // Runs on every exit path, including the throws above, so the handle from OpenProcess
            // is always closed.
            CloseHandle(h);
        }
    }

    private static string GetMainModuleFileName(Process proc)
    {
        // Use Process.MainModule.FileName; may fail on WoW64 or elevated
        // processes, so catch and return empty.
        try { return proc.MainModule.FileName; }
        catch { return ""; }
    }
}
