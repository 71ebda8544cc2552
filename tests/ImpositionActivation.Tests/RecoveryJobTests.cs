/*
 * End-to-end recovery tests that run the activation host on a throwaway install and then inspect
 * the files it leaves. The exit code tells which path was taken: 0 for a finished or recovered
 * run, 2 when recovery needs repair, 4 when the candidate cannot be launched, 5 when the old app
 * keeps running, 6 when the candidate never reports health. RolledBack.Check is the end state
 * every rollback here must reach, and Interrupted fakes a crashed run by driving the journal and
 * pointer files directly before the host starts.
 */
using System.IO;
using Xunit;

namespace ImpositionActivation.Tests;

internal static class RolledBack
{
    /// <summary>
    /// The state every rollback must leave: source pointer, previous pointer as before, data from
    /// the snapshot, status rolled_back, no journal, the source app restarted and running.
    /// </summary>
    internal static void Check(InstallRoot root, string previousBefore)
    {
        Assert.Equal(InstallRoot.SourceVersion, InstallRoot.PointerVersion(root.Layout.CurrentPath));
        // The previous pointer must be as it was: absent when null is passed, otherwise the same
        // text.
        Assert.Equal(previousBefore, File.Exists(root.Layout.PreviousPath) ? File.ReadAllText(root.Layout.PreviousPath) : null);
        Assert.Equal("{\"paper\":\"A4\"}", File.ReadAllText(root.UserSettingsPath));
        UpdateStatusV2 status = root.LastStatus();
        Assert.Equal("rolled_back", status.State);
        Assert.Equal(new[] { "retry_prepare", "open_repair_installer" }, status.AllowedActions);
        Assert.False(File.Exists(root.Layout.PendingPath));
        Assert.NotEmpty(root.Running(InstallRoot.SourceVersion));
    }
}

public class HealthTimeoutTests
{
    [Fact]
    public void A_candidate_that_never_reports_health_is_stopped_and_the_source_restored()
    {
        using (var root = new InstallRoot(target =>
        {
            string app = Path.Combine(target, InstallRoot.AppName);
            // The target app becomes a script that exits at once, so no health report ever
            // arrives.
            File.WriteAllText(app, "#!/bin/sh\nexit 1\n");
            InstallRoot.Chmod(app, "755");
        }))
        {
            root.WriteJob();
            // An existing previous pointer lets Check prove the rollback leaves it untouched.
            string previous = InstallRoot.Pointer("0.9.0", root.SourceTree);
            File.WriteAllText(root.Layout.PreviousPath, previous);
            // Overwrite user data so Check can see the snapshot restored.
            root.WriteData("Letter");

            string stderr;
            Assert.True(root.RunHost(out stderr, "--apply-job", root.JobPath) == 6, stderr);
            RolledBack.Check(root, previous);
        }
    }
}

public class OldProcessTimeoutTests
{
    [Fact]
    public void An_old_app_that_keeps_running_leaves_the_pointer_and_removes_the_journal()
    {
        using (var root = new InstallRoot())
        {
            // Without the token, the old app keeps running through the host's wait.
            root.StartOldApp(withToken: false);
            root.WriteJob();
            string current = File.ReadAllText(root.Layout.CurrentPath);

            // Exit 5 means the wait timed out: the journal and handoff-ready marker are removed
            // and the pointer is left alone.
            Assert.Equal(5, root.RunHost());

            Assert.False(File.Exists(root.Layout.PendingPath));
            Assert.False(File.Exists(root.Layout.HandoffReadyPath(root.Token)));
            Assert.Equal(current, File.ReadAllText(root.Layout.CurrentPath));
            Assert.False(root.OldApp.HasExited);
        }
    }
}

public class RecoveryJobTests
{
    [Fact]
    public void A_candidate_that_cannot_be_launched_is_rolled_back()
    {
        // Mode 644 drops the execute bit from the candidate, so launching it fails.
        using (var root = new InstallRoot(target => InstallRoot.Chmod(Path.Combine(target, InstallRoot.AppName), "644")))
        {
            root.WriteJob();
            root.WriteData("Letter");

            string stderr;
            Assert.True(root.RunHost(out stderr, "--apply-job", root.JobPath) == 4, stderr);
            // No previous pointer existed, so none may be left behind.
            RolledBack.Check(root, null);
        }
    }

