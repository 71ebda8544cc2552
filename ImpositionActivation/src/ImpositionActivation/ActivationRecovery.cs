/*
 * Resumes an update activation that was interrupted, driven by a pending record on disk.
 * RecoverIfPending parses that record, checks that any recorded process paths belong to their
 * versions, and dispatches on the journaled phase. A commit that already released the candidate is
 * finalized. Every other known phase is driven through a rollback that stops the candidate,
 * restores data and both version pointers, restarts the source version and waits for its health
 * marker. Each step is journaled before the in-memory phase advances, so a later run skips
 * finished steps, and any failure ends as a logged repair_required terminal status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ImpositionActivation {
  internal static class ActivationRecovery {
    /// <summary>
    /// Carries the status phase and error code that RecoverIfPending writes into the
    /// repair_required status. The inner exception is kept so the log line records the full cause.
    /// </summary>
    private sealed class RecoveryFailureException : Exception {
      internal readonly string StatusPhase;
      internal readonly string ErrorCode;
      internal RecoveryFailureException(string statusPhase, string errorCode, string detail, Exception inner = null) : base(detail, inner) {
        StatusPhase = statusPhase;
        ErrorCode = errorCode;
      }
    }

    /// <summary>
    /// NoPending is also returned after an interrupted commit is finalized.
    /// RecoveredAndSourceRunning is also returned when the old process never exited, because the
    /// handoff had not yet switched anything.
    /// </summary>
    internal enum RecoveryResult { NoPending, RecoveredAndSourceRunning, RepairRequired }

    internal static RecoveryResult RecoverIfPending(InstallLayoutV2 layout) {
      var pendingPath = layout.PendingPath;
      // With no pending record there is nothing to resume.
      if (!File.Exists(pendingPath)) return RecoveryResult.NoPending;
      PendingV2 pending;
      string pendingText;
    try {
        pendingText = File.ReadAllText(pendingPath, Encoding.UTF8);
        pending = PendingV2.Parse(pendingText);
      } catch {
        return RecoveryResult.RepairRequired;
      }

      var token = pending.Token;
      string jobDir = layout.JobDir(token);
      string currentPath = layout.CurrentPath;
      string previousPath = layout.PreviousPath;

      try {
        // Runs before any phase work, so a record whose process identities point outside their
        // version folders never reaches the steps that terminate or trust those processes.
        ValidatePendingProcessPaths(layout, pending);
        return RecoverFromPhase(layout, pending, jobDir, currentPath, previousPath);
      } catch (RecoveryFailureException ex) {
        var logWrite = AppendRecoveryFailureLog(layout, pending, ex.StatusPhase, ex.ErrorCode, ex);
        WriteRepairRequired(layout, pending, ex.StatusPhase, ex.ErrorCode, logWrite);
        return RecoveryResult.RepairRequired;
      } catch (Exception ex) {
        var statusPhase = StatusPhaseFor(pending.Phase);
        var logWrite = AppendRecoveryFailureLog(layout, pending, statusPhase, "ACTIVATION_RECOVERY_FAILED", ex);
        WriteRepairRequired(layout, pending, statusPhase, "ACTIVATION_RECOVERY_FAILED", logWrite);
        return RecoveryResult.RepairRequired;
      }
    }

    /// <summary>
    /// Dispatches on the phase last journaled. Forward phases up to CommitReleasing and the early
    /// rollback phases both go to ExecuteRollback, which skips the steps already done. Phases after
    /// the previous pointer was restored only need the source restarted. Any other value is
    /// reported as UNKNOWN_RECOVERY_PHASE.
    /// </summary>
    private static RecoveryResult RecoverFromPhase(InstallLayoutV2 layout, PendingV2 pending, string jobDir, string currentPath, string previousPath) {
      var phase = pending.Phase;

      if (phase == ActivationPhase.HandoffWaitingOldExit) {
        return RecoverWaitingForOldExit(layout, pending, jobDir, currentPath, previousPath);
      }

      if (phase == ActivationPhase.SwitchIntent || phase == ActivationPhase.PointerSwitched ||
          phase == ActivationPhase.CandidateStarted || phase == ActivationPhase.HealthVerified ||
          phase == ActivationPhase.PreviousRecorded || phase == ActivationPhase.CommitReleasing) {
        return ExecuteRollback(layout, pending, jobDir, currentPath, previousPath);
      }

      // Once the candidate is released the update is treated as committed, so it is finalized
      // instead of rolled back.
      if (phase == ActivationPhase.CandidateReleased) {
        return CompleteInterruptedCommit(layout, pending, jobDir);
      }

      if (phase == ActivationPhase.RollbackIntent || phase == ActivationPhase.CandidateStopped ||
          phase == ActivationPhase.DataRestored || phase == ActivationPhase.PointerRestored) {
        return ExecuteRollback(layout, pending, jobDir, currentPath, previousPath);
      }

      if (phase == ActivationPhase.PreviousRestored || phase == ActivationPhase.SourceStarted || phase == ActivationPhase.SourceHealthy) {
        return ContinueRollback(layout, pending, jobDir, currentPath, previousPath);
      }

      throw new RecoveryFailureException(StatusPhaseFor(phase), "UNKNOWN_RECOVERY_PHASE",
        "Unsupported recovery phase: " + phase);
    }

    /// <summary>
    /// Runs each rollback step only while the phase is still below that step's marker. A run
    /// resumed at DataRestored therefore skips the intent, the stop and the data restore, and
    /// starts with the current pointer. This relies on the ActivationPhase order. The order of the
    /// steps is fixed: stop the candidate, restore data, restore the current pointer, restore the
    /// previous pointer, then hand off to ContinueRollback.
    /// </summary>
    private static RecoveryResult ExecuteRollback(InstallLayoutV2 layout, PendingV2 pending, string jobDir, string currentPath, string previousPath) {
      var token = pending.Token;
      // The phase on entry is kept because pending.Phase is overwritten by the steps below, and
      // the stop check needs to know how far the activation had got.
      var originalPhase = pending.Phase;
      var journal = new ActivationJournal(layout, token);
      if (pending.Phase < ActivationPhase.RollbackIntent) {
        journal.TransitionToRollbackIntent();
        pending.Phase = ActivationPhase.RollbackIntent;
      }

      if (pending.Phase < ActivationPhase.CandidateStopped) {
        bool noProcessCreated;
        // Ends the process tree named by the token and waits up to 15 seconds. The out flag
        // reports whether no process had been created under that name.
        bool stopped = WindowsProcessSupervisor.TerminateNamedTree(
          token,
          TimeSpan.FromSeconds(15),
          out noProcessCreated);
        if (!stopped)
          throw new RecoveryFailureException("handoff", "CANDIDATE_STOP_FAILED",
            "Candidate Job did not become empty before timeout");
        // A candidate may have been created and an identity recorded. In that case, the stop step
        // counts only if that identity is no longer alive and the rollback began before
        // HealthVerified in the enum order. Otherwise the tree cannot be proven stopped and
        // recovery ends as repair required.
        if (!noProcessCreated && pending.CandidateProcess != null) {
          bool verified;
          try {
            verified = WindowsProcessIdentity.VerifyAlive(pending.CandidateProcess.Value);
          } catch (Exception ex) {
            throw new RecoveryFailureException("handoff", "CANDIDATE_IDENTITY_INVALID",
              "Candidate process identity could not be verified", ex);
          }
          if (verified || originalPhase >= ActivationPhase.HealthVerified)
            throw new RecoveryFailureException("handoff", "CANDIDATE_TREE_UNVERIFIED",
              "Candidate process tree cannot be proven stopped");
        }
        journal.TransitionToCandidateStopped();
        pending.Phase = ActivationPhase.CandidateStopped;
      }

      // Data is restored before either pointer, so the source version never becomes current over
      // the candidate's data.
      if (pending.Phase < ActivationPhase.DataRestored) {
        RestoreDataFromSnapshot(jobDir, layout.DataDir, pending);
        journal.TransitionToDataRestored();
        pending.Phase = ActivationPhase.DataRestored;
      }

      if (pending.Phase < ActivationPhase.PointerRestored) {
        RestorePointer(currentPath, pending.SourceVersion, pending.SourceTreeSha256, layout);
        journal.TransitionToPointerRestored();
        pending.Phase = ActivationPhase.PointerRestored;
      }

      if (pending.Phase < ActivationPhase.PreviousRestored) {
        RestorePreviousPointer(previousPath, pending.PreviousBefore);
        journal.TransitionToPreviousRestored();
        pending.Phase = ActivationPhase.PreviousRestored;
      }

      return ContinueRollback(layout, pending, jobDir, currentPath, previousPath);
    }

    /// <summary>
    /// Restarts the source version in recovery mode and waits for its health marker. Only then does
    /// it write the rolled_back terminal status, delete the pending record and remove the snapshot.
    /// Ending at any earlier point leaves the pending record in place, so the next run resumes
    /// here.
    /// </summary>
    private static RecoveryResult ContinueRollback(InstallLayoutV2 layout, PendingV2 pending, string jobDir, string currentPath, string previousPath) {
      var token = pending.Token;
      var journal = new ActivationJournal(layout, token);

      // A run resumed at SourceStarted or later does not start a second process. It waits for the
      // identity that was already stored in the pending record.
      if (pending.Phase < ActivationPhase.SourceStarted) {
        var sourceVersion = pending.SourceVersion;
        if (string.IsNullOrEmpty(sourceVersion))
          throw new RecoveryFailureException("source_started", "SOURCE_VERSION_INVALID",
            "Source version is missing during recovery");
        try {
          // The source tree is checked against its recorded hash before its executable is run.
          ReleaseTreeVerifier.Verify(layout.VersionDir(sourceVersion), pending.SourceTreeSha256);
        } catch (Exception ex) {
          throw new RecoveryFailureException("source_started", "SOURCE_TREE_INVALID",
            "Source version tree verification failed before restart", ex);
        }
        var sourceExe = Path.Combine(layout.VersionDir(sourceVersion), "印小帮_app.exe");
        if (!File.Exists(sourceExe))
          throw new RecoveryFailureException("source_started", "SOURCE_EXECUTABLE_MISSING",
            "Source executable is missing during recovery");

        // The environment tells the process which mode it runs in, which token to report, which
        // version and tree hash to expect, and where the install, app and data folders are.
        // WaitForHealthMarker later checks the marker the process publishes against these same
        // values.
        var psi = new ProcessStartInfo { FileName = sourceExe, WorkingDirectory = layout.VersionDir(sourceVersion), UseShellExecute = false };
        psi.EnvironmentVariables["IMPOSITION_HEALTH_MODE"] = "recovery";
        psi.EnvironmentVariables["IMPOSITION_ACTIVATION_TOKEN"] = token;
        psi.EnvironmentVariables["IMPOSITION_APP_VERSION"] = sourceVersion;
        psi.EnvironmentVariables["IMPOSITION_INSTALL_ROOT"] = layout.Root;
        psi.EnvironmentVariables["IMPOSITION_APP_DIR"] = layout.VersionDir(sourceVersion);
        psi.EnvironmentVariables["IMPOSITION_DATA_DIR"] = layout.DataDir;
        psi.EnvironmentVariables["IMPOSITION_TARGET_TREE_SHA256"] = pending.SourceTreeSha256;

        try {
          // Disposing the Process object only releases the handle; the started process keeps
          // running. Its pid, creation time and path are journaled at once, so a later run can
          // recognize this exact process.
          using var process = Process.Start(psi);
          var creationFiletime = GetProcessCreationFiletime(process.Id);
          var identity = new ProcessIdentity { Pid = process.Id, CreationFiletime = creationFiletime, ExePath = sourceExe };
          journal.TransitionToSourceStarted(identity);
          pending.Phase = ActivationPhase.SourceStarted;
          pending.SourceProcess = identity;
        } catch (Exception ex) {
          throw new RecoveryFailureException("source_started", "SOURCE_START_FAILED",
            "Source process could not be started", ex);
        }
      }

      if (pending.Phase < ActivationPhase.SourceHealthy) {
        bool sourceHealthy = WaitForHealthMarker(jobDir, "recovered.json", "recovery", token, pending.SourceVersion, pending.SourceTreeSha256, pending.SourceProcess, ActivationTimeoutPolicy.WaitTimeout);
        if (!sourceHealthy)
          throw new RecoveryFailureException("source_started", "SOURCE_HEALTH_TIMEOUT",
            "Source process did not publish a valid recovery marker");
        journal.TransitionToSourceHealthy();
        pending.Phase = ActivationPhase.SourceHealthy;
      }

      // The status must be stored before the pending record is deleted. If it could not be stored,
      // the run ends as repair required with the pending record still present.
      try {
        ActivationStatus.WriteTerminal(layout, BuildTerminalStatus(
          pending, "rolled_back", "source_healthy", false, "ACTIVATION_ROLLED_BACK",
          "新版启动失败，已安全恢复到旧版本", new[] { "retry_prepare", "open_repair_installer" }));
      } catch (Exception ex) {
        throw new RecoveryFailureException("source_healthy", "ROLLBACK_STATUS_WRITE_FAILED",
          "Rollback terminal status could not be persisted", ex);
      }
      journal.DeletePending();
      // Snapshot cleanup is best-effort; a leftover snapshot does not undo a completed rollback.
      try { DataSnapshotRecovery.CleanupSnapshot(jobDir); } catch {}
      return RecoveryResult.RecoveredAndSourceRunning;
    }

    /// <summary>
    /// A missing manifest is reported with its own code. Otherwise the manifest is checked against
    /// the hash recorded in the pending record before any file in the data folder is replaced, and
    /// every failure of either call shares SNAPSHOT_RESTORE_FAILED.
    /// </summary>
    private static void RestoreDataFromSnapshot(string jobDir, string dataDir, PendingV2 pending) {
      var manifestPath = Path.Combine(jobDir, "snapshot_manifest.json");
      if (!File.Exists(manifestPath))
        throw new RecoveryFailureException("snapshot", "SNAPSHOT_MANIFEST_MISSING",
          "Snapshot manifest is missing");

      try {
        var manifest = DataSnapshotRecovery.VerifyManifest(jobDir, pending.SnapshotManifestSha256);
        DataSnapshotRecovery.RestoreSnapshot(jobDir, manifest, dataDir);
      } catch (Exception ex) {
        throw new RecoveryFailureException("snapshot", "SNAPSHOT_RESTORE_FAILED",
          "Snapshot verification or restore failed", ex);
      }
    }

    /// <summary>
    /// Handles a handoff that was still waiting for the old process to exit. The job file must
    /// match the pending record on token, source version and tree, target version and snapshot
    /// hash. A single differing field stops recovery with HANDOFF_JOB_MISMATCH.
    /// </summary>
    private static RecoveryResult RecoverWaitingForOldExit(InstallLayoutV2 layout, PendingV2 pending, string jobDir, string currentPath, string previousPath) {
      JobV2 job;
      try {
        var jobText = File.ReadAllText(Path.Combine(jobDir, "job.json"), Encoding.UTF8);
        job = JobV2.Parse(jobText, layout.Root);
      } catch (Exception ex) {
        throw new RecoveryFailureException("waiting_old_exit", "HANDOFF_JOB_INVALID",
          "Handoff job could not be validated", ex);
      }
      if (job.Token != pending.Token
          || job.Source.Version != pending.SourceVersion
          || job.Source.TreeSha256 != pending.SourceTreeSha256
          || job.Target.Version != pending.TargetVersion
          || job.SnapshotManifestSha256 != pending.SnapshotManifestSha256)
        throw new RecoveryFailureException("waiting_old_exit", "HANDOFF_JOB_MISMATCH",
          "Handoff job does not match pending state");

      // The ready signal decides how long to wait. With the signal, the old process gets the full
      // wait timeout. Without it, a zero timeout only checks whether the process has already
      // exited.
      bool readySignalSeen = File.Exists(layout.HandoffReadyPath(pending.Token));
      bool oldExit;
      try {
        oldExit = WindowsProcessIdentity.WaitForExit(
          job.OldProcess,
          readySignalSeen ? ActivationTimeoutPolicy.WaitTimeout : TimeSpan.Zero);
      } catch (Exception ex) {
        throw new RecoveryFailureException("waiting_old_exit", "OLD_PROCESS_WAIT_FAILED",
          "Old process identity could not be waited", ex);
      }
      // The old process is still running, so nothing was switched. The ready signal and pending
      // record are removed, leaving the running source as it is.
      if (!oldExit) {
        TryDelete(layout.HandoffReadyPath(pending.Token));
        new ActivationJournal(layout, pending.Token).DeletePending();
        return RecoveryResult.RecoveredAndSourceRunning;
      }

      // The old process is gone and the switch may have begun. Journaling SwitchIntent lets
      // ExecuteRollback run every step from the beginning.
      var journal = new ActivationJournal(layout, pending.Token);
      journal.TransitionToSwitchIntent();
      pending.Phase = ActivationPhase.SwitchIntent;

      return ExecuteRollback(layout, pending, jobDir, currentPath, previousPath);
    }

    /// <summary>
    /// The source tree is verified before the current pointer is rewritten to it, so the pointer
    /// never names a tree that fails its hash check. Both failures are reported under the
    /// data_restored status phase.
    /// </summary>
    private static void RestorePointer(string pointerPath, string sourceVersion, string sourceTreeSha256, InstallLayoutV2 layout) {
      try {
        ReleaseTreeVerifier.Verify(layout.VersionDir(sourceVersion), sourceTreeSha256);
      } catch (Exception ex) {
        throw new RecoveryFailureException("data_restored", "SOURCE_TREE_INVALID",
          "Source version tree verification failed", ex);
      }

      try {
        WritePointer(pointerPath, sourceVersion, sourceTreeSha256);
      } catch (Exception ex) {
        throw new RecoveryFailureException("data_restored", "CURRENT_POINTER_RESTORE_FAILED",
          "Current version pointer could not be restored", ex);
      }
    }

    /// <summary>
    /// A null previousBefore means there was no previous pointer before the activation, so any file
    /// there is deleted. Otherwise its earlier text is written back as-is, without a byte order
    /// mark. It goes to a uniquely named temp file first, then replaces or moves into place, so the
    /// pointer file is never left half-written.
    /// </summary>
    private static void RestorePreviousPointer(string previousPath, string previousBefore) {
      try {
        if (previousBefore == null) {
          if (File.Exists(previousPath)) File.Delete(previousPath);
          return;
        }
        var tmp = previousPath + ".tmp." + Guid.NewGuid().ToString("N");
        File.WriteAllText(tmp, previousBefore, new UTF8Encoding(false));
        if (File.Exists(previousPath)) File.Replace(tmp, previousPath, null);
        else File.Move(tmp, previousPath);
      } catch (Exception ex) {
        throw new RecoveryFailureException("data_restored", "PREVIOUS_POINTER_RESTORE_FAILED",
          "Previous version pointer could not be restored", ex);
      }
    }

    /// <summary>
    /// Builds the pointer JSON with schema_version 1, the same schema that VerifyPointer requires.
    /// The version and hash are inserted verbatim. The pointer is written through a temp file and
    /// then replaced or moved into place.
    /// </summary>
    private static void WritePointer(string path, string version, string treeSha) {
      var json = string.Format("{{\"schema_version\":1,\"version\":\"{0}\",\"tree_sha256\":\"{1}\"}}", version, treeSha);
      var tmp = path + ".tmp." + Guid.NewGuid().ToString("N").Substring(0, 8);
      File.WriteAllText(tmp, json, Encoding.UTF8);
      if (File.Exists(path)) File.Replace(tmp, path, null);
      else File.Move(tmp, path);
    }

    /// <summary>
    /// Returns null when the pointer is missing, unreadable, unparsable or has no readable version.
    /// </summary>
    private static string ReadCurrentVersion(string currentPath) {
      try {
        if (!File.Exists(currentPath)) return null;
        var content = File.ReadAllText(currentPath, Encoding.UTF8);
        var map = StrictJson.Parse(content);
        return map.GetString("version");
      } catch { return null; }
    }

    /// <summary>
    /// Like ReadCurrentVersion, but without the existence check; a missing file ends in the catch
    /// and yields null.
    /// </summary>
    private static string ExtractVersionFromPointer(string pointerPath) {
      try {
        var content = File.ReadAllText(pointerPath, Encoding.UTF8);
        var map = StrictJson.Parse(content);
        return map.GetString("version");
      } catch { return null; }
    }

    /// <summary>
    /// Polls every 100 ms until the deadline; a 30-second timeout, for example, gives about 300
    /// checks. A marker counts only when its mode, token, version, tree hash, pid, creation time
    /// and path all match, it reports UiReady, and the expected process is still alive. The paths
    /// are compared after full-path normalization and ignoring case.
    /// </summary>
    private static bool WaitForHealthMarker(string jobDir, string markerName, string mode, string token, string version, string treeSha256, ProcessIdentity? expectedProcess, TimeSpan timeout) {
      // With no recorded identity there is nothing to match a marker against, so the wait fails at
      // once.
      if (expectedProcess == null) return false;
      var markerPath = Path.Combine(jobDir, markerName);
      var deadline = DateTime.UtcNow.Add(timeout);
      while (DateTime.UtcNow < deadline) {
        if (File.Exists(markerPath)) {
          try {
            var content = File.ReadAllText(markerPath, Encoding.UTF8);
            var health = HealthMarkerV2.Parse(content);
            var expected = expectedProcess.Value;
            if (health.Mode == mode && health.Token == token && health.Version == version
                && health.TreeSha256 == treeSha256 && health.Pid == expected.Pid
                && health.CreationFiletime == expected.CreationFiletime
                && string.Equals(Path.GetFullPath(health.ExePath), Path.GetFullPath(expected.ExePath), StringComparison.OrdinalIgnoreCase)
                && health.UiReady && WindowsProcessIdentity.VerifyAlive(expected)) return true;
          } catch { }
        }
        Thread.Sleep(100);
      }
      return false;
    }

    /// <summary>
    /// Finalizes a commit that stopped after the candidate was released. It checks that the job
    /// matches the pending record and that the target tree passes its hash. The current pointer
    /// must name the target and the previous pointer the source. Then it writes the updated status,
    /// deletes the pending record and cleans up the job. Any failure is reported as
    /// COMMIT_FINALIZE_FAILED.
    /// </summary>
    private static RecoveryResult CompleteInterruptedCommit(
        InstallLayoutV2 layout, PendingV2 pending, string jobDir) {
      try {
        var jobText = File.ReadAllText(Path.Combine(jobDir, "job.json"), Encoding.UTF8);
        var job = JobV2.Parse(jobText, layout.Root);
        if (job.Token != pending.Token || job.Source.Version != pending.SourceVersion
            || job.Target.Version != pending.TargetVersion)
          throw new InvalidDataException("Interrupted commit job does not match pending state");

        ReleaseTreeVerifier.Verify(layout.VersionDir(job.Target.Version), job.Target.TreeSha256);
        VerifyPointer(layout.CurrentPath, job.Target.Version, job.Target.TreeSha256);
        VerifyPointer(layout.PreviousPath, job.Source.Version, job.Source.TreeSha256);
        // The status is written before the pending record is deleted. A failure here keeps the
        // pending record, so finalization can run again.
        ActivationStatus.WriteTerminal(layout, BuildUpdatedStatus(layout, pending));
        new ActivationJournal(layout, pending.Token).DeletePending();
        CleanupCompletedJob(layout, pending.Token);
        return RecoveryResult.NoPending;
      } catch (Exception ex) {
        throw new RecoveryFailureException("health_verified", "COMMIT_FINALIZE_FAILED",
          "Interrupted commit could not be finalized", ex);
      }
    }

    /// <summary>
    /// Every deletion is best-effort, and job.json is removed last.
    /// </summary>
    private static void CleanupCompletedJob(InstallLayoutV2 layout, string token) {
      string jobDir = layout.JobDir(token);
      TryDelete(layout.CommittedPath(token));
      TryDelete(layout.HandoffReadyPath(token));
      TryDelete(layout.RecoveredPath(token));
      try { DataSnapshotRecovery.CleanupSnapshot(jobDir); } catch { }
      TryDelete(Path.Combine(jobDir, "job.json"));
    }

    /// <summary>
    /// A candidate identity must point at the target version's executable, and a source identity at
    /// the source version's executable. Identities that are absent are not checked.
    /// </summary>
    private static void ValidatePendingProcessPaths(InstallLayoutV2 layout, PendingV2 pending) {
      if (pending.CandidateProcess != null)
        RequireExactProcessPath(pending.CandidateProcess.Value,
          Path.Combine(layout.VersionDir(pending.TargetVersion), "印小帮_app.exe"),
          "candidate_process", StatusPhaseFor(pending.Phase));
      if (pending.SourceProcess != null)
        RequireExactProcessPath(pending.SourceProcess.Value,
          Path.Combine(layout.VersionDir(pending.SourceVersion), "印小帮_app.exe"),
          "source_process", StatusPhaseFor(pending.Phase));
    }

    /// <summary>
    /// Both paths are normalized first and then compared ignoring case. A path that cannot be
    /// normalized and a path that differs both give PENDING_PROCESS_PATH_INVALID.
    /// </summary>
    private static void RequireExactProcessPath(
        ProcessIdentity process,
        string expectedPath,
        string fieldName,
        string statusPhase) {
      string actual;
      string expected;
      try {
        actual = Path.GetFullPath(process.ExePath);
        expected = Path.GetFullPath(expectedPath);
      } catch (Exception ex) {
        throw new RecoveryFailureException(statusPhase, "PENDING_PROCESS_PATH_INVALID",
          fieldName + " path could not be normalized", ex);
      }
      if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        throw new RecoveryFailureException(statusPhase, "PENDING_PROCESS_PATH_INVALID",
          fieldName + " does not belong to its expected version");
    }

    /// <summary>
    /// Accepts only a schema_version 1 pointer. The version must match exactly, the tree hash may
    /// differ only in case, and any key beyond the three known ones is rejected.
    /// </summary>
    private static void VerifyPointer(string path, string expectedVersion, string expectedTreeSha256) {
      if (!File.Exists(path))
        throw new InvalidDataException("required version pointer is missing: " + path);
      var pointer = StrictJson.Parse(File.ReadAllText(path, Encoding.UTF8));
      if (pointer.GetInt("schema_version") != 1
          || pointer.GetString("version") != expectedVersion
          || !string.Equals(pointer.GetString("tree_sha256"),
            expectedTreeSha256, StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException("version pointer does not match interrupted commit: " + path);
      var allowed = new HashSet<string>(StringComparer.Ordinal) {
        "schema_version", "version", "tree_sha256"
      };
      foreach (var key in pointer.Keys)
        if (!allowed.Contains(key))
          throw new InvalidDataException("unknown version pointer field: " + key);
    }

    private static void TryDelete(string path) {
      try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Progress is set to 1.0 and Retryable to true only for the rolled_back state; all other
    /// states get 0.0 and false.
    /// </summary>
    private static UpdateStatusV2 BuildTerminalStatus(
        PendingV2 pending,
        string state,
        string phase,
        bool repairRequired,
        string errorCode,
        string errorMessage,
        string[] allowedActions) {
      return new UpdateStatusV2 {
        SchemaVersion = UpdateStatusV2.ExpectedSchemaVersion,
        OperationId = pending.Token,
        Mode = "recovery",
        State = state,
        Phase = phase,
        SourceVersion = pending.SourceVersion,
        TargetVersion = pending.TargetVersion,
        ProgressMode = "none",
        Progress = state == "rolled_back" ? 1.0 : 0.0,
        CompletedBytes = 0,
        TotalBytes = 0,
        BusyReasons = new string[0],
        ErrorCode = errorCode,
        ErrorMessage = errorMessage,
        Retryable = state == "rolled_back",
        RepairRequired = repairRequired,
        AllowedActions = allowedActions,
        ReleaseNotes = "",
        UpdatedAtUtc = DateTime.UtcNow,
        Acknowledged = false
      };
    }

    /// <summary>
    /// Status for a finalized commit, with the release notes read from the job. Its only allowed
    /// action is acknowledge.
    /// </summary>
    private static UpdateStatusV2 BuildUpdatedStatus(InstallLayoutV2 layout, PendingV2 pending) {
      return new UpdateStatusV2 {
        SchemaVersion = UpdateStatusV2.ExpectedSchemaVersion,
        OperationId = pending.Token,
        Mode = "candidate",
        State = "updated",
        Phase = "health_verified",
        SourceVersion = pending.SourceVersion,
        TargetVersion = pending.TargetVersion,
        ProgressMode = "none",
        Progress = 1.0,
        CompletedBytes = 0,
        TotalBytes = 0,
        BusyReasons = new string[0],
        ErrorCode = "",
        ErrorMessage = "",
        Retryable = false,
        RepairRequired = false,
        AllowedActions = new[] { "acknowledge" },
        ReleaseNotes = ActivationStatus.ReadJobReleaseNotes(
          layout, pending.Token, null),
        UpdatedAtUtc = DateTime.UtcNow,
        Acknowledged = false
      };
    }

    /// <summary>
    /// Appends one JSON line for each failure, with every value escaped. The returned flag tells
    /// WriteRepairRequired whether to offer open_log, so the action is offered only when the line
    /// was written.
    /// </summary>
    private static bool AppendRecoveryFailureLog(InstallLayoutV2 layout, PendingV2 pending, string statusPhase, string errorCode, Exception error) {
      try {
        Directory.CreateDirectory(layout.UpdatesDir);
        var logPath = Path.Combine(layout.UpdatesDir, "update.log");
        var line = string.Format(System.Globalization.CultureInfo.InvariantCulture,
          "{{\"timestamp\":\"{0}\",\"event\":\"recovery:failed\",\"token\":\"{1}\",\"phase\":\"{2}\",\"error_code\":\"{3}\",\"detail\":\"{4}\"}}",
          DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
          CanonicalJson.EscapeJson(pending.Token),
          CanonicalJson.EscapeJson(statusPhase),
          CanonicalJson.EscapeJson(errorCode),
          CanonicalJson.EscapeJson(error.ToString()));
        File.AppendAllText(logPath, line + "\n", new UTF8Encoding(false));
        return true;
      } catch { return false; }
    }

    /// <summary>
    /// Maps a journal phase to the coarser phase shown in the status; values not listed fall back
    /// to handoff.
    /// </summary>
    private static string StatusPhaseFor(ActivationPhase phase) {
      switch (phase) {
        case ActivationPhase.HandoffWaitingOldExit:
          return "waiting_old_exit";
        case ActivationPhase.SwitchIntent:
        case ActivationPhase.PointerSwitched:
          return "handoff";
        case ActivationPhase.CandidateStarted:
          return "candidate_started";
        case ActivationPhase.HealthVerified:
        case ActivationPhase.PreviousRecorded:
        case ActivationPhase.CommitReleasing:
        case ActivationPhase.CandidateReleased:
          return "health_verified";
        case ActivationPhase.RollbackIntent:
        case ActivationPhase.CandidateStopped:
          return "snapshot";
        case ActivationPhase.DataRestored:
        case ActivationPhase.PointerRestored:
        case ActivationPhase.PreviousRestored:
          return "data_restored";
        case ActivationPhase.SourceStarted:
          return "source_started";
        case ActivationPhase.SourceHealthy:
          return "source_healthy";
        default:
          return "handoff";
      }
    }

    /// <summary>
    /// Failures are swallowed, since this runs inside the failure handling and has no further way
    /// to report them.
    /// </summary>
    private static void WriteRepairRequired(InstallLayoutV2 layout, PendingV2 pending, string statusPhase, string errorCode, bool hasLog) {
      try {
        ActivationStatus.WriteTerminal(layout, BuildTerminalStatus(
          pending, "repair_required", statusPhase, true, errorCode,
          "更新恢复未能安全完成，请下载完整安装包修复",
          hasLog
            ? new[] { "open_repair_installer", "open_log" }
            : new[] { "open_repair_installer" }));
      } catch { }
    }

    private static long GetProcessCreationFiletime(int pid) {
      // Read through GetProcessTimes, as the recovery marker and VerifyAlive read it, so it
      // compares exactly against creation times recorded by other components.
      return WindowsProcessIdentity.GetCreationFiletime(pid);
    }

  }
}
