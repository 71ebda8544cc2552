/*
 * Defines the version-2 JSON records for update activation and the directory layout they live in.
 * The records are a job status, a pending-activation record, a health marker and a
 * version/tree-hash reference. Each Parse runs StrictJson.Parse into a map whose nested members
 * are read by dotted keys. It then rejects any key outside a fixed set and any missing required
 * key, checks every value's shape, and only then builds the object, throwing InvalidDataException
 * on the first failure. Each ToCanonicalJson writes keys in ordinal order with no whitespace;
 * UpdateStatusV2 re-validates before writing, while the other writers emit fields as they stand.
 * InstallLayoutV2 maps a root directory to the paths of these files.
 */
namespace ImpositionActivation;

/// <summary>
/// Pairs a semver string with a 64-hex-digit tree hash; its static validators are also used by
/// PendingV2 and HealthMarkerV2.
/// </summary>
internal sealed class JobVersionRef
{
    internal string Version;
    internal string TreeSha256;

    /// <summary>
    /// The prefix is concatenated directly onto the key names, so it must carry its own separator:
    /// prefix "target." reads "target.version" and "target.tree_sha256". Both strings are read
    /// before either is checked, and each error message names the full prefixed key.
    /// </summary>
    internal static JobVersionRef Parse(StrictJsonMap map, string prefix)
    {
        var result = new JobVersionRef();
        result.Version = map.GetString(prefix + "version");
        result.TreeSha256 = map.GetString(prefix + "tree_sha256");
        if (!IsValidSemver(result.Version))
            throw new System.IO.InvalidDataException("invalid semver at " + prefix + "version: " + result.Version);
        if (!IsValidSha256(result.TreeSha256))
            throw new System.IO.InvalidDataException("invalid sha256 at " + prefix + "tree_sha256: " + result.TreeSha256);
        return result;
    }

    /// <summary>
    /// Keys are in ordinal order (tree_sha256 before version). The hash is written unescaped
    /// because IsValidSha256 limits it to hex digits, while Version goes through EscapeJson. The
    /// doubled braces are literal braces in string.Format.
    /// </summary>
    internal string ToCanonicalJson()
    {
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{{\"tree_sha256\":\"{0}\",\"version\":\"{1}\"}}",
            TreeSha256,
            CanonicalJson.EscapeJson(Version));
    }

    /// <summary>
    /// Accepts exactly three dot-separated, non-empty, all-digit parts: "1.2.3" and "0.10.0" pass,
    /// while "1.2", "1.02.3", "1.2.3-rc" and "1..3" fail. There is no numeric range limit, so a
    /// part may hold any number of digits.
    /// </summary>
    internal static bool IsValidSemver(string v)
    {
        if (string.IsNullOrEmpty(v)) return false;
        var parts = v.Split('.');
        if (parts.Length != 3) return false;
        foreach (var part in parts)
        {
            // A part may start with '0' only when it is the single character "0", so "0" passes
            // and "01" fails.
            if (part.Length == 0 || (part.Length > 1 && part[0] == '0')) return false;
            foreach (var ch in part)
            {
                // char.IsDigit accepts any Unicode decimal digit, whereas UpdateStatusV2's own
                // copy of this rule accepts only ASCII '0' to '9'.
                if (!char.IsDigit(ch)) return false;
            }
        }
        return true;
    }

    internal static bool IsValidSha256(string s)
    {
        // A SHA-256 digest is 32 bytes, which is 64 hex characters. Upper- and lower-case letters
        // are both accepted, even mixed within one value, and the string is stored as given, not
        // normalised.
        if (string.IsNullOrEmpty(s) || s.Length != 64) return false;
        foreach (var ch in s)
        {
            if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F')))
                return false;
        }
        return true;
    }
}

/// <summary>
/// Status snapshot for one operation. Every one of its twenty fields is required on parse, and the
/// same rules are enforced on every parse and before every serialisation.
/// </summary>
internal sealed class UpdateStatusV2
{
    /// <summary>
    /// Parse and ToCanonicalJson both go through Validate, so a status carrying any other schema
    /// version can be neither read nor written.
    /// </summary>
    internal const int ExpectedSchemaVersion = 2;
    internal int SchemaVersion;
    internal string OperationId;
    internal string Mode;
    internal string State;
    internal string Phase;
    internal string SourceVersion;
    internal string TargetVersion;
    internal string ProgressMode;
    internal double Progress;
    internal long CompletedBytes;
    internal long TotalBytes;
    internal string[] BusyReasons;
    internal string ErrorCode;
    internal string ErrorMessage;
    internal bool Retryable;
    internal bool RepairRequired;
    internal string[] AllowedActions;
    internal string ReleaseNotes;
    internal System.DateTime UpdatedAtUtc;
    internal bool Acknowledged;

