/*
 * Runs one activation job end to end. It parses the arguments, takes an exclusive lease, validates
 * the job and the host's own hash, and handles any pending journal. It then preflights the target
 * and waits for the old process to exit. Next it switches the current pointer, launches the
 * candidate suspended under a supervisor, and waits for a matching commit marker. Each step is
 * recorded in pending.json through ActivationJournal, which allows only the listed phase
 * transitions and rewrites the file atomically. Failures after the pointer switch call
 * ActivationRecovery, while ActivationLease keeps a second host from running at the same time.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ImpositionActivation
{
    internal static class ActivationHost
    {
        /// <summary>
        /// Exit codes: 0 for success or when recovery resolves a pending job, 1 for usage, missing
        /// job, hash mismatch or fatal errors, 2 when repair is required, and 3 for preflight,
        /// missing candidate or tree failure. Also 4 when launch fails, 5 when the old process does
        /// not exit in time, 6 when the health check fails, and 7 when the lease is held.
        /// </summary>
        private static int Main(string[] args)
        {
            // Both are declared outside the try so that the catch block can attempt recovery and
            // the finally block can release the lease.
            InstallLayoutV2 layout = null;
            ActivationLease lease = null;
            try
            {
                // Only "--apply-job" in the first position is accepted; the job path must follow
                // it directly.
                if (args.Length < 2 || args[0] != "--apply-job")
                {
                    Console.Error.WriteLine(
                        "Usage: activation-host.exe --apply-job <job.json> [--install-root <path>]");
                    return 1;
                }

                string jobPath = args[1];
                if (!File.Exists(jobPath))
                {
                    Console.Error.WriteLine("job file not found: " + jobPath);
                    return 1;
                }

                // Read install root from optional --install-root, or parse from current EXE path
                string installRoot = null;
                // Scanning starts after the job path and takes the first "--install-root" that has
                // a value after it. A trailing flag with no value is ignored.
                for (int i = 2; i < args.Length; i++)
                {
                    if (args[i] == "--install-root" && i + 1 < args.Length)
                    {
                        installRoot = args[i + 1];
                        break;
                    }
                }

                // The job text is read before the lease is taken, but it is parsed only after the
                // lease is held.
                string jobContent = File.ReadAllText(jobPath, Encoding.UTF8);
                if (installRoot == null)
                {
                    // Fallback: infer from executable path
                    string exe = Assembly.GetExecutingAssembly().Location;
                    // When no flag is given, the root comes from walking up from this assembly's
                    // own location.
                    installRoot = FindInstallRoot(exe);
                }

                layout = new InstallLayoutV2(installRoot);

                // The lease comes before any journal or pointer access, so two hosts never step
                // the same pending.json.
                lease = ActivationLease.TryAcquire(layout);
                if (lease == null)
                {
                    Console.Error.WriteLine("another activation owner is active");
                    return 7;
                }

                // Parse and validate job (fail-closed)
                var job = JobV2.Parse(jobContent, installRoot);

                // Verify self SHA-256 matches job contract
                string selfExePath = Assembly.GetExecutingAssembly().Location;
                // The hash is taken over this running executable and compared with the job's
                // activation_host_sha256. A host that differs from the one the job names stops
                // here with exit code 1.
                string actualSha = Sha256File(selfExePath);
                // Sha256File produces lowercase hex, while the job may carry uppercase, so the
                // comparison ignores case.
                if (!string.Equals(actualSha, job.ActivationHostSha256,
                    StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine(
                        "activation-host SHA-256 mismatch: expected " +
                        job.ActivationHostSha256 + ", got " + actualSha);
                    return 1;
                }

                // Check for pending recovery first
                var journal = new ActivationJournal(layout, job.Token);
                // This only tests that pending.json exists; recovery decides what the existing
                // journal means. Any recovery result other than the three handled here continues
                // to preflight.
                if (journal.IsPending())
                {
                    var recov = ActivationRecovery.RecoverIfPending(layout);
                    if (recov == ActivationRecovery.RecoveryResult.RepairRequired)
                        return 2;
                    if (recov == ActivationRecovery.RecoveryResult.RecoveredAndSourceRunning)
                        return 0;
                    if (recov == ActivationRecovery.RecoveryResult.NoPending)
                        return 0;
                }

                // Preflight: verify target tree exists and data integrity
                try
                {
                    // Runs before this run writes any journal, so a preflight failure exits with 3
                    // and leaves the pointer and pending state as they were.
                    PreflightHandoff(layout, job);
                }
                catch (Exception pf)
                {
                    Console.Error.WriteLine("activation preflight failed: " + pf.Message);
                    return 3; // preflight failed
                }

                // Write pending: phase=handoff_waiting_old_exit
                // First read previous pointer before switching
                string previousContentBefore = File.Exists(layout.PreviousPath)
                    ? File.ReadAllText(layout.PreviousPath, Encoding.UTF8)
                    : null;

                // Records the previous-pointer text from before any switch, or null when the file
                // was absent, so recovery can restore it.
                journal.WriteHandoffWaitingOldExit(job, previousContentBefore);

                // Write handoff-ready marker
                WriteHandoffReady(layout, job.Token);

                // Wait for old process to exit with timeout
                if (!WindowsProcessIdentity.WaitForExit(
                    job.OldProcess, ActivationTimeoutPolicy.WaitTimeout))
                {
                    // The pointer has not moved at this point, so removing the ready marker and
                    // the pending journal is enough to undo the attempt.
                    Console.Error.WriteLine(
                        "old process did not exit within timeout");
                    TryDelete(layout.HandoffReadyPath(job.Token));
                    journal.DeletePending();
                    return 5;
                }

                // Transition to switch_intent
                journal.TransitionToSwitchIntent();

                // Atomically switch pointer to target
                SwitchPointer(layout, job.Target.Version, job.Target.TreeSha256);

                // Transition to pointer_switched
                journal.TransitionToPointerSwitched();

                // Launch candidate suspended
                string candidateExe = Path.Combine(layout.VersionDir(job.Target.Version), "印小帮_app.exe");
                // From here on the pointer already names the target, so every early exit calls
                // recovery before returning.
                if (!File.Exists(candidateExe))
                {
                    Console.Error.WriteLine("candidate EXE not found: " + candidateExe);
                    // Pointer already switched — must recover back to old
                    ActivationRecovery.RecoverIfPending(layout);
                    return 3;
                }

                // Verify tree SHA-256 before launch
                try { VerifyTargetTree(layout, job.Target.Version, job.Target.TreeSha256); }
                catch (Exception vt)
                {
                    Console.Error.WriteLine("target tree verification failed: " + vt.Message);
                    ActivationRecovery.RecoverIfPending(layout);
                    return 3;
                }

                // Build environment override for candidate
                string envBlock = BuildEnvironmentBlock(layout, job);

                // The finally block below disposes the supervisor on every path out of this block,
                // including the returns for 4 and 6.
                var supervisor = new WindowsProcessSupervisor();
                try
                {
                    // The job object is named after the token before launch so the candidate can
                    // be placed under it.
                    supervisor.CreateJob(job.Token);
                    ProcessIdentity candidateId;
                    try
                    {
                        // The candidate starts suspended in its own version directory. Its
                        // identity is known before any of its code runs and is journaled before
                        // Resume.
                        candidateId = supervisor.StartSuspended(
                        candidateExe,
                        layout.VersionDir(job.Target.Version),
                        envBlock);
                    }
                    catch (Exception launchEx)
                    {
                        Console.Error.WriteLine("candidate launch failed: " + launchEx.Message);
                        // Recover: switch pointer back
                        ActivationRecovery.RecoverIfPending(layout);
                        return 4;
                    }

                    // Transition to candidate_started
                    journal.TransitionToCandidateStarted(candidateId);

                    // Resume candidate
                    supervisor.Resume();

                    // Wait for health verification
                    bool healthOk = WaitForCommitMarker(
                        layout, job.Token,
                        job.Target.Version, job.Target.TreeSha256,
                        candidateId,
                        ActivationTimeoutPolicy.WaitTimeout);

                    // A false result covers a timeout, a candidate that died, and a failed
                    // liveness check alike. Each of them leads to rollback.
                    if (!healthOk)
                    {
                        Console.Error.WriteLine("candidate health check failed");
                        // PerformRollback swallows its own exceptions, so this path always returns
                        // 6.
                        PerformRollback(layout, journal, job, supervisor);
                        // PerformRollback kills process and restores pointer
                        return 6;
                    }

                    // Transition to health_verified
                    journal.TransitionToHealthVerified();

                    // Write previous pointer
                    WritePreviousPointer(layout,
                        job.Source.Version, job.Source.TreeSha256);

                    // Transition to previous_recorded
                    journal.TransitionToPreviousRecorded();

                    // Transition to commit_releasing
                    journal.TransitionToCommitReleasing();

                    // Release kill-on-close
                    supervisor.ReleaseKillOnClose();

                    // Transition to candidate_released
                    journal.TransitionToCandidateReleased();

                    // Write terminal status
                    var status = BuildUpdatedStatus(layout, job);
                    // The terminal status is written before pending.json is deleted. If the host
                    // stops between the two, recovery still finds the journal in
                    // candidate_released.
                    ActivationStatus.WriteTerminal(layout, status);

                    // Delete pending
                    journal.DeletePending();

                    // Cleanup job dir
                    CleanupJobFiles(layout, job.Token);
                }
                finally
                {
                    // The null test is a guard only; supervisor is always assigned before this
                    // try.
                    if (supervisor != null) supervisor.Dispose();
                }

                // Reached only after the terminal status and cleanup, on the success path.
                return 0;
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the inner handlers, including JobV2.Parse errors
                // and journal transition failures.
                Console.Error.WriteLine("activation-host fatal error: " + ex.Message);
                // Attempt recovery on fatal error
                if (layout != null && File.Exists(layout.PendingPath))
                {
                    // Recovery runs only when a pending journal exists; a failure before the first
                    // journal write just returns 1.
                    RecoverAfterFatal(layout);
                }
                return 1;
            }
            finally
            {
                // Releases the lock file on every exit path, including the early returns inside
                // the try.
                if (lease != null) lease.Dispose();
            }
        }

        // ---- helpers ----

        private static void PreflightHandoff(InstallLayoutV2 layout, JobV2 job)
        {
            // Verify target release tree
            VerifyTargetTree(layout, job.Target.Version, job.Target.TreeSha256);

            // Verify candidate EXE exists
            string verifyExe = Path.Combine(layout.VersionDir(job.Target.Version), "印小帮_app.exe");
            // Same existence check as the one in Main after the pointer switch. Here it runs
            // before any state changes, so a missing EXE exits with 3 without needing recovery.
            if (!File.Exists(verifyExe))
                throw new InvalidDataException("candidate EXE not found: " + verifyExe);

            // Verify data snapshot manifest SHA-256 from job
            DataSnapshotRecovery.VerifyManifest(
                layout.JobDir(job.Token), job.SnapshotManifestSha256);
        }

        /// <summary>
        /// Example: for "C:\App\versions\1.2\x.exe" the loop checks "1.2" first, then matches
        /// "versions" and returns "C:\App". The loop checks at most four directories: the EXE's own
        /// directory and three ancestors.
        /// </summary>
        private static string FindInstallRoot(string exePath)
        {
            // We walk up from the EXE path and look for 'versions' or 'updates' directory
            DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(exePath));
            int depth = 0;
            const int maxDepth = 4;

            while (dir != null && depth < maxDepth)
            {
                string name = dir.Name;
                if (string.Equals(name, "versions", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "updates", StringComparison.OrdinalIgnoreCase))
                {
                    // Parent of versions/ or updates/ is the install root
                    return dir.Parent != null ? dir.Parent.FullName : dir.Root.FullName;
                }
                dir = dir.Parent;
                depth++;
            }

            // Fallback: parent of the directory containing the EXE
            DirectoryInfo exeDir = new DirectoryInfo(Path.GetDirectoryName(exePath));
            if (exeDir.Parent != null && exeDir.Parent.Parent != null)
                return exeDir.Parent.Parent.FullName;

            // Used only when the EXE sits within one level of a drive root.
            return Directory.GetDirectoryRoot(exePath);
        }

        /// <summary>
        /// Returns null on a missing file or on any read or parse error, so callers cannot tell
        /// absent from malformed.
        /// </summary>
        private static string ReadCurrentVersion(InstallLayoutV2 layout)
        {
            try
            {
                if (File.Exists(layout.CurrentPath))
                {
                    string json = File.ReadAllText(layout.CurrentPath, Encoding.UTF8);
                    var map = StrictJson.Parse(json);
                    return map.GetString("version");
                }
            }
            catch { /* ignore */ }
            return null;
        }

        /// <summary>
        /// The version and hash are written into the JSON as they are. Key order is schema_version,
        /// version, tree_sha256.
        /// </summary>
        private static void SwitchPointer(InstallLayoutV2 layout, string version, string treeSha)
        {
            string json = string.Format(
                "{{\"schema_version\":1,\"version\":\"{0}\",\"tree_sha256\":\"{1}\"}}",
                version, treeSha);
            // An 8-hex-digit GUID suffix keeps temp names distinct, and the temp file sits beside
            // the target so the replace stays on one volume.
            string tmpPath = layout.CurrentPath + ".tmp." + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllText(tmpPath, json, Encoding.UTF8);
            // File.Replace swaps the file in and keeps the old current pointer as ".bak"; Move is
            // used only when there is nothing to replace.
            if (File.Exists(layout.CurrentPath))
                File.Replace(tmpPath, layout.CurrentPath, layout.CurrentPath + ".bak", false);
            else
                File.Move(tmpPath, layout.CurrentPath);
        }

        /// <summary>
        /// Same temp-then-replace scheme as SwitchPointer, applied to the previous pointer. Main
        /// calls it only after health is verified.
        /// </summary>
        private static void WritePreviousPointer(InstallLayoutV2 layout, string version, string treeSha)
        {
            string json = string.Format(
                "{{\"schema_version\":1,\"version\":\"{0}\",\"tree_sha256\":\"{1}\"}}",
                version, treeSha);
            string tmpPath = layout.PreviousPath + ".tmp." + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllText(tmpPath, json, Encoding.UTF8);
            if (File.Exists(layout.PreviousPath))
                File.Replace(tmpPath, layout.PreviousPath, layout.PreviousPath + ".bak", false);
            else
                File.Move(tmpPath, layout.PreviousPath);
        }

        /// <summary>
        /// Checks the whole version directory against the job's tree hash. Main calls it both in
        /// preflight and again after the pointer switch.
        /// </summary>
        private static void VerifyTargetTree(InstallLayoutV2 layout, string version, string expectedSha)
        {
            string versionDir = layout.VersionDir(version);
            ReleaseTreeVerifier.Verify(versionDir, expectedSha);
        }

        /// <summary>
        /// Creates the token's directory if needed and overwrites any earlier marker for the same
        /// token. ready_at_utc is the current time in "o" format.
        /// </summary>
        private static void WriteHandoffReady(InstallLayoutV2 layout, string token)
        {
            string path = layout.HandoffReadyPath(token);
            string dir = Path.GetDirectoryName(path);
            Directory.CreateDirectory(dir);
            string json = string.Format(
                "{{\"token\":\"{0}\",\"ready_at_utc\":\"{1:o}\"}}",
                token, DateTime.UtcNow);
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        /// <summary>
        /// Polls every 100 ms until the deadline, so a 90-second timeout gives roughly 900 checks.
        /// A marker that is missing, unreadable or does not match simply keeps the loop waiting.
        /// </summary>
        private static bool WaitForCommitMarker(InstallLayoutV2 layout, string token,
            string version, string treeSha, ProcessIdentity candidate, TimeSpan timeout)
        {
            string markerPath = layout.CommittedPath(token);
            DateTime deadline = DateTime.UtcNow.Add(timeout);

            while (DateTime.UtcNow < deadline)
            {
                if (File.Exists(markerPath))
                {
                    try
                    {
                        string content = File.ReadAllText(markerPath, Encoding.UTF8);
                        HealthMarkerV2 hm = HealthMarkerV2.Parse(content);

                        // Every field must match the job and the journaled candidate. The EXE
                        // paths are compared after GetFullPath and without regard to case, and
                        // ui_ready must be true.
                        if (hm.Mode == "commit" &&
                            hm.Token == token &&
                            hm.Version == version &&
                            hm.TreeSha256 == treeSha &&
                            hm.Pid == candidate.Pid &&
                            hm.CreationFiletime == candidate.CreationFiletime &&
                            string.Equals(Path.GetFullPath(hm.ExePath),
                            Path.GetFullPath(candidate.ExePath), StringComparison.OrdinalIgnoreCase) &&
                            hm.UiReady)
                        {
                            // Verify the candidate process is still alive
                            try
                            {
                                // The first fully matching marker ends the wait. The result is the
                                // liveness check, so a candidate that has already exited returns
                                // false at once instead of waiting out the timeout.
                                return WindowsProcessIdentity.VerifyAlive(candidate);
                            }
                            catch
                            {
                                return false;
                            }
                        }
                    }
                    catch
                    {
                        // Marker not readable yet — keep waiting
                    }
                }

                // Sleeping here keeps the loop from spinning on file checks.
                System.Threading.Thread.Sleep(100);
            }

            return false;
        }

        /// <summary>
        /// The candidate tree is terminated first, with 15 seconds allowed, so that recovery
        /// restores the pointer and data while nothing from the target is running. Any exception
        /// from either step is dropped.
        /// </summary>
        private static void PerformRollback(InstallLayoutV2 layout, ActivationJournal journal,
            JobV2 job, WindowsProcessSupervisor supervisor)
        {
            try
            {
                // Kill candidate process tree
                supervisor.TerminateTree(TimeSpan.FromSeconds(15));

                // Recover: this switches pointer back to old and starts source
                ActivationRecovery.RecoverIfPending(layout);
            }
            catch
            {
                // Best effort — recovery handles it
            }
        }

        /// <summary>
        /// Any exception from recovery is swallowed, so Main still returns 1 after a fatal error.
        /// </summary>
        private static void RecoverAfterFatal(InstallLayoutV2 layout)
        {
            try
            {
                ActivationRecovery.RecoverIfPending(layout);
            }
            catch
            {
                // Best effort after fatal error
            }
        }

        /// <summary>
        /// This status marks a finished update. Progress is 1.0, the byte counts are zero, there is
        /// no error, and "acknowledge" is the only allowed action.
        /// </summary>
        private static UpdateStatusV2 BuildUpdatedStatus(InstallLayoutV2 layout, JobV2 job)
        {
            return new UpdateStatusV2
            {
                SchemaVersion = UpdateStatusV2.ExpectedSchemaVersion,
                OperationId = job.Token,
                Mode = "candidate",
                State = "updated",
                Phase = "health_verified",
                SourceVersion = job.Source.Version,
                TargetVersion = job.Target.Version,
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
                ReleaseNotes = ActivationStatus.ReadJobReleaseNotes(layout, job.Token, job.Target.Version),
                UpdatedAtUtc = DateTime.UtcNow,
                Acknowledged = false
            };
        }

        /// <summary>
        /// All deletes share one try. If deleting the snapshot directory throws, the manifest and
        /// job.json are left in place.
        /// </summary>
        private static void CleanupJobFiles(InstallLayoutV2 layout, string token)
        {
            string jobDir = layout.JobDir(token);
            try
            {
                // Remove committed, handoff-ready and recovered markers
                TryDelete(layout.CommittedPath(token));
                TryDelete(layout.HandoffReadyPath(token));
                TryDelete(layout.RecoveredPath(token));

                // Remove snapshot, manifest and job file
                string snapDir = Path.Combine(jobDir, "snapshot");
                if (Directory.Exists(snapDir))
                    Directory.Delete(snapDir, true);
                TryDelete(Path.Combine(jobDir, "snapshot_manifest.json"));
                TryDelete(Path.Combine(jobDir, "job.json"));
            }
            catch
            {
                // Best effort cleanup
            }
        }

        /// <summary>
        /// Deleting a path that does not exist, or failing to delete one, does not throw.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { /* best effort */ }
        }

        /// <summary>
        /// The variables are set on this host's own process environment. The returned empty string
        /// is what Main passes to StartSuspended as the environment block.
        /// </summary>
        private static string BuildEnvironmentBlock(InstallLayoutV2 layout, JobV2 job)
        {
            // We set environment variables in our process before launching the candidate.

            SetEnv("IMPOSITION_ACTIVATION_TOKEN", job.Token);
            SetEnv("IMPOSITION_APP_VERSION", job.Target.Version);
            SetEnv("IMPOSITION_INSTALL_ROOT", layout.Root);
            SetEnv("IMPOSITION_APP_DIR", layout.VersionDir(job.Target.Version));
            SetEnv("IMPOSITION_DATA_DIR", layout.DataDir);
            SetEnv("IMPOSITION_TARGET_TREE_SHA256", job.Target.TreeSha256);
            SetEnv("IMPOSITION_HEALTH_MODE", "commit");

            return "";
        }

        /// <summary>
        /// A failure to set one variable is ignored, and the remaining variables are still set.
        /// </summary>
        private static void SetEnv(string name, string value)
        {
            try { Environment.SetEnvironmentVariable(name, value); }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two for each of the 32 hash bytes.
        /// </summary>
        private static string Sha256File(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.AppendFormat("{0:x2}", b);
                return sb.ToString();
            }
        }

    }

    // ==================================================================================
    // ActivationJournal — pending.json read/write/replace
    // ==================================================================================

    internal sealed class ActivationJournal
    {
        /// <summary>
        /// All reads and writes go through the pending path of this layout.
        /// </summary>
        private readonly InstallLayoutV2 _layout;
        /// <summary>
        /// Every transition checks this token against the file, so a journal from a different job
        /// is never advanced.
        /// </summary>
        private readonly string _token;

        internal ActivationJournal(InstallLayoutV2 layout, string token)
        {
            _layout = layout;
            _token = token;
        }

        /// <summary>Read current pending.json, or null if absent.</summary>
        internal PendingV2 ReadPending()
        {
            // Returns null only when the file is absent; a file that exists but is malformed
            // throws from PendingV2.Parse.
            string path = _layout.PendingPath;
            if (!File.Exists(path))
                return null;
            string content = File.ReadAllText(path, Encoding.UTF8);
            return PendingV2.Parse(content);
        }

        /// <summary>Check if a pending journal exists at the install root.</summary>
        internal bool IsPending()
        {
            // Existence only: the file's token and phase are not checked here.
            return File.Exists(_layout.PendingPath);
        }

        /// <summary>Write initial pending in handoff_waiting_old_exit phase.</summary>
        internal void WriteHandoffWaitingOldExit(JobV2 job, string previousBefore)
        {
            // Starts the forward chain at its first phase; TransitionToSwitchIntent is the next
            // legal step.
            WriteInitialPending(job, previousBefore, ActivationPhase.HandoffWaitingOldExit);
        }

        /// <summary>Write initial pending in switch_intent phase.</summary>
        internal void WriteSwitchIntent(JobV2 job, string previousBefore)
        {
            WriteInitialPending(job, previousBefore, ActivationPhase.SwitchIntent);
        }

        private void WriteInitialPending(JobV2 job, string previousBefore, ActivationPhase phase)
        {
            // Rejects a null job before any of its fields are dereferenced.
            if (job == null) throw new ArgumentNullException("job");
            WriteInitialPendingPayload(
                job.Source.Version,
                job.Source.TreeSha256,
                job.Target.Version,
                job.SnapshotManifestSha256,
                previousBefore,
                phase);
        }

        /// <summary>Write the initial pending journal in the given phase.</summary>
        private void WriteInitialPendingPayload(string sourceVersion, string sourceTreeSha256,
            string targetVersion, string snapshotManifestSha256, string previousBefore,
            ActivationPhase phase)
        {
            // Both process identities start as null. They are filled only by
            // TransitionToCandidateStarted and TransitionToSourceStarted.
            var pending = new PendingV2
            {
                SchemaVersion = PendingV2.ExpectedSchemaVersion,
                Token = _token,
                Phase = phase,
                CandidateProcess = null,
                SourceProcess = null,
                SourceVersion = sourceVersion,
                SourceTreeSha256 = sourceTreeSha256,
                TargetVersion = targetVersion,
                SnapshotManifestSha256 = snapshotManifestSha256,
                PreviousBefore = previousBefore,
                UpdatedAtUtc = DateTime.UtcNow
            };
            AtomicWritePending(pending);
        }

        /// <summary>Transition from handoff_waiting_old_exit to switch_intent.</summary>
        internal void TransitionToSwitchIntent()
        {
            TransitionTo(ActivationPhase.SwitchIntent);
        }

        /// <summary>Transition from switch_intent to pointer_switched.</summary>
        internal void TransitionToPointerSwitched()
        {
            TransitionTo(ActivationPhase.PointerSwitched);
        }

        /// <summary>Transition from pointer_switched to candidate_started.</summary>
        internal void TransitionToCandidateStarted(ProcessIdentity candidate)
        {
            // The candidate identity is stored in the same atomic write as the phase change, so a
            // journal in candidate_started always names its process.
            var pending = ReadPendingOrThrow();
            ValidatePendingToken(pending);
            ValidateTransition(pending.Phase, ActivationPhase.CandidateStarted);
            pending.Phase = ActivationPhase.CandidateStarted;
            pending.CandidateProcess = candidate;
            pending.UpdatedAtUtc = DateTime.UtcNow;
            AtomicWritePending(pending);
        }

        /// <summary>Transition from candidate_started to health_verified.</summary>
        internal void TransitionToHealthVerified()
        {
            TransitionTo(ActivationPhase.HealthVerified);
        }

        /// <summary>Transition from health_verified to previous_recorded.</summary>
        internal void TransitionToPreviousRecorded()
        {
            TransitionTo(ActivationPhase.PreviousRecorded);
        }

        /// <summary>Transition from previous_recorded to commit_releasing.</summary>
        internal void TransitionToCommitReleasing()
        {
            TransitionTo(ActivationPhase.CommitReleasing);
        }

        /// <summary>Transition from commit_releasing to candidate_released.</summary>
        internal void TransitionToCandidateReleased()
        {
            TransitionTo(ActivationPhase.CandidateReleased);
        }

        internal void TransitionToRollbackIntent()
        {
            TransitionTo(ActivationPhase.RollbackIntent);
        }

        internal void TransitionToCandidateStopped()
        {
            TransitionTo(ActivationPhase.CandidateStopped);
        }

        internal void TransitionToDataRestored()
        {
            TransitionTo(ActivationPhase.DataRestored);
        }

        internal void TransitionToPointerRestored()
        {
            TransitionTo(ActivationPhase.PointerRestored);
        }

        internal void TransitionToPreviousRestored()
        {
            TransitionTo(ActivationPhase.PreviousRestored);
        }

        internal void TransitionToSourceStarted(ProcessIdentity sourceProc)
        {
            // Like the candidate step, this stores the source identity together with its phase in
            // one write.
            var pending = ReadPendingOrThrow();
            ValidatePendingToken(pending);
            ValidateTransition(pending.Phase, ActivationPhase.SourceStarted);
            pending.Phase = ActivationPhase.SourceStarted;
            pending.SourceProcess = sourceProc;
            pending.UpdatedAtUtc = DateTime.UtcNow;
            AtomicWritePending(pending);
        }

        internal void TransitionToSourceHealthy()
        {
            TransitionTo(ActivationPhase.SourceHealthy);
        }

        /// <summary>
        /// Deleting a missing file is not an error. Any failure is rethrown as
        /// InvalidOperationException with the original exception attached.
        /// </summary>
        internal void DeletePending()
        {
            try
            {
                if (File.Exists(_layout.PendingPath))
                    File.Delete(_layout.PendingPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("cannot delete pending.json: " + ex.Message, ex);
            }
        }

        /// <summary>Verify the pending file exists and its token matches.</summary>
        internal void ValidateToken()
        {
            // A missing file passes; only an existing journal with another token throws.
            var pending = ReadPending();
            if (pending != null && pending.Token != _token)
                throw new InvalidDataException(
                    "pending token mismatch: expected " + _token + ", got " + pending.Token);
        }

        // ---- internals ----

        private void TransitionTo(ActivationPhase newPhase)
        {
            // Each transition re-reads the file instead of keeping state in memory, so the phase
            // on disk is always the one that gets checked.
            var pending = ReadPendingOrThrow();
            ValidatePendingToken(pending);
            ValidateTransition(pending.Phase, newPhase);
            pending.Phase = newPhase;
            pending.UpdatedAtUtc = DateTime.UtcNow;
            AtomicWritePending(pending);
        }

        private void ValidatePendingToken(PendingV2 pending)
        {
            if (pending.Token != _token)
                throw new InvalidDataException(
                    "pending token mismatch: expected " + _token + ", got " + pending.Token);
        }

        private PendingV2 ReadPendingOrThrow()
        {
            var pending = ReadPending();
            if (pending == null)
                throw new InvalidOperationException(
                    "no pending activation found (token: " + _token + ")");
            return pending;
        }

        /// <summary>
        /// Example: a current phase of PointerSwitched with a next phase of HealthVerified matches
        /// no rule and throws. PointerSwitched to CandidateStarted is allowed.
        /// </summary>
        private static void ValidateTransition(ActivationPhase current, ActivationPhase next)
        {
            // Valid transitions:
            // handoff_waiting_old_exit → switch_intent
            // switch_intent → pointer_switched
            // pointer_switched → candidate_started
            // candidate_started → health_verified
            // health_verified → previous_recorded
            // previous_recorded → commit_releasing
            // commit_releasing → candidate_released
            // Any → rollback_intent (error/timeout)
            // rollback_intent → candidate_stopped
            // candidate_stopped → data_restored
            // data_restored → pointer_restored
            // pointer_restored → previous_restored
            // previous_restored → source_started
            // source_started → source_healthy

            if (current == ActivationPhase.HandoffWaitingOldExit &&
                next == ActivationPhase.SwitchIntent)
                return;
            if (current == ActivationPhase.SwitchIntent &&
                next == ActivationPhase.PointerSwitched)
                return;
            if (current == ActivationPhase.PointerSwitched &&
                next == ActivationPhase.CandidateStarted)
                return;
            if (current == ActivationPhase.CandidateStarted &&
                next == ActivationPhase.HealthVerified)
                return;
            if (current == ActivationPhase.HealthVerified &&
                next == ActivationPhase.PreviousRecorded)
                return;
            if (current == ActivationPhase.PreviousRecorded &&
                next == ActivationPhase.CommitReleasing)
                return;
            if (current == ActivationPhase.CommitReleasing &&
                next == ActivationPhase.CandidateReleased)
                return;

            // Any → rollback_intent
            if (next == ActivationPhase.RollbackIntent)
                return;

            // rollback chain
            if (current == ActivationPhase.RollbackIntent &&
                next == ActivationPhase.CandidateStopped)
                return;
            if (current == ActivationPhase.CandidateStopped &&
                next == ActivationPhase.DataRestored)
                return;
            if (current == ActivationPhase.DataRestored &&
                next == ActivationPhase.PointerRestored)
                return;
            if (current == ActivationPhase.PointerRestored &&
                next == ActivationPhase.PreviousRestored)
                return;
            if (current == ActivationPhase.PreviousRestored &&
                next == ActivationPhase.SourceStarted)
                return;
            if (current == ActivationPhase.SourceStarted &&
                next == ActivationPhase.SourceHealthy)
                return;

            // The message names both enum values so a rejected step can be traced in the log.
            throw new InvalidOperationException(
                "invalid phase transition: " + current + " -> " + next);
        }

        private void AtomicWritePending(PendingV2 pending)
        {
            string dir = Path.GetDirectoryName(_layout.PendingPath);
            // Creates the parent directory so the first write of a new journal succeeds.
            Directory.CreateDirectory(dir);

            // Step 1: write new content to a temp file
            string tmpPath = _layout.PendingPath + ".tmp." + Guid.NewGuid().ToString("N").Substring(0, 8);
            string json = pending.ToCanonicalJson();

            try
            {
                File.WriteAllText(tmpPath, json, Encoding.UTF8);

                // Step 2: replace pending.json
                if (File.Exists(_layout.PendingPath))
                {
                    // No backup file is kept; readers see either the old complete journal or the
                    // new one.
                    File.Replace(tmpPath, _layout.PendingPath, null, false);
                }
                else
                {
                    File.Move(tmpPath, _layout.PendingPath);
                }
            }
            catch
            {
                // Clean up temp on failure
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); }
                catch { }
                // The temp file is removed, and the original exception is rethrown so the failed
                // transition stops the caller.
                throw;
            }
        }
    }

    // ==================================================================================
    // ActivationLease — exclusive FileStream lock at updates/.activation-owner.lock
    // ==================================================================================

    internal sealed class ActivationLease : IDisposable
    {
        /// <summary>
        /// The lease is held for as long as this stream stays open.
        /// </summary>
        private FileStream _stream;

        private ActivationLease(FileStream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Returns null when another holder has the file open, and a lease otherwise. Other I/O
        /// errors propagate.
        /// </summary>
        internal static ActivationLease TryAcquire(InstallLayoutV2 layout)
        {
            if (layout == null) throw new ArgumentNullException("layout");

            string updatesDir = layout.UpdatesDir;
            // The updates directory may not exist yet on a fresh install, so it is created before
            // the lock file.
            Directory.CreateDirectory(updatesDir);

            string lockPath = Path.Combine(updatesDir, ".activation-owner.lock");

            try
            {
                // FileShare.None makes the open fail for any second opener while the stream lives.
                // OpenOrCreate reuses a lock file left by an earlier run.
                var fs = new FileStream(lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                return new ActivationLease(fs);
            }
            catch (IOException ex)
            {
                // The low 16 bits of HResult hold the Win32 error code, so sharing and lock
                // violations can be told apart from other I/O failures.
                int hr = ex.HResult & 0xFFFF;
                // ERROR_SHARING_VIOLATION = 32, ERROR_LOCK_VIOLATION = 33
                if (hr == 32 || hr == 33)
                    return null; // lease occupied
                throw;
            }
        }

        /// <summary>
        /// Safe to call twice, since the stream is cleared after disposal. The lock file itself is
        /// left on disk.
        /// </summary>
        public void Dispose()
        {
            if (_stream != null)
            {
                _stream.Dispose();
                _stream = null;
            }
        }
    }
}
