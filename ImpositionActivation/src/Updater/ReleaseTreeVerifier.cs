/*
 * Checks an unpacked version directory against its release-files.json manifest in one of two ways.
 * Verify requires the manifest's canonical SHA-256 to equal the expected tree hash, then walks
 * every file on disk and rejects extra, missing, resized or differently hashed files.
 * VerifyWithCache first tries TryVerifyByMetadata, which relies on a cache of relative paths and
 * last-write times from an earlier full pass and re-hashes only the given critical files. If that
 * fails or throws, or the force environment variable is set, it runs Verify and then rewrites the
 * cache, which is tied to one tree hash and one schema version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Updater;

// Verifies that a version directory matches its release-files.json tree hash.
// Also provides a fast verification path using a cache of path+mtime entries
// so repeated checks avoid re-hashing large files.
internal static class ReleaseTreeVerifier {
    /// <summary>
    /// A cache with any other schema_version makes LoadCache return null, which forces a full
    /// verification.
    /// </summary>
    internal const int CacheSchemaVersion = 1;
    internal const string CacheFileName = "tree-verify-cache.json";
    internal const string ForceFullVerifyEnv = "IMPOSITION_FORCE_TREE_VERIFY";

    /// <summary>
    /// Passed to RequireKeys, so the cache root must have exactly these keys; an extra or missing
    /// key throws, and VerifyWithCache turns that into a full verification.
    /// </summary>
    private static readonly HashSet<string> CacheRootKeys = new HashSet<string> {
        "schema_version", "tree_sha256", "files"
    };
    private static readonly HashSet<string> CacheFileKeys = new HashSet<string> {
        "path", "mtime"
    };

    // ---- Full verification path ----

    private struct FileEntry {
        /// <summary>
        /// Path is relative to the version directory with forward slashes, matching disk paths only
        /// after backslashes are replaced.
        /// </summary>
        internal string Path;
        internal long Size;
        internal string Sha256;
    }

    // Verifies that the version directory matches release-files.json.
    internal static void Verify(string versionDir, string expectedTreeSha256) {
        if (string.IsNullOrEmpty(versionDir)) throw new ArgumentException("versionDir is required");
        if (!Directory.Exists(versionDir)) throw new Exception("version directory does not exist: " + versionDir);

        string manifestPath = Path.Combine(versionDir, "release-files.json");
        if (!File.Exists(manifestPath)) throw new Exception("release-files.json not found in " + versionDir);

        // The tree hash covers the whole parsed manifest, including every size and sha256, so once
        // it matches, the per-file values below can be relied on.
        string json = File.ReadAllText(manifestPath, Encoding.UTF8);
        Dictionary<string, object> jsonObj = StrictJson.Parse(json);
        string actualTreeSha = CanonicalJson.HashSHA256(jsonObj);
        if (!actualTreeSha.Equals(expectedTreeSha256, StringComparison.OrdinalIgnoreCase)) {
            throw new Exception("tree sha256 mismatch: expected " + expectedTreeSha256
                + ", got " + actualTreeSha);
        }

        object filesObj;
        if (!jsonObj.TryGetValue("files", out filesObj)) {
            throw new Exception("release-files.json missing files array");
        }

        List<FileEntry> files = GetFileList(filesObj);

        Dictionary<string, FileEntry> fileMap = new Dictionary<string, FileEntry>();
        foreach (FileEntry f in files) fileMap[f.Path] = f;

        // Collects every relative path seen on disk so the loop after the walk can find manifest
        // entries that have no file.
        HashSet<string> matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string[] allFiles = Directory.GetFiles(versionDir, "*", SearchOption.AllDirectories);
        foreach (string fullPath in allFiles) {
            string rel = MakeRelativePath(versionDir, fullPath);
            // The manifest is skipped because it cannot list itself; it is covered by the tree
            // hash above.
            if (string.Equals(rel, "release-files.json", StringComparison.OrdinalIgnoreCase)) continue;
            rel = rel.Replace('\\', '/');
            matched.Add(rel);
            FileEntry entry;
            if (!fileMap.TryGetValue(rel, out entry)) throw new Exception("unexpected extra file: " + rel);

            FileInfo info = new FileInfo(fullPath);
            // Size is checked before hashing, so a file of the wrong length fails without being
            // read.
            if (info.Length != entry.Size) {
                throw new Exception("size mismatch for " + rel + ": expected "
                    + entry.Size + ", got " + info.Length);
            }

            string fileHash = ComputeSha256(fullPath);
            if (!fileHash.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) {
                throw new Exception("sha256 mismatch for " + rel);
            }
        }

        foreach (FileEntry f in files) {
            if (!matched.Contains(f.Path)) throw new Exception("missing file: " + f.Path);
        }
    }

    /// <summary>
    /// Each element must be an object with exactly path, size and sha256; size goes through
    /// RequireLong so files of 2 GB or more parse. Manifest order is kept.
    /// </summary>
    private static List<FileEntry> GetFileList(object filesObj) {
        List<FileEntry> result = new List<FileEntry>();
        object[] arr = filesObj as object[];
        if (arr == null) throw new Exception("files must be an array");
        foreach (object fObj in arr) {
            Dictionary<string, object> fDict = StrictJson.RequireObject(fObj, "file entry");
            StrictJson.RequireKeys(fDict, new string[] { "path", "size", "sha256" });
            result.Add(new FileEntry {
                Path = StrictJson.RequireString(fDict["path"], "path"),
                Size = StrictJson.RequireLong(fDict["size"], "size"),
                Sha256 = StrictJson.RequireString(fDict["sha256"], "sha256"),
            });
        }
        return result;
    }

    /// <summary>
    /// Strips the base plus one separator: a base ending in "1.2.3\" is trimmed to end in "1.2.3",
    /// and a file "...\1.2.3\bin\app.exe" yields "bin\app.exe".
    /// </summary>
    private static string MakeRelativePath(string baseDir, string fullPath) {
        string baseNorm = Path.GetFullPath(baseDir).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string fileNorm = Path.GetFullPath(fullPath);
        return fileNorm.Substring(baseNorm.Length + 1);
    }

    /// <summary>
    /// Streams the file into SHA-256 and returns 64 lowercase hex characters, which callers compare
    /// case-insensitively.
    /// </summary>
    private static string ComputeSha256(string filePath) {
        using (var sha = SHA256.Create()) {
            using (FileStream fs = File.OpenRead(filePath)) {
                byte[] hash = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    // ---- Fast verification path with cache ----

    internal enum VerifyMode {
        /// <summary>
        /// Full means Verify ran and a cache rewrite was attempted; Metadata means the cached path
        /// and last-write times were accepted without hashing every file.
        /// </summary>
        Full,
        Metadata,
    }

    /// <summary>
    /// Either returns a mode or lets Verify's exception escape; a successful return always means
    /// one of the two checks passed.
    /// </summary>
    internal static VerifyMode VerifyWithCache(string versionDir, string expectedTreeSha256,
        string cachePath, string[] criticalRelativePaths) {
        if (!ForceFullVerify()) {
            bool metadataOk;
            try {
                metadataOk = TryVerifyByMetadata(versionDir, expectedTreeSha256, cachePath, criticalRelativePaths);
            } catch {
                metadataOk = false;
            }
            if (metadataOk) return VerifyMode.Metadata;
        }

        // Verify throws on any mismatch, so the cache below is written only after a full pass
        // succeeds.
        Verify(versionDir, expectedTreeSha256);
        TryWriteCache(versionDir, expectedTreeSha256, cachePath);
        return VerifyMode.Full;
    }

    /// <summary>
    /// After trimming, "1", "true" or "yes" in any case forces a full pass, so " TRUE " does; an
    /// unset variable, "0" or "no" does not.
    /// </summary>
    private static bool ForceFullVerify() {
        string value = Environment.GetEnvironmentVariable(ForceFullVerifyEnv);
        if (string.IsNullOrEmpty(value)) return false;
        value = value.Trim();
        return value.Equals("1", StringComparison.Ordinal)
            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ordinary mismatches return false; malformed JSON throws and is caught in VerifyWithCache.
    /// </summary>
    private static bool TryVerifyByMetadata(string versionDir, string expectedTreeSha256,
        string cachePath, string[] criticalRelativePaths) {
        if (string.IsNullOrEmpty(versionDir) || string.IsNullOrEmpty(cachePath)) return false;
        if (!Directory.Exists(versionDir)) return false;

        string manifestPath = Path.Combine(versionDir, "release-files.json");
        if (!File.Exists(manifestPath) || !File.Exists(cachePath)) return false;

        // The manifest is re-hashed on every call because the sizes and critical hashes below are
        // trusted only once the tree hash matches.
        Dictionary<string, object> jsonObj = StrictJson.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
        string actualTreeSha = CanonicalJson.HashSHA256(jsonObj);
        if (!actualTreeSha.Equals(expectedTreeSha256, StringComparison.OrdinalIgnoreCase)) return false;

        object filesObj;
        if (!jsonObj.TryGetValue("files", out filesObj)) return false;
        List<FileEntry> files = GetFileList(filesObj);
        Dictionary<string, FileEntry> fileMap = new Dictionary<string, FileEntry>(StringComparer.Ordinal);
        foreach (FileEntry f in files) fileMap[f.Path] = f;

        Dictionary<string, string> cachedMtimes = LoadCache(cachePath, expectedTreeSha256);
        // Together with the lookup at 187 and the matched count at 192, this equality makes the
        // cache, manifest and disk path sets identical.
        if (cachedMtimes == null || cachedMtimes.Count != fileMap.Count) return false;

        FileInfo[] allInfos = new DirectoryInfo(versionDir).GetFiles("*", SearchOption.AllDirectories);
        HashSet<string> matched = new HashSet<string>(StringComparer.Ordinal);
        foreach (FileInfo info in allInfos) {
            string rel = MakeRelativePath(versionDir, info.FullName).Replace('\\', '/');
            if (string.Equals(rel, "release-files.json", StringComparison.OrdinalIgnoreCase)) continue;

            FileEntry entry;
            if (!fileMap.TryGetValue(rel, out entry)) return false;
            if (info.Length != entry.Size) return false;

            string cachedMtime;
            if (!cachedMtimes.TryGetValue(rel, out cachedMtime)) return false;
            // The round-trip timestamp is compared as an exact string, so a change of even one
            // tick in last-write time rejects the cache.
            if (!string.Equals(cachedMtime, FormatMtime(info), StringComparison.Ordinal)) return false;
            // A second disk path mapping to the same relative path rejects the cache.
            if (!matched.Add(rel)) return false;
        }

        if (matched.Count != fileMap.Count) return false;

        // Critical files are re-hashed whatever their timestamps; each path must be spelled
        // exactly as in the manifest, with forward slashes and the same case. Empty entries are
        // skipped, and a null array skips this step.
        if (criticalRelativePaths != null) {
            for (int i = 0; i < criticalRelativePaths.Length; i++) {
                string rel = criticalRelativePaths[i];
                if (string.IsNullOrEmpty(rel)) continue;
                FileEntry entry;
                if (!fileMap.TryGetValue(rel, out entry)) return false;

                string full = Path.Combine(versionDir, rel);
                if (!File.Exists(full)) return false;
                if (!string.Equals(ComputeSha256(full), entry.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            }
        }

        return true;
    }

    // ---- Cache read/write ----

    private static Dictionary<string, string> LoadCache(string cachePath, string expectedTreeSha256) {
        // Returns null for a well-formed but stale cache (other schema or tree) and throws when
        // keys or types are wrong.
        Dictionary<string, object> root = StrictJson.Parse(AtomicJsonFile.ReadOrBackup(cachePath));
        StrictJson.RequireKeys(root, CacheRootKeys);

        int schemaVersion = StrictJson.RequireInt(root["schema_version"], "schema_version");
        if (schemaVersion != CacheSchemaVersion) return null;

        string treeSha256 = StrictJson.RequireString(root["tree_sha256"], "tree_sha256");
        if (!string.Equals(treeSha256, expectedTreeSha256, StringComparison.OrdinalIgnoreCase)) return null;

        object[] arr = root["files"] as object[];
        if (arr == null) return null;

        Dictionary<string, string> cached = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < arr.Length; i++) {
            Dictionary<string, object> item = StrictJson.RequireObject(arr[i], "cache entry");
            StrictJson.RequireKeys(item, CacheFileKeys);
            string relPath = StrictJson.RequireString(item["path"], "path");
            string mtime = StrictJson.RequireString(item["mtime"], "mtime");
            // An empty or repeated path rejects the whole cache instead of keeping either entry.
            if (relPath.Length == 0 || cached.ContainsKey(relPath)) return null;
            cached[relPath] = mtime;
        }

        return cached;
    }

    /// <summary>
    /// Records the current disk state, minus the manifest, under the tree hash just verified.
    /// </summary>
    private static void TryWriteCache(string versionDir, string expectedTreeSha256, string cachePath) {
        if (string.IsNullOrEmpty(cachePath)) return;

        try {
            FileInfo[] allInfos = new DirectoryInfo(versionDir).GetFiles("*", SearchOption.AllDirectories);
            List<object> entries = new List<object>(allInfos.Length);
            for (int i = 0; i < allInfos.Length; i++) {
                FileInfo info = allInfos[i];
                string rel = MakeRelativePath(versionDir, info.FullName).Replace('\\', '/');
                if (string.Equals(rel, "release-files.json", StringComparison.OrdinalIgnoreCase)) continue;

                Dictionary<string, object> entry = new Dictionary<string, object>();
                entry["path"] = rel;
                entry["mtime"] = FormatMtime(info);
                entries.Add(entry);
            }

            // Ordinal sorting by path makes the same directory state produce the same file content
            // whatever order the directory enumeration returns.
            entries.Sort(CompareCacheEntriesByPath);

            Dictionary<string, object> root = new Dictionary<string, object>();
            root["schema_version"] = CacheSchemaVersion;
            root["tree_sha256"] = expectedTreeSha256;
            root["files"] = entries.ToArray();

            string content = Encoding.UTF8.GetString(CanonicalJson.Serialize(root));
            // The cache path plus ".bak" is passed as the backup path.
            AtomicJsonFile.Replace(cachePath, content, cachePath + ".bak");
        } catch {
            // Cache write failures should not affect the installed payload.
        }
    }

    private static int CompareCacheEntriesByPath(object left, object right) {
        Dictionary<string, object> a = (Dictionary<string, object>)left;
        Dictionary<string, object> b = (Dictionary<string, object>)right;
        return string.CompareOrdinal((string)a["path"], (string)b["path"]);
    }

    /// <summary>
    /// The round-trip "o" format keeps full tick precision, so the string changes whenever the UTC
    /// last-write time does.
    /// </summary>
    private static string FormatMtime(FileInfo info) {
        return info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture);
    }
}