    /// <summary>
    /// Stops at the first violated rule and throws InvalidDataException. The four reassignments
    /// below store back the very values passed in, because those helpers return their input
    /// unchanged after checking it.
    /// </summary>
    internal void Validate()
    {
        if (SchemaVersion != ExpectedSchemaVersion)
            throw new System.IO.InvalidDataException("status schema_version mismatch");
        if (!JobV2.IsValidToken(OperationId))
            throw new System.IO.InvalidDataException("status operation_id is not 64 lowercase hex");
        RequireMember(ValidModes, Mode, "mode");
        RequireMember(ValidStates, State, "state");
        RequireMember(ValidPhases, Phase, "phase");
        if (!IsValidSemver(SourceVersion))
            throw new System.IO.InvalidDataException("invalid source_version: " + SourceVersion);
        if (!IsValidSemver(TargetVersion))
            throw new System.IO.InvalidDataException("invalid target_version: " + TargetVersion);
        RequireMember(ValidProgressModes, ProgressMode, "progress_mode");
        // NaN fails every comparison, so it needs its own test to be rejected. The accepted range
        // is inclusive: 0 and 1 both pass, while 1.0000001 and -0.0001 fail.
        if (double.IsNaN(Progress) ||
            double.IsInfinity(Progress) ||
            Progress < 0 ||
            Progress > 1)
        {
            throw new System.IO.InvalidDataException("progress must be between 0 and 1");
        }
        if (CompletedBytes < 0)
            throw new System.IO.InvalidDataException("completed_bytes must not be negative");
        if (TotalBytes < 0)
            throw new System.IO.InvalidDataException("total_bytes must not be negative");
        // A total of 0 switches this check off, so completed 500 with total 0 passes. Completed
        // 150 with total 100 throws, and completed 100 with total 100 passes.
        if (TotalBytes > 0 && CompletedBytes > TotalBytes)
            throw new System.IO.InvalidDataException("completed_bytes exceeds total_bytes");
        // Busy reasons may be any distinct non-empty strings (null allowed set), whereas allowed
        // actions must also come from ValidActions.
        BusyReasons = ValidateStringArray(BusyReasons, null, "busy_reasons");
        // Only null is rejected here; an empty error code, error message or release notes string
        // is valid.
        ErrorCode = RequireString(ErrorCode, "error_code");
        ErrorMessage = RequireString(ErrorMessage, "error_message");
        AllowedActions = ValidateStringArray(AllowedActions, ValidActions, "allowed_actions");
        ReleaseNotes = RequireString(ReleaseNotes, "release_notes");
        // Parse always yields Kind Utc. A status built in code with a Local or Unspecified
        // timestamp fails here, and so cannot be serialised.
        if (UpdatedAtUtc.Kind != System.DateTimeKind.Utc)
            throw new System.IO.InvalidDataException("updated_at_utc must be UTC");
    }

