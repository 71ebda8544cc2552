/*
 * Unit tests for the activation protocol's data rules, run without starting the host: job parsing,
 * the journal's phase order, which process identities a pending record may hold in each phase,
 * terminal status writing, snapshot manifest checks and restore, and release tree verification.
 * Most tests build a throwaway install through InstallRoot and reuse its token, tree hashes and
 * job file. OtherToken is a second well-formed token with no job behind it, except where a test
 * creates one.
 */
using System;
using System.IO;
using Xunit;

namespace ImpositionActivation.Tests;

public class ProtocolRuleTests
{
    /// <summary>
    /// Sixty-four lowercase characters, so it is accepted wherever a token must be well-formed but
    /// must differ from the install's own token.
    /// </summary>
    private static readonly string OtherToken = new string('a', 64);

    [Fact]
    public void Job_parses_and_refuses_unknown_fields_bad_tokens_and_relative_exe_paths()
    {
        using (var root = new InstallRoot())
        {
            // WriteJob serializes this identity into the job, so OldProcess must be set before it;
            // the exe path is absolute and under the install root.
            root.OldProcess = new ProcessIdentity { Pid = 4242, CreationFiletime = 7, ExePath = root.App(InstallRoot.SourceVersion) };
            string json = root.WriteJob();

            // Parse also takes the install root, which the stripped-prefix case below depends on.
            JobV2 job = JobV2.Parse(json, root.Root);
            Assert.Equal(InstallRoot.TargetVersion, job.Target.Version);
            Assert.Equal(root.TargetTree, job.Target.TreeSha256);
            Assert.Equal(4242, job.OldProcess.Pid);

            // An unknown field spliced in before product makes the job invalid instead of being
            // ignored.
            Assert.Throws<InvalidDataException>(() => JobV2.Parse(json.Replace("\"product\"", "\"extra\":1,\"product\""), root.Root));
            // Upper-casing the token is refused, so the token check is case-sensitive.
            Assert.Throws<InvalidDataException>(() => JobV2.Parse(json.Replace(root.Token, root.Token.ToUpperInvariant()), root.Root));
            // Removing the root prefix leaves relative exe paths, which Parse refuses.
            Assert.Throws<InvalidDataException>(() => JobV2.Parse(json.Replace(root.Root + "/", ""), root.Root));
        }
    }

    [Fact]
    public void Journal_moves_one_phase_at_a_time_and_rolls_back_from_any_phase()
    {
        using (var root = new InstallRoot())
        {
            root.OldProcess = new ProcessIdentity { Pid = 4242, CreationFiletime = 7, ExePath = root.App(InstallRoot.SourceVersion) };
            root.WriteJob();
            var journal = new ActivationJournal(root.Layout, root.Token);
            // The journal starts in the handoff phase and carries the previous pointer text
            // verbatim so a rollback can put it back.
            journal.WriteHandoffWaitingOldExit(root.ReadJob(), "{\"previous\":true}");

            // Skipping SwitchIntent throws InvalidOperationException, so phases cannot be skipped.
            Assert.Throws<InvalidOperationException>(() => journal.TransitionToPointerSwitched());
            journal.TransitionToSwitchIntent();
            journal.TransitionToPointerSwitched();
            // Moving backwards is refused as well.
            Assert.Throws<InvalidOperationException>(() => journal.TransitionToSwitchIntent());
            // A journal opened with a token other than the pending file's reads that file as
            // invalid data, not as a bad transition.
            Assert.Throws<InvalidDataException>(() => new ActivationJournal(root.Layout, OtherToken).TransitionToRollbackIntent());
            // Rollback may begin from PointerSwitched, and the same journal then moves on to
            // CandidateStopped.
            journal.TransitionToRollbackIntent();
            journal.TransitionToCandidateStopped();

            PendingV2 pending = journal.ReadPending();
            Assert.Equal(ActivationPhase.CandidateStopped, pending.Phase);
            // PreviousBefore comes through these transitions unchanged.
            Assert.Equal("{\"previous\":true}", pending.PreviousBefore);
        }
    }