    /// <summary>
    /// Writes the journal of a run that stopped right after the given phase, through the
    /// project's own journal.
    /// </summary>
    private static ActivationJournal Interrupted(InstallRoot root, ActivationPhase phase)
    {
        root.WriteJob();
        var journal = new ActivationJournal(root.Layout, root.Token);
        // SwitchIntent is written directly, without the handoff phase.
        journal.WriteSwitchIntent(root.ReadJob(), null);
        journal.TransitionToPointerSwitched();
        // The pointer moves to the target only after the journal records PointerSwitched, which is
        // the state a crash at that phase leaves.
        File.WriteAllText(root.Layout.CurrentPath, InstallRoot.Pointer(InstallRoot.TargetVersion, root.TargetTree));
        if (phase == ActivationPhase.PointerSwitched) return journal;
        // The candidate identity is recorded, but no such process is started.
        journal.TransitionToCandidateStarted(new ProcessIdentity
        {
            Pid = int.MaxValue, CreationFiletime = 1, ExePath = root.App(InstallRoot.TargetVersion),
        });
        journal.TransitionToHealthVerified();
        // The previous pointer file is written before its phase is recorded.
        File.WriteAllText(root.Layout.PreviousPath, InstallRoot.Pointer(InstallRoot.SourceVersion, root.SourceTree));
        journal.TransitionToPreviousRecorded();
        journal.TransitionToCommitReleasing();
        journal.TransitionToCandidateReleased();
        return journal;
    }

    [Fact]
    public void An_interrupted_run_is_finished_after_release_and_rolled_back_before_it()
    {
        using (var root = new InstallRoot())
        {
            // Past CandidateReleased, recovery goes forward: status updated, target pointer kept,
            // journal removed.
            Interrupted(root, ActivationPhase.CandidateReleased);
            Assert.Equal(0, root.RunHost());
            Assert.Equal("updated", root.LastStatus().State);
            Assert.Equal(InstallRoot.TargetVersion, InstallRoot.PointerVersion(root.Layout.CurrentPath));
            Assert.False(File.Exists(root.Layout.PendingPath));
        }
        using (var root = new InstallRoot())
        {
            // Stopped at PointerSwitched, recovery rolls back instead.
            Interrupted(root, ActivationPhase.PointerSwitched);
            root.WriteData("Letter");
            Assert.Equal(0, root.RunHost());
            RolledBack.Check(root, null);
        }
    }

    [Fact]
    public void A_journal_waiting_for_a_running_old_app_is_dropped()
    {
        using (var root = new InstallRoot())
        {
            root.WriteJob();
            new ActivationJournal(root.Layout, root.Token).WriteHandoffWaitingOldExit(root.ReadJob(), null);
            string current = File.ReadAllText(root.Layout.CurrentPath);

            // The waiting journal is dropped with exit 0, the pointer is unchanged and the old app
            // keeps running.
            Assert.Equal(0, root.RunHost());

            Assert.False(File.Exists(root.Layout.PendingPath));
            Assert.Equal(current, File.ReadAllText(root.Layout.CurrentPath));
            Assert.False(root.OldApp.HasExited);
        }
    }

    [Fact]
    public void Recovery_that_cannot_proceed_requires_repair()
    {
        using (var root = new InstallRoot())
        {
            Interrupted(root, ActivationPhase.PointerSwitched);
            // Without the snapshot manifest the data cannot be restored, so the rollback cannot
            // proceed.
            File.Delete(root.SnapshotManifestPath);

            Assert.Equal(2, root.RunHost());

            UpdateStatusV2 status = root.LastStatus();
            Assert.Equal("repair_required", status.State);
            Assert.Equal(new[] { "open_repair_installer", "open_log" }, status.AllowedActions);
            // The failure is also logged as a recovery:failed event in update.log.
            Assert.Contains("\"event\":\"recovery:failed\"", File.ReadAllText(Path.Combine(root.Layout.UpdatesDir, "update.log")));
        }
        using (var root = new InstallRoot())
        {
            root.WriteJob();
            // An unparseable pending file also ends in exit 2.
            File.WriteAllText(root.Layout.PendingPath, "{");
            Assert.Equal(2, root.RunHost());
        }
    }
}