    /// <summary>
    /// Validate runs first, so an invalid status throws instead of being written. Keys are appended
    /// in ordinal order; a new field must be inserted at its sorted position to keep that order.
    /// </summary>
    internal string ToCanonicalJson()
    {
        Validate();
        var sb = new System.Text.StringBuilder();
        sb.Append('{');
        sb.Append("\"acknowledged\":").Append(Acknowledged ? "true" : "false");
        sb.Append(",\"allowed_actions\":").Append(StringArrayToJson(AllowedActions));
        sb.Append(",\"busy_reasons\":").Append(StringArrayToJson(BusyReasons));
        sb.Append(",\"completed_bytes\":").Append(CompletedBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(",\"error_code\":\"").Append(CanonicalJson.EscapeJson(ErrorCode)).Append('"');
        sb.Append(",\"error_message\":\"").Append(CanonicalJson.EscapeJson(ErrorMessage)).Append('"');
        sb.Append(",\"mode\":\"").Append(CanonicalJson.EscapeJson(Mode)).Append('"');
        // Operation id, phase, progress mode, versions and state are appended unescaped. Validate
        // has restricted them to token form, fixed word sets or digits and dots.
        sb.Append(",\"operation_id\":\"").Append(OperationId).Append('"');
        sb.Append(",\"phase\":\"").Append(Phase).Append('"');
        // "R" produces a round-trippable form: 0.25 becomes "0.25", 1 becomes "1", and very small
        // values use exponent form such as "1E-05", which is still a valid JSON number.
        sb.Append(",\"progress\":").Append(Progress.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(",\"progress_mode\":\"").Append(ProgressMode).Append('"');
        sb.Append(",\"release_notes\":\"").Append(CanonicalJson.EscapeJson(ReleaseNotes)).Append('"');
        sb.Append(",\"repair_required\":").Append(RepairRequired ? "true" : "false");
        sb.Append(",\"retryable\":").Append(Retryable ? "true" : "false");
        sb.Append(",\"schema_version\":").Append(SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(",\"source_version\":\"").Append(SourceVersion).Append('"');
        sb.Append(",\"state\":\"").Append(State).Append('"');
        sb.Append(",\"target_version\":\"").Append(TargetVersion).Append('"');
        sb.Append(",\"total_bytes\":").Append(TotalBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // With Kind Utc, "o" writes seven fractional digits and a trailing Z, a shape the
        // timestamp pattern in Parse accepts.
        sb.Append(",\"updated_at_utc\":\"")
            .Append(UpdatedAtUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture))
            .Append('"');
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Order matters. The key set is checked first, then the timestamp, then every typed getter,
    /// and Validate runs last. So an unknown or missing key is reported before any value problem,
    /// and a bad timestamp before a wrongly typed field.
    /// </summary>
    internal static UpdateStatusV2 Parse(string json)
    {
        var m = StrictJson.Parse(json);
        var allowedFields = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "schema_version",
            "operation_id",
            "mode",
            "state",
            "phase",
            "source_version",
            "target_version",
            "progress_mode",
            "progress",
            "completed_bytes",
            "total_bytes",
            "busy_reasons",
            "error_code",
            "error_message",
            "retryable",
            "repair_required",
            "allowed_actions",
            "release_notes",
            "updated_at_utc",
            "acknowledged",
        };
        // Together with the next loop, this requires the object's keys to be exactly the twenty
        // names above, no more and no fewer.
        foreach (var key in m.Keys)
        {
            if (!allowedFields.Contains(key))
                throw new System.IO.InvalidDataException("unknown status field: " + key);
        }
        foreach (var key in allowedFields)
        {
            if (!m.HasKey(key))
                throw new System.IO.InvalidDataException("missing required status field: " + key);
        }
        var updatedAt = m.GetString("updated_at_utc");
        // The pattern admits only the form date, T, hours:minutes:seconds, an optional 1 to 7
        // digit fraction, and Z. A match is then parsed with the exact round-trip format, and only
        // if that fails with TryParse, which assumes and converts to UTC. The value is rejected if
        // the pattern fails or both parses fail.
        if (!System.Text.RegularExpressions.Regex.IsMatch(
            updatedAt,
            @"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]{1,7})?Z$")
            ||
            (!System.DateTime.TryParseExact(
                updatedAt,
                "o",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsedUpdatedAt)
            && !System.DateTime.TryParse(
                updatedAt,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out parsedUpdatedAt)))
        {
            throw new System.IO.InvalidDataException("invalid updated_at_utc: " + updatedAt);
        }
        // Both parse paths already yield Kind Utc for a Z-suffixed value, so this conversion keeps
        // the instant and guarantees the Kind that Validate demands.
        parsedUpdatedAt = parsedUpdatedAt.ToUniversalTime();
        var s = new UpdateStatusV2
        {
            SchemaVersion = m.GetInt("schema_version"),
            OperationId = m.GetString("operation_id"),
            Mode = m.GetString("mode"),
            State = m.GetString("state"),
            Phase = m.GetString("phase"),
            SourceVersion = m.GetString("source_version"),
            TargetVersion = m.GetString("target_version"),
            ProgressMode = m.GetString("progress_mode"),
            Progress = m.GetDouble("progress"),
            CompletedBytes = m.GetLong("completed_bytes"),
            TotalBytes = m.GetLong("total_bytes"),
            BusyReasons = m.GetStringArray("busy_reasons"),
            ErrorCode = m.GetString("error_code"),
            ErrorMessage = m.GetString("error_message"),
            Retryable = m.GetBool("retryable"),
            RepairRequired = m.GetBool("repair_required"),
            AllowedActions = m.GetStringArray("allowed_actions"),
            ReleaseNotes = m.GetString("release_notes"),
            UpdatedAtUtc = parsedUpdatedAt,
            Acknowledged = m.GetBool("acknowledged"),
        };
        // Range, set-membership and array rules are enforced only here, after every field has been
        // read with its expected JSON type.
        s.Validate();
        return s;
    }

    private static string RequireString(string value, string field)
    {
        if (value == null)
            throw new System.IO.InvalidDataException(field + " must be a string");
        return value;
    }

    /// <summary>
    /// Membership is ordinal and case-sensitive, so "Normal" fails against "normal". Null is
    /// reported with the same message as an unknown value.
    /// </summary>
    private static void RequireMember(
        System.Collections.Generic.HashSet<string> allowed,
        string value,
        string field)
    {
        if (value == null || !allowed.Contains(value))
            throw new System.IO.InvalidDataException("invalid " + field + ": " + value);
    }

    /// <summary>
    /// Rejects a null array, and any element that is null, empty, outside the allowed set (when one
    /// is given) or repeated. For example ["close","close"] throws a duplicate error. The array is
    /// returned as is, in its original order.
    /// </summary>
    private static string[] ValidateStringArray(
        string[] values,
        System.Collections.Generic.HashSet<string> allowed,
        string field)
    {
        if (values == null)
            throw new System.IO.InvalidDataException(field + " must be an array");
        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var value in values)
        {
            if (string.IsNullOrEmpty(value))
                throw new System.IO.InvalidDataException(field + " must contain non-empty strings");
            if (allowed != null && !allowed.Contains(value))
                throw new System.IO.InvalidDataException("invalid " + field + ": " + value);
            if (!seen.Add(value))
                throw new System.IO.InvalidDataException("duplicate " + field + ": " + value);
        }
        return values;
    }

    /// <summary>
    /// Same three-part, no-leading-zero rule as JobVersionRef.IsValidSemver, but digits are limited
    /// to ASCII '0' to '9'.
    /// </summary>
    private static bool IsValidSemver(string version)
    {
        if (string.IsNullOrEmpty(version))
            return false;
        var parts = version.Split('.');
        if (parts.Length != 3)
            return false;
        foreach (var part in parts)
        {
            if (part.Length == 0 || (part.Length > 1 && part[0] == '0'))
                return false;
            foreach (var ch in part)
            {
                if (ch < '0' || ch > '9')
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// An empty array yields "[]". Every element is quoted and escaped, and the order is kept as
    /// given.
    /// </summary>
    private static string StringArrayToJson(string[] values)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append('[');
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0)
                sb.Append(',');
            sb.Append('"').Append(CanonicalJson.EscapeJson(values[i])).Append('"');
        }
        sb.Append(']');
        return sb.ToString();
    }

    private static readonly System.Collections.Generic.HashSet<string> ValidModes =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "normal", "candidate", "recovery",
        };
    private static readonly System.Collections.Generic.HashSet<string> ValidStates =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "never_checked", "checking", "up_to_date", "available", "preparing",
            "ready_to_restart", "applying", "activating", "rolling_back", "updated",
            "rolled_back", "repair_required", "error", "unavailable",
        };
    /// <summary>
    /// These status phase words form their own vocabulary: "waiting_old_exit" here versus
    /// "handoff_waiting_old_exit" in PendingV2.ParsePhase. A value valid in one set need not parse
    /// in the other.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> ValidPhases =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "fetch_manifest", "rebuild_baseline", "download_patch", "apply_patch",
            "extract_runtime", "verify_tree", "flush_settings", "quiesce", "snapshot",
            "handoff", "waiting_old_exit", "candidate_started", "waiting_ui_ready",
            "health_verified", "data_restored", "source_started", "source_healthy",
        };
    private static readonly System.Collections.Generic.HashSet<string> ValidProgressModes =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "none", "indeterminate", "bytes", "steps",
        };
    private static readonly System.Collections.Generic.HashSet<string> ValidActions =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "background", "retry_check", "retry_prepare", "retry_apply",
            "restart_to_apply", "restart_later", "close", "open_log",
            "open_repair_installer", "acknowledge",
        };
}

