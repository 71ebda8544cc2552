/*
 * Checks, restores and removes a snapshot of two user data files kept under an update job
 * directory. VerifyManifest first checks the manifest's raw bytes against an expected SHA-256. It
 * then parses the manifest strictly, requiring its token to equal the job directory name, and
 * checks each snapshotted file's size and hash. RestoreSnapshot copies those files back into the
 * data directory, deletes files that did not exist when the snapshot was taken, and re-hashes both
 * source and copy. Every path is resolved and must stay under its root. CleanupSnapshot deletes
 * the snapshot directory and then the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ImpositionActivation;

/// <summary>
/// Reads, verifies, restores and cleans the data snapshot taken during a
/// critical update.
/// </summary>
internal static class DataSnapshotRecovery
{
    /// <summary>
    /// Reads the snapshot manifest from the job directory and verifies
    /// its integrity against the expected SHA-256.
    /// Each registered file is also verified against its manifest entry.
    /// </summary>
    internal static SnapshotManifest VerifyManifest(string jobDir, string expectedSha256)
    {
        string manifestPath = Path.Combine(jobDir, "snapshot_manifest.json");
        if (!File.Exists(manifestPath))
            throw new InvalidDataException("snapshot_manifest.json not found");

        // The raw file is hashed before parsing, so no field is read from a manifest that fails
        // the check. The comparison is ordinal against lowercase hex, so the expected value must
        // be lowercase too.
        string actualSha = FileSha256(manifestPath);
        if (!string.Equals(actualSha, expectedSha256, StringComparison.Ordinal))
            throw new InvalidDataException(
                "snapshot_manifest SHA-256 mismatch: expected " + expectedSha256 +
                ", got " + actualSha);

        string manifestText = File.ReadAllText(manifestPath, Encoding.UTF8);

        // Compare the token only after the hash above has proven the manifest,
        // and require it to equal the name of the job directory being recovered.
        string fullJobDir = Path.GetFullPath(jobDir);
        string actualJobId = Path.GetFileName(fullJobDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        SnapshotManifest manifest = SnapshotManifest.Parse(manifestText, actualJobId);

        string snapshotRoot = Path.Combine(jobDir, "snapshot");
        foreach (SnapshotEntry entry in manifest.Files)
        {
            string fullPath = Path.Combine(snapshotRoot, entry.RelativePath);
            // Containment is checked before the Existed skip, so entries for absent files are
            // path-checked too.
            EnsureContained(snapshotRoot, fullPath);
            // A file that did not exist at snapshot time has no copy to check.
            if (!entry.Existed) continue;
            if (!File.Exists(fullPath))
                throw new InvalidDataException("snapshot file missing: " + fullPath);

            FileInfo fi = new FileInfo(fullPath);
            // Size is compared before hashing, so a truncated or padded copy is rejected without
            // reading all of it.
            if (fi.Length != entry.OriginalSize)
                throw new InvalidDataException(
                    "snapshot file size mismatch: " + fullPath + " expected " +
                    entry.OriginalSize + ", got " + fi.Length);

            string fileSha = FileSha256(fullPath);
            if (!string.Equals(fileSha, entry.Sha256, StringComparison.Ordinal))
                throw new InvalidDataException(
                    "snapshot file SHA-256 mismatch: " + fullPath + " expected " +
                    entry.Sha256 + ", got " + fileSha);
        }

        return manifest;
    }

    /// <summary>
    /// Restores the snapshot files into the data directory.  For files that
    /// did not exist originally, they are removed (restoring the absence).
    /// Returns the number of files restored.
    /// </summary>
    internal static int RestoreSnapshot(string jobDir, SnapshotManifest manifest, string dataDir)
    {
        // The manifest is expected to come from VerifyManifest. Each source is still re-hashed
        // just before copying, in case it changed after verification.
        string snapshotRoot = Path.Combine(jobDir, "snapshot");
        int restored = 0;
        foreach (SnapshotEntry entry in manifest.Files)
        {
            string srcPath = Path.Combine(snapshotRoot, entry.RelativePath);
            string dstPath = Path.Combine(dataDir, entry.RelativePath);

            EnsureContained(snapshotRoot, srcPath);
            // Both ends must resolve inside their roots before any delete or copy happens.
            EnsureContained(dataDir, dstPath);

            if (!entry.Existed)
            {
                // File did not exist before the migration; remove whatever
                // the new version may have written.
                if (File.Exists(dstPath)) File.Delete(dstPath);
            }
            else
            {
                string srcSha = FileSha256(srcPath);
                if (!string.Equals(srcSha, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("snapshot file SHA-256 mismatch before restore: " + srcPath + " expected " + entry.Sha256 + ", got " + srcSha);
                string dstDir = Path.GetDirectoryName(dstPath);
                if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);
                // Overwrite is on because the migrated version of the file normally exists. Its
                // parent directory is created first in case it was removed.
                File.Copy(srcPath, dstPath, true);
                // Hashing the copy catches a destination that differs from the snapshot after the
                // copy.
                string restoredSha = FileSha256(dstPath);
                if (!string.Equals(restoredSha, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("restored file SHA-256 mismatch: " + dstPath + " expected " + entry.Sha256 + ", got " + restoredSha);
                // Only copied files are counted. Example: one existing and one absent entry give
                // 1, even though the absent one may have been deleted.
                restored++;
            }
        }
        return restored;
    }

    /// <summary>
    /// Removes the snapshot directory after a successful rollback or update.
    /// </summary>
    internal static void CleanupSnapshot(string jobDir)
    {
        // The snapshot directory is removed before the manifest. If that deletion throws, the
        // manifest is left in place.
        string snapshotDir = Path.Combine(jobDir, "snapshot");
        if (Directory.Exists(snapshotDir))
            Directory.Delete(snapshotDir, true);

        // Also remove the manifest itself.
        string manifestPath = Path.Combine(jobDir, "snapshot_manifest.json");
        if (File.Exists(manifestPath))
            File.Delete(manifestPath);
    }

    private static void EnsureContained(string root, string candidate)
    {
        string fullRoot = Path.GetFullPath(root);
        // Adding a separator makes the prefix match whole directories only. Example: root
        // "C:\j\snapshot" does not accept "C:\j\snapshot2\x".
        string rootPrefix = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullCandidate = Path.GetFullPath(candidate);
        if (!fullCandidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("snapshot path escapes its root: " + candidate);
    }

    private static string FileSha256(string path)
    {
        using (FileStream fs = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(fs);
            return BytesToHex(hash);
        }
    }

    private static string BytesToHex(byte[] bytes)
    {
        StringBuilder sb = new StringBuilder(bytes.Length * 2);
        // Each byte becomes two lowercase hex digits. A 32-byte SHA-256 gives 64 characters, the
        // same form IsLowerHex64 accepts.
        foreach (byte b in bytes) sb.AppendFormat("{0:x2}", b);
        return sb.ToString();
    }
}

/// <summary>
/// Parse is the only code that sets Token and fills Files. An instance made with the constructor
/// has a null token and no entries.
/// </summary>
internal sealed class SnapshotManifest
{
    internal string Token { get; private set; }
    internal List<SnapshotEntry> Files { get; private set; }

    internal SnapshotManifest()
    {
        Files = new List<SnapshotEntry>();
    }

    internal static SnapshotManifest Parse(string json)
    {
        // Passing null skips the token comparison, so any well-formed token is accepted.
        return Parse(json, null);
    }

    internal static SnapshotManifest Parse(string json, string expectedToken)
    {
        StrictJsonMap root = StrictJson.Parse(json);
        // The key set must match exactly, so an extra field fails parsing just like a missing one.
        RequireExactKeys(root, new string[] { "schema_version", "token", "complete", "files" }, "snapshot_manifest");
        if (root.GetInt("schema_version") != 1) throw new InvalidDataException("unsupported snapshot schema_version");
        string token = root.GetString("token");
        if (!IsLowerHex64(token)) throw new InvalidDataException("snapshot token must be 64 lowercase hexadecimal characters");
        if (expectedToken != null && !string.Equals(token, expectedToken, StringComparison.Ordinal)) throw new InvalidDataException("snapshot token does not match job directory");
        if (!root.GetBool("complete")) throw new InvalidDataException("snapshot manifest is incomplete");
        StrictJsonMap[] files = root.GetObjectArray("files");
        // The count must equal AllowedPaths (two). Together with the allowed-path and duplicate
        // checks below, this means each allowed path appears exactly once.
        if (files.Length != AllowedPaths.Length) throw new InvalidDataException("snapshot manifest must contain exactly two critical paths");

        SnapshotManifest manifest = new SnapshotManifest();
        manifest.Token = token;
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (StrictJsonMap file in files)
        {
            RequireExactKeys(file, new string[] { "rel_path", "existed", "size", "sha256" }, "snapshot entry");
            string path = file.GetString("rel_path");
            if (Array.IndexOf(AllowedPaths, path) < 0) throw new InvalidDataException("unexpected snapshot path: " + path);
            if (!seen.Add(path)) throw new InvalidDataException("duplicate snapshot path: " + path);
            bool existed = file.GetBool("existed");
            long size = file.GetLong("size");
            string sha = file.GetString("sha256");
            if (existed)
            {
                // An entry for an existing file needs a size of zero or more and a 64-character
                // lowercase hex hash.
                if (size < 0 || !IsLowerHex64(sha)) throw new InvalidDataException("existing snapshot entry requires non-negative size and SHA-256");
            }
            else if (size != 0 || sha.Length != 0)
            {
                // An entry for an absent file must carry size 0 and an empty hash, so it cannot
                // describe content.
                throw new InvalidDataException("absent snapshot entry requires size 0 and empty SHA-256");
            }
            manifest.Files.Add(new SnapshotEntry { RelativePath = path, Existed = existed, OriginalSize = size, Sha256 = sha });
        }

        foreach (string required in AllowedPaths)
        {
            // Every allowed path must be present, so neither data file can be left out of the
            // snapshot.
            if (!seen.Contains(required)) throw new InvalidDataException("missing snapshot path: " + required);
        }
        return manifest;
    }

    private static void RequireExactKeys(StrictJsonMap map, string[] expected, string context)
    {
        HashSet<string> actual = new HashSet<string>(map.Keys, StringComparer.Ordinal);
        // Comparing the count first catches unexpected extra keys. The loop then catches wrong
        // names when the count happens to match.
        if (actual.Count != expected.Length) throw new InvalidDataException(context + " field mismatch");
        foreach (string key in expected)
        {
            if (!actual.Contains(key)) throw new InvalidDataException(context + " field mismatch");
        }
    }

    private static bool IsLowerHex64(string value)
    {
        if (value == null || value.Length != 64) return false;
        foreach (char ch in value)
        {
            // Only digits and a to f are accepted. Uppercase hex fails.
            if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
        }
        return true;
    }

    /// <summary>
    /// These relative paths use forward slashes and are combined with both the snapshot root and
    /// the data directory.
    /// </summary>
    private static readonly string[] AllowedPaths = new string[] { "presets/user_settings.json", "presets/notice_state.json" };
}

/// <summary>
/// Existed false means restore deletes the file. OriginalSize and Sha256 are then 0 and an empty
/// string, as Parse enforces.
/// </summary>
internal sealed class SnapshotEntry
{
    internal string RelativePath { get; set; }
    internal bool Existed { get; set; }
    internal long OriginalSize { get; set; }
    internal string Sha256 { get; set; }
}