    [Fact]
    public void Pending_holds_exactly_the_processes_its_phase_needs()
    {
        // An absolute path with non-ASCII characters checks that the identity round-trips through
        // canonical JSON exactly.
        var candidate = new ProcessIdentity { Pid = 12, CreationFiletime = 34, ExePath = "/opt/app/versions/1.1.0/印小帮_app.exe" };
        var pending = new PendingV2
        {
            SchemaVersion = 2, Token = OtherToken, Phase = ActivationPhase.CandidateStarted,
            CandidateProcess = candidate, SourceProcess = null, SourceVersion = "1.0.0",
            SourceTreeSha256 = new string('b', 64), TargetVersion = "1.1.0",
            SnapshotManifestSha256 = new string('c', 64), PreviousBefore = null, UpdatedAtUtc = DateTime.UtcNow,
        };

        // In the round trip, a null SourceProcess and a null PreviousBefore must come back as
        // null.
        PendingV2 parsed = PendingV2.Parse(pending.ToCanonicalJson());
        Assert.Equal(candidate.Pid, parsed.CandidateProcess.Value.Pid);
        Assert.Equal(candidate.CreationFiletime, parsed.CandidateProcess.Value.CreationFiletime);
        Assert.Equal(candidate.ExePath, parsed.CandidateProcess.Value.ExePath);
        Assert.Null(parsed.SourceProcess);
        Assert.Null(parsed.PreviousBefore);

        pending.CandidateProcess = null;
        // CandidateStarted without a candidate process is refused.
        Assert.Throws<InvalidDataException>(() => PendingV2.Parse(pending.ToCanonicalJson()));
        pending.Phase = ActivationPhase.PointerSwitched;
        pending.CandidateProcess = candidate;
        // PointerSwitched must not carry a candidate process.
        Assert.Throws<InvalidDataException>(() => PendingV2.Parse(pending.ToCanonicalJson()));
        pending.Phase = ActivationPhase.SourceStarted;
        // SourceStarted needs a source process; a candidate alone is not enough.
        Assert.Throws<InvalidDataException>(() => PendingV2.Parse(pending.ToCanonicalJson()));
        pending.SourceProcess = candidate;
        // With both identities present SourceStarted parses, so a candidate may stay recorded
        // beside the source in this phase.
        Assert.Equal(ActivationPhase.SourceStarted, PendingV2.Parse(pending.ToCanonicalJson()).Phase);
    }

    [Fact]
    public void Terminal_status_is_validated_and_a_job_result_once_written_never_changes()
    {
        // A fresh updates directory under the temp path, removed recursively in finally.
        string updates = Path.Combine(Path.GetTempPath(), "imposition-" + Guid.NewGuid().ToString("N"));
        try
        {
            var status = new UpdateStatusV2
            {
                SchemaVersion = 2, OperationId = OtherToken, Mode = "candidate", State = "applying",
                Phase = "health_verified", SourceVersion = "1.0.0", TargetVersion = "1.1.0",
                ProgressMode = "none", Progress = 1.0, BusyReasons = new string[0], ErrorCode = "",
                ErrorMessage = "", AllowedActions = new[] { "acknowledge" }, ReleaseNotes = "",
                UpdatedAtUtc = DateTime.UtcNow,
            };
            // applying is not a terminal state, so WriteTerminal refuses it.
            Assert.Throws<InvalidDataException>(() => ActivationStatus.WriteTerminal(updates, status));
            status.State = "updated";
            // Duplicate allowed actions are refused even when the state is terminal.
            status.AllowedActions = new[] { "acknowledge", "acknowledge" };
            Assert.Throws<InvalidDataException>(() => ActivationStatus.WriteTerminal(updates, status));
            status.AllowedActions = new[] { "acknowledge" };

            // The first terminal write creates both the job's activation-result.json and the
            // shared last-activation.json.
            ActivationStatus.WriteTerminal(updates, status);
            string result = File.ReadAllText(Path.Combine(updates, "jobs", OtherToken, "activation-result.json"));
            status.UpdatedAtUtc = status.UpdatedAtUtc.AddMinutes(1);
            // A second write that differs only in UpdatedAtUtc is accepted, but the checks below
            // show both files keep the text first written.
            ActivationStatus.WriteTerminal(updates, status);
            status.State = "rolled_back";
            // A different terminal state for the same operation is refused.
            Assert.Throws<InvalidDataException>(() => ActivationStatus.WriteTerminal(updates, status));

            Assert.Equal(result, File.ReadAllText(Path.Combine(updates, "jobs", OtherToken, "activation-result.json")));
            // last-activation.json holds the same text as the job's result.
            Assert.Equal(result, File.ReadAllText(Path.Combine(updates, "last-activation.json")));
        }
        finally
        {
            Directory.Delete(updates, true);
        }
    }