/// <summary>
/// Activation record keyed by a job token. It holds the current ActivationPhase, the optional
/// candidate and source process identities, the versions and hashes involved, and an optional
/// previous_before string.
/// </summary>
internal sealed class PendingV2
{
    internal const int ExpectedSchemaVersion = 2;
    internal int SchemaVersion;
    internal string Token;
    internal ActivationPhase Phase;
    /// <summary>
    /// Null is written as JSON null. Parse makes the candidate required, forbidden or optional
    /// depending on Phase.
    /// </summary>
    internal ProcessIdentity? CandidateProcess;
    internal ProcessIdentity? SourceProcess;
    internal string SourceVersion;
    internal string SourceTreeSha256;
    internal string TargetVersion;
    internal string SnapshotManifestSha256;
    /// <summary>
    /// May be null, in which case it is written as JSON null rather than as a string.
    /// </summary>
    internal string PreviousBefore;
    internal System.DateTime UpdatedAtUtc;

    /// <summary>
    /// Writes the fields without validating them first, so only values that passed Parse's checks
    /// are guaranteed to read back. Keys are in ordinal order, and each process field is either
    /// null or the identity's own canonical object.
    /// </summary>
    internal string ToCanonicalJson()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append('{');
        sb.Append("\"candidate_process\":");
        sb.Append(CandidateProcess.HasValue ? CandidateProcess.Value.ToCanonicalJson() : "null");
        sb.Append(",\"phase\":\"").Append(PhaseToJson(Phase)).Append('"');
        sb.Append(",\"previous_before\":").Append(PreviousBefore != null ?
            "\"" + CanonicalJson.EscapeJson(PreviousBefore) + "\"" : "null");
        sb.Append(",\"schema_version\":").Append(SchemaVersion);
        sb.Append(",\"snapshot_manifest_sha256\":\"").Append(SnapshotManifestSha256).Append('"');
        sb.Append(",\"source_process\":");
        sb.Append(SourceProcess.HasValue ? SourceProcess.Value.ToCanonicalJson() : "null");
        sb.Append(",\"source_tree_sha256\":\"").Append(SourceTreeSha256).Append('"');
        sb.Append(",\"source_version\":\"").Append(CanonicalJson.EscapeJson(SourceVersion)).Append('"');
        sb.Append(",\"target_version\":\"").Append(CanonicalJson.EscapeJson(TargetVersion)).Append('"');
        sb.Append(",\"token\":\"").Append(Token).Append('"');
        sb.Append(",\"updated_at_utc\":\"")
            .Append(UpdatedAtUtc.ToString("o"))
            .Append('"');
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Process fields are resolved first because they widen the allowed-key set used by the
    /// unknown-key check. Next come schema version, token and phase. The phase then dictates which
    /// process identities must be present. Finally versions, hashes and the timestamp are checked.
    /// </summary>
    internal static PendingV2 Parse(string json)
    {
        var m = StrictJson.Parse(json);
        var allowedFields = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "schema_version",
            "token",
            "phase",
            "previous_before",
            "source_version",
            "source_tree_sha256",
            "target_version",
            "snapshot_manifest_sha256",
            "updated_at_utc",
        };
        // Each call adds either the bare process name (JSON null) or its three dotted sub-keys to
        // allowedFields. This set is local to this call, which is why it must run before the loop
        // below.
        ValidateProcessRepresentation(m, "candidate_process", allowedFields);
        ValidateProcessRepresentation(m, "source_process", allowedFields);
        foreach (var key in m.Keys)
        {
            if (!allowedFields.Contains(key))
                throw new System.IO.InvalidDataException("unknown pending field: " + key);
        }
        // Only the nine scalar fields are listed; the two process fields were already required by
        // ValidateProcessRepresentation, which throws if neither form is present.
        foreach (var field in new[]
        {
            "schema_version", "token", "phase", "previous_before", "source_version",
            "source_tree_sha256", "target_version", "snapshot_manifest_sha256", "updated_at_utc",
        })
        {
            if (!m.HasKey(field))
                throw new System.IO.InvalidDataException("missing pending field: " + field);
        }
        var schemaVersion = m.GetInt("schema_version");
        if (schemaVersion != ExpectedSchemaVersion)
            throw new System.IO.InvalidDataException("pending schema_version mismatch: expected " + ExpectedSchemaVersion + ", got " + schemaVersion);
        var token = m.GetString("token");
        if (!JobV2.IsValidToken(token))
            throw new System.IO.InvalidDataException("pending token is not 64 lowercase hex: " + token);
        var phaseStr = m.GetString("phase");
        // Throws for any string outside ParsePhase's fifteen cases, so the phase range checks
        // below only see known values.
        var phase = ParsePhase(phaseStr);
        ProcessIdentity? candidateProcess = null;
        // A process given as JSON null has no ".pid" sub-key, so it stays null here.
        if (m.HasKey("candidate_process.pid"))
            candidateProcess = ProcessIdentity.Parse(m, "candidate_process.");
        ProcessIdentity? sourceProcess = null;
        if (m.HasKey("source_process.pid"))
            sourceProcess = ProcessIdentity.Parse(m, "source_process.");
        ValidateProcessIdentity(candidateProcess, "candidate_process");
        ValidateProcessIdentity(sourceProcess, "source_process");
        // These comparisons rely on ActivationPhase's declared numeric order. Every phase
        // numerically from CandidateStarted through CandidateReleased needs a candidate, and every
        // phase before CandidateStarted forbids one. Phases after CandidateReleased may go either
        // way.
        if (phase >= ActivationPhase.CandidateStarted && phase <= ActivationPhase.CandidateReleased
            && !candidateProcess.HasValue)
            throw new System.IO.InvalidDataException("candidate_process is required for phase: " + phaseStr);
        if (phase < ActivationPhase.CandidateStarted && candidateProcess.HasValue)
            throw new System.IO.InvalidDataException("candidate_process is not allowed for phase: " + phaseStr);
        // The source process must be present in exactly the SourceStarted and SourceHealthy phases
        // and absent in all others.
        bool expectSource = phase == ActivationPhase.SourceStarted || phase == ActivationPhase.SourceHealthy;
        if (expectSource != sourceProcess.HasValue)
            throw new System.IO.InvalidDataException("source_process does not match phase: " + phaseStr);
        // Unlike the other strings, previous_before may be JSON null; the key itself is still
        // required.
        var previousBefore = m.GetStringOrNull("previous_before");
        var sourceVersion = m.GetString("source_version");
        var sourceTreeSha256 = m.GetString("source_tree_sha256");
        var targetVersion = m.GetString("target_version");
        var snapshotManifestSha256 = m.GetString("snapshot_manifest_sha256");
        if (!JobVersionRef.IsValidSemver(sourceVersion))
            throw new System.IO.InvalidDataException("invalid pending source_version: " + sourceVersion);
        if (!JobVersionRef.IsValidSha256(sourceTreeSha256))
            throw new System.IO.InvalidDataException("invalid pending source_tree_sha256");
        if (!JobVersionRef.IsValidSemver(targetVersion))
            throw new System.IO.InvalidDataException("invalid pending target_version: " + targetVersion);
        if (!JobVersionRef.IsValidSha256(snapshotManifestSha256))
            throw new System.IO.InvalidDataException("invalid pending snapshot_manifest_sha256");
        var updatedAtStr = m.GetString("updated_at_utc");
        // Timestamp shape and UTC handling are delegated to ProtocolTimestamp.ParseUtc, rather
        // than the inline pattern used by UpdateStatusV2.Parse.
        var updatedAt = ProtocolTimestamp.ParseUtc(updatedAtStr, "updated_at_utc");
        return new PendingV2
        {
            SchemaVersion = schemaVersion,
            Token = token,
            Phase = phase,
            CandidateProcess = candidateProcess,
            SourceProcess = sourceProcess,
            SourceVersion = sourceVersion,
            SourceTreeSha256 = sourceTreeSha256,
            TargetVersion = targetVersion,
            SnapshotManifestSha256 = snapshotManifestSha256,
            PreviousBefore = previousBefore,
            UpdatedAtUtc = updatedAt,
        };
    }

    /// <summary>
    /// A process field is accepted in one of two forms: the bare key holding JSON null, or the
    /// three sub-keys pid, creation_filetime and exe_path. A bare key with any non-null value
    /// throws, as does a missing sub-key. Any further sub-key is left out of the allowed set and so
    /// fails the unknown-key check.
    /// </summary>
    private static void ValidateProcessRepresentation(
        StrictJsonMap map,
        string name,
        System.Collections.Generic.HashSet<string> defined)
    {
        if (map.HasKey(name))
        {
            if (!map.IsNull(name))
                throw new System.IO.InvalidDataException(name + " must be null or a process object");
            defined.Add(name);
            return;
        }
        foreach (var field in new[] { name + ".pid", name + ".creation_filetime", name + ".exe_path" })
        {
            if (!map.HasKey(field))
                throw new System.IO.InvalidDataException("incomplete pending process: " + name);
            defined.Add(field);
        }
    }

    /// <summary>
    /// Null identities are skipped. A present one needs a positive pid and creation time, and an
    /// exe path that Path.IsPathRooted accepts.
    /// </summary>
    private static void ValidateProcessIdentity(ProcessIdentity? process, string name)
    {
        if (!process.HasValue) return;
        var identity = process.Value;
        if (identity.Pid <= 0)
            throw new System.IO.InvalidDataException(name + " pid must be positive");
        if (identity.CreationFiletime <= 0)
            throw new System.IO.InvalidDataException(name + " creation_filetime must be positive");
        if (string.IsNullOrEmpty(identity.ExePath) || !System.IO.Path.IsPathRooted(identity.ExePath))
            throw new System.IO.InvalidDataException(name + " exe_path must be absolute");
    }

    /// <summary>
    /// Maps each listed phase to its snake_case word, mirroring ParsePhase. The default branch only
    /// lowercases the enum name, and ParsePhase has no matching fallback, so such a word would not
    /// read back.
    /// </summary>
    private static string PhaseToJson(ActivationPhase p)
    {
        switch (p)
        {
            case ActivationPhase.SwitchIntent: return "switch_intent";
            case ActivationPhase.HandoffWaitingOldExit: return "handoff_waiting_old_exit";
            case ActivationPhase.PointerSwitched: return "pointer_switched";
            case ActivationPhase.CandidateStarted: return "candidate_started";
            case ActivationPhase.HealthVerified: return "health_verified";
            case ActivationPhase.PreviousRecorded: return "previous_recorded";
            case ActivationPhase.CommitReleasing: return "commit_releasing";
            case ActivationPhase.CandidateReleased: return "candidate_released";
            case ActivationPhase.RollbackIntent: return "rollback_intent";
            case ActivationPhase.CandidateStopped: return "candidate_stopped";
            case ActivationPhase.DataRestored: return "data_restored";
            case ActivationPhase.PointerRestored: return "pointer_restored";
            case ActivationPhase.PreviousRestored: return "previous_restored";
            case ActivationPhase.SourceStarted: return "source_started";
            case ActivationPhase.SourceHealthy: return "source_healthy";
            default: return p.ToString().ToLowerInvariant();
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "Switch_Intent" and an empty string both throw.
    /// </summary>
    internal static ActivationPhase ParsePhase(string phaseStr)
    {
        switch (phaseStr)
        {
            case "handoff_waiting_old_exit": return ActivationPhase.HandoffWaitingOldExit;
            case "switch_intent": return ActivationPhase.SwitchIntent;
            case "pointer_switched": return ActivationPhase.PointerSwitched;
            case "candidate_started": return ActivationPhase.CandidateStarted;
            case "health_verified": return ActivationPhase.HealthVerified;
            case "previous_recorded": return ActivationPhase.PreviousRecorded;
            case "commit_releasing": return ActivationPhase.CommitReleasing;
            case "candidate_released": return ActivationPhase.CandidateReleased;
            case "rollback_intent": return ActivationPhase.RollbackIntent;
            case "candidate_stopped": return ActivationPhase.CandidateStopped;
            case "data_restored": return ActivationPhase.DataRestored;
            case "pointer_restored": return ActivationPhase.PointerRestored;
            case "previous_restored": return ActivationPhase.PreviousRestored;
            case "source_started": return ActivationPhase.SourceStarted;
            case "source_healthy": return ActivationPhase.SourceHealthy;
            default: throw new System.IO.InvalidDataException("unknown phase: " + phaseStr);
        }
    }
}

/// <summary>
/// Health report for one running process. It carries the job token, version and tree hash, the
/// process identity (pid, creation time, exe path) and a UI-ready flag. It is checked field by
/// field on parse.
/// </summary>
internal sealed class HealthMarkerV2
{
    internal const int ExpectedSchemaVersion = 2;
    internal int SchemaVersion;
    internal string Mode;
    internal string Token;
    internal string Version;
    internal string TreeSha256;
    internal int Pid;
    internal long CreationFiletime;
    internal string ExePath;
    internal bool UiReady;
    internal System.DateTime ReportedAtUtc;

    /// <summary>
    /// All ten fields are required and no others are allowed. Values are checked in order: schema
    /// version, mode, token, then version, hash, process identity and timestamp.
    /// </summary>
    internal static HealthMarkerV2 Parse(string json)
    {
        var m = StrictJson.Parse(json);
        var allowedFields = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "schema_version",
            "mode",
            "token",
            "version",
            "tree_sha256",
            "pid",
            "creation_filetime",
            "exe_path",
            "ui_ready",
            "reported_at_utc",
        };
        foreach (var key in m.Keys)
        {
            if (!allowedFields.Contains(key))
                throw new System.IO.InvalidDataException("unknown health marker field: " + key);
        }
        foreach (var key in allowedFields)
        {
            if (!m.HasKey(key))
                throw new System.IO.InvalidDataException("missing health marker field: " + key);
        }
        var schemaVersion = m.GetInt("schema_version");
        if (schemaVersion != ExpectedSchemaVersion)
            throw new System.IO.InvalidDataException("health marker schema_version mismatch: expected " + ExpectedSchemaVersion + ", got " + schemaVersion);
        var mode = m.GetString("mode");
        // Only "commit" and "recovery" are accepted; this is a different mode vocabulary from
        // UpdateStatusV2's ValidModes.
        if (mode != "commit" && mode != "recovery")
            throw new System.IO.InvalidDataException("health marker mode must be 'commit' or 'recovery': " + mode);
        var token = m.GetString("token");
        if (!JobV2.IsValidToken(token))
            throw new System.IO.InvalidDataException("health marker token is not 64 lowercase hex: " + token);
        var version = m.GetString("version");
        var treeSha256 = m.GetString("tree_sha256");
        // The pid is read as an int while the creation time is read as a long, and both must be
        // greater than zero.
        var pid = m.GetInt("pid");
        var creationFiletime = m.GetLong("creation_filetime");
        var exePath = m.GetString("exe_path");
        var uiReady = m.GetBool("ui_ready");
        if (!JobVersionRef.IsValidSemver(version))
            throw new System.IO.InvalidDataException("invalid health marker version: " + version);
        if (!JobVersionRef.IsValidSha256(treeSha256))
            throw new System.IO.InvalidDataException("invalid health marker tree_sha256");
        if (pid <= 0)
            throw new System.IO.InvalidDataException("health marker pid must be positive");
        if (creationFiletime <= 0)
            throw new System.IO.InvalidDataException("health marker creation_filetime must be positive");
        if (string.IsNullOrEmpty(exePath) || !System.IO.Path.IsPathRooted(exePath))
            throw new System.IO.InvalidDataException("health marker exe_path must be absolute");
        var reportedAtStr = m.GetString("reported_at_utc");
        var reportedAt = ProtocolTimestamp.ParseUtc(reportedAtStr, "reported_at_utc");
        return new HealthMarkerV2
        {
            SchemaVersion = schemaVersion,
            Mode = mode,
            Token = token,
            Version = version,
            TreeSha256 = treeSha256,
            Pid = pid,
            CreationFiletime = creationFiletime,
            ExePath = exePath,
            UiReady = uiReady,
            ReportedAtUtc = reportedAt,
        };
    }

    /// <summary>
    /// Keys are in ordinal order. The exe path is escaped with EscapePath rather than EscapeJson;
    /// token, mode and hash are appended unescaped.
    /// </summary>
    internal string ToCanonicalJson()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append('{');
        sb.Append("\"creation_filetime\":").Append(CreationFiletime);
        sb.Append(",\"exe_path\":\"").Append(CanonicalJson.EscapePath(ExePath)).Append('"');
        sb.Append(",\"mode\":\"").Append(Mode).Append('"');
        sb.Append(",\"pid\":").Append(Pid);
        sb.Append(",\"reported_at_utc\":\"").Append(ReportedAtUtc.ToString("o")).Append('"');
        sb.Append(",\"schema_version\":").Append(SchemaVersion);
        sb.Append(",\"token\":\"").Append(Token).Append('"');
        sb.Append(",\"tree_sha256\":\"").Append(TreeSha256).Append('"');
        sb.Append(",\"ui_ready\":").Append(UiReady ? "true" : "false");
        sb.Append(",\"version\":\"").Append(CanonicalJson.EscapeJson(Version)).Append('"');
        sb.Append('}');
        return sb.ToString();
    }
}

