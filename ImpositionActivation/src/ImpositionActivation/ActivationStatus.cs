/*
 * Persists updater job status as JSON under an updates directory: a progress file per job, a
 * per-job terminal result that is written once, and a shared latest-terminal pointer. Each file is
 * first written to a temporary file that is forced to disk, then moved or swapped into place, so
 * readers see either the old complete file or the new one. Terminal publication first creates or
 * checks the per-job result. Then, holding an in-process monitor and a cross-process file lock for
 * the directory, it decides whether the latest pointer should change. Release notes are read from
 * the job status, with the target version's metadata as the fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ImpositionActivation;

internal static class ActivationStatus
{
    /// <summary>Atomically writes only the pending job/progress status.</summary>
    internal static void WriteJob(InstallLayoutV2 layout, UpdateStatusV2 status)
    {
        if (layout == null) throw new ArgumentNullException("layout");
        // Only the layout's UpdatesDir is used, so both overloads write to the same files.
        WriteJob(layout.UpdatesDir, status);
    }
    internal static void WriteJob(string updatesDir, UpdateStatusV2 status)
    {
        ValidateArguments(updatesDir, status);
        // OperationId becomes a directory name under jobs. Each call replaces the whole previous
        // status.json for that job.
        string destination = Path.Combine(updatesDir, "jobs", status.OperationId, "status.json");
        AtomicWrite(destination, status.ToCanonicalJson());
    }

    /// <summary>Atomically publishes a terminal job result and the latest terminal summary.</summary>
    internal static void WriteTerminal(InstallLayoutV2 layout, UpdateStatusV2 status)
    {
        if (layout == null) throw new ArgumentNullException("layout");
        WriteTerminal(layout.UpdatesDir, status);
    }
    internal static void WriteTerminal(string updatesDir, UpdateStatusV2 status)
    {
        ValidateArguments(updatesDir, status);
        // Four states count as terminal. Any other state is rejected before any file is touched.
        if (status.State != "updated" && status.State != "rolled_back" && status.State != "repair_required" && status.State != "error")
        {
            throw new InvalidDataException("WriteTerminal requires a terminal state");
        }

        string json = status.ToCanonicalJson();
        string jobResult = Path.Combine(updatesDir, "jobs", status.OperationId, "activation-result.json");
        string lastActivation = Path.Combine(updatesDir, "last-activation.json");
        UpdateStatusV2 existingResult = null;

        // The per-job result is created once: a retry verifies that an
        // existing result matches before updating the latest pointer.
        if (File.Exists(jobResult))
        {
            // ReadTerminal turns a parse failure into InvalidDataException. A corrupt existing
            // result therefore stops publication and is not overwritten.
            existingResult = ReadTerminal(jobResult);
        }
        else if (!AtomicPublishNew(jobResult, json))
        {
            // False means another writer created the result between the Exists check and the move.
            // The winner's stored content is then read and compared like any existing result.
            existingResult = ReadTerminal(jobResult);
        }
        if (existingResult != null)
        {
            if (!TerminalEquivalent(existingResult, status))
            {
                throw new InvalidDataException("a different immutable activation result already exists");
            }
            // From here the stored copy replaces the caller's status. Fields that
            // TerminalEquivalent ignores, such as UpdatedAtUtc and Acknowledged, therefore come
            // from the first publication.
            status = existingResult;
            json = existingResult.ToCanonicalJson();
        }
        // The monitor orders threads in this process, and the file lock orders processes. Both are
        // held around the read-compare-write in PublishLatestTerminal, so two writers cannot
        // interleave.
        object lastLock = GetLastActivationProcessLock(updatesDir);
        bool entered = false;
        try
        {
            // Passing entered by ref lets the finally release the monitor only if it was actually
            // taken.
            Monitor.Enter(lastLock, ref entered);
            using (System.IO.FileStream fileLock = AcquireLastActivationFileLock(updatesDir))
            {
                PublishLatestTerminal(lastActivation, jobResult, status);
            }
        }
        finally
        {
            if (entered) Monitor.Exit(lastLock);
        }
    }

    /// <summary>
    /// Reads the selected release notes for one updater job, preferring the
    /// job status and falling back to the target version's
    /// release_metadata.json file.
    /// </summary>
    internal static string ReadJobReleaseNotes(InstallLayoutV2 layout, string operationId, string targetVersion = null)
    {
        if (layout == null) throw new ArgumentNullException("layout");
        string statusPath = Path.Combine(layout.JobDir(operationId), "status.json");
        if (File.Exists(statusPath))
        {
            try
            {
                UpdateStatusV2 status = UpdateStatusV2.Parse(File.ReadAllText(statusPath, Encoding.UTF8));
                // A status.json that names another operation counts as having no notes. That case,
                // a parse failure and empty notes all fall through to the metadata lookup.
                string fromStatus = status.OperationId == operationId ? status.ReleaseNotes : "";
                if (!string.IsNullOrEmpty(fromStatus)) return fromStatus;
            }
            catch
            {
            }
        }
        return ReadReleaseMetadataNotes(layout, targetVersion);
    }

    private static string ReadReleaseMetadataNotes(InstallLayoutV2 layout, string targetVersion)
    {
        // Without a target version there is no metadata file to look in.
        if (string.IsNullOrWhiteSpace(targetVersion)) return "";
        try
        {
            string path = Path.Combine(layout.VersionDir(targetVersion), "release_metadata.json");
            if (!File.Exists(path)) return "";
            StrictJsonMap metadata = StrictJson.Parse(File.ReadAllText(path, Encoding.UTF8));
            // A missing file, a missing key, a null value or any read or parse error each give an
            // empty string.
            return metadata.HasKey("release_notes") ? (metadata.GetString("release_notes") ?? "") : "";
        }
        catch
        {
            return "";
        }
    }

    private static readonly object LastLockRegistryGuard = new object();
    /// <summary>
    /// Keys are full paths compared case-insensitively, so differently cased spellings of one
    /// directory share one lock object.
    /// </summary>
    private static readonly Dictionary<string, object> LastLockRegistry = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ensures every writer in this process uses the same lock object for a
    /// given updates directory.
    /// </summary>
    private static object GetLastActivationProcessLock(string updatesDir)
    {
        string full = Path.GetFullPath(updatesDir);
        // The trailing separator is trimmed so that "dir" and "dir\" map to the same key and the
        // same lock.
        string key = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        object sentinel;
        bool entered = false;
        try
        {
            Monitor.Enter(LastLockRegistryGuard, ref entered);
            if (!LastLockRegistry.TryGetValue(key, out sentinel))
            {
                sentinel = new object();
                LastLockRegistry[key] = sentinel;
            }
            return sentinel;
        }
        finally
        {
            if (entered) Monitor.Exit(LastLockRegistryGuard);
        }
    }

    private static System.IO.FileStream AcquireLastActivationFileLock(string updatesDir)
    {
        Directory.CreateDirectory(updatesDir);
        // The lock lives in its own file, so last-activation.json itself can be replaced while the
        // lock is held.
        string lockPath = Path.Combine(updatesDir, ".last-activation.lock");
        // The loop retries every 10 ms and gives up with an IOException after about 10 seconds.
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            System.IO.FileStream stream = null;
            try
            {
                stream = new System.IO.FileStream(
                    lockPath,
                    System.IO.FileMode.OpenOrCreate,
                    System.IO.FileAccess.ReadWrite,
                    System.IO.FileShare.ReadWrite,
                    1,
                    System.IO.FileOptions.WriteThrough);
                // Several processes may race to write this byte. Each writes 0 at offset 0, so the
                // result is the same whichever wins.
                if (stream.Length == 0)
                {
                    // allocate a lockable byte.
                    stream.WriteByte(0);
                    stream.Flush(true);
                }
                // Lock throws IOException while another process holds byte 0, which leads to the
                // retry branch. The caller's using block releases the lock by disposing the
                // stream.
                stream.Lock(0, 1);
                return stream;
            }
            catch (System.IO.IOException)
            {
                if (stream != null) stream.Dispose();
                if (DateTime.UtcNow >= deadline) throw new System.IO.IOException("timed out locking last-activation.json");
                Thread.Sleep(10);
            }
            catch
            {
                // Failures other than IOException, such as access errors, are rethrown at once
                // without retrying.
                if (stream != null) stream.Dispose();
                throw;
            }
        }
    }

    private static void PublishLatestTerminal(string lastActivation, string jobResult, UpdateStatusV2 status)
    {
        UpdateStatusV2 existing = null;
        if (File.Exists(lastActivation))
        {
            try
            {
                existing = UpdateStatusV2.Parse(File.ReadAllText(lastActivation, Encoding.UTF8));
            }
            catch
            {
                // A corrupt latest pointer is replaced by the current complete
                // terminal result.
                existing = null;
            }
        }
        if (existing != null)
        {
            // Example: the pointer holds operation A stamped 12:05 and operation B arrives stamped
            // 12:00, so A stays. Equal timestamps also keep the existing pointer.
            if (existing.OperationId != status.OperationId)
            {
                // Later persistence of an older result must never replace a
                // newer one from another operation.
                if (existing.UpdatedAtUtc >= status.UpdatedAtUtc) return;
            }
            else if (TerminalEquivalent(existing, status))
            {
                // An acknowledgement already on the pointer is copied into the caller's status and
                // rewritten into the per-job result. Only the Acknowledged flag changes there.
                if (existing.Acknowledged && !status.Acknowledged)
                {
                    // Preserve durable acknowledgement.
                    status.Acknowledged = true;
                    AtomicWrite(jobResult, status.ToCanonicalJson());
                }
                // With matching acknowledgement and timestamp the pointer already holds this exact
                // result, so nothing is written.
                if (existing.Acknowledged == status.Acknowledged &&
                    existing.UpdatedAtUtc == status.UpdatedAtUtc)
                {
                    return;
                }
            }
        }

        // This write happens when there is no pointer or it is unreadable, when another
        // operation's entry is older, or when the same operation differs in content,
        // acknowledgement or timestamp.
        AtomicWrite(lastActivation, status.ToCanonicalJson());
    }

    private static UpdateStatusV2 ReadTerminal(string path)
    {
        try
        {
            return UpdateStatusV2.Parse(File.ReadAllText(path, Encoding.UTF8));
        }
        catch (Exception exception)
        {
            throw new InvalidDataException("existing activation-result.json is corrupt", exception);
        }
    }

    private static bool TerminalEquivalent(UpdateStatusV2 left, UpdateStatusV2 right)
    {
        // UpdatedAtUtc and Acknowledged are not compared. A retry that differs only in those still
        // counts as the same result.
        return left.SchemaVersion == right.SchemaVersion && left.OperationId == right.OperationId &&
            left.Mode == right.Mode && left.State == right.State && left.Phase == right.Phase &&
            left.SourceVersion == right.SourceVersion && left.TargetVersion == right.TargetVersion &&
            left.ProgressMode == right.ProgressMode && left.Progress == right.Progress &&
            left.CompletedBytes == right.CompletedBytes && left.TotalBytes == right.TotalBytes &&
            ArraysEqual(left.BusyReasons, right.BusyReasons) && left.ErrorCode == right.ErrorCode && left.ErrorMessage == right.ErrorMessage &&
            left.Retryable == right.Retryable && left.RepairRequired == right.RepairRequired &&
            ArraysEqual(left.AllowedActions, right.AllowedActions) && left.ReleaseNotes == right.ReleaseNotes;
    }

    private static bool ArraysEqual(string[] left, string[] right)
    {
        // Two null arrays are equal, but null and an empty array are not. Order matters element by
        // element.
        if (ReferenceEquals(left, right)) return true;
        if (left == null || right == null || left.Length != right.Length) return false;
        for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return false;
        return true;
    }

    private static void ValidateArguments(string updatesDir, UpdateStatusV2 status)
    {
        // A blank or whitespace-only directory is rejected as well as null.
        if (string.IsNullOrWhiteSpace(updatesDir)) throw new ArgumentException("updatesDir is required", "updatesDir");
        if (status == null) throw new ArgumentNullException("status");
        status.Validate();
    }

    private static void AtomicWrite(string destination, string json)
    {
        string temporary = WriteTemporary(destination, json);
        try
        {
            // File.Replace swaps in the complete final status file and keeps
            // the old complete file if the replacement fails.
            if (File.Exists(destination))
            {
                // A null backup path means no backup copy is kept. The true argument lets the swap
                // go ahead even if metadata cannot be merged.
                File.Replace(temporary, destination, null, true);
            }
            else
            {
                try
                {
                    File.Move(temporary, destination);
                }
                catch (IOException)
                {
                    // A concurrent publisher may have created the file between
                    // Exists() and Move().
                    File.Replace(temporary, destination, null, true);
                }
            }
        }
        finally
        {
            // After a successful move or replace the temporary name no longer exists, so this only
            // removes a leftover from a failed step.
            DeleteTemporary(temporary);
        }
    }

    /// <summary>
    /// Publishes the destination only if no other writer has already created
    /// it. File.Move fails instead of overwriting, which makes it the
    /// create-new publication point.
    /// </summary>
    private static bool AtomicPublishNew(string destination, string json)
    {
        string temporary = WriteTemporary(destination, json);
        try
        {
            File.Move(temporary, destination);
            return true;
        }
        catch (IOException)
        {
            // A failed move with the destination now present means another writer won the race.
            // Any other IO failure is rethrown.
            if (File.Exists(destination)) return false;
            throw;
        }
        finally
        {
            DeleteTemporary(temporary);
        }
    }

    private static string WriteTemporary(string destination, string json)
    {
        string directory = Path.GetDirectoryName(destination);
        if (string.IsNullOrEmpty(directory)) throw new InvalidDataException("status destination has no directory");
        Directory.CreateDirectory(directory);

        // The temporary file sits in the destination's own directory, named like ".status.json.<32
        // hex digits>.tmp". The GUID keeps concurrent writers from colliding.
        string temporary = Path.Combine(directory, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        UTF8Encoding encoding = new UTF8Encoding(false);
        // UTF-8 without a byte-order mark, with a trailing newline added after the JSON.
        byte[] bytes = encoding.GetBytes(json + "\n");
        try
        {
            // Write through and flush to disk before the file is renamed.
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) forces the bytes to disk before the file can be renamed into place.
                stream.Flush(true);
            }

            return temporary;
        }
        catch
        {
            DeleteTemporary(temporary);
            throw;
        }
    }

    private static void DeleteTemporary(string temporary)
    {
        // Deletion is best effort, and any error here is ignored.
        try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
    }
}
