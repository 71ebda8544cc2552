/*
 * Holds the fixed wait timeout, strict parsing of UTC timestamps, the three-field process
 * identity, and the version-2 job descriptor. JobV2.Parse reads every field from a flat map using
 * dotted keys such as "old_process.pid". It checks each value and confirms that the old process
 * EXE lies under the install root. Only after all of that does it reject any key outside a fixed
 * allowed set. ToCanonicalJson writes the validated job back out as nested objects. The top-level
 * keys come out in ordinal order, and the target's activation host hash sits inside the "target"
 * object.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImpositionActivation
{
    /// <summary>
    /// Timeout constants for the activation orchestration.
    /// </summary>
    internal static class ActivationTimeoutPolicy
    {
        /// <summary>
        /// Default wait timeout for old process exit or candidate health verification.
        /// </summary>
        internal static TimeSpan WaitTimeout
        {
            // Main uses this value for two separate waits: the old process exit and the candidate
            // commit marker. Each wait gets its own full 90 seconds, so a slow run can spend about
            // 180 seconds in waits.
            get { return TimeSpan.FromSeconds(90); }
        }
    }

    /// <summary>
    /// Timestamp parsing for protocol JSON fields. Exact UTC RFC3339 only.
    /// </summary>
    internal static class ProtocolTimestamp
    {
        /// <summary>
        /// The 'T' and 'Z' are quoted literals, so no offset form can match. Each trailing F is
        /// optional, so the second pattern accepts zero to seven fractional digits. For example,
        /// ".5Z" and ".1234567Z" both parse, but eight digits fail.
        /// </summary>
        private static readonly string[] UtcFormats = new[]
        {
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"
        };

        /// <summary>
        /// Either returns a DateTime or throws an InvalidDataException that names the field and
        /// echoes the raw value. It never returns a default on bad input.
        /// </summary>
        internal static DateTime ParseUtc(string value, string fieldName)
        {
            DateTime dt;
            // The ordinal suffix test rejects lowercase "z" and any "+hh:mm" form before parsing
            // is tried. AssumeUniversal together with AdjustToUniversal gives the result Kind Utc,
            // with no shift from local time.
            if (string.IsNullOrEmpty(value) ||
                !value.EndsWith("Z", StringComparison.Ordinal) ||
                !DateTime.TryParseExact(value, UtcFormats, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal |
                    System.Globalization.DateTimeStyles.AdjustToUniversal, out dt))
            {
                throw new InvalidDataException(
                    "invalid " + fieldName + ": " + value);
            }
            // The value has Kind Utc, so a later ToString("o") writes it with a trailing "Z".
            return dt;
        }
    }

    /// <summary>
    /// Process identity used for identification.
    /// Three-field protocol: pid + creation_filetime + exe_path.
    /// </summary>
    internal struct ProcessIdentity
    {
        /// <summary>
        /// WaitForCommitMarker compares this value, together with CreationFiletime and the
        /// full-path form of ExePath, against the health marker. All three must match.
        /// </summary>
        internal int Pid;
        internal long CreationFiletime;
        internal string ExePath;

        /// <summary>
        /// The numbers are formatted with the invariant culture, so no group separators or
        /// culture-specific digits appear. Only ExePath goes through path escaping. Keys come out
        /// in the order pid, creation_filetime, exe_path.
        /// </summary>
        internal string ToCanonicalJson()
        {
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{{\"pid\":{0},\"creation_filetime\":{1},\"exe_path\":\"{2}\"}}",
                Pid, CreationFiletime,
                CanonicalJson.EscapePath(ExePath));
        }

        /// <summary>
        /// The prefix is joined directly to each key; for example, "old_process." reads
        /// "old_process.pid". No range checks happen here, because JobV2.Parse checks the values
        /// afterwards.
        /// </summary>
        internal static ProcessIdentity Parse(StrictJsonMap map, string prefix)
        {
            return new ProcessIdentity
            {
                Pid = map.GetInt(prefix + "pid"),
                CreationFiletime = map.GetLong(prefix + "creation_filetime"),
                ExePath = map.GetString(prefix + "exe_path")
            };
        }
    }

    /// <summary>
    /// Job V2 descriptor. All fields validated before use.
    /// </summary>
    internal sealed class JobV2
    {
        /// <summary>
        /// Any other schema_version, higher or lower, makes Parse throw.
        /// </summary>
        internal const int ExpectedSchemaVersion = 2;

        /// <summary>
        /// These fields are set only by Parse, after every check has passed.
        /// </summary>
        internal int SchemaVersion;
        internal string Product;
        internal string Token;
        internal JobVersionRef Source;
        internal JobVersionRef Target;
        internal string ActivationHostSha256;
        internal ProcessIdentity OldProcess;
        internal string SnapshotManifestSha256;
        internal DateTime CreatedAtUtc;

        /// <summary>
        /// Parse and validate job.json. Fail-closed on any unknown or missing field.
        /// </summary>
        internal static JobV2 Parse(string json, string installRoot)
        {
            // Values are looked up by dotted key, so nested job objects show up here as flat names
            // like "source.version".
            var map = StrictJson.Parse(json);

            // schema_version
            int sv = map.GetInt("schema_version");
            if (sv != ExpectedSchemaVersion)
                throw new InvalidDataException(
                    "job schema_version mismatch: expected " + ExpectedSchemaVersion + ", got " + sv);

            // The product string is accepted as read; it is only escaped when written back out by
            // ToCanonicalJson.
            string product = map.GetString("product");

            // token
            string token = map.GetString("token");
            // Unlike the SHA-256 fields, the token must be lowercase. "AB12…" with 64 characters
            // is rejected here, while the same digits in lowercase pass.
            if (!IsValidToken(token))
                throw new InvalidDataException("job token is not 64 lowercase hex: " + token);

            // source
            var source = JobVersionRef.Parse(map, "source.");

            // target
            var target = JobVersionRef.Parse(map, "target.");

            // target.activation_host_sha256
            string hostSha = map.GetString("target.activation_host_sha256");
            // Hex of either case is accepted here. ActivationHost compares this value to its own
            // hash case-insensitively.
            if (!IsValidSha256(hostSha))
                throw new InvalidDataException(
                    "target.activation_host_sha256 is not 64 hex: " + hostSha);

            // old_process
            var oldProc = ProcessIdentity.Parse(map, "old_process.");

            // snapshot_manifest_sha256
            string snapSha = map.GetString("snapshot_manifest_sha256");
            if (!IsValidSha256(snapSha))
                throw new InvalidDataException(
                    "snapshot_manifest_sha256 is not 64 hex: " + snapSha);

            // created_at_utc
            string createdStr = map.GetString("created_at_utc");
            // Exact UTC RFC3339 only, as for the other protocol timestamps: a value with an offset
            // or without a zone is refused.
            DateTime created = ProtocolTimestamp.ParseUtc(createdStr, "created_at_utc");

            // Validate old_process fields
            if (oldProc.Pid <= 0)
                throw new InvalidDataException("old_process pid must be positive");
            // A positive pid and a positive creation time are both required, so a zeroed identity
            // cannot name a live process.
            if (oldProc.CreationFiletime <= 0)
                throw new InvalidDataException("old_process creation_filetime must be positive");
            // The path must be rooted before the prefix check, or GetFullPath would resolve a
            // relative path against the current directory.
            if (string.IsNullOrEmpty(oldProc.ExePath) ||
                !Path.IsPathRooted(oldProc.ExePath))
                throw new InvalidDataException("old_process exe_path must be absolute");

            // install root prefix validation
            string normalizedRoot = Path.GetFullPath(installRoot)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The root is normalized to end in exactly one separator. For example, "C:\App\"
            // becomes "C:\App" and then "C:\App\". That way "C:\AppX\a.exe" does not count as
            // inside "C:\App".
            if (!PathStartsWith(oldProc.ExePath, normalizedRoot))
                throw new InvalidDataException(
                    "old_process exe_path outside install root: " + oldProc.ExePath);

            // Check for unexpected keys (fail-closed)
            var allowedKeys = new HashSet<string>(StringComparer.Ordinal)
            {
                "schema_version", "product", "token",
                "source.version", "source.tree_sha256",
                "target.version", "target.tree_sha256", "target.activation_host_sha256",
                "old_process.pid", "old_process.creation_filetime", "old_process.exe_path",
                "snapshot_manifest_sha256", "created_at_utc"
            };
            // This check runs after all field reads. A known field with a bad value therefore
            // reports its own error before any unknown key is reported.
            foreach (var key in map.Keys)
            {
                if (!allowedKeys.Contains(key))
                    throw new InvalidDataException("unknown job field: " + key);
            }

            // Built only after every check above has passed, so a JobV2 instance always holds
            // validated data.
            return new JobV2
            {
                SchemaVersion = sv,
                Product = product,
                Token = token,
                Source = source,
                Target = target,
                ActivationHostSha256 = hostSha,
                OldProcess = oldProc,
                SnapshotManifestSha256 = snapSha,
                CreatedAtUtc = created
            };
        }

        /// <summary>
        /// Serialize to canonical JSON.
        /// </summary>
        internal string ToCanonicalJson()
        {
            // Top-level keys are written in ordinal order: created_at_utc, old_process, product,
            // schema_version, snapshot_manifest_sha256, source, target, token.
            var sb = new System.Text.StringBuilder();
            sb.Append('{');
            // The "o" format on a Utc value always writes seven fractional digits and "Z". An
            // input of "…:00Z" therefore comes back as "…:00.0000000Z".
            sb.Append("\"created_at_utc\":\"").Append(CreatedAtUtc.ToString("o")).Append('"');
            sb.Append(",\"old_process\":").Append(OldProcess.ToCanonicalJson());
            sb.Append(",\"product\":\"").Append(CanonicalJson.EscapeJson(Product)).Append('"');
            sb.Append(",\"schema_version\":").Append(SchemaVersion);
            sb.Append(",\"snapshot_manifest_sha256\":\"").Append(SnapshotManifestSha256).Append('"');
            sb.Append(",\"source\":").Append(Source.ToCanonicalJson());
            // This builds the target object here instead of using Target.ToCanonicalJson, so that
            // activation_host_sha256 is nested with tree_sha256 and version, matching the
            // "target." keys that were parsed.
            sb.Append(",\"target\":").Append(TargetWithActivationHostToCanonicalJson());
            sb.Append(",\"token\":\"").Append(Token).Append('"');
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// The keys are in ordinal order. Only the version is escaped; both hashes were checked as
        /// hex by Parse.
        /// </summary>
        private string TargetWithActivationHostToCanonicalJson()
        {
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{{\"activation_host_sha256\":\"{0}\",\"tree_sha256\":\"{1}\",\"version\":\"{2}\"}}",
                ActivationHostSha256, Target.TreeSha256, CanonicalJson.EscapeJson(Target.Version));
        }

        // ---- validation helpers ----

        internal static bool IsValidToken(string t)
        {
            // Rejects null, empty and any length other than 64 before scanning the characters.
            if (string.IsNullOrEmpty(t) || t.Length != 64) return false;
            foreach (char c in t)
            {
                // Only '0'–'9' and 'a'–'f' pass; one uppercase letter or a 'g' anywhere makes the
                // token invalid.
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return false;
            }
            return true;
        }

        private static bool IsValidSha256(string s)
        {
            // Same length rule as the token, but the character check below also admits 'A'–'F'.
            if (string.IsNullOrEmpty(s) || s.Length != 64) return false;
            foreach (char c in s)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') ||
                      (c >= 'A' && c <= 'F')))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The prefix must already be normalized and end with a separator; Parse builds it that
        /// way.
        /// </summary>
        private static bool PathStartsWith(string path, string prefix)
        {
            string normalizedPath = Path.GetFullPath(path);
            // GetFullPath resolves ".." segments first. For example, "C:\App\..\Other\x.exe"
            // becomes "C:\Other\x.exe" and fails against "C:\App\". The comparison ignores case.
            return normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