/// <summary>
/// Computes every file and directory path from one root on each access. It does not touch the file
/// system or check its arguments.
/// </summary>
internal sealed class InstallLayoutV2
{
    /// <summary>
    /// Stored exactly as passed to the constructor; every other path is built from it with
    /// Path.Combine.
    /// </summary>
    internal string Root { get; private set; }

    internal string VersionsDir
    {
        get { return System.IO.Path.Combine(Root, "versions"); }
    }

    internal string DataDir
    {
        get { return System.IO.Path.Combine(Root, "data"); }
    }

    internal string UpdatesDir
    {
        get { return System.IO.Path.Combine(Root, "updates"); }
    }

    /// <summary>
    /// The current, previous and pending records sit directly under the root, not under updates.
    /// </summary>
    internal string CurrentPath
    {
        get { return System.IO.Path.Combine(Root, "current.json"); }
    }

    internal string PreviousPath
    {
        get { return System.IO.Path.Combine(Root, "previous.json"); }
    }

    internal string PendingPath
    {
        get { return System.IO.Path.Combine(Root, "pending.json"); }
    }

    internal InstallLayoutV2(string root)
    {
        Root = root;
    }

    internal string VersionDir(string version)
    {
        return System.IO.Path.Combine(VersionsDir, version);
    }