    [Fact]
    public void Snapshot_manifest_is_checked_against_its_hash_and_job_and_restores_the_data()
    {
        using (var root = new InstallRoot())
        {
            string jobDir = root.Layout.JobDir(root.Token);
            string sha = InstallRoot.Sha256File(root.SnapshotManifestPath);
            // A hash that does not match the manifest file is refused.
            Assert.Throws<InvalidDataException>(() => DataSnapshotRecovery.VerifyManifest(jobDir, new string('0', 64)));
            string otherJob = root.Layout.JobDir(OtherToken);
            Directory.CreateDirectory(otherJob);
            File.Copy(root.SnapshotManifestPath, Path.Combine(otherJob, "snapshot_manifest.json"));
            // The same bytes with the correct hash are still refused in another job's directory,
            // so the manifest is bound to its job and not only to its hash.
            Assert.Throws<InvalidDataException>(() => DataSnapshotRecovery.VerifyManifest(otherJob, sha));
            string text = File.ReadAllText(root.SnapshotManifestPath);
            // An incomplete snapshot is refused at parse time.
            Assert.Throws<InvalidDataException>(() => SnapshotManifest.Parse(text.Replace("\"complete\":true", "\"complete\":false")));
            // Renaming an entry's path is refused, so the manifest must name the expected data
            // files.
            Assert.Throws<InvalidDataException>(() => SnapshotManifest.Parse(text.Replace("presets/notice_state.json", "presets/other.json")));

            // Overwrite the saved settings so the restore has something to undo.
            root.WriteData("Letter");
            // The restore returns 2 for the two recorded entries and writes the snapshot's
            // settings back.
            Assert.Equal(2, DataSnapshotRecovery.RestoreSnapshot(jobDir, DataSnapshotRecovery.VerifyManifest(jobDir, sha), root.Layout.DataDir));
            Assert.Equal("{\"paper\":\"A4\"}", File.ReadAllText(root.UserSettingsPath));

            // The user_settings entry holds no nested object, so the first closing brace after its
            // start ends it.
            int start = text.IndexOf("{\"existed\":true,\"rel_path\":\"presets/user_settings.json\"", StringComparison.Ordinal);
            int end = text.IndexOf('}', start) + 1;
            // The same entry rewritten as absent: existed false, empty hash, size 0.
            string absent = text.Substring(0, start) + "{\"existed\":false,\"rel_path\":\"presets/user_settings.json\",\"sha256\":\"\",\"size\":0}" + text.Substring(end);
            // An entry marked absent is deleted rather than restored, so the count drops to 1 and
            // the file is gone.
            Assert.Equal(1, DataSnapshotRecovery.RestoreSnapshot(jobDir, SnapshotManifest.Parse(absent), root.Layout.DataDir));
            Assert.False(File.Exists(root.UserSettingsPath));
        }
    }

    [Fact]
    public void Tree_verification_catches_extra_missing_and_changed_files_and_a_wrong_tree_hash()
    {
        using (var root = new InstallRoot())
        {
            // The version directory holds release-files.json, whose canonical-JSON SHA-256 is the
            // tree hash checked next.
            string dir = root.Layout.VersionDir(InstallRoot.SourceVersion);
            string app = root.App(InstallRoot.SourceVersion);
            var manifest = global::StrictJson.Parse(File.ReadAllText(Path.Combine(dir, "release-files.json")));
            Assert.Equal(root.SourceTree, CanonicalJson.HashSHA256(manifest));
            ReleaseTreeVerifier.Verify(dir, root.SourceTree);

            // Correct files checked against another tree hash fail on the tree hash itself.
            Assert.Contains("tree sha256 mismatch", Assert.ThrowsAny<Exception>(() => ReleaseTreeVerifier.Verify(dir, root.TargetTree)).Message);
            // Each fault below is undone before the next one, so only one is present at a time.
            File.WriteAllText(Path.Combine(dir, "extra.dll"), "x");
            Assert.Contains("unexpected extra file", Assert.ThrowsAny<Exception>(() => ReleaseTreeVerifier.Verify(dir, root.SourceTree)).Message);
            File.Delete(Path.Combine(dir, "extra.dll"));
            byte[] bytes = File.ReadAllBytes(app);
            File.Delete(app);
            Assert.Contains("missing file", Assert.ThrowsAny<Exception>(() => ReleaseTreeVerifier.Verify(dir, root.SourceTree)).Message);
            // Flipping the low bit of the last byte keeps the size but changes the hash, so only
            // the per-file hash check can catch it.
            bytes[bytes.Length - 1] ^= 1;
            File.WriteAllBytes(app, bytes);
            Assert.Contains("sha256 mismatch for", Assert.ThrowsAny<Exception>(() => ReleaseTreeVerifier.Verify(dir, root.SourceTree)).Message);
        }
    }
}