    /// <summary>
    /// Per-job files live in root/updates/jobs/&lt;token&gt;. The job, status, activation-result,
    /// handoff-ready, committed and recovered paths below all derive from this directory.
    /// </summary>
    internal string JobDir(string token)
    {
        return System.IO.Path.Combine(UpdatesDir, "jobs", token);
    }

    internal string JobFilePath(string token)
    {
        return System.IO.Path.Combine(JobDir(token), "job.json");
    }

    internal string JobStatusPath(string token)
    {
        return System.IO.Path.Combine(JobDir(token), "status.json");
    }

    internal string ActivationResultPath(string token)
    {
        return System.IO.Path.Combine(JobDir(token), "activation-result.json");
    }

    /// <summary>
    /// Unlike the per-job files, this single file sits directly in the updates directory.
    /// </summary>
    internal string LastActivationPath
    {
        get { return System.IO.Path.Combine(UpdatesDir, "last-activation.json"); }
    }

    internal string HandoffReadyPath(string token)
    {
        return System.IO.Path.Combine(JobDir(token), "handoff-ready.json");
    }

    internal string CommittedPath(string token)
    {
        return System.IO.Path.Combine(JobDir(token), "committed.json");
    }

    internal string RecoveredPath(string token)
    {
        return System.IO.Path.Combine(JobDir(token), "recovered.json");
    }

    /// <summary>
    /// Resolves to root/versions/&lt;version&gt;/activation-host.exe, so each installed version has
    /// its own host executable.
    /// </summary>
    internal string ActivationHostPath(string version)
    {
        return System.IO.Path.Combine(VersionDir(version), "activation-host.exe");
    }
}
